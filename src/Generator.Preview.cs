/*
 * Builds preview bodies for a surface pattern. The picked faces are measured into a SurfaceMapper,
 * then the pattern is composed, capped and turned into 2D regions. Each region then becomes one
 * body. With parallel walls on, ParallelPreview first tries to build every region as a prism or
 * pull tool intersected with the faces' solid body, and whatever it could not build falls through
 * to the per-region relief loop. Counts of open curves, missed shapes and slivers are appended to
 * result.MapperInfo, joined by " · ", and the timing is split into map seconds and write seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
	/// <summary>
	/// Writes the pattern onto the picked faces.
	/// </summary>
	public static partial class Generator
	{
		/// <summary>
		/// The pattern's shapes as preview bodies, from the same recipe as Generate.
		/// </summary>
		public static List<Body2> ReliefPreview(SldWorks app, IList<Face2> faces, PatternSettings s,
			GenerateResult result, IProgress<GenerateProgress> progress = null, CancellationToken ct = default(CancellationToken))
		{
			Stopwatch watch = Stopwatch.StartNew();
			ProgressThrottle reporter = new ProgressThrottle(progress);
			reporter.Send(faces.Count == 1 ? "Analysing face" : "Analysing " + faces.Count + " faces", 0, 0);
			SurfaceMapper mapper = Measure(app, null, faces, s, result);
			reporter.Send("Composing pattern", 0, 0);
			List<ComposedShape> ordered = LimitShapes(Compose(mapper, s, result), s, result);
			int unfinished, dropped;
			List<ReliefRegion> regions = Relief2D.Regions(ordered, out unfinished, out dropped, s.FillGapsBelow);
			if (!s.SplitsFaces && !s.PullOn) regions = Relief2D.AroundPieces(regions, WayAround(mapper.Outline));
			int open = unfinished;
			if (s.SplitsFaces)
			{
				// an open curve from edge to edge splits as a narrow band.
				List<Vec2[]> gaps = Relief2D.EdgeToEdge(ordered, mapper.Outline, 0.2);
				foreach (Vec2[] raw in gaps.Select(c => Relief2D.Band(c, 0.3, 0.5)).Where(b => b != null))
					regions.Add(new ReliefRegion { Outer = raw });
				// Every edge-to-edge curve is taken off the open count even when its band came
				// back null and was skipped, so open counts only curves that reach no edge.
				open -= gaps.Count;
			}
			Modeler modeler = (Modeler)app.GetModeler();
			// For emboss this is ReliefHeight / 1000 with a floor of 0.001 before scaling, so 0.5
			// gives 0.0005. Otherwise it is a fixed thin 5e-05 slab.
			double flat = s.ShapesTo == ShapeOutput.Emboss ? Math.Max(0.001, s.ReliefHeight) / 1000.0 : 5e-05;
			result.Bodies = new BodyStats();
			result.BodiesWord = s.SplitsFaces ? "shapes to split" : "shapes";
			result.MapSeconds = watch.Elapsed.TotalSeconds;
			List<Body2> bodies = new List<Body2>();
			int missed = 0, placed = 0;
			List<string> notes = new List<string>();
			if (s.ParallelWalls)
			{
				// A pull run starts only when pull is on, at least one pull entry exists and the
				// first face belongs to a Body2.
				PullRun line = s.PullOn && s.Pulls.Count > 0 && faces[0].GetBody() is Body2 b0
					? PullRun.Start(b0, s) : null;
				List<ReliefRegion> left;
				List<Body2> together = ParallelPreview(app, modeler, mapper, faces, regions,
					s.ShapesTo == ShapeOutput.Emboss, Math.Max(0.001, s.ReliefHeight) / 1000.0, flat,
					reporter, ct, out left, out placed, s, line);
				// A null result means nothing was built this way: regions stays whole and every
				// region goes to the loop below. Otherwise only the regions it left over remain.
				if (together != null)
				{
					bodies.AddRange(together);
					regions = left;
				}
				if (s.PullOn)
				{
					// With pull on, the loop below gets no regions, so leftovers are never retried
					// as reliefs. Pull shapes that failed are accounted inside the pull run
					// instead.
					regions = new List<ReliefRegion>();
					if (line == null)
						result.MapperInfo = (result.MapperInfo == null ? "" : result.MapperInfo + " · ")
							+ "Along a pull direction: pick a reference plane in the Pull direction group";
					else
					{
						result.Pull = line.Account(s);
						result.Bodies.LeftOutAt.AddRange(result.Pull.MarksAt);
						result.MapperInfo = (result.MapperInfo == null ? "" : result.MapperInfo + " · ")
							+ result.Pull.Note;
					}
				}
			}
			for (int i = 0; i < regions.Count; i++)
			{
				ct.ThrowIfCancellationRequested();
				reporter.Send("Preview", i, regions.Count);
				// placed already includes shapes built by ParallelPreview, so MaxShapes caps both
				// paths together.
				if (placed >= s.MaxShapes) { result.HitLimit = true; break; }
				// Emboss depth scales flat by the region's Depth. For example, flat 0.0005 and
				// Depth 0.5 give 0.00025.
				double depth = s.ShapesTo == ShapeOutput.Emboss ? flat * regions[i].Depth : flat;
				// Regions skipped here are not counted as missed and get no LeftOutAt mark.
				if (s.UsesReliefHeight && regions[i].Depth * s.ReliefHeight < 0.001) continue;
				Body2 made = null;
				string why = null;
				// Tries each slab form with bits 8 and 16 clear, in order, and keeps the first
				// that builds. why holds the reason from the last failed try.
				foreach (int form in SlabForms.Where(f => (f & 24) == 0))
					if ((made = ReliefTool(modeler, mapper, regions[i], depth, true, out why, form)) != null) break;
				// Only the first three reasons are kept, and duplicates are removed when the note
				// is joined. A missed region's centre is marked in LeftOutAt only when the mapper
				// can place it in 3D.
				if (made == null) { missed++; if (why != null && notes.Count < 3) notes.Add(why);
					Vec3? at = mapper.Map(regions[i].Centre); if (at.HasValue) result.Bodies.LeftOutAt.Add(at.Value); continue; }
				bodies.Add(made);
				placed++;
			}
			result.Bodies.Placed = placed;
			result.ShapesDrawn = placed;
			result.ShapesMissed = missed;
			if (open > 0 || missed > 0)
				result.MapperInfo = (result.MapperInfo == null ? "" : result.MapperInfo + " · ")
					+ (open > 0 ? open + " open curve(s) left out (" + (s.SplitsFaces
						? "an open curve splits only from edge to edge: Margin 0 — or give the lines a Line width"
						: "closed shapes only: a Line width makes them bands") + ")" : "")
					+ (missed > 0 ? (open > 0 ? "; " : "") + missed + " shape(s) not shown"
						+ (notes.Count > 0 ? ": " + string.Join("; ", notes.Distinct()) : "") : "");
			if (dropped > 0) result.MapperInfo = (result.MapperInfo == null ? "" : result.MapperInfo + " · ")
				+ dropped + " sliver(s) at the margin left out (too small to build)";
			result.Seconds = watch.Elapsed.TotalSeconds;
			// MapSeconds was taken once regions were ready, so WriteSeconds covers only body
			// building.
			result.WriteSeconds = result.Seconds - result.MapSeconds;
			return bodies;
		}

		/// <summary>
		/// The parallel-walled preview: every shape a prism (or a pull tool) in common with a copy of the
		/// picked faces' body. Null where it cannot build, so the caller draws every shape the modeler can build.
		/// </summary>
		private static List<Body2> ParallelPreview(SldWorks app, Modeler modeler, SurfaceMapper mapper,
			IList<Face2> faces, List<ReliefRegion> regions, bool emboss, double height, double pad,
			ProgressThrottle report, CancellationToken ct, out List<ReliefRegion> remaining, out int shapes,
			PatternSettings s = null, PullRun pull = null)
		{
			// Both outputs are set first because every early return leaves them as is: all regions
			// remaining and no shapes.
			remaining = regions;
			shapes = 0;
			Body2 body = faces[0].GetBody() as Body2;
			if (body == null || ((IBody2)body).GetType() != (int)swBodyType_e.swSolidBody) return null;
			// Regions filtered out here are never added to left, so after a successful build they
			// are not handed back to the caller.
			List<ReliefRegion> work = regions.Where(r => !dissolved(r)).ToList();
			if (work.Count == 0) return null;
			if (pull != null && s != null && s.TrimsAtParting) work = TrimAtParting(mapper, work, s, height, emboss, pull);
			// The deepest prism sizes both side tools and sets a lower bound on the depth of every
			// pull tool.
			double deepest = work.Max(r => prismDepth(r));
			const int cut = (int)swBodyOperationType_e.SWBODYCUT;
			int common = (int)swBodyOperationType_e.SWBODYINTERSECT;
			IBody2 sheet = (IBody2)modeler.CreateSheetFromFaces(faces.Cast<Face2>().ToArray());
			if (sheet == null) return null;
			Body2 lowSide = tool(deepest, 0), highSide = tool(deepest, 1);
			if (lowSide == null || highSide == null) return null;
			// the first frame any region has.
			SurfaceFrame? u = work.Select(spanFrame).FirstOrDefault(f => f.HasValue);
			if (!u.HasValue) return null;
			// Exactly one side tool must satisfy bulgesBelow. If both or neither do, the side is
			// ambiguous and nothing is built.
			bool low = bulgesBelow(lowSide), high = bulgesBelow(highSide);
			if (low == high) return null;
			int outSide = low ? 0 : 1;
			var layers = new Dictionary<double, Body2>(); // the base body's copy, per height: one base pass, not one per shape
			MathUtility math = (MathUtility)app.GetMathUtility();
			var kept = new List<Body2>();
			var left = new List<ReliefRegion>();
			for (int i = 0; i < work.Count; i++)
			{
				ct.ThrowIfCancellationRequested();
				report.Send("Preview", i, work.Count);
				ReliefRegion r = work[i];
				// Embossed shapes use their own prism depth. Otherwise every shape uses the
				// caller's thin pad.
				double t = emboss ? prismDepth(r) : pad;
				// A null base copy leaves this region for the caller's per-region loop.
				Body2 baseCopy = overshoot(t);
				if (baseCopy == null) { left.Add(r); continue; }
				Body2 made;
				int flip = -1;
				string tn = null;
				SurfaceFrame? frame;
				if (pull != null)
				{
					made = PullTool(modeler, math, mapper, r, Math.Max(t, deepest) + 5e-05, emboss, s, pull, out frame, out tn, out flip);
				}
				else
				{
					// The extra 5e-05 makes the prism run past the base copy's depth t.
					made = Prism(modeler, math, mapper, r.Outer, t + 5e-05, null, out frame, out _, out _);
					if (made != null)
						// each hole's prism in the frame the outer prism took.
						foreach (Vec2[] h in r.Holes)
						{
							Body2 hole = Prism(modeler, math, mapper, h, t + 5e-05, frame, out _, out _, out _);
							IBody2 left2 = (IBody2)made;
							// Each hole is cut from the outer prism. If a hole prism or its cut
							// fails, the whole shape is dropped. When a cut splits the body, the
							// piece with the most faces is kept.
							object[] cut2 = hole == null ? null : left2.Operations2(cut, hole, out _) as object[];
							if (cut2 == null || cut2.Length == 0) { made = null; break; }
							made = cut2.Cast<Body2>().OrderByDescending(b => b.GetFaceCount()).First();
						}
				}
				// The base copy is copied again so the shared copy stays intact for later regions.
				// The Common of that copy with the tool gives the shape.
				object[] body2 = made == null ? null : ((IBody2)baseCopy.Copy2(false)).Operations2(common, made, out _) as object[];
				// a pull shape the Common lost is reported to the pull run, not left for the caller.
				if (pull != null)
				{
					if (body2 == null || body2.Length == 0) { pull.NotBuilt(flip, tn ?? "its tool did not meet the faces"); continue; }
				}
				if (body2 == null || body2.Length == 0) { left.Add(r); continue; }
				kept.AddRange(body2.Cast<Body2>());
				shapes++;
			}
			// If no shape was built, null is returned and remaining still holds every input
			// region.
			if (shapes == 0) return null;
			remaining = left;
			return kept;

			// A region too shallow to build (its floor lies on the faces) drops out.
			bool dissolved(ReliefRegion r) => r.Depth * height < 1e-6;
			double prismDepth(ReliefRegion r) => r.Depth * height;
			// The faces' sheet thickened to one side.
			Body2 tool(double depth, int side) => modeler.ThickenSheet((Body2)((Body2)sheet).Copy2(false), depth, side) as Body2;
			SurfaceFrame? spanFrame(ReliefRegion r) => mapper.Frame(r.Centre);
			// Whether a side's slab lies outside the body: its box centre above the faces at u.
			bool bulgesBelow(Body2 b) => b?.GetBodyBox() is double[] box && box.Length >= 6
				&& (new Vec3((box[0] + box[3]) / 2, (box[1] + box[4]) / 2, (box[2] + box[5]) / 2) - u.Value.Origin).Dot(u.Value.Normal) > 0;
			// The layer of depth t a shape is cut from, made once per depth: outside for an
			// emboss, inside for a deboss.
			Body2 overshoot(double t)
			{
				if (!layers.TryGetValue(t, out Body2 layer)) layers[t] = layer = tool(t, emboss ? outSide : 1 - outSide);
				return layer;
			}
		}

		/// <summary>
		/// A region's tool along the pull it is judged to leave by: a prism on its outline standing
		/// along that pull, less its holes. The verdict goes into the run, index its place there;
		/// null with the reason where the region cannot leave the mould and is not built anyway.
		/// </summary>
		static Body2 PullTool(Modeler modeler, MathUtility math, SurfaceMapper mapper, ReliefRegion r, double depth, bool emboss,
			PatternSettings s, PullRun pull, out SurfaceFrame? frame, out string why, out int index)
		{
			frame = null; why = null; index = -1;
			var shape = PullShapeOf(mapper, r, 1.0, emboss);
			if (shape == null) { why = "its outline leaves the faces"; return null; }
			shape.Depth = depth;
			var verdict = Demould.Judge(shape, s.Pulls, s.DraftAngle, pull.Shadow);
			index = pull.Verdicts.Count;
			pull.Regions[index] = r; pull.Shapes.Add(shape); pull.Verdicts.Add(verdict);
			if (!verdict.Ok && s.Unfit != UnfitShapes.BuildAnyway) { why = "it cannot leave the mould"; return null; }
			if (!verdict.Ok) verdict.BuiltAnyway = true;
			var d = verdict.Pull;
			var x = shape.MiddleX - d * shape.MiddleX.Dot(d);
			if (x.Length < 1e-6) x = d.Cross(Math.Abs(d.X) < 0.9 ? Vec3.UnitX : Vec3.UnitY);
			var along = new SurfaceFrame { Origin = shape.Middle, Normal = d, X = x.Normalized() };
			Body2 made = Prism(modeler, math, mapper, r.Outer, depth, along, out frame, out _, out why);
			foreach (Vec2[] h in r.Holes)
			{
				if (made == null) break;
				Body2 hole = Prism(modeler, math, mapper, h, depth, along, out _, out _, out _);
				object[] rest = hole == null ? null : ((IBody2)made).Operations2((int)swBodyOperationType_e.SWBODYCUT, hole, out _) as object[];
				// A hole that cannot be cut out drops the whole tool.
				made = rest == null || rest.Length == 0 ? null : rest.Cast<Body2>().OrderByDescending(b => b.GetFaceCount()).First();
				if (made == null) why = "a hole could not be cut out of its tool";
			}
			return made;
		}
	}
}
