using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A regular polygon whose sides are straight chords or circle arcs bulging out or in, with
    /// optional rounding at the corners. Fields are set freely; Problem tells whether they form a
    /// shape, and Build returns null when they do not.
    /// </summary>
    public sealed class ArcPolygon
    {
        public const int MaxSides = 60;

        public ArcSide Side;
        public int Sides = 4;
        public double SideLength = 35.0;
        public double SideRadius = 35.0;
        public double CornerRadius;
        public Vec2 Center;
        public double RotationDeg;

        // ---- derived shape -------------------------------------------------

        private double Alpha => Math.PI / Sides;

        /// <summary>
        /// Chord length over twice the sine of half the central angle: 4 sides of 35 mm give 35 /
        /// (2 · sin 45°) ≈ 24.75 mm.
        /// </summary>
        public double Circumradius => SideLength / (2 * Math.Sin(Alpha));
        public double Apothem => Circumradius * Math.Cos(Alpha);

        // Distance from the side circle's centre to the chord.
        private double H => Math.Sqrt(Math.Max(0, SideRadius * SideRadius - SideLength * SideLength / 4));
        /// <summary>
        /// Sagitta of the side arc, signed: positive bulges away from the centre, negative dips
        /// toward it. A 35 mm side on a 35 mm radius gives H ≈ 30.31 and a rise of ≈ 4.69 mm.
        /// </summary>
        public double Rise => Side == ArcSide.Straight
            ? 0.0 : (Side == ArcSide.Outward ? 1.0 : -1.0) * (SideRadius - H);

        // Distance from the centre to the side circle's centre.
        private double SideCenter => Side == ArcSide.Outward ? Apothem - H : Apothem + H;

        // The edge's middle: a straight side's distance from the centre,
        // a curved side's lowest point.
        public double Inradius => Apothem + Rise;

        /// <summary>
        /// The angle at a corner between the two sides.
        /// </summary>
        public double CornerAngleDeg
        {
            get
            {
                // The chord-to-chord corner angle of the regular polygon; each curved side then
                // adds or removes the angle its arc makes with its chord at the corner.
                var phi = Math.PI - 2 * Alpha;   // between the chords
                if (Side != ArcSide.Straight)
                    phi += (Side == ArcSide.Outward ? 2 : -2)
                        * Math.Asin(Math.Min(1.0, SideLength / (2 * SideRadius)));
                return phi * 180.0 / Math.PI;
            }
        }

        // ---- geometry ------------------------------------------------------

        /// <summary>Direction angle of corner k, radians. Corner 0 points straight up
        /// at the default rotation.</summary>
        private double Phi(int k) => RotationDeg * Math.PI / 180 - Math.PI / 2 + Alpha + 2 * Alpha * k;

        private static Vec2 Dir(double a) => new Vec2(Math.Cos(a), Math.Sin(a));

        /// <summary>The corners of the polygon before rounding: the circumcircle
        /// vertices.</summary>
        public Vec2[] Corners()
        {
            var c = new Vec2[Sides];
            for (int k = 0; k < Sides; k++)
                c[k] = Center + Dir(Phi(k)) * Circumradius;
            return c;
        }

        /// <summary>Centre of side k's circle.</summary>
        public Vec2 SideArcCenter(int k) => Center + Dir(Phi(k) + Alpha) * SideCenter;

        /// <summary>An outward circle tight enough that neighbouring sides meet
        /// in a reflex corner; the rounding then fills that notch.</summary>
        public bool NotchCorners => Side == ArcSide.Outward
            && Sides >= 2 && SideRadius > 0
            && SideLength / (2 * SideRadius) > Math.Sin(Alpha) + 1e-9;

        // ---- validation ----------------------------------------------------

        /// <summary>What stops the shape from rebuilding; null when it is valid.</summary>
        public string Problem()
        {
            // Two sides are only allowed as a pair of outward arcs, a lens; the checks below
            // reject the other two-sided cases.
            if (Sides < 2 || Sides > MaxSides)
                return $"Sides: 2 … {MaxSides}.";
            // Written as a negated comparison so NaN also fails.
            if (!(SideLength > 1e-6) || double.IsInfinity(SideLength))
                return "Side length must be above 0.";
            if (Side == ArcSide.Straight)
            {
                if (Sides < 3)
                    return "Two sides need curved sides.";
            }
            else
            {
                // A circle narrower than half the chord cannot span it. The 1e-9 slack lets a
                // semicircle through despite rounding, and the negated comparison also rejects
                // NaN.
                if (!(SideRadius >= SideLength / 2 - 1e-9) || double.IsInfinity(SideRadius))
                    return $"Side radius: at least {SideLength / 2:0.###} mm.";
                if (Side == ArcSide.Inward)
                {
                    if (Sides < 3)
                        return "Two sides can only curve outward.";
                    // An inward arc tilts each side toward the centre at the corner; under 1° the
                    // two sides have closed on each other.
                    if (CornerAngleDeg < 1.0)
                        return $"Sides meet early: radius above "
                            + $"{MinInwardRadius():0.##} mm.";
                }
            }

            if (CornerRadius < 0)
                return "Corner radius: 0 or more.";
            if (CornerRadius > 0)
            {
                var max = MaxCornerRadius();
                // A zero bound means no rounding of any size fits at the corner, so any requested
                // radius is refused rather than clipped.
                if (!(max > 1e-9))
                    return "No rounding: the sides meet smoothly.";
                if (CornerRadius >= max)
                    return $"Corner radius: below {max:0.###} mm.";
            }
            return null;
        }

        // ---- editing -------------------------------------------------------

        /// <summary>Moves a corner to the given point: size and rotation follow,
        /// the curve and the rounding keep their share of the side. The rotation
        /// snaps to the upright within snapDeg degrees.</summary>
        public bool SetCorner(Vec2 corner, double snapDeg = 3.0)
        {
            var v = corner - Center;
            if (Sides < 2 || v.Length < 1e-6)
                return false;
            // Rise and rounding are stored as shares of the side so that dragging a corner scales
            // the whole shape rather than keeping absolute millimetres.
            double riseShare = SideLength > 0 ? Rise / SideLength : 0;
            double cornerShare = SideLength > 0 ? CornerRadius / SideLength : 0;
            double step = 360.0 / Sides;
            // Rotation that puts corner 0 on the dragged point; Phi subtracts 90° and adds half a
            // step, so both are undone here.
            double rot = Math.Atan2(v.Y, v.X) * 180.0 / Math.PI + 90.0 - 180.0 / Sides;
            // Reduce to the nearest symmetric rotation, −step/2 … step/2, since turning by one
            // step gives the same shape.
            rot -= Math.Round(rot / step) * step;
            if (Math.Abs(rot) <= snapDeg)
                rot = 0;
            RotationDeg = rot;
            SideLength = 2 * v.Length * Math.Sin(Alpha);
            SetRise(riseShare * SideLength);
            CornerRadius = cornerShare * SideLength;
            // The rescaled rounding may no longer fit; it is held to 98% of the bound so Problem,
            // which wants it strictly below, still passes.
            if (CornerRadius > 0)
            {
                var max = MaxCornerRadius();
                if (!(max > 0))
                    CornerRadius = 0;
                else if (CornerRadius > max * 0.98)
                    CornerRadius = max * 0.98;
            }
            return true;
        }

        /// <summary>Curves the sides so their middle passes through the given
        /// point; close to the chord the sides go straight.</summary>
        public void SetCurve(Vec2 through, double straightShare = 0.015)
        {
            double rise = (through - Center).Length - Apothem;
            // Two sides are never straightened: a lens needs its curve.
            if (Sides > 2 && Math.Abs(rise) < straightShare * SideLength)
                rise = 0;
            SetRise(rise);
        }

        /// <summary>Sets the sides' rise from their chord, mm: above 0 curves
        /// outward, below 0 inward, 0 straight. The rise is held to what the
        /// shape allows.</summary>
        public void SetRise(double rise)
        {
            double len = SideLength;
            if (!(len > 0))
                return;
            // A two-sided shape must bulge outward; the rise is lifted to at least 2% of the side.
            if (Sides < 3 && rise < 0.02 * len)
                rise = 0.02 * len;
            if (rise == 0 || double.IsNaN(rise))
            {
                Side = ArcSide.Straight;
                return;
            }
            if (rise > 0)
            {
                // A rise of half the side is a semicircle, the most an arc that fits this radius
                // rule allows.
                rise = Math.Min(rise, len / 2);
                Side = ArcSide.Outward;
            }
            else
            {
                // Keep the corners at least 5° open.
                double half = Math.PI / 2 - Alpha - 5 * Math.PI / 180;
                if (half <= 0.01)
                {
                    Side = ArcSide.Straight;
                    return;
                }
                // The smallest inward radius that still keeps the corner 5° open, found from the
                // half-angle: the arc leaves its chord at no more than that angle.
                double minRadius = len / (2 * Math.Sin(half));
                double maxDepth = minRadius - Math.Sqrt(minRadius * minRadius - len * len / 4);
                rise = Math.Max(rise, -maxDepth);
                Side = ArcSide.Inward;
            }
            double depth = Math.Abs(rise);
            // Radius from chord and sagitta: r = (h² + L²/4) / 2h; a 35 mm side with a 5 mm dip
            // gives ≈ 33.13 mm.
            SideRadius = (depth * depth + len * len / 4) / (2 * depth);
        }

        /// <summary>The smallest inward-circle radius that still reaches to the corner.</summary>
        private double MinInwardRadius()
            => SideLength / (2 * Math.Sin(Math.PI / 2 - Alpha));

        // ---- rounding picks ------------------------------------------------

        /// <summary>Where corner k's rounding sits: a switch point in one side and a
        /// point in the next, and the circle's centre. False when the rounding
        /// cannot be drawn.</summary>
        private bool Rounding(double r, int k, out Vec2 f, out Vec2 touchNext, out Vec2 touchPrev)
        {
            touchPrev = touchNext = f = new Vec2();
            double a = Math.Cos(Alpha);
            Vec2 s = Dir(Phi(k));
            Vec2 dl = Dir(Phi(k) + Alpha), dr = Dir(Phi(k) - Alpha);

            if (Side == ArcSide.Straight)
            {
                // A circle of radius r touching two lines at the corner sits on the bisector at
                // distance (apothem − r)/cos α from the centre.
                double x = (Apothem - r) / a;
                if (x < 0) return false;
                f = Center + s * x;
                touchNext = f + dl * r;
                touchPrev = f + dr * r;
                return true;
            }

            // Round against each curved side's circle.
            double R = SideCenter, Rs = SideRadius;
            double sin = Math.Sin(Alpha);
            // The rounding circle is tangent to the side circle inside it for an ordinary outward
            // corner, and outside it for inward sides or a notch, which the rounding fills from
            // outside.
            double Ds = Side == ArcSide.Outward && !NotchCorners ? Rs - r : Rs + r;
            double d2 = Ds * Ds - R * R * sin * sin;
            if (Ds <= 0 || d2 < 0) return false;
            // Law of cosines along the corner's bisector: the rounding centre lies where distance
            // Ds from the side circle's centre meets that bisector.
            double x2 = Side == ArcSide.Outward
                ? R * a + Math.Sqrt(d2) : R * a - Math.Sqrt(d2);
            f = Center + s * x2;
            var ml = Center + dl * R;
            var mr = Center + dr * R;
            touchNext = ml + (f - ml).Normalized() * Rs;
            touchPrev = mr + (f - mr).Normalized() * Rs;
            return true;
        }

        /// <summary>True when a rounding of radius r sits inside one corner and
        /// reaches to both neighbouring sides.</summary>
        private bool RoundingFits(double r)
        {
            // Only corner 0 is tested; every corner is the same by symmetry.
            if (!Rounding(r, 0, out var f, out var touchNext, out _))
                return false;

            var corner = Center + Dir(Phi(0)) * Circumradius;
            var toCentre = Center + Dir(Phi(1)) * Circumradius - corner;
            // The touch point must stay within the first half of the edge toward the next corner,
            // or the roundings of neighbouring corners would overlap.
            double t = ((touchNext.X - corner.X) * toCentre.X
                + (touchNext.Y - corner.Y) * toCentre.Y)
                / (toCentre.X * toCentre.X + toCentre.Y * toCentre.Y);
            // The rounding centre must lie on the corner's side of the polygon centre, not past
            // it.
            double depth = (f.X - Center.X) * Math.Cos(Phi(0))
                + (f.Y - Center.Y) * Math.Sin(Phi(0));
            return t > 0 && t < 0.5 && depth > -1e-12;
        }

        /// <summary>How much corner rounding the shape allows, in mm. 0 when the
        /// sides meet smoothly.</summary>
        public double MaxCornerRadius()
        {
            if (Sides < 2 || !(SideLength > 0)) return 0;
            if (Side != ArcSide.Straight && !(SideRadius >= SideLength / 2 - 1e-9))
                return 0;
            double low = 0;
            // Generous upper bounds for the bisection: each must be large enough to fail, so the
            // search closes in on the true limit from both ends.
            double high = NotchCorners ? 5 * SideLength
                : (Side == ArcSide.Inward ? Circumradius * 4
                   : Circumradius + Math.Abs(Rise) + SideLength);
            // If even a tiny rounding fails, the sides meet with no corner to round.
            if (!RoundingFits(SideLength * 0.0001))
                return 0;
            // 80 halvings take the bracket far below any useful millimetre precision.
            for (int i = 0; i < 80; i++)
            {
                double mid = (low + high) / 2;
                if (RoundingFits(mid)) low = mid; else high = mid;
            }
            return low;
        }

        // ---- the drawing ---------------------------------------------------

        /// <summary>The drawing: for each corner its rounding, when there is one,
        /// then the side running on to the next corner. Null when the shape is
        /// not valid.</summary>
        public List<ArcPolygonPiece> Build()
        {
            if (Problem() != null) return null;
            int n = Sides;
            var corners = Corners();
            var touchNext = new Vec2[n]; // switch point at corner k's next end
            var touchPrev = new Vec2[n]; // and at its prev end
            var rr = new Vec2[n];
            bool rounded = CornerRadius > 0;
            for (int k = 0; k < n; k++)
            {
                // Rounding's false result is ignored here; Build is reached only after Problem has
                // checked the radius against MaxCornerRadius.
                if (rounded) Rounding(CornerRadius, k, out rr[k], out touchNext[k], out touchPrev[k]);
                else touchNext[k] = touchPrev[k] = corners[k];
            }

            var pieces = new List<ArcPolygonPiece>();
            for (int k = 0; k < n; k++)
            {
                int next = (k + 1) % n;
                if (rounded)
                    pieces.Add(new ArcPolygonPiece
                    {
                        Corner = true, Index = k, Start = touchPrev[k], End = touchNext[k],
                        Center = rr[k], Radius = CornerRadius,
                        Ccw = !NotchCorners
                    });
                var piece = new ArcPolygonPiece
                {
                    Index = k, Start = touchNext[k], End = touchPrev[next],
                };
                if (Side == ArcSide.Straight) piece.Line = true;
                else
                {
                    piece.Center = SideArcCenter(k);
                    piece.Radius = SideRadius;
                    piece.Ccw = Side == ArcSide.Outward;
                }
                pieces.Add(piece);
            }
            return pieces;
        }

        /// <summary>The outline as a closed run of points, arcs cut into short chords
        /// so their error stays under tol mm.</summary>
        public Vec2[] Polyline(double chordTol = 0.01)
        {
            var pieces = Build();
            if (pieces == null) return new Vec2[0];
            var pts = new List<Vec2>();
            foreach (var p in pieces)
            {
                int steps = 1;
                if (!p.Line)
                {
                    // Largest arc step whose chord sags no more than chordTol: 2·acos(1 − tol/r).
                    // Radii under the tolerance are taken as the tolerance, so acos stays defined.
                    double maxAngle = 2 * Math.Acos(Math.Max(-1.0,
                        Math.Min(1.0, 1.0 - chordTol / Math.Max(p.Radius, chordTol))));
                    // At least 2 chords per arc, at most 720, and a floor on the step angle so a
                    // zero step cannot blow up the count.
                    steps = Math.Max(2, Math.Min(12 * 60,
                        (int)Math.Ceiling(p.Sweep / Math.Max(maxAngle, 1e-4))));
                }
                // Each piece adds its start point but not its end, which is the next piece's
                // start; the run closes back to the first point.
                for (int i = 0; i < steps; i++)
                    pts.Add(p.At(i / (double)steps));
            }
            return pts.ToArray();
        }

        /// <summary>The bounding box width and height, mm.</summary>
        public Vec2 Size()
        {
            // A tight tolerance so the box from chord points sits within half a micron of the true
            // arcs.
            var p = Polyline(0.0005);
            if (p.Length == 0) return new Vec2(0, 0);
            double minX = double.MaxValue, maxX = double.MinValue,
                minY = double.MaxValue, maxY = double.MinValue;
            foreach (var q in p)
            {
                if (q.X < minX) minX = q.X;
                if (q.X > maxX) maxX = q.X;
                if (q.Y < minY) minY = q.Y;
                if (q.Y > maxY) maxY = q.Y;
            }
            return new Vec2(maxX - minX, maxY - minY);
        }
    }
}
