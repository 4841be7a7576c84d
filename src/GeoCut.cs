using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Cuts facets along a margin line given by a depth function over the
    /// flat pattern: facets inside the line are kept whole, facets outside are
    /// dropped, and facets the line crosses are split into pieces that follow
    /// it, with walls along the line.
    /// </summary>
    public sealed class GeoCut
    {
        /// <summary>
        /// Maps a flat-pattern point to where the depth function is evaluated; every depth test
        /// goes through it first.
        /// </summary>
        private readonly Func<Vec2, Vec2> _warp;
        /// <summary>
        /// Positive inside the margin line, negative outside and zero on it, as read by Inside and
        /// Side.
        /// </summary>
        private readonly Func<Vec2, double> _depth;
        /// <summary>
        /// Parameter values used for every sampled acceptance test: Fits, Folds, Deepest,
        /// CutCurve.Check and the curve sampling in Fanned all read this one set, so changing it
        /// changes every test.
        /// </summary>
        private readonly double[] _check;

        // Samples taken along a facet side to decide inside, outside, or lying
        // along the line.
        private const int SideChecks = 24;

        /// <summary>
        /// Bit flags shared by all instances: 1 skips the fold test in Fits, 2 limits the
        /// five-point split to two ways and takes the first that fits, 4 turns off kink handling, 8
        /// stops rim segments being marked as lying on the line, and 16 lets FanLoop merge cut
        /// points that sit on a parameter corner.
        /// </summary>
        public static int Dev;
        /// <summary>
        /// The check values sorted ascending, built on first use by Folds so that neighbouring grid
        /// entries are adjacent in parameter.
        /// </summary>
        private double[] _grid;

        /// <summary>How far above or below the line counts as level with it.</summary>
        public readonly double OnLine;

        /// <summary>
        /// Angle in degrees below which Quad cuts a corner off as its own triangle; it is also the
        /// smallest triangle angle at which FanLoop stops trying further fan apexes.
        /// </summary>
        private const double SharpCorner = 28d;
        /// <summary>
        /// Bit i is set when side i of the facet in _lineFacet lies level with the line. Facet sets
        /// both fields before any piece is built, and OnLineSide reads them.
        /// </summary>
        private int _lineSides;
        private GeoFacet _lineFacet;
        /// <summary>
        /// Cache of Side at corners and side ends, keyed by rounded position, so a corner shared by
        /// neighbouring facets gets one answer however often it is asked.
        /// </summary>
        private readonly Dictionary<(long, long), int> _corner = new Dictionary<(long, long), int>();
        /// <summary>
        /// Find results per side, keyed with the two end keys in ascending order, so a side shared
        /// by two facets and walked in opposite directions is searched once and yields the same
        /// crossings. The string is a refusal reason or null.
        /// </summary>
        private readonly Dictionary<((long, long), (long, long)), (double[], string)> _cross = new Dictionary<((long, long), (long, long)), (double[], string)>();
        /// <summary>
        /// When false, Simple treats every cut curve as smooth and never splits it at a kink.
        /// </summary>
        public bool Kinks = true;
        /// <summary>
        /// When false, no zero-width wall pieces are emitted along cut edges; pieces still record
        /// their cut sides in CutSides.
        /// </summary>
        public bool Walls = true;
        /// <summary>
        /// Cache of NearLine per unordered side, keyed the same way as _cross.
        /// </summary>
        private readonly Dictionary<((long, long), (long, long)), bool> _near = new Dictionary<((long, long), (long, long)), bool>();

        /// <summary>
        /// Samples sets both the level tolerance, through Tolerance, and the check grid; values
        /// below 3 are raised to 3 for both.
        /// </summary>
        public GeoCut(Func<Vec2, Vec2> warp, Func<Vec2, double> depth, int samples)
        {
            _warp = warp;
            _depth = depth;
            OnLine = Tolerance(samples);
            // Joins the parameter sets for the requested count and for three, without duplicates,
            // so the three-sample positions are checked whatever the count.
            _check = BsplineFit.Params(Math.Max(3, samples)).Concat(BsplineFit.Params(3)).Distinct().ToArray();
        }

        /// <summary>
        /// Rounds coordinates to units of 1e-9, so points closer than about that share every cache
        /// entry keyed by them.
        /// </summary>
        private static (long, long) Key(Vec2 p)
        {
            return ((long)Math.Round(p.X * 1e9), (long)Math.Round(p.Y * 1e9));
        }

        /// <summary>
        /// A depth of exactly zero counts as inside. The bisections in Find and CutCurve.Line use
        /// this two-way test rather than the three-way Side.
        /// </summary>
        private bool Inside(Vec2 d)
        {
            return _depth(_warp(d)) >= 0d;
        }

        /// <summary>
        /// Accepts a piece only if no grid sample lies more than OnLine beyond the line, so a piece
        /// may bulge past the line by up to the tolerance. Unless Dev bit 1 is set, the piece must
        /// also not fold over itself.
        /// </summary>
        private bool Fits(GeoFacet piece)
        {
            foreach (var c in _check)
            foreach (var f in _check)
                if (_depth(_warp(piece.At(c, f))) < -OnLine)
                    return false;
            return (Dev & 1) != 0 || !Folds(piece);
        }

        /// <summary>
        /// True when some corner's angle, measured 0.05 along its sides, is under 10 degrees and
        /// under 0.7 times the angle measured to the side midpoints, so the sides curl in to a
        /// spike. Example: near 8 with mid 20 counts; near 8 with mid 10 does not.
        /// </summary>
        internal static bool Cusp(GeoFacet piece)
        {
            return CornerAngles(piece, 0.05, (near, mid) => near < 10.0 && near < 0.7 * mid) > 0;
        }

        /// <summary>
        /// True when the width across u or across v drops below 0.03 at any of the seven interior
        /// eighths. A direction is skipped when either of its end sides has collapsed to a point,
        /// since the piece narrows to nothing there by its shape.
        /// </summary>
        internal static bool Pinched(GeoFacet piece)
        {
            var c = new[] { piece.At(0, 0), piece.At(1, 0), piece.At(1, 1), piece.At(0, 1) };
            var acrossV = (c[0] - c[3]).Length > 1e-6 && (c[1] - c[2]).Length > 1e-6;
            var acrossU = (c[0] - c[1]).Length > 1e-6 && (c[3] - c[2]).Length > 1e-6;
            for (var i = 1; i < 8; i++)
            {
                var t = i / 8d;
                if (acrossV && (piece.At(t, 0) - piece.At(t, 1)).Length < 0.03)
                    return true;
                if (acrossU && (piece.At(0, t) - piece.At(1, t)).Length < 0.03)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the eight-point outline of corners and side midpoints. The shoelace area, doubled
        /// and divided by the largest point-to-point distance, approximates the width. Example: a 1
        /// by 0.04 rectangle has area 0.04 and diameter about 1.0008, giving a width of about 0.08,
        /// under the default ThinWidth of 0.1. A piece whose points all coincide returns false.
        /// </summary>
        internal static bool Thin(GeoFacet piece)
        {
            // Twice the area over the diameter: how wide the piece is.
            var c = new[] { piece.At(0, 0), piece.At(1, 0), piece.At(1, 1), piece.At(0, 1) };
            var m = new[] { c[0], piece.At(0.5, 0), c[1], piece.At(1, 0.5), c[2], piece.At(0.5, 1), c[3], piece.At(0, 0.5) };
            var a = 0d;
            for (var i = 0; i < m.Length; i++)
            {
                var p = m[i];
                var q = m[(i + 1) % m.Length];
                a += p.X * q.Y - q.X * p.Y;
            }

            a = Math.Abs(a) / 2;
            var d = 0d;
            for (var i = 0; i < m.Length; i++)
            for (var j = i + 1; j < m.Length; j++)
                d = Math.Max(d, (m[i] - m[j]).Length);
            return d > 1e-9 && 2 * a / d < ThinWidth;
        }

        /// <summary>The sharpest corner angle of a piece, and the angle at the
        /// same corner measured to the middle of its sides.</summary>
        internal static (double, double) SharpestCornerAngles(GeoFacet piece)
        {
            // Both start at 180, so a piece whose corners all coincide reports (180, 180). The
            // callback returns false because only the values are wanted, not the count.
            var near = 180.0;
            var mid = 180.0;
            CornerAngles(
                piece,
                0.05,
                (n, m) =>
                {
                    if (n < near)
                    {
                        near = n;
                        mid = m;
                    }
                    return false;
                });
            return (near, mid);
        }

        /// <summary>
        /// Smallest near-corner angle over the measured corners, or 180 if none is measured; Simple
        /// uses it to rank the ways of splitting a five-point region.
        /// </summary>
        internal static double SharpestCorner(GeoFacet piece)
        {
            var sharpest = 180.0;
            CornerAngles(
                piece,
                0.05,
                (near, mid) =>
                {
                    sharpest = Math.Min(sharpest, near);
                    return false;
                });
            return sharpest;
        }

        /// <summary>
        /// Walks corners (0,0), (1,0), (1,1), (0,1), with side i running from corner i to corner
        /// i+1. It calls test with the angle between points eps along the two sides and the angle
        /// to their midpoints, and returns how many calls gave true.
        /// </summary>
        private static int CornerAngles(GeoFacet piece, double eps, Func<double, double, bool> test)
        {
            var c = new[] { piece.At(0, 0), piece.At(1, 0), piece.At(1, 1), piece.At(0, 1) };

            // Point at fraction x along a side, with sides 2 and 3 walked backwards in u and v so
            // every side runs in perimeter order.
            Vec2 On(int side, double x)
            {
                switch (side)
                {
                    case 0:
                        return piece.At(x, 0);
                    case 1:
                        return piece.At(1, x);
                    case 2:
                        return piece.At(1 - x, 1);
                }

                return piece.At(0, 1 - x);
            }

            // A side is collapsed when its two end corners coincide in flat space.
            bool Collapsed(int side) => (c[(side + 1) % 4] - c[side % 4]).Length < 1e-9;

            var count = 0;
            for (var corner = 0; corner < 4; corner++)
            {
                // A corner whose incoming side is collapsed sits on the previous corner and is
                // measured there instead, so each distinct flat corner is tested once.
                if (Collapsed((corner + 3) % 4))
                    continue;
                // Skips collapsed outgoing sides, up to three, to reach the first side that really
                // leaves the corner. Example: with P11 equal to P01, side 2 is collapsed; corner 2
                // is measured between side 1 and side 3, and corner 3 is skipped.
                var next = corner;
                while (Collapsed(next % 4) && next < corner + 3)
                    next++;
                var after = next % 4;
                var before = (corner + 3) % 4;
                if (test(Angle(c[corner], On(after, eps), On(before, 1 - eps)), Angle(c[corner], On(after, 0.5), On(before, 0.5))))
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Sums the signed areas of the grid cells, each taken as half the cross product of its
        /// diagonals, separately for positive and negative cells. A consistent orientation either
        /// way passes; the piece folds only if the smaller sum exceeds 1e-6 plus 1e-4 of the
        /// larger.
        /// </summary>
        private bool Folds(GeoFacet piece)
        {
            if (_grid == null)
                _grid = _check.OrderBy(x => x).ToArray();
            var n = _grid.Length;
            var p = new Vec2[n, n];
            for (var i = 0; i < n; i++)
            for (var j = 0; j < n; j++)
                p[i, j] = piece.At(_grid[i], _grid[j]);
            var positive = 0d;
            var negative = 0d;
            for (var i = 0; i + 1 < n; i++)
            for (var j = 0; j + 1 < n; j++)
            {
                var d1 = p[i + 1, j + 1] - p[i, j];
                var d2 = p[i, j + 1] - p[i + 1, j];
                var area = 0.5 * (d1.X * d2.Y - d1.Y * d2.X);
                if (area > 0)
                    positive += area;
                else
                    negative -= area;
            }

            return Math.Min(positive, negative) > 1e-6 + 1e-4 * Math.Max(positive, negative);
        }

        /// <summary>
        /// Example: samples 3 gives 0.02, 5 gives 0.04 and 11 gives 0.1. Anything below 3 is
        /// treated as 3, and the floor of 0.02 always applies.
        /// </summary>
        public static double Tolerance(int samples)
        {
            return Math.Max(0.02, 0.01 * (Math.Max(3, samples) - 1));
        }

        /// <summary>
        /// Three-way test with a dead band of OnLine: 1 is clearly inside, -1 clearly outside, and
        /// 0 level with the line.
        /// </summary>
        private int Side(Vec2 d)
        {
            var depth = _depth(_warp(d));
            if (depth > OnLine)
                return 1;
            if (depth < -OnLine)
                return -1;
            return 0;
        }

        /// <summary>
        /// A side counts as lying along the line when both ends are level and 95 evenly spaced
        /// interior points stay within the larger of OnLine and ThinWidth of zero depth. The looser
        /// band lets a side that wanders slightly still be treated as on the line.
        /// </summary>
        private bool NearLine(Vec2 a, Vec2 b)
        {
            if (CornerSide(a) != 0 || CornerSide(b) != 0)
                return false;
            var ka = Key(a);
            var kb = Key(b);
            // Orders the two end keys so both directions of a side share one entry.
            var key = ka.CompareTo(kb) <= 0 ? (ka, kb) : (kb, ka);
            if (_near.TryGetValue(key, out var near))
                return near;
            var band = Math.Max(OnLine, ThinWidth);
            near = true;
            for (var i = 1; i < 96 && near; i++)
                near = Math.Abs(_depth(_warp(Vec2.Lerp(a, b, i / 96d)))) < band;
            _near[key] = near;
            return near;
        }

        /// <summary>
        /// Memoised Side for exact corners and side ends, so points that round to the same key
        /// always get the same answer.
        /// </summary>
        private int CornerSide(Vec2 d)
        {
            var key = Key(d);
            if (!_corner.TryGetValue(key, out var side))
                _corner[key] = side = Side(d);
            return side;
        }

        /// <summary>
        /// Cuts a group of facets together. into receives anything only when the result is Cut, and
        /// then holds the whole facets as well as every piece and wall. A refusal stops at the
        /// first refusing facet, passes on its reason and leaves into untouched. An empty list
        /// returns Whole. A group with whole and outside facets but no cut facet still returns Cut,
        /// with only the whole facets added.
        /// </summary>
        public Result Cell(List<GeoFacet> facets, List<GeoFacet> into, out string why)
        {
            why = null;
            var kept = new List<GeoFacet>();
            var whole = false;
            var cut = false;
            var outside = false;
            foreach (var f in facets)
            {
                // Facet adds to kept only when it returns Cut, so pieces of a refused facet never
                // reach it.
                var result = Facet(f, kept, out why);
                if (result == Result.Refused)
                    return Result.Refused;
                if (result == Result.Whole)
                {
                    whole = true;
                    kept.Add(f);
                }
                else if (result == Result.Cut)
                {
                    cut = true;
                }
                else
                {
                    outside = true;
                }
            }

            if (!cut && !outside)
                return Result.Whole;
            if (!cut && !whole)
                return Result.Outside;
            into.AddRange(kept);
            return Result.Cut;
        }

        /// <summary>
        /// Works round the rim with a perimeter position s in [0, 4): side i covers [i, i+1] from
        /// corner i to corner i+1 in the order P00, P10, P11, P01, so integer positions are
        /// corners. samples records the side of the line at 24 points per side. cross collects
        /// crossing positions, either from Find inside a side or from level corners where the sign
        /// changes across them.
        /// </summary>
        private Result Facet(GeoFacet f, List<GeoFacet> into, out string why)
        {
            why = null;
            var c = new[] { f.P00, f.P10, f.P11, f.P01 };
            var cross = new List<double>();
            var samples = new List<(double At, int Side)>();
            var onLine = new bool[4];

            // AtCorner tests for an integer perimeter position; CornerAt gives the flat point of
            // that corner.
            bool AtCorner(double s) => Math.Abs(s - Math.Round(s)) < 1e-12;
            Vec2 CornerAt(double s) => D(f, Corner[(int)Math.Round(s) % 4]);

            for (var i = 0; i < 4; i++)
            {
                var p = c[i];
                var q = c[(i + 1) % 4];
                // A collapsed side contributes only its start corner, so no side produces 24
                // samples of a single point.
                if ((q - p).Length < 1e-9)
                {
                    samples.Add((i, CornerSide(p)));
                }
                else if (NearSides && NearLine(p, q))
                {
                    for (var k = 0; k < SideChecks; k++)
                        samples.Add((i + k / 24d, 0));
                    onLine[i] = true;
                }
                else
                {
                    // A refusal from Find, such as a crossing too close to a corner, refuses the
                    // whole facet.
                    var found = Crossings(p, q, out why);
                    if (why != null)
                        return Result.Refused;
                    foreach (var x in found)
                        cross.Add(i + x);
                    var level = true;
                    for (var k = 0; k < SideChecks; k++)
                    {
                        // The first sample uses the cached corner result, so a corner shared with
                        // neighbouring facets is judged the same way. The end corner is sampled as
                        // the start of the next side.
                        var side = k == 0 ? CornerSide(p) : Side(Vec2.Lerp(p, q, k / 24d));
                        samples.Add((i + k / 24d, side));
                        level &= side == 0;
                    }

                    // The side lies on the line only if every sample and both ends are level.
                    onLine[i] = level && CornerSide(q) == 0;
                }
            }

            var n = samples.Count;
            // Side 0 counts only when the facet is marked Top. This state is read later by
            // OnLineSide, through Rim and Fanned.
            _lineSides = 0;
            _lineFacet = f;
            for (var i = 0; i < 4; i++)
                if (onLine[i] && (i != 0 || f.Top))
                    _lineSides |= 1 << i;

            // Adds crossings at level corners. A corner where the nearest clearly signed samples
            // before and after it have opposite signs is a crossing of the line through that
            // corner.
            for (var z = 0; z < n; z++)
            {
                if (samples[z].Side != 0 || Math.Abs(samples[z].At - Math.Round(samples[z].At)) > 1e-12)
                    continue;
                // A corner repeated across a collapsed side is handled once, at its first
                // occurrence.
                if (z > 0 && samples[z - 1].Side == 0 && AtCorner(samples[z - 1].At)
                    && (CornerAt(samples[z - 1].At) - CornerAt(samples[z].At)).Length < 1e-9)
                    continue;
                var before = -1;
                var after = -1;
                for (var k = 1; k < n && before < 0; k++)
                    if (samples[(z - k + n) % n].Side != 0)
                        before = (z - k + n) % n;
                for (var k = 1; k < n && after < 0; k++)
                    if (samples[(z + k) % n].Side != 0)
                        after = (z + k) % n;
                // No signed sample anywhere, or the same sign on both sides, means the line only
                // touches here.
                if (before < 0 || after < 0 || samples[before].Side == samples[after].Side)
                    continue;
                // Counts the distinct corners in the level run between the two signed samples,
                // counting z once and skipping other corners at z's flat point. More than one
                // means the line runs along a whole side and turns at its ends. Example: a level
                // run from just before corner 1 to just after corner 2, with opposite signs
                // outside it, counts two corners and is refused.
                var corners = 0;
                for (var k = (before + 1) % n; k != after; k = (k + 1) % n)
                {
                    if (!AtCorner(samples[k].At))
                        continue;
                    if (k != z && !((CornerAt(samples[k].At) - CornerAt(samples[z].At)).Length > 1e-9))
                        continue;
                    corners++;
                }

                if (corners > 1)
                {
                    why = "the margin line runs along a facet side and turns there";
                    return Result.Refused;
                }

                cross.Add(samples[z].At);
            }

            // No crossings: the facet lies wholly on one side, or meets the line only along level
            // stretches.
            if (cross.Count == 0)
            {
                // Sign of the first clearly signed rim sample, or 0 if the whole rim is level.
                var sign = samples.Select(r => r.Side).FirstOrDefault(s => s != 0);
                // A sign change on the rim with no recorded crossing means the crossing could not
                // be placed.
                if (samples.Any(r => r.Side != 0 && r.Side != sign))
                {
                    why = "the margin line could not be followed along a facet's rim";
                    return Result.Refused;
                }

                // Checks the 23 by 23 interior grid for the opposite sign. A fully level rim takes
                // its sign from the first signed interior point.
                for (var u = 1; u < SideChecks; u++)
                for (var v = 1; v < SideChecks; v++)
                {
                    var side = Side(f.At(u / 24d, v / 24d));
                    if (side != 0 && sign != 0 && side != sign)
                    {
                        why = "the margin line runs inside a facet";
                        return Result.Refused;
                    }

                    if (sign == 0)
                        sign = side;
                }

                // A facet with no signed sample at all, on the rim or inside, counts as outside.
                if (sign <= 0)
                    return Result.Outside;
                // An inside facet with level sides is kept unsplit, but it is marked in CutSides
                // and given walls along those sides. It returns Cut so Cell takes it from into.
                // The facet object passed in is itself modified.
                var cutSides = 0;
                for (var i = 0; i < 4; i++)
                    if (onLine[i] && (i != 0 || f.Top))
                        cutSides |= 1 << i;
                if (cutSides == 0)
                    return Result.Whole;
                f.CutSides |= cutSides;
                into.Add(f);
                for (var i = 0; i < 4; i++)
                {
                    if (Walls && (cutSides & 1 << i) != 0)
                    {
                        var p = Corner[i];
                        var q = Corner[(i + 1) % 4];
                        into.Add(Wall(f, a => Vec2.Lerp(p, q, a)));
                    }
                }

                return Result.Cut;
            }

            // An odd count cannot divide the rim into alternating inside and outside arcs.
            if (cross.Count % 2 != 0)
            {
                why = string.Format("the margin line crosses a facet {0} times", cross.Count);
                return Result.Refused;
            }

            cross.Sort();
            var m = cross.Count;

            // End(k) is where the arc after crossing k ends; the last arc wraps past 4 to the
            // first crossing. Example: crossings 0.3 and 2.6 give arcs [0.3, 2.6] and [2.6, 4.3].
            double End(int k) => k + 1 >= m ? cross[0] + 4 : cross[k + 1];

            var inside = new bool[m];
            for (var k = 0; k < m; k++)
            {
                var from = cross[k];
                var to = End(k);
                // The arc's side comes from the signed samples strictly inside it. Each sample is
                // also tested shifted by 4, so the wrapping arc sees samples near the start of the
                // rim.
                var sides = samples
                    .Where(r => r.Side != 0 && (r.At > from + 1e-9 && r.At < to - 1e-9 || r.At + 4 > from + 1e-9 && r.At + 4 < to - 1e-9))
                    .Select(r => r.Side)
                    .Distinct()
                    .ToList();
                if (sides.Count == 0)
                {
                    // An arc with no signed sample, such as a short arc between close crossings,
                    // is judged at its midpoint on the rim.
                    var mid = Around(0.5 * (from + to));
                    var side = Side(f.At(mid.X, mid.Y));
                    if (side == 0)
                    {
                        why = "the margin line runs along a facet's rim";
                        return Result.Refused;
                    }

                    sides.Add(side);
                }

                if (sides.Count > 1)
                {
                    why = "the margin line could not be followed along a facet's rim";
                    return Result.Refused;
                }

                inside[k] = sides[0] > 0;
            }

            // Arcs must alternate between inside and outside round the rim; two alike in a row
            // mean a crossing was recorded where the sign did not change.
            for (var k = 0; k < m; k++)
            {
                if (inside[k] == inside[(k + 1) % m])
                {
                    why = "the margin line could not be followed along a facet's rim";
                    return Result.Refused;
                }
            }

            // With one inside arc, the kept region is that arc closed by the cut across the facet.
            // Example: crossings 0.3 and 2.6 with the first arc inside give kept points (0.3, 0),
            // (1, 0), (1, 1) and (0.4, 1), a quadrilateral.
            if (m == 2)
            {
                var first = inside[0] ? 0 : 1;
                var start = cross[first];
                var end = End(first);
                var kept = new List<Vec2> { Around(start) };
                for (var k = (int)Math.Floor(start + 1e-12) + 1; k < end - 1e-12; k++)
                    kept.Add(Corner[k % 4]);
                kept.Add(Around(end));
                // Drops a point whose flat position equals the next one, as happens across a
                // collapsed side, but never the last point, where the cut curve ends.
                for (var k = kept.Count - 2; k >= 1; k--)
                    if ((D(f, kept[k]) - D(f, kept[k + 1])).Length < 1e-9 && k + 1 < kept.Count - 1)
                        kept.RemoveAt(k + 1);
                // The cut runs from the arc's start crossing to its end crossing; Simple walks it
                // backwards to close the region.
                var cut = new CutCurve(this, f, kept[0], kept[kept.Count - 1]);
                if (!cut.Check(_check, out why))
                    return Result.Refused;
                // Only three to five points are built directly. Larger regions, or a failed build,
                // go to Fanned with the same crossings.
                if (kept.Count >= 3 && kept.Count <= 5 && Simple(f, kept, cut, into))
                    return Result.Cut;
            }

            return Fanned(f, cross, inside, into, out why);
        }

        /// <summary>
        /// Flat point of a parameter point of f.
        /// </summary>
        private static Vec2 D(GeoFacet f, Vec2 st)
        {
            return f.At(st.X, st.Y);
        }

        /// <summary>
        /// Corner fields are taken from the new piece's own At after Sub is set, so they match
        /// whatever its mapping gives at the four parameter corners. wallSides uses bit i for side
        /// i in the CornerAngles order.
        /// </summary>
        private static GeoFacet Piece(GeoFacet f, Func<double, double, Vec2> sub, int wallSides)
        {
            var piece = new GeoFacet { Of = f, Sub = sub, Tile = f.Tile, Top = f.Top, CutSides = wallSides, FlatCentre = f.FlatCentre };
            piece.P00 = piece.At(0, 0);
            piece.P10 = piece.At(1, 0);
            piece.P11 = piece.At(1, 1);
            piece.P01 = piece.At(0, 1);
            return piece;
        }

        /// <summary>
        /// A zero-width strip along an edge: Sub ignores the second parameter, so P00 equals P01,
        /// P10 equals P11, and both long sides follow the edge.
        /// </summary>
        private static GeoFacet Wall(GeoFacet f, Func<double, Vec2> along)
        {
            var wall = new GeoFacet { Of = f, Sub = (a, b) => along(a), Tile = f.Tile, Top = f.Top, Wall = true, FlatCentre = f.FlatCentre };
            wall.P00 = wall.P01 = wall.At(0, 0);
            wall.P10 = wall.P11 = wall.At(1, 0);
            return wall;
        }

        /// <summary>
        /// Unsigned angle at v in degrees, from 0 to 180. Using atan2 of the cross and dot products
        /// keeps it accurate near 0 and 180.
        /// </summary>
        private static double Angle(Vec2 v, Vec2 p, Vec2 q)
        {
            var a = p - v;
            var b = q - v;
            return Math.Abs(Math.Atan2(a.X * b.Y - a.Y * b.X, a.X * b.X + a.Y * b.Y)) * 180 / Math.PI;
        }

        /// <summary>
        /// An edge in parameter space whose flat image is the straight segment between the flat
        /// images of p and q. Each interior point is found with Inverse, starting from the matching
        /// point of the parameter segment. The ends return p and q exactly, so edges meeting at a
        /// point share it exactly. The edge has no Cut, so Tri never splits it.
        /// </summary>
        private static Edge Straight(GeoFacet f, Vec2 p, Vec2 q, bool onLine = false)
        {
            var pd = f.At(p.X, p.Y);
            var qd = f.At(q.X, q.Y);
            return new Edge
            {
                At = x => x <= 0 ? p : x >= 1 ? q : Inverse(f, Vec2.Lerp(pd, qd, x), Vec2.Lerp(p, q, x)),
                OnLine = onLine
            };
        }

        /// <summary>
        /// True when the flat segment from p to q matches, in either direction, a side of the
        /// current facet recorded in _lineSides. This keeps wall marks on rim segments that lie
        /// level with the line.
        /// </summary>
        private bool OnLineSide(Vec2 p, Vec2 q)
        {
            if (_lineSides == 0 || (Dev & 8) != 0)
                return false;
            var f = _lineFacet;
            var pd = f.At(p.X, p.Y);
            var qd = f.At(q.X, q.Y);
            for (var i = 0; i < 4; i++)
            {
                if ((_lineSides & 1 << i) == 0)
                    continue;
                var s = D(f, Corner[i]);
                var e = D(f, Corner[(i + 1) % 4]);
                if ((pd - s).Length < 1e-9 && (qd - e).Length < 1e-9 || (pd - e).Length < 1e-9 && (qd - s).Length < 1e-9)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Straight edge along the facet rim, marked on the line only if it is one of the current
        /// facet's level sides.
        /// </summary>
        private Edge Rim(GeoFacet f, Vec2 p, Vec2 q)
        {
            return Straight(f, p, q, OnLineSide(p, q));
        }

        /// <summary>
        /// Edge following the cut curve from parameter a0 to a1. It keeps the curve and its range
        /// so Tri can split it at a middle parameter.
        /// </summary>
        private static Edge Along(CutCurve cut, double a0, double a1)
        {
            return new Edge { At = x => cut.At(a0 + (a1 - a0) * x), OnLine = true, Cut = cut, A0 = a0, A1 = a1 };
        }

        /// <summary>
        /// Builds one piece from three edges forming a loop, each starting where the previous one
        /// ends. Corner angles are measured in flat space at points 0.08 along the outgoing edge
        /// and 0.92 along the incoming one, so curved edges are judged close to the corner.
        /// </summary>
        private void Tri(GeoFacet f, Edge e0, Edge e1, Edge e2, List<GeoFacet> pieces, List<GeoFacet> walls, int depth = 0)
        {
            Vec2 Flat(Vec2 st) => f.At(st.X, st.Y);

            var edges = new[] { e0, e1, e2 };
            var corners = new[] { Flat(e0.At(0)), Flat(e1.At(0)), Flat(e2.At(0)) };
            var angles = new double[3];
            for (var i = 0; i < 3; i++)
                angles[i] = Angle(corners[i], Flat(edges[i].At(0.08)), Flat(edges[(i + 2) % 3].At(0.92)));
            var widest = angles[0] >= angles[1] && angles[0] >= angles[2] ? 0 : angles[1] >= angles[2] ? 1 : 2;
            var opposite = edges[(widest + 1) % 3];
            // A corner wider than 124 degrees facing a cut edge is split by a straight line to the
            // middle of that cut, recursing at most four levels and so giving at most 16
            // triangles. Only Along edges carry a Cut, so straight and rim edges are never split
            // here.
            if (angles[widest] > 124 && opposite.Cut != null && depth < 4)
            {
                var mid = 0.5 * (opposite.A0 + opposite.A1);
                var first = Along(opposite.Cut, opposite.A0, mid);
                var second = Along(opposite.Cut, mid, opposite.A1);
                var split = Straight(f, edges[widest].At(0), opposite.Cut.At(mid));
                Tri(f, edges[widest], first, split.Reversed(), pieces, walls, depth + 1);
                Tri(f, split, second, edges[(widest + 2) % 3], pieces, walls, depth + 1);
                return;
            }

            // The sharpest corner becomes the tip. The piece is a quad whose side 0 collapses to
            // the tip; left and right run out from the tip, and end is the side opposite it.
            var tip = angles[0] <= angles[1] && angles[0] <= angles[2] ? 0 : angles[1] <= angles[2] ? 1 : 2;
            var left = edges[tip];
            var end = edges[(tip + 1) % 3];
            var right = edges[(tip + 2) % 3].Reversed();
            var tipSt = left.At(0);
            var l1 = Flat(left.At(1));
            var r1 = Flat(right.At(1));

            // Blends in flat space: the straight mix of left and right at height b, plus b times
            // how far the end edge bows away from the straight line between the far ends of left
            // and right. The result is mapped back to parameters with Inverse, and the boundaries
            // return the edges exactly.
            Vec2 Sub(double a, double b)
            {
                if (b <= 0)
                    return tipSt;
                if (b >= 1)
                    return end.At(a);
                if (a <= 0)
                    return left.At(b);
                if (a >= 1)
                    return right.At(b);
                var l = left.At(b);
                var r = right.At(b);
                var e = end.At(a);
                var target = Flat(l) * (1 - a) + Flat(r) * a + (Flat(e) - Vec2.Lerp(l1, r1, a)) * b;
                return Inverse(f, target, l * (1 - a) + r * a);
            }

            // Wall bits follow the side numbering: end is side 2, right is side 1 and left is side
            // 3. The collapsed side 0 never gets a wall.
            pieces.Add(Piece(f, Sub, (end.OnLine ? 4 : 0) | (left.OnLine ? 8 : 0) | (right.OnLine ? 2 : 0)));
            if (Walls && end.OnLine)
                walls.Add(Wall(f, end.At));
            if (Walls && left.OnLine)
                walls.Add(Wall(f, left.At));
            if (Walls && right.OnLine)
                walls.Add(Wall(f, right.At));
        }

        /// <summary>
        /// Builds one piece, or two triangles, from four edges forming a loop that start at corners
        /// 0 to 3.
        /// </summary>
        private void Quad(GeoFacet f, Edge e0, Edge e1, Edge e2, Edge e3, List<GeoFacet> pieces, List<GeoFacet> walls)
        {
            Vec2 Flat(Vec2 st) => f.At(st.X, st.Y);

            var edges = new[] { e0, e1, e2, e3 };
            var corners = new Vec2[4];
            var angles = new double[4];
            for (var i = 0; i < 4; i++)
                corners[i] = Flat(edges[i].At(0));
            var sharpest = 0;
            for (var i = 0; i < 4; i++)
            {
                // A corner next to a collapsed side is given 180, so it is never chosen as the
                // sharpest.
                angles[i] = (corners[(i + 1) % 4] - corners[i]).Length < 1e-9 || (corners[(i + 3) % 4] - corners[i]).Length < 1e-9
                    ? 180
                    : Angle(corners[i], Flat(edges[i].At(0.08)), Flat(edges[(i + 3) % 4].At(0.92)));
                if (angles[i] < angles[sharpest])
                    sharpest = i;
            }

            // A collapsed edge turns the quad into a triangle of the other three edges.
            for (var i = 0; i < 4; i++)
            {
                if ((corners[(i + 1) % 4] - corners[i]).Length < 1e-9)
                {
                    Tri(f, edges[(i + 1) % 4], edges[(i + 2) % 4], edges[(i + 3) % 4], pieces, walls);
                    return;
                }
            }

            // A corner under SharpCorner is cut off by the diagonal between its two neighbours.
            // This gives a small triangle at the sharp corner and a second triangle for the rest,
            // and Tri picks a tip within each.
            if (angles[sharpest] < SharpCorner)
            {
                var p = edges[(sharpest + 1) % 4].At(0);
                var q = edges[(sharpest + 3) % 4].At(0);
                var diagonal = Straight(f, p, q);
                Tri(f, edges[sharpest], diagonal, edges[(sharpest + 3) % 4], pieces, walls);
                Tri(f, edges[(sharpest + 1) % 4], edges[(sharpest + 2) % 4], diagonal.Reversed(), pieces, walls);
                return;
            }

            // Otherwise a Coons patch is built: bottom and left start at corner 0, and top and
            // right end at corner 2.
            var bottom = e0;
            var right = e1;
            var top = e2.Reversed();
            var left = e3.Reversed();
            var a00 = corners[0];
            var a10 = corners[1];
            var a11 = corners[2];
            var a01 = corners[3];

            // Coons blend in flat space: the two ruled blends between opposite edges added
            // together, minus the bilinear blend of the four corners. The result is mapped back
            // with Inverse, starting from the matching blend of bottom and top parameters.
            Vec2 Sub(double a, double b)
            {
                if (b <= 0)
                    return bottom.At(a);
                if (b >= 1)
                    return top.At(a);
                if (a <= 0)
                    return left.At(b);
                if (a >= 1)
                    return right.At(b);
                var s = bottom.At(a);
                var t = top.At(a);
                var l = left.At(b);
                var r = right.At(b);
                var target = Flat(s) * (1 - b) + Flat(t) * b + Flat(l) * (1 - a) + Flat(r) * a
                    - (a00 * ((1 - a) * (1 - b)) + a10 * (a * (1 - b)) + a11 * (a * b) + a01 * ((1 - a) * b));
                return Inverse(f, target, s * (1 - b) + t * b);
            }

            pieces.Add(Piece(f, Sub, (bottom.OnLine ? 1 : 0) | (right.OnLine ? 2 : 0) | (top.OnLine ? 4 : 0) | (left.OnLine ? 8 : 0)));
            foreach (var edge in new[] { bottom, right, top, left })
                if (Walls && edge.OnLine)
                    walls.Add(Wall(f, edge.At));
        }

        /// <summary>
        /// Builds the region of a single inside arc, its kept rim points closed by the cut, as one
        /// piece or a few. It returns false without touching into when the region cannot be built
        /// well, and the caller then tries Fanned.
        /// </summary>
        private bool Simple(GeoFacet f, List<Vec2> kept, CutCurve cut, List<GeoFacet> into)
        {
            var pieces = new List<GeoFacet>();
            var walls = new List<GeoFacet>();
            var count = kept.Count;
            var back = Along(cut, 1, 0);
            var several = false;
            // A single sharp turn in the cut is handled by splitting the cut there. Several turns,
            // or one too near a cut end, send the region to Fanned.
            var kink = (Dev & 4) == 0 && Kinks ? cut.Kink(out several) : null;
            if (several)
                return false;
            if (kink.HasValue)
            {
                var k = kink.Value;
                // Only a triangle is widened into a quad at the kink.
                if (count != 3)
                    return false;
                // The quad of the three rim points and the kink must be strictly convex. Each
                // turn's normalised cross product, the sine of the turn, must be at least 0.05 in
                // size (about 2.9 degrees), and all four turns must go the same way.
                var q = new[] { f.At(kept[0].X, kept[0].Y), f.At(kept[1].X, kept[1].Y), f.At(kept[2].X, kept[2].Y), D(f, cut.At(k)) };
                var turns = 0;
                for (var i = 0; i < 4; i++)
                {
                    var u = q[(i + 1) % 4] - q[i];
                    var v = q[(i + 2) % 4] - q[(i + 1) % 4];
                    var turn = (u.X * v.Y - u.Y * v.X) / Math.Max(1e-12, u.Length * v.Length);
                    if (Math.Abs(turn) < 0.05)
                        return false;
                    turns += Math.Sign(turn);
                }

                if (Math.Abs(turns) != 4)
                    return false;
                // Edges run round the region: along the rim from kept 0 to 1 to 2, then back along
                // the cut from its end at kept 2 to the kink, and on to its start at kept 0.
                Quad(f, Rim(f, kept[0], kept[1]), Rim(f, kept[1], kept[2]), Along(cut, 1, k), Along(cut, k, 0), pieces, walls);
            }
            else if (count == 3)
            {
                Tri(f, Rim(f, kept[0], kept[1]), Rim(f, kept[1], kept[2]), back, pieces, walls);
            }
            else if (count == 4)
            {
                Quad(f, Rim(f, kept[0], kept[1]), Rim(f, kept[1], kept[2]), Rim(f, kept[2], kept[3]), back, pieces, walls);
            }
            else
            {
                // Five points: three splits are tried, namely a quad and a triangle divided from s
                // to p, a quad and a triangle divided from t to q, or a triangle q r s beside a
                // quad that holds the cut. The split whose pieces all fit and whose sharpest
                // corner is widest wins.
                var p = kept[0];
                var q = kept[1];
                var r = kept[2];
                var s = kept[3];
                var t = kept[4];
                var best = -1d;
                for (var way = 0; way < ((Dev & 2) != 0 ? 2 : 3); way++)
                {
                    var tried = new List<GeoFacet>();
                    var triedWalls = new List<GeoFacet>();
                    if (way == 0)
                    {
                        var diagonal = Straight(f, s, p);
                        Quad(f, Rim(f, p, q), Rim(f, q, r), Rim(f, r, s), diagonal, tried, triedWalls);
                        Tri(f, diagonal.Reversed(), Rim(f, s, t), back, tried, triedWalls);
                    }
                    else if (way == 1)
                    {
                        var diagonal = Straight(f, t, q);
                        Quad(f, Rim(f, q, r), Rim(f, r, s), Rim(f, s, t), diagonal, tried, triedWalls);
                        Tri(f, Rim(f, p, q), diagonal.Reversed(), back, tried, triedWalls);
                    }
                    else
                    {
                        // When q and s coincide in flat space, the q to s diagonal has no length,
                        // so this split is skipped.
                        if ((D(f, q) - D(f, s)).Length < 1e-9)
                            continue;
                        var diagonal = Straight(f, q, s);
                        Tri(f, Rim(f, q, r), Rim(f, r, s), diagonal.Reversed(), tried, triedWalls);
                        Quad(f, Rim(f, p, q), diagonal, Rim(f, s, t), back, tried, triedWalls);
                    }

                    if (tried.All(Fits))
                    {
                        var sharpest = tried.Min(piece => SharpestCorner(piece));
                        if (sharpest > best)
                        {
                            best = sharpest;
                            pieces = tried;
                            walls = triedWalls;
                        }

                        if ((Dev & 2) != 0)
                            break;
                    }
                }

                if (pieces.Count == 0)
                    return false;
            }

            // Every result is checked again against the line and for folds before anything is
            // added; pieces go in before walls.
            if (!pieces.All(Fits))
                return false;
            into.AddRange(pieces);
            into.AddRange(walls);
            return true;
        }

        /// <summary>
        /// General case: each inside arc ends where the line enters the facet, and a cut curve from
        /// there must reach the start of some inside arc. The arcs and curves then form one or more
        /// closed loops, and FanLoop triangulates each one.
        /// </summary>
        private Result Fanned(GeoFacet f, List<double> cross, bool[] inside, List<GeoFacet> into, out string why)
        {
            why = null;
            var m = cross.Count;

            double End(int i) => i + 1 >= m ? cross[0] + 4 : cross[i + 1];
            Vec2 Flat(Vec2 st) => f.At(st.X, st.Y);

            var starts = Enumerable.Range(0, m).Where(i => inside[i]).ToList();
            var count = starts.Count;
            if (count == 0)
            {
                why = "the margin line could not be followed along a facet's rim";
                return Result.Refused;
            }

            var next = new int[count];
            var cuts = new CutCurve[count];
            for (var j = 0; j < count; j++)
            {
                var from = Around(End(starts[j]));
                next[j] = -1;
                // Candidates are tried in order: the next inside arc, the same arc, then any arc.
                // The first curve that can be traced is taken, and the first failure reason is
                // kept in case none works.
                foreach (var k in new[] { (j + 1) % count, j }.Concat(Enumerable.Range(0, count)).Distinct())
                {
                    var curve = new CutCurve(this, f, from, Around(cross[starts[k]]));
                    if (curve.Check(_check, out var reason))
                    {
                        next[j] = k;
                        cuts[j] = curve;
                        break;
                    }

                    if (why == null)
                        why = reason;
                }

                if (next[j] < 0)
                    return Result.Refused;
            }

            // The reasons gathered so far came from candidates that were passed over, so they are
            // cleared once every arc has a curve.
            why = null;
            // Two curves ending at the same arc would leave another arc with no incoming curve, so
            // the targets must all differ and form a permutation of the arcs.
            if (next.Distinct().Count() != count)
            {
                why = "the margin line could not be followed across a facet";
                return Result.Refused;
            }

            var made = new List<GeoFacet>();
            var walls = new List<GeoFacet>();
            var done = new bool[count];
            // Follows the permutation's cycles; each cycle becomes one loop that alternates rim
            // arcs and cut curves.
            for (var p = 0; p < count; p++)
            {
                if (done[p])
                    continue;
                var loop = new List<Vec2>();
                var onCut = new List<bool>();
                var s = p;
                while (!done[s])
                {
                    done[s] = true;
                    var u = starts[s];
                    var start = cross[u];
                    var end = End(u);
                    var rim = new List<Vec2> { Around(start) };
                    for (var k = (int)Math.Floor(start + 1e-12) + 1; k < end - 1e-12; k++)
                        rim.Add(Corner[k % 4]);
                    rim.Add(Around(end));
                    // Rim points are added without the arc's end point, which is where the cut
                    // curve starts. Zero-length steps across collapsed sides are skipped, and each
                    // flag tells whether the segment leaving that point lies level with the line.
                    for (var k = 0; k + 1 < rim.Count; k++)
                    {
                        if ((Flat(rim[k]) - Flat(rim[k + 1])).Length > 1e-9)
                        {
                            loop.Add(rim[k]);
                            onCut.Add(OnLineSide(rim[k], rim[k + 1]));
                        }
                    }

                    // The curve is sampled at the check values plus its point farthest from the
                    // chord, so the bulge is always a vertex.
                    var curve = cuts[s];
                    var at = _check.ToList();
                    var far = curve.Farthest();
                    if (far > 1e-6 && far < 0.999999 && at.All(x => Math.Abs(x - far) > 1e-6))
                        at.Add(far);
                    var sorted = at.OrderBy(x => x).ToList();
                    var step = 0;
                    // Adaptive refinement: a span whose midpoint lies more than a quarter of
                    // OnLine off its chord, and whose chord is longer than 0.5, is halved, and the
                    // first half is checked again before moving on. The list is capped at 64
                    // values. Example: with OnLine 0.04, spans bowing more than 0.01 are split.
                    while (step + 1 < sorted.Count && sorted.Count < 64)
                    {
                        var a0 = sorted[step];
                        var a1 = sorted[step + 1];
                        var mid = 0.5 * (a0 + a1);
                        var d0 = Flat(curve.At(a0));
                        var d1 = Flat(curve.At(a1));
                        var dm = Flat(curve.At(mid));
                        var chord = d1 - d0;
                        var length = chord.Length;
                        var off = length < 1e-12
                            ? (dm - d0).Length
                            : Math.Abs(chord.X * (dm.Y - d0.Y) - chord.Y * (dm.X - d0.X)) / length;
                        if (off > 0.25 * OnLine && length > 0.5)
                            sorted.Insert(step + 1, mid);
                        else
                            step++;
                    }

                    // All samples but the last go in, each flagged as lying on the line.
                    for (var k = 0; k + 1 < sorted.Count; k++)
                    {
                        loop.Add(curve.At(sorted[k]));
                        onCut.Add(true);
                    }

                    s = next[s];
                }

                if (!FanLoop(f, loop, onCut, made, walls, out why))
                    return Result.Refused;
            }

            // FanLoop keeps only fitting triangulations; this check covers the pieces of all loops
            // together before anything is added.
            if (!made.All(Fits))
            {
                why = "the margin line bends too far into a facet";
                return Result.Refused;
            }

            into.AddRange(made);
            into.AddRange(walls);
            return Result.Cut;
        }

        /// <summary>
        /// Triangulates one closed loop of parameter points and adds the best pieces to made and
        /// walls. Flat-space shapes decide every choice, and onCut[k] marks the segment from point
        /// k to point k+1.
        /// </summary>
        private bool FanLoop(GeoFacet f, List<Vec2> loop, List<bool> onCut, List<GeoFacet> made, List<GeoFacet> walls, out string why)
        {
            why = null;

            Vec2 Flat(Vec2 st) => f.At(st.X, st.Y);

            // First thins the cut: a point between two cut segments is dropped when the path goes
            // forward through it and it lies within half of OnLine of the line through its
            // neighbours, always keeping at least three points. Points on a parameter corner stay
            // unless Dev bit 16 is set. The index is not advanced after a removal, so the point
            // that moves into slot i is checked next.
            var i = 0;
            while (i < loop.Count && loop.Count > 3)
            {
                var prev = (i + loop.Count - 1) % loop.Count;
                var atCorner = (loop[i].X == 0 || loop[i].X == 1) && (loop[i].Y == 0 || loop[i].Y == 1);
                if (onCut[prev] && onCut[i] && (!atCorner || (Dev & 16) != 0))
                {
                    var p = Flat(loop[prev]);
                    var q = Flat(loop[i]);
                    var r = Flat(loop[(i + 1) % loop.Count]);
                    var u = q - p;
                    var v = r - q;
                    var cross = Math.Abs(u.X * v.Y - u.Y * v.X);
                    var dot = u.X * v.X + u.Y * v.Y;
                    var span = (r - p).Length;
                    // cross over span is the height of q above the segment from p to r; a positive
                    // dot product means the path does not double back at q.
                    if (dot > 0 && (cross <= 1e-9 * u.Length * v.Length || span > 1e-9 && cross / span <= 0.5 * OnLine))
                    {
                        loop.RemoveAt(i);
                        onCut.RemoveAt(i);
                        continue;
                    }
                }

                i++;
            }

            var count = loop.Count;
            if (count < 3)
            {
                why = "the part of a facet inside the line is too small to build";
                return false;
            }

            var ld = loop.Select(p => Flat(p)).ToList();

            // Fan apexes are tried with points not between two cut segments first, and among those
            // the widest corner first.
            int BothOnCut(int k) => onCut[(k + count - 1) % count] && onCut[k] ? 1 : 0;
            double CornerAngle(int k) => Angle(ld[k], ld[(k + count - 1) % count], ld[(k + 1) % count]);

            double Smallest(IEnumerable<(int, int, int)> tris) =>
                tris.Select(x => Math.Min(Angle(ld[x.Item1], ld[x.Item2], ld[x.Item3]), Math.Min(Angle(ld[x.Item2], ld[x.Item3], ld[x.Item1]), Angle(ld[x.Item3], ld[x.Item1], ld[x.Item2]))))
                    .DefaultIfEmpty(0d)
                    .Min();

            // Lowest depth over a piece's grid; it is used only to report how far the best failing
            // fan went past the line.
            double Deepest(GeoFacet piece) => _check.Min(s => _check.Min(t => _depth(_warp(piece.At(s, t)))));

            var order = Enumerable.Range(0, count).OrderBy(k => BothOnCut(k)).ThenByDescending(k => CornerAngle(k)).ToList();
            var deepest = double.MinValue;
            var from = default(Vec2);
            List<GeoFacet> best = null;
            List<GeoFacet> bestWalls = null;
            var bestAngle = -1d;
            foreach (var u in order)
            {
                // Stops as soon as a fan's smallest angle reaches SharpCorner.
                if (bestAngle >= SharpCorner)
                    break;
                var pieces = new List<GeoFacet>();
                var pieceWalls = new List<GeoFacet>();
                var tris = new List<(int, int, int)>();
                // Fan from u, with triangles (u, j, j+1) round the loop. The first triangle's
                // first edge and the last triangle's closing edge are loop segments and keep their
                // line flags; the diagonals between them are never on the line.
                var edge = Straight(f, loop[u], loop[(u + 1) % count], onCut[u]);
                for (var k = 1; k + 1 < count; k++)
                {
                    var j = (u + k) % count;
                    var n = (u + k + 1) % count;
                    var last = k + 2 == count;
                    var side = Straight(f, loop[j], loop[n], onCut[j]);
                    var back = Straight(f, loop[n], loop[u], last && onCut[n]);
                    Tri(f, edge, side, back, pieces, pieceWalls);
                    tris.Add((u, j, n));
                    // The next triangle reuses this diagonal reversed, so the two triangles share
                    // one curve exactly.
                    edge = back.Reversed();
                    edge.OnLine = false;
                }

                // A failing fan records its deepest point for the message; a fitting fan competes
                // on its smallest triangle angle.
                if (!pieces.All(Fits))
                {
                    var depth = pieces.Min(piece => Deepest(piece));
                    if (depth > deepest)
                    {
                        deepest = depth;
                        from = ld[u];
                    }
                }
                else
                {
                    var angle = Smallest(tris);
                    if (angle > bestAngle)
                    {
                        bestAngle = angle;
                        best = pieces;
                        bestWalls = pieceWalls;
                    }
                }
            }

            // Ear clipping is tried when no fan reached SharpCorner, and it wins only with a
            // larger smallest angle.
            if (bestAngle < SharpCorner)
            {
                var pieces = new List<GeoFacet>();
                var pieceWalls = new List<GeoFacet>();
                var tris = new List<(int, int, int)>();
                if (EarClip(f, loop, onCut, ld, pieces, pieceWalls, tris) && pieces.All(Fits))
                {
                    var angle = Smallest(tris);
                    if (angle > bestAngle)
                    {
                        bestAngle = angle;
                        best = pieces;
                        bestWalls = pieceWalls;
                    }
                }
            }

            if (best != null)
            {
                made.AddRange(best);
                walls.AddRange(bestWalls);
                return true;
            }

            // Reports the number of apexes tried, the smallest overshoot among failing fans as
            // -deepest, the apex that gave it, and the loop size.
            why = string.Format(
                "the margin line bends too far into a facet ({0} corners tried; at best {1:0.###} mm beyond the line, fanned from ({2:0.##}, {3:0.##}); {4} steps)",
                order.Count, -deepest, from.X, from.Y, count);
            return false;
        }

        /// <summary>
        /// Each round clips the ear whose smallest angle is widest, with the loop's orientation
        /// taken from its shoelace area. It returns false for a zero-area loop, when no ear is
        /// left, or when the last triangle is flat or reversed.
        /// </summary>
        private bool EarClip(GeoFacet f, List<Vec2> loop, List<bool> onCut, List<Vec2> ld, List<GeoFacet> made, List<GeoFacet> walls, List<(int, int, int)> tris)
        {
            double Cross(Vec2 o, Vec2 p, Vec2 q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);

            var count = loop.Count;
            var area = 0d;
            for (var i = 0; i < count; i++)
            {
                var p = ld[i];
                var q = ld[(i + 1) % count];
                area += p.X * q.Y - q.X * p.Y;
            }

            if (Math.Abs(area) < 1e-12)
                return false;
            double sign = Math.Sign(area);
            var edges = new Dictionary<(int, int), Edge>();

            // Edges are stored by ordered index pair. Asking for a pair in reverse gives the
            // stored edge reversed and off the line, so a diagonal shared by two triangles is one
            // curve. Only loop segments, where y follows x, can lie on the line.
            Edge E(int x, int y)
            {
                if (edges.TryGetValue((x, y), out var edge))
                    return edge;
                if (edges.TryGetValue((y, x), out var other))
                {
                    var back = other.Reversed();
                    back.OnLine = false;
                    return back;
                }

                edge = Straight(f, loop[x], loop[y], y == (x + 1) % count && onCut[x]);
                edges[(x, y)] = edge;
                return edge;
            }

            // Strictly inside only: points on an ear's side, or within 1e-12 of it, do not block
            // the ear.
            bool InTri(Vec2 p, Vec2 a, Vec2 b, Vec2 c) =>
                Cross(a, b, p) * sign > 1e-12 && Cross(b, c, p) * sign > 1e-12 && Cross(c, a, p) * sign > 1e-12;

            var remaining = Enumerable.Range(0, count).ToList();
            while (remaining.Count > 3)
            {
                var ear = -1;
                var widest = -1d;
                for (var k = 0; k < remaining.Count; k++)
                {
                    var before = remaining[(k + remaining.Count - 1) % remaining.Count];
                    var at = remaining[k];
                    var after = remaining[(k + 1) % remaining.Count];
                    var pa = ld[before];
                    var pb = ld[at];
                    var pc = ld[after];
                    // Reflex or flat corners cannot be ears.
                    if (Cross(pa, pb, pc) * sign <= 1e-12)
                        continue;
                    var empty = true;
                    foreach (var w in remaining)
                    {
                        if (w != before && w != at && w != after && InTri(ld[w], pa, pb, pc))
                        {
                            empty = false;
                            break;
                        }
                    }

                    if (!empty)
                        continue;
                    var angle = Math.Min(Angle(pa, pb, pc), Math.Min(Angle(pb, pc, pa), Angle(pc, pa, pb)));
                    if (angle > widest)
                    {
                        widest = angle;
                        ear = k;
                    }
                }

                if (ear < 0)
                    return false;
                var first = remaining[(ear + remaining.Count - 1) % remaining.Count];
                var middle = remaining[ear];
                var last = remaining[(ear + 1) % remaining.Count];
                Tri(f, E(first, middle), E(middle, last), E(last, first), made, walls);
                tris.Add((first, middle, last));
                remaining.RemoveAt(ear);
            }

            if (Cross(ld[remaining[0]], ld[remaining[1]], ld[remaining[2]]) * sign <= 1e-12)
                return false;
            Tri(f, E(remaining[0], remaining[1]), E(remaining[1], remaining[2]), E(remaining[2], remaining[0]), made, walls);
            tris.Add((remaining[0], remaining[1], remaining[2]));
            return true;
        }

        /// <summary>
        /// Maps a perimeter position to a parameter point, wrapping every 4. Example: 2.6 is 0.6
        /// along side 2 from (1, 1) to (0, 1), giving (0.4, 1); 4.3 gives (0.3, 0).
        /// </summary>
        private static Vec2 Around(double p)
        {
            var side = (int)Math.Floor(p) % 4;
            var t = p - Math.Floor(p);
            return Vec2.Lerp(Corner[side], Corner[(side + 1) % 4], t);
        }

        /// <summary>
        /// Returns crossing fractions along a to b in ascending order. A reversed lookup maps each
        /// fraction x to 1 - x and reverses the order, so crossings at 0.2 and 0.7 measured from b
        /// become 0.3 and 0.8 measured from a.
        /// </summary>
        private double[] Crossings(Vec2 a, Vec2 b, out string why)
        {
            var ka = Key(a);
            var kb = Key(b);
            var flip = ka.CompareTo(kb) > 0;
            var key = flip ? (kb, ka) : (ka, kb);
            if (!_cross.TryGetValue(key, out var found))
            {
                found = flip ? Find(b, a) : Find(a, b);
                _cross[key] = found;
            }

            why = found.Item2;
            if (!flip)
                return found.Item1;
            return found.Item1.Select(x => 1 - x).Reverse().ToArray();
        }

        /// <summary>
        /// Walks 24 steps; when a signed sample differs from the last signed one, it bisects
        /// between them on Inside for up to 60 halvings. Level samples are passed over, so a
        /// crossing through a level stretch lands somewhere inside it. A level start corner records
        /// no crossing, which leaves that case to the corner check in Facet.
        /// </summary>
        private (double[], string) Find(Vec2 a, Vec2 b)
        {
            var length = (b - a).Length;
            var found = new List<double>();
            var side = CornerSide(a);
            var last = 0d;
            for (var k = 1; k <= SideChecks; k++)
            {
                var t = k / 24d;
                var s = k == SideChecks ? CornerSide(b) : Side(Vec2.Lerp(a, b, t));
                if (s == 0)
                    continue;
                if (side != 0 && s != side)
                {
                    var lo = last;
                    var hi = t;
                    for (var n = 0; n < 60 && hi - lo > 1e-15; n++)
                    {
                        var mid = 0.5 * (lo + hi);
                        if (Inside(Vec2.Lerp(a, b, mid)) == (side > 0))
                            lo = mid;
                        else
                            hi = mid;
                    }

                    found.Add(0.5 * (lo + hi));
                }

                side = s;
                last = t;
            }

            // Every stretch, from a to the first crossing, between crossings, and from the last
            // crossing to b, must be at least OnLine long in flat units, measured as the fraction
            // times the side length. Example: with a side length of 2 and OnLine 0.04, a crossing
            // at fraction 0.015, 0.03 from a, refuses the side.
            for (var k = 0; k < found.Count; k++)
            {
                var before = (k == 0 ? found[k] : found[k] - found[k - 1]) * length;
                var after = (k + 1 == found.Count ? 1 - found[k] : found[k + 1] - found[k]) * length;
                if (before < OnLine || after < OnLine)
                    return (new double[0], "the margin line passes a hair from a corner");
            }

            return (found.ToArray(), null);
        }

        /// <summary>
        /// Finds facet parameters whose point is p, using the derivatives of the bilinear blend of
        /// the four corners. When P11 and P01 coincide, the facet is a triangle with that apex and
        /// the answer is direct: the ray from the apex through p meets the bottom side at u = s,
        /// and v follows from how far along that ray p lies.
        /// </summary>
        internal static Vec2 Inverse(GeoFacet f, Vec2 p, Vec2 guess)
        {
            if ((f.P11 - f.P01).Length < 1e-12)
            {
                var apex = f.P11;
                var e = p - apex;
                var g = f.P00 - apex;
                var h = f.P10 - f.P00;
                // At the apex every u gives the same point, so the u of the guess is kept.
                if (e.Length < 1e-13)
                    return new Vec2(guess.X, 1);
                var det = e.X * h.Y - e.Y * h.X;
                if (Math.Abs(det) > 1e-15 * e.Length * Math.Max(1e-12, h.Length))
                {
                    var s = -(e.X * g.Y - e.Y * g.X) / det;
                    var k = g + h * s;
                    var kk = k.X * k.X + k.Y * k.Y;
                    if (kk > 1e-24)
                        return new Vec2(s, 1 - (e.X * k.X + e.Y * k.Y) / kk);
                }
            }

            // Otherwise, or when the direct answer fails, Newton steps run from the guess for up
            // to 50 rounds, stopping on a near-singular Jacobian or a step under 1e-15. The result
            // is not clamped to the unit square.
            var u = guess.X;
            var v = guess.Y;
            for (var i = 0; i < 50; i++)
            {
                var r = f.At(u, v) - p;
                var du = (f.P10 - f.P00) * (1 - v) + (f.P11 - f.P01) * v;
                var dv = (f.P01 - f.P00) * (1 - u) + (f.P11 - f.P10) * u;
                var det = du.X * dv.Y - du.Y * dv.X;
                if (Math.Abs(det) < 1e-18)
                    break;
                var su = (r.X * dv.Y - r.Y * dv.X) / det;
                var sv = (du.X * r.Y - du.Y * r.X) / det;
                u -= su;
                v -= sv;
                if (Math.Abs(su) + Math.Abs(sv) < 1e-15)
                    break;
            }

            return new Vec2(u, v);
        }

        /// <summary>
        /// Shared by all instances: the width limit in Thin, and a lower bound on the band NearLine
        /// allows around the line.
        /// </summary>
        public static double ThinWidth = 0.1;
        /// <summary>
        /// Shared switch: when false, sides hugging the line are searched for crossings like any
        /// other side.
        /// </summary>
        public static bool NearSides = true;
        /// <summary>
        /// Parameter corners in perimeter order; side i runs from Corner[i] to Corner[i+1].
        /// </summary>
        private static readonly Vec2[] Corner = { new Vec2(0, 0), new Vec2(1, 0), new Vec2(1, 1), new Vec2(0, 1) };

        /// <summary>
        /// A path in the parent facet's parameter space, with At(0) and At(1) giving its ends.
        /// OnLine marks a path lying on the margin line, which gets a wall. Cut, A0 and A1 are set
        /// only for paths along a cut curve.
        /// </summary>
        private sealed class Edge
        {
            public Func<double, Vec2> At;
            public bool OnLine;
            public CutCurve Cut;
            public double A0;
            public double A1;

            /// <summary>
            /// Walks the path backwards; A0 and A1 swap so that a midpoint split still indexes the
            /// right stretch of the curve.
            /// </summary>
            public Edge Reversed()
            {
                return new Edge { At = x => At(1 - x), OnLine = OnLine, Cut = Cut, A0 = A1, A1 = A0 };
            }
        }

        /// <summary>
        /// Path in facet parameters from rim point xs to rim point xe along the line, found by
        /// searching outward across the flat chord between the two ends.
        /// </summary>
        private sealed class CutCurve
        {
            private readonly GeoCut _cut;
            private readonly GeoFacet _f;
            private readonly Vec2 _xs;
            private readonly Vec2 _xe;
            private readonly Vec2 _ds;
            private readonly Vec2 _de;
            /// <summary>
            /// Unit normal to the flat chord, or zero for a chord of no length.
            /// </summary>
            private readonly Vec2 _across;
            private readonly double _chord;
            private Vec2 _offStart;
            /// <summary>
            /// Differences between the exact ends and where the search finds the line at the chord
            /// ends. They are blended along the curve so it starts and ends exactly at xs and xe.
            /// </summary>
            private Vec2 _offEnd;
            private bool _offKnown;
            /// <summary>
            /// Keyed by the parameter rounded to 1e-12 and shared by At and Find.
            /// </summary>
            private readonly Dictionary<long, Vec2> _memo = new Dictionary<long, Vec2>();

            public CutCurve(GeoCut cut, GeoFacet f, Vec2 xs, Vec2 xe)
            {
                _cut = cut;
                _f = f;
                _xs = xs;
                _xe = xe;
                _ds = f.At(xs.X, xs.Y);
                _de = f.At(xe.X, xe.Y);
                var d = _de - _ds;
                _chord = d.Length;
                _across = _chord > 1e-12 ? new Vec2(-d.Y / _chord, d.X / _chord) : new Vec2(0, 0);
            }

            /// <summary>
            /// Refuses a chord under 1e-6, then requires the line to be found at every given
            /// parameter.
            /// </summary>
            public bool Check(double[] at, out string why)
            {
                why = null;
                if (_chord < 1e-6)
                {
                    why = "the margin line cuts only a point off a facet";
                    return false;
                }

                foreach (var c in at)
                {
                    if (!Find(c).HasValue)
                    {
                        why = "the margin line could not be followed across a facet";
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Scans 63 interior points for the greatest distance from the chord line, then narrows
            /// the bracket of one step on each side with 40 golden-section rounds.
            /// </summary>
            public double Farthest()
            {
                double Off(double t)
                {
                    var st = At(t);
                    var d = _f.At(st.X, st.Y) - _ds;
                    return Math.Abs(d.X * _across.X + d.Y * _across.Y);
                }

                var peak = 0;
                var most = -1d;
                for (var k = 1; k < 64; k++)
                {
                    var off = Off(k / 64d);
                    if (off > most)
                    {
                        most = off;
                        peak = k;
                    }
                }

                var lo = (peak - 1) / 64d;
                var hi = (peak + 1) / 64d;
                for (var k = 0; k < 40; k++)
                {
                    var a = lo + (hi - lo) * 0.382;
                    var b = lo + (hi - lo) * 0.618;
                    if (Off(a) < Off(b))
                        lo = a;
                    else
                        hi = b;
                }

                return 0.5 * (lo + hi);
            }

            /// <summary>
            /// Returns the parameter of one sharp turn in the curve, or null. A 9-point pass must
            /// show a turn over 12 degrees before a 49-point pass looks for turns over 20, and
            /// turning points more than one step apart set several. The kink is the point farthest
            /// from the chord across the bent stretch, and it must still turn at least 40 degrees
            /// over 1/32 each way. A kink within 4 times OnLine of either end sets several, so
            /// Simple gives way to Fanned.
            /// </summary>
            public double? Kink(out bool several)
            {
                // Unsigned change of direction in degrees, 0 for a step of no length.
                double Turn(Vec2 u, Vec2 v, Vec2 w)
                {
                    var x = v - u;
                    var y = w - v;
                    if (x.Length < 1e-9 || y.Length < 1e-9)
                        return 0;
                    return Math.Abs(Math.Atan2(x.X * y.Y - x.Y * y.X, x.X * y.X + x.Y * y.Y)) * 180 / Math.PI;
                }

                Vec2 P(double t)
                {
                    var st = At(t);
                    return _f.At(st.X, st.Y);
                }

                several = false;
                var coarse = new Vec2[9];
                for (var k = 0; k <= 8; k++)
                    coarse[k] = P(k / 8d);
                var bent = false;
                for (var k = 1; k < 8 && !bent; k++)
                    bent = Turn(coarse[k - 1], coarse[k], coarse[k + 1]) > 12;
                if (!bent)
                    return null;
                var fine = new Vec2[49];
                for (var k = 0; k <= 48; k++)
                    fine[k] = P(k / 48d);
                var first = -1;
                var last = -1;
                for (var k = 1; k < 48; k++)
                {
                    if (Turn(fine[k - 1], fine[k], fine[k + 1]) > 20)
                    {
                        if (first < 0)
                            first = k;
                        last = k;
                    }
                }

                if (first < 0)
                    return null;
                if (last - first > 1)
                {
                    several = true;
                    return null;
                }

                var a0 = fine[first - 1];
                var chord = fine[last + 1] - a0;
                var length = chord.Length;
                if (length < 1e-9)
                {
                    several = true;
                    return null;
                }

                var normal = new Vec2(-chord.Y / length, chord.X / length);

                double Off(double t)
                {
                    var d = P(t) - a0;
                    return Math.Abs(d.X * normal.X + d.Y * normal.Y);
                }

                var lo = (first - 1) / 48d;
                var hi = (last + 1) / 48d;
                for (var k = 0; k < 48; k++)
                {
                    var s = lo + (hi - lo) * 0.382;
                    var t = lo + (hi - lo) * 0.618;
                    if (Off(s) < Off(t))
                        lo = s;
                    else
                        hi = t;
                }

                var kink = 0.5 * (lo + hi);
                var at = P(kink);
                if (Turn(P(Math.Max(0, kink - 0.03125)), at, P(Math.Min(1, kink + 0.03125))) < 40)
                    return null;
                if ((at - _ds).Length < 4 * _cut.OnLine || (at - _de).Length < 4 * _cut.OnLine)
                {
                    several = true;
                    return null;
                }

                return kink;
            }

            /// <summary>
            /// Ends are exact. Inside, a point where the line cannot be found falls back to the
            /// straight parameter mix and is remembered like a found point.
            /// </summary>
            public Vec2 At(double a)
            {
                if (a <= 0)
                    return _xs;
                if (a >= 1)
                    return _xe;
                var key = (long)Math.Round(a * 1e12);
                if (_memo.TryGetValue(key, out var known))
                    return known;
                var found = Find(a);
                var point = found ?? Vec2.Lerp(_xs, _xe, a);
                _memo[key] = point;
                return point;
            }

            /// <summary>
            /// From the point at a along the flat chord, steps out along the normal by a 24th of
            /// the chord, alternating sides, up to one chord length each way, until Inside changes,
            /// then bisects to about 1e-13. Returns null if the line is not within reach. Example:
            /// a chord of 2.4 steps by 0.1, out to 2.4 on each side.
            /// </summary>
            private Vec2? Line(double a)
            {
                var p = Vec2.Lerp(_ds, _de, a);
                var inside = _cut.Inside(p);
                var step = _chord / 24d;
                for (var k = 1; k <= SideChecks; k++)
                {
                    foreach (var dir in new[] { 1, -1 })
                    {
                        var off = dir * k * step;
                        if (_cut.Inside(p + _across * off) == inside)
                            continue;
                        var lo = dir * (k - 1) * step;
                        var hi = off;
                        for (var n = 0; n < 60 && Math.Abs(hi - lo) > 1e-13; n++)
                        {
                            var mid = 0.5 * (lo + hi);
                            if (_cut.Inside(p + _across * mid) == inside)
                                lo = mid;
                            else
                                hi = mid;
                        }

                        return p + _across * (0.5 * (lo + hi));
                    }
                }

                return null;
            }

            private Vec2? Find(double a)
            {
                if (a <= 0)
                    return _xs;
                if (a >= 1)
                    return _xe;
                var key = (long)Math.Round(a * 1e12);
                if (_memo.TryGetValue(key, out var known))
                    return known;
                // The end corrections are set once, on first use, and only when the line at an end
                // lies within 2 times OnLine of that end.
                if (!_offKnown)
                {
                    _offKnown = true;
                    var start = Line(0);
                    if (start.HasValue && (start.Value - _ds).Length <= 2 * _cut.OnLine)
                        _offStart = _ds - start.Value;
                    var end = Line(1);
                    if (end.HasValue && (end.Value - _de).Length <= 2 * _cut.OnLine)
                        _offEnd = _de - end.Value;
                }

                var line = Line(a);
                if (!line.HasValue)
                    return null;
                // The corrected flat point is mapped back to parameters from the straight
                // parameter mix. A result more than the margin outside the unit square, 2 OnLine
                // over the chord length in parameter units, counts as not found; smaller
                // overshoots are clamped in.
                var st = Inverse(_f, line.Value + _offStart * (1 - a) + _offEnd * a, Vec2.Lerp(_xs, _xe, a));
                var margin = 2 * _cut.OnLine / Math.Max(1e-9, _chord);
                if (st.X < -margin || st.X > 1 + margin || st.Y < -margin || st.Y > 1 + margin)
                    return null;
                st = new Vec2(Math.Max(0, Math.Min(1, st.X)), Math.Max(0, Math.Min(1, st.Y)));
                _memo[key] = st;
                return st;
            }
        }

        /// <summary>
        /// Whole keeps the facet as it is, Outside drops it, Cut uses the pieces added, and Refused
        /// means the line cannot be followed and a reason is given.
        /// </summary>
        public enum Result
        {
            Whole = 0,
            Outside = 1,
            Cut = 2,
            Refused = 3,
        }
    }
}
