using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using AdvancedSurfaceTools;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace AdvancedSurfaceTools
{
	/// <summary>
	/// Macro feature "Retract Surface": pulls the open edges of a surface body back by the set
	/// distances and rebuilds the body from the trimmed faces. Right-click › Edit Definition
	/// reopens the add-in's pane with the feature's settings; every rebuild remakes the result.
	/// </summary>
	[ComVisible(true),
	 Guid("1B9B1E4C-C64D-46C2-8684-B76B7786D526"), ProgId(ProgIdName)]
	public class RetractFeature: ISwComFeature
	{
		public const string ProgIdName = "AdvancedSurfaceTools.RetractSurface";
		private const string BaseName = "Retract Surface";
		internal const string SettingsParam = "Settings";
		internal const int Icon = 11;
		/// <summary>
		/// Settings are in millimetres and the modeler works in metres; this converts one to the
		/// other.
		/// </summary>
		private const double Mm = 0.001;
		private const int AssignedIdType = 2;

		private static string _lastError;
		private static readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
		private static readonly Dictionary<string, string> _info = new Dictionary<string, string>();

		internal static string DumpPath = null;
		internal static RetractOutline.Result LastResult = null;
		internal static List<string> TrimLog = null;

		private static Feature Find(ModelDoc2 model, string name)
		{
			// The model is cast to a part, so this lookup expects a part document.
			return name == null ? null : ((PartDoc)(object)model).FeatureByName(name) as Feature;
		}
		internal static string ErrorOf(string name)
		{
			string error;
			return name != null && _errors.TryGetValue(name, out error) ? error : null;
		}
		internal static string InfoOf(string name)
		{
			string info;
			return name != null && _info.TryGetValue(name, out info) ? info : null;
		}

		/// <summary>
		/// The picked edges and faces must all be on one sheet body — that is the body Build
		/// edits.
		/// </summary>
		internal static Body2 BodyOf(SldWorks app, IList<object> picked, out string why)
		{
			why = null;
			if(picked == null || picked.Count == 0) { why = "Select the edges or faces of a surface body to retract."; return null; }
			Body2 body = BodyOfEntity(picked[0]);
			if(body == null) { why = "Select edges or faces."; return null; }
			if(((IBody2)body).GetType() != (int)swBodyType_e.swSheetBody) {
				why = "Retract Surface works on surface bodies: pick edges or faces of a surface body.";
				return null;
			}
			// Every pick after the first must be on the same body as the first; a pick that is not
			// an edge or face has no body and fails this test.
			if(picked.Skip(1).Any(o => ((ISldWorks)app).IsSame(BodyOfEntity(o), body) != (int)swObjectEquality.swObjectSame))
			{ why = "All edges and faces must lie on one surface body."; return null; }
			return body;
		}

		/// <summary>The body a picked face or edge belongs to; null for anything else.</summary>
		internal static Body2 BodyOfEntity(object o)
		{
			Face2 face = o as Face2;
			if(face != null) return (Body2)((IFace2)face).GetBody();
			Edge edge = o as Edge;
			return edge == null ? null : ((IEdge)edge).GetBody();
		}

		/// <summary>
		/// Build "Retract Surface" on the body of <paramref name="picked"/>, or store new settings
		/// in the existing feature, and return the feature's name and its one-line summary.
		/// </summary>
		public static (string Name, string Info) InsertOrUpdate(SldWorks app, ModelDoc2 model, IList<object> picked, RetractSettings s, string featureName)
		{
			// The error and info tables are static and filled by Regenerate. They are cleared
			// first, so only what this call's rebuild writes is read afterwards.
			_errors.Clear(); _lastError = null; _info.Clear();
			Feature feature = Find(model, featureName);
			try {
				if(feature != null) {
					var data = (MacroFeatureData)((IFeature)feature).GetDefinition();
					((IMacroFeatureData)data).SetStringByName(SettingsParam, s.ToXml());
					// Modify rebuilds the feature, and Regenerate stores any failure under the
					// feature's name, which is read here first.
					if(!FeatureChecks.Modify(feature, data, model, false))
						throw new InvalidOperationException(ErrorOf(((IFeature)feature).Name) ?? ("Could not update '" + ((IFeature)feature).Name + "'."));
				} else {
					string why;
					Body2 body = BodyOf(app, picked, out why) ?? throw new InvalidOperationException(why);
					((IModelDoc2)model).ClearSelection2(true);
					foreach(object o in picked) ((IEntity)(Entity)o).Select4(true, null);
					int count = ((ISelectionMgr)((IModelDoc2)model).SelectionManager).GetSelectedObjectCount2(-1);
					if(count < picked.Count)
						throw new InvalidOperationException("Could not select the edges and faces for the feature (" + count + " of " + picked.Count + ").");
					Feature created = ((IFeatureManager)((IModelDoc2)model).FeatureManager).InsertMacroFeature3(
						BaseName, ProgIdName, null, new[]{SettingsParam}, new[]{0},
						new[]{s.ToXml()}, null, null, new[]{body}, AddIn.FeatureIcons(Icon), 0);
					if(created == null)
						throw new InvalidOperationException(_lastError ?? "SOLIDWORKS did not create the Retract Surface feature (is the add-in registered? run Register-AddIn.cmd as administrator).");
					feature = created;
				}
			} finally {
				((IModelDoc2)model).ClearSelection2(true);
			}
			// The regeneration records its own error under the feature's name.
			string error = ErrorOf(((IFeature)feature).Name);
			if(error != null) throw new InvalidOperationException("'" + ((IFeature)feature).Name + "': " + error);
			return (((IFeature)feature).Name, _info.TryGetValue(((IFeature)feature).Name, out var info) ? info : null);
		}

		public static List<Body2> Build(SldWorks app, Body2 body, IList<object> picked, RetractSettings s, out string info)
		{
			List<List<Vec3>> unused;
			return Build(app, body, picked, s, out info, out unused);
		}

		public static List<Body2> Build(SldWorks app, Body2 body, IList<object> picked, RetractSettings s, out string info, out List<List<Vec3>> newEdges, RetractReader reader = null)
		{
			Modeler modeler = (Modeler)((ISldWorks)app).GetModeler();
			reader = reader ?? new RetractReader(app, body);
			int skipped;
			double[] dist = reader.Distances(picked, s, out skipped);
			var res = reader.Outline(dist, s, out var near);
			LastResult = res;
			newEdges = res.NewEdges;
			List<Face2> faces = reader.Faces;
			var changed = Enumerable.Range(0, near.Count).Where(i => !res.Faces[i].Untouched).ToList();
			// No regions left, with every face touched, means the whole surface would vanish. That
			// is an error, not an empty result.
			if(!res.Regions.Any() && near.Count == faces.Count)
				throw new InvalidOperationException(res.Note ?? "nothing is left of the surface.");
			// Nothing changed: a copy is returned, so the source body is never handed back as the
			// result.
			if(changed.Count == 0) {
				// Nothing retracts: hand back a copy so the pick has a visible result.
				info = "0 of " + reader.Open.Count + " open edge(s) retracted" + (res.Note != null ? " · " + res.Note : "");
				return new List<Body2>{(Body2)((IBody2)body).Copy2(false)};
			}
			var pieces = new List<Body2>();
			string note = null;
			bool hole = false;
			// The step is floored at 0.05 mm and turned into metres. For example, a step of 0.02
			// mm becomes 5e-5 m.
			double guide = Math.Max(0.05, s.StepMm) * Mm;
			var cutFaces = changed.Select(i => faces[near[i]]).ToList();
			if(cutFaces.Count < faces.Count) {
				// Groups of faces that are not cut are copied as they are.
				List<Face2> all;
				// A group is left out when its first face is one of the cut faces, so each group
				// is taken as either all cut or all uncut.
				foreach(List<int> group in SplitFeature.Groups(app, body, cutFaces, out all, out _)
					.Where(g => !cutFaces.Any(c => c == all[g[0]] || ((ISldWorks)app).IsSame(c, all[g[0]]) == (int)swObjectEquality.swObjectSame)))
					pieces.Add((Body2)modeler.CreateSheetFromFaces(group.Select(i => all[i]).ToArray()) ?? throw new InvalidOperationException("SOLIDWORKS could not copy " + group.Count + " face(s) of the surface."));
			}
			foreach(int i in changed) {
				RetractOutline.FaceResult face = res.Faces[i];
				Face2 f = faces[near[i]];
				for(int k = 0; k < face.Regions.Count; k++) {
					(List<Vec3> base_, List<List<Vec3>> cuts) = face.Regions[k];
					Body2 part = Trim(modeler, f, base_, face.Insides[k], ref note)
						?? throw new InvalidOperationException("SOLIDWORKS could not trim face " + (near[i] + 1) + " of the surface to its retracted outline (" + note + ").");
					foreach(List<Vec3> cut in cuts) {
						Body2 one = Trim(modeler, f, cut, null, ref note);
						// The hole loop is made into a thin solid, 0.1 mm across both sides of the
						// sheet, so the cut passes right through the trimmed piece.
						Body2 sheet = one == null ? null : ((Body2)modeler.ThickenSheet(one, 1e-4, (int)swThickenDirection_e.swThickenDirection_Both));
						// The cut can hand back more than one body: keep the one with the most faces and edges.
						object[] faces2 = sheet == null ? null : ((IBody2)part).Operations2((int)swBodyOperationType_e.SWBODYCUT, sheet, out int _) as object[];
						part = (faces2 == null ? null : faces2.Cast<Body2>().OrderByDescending(x => ((IBody2)x).GetFaceCount() + ((object[])((IBody2)x).GetEdges()).Length).FirstOrDefault())
							?? throw new InvalidOperationException("SOLIDWORKS could not cut a hole into face " + (near[i] + 1) + " of the retracted surface.");
					}
					pieces.Add(part);
					// A region that halves the face, or that shares more than the guide length
					// with something, must be sewn back. The sewing below then has to join at
					// least two pieces.
					if(face.Halves || (k < face.Shared.Count && face.Shared[k] > guide)) hole = true;
				}
			}
			if(pieces.Count == 0) throw new InvalidOperationException(res.Note ?? "nothing is left of the surface.");
			List<Body2> bodies = pieces;
			if(pieces.Count > 1) {
				// Pieces that must meet again (copied faces beside trimmed ones, or split regions) are sewn.
				if(hole || pieces.Count > changed.Sum(i => res.Faces[i].Regions.Count)) {
					int n = 0;
					object[] sewn = modeler.CreateBodiesFromSheets2(pieces.ToArray(), 1, 1e-5, ref n) as object[];
					if(sewn != null && sewn.Length > 0) bodies = sewn.Cast<Body2>().ToList();
					// When sewing is required, it must lower the body count. A result with as many
					// bodies as pieces counts as failed, even though it is not empty.
					if(sewn == null || sewn.Length == 0 || (hole && bodies.Count >= pieces.Count))
						throw new InvalidOperationException("SOLIDWORKS could not sew the retracted faces together again." + (note != null ? " (" + note + ")" : ""));
				}
			}
			// Only faults THIS feature made count: a part's own gaps and defects are the model's business.
			int remaining = bodies.Sum(b => b.Check2());
			if(remaining > 0) {
				// The source body's own fault count is the baseline, so the feature fails only
				// when it adds faults.
				int before = body.Check2();
				if(remaining > before)
					throw new InvalidOperationException("the retracted body has " + remaining + " fault(s) (Tools › Evaluate › Check)" + (before > 0 ? ", the body had " + before : "") + ": try other distances.");
			}
			if(TrimLog != null) {
				for(int i = 0; i < near.Count; i++) {
					Vec3? hit = reader.Input(near[i]).Inside;
					Face2 back = hit == null ? null : bodies.SelectMany(b => ((object[])((IBody2)b).GetFaces()).Cast<Face2>()).FirstOrDefault(
						f => { double[] a = ((IFace2)f).GetClosestPointOn(hit.Value.X, hit.Value.Y, hit.Value.Z) as double[];
							// The result face is matched within 0.05 mm of the input's inner
							// point. This only feeds the log.
							return a != null && new Vec3(a[0] - hit.Value.X, a[1] - hit.Value.Y, a[2] - hit.Value.Z).Length < 5e-5; });
					TrimLog.Add("result: face " + near[i] + " sense " + ((IFace2)faces[near[i]]).FaceInSurfaceSense() + " → " + (back == null ? "not found" : ((IFace2)back).FaceInSurfaceSense().ToString()));
				}
			}
			info = Summary(reader, dist, skipped, res) + (bodies.Count > 1 ? ", now " + bodies.Count + " surface bodies" : "") + (note != null ? " · " + note : "");
			return bodies;
		}

		internal static string Summary(RetractReader reader, double[] dist, int skipped, RetractOutline.Result res)
		{
			return dist.Count(d => d > 0) + " of " + reader.Open.Count + " open edge(s) retracted on " + reader.Faces.Count + " face(s)"
				+ (skipped > 0 ? " · " + skipped + " picked edge(s) between two faces left as they are (only open edges are retracted)" : "")
				+ (res.Note != null ? " · " + res.Note : "");
		}

		/// <summary>
		/// One face trimmed to a loop. The loop is tried as it is and reversed, each at two
		/// tolerances; a result is kept only if it holds the wanted point and stays within the
		/// face, and is then turned to the face's own sense.
		/// </summary>
		private static Body2 Trim(Modeler modeler, Face2 face, List<Vec3> loop, Vec3? inside, ref string note)
		{
			string Box(double[] x) { return x == null ? "-" : $"{x[0] * 1000:0.##}…{x[3] * 1000:0.##} / {x[1] * 1000:0.##}…{x[4] * 1000:0.##} / {x[2] * 1000:0.##}…{x[5] * 1000:0.##}"; }
			double[] fb = (double[])((IFace2)face).GetBox();
			// Slack on the body's box: ~2% of the face's box diagonal, at least 0.5 mm.
			double slack = Math.Max(5e-4, 0.02 * Math.Sqrt((fb[3] - fb[0]) * (fb[3] - fb[0]) + (fb[4] - fb[1]) * (fb[4] - fb[1]) + (fb[5] - fb[2]) * (fb[5] - fb[2])));
			double faceArea = ((IFace2)face).GetArea();
			bool Inside(Body2 b)
			{
				double[] box = (double[])((IBody2)b).GetBodyBox();
				if(box != null && box[0] >= fb[0] - slack && box[1] >= fb[1] - slack && box[2] >= fb[2] - slack
				   && box[3] <= fb[3] + slack && box[4] <= fb[4] + slack && box[5] <= fb[5] + slack) return true;
				// Otherwise the area settles it: at most the face's own.
				double area = ((object[])((IBody2)b).GetFaces() ?? new object[0]).Cast<Face2>().Sum(f => ((IFace2)f).GetArea());
				// This passes a piece whose total area exceeds the face's own by at most 0.05%. A
				// piece with no area never passes.
				return area > 0 && area <= faceArea * (1 + 5e-4);
			}
			// Each run between corners becomes one curve through its points.
			Curve Curves(List<Vec3> closed) { return GeoBuilder.CurveThrough(modeler, closed.SelectMany(p => new[]{p.X, p.Y, p.Z}).ToArray()); }
			foreach(bool flip in new[]{false, true})
			{
				// Reversing the loop lets the trimmed region be taken on the other side of the
				// same boundary.
				List<Vec3> candidate = flip ? ((IEnumerable<Vec3>)loop).Reverse().ToList() : loop;
				var runs = Runs(candidate);
				Curve[] curves = runs.Select(Curves).ToArray();
				TrimLog?.Add(candidate.Count + " loop points in " + runs.Count + " run(s) of " + string.Join(", ", runs.Select(r => r.Count)) + " points, lengths " +
					string.Join(", ", runs.Select(r => (Enumerable.Range(1, r.Count - 1).Sum(k => (r[k] - r[k - 1]).Length) * 1000).ToString("0.###"))) +
					" mm, corners at " + string.Join(" ", runs.Select(r => "(" + (r[0].X * 1000).ToString("0.###") + "," + (r[0].Y * 1000).ToString("0.###") + "," + (r[0].Z * 1000).ToString("0.###") + ")")) +
					"; curves refused: " + curves.Count(c => c == null));
				if(curves.Any(c => c == null)) { note = "a boundary curve was refused"; return null; }
				// A tight tolerance first, then a wider one.
				foreach(double tol in new[]{1e-5, 1e-4})
				{
					// The trim is made on a copy of the face's surface with the run curves as the
					// boundary, at the tolerance of this pass.
					Body2 piece = ((ISurface)(((ISurface)((IFace2)face).GetSurface()).Copy() as Surface))?.CreateTrimmedSheet5(curves, false, tol) as Body2;
					bool keep = piece != null && (inside == null || Holds(piece, inside.Value));
					// The region must stay inside its own face (within a bound that lets a slight overlap pass).
					bool within = piece != null && Inside(piece);
					if(TrimLog != null) {
						TrimLog.Add("face sense " + ((IFace2)face).FaceInSurfaceSense() + ", trimmed sense " + (piece == null ? "-" : string.Join("/", ((object[])((IBody2)piece).GetFaces()).Cast<Face2>().Select(f => ((IFace2)f).FaceInSurfaceSense())))
							+ "; face box " + Box(fb) + "; "
							+ (flip ? "reversed" : "as is") + ", tol " + tol * 1000 + " mm, " + runs.Count + " run(s) of " + string.Join("/", runs.Select(r => r.Count)) + " pts: "
							+ (piece == null ? "refused" : "area " + (((object[])((IBody2)piece).GetFaces()).Cast<Face2>().Sum(f => ((IFace2)f).GetArea()) * 1e6).ToString("0.##") + " mm², box " + Box((double[])((IBody2)piece).GetBodyBox()) + ", holds " + keep + ", in box " + within));
					}
					// A piece that was made but fails the point or box check leaves the tolerance
					// loop at once, so the reversed loop comes next and the wider tolerance is not
					// tried for this direction. Only a refused trim (null) goes on to 1e-4.
					if(piece != null) { if(!(keep && within)) break; // refused: try the loop the other way
						return inside == null ? piece : Orient(modeler, face, piece, inside.Value, ref note); }
				}
			}
			note = "a face could not be trimmed";
			return null;
		}

		/// <summary>
		/// A trimmed piece whose faces run against the face's sense is thickened to either side;
		/// the face of the thick body that lies on the wanted point and keeps the face's sense is
		/// copied as the new sheet. Failing that the piece is kept as it is, with a note.
		/// </summary>
		private static Body2 Orient(Modeler modeler, Face2 face, Body2 piece, Vec3 inside, ref string note)
		{
			bool sense = ((IFace2)face).FaceInSurfaceSense();
			// If every face of the piece already has the face's sense, it is returned as it is and
			// nothing is thickened.
			if(((object[])((IBody2)piece).GetFaces()).Cast<Face2>().All(f => ((IFace2)f).FaceInSurfaceSense() == sense)) return piece;
			foreach(swThickenDirection_e side in new[]{swThickenDirection_e.swThickenDirection_Side1, swThickenDirection_e.swThickenDirection_Side2})
			{
				// Thickening works on a copy so that the piece is still there for the fallback at
				// the end. The thickness is 1e-5 m, 0.01 mm.
				Body2 thick = (Body2)modeler.ThickenSheet(((IBody2)piece).Copy() as Body2, 1e-5, (int)side);
				if(thick == null) continue;
				Face2 onSurface = ((object[])((IBody2)thick).GetFaces()).Cast<Face2>()
					.Where(f => { double[] a = ((IFace2)f).GetClosestPointOn(inside.X, inside.Y, inside.Z) as double[];
						// Only a face that passes within 1 µm of the wanted point counts as lying
						// on the surface. When more than one does, the largest is taken.
						return a != null && new Vec3(a[0] - inside.X, a[1] - inside.Y, a[2] - inside.Z).Length < 1e-6; })
					.OrderByDescending(f => ((IFace2)f).GetArea()).FirstOrDefault();
				TrimLog?.Add("orient: " + side + ": face on the surface " + (onSurface == null ? "none" : "sense " + ((IFace2)onSurface).FaceInSurfaceSense() + ", area " + (((IFace2)onSurface).GetArea() * 1e6).ToString("0.##") + " mm²"));
				if(onSurface != null && ((IFace2)onSurface).FaceInSurfaceSense() == sense) { Body2 kept = (Body2)modeler.CreateSheetFromFaces(new Face2[]{onSurface}); if(kept != null) return kept; }
			}
			note = "a face may show turned (its direction could not be kept)";
			return piece;
		}
		/// <summary>Whether a sheet stands on the point's face — nothing else about it is judged.</summary>
		private static bool Holds(Body2 sheet, Vec3 p)
		{
			foreach(Face2 f in (object[])((IBody2)sheet).GetFaces()) {
				double[] a = ((IFace2)f).GetClosestPointOn(p.X, p.Y, p.Z) as double[];
				if(a != null && new Vec3(a[0] - p.X, a[1] - p.Y, a[2] - p.Z).Length < 1e-6) return true;
			}
			return false;
		}

		/// <summary>
		/// Splits a closed loop at its bends (turns of more than 25°) into runs, each running on
		/// to the next one's first point; a loop that bends nowhere is split into two halves.
		/// </summary>
		private static List<List<Vec3>> Runs(List<Vec3> loop)
		{
			int n = loop.Count;
			var bends = new List<int>();
			for(int i = 0; i < n; i++) {
				Vec3 into = loop[i] - loop[(i - 1 + n) % n], out_ = loop[(i + 1) % n] - loop[i];
				// Repeated points leave a segment of zero length with no direction, so they are
				// never taken as bends.
				if(into.Length < 1e-12 || out_.Length < 1e-12) continue;
				// cos 25° is about 0.906, so a point counts as a bend when the direction turns by
				// more than 25° there; gentler turns stay inside one run and one curve.
				if(into.Normalized().Dot(out_.Normalized()) < Math.Cos(25 * Math.PI / 180)) bends.Add(i);
			}
			// A loop with no turn over 25° (a circle, say) is still cut at 0 and n/2, so it gives
			// two open runs and never one closed run.
			if(bends.Count == 0) bends.AddRange(new[]{0, n / 2});
			var runs = new List<List<Vec3>>();
			for(int k = 0; k < bends.Count; k++)
			{
				int a = bends[k], b = bends[(k + 1) % bends.Count];
				var run = new List<Vec3>();
				// The run is closed only at the next bend and only after it holds two points, so
				// with a single bend (a == b) it goes all the way round and comes back to its
				// start. With n = 8 and bends {0, 4} the runs are 0..4 and 4..0 (wrapping past 7),
				// five points each, and they share their end points.
				for(int i = a; ; i = (i + 1) % n) { run.Add(loop[i]); if(i == b && run.Count > 1) break; }
				if(run.Count >= 2) runs.Add(run);
			}
			return runs;
		}

		private static string Fail(string name, string message, Exception ex = null)
		{
			Log.Warn(BaseName, "'" + name + "': " + message, ex);
			_errors[name] = message;
			_lastError = message;
			return "Retract Surface: " + message;
		}

		public object Regenerate(object app, object modelDoc, object feature)
		{
			// Every exception is caught inside RegenerateGuarded, so a failed rebuild returns
			// Fail's message string instead of a body.
			return FeatureChecks.Callback("Regenerate", true, () => RegenerateGuarded(app, modelDoc, feature), null);
		}

		private object RegenerateGuarded(object app, object modelDoc, object feature)
		{
			string name = ((IFeature)(Feature)feature).Name;
			var data = (MacroFeatureData)((IFeature)(Feature)feature).GetDefinition();
			// The feature is marked before any step that can fail.
			FeatureChecks.MarkProviderInRebuild(data);
			try {
				((IMacroFeatureData)data).GetStringByName(SettingsParam, out string xml);
				RetractSettings s = RetractSettings.FromXml(xml);
				Body2 body = ((IMacroFeatureData)data).EditBody
					?? (((IMacroFeatureData)data).EditBodies as object[])?.OfType<Body2>().FirstOrDefault();
				if(body == null) return Fail(name, "its surface body is missing.");
				if(((IBody2)body).GetType() != (int)swBodyType_e.swSheetBody)
					return Fail(name, "its body is not a surface body.");
				((IMacroFeatureData)data).GetSelections3(out object selections, out _, out _, out _, out _);
				// Only edges and faces are kept from the stored selections; anything else in them
				// is ignored.
				var picks = (selections as object[])?.Where(o => o is Edge || o is Face2).ToList() ?? new List<object>();
				if(picks.Count == 0) return Fail(name, "its edges and faces are missing.");
				var timer = Stopwatch.StartNew();
				List<Body2> bodies = Build((SldWorks)app, body, picks, s, out string info);
				_info[name] = info + " (" + timer.Elapsed.TotalSeconds.ToString("0.0") + " s)";
				((IMacroFeatureData)data).EnableMultiBodyConsume = true;
				Name(data, bodies);
				// A single body is returned on its own; several are returned as an array.
				return bodies.Count == 1 ? (object)bodies[0] : bodies.ToArray();
			} catch(Exception ex) {
				return Fail(name, ex.Message, ex);
			}
		}

		/// <summary>Gives the faces (body number, index) and edges (1000 + body number, index) of each new body user ids, so the picks can be found again on the next rebuild.</summary>
		private static void Name(MacroFeatureData data, IEnumerable<Body2> bodies)
		{
			int number = 0;
			foreach(Body2 body in bodies) {
				number++;
				int faceId = 0, edgeId = 0;
				foreach(Face2 face in (object[])((IBody2)body).GetFaces()) {
					// Faces that already carry an assigned id keep it and do not use up a number.
					// The same holds for edges below.
					if(((IMacroFeatureData)data).GetFaceIdType(face) == AssignedIdType) continue;
					((IMacroFeatureData)data).SetFaceUserId(face, number, ++faceId);
				}
				foreach(Edge edge in ((IBody2)body).GetEdges() as object[] ?? new object[0]) {
					if(((IMacroFeatureData)data).GetEdgeIdType(edge) == AssignedIdType) continue;
					((IMacroFeatureData)data).SetEdgeUserId(edge, 1000 + number, ++edgeId);
				}
			}
		}

		public object Edit(object app, object modelDoc, object feature)
		{
			return FeatureChecks.Callback("Edit", false, () => EditGuarded(app, modelDoc, feature), app);
		}

		private object EditGuarded(object app, object modelDoc, object feature)
		{
			var f = (Feature)feature;
			((IMacroFeatureData)(MacroFeatureData)((IFeature)f).GetDefinition()).GetStringByName(SettingsParam, out string xml);
			if(AddIn.Instance == null)
				((ISldWorks)(SldWorks)app).SendMsgToUser2("Turn on the SWPlugins Suite add-in (Tools > Add-Ins) to edit this feature.",
					(int)swMessageBoxIcon_e.swMbInformation, (int)swMessageBoxBtn_e.swMbOk);
			else AddIn.Instance.EditRetract(((IModelDoc2)modelDoc).GetTitle(), ((IFeature)f).Name, xml);
			// Returning null here makes no change; the rebuild happens only when the pane's OK is
			// pressed.
			return null; // Rebuild comes from the pane's own OK.
		}

		/// <summary>
		/// No security check is made.
		/// </summary>
		public object Security(object app, object modelDoc, object feature) { return null; }
	}
}
