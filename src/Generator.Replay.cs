/*
 * Replays placed pattern tools onto copies of a body and repairs the result when a tool breaks it.
 * ReliefReplay holds the shared state: the applied tool list, a checkpoint body taken after
 * cpCount tools, and timing figures. Replay rebuilds from the target or the checkpoint and drops
 * each tool whose boolean fails. In checked mode it uses Suspects to map body-check faults to the
 * nearest tool placements, and uses TryOtherForm to rebuild a broken tool in another form,
 * accepted only when its volume change fits the plan. The small helper classes cover boundary
 * bisection, edge-versus-box tests, face bands, offset surfaces, point text and retrying a skin
 * build onto another body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class Generator
    {
        private sealed partial class BoundaryBisect
        {
            public Vec2[] loop;

            /// <summary>
            /// Binary search for the loop boundary between a point taken as inside and one taken as
            /// outside. Each of the 30 halvings keeps the midpoint on whichever side it falls, so
            /// the gap shrinks to 2^-30 of its start. The inside end is returned, so the result
            /// stays on the inside. Example: inn (0,0), outt (1,0) and a boundary at x = 0.3
            /// converge on x just below 0.3.
            /// </summary>
            internal Vec2 Bisect(Vec2 inn, Vec2 outt)
            {
                for (int step = 0; step < 30; step++)
                {
                    Vec2 mid = (inn + outt) * 0.5;
                    if (PolyClip.Inside(mid, loop))
                    {
                        inn = mid;
                    }
                    else
                    {
                        outt = mid;
                    }
                }
                return inn;
            }
        }

        /// <summary>
        /// Pairs an axis-aligned box (x0..x1, y0..y1) with the polygon it bounds, so most edges are
        /// rejected by cheap interval tests before any polygon test.
        /// </summary>
        private sealed class OuterBox
        {
            public double x0;
            public double x1;
            public double y0;
            public double y1;
            public Vec2[] outer;
            public SurfaceMapper mapper;
            /// <summary>
            /// Distance tolerance that FaceBand uses around a face border.
            /// </summary>
            public double reach;

            /// <summary>
            /// The first two lines reject edges whose extent misses the box. Edges that pass count
            /// only if an endpoint lies inside the outer polygon or the segment crosses it. An edge
            /// that only overlaps the box's empty corners therefore still returns false.
            /// </summary>
            internal bool Touches((Vec2, Vec2) e)
            {
                return Math.Max(e.Item1.X, e.Item2.X) >= x0 && Math.Min(e.Item1.X, e.Item2.X) <= x1
                    && Math.Max(e.Item1.Y, e.Item2.Y) >= y0 && Math.Min(e.Item1.Y, e.Item2.Y) <= y1
                    && (PolyClip.Inside(e.Item1, outer) || PolyClip.Inside(e.Item2, outer) || Crosses(outer, e.Item1, e.Item2));
            }
        }

        private sealed class FaceBand
        {
            public int f;
            public SegmentSet border;
            public OuterBox outerBox;

            /// <summary>
            /// A point belongs to the band when the mapper puts it on face f, or when it lies
            /// within reach of the border. reach + 1 is passed as the upper bound for the distance
            /// search, which is above the reach the result is compared with.
            /// </summary>
            internal bool Covers(Vec2 p)
            {
                return outerBox.mapper.FaceAt(p) == f || border.Distance(p, outerBox.reach + 1d) <= outerBox.reach;
            }
        }

        private sealed class OffsetJob
        {
            public Vec2[] loop;
            public double shift;
            public Modeler modeler;
            public Vec3 normal;

            /// <summary>
            /// Length of edge i of the closed loop, where the modulo wraps the last index back to
            /// vertex 0. With 4 vertices, i = 3 measures loop[3] to loop[0]. i must lie in
            /// 0..Length-1.
            /// </summary>
            internal double EdgeLength(int i)
            {
                return (loop[(i + 1) % loop.Length] - loop[i]).Length;
            }

            /// <summary>
            /// Centre of the body's bounding box, projected onto normal. GetBodyBox gives min x, y,
            /// z and then max x, y, z, so the centre is the mean of each pair. A null body or
            /// missing box yields NaN, and every comparison with NaN is false.
            /// </summary>
            internal double HeightAlongNormal(Body2 b)
            {
                double[] box = b?.GetBodyBox() as double[];
                if (box == null)
                {
                    return double.NaN;
                }
                return new Vec3((box[0] + box[3]) / 2d, (box[1] + box[4]) / 2d, (box[2] + box[5]) / 2d).Dot(normal);
            }
        }

        /// <summary>
        /// sign 0 means the offset direction of this face is still unknown. The first OffsetSurface
        /// call probes +1 and -1 and stores the direction that works, and later calls reuse it
        /// without probing.
        /// </summary>
        private sealed class OffsetFace
        {
            public Face2 face;
            public double sign;
            public SurfaceFrame? f0;
            public OffsetJob job;

            internal Surface OffsetSurface()
            {
                Surface copy = (face.GetSurface() as Surface)?.Copy() as Surface;
                // With no surface, or a shift too small to matter, the unshifted copy is returned
                // and sign stays as it was.
                if (copy == null || Math.Abs(job.shift) < 1e-12)
                {
                    return copy;
                }
                foreach (double d in sign != 0d ? new double[] { sign } : new double[] { 1d, -1d })
                {
                    // A known sign uses the copy made above. While probing, each direction gets
                    // its own fresh copy of the face surface, so the two tries do not share one
                    // surface.
                    Surface offset = job.modeler.CreateOffsetSurface(sign != 0d ? copy : (face.GetSurface() as Surface)?.Copy() as Surface, job.shift * d) as Surface;
                    if (offset == null)
                    {
                        continue;
                    }
                    if (sign != 0d)
                    {
                        return offset;
                    }
                    // f0 must hold a value whenever sign is 0; otherwise .Value throws
                    // InvalidOperationException.
                    Vec3 origin = f0.Value.Origin;
                    double[] closest = offset.GetClosestPointOn(origin.X, origin.Y, origin.Z) as double[];
                    // A direction is accepted when the closest point on the offset lies at shift
                    // along the frame normal, within 25 % of |shift|. Example: with shift 0.002, a
                    // measured 0.0019 is 0.0001 off and passes, while -0.002 is 0.004 off and
                    // fails.
                    if (closest != null && closest.Length >= 3
                        && Math.Abs((new Vec3(closest[0], closest[1], closest[2]) - origin).Dot(f0.Value.Normal) - job.shift) < 0.25 * Math.Abs(job.shift))
                    {
                        sign = d;
                        return offset;
                    }
                }
                // Neither direction produced a surface that sits on the intended side; sign stays
                // 0, so the next call probes again.
                return null;
            }
        }

        private sealed class PointText
        {
            public SurfaceMapper mapper;

            internal string ModelPoint(Vec2 q)
            {
                Vec3? mapped = mapper.Map(q);
                if (!mapped.HasValue)
                {
                    return "off the faces";
                }
                Vec3 p = mapped.Value;
                // Model coordinates come in metres and are shown ×1000 as millimetres, to two
                // decimals; Describe shows the 2D coordinates unscaled.
                return string.Format("({0:0.##}, {1:0.##}, {2:0.##})", p.X * 1000d, p.Y * 1000d, p.Z * 1000d);
            }

            internal string Describe(Vec2 q)
            {
                return string.Format("({0:0.##}, {1:0.##}) → {2}", q.X, q.Y, ModelPoint(q));
            }
        }

        /// <summary>
        /// Bundles every argument of BuildReliefFrom, so a skin build can be retried onto another
        /// body with the same settings.
        /// </summary>
        private sealed class SkinRetry
        {
            public Dictionary<ReliefRegion, Vec3> pullDir;
            public Body2 target;
            public SldWorks app;
            public IList<Face2> faces;
            public PatternSettings s;
            public GenerateResult result;
            public CancellationToken ct;
            public SurfaceMapper mapper;
            public List<ReliefRegion> rest;
            public int open;
            public int slivers;
            public Stopwatch timer;
            public ProgressThrottle report;
            public PullRun pull;
            public bool plugs;
            public SkinBuilder.Planned plan;

            /// <summary>
            /// Null when no pull direction was recorded for the region.
            /// </summary>
            internal Vec3? PullOf(ReliefRegion r)
            {
                Vec3 dir;
                if (!pullDir.TryGetValue(r, out dir))
                {
                    return null;
                }
                return dir;
            }

            /// <summary>
            /// When onto is not the target, plugs is forced on and the flag marking another body is
            /// passed. Cancellation is rethrown unchanged. An InvalidOperationException is logged
            /// with the count of plan.Rest and turned into null, leaving the caller to fall back.
            /// </summary>
            internal Body2 BuildOnto(Body2 onto)
            {
                bool other = !ReferenceEquals(onto, target);
                try
                {
                    return BuildReliefFrom(app, faces, onto, s, result, ct, mapper, rest, open, slivers, timer, report, pull, plugs | other, other);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (InvalidOperationException e)
                {
                    Log.Info("Relief", string.Format("not as a skin: the {0} shape(s) it does not take could not be built ({1})", plan.Rest.Count, e.Message));
                    return null;
                }
            }
        }

        private sealed partial class ReliefReplay
        {
            public Stopwatch trailClock;
            public Body2 target;
            /// <summary>
            /// Check2 fault count of the target before any tool. Hurt only objects when a body has
            /// more faults than this.
            /// </summary>
            public int faults0;
            public bool solidTarget;
            public List<ReliefRegion> regions;
            public double h;
            /// <summary>
            /// One entry per placed tool: the tool body, its placement (whose Origin Suspects
            /// measures from), the region index into regions, and the form it was built with.
            /// </summary>
            public List<(Body2, BodyPlacement?, int, int)> applied;
            public SurfaceMapper mapper;
            public Modeler modeler;
            public bool emboss;
            public int op;
            /// <summary>
            /// Number of applied tools that cpBody already contains. It is invalid once it exceeds
            /// applied.Count.
            /// </summary>
            public int cpCount;
            public int replays;
            /// <summary>
            /// Seconds per tool measured by the last clean unchecked replay; Checkpoint weighs it
            /// against copySeconds.
            /// </summary>
            public double replayPerTool;
            public double copySeconds;
            public Body2 cpBody;
            public Body2 body;
            public CancellationToken ct;
            public string lastHurt;
            public GenerateResult result;
            public int missed;
            public int every;
            public int volumesTaken;
            public HashSet<(int, int)> faultyForms;
            public int toolsFaulty;
            public bool touched;
            public bool stepChecks;
            public double volume;
            public int replaysSkipped;
            public HashSet<int> inPieces;
            public Dictionary<int, List<int>> piecesOf;
            public int retriedInPieces;
            public List<string> reasons;
            public List<int> window;
            public double windowVolume;
            public int windowStart;
            public int windowsRedone;

            internal void Mark(string text)
            {
                if (CrashTrail.On)
                {
                    CrashTrail.Mark(string.Format("relief {0:0.0} s: {1}", trailClock.Elapsed.TotalSeconds, text));
                }
            }

            /// <summary>
            /// Returns null when b is acceptable, or else a reason. An empty body or a changed body
            /// type is reported before Check2 runs. Example: with faults0 = 2, a body with 2 faults
            /// is accepted, and one with 3 gives "the body check finds 3 fault(s) (the body had
            /// 2)".
            /// </summary>
            internal string Hurt(Body2 b)
            {
                if (b == null)
                {
                    return "no body came out";
                }
                if (b.GetFaceCount() == 0 || ((IBody2)b).GetType() != ((IBody2)target).GetType())
                {
                    return "the body is no longer a " + (((IBody2)target).GetType() == (int)swBodyType_e.swSolidBody ? "solid" : "sheet");
                }
                int faults = b.Check2();
                if (faults <= faults0)
                {
                    return null;
                }
                return string.Format("the body check finds {0} fault(s)", faults) + (faults0 > 0 ? string.Format(" (the body had {0})", faults0) : "");
            }

            /// <summary>
            /// Expected volume change of region r: outer area minus hole areas, clamped at 0,
            /// ×1e-06, ×h, ×Depth. Example: area 100 with a hole of 20 and h·Depth 0.001 gives
            /// 8e-08, which the messages ×1e+09 show as 80 mm³. Sheet targets plan 0, so TooLittle
            /// and TooMuch never reject for them.
            /// </summary>
            internal double PlannedVolume(int r)
            {
                if (!solidTarget)
                {
                    return 0d;
                }
                double holes = regions[r].Holes.Sum(hole => Math.Abs(Relief2D.SignedArea(hole)));
                return Math.Max(0d, Math.Abs(Relief2D.SignedArea(regions[r].Outer)) - holes) * 1e-06 * h * regions[r].Depth;
            }

            /// <summary>
            /// True when the actual change |v - from| is under ShortShare of the plan. A plan of
            /// 1e-15 or less never counts as too little.
            /// </summary>
            internal bool TooLittle(int r, double v, double from)
            {
                double planned = PlannedVolume(r);
                return planned > 1e-15 && Math.Abs(v - from) < ShortShare * planned;
            }

            internal double PlannedVolumeOf(IEnumerable<int> rs)
            {
                // Distinct keeps a region named twice from being counted twice.
                return rs.Distinct().Sum(r => PlannedVolume(r));
            }

            internal bool TooMuch(IEnumerable<int> rs, double v, double from)
            {
                double planned = PlannedVolumeOf(rs);
                // The 1e-09 slack keeps tiny plans from failing on rounding alone.
                return planned > 1e-15 && Math.Abs(v - from) > OverShare * planned + 1e-09;
            }

            /// <summary>
            /// Tries every slab form except the one used, each applied to a fresh copy of before. A
            /// form is skipped when the tool can't be built, the boolean fails or hurts the body,
            /// the body shrinks for emboss or grows for a cut, or the change misses the plan. On
            /// success, applied[k] takes a kept copy of the new tool and its form, and result holds
            /// the new body.
            /// </summary>
            internal bool TryOtherForm(int k, Body2 before, out Body2 result)
            {
                result = null;
                BodyPlacement? placement = applied[k].Item2;
                int region = applied[k].Item3;
                int used = applied[k].Item4;
                double from = -1d;
                foreach (int form in SlabForms.Where(f => f != used))
                {
                    // Forms that share a bit with the mask 24 are only tried where AcrossSharpEdge
                    // holds for the region.
                    if ((form & 24) != 0 && !AcrossSharpEdge(mapper, regions[region]))
                    {
                        continue;
                    }
                    string build;
                    Body2 tool = ReliefTool(modeler, mapper, regions[region], h * regions[region].Depth, emboss, out build, form);
                    if (tool == null)
                    {
                        continue;
                    }
                    // A copy is kept before the tool is handed to Apply, so applied always holds a
                    // tool that later replays can copy again.
                    Body2 kept = (Body2)tool.Copy2(false);
                    Body2 after = BodyWriter.Apply((Body2)before.Copy2(false), tool, op, out _);
                    if (after == null || Hurt(after) != null)
                    {
                        continue;
                    }
                    // The size of before is measured only once, and only when some form first gets
                    // this far, so nothing is measured when no form builds.
                    if (from < 0d)
                    {
                        from = BodyWriter.Size(before);
                    }
                    double size = BodyWriter.Size(after);
                    // A relative slack of one millionth plus a floor of 1e-12. With from = 1e-03,
                    // an emboss may not drop below 1e-03 - 1.000001e-09.
                    double tolerance = 1e-06 * from + 1e-12;
                    if (size <= 1e-12 || (emboss ? size < from - tolerance : size > from + tolerance))
                    {
                        continue;
                    }
                    if (TooLittle(region, size, from) || TooMuch(new[] { region }, size, from))
                    {
                        Mark(string.Format("region {0} form {1}: takes {2:0.##} mm³ of {3:0.##} planned — not taken",
                            region, form, Math.Abs(size - from) * 1e+09, PlannedVolume(region) * 1e+09));
                        continue;
                    }
                    Mark(string.Format("region {0} form {1} taken instead: {2:0.##} mm³ of {3:0.##} planned",
                        region, form, Math.Abs(size - from) * 1e+09, PlannedVolume(region) * 1e+09));
                    applied[k] = (kept, placement, region, form);
                    result = after;
                    return true;
                }
                return false;
            }

            internal void Checkpoint()
            {
                // A new checkpoint is due after ReliefCheckpointEvery tools, or sooner once
                // replaying the tools since the last one would take as long as the last copy did,
                // with a floor of 0.02 s. Example: at 0.01 s per tool and a 0.05 s copy, it comes
                // after 5 tools.
                int since = applied.Count - cpCount;
                if (!(since >= ReliefCheckpointEvery
                    || replays > 0 && replayPerTool > 0d && since > 0 && since * replayPerTool >= Math.Max(copySeconds, 0.02)))
                {
                    return;
                }
                Stopwatch clock = Stopwatch.StartNew();
                // copySeconds is measured again on every copy, so the time trigger follows how
                // slow copying has become.
                cpBody = Timed(4, () => (Body2)body.Copy2(false));
                copySeconds = clock.Elapsed.TotalSeconds;
                cpCount = applied.Count;
            }

            /// <summary>
            /// Turns body-check faults into indices of applied tools. Each fault face gives its box
            /// centre and each fault edge gives its vertex midpoint. The tool whose placement
            /// origin is nearest that point is named once, in the order first named. Tools without
            /// a placement are never chosen.
            /// </summary>
            internal List<int> Suspects(Body2 faulty)
            {
                var suspects = new List<int>();
                try
                {
                    FaultEntity faults = faulty.Check3;
                    if (faults == null)
                    {
                        Mark("suspects: the check gave no faults to look at");
                        return suspects;
                    }
                    Mark(string.Format("suspects: {0} fault(s) named", faults.Count));
                    for (int f = 0; f < faults.Count; f++)
                    {
                        object entity = faults.get_Entity2(f);
                        Mark(string.Format("suspects: fault {0} code {1} on {2}", f, faults.get_ErrorCode(f),
                            entity is Face2 ? "a face" : entity is Edge ? "an edge" : entity == null ? "nothing" : "something else"));
                        Vec3? at = null;
                        Face2 face = entity as Face2;
                        double[] box = face?.GetBox() as double[];
                        if (box != null)
                        {
                            at = new Vec3((box[0] + box[3]) / 2d, (box[1] + box[4]) / 2d, (box[2] + box[5]) / 2d);
                        }
                        else if (entity is Edge edge)
                        {
                            double[] start = (edge.GetStartVertex() as Vertex)?.GetPoint() as double[];
                            if (start != null)
                            {
                                double[] end = (edge.GetEndVertex() as Vertex)?.GetPoint() as double[];
                                if (end != null)
                                {
                                    at = new Vec3((start[0] + end[0]) / 2d, (start[1] + end[1]) / 2d, (start[2] + end[2]) / 2d);
                                }
                            }
                        }
                        if (!at.HasValue)
                        {
                            continue;
                        }
                        int nearest = -1;
                        double best = double.MaxValue;
                        for (int n = 0; n < applied.Count; n++)
                        {
                            BodyPlacement? placed = applied[n].Item2;
                            if (!placed.HasValue)
                            {
                                continue;
                            }
                            double distance = (placed.Value.Origin - at.Value).Length;
                            if (distance < best)
                            {
                                best = distance;
                                nearest = n;
                            }
                        }
                        if (nearest >= 0 && !suspects.Contains(nearest))
                        {
                            suspects.Add(nearest);
                        }
                    }
                }
                catch (COMException e)
                {
                    Mark("suspects: " + e.Message);
                }
                // With no fault located, each tool body is checked on its own, and tools with
                // faults of their own become the suspects. This costs one check per tool, so the
                // time is logged.
                if (suspects.Count == 0)
                {
                    Stopwatch clock = Stopwatch.StartNew();
                    for (int u = 0; u < applied.Count; u++)
                    {
                        try
                        {
                            FaultEntity own = applied[u].Item1.Check3;
                            if (own != null && own.Count > 0)
                            {
                                suspects.Add(u);
                            }
                        }
                        catch (COMException)
                        {
                        }
                    }
                    Mark(string.Format("suspects: {0} of {1} tools have a fault of their own ({2:0.00} s)", suspects.Count, applied.Count, clock.Elapsed.TotalSeconds));
                }
                return suspects;
            }

            internal Body2 Replay(bool check, Body2 faultyBody = null)
            {
                // The applied list has shrunk below the checkpoint, so the checkpoint no longer
                // matches any prefix and is discarded.
                if (cpBody != null && cpCount > applied.Count)
                {
                    cpBody = null;
                    cpCount = 0;
                }
                var pass = new ReplayPass();
                pass.replay = this;
                pass.dropped = new HashSet<int>();
                // Each pass rebuilds the body. A failing tool is added to dropped and the pass
                // repeats, and the loop only ends by returning a body without a new fault.
                while (true)
                {
                    ReplayFault fault;
                    // Only unchecked replays start from the checkpoint; checked ones always start
                    // from the target.
                    bool fromCheckpoint = !check && cpBody != null && !(cpCount > applied.Count);
                    Mark(string.Format("replay (check {0}) of {1} tools{2}, {3} dropped", check, applied.Count,
                        fromCheckpoint ? string.Format(" from the checkpoint at {0}", cpCount) : "", pass.dropped.Count));
                    Body2 current = fromCheckpoint ? (Body2)cpBody.Copy2(false) : (Body2)target.Copy2(false);
                    fault.bad = -1;
                    bool settled = false;
                    // Isolation is tried only on the first pass of a checked replay for a known
                    // faulty body.
                    if (check && faultyBody != null && pass.dropped.Count == 0)
                    {
                        var suspects = new HashSet<int>(Suspects(faultyBody));
                        // Up to 6 rounds: build without the suspects. A failed boolean abandons
                        // isolation. A still-faulty build adds that build's suspects, and it stops
                        // when no new ones appear. A sound build ends the rounds.
                        for (int round = 0; round < 6 && suspects.Count > 0 && !settled; round++)
                        {
                            ct.ThrowIfCancellationRequested();
                            Body2 trial = (Body2)target.Copy2(false);
                            bool built = true;
                            for (int k = 0; k < applied.Count && built; k++)
                            {
                                if (suspects.Contains(k))
                                {
                                    continue;
                                }
                                Body2 next = BodyWriter.Apply(trial, (Body2)applied[k].Item1.Copy2(false), op, out _);
                                if (next == null)
                                {
                                    built = false;
                                }
                                else
                                {
                                    trial = next;
                                }
                            }
                            if (!built)
                            {
                                break;
                            }
                            if (Hurt(trial) != null)
                            {
                                int named = suspects.Count;
                                suspects.UnionWith(Suspects(trial));
                                Mark(string.Format("checked replay: still a fault without {0} suspect(s); {1} more named", named, suspects.Count - named));
                                if (suspects.Count != named)
                                {
                                    continue;
                                }
                                break;
                            }
                            Mark(string.Format("checked replay: sound without the {0} tool(s) at the faults: {1}", suspects.Count, string.Join(", ", suspects.OrderBy(x => x))));
                            // The suspects are applied again in index order, after all other
                            // tools. Each is kept if the body stays sound, else replaced by
                            // another form, else dropped while the body before it is kept.
                            foreach (int p in suspects.OrderBy(x => x))
                            {
                                Body2 before = (Body2)trial.Copy2(false);
                                Body2 after = BodyWriter.Apply(trial, (Body2)applied[p].Item1.Copy2(false), op, out _);
                                string hurt = after == null ? "the boolean failed" : Hurt(after);
                                if (after != null && hurt == null)
                                {
                                    trial = after;
                                    continue;
                                }
                                lastHurt = hurt;
                                Mark(string.Format("checked replay: tool {0} (region {1}) — {2}", p, applied[p].Item3, hurt));
                                Body2 other;
                                if (TryOtherForm(p, before, out other))
                                {
                                    trial = other;
                                }
                                else
                                {
                                    pass.dropped.Add(p);
                                    result.Bodies.Failed++;
                                    missed++;
                                    trial = before;
                                }
                            }
                            current = trial;
                            settled = true;
                        }
                    }
                    if (!settled)
                    {
                        // A checked replay that could not isolate suspects applies every tool
                        // through the pass from index 0.
                        if (check)
                        {
                            current = pass.ApplyFrom(current, 0, applied.Count, ref fault);
                        }
                        else
                        {
                            Stopwatch clock = Stopwatch.StartNew();
                            int first = fromCheckpoint ? cpCount : 0;
                            // Only a failed boolean counts as a fault here; Hurt is not called,
                            // and the loop stops at the first failure.
                            for (int x = first; x < applied.Count && fault.bad < 0; x++)
                            {
                                ct.ThrowIfCancellationRequested();
                                if (pass.dropped.Contains(x))
                                {
                                    continue;
                                }
                                // Tools are copied before applying, so applied keeps intact bodies
                                // for later replays.
                                Body2 next = BodyWriter.Apply(current, (Body2)applied[x].Item1.Copy2(false), op, out _);
                                if (next == null)
                                {
                                    lastHurt = "the boolean failed";
                                    fault.bad = x;
                                }
                                else
                                {
                                    current = next;
                                }
                            }
                            // Per-tool time is only learned from a clean pass that applied at
                            // least one tool, which avoids dividing by zero.
                            if (fault.bad < 0 && applied.Count > first)
                            {
                                replayPerTool = clock.Elapsed.TotalSeconds / (applied.Count - first);
                            }
                        }
                    }
                    if (fault.bad < 0)
                    {
                        if (pass.dropped.Count > 0)
                        {
                            // A dropped tool below cpCount is already inside the checkpoint body,
                            // so that checkpoint is discarded.
                            if (pass.dropped.Any(BeforeCheckpoint))
                            {
                                cpBody = null;
                                cpCount = 0;
                            }
                            // Only the entries pass.IsKept accepts stay in applied, so indices
                            // shift and later checkpoints count the shorter list.
                            List<(Body2, BodyPlacement?, int, int)> kept = applied.Where(pass.IsKept).ToList();
                            applied.Clear();
                            applied.AddRange(kept);
                        }
                        return current;
                    }
                    // In the unchecked path a dropped index is skipped, so each fault names a new
                    // tool and the loop ends after at most one pass per tool.
                    pass.dropped.Add(fault.bad);
                    result.Bodies.Failed++;
                    missed++;
                }
            }

            internal bool BeforeCheckpoint(int k)
            {
                return k < cpCount;
            }

            /// <summary>
            /// True when the body has vanished, or when it changed against the operation beyond a
            /// relative slack of 1e-06. Example: a cut from 1e-03 reaching 1.0000011e-03 has grown
            /// and is wrong.
            /// </summary>
            internal bool WrongWay(double v, double from)
            {
                if (v <= 1e-12)
                {
                    return true;
                }
                if (!emboss)
                {
                    return v > from + (1e-06 * from + 1e-12);
                }
                return v < from - (1e-06 * from + 1e-12);
            }

            /// <summary>
            /// Measures the body size and logs it ×1e+09 with the face count. The time spent is
            /// added to ReliefSeconds[5] and adjusts every.
            /// </summary>
            internal double Volume(Body2 b)
            {
                Stopwatch clock = Stopwatch.StartNew();
                double size = BodyWriter.Size(b);
                ReliefSeconds[5] += clock.Elapsed.TotalSeconds;
                Mark(string.Format("volume {0:0.#} in {1:0.00} s ({2} faces)", size * 1e+09, clock.Elapsed.TotalSeconds, b.GetFaceCount()));
                // A measurement over 0.02 s doubles every up to 64, or up to 256 when it took over
                // 0.5 s. Example: every 8 with a 0.1 s measurement becomes 16, and every 200 with
                // 0.6 s becomes 256.
                int cap = clock.Elapsed.TotalSeconds > 0.5 ? 256 : 64;
                if (clock.Elapsed.TotalSeconds > 0.02 && every < cap)
                {
                    every = Math.Min(cap, every * 2);
                }
                // A measurement slower than ReliefOneWindowFrom sets every to int.MaxValue / 2.
                if (clock.Elapsed.TotalSeconds > ReliefOneWindowFrom)
                {
                    every = int.MaxValue / 2;
                }
                volumesTaken++;
                return size;
            }
        }

        private sealed partial class ReliefReplay
        {
            /// <summary>
            /// Builds region ri's tool in the first form that makes one and applies it to the body.
            /// Checked at once when alone or with stepChecks: a body it hurts takes the tool in
            /// another form, else the region is refused. After a failed boolean unchecked, the body
            /// is replayed only when it did not survive. True when the tool went in; alone, its
            /// volume is checked against the plan at once, else with its window.
            /// </summary>
            internal bool Upd(int ri, bool alone)
            {
                ReliefRegion region = regions[ri];
                string why = null;
                Body2 tool = null;
                int form = 0;
                foreach (int f in SlabForms)
                {
                    if ((f & 24) != 0 && !AcrossSharpEdge(mapper, region)) continue;
                    if ((tool = ReliefTool(modeler, mapper, region, h * region.Depth, emboss, out why, f)) != null) { form = f; break; }
                }
                if (tool == null) return Refuse(ri, why ?? "no tool could be made of it");
                SurfaceFrame? at = mapper.Frame(region.Centre);
                applied.Add(((Body2)tool.Copy2(false), at.HasValue
                    ? new BodyPlacement { Origin = at.Value.Origin, Axis = at.Value.Normal, X = at.Value.X, Scale = 1 } : (BodyPlacement?)null, ri, form));
                bool check = alone || stepChecks;
                double from = volume;
                Body2 before = check ? (Body2)body.Copy2(false) : null;
                Body2 after = Timed(4, () => BodyWriter.Apply(body, tool, op, out _));
                string hurt = after == null ? "the boolean failed" : check ? Timed(6, () => Hurt(after)) : null;
                if (hurt != null)
                {
                    lastHurt = hurt;
                    Mark(string.Format("region {0} form {1}: {2}", ri, form, hurt));
                    if (check && TryOtherForm(applied.Count - 1, before, out Body2 other)) after = other;
                    else
                    {
                        applied.RemoveAt(applied.Count - 1);
                        if (before != null) body = before;
                        else if (Hurt(body) == null) replaysSkipped++;
                        else { replays++; body = Replay(false); }
                        return Refuse(ri, hurt);
                    }
                }
                body = after;
                touched = true;
                if (alone) Check(new List<int> { ri }, applied.Count - 1, from);
                return true;
            }

            /// <summary>
            /// Closes the window: its regions' volume against their plan (see Check), then a new
            /// window starts and a checkpoint may be taken.
            /// </summary>
            internal void Flush()
            {
                if (window.Count > 0)
                {
                    var rs = window.ToList();
                    window.Clear();
                    Check(rs, windowStart, windowVolume);
                }
                windowVolume = volume;
                windowStart = applied.Count;
                Checkpoint();
            }

            /// <summary>
            /// Measures the body against the plan of the regions whose tools went in from applied
            /// index start on. A change the wrong way, too much, or too little for a single region
            /// takes those tools off again (a replay without them); several regions are then built
            /// again in two halves, each checked the same way, and a single one is refused.
            /// </summary>
            private void Check(List<int> rs, int start, double from)
            {
                bool was = checking;
                checking = true;
                try { CheckWindow(rs, start, from); }
                finally { checking = was; }
            }

            /// <summary>While a window is checked its refused regions are not made in pieces: the loop may be past them.</summary>
            private bool checking;

            private void CheckWindow(List<int> rs, int start, double from)
            {
                volume = Volume(body);
                if (!WrongWay(volume, from) && !TooMuch(rs, volume, from) && !(rs.Count == 1 && TooLittle(rs[0], volume, from))) return;
                Mark(string.Format("regions {0}: {1:0.##} mm³ for {2:0.##} planned — taken off again",
                    string.Join(", ", rs), Math.Abs(volume - from) * 1e+09, PlannedVolumeOf(rs) * 1e+09));
                applied.RemoveRange(start, applied.Count - start);
                body = Replay(false);
                volume = Volume(body);
                if (rs.Count == 1) { Refuse(rs[0], "its volume missed the plan"); return; }
                windowsRedone++;
                foreach (var half in new[] { rs.Take(rs.Count / 2).ToList(), rs.Skip(rs.Count / 2).ToList() })
                {
                    ct.ThrowIfCancellationRequested();
                    int at = applied.Count;
                    double v0 = volume;
                    var took = half.Where(r => Upd(r, false)).ToList();
                    if (took.Count > 0) Check(took, at, v0);
                }
            }

            /// <summary>
            /// A region not made: a whole one is tried once more in two pieces, appended to regions
            /// for the loop to build (see piecesOf); a piece, a region refused by a window's check,
            /// or one that gives no pieces, is counted as missed with its reason. Always false.
            /// </summary>
            private bool Refuse(int ri, string why)
            {
                ReliefRegion r = regions[ri];
                if (!checking && !inPieces.Contains(ri) && !piecesOf.ContainsKey(ri))
                {
                    bool alongX = r.Outer.Max(p => p.X) - r.Outer.Min(p => p.X) >= r.Outer.Max(p => p.Y) - r.Outer.Min(p => p.Y);
                    var parts = Relief2D.Pieces(r, 2, alongX);
                    if (parts.Count > 1)
                    {
                        piecesOf[ri] = new List<int>();
                        foreach (var part in parts) { piecesOf[ri].Add(regions.Count); inPieces.Add(regions.Count); regions.Add(part); }
                        retriedInPieces++;
                        return false;
                    }
                }
                missed++;
                if (reasons.Count < 3) reasons.Add(why);
                return false;
            }

            /// <summary>The finished body against the target: null when it is sound.</summary>
            internal string CheckDamage() => BodyWriter.Damage(target, body, faults0);
        }

        /// <summary>One replay's passes over the applied tools, with the tools it has dropped.</summary>
        private sealed class ReplayPass
        {
            public ReliefReplay replay;
            public HashSet<int> dropped;

            /// <summary>
            /// Applies tools from..to-1 that are not dropped, each checked by Hurt. A tool whose
            /// boolean fails or hurts the body is tried in another form; where none takes, its
            /// index goes into fault.bad and the pass stops.
            /// </summary>
            internal Body2 ApplyFrom(Body2 current, int from, int to, ref ReplayFault fault)
            {
                for (int x = from; x < to && fault.bad < 0; x++)
                {
                    replay.ct.ThrowIfCancellationRequested();
                    if (dropped.Contains(x)) continue;
                    Body2 before = (Body2)current.Copy2(false);
                    Body2 next = BodyWriter.Apply(current, (Body2)replay.applied[x].Item1.Copy2(false), replay.op, out _);
                    string hurt = next == null ? "the boolean failed" : replay.Hurt(next);
                    if (hurt == null) { current = next; continue; }
                    replay.lastHurt = hurt;
                    replay.Mark(string.Format("checked replay: tool {0} (region {1}) — {2}", x, replay.applied[x].Item3, hurt));
                    if (replay.TryOtherForm(x, before, out Body2 other)) current = other;
                    else { fault.bad = x; current = before; }
                }
                return current;
            }

            /// <summary>The applied entry at index i stays unless it was dropped.</summary>
            internal bool IsKept((Body2, BodyPlacement?, int, int) entry, int i) => !dropped.Contains(i);
        }

        /// <summary>The tool a replay pass stopped at; -1 for none.</summary>
        private struct ReplayFault
        {
            public int bad;
        }
    }
}
