/*
 * Turns a closed chain of sampled boundary spans into a plan of four-sided pieces. Flatten merges
 * the spans' samples into one loop indexed by arc length. Plan sorts the loop's joins into corners
 * and kinks, adds smooth joins where the curvature jumps, and picks a layout builder by corner
 * count; loops with many corners try an ear layout first. After a layout succeeds, SplitChord cuts
 * chains of quads from kinks and from fast-curvature places straight across to the boundary, and
 * SoftenCorners tags kink and corner vertices. Plan sets the per-thread _jumps list and LoopVertex
 * reads it, so the layout builders must run after Plan starts and on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public static partial class AfsNet
    {
        private const int P = 5;

        public const double WeightG2Format8 = 100000.0;

        /// <summary>
        /// Each [ThreadStatic] field has its own copy per thread and starts at its type's default
        /// on every thread, so plans running on different threads do not see each other's settings.
        /// </summary>
        [ThreadStatic] private static double _g2w;
        [ThreadStatic] private static bool _flow;
        /// <summary>
        /// Positions along the loop of smooth joins where the curvature jumps. Every Plan call
        /// replaces it and LoopVertex reads it, so it only holds the latest plan on this thread.
        /// </summary>
        [ThreadStatic] private static List<double> _jumps;
        [ThreadStatic] private static AfsNetStyle _style;
        [ThreadStatic] private static bool _exact;
        [ThreadStatic] private static bool _newFill;
        [ThreadStatic] private static int _onlyN;
        [ThreadStatic] private static double _boost;
        private const string FarNote = "Far from its targets at two control-point counts running: not tried further.";

        [ThreadStatic] private static object _shapeFor;
        [ThreadStatic] private static AfsShape.Found _shapeFound;
        [ThreadStatic] private static double _mark;

        /// <summary>
        /// EqualAcross, TruePasses, StarGuide and GlueOutside are plain statics, so one value
        /// applies to every thread, unlike StarGuideOff.
        /// </summary>
        public static bool EqualAcross;

        public static int TruePasses;

        public static bool StarGuide;

        [ThreadStatic] public static double StarGuideOff;

        public static int GlueOutside;

        private static double G2W
        {
            // A positive per-thread _g2w overrides WeightG2. Zero, which every thread starts with,
            // or a negative value falls back to WeightG2.
            get { return _g2w > 0.0 ? _g2w : WeightG2; }
        }

        /// <summary>
        /// Concatenates all spans' samples into S, with parallel lists Span (the owning span index)
        /// and Arc (the running chord length), and stores in JoinAt[i] the arc where span i ends.
        /// It needs at least one span and one sample, since the closing step reads S[0] and
        /// JoinAt[spans.Count - 1].
        /// </summary>
        private static LoopData Flatten(IList<AfsSpan> spans)
        {
            LoopData loop = new LoopData { JoinAt = new double[spans.Count] };
            double arc = 0.0;
            for (int spanIndex = 0; spanIndex < spans.Count; spanIndex++)
            {
                List<AfsSample> samples = spans[spanIndex].Samples;
                for (int k = 0; k < samples.Count; k++)
                {
                    if (loop.S.Count > 0)
                    {
                        int last = loop.S.Count - 1;
                        double step = (samples[k].Point - loop.S[last].Point).Length;
                        // A span's first sample meets the previous span when it is closer than
                        // JoinTwin times the span's own first step, so the tolerance scales with
                        // sampling density; other samples are dropped only when practically
                        // identical. Example: with a first step of 2.0 and JoinTwin 0.01 the
                        // tolerance would be 0.02.
                        double twin = k == 0 && samples.Count > 1
                            ? Math.Max(1e-12, JoinTwin * (samples[1].Point - samples[0].Point).Length)
                            : 1e-12;
                        if (step < twin)
                        {
                            // A repeated sample inside a span is skipped without advancing arc.
                            if (k != 0)
                                continue;
                            // At a join the previous span's last sample is replaced by the new
                            // span's first, so the shared point appears once and belongs to the
                            // new span. The old tangent, the replaced sample and its span go into
                            // Before and EndOf under the same index, so the incoming side is not
                            // lost.
                            loop.Before[last] = loop.S[last].Tangent;
                            loop.EndOf[last] = (loop.S[last], loop.Span[loop.Span.Count - 1]);
                            loop.S[last] = samples[k];
                            loop.Span[loop.Span.Count - 1] = spanIndex;
                            continue;
                        }
                        arc += step;
                    }
                    loop.S.Add(samples[k]);
                    loop.Span.Add(spanIndex);
                    loop.Arc.Add(arc);
                }
                // This is the arc of the span's last kept sample, where the next span starts; Plan
                // reads JoinAt[join.After] as the position of the join after that span.
                loop.JoinAt[spanIndex] = arc;
            }

            // If the last sample coincides with the first, the duplicate is removed and its
            // tangent and span are stored under index 0 like any join, and the length is the
            // removed sample's arc. Otherwise the straight gap back to the start is added. Loops
            // of two or fewer samples always take the second path.
            double closing = (loop.S[0].Point - loop.S[loop.S.Count - 1].Point).Length;
            double closeTwin = Math.Max(1e-12, JoinTwin * (loop.S.Count > 1 ? (loop.S[1].Point - loop.S[0].Point).Length : 0.0));
            if (closing < closeTwin && loop.S.Count > 2)
            {
                int last = loop.S.Count - 1;
                loop.Length = loop.Arc[last];
                loop.Before[0] = loop.S[last].Tangent;
                loop.EndOf[0] = (loop.S[last], loop.Span[loop.Span.Count - 1]);
                loop.S.RemoveAt(last);
                loop.Span.RemoveAt(loop.Span.Count - 1);
                loop.Arc.RemoveAt(loop.Arc.Count - 1);
            }
            else
            {
                loop.Length = arc + closing;
            }
            // The last span ends where the loop starts, so its join sits at arc 0, not at the full
            // length.
            loop.JoinAt[spans.Count - 1] = 0.0;
            return loop;
        }

        /// <summary>
        /// Returns null when lay holds a finished layout and otherwise the reason planning failed.
        /// Corner and Tip joins become corners and Kink joins become kinks, each placed where the
        /// span before the join ends and sorted along the loop.
        /// </summary>
        private static string Plan(IList<AfsSpan> spans, LoopData loop, AfsLookResult look, IList<AfsConstraint> curves, Layout lay)
        {
            List<double> corners = look.Joins
                .Where(j => j.Kind == AfsJoinKind.Corner || j.Kind == AfsJoinKind.Tip)
                .Select(j => loop.JoinAt[j.After])
                .OrderBy(s => s)
                .ToList();
            List<double> kinks = look.Joins
                .Where(j => j.Kind == AfsJoinKind.Kink)
                .Select(j => loop.JoinAt[j.After])
                .OrderBy(s => s)
                .ToList();

            // _jumps is reset first so that LoopVertex, called by the planners below, sees only
            // this loop's jumps.
            _jumps = new List<double>();
            if (JumpShare > 0.0)
            {
                foreach (AfsJoin join in look.Joins.Where(j => j.Kind == AfsJoinKind.Smooth))
                {
                    List<AfsSample> before = spans[join.After].Samples;
                    List<AfsSample> after = spans[(join.After + 1) % spans.Count].Samples;
                    if (before.Count >= 3 && after.Count >= 3)
                    {
                        Vec3 bendBefore = Curvature(before[before.Count - 3].Point, before[before.Count - 2].Point, before[before.Count - 1].Point);
                        Vec3 bendAfter = Curvature(after[0].Point, after[1].Point, after[2].Point);
                        double strongest = Math.Max(bendBefore.Length, bendAfter.Length);
                        // A jump needs the two curvature vectors to differ by more than JumpShare
                        // of the larger magnitude, and that magnitude times the loop length, a
                        // scale-free bend, to exceed JumpFloor. Example: magnitudes 0.2 and 0
                        // differ by the full larger value, so this passes for any JumpShare below
                        // 1; on a loop of length 40 the scale-free value is 8.
                        if ((bendAfter - bendBefore).Length > JumpShare * strongest && strongest * loop.Length > JumpFloor)
                            _jumps.Add(loop.JoinAt[join.After]);
                    }
                }
            }
            // Jumps are merged into the kinks so planners can use them as piece corners;
            // LoopVertex still tells them apart through _jumps.
            if (_jumps.Count > 0)
                kinks = kinks.Concat(_jumps).OrderBy(s => s).ToList();

            // Loops with seven or more corners and no dips or curves first try ears on a fresh
            // Layout carrying only Rough and InPlane. A failed attempt leaves lay untouched, and
            // planning falls through to the dispatch below.
            if (Ears && corners.Count >= 7 && !look.Dips.Any() && (curves == null || curves.Count == 0))
            {
                Layout earLayout = new Layout { Rough = lay.Rough, InPlane = lay.InPlane };
                // On success the ear layout is copied in and finished at once; the kink and seam
                // chord splitting below is not applied to it.
                if (PlanEars(loop, earLayout, corners, kinks))
                {
                    lay.V = earLayout.V;
                    lay.E = earLayout.E;
                    lay.F = earLayout.F;
                    lay.Words = earLayout.Words;
                    lay.Kinks = earLayout.Kinks;
                    lay.KinksUsed = earLayout.KinksUsed;
                    lay.SeamVerts = earLayout.SeamVerts;
                    lay.Arms = true;
                    lay.FindEv();
                    SoftenCorners(loop, look, lay);
                    return null;
                }
            }

            int curveCount = curves != null ? curves.Count : 0;
            bool hasDips = look.Dips.Any();
            string failure;
            // Four corners always go to PlanFour, and two corners with curves and no dips go to
            // PlanTwo; any other loop with dips or curves is refused. Otherwise odd counts from
            // three to MaxAround, and exactly six, go around a centre, two or fewer go to
            // PlanRound, counts above MaxLadder are refused and the rest become a ladder.
            if (corners.Count == 4)
                failure = PlanFour(loop, look, curves, lay, corners, kinks);
            else if (corners.Count == 2 && curveCount > 0 && !hasDips)
                failure = PlanTwo(loop, curves, lay, corners, kinks);
            else if (hasDips || curveCount > 0)
                failure = string.Format("dips or curves in a loop of {0} corners (the network core cuts four-cornered loops only, for now)", corners.Count);
            else if (corners.Count >= 3 && corners.Count <= MaxAround && (corners.Count % 2 == 1 || corners.Count == 6))
                failure = PlanAround(loop, lay, corners, kinks);
            else if (corners.Count <= 2)
                failure = PlanRound(loop, lay, corners, kinks);
            else if (corners.Count > MaxLadder)
                failure = string.Format("{0} corners (more than {1})", corners.Count, MaxLadder);
            else
                failure = PlanLadder(loop, lay, corners, kinks);

            if (failure == null)
            {
                // Kinks are split first with soft set, so their new vertices land in lay.Kinks;
                // two-sided layouts skip this. A split whose rebuilt pieces are refused gives its
                // reason as the failure.
                if (SplitChords && !lay.TwoSided)
                    failure = SplitAtKinks(loop, lay, kinks, true);
                // Seam splitting runs only when every entry in lay.V is Fixed. The face count
                // before and after shows whether any seam actually cut a chord before the
                // description is extended.
                if (failure == null && SplitChords && SeamRate > 0.0 && lay.V.All(v => v.Fixed))
                {
                    List<double> seams = Seams(loop, look);
                    int faceCount = lay.F.Count;
                    failure = SplitAtKinks(loop, lay, seams, false);
                    if (lay.F.Count > faceCount)
                    {
                        lay.Words += string.Format(", lines from {0} place(s) where the curvature along the boundary changes fast", seams.Count);
                        lay.Graded = true;
                    }
                }
                // FindEv runs after all splitting because SplitChord rebuilds lay.E and lay.F.
                lay.FindEv();
                SoftenCorners(loop, look, lay);
                if (lay.KinksUsed > 0)
                    lay.Words += string.Format(", {0} kink(s) as piece corners", lay.KinksUsed);
                // Kinks that did not become layout vertices lie in the middle of a piece's
                // boundary edge; jumps count in both kinks and KinksUsed, so the difference stays
                // consistent.
                int inside = kinks.Count - lay.KinksUsed;
                if (inside > 0)
                    lay.Words += string.Format(", {0} kink(s) inside piece edges", inside);
            }
            return failure;

            // Discrete curvature vector at p1: the change of unit direction from p0-p1 to p1-p2,
            // divided by the mean step length, and zero for a degenerate step. Example: (0,0,0),
            // (1,0,0), (1,1,0) give a difference of (-1,1,0), scaled by 2/(1+1), so the magnitude
            // is about 1.41.
            Vec3 Curvature(Vec3 p0, Vec3 p1, Vec3 p2)
            {
                double firstLength = (p1 - p0).Length;
                double secondLength = (p2 - p1).Length;
                if (firstLength < 1e-12 || secondLength < 1e-12)
                    return new Vec3(0.0, 0.0, 0.0);
                return ((p2 - p1) * (1.0 / secondLength) - (p1 - p0) * (1.0 / firstLength)) * (2.0 / (firstLength + secondLength));
            }
        }

        /// <summary>
        /// Returns the kink closest to s around the loop, or NaN when none is strictly closer than
        /// reach; ties keep the earlier kink.
        /// </summary>
        private static double KinkNear(LoopData loop, List<double> kinks, double s, double reach)
        {
            double nearest = double.NaN;
            double best = reach;
            foreach (double kink in kinks)
            {
                // Shifting by half the length before Wrap and back after gives a signed offset of
                // at most half a loop, so points on both sides of the loop start count as near.
                // Example: length 100, kink 2, s 98: Wrap(-46) is 54, minus 50 gives 4.
                double distance = Math.Abs(loop.Wrap(kink - s + loop.Length / 2.0) - loop.Length / 2.0);
                if (distance < best)
                {
                    best = distance;
                    nearest = kink;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Adds a Fixed vertex on the loop at the wrapped s. It counts in KinksUsed when it lies
        /// within a billionth of the loop length of a kink or jump.
        /// </summary>
        private static int LoopVertex(LoopData loop, Layout lay, double s, List<double> kinks)
        {
            s = loop.Wrap(s);
            int vertex = lay.AddV(loop.Point(s), true, s);
            // Jumps are checked first because Plan also merged them into kinks; a jump vertex goes
            // to SeamVerts and a plain kink to lay.Kinks, never both.
            if (IsAt(_jumps))
            {
                lay.SeamVerts.Add(vertex);
                lay.KinksUsed++;
            }
            else if (IsAt(kinks))
            {
                lay.Kinks.Add(vertex);
                lay.KinksUsed++;
            }
            return vertex;

            bool IsAt(List<double> marks)
            {
                return marks != null && !double.IsNaN(KinkNear(loop, marks, s, 1e-9 * loop.Length));
            }
        }

        private static List<double> Seams(LoopData loop, AfsLookResult look)
        {
            int count = loop.S.Count;
            Vec3[] turn = new Vec3[count];
            double[] step = new double[count];
            // For each segment from sample i to the next, including the closing one up to Length,
            // turn is the tangent change per unit arc, a curvature estimate; zero-length segments
            // get zero.
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                step[i] = (i + 1 < count ? loop.Arc[i + 1] : loop.Length) - loop.Arc[i];
                turn[i] = step[i] > 1e-9 ? (loop.S[next].Tangent - loop.S[i].Tangent) * (1.0 / step[i]) : new Vec3(0.0, 0.0, 0.0);
            }

            double[] rate = new double[count];
            // rate[i] is how fast that curvature changes between segment i and the next, per mean
            // step length, so it belongs to sample i + 1, which the two segments share.
            for (int i = 0; i < count; i++)
            {
                int next = (i + 1) % count;
                double half = 0.5 * (step[i] + step[next]);
                rate[i] = half > 1e-9 ? (turn[next] - turn[i]).Length / half : 0.0;
            }

            List<double> joins = look.Joins
                .Where(j => j.Kind != AfsJoinKind.Smooth)
                .Select(j => loop.JoinAt[j.After])
                .ToList();
            List<double> seams = new List<double>();
            int at = 0;
            // A run starts where rate reaches SeamRate and continues while it stays at or above a
            // third of it, so one noisy peak yields one seam. Runs stop at the last sample and
            // never continue into index 0.
            while (at < count)
            {
                if (rate[at] < SeamRate)
                {
                    at++;
                    continue;
                }
                int peak = at;
                int end = at;
                while (end + 1 < count && rate[end + 1] >= SeamRate / 3.0)
                {
                    end++;
                    if (rate[end] > rate[peak])
                        peak = end;
                }
                // The seam goes at the sample shared by the peak's two segments; past the last
                // sample that is the loop end, which Wrap folds to the start.
                double sm = peak + 1 < count ? loop.Arc[peak + 1] : loop.Length;
                // A seam is dropped within one percent of the loop length of any non-smooth join.
                // Example: on a length of 200, a join at 50 and a seam at 51 are 1 apart, under
                // the limit of 2.
                if (!joins.Any(js => Math.Abs(loop.Wrap(js - sm + loop.Length / 2.0) - loop.Length / 2.0) < 0.01 * loop.Length))
                    seams.Add(loop.Wrap(sm));
                at = end + 1;
            }
            return seams;
        }

        /// <summary>
        /// Cuts a chord from each position not already on a vertex. Each position is checked again
        /// before use, because an earlier chord may have ended there or removed it from the queue.
        /// At most 64 chords are tried, and a position that no boundary edge contains is dropped.
        /// Null, or why a chord's rebuilt pieces were refused.
        /// </summary>
        private static string SplitAtKinks(LoopData loop, Layout lay, List<double> kinks, bool soft)
        {
            List<double> open = kinks.Where(s => !OnVertex(s)).ToList();
            for (int guard = 0; open.Count > 0 && guard < 64; guard++)
            {
                double next = open[0];
                open.RemoveAt(0);
                if (!OnVertex(next) && !SplitChord(loop, lay, next, open, soft, out string why) && why != null)
                    return why;
            }
            return null;

            bool OnVertex(double at)
            {
                return lay.V.Any(v => !double.IsNaN(v.S)
                    && Math.Abs(loop.Wrap(v.S - at + loop.Length / 2.0) - loop.Length / 2.0) < 1e-9 * loop.Length);
            }
        }

        /// <summary>
        /// Starts a chord at loop position sm and walks through quads, cutting each in two across
        /// to its opposite side, until it reaches the loop or a side with no neighbour. It edits
        /// copies of the faces and edges, then rebuilds lay.E and lay.F. Returns false when no
        /// boundary edge contains sm or lay.Face rejects a quad, with the rejection in why.
        /// </summary>
        private static bool SplitChord(LoopData loop, Layout lay, double sm, List<double> open, bool soft, out string why)
        {
            why = null;
            int edgeIndex = -1;
            double along = 0.0;
            for (int i = 0; i < lay.E.Count; i++)
            {
                Edge candidate = lay.E[i];
                // Only boundary edges with one face qualify, and sm must lie strictly inside,
                // measured forward from S0 so edges crossing the loop start work; along is the
                // fraction from S0.
                if (candidate.OnLoop && candidate.Faces.Count == 1)
                {
                    double offset = loop.Wrap(sm - candidate.S0);
                    double length = candidate.S1 - candidate.S0;
                    if (offset > 1e-9 && offset < length - 1e-9)
                    {
                        edgeIndex = i;
                        along = offset / length;
                        break;
                    }
                }
            }
            if (edgeIndex < 0)
                return false;

            // faces holds each quad's vertex indices, and props maps an unordered vertex pair to
            // its edge, so an edge is found from either direction and can be replaced when split.
            List<int[]> faces = lay.F.Select(fq => fq.V.ToArray()).ToList();
            Dictionary<(int, int), Edge> props = new Dictionary<(int, int), Edge>();
            foreach (Edge existing in lay.E)
                props[Key(existing.A, existing.B)] = existing;

            var (face, side) = lay.E[edgeIndex].Faces[0];
            // Rev[side] marks a face running along this side against the edge's A-to-B order; the
            // fraction is then flipped so it is measured from the face's vertex at side, as
            // SplitEdge expects.
            double fraction = lay.F[face].Rev[side] ? 1.0 - along : along;
            int middle = SplitEdge(faces[face][side], faces[face][(side + 1) % 4], fraction, sm);
            // Soft chords come from kinks, so their vertices become kinks; seam chords put them in
            // SeamVerts without counting them as used kinks.
            if (soft)
            {
                lay.Kinks.Add(middle);
                lay.KinksUsed += 1;
            }
            else
            {
                lay.SeamVerts.Add(middle);
            }

            for (int guard = 0; guard < 4 * lay.F.Count + 4; guard++)
            {
                // q0-q1 is the side the chord enters through middle, and q2-q3 is the opposite
                // side, walking q0, q1, q2, q3.
                int[] quad = faces[face];
                int q0 = quad[side];
                int q1 = quad[(side + 1) % 4];
                int q2 = quad[(side + 2) % 4];
                int q3 = quad[(side + 3) % 4];
                Edge opposite = props[Key(q2, q3)];
                // The exit mirrors the entry: fraction f from q0 on q0-q1 faces fraction f from q3
                // on q3-q2, which is 1 - f measured from q2.
                double u = 1.0 - fraction;
                double hit = double.NaN;
                // On a boundary side the chord snaps to an open position within a quarter of the
                // side length of the mirrored point and consumes it. Example: on a side from 40 to
                // 60 with target 50, an open 54 is 4 away, within 5, so u becomes 0.7 or 0.3
                // depending on edge direction.
                if (opposite.OnLoop)
                {
                    double length = opposite.S1 - opposite.S0;
                    double target = opposite.S0 + length * (opposite.A == q2 ? u : 1.0 - u);
                    double best = 0.25 * length;
                    foreach (double candidate in open)
                    {
                        double offset = loop.Wrap(candidate - opposite.S0);
                        if (!(offset <= 1e-9) && !(offset >= length - 1e-9))
                        {
                            double distance = Math.Abs(opposite.S0 + offset - target);
                            if (distance < best)
                            {
                                best = distance;
                                hit = candidate;
                            }
                        }
                    }
                    if (!double.IsNaN(hit))
                    {
                        open.Remove(hit);
                        double hitFraction = loop.Wrap(hit - opposite.S0) / length;
                        u = opposite.A == q2 ? hitFraction : 1.0 - hitFraction;
                    }
                }

                int nextFace = -1;
                int nextSide = -1;
                // The next quad is the other one listing q2 and q3 as neighbours, in either order.
                for (int k = 0; k < faces.Count && nextFace < 0; k++)
                {
                    if (k == face)
                        continue;
                    for (int j = 0; j < 4; j++)
                    {
                        if (faces[k][j] == q3 && faces[k][(j + 1) % 4] == q2 || faces[k][j] == q2 && faces[k][(j + 1) % 4] == q3)
                        {
                            nextFace = k;
                            nextSide = j;
                            break;
                        }
                    }
                }

                // far splits q2-q3 at u measured from q2. A snapped boundary hit passes its exact
                // loop position and is tagged; an unsnapped exit is not.
                int far = SplitEdge(q2, q3, u, hit);
                if (!double.IsNaN(hit))
                {
                    if (soft)
                    {
                        lay.Kinks.Add(far);
                        lay.KinksUsed += 1;
                    }
                    else
                    {
                        lay.SeamVerts.Add(far);
                    }
                }
                // The chord edge middle-far is added, and the quad becomes q0, middle, far, q3
                // plus a new quad middle, q1, q2, far, both keeping the original winding.
                props[Key(middle, far)] = new Edge { A = middle, B = far };
                faces[face] = new int[] { q0, middle, far, q3 };
                faces.Add(new int[] { middle, q1, q2, far });
                // Otherwise the walk enters the neighbour through the side just split, where far
                // already exists, so no second vertex is made there.
                if (opposite.OnLoop || nextFace < 0)
                    break;
                face = nextFace;
                side = nextSide;
                middle = far;
                // The fraction is measured again from the neighbour's own vertex at nextSide: u if
                // that vertex is q2, else 1 - u.
                fraction = faces[face][side] == q2 ? u : 1.0 - u;
            }

            // Face lists are cleared and each quad is passed back to lay.Face. A non-null result
            // ends with false, and the quads after it are not passed.
            foreach (Edge kept in props.Values)
                kept.Faces.Clear();
            lay.E.Clear();
            lay.F.Clear();
            lay.E.AddRange(props.Values);
            foreach (int[] quad in faces)
            {
                if ((why = lay.Face(quad[0], quad[1], quad[2], quad[3])) != null)
                    return false;
            }
            return true;

            (int, int) Key(int a, int b)
            {
                // Orders the pair so an edge has the same key from either end.
                return (Math.Min(a, b), Math.Max(a, b));
            }

            // Splits the edge from-to at fraction fromA measured from from, replaces it in props
            // with old.A-new and new-old.B, and returns the new vertex. On boundary edges a
            // non-NaN sAt fixes the cut's loop position.
            int SplitEdge(int from, int to, double fromA, double sAt)
            {
                Edge old = props[Key(from, to)];
                double ratio = old.A == from ? fromA : 1.0 - fromA;
                int added;
                Edge first, second;
                if (old.OnLoop)
                {
                    // The cut stays between S0 and S1 even when the edge crosses the loop start
                    // with S1 beyond the length, and the second half restarts at the wrapped
                    // value. Example: length 100, S0 90, S1 110, sAt 5: sCut 105, halves 90 to 105
                    // and 5 to 10.
                    double sCut = double.IsNaN(sAt) ? old.S0 + (old.S1 - old.S0) * ratio : old.S0 + loop.Wrap(sAt - old.S0);
                    double sWrapped = loop.Wrap(sCut);
                    double rest = old.S1 - sCut;
                    added = lay.AddV(loop.Point(sWrapped), true, sWrapped);
                    first = new Edge { OnLoop = true, S0 = old.S0, S1 = sCut, Path = loop.Path(old.S0, sCut), PathT = loop.PathTangents(old.S0, sCut) };
                    second = new Edge { OnLoop = true, S0 = sWrapped, S1 = sWrapped + rest, Path = loop.Path(sWrapped, sWrapped + rest), PathT = loop.PathTangents(sWrapped, sWrapped + rest) };
                }
                else
                {
                    // An inner edge is cut by straight interpolation between its ends, or, when it
                    // has a path of at least two points, at the same fraction of path length, with
                    // the path divided there.
                    Vec3 point = lay.V[old.A].P + (lay.V[old.B].P - lay.V[old.A].P) * ratio;
                    List<Vec3> head = null;
                    List<Vec3> tail = null;
                    if (old.Path != null && old.Path.Count >= 2)
                    {
                        double cut = PathLength(old.Path) * ratio;
                        double run = 0.0;
                        head = new List<Vec3> { old.Path[0] };
                        for (int n = 1; n < old.Path.Count; n++)
                        {
                            double piece = (old.Path[n] - old.Path[n - 1]).Length;
                            // The first piece that reaches the cut length gets the cut point,
                            // which closes head and opens tail; later points go to tail unless
                            // equal to its last point.
                            if (tail == null && run + piece >= cut)
                            {
                                double r = piece > 0.0 ? (cut - run) / piece : 0.0;
                                point = old.Path[n - 1] + (old.Path[n] - old.Path[n - 1]) * r;
                                head.Add(point);
                                tail = new List<Vec3> { point };
                            }
                            run += piece;
                            if (tail == null)
                                head.Add(old.Path[n]);
                            else if ((old.Path[n] - tail[tail.Count - 1]).Length > 1e-15)
                                tail.Add(old.Path[n]);
                        }
                        // A cut at the very end leaves tail with only the cut point, so the last
                        // path point is added to keep two points.
                        if (tail == null || tail.Count < 2)
                            tail = new List<Vec3> { point, old.Path[old.Path.Count - 1] };
                    }
                    added = lay.AddV(point, head != null, double.NaN);
                    // Both halves keep Across; DipA stays with the half at old.A and DipB with the
                    // half at old.B.
                    first = new Edge { Path = head, Across = old.Across, DipA = old.DipA };
                    second = new Edge { Path = tail, Across = old.Across, DipB = old.DipB };
                }
                first.A = old.A;
                first.B = added;
                second.A = added;
                second.B = old.B;
                props.Remove(Key(from, to));
                props[Key(first.A, first.B)] = first;
                props[Key(second.A, second.B)] = second;
                return added;
            }
        }

        /// <summary>
        /// Matches vertices to joins through JoinNear, within a billionth of the loop length around
        /// the loop.
        /// </summary>
        private static void SoftenCorners(LoopData loop, AfsLookResult look, Layout lay)
        {
            // When KinkCreaseDeg is positive, each inner edge with two faces gets DipA or DipB at
            // an end that is a Fixed loop vertex on a Kink join.
            if (KinkCreaseDeg > 0.0)
            {
                foreach (Edge edge in lay.E)
                {
                    if (edge.OnLoop || edge.Faces.Count != 2)
                        continue;
                    foreach (bool atA in new bool[] { true, false })
                    {
                        Vert end = lay.V[atA ? edge.A : edge.B];
                        if (end.Fixed && !double.IsNaN(end.S) && look.Joins.Any(j => j.Kind == AfsJoinKind.Kink && JoinNear(j, end.S)))
                        {
                            if (atA)
                                edge.DipA = true;
                            else
                                edge.DipB = true;
                        }
                    }
                }
            }
            // With SoftCorners, a Fixed loop vertex on a Corner join joins lay.Kinks when at least
            // one inner edge ends there.
            if (!SoftCorners)
                return;
            for (int v = 0; v < lay.V.Count; v++)
            {
                if (lay.V[v].Fixed && !double.IsNaN(lay.V[v].S) && lay.E.Any(e => !e.OnLoop && (e.A == v || e.B == v)))
                {
                    double sv = lay.V[v].S;
                    if (look.Joins.Any(j => j.Kind == AfsJoinKind.Corner && JoinNear(j, sv)))
                        lay.Kinks.Add(v);
                }
            }

            bool JoinNear(AfsJoin join, double at)
            {
                return Math.Abs(loop.Wrap(loop.JoinAt[join.After] - at + loop.Length / 2.0) - loop.Length / 2.0) < 1e-9 * loop.Length;
            }
        }

        /// <summary>
        /// An ear is two corners turning with the loop's winding between two that do not; each ear
        /// gets a quad and the remaining corners bound the middle. Returns false with no ear, with
        /// other than three to six remaining corners, or when lay.Face rejects a quad, after
        /// vertices may already be added.
        /// </summary>
        private static bool PlanEars(LoopData loop, Layout lay, List<double> corners, List<double> kinks)
        {
            int count = corners.Count;
            List<Vec3> points = loop.S.Select(x => x.Point).ToList();
            Vec3 normal = new Vec3(0.0, 0.0, 0.0);
            for (int i = 0; i < points.Count; i++)
            {
                Vec3 p = points[i];
                Vec3 q = points[(i + 1) % points.Count];
                normal += new Vec3((p.Y - q.Y) * (p.Z + q.Z), (p.Z - q.Z) * (p.X + q.X), (p.X - q.X) * (p.Y + q.Y));
            }
            if (normal.Length < 1e-12)
                return false;

            // A corner turns left when the cross product of its two tangents points along the
            // normal.
            List<bool> turnsLeft = corners.Select(sc =>
            {
                Vec3 cross = loop.TangentAt(sc, false);
                cross = cross.Cross(loop.TangentAt(sc, true));
                return cross.Dot(normal) > 0.0;
            }).ToList();

            List<int> ears = new List<int>();
            bool[] taken = new bool[count];
            // taken stops ears from sharing corners; the scan is greedy from index 0 and wraps
            // round.
            for (int i = 0; i < count; i++)
            {
                int i1 = (i + 1) % count;
                int i2 = (i + 2) % count;
                int i3 = (i + 3) % count;
                if (!turnsLeft[i] && turnsLeft[i1] && turnsLeft[i2] && !turnsLeft[i3] && !taken[i1] && !taken[i2])
                {
                    ears.Add(i);
                    taken[i1] = true;
                    taken[i2] = true;
                }
            }
            // rest counts corners outside ears, including each ear's two base corners. Example:
            // eight corners with two ears leave four, so the middle is one quad; seven with one
            // ear leave five around a hub.
            int rest = count - 2 * ears.Count;
            if (ears.Count == 0 || rest != 3 && rest != 4 && rest != 5 && rest != 6)
                return false;

            List<int> at = corners.Select(sc => LoopVertex(loop, lay, sc, kinks)).ToList();
            List<int> others = Enumerable.Range(0, count).Where(i => !taken[i]).ToList();

            // Each ear quad closes with an inner edge from its last base corner back to the first.
            if (rest == 4)
            {
                foreach (int ear in ears)
                {
                    int v0 = at[ear];
                    int v1 = at[(ear + 1) % count];
                    int v2 = at[(ear + 2) % count];
                    int v3 = at[(ear + 3) % count];
                    lay.Boundary(loop, v0, v1);
                    lay.Boundary(loop, v1, v2);
                    lay.Boundary(loop, v2, v3);
                    lay.Inner(v3, v0);
                    if (lay.Face(v0, v1, v2, v3) != null)
                        return false;
                }
                for (int i = 0; i < 4; i++)
                {
                    if (!(ears.Contains(others[i]) && (others[i] + 3) % count == others[(i + 1) % 4]))
                        lay.Boundary(loop, at[others[i]], at[others[(i + 1) % 4]]);
                }
                if (lay.Face(at[others[0]], at[others[1]], at[others[2]], at[others[3]]) != null)
                    return false;
                lay.Words = string.Format("{0} arm(s) and a middle piece", ears.Count);
                return true;
            }

            // For three, five or six remaining corners a hub sits at their mean, and each stretch
            // between consecutive remaining corners gets one spoke.
            Vec3 centre = new Vec3(0.0, 0.0, 0.0);
            foreach (int other in others)
                centre += lay.V[at[other]].P * (1.0 / rest);
            int hub = lay.AddV(centre, false, double.NaN);
            int[] spokes = new int[rest];
            for (int i = 0; i < rest; i++)
            {
                int c0 = others[i];
                int c1 = others[(i + 1) % rest];
                // A stretch that is not an ear gets a spoke on the loop halfway between its
                // corners by arc.
                if (!(ears.Contains(c0) && (c0 + 3) % count == c1))
                {
                    double s0 = corners[c0];
                    double span = loop.Wrap(corners[c1] - s0);
                    spokes[i] = LoopVertex(loop, lay, s0 + span / 2.0, kinks);
                    lay.Boundary(loop, at[c0], spokes[i]);
                    lay.Boundary(loop, spokes[i], at[c1]);
                }
                else
                {
                    // An ear stretch becomes two quads through a tip halfway between the ear's
                    // turning corners and a neck off the loop halfway between its base corners;
                    // the neck is the spoke.
                    int v0 = at[c0];
                    int v1 = at[(c0 + 1) % count];
                    int v2 = at[(c0 + 2) % count];
                    int v3 = at[c1];
                    double s1 = corners[(c0 + 1) % count];
                    double tipSpan = loop.Wrap(corners[(c0 + 2) % count] - s1);
                    int tip = LoopVertex(loop, lay, s1 + tipSpan / 2.0, kinks);
                    int neck = lay.AddV((lay.V[v0].P + lay.V[v3].P) * 0.5, false, double.NaN);
                    spokes[i] = neck;
                    lay.Boundary(loop, v0, v1);
                    lay.Boundary(loop, v1, tip);
                    lay.Boundary(loop, tip, v2);
                    lay.Boundary(loop, v2, v3);
                    lay.Inner(tip, neck);
                    lay.Inner(neck, v0);
                    lay.Inner(v3, neck);
                    if (lay.Face(v0, v1, tip, neck) != null || lay.Face(neck, tip, v2, v3) != null)
                        return false;
                }
                lay.Inner(spokes[i], hub);
            }
            // Each remaining corner gets a middle quad: itself, its outgoing spoke, the hub and
            // the previous stretch's spoke.
            for (int i = 0; i < rest; i++)
            {
                if (lay.Face(at[others[i]], spokes[i], hub, spokes[(i + rest - 1) % rest]) != null)
                    return false;
            }
            lay.Words = rest == 3
                ? string.Format("{0} arm(s) around three middle pieces", ears.Count)
                : string.Format("{0} arm(s) around {1} middle pieces", ears.Count, rest);
            return true;
        }
    }
}
