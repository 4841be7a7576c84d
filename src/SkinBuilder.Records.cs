/*
 * Holds the vertex, edge, face, pad, batch and result records that skins over two adjacent faces
 * are built from, along with the geometry steps that work on them. FacingAt and PointAt test which
 * way a SolidWorks surface faces at a point. ReachVertex widens a vertex's tolerance when an edge
 * end lands near it. SharedFit is an edge fitted once as a cubic; it is shared by both faces and
 * can be queried for nearest parameters and cut into pieces. AcrossFit carries state across
 * repeated FitSide calls: FitSide lifts each outline part onto a face's net, widens far boxes and
 * accumulates lo, hi and counters as it goes.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        /// <summary>
        /// Reverse-evaluates the point to (u, v) and checks that evaluating back lands within 1e-7
        /// of it. It then takes central differences in u and v, crosses the two tangents, and
        /// returns the unit normal dotted with outward. A positive result means the surface's own
        /// orientation agrees with outward. On failure it returns NaN, and how says why.
        /// </summary>
        private static double FacingAt(Surface sf, Vec3 at, Vec3 outward, out string how)
        {
            how = null;
            double[] uv = ((ISurface)sf).ReverseEvaluate(at.X, at.Y, at.Z) as double[];
            if (uv == null || uv.Length < 2) { how = "the point not found on it"; return double.NaN; }
            // Parameter steps for the central differences, one on each side of (u, v).
            double hh = 1e-6, hg = 1e-6;
            var here = PointAt(sf, uv[0], uv[1]);
            // Written as a negated less-than so that a NaN distance also fails, which catches
            // PointAt's NaN marker as well as a true miss.
            if (!((here - at).Length < 1e-7))
            {
                how = string.Format("its parameters there give a point {0:0.###} µm away", (here - at).Length * 1e6);
                return double.NaN;
            }
            var t1 = PointAt(sf, uv[0] + hh, uv[1]) - PointAt(sf, uv[0] - hh, uv[1]);
            var t2 = PointAt(sf, uv[0], uv[1] + hg) - PointAt(sf, uv[0], uv[1] - hg);
            // The normal's sign follows the surface's u and v directions, not any face sense.
            var nn = t1.Cross(t2); how = string.Format("u {0:0.######} v {1:0.######}, normal ({2:0.###}, {3:0.###}, {4:0.###})", uv[0], uv[1], nn.Normalized().X, nn.Normalized().Y, nn.Normalized().Z);
            return nn.Normalized().Dot(outward);
        }
        private static Vec3 PointAt(Surface sf, double u, double v)
        {
            var p = ((ISurface)sf).Evaluate(u, v, 0, 0) as double[];
            // A NaN in X marks a failed evaluation, so any distance taken from the result is NaN
            // and fails later comparisons.
            return p != null && p.Length >= 3 ? new Vec3(p[0], p[1], p[2]) : new Vec3(double.NaN, 0, 0);
        }

        /// <summary>
        /// Only misses between 3e-9 and 1e-4 count; closer ends are left alone, and farther ones
        /// are left for other checks. For a miss of 1e-6 the tolerance becomes at least 2.005e-6.
        /// _vertexReach counts only calls that actually raise it, and _vertexFar keeps the largest
        /// miss seen. end must hold at least three values.
        /// </summary>
        internal static void ReachVertex(V v, double[] end)
        {
            if (v == null) return;
            double miss = (v.P - new Vec3(end[0], end[1], end[2])).Length;
            if (miss > 3e-9 && miss < 1e-4)
            {
                if (2 * miss + 5e-9 > v.Tol) _vertexReach++;
                v.Tol = Math.Max(v.Tol, 2 * miss + 5e-9);
                _vertexFar = Math.Max(_vertexFar, miss);
            }
        }

        /// <summary>
        /// Multiplies metres by 1000 and prints three decimals per axis; a null point prints
        /// "none".
        /// </summary>
        internal static string FormatMm(double[] p) { return p != null ? string.Format("({0:0.###}, {1:0.###}, {2:0.###})", p[0] * 1000, p[1] * 1000, p[2] * 1000) : "none"; }


        /// <summary>A side's edge shared by two faces, fitted once as a cubic spline.</summary>
        internal sealed class SharedFit
        {
            public Vec3 S, E;                   // the edge's two ends
            public Vec3[] Cp;                   // the fit's control points
            public double[] Knots;
            public double FitOff;
            Vec3[] _samples;                    // the fit's own points, for finding the nearest parameter
            public double Tol = -1;

            /// <summary>The point of the fit at a given value of u.</summary>
            public Vec3 At(double s) { return SkinMath.CubicPoint(Cp, Knots, s); }

            /// <summary>The parameter of the fit's point nearest to p, with its distance.</summary>
            public double ParamOf(Vec3 p, out double off)
            {
                // The 257 samples at u = i/256 are built on the first call and then reused, so
                // they reflect Cp and Knots as they stood at that time.
                if (_samples == null) { _samples = new Vec3[257]; for (int i = 0; i <= 256; i++) _samples[i] = At(i / 256.0); }
                int bi = 0; double bd = double.MaxValue;
                for (int i = 0; i <= 256; i++) { double dd = (_samples[i] - p).Length; if (dd < bd) { bd = dd; bi = i; } }
                // Brackets one sample step on each side of the nearest sample, clamped to [0, 1];
                // for bi = 0 that gives lo 0 and hi 1/256.
                double lo = Math.Max(0, (bi - 1) / 256.0), hi = Math.Min(1, (bi + 1) / 256.0);
                // Golden-section search: the two interior points sit at 0.618 of the bracket from
                // each end, so one old value is reused each step.
                double a = hi - 0.6180339887498949 * (hi - lo), b = lo + 0.6180339887498949 * (hi - lo);
                double fa = (At(a) - p).Length, fb = (At(b) - p).Length;
                // Each step shrinks the bracket by 0.618, so a starting width of 2/256 falls below
                // 1e-13 well before 60 steps.
                for (int k = 0; k < 60 && hi - lo > 1e-13; k++)
                {
                    if (fa < fb) { hi = b; b = a; fb = fa; a = hi - 0.6180339887498949 * (hi - lo); fa = (At(a) - p).Length; }
                    else { lo = a; a = b; fa = fb; b = lo + 0.6180339887498949 * (hi - lo); fb = (At(b) - p).Length; }
                }
                double mid = (lo + hi) / 2; off = (At(mid) - p).Length;
                // The ends are tested last, and ties go to them, so a point lying past either end
                // returns exactly 0 or 1.
                if ((At(0) - p).Length <= off) { mid = 0; off = (At(0) - p).Length; }
                if ((At(1) - p).Length <= off) { mid = 1; off = (At(1) - p).Length; }
                return mid;
            }

            /// <summary>The fit between two of its parameters, as a fit of its own: cut at the far end first, then at the near end.</summary>
            public bool Sub(double a, double b, out Vec3[] cp, out double[] knots)
            {
                // Starts from the whole fit, so a request for the full range [0, 1] makes no cut.
                cp = Cp; knots = Knots;
                // The near piece from cutting at b spans 0 to b, rescaled so that a falls at a/b.
                // For a = 0.2 and b = 0.5, the second cut is made at 0.4. A b at or near 1 is
                // treated as exactly 1, so a needs no rescaling.
                if (b < 1 - 1e-12)
                {
                    SkinCross.Split(cp, knots, b, out cp, out knots, out _, out _); if (cp == null) return false;
                }
                else b = 1;
                if (a > 1e-12)
                {
                    SkinCross.Split(cp, knots, a / b, out _, out _, out cp, out knots); if (cp == null) return false;
                }
                // Copies the array so the caller can change it without changing Cp, which is still
                // cp when no cut was made. Fewer than four control points cannot make a cubic, so
                // that case returns false, as does a failed split.
                cp = (Vec3[])cp.Clone();
                return cp.Length >= 4;
            }
        }

        /// <summary>A stretch of wall over two faces, worked as one.</summary>
        internal sealed class Across
        {
            public int FaceA, FaceB;                       // the two faces it works over
            public SharedFit Edge;                         // the boundary the two faces meet along
            public double SLow, SHigh;                     // its range along that edge
            public V VLow, VHigh;                          // and the vertices at its ends
            public F FarB;
            public Vec3 OnB;                               // a point on the second face
            public bool DoneA, DoneB;
            public List<(E E, V A, V B)> RimA = new List<(E, V, V)>();         // the first face's side
            public List<(E E, V A, V B)> RimB = new List<(E, V, V)>();         // the second face's side
            public List<E> FarBEdges = new List<E>();
            public List<V> FarBVertices = new List<V>();
            public List<E> RimEdges = new List<E>();
        }
        internal sealed class V
        {
            public Vec3 P;
            public bool Boundary;
            public int Front = -1, Back = -1;
            public double Tol = -1;   // widened where an edge's end misses it
        }
        internal sealed class E
        {
            public Func<Curve> Curve;
            public V A, B;
            public bool Boundary;
            public int Uses;
            public bool Along;
            public double Tol = -1;
            public int Front = -1, Back = -1;
            public string What;             // a line naming the shape, for the log
        }
        internal sealed class F
        {
            public Func<Surface> Surface;
            public int Tag;
            public List<(E E, int Way)[]> Loops = new List<(E, int)[]>();   // each side's edges in order, with the way each is walked
            public string Role = "face";
        }
        internal sealed class Picked
        {
            public Face2 Face;
            public NurbsSurface Ns;
            public int Kind;
            public Surface Sw;
            public double NsSide;
            public Func<Surface> Between;
            public Func<double, double[], Surface> Offset;
            public Action Fresh;
            public List<PadGeo> Pads = new List<PadGeo>();
            public List<(Across, bool)> Notches = new List<(Across, bool)>();
        }
        /// <summary>A pad standing on a face: its foot, its own parts, and the box its far side covers in the face's parameters.</summary>
        internal sealed class PadGeo
        {
            public (E E, int Way)[] Foot;
            public Vec3 First, Centre;
            public F StandsIn;
            public Across Over;
            public List<V> Vertices = new List<V>();
            public List<E> Edges = new List<E>();
            public List<F> Faces = new List<F>();
            public List<F> Floors = new List<F>();
            /// <summary>
            /// Held as uMin, uMax, vMin, vMax and started inverted, so the first Far call sets both
            /// bounds of each axis.
            /// </summary>
            public double[] FarBox = { double.MaxValue, -double.MaxValue, double.MaxValue, -double.MaxValue };

            /// <summary>Widens the far box to hold a point given by its parameters.</summary>
            public void Far(double u, double v)
            {
                // The four tests are independent, so one point can set a minimum and a maximum at
                // once.
                if (u < FarBox[0]) FarBox[0] = u;
                if (u > FarBox[1]) FarBox[1] = u;
                if (v < FarBox[2]) FarBox[2] = v;
                if (v > FarBox[3]) FarBox[3] = v;
            }
        }
        private sealed class Stand
        {
            public int Face;
            public int Face2 = -1;
            public Vec3 O, N, X;             // the face's own plane
            public Vec3 First, First2;
            public List<(Vec3[] P, bool Rising)> Sides;
            public bool Closed;
            public double Tan;
            public int Lean;
            public bool Follow;
            public List<(Vec3 From, Vec3 To)> Probes;
            public Func<Vec2, Vec3?> Map;
        }
        /// <summary>One finished result: its body, and the sheets that could not be made into solids.</summary>
        internal sealed class Built
        {
            public Body2 Body;
            public List<Body2> Sheets = new List<Body2>();
            public List<int> SheetFace = new List<int>();
            public List<double> SheetAt = new List<double>();
            public double CheckSeconds;
            public string Note;
            public string UserNote;
            public bool Tagged;
            public int Across;
            public int Faults = -1;
        }
        /// <summary>What doing a batch returns.</summary>
        internal sealed class Planned
        {
            internal double PlanSeconds, FaceSeconds, GeometrySeconds;
            internal int Runs, Refined, EdgePoints, Heights, Followed, Refollowed;
            internal Dictionary<int, Picked> Picked = new Dictionary<int, Picked>();
            public List<BodyPlacement> Made = new List<BodyPlacement>();
            public List<ReliefRegion> Rest = new List<ReliefRegion>();
            /// <summary>
            /// ClosestGap starts at double.MaxValue so that the first gap recorded replaces it.
            /// </summary>
            public string RestWhy; public double ClosestGap = double.MaxValue;
            internal List<object> Held = new List<object>();
            internal List<Across> Across = new List<Across>();
        }
        /// <summary>Compares objects by reference only.</summary>
        private sealed class RefEquals : IEqualityComparer<object>
        {
            public static readonly RefEquals Instance = new RefEquals();
            /// <summary>
            /// Equality and hashing both use object identity, ignoring any Equals or GetHashCode a
            /// type overrides.
            /// </summary>
            bool IEqualityComparer<object>.Equals(object a, object b) { return a == b; }
            int IEqualityComparer<object>.GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        /// <summary>The state shared while a stretch over two faces is fitted.</summary>
        private sealed partial class AcrossFit
        {
            public Picked pfA, pfB;
            public double far;
            public Vec3 ex, ey;
            public string fitWhy;
            public Vec3 n;
            public PadGeo geo;
            public double[] farBoxB;
            public double lo, hi;
            public List<(Vec3[], double[], Vec3[])> runs;
            public double worstGap;
            public Modeler modeler;
            public Vec3[] cc;
            public double[] ck;
            public int m;
            public bool emboss;
            public E[] farE;
            public E common;

            /// <summary>Lifts a part of a side's outline onto its face's net (at the floor, or at the far offset), refining its knots until the lift fits; null with fitWhy set if it cannot.</summary>
            internal Vec3[] FitSide(SkinCross.Part part, bool atFar, out double[] knotsOut, out bool straight)
            {
                // Outputs are set first so that every early return leaves them null and false.
                knotsOut = null; straight = false;
                Picked pf = part.OnFirst ? pfA : pfB;
                NurbsSurface ns = pf.Ns;
                // Zero lifts onto the net itself (the floor). Otherwise the point goes to far
                // along the net, signed by the face's NsSide.
                double off = (atFar ? far : 0) * pf.NsSide;
                Vec3[] cp = part.Cp; double[] knots = part.Knots;
                // The first control point's projection seeds (u, v). Each sample then starts its
                // search from the previous sample's result.
                double su, sv; ns.Project(cp[0], out su, out sv);
                for (int round = 0; ; round++)
                {
                    // Samples the part at the spline sites and at the midpoints between them: with
                    // 4 sites, ts holds 7 values, sites at even indices and midpoints at odd ones.
                    double[] sites = SkinMath.Sites(knots);
                    int count = sites.Length;
                    double[] ts = new double[2 * count - 1];
                    for (int i = 0; i < count; i++)
                    {
                        ts[2 * i] = sites[i];
                        if (i + 1 < count) ts[2 * i + 1] = (sites[i] + sites[i + 1]) / 2;
                    }
                    double[] lift = new double[ts.Length];
                    double u = su, v = sv;
                    for (int i = 0; i < ts.Length; i++)
                    {
                        // The first and last samples take the end control points directly instead
                        // of evaluating the cubic.
                        Vec3 q = i == 0 ? cp[0] : i == ts.Length - 1 ? cp[cp.Length - 1] : SkinMath.CubicPoint(cp, knots, ts[i]);
                        // Only an end that meets a crossing may fall back to NearLine, which
                        // accepts points up to 2 × AcrossGapMax away.
                        bool crossing = i == 0 && part.FromCrossing || i == ts.Length - 1 && part.ToCrossing;
                        Vec3 on;
                        if (!SkinMath.OnLine(ns, off, q, ex, ey, ref u, ref v, out on))
                        {
                            if (!crossing || !NearLine(ns, off, q, ex, ey, ref u, ref v, out on, 2 * AcrossGapMax))
                            {
                                // The reason names which surface was missed: the outline itself, a
                                // top at positive far, or a floor at zero or negative far.
                                fitWhy = !atFar ? "its outline does not lie on the faces" : far > 0 ? "its top does not lie over the faces" : "its floor does not lie under the faces";
                                if (Dump)
                                {
                                    double pu, pv; ns.Project(q, out pu, out pv);
                                    // The dump gives the point in mm, its nearest net point's
                                    // distance and normalized (u, v), and the angle between n and
                                    // the net normal there.
                                    Log.Info("Relief",
                                        string.Format("skin dump: a shape over two faces, {0}: run {1}, on its {2} face, {3}{4}", fitWhy, part.Run, part.OnFirst ? "first" : "second", part.FromCrossing ? "from a crossing " : "", part.ToCrossing ? "to a crossing " : "")
                                        + string.Format("point {0} of {1} (round {2}) at ({3:0.###}, {4:0.###}, {5:0.###}); the face's net is {6:0.####} mm away at u {7:0.####}, v {8:0.####} of its range; ", i, ts.Length, round, q.X * 1000, q.Y * 1000, q.Z * 1000, (ns.Point(pu, pv) - q).Length * 1000, (pu - ns.UMin) / (ns.UMax - ns.UMin), (pv - ns.VMin) / (ns.VMax - ns.VMin))
                                        + string.Format("the wall's direction against the net's normal there: {0:0.#}°", Math.Acos(Math.Min(1, Math.Abs(ns.Normal(pu, pv).Dot(n)))) * 180 / Math.PI));
                                }
                                return null;
                            }
                        }
                        // Lift is the signed distance from the outline point to its net point,
                        // measured along n.
                        lift[i] = (on - q).Dot(n);
                        if (atFar)
                        {
                            // Far boxes are only widened at the far offset: the first face's box
                            // lives in geo, the second face's in farBoxB.
                            if (part.OnFirst) geo.Far(u, v);
                            else
                            {
                                farBoxB[0] = Math.Min(farBoxB[0], u); farBoxB[1] = Math.Max(farBoxB[1], u);
                                farBoxB[2] = Math.Min(farBoxB[2], v); farBoxB[3] = Math.Max(farBoxB[3], v);
                            }
                        }
                    }
                    // Interpolates the lifts at the sites only. The midpoint lifts are held back
                    // to test the fit.
                    double[][] values = { new double[count] };
                    for (int i = 0; i < count; i++) values[0][i] = lift[2 * i];
                    double[][] sp = SkinMath.SplinesThrough(knots, values);
                    if (sp == null) { fitWhy = "a side's edge could not be fitted"; return null; }
                    double miss = 0;
                    // The worst disagreement at the midpoints decides whether the knot vector is
                    // fine enough.
                    for (int i = 1; i < ts.Length; i += 2) miss = Math.Max(miss, Math.Abs(SkinMath.SplineValue(sp[0], knots, ts[i]) - lift[i]));
                    if (miss <= 2e-9)
                    {
                        Vec3[] lifted = new Vec3[cp.Length];
                        // The lift spline shares the outline's knots, so adding n times each
                        // coefficient to each control point moves every point of the curve by the
                        // interpolated lift.
                        for (int i = 0; i < cp.Length; i++) lifted[i] = cp[i] + n * sp[0][i];
                        // lo and hi are not reset here, so they keep the range of lifts over every
                        // side fitted with this state.
                        foreach (double h in lift) { lo = Math.Min(lo, h); hi = Math.Max(hi, h); }
                        double bend = 0;
                        // Measures how far the lift coefficients stray from a straight ramp
                        // between the first and last, taking each site value as the position along
                        // that ramp. Straight is set only when the run carries a third item and
                        // the lift is flat to 1e-10.
                        for (int i = 0; i < count; i++) bend = Math.Max(bend, Math.Abs(sp[0][i] - (sp[0][0] + (sp[0][count - 1] - sp[0][0]) * sites[i])));
                        straight = runs[part.Run].Item3 != null && bend < 1e-10;
                        knotsOut = knots;
                        _runs++;
                        _edgePoints += cp.Length;
                        return lifted;
                    }
                    // Gives up after the seventh attempt (round 6), or once refinement has grown
                    // the part past 3000 control points.
                    if (round >= 6 || cp.Length > 3000)
                    {
                        fitWhy = string.Format("a side's edge stays {0:0.#} nm off the face", miss * 1e9);
                        return null;
                    }
                    // Refines the knots and retries with the denser cubic; the seed (su, sv) stays
                    // the same because the first control point does not move.
                    SkinMath.Refine(cp, knots, out cp, out knots);
                    _refined++;
                }
            }
        }
    }
}
