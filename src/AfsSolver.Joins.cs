/*
 * Classifies each join between consecutive spans of a closed ring and fills per-sample adjustment
 * arrays that later fitting reads: a G1 target normal and zone flag, a G2 hold weight and zone
 * flag, and a curvature form. Corners walks every span with its successor, which Next gives. By
 * the spans' continuity and the tangents' turn angle it picks a free-end fade, a twist blend, a
 * curvature-jump join or a sharp corner. Each case writes into the shared arrays through a local
 * helper that takes a sample's distance to the join. Sharp corners between two G2 spans fit one
 * curvature form in a common frame with Bil, Solve3 and InFrame, then blend both legs towards it.
 * The remaining methods seed interior points between two ring sides, dump the ring to text, total
 * phase timings and report progress, throwing when stopped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    public static partial class AfsSolver
    {
        /// <summary>
        /// Returns one AfsCorner for each join that gets treatment, and fills the five out arrays
        /// indexed [span][sample]. Weights are only lowered, through Math.Min, so where zones
        /// overlap the smallest G2 weight wins, while normal and curvature writes simply overwrite
        /// earlier ones.
        /// </summary>
        static List<AfsCorner> Corners(IList<AfsSpan> spans, Dom dom, AfsOptions o, out Vec3[][] nG1,
                                       out bool[][] zoneG1, out double[][] wG2,
                                       out bool[][] zoneG2,
                                       out (double, double, double)[][] iiG2)
        {
            var list = new List<AfsCorner>();
            // Corner zone length as a share of the whole loop, floored at 1e-9 so later divisions
            // by zone never hit zero; e.g. a product CornerZone*CornerZoneScale of 0.02 on a loop
            // of 0.5 gives 0.01.
            double zone = Math.Max(o.CornerZone * CornerZoneScale * dom.LoopLength, 1e-9);
            // kFloor is the curvature of a radius FlatFloor*Scale; it floors every curvature scale
            // below so percentages and ratios stay bounded.
            double kFloor = 1.0 / (o.FlatFloor * dom.Scale);
            // G1 / G2 working arrays, starting inert: each sample's own normal,
            // full G2 weight and its own curvature.
            var n1 = spans.Select(s => s.Samples.Select(x => x.Tangent.Cross(x.Inward).Normalized()).ToArray()).ToArray();
            var z1 = spans.Select(s => new bool[s.Samples.Count]).ToArray();
            var w2 = spans.Select(s => Enumerable.Repeat(1.0, s.Samples.Count).ToArray()).ToArray();
            var z2 = spans.Select(s => new bool[s.Samples.Count]).ToArray();
            // Only the N component of these forms is ever changed, inside G2 blend or hold zones.
            var ii2 = spans.Select(s => s.Samples.Select(x => (x.L, x.M, x.N)).ToArray()).ToArray();
            // The out parameters share these arrays, so every write to n1..ii2 below lands in the
            // results.
            nG1 = n1; zoneG1 = z1; wG2 = w2; zoneG2 = z2; iiG2 = ii2;
            // The samples' own normals, which the zone rotations blend from.
            var own = spans.Select(s => s.Samples.Select(x => x.Tangent.Cross(x.Inward).Normalized()).ToArray()).ToArray();
            for (int i = 0; i < spans.Count; i++)
            {
                var a = spans[i];
                var b = spans[Next(spans, i)];
                // Both legs need a last or first sample below, so joins with an empty span are
                // skipped.
                if (a.Samples.Count == 0 || b.Samples.Count == 0) continue;
                if (a.Applied == AfsContinuity.Free || b.Applied == AfsContinuity.Free)
                {
                    // Next to a free span, a G2 span's curvature hold fades
                    // out over the corner zone at its free end.
                    var held = a.Applied == AfsContinuity.Free ? b : a;
                    if (held.Applied == AfsContinuity.G2 && (a.Applied != AfsContinuity.Free || b.Applied != AfsContinuity.Free))
                    {
                        // seg is the held span: the successor when a is free, so the free end is
                        // its start, otherwise i, so the free end is its end.
                        int seg = a.Applied == AfsContinuity.Free ? Next(spans, i) : i;
                        bool atStart = seg != i;
                        var near = atStart ? held.Samples[0] : held.Samples[held.Samples.Count - 1];
                        // CurvatureScale is the larger of |L| and |N| at the free-end sample,
                        // never below kFloor.
                        var c = new AfsCorner
                        {
                            Span = i, Run = seg, AtRunStart = atStart, Point = near.Point,
                            ZoneM = zone, FreeEnd = true,
                            CurvatureScale = Math.Max(kFloor, Math.Max(Math.Abs(near.L), Math.Abs(near.N)))
                        };
                        list.Add(c);
                        for (int s = 0; s < held.Samples.Count; ++s)
                        {
                            // Distance from the free end: arc length from the start, or the length
                            // left to the end.
                            double dist = atStart ? dom.Arc[seg][s] : dom.Length[seg] - dom.Arc[seg][s];
                            if (dist >= zone) continue;
                            // Weight reaches 1 at half the zone; e.g. dist = zone/4 gives
                            // Smooth(0.5) = 0.5, and dist = 0 drops the hold to 0.
                            w2[seg][s] = Math.Min(w2[seg][s], Smooth(2 * dist / zone));
                            z2[seg][s] = true;
                        }
                    }
                    // Joins touching a free span never reach the angle tests, whether or not a
                    // corner was added.
                    continue;
                }
                var sa = a.Samples[a.Samples.Count - 1];
                var sb = b.Samples[0];
                // Turn in degrees between a's last and b's first tangent; the dot is read as a
                // cosine, as for unit tangents, and clamped to [-1, 1] so rounding cannot make
                // Acos return NaN.
                double turn = Math.Acos(Math.Max(-1.0, Math.Min(1.0, sa.Tangent.Dot(sb.Tangent)))) * 180.0 / Math.PI;
                // Below CornerDeg the join counts as smooth and may become a twist or jump corner;
                // otherwise the else branch treats it as a sharp corner.
                if (turn < o.CornerDeg)
                {
                    // Below the corner angle: where both legs are held and
                    // their normals twist apart by more than TwistJoinDeg
                    // (but are not near antipodal), the twist is blended
                    // across a zone around the join.
                    if (TwistJoins && Held(a) && Held(b))
                    {
                        var stored = sa.Tangent.Cross(sa.Inward).Normalized();
                        var storedB = sb.Tangent.Cross(sb.Inward).Normalized();
                        double refDev = Math.Acos(Math.Max(-1.0, Math.Min(1.0, stored.Dot(storedB)))) * 180.0 / Math.PI;
                        if (refDev > TwistJoinDeg && refDev < 170.0)
                        {
                            var mean = stored + storedB;
                            // A near-zero sum means the two normals nearly cancel, and no mean
                            // direction is taken.
                            if (mean.Length > 0.1d)
                            {
                                mean = (stored + storedB).Normalized();
                                // Wider than the usual corner zone for a larger
                                // twist, but at most 0.4 of the shorter leg.
                                double zone1 = Math.Max(zone, Math.Min(zone * Math.Max(1.0, Math.Min(5.0, refDev / 2.0)), 0.4 * Math.Min(dom.Length[i], dom.Length[Next(spans, i)])));
                                var c = new AfsCorner
                                {
                                    Span = i, Point = sb.Point, TurnDeg = turn, ReferenceDeg = refDev,
                                    ZoneM = zone1, Twist = true, Incompatible = true
                                };
                                list.Add(c);
                                // Applies the twist to sample cw of span si at distance dist from
                                // the join; the G2 part runs before the early return because its
                                // release band reaches 1.25 zones.
                                void TwistZone(int si, int cw, double dist)
                                {
                                    double zoneX = zone1;
                                    // G2 spans drop their curvature hold inside the
                                    // zone and regain it over a quarter zone beyond.
                                    if (spans[si].Applied == AfsContinuity.G2 && dist < zoneX * 1.25)
                                    {
                                        // e.g. at dist = 1.125*zone1 the weight is Smooth(0.5) =
                                        // 0.5; at 1.25*zone1 it is back to 1.
                                        w2[si][cw] = Math.Min(w2[si][cw], dist < zoneX
                                            ? 0.0
                                            : Smooth((dist - zoneX) / (zoneX * 0.25)));
                                        z2[si][cw] = true;
                                    }
                                    if (dist >= zoneX) return;
                                    // Inside the zone the normal turns from its own
                                    // towards the mean of both legs.
                                    double cur = Smooth(dist / zoneX);
                                    // At the join cur is 0, so the normal equals the mean; at the
                                    // zone edge it is the sample's own normal.
                                    n1[si][cw] = (own[si][cw] * cur + mean * (1 - cur)).Normalized();
                                    z1[si][cw] = true;
                                }
                                int ia = i, ib = Next(spans, i);
                                for (int s = 0; s < a.Samples.Count; s++)
                                    TwistZone(ia, s, dom.Length[ia] - dom.Arc[ia][s]);
                                for (int s = 0; s < b.Samples.Count; s++)
                                    TwistZone(ib, s, dom.Arc[ib][s]);
                                // Skips the curvature-jump test, so a twist join never also
                                // becomes a jump corner.
                                continue;
                            }
                        }
                    }
                    // A curvature jump between two held legs gets its own
                    // corner: G1 is loosened and G2 faded near the join.
                    if (JoinJumps && CurvatureJumpAt(a, b, i, spans, dom, kFloor) is double jump)
                    {
                        // Join zone: corner zone times JoinZoneFactor, capped at 0.4 of the longer
                        // leg; ZoneM below never falls under zone.
                        double zoneJ = Math.Min(zone * JoinZoneFactor, 0.4 * Math.Max(dom.Length[i], dom.Length[Next(spans, i)]));
                        var c = new AfsCorner
                        {
                            Span = i, Point = sb.Point, TurnDeg = turn,
                            ZoneM = Math.Max(zone, zoneJ), CurvatureJump = true, JumpPerM = jump
                        };
                        double zj = c.ZoneM;
                        // Inside the zone every sample is flagged for G1 while n1 keeps its own
                        // normal; only G2 spans also fade their hold, with weight 0 at the join.
                        void Join(int si, int du, double dist)
                        {
                            if (dist >= zj)
                            {
                                return;
                            }
                            z1[si][du] = true;
                            if (spans[si].Applied != AfsContinuity.G2)
                            {
                                return;
                            }
                            w2[si][du] = Math.Min(w2[si][du], Smooth(dist / (zj * AgreeingG2Zone)));
                            z2[si][du] = true;
                        }
                        list.Add(c);
                        int ia = i, ib = Next(spans, i);
                        for (int s = 0; s < a.Samples.Count; s++)
                            Join(ia, s, dom.Length[ia] - dom.Arc[ia][s]);
                        for (int s = 0; s < b.Samples.Count; s++)
                            Join(ib, s, dom.Arc[ib][s]);
                    }
                }
                else
                {
                    // Tip flags turns over 150 degrees. zone1 is the G1 zone, widened only for
                    // incompatible corners, and zone2 the G2 zone, set only when blended or held;
                    // Zone reads both when the loops at the end run, after the checks below have
                    // set them.
                    var c = new AfsCorner { Span = i, Point = sb.Point, TurnDeg = turn, ZoneM = zone, Tip = turn > 150.0 };
                    var mean = new Vec3(0, 0, 0);
                    double zone1 = zone;
                    (double, double, double, Vec3, Vec3) frame = default;
                    double zone2 = 0.0;
                    // For blended or held G2 corners, N blends towards the common fit inside zone2
                    // while L and M keep their values; otherwise the hold fades as in join
                    // corners, on any span type.
                    void Zone(int si, int du, double dist)
                    {
                        if (c.G2Blended || c.G2Held)
                        {
                            if (dist < zone2)
                            {
                                // w is 0 at the join, so N equals the common fit there, and 1 at
                                // zone2.
                                double w = Smooth(dist / zone2);
                                var s0 = spans[si].Samples[du];
                                var target = InFrame(frame, s0);
                                // The normal curvature blends towards the value
                                // of the common corner fit.
                                ii2[si][du] = (s0.L, s0.M, s0.N * w + target.Item3 * (1 - w));
                                z2[si][du] = true;
                            }
                        }
                        else
                        {
                            // Applied at every distance, but Smooth gives 1 once dist reaches
                            // zone*AgreeingG2Zone, so far samples keep full weight.
                            w2[si][du] = Math.Min(w2[si][du], Smooth(dist / (zone * AgreeingG2Zone)));
                            if (dist < zone) z2[si][du] = true;
                        }
                        if (c.Incompatible && dist < zone1)
                        {
                            double t = Smooth(dist / zone1);
                            var leg = own[si][du];
                            // The common normal is flipped to the leg's side so the blend never
                            // mixes two opposed vectors.
                            var dir = leg.Dot(mean) < 0 ? -mean : mean;
                            n1[si][du] = (leg * t + dir * (1 - t)).Normalized();
                            z1[si][du] = true;
                        }
                    }
                    // Angle to the common normal regardless of sign; a vector shorter than 0.5,
                    // such as the default for a leg without reference, counts as 0.
                    double Dev(Vec3 dd) => dd.Length < 0.5 ? 0.0 : Math.Acos(Math.Min(1.0, Math.Abs(dd.Dot(mean)))) * 180.0 / Math.PI;
                    // Difference between the common fit's N, read in the sample's frame, and the
                    // sample's own N.
                    double Off(AfsSample smp) => Math.Abs(InFrame(frame, smp).Item3 - smp.N);
                    // Legs with a reference normal: measure how far they stray
                    // from the corner's common normal; past CompatibleDeg the
                    // corner is incompatible and its normals are rotated
                    // towards that common normal over a wider zone.
                    bool a1 = a.HasReference && a.Applied != AfsContinuity.Free;
                    bool b1 = b.HasReference && b.Applied != AfsContinuity.Free;
                    if (a1 || b1)
                    {
                        var aCross = a1 ? sa.Tangent.Cross(sa.Inward).Normalized() : default(Vec3);
                        var bCross = b1 ? sb.Tangent.Cross(sb.Inward).Normalized() : default(Vec3);
                        // With only one referenced leg its normal is counted twice, so refs points
                        // along it.
                        var refs = (a1 ? aCross : bCross) + (b1 ? bCross : aCross);
                        // For unit tangents the cross product's length is the sine of the turn; it
                        // is used only above sin(CornerDeg), so e.g. a 170 degree tip with
                        // CornerDeg 30 (sine 0.17 < 0.5) falls back to the reference sum.
                        var neutral = sa.Tangent.Cross(sb.Tangent);
                        mean = neutral.Length > Math.Sin(o.CornerDeg * Math.PI / 180.0)
                             ? neutral.Normalized() : refs.Normalized();
                        // Orients the common normal towards the references.
                        if (mean.Dot(refs) < 0) mean = -mean;
                        c.ReferenceDeg = Math.Max(Dev(aCross), Dev(bCross));
                        c.Incompatible = c.ReferenceDeg > o.CompatibleDeg;
                        // Incompatible zone: zone times IncompatibleZoneShare of the deviation,
                        // capped at 0.4 of the shorter leg, then scaled by IncompatibleZoneScale.
                        if (c.Incompatible) zone1 = IncompatibleZoneScale * Math.Min(zone * IncompatibleZoneShare(c.ReferenceDeg), 0.4 * Math.Min(dom.Length[i], dom.Length[Next(spans, i)]));
                        c.ZoneM = Math.Max(zone, zone1);
                    }
                    // Between two G2 spans, fit one curvature form in a common
                    // frame at the corner and measure how far each leg's
                    // normal curvature departs from it. Where the conflict
                    // exceeds CurvatureTargetPct the legs are blended towards
                    // the common value; otherwise they may be held to it.
                    bool both = a.Applied == AfsContinuity.G2 && b.Applied == AfsContinuity.G2;
                    if (both)
                    {
                        var nl = sa.Tangent.Cross(sa.Inward).Normalized();
                        var nr = sb.Tangent.Cross(sb.Inward).Normalized();
                        // n averages the two leg normals; e1 is a's tangent with its n part
                        // removed, and e2 = n x e1 completes a right-handed frame (e1, e2, n).
                        var n = (nl + nr).Normalized();
                        var c1 = sa.Tangent - n * n.Dot(sa.Tangent);
                        var e1 = c1.Normalized();
                        var e2 = n.Cross(e1);
                        // H and rhs accumulate the weighted normal equations of a least-squares
                        // fit of the form (k11, k12, k22) in the (e1, e2) frame.
                        var H = new double[3, 3];
                        var rhs = new double[3];
                        // Adds one weighted observation phi.k = val with phi = (c11, c12, c22):
                        // wt*phi*phi^T to H and wt*phi*val to rhs.
                        void RowQ(double c11, double c12, double c22, double val, double wt)
                        {
                            var phi = new[] { c11, c12, c22 };
                            for (int p = 0; p < 3; p++)
                            {
                                rhs[p] += wt * phi[p] * val;
                                for (int q = 0; q < 3; q++) H[p, q] += wt * phi[p] * phi[q];
                            }
                        }
                        // Turns a known value Q(x, y) = val into a row: with x = (xa, xb) and y =
                        // (ya, yb) in the frame, Q = k11*xa*ya + k12*(xa*yb + xb*ya) + k22*xb*yb.
                        void Pair(Vec3 x, Vec3 y, double val, double wt)
                        {
                            double xa = x.Dot(e1), xb = x.Dot(e2), ya = y.Dot(e1), yb = y.Dot(e2);
                            RowQ(xa * ya, xa * yb + xb * ya, xb * yb, val, wt);
                        }
                        // Each leg's whole form, read in the common frame, adds light rows for the
                        // three components; the cross term gets weight 2, as it appears twice in
                        // the form.
                        foreach (var s in new[] { sa, sb })
                        {
                            RowQ(1, 0, 0, Bil(s, e1, e1), 1);
                            RowQ(0, 1, 0, Bil(s, e1, e2), 2);
                            RowQ(0, 0, 1, Bil(s, e2, e2), 1);
                        }
                        // The curvatures along each leg's own tangent are
                        // weighted heavily.
                        Pair(sa.Tangent, sa.Tangent, sa.L, 10000);
                        Pair(sa.Tangent, sa.Inward, sa.M, 10000);
                        Pair(sb.Tangent, sb.Tangent, sb.L, 10000);
                        Pair(sb.Tangent, sb.Inward, sb.M, 10000);
                        // frame keeps the fitted components with their axes so InFrame can read
                        // the common form in any sample's frame.
                        var k = Solve3(H, rhs);
                        frame = (k[0], k[1], k[2], e1, e2);
                        // Largest absolute curvature component of either leg, at least kFloor, so
                        // the percentage below never divides by zero.
                        double scale = Math.Max(kFloor, new[] { sa.L, sa.M, sa.N, sb.L, sb.M, sb.N }.Max(Math.Abs));
                        // The larger of the two legs' departures, as a
                        // percentage of the curvature scale.
                        double off = Math.Max(Off(sa), Off(sb));
                        c.CurvatureScale = scale;
                        c.CurvatureConflictPct = 100.0 * off / scale;
                        // e.g. off 0.3 against scale 2 gives 15 percent; above CurvatureTargetPct
                        // the legs are blended, otherwise they may be held.
                        if (c.CurvatureConflictPct > o.CurvatureTargetPct)
                        {
                            c.G2Blended = true;
                            // The zone grows by one corner zone per 25 percent of conflict, capped
                            // at G2BlendZone zones and 0.4 of the shorter leg; e.g. 50 percent
                            // gives factor 3 if G2BlendZone allows it.
                            zone2 = Math.Min(zone * Math.Min(G2BlendZone, 1 + c.CurvatureConflictPct / 25.0), 0.4 * Math.Min(dom.Length[i], dom.Length[Next(spans, i)]));
                            c.ZoneG2M = zone2;
                        }
                        else if (HoldAgreeingG2)
                        {
                            c.G2Held = true;
                            zone2 = zone;
                        }
                    }
                    list.Add(c);
                    // Both legs are walked by distance to the join, a's from its end and b's from
                    // its start.
                    int ia = i, ib = Next(spans, i);
                    for (int s = 0; s < a.Samples.Count; s++)
                        Zone(ia, s, dom.Length[ia] - dom.Arc[ia][s]);
                    for (int s = 0; s < b.Samples.Count; s++)
                        Zone(ib, s, dom.Arc[ib][s]);
                }
            }
            return list;
        }


        /// <summary>
        /// Smoothstep on t clamped to [0, 1]: 0 at 0, 1 at 1, zero slope at both ends, 0.5 at 0.5.
        /// </summary>
        static double Smooth(double t) { t = Math.Max(0, Math.Min(1, t)); return t * t * (3 - 2 * t); }

        // A span whose continuity is actually imposed (G1/G2) by the loop
        // fit; used by the twist joins.
        static bool Held(AfsSpan s) { return s.HasReference && (s.Applied == AfsContinuity.G1 || s.Applied == AfsContinuity.G2); }

        // Curvature jump across the join of two held spans: the change of the
        // tangent's slope along the mean normal, per unit length, measured one
        // reach into each span. Null unless it is clearly above the flat-floor
        // curvature and large against both sides' slopes.
        static double? CurvatureJumpAt(AfsSpan a, AfsSpan b, int i, IList<AfsSpan> spans, Dom dom, double kFloor)
        {
            bool held(AfsSpan q) => q.HasReference && (q.Applied == AfsContinuity.G1 || q.Applied == AfsContinuity.G2);
            // Each leg needs at least three samples so an inner sample exists to measure a slope
            // against.
            if (!held(a) || !held(b) || a.Samples.Count < 3 || b.Samples.Count < 3) return null;
            int ii = Next(spans, i);
            var left = a.Samples[a.Samples.Count - 1];
            var right = b.Samples[0];
            var n0 = left.Tangent.Cross(left.Inward).Normalized() + right.Tangent.Cross(right.Inward).Normalized();
            var bin = n0.Normalized();
            // The negated comparison also rejects a NaN length.
            if (!(bin.Length > 0.5)) return null;
            // Reach: at most 1e-3, and no more than a fifth of each span.
            double gapL = Math.Min(1e-3, 0.2 * dom.Length[i]);
            double gapR = Math.Min(1e-3, 0.2 * dom.Length[ii]);
            // j walks back from a's second-to-last sample until it lies at least gapL before the
            // end or reaches index 0; k walks forward through b likewise, stopping at its last
            // sample.
            int j = a.Samples.Count - 2;
            while (j > 0 && dom.Length[i] - dom.Arc[i][j] < gapL) j--;
            int k = 1;
            while (k < b.Samples.Count - 1 && dom.Arc[ii][k] < gapR) k++;
            double lb = dom.Length[i] - dom.Arc[i][j], ra = dom.Arc[ii][k];
            if (!(lb > 0) || !(ra > 0)) return null;
            // Each side's slope: change of the tangent's component along bin per unit length
            // between the end sample and the inner one.
            double sl = bin.Dot(left.Tangent - a.Samples[j].Tangent) / lb;
            double sr = bin.Dot(b.Samples[k].Tangent - right.Tangent) / ra;
            double jump = Math.Abs(sl - sr);
            // e.g. sl 4 and sr -1 give jump 5, which must exceed 10*kFloor and 0.25*4 = 1 to
            // count.
            if (!(jump > 10.0 * kFloor) || !(jump > 0.25 * Math.Max(Math.Abs(sl), Math.Abs(sr)))) return null;
            return jump;
        }

        // Writes the ring's spans and samples to a numbered text file in
        // RingDumpDir.
        static void DumpRing(IList<AfsSpan> spans)
        {
            var inv = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(RingDumpDir);
            // Per span, a header line with spaces in the name turned to underscores so fields stay
            // space-separated, then one line per sample: point, tangent, inward, L, M, N.
            var lines = spans.SelectMany(sp =>
                new[] { string.Format("span {0} {1} {2} {3}", sp.Name.Replace(' ', '_'), sp.Continuity, sp.Samples.Count, sp.Loop) }
                    .Concat(sp.Samples.Select(x => string.Join(" ",
                        new[] { x.Point.X, x.Point.Y, x.Point.Z, x.Tangent.X, x.Tangent.Y, x.Tangent.Z,
                                x.Inward.X, x.Inward.Y, x.Inward.Z, x.L, x.M, x.N }
                            .Select(d => d.ToString("R", inv))))));
            // The counter rises on every call, giving each dump its own number; File.WriteAllLines
            // overwrites a file of the same name.
            File.WriteAllLines(Path.Combine(RingDumpDir, string.Format("ring-{0}.txt", ++_ringDumps)), lines);
        }

        // Seed points on a SeedGrid x SeedGrid grid: a cubic Hermite between
        // two opposite sides of the ring, faded out towards those sides.
        static List<(Vec2, Vec3, double)> RingBlend(IList<AfsSpan> spans, Dom dom)
        {
            var a = RingSide(spans, dom, 0);
            var b = RingSide(spans, dom, 1);
            // With fewer than two entries on either side no seeds are made and null is returned.
            if (a.Length < 2 || b.Length < 2) return null;
            var seeds = new List<(Vec2, Vec3, double)>();
            for (int iu = 0; iu < SeedGrid; iu++)
            {
                for (int iv = 0; iv < SeedGrid; iv++)
                {
                    // Cell centres, so u and v stay inside (0, 1); e.g. SeedGrid 4 gives 0.125,
                    // 0.375, 0.625, 0.875.
                    double u = (iu + 0.5) / SeedGrid;
                    double v = (iv + 0.5) / SeedGrid;
                    double edge = Math.Min(v, 1 - v);
                    // fade is 1 once v is SeedFade away from both sides and eases to 0 towards v =
                    // 0 or 1; points with fade near zero are dropped.
                    double fade = edge / SeedFade >= 1 ? 1 : Smooth(edge / SeedFade);
                    if (fade <= 0.001) continue;
                    var (p0, t0) = CyclicPointAt(a, u);
                    var (p1, t1) = CyclicPointAt(b, u);
                    double chord = (p1 - p0).Length;
                    // End derivatives are the side tangents scaled by the chord, the second
                    // negated, or the chord itself when a tangent is zero.
                    var d0 = t0.Length > 1e-9 ? t0 * chord : p1 - p0;
                    var d1 = t1.Length > 1e-9 ? t1 * -chord : p1 - p0;
                    // Cubic Hermite basis in v: at v = 0 the point is p0, at v = 1 it is p1.
                    double h00 = (2 * v - 3) * v * v + 1;
                    double h01 = (3 - 2 * v) * v * v;
                    double h10 = ((v - 2) * v + 1) * v;
                    double h11 = (v - 1) * v * v;
                    seeds.Add((new Vec2(u, v), p0 * h00 + p1 * h01 + d0 * h10 + d1 * h11, fade * RingBlendWeight));
                }
            }
            return seeds;
        }

        // The sample's normal carried a step dx along the surface by its
        // curvature form.
        static Vec3 Continued(AfsSample s, Vec3 dx)
        {
            var n = s.Tangent.Cross(s.Inward).Normalized();
            // The form applied to dx against the tangent and the inward axis gives the normal's
            // change over the step; its length is taken as the rotation angle.
            var turn = s.Tangent * Bil(s, dx, s.Tangent) + s.Inward * Bil(s, dx, s.Inward);
            double angle = turn.Length;
            // With no rotation the own normal is returned, avoiding a division by a zero angle.
            if (angle < 1e-12) return n;
            // Rotates n by that angle away from turn; for small steps this is about n - turn.
            return (n * Math.Cos(angle) - turn * (Math.Sin(angle) / angle)).Normalized();
        }

        // The sample's curvature form (L, M, N in its tangent/inward frame)
        // applied to two vectors.
        static double Bil(AfsSample s, Vec3 x, Vec3 y)
        {
            double xt = x.Dot(s.Tangent), xi = x.Dot(s.Inward), yt = y.Dot(s.Tangent), yi = y.Dot(s.Inward);
            // Symmetric bilinear form in tangent/inward components; e.g. x = y = tangent gives L.
            return s.L * xt * yt + s.M * (xt * yi + yt * xi) + s.N * xi * yi;
        }

        // A curvature form given in the frame (e1, e2), read in the sample's
        // tangent/inward frame.
        static (double, double, double) InFrame((double, double, double, Vec3, Vec3) q, AfsSample s)
        {
            double Form(Vec3 x, Vec3 y)
            {
                double xa = x.Dot(q.Item4), xb = x.Dot(q.Item5), ya = y.Dot(q.Item4), yb = y.Dot(q.Item5);
                return q.Item1 * xa * ya + q.Item2 * (xa * yb + xb * ya) + q.Item3 * xb * yb;
            }
            // Returns (L, M, N) in the sample's frame: tangent/tangent, tangent/inward and
            // inward/inward.
            return (Form(s.Tangent, s.Tangent), Form(s.Tangent, s.Inward), Form(s.Inward, s.Inward));
        }

        // 3x3 Gauss-Jordan elimination with partial pivoting.
        static double[] Solve3(double[,] A, double[] b)
        {
            // Works on copies, so the caller's matrix and right-hand side stay unchanged.
            var m = (double[,])A.Clone();
            var r = (double[])b.Clone();
            for (int col = 0; col < 3; col++)
            {
                int piv = col;
                for (int row = col + 1; row < 3; row++)
                    if (Math.Abs(m[row, col]) > Math.Abs(m[piv, col])) piv = row;
                for (int j = 0; j < 3; j++)
                {
                    double t = m[col, j];
                    m[col, j] = m[piv, j];
                    m[piv, j] = t;
                }
                double tr = r[col];
                r[col] = r[piv];
                r[piv] = tr;
                // A pivot still below 1e-300 after the swap leaves that column uneliminated.
                if (Math.Abs(m[col, col]) < 1e-300) continue;
                for (int row = 0; row < 3; row++)
                {
                    if (row == col) continue;
                    double f = m[row, col] / m[col, col];
                    for (int j = 0; j < 3; j++) m[row, j] -= f * m[col, j];
                    r[row] -= f * r[col];
                }
            }
            // Full elimination leaves the matrix diagonal, so each unknown is its entry of r over
            // its diagonal entry.
            return new[] { r[0] / m[0, 0], r[1] / m[1, 1], r[2] / m[2, 2] };
        }

        static Timed Time(string key) { return new Timed(key); }

        /// <summary>
        /// Adds the elapsed seconds and one call to key's running totals in Profile; a new key
        /// starts from the default (0, 0) that TryGetValue leaves, and nothing is recorded when
        /// Profile is null.
        /// </summary>
        static void AddProfile(string key, Stopwatch sw)
        {
            // Read once, so the null check and the lock use the same dictionary.
            var profile = Profile;
            if (profile == null) return;
            lock (profile)
            {
                profile.TryGetValue(key, out var d);
                profile[key] = (d.Item1 + sw.Elapsed.TotalSeconds, d.Item2 + 1);
            }
        }

        public static AfsProgress Progress
        {
            get { return _progress.Value; }
            set { _progress.Value = value; }
        }

        /// <summary>
        /// With no Progress nothing happens; otherwise the phase is reported only on the owner
        /// thread while not stopped, and a stop turns into OperationCanceledException so a run can
        /// be cancelled between phases.
        /// </summary>
        public static void Step(string phase)
        {
            AfsProgress p = Progress;
            if (p == null)
            {
                return;
            }
            if (!p.Stopped && Environment.CurrentManagedThreadId == p.Owner)
            {
                p.Report?.Invoke(phase);
            }
            // Checked again after reporting, so a stop set during Report cancels at once.
            if (p.Stopped)
            {
                throw new OperationCanceledException();
            }
        }
    }
}
