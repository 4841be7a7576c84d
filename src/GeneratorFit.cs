/*
 * Helpers of the generator that build and vet trial prism bodies, test boxes and normals, throttle
 * progress reports and collect the results of a pull-direction run. PrismBody lays a plane through
 * the frame's origin plus a shift, trims a sheet on it to the outline or to its sides and extrudes
 * or thickens it. TryPrism picks that shift, screens the body with IsPlausibleSolid against the
 * frame's expected volume, and turns modeller COM failures into null. PrismFrame is the one shared
 * input all three read. A PullRun is made with Start, which needs at least one pull plane, then
 * filled with shapes, verdicts and regions, and summed up by Account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>Whether two bounding boxes (min xyz, max xyz) touch or overlap, within a micron.</summary>
        internal static bool BoxesOverlap(double[] a, double[] b)
        {
            // Indices 0 to 2 are the minimum corner and 3 to 5 the maximum, so a box with a
            // maximum x of 1.0 and one with a minimum x of 1.0000005 still count as overlapping.
            return a[0] <= b[3] + 1e-6 && b[0] <= a[3] + 1e-6
                && a[1] <= b[4] + 1e-6 && b[1] <= a[4] + 1e-6
                && a[2] <= b[5] + 1e-6 && b[2] <= a[5] + 1e-6;
        }

        /// <summary>Length of a parameter span estimated from the derivative held in <paramref name="d"/>[3..5]; -1 when there is none.</summary>
        static double SpanLength(double[] d, double t0, double t1)
        {
            // The derivative's length times the span is a straight-line estimate, and Abs makes
            // the order of t0 and t1 irrelevant: a derivative of (3, 4, 0) over 0.2 gives 5 × 0.2
            // = 1.0.
            if (d != null && d.Length >= 6)
                return Math.Sqrt(d[3] * d[3] + d[4] * d[4] + d[5] * d[5]) * Math.Abs(t1 - t0);
            // A negative length is the sign for no usable derivative, either a null array or one
            // shorter than six values.
            return -1.0;
        }

        /// <summary>The plane, outline and reach a prism body is built from.</summary>
        sealed class PrismFrame
        {
            public Modeler Modeler;
            public MathUtility Math;
            public Vec3 Origin;
            public Vec3 Normal;
            public Vec3 XAxis;
            public IList<Vec3> Outline;
            public List<(Vec3[] Points, bool Straight)> Sides;
            /// <summary>
            /// Half the prism's depth: the body ends up spanning Reach on each side of the
            /// outline's plane, whether it is extruded or thickened.
            /// </summary>
            public double Reach;
            /// <summary>
            /// IsPlausibleSolid accepts only volumes strictly between half and twice this.
            /// </summary>
            public double Expected;
        }

        /// <summary>
        /// Trims a sheet on the frame's plane, moved by <paramref name="shift"/>, to the outline (one closed curve) or to its
        /// sides (<paramref name="inPieces"/>), then extrudes it twice the reach along the normal or, for <paramref name="both"/>, thickens it both ways.
        /// </summary>
        static Body2 PrismBody(Vec3 shift, bool both, bool inPieces, PrismFrame frame)
        {
            var plane = frame.Modeler.CreatePlanarSurface2(
                new double[] { frame.Origin.X + shift.X, frame.Origin.Y + shift.Y, frame.Origin.Z + shift.Z },
                new double[] { frame.Normal.X, frame.Normal.Y, frame.Normal.Z },
                new double[] { frame.XAxis.X, frame.XAxis.Y, frame.XAxis.Z }) as Surface;
            // A plane that cannot be made fails the whole build rather than throwing.
            if (plane == null) return null;
            var edges = new List<Curve>();
            if (!inPieces)
            {
                // The first point is appended again so the curve closes on itself, which needs at
                // least one outline point.
                edges.Add(CurveThrough(frame.Outline.Concat(new[] { frame.Outline[0] }), shift, frame));
            }
            else
            {
                foreach (var side in frame.Sides)
                {
                    Vec3[] pts = side.Points;
                    Curve edge;
                    if (!side.Straight)
                    {
                        edge = CurveThrough(pts, shift, frame);
                    }
                    else if (PrismSides == 3)
                    {
                        Vec3 start = pts[0] + shift;
                        Vec3 end = pts[1] + shift;
                        Vec3 dir = (end - start).Normalized();
                        // An infinite line from the start point along the unit direction, trimmed
                        // back to the two end points.
                        edge = (frame.Modeler.CreateLine(new double[] { start.X, start.Y, start.Z }, new double[] { dir.X, dir.Y, dir.Z }) as Curve)
                            ?.CreateTrimmedCurve2(start.X, start.Y, start.Z, end.X, end.Y, end.Z);
                    }
                    else if (PrismSides == 2)
                    {
                        edge = CurveThrough(new[] { pts[0], pts[1] }, shift, frame);
                    }
                    else
                    {
                        // Four evenly spaced points, so a side from x = 0 to x = 3 passes through
                        // 0, 1, 2 and 3.
                        edge = CurveThrough(new[] { pts[0], pts[0] + (pts[1] - pts[0]) * (1.0 / 3.0), pts[0] + (pts[1] - pts[0]) * (2.0 / 3.0), pts[1] }, shift, frame);
                    }
                    // One failed side aborts the body, because a sheet trimmed to an incomplete
                    // boundary could not be closed.
                    if (edge == null) return null;
                    edges.Add(edge);
                }
            }
            // The outline branch does not test its curve, so a null from it is caught here.
            if (edges.Any(c => c == null)) return null;
            var sheet = plane.CreateTrimmedSheet5(edges.ToArray(), false, 1e-5) as Body2;
            if (sheet == null) return null;
            // The plane was moved back by Reach before this call, so extruding 2 × Reach along the
            // normal yields a body from −Reach to +Reach about the outline.
            if (!both)
                return frame.Modeler.CreateExtrudedBody(sheet, (MathVector)frame.Math.CreateVector(new double[] { frame.Normal.X, frame.Normal.Y, frame.Normal.Z }), 2.0 * frame.Reach);
            // Thickening from the unshifted plane by Reach each way covers the same span as the
            // extrusion.
            return frame.Modeler.ThickenSheet(sheet, frame.Reach, (int)swThickenDirection_e.swThickenDirection_Both);
        }

        /// <summary>A B-spline curve through the points moved by <paramref name="shift"/>.</summary>
        static Curve CurveThrough(IEnumerable<Vec3> pts, Vec3 shift, PrismFrame frame) =>
            GeoBuilder.CurveThrough(frame.Modeler, pts.SelectMany(p => (p + shift).ToArray()).ToArray());

        /// <summary>A valid solid whose volume lies between half and twice the expected one.</summary>
        static bool IsPlausibleSolid(Body2 body, PrismFrame frame)
        {
            // The checks short-circuit, so Check2 and the volume are only computed for a non-null
            // solid body, and any non-zero Check2 result rejects it.
            if (body == null || ((IBody2)body).GetType() != (int)swBodyType_e.swSolidBody || body.Check2() != 0) return false;
            double volume = BodyWriter.Volume(body);
            // With an expected volume of 10, only volumes above 5 and below 20 pass.
            return volume > 0.5 * frame.Expected && volume < 2.0 * frame.Expected;
        }

        /// <summary>Builds a prism body and keeps it only if it is plausible; a modeller failure gives null.</summary>
        static Body2 TryPrism(bool both, bool inPieces, PrismFrame frame)
        {
            try
            {
                // Only the one-way extrusion needs the plane shifted back along the normal;
                // thickening works from the outline's own plane.
                Body2 body = PrismBody(both ? new Vec3(0.0, 0.0, 0.0) : frame.Normal * -frame.Reach, both, inPieces, frame);
                return IsPlausibleSolid(body, frame) ? body : null;
            }
            catch (COMException)
            {
                // Only COM errors from the modeller become null; any other exception still reaches
                // the caller.
                return null;
            }
        }

        /// <summary>Whether the normal at <paramref name="i"/> turns no more than 20 degrees from the one before it.</summary>
        static bool TurnsGently(int i, IList<SurfaceFrame> pts)
        {
            SurfaceFrame here = pts[i];
            // The angle is 20 degrees in radians, whose cosine is about 0.94, and the dot product
            // equals that cosine only for unit normals; i must be at least 1.
            return here.Normal.Dot(pts[i - 1].Normal) >= Math.Cos(0.3490658503988659);
        }

        internal sealed class ReliefKnown
        {
            public double Volume;
            public double VolumeSeconds;
            public double CheckSeconds;
            /// <summary>
            /// Starts at -1, a value no real fault count takes, so it stays distinct from a count
            /// of zero.
            /// </summary>
            public int Faults = -1;
        }

        /// <summary>Reports progress, dropping repeats of the same phase that come within 100 ms.</summary>
        internal sealed class ProgressThrottle
        {
            readonly IProgress<GenerateProgress> _target;
            readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
            string _lastPhase;
            /// <summary>
            /// Half of MinValue keeps now minus this from overflowing, so the very first Send
            /// always reports.
            /// </summary>
            long _lastMs = long.MinValue / 2;
            public ProgressThrottle(IProgress<GenerateProgress> target) { _target = target; }
            /// <summary>A phase with no count.</summary>
            public void Send(string phase) => Send(phase, 0, 0);
            public void Send(string phase, int done, int total)
            {
                if (_target == null) return;
                long now = _clock.ElapsedMilliseconds;
                // A new phase always gets through; only a repeat of the same phase, including its
                // last count, is dropped within the window.
                if (phase == _lastPhase && now - _lastMs < 100) return;
                // The time is reset only on a report, so a steady stream of one phase gives about
                // one report per 100 ms.
                _lastMs = now; _lastPhase = phase;
                _target.Report(new GenerateProgress { Phase = phase, Done = done, Total = total });
            }
        }

        internal sealed class PullRun
        {
            public PullShadow Shadow;
            public bool Nothing;
            /// <summary>How many of the shapes this run placed were across the parting line.</summary>
            public int Trimmed;
            public readonly List<PullShape> Shapes = new List<PullShape>();
            public readonly List<PullVerdict> Verdicts = new List<PullVerdict>();
            /// <summary>Regions keyed by index into <see cref="Shapes"/>.</summary>
            public readonly Dictionary<int, ReliefRegion> Regions = new Dictionary<int, ReliefRegion>();

            /// <summary>Every region whose verdict failed and was not built anyway, in index order.</summary>
            public List<ReliefRegion> LeftOut() => Regions.Where(kv => kv.Key < Verdicts.Count && !Verdicts[kv.Key].Ok && !Verdicts[kv.Key].BuiltAnyway)
                .OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();

            /// <summary>The <see cref="PullResult"/>, with the parting line's share in it.</summary>
            public PullResult Account(PatternSettings s)
            {
                var r = Demould.Summarise(Shapes, Verdicts, s.Pulls, s.DraftAngle, Shadow, "shape");
                r.Trimmed = Trimmed;
                // The note is extended rather than replaced, keeping whatever Summarise wrote.
                if (Trimmed > 0) r.Note += string.Format("; {0} shape(s) across the parting line trimmed there and built in parts", Trimmed);
                return r;
            }
            public static PullRun Start(Body2 target, PatternSettings s)
            {
                // Failing here stops the run before the shadow is worked out.
                if (s.Pulls == null || s.Pulls.Count == 0) throw new InvalidOperationException("Along a pull direction: no plane is picked. Pick a reference plane in the Pull direction group (its normal is the direction).");
                var run = new PullRun { Shadow = PullPlanes.Shadow(target) };
                return run;
            }
            /// <summary>
            /// Marks the verdict at <paramref name="at"/> as not built, with the reason; a verdict that had already failed is no longer counted as built anyway.
            /// </summary>
            public void NotBuilt(int at, string why)
            {
                // An index outside the verdicts is ignored silently.
                if (at < 0 || at >= Verdicts.Count) return;
                var v = Verdicts[at];
                // A verdict that had passed is turned into a NotBuilt failure with the reason,
                // while one that had already failed keeps its own failure and only loses
                // BuiltAnyway, which puts its region into LeftOut.
                if (v.Ok) { v.Fail = PullFail.NotBuilt; v.Detail = why; }
                else v.BuiltAnyway = false;
            }
        }

        sealed class FaceNameEntry
        {
            public byte[] Bytes;
            public int Name;
            public bool Used;
        }

        sealed class SplitKept
        {
            public SurfaceFrame[] Frames;
            public bool OneFace;
            public readonly Dictionary<long, (List<SurfaceFrame>, List<Vec2>, int[])> Runs = new Dictionary<long, (List<SurfaceFrame>, List<Vec2>, int[])>();
        }
    }
}
