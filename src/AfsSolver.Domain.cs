/*
 * Lays a selected boundary flat onto a unit parameter square and records how it got there in a
 * Dom. Domain is the entry point and picks a layout. An inner loop sends the boundary to
 * RingDomain. Four corners map the boundary onto the square's sides. Otherwise it tries a
 * developed layout, then a circle if the plane projection crosses itself, else the plane
 * projection, and Place normalises the non-square cases. Flattened unfolds a fitted surface as a
 * second pass. PeriodicKnots and RefinePeriodic build the knot vectors with a period of one, and
 * the remaining helpers give boundary directions and normals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// The numerical core: turning the boundary your sketch drew into a tidy rectangle
    /// on which the surface is fitted.
    /// </summary>
    public static partial class AfsSolver
    {
        /// <summary>
        /// Returns null in two cases: a ring when developed is positive, or a demanded developed
        /// layout that cannot be made. A negative developed skips the developed layout, zero tries
        /// it only when PlaneFolds says so, and a positive value requires it.
        /// </summary>
        static Dom Domain(IList<AfsSpan> spans, AfsOptions o, int developed = 0)
        {
            // Any span on loop 1 means the selection has an inner boundary, so the ring layout
            // takes over.
            if (spans.Any(s => s.Loop == 1))
            {
                return developed > 0 ? null : RingDomain(spans);
            }

            // The selected boundary seen as a whole, taken in the plane that lies
            // closest to it.
            var pts = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            // Centroid of every sample point. Enumerable.Average throws on an empty sequence, so
            // at least one sample is required.
            var c = new Vec3(pts.Average(q => q.X), pts.Average(q => q.Y), pts.Average(q => q.Z));
            PlaneAxes(pts, c, out var e1, out var e2);

            // How flat the points really are, as a cosine.
            double worstCos = FlatterPlane(spans, c, ref e1, ref e2);

            var dom = new Dom { Centre = c, E1 = e1, E2 = e2, WorstCos = worstCos };

            // Where every sample is along its own span, from 0 to the length of that span.
            dom.Arc = spans.Select(s =>
            {
                var a = new double[s.Samples.Count];
                for (int k = 1; k < a.Length; k++)
                {
                    // Cumulative chord length. For samples 3 and then 4 apart, a is [0, 3, 7].
                    a[k] = a[k - 1] + (s.Samples[k].Point - s.Samples[k - 1].Point).Length;
                }
                return a;
            }).ToArray();
            // An empty span gets length 0 instead of indexing past its array.
            dom.Length = dom.Arc.Select(a => a.Length == 0 ? 0.0 : a[a.Length - 1]).ToArray();
            dom.LoopLength = dom.Length.Sum();

            // Four corners, given or found, make the loop four-sided.
            var four = o.CornersAt != null && o.CornersAt.Length == 4 ? o.CornersAt
                     : o.FourSided ? FourCorners(spans, o.FourSidedCornerDeg) : null;
            if (four != null)
            {
                dom.Uv = spans.Select(s => new Vec2[s.Samples.Count]).ToArray();
                double longest = 0;
                var side = new double[4];
                for (int leg = 0; leg < 4; leg++)
                {
                    // The spans from just after one corner up to and including the next.
                    var run = new List<int>();
                    // four holds span indices. The corner span ends the previous leg, so each leg
                    // starts one after it and wraps modulo the span count. With 6 spans and
                    // corners {0,2,3,5}, the legs are {1,2}, {3}, {4,5} and {0}.
                    int v = (four[leg] + 1) % spans.Count;
                    while (true)
                    {
                        run.Add(v);
                        // If two consecutive corners are the same index, this exit is reached only
                        // after a full lap, so the run holds every span.
                        if (v == four[(leg + 1) % 4]) break;
                        v = (v + 1) % spans.Count;
                    }
                    double legLength = run.Sum(i => dom.Length[i]);
                    double before = 0;
                    longest = Math.Max(longest, legLength);
                    side[leg] = legLength;

                    // Each side of the unit square is walked by arc length, anticlockwise.
                    foreach (int si in run)
                    {
                        for (int k = 0; k < spans[si].Samples.Count; k++)
                        {
                            // The fraction of the leg walked so far. A zero-length leg puts all
                            // its samples at t = 0 instead of dividing by zero.
                            double t = legLength > 0 ? (before + dom.Arc[si][k]) / legLength : 0;
                            // Leg 0 runs along v=0 with u rising, leg 1 along u=1 with v rising,
                            // leg 2 along v=1 with u falling, and leg 3 along u=0 with v falling.
                            // Together they go anticlockwise round the square.
                            dom.Uv[si][k] = leg == 0 ? new Vec2(t, 0)
                                          : leg == 1 ? new Vec2(1, t)
                                          : leg == 2 ? new Vec2(1 - t, 1)
                                          : new Vec2(0, 1 - t);
                        }
                        before += dom.Length[si];
                    }
                }
                dom.Scale = longest;

                // Corners given outright also give each axis its own extent.
                if (o.CornersAt != null)
                {
                    // Opposite legs are averaged. Sides 10, 4, 8 and 6 give ExtU 9, ExtV 5 and
                    // Scale 9.
                    dom.ExtU = (side[0] + side[2]) / 2;
                    dom.ExtV = Math.Max((side[1] + side[3]) / 2, 1e-6);
                    dom.Scale = Math.Max(dom.ExtU, dom.ExtV);
                }

                dom.Square = true;
                dom.Kind = "four-sided (untrimmed)";
                AlignSeams(spans, dom, o);
                return dom;
            }

            // Plane coordinates of each sample: its offset from the centroid dotted with e1 and
            // with e2.
            var flat = spans.Select(s => s.Samples.Select(
                x => new Vec2((x.Point - c).Dot(e1), (x.Point - c).Dot(e2))).ToArray()).ToArray();

            // The plane projection joined into one loop, used by the self-crossing test. The
            // developed layout is tried first and is refused if any span is Free or uses a Guide
            // reference.
            var raw = Loop(flat);

            // The developed-boundary layout, when switched on, is tried ahead of the
            // self-crossing test below.
            if (developed >= 0 && Developed && !spans.Any(sp =>
                    sp.Continuity == AfsContinuity.Free || sp.Reference == AfsReference.Guide) &&
                (developed > 0 ||
                 PlaneFolds(spans, flat)) &&
                DevelopedLayout(spans, dom) is Vec2[][] unfolded)
            {
                flat = unfolded;
                dom.Kind = "developed boundary";
                dom.Developed = true;
            }
            else if (developed > 0) return null;
            else if (SelfCrosses(raw))
            {
                // No single plane holds this loop. The points are laid out by chord length
                // around a circle: the distance between two consecutive points on the
                // surface becomes the angle separating them.
                double total = 0;
                // len[i] is the running chord length at the i-th sample over all spans in order.
                // Consecutive coincident samples add nothing and so share an angle.
                var len = new List<double>();
                Vec3? prev = null;
                foreach (var s in spans)
                {
                    foreach (var x in s.Samples)
                    {
                        if (prev != null) total += (x.Point - prev.Value).Length;
                        len.Add(total);
                        prev = x.Point;
                    }
                }
                // The closing gap from the last sample back to the first completes the perimeter.
                total += (pts[0] - pts[pts.Count - 1]).Length;
                // This radius makes the circumference equal the perimeter, so arc on the circle
                // equals chord length. A perimeter of 20 gives r ≈ 3.18, and a sample at 5 sits at
                // a quarter turn.
                double r = total / (2 * Math.PI);
                int k = 0;
                // k is shared by the lambda and advances in the same span-then-sample order that
                // filled len. The ToArray calls run it at once, so each sample gets its own
                // distance.
                flat = spans.Select(s => s.Samples.Select(
                    _ => { double t = len[k++]; return new Vec2(r * Math.Cos(2 * Math.PI * t / total),
                                                                r * Math.Sin(2 * Math.PI * t / total)); }).ToArray()).ToArray();
                dom.Kind = "circle by chord length";
            }
            else
            {
                dom.Kind = "best-fit plane";
                dom.Planar = true;
            }

            Place(dom, flat, o);
            return dom;
        }

        // A loop with an inner boundary: u runs round the outer boundary, v is 0 on the
        // outer and 1 on the inner.
        static Dom RingDomain(IList<AfsSpan> spans)
        {
            // The ring path fills Uv itself and does not call Place.
            var d = new Dom { Ring = true, Square = true, Kind = "ring (two halves)" };
            var pts = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            d.Centre = new Vec3(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            d.Arc = spans.Select(s =>
            {
                var a = new double[s.Samples.Count];
                for (int k = 1; k < a.Length; k++) a[k] = a[k - 1] + (s.Samples[k].Point - s.Samples[k - 1].Point).Length;
                return a;
            }).ToArray();
            d.Length = d.Arc.Select(a => a.Length == 0 ? 0.0 : a[a.Length - 1]).ToArray();
            d.LoopLength = d.Length.Sum();
            d.Uv = spans.Select(s => new Vec2[s.Samples.Count]).ToArray();

            // A loop's samples in order with their span, index, point and share of the loop's
            // length (the closing chord included).
            List<(int loop, int idx, Vec3 p, double s)> RingRun(IList<AfsSpan> sps, int loop)
            {
                var w = new List<(int loop, int idx, Vec3 p, double s)>();
                double len = 0; Vec3? lastP = null;
                for (int i = 0; i < sps.Count; i++)
                {
                    if (sps[i].Loop != loop) continue;
                    for (int j = 0; j < sps[i].Samples.Count; j++)
                    {
                        Vec3 p = sps[i].Samples[j].Point;
                        if (lastP != null) len += (p - lastP.Value).Length;
                        w.Add((i, j, p, len)); lastP = p;
                    }
                }
                double total = len + (w.Count > 1 ? (w[0].p - w[w.Count - 1].p).Length : 0);
                return w.Select(x => (x.loop, x.idx, x.p, total > 0 ? x.s / total : 0)).ToList();
            }
            // One anchor on the outer boundary and one on the inner.
            var outer = RingRun(spans, 0);
            // From the uses below, Item1 and Item2 index a sample, Item3 is its point and Item4 is
            // the outer parameter stored as u.
            var inner = RingRun(spans, 1);
            Vec3 A = MeanPoint(outer), B = MeanPoint(inner);
            // The plane axes for the ring come from the outer boundary alone.
            PlaneAxes(outer.Select(x => x.Item3).ToList(), A, out var e1, out var e2);
            // A run in the ring's plane about c, scaled to a root-mean-square radius of 1.
            List<Vec2> RingFlat(List<(int loop, int idx, Vec3 p, double s)> w, Vec3 c)
            {
                var q = w.Select(x => new Vec2((x.p - c).Dot(e1), (x.p - c).Dot(e2))).ToList();
                double rms = Math.Sqrt(q.Average(v => v.X * v.X + v.Y * v.Y));
                return q.Select(v => v * (1.0 / Math.Max(rms, 1e-12))).ToList();
            }
            var fo = RingFlat(outer, A); var fi = RingFlat(inner, B);
            bool sameSense = Math.Sign(Area(fo)) == Math.Sign(Area(fi));
            // The inner parameter runs the outer loop's way round; a reversed 1 maps back to 0.
            double InnerParameter((int loop, int idx, Vec3 p, double s) x) => sameSense ? x.s : (1 - x.s) % 1;
            var sig = inner.Select(InnerParameter).ToArray();
            var to = outer.Select(x => x.Item4).ToArray();
            Vec2 InnerVertex(int k) => NearestOnCycle(fi, sig, k / 128.0);
            Vec2 OuterVertex(int k) => NearestOnCycle(fo, to, k / 720.0);
            var fiVerts = Enumerable.Range(0, 128).Select(InnerVertex).ToArray();
            var foVerts = Enumerable.Range(0, 720).Select(OuterVertex).ToArray();
            // Turn the inner boundary round until it lies closest to the outer one.
            double phi = 0, worst = double.MaxValue;
            // Tries 720 rotations. Inner vertex k is matched to outer vertex s + k·720/128 with
            // integer division (k=1 gives 5, k=2 gives 11), and the rotation with the least summed
            // distance sets phi in [0, 1).
            for (int s = 0; s < 720; s++)
            {
                double acc = 0;
                for (int k = 0; k < 128; k++)
                    acc += (fiVerts[k] - foVerts[(s + k * 720 / 128) % 720]).Length;
                if (acc < worst) { worst = acc; phi = s / 720.0; }
            }
            // Outer samples keep their own parameter as u and sit on v = 0.
            foreach (var x in outer) d.Uv[x.Item1][x.Item2] = new Vec2(x.Item4, 0);
            for (int i = 0; i < inner.Count; i++)
            {
                double u = sig[i] - phi;
                // Wraps u into [0, 1). A parameter of 0.1 with phi 0.25 gives -0.15, which becomes
                // 0.85.
                u -= Math.Floor(u);
                d.Uv[inner[i].Item1][inner[i].Item2] = new Vec2(u, 1);
            }
            double extU = 0, extV = 0;
            for (int v = 0; v < spans.Count; v++)
            {
                // extU collects the outer perimeter and extV the inner one, and ExtU below is
                // their mean.
                if (spans[v].Loop == 0) extU += d.Length[v]; else extV += d.Length[v];
            }
            // V extent along the mean distance between the two runs
            double wv = 0;
            for (int i = 0; i < 128; i++)
            {
                double u = i / 128.0;
                // Parameter distance is taken round the period, so 0.95 and 0.02 are 0.07 apart.
                var a = outer.OrderBy(x => Math.Min(Math.Abs(x.Item4 - u), 1 - Math.Abs(x.Item4 - u))).First().Item3;
                (Vec3, double) InnerPointAt((int loop, int idx, Vec3 p, double s) x, int k) => (x.p, d.Uv[x.loop][x.idx].X);
                var b = inner.Select(InnerPointAt)
                             .OrderBy(q => Math.Min(Math.Abs(q.Item2 - u), 1 - Math.Abs(q.Item2 - u))).First().Item1;
                wv += (a - b).Length / 128.0;
            }
            // ExtV is the mean gap between the boundaries, floored at 1e-6 so it never reaches
            // zero.
            d.ExtU = (extU + extV) / 2; d.ExtV = Math.Max(wv, 1e-6); d.Scale = Math.Max(d.ExtU, d.ExtV);
            d.E1 = e1; d.E2 = e2;
            return d;
        }

        static double[] PeriodicKnots(int n)
        {
            // Uniform breakpoints 0, 1/n, …, 1 over one period.
            return PeriodicKnots(Enumerable.Range(0, n + 1).Select(i => (double)i / n).ToList());
        }

        // A periodic knot vector from the parameters t over one period, wrapped five
        // knots beyond either end.
        static double[] PeriodicKnots(IList<double> t)
        {
            int n = t.Count - 1;
            // n intervals plus five wrapped knots each side gives n + 11 knots.
            var k = new double[n + 10 + 1];
            for (int i = 0; i < k.Length; i++)
            {
                int j = i - 5;
                // Knots outside the period copy the matching breakpoint shifted by whole periods
                // of 1, so t[n] is never read and is taken as t[0] + 1. With uniform n = 4, the
                // vector runs from -1.25 to 2.25 in steps of 0.25.
                int wrap = (int)Math.Floor((double)j / n);
                k[i] = t[j - wrap * n] + wrap;
            }
            return k;
        }

        // Refine a periodic knot vector around the failing parameters: knots are inserted
        // mid-way into the spans the failing parameters fall in, busiest first, capped so
        // the control point count stays within maxControl
        static double[] RefinePeriodic(double[] knots, IEnumerable<double> failing, int maxControl)
        {
            // Inverts the length rule of PeriodicKnots, so n is the interval count of one period.
            int n = knots.Length - 10 - 1; // control point count
            // Recovers the breakpoints of one period, end included, from behind the five leading
            // wrapped knots.
            var t = Enumerable.Range(0, n + 1).Select(i => knots[5 + i]).ToList();
            var who = new Dictionary<int, int>(); // span index -> failing parameters falling in it
            foreach (var q in failing)
            {
                // Folds each failing parameter into [0, 1), so 1.3 counts as 0.3.
                double x = q - Math.Floor(q);
                // Finds the last breakpoint at or below x and clamps it to a real interval.
                int sp = Math.Max(0, Math.Min(n - 1, t.FindLastIndex(y => y <= x)));
                who[sp] = who.TryGetValue(sp, out var c) ? c + 1 : 1;
            }
            // Intervals narrower than 1e-4 are not split. At most maxControl − n are split, so the
            // new n stays within maxControl, and none are split if n already exceeds it.
            var grow = who.OrderByDescending(kv => kv.Value).Select(kv => kv.Key)
                          .Where(sp => t[sp + 1] - t[sp] > 1e-4).Take(Math.Max(0, maxControl - n)).ToHashSet();
            // With nothing to split, the same array instance is returned.
            if (grow.Count == 0) return knots;
            var v = new List<double>();
            for (int i = 0; i <= n; i++)
            {
                v.Add(t[i]);
                // Adds the midpoint of each chosen interval. For breakpoints 0, .25, .5, .75, 1,
                // failures at 0.3, 0.4 and 0.9, and room for one knot, 0.375 is inserted.
                if (grow.Contains(i)) v.Add((t[i] + t[i + 1]) / 2);
            }
            return PeriodicKnots(v);
        }

        /// <summary>
        /// Steps to the next span of the same loop, wrapping within that loop. This assumes each
        /// loop's spans are contiguous.
        /// </summary>
        static int Next(IList<AfsSpan> spans, int i)
        {
            int n = (i + 1) % spans.Count;
            if (spans[n].Loop == spans[i].Loop) return n;
            // Past the loop's last span, it walks back to its first. For loops [0,0,0,1,1],
            // Next(2) is 0 and Next(4) is 3.
            int j = i; while (j > 0 && spans[j - 1].Loop == spans[i].Loop) j--;
            return j;
        }

        static int Prev(IList<AfsSpan> spans, int i)
        {
            int n = (i - 1 + spans.Count) % spans.Count;
            if (spans[n].Loop == spans[i].Loop) return n;
            // Before the loop's first span, it walks forward to its last. For loops [0,0,0,1,1],
            // Prev(3) is 4.
            int j = i; while (j < spans.Count - 1 && spans[j + 1].Loop == spans[i].Loop) j++;
            return j;
        }

        /// <summary>
        /// For a ring both directions point into the band between v = 0 and v = 1.
        /// </summary>
        static Vec2 DirUv(IList<AfsSpan> spans, Dom dom, int si, int k) => dom.Ring
            ? new Vec2(0, spans[si].Loop == 0 ? 1 : -1)   // up the outer, down the inner: one sweep
            : InwardUv(dom.Uv[si], k, dom.Alpha, dom.Beta);

        // Keep all of the layouts the same way round, and describe where the boundary landed.
        static void Place(Dom d, Vec2[][] flat, AfsOptions o)
        {
            // A negative area means clockwise. Negating Y together with E2 keeps Y equal to the
            // offset dotted with E2, so the 2D and 3D frames stay consistent.
            if (Area(Loop(flat)) < 0)
            {
                d.E2 = -d.E2;
                flat = flat.Select(a => a.Select(v => new Vec2(v.X, -v.Y)).ToArray()).ToArray();
            }

            var all = flat.SelectMany(a => a).ToList();
            double mnX = all.Min(v => v.X), mxX = all.Max(v => v.X),
                   mnY = all.Min(v => v.Y), mxY = all.Max(v => v.Y);
            // The margin is added on both sides of the larger box side.
            double span = Math.Max(mxX - mnX, mxY - mnY) * (1 + 2 * o.Margin);
            // Per-axis extents (opt-in) give inputs their own scale on each axis; when off,
            // both axes share the span-based extent.
            double extU = Anisotropic ? Math.Max((mxX - mnX) * (1 + 2 * o.Margin), 1e-12) : span;
            double extV = Anisotropic ? Math.Max((mxY - mnY) * (1 + 2 * o.Margin), 1e-12) : span;
            var mid = new Vec2((mnX + mxX) / 2, (mnY + mxY) / 2);

            d.Scale = span;
            d.ExtU = extU; d.ExtV = extV;
            d.Mid = mid;
            // Centres the box on 0.5. A 10 by 4 box with margin 0.1 gives span 12, so u covers
            // about 0.083 to 0.917 and v about 0.333 to 0.667.
            d.Uv = flat.Select(a => a.Select(v => new Vec2(
                0.5 + (v.X - mid.X) / extU, 0.5 + (v.Y - mid.Y) / extV)).ToArray()).ToArray();
        }

        // Lay the surface itself out flat rather than only its boundary: two triangles per
        // cell of a grid laid over the parameter domain, unfolded by MeshFlattener.Build.
        // Returns null when that cannot be done cleanly.
        static Dom Flattened(IList<AfsSpan> spans, AfsOptions o, Dom first, NurbsSurface s)
        {
            // Uses the first fit's parameter boundary to choose which grid points to keep.
            var border = Loop(first.Uv);
            // Twice the grid step of 1/48, so points just outside the boundary still add cells.
            double keep = 1.0 / 24;

            // Only grid points inside the boundary, or close to it, are kept.
            const int size = 48;
            var keepM = new bool[size + 1, size + 1];
            var pt = new Vec3[size + 1, size + 1];
            for (int i = 0; i <= size; i++) for (int j = 0; j <= size; j++)
            {
                var u = new Vec2(i / (double)size, j / (double)size);
                // Only kept points are evaluated on the surface. The others stay at their default
                // value.
                keepM[i, j] = Inside(border, u) || DistanceToLoop(border, u) < keep;
                if (keepM[i, j]) pt[i, j] = s.Point(u.X, u.Y);
            }

            var tri = new List<double>();
            // A triangle of kept grid points, each corner's point in turn.
            void AddTriangle(int i0, int j0, int i1, int j1, int i2, int j2)
            {
                if (!keepM[i0, j0] || !keepM[i1, j1] || !keepM[i2, j2]) return;
                foreach (var p in new[] { pt[i0, j0], pt[i1, j1], pt[i2, j2] }) { tri.Add(p.X); tri.Add(p.Y); tri.Add(p.Z); }
            }
            for (int i = 0; i < size; i++) for (int j = 0; j < size; j++)
            {
                AddTriangle(i, j, i + 1, j, i + 1, j + 1);
                AddTriangle(i, j, i + 1, j + 1, i, j + 1);
            }
            // Gives up when no triangle was collected.
            if (tri.Count == 0) return null;

            FlatMesh mesh;
            try
            {
                // Any exception from the flattener means no flattened layout, not a failure of the
                // caller.
                mesh = MeshFlattener.Build(new[] { tri.ToArray() });
            }
            catch
            {
                return null;
            }
            // Folded triangles or overlap above 0.001 rule the layout out.
            if (mesh.Folded > 0 || mesh.Overlap > 0.001) return null;

            // A span's samples unfolded onto the flat mesh, in metres.
            Vec2[] FlatSpan(AfsSpan sp) => sp.Samples.Select(x => mesh.Unfold(x.Point, out _, out _) * 0.001).ToArray();
            var flat = spans.Select(FlatSpan).ToArray();

            // Turn the layout onto its principal axes.
            {
                var q = flat.SelectMany(a => a).ToList();
                double cx = q.Average(p => p.X), cy = q.Average(p => p.Y);
                double sxx = 0, sxy = 0, syy = 0;
                foreach (var p in q)
                {
                    double a = p.X - cx, b = p.Y - cy;
                    sxx += a * a; sxy += a * b; syy += b * b;
                }
                // The major-axis angle of the point spread. Points on y = x give sxx = syy = sxy,
                // so g = π/4, and rotating by −g lays them along X.
                double g = 0.5 * Math.Atan2(2 * sxy, sxx - syy);
                double ca = Math.Cos(g), sa = Math.Sin(g);
                flat = flat.Select(a => a.Select(p => new Vec2(
                    ca * (p.X - cx) + sa * (p.Y - cy),
                    -sa * (p.X - cx) + ca * (p.Y - cy))).ToArray()).ToArray();
            }
            // A crossing boundary after unfolding rejects the layout.
            if (SelfCrosses(Loop(flat))) return null;

            // Arc lengths and frame come from the first domain. Only the flat shape and the
            // stretch in Kind are new, and P1 prints the distortion as a percentage with one
            // decimal.
            var d = new Dom {
                Centre = first.Centre, E1 = first.E1, E2 = first.E2,
                Arc = first.Arc, Length = first.Length, LoopLength = first.LoopLength,
                Kind = $"flattened (stretch {mesh.Distortion:P1})" };
            Place(d, flat, o);
            return d;
        }

        // The up direction at a boundary sample: the tangent crossed with the inward
        // direction, or else the loop normal made square to the tangent.
        static Vec3 UpAt(AfsSpan sp, AfsSample x, Vec3 loopNormal)
        {
            // A free or tangent span gives no inward direction to use: lift it level with the loop
            if (sp.Continuity != AfsContinuity.Free && sp.Continuity != AfsContinuity.G0
                && x.Inward.Dot(x.Inward) > 0.25)
            {
                // Used only when the inward vector is longer than 0.5, since its squared length
                // exceeds 0.25.
                var n = x.Tangent.Cross(x.Inward);
                if (n.Dot(n) > 1e-12) return n.Normalized();
            }
            // For a unit tangent this removes the tangent component of the loop normal. If the two
            // are parallel, the loop normal itself is returned.
            var r = loopNormal - x.Tangent * loopNormal.Dot(x.Tangent);
            return r.Dot(r) > 1e-12 ? r.Normalized() : loopNormal;
        }

        // The mean normal of the whole boundary, from the cross products about its centre.
        static Vec3 LoopNormal(IList<AfsSpan> spans)
        {
            var pts = spans.SelectMany(s => s.Samples.Select(x => x.Point)).ToList();
            var c = new Vec3(pts.Average(q => q.X), pts.Average(q => q.Y), pts.Average(q => q.Z));
            var n = new Vec3(0, 0, 0);
            // The summed cross products about the centroid follow the loop's winding by the
            // right-hand rule, and the wrap-around term closes the loop.
            for (int k = 0; k < pts.Count; k++)
                n += (pts[k] - c).Cross(pts[(k + 1) % pts.Count] - c);
            // Collinear or coincident points give a zero sum, and then Z is used.
            return n.Dot(n) > 0 ? n.Normalized() : Vec3.UnitZ;
        }

        // The signed angle from a to b, seen along up.
        static double TurnAbout(Vec3 a, Vec3 b, Vec3 up)
        {
            // The result lies in (−π, π] and is positive for right-handed rotation about up. From
            // X to Y is +π/2 about Z and −π/2 about −Z.
            return Math.Atan2(a.Cross(b).Dot(up), a.Dot(b));
        }
    }

}
