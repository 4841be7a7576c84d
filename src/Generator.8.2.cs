/*
 * Builds planar prism solids and accepts them only when their volume is near an expected value. It
 * also keeps bookkeeping for pull-direction runs, throttles progress reports, offsets faces with a
 * sign chosen by measurement, and replays a list of relief tools onto a target body. TryPrism
 * calls MakePrism and then PrismSound, and turns COM failures into null. ReliefJob holds the
 * shared state of one relief run: the applied tool list, a checkpoint body and failure counters.
 * Checkpoint snapshots the body as tools pile up, and Replay rebuilds from the target or that
 * snapshot, dropping any tool whose boolean fails until a pass completes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        /// <summary>
        /// Makes a plane through a.o plus shift, with normal a.n and x axis a.x, trims it by the
        /// outline curves, then grows the sheet into a solid. Returns null at the first step that
        /// yields nothing.
        /// </summary>
        private static Body2 MakePrism(Vec3 shift, bool both, bool inPieces, ref aji a)
        {
            ajj b = new ajj();
            b.shift = shift;
            Surface d = a.modeler.CreatePlanarSurface2(new double[] { a.o.X + b.shift.X, a.o.Y + b.shift.Y, a.o.Z + b.shift.Z }, new double[] { a.n.X, a.n.Y, a.n.Z }, new double[] { a.x.X, a.x.Y, a.x.Z }) as Surface;
            if (d == null)
            {
                return null;
            }
            List<Curve> e = new List<Curve>();
            if (!inPieces)
            {
                // Appending the first point closes the outline, so a single closed curve bounds
                // the sheet.
                e.Add(b.hdj(a.on.Concat(new[] { a.on[0] }), ref a));
            }
            else
            {
                // Each side is built on its own; the flag marks sides that are drawn straight
                // instead of through the given points.
                foreach ((Vec3[], bool) o in a.sides)
                {
                    Vec3[] h = o.Item1;
                    Curve i;
                    if (!o.Item2)
                    {
                        i = b.hdj(h, ref a);
                    }
                    else if (PrismSides == 3)
                    {
                        // PrismSides 3 makes an exact line trimmed between the two shifted end
                        // points; 2 and other values pass two or four collinear points to hdj
                        // instead.
                        Vec3 j = h[0] + b.shift;
                        Vec3 k = h[1] + b.shift;
                        Vec3 l = (k - j).Normalized();
                        i = (a.modeler.CreateLine(new double[] { j.X, j.Y, j.Z }, new double[] { l.X, l.Y, l.Z }) as Curve)?.CreateTrimmedCurve2(j.X, j.Y, j.Z, k.X, k.Y, k.Z);
                    }
                    else if (PrismSides == 2)
                    {
                        i = b.hdj(new[] { h[0], h[1] }, ref a);
                    }
                    else
                    {
                        // Four points at thirds of the side, e.g. from (0,0,0) to (3,0,0) they are
                        // x = 0, 1, 2, 3.
                        i = b.hdj(new[] { h[0], h[0] + (h[1] - h[0]) * (1.0 / 3), h[0] + (h[1] - h[0]) * (2.0 / 3), h[1] }, ref a);
                    }
                    if (i == null)
                    {
                        return null;
                    }
                    e.Add(i);
                }
            }
            if (e.Any(c => c == null))
            {
                return null;
            }
            // The trim tolerance is 1E-05 in model units.
            Body2 f = d.CreateTrimmedSheet5(e.ToArray(), false, 1E-05) as Body2;
            if (f == null)
            {
                return null;
            }
            if (!both)
            {
                // Extrudes 2 × reach along the normal. TryPrism moves the plane back by reach for
                // this case, so with reach 5 the prism runs from o − 5n to o + 5n.
                return a.modeler.CreateExtrudedBody(f, (MathVector)a.math.CreateVector(new double[] { a.n.X, a.n.Y, a.n.Z }), 2.0 * a.reach);
            }
            return a.modeler.ThickenSheet(f, a.reach, 2);
        }
        /// <summary>
        /// Accepts only a solid body with no check faults whose volume lies strictly between half
        /// and double a.expect; with expect 100 that is 50 &lt; v &lt; 200.
        /// </summary>
        private static bool PrismSound(Body2 b, ref aji a)
        {
            if (b == null || b.GetType() != (int)swBodyType_e.swSolidBody || b.Check2() != 0)
            {
                return false;
            }
            double c = BodyWriter.Volume(b);
            return c > 0.5 * a.expect && c < 2.0 * a.expect;
        }
        /// <summary>
        /// Returns the prism if it passes PrismSound, otherwise null; a COMException from the
        /// modeler also gives null.
        /// </summary>
        private static Body2 TryPrism(bool both, bool inPieces, ref aji a)
        {
            try
            {
                Body2 b = MakePrism(both ? new Vec3() : a.n * -a.reach, both, inPieces, ref a);
                return PrismSound(b, ref a) ? b : null;
            }
            catch (COMException)
            {
            }
            return null;
        }
        /// <summary>
        /// Faults starts at −1 rather than 0, below any fault count a check can report.
        /// </summary>
        internal sealed class ReliefKnown
        {
            public double Volume;
            public double VolumeSeconds;
            public double CheckSeconds;
            public int Faults = -1;
        }
        internal sealed class PullRun
        {
            public readonly List<PullShape> Shapes = new List<PullShape>();
            public readonly List<PullVerdict> Verdicts = new List<PullVerdict>();
            public readonly Dictionary<int, ReliefRegion> Regions = new Dictionary<int, ReliefRegion>();
            public PullShadow Shadow;
            public bool Nothing;
            public int Trimmed;
            /// <summary>
            /// Lists the regions whose verdict is neither ok nor built anyway, sorted by index.
            /// Region keys with no matching verdict are skipped.
            /// </summary>
            public List<ReliefRegion> LeftOut()
            {
                return Regions.Where(kv => kv.Key < Verdicts.Count && !Verdicts[kv.Key].Ok && !Verdicts[kv.Key].BuiltAnyway).OrderBy(kv => kv.Key).Select(kv => kv.Value).ToList();
            }
            /// <summary>
            /// Adds the count of trimmed shapes to the summary and extends its note only when some
            /// were trimmed.
            /// </summary>
            public PullResult Account(PatternSettings s)
            {
                PullResult a = Demould.Summarise(Shapes, Verdicts, s.Pulls, s.DraftAngle, Shadow, "shape");
                a.Trimmed = Trimmed;
                if (Trimmed > 0)
                {
                    a.Note += string.Format("; {0} shape(s) across the parting line trimmed there and built in parts", Trimmed);
                }
                return a;
            }
            /// <summary>
            /// Refuses to start without at least one pull plane, because every verdict is judged
            /// against those directions.
            /// </summary>
            public static PullRun Start(Body2 target, PatternSettings s)
            {
                if (s.Pulls == null || s.Pulls.Count == 0)
                {
                    throw new System.InvalidOperationException("Along a pull direction: no plane is picked. Pick a reference plane in the Pull direction group (its normal is the direction).");
                }
                return new PullRun() { Shadow = Generator.ShadowOf(target) };
            }
            /// <summary>
            /// Indexes outside the verdict list are ignored. An ok verdict becomes a NotBuilt
            /// failure carrying the reason. A failed verdict loses BuiltAnyway, which puts its
            /// region into LeftOut.
            /// </summary>
            public void NotBuilt(int at, string why)
            {
                if (at < 0 || at >= Verdicts.Count)
                {
                    return;
                }
                PullVerdict a = Verdicts[at];
                if (a.Ok)
                {
                    a.Fail = PullFail.NotBuilt;
                    a.Detail = why;
                }
                else
                {
                    a.BuiltAnyway = false;
                }
            }
        }
        private sealed class FaceNameEntry
        {
            public byte[] Bytes;
            public int Name;
            public bool Used;
        }
        /// <summary>
        /// Passes progress on to the target, but drops a report in the same phase as the last one
        /// unless at least 100 ms have passed. A change of phase always goes through.
        /// </summary>
        internal sealed class ProgressThrottle
        {
            private readonly IProgress<GenerateProgress> _target;
            private string _lastPhase;
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            /// <summary>
            /// Starts far in the past so the first report passes the 100 ms test, and at half of
            /// long.MinValue the subtraction cannot overflow.
            /// </summary>
            private long _lastMs = long.MinValue / 2;
            public ProgressThrottle(IProgress<GenerateProgress> target)
            {
                _target = target;
            }
            public void Send(string phase, int done, int total)
            {
                if (_target == null)
                {
                    return;
                }
                long a = _clock.ElapsedMilliseconds;
                // E.g. the last report was at 1000 ms: another one in the same phase at 1030 ms is
                // dropped, and one at 1120 ms is sent.
                if (phase == _lastPhase && a - _lastMs < 100)
                {
                    return;
                }
                _lastMs = a;
                _lastPhase = phase;
                _target.Report(new GenerateProgress() { Phase = phase, Done = done, Total = total });
            }
        }
        private sealed class SideLoop
        {
            public Vec2[] loop;
            public double shift;
            public Modeler modeler;
            public Vec3 normal;
            /// <summary>
            /// Side i runs from point i to the next point, and the last side wraps back to point 0.
            /// </summary>
            internal double SideLength(int i)
            {
                return (loop[(i + 1) % loop.Length] - loop[i]).Length;
            }
            /// <summary>
            /// Measures how far the centre of the body's bounding box lies along the normal; gives
            /// NaN when there is no body or no box.
            /// </summary>
            internal double CentreHeight(Body2 b)
            {
                if (!((b != null ? b.GetBodyBox() : null) is double[] a))
                {
                    return double.NaN;
                }
                return new Vec3((a[0] + a[3]) / 2, (a[1] + a[4]) / 2, (a[2] + a[5]) / 2).Dot(normal);
            }
        }
        private sealed class FaceOffset
        {
            public Face2 face;
            public double sign;
            public SurfaceFrame? f0;
            public SideLoop outer;
            /// <summary>
            /// Returns a copy of the face surface moved by outer.shift. When sign is 0 it tries +1
            /// and then −1, keeps the first one that lands on the expected side, and stores that
            /// sign so later calls offset directly.
            /// </summary>
            internal Surface OffsetSurface()
            {
                Surface a = ((face.GetSurface() as Surface)?.Copy() as Surface);
                // A shift this small is treated as none, and the unmoved copy is returned.
                if (a == null || System.Math.Abs(outer.shift) < 1E-12)
                {
                    return a;
                }
                foreach (double d in sign != 0.0 ? new double[] { sign } : new[] { 1.0, -1.0 })
                {
                    // With an unknown sign, each attempt offsets its own fresh copy of the face
                    // surface.
                    Surface e = outer.modeler.CreateOffsetSurface(sign != 0.0 ? a : ((face.GetSurface() as Surface)?.Copy() as Surface), outer.shift * d) as Surface;
                    if (e != null)
                    {
                        if (sign != 0.0)
                        {
                            return e;
                        }
                        Vec3 f = f0.Value.Origin;
                        // The closest point to the origin of f0 must have moved along the normal
                        // of f0 by the shift, within 25%. For a shift of 2, a measured 1.5 to 2.5
                        // passes. This needs f0 to be set whenever sign is 0.
                        if (e.GetClosestPointOn(f.X, f.Y, f.Z) is double[] g && g.Length >= 3 && System.Math.Abs((new Vec3(g[0], g[1], g[2]) - f).Dot(f0.Value.Normal) - outer.shift) < 0.25 * System.Math.Abs(outer.shift))
                        {
                            sign = d;
                            return e;
                        }
                    }
                }
                return null;
            }
        }
        private sealed partial class ReliefJob
        {
            public Stopwatch trailClock;
            public Body2 target;
            public int faults0;
            public List<(Body2, BodyPlacement?, int, int)> applied;
            public SurfaceMapper mapper;
            public List<ReliefRegion> regions;
            public SolidWorks.Interop.sldworks.Modeler modeler;
            public double h;
            public bool emboss;
            public int op;
            public int cpCount;
            public Body2 cpBody;
            public Body2 body;
            public System.Threading.CancellationToken ct;
            public string lastHurt;
            public GenerateResult result;
            public int missed;
            public int every;
            public bool touched;
            public bool stepChecks;
            public double volume;
            public int replaysSkipped;
            public int replays;
            public HashSet<int> inPieces;
            public Dictionary<int, List<int>> piecesOf;
            public int retriedInPieces;
            public List<string> reasons;
            public List<int> window;
            public double windowVolume;
            public int windowStart;
            public int windowsRedone;
            internal void Trail(string text)
            {
                if (CrashTrail.On)
                {
                    CrashTrail.Mark(string.Format("relief {0:0.0} s: {1}", trailClock.Elapsed.TotalSeconds, text));
                }
            }
            /// <summary>
            /// Returns null when the body is fine, otherwise a reason. Check faults up to faults0,
            /// the count the target started with, are tolerated.
            /// </summary>
            internal string Hurt(Body2 b)
            {
                if (b == null)
                {
                    return "no body came out";
                }
                if (b.GetFaceCount() == 0 || b.GetType() != target.GetType())
                {
                    return "the body is no longer a " + (target.GetType() == (int)swBodyType_e.swSolidBody ? "solid" : "sheet");
                }
                int a = b.Check2();
                if (a <= faults0)
                {
                    return null;
                }
                return string.Format("the body check finds {0} fault(s)", a) + ((faults0 > 0) ? string.Format(" (the body had {0})", faults0) : "");
            }
            /// <summary>
            /// Rebuilds tool k with each other slab form, applies it to a copy of before, and keeps
            /// the first result that is sound and whose size moves the right way.
            /// </summary>
            internal bool TryOtherForm(int k, Body2 before, out Body2 result)
            {
                result = null;
                (Body2 body2, BodyPlacement? value, int rgn, int used) = applied[k];
                double sizeBefore = -1;
                foreach (int form in SlabForms.Where(f => f != used))
                {
                    // Forms with bit 8 or 16 set are only tried for regions that cross a sharp
                    // edge.
                    if ((form & 24) != 0 && !AcrossSharpEdge(mapper, regions[rgn]))
                    {
                        continue;
                    }
                    Body2 tool = ReliefTool(modeler, mapper, regions[rgn], h * regions[rgn].Depth, emboss, out string _, form);
                    if (tool == null)
                    {
                        continue;
                    }
                    // The backup copy is the one stored in applied, so the stored tool is not the
                    // one that went through Apply.
                    Body2 toolBackup = (Body2)(object)tool.Copy2(false);
                    Body2 b = BodyWriter.Apply((Body2)(object)before.Copy2(false), tool, op, out bool _);
                    if (b == null || Hurt(b) != null)
                    {
                        continue;
                    }
                    if (sizeBefore < 0)
                    {
                        sizeBefore = BodyWriter.Size(before);
                    }
                    double sizeAfter = BodyWriter.Size(b);
                    // The tolerance is a millionth of the old size; at size 1000 an emboss may not
                    // drop below 999.999, and a cut may not rise above 1000.001.
                    double slop = 1E-06 * sizeBefore + 1E-12;
                    if (sizeAfter > 1E-12 && (emboss ? (sizeAfter >= sizeBefore - slop) : (sizeAfter <= sizeBefore + slop)))
                    {
                        applied[k] = (toolBackup, value, rgn, form);
                        result = b;
                        return true;
                    }
                }
                return false;
            }
            internal void Checkpoint()
            {
                // Snapshots the body only after ReliefCheckpointEvery more tools have been applied
                // since the last snapshot.
                if (applied.Count - cpCount < ReliefCheckpointEvery)
                {
                    return;
                }
                cpBody = Timed(4, () => (Body2)(object)body.Copy2(false));
                cpCount = applied.Count;
            }
            /// <summary>
            /// Rebuilds the body by applying the stored tools again. Each failing tool is added to
            /// dropped, counted as failed and missed, and the whole pass restarts until one pass
            /// has no failure. The survivors then replace applied.
            /// </summary>
            internal Body2 Replay(bool check)
            {
                HashSet<int> dropped = new HashSet<int>();
                while (true)
                {
                    // The checkpoint is used only for unchecked replays, and only when it covers
                    // no more tools than the list now holds.
                    bool fromCheckpoint = !check && cpBody != null && cpCount <= applied.Count;
                    Trail(string.Format("replay (check {0}) of {1} tools{2}, {3} dropped", check, applied.Count, fromCheckpoint ? string.Format(" from the checkpoint at {0}", cpCount) : "", dropped.Count));
                    Body2 body = fromCheckpoint ? (Body2)(object)cpBody.Copy2(false) : (Body2)(object)target.Copy2(false);
                    int num = -1;
                    if (check)
                    {
                        body = Checked(body, 0, applied.Count, ref num);
                    }
                    else
                    {
                        // In this branch check is false, so the only failure is a null boolean
                        // result. Cancellation is tested before each tool.
                        for (int i = (fromCheckpoint ? cpCount : 0); i < applied.Count && num < 0; i++)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (dropped.Contains(i))
                            {
                                continue;
                            }
                            Body2 before = check ? (Body2)(object)body.Copy2(false) : null;
                            // Applies a copy, leaving the stored tool in place for later replays.
                            Body2 b = BodyWriter.Apply(body, (Body2)(object)applied[i].Item1.Copy2(false), op, out bool _);
                            string text = (b == null) ? "the boolean failed" : (check ? BodyWriter.Damage(target, b, faults0) : null);
                            if (b == null || text != null)
                            {
                                lastHurt = text;
                                if (check && before != null && TryOtherForm(i, before, out Body2 body2))
                                {
                                    body = body2;
                                    continue;
                                }
                                num = i;
                                break;
                            }
                            body = b;
                        }
                    }
                    if (num < 0)
                    {
                        if (dropped.Count > 0)
                        {
                            // Drops the failed tools by their index in the list as it was during
                            // the replay.
                            List<(Body2, BodyPlacement?, int, int)> list = applied.Where((_, i) => !dropped.Contains(i)).ToList();
                            applied.Clear();
                            applied.AddRange(list);
                        }
                        return body;
                    }
                    dropped.Add(num);
                    result.Bodies.Failed++;
                    missed++;
                }
            }
        }
    }
}
