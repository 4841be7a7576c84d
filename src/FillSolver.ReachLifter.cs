/*
 * Lifts sample points of a base fill toward nearby crossing curves and builds arc-length rings
 * from span samples. Lift filters a uv point, weights it by distance from the boundary loop, adds
 * falloff-weighted normals from each lift's crossing polyline, and appends the displaced point to
 * fieldOut. RingRuns fields are set by the caller; RingRun's output feeds RingFlat, InnerParameter
 * and PointAndU.
 */
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using static AdvancedSurfaceTools.AfsSolver;

namespace AdvancedSurfaceTools
{
    public static partial class FillSolver
    {
        private sealed partial class ReachLifter
        {
            internal void Lift(Vec2 uv)
            {
                if (uv.X < 0 || uv.X > 1 || uv.Y < 0 || uv.Y > 1) return;
                if (!dom.Square && !Inside(loopUv, uv)) return;
                double d = DistanceToLoop(loopUv, uv);
                // The weight is 1 at or beyond fade from the loop and eases toward 0 nearer it;
                // for example, fade 0.1 and d 0.05 give Smoother(0.5).
                double bndW = d / fade >= 1 ? 1 : Smoother(d / fade);
                if (bndW < 1e-3) return;
                var bnd = baseFill.Point(uv.X, uv.Y);
                Vec3 lift = default;
                bool deep = false;
                foreach (var (f, crosses) in lifts)
                {
                    double reach = f.Reach * size;
                    double dmin = double.MaxValue;
                    Vec3 val = default;
                    // A single crossing is treated as a point. With no crossings, dmin stays at
                    // MaxValue and this lift adds nothing.
                    if (crosses.Count == 1) { dmin = (bnd - crosses[0].p).Length; val = crosses[0].nml; }
                    for (int k = 0; k + 1 < crosses.Count; k++)
                    {
                        if (crosses[k].loop != crosses[k + 1].loop) continue;
                        var a = crosses[k].p; var ab = crosses[k + 1].p - a; double len2 = ab.Dot(ab);
                        // tt is the projection onto the segment, clamped to [0,1], and the normal
                        // is interpolated by it. A zero-length segment uses its start point.
                        double tt = len2 > 0 ? Math.Max(0, Math.Min(1, (bnd - a).Dot(ab) / len2)) : 0;
                        double dd = (bnd - (a + ab * tt)).Length;
                        if (dd < dmin) { dmin = dd; val = crosses[k].nml + (crosses[k + 1].nml - crosses[k].nml) * tt; }
                    }
                    if (dmin < reach) lift += val * Falloff(f.Profile, dmin / reach);
                    // A point this close to any crossing is dropped rather than lifted.
                    if (dmin < ReachInner * reach) deep = true;
                }
                if (deep) return;
                if (exact.Count > 0)
                {
                    double dmin = exact.Min(p => (bnd - p).Length);
                    // Near exact points the weight shrinks further and reaches zero at them.
                    if (dmin < clear) bndW *= Smoother(dmin / clear);
                    if (bndW < 1e-3) return;
                }
                fieldOut.Add((uv, bnd + lift * bndW, bndW, lift.Length > 0 ? tolIn : tolOut));
            }
        }
        private sealed class RingRuns
        {
            public double[] sig;
            public List<Vec2> fo;
            public double[] to;
            public IList<FillSpan> spans;
            public List<Vec2> fi;
            public Vec3 e1;
            public Func<(int, int, Vec3, double), int, (Vec3, double)> lbm;
            public Dom d;
            public Vec3 e2;
            public bool sameSense;
            internal List<(int loop, int idx, Vec3 p, double s)> RingRun(int loop)
            {
                // The first tuple element holds the span index, and PointAndU uses it to index
                // d.Uv.
                var w = new List<(int loop, int idx, Vec3 p, double s)>();
                double len = 0; Vec3? lastP = null;
                for (int i = 0; i < spans.Count; i++)
                {
                    if (spans[i].Loop != loop) continue;
                    for (int j = 0; j < spans[i].Samples.Count; j++)
                    {
                        Vec3 p = spans[i].Samples[j].Point;
                        if (lastP != null) len += (p - lastP.Value).Length;
                        w.Add((i, j, p, len)); lastP = p;
                    }
                }
                // The total includes the closing segment from the last sample back to the first,
                // so each s falls in [0,1).
                double total = len + (w.Count > 1 ? (w[0].p - w[w.Count - 1].p).Length : 0);
                return w.Select(x => (x.loop, x.idx, x.p, total > 0 ? x.s / total : 0)).ToList();
            }
            internal List<Vec2> RingFlat(List<(int loop, int idx, Vec3 p, double s)> w, Vec3 c)
            {
                var q = w.Select(x => new Vec2((x.p - c).Dot(e1), (x.p - c).Dot(e2))).ToList();
                double rms = Math.Sqrt(q.Average(v => v.X * v.X + v.Y * v.Y));
                // Points are scaled to unit root-mean-square radius. The floor avoids dividing by
                // zero when every point equals c.
                return q.Select(v => v * (1.0 / Math.Max(rms, 1e-12))).ToList();
            }
            /// <summary>
            /// Reversal maps s to 1-s, and the modulo keeps s=0 at 0; for example, 0.25 becomes
            /// 0.75.
            /// </summary>
            internal double InnerParameter((int loop, int idx, Vec3 p, double s) x) => sameSense ? x.s : (1 - x.s) % 1;
            /// <summary>
            /// k is turned into a cycle parameter, so k=64 samples the outer cycle at 0.5.
            /// InnerVertex does the same in 720 steps.
            /// </summary>
            internal Vec2 OuterVertex(int k) => NearestOnCycle(fo, to, k / 128.0);
            internal Vec2 InnerVertex(int k) => NearestOnCycle(fi, sig, k / 720.0);
            internal (Vec3, double) PointAndU((int loop, int idx, Vec3 p, double s) x, int i) => (x.p, d.Uv[x.loop][x.idx].X);
        }
        private struct bcm
        {
            public int dir ;
            public int a;
        }
        private struct bcw
        {
            public Dom dm;
            public double outsideAtLeast ;
        }
    }
}
