/*
 * Splits a closed boundary of spans into separate fill patches: one or more narrow "arms", each a
 * free span between two held spans, plus a middle patch for the rest of the boundary. Solve finds
 * arms with FindArms, closes each with an inner end guide, and solves it first. It then swaps each
 * arm's spans for AlongArm's edge taken from the arm's surface and solves the middle against it.
 * SolveBridge instead cuts two held runs at their length midpoints around a free span, tries each
 * candidate by descending chord, and keeps the first attempt with no fold-back. Every arm needs a
 * solved surface before its middle can be built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // An arm: a free span F between two held spans P and Q that face each
    // other. It is filled as its own patch, closed by an inner end guide, and
    // the rest of the boundary is filled as the middle.
    public sealed class FillArm
    {
        /// <summary>
        /// Indices into the boundary's span list; bridge arms set P and Q to -1 and list their
        /// spans in All instead.
        /// </summary>
        public int P, F, Q;
        // null = just P, F, Q (which is what a hand-built arm means).
        public List<int> All;
        /// <summary>
        /// Returns All when set, otherwise just the three indices.
        /// </summary>
        public IEnumerable<int> Held =>
            All ?? (IEnumerable<int>)new[] { P, F, Q };
        /// <summary>
        /// Indices of held spans cut in two at a sample, whose pieces go partly to the arm and
        /// partly to the middle; only SolveBridge fills this.
        /// </summary>
        public List<int> Shared = new List<int>();
        /// <summary>
        /// Guide closing the arm, running from the end of the last held span back to the start of
        /// the first.
        /// </summary>
        public FillSpan Inner;
        /// <summary>
        /// The closed boundary handed to the solver for this arm, with Inner last.
        /// </summary>
        public List<FillSpan> Spans;
        public FillResult Result;
    }

    public sealed class FillPatchesResult
    {
        public List<FillArm> Arms = new List<FillArm>();
        public List<FillSpan> CenterSpans;
        public FillResult Center;
        public string Note = "";
        /// <summary>
        /// False while Center is null, which is what Solve leaves when any arm got no surface.
        /// </summary>
        public bool Passed =>
            Center != null && Center.Passed && Arms.All(a => a.Result != null && a.Result.Passed);

        /// <summary>
        /// A missing arm or middle result prints as empty text through the null-conditional calls.
        /// </summary>
        public string Report(FillOptions o) =>
            $"{Arms.Count} arm(s) + middle — "
            + string.Join(" | ", Arms.Select((a, i) => $"arm {i + 1}: {a.Result?.Report(o)}"))
            + " | middle: " + Center?.Report(o);
    }

    public static class FillPatches
    {
        // How close to head-on the two held spans must face each other
        // (dot product of their middle tangents).
        public static double FacingDot = -0.8;

        // An arm's extent must stay below this fraction of the shorter
        // held span beside it.
        public static double ArmAspect = 0.8;

        /// <summary>
        /// Held means a G1 or G2 span with a reference that is not a guide; a span can be neither
        /// held nor free.
        /// </summary>
        private static bool IsHeld(FillSpan s) =>
            s.HasReference
            && (s.Applied == FillContinuity.G1 || s.Applied == FillContinuity.G2)
            && s.Reference != FillReference.Guide;

        /// <summary>
        /// Free covers guide-referenced spans as well as spans with Free continuity.
        /// </summary>
        private static bool IsFreeSide(FillSpan s) =>
            s.Reference == FillReference.Guide || s.Applied == FillContinuity.Free;

        /// <summary>
        /// Polyline length summed over consecutive samples; zero for a span with fewer than two
        /// samples.
        /// </summary>
        internal static double SpanLength(FillSpan s)
        {
            double length = 0;
            for (int i = 1; i < s.Samples.Count; i++)
                length += (s.Samples[i].Point - s.Samples[i - 1].Point).Length;
            return length;
        }

        // Every free span whose held neighbours face each other by their
        // middles, each turning a corner away from the spans beyond them.
        public static List<FillArm> FindArms(IList<FillSpan> spans, FillOptions o)
        {
            // Angle in degrees between the end tangent of a and the start tangent of next; the dot
            // is clamped to [-1, 1] so rounding cannot push Acos out of its domain. Perpendicular
            // tangents give dot 0, so 90 degrees.
            double Turn(FillSpan a, FillSpan next)
            {
                var last = a.Samples[a.Samples.Count - 1];
                double dot = Math.Max(-1.0, Math.Min(1.0, last.Tangent.Dot(next.Samples[0].Tangent)));
                return Math.Acos(dot) * 180.0 / Math.PI;
            }

            var arms = new List<FillArm>();
            int count = spans.Count;
            for (int f = 0; f < count; f++)
            {
                if (!IsFreeSide(spans[f])) continue;
                // Neighbours wrap around the closed boundary: with count 5 and f 0, p is 4 and q
                // is 1.
                int p = (f + count - 1) % count;
                int q = (f + 1) % count;
                var before = spans[p];
                var after = spans[q];
                // Both held spans need at least two samples for a middle tangent and a nonzero
                // length.
                if (!IsHeld(before) || !IsHeld(after) || before.Samples.Count < 2 || after.Samples.Count < 2)
                    continue;

                // Middle sample by index, Count / 2: index 2 of 5 samples, index 3 of 6.
                var midBefore = before.Samples[before.Samples.Count / 2];
                var midAfter = after.Samples[after.Samples.Count / 2];
                // With FacingDot at -0.8 the middle tangents must point nearly opposite; any dot
                // above it rejects the span.
                if (midBefore.Tangent.Dot(midAfter.Tangent) > FacingDot) continue;

                var outerBefore = spans[(p + count - 1) % count];
                var outerAfter = spans[(q + 1) % count];
                // Both outer joints, beyond P and beyond Q, must turn at least CornerDeg, so the
                // arm stands off the rest of the boundary.
                if (Turn(outerBefore, before) < o.CornerDeg || Turn(after, outerAfter) < o.CornerDeg)
                    continue;

                var free = spans[f];
                // freeChord spans the free span's ends; gap spans the arm's mouth, from the start
                // of P to the end of Q.
                double freeChord = (free.Samples[free.Samples.Count - 1].Point - free.Samples[0].Point).Length;
                double gap = (after.Samples[after.Samples.Count - 1].Point - before.Samples[0].Point).Length;
                // With held spans 10 and 12 long and ArmAspect 0.8 the limit is 8, so a chord or
                // gap of 9 rejects the arm.
                if (Math.Max(freeChord, gap) > ArmAspect * Math.Min(SpanLength(before), SpanLength(after)))
                    continue;

                arms.Add(new FillArm { P = p, F = f, Q = q });
            }

            // A span belongs to one arm at most.
            var used = new HashSet<int>();
            // Single & makes all three Add calls run, so even a rejected arm marks its spans as
            // used; arms found at lower f win.
            arms = arms.Where(a => used.Add(a.P) & used.Add(a.F) & used.Add(a.Q)).ToList();

            // Too little boundary left for a middle.
            if (arms.Count > 0 && count - 2 * arms.Count < 3)
                return new List<FillArm>();
            return arms;
        }

        public static FillPatchesResult Solve(IList<FillSpan> spans, FillOptions o, double stepM, double tension = -1)
        {
            var arms = FindArms(spans, o);
            // Null tells the caller no arm split applies.
            if (arms.Count == 0) return null;

            var result = new FillPatchesResult { Arms = arms };
            // The tension only scales guide influences when o.Legs is null.
            double t = tension > 0 ? tension : FillGuides.Tension;

            foreach (var arm in arms)
            {
                var start = spans[arm.P];
                var end = spans[arm.Q];
                var from = end.Samples[end.Samples.Count - 1];
                var to = start.Samples[0];
                // With legs, influences stay unscaled and the guide takes the span orders from
                // FillBlend.OrderOf; without, influences are scaled by t and both orders are 1.
                arm.Inner = o.Legs != null
                    ? FillGuides.Guide("inner end", from, to, end.Influence, start.Influence, null, null, false,
                        stepM, o.Legs, FillBlend.OrderOf(end), FillBlend.OrderOf(start))
                    : FillGuides.Guide("inner end", from, to, t * end.Influence, t * start.Influence, null, null, false,
                        stepM, null, 1, 1);
                arm.Spans = new List<FillSpan> { start, spans[arm.F], end, arm.Inner };
                // The arm is solved with options from o.With(true).Plate() and a target from
                // FillBlend.WithTarget, whose out value is dropped.
                arm.Result = FillSolver.Solve(arm.Spans, FillBlend.WithTarget(arm.Spans, o.With(true).Plate(), out _, null), null);
            }
            // An arm solved without a surface leaves the middle unsolved: the result fails, and
            // every arm still has its result.
            if (arms.Any(a => a.Result?.Surface == null)) return result;

            var center = new List<FillSpan>();
            // Keyed by P, which FindArms keeps unique across arms.
            var byStart = arms.ToDictionary(a => a.P);
            var inArm = new HashSet<int>(arms.SelectMany(a => new[] { a.F, a.Q }));
            for (int i = 0; i < spans.Count; i++)
            {
                if (inArm.Contains(i)) continue;
                // Walking in boundary order, F and Q are dropped and P becomes the arm edge: spans
                // 0 to 5 with arm 1, 2, 3 give middle [0, edge, 4, 5].
                if (byStart.TryGetValue(i, out var arm))
                    center.Add(AlongArm(arm, stepM));
                else
                    center.Add(spans[i]);
            }
            result.CenterSpans = center;

            var centerOptions = o;
            // Even curvature is switched on for the middle only under EvenAuto with no seed; the
            // copy leaves the caller's options untouched.
            if (o.EvenAuto && !o.EvenCurvature && o.SeedAt == null)
            {
                centerOptions = o.Copy();
                centerOptions.EvenCurvature = true;
                centerOptions.EvenSpeedFixed = FillBlend.AutoEvenSpeed;
            }
            result.Center = FillSolver.Solve(center, centerOptions, null);
            return result;
        }

        // A bridge between two held runs across a free span: the arm takes
        // the near halves of both runs, the middle takes the rest.
        public static FillPatchesResult SolveBridge(IList<FillSpan> spans, FillOptions o, double stepM, double tension = -1)
        {
            var candidates = BridgeCandidates(spans);
            if (candidates.Count == 0) return null;

            int count = spans.Count;
            double t = tension > 0 ? tension : FillGuides.Tension;
            FillPatchesResult best = null;
            (FillSpan Original, FillSpan Copy) chosen = (null, null);

            // Longest free chord first, so the widest bridge is tried first.
            foreach (var cand in candidates.OrderByDescending(x => x.Chord))
            {
                var partsA = Parts(spans, cand.RunA, cand.PosA, cand.SampleA);
                var partsB = Parts(spans, cand.RunB, cand.PosB, cand.SampleB);
                // Run A comes before the free span, so its after part is the near half; for run B
                // it is the before part.
                var nearA = partsA.After;
                var nearB = partsB.Before;
                if (nearA.Count == 0 || nearB.Count == 0) continue;

                var first = nearA[0];
                var last = nearB[nearB.Count - 1];
                // The inner guide runs from the end of the near B half back to the start of the
                // near A half.
                var to = first.Samples[0];
                var from = last.Samples[last.Samples.Count - 1];

                // AfterIndices and BeforeIndices leave out a span cut at a sample; such a span
                // goes into Shared.
                var arm = new FillArm
                {
                    P = -1,
                    F = cand.F,
                    Q = -1,
                    All = partsA.AfterIndices.Concat(new[] { cand.F }).Concat(partsB.BeforeIndices).ToList()
                };
                if (partsA.Cut >= 0) arm.Shared.Add(partsA.Cut);
                if (partsB.Cut >= 0) arm.Shared.Add(partsB.Cut);

                arm.Inner = o.Legs != null
                    ? FillGuides.Guide("inner end", from, to, last.Influence, first.Influence, null, null, false,
                        stepM, o.Legs, FillBlend.OrderOf(last), FillBlend.OrderOf(first))
                    : FillGuides.Guide("inner end", from, to, t * last.Influence, t * first.Influence, null, null, false,
                        stepM, null, 1, 1);

                var free = spans[cand.F];
                // A copy with its own sample list, so an attempt works on the copy and the
                // original span changes only through the write-back after the loop.
                var freeCopy = new FillSpan
                {
                    Name = free.Name,
                    Continuity = free.Continuity,
                    Reference = free.Reference,
                    Influence = free.Influence,
                    Loop = free.Loop,
                    Samples = free.Samples.ToList(),
                    ArriveAtStart = free.ArriveAtStart,
                    LeaveAtEnd = free.LeaveAtEnd
                };
                // Arm boundary in order: near half of A, the free copy, near half of B, the inner
                // guide.
                arm.Spans = nearA.Concat(new[] { freeCopy }).Concat(nearB).Concat(new[] { arm.Inner }).ToList();
                arm.Result = FillSolver.Solve(arm.Spans, FillBlend.WithTarget(arm.Spans, o.With(true).Plate(), out _, null), null);
                // Only attempts whose arm has a surface and comes out Untrimmed continue to a
                // middle.
                if (arm.Result?.Surface == null || !arm.Result.Untrimmed) continue;

                // Middle order: far half of A, the arm edge, far half of B, then the untouched
                // spans from after run B round to run A.
                var center = new List<FillSpan>(partsA.Before) { AlongArm(arm, stepM) };
                center.AddRange(partsB.After);
                // Walks forward with wrap-around from just after run B to just before run A; when
                // run A starts right after run B, nothing is added.
                int i = (cand.RunB[cand.RunB.Count - 1] + 1) % count;
                while (i != cand.RunA[0])
                {
                    center.Add(spans[i]);
                    i = (i + 1) % count;
                }

                var centerOptions = o;
                if (o.EvenAuto && !o.EvenCurvature && o.SeedAt == null)
                {
                    centerOptions = o.Copy();
                    centerOptions.EvenCurvature = true;
                    centerOptions.EvenSpeedFixed = FillBlend.AutoEvenSpeed;
                }

                var attempt = new FillPatchesResult
                {
                    Arms = new List<FillArm> { arm },
                    CenterSpans = center,
                    Center = FillSolver.Solve(center, centerOptions, null),
                    Note = "a bridge between two ends + the branch"
                };

                // Clean means the middle has a surface and neither the middle nor the arm reports
                // any fold-back.
                bool clean = attempt.Center?.Surface != null
                    && attempt.Center.Quality.All(q => q.FoldedBack == 0)
                    && arm.Result.Quality.All(q => q.FoldedBack == 0);

                // The first attempt that gets this far stays as a fallback; only a clean one
                // replaces it, and a clean one ends the search.
                if (clean || best == null)
                {
                    best = attempt;
                    chosen = (free, freeCopy);
                }
                if (clean) break;
            }

            // The chosen attempt's free-span copy gives its sample list to the original span.
            if (best != null && chosen.Original != null)
                chosen.Original.Samples = chosen.Copy.Samples;
            // Null when no candidate produced an untrimmed arm surface.
            return best;
        }

        // Splits a run at pos (and at a sample inside run[pos] when sample >= 0)
        // into the spans before and after the cut, their indices, and the cut span.
        private static (List<FillSpan> Before, List<FillSpan> After, List<int> BeforeIndices, List<int> AfterIndices, int Cut)
            Parts(IList<FillSpan> spans, List<int> run, int pos, int sample)
        {
            // Boundary cut: run[0..pos) before, run[pos..] after, and no cut span (-1).
            if (sample < 0)
            {
                return (run.Take(pos).Select(i => spans[i]).ToList(),
                        run.Skip(pos).Select(i => spans[i]).ToList(),
                        run.Take(pos).ToList(),
                        run.Skip(pos).ToList(),
                        -1);
            }

            // Sample cut: run[pos] is split into two pieces that share sample index sample; only
            // the outer ends keep the arrive and leave conditions. With 10 samples and sample 4
            // the pieces hold samples 0 to 4 and 4 to 9.
            var whole = spans[run[pos]];
            FillSpan Piece(IEnumerable<FillSample> samples, bool start, bool end) => new FillSpan
            {
                Name = whole.Name,
                Continuity = whole.Continuity,
                Reference = whole.Reference,
                Influence = whole.Influence,
                Loop = whole.Loop,
                Torsion = whole.Torsion,
                Samples = samples.ToList(),
                ArriveAtStart = start ? whole.ArriveAtStart : null,
                LeaveAtEnd = end ? whole.LeaveAtEnd : null
            };

            var before = run.Take(pos).Select(i => spans[i]).ToList();
            before.Add(Piece(whole.Samples.Take(sample + 1), true, false));
            var after = new List<FillSpan> { Piece(whole.Samples.Skip(sample), false, true) };
            after.AddRange(run.Skip(pos + 1).Select(i => spans[i]));
            // The cut span's own index appears in neither index list and is returned as Cut.
            return (before, after, run.Take(pos).ToList(), run.Skip(pos + 1).ToList(), run[pos]);
        }

        public static List<BridgeCandidate> BridgeCandidates(IList<FillSpan> spans)
        {
            var result = new List<BridgeCandidate>();
            int count = spans.Count;
            // No candidates when any span has a nonzero Loop or fewer than three spans are free.
            if (spans.Any(s => s.Loop != 0) || spans.Count(IsFreeSide) < 3)
                return result;

            // Where a run divides in two by length: at a span boundary between
            // 30% and 70% if there is one, else at a sample inside the span
            // holding the midpoint.
            bool Midpoint(List<int> run, out int pos, out int sample)
            {
                pos = -1;
                sample = -1;
                double total = run.Sum(i => SpanLength(spans[i]));
                double sum = 0;
                double bestOff = double.MaxValue;
                // A run of zero length has no midpoint.
                if (total <= 0) return false;

                // A boundary after run[i] cuts at pos i + 1; the one nearest half within 0.3 to
                // 0.7 wins. Lengths 4, 3, 3 give fractions 0.4 and 0.7, so pos is 1.
                for (int i = 0; i + 1 < run.Count; i++)
                {
                    sum += SpanLength(spans[run[i]]);
                    double frac = sum / total;
                    if (frac < 0.3 || frac > 0.7 || Math.Abs(frac - 0.5) >= bestOff) continue;
                    bestOff = Math.Abs(frac - 0.5);
                    pos = i + 1;
                }
                if (pos >= 0) return true;

                // Fallback: find the span where the running length reaches half the total, forcing
                // the last span, then the sample whose running length lies nearest half.
                sum = 0;
                for (int i = 0; i < run.Count; i++)
                {
                    var span = spans[run[i]];
                    double length = SpanLength(span);
                    if (sum + length < total / 2 && i + 1 < run.Count)
                    {
                        sum += length;
                        continue;
                    }

                    double along = sum;
                    int at = -1;
                    double off = double.MaxValue;
                    for (int k = 1; k < span.Samples.Count; k++)
                    {
                        along += (span.Samples[k].Point - span.Samples[k - 1].Point).Length;
                        if (Math.Abs(along - total / 2) < off)
                        {
                            off = Math.Abs(along - total / 2);
                            at = k;
                        }
                    }
                    // A cut at sample at leaves at + 1 and Count - at samples in the pieces; this
                    // demands at least four in each.
                    if (at < 3 || at > span.Samples.Count - 4) return false;
                    pos = i;
                    sample = at;
                    return true;
                }
                return false;
            }

            for (int f = 0; f < count; f++)
            {
                if (!IsFreeSide(spans[f]) || spans[f].Samples.Count < 2) continue;

                var runA = new List<int>();
                var runB = new List<int>();
                // Walks backward from f while spans are held, inserting at the front so runA stays
                // in boundary order; the count cap bounds the walk.
                for (int i = (f + count - 1) % count; IsHeld(spans[i]) && runA.Count < count; i = (i + count - 1) % count)
                    runA.Insert(0, i);
                for (int i = (f + 1) % count; IsHeld(spans[i]) && runB.Count < count; i = (i + 1) % count)
                    runB.Add(i);

                // Runs that meet round the far side of the boundary would share spans and are
                // rejected.
                if (runA.Count < 1 || runB.Count < 1 || runA.Intersect(runB).Any()) continue;
                if (!Midpoint(runA, out int posA, out int sampleA) || !Midpoint(runB, out int posB, out int sampleB))
                    continue;

                var free = spans[f];
                result.Add(new BridgeCandidate
                {
                    F = f,
                    RunA = runA,
                    RunB = runB,
                    PosA = posA,
                    SampleA = sampleA,
                    PosB = posB,
                    SampleB = sampleB,
                    Chord = (free.Samples[free.Samples.Count - 1].Point - free.Samples[0].Point).Length
                });
            }
            return result;
        }

        // The arm's inner end as it lies on the arm's surface, with the
        // surface's curvature across it, for the middle to meet G1.
        private static FillSpan AlongArm(FillArm arm, double stepM)
        {
            var surface = arm.Result.Surface;
            var edge = new FillSpan { Name = "arm edge", Continuity = FillContinuity.G1 };
            // Reversed so the edge runs from the arm's first held span to its last, matching the
            // middle's boundary order.
            var samples = arm.Inner.Samples.AsEnumerable().Reverse().ToList();

            // The first point is projected from scratch; later ones start from the previous u and
            // v.
            surface.Project(samples[0].Point, out double u, out double v);
            var onSurface = new List<(Vec3 Point, Vec3 Normal, double U, double V)>();
            foreach (var s in samples)
            {
                surface.ProjectFrom(s.Point, ref u, ref v);
                var normal = surface.Normal(u, v);
                var side = s.Tangent.Cross(s.Inward).Normalized();
                // The normal is flipped to the side given by the guide's tangent crossed with its
                // inward direction.
                if (normal.Dot(side) < 0) normal = -normal;
                onSurface.Add((surface.Point(u, v), normal, u, v));
            }

            for (int i = 0; i < onSurface.Count; i++)
            {
                // Central difference for the tangent, one-sided at the two ends.
                var prev = onSurface[Math.Max(0, i - 1)].Point;
                var next = onSurface[Math.Min(onSurface.Count - 1, i + 1)].Point;
                var normal = onSurface[i].Normal;
                var tangent = next - prev;
                // The tangent is projected into the surface's tangent plane before inward is built
                // at right angles to it.
                tangent = (tangent - normal * normal.Dot(tangent)).Normalized();
                var inward = normal.Cross(tangent).Normalized();

                var sample = new FillSample { Point = onSurface[i].Point, Tangent = tangent, Inward = inward };
                var res = arm.Result;
                sample.L = FillSolver.NormalCurvature(res, onSurface[i].U, onSurface[i].V, tangent, normal);
                sample.N = FillSolver.NormalCurvature(res, onSurface[i].U, onSurface[i].V, inward, normal);
                // In the orthonormal tangent and inward frame, normal curvature at 45 degrees
                // equals (L + N) / 2 + M, so M is recovered by subtracting the mean.
                sample.M = FillSolver.NormalCurvature(res, onSurface[i].U, onSurface[i].V, (tangent + inward).Normalized(), normal)
                    - (sample.L + sample.N) / 2;
                edge.Samples.Add(sample);
            }
            return edge;
        }

        /// <summary>
        /// A free span with the held runs on each side and where each run is cut; PosA and SampleA
        /// come from Midpoint, with SampleA -1 for a boundary cut.
        /// </summary>
        public sealed class BridgeCandidate
        {
            public int F;
            public int PosA, SampleA;
            public int PosB, SampleB;
            public List<int> RunA;
            public List<int> RunB;
            public double Chord;
        }
    }
}
