using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    // =====================================================================
    //  In-model guide-curve blends: geometry model, chaining and settings.
    // =====================================================================

    // ---------------------- geometry model -------------------------------

    /// <summary>One guide segment, stored as 2D points in its drawing's
    /// coordinate frame.</summary>
    public sealed class BlendSegment
    {
        public BlendKind Kind;
        public Vec2[] Points;
        public Vec2 Center;          // Circle only
        public double Radius;        // Circle only
        public Vec2[] Fit;           // fitted points used for morphing
        public bool ClosedCurve;     // closed spline
        public (int body, int plane, int ent) Source;

        public Vec2 Start => Points[0];
        public bool IsClosed => Kind == BlendKind.Circle || ClosedCurve;

        /// <summary>Last point of an open segment / first point of a closed one.</summary>
        public Vec2 End
        {
            get { return IsClosed ? Points[0] : Points[Points.Length - 1]; }
        }

        public BlendSegment Reversed()
        {
            Vec2[] Rev(Vec2[] p)
            {
                if (p == null) return null;
                if (!IsClosed)
                    return Enumerable.Reverse(p).ToArray();
                // A closed segment keeps its seam point first and reverses the rest, so Start and
                // End stay on the same point and only the direction of travel flips.
                return new[] { p[0] }.Concat(p.Skip(1).Reverse()).ToArray();
            }
            // The shallow copy shares Center, Radius and Source with the original; only Points and
            // Fit get new arrays.
            var s = (BlendSegment)MemberwiseClone();
            s.Points = Rev(Points);
            s.Fit = Rev(Fit);
            return s;
        }

        /// <summary>Open polyline representation (closed segments repeat the first point).</summary>
        public Vec2[] Polyline => IsClosed ? Points.Concat(new[] { Points[0] }).ToArray() : Points;
    }

    /// <summary>An ordered (or closed loop) chain of segments.</summary>
    public sealed class BlendChain
    {
        public readonly List<BlendSegment> Segments = new List<BlendSegment>();
        public bool Closed;

        public Vec2[] Polyline()
        {
            var all = new List<Vec2>();
            foreach (var s in Segments)
            {
                var p = s.Polyline;
                // Each later segment drops its first point because it repeats the previous
                // segment's end, so shared joints appear once.
                all.AddRange(all.Count == 0 ? p : p.Skip(1));
            }
            return all.ToArray();
        }

        public Vec2 Centroid()
        {
            var pts = Polyline();
            // Averages polyline vertices, not arc length, so densely sampled segments pull the
            // centroid toward them; a chain with no points gives NaN from Average on an empty
            // sequence.
            return new Vec2(pts.Average(q => q.X), pts.Average(q => q.Y));
        }

        public BlendChain Reversed()
        {
            var c = new BlendChain { Closed = Closed };
            for (int i = Segments.Count - 1; i >= 0; i--) c.Segments.Add(Segments[i].Reversed());
            return c;
        }

        /// <summary>Rotate the start: segments are rotated so that segment k becomes the first.</summary>
        public BlendChain Rotated(int k)
        {
            var c = new BlendChain { Closed = Closed };
            int n = Segments.Count;
            // The double modulo keeps the index in range for negative k, e.g. n = 4, k = -1 gives
            // segment 3 first. An empty chain divides by zero here.
            for (int i = 0; i < n; i++) c.Segments.Add(Segments[((i + k) % n + n) % n]);
            return c;
        }

        /// <summary>
        /// Join a set of segments into chains: segments whose endpoints coincide
        /// link end-to-start. A chain only grows through a point shared by exactly
        /// two open segments; closed segments form their own chains.
        /// </summary>
        public static List<BlendChain> Join(IList<BlendSegment> segments, double tol = 0.0001)
        {
            bool Same(Vec2 a, Vec2 b) => (a - b).Length <= tol;
            var used = new bool[segments.Count];
            var chains = new List<BlendChain>();

            for (int s0 = 0; s0 < segments.Count; s0++)
            {
                if (used[s0]) continue;
                used[s0] = true;
                var chain = new BlendChain();
                chain.Segments.Add(segments[s0]);
                // Closed segments never join others and start their own closed chain.
                if (segments[s0].IsClosed) { chain.Closed = true; chains.Add(chain); continue; }

                // grow both ends while exactly one unused segment matches the open end
                for (int end = 0; end < 2; end++)
                {
                    // end 0 extends forward from chain end; end 1 extends backwards from chain start
                    while (true)
                    {
                        var link = end == 0 ? chain.Segments[chain.Segments.Count - 1].End : chain.Segments[0].Start;
                        // Counts every open segment touching the link, used ones included, so the
                        // segment already at this end is one of the two; a count of 2 means
                        // exactly one continuation, anything else is a junction or a dead end.
                        int count = segments.Count(s => !s.IsClosed && (Same(s.Start, link) || Same(s.End, link)));
                        if (count != 2) break; // junction or dead end
                        int found = -1;
                        bool rev = false;
                        for (int i = 0; i < segments.Count && found < 0; i++)
                        {
                            if (used[i] || segments[i].IsClosed) continue;
                            // Going forward a match on Start attaches as is and a match on End
                            // attaches reversed; going backward it is the other way round, so
                            // joined segments always run end to start.
                            if (end == 0 ? Same(segments[i].Start, link) : Same(segments[i].End, link)) { found = i; }
                            else if (end == 0 ? Same(segments[i].End, link) : Same(segments[i].Start, link)) { found = i; rev = true; }
                        }
                        if (found < 0) break;
                        used[found] = true;
                        var s = rev ? segments[found].Reversed() : segments[found];
                        if (end == 0) chain.Segments.Add(s);
                        else chain.Segments.Insert(0, s);
                    }
                }
                // A single open segment whose ends meet is not flagged closed, because only chains
                // of two or more segments are tested.
                chain.Closed = chain.Segments.Count > 1 && Same(chain.Segments[0].Start, chain.Segments[chain.Segments.Count - 1].End);
                chains.Add(chain);
            }
            return chains;
        }
    }

    // ---------------------- settings -------------------------------------

    public sealed class BlendSettings
    {
        public int Steps { get; set; } = 5;
        public double Distance { get; set; } = 5.0;
        public BlendSpacing Spacing { get; set; }
        public BlendEasing Easing { get; set; }
        public double EaseStrength { get; set; } = 2.0;
        public bool Reverse { get; set; } = false;
        public double StartShift { get; set; } = 0.0;   // move plane (non-symmetric)
        public bool ExactTypes { get; set; } = true;
        public bool LivePreview { get; set; } = true;

        /// <summary>Construction-line visibility in the model view.</summary>
        public bool Construction { get; set; }

        /// <summary>Fix the blend guides and the laps/bridges.</summary>
        public bool Fix { get; set; }

        /// <summary>
        /// Memberwise copy is enough because every setting is a value type.
        /// </summary>
        public BlendSettings Clone() => (BlendSettings)MemberwiseClone();
    }

    // ---------------------- construction (skeleton) entities -------------

    /// <summary>One guide curve exported to the model, in chain order.</summary>
    public sealed class BlendEntity
    {
        public BlendKind Kind;
        public Vec2[] Points;
        public Vec2 Center;
        public double Radius;
        public bool Ccw;
        public bool Closed;       // loop back to the start
    }
}
