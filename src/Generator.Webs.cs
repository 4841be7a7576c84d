/*
 * Builds relief bodies by thickening a sheet copied from the chosen faces into a layer, then
 * joining or cutting web bodies against a copy of the target and judging the result by its volume
 * and an optional damage check. ApplyParallelWebs is the entry point: it makes the sheet, applies
 * developer switches, calls JoinWebs and checks that the volume moves the right way. BaseOf
 * supplies the target's starting copy. It takes a one-shot copy stored by TakeBaseFirst (or by the
 * negative DevDummyCopies path) when that copy belongs to the same target object, and otherwise
 * copies afresh. Prism turns a 2D outline on the faces into a prism tool, while FaultsAt and
 * WebIds only build log text. Volumes are in cubic metres and are printed as mm³ by scaling with
 * 1e9.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
	public static partial class Generator
	{
		/// <summary>
		/// Returns the joined body, or null with a reason in why. volume stays NaN unless the
		/// deboss path with webOnly false measures it, so callers must measure the body themselves
		/// when it is NaN.
		/// </summary>
		static Body2 JoinWebs(Modeler modeler, Body2 sheet, Body2 target, IList<Body2> webs, double hh, int side, bool emboss, out string why, out double volume, bool websInside = false)
		{
			why = null;
			volume = double.NaN;
			const int op1 = (int)(swBodyOperationType_e.SWBODYINTERSECT);
			const int uni = (int)(swBodyOperationType_e.SWBODYADD);
			const int sub = (int)(swBodyOperationType_e.SWBODYCUT);

			var layer = modeler.ThickenSheet(sheet.Copy2(false) as Body2, hh, side);
			if (layer == null) { why = "the layer could not be thickened"; return null; }

			Body2 body;
			if (emboss)
			{
				// Emboss: the layer is added to a fresh base, then each web is intersected with
				// the running body. When an intersection returns several bodies, the one with the
				// most faces is kept. Any web that leaves nothing fails the whole join.
				body = BodyWriter.Apply(BaseOf(target), layer, uni, out _);
				if (body == null) { why = "the layer did not join the body"; return null; }
				foreach (var web in webs)
				{
					var parts = body.Operations2(op1, web, out int errors) as object[];
					if (parts == null || parts.Length == 0)
					{
						why = "the web could not be cut away";
						return null;
					}
					body = parts.Cast<Body2>().OrderByDescending(b => b.GetFaceCount()).First();
				}
				return body;
			}

			// Deboss: the layer is cut from the base. webOnly holds when the target's
			// volume equals the layer plus that result to within a millionth of the target; for
			// example 10, 2 and 8 give a difference of zero. In that case the webs are used as
			// given and no volume guard follows.
			double volumeBefore = BodyWriter.Volume(target);
			double volumeLayer = BodyWriter.Volume(layer);
			var layered = BodyWriter.Apply(BaseOf(target), layer, sub, out _);
			double volumeCore = layered == null ? 0d : BodyWriter.Volume(layered);
			var webOnly = layered != null && Math.Abs(volumeBefore - volumeLayer - volumeCore) <= 1e-6 * volumeBefore;
			var piece = layered;
			int cored = 0;
			double lost = 0;
			foreach (var web in webs)
			{
				if (web.GetFaceCount() == 0) continue;
				var tools = new List<Body2> { web };
				// Otherwise each web is first cut against a copy of the target, and the resulting
				// parts become the tools joined back. If that cut gives nothing and reports a
				// nonzero error, it is retried the other way round, web copy minus target copy,
				// with its error in swapped.
				if (!webOnly && !websInside)
				{
					var webCopy = web.Copy2(false) as Body2;
					var cutTarget = target.Copy2(false) as Body2;
					var parts = cutTarget.Operations2(sub, web, out int err) as object[];
					int swapped = 0;
					if (parts == null || parts.Length == 0)
					{
						if (err != 0)
							parts = webCopy.Operations2(sub, target.Copy2(false) as Body2, out swapped) as object[];
					}
					// Empty output with no error, or with code 1067 from either attempt, skips
					// this web instead of failing.
					if ((parts == null || parts.Length == 0) && (err == 0 || swapped == 1067 || err == 1067))
						continue;
					if (parts == null || parts.Length == 0)
					{
						why = string.Format("the web could not be cut to the body (piece {0} of {1}, {2} faces, body check {3} fault(s), SOLIDWORKS' code {4})",
							webs.IndexOf(web) + 1, webs.Count, web.GetFaceCount(), web.Check2(), err);
						Log.Info("Relief", "straight walls, deeper than the wall: " + why);
						return null;
					}
					tools = parts.Cast<Body2>().ToList();
				}
				foreach (var tool in tools)
				{
					// When the layer cut failed, piece starts as null, so the first tool
					// becomes the piece and counts as put back.
					if (piece == null) { piece = tool; cored++; continue; }
					var core = webOnly ? 0d : BodyWriter.Volume(tool);
					var merged = BodyWriter.Apply(piece, tool, uni, out var merging);
					if (merged == null)
					{
						why = string.Format("the web did not join the body ({0} piece(s), {1} faces, body check {2} fault(s))",
							webs.Count, tool.GetFaceCount(), tool.Check2());
						return null;
					}
					// When Apply reports false through its out flag, the tool counts toward cored
					// and its own volume (0 when webOnly) is added to lost.
					if (!merging) { cored++; lost += core; }
					piece = merged;
				}
			}
			if (piece == null) { why = "nothing of the body is left"; return null; }
			if (!webOnly)
			{
				volume = BodyWriter.Volume(piece);
				// The result must have at least one tool counted as put back and must hold the
				// core plus half of lost. For example, a core of 8 and a lost volume of 2 require
				// a result of at least 9.
				if (cored == 0 || volume < volumeCore + 0.5 * lost)
				{
					why = string.Format("the web did not come back into the body (core {0:0.#} mm³, {1} part(s) of {2:0.#} mm³ put back, result {3:0.#} mm³)",
						volumeCore * 1e9, cored, lost * 1e9, volume * 1e9);
					Log.Info("Relief", "straight walls, deeper than the wall: " + why);
					return null;
				}
			}
			return piece;
		}

		/// <summary>
		/// Returns the new body with its volume in volume, or null with a reason in damage.
		/// </summary>
		public static Body2 ApplyParallelWebs(SldWorks app, IList<Face2> faces, Body2 target, IList<Body2> webs, double hh, int side, bool emboss, out string damage, bool check, out double volume)
		{
			volume = 0d;
			var modeler = app.GetModeler() as Modeler;
			var sheet = modeler.CreateSheetFromFaces(faces.Cast<Face2>().ToArray());
			if (sheet == null)
			{
				damage = "the faces could not be copied as one sheet";
				return null;
			}
			// Developer switch: values 1 and 2 replace the webs with copies made by Copy2(false)
			// or Copy2(true), and 3 passes them through AsKept. Any other value uses the webs as
			// given.
			if (DevHitWeb == 1)
				webs = webs.Select(w => w.Copy2(false) as Body2).ToList();
			else if (DevHitWeb == 2)
				webs = webs.Select(w => w.Copy2(true) as Body2).ToList();
			else if (DevHitWeb == 3)
				webs = AsKept(modeler, webs.ToList());
			if (DevTrace)
				Log.Info("Relief", string.Format("from the cache (way {0}), the web joined: ", DevHitWeb) + WebIds(webs));

			// A positive DevDummyCopies makes that many throwaway copies of the target. A negative
			// one makes that many copies of the target's base, then stores one more copy as the
			// one-shot base that JoinWebs' BaseOf call takes for this target.
			for (int copy = 0; copy < DevDummyCopies; copy++)
				GC.KeepAlive(target.Copy2(false));
			if (DevDummyCopies < 0)
			{
				var firstBase = BaseOf(target);
				for (int copy = 0; copy < -DevDummyCopies; copy++)
					GC.KeepAlive(firstBase.Copy2(false));
				_firstBase = firstBase.Copy2(false) as Body2;
				_firstBaseOf = target;
			}

			var body = JoinWebs(modeler, sheet, target, webs, hh, side, emboss, out damage, out double joined, false);
			if (body == null) return null;
			double before = BodyWriter.Volume(target);
			// JoinWebs leaves joined as NaN on the emboss and webOnly paths, so the body is
			// measured here instead.
			double after = double.IsNaN(joined) ? BodyWriter.Volume(body) : joined;
			volume = after;
			// The negated comparison also rejects a NaN volume. Embossing may not lower the volume
			// and debossing may not raise it; an equal volume passes either way.
			if (!(after > 1e-12) || (emboss ? after < before : after > before))
			{
				damage = string.Format("the volume went from {0:0.#} to {1:0.#} mm³", before * 1e9, after * 1e9);
				return null;
			}
			// With check off, damage is null and the body is returned after the volume test alone.
			damage = check ? BodyWriter.Damage(target, body, null, after, out _) : null;
			if (damage != null) return null;
			return body;
		}

		/// <summary>
		/// Describes up to eight of the body's check faults as text. Any exception, including one
		/// from reading the fault list, yields a "faults not read" line instead of being thrown.
		/// </summary>
		internal static string FaultsAt(Body2 body)
		{
			try
			{
				var faults = body.Check3;
				int count = faults != null ? faults.Count : 0;
				var lines = new List<string>();
				for (int at = 0; faults != null && at < Math.Min(8, count); at++)
				{
					object entity = faults.get_Entity2(at);
					// Faces supply their own box. For an edge, a box is spanned from its two end
					// vertices, and any other entity gets no location.
					double[] box = entity is Face2 face ? (double[])face.GetBox() : null;
					if (box == null && entity is Edge edge)
					{
						var start = (edge.GetStartVertex() as Vertex)?.GetPoint() as double[];
						var end = (edge.GetEndVertex() as Vertex)?.GetPoint() as double[];
						if (start != null && end != null)
						{
							box = new[]
							{
								Math.Min(start[0], end[0]), Math.Min(start[1], end[1]), Math.Min(start[2], end[2]),
								Math.Max(start[0], end[0]), Math.Max(start[1], end[1]), Math.Max(start[2], end[2])
							};
						}
					}

					string kind = "";
					try
					{
						if (entity is Curve curve)
						{
							curve.GetEndParams(out double t0, out double t1, out bool closed, out bool periodic);
							// Span multiplies the length of the first derivative that Evaluate2
							// returns (entries 3 to 5) by the parameter range. This equals the
							// curve's length when its speed is constant. It returns -1 when no
							// derivative came back.
							double Span(double[] d)
							{
								if (d != null && d.Length >= 6)
									return Math.Sqrt(d[3] * d[3] + d[4] * d[4] + d[5] * d[5]) * Math.Abs(t1 - t0);
								return -1d;
							}
							var first = curve.Evaluate2(t0, 1) as double[];
							var last = curve.Evaluate2(t1, 1) as double[];
							var middle = curve.Evaluate2((t0 + t1) / 2d, 0) as double[];
							kind = string.Format(" (a curve, kind {0}{1}: from ({2:0.####}, {3:0.####}, {4:0.####}) by ({5:0.####}, {6:0.####}, {7:0.####}) to ({8:0.####}, {9:0.####}, {10:0.####}) mm; ",
									curve.Identity(), closed ? ", closed" : "",
									first[0] * 1000d, first[1] * 1000d, first[2] * 1000d,
									middle[0] * 1000d, middle[1] * 1000d, middle[2] * 1000d,
									last[0] * 1000d, last[1] * 1000d, last[2] * 1000d)
								+ string.Format("its speed × its range {0:0.###} µm at the start, {1:0.###} µm at the end)",
									Span(first) * 1e6, Span(last) * 1e6);
						}
						else if (entity is Surface surface)
						{
							kind = string.Format(" (a surface, kind {0})", surface.Identity());
						}
						else if (entity != null)
						{
							kind = " (" + (entity is Body2 ? "a body" : entity is Loop2 ? "a loop" : entity is CoEdge ? "a coedge" : entity.GetType().Name) + ")";
						}
						else
						{
							kind = " (no entity given)";
						}
					}
					catch (Exception readFault)
					{
						kind = " (not read: " + readFault.Message + ")";
					}

					// Box centre and size, converted from metres to millimetres.
					string where = box == null ? "" : string.Format(" at ({0:0.##}, {1:0.##}, {2:0.##}), {3:0.###} × {4:0.###} × {5:0.###}",
						(box[0] + box[3]) / 2d * 1000d, (box[1] + box[4]) / 2d * 1000d, (box[2] + box[5]) / 2d * 1000d,
						(box[3] - box[0]) * 1000d, (box[4] - box[1]) * 1000d, (box[5] - box[2]) * 1000d);
					lines.Add(string.Format("{0} code {1}{2}{3}",
						entity is Face2 ? "face" : entity is Edge ? "edge" : entity is Vertex ? "vertex" : "entity",
						faults.get_ErrorCode(at), where, kind));
				}
				// The count is the full number of faults, even when only eight of them are
				// described.
				return count + " fault(s): " + string.Join("; ", lines);
			}
			catch (Exception ex)
			{
				return "faults not read (" + ex.Message + ")";
			}
		}

		/// <summary>
		/// Clears any stored base first. When BaseFirst is set and edit is given, it makes and
		/// copies a small throwaway box body (ignoring any error), then stores a copy of edit as
		/// the one-shot base for that same object.
		/// </summary>
		internal static void TakeBaseFirst(SldWorks app, Body2 edit)
		{
			_firstBase = null;
			_firstBaseOf = null;
			if (!BaseFirst || edit == null) return;
			try
			{
				var modeler = app.GetModeler() as Modeler;
				GC.KeepAlive(modeler.CreateBodyFromBox3(new double[] { 0d, 0d, 0d, 0d, 0d, 1d, 0.001, 0.001, 0.001 })?.Copy2(false));
			}
			catch (Exception)
			{
			}
			_firstBaseOf = edit;
			_firstBase = edit.Copy2(false) as Body2;
		}

		internal static bool HasBaseFirst(Body2 target)
		{
			return _firstBase != null && _firstBaseOf == target;
		}

		internal static void DropBaseFirst()
		{
			_firstBase = null;
			_firstBaseOf = null;
		}

		/// <summary>
		/// The stored copy is matched to target by reference and cleared when taken, so only the
		/// first call after storing gets it. Later calls copy target with DevBaseKeepsIds.
		/// </summary>
		internal static Body2 BaseOf(Body2 target)
		{
			if (HasBaseFirst(target))
			{
				var taken = _firstBase;
				_firstBase = null;
				_firstBaseOf = null;
				return taken;
			}
			return target.Copy2(DevBaseKeepsIds) as Body2;
		}

		/// <summary>
		/// The webs as the cache keeps them: saved and restored; as given where saving fails.
		/// </summary>
		static List<Body2> AsKept(Modeler modeler, List<Body2> webs)
		{
			var held = FeatureCache.SaveBodies(webs);
			if (held == null) return webs;
			var back = FeatureCache.RestoreBodies(modeler, held);
			FeatureCache.Release(held);
			return back != null && back.Count == webs.Count ? back : webs;
		}

		/// <summary>
		/// Log text: counts all web faces and those with a nonzero face ID, listing at most twelve
		/// IDs followed by an ellipsis when there are more.
		/// </summary>
		static string WebIds(IEnumerable<Body2> webs)
		{
			var ids = new List<int>();
			int faceCount = 0;
			foreach (var web in webs)
			{
				foreach (Face2 face in (object[])web.GetFaces())
				{
					faceCount++;
					int id = face.GetFaceId();
					if (id != 0) ids.Add(id);
				}
			}
			return string.Format("{0} faces, {1} with a face ID", faceCount, ids.Count)
				+ (ids.Count > 0 ? " (" + string.Join(", ", ids.Take(12)) + (ids.Count > 12 ? ", …" : "") + ")" : "");
		}

		/// <summary>
		/// Makes a prism tool standing on a 2D loop mapped onto the faces, or returns null with a
		/// reason. tooCurved is set only when the faces under the loop bend past
		/// ParallelTurnLimit(depth) degrees. A frame given in use skips that test and is used as
		/// is.
		/// </summary>
		static Body2 Prism(Modeler modeler, MathUtility math, SurfaceMapper mapper, Vec2[] loop, double depth, SurfaceFrame? use, out SurfaceFrame? frame, out bool tooCurved, out string why)
		{
			why = null;
			tooCurved = false;
			var raw = loop;
			loop = Smooth(loop, true);
			// The shoelace sum gives twice the signed area. A negative sum means clockwise order,
			// so both the smoothed and the raw loop are reversed, keeping them counterclockwise
			// and in step.
			double area2 = 0d;
			for (int k = 0; k < loop.Length; k++)
			{
				var p0 = loop[k];
				var p1 = loop[(k + 1) % loop.Length];
				area2 += p0.X * p1.Y - p1.X * p0.Y;
			}
			if (area2 < 0d)
			{
				loop = Enumerable.Reverse(loop).ToArray();
				raw = Enumerable.Reverse(raw).ToArray();
			}

			// Without a given frame, the frame is taken at the average of the loop's points,
			// falling back to its first point.
			frame = use ?? mapper.Frame(new Vec2(loop.Average(p => p.X), loop.Average(p => p.Y))) ?? mapper.Frame(loop[0]);
			if (!frame.HasValue)
			{
				why = "its middle is off the faces";
				return null;
			}
			var o = frame.Value.Origin;
			var n = frame.Value.Normal;
			var x = frame.Value.X;

			int count = loop.Length;
			var points = new Vec3[count];
			for (int k = 0; k < count; k++)
			{
				var mapped = mapper.Map(loop[k]);
				if (!mapped.HasValue)
				{
					why = "it leaves the faces";
					return null;
				}
				points[k] = mapped.Value;
			}

			if (!use.HasValue)
			{
				double limit = ParallelTurnLimit(depth);
				double cosLimit = Math.Cos(limit * Math.PI / 180d);
				bool turns = false;
				var normalSum = n;
				// Samples about twelve normals, one every count/12 points (every point for short
				// loops). The loop counts as turning when any sampled normal lies more than limit
				// degrees from the frame normal.
				for (int k = 0; k < count; k += Math.Max(1, count / 12))
				{
					var at = mapper.Frame(loop[k]);
					if (at.HasValue)
					{
						normalSum += at.Value.Normal;
						if (at.Value.Normal.Dot(n) < cosLimit) turns = true;
					}
				}
				if (turns)
				{
					var centre = default(Vec3);
					foreach (var point in points) centre += point;
					centre *= 1d / count;
					var planeNormal = default(Vec3);
					// Summing the cross products of consecutive points about the centre gives the
					// normal of the loop's plane. It is then flipped, if needed, to agree with the
					// summed face normals.
					for (int k = 0; k < count; k++)
						planeNormal += (points[k] - centre).Cross(points[(k + 1) % count] - centre);
					double spread = double.MaxValue;
					if (planeNormal.Length > 1e-14)
					{
						var axis = planeNormal.Normalized();
						if (axis.Dot(normalSum) < 0d) axis = -axis;
						double originHeight = (o - centre).Dot(axis);
						spread = 0d;
						// For each point, spread takes twice the angle whose tangent is the
						// origin's height difference along the axis divided by the point's
						// distance from the axis, in degrees, and keeps the largest. Points within
						// 1e-9 of the axis are skipped.
						for (int k = 0; k < count; k++)
						{
							double height = (points[k] - centre).Dot(axis);
							double off = (points[k] - centre - axis * height).Length;
							if (off > 1e-9)
								spread = Math.Max(spread, 2d * Math.Atan2(Math.Abs(originHeight - height), off) * 180d / Math.PI);
						}
						if (spread <= limit)
						{
							n = axis;
							var along = x - n * x.Dot(n);
							// If X is parallel to the new normal, a world axis not close to the
							// normal is crossed with it to give a usable X.
							if (along.Length < 1e-6)
								along = (Math.Abs(n.X) < 0.9 ? new Vec3(1d, 0d, 0d) : new Vec3(0d, 1d, 0d)).Cross(n);
							x = along.Normalized();
							frame = new SurfaceFrame { Origin = o, Normal = n, X = x };
						}
					}
					// A degenerate plane normal leaves spread at MaxValue, so that case also ends
					// here as too curved.
					if (spread > limit)
					{
						tooCurved = true;
						why = "it spans too much of the faces' curvature";
						return null;
					}
				}
			}

			var onPlane = new Vec3[count];
			double rise = 0d;
			for (int k = 0; k < count; k++)
			{
				// Points are dropped onto the frame plane, and rise keeps the largest distance
				// removed so that the prism can reach past it.
				double height = (points[k] - o).Dot(n);
				rise = Math.Max(rise, Math.Abs(height));
				onPlane[k] = points[k] - n * height;
			}

			List<(Vec3[], bool)> sides = null;
			int oneCurve = -1;
			if (PrismSides != 0)
			{
				// Side pieces come from the raw, unsmoothed loop. oneCurve records why a side-less
				// tool is used: 0 for fewer than two pieces, 1 for a piece leaving the faces or
				// for bad sides after merging, and 2 for sides that failed to build.
				var pieces = Relief2D.SmoothPieces(raw);
				if (pieces.Count < 2) oneCurve = 0;
				if (pieces.Count >= 2)
				{
					sides = new List<(Vec3[], bool)>();
					foreach (var piece in pieces)
					{
						var flat = piece.Item1;
						bool straight = piece.Item2;
						var side = new Vec3[flat.Length];
						bool off = false;
						for (int k = 0; k < flat.Length && !off; k++)
						{
							var mapped = mapper.Map(flat[k]);
							if (!mapped.HasValue) { off = true; break; }
							side[k] = mapped.Value - n * (mapped.Value - o).Dot(n);
						}
						if (off)
						{
							sides = null;
							oneCurve = 1;
							break;
						}
						sides.Add((side, straight));
					}
					// While more than two sides remain, a straight side whose ends lie less than
					// 2e-5 apart is removed, and its neighbours' shared ends move to its midpoint.
					// The index then steps back so the side that moves into its place is checked
					// too.
					for (int s = 0; sides != null && s < sides.Count && sides.Count > 2; s++)
					{
						var (run, straight) = sides[s];
						if (straight && !((run[run.Length - 1] - run[0]).Length >= 2e-5))
						{
							var mid = (run[0] + run[run.Length - 1]) * 0.5;
							var before = sides[(s - 1 + sides.Count) % sides.Count].Item1;
							var after = sides[(s + 1) % sides.Count].Item1;
							before[before.Length - 1] = mid;
							after[0] = mid;
							sides.RemoveAt(s--);
						}
					}
					if (sides != null && (sides.Count < 2 || sides.Any(sd => sd.Item2 && (sd.Item1[sd.Item1.Length - 1] - sd.Item1[0]).Length < 2e-5)))
					{
						sides = null;
						oneCurve = 1;
					}
				}
			}

			// area scales the loop's squared units by 1e-6. For example, area2 = 200 with reach
			// 0.002 gives area = 1e-4 and expect = 1e-4 × 2 × 0.002 = 4e-7.
			double reach = depth + rise + 0.0003;
			double area = Math.Abs(area2) / 2d * 1e-6;
			double expect = area * 2d * reach;
			var prism = new PrismFrame { Modeler = modeler, Math = math, Origin = o, Normal = n, XAxis = x, Outline = onPlane, Sides = sides, Reach = reach, Expected = expect };
			// The first way thickens the sheet both ways, the other extrudes it one way.
			Body2 Tool(bool firstWay, bool withSides) => TryPrism(firstWay, withSides, prism);

			// path records which attempt built the tool: 0 and 1 with sides in either direction, 2
			// and 3 without sides, and 4 when no tool was made. Falling back to side-less attempts
			// after the sided ones fail sets oneCurve to 2.
			int path = sides != null ? 0 : 2;
			var tool = Tool(true, sides != null);
			if (tool == null)
			{
				path++;
				tool = Tool(false, sides != null);
			}
			if (tool == null && sides != null)
			{
				path = 2;
				oneCurve = 2;
				tool = Tool(true, false);
				if (tool == null)
				{
					path = 3;
					tool = Tool(false, false);
				}
			}
			if (tool == null)
			{
				why = "SOLIDWORKS could not make a sound tool of it";
				PrismPaths[4]++;
				return null;
			}
			PrismPaths[path]++;
			// PrismOneCurve is counted only for side-less tools with a recorded reason, so when
			// PrismSides is zero it is never counted.
			if (path >= 2 && oneCurve >= 0) PrismOneCurve[oneCurve]++;
			return tool;
		}
	}
}
