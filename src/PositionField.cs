/*
 * Computes where stacked Push and Twist modifiers move each point of a face, and maps points
 * forward and back through that movement. Build turns the modifier stack, outline and bounds into
 * a key and returns a cached field, with its twists rebound to the stack passed in, or samples a
 * new one. Sample stores only the push part on a grid (_dx, _dy). Twists are kept as centre and
 * angle and applied exactly on demand. Eval reads the grid bilinearly, multiplies it by the fold
 * scale and adds each twist; Shift and ToMapping use it forward, and ToDesign inverts it by Newton
 * iteration. The cache, LastTimes and the serializer are static and shared by all fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// Where the stacked position modifiers — Push and Twist — put each point of a face: a
    /// displacement field D sampled on a grid over the face, plus the twists' rotations about
    /// their centres. The push part is scaled down until every grid cell's map determinant
    /// det(I + s·∇D) stays ≥ MinDet, so the pattern never folds over itself; a twist whose
    /// masked angle would fold it is scaled down too. On a face with a period the grid spans
    /// one period and wraps.
    /// </summary>
    public sealed class PositionField
    {
        /// <summary>
        /// Grid cells along the longer side of the bounds, or along the period when there is one;
        /// draft mode halves this.
        /// </summary>
        public const int Cells = 256;
        /// <summary>
        /// Lowest allowed map determinant; Sample also uses it as the outer weight of the blur
        /// kernel.
        /// </summary>
        public const double MinDet = 0.25;
        /// <summary>
        /// Blur passes at full resolution; draft sampling uses 2.
        /// </summary>
        public const int SmoothPasses = 8;
        /// <summary>
        /// What the last Build sampled and how long it took.
        /// </summary>
        public static string LastTimes;
        /// <summary>
        /// Created on the first Key call and used to write the enabled modifiers into the key as
        /// XML.
        /// </summary>
        static XmlSerializer _serializer;

        /// <summary>
        /// _x0 and _y0 are the position of node (0,0), and _h is the side of a square cell; _scale
        /// multiplies only the grid part of D, never the twists.
        /// </summary>
        double _scale = 1, _x0, _y0, _h;
        /// <summary>
        /// With a period, the _nx columns cover exactly one period and column _nx wraps back to
        /// column 0.
        /// </summary>
        int _nx, _ny;
        /// <summary>
        /// Unscaled push displacement per node, stored row by row at index iy·_nx + ix and summed
        /// over all Push modifiers.
        /// </summary>
        double[] _dx, _dy;
        /// <summary>
        /// The outline's period along the grid's first axis — when > 0 the grid spans one
        /// period and wraps, so D winds round a cylinder instead of a flat plate.
        /// </summary>
        double _period;
        /// <summary>
        /// Passed to every mask evaluation; it is null when the field was sampled over a bare
        /// rectangle.
        /// </summary>
        FaceOutline _outline;
        // Each twist with its modifier stack, centre and angle in radians; _twistAt holds its
        // index in the stack, so Bind can rebind a cached field to the stack handed in.
        readonly List<(Modifier m, IList<Modifier> all, Vec2 c, double deg)> _twists = new List<(Modifier, IList<Modifier>, Vec2, double)>();
        /// <summary>
        /// Holds −1 when IndexOf did not find the modifier; Bind skips such entries and any index
        /// outside the new stack.
        /// </summary>
        readonly List<int> _twistAt = new List<int>();

        /// <summary>
        /// The cache key compares serialized content, so an equal but different stack can hit; this
        /// swaps in the modifier at the same index and keeps the centre and angle sampled earlier.
        /// </summary>
        void Bind(IList<Modifier> all)
        {
            for (int i = 0; i < _twists.Count; i++) if (_twistAt[i] >= 0 && _twistAt[i] < all.Count) _twists[i] = (all[_twistAt[i]], all, _twists[i].c, _twists[i].deg);
        }
        /// <summary>
        /// A field sharing this one's grid, with its own twist list bound to the given stack.
        /// </summary>
        PositionField Rebound(IList<Modifier> all)
        {
            var f = new PositionField { _scale = _scale, _x0 = _x0, _y0 = _y0, _h = _h, _nx = _nx, _ny = _ny, _dx = _dx, _dy = _dy, _period = _period, _outline = _outline, MaxShift = MaxShift, Note = Note };
            f._twists.AddRange(_twists); f._twistAt.AddRange(_twistAt);
            f.Bind(all);
            return f;
        }
        /// <summary>
        /// The last eight fields built, newest first, by key.
        /// </summary>
        static readonly List<(string, PositionField)> _cache = new List<(string, PositionField)>();

        /// <summary>
        /// The largest shift any point gets — the scaled push plus each twist's largest arc.
        /// </summary>
        public double MaxShift { get; private set; }
        /// <summary>
        /// The largest scale at or below 1 that keeps every cell's determinant at or above MinDet.
        /// </summary>
        public double Scale => _scale;

        /// <summary>
        /// Why the modifiers were scaled down, if they were; null otherwise.
        /// </summary>
        public string Note { get; private set; }
        /// <summary>
        /// ForPattern, ForGeo and ForDisplace read a different target field of the modifier; one of
        /// them is passed as the kind selector to every other method.
        /// </summary>
        public static PositionKind ForPattern(Modifier m) =>
            m.Target == ModifierTarget.Push ? PositionKind.Push
          : (m.Target == ModifierTarget.Twist ? PositionKind.Twist
          : (m.Target == ModifierTarget.Follow ? PositionKind.Follow : PositionKind.None));
        public static PositionKind ForGeo(Modifier m) =>
            m is LayerFormula ? PositionKind.None
          : (m.GeoEffect == GeoTarget.Push ? PositionKind.Push
          : (m.GeoEffect == GeoTarget.Twist ? PositionKind.Twist
          : (m.GeoEffect == GeoTarget.Follow ? PositionKind.Follow : PositionKind.None)));
        public static PositionKind ForDisplace(Modifier m) =>
            m.Effect == DisplaceTarget.Push ? PositionKind.Push
          : (m.Effect == DisplaceTarget.Twist ? PositionKind.Twist : PositionKind.None);

        /// <summary>
        /// Counts only Push and centred Twist modifiers, so a stack with Follow modifiers alone
        /// gives false here; Moves adds the guides.
        /// </summary>
        public static bool Any(IList<Modifier> all, Func<Modifier, PositionKind> kind) =>
            all != null && all.Any(m => Acts(m, kind));
        /// <summary>
        /// The stack's active Follow modifiers as guide lines, each with its influence
        /// (clamped to 0–100) and reach.
        /// </summary>
        public static List<FlowGuide> Guides(IList<Modifier> all, Func<Modifier, PositionKind> kind)
        {
            var g = new List<FlowGuide>();
            if (all == null) return g;
            foreach (var m in all)
            {
                // Applies the same skip as Acts: modifiers that are disabled, mask-only or at a
                // value of zero contribute nothing.
                if (!m.Enabled || m.Combine == ModifierCombine.MaskOnly || m.NearValue == 0) continue;
                if (kind(m) != PositionKind.Follow) continue;
                var line = m.GuideLine;
                // A guide needs at least two points to form a line.
                if (line != null && line.Length >= 2)
                    g.Add(new FlowGuide { Points = line, Influence = Math.Max(0, Math.Min(100, m.NearValue)), Reach = m.GuideReach });
            }
            return g;
        }
        public static bool Moves(IList<Modifier> all, Func<Modifier, PositionKind> kind) =>
            Any(all, kind) || Guides(all, kind).Count > 0;
        /// <summary>
        /// A Twist acts only with a centre to rotate about, which Sample relies on when it reads
        /// Centre.Value.
        /// </summary>
        static bool Acts(Modifier m, Func<Modifier, PositionKind> kind)
        {
            if (!m.Enabled || m.Combine == ModifierCombine.MaskOnly || m.NearValue == 0) return false;
            var k = kind(m); return k == PositionKind.Push || (k == PositionKind.Twist && m.Centre != null);
        }

        /// <summary>
        /// Returns null when nothing pushes or twists. The optional key is appended to the cache
        /// key so callers can separate otherwise equal fields.
        /// </summary>
        public static PositionField Build(IList<Modifier> all, Func<Modifier, PositionKind> kind, FaceOutline outline, Vec2 min, Vec2 max, string key = null)
        {
            if (!Any(all, kind)) return null;
            bool inside = outline != null && !outline.IsEmpty;
            if (inside) { min = outline.Min; max = outline.Max; }   // sample where the points go
            // Draft mode: half the cells along each axis.
            int cells = EdgeFlow.Draft ? Cells / 2 : Cells;
            // The cell count is part of the key, so draft and full fields are cached apart.
            var k = Key(all, kind, outline, min, max, key) + "|" + cells;
            lock (_cache)
            {
                // A linear search over at most eight entries.
                int i = _cache.FindIndex(c => c.Item1 == k);
                if (i >= 0) return _cache[i].Item2.Rebound(all);  // twists rebind to the stack handed in
            }
            var f = new PositionField();
            var sw = Stopwatch.StartNew();
            f.Sample(all, kind, inside ? outline : null, min, max, cells);
            LastTimes = $"sample {sw.Elapsed.TotalMilliseconds:0.0} ms, grid {f._nx} x {f._ny}";
            // Newest entries go at the front and the last one is dropped beyond eight; a hit does
            // not move its entry, so the one inserted earliest leaves first.
            lock (_cache) { _cache.Insert(0, (k, f)); if (_cache.Count > 8) _cache.RemoveAt(_cache.Count - 1); }
            return f;
        }
        /// <summary>
        /// The outline is identified by reference hash, not by its contents. Doubles use the "R"
        /// format so that equal values always give equal text.
        /// </summary>
        static string Key(IList<Modifier> all, Func<Modifier, PositionKind> kind, FaceOutline outline, Vec2 min, Vec2 max, string extra)
        {
            var sb = new StringBuilder();
            sb.Append(outline != null ? RuntimeHelpers.GetHashCode(outline) : 0).Append('|').Append(outline?.Period.ToString("R")).Append('|').Append(min.X.ToString("R")).Append(',').Append(min.Y.ToString("R")).Append(',').Append(max.X.ToString("R")).Append(',').Append(max.Y.ToString("R")).Append('|').Append(extra).Append('|');
            if (_serializer == null) _serializer = new XmlSerializer(typeof(Modifier[]));
            var ms = all.Where(m => m.Enabled).ToArray();
            foreach (var m in ms) sb.Append((int)kind(m)).Append(m is EdgeDistance e ? e.Border.ToString("R") : "").Append(';');
            using (var w = new StringWriter()) { _serializer.Serialize(w, ms); sb.Append(w); }
            return sb.ToString();
        }

        /// <summary>
        /// The Cells parameter hides the constant of the same name, so PositionField.Cells must be
        /// written out to compare against full resolution.
        /// </summary>
        void Sample(IList<Modifier> all, Func<Modifier, PositionKind> kind, FaceOutline outline, Vec2 min, Vec2 max, int Cells)
        {
            _outline = outline;
            int passes = Cells < PositionField.Cells ? 2 : SmoothPasses;
            // Each side is floored at 1e-6 so that _h stays positive for a degenerate box.
            double w = Math.Max(1e-6, max.X - min.X), h = Math.Max(1e-6, max.Y - min.Y);
            _period = outline != null && outline.Period > 0 ? outline.Period : 0;   // span one period of a cylinder's wrap
            if (_period > 0)
            {
                // With a period of 10 and a height of 40, Min(1, 10/40) = 0.25 gives 64 columns of
                // 0.15625 each; when the height is no larger than the period, all Cells columns
                // are used.
                _nx = Math.Max(8, (int)Math.Round(Cells * Math.Min(1, _period / Math.Max(_period, h))));
                _h = _period / _nx;
                _x0 = outline.PeriodStart;
                double pad = .1 * h + 2 * _h;
                _y0 = min.Y - pad; _ny = Math.Max(2, (int)Math.Ceiling((h + 2 * pad) / _h) + 1);
            }
            else
            {
                double pad = .1 * Math.Max(w, h);           // room to expand past the pattern's edge
                // With w = 100 and h = 50: pad = 10, _h = 120/256 = 0.46875, _nx = 256 + 1 = 257
                // and _ny = ceil(149.33) + 1 = 151.
                _h = (Math.Max(w, h) + 2 * pad) / Cells;
                _x0 = min.X - pad; _y0 = min.Y - pad;
                _nx = Math.Max(2, (int)Math.Ceiling((w + 2 * pad) / _h) + 1);
                _ny = Math.Max(2, (int)Math.Ceiling((h + 2 * pad) / _h) + 1);
            }
            int n = _nx * _ny;
            _dx = new double[n]; _dy = new double[n];
            // Reused by each Push modifier in turn; every cell is rewritten before it is read.
            var phi = new double[n];

            string note = null;
            // The sum of every twist's largest swept chord, added to MaxShift.
            double maxRot = 0;
            foreach (var m in all)
            {
                if (!Acts(m, kind)) continue;
                if (kind(m) == PositionKind.Push)
              {
                // Rows run in parallel, and each iteration writes only its own row of phi.
                Parallel.For(0, _ny, iy =>
                {
                    for (int ix = 0; ix < _nx; ix++)
                    {
                        var x = At(ix, iy);
                        double s = ModifierStack.Masked(all, m, x, outline);
                        // The smoothstep 3s² − 2s³ keeps 0 and 1 fixed and flattens the slope at
                        // both ends; for example, s = 0.25 becomes 0.15625.
                        phi[iy * _nx + ix] = s * s * (3 - 2 * s);
                    }
                });
                // Blur with a ¼-½-¼ kernel along each axis, once per pass.
                var t = new double[n];
                // The weights 0.25, 0.5 and 0.25 sum to 1, so a uniform phi stays unchanged.
                // Columns wrap around the period, and rows and non-periodic columns repeat the
                // edge value.
                for (int pass = 0; pass < passes; pass++)
                {
                    for (int iy = 0; iy < _ny; iy++)
                        for (int ix = 0; ix < _nx; ix++)
                            t[iy * _nx + ix] = MinDet * phi[iy * _nx + Wrap(ix)] + .5 * phi[iy * _nx + ix] + MinDet * phi[iy * _nx + Wrap2(ix)];
                    for (int iy = 0; iy < _ny; iy++)
                        for (int ix = 0; ix < _nx; ix++)
                            phi[iy * _nx + ix] = MinDet * t[Math.Max(iy - 1, 0) * _nx + ix] + .5 * t[iy * _nx + ix] + MinDet * t[Math.Min(iy + 1, _ny - 1) * _nx + ix];
                }
                // Its slopes: the points are pushed down them, scaled so the steepest moves by the modifier's value.
                var gx = new double[n]; var gy = new double[n];
                double maxG = 0;
                for (int iy = 0; iy < _ny; iy++)
                    for (int ix = 0; ix < _nx; ix++)
                    {
                        int c = iy * _nx + ix;
                        int l = iy * _nx + Wrap(ix), r = iy * _nx + Wrap2(ix);
                        int d = Math.Max(iy - 1, 0) * _nx + ix, u = Math.Min(iy + 1, _ny - 1) * _nx + ix;
                        // Interior nodes use central differences over 2·_h; nodes on a clamped
                        // edge difference against themselves over one _h.
                        double sx = (_period > 0 || (ix > 0 && ix < _nx - 1) ? 2 : 1) * _h, sy = (iy > 0 && iy < _ny - 1 ? 2 : 1) * _h;
                        gx[c] = (phi[r] - phi[l]) / sx;
                        gy[c] = (phi[u] - phi[d]) / sy;
                        maxG = Math.Max(maxG, Math.Sqrt(gx[c] * gx[c] + gy[c] * gy[c]));
                    }
                if (maxG < 1e-12) continue;                  // flat: no slope to push along
                // The steepest cell moves by exactly NearValue, against the slope of the weight.
                // For example, NearValue 2 and maxG 0.5 give −4, so a cell with a slope of 0.25
                // moves by 1; a negative NearValue pushes up the slope instead.
                double slopeCap = -m.NearValue / maxG;
                for (int c = 0; c < n; c++) { _dx[c] += slopeCap * gx[c]; _dy[c] += slopeCap * gy[c]; }
              }
              else
              {
                    // Acts ensures that a Twist reaching this point has a centre.
                    var centre = m.Centre.Value;
                    double deg = m.NearValue * Math.PI / 180;
                    var theta = new double[n];
                    Parallel.For(0, _ny, iy =>
                    {
                            for (int ix = 0; ix < _nx; ix++)
                            theta[iy * _nx + ix] = deg * ModifierStack.Masked(all, m, At(ix, iy), outline);
                    });
                    // minSigma starts at 0, so only negative σ values, which shrink area, are
                    // recorded.
                    double minSigma = 0, rotCap = 0;
                    for (int iy = 0; iy < _ny; iy++)
                        for (int ix = 0; ix < _nx; ix++)
                        {
                            int c = iy * _nx + ix;
                            int l = iy * _nx + Wrap(ix), r = iy * _nx + Wrap2(ix);
                            int d = Math.Max(iy - 1, 0) * _nx + ix, u = Math.Min(iy + 1, _ny - 1) * _nx + ix;
                            double sx = (_period > 0 || (ix > 0 && ix < _nx - 1) ? 2 : 1) * _h, sy = (iy > 0 && iy < _ny - 1 ? 2 : 1) * _h;
                            double gx = (theta[r] - theta[l]) / sx, gy = (theta[u] - theta[d]) / sy;
                            // The angle's slope across the point's offset e from the centre,
                            // and the arc the point sweeps (chord 2r|sin θ/2|).
                            var at = At(ix, iy);
                            // Uses the copy of the centre nearest this node along the period, so
                            // the twist acts the same way on every turn of the wrap.
                            var cp = _period > 0 ? new Vec2(centre.X + _period * Math.Round((at.X - centre.X) / _period), centre.Y) : centre;
                            var e = at - cp;
                            // σ = ∇θ · (−e.Y, e.X); a rotation whose angle varies from place to
                            // place has determinant 1 + σ.
                            minSigma = Math.Min(minSigma, -e.Y * gx + e.X * gy);
                            rotCap = Math.Max(rotCap, 2 * e.Length * Math.Abs(Math.Sin(theta[c] / 2)));
                        }
                    // A masked twist whose angle changes too fast across the offset would fold
                    // the pattern: scale the angle down so 1 + σ stays above the floor.
                    double twistScale = string.IsNullOrEmpty(m.MaskName) == false && 1 + minSigma < MinDet ? -.75 / minSigma : 1;
                    // −0.75/minSigma equals (1 − MinDet)/(−σ); for example, minSigma = −1.5 gives
                    // a factor of 0.5, and 1 + 0.5·(−1.5) = 0.25.
                    if (twistScale < .999) { deg *= twistScale; note = $"a twist at {twistScale * 100:0} % of its angle (more would fold the pattern over itself)"; }
                    // Twists stay out of _dx and _dy; Eval and ToDesign rotate by them exactly,
                    // and _scale does not apply to them.
                    _twists.Add((m, all, centre, deg)); _twistAt.Add(all.IndexOf(m));
                    maxRot += rotCap;
                }
            }

            // The largest scale s ≤ 1 at which each cell corner's determinant
            // det(I + s·∇D) = 1 + s·tr∇D + s²·det∇D stays ≥ MinDet.
            double fold = 1;
            // Each cell has corners c, rt, up and ru. With a period, the last column pairs with
            // column 0, so the loop runs over every column.
            for (int iy = 0; iy + 1 < _ny; iy++)
                for (int ix = 0; ix + (_period > 0 ? 0 : 1) < _nx; ix++)
                {
                    int c = iy * _nx + ix, rt = iy * _nx + Wrap2(ix), up = c + _nx, ru = rt + _nx;
                    for (int e = 0; e < 4; e++)
                    {
                        // Each corner takes the x-difference from its own bottom or top edge and
                        // the y-difference from its own left or right edge.
                        bool yFar = e >= 2, xFar = (e & 1) == 1;
                        double qx = ((yFar ? _dx[ru] - _dx[up] : _dx[rt] - _dx[c]) / _h);
                        double qy = ((yFar ? _dy[ru] - _dy[up] : _dy[rt] - _dy[c]) / _h);
                        double gxg = ((xFar ? _dx[ru] - _dx[rt] : _dx[up] - _dx[c]) / _h);
                        double gyg = ((xFar ? _dy[ru] - _dy[rt] : _dy[up] - _dy[c]) / _h);
                        // ghat is the trace of ∇D and dh is its determinant.
                        double ghat = qx + gyg;
                        double dh = qx * gyg - gxg * qy;
                        // Cells that already hold the floor at the current fold are skipped, so
                        // fold only ever needs to shrink.
                        if (1 + fold * ghat + fold * fold * dh >= MinDet) continue;
                        double clamp = 1 - MinDet;
                        double root = double.MaxValue;
                        // When the quadratic term vanishes, 1 + s·tr = MinDet gives s = −0.75/tr;
                        // for example, tr = −1.5 gives 0.5.
                        if (Math.Abs(dh) < 1e-14) root = -clamp / ghat;
                        else
                        {
                            // This solves dh·s² + ghat·s + (1 − MinDet) = 0. The discriminant is
                            // floored at zero, so a missing real pair becomes a double root.
                            double disc = Math.Sqrt(Math.Max(0, ghat * ghat - 4 * dh * clamp));
                            double r1 = (-ghat - disc) / (2 * dh), r2 = (-ghat + disc) / (2 * dh);
                            // Takes the smallest positive root, which is the first scale at which
                            // the determinant reaches the floor.
                            root = Math.Min(r1 > 0 ? r1 : double.MaxValue, r2 > 0 ? r2 : double.MaxValue);
                        }
                        if (root > 0 && root < fold) fold = root;
                    }
                }
              _scale = fold;
            double maxSq = 0;
            for (int c = 0; c < n; c++) maxSq = Math.Max(maxSq, _dx[c] * _dx[c] + _dy[c] * _dy[c]);
            // Adds the twist chords to the scaled length of the largest push.
            MaxShift = Math.Sqrt(maxSq) * _scale + maxRot;
            if (_scale < .999) Note = $"Position modifiers at {_scale * 100:0} % of their values (more would fold the pattern over itself)";
            // The twist note is appended after the scale note with a separator, or carries the
            // prefix on its own.
            if (note != null) Note = Note == null ? "Position modifiers: " + note : Note + " · " + note;
        }

        /// <summary>
        /// Passing false skips the finite differences of the twist angles, because only the
        /// displacement is needed.
        /// </summary>
        public Vec2 Shift(Vec2 d) { Eval(d, out var s, out var _, out var _, false); return s; }
        public Vec2 ToMapping(Vec2 d) { Eval(d, out var s, out var _, out var _, false); return d + s; }

        /// <summary>
        /// The design point that the map takes to m: a first guess undoes the twists, last
        /// first, or subtracts the shift when there are none; Newton steps with halving then
        /// refine it until the forward map meets m.
        /// </summary>
        public Vec2 ToDesign(Vec2 m)
        {
            // Start from the mapped point; each twist is undone using the mask value at the
            // current guess, so this is only a first estimate.
            var x = m;
            for (int i = _twists.Count - 1; i >= 0; i--)      // last first
            {
                // Rotate back by the angle the twist's mask gives at the current point.
                var (tm, all, c, ang0) = _twists[i];
                var yc = _period > 0 ? new Vec2(c.X + _period * Math.Round((x.X - c.X) / _period), c.Y) : c;
                double an = -ang0 * ModifierStack.Masked(all, tm, x, _outline);
                var off = x - yc;
                x = yc + new Vec2(Math.Cos(an) * off.X - Math.Sin(an) * off.Y, Math.Sin(an) * off.X + Math.Cos(an) * off.Y);
            }
            // With no twists, m − D(m) is the first guess.
            if (_twists.Count == 0) { Eval(m, out var dd0, out var _, out var _, true); x = m - dd0; }
            Eval(x, out var z, out var u, out var v, true);
            var e = x + z - m;
            const int MaxSteps = 40;
            // Stops when the residual falls below 1e-10 or after 40 steps, whichever comes first.
            for (int step = 0; step < MaxSteps && e.Length >= 1e-10; step++)
            {
                // y − step·(I + J)⁻¹ r, halving the step until the residual comes down.
                double a = 1 + u.X, b = v.X, c = u.Y, d = 1 + v.Y;
                double det = a * d - b * c;
                // A nearly singular Jacobian falls back to stepping by the residual itself.
                var delta = Math.Abs(det) < 1e-9 ? e : new Vec2((d * e.X - b * e.Y) / det, (-c * e.X + a * e.Y) / det);
                double s = 1;
                var y = x; Vec2 rn = e, zn = z, un = u, vn = v;
                // Halves the step up to eight times, down to 1/128. If no halving lowers the
                // residual, the last point tried is still taken.
                for (int half = 0; half < 8; half++)
                {
                    y = x - delta * s;
                    Eval(y, out zn, out un, out vn, true);
                    rn = y + zn - m;
                    if (rn.Length < e.Length) break;
                    s *= .5;
                }
                x = y; e = rn; z = zn; u = un; v = vn;
            }
            return x;
        }

        Vec2 At(int ix, int iy) => new Vec2(_x0 + ix * _h, _y0 + iy * _h);
        /// <summary>
        /// Gives the left neighbour of a column, wrapping around the period or clamping at column
        /// 0.
        /// </summary>
        int Wrap(int ix) => _period > 0 ? (ix + _nx - 1) % _nx : Math.Max(ix - 1, 0);
        /// <summary>
        /// Gives the right neighbour of a column, wrapping to column 0 or clamping at the last
        /// column.
        /// </summary>
        int Wrap2(int ix) => _period > 0 ? (ix + 1) % _nx : Math.Min(ix + 1, _nx - 1);

        void Eval(Vec2 p, out Vec2 d, out Vec2 ddx, out Vec2 ddy, bool slopes = true)
        {
            double fx = (p.X - _x0) / _h, fy = (p.Y - _y0) / _h;
            if (_period > 0) { fx %= _nx; if (fx < 0) fx += _nx; }      // one period apart are the same cell
            else fx = Math.Max(0, Math.Min(_nx - 1 - 1e-9, fx));
            fy = Math.Max(0, Math.Min(_ny - 1 - 1e-9, fy));
            // iy is capped at _ny − 2 so that the upper row c and dd exists; with a period, ix may
            // be the last column and b wraps to column 0.
            int ix = Math.Min((int)fx, _nx - 1), iy = Math.Min((int)fy, _ny - 2);
            double tx = fx - ix, ty = fy - iy;
            int a = iy * _nx + ix, b = iy * _nx + (_period > 0 ? (ix + 1) % _nx : Math.Min(ix + 1, _nx - 1)), c = a + _nx, dd = b + _nx;
            double Lerp(double[] v) => v[a] * (1 - tx) * (1 - ty) + v[b] * tx * (1 - ty) + v[c] * (1 - tx) * ty + v[dd] * tx * ty;
            // Gx and Gy are the exact partial derivatives of the bilinear patch in Lerp.
            double Gx(double[] v) => ((v[b] - v[a]) * (1 - ty) + (v[dd] - v[c]) * ty) / _h;
            double Gy(double[] v) => ((v[c] - v[a]) * (1 - tx) + (v[dd] - v[b]) * tx) / _h;
            // Only the grid part is multiplied by _scale.
            d = new Vec2(Lerp(_dx), Lerp(_dy)) * _scale;
            ddx = new Vec2(Gx(_dx), Gx(_dy)) * _scale;
            ddy = new Vec2(Gy(_dx), Gy(_dy)) * _scale;
            foreach (var (tm, tall, tc, angle) in _twists)
            {
                // θ = angle·mask(p): the twist rotates p about tc by θ, adding R(θ)(p − tc) − (p − tc)
                // to D, and to its slopes the rotation's own plus the swept arc times ∇θ.
                double A(double x, double y) => angle * ModifierStack.Masked(tall, tm, new Vec2(x, y), _outline);
                double th = A(p.X, p.Y);
                // Central differences with a step of 0.0001 on each side; when slopes is false
                // both are 0, and only the rotation term below enters the slopes.
                double tdx = slopes ? (A(p.X + .0001, p.Y) - A(p.X - .0001, p.Y)) / .0002 : 0;
                double tdy = slopes ? (A(p.X, p.Y + .0001) - A(p.X, p.Y - .0001)) / .0002 : 0;
                if (th == 0 && (!slopes || (tdx == 0 && tdy == 0))) continue;
                var yt = _period > 0 ? new Vec2(tc.X + _period * Math.Round((p.X - tc.X) / _period), tc.Y) : tc;
                var e = p - yt;
                double ct = Math.Cos(th), st = Math.Sin(th);
                var r = new Vec2(ct * e.X - st * e.Y, st * e.X + ct * e.Y);
                // er is r turned by 90°, which is the derivative of R(θ)e with respect to θ.
                var er = new Vec2(-r.Y, r.X);
                d += r - e; ddx += new Vec2(ct - 1, st) + er * tdx; ddy += new Vec2(-st, ct - 1) + er * tdy;
            }
        }
    }
}
