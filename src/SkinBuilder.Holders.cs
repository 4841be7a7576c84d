/*
 * Small holder classes for SkinBuilder: each keeps the values one step needs plus a link back to
 * its parent holder, and exposes methods that build curves, surfaces, topology records or filters
 * later on demand. For one drilling, AcrossFit welds the outline parts into closed loops of shared V
 * vertices and E edges whose curves are made only when called. The RimVertices/SharedEdgeHolder/StretchHolder chain shares one
 * vertex dictionary and one set of edge and vertex lists, so rims seen from both sides of an
 * overlap are recorded once. TopHolder and its children pick, cut, offset and share top surfaces, and
 * PadTally counts the shapes left to the booleans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        // --------------------------------------------------------------- one drilling

        private sealed partial class AcrossFit
        {
            // =================================================================== per drilling
            /// <summary>
            /// The outline of a shape that runs across two faces, one curve per part.
            /// Each part is a straight line where that outline is straight, a cubic
            /// through its control points otherwise.
            /// </summary>
            internal bool FitOutline(List<SkinCross.Part> parts, bool atFar, out SkinBuilder.E[] es, out SkinBuilder.V[] starts, out double[] tols)
            {
                // Each part gets its control points from FitSide; one null locus fails the whole
                // outline, leaving the out arrays only partly filled.
                int n = parts.Count;
                es = new SkinBuilder.E[n]; starts = new SkinBuilder.V[n];
                tols = new double[n];
                var loci = new Vec3[n][]; var knobs = new double[n][]; var straight = new bool[n];
                for (int p = 0; p < n; p++)
                {
                    loci[p] = FitSide(parts[p], atFar, out knobs[p], out straight[p]);
                    if (loci[p] == null) return false;
                    // Tolerances start at -1 so that the later "tols[p] > 0" check tells widened
                    // parts apart; any weld at a crossing sets a value of at least 5e-9.
                    tols[p] = -1;
                }
                // Weld each boundary's two parts at their crossing, before any curve is
                // written, so the two ends of a boundary are one point; the gap closed
                // there widens the tolerance of the part that was moved.
                for (int p = 0; p < n; p++)
                {
                    // The index wraps, so the last part's end is welded to the first part's start
                    // and the loop closes.
                    int nx = (p + 1) % n;
                    Vec3 sp = loci[p][loci[p].Length - 1], sn = loci[nx][0];
                    // When this part runs to the crossing on the first face, its own end is kept
                    // and the next part is moved; otherwise the next part's start is kept and this
                    // part is moved.
                    bool mine = parts[p].ToCrossing && parts[p].OnFirst;
                    Vec3 w = mine ? sp : sn;
                    // w equals one of the two points, so one distance is zero and gap is their
                    // separation. Example: sp (0,0,0), sn (0,0,1e-6), mine true gives w = sp, gap
                    // 1e-6, and tols[nx] becomes 2e-6 + 5e-9.
                    double gap = Math.Max((sp - w).Length, (sn - w).Length);
                    // Only welds at a crossing raise worstGap and widen a tolerance; other joints
                    // are still snapped on the next line, without widening.
                    if (parts[p].ToCrossing) { worstGap = Math.Max(worstGap, gap); int j = mine ? nx : p; tols[j] = Math.Max(tols[j], 2 * gap + 5e-9); }
                    // Both ends are overwritten with the same point, so the two loci meet exactly.
                    loci[p][loci[p].Length - 1] = w; loci[nx][0] = w;
                    // Every index is reached as nx once, so after this loop all starts exist;
                    // starts[nx] becomes both the B of part p and the A of part nx.
                    starts[nx] = new SkinBuilder.V { P = w };
                }
                for (int p = 0; p < n; p++)
                {
                    int nx = (p + 1) % n;
                    var loc = loci[p]; var kn = knobs[p];
                    // a and b are copied per pass because the curve lambdas run later; a straight
                    // part goes between the welded ends, and a curved one uses its locus, whose
                    // ends were welded too.
                    Vec3 a = starts[p].P, b = starts[nx].P;
                    es[p] = new SkinBuilder.E
                    {
                        Curve = straight[p] ? (Func<Curve>)(() => SkinBuilder.Line(modeler, a, b)) : () => SkinBuilder.Cubic(modeler, loc, kn),
                        A = starts[p], B = starts[nx], Tol = tols[p],
                        What = $"a shape over two faces: a {(straight[p] ? "straight" : "curved")} piece of its outline at its {(atFar ? "top / floor" : "foot")} on its {(parts[p].OnFirst ? "first" : "second")} face, {loc.Length} control points"
                    };
                    // A widened edge widens both of its vertices too.
                    if (tols[p] > 0) { starts[p].Tol = Math.Max(starts[p].Tol, tols[p]); starts[nx].Tol = Math.Max(starts[nx].Tol, tols[p]); }
                }
                return true;
            }

            /// <summary>
            /// Builds the cubic through the holder's cc points and ck knots when called.
            /// </summary>
            internal Curve CommonCurve() => SkinBuilder.Cubic(modeler, cc, ck);

            // =================================================================== per pad / notch
            /// <summary>
            /// For each run, the index of the part whose Run is that run, or -1 where
            /// no part stands for it.
            /// </summary>
            internal int[] PartOfRun(List<SkinCross.Part> parts)
            {
                // FindIndex returns the first match, so where two parts claim one run the lower
                // index wins. Example: with m = 3 and parts whose Runs are 2 and 0, r is [1, -1,
                // 0].
                var r = new int[m];
                for (int j = 0; j < m; j++) r[j] = parts.FindIndex(q => q.Run == j);
                return r;
            }

            // A chain of far edges closed by the common edge, each with its walk
            // direction: forwards when embossed, backwards otherwise.
            internal (E e, int dir)[] FarLoop(List<int> chain, bool startsAtFirst)
            {
                // Example: for chain [2, 5], embossed gives far2 +, far5 +, then common; otherwise
                // far5 -, far2 -, then common with the opposite direction, so the loop runs the
                // other way round.
                var L = new List<(SkinBuilder.E e, int dir)>();
                if (emboss) { foreach (int j in chain) L.Add((farE[j], 1)); L.Add((common, startsAtFirst ? -1 : 1)); }
                else { for (int s = chain.Count - 1; s >= 0; s--) L.Add((farE[chain[s]], -1)); L.Add((common, startsAtFirst ? 1 : -1)); }
                return L.ToArray();
            }

            // The two faces' surfaces pushed off to the far end.
            internal Surface FarSurfaceA() => pfA.Offset(far, geo.FarBox);
            /// <summary>
            /// The second face is offset to its own box, farBoxB, not to geo.FarBox.
            /// </summary>
            internal Surface FarSurfaceB() => pfB.Offset(far, farBoxB);
        }

        /// <summary>
        /// Keeps two end points so that a straight edge between them can be made later through the
        /// parent's modeler.
        /// </summary>
        private sealed class LineHolder
        {
            public Vec3 pa;
            public Vec3 pb;
            public SkinBuilder.AcrossFit parent;

            internal Curve MakeLine() => SkinBuilder.Line(parent.modeler, pa, pb);
        }

        private sealed class PlaneHolder
        {
            public Vec3 a;
            public Vec3 look;
            public Vec3 dir;
            public SkinBuilder.AcrossFit parent;

            /// <summary>
            /// A plane through a, with look as its normal and dir as its reference direction.
            /// </summary>
            internal Surface MakePlane() => parent.modeler.CreatePlanarSurface2(
                        new[] { a.X, a.Y, a.Z }, new[] { look.X, look.Y, look.Z },
                        new[] { dir.X, dir.Y, dir.Z }) as Surface;
        }

        private sealed class NetHolder
        {
            public double[,,] net;
            public double[] ku;
            public SkinBuilder.AcrossFit parent;

            /// <summary>
            /// Writes a surface from the control net and knots ku, with the fixed knot vector from
            /// BsplineFit.Knots(4, 3).
            /// </summary>
            internal Surface MakeNetSurface() => DisplaceWriter.Create(parent.modeler, net, ku, BsplineFit.Knots(4, 3));
        }

        /// <summary>
        /// Topology records in parallel lists: index k of par, chi and sen together describe one
        /// parent–child link and its sense.
        /// </summary>
        private sealed class FrontTopology
        {
            public List<int> topo;
            public List<int> par;
            public List<int> chi;
            public List<int> sen;
            public int frontId;

            /// <summary>
            /// The returned index is the entity's place in topo and is what LinkFront takes as a or b, so
            /// an entity must be added before it is linked.
            /// </summary>
            internal int AddFrontEntity(swTopoEntity_e t) { topo.Add((int)t); return topo.Count - 1; }
            internal void LinkFront(int a, int b, int s) { par.Add(a); chi.Add(b); sen.Add(s); }
            internal bool IsFrontFace(Face2 f) => f.GetFaceId() == frontId;
        }

        private sealed class RimVertices
        {
            /// <summary>
            /// Points whose Key matches share one V, so edges meeting at the same place join at a
            /// single vertex.
            /// </summary>
            public Dictionary<(long, long, long), V> vertexAt;
            public List<V> vertices;
            public Modeler modeler;
            public List<E> edges;

            internal V VertexAt(double[] p)
            {
                // A new vertex goes into both the dictionary and the list, so the list holds each
                // vertex once, in the order first seen.
                if (!vertexAt.TryGetValue(Key(p), out V v)) { vertexAt[Key(p)] = v = new V { P = new Vec3(p[0], p[1], p[2]) }; vertices.Add(v); }
                return v;
            }
        }

        private sealed class SharedEdgeHolder
        {
            public SharedFit shared;
            public SkinBuilder.RimVertices parent;

            /// <summary>
            /// Matches only crossings on the shared edge being handled.
            /// </summary>
            internal bool OnSharedEdge((Across a, bool onA) x) => x.a.Edge == shared;
        }

        private sealed class StretchHolder
        {
            public double t0;
            public double t1;
            public HashSet<E> known;
            public HashSet<V> knownV;
            public SkinBuilder.SharedEdgeHolder parent;

            /// <summary>
            /// The bounds are strict, so a crossing touching t0 or t1 is not counted as inside.
            /// </summary>
            internal bool InsideStretch((Across a, bool onA) x) => x.a.Edge == parent.shared && x.a.SLow > t0 && x.a.SHigh < t1;

            /// <summary>
            /// The rim of one side of an overlap: its edges and vertices are recorded
            /// once, the side is marked done, and the edges come back in order from
            /// <paramref name="vin"/>, each with its walk direction.
            /// </summary>
            internal IEnumerable<(E e, int dir)> RimOf(Across over, bool onA, V vin)
            {
                var rim = onA ? over.RimA : over.RimB;
                // known and knownV persist across calls, so a rim edge or vertex already recorded
                // from the other side is not added again.
                foreach (var q in rim) { if (known.Add(q.Item1)) parent.parent.edges.Add(q.Item1); if (knownV.Add(q.Item2)) parent.parent.vertices.Add(q.Item2); if (knownV.Add(q.Item3)) parent.parent.vertices.Add(q.Item3); }
                if (onA) over.DoneA = true; else over.DoneB = true;
                // The method is not an iterator, so recording and marking happen at the call. It
                // expects a non-empty rim: if its first start vertex is vin it is walked forwards
                // with +1, otherwise it is reversed with -1 throughout.
                return rim[0].Item2 == vin ? rim.Select(x => (x.Item1, 1)).ToList()
                                           : rim.AsEnumerable().Reverse().Select(x => (x.Item1, -1)).ToList();
            }
        }

        private sealed class CubicHolder
        {
            public Vec3[] c;
            public double[] k;
            public SkinBuilder.StretchHolder parent;

            /// <summary>
            /// The modeler is reached through the chain of parent holders.
            /// </summary>
            internal Curve MakeCubic() => SkinBuilder.Cubic(parent.parent.parent.modeler, c, k);
        }

        private sealed class PadLevels
        {
            public double height;
            public Planned plan;

            /// <summary>
            /// Level is height times depth rounded to 1e-6, so near-equal levels compare equal.
            /// Example: height 2, depth 0.3333333 gives 0.6666666, stored as 0.666667.
            /// </summary>
            internal double LevelOf(ReliefRegion r) => Math.Round(height * r.Depth * 1e6) / 1e6;
            /// <summary>
            /// The 1e-6 threshold matches the rounding step; anything lower would round to a level
            /// of zero or near it.
            /// </summary>
            internal bool IsRaised(ReliefRegion r) => r.Depth * height >= 1e-6;
            /// <summary>
            /// The box order here is minX, minY, maxX, maxY, taken from the outer outline only;
            /// holes are ignored.
            /// </summary>
            internal (double level, double[] box, Vec2[] o) LevelBoxOf(ReliefRegion r) =>
                (LevelOf(r), new[] { r.Outer.Min(q => q.X), r.Outer.Min(q => q.Y), r.Outer.Max(q => q.X), r.Outer.Max(q => q.Y) }, r.Outer);
        }

        private sealed class PadTally
        {
            public Dictionary<string, int> reasons;
            public List<(ReliefRegion region, Stand stand, double level, double[] box)> plans;
            public Dictionary<int, Picked> picked;
            public SkinBuilder.PadLevels parent;
            public Func<int, bool> mhp;

            // A shape left to the booleans, counted by its reason.
            internal void LeaveToBooleans(ReliefRegion r, string reason)
            {
                // Logged only when Dump is set; the count below is kept either way.
                if (Dump) Log.Info("Relief", $"skin dump: left to the booleans — {reason}: a shape at ({r.Centre.X:0.###}, {r.Centre.Y:0.###}) mm in the view, {r.Outer.Length} points, {r.Holes.Count} hole(s)");
                parent.plan.Rest.Add(r);
                // Counts start at 1 on a reason's first use.
                reasons[reason] = reasons.TryGetValue(reason, out int count) ? count + 1 : 1;
            }

            /// <summary>
            /// Example: reasons {x: 1, y: 3} give "3 × y, 1 × x".
            /// </summary>
            internal string ReasonText() => string.Join(", ", reasons.OrderByDescending(x => x.Value).Select(x => x.Value + " × " + x.Key));
            internal double BoxMinX(int i) => plans[i].box[0];
            /// <summary>
            /// True when face f has neither pads nor notches; the indexer throws if f was never
            /// picked.
            /// </summary>
            internal bool IsUntouched(int f) => picked[f].Pads.Count == 0 && picked[f].Notches.Count == 0;
        }

        private sealed class DroppedPlans
        {
            public HashSet<int> out_;
            public SkinBuilder.PadTally parent;

            /// <summary>
            /// Keeps plans whose index is not in out_; the plan itself is not looked at.
            /// </summary>
            internal bool IsKept((ReliefRegion region, Stand stand, double level, double[] box) x, int i) => !out_.Contains(i);
        }

        private sealed class PlanAt
        {
            public int i;
            public SkinBuilder.DroppedPlans parent;
        }

        private sealed class NeighbourTest
        {
            public Vec2[] oi;
            public SkinBuilder.PlanAt parent;

            /// <summary>
            /// A neighbour counts only at a different level, and only when the boxes pass doh and
            /// HeightsByBox is set, doi holds for the outlines, or the outlines come closer than
            /// NearGap.
            /// </summary>
            internal bool IsNeighbour((double level, double[] box, Vec2[] o) y) => y.level != parent.parent.parent.plans[parent.i].level
                        && ClearOfOwnLoops(parent.parent.parent.plans[parent.i].box, y.box)
                        && (HeightsByBox || PolysOverlap(oi, y.o) || OutlineGap(oi, y.o) < NearGap);
        }

        private sealed class BackTopology
        {
            public List<int> topo;
            public List<int> par;
            public List<int> chi;
            public List<int> sen;
            public HashSet<int> backIds;
            public Dictionary<int, int> tagOf;

            internal int AddBackEntity(swTopoEntity_e t) { topo.Add((int)t); return topo.Count - 1; }
            internal void LinkBack(int a, int b, int s) { par.Add(a); chi.Add(b); sen.Add(s); }
            /// <summary>
            /// True for faces not in backIds.
            /// </summary>
            internal bool IsNotBack(Face2 f) => !backIds.Contains(f.GetFaceId());
            /// <summary>
            /// True only for faces tagged with a positive value; untagged faces are false.
            /// </summary>
            internal bool IsTagged(Face2 f) => tagOf.TryGetValue(f.GetFaceId(), out int tC) && tC > 0;
        }

        private sealed class EdgeLabels
        {
            public bool back;
            public Func<(E e, int dir), string> labelOne;
            public Func<(E e, int dir)[], string> labelAll;

            /// <summary>
            /// The per-edge formatter is cached in labelOne on first use and reused after.
            /// </summary>
            internal string LabelList((E e, int dir)[] l) => string.Join(",", l.Select(labelOne ?? (labelOne = LabelOf)));
            /// <summary>
            /// On the back side the label comes from Back and the sign is flipped. Example: dir 1
            /// with back true gives e.Back followed by "-".
            /// </summary>
            internal string LabelOf((E e, int dir) x) => (back ? x.e.Back : x.e.Front) + (x.dir * (back ? -1 : 1) > 0 ? "+" : "-");
        }

        private sealed class RingFrame
        {
            public int[] faceOf;
            public int m;
            public Vec3 n;
            public Vec3 o;
            public Vec3 x;
            public Vec3 ey;

            /// <summary>
            /// Finds the longest cyclic run of entries equal to f and returns its middle index, or
            /// -1 when f is absent or fills every entry. Example: m = 6, faceOf [1,1,0,1,1,1], f 1:
            /// the run starts at 3 with length 5, giving (3 + 2) % 6 = 5.
            /// </summary>
            internal int MiddleOfLongestRun(int f)
            {
                int bs = -1, be = 0;
                for (int j = 0; j < m; j++)
                {
                    if (faceOf[j] != f || faceOf[(j - 1 + m) % m] == f) continue;
                    int e = 0;
                    while (e < m && faceOf[(j + e) % m] == f) e++;
                    if (e > be) { be = e; bs = j; }
                }
                return bs >= 0 ? (bs + be / 2) % m : -1;
            }

            /// <summary>
            /// Drops q onto the plane through o along n, assuming n is a unit vector.
            /// </summary>
            internal Vec3 OntoPlane(Vec3 q) => q - n * (q - o).Dot(n);
            /// <summary>
            /// Coordinates of q in the plane along the axes x and ey, measured from o.
            /// </summary>
            internal Vec2 InPlane(Vec3 q) => new Vec2((q - o).Dot(x), (q - o).Dot(ey));
        }

        private sealed class StandProjection
        {
            public SkinBuilder.Stand p;
            public NurbsSurface ns;
            public Modeler modeler;

            /// <summary>
            /// uu and vv carry the previous answer: the first call projects globally, later ones
            /// search near the last parameters. A miss over 1e-6 retries globally and fails if it
            /// is still off; a plan point that Map cannot place fails at once.
            /// </summary>
            internal bool ProjectPlan(Vec3 plan, ref double uu, ref double vv, bool first)
            {
                Vec3? tgt = p.Map(new Vec2(plan.X, plan.Y)); if (!tgt.HasValue) return false;
                if (first) ns.Project(tgt.Value, out uu, out vv); else ns.ProjectNear(tgt.Value, ref uu, ref vv, 1e-9);
                if ((ns.Point(uu, vv) - tgt.Value).Length > 1e-6) { ns.Project(tgt.Value, out uu, out vv); if ((ns.Point(uu, vv) - tgt.Value).Length > 1e-6) return false; }
                return true;
            }
        }

        private sealed class SideCurves
        {
            public Vec3[] fk;
            public double[] kk;
            public Vec3[] rk;
            public Vec3 f0;
            public Vec3 t0;
            public SkinBuilder.StandProjection parent;

            /// <summary>
            /// Both cubics share the knots kk, so the front and rear curves are parametrised alike.
            /// </summary>
            internal Curve FrontCubic() => SkinBuilder.Cubic(parent.modeler, fk, kk);
            internal Curve RearCubic() => SkinBuilder.Cubic(parent.modeler, rk, kk);
            internal Curve EndLine() => SkinBuilder.Line(parent.modeler, f0, t0);
        }

        private sealed class StandNet
        {
            public double[,,] net;
            public double[] ku;
            public SkinBuilder.StandProjection parent;

            internal Surface MakeStandSurface() => DisplaceWriter.Create(parent.modeler, net, ku, BsplineFit.Knots(4, 3));
        }

        private sealed class TopHolder
        {
            public NurbsSurface ns;
            public SkinBuilder.Stand first;
            public Vec3 onFace;
            public bool bsurf;
            public double[] raw;
            public Modeler modeler;
            public double nsSide;
            public Dictionary<double, Surface> sharedTops;
            public Surface surf;
            public Func<Surface> wholeFactory;

            internal double SideSpread(bool alongU)
            {
                double rd = 0;
                // Largest distance between the two opposite boundaries, sampled at nine points;
                // zero means those boundaries meet along their length.
                for (int j = 0; j <= 8; j++) { double t = j / 8.0; Vec3 q0 = alongU ? ns.PointAt01(0, t) : ns.PointAt01(t, 0), q1 = alongU ? ns.PointAt01(1, t) : ns.PointAt01(t, 1); rd = Math.Max(rd, (q0 - q1).Length); }
                return rd;
            }

            /// <summary>
            /// Distance from the pair's first point to first.First.
            /// </summary>
            internal double FromFirst((Vec3 p, Vec3 q) q) => (q.p - first.First).Length;

            internal string PointOnText(Surface sf)
            {
                // Gives "none" when sf is not an ISurface or the evaluation returns fewer than
                // three values.
                double[] q = (sf as ISurface)?.EvaluateAtPoint(onFace.X, onFace.Y, onFace.Z) as double[];
                return q != null && q.Length >= 3 ? $"({q[0]:0.###}, {q[1]:0.###}, {q[2]:0.###})" : "none";
            }

            /// <summary>
            /// This skin's top: the surface cut (BsplineCut) to the pad's box widened by
            /// TopMargin, or null when tops are not cut, the surface is not a B-spline,
            /// the box is empty or the cut fails.
            /// </summary>
            internal Surface CutTop(double[] box)
            {
                // Here the box order is u0, u1, v0, v1; the negated comparisons also reject NaN
                // bounds.
                if (TopSurfaces != 1 || !bsurf || box == null || !(box[0] <= box[1]) || !(box[2] <= box[3])) return null;
                // Margin is TopMargin of the box span, at least 1% of the surface's range.
                // Example: box u 0.2–0.4, TopMargin 0.1, range 0–1 gives 0.02, so the cut spans
                // 0.18–0.42.
                double uu = Math.Max(TopMargin * (box[1] - box[0]), 1e-2 * (ns.UMax - ns.UMin));
                double vv = Math.Max(TopMargin * (box[3] - box[2]), 1e-2 * (ns.VMax - ns.VMin));
                double[] cut;
                Surface cut3;
                // A failed cut is logged and gives null, so the caller falls back to a shared
                // whole surface.
                try { cut = BsplineCut.CutPacked(raw, box[0] - uu, box[1] + uu, box[2] - vv, box[3] + vv, out _, 0.7); }
                catch (Exception e) { Log.Info("Relief", "a top's surface was not cut to its pad (" + e.Message + ")"); return null; }
                if (cut == null) return null;
                // A negative nsSide uses the swapped packed form.
                cut3 = FromPacked(modeler, nsSide > 0 ? cut : SkinMath.SwappedPacked(cut));
                if (cut3 == null) return null;
                _topsCut++;
                return Hold(cut3);
            }

            internal void ClearSharedTops() => sharedTops.Clear();
            internal Surface OffsetTop(double d, double[] box, Func<Surface> whole)
            {
                // With TopSurfaces 0 every call offsets the whole surface afresh; otherwise a cut
                // top is tried, and failing that one whole offset per distance is shared.
                if (TopSurfaces == 0) { _topsWhole++; return Hold(modeler.CreateOffsetSurface(whole(), d) as Surface); }
                Surface f0 = CutTop(box);
                if (f0 != null) return Hold(modeler.CreateOffsetSurface(f0, d) as Surface);
                // The cache is keyed by the exact distance and is emptied by ClearSharedTops; whole() runs
                // only on a miss, and callers with the same d get the same instance.
                if (!sharedTops.TryGetValue(d, out Surface s)) sharedTops[d] = s = Hold(modeler.CreateOffsetSurface(whole(), d) as Surface);
                _topsShared++;
                return s;
            }
            internal Surface SurfaceCopy() => Hold(surf.Copy() as Surface);
            /// <summary>
            /// The whole-surface factory is cached in wholeFactory on first use.
            /// </summary>
            internal Surface OffsetCopyTop(double d, double[] box) => OffsetTop(d, box, wholeFactory ?? (wholeFactory = WholeCopy));
            internal Surface WholeCopy() => Hold(surf.Copy() as Surface);
        }

        private sealed class PlaneTop
        {
            public Vec3 nrm;
            public Vec3 along;
            public SkinBuilder.TopHolder parent;

            internal Surface PlaneAt(double d)
            {
                // The plane is moved by d along nrm from onFace; the box is never used, so planes
                // are never cut.
                Vec3 org = parent.onFace + nrm * d;
                return parent.modeler.CreatePlanarSurface2(
                        new[] { org.X, org.Y, org.Z },
                        new[] { nrm.X, nrm.Y, nrm.Z },
                        new[] { along.X, along.Y, along.Z }) as Surface;
            }

            internal Surface BasePlane() => PlaneAt(0);
            internal Surface OffsetPlane(double d, double[] box) => PlaneAt(d);
        }

        private sealed class PackedTop
        {
            public double[] data;
            public SkinBuilder.TopHolder parent;

            internal Surface WholePacked() => SkinBuilder.Hold(FromPacked(parent.modeler, data));
            /// <summary>
            /// Same choice as OffsetTop, with the surface rebuilt from the packed data as the whole.
            /// </summary>
            internal Surface OffsetPacked(double d, double[] box) => parent.OffsetTop(d, box, WholePacked);
        }

        private sealed class SpunTop
        {
            public Surface spun;
            public SkinBuilder.TopHolder parent;

            internal Surface SpunCopy() => Hold(spun.Copy() as Surface);
            /// <summary>
            /// Always a fresh offset of a copy: never cut to the box and never shared.
            /// </summary>
            internal Surface OffsetSpun(double d, double[] box) => Hold(parent.modeler.CreateOffsetSurface(spun.Copy() as Surface, d) as Surface);
        }

        private sealed class LiftFrame
        {
            public Vec3 n;
            public Modeler modeler;

            internal Vec3 AcrossTangent(Vec3[] c, double[] kn, double t)
            {
                // The tangent is a difference over t ± 1e-4, clamped to 0–1 so the curve's ends
                // still work.
                const double eps = 1e-4;
                double t0 = Math.Max(0, t - eps), t1 = Math.Min(1, t + eps);
                Vec3 d = SkinMath.CubicPoint(c, kn, t1) - SkinMath.CubicPoint(c, kn, t0);
                d -= n * d.Dot(n);
                // The tangent is flattened against n, then turned by crossing it with n; a
                // vanishing tangent gives the zero vector.
                return d.Length < 1e-15 ? default : n.Cross(d).Normalized();
            }

            internal Vec3 LiftedPoint(Vec3[] plan, double[] lam, double t, ref SkinBuilder.KnotHolder a) =>
                        SkinMath.CubicPoint(plan, a.knots, t) + n * SkinMath.SplineValue(lam, a.knots, t);

            internal Vec3 BlendedPoint(double t, double w, ref SkinBuilder.KnotHolder a, ref SkinBuilder.FitHolder b, ref SkinBuilder.FramePoints c)
            {
                Vec3 p0 = LiftedPoint(c.fp0, b.fit[0], t, ref a), p1 = LiftedPoint(c.tp0, b.fit[1], t, ref a);
                // A straight blend of the two lifted curves: w 0 gives p0, 1 gives p1, 0.5 the
                // midpoint.
                return p0 + (p1 - p0) * w;
            }
        }

        /// <summary>
        /// Four sides of a patch: lines f0–f1 and t0–t1, cubics fk and rk sharing knots kk, plus
        /// the line f0–t0.
        /// </summary>
        private sealed class PatchSides
        {
            public Vec3 f0;
            public Vec3 f1;
            public Vec3[] fk;
            public double[] kk;
            public Vec3 t0;
            public Vec3 t1;
            public Vec3[] rk;
            public SkinBuilder.LiftFrame parent;

            internal Curve FrontLine() => SkinBuilder.Line(parent.modeler, f0, f1);
            internal Curve FrontCurve() => SkinBuilder.Cubic(parent.modeler, fk, kk);
            internal Curve RearLine() => SkinBuilder.Line(parent.modeler, t0, t1);
            internal Curve RearCurve() => SkinBuilder.Cubic(parent.modeler, rk, kk);
            internal Curve StartLine() => SkinBuilder.Line(parent.modeler, f0, t0);
        }

        private sealed class PatchNet
        {
            public double[,,] net;
            public double[] ku;
            public SkinBuilder.LiftFrame parent;

            internal Surface MakePatchSurface() => DisplaceWriter.Create(parent.modeler, net, ku, BsplineFit.Knots(4, 3));
        }
    }
}
