using System;
using System.Collections.Generic;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A finished tiling: the facets and custom cells of a lattice, or the crease network of a
    /// sketch, with the counts and notes of the build.
    /// </summary>
    public sealed class GeoLayout
    {
        public GeoLattice Lattice;
        public readonly List<GeoFacet> Facets = new List<GeoFacet>();
        /// <summary>The cells built from a custom tile.</summary>
        public readonly List<GeoCustomCell> CustomCells = new List<GeoCustomCell>();
        /// <summary>The crease network's pieces that are built.</summary>
        public readonly List<int> SketchPieces = new List<int>();
        public CreaseNetwork Network;
        /// <summary>The quads the sketch's built pieces are meshed into.</summary>
        public CreaseQuads Quads;
        public int Cells;
        public int BorderCells, BorderFacets, LockedCells, FlatLeftOut, DroppedCells, SharpEdgeCells;
        public int SkippedCells;
        public GeoSettings Used;
        public string FitNote;
        public double MaxHeight;
        /// <summary>Per point: the smoothing's effect, 1 where there is none.</summary>
        public Func<Vec2, double> SmoothFactor;
        /// <summary>True when only the smoothing is built: the tiles then add nothing unless
        /// <see cref="TilesSmooth"/>, which scales them by the smoothing.</summary>
        public bool SmoothOnly;
        public bool TilesSmooth;
        /// <summary>The creases drawn and generated (not the border, keep-out and sharp-edge ones
        /// the build adds to the network).</summary>
        public List<(Vec2[] Points, bool Closed)> CreaseCurves;
        public double BorderCreaseMm;
        /// <summary>Cells that would meet the rest of the lattice at a single point, dropped so each
        /// cell touches its neighbours along a full edge.</summary>
        public int PointContactCells;

        public static readonly string[] TileVariables = { "t", "d", "r", "a", "lx", "ly", "x", "y", "H", "T", "c", "rank", "cx", "cy", "L" };
        public static readonly string[] LayerVariables = { "x", "y", "c", "L" };

        /// <summary>All faces the layout builds: the facets, each custom cell's faces and the sketch pieces.</summary>
        public int FaceCount => Facets.Count + CustomCells.Sum(c => c.Source.Faces.Count) + SketchPieces.Count;

        // The rim strip round the part's open border: heights fade by it.
        RimFade _rim;
        bool _layerModifiers;    // does any modifier touch the layers: otherwise the stack is not asked per point
        Dictionary<int, double> _regionFactor;
        public RimFade Rim => _rim;

        double RimFactor(Vec2 m) => _rim?.Factor(m) ?? 1;

        void PrepareLayers(GeoSettings s)
        {
            _layers = s.Layers.Where(l => l.Enabled && !string.IsNullOrWhiteSpace(l.Expression))
                .Select(l => { try { return GeoExpression.Compile(l.Expression, LayerVariables); }
                               catch (FormatException e) { throw new InvalidOperationException($"Layer '{l.Name}': {e.Message}"); } })
                .ToArray();
            foreach (var f in _modifiers.OfType<LayerFormula>())
            {
                f.CellSize = _cellSize;
                if (f.Error != null) throw new InvalidOperationException($"Layer '{f.Name}': {f.Error}");
            }
            // Modifiers without an effect on the layers leave them alone.
            _layerModifiers = _modifiers.Any(m => m.GeoEffect == GeoTarget.Layer && m.Combine != ModifierCombine.MaskOnly);
        }

        /// <summary>Whether a sharp edge of the face crosses the cell's polygon, or runs through its
        /// inside clear of its edges (also one period over, on a closed face).</summary>
        bool SharpCrosses(Vec2[] poly)
        {
            if (_sharp.Count == 0) return false;
            double per = _outline != null && _outline.Period > 0 ? _outline.Period : 0;
            double minX = poly.Min(p => p.X), maxX = poly.Max(p => p.X);
            double minY = poly.Min(p => p.Y), maxY = poly.Max(p => p.Y);
            double D(Vec2 p, Vec2 w, Vec2 y) => (w.X - p.X) * (y.Y - p.Y) - (w.Y - p.Y) * (y.X - p.X);
            foreach (var (aw, ay) in _sharp)
            foreach (double shift in per > 0 ? new[] { 0.0, per, -per } : new[] { 0.0 })
            {
                var p = new Vec2(aw.X + shift, aw.Y);
                var q = new Vec2(ay.X + shift, ay.Y);
                // This is a bounding-box reject before the per-side tests.
                if (Math.Max(p.X, q.X) < minX || Math.Min(p.X, q.X) > maxX || Math.Max(p.Y, q.Y) < minY || Math.Min(p.Y, q.Y) > maxY) continue;
                for (int i = 0; i < poly.Length; i++)
                {
                    var a = poly[i]; var b = poly[(i + 1) % poly.Length];
                    double l1 = (q - p).Length, l2 = (b - a).Length;
                    if (l1 < 1e-9 || l2 < 1e-9) continue;
                    double d1 = D(p, q, a) / l1, d2 = D(p, q, b) / l1;
                    double d3 = D(a, b, p) / l2, d4 = D(a, b, q) / l2;
                    // a proper crossing, clear of all four ends
                    if (d1 * d2 < 0 && d3 * d4 < 0 && Math.Abs(d1) > 1e-6 && Math.Abs(d2) > 1e-6 && Math.Abs(d3) > 1e-6 && Math.Abs(d4) > 1e-6)
                        return true;
                }
                // An edge that lies wholly inside the cell crosses no side, so its midpoint is
                // tested instead.
                var mid = (p + q) * 0.5;
                if (PolyClip.Inside(mid, poly))
                {
                    // inside: it counts unless the middle lies on the polygon's edge
                    double best = double.MaxValue;
                    for (int i = 0; i < poly.Length; i++)
                    {
                        var a = poly[i]; var b = poly[(i + 1) % poly.Length];
                        double ab = (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y);
                        double u = ab < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((mid.X - a.X) * (b.X - a.X) + (mid.Y - a.Y) * (b.Y - a.Y)) / ab));
                        best = Math.Min(best, (mid - (a + (b - a) * u)).Length);
                    }
                    // A midpoint within 1e-6 of the cell's outline is an edge lying on the cell's
                    // side, and that does not count.
                    if (best > 1e-6) return true;
                }
            }
            return false;
        }

        /// <summary>Whether any keep-out reaches into the polygon: a point of the zone inside it, or
        /// an edge of the zone crossing one of its edges (also one period over, on a closed face).</summary>
        bool LockReachesInto(Vec2[] poly)
        {
            bool Crosses(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
            {
                double D(Vec2 p, Vec2 q, Vec2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
                // This test is strict: collinear or touching segments give a product of 0 and are
                // not counted as crossing.
                return D(a, b, c) * D(a, b, d) < 0 && D(c, d, a) * D(c, d, b) < 0;
            }
            double per = _outline != null && _outline.Period > 0 ? _outline.Period : 0;
            foreach (var z in _locks)
            {
                // The keep-out is approximated by a 72-sided polygon for this test.
                var zone = z.Polygon(72);
                foreach (double shift in per > 0 ? new[] { 0.0, per, -per } : new[] { 0.0 })
                {
                    var pts = shift == 0 ? zone : zone.Select(p => new Vec2(p.X + shift, p.Y)).ToArray();
                    // A zone point inside the cell catches a zone wholly inside it, which crosses
                    // none of its sides.
                    if (pts.Any(p => PolyClip.Inside(p, poly))) return true;
                    for (int i = 0; i < pts.Length; i++)
                        for (int j = 0; j < poly.Length; j++)
                            if (Crosses(pts[i], pts[(i + 1) % pts.Length], poly[j], poly[(j + 1) % poly.Length]))
                                return true;
                }
            }
            return false;
        }

        /// <summary>Signed minimum distance from a map point to the nearest keep-out edge.</summary>
        public double LockDistance(Vec2 m)
        {
            double Dist(Vec2 p)
            {
                double d = double.PositiveInfinity;
                foreach (var c in _locks) d = Math.Min(d, c.SignedDistance(p));
                return d;
            }
            // On a closed face the point is wrapped into one period and then measured at its place
            // and one period to either side. A zone near the seam then counts from both sides.
            if (_outline == null || _outline.Period <= 0) return Dist(m);
            var q = _outline.Wrap(m);
            double per = _outline.Period;
            return Math.Min(Dist(q), Math.Min(Dist(new Vec2(q.X + per, q.Y)), Dist(new Vec2(q.X - per, q.Y))));
        }

        /// <summary>Whether the grid is bent: tiles follow the surface, like creases do.</summary>
        public bool Warped => _warped || _flow != null;
        /// <summary>The edge lines the grid is pulled onto, when that option is on.</summary>
        public EdgeFlow Flow => _flow;
        bool _warped;
        EdgeFlow _flow;
        /// <summary>The families of lines a lattice is cut from, in millimetres.</summary>
        public static List<LineFamily> LineFamilies(GeoSettings s)
        {
            // The cell size is clamped to at least 0.05 mm, so that spacings never reach zero.
            double cell = Math.Max(0.05, s.CellSize);
            double stretch = s.Stretch > 0 ? s.Stretch : 1;
            double rot = s.Rotation * Math.PI / 180.0;
            Vec2 origin = new Vec2(s.OffsetX, s.OffsetY);
            var list = new List<LineFamily>();
            // The map takes an abstract lattice point through the stretch on Y, then the rotation,
            // then the offset.
            Vec2 Tr(Vec2 p) => new Vec2(p.X, p.Y * stretch).Rotated(rot) + origin;
            void Add(double angleDeg, double spacing, double refAlongNormal, bool snap = true)
            {
                double a = angleDeg * Math.PI / 180.0;
                var norm = new Vec2(Math.Cos(a), Math.Sin(a));
                var dir0 = new Vec2(-norm.Y, norm.X);
                // Two points one spacing apart along the family's normal are carried through the
                // map. Their distance along the new normal is the family's spacing after the map.
                // For example, a 0° family with stretch 2 and no rotation has its normal turn into
                // (1,0), so its spacing stays as it was. The 90° family has a normal of (0,2)
                // before normalising, so its spacing doubles.
                var p0 = dir0 * refAlongNormal;
                var p1 = dir0 * (refAlongNormal + spacing);
                // transform the abstract lines through, then re-describe them
                var dirX = new Vec2(norm.X, norm.Y * stretch).Rotated(rot);
                var dir = dirX.Normalized();
                var nrm = new Vec2(-dir.Y, dir.X);
                var a2 = Tr(p0);
                var b2 = Tr(p1);
                double newSpacing = Math.Abs(nrm.X * (b2 - a2).X + nrm.Y * (b2 - a2).Y);
                list.Add(new LineFamily
                {
                    Dir = dir,
                    Normal = nrm,
                    Spacing = newSpacing,
                    Ref = nrm.X * a2.X + nrm.Y * a2.Y,
                    LocalAngle = angleDeg,
                    Snappable = snap && newSpacing > 1e-9,
                });
            }

            switch (s.Lattice)
            {
                case GeoLatticeType.Square:
                    Add(0, cell, 0); Add(90, cell, 0);
                    break;
                case GeoLatticeType.Diamond:
                    // The diagonal families are spaced cell/√2 apart, so the diamonds they form
                    // have sides equal to cell.
                    Add(45, cell / Math.Sqrt(2), 0); Add(135, cell / Math.Sqrt(2), 0);
                    break;
                case GeoLatticeType.Triangle:
                    {
                        // The height of an equilateral triangle of side "cell" is cell·√3/2. For
                        // example, cell 10 gives 8.66 mm between lines.
                        double h = cell * Math.Sqrt(3) / 2;
                        Add(0, h, 0); Add(60, h, 0); Add(120, h, 0);
                        break;
                    }
                case GeoLatticeType.Strips:
                    {
                        // parallel lines along one axis, cut into chunks
                        double chunk = s.ChunkLength > 0 ? s.ChunkLength : 4 * cell;
                        Add(0, cell, 0);
                        Add(90, chunk, 0);
                        break;
                    }
                case GeoLatticeType.Voronoi:
                    {
                        // the triangle families, not snapped
                        double h = cell * Math.Sqrt(3) / 2;
                        Add(0, h, 0, false); Add(60, h, 0, false); Add(120, h, 0, false);
                        break;
                    }
                default:
                    {
                        // hex: the same three families, offset by half a step
                        double h = cell * Math.Sqrt(3) / 2;
                        // Shifting each family by half a spacing puts the lines off the triangle
                        // vertices, which gives the hex tiling.
                        Add(0, h, h / 2); Add(60, h, h / 2); Add(120, h, h / 2);
                        break;
                    }
            }
            return list;
        }

        /// <summary>Where a point of the ideal grid really is, once the part is bent.</summary>
        public Vec2 Warp(Vec2 d)
        {
            var w = Wave(d);
            return _flow == null ? w : _flow.ToMapping(w);
        }

        Vec2 Wave(Vec2 d)
        {
            if (!_warped) return d;
            var rel = d - _waveOrigin;
            double along = rel.X * _waveDir.X + rel.Y * _waveDir.Y;
            double amp = _amp0, ph = _phase0;
            if (_morph)
            {
                // Along the crossing axis: the wave blends from one shape to the other. Around a
                // closed face it blends with the position around, so the two ends of the band match.
                double t = _morphAround
                    ? 0.5 - 0.5 * Math.Cos(2 * Math.PI * (d.X - _periodStart) / _period)
                    : Math.Max(0, Math.Min(1, ((rel.X * _waveNormal.X + rel.Y * _waveNormal.Y) - _acrossLo) / _acrossSpan));
                amp = _amp0 + (_amp1 - _amp0) * t;
                ph = _phase0 + (_phase1 - _phase0) * t;
            }
            // The point moves along the wave's normal by amp·sin(2π·along/λ + phase).
            return d + _waveNormal * (amp * Math.Sin(2 * Math.PI * along / _waveLength + ph));
        }

        FaceOutline _outline;
        List<Modifier> _modifiers;
        List<KeepOutZone> _locks = new List<KeepOutZone>();
        List<(Vec2 A, Vec2 B)> _sharp = new List<(Vec2 A, Vec2 B)>();
        double _cellSize;    // the layers' c variable
        GeoExpression[] _layers = new GeoExpression[0];
        double[] _layerVars;  // the layer formulas' x, y, c and L

        double _period;
        double _waveLength, _acrossLo, _acrossSpan, _periodStart;
        bool _morph, _morphAround;
        Vec2 _waveDir, _waveNormal, _waveOrigin;
        double _amp0, _amp1, _phase0, _phase1;

        /// <summary>Sets up the wave that bends the grid: along the lattice's first step turned by
        /// the warp angle, fitted to a whole number of waves around a closed face, and noted where
        /// it is too steep.</summary>
        void SetupWarp(GeoSettings s, GeoLattice lat, FaceOutline outline, Vec2 min, Vec2 max, double period, ref string note)
        {
            _warped = s.Warped;
            if (!_warped) return;

            // along the lattice's first step, turned by the warp angle
            var along = lat.StepX * (1.0 / Math.Max(1e-12, lat.StepX.Length));
            _waveDir = along.Rotated(s.WarpAngle * Math.PI / 180.0);
            _waveNormal = new Vec2(-_waveDir.Y, _waveDir.X);
            _waveOrigin = new Vec2(s.OffsetX, s.OffsetY);
            _amp0 = s.WarpAmplitude;
            _amp1 = s.WarpMorph ? s.WarpAmplitudeEnd : s.WarpAmplitude;
            _phase0 = s.WarpPhase * Math.PI / 180.0;
            _phase1 = (s.WarpMorph ? s.WarpPhaseEnd : s.WarpPhase) * Math.PI / 180.0;
            _morph = s.WarpMorph;
            // The wavelength is kept at 0.5 mm or more. This bounds the sine's frequency and the
            // slope check below.
            _waveLength = Math.Max(0.5, s.WarpWavelength);
            _period = period;
            _periodStart = outline?.PeriodStart ?? 0;

            if (period > 0 && Math.Abs(_waveDir.X) > 1e-6)
            {
                // Around a closed outline the wave has to meet itself a whole number of times,
                // or it does not join at the seam.
                double across = Math.Abs(_waveDir.X) * period;
                // The distance around is rounded to whole waves, with at least one. For example, a
                // period of 100 with a wavelength of 30 gives 3 waves, and the wavelength becomes
                // 33.33 mm.
                int n = Math.Max(1, (int)Math.Round(across / _waveLength));
                // A wave direction with both X and Y parts cannot close on itself around the face,
                // so it is only noted.
                if (Math.Abs(_waveDir.Y) > 1e-6)
                    note = (note != null ? note + " · " : "") + "the wave is not seamless around: set its direction along or across the axis";
                else
                {
                    _waveLength = across / n;
                    note = (note != null ? note + " · " : "") + $"{n} waves around ({_waveLength:0.##} mm)";
                }
            }
            // morphing along a crossing axis that runs around the part would put the modulation
            // across each seam instead of along it
            _morphAround = _morph && period > 0 && Math.Abs(_waveNormal.X) > 0.5;

            // the span across the wave, for the morph
            var corners = new[] { min, new Vec2(max.X, min.Y), max, new Vec2(min.X, max.Y) }
                .Select(c => (c - _waveOrigin)).Select(c => c.X * _waveNormal.X + c.Y * _waveNormal.Y).ToArray();
            _acrossLo = corners.Min();
            // The span is at least 1e-6, so the morph's division stays finite on a degenerate box.
            _acrossSpan = Math.Max(1e-6, corners.Max() - _acrossLo);
            // a slope steeper than 1 folds the cells
            if (Math.Max(Math.Abs(_amp0), Math.Abs(_amp1)) * 2 * Math.PI / _waveLength > 1)
                note = (note != null ? note + " · " : "") + "⚠ the wave is very steep for its length: cells may fold (raise the wavelength)";
        }
        /// <summary>Builds the tiling over one face's outline, between min and max on its map.</summary>
        public static GeoLayout Build(GeoSettings s, FaceOutline outline, Vec2 min, Vec2 max)
        {
            double period = outline?.Period ?? 0;
            string note = null;

            if (period > 0 && s.IsRadial)
                note = "a radial lattice is not repeated around (keep it within the faces' turn)";
            else if (s.Lattice == GeoLatticeType.Voronoi && outline?.Scale != null)
                note = s.SizeFollowsRadius <= 0 ? "Voronoi: cells of one size on the faces" : $"Voronoi: cell size follows the radius {Math.Min(100, s.SizeFollowsRadius):0.#} %";
            else if (period > 0 && s.Lattice != GeoLatticeType.Sketch)
            {
                // Around a closed face, the lattice is fitted to a whole number of steps per turn
                // where its rotation lets it: Rotation 0 or 90.
                double rot = ((s.Rotation % 180) + 180) % 180;
                bool atZero = rot < 1e-6 || rot > 179.999999, atSide = Math.Abs(rot - 90) < 1e-6;
                if (s.Lattice == GeoLatticeType.Strips && atZero && s.CellSize > 0)
                {
                    double want = s.ChunkLength > 0 ? s.ChunkLength : 4 * s.CellSize;
                    // For example, a period of 100 with a wanted chunk of 30 gives 3 chunks of
                    // 33.333 mm.
                    int chunks = Math.Max(1, (int)Math.Round(period / want));
                    // The settings are cloned before any change, so the caller's copy is left
                    // alone.
                    s = s.Clone();
                    s.ChunkLength = period / chunks;
                    note = $"fitted around: {chunks} chunks × {s.ChunkLength:0.###} mm";
                }
                else if ((s.Lattice == GeoLatticeType.Strips || s.Lattice == GeoLatticeType.Square) && atSide && s.CellSize > 0)
                {
                    // At 90° the cells run around the face with their stretched size, so the count
                    // is fitted on size·stretch and the stretch is then divided back out.
                    double pitch = s.CellSize * (s.Stretch > 0 ? s.Stretch : 1);
                    int count = Math.Max(1, (int)Math.Round(period / pitch));
                    double newSize = period / count / (s.Stretch > 0 ? s.Stretch : 1);
                    if (Math.Abs(newSize - s.CellSize) > 1e-9)
                    {
                        s = s.Clone();
                        s.CellSize = newSize;
                    }
                    // The length shown is the period over the count, which is the fitted pitch.
                    note = $"fitted around: {count} {(s.Lattice == GeoLatticeType.Strips ? "strips" : "cells")} × {period / count:0.###} mm";
                }
                else if (s.CellSize > 0 && atZero)
                {
                    int n = Math.Max(1, (int)Math.Round(period / s.CellSize));
                    double size = period / n;
                    if (Math.Abs(size - s.CellSize) > 1e-9) { s = s.Clone(); s.CellSize = size; }
                    note = $"fitted around: {n} cells × {size:0.###} mm";
                }
                else note = s.Lattice == GeoLatticeType.Strips || s.Lattice == GeoLatticeType.Hex
                    ? "not seamless around: set Rotation to 0 or 90°" : "not seamless around: set Rotation to 0 (or 180)°";
            }

            // A custom tile is only placed on the regular lattices. This is checked before the
            // sketch branch, so a sketch lattice is never rejected here.
            if (s.Profile == GeoProfile.Custom && (s.Lattice == GeoLatticeType.Voronoi || s.IsRadial))
                throw new InvalidOperationException($"A custom tile needs a regular lattice (Square, Hex, Triangle or Diamond), not {s.Lattice}.");

            if (s.Lattice == GeoLatticeType.Sketch) return BuildSketch(s, outline, min, max, note, period);

            if ((s.Warped || s.Follows) && s.Profile == GeoProfile.Custom)
                throw new InvalidOperationException("Warp and Follow edges work with the built-in profiles, not a custom tile.");
            // Edge flow is built from the unwarped line families.
            var flow = s.Follows ? EdgeFlow.Build(outline, s.FollowEdges, LineFamilies(s), s.FollowReach, s.FollowSnap) : null;
            if (flow?.Note != null) note = (note != null ? note + " · " : "") + flow.Note;
            // The largest possible displacement is the wave's greater amplitude plus the flow's
            // shift.
            double bend = (s.Warped ? Math.Max(Math.Abs(s.WarpAmplitude), s.WarpMorph ? Math.Abs(s.WarpAmplitudeEnd) : 0) : 0)
                        + (flow?.MaxShift ?? 0);
            // The lattice reaches out by the bend, so the bent grid still covers the outline.
            var lat = GeoLattice.Build(s, min - new Vec2(bend, bend), max + new Vec2(bend, bend), period, outline);
            if (lat.Note != null) note = (note != null ? note + " · " : "") + lat.Note;
            // SetBorder has to run on the modifier list before the layout copies its enabled
            // modifiers.
            ModifierStack.SetBorder(s.Modifiers, s.EdgeFadeUsed);
            var layout = new GeoLayout
            {
                Lattice = lat,
                _cellSize = s.CellSize,
                _period = period, Used = s,
                _modifiers = s.Modifiers.Where(m => m.Enabled).ToList(),
                _outline = outline,
                _locks = s.Locks.Where(l => l.Enabled).ToList(),
                _sharp = s.CleanApplies && outline != null ? outline.SharpEdges : new List<(Vec2, Vec2)>(),
            };
            // This check comes after _locks has been filled, because it needs the enabled
            // keep-outs.
            if (layout._locks.Count > 0 && s.Profile == GeoProfile.Custom && !s.CleanApplies)
                throw new InvalidOperationException("Keep-outs work with the built-in profiles, not a custom tile.");
            // SetupWarp must run before the loop below, because layout.Warp reads its fields.
            layout.SetupWarp(s, lat, outline, min, max, period, ref note);
            // The flow is set after SetupWarp, and Warp applies it after the wave.
            layout._flow = flow;
            layout.FitNote = note;

            var lattice = layout.Lattice;
            GeoExpression expr = null;
            if (s.Profile == GeoProfile.Expression)
                try { expr = GeoExpression.Compile(s.Expression, TileVariables); }
                catch (FormatException e) { throw new InvalidOperationException("Tile formula: " + e.Message); }
            // PrepareLayers reads _cellSize and _modifiers, which were set above.
            layout.PrepareLayers(s);
            var axX = lattice.StepX * (1.0 / Math.Max(1e-12, lattice.StepX.Length));
            var axY = lattice.StepY * (1.0 / Math.Max(1e-12, lattice.StepY.Length));
            CustomTile custom = s.Profile == GeoProfile.Custom ? s.CustomTile : null;
            if (s.Profile == GeoProfile.Custom)
            {
                if (custom == null || custom.Faces.Count == 0)
                    throw new InvalidOperationException("Profile = Custom: no tile yet. Model one on 'Draw cell outline', select it and click 'Use selected tile'.");
                if (custom.Lattice != s.Lattice)
                    throw new InvalidOperationException($"The custom tile was modelled for the {custom.Lattice} lattice: switch back to {custom.Lattice}, or pick a tile for {s.Lattice}.");
            }
            foreach (var cell in lattice.Cells)
            {
                // on a closed face, each cell once per period
                if (period > 0 && !outline.OncePerPeriod(cell.Center.X)) continue;
                var corners0 = cell.Corners.Select(i => lattice.Vertices[i]).ToArray();
                double scale = GeoTiles.ScaleOf(cell, s, outline, layout.Warp);
                if (scale < 1.0)
                    corners0 = corners0.Select(c => cell.Center + (c - cell.Center) * scale).ToArray();
                // Cells wholly outside the outline are skipped; those the outline cuts are partial.
                bool partial = false;
                if (outline != null && !outline.IsEmpty)
                {
                    // The corners and side midpoints are warped before the test. This catches an
                    // outline that cuts a side between two corners.
                    var corners = corners0.Concat(corners0.Select((c, k) => (c + corners0[(k + 1) % corners0.Length]) * 0.5)).Select(layout.Warp).ToArray();
                    var center = layout.Warp(cell.Center);
                    int inside = corners.Count(outline.Contains);
                    double reach = corners.Max(c => (c - center).Length);
                    outline.ClosestBoundaryPoint(center, out double distCenter);
                    // A cell is outside only when no sample point is inside, the centre is
                    // outside, and the boundary is farther from the centre than the cell reaches.
                    if (inside == 0 && !outline.Contains(center) && distCenter > reach) continue;
                    partial = inside < corners.Length || distCenter <= reach;
                }
                // Unless solid tiles are on, a cell the outline touches is dropped and counted.
                if (partial && !s.SolidTiles) { layout.DroppedCells++; continue; }
                // A cell that a sharp edge of the face runs through is left out, so the edge stays sharp.
                if (layout._sharp.Count > 0)
                {
                    // every side of the cell in quarters
                    var poly = new List<Vec2>();
                    for (int i = 0; i < corners0.Length; i++)
                        for (int k = 0; k < 4; k++)
                            poly.Add(layout.Warp(Vec2.Lerp(corners0[i], corners0[(i + 1) % corners0.Length], k / 4.0)));
                    if (layout.SharpCrosses(poly.ToArray())) { layout.SharpEdgeCells++; continue; }
                }
                // The cells keep-outs claim: a cell whose middle or outline lies in a keep-out, or
                // one a keep-out reaches into within the cell's own reach, is left out.
                double lockDist = double.PositiveInfinity;
                if (layout._locks.Count > 0)
                {
                    var poly = new List<Vec2>();
                    for (int i = 0; i < corners0.Length; i++)
                        for (int k = 0; k < 4; k++)
                            poly.Add(layout.Warp(Vec2.Lerp(corners0[i], corners0[(i + 1) % corners0.Length], k / 4.0)));
                    var mid = layout.Warp(cell.Center);
                    lockDist = Math.Min(layout.LockDistance(mid), poly.Min(p => layout.LockDistance(p)));
                    // A cell is locked when the keep-out is within 1e-6 of it. It is also locked
                    // when the keep-out lies closer than the cell's reach and a real overlap test
                    // confirms it. The cheaper distance test is evaluated first.
                    if (lockDist < 1e-6 || lockDist < poly.Max(p => (p - mid).Length) && layout.LockReachesInto(poly.ToArray()))
                    { layout.LockedCells++; continue; }
                }
                var basePoly = GeoTiles.Tile(lattice, cell, s, outline, layout.Warp, scale);
                basePoly.Expr = expr; basePoly.AxisX = axX; basePoly.AxisY = axY;
                basePoly.CellSize = s.CellSize; basePoly.Period = period;
                // A cell scaled below 3 % is left out unless it is flat.
                if (scale < 0.03 && !cell.Flat)
                { layout.FlatLeftOut++; continue; }   // a scrap too small to be worth building
                if (s.CleanApplies && !cell.Flat && !basePoly.Strip)
                {
                    if (s.CleanFade && s.BorderFade > 0 && outline != null && !outline.IsEmpty)
                    {
                        // Sample points outside the outline count as distance 0, so any cell
                        // partly outside fades to the curve's value at 0.
                        double d = corners0.Concat(corners0.Select((c, k) => (c + corners0[(k + 1) % corners0.Length]) * 0.5))
                            .Select(layout.Warp).Min(p => outline.Contains(p) ? outline.DistanceToEdge(p, s.BorderFade) : 0);
                        // Lower scales the height, or for formula tiles the Lowered factor,
                        // because the formula gives the height itself.
                        Lower(basePoly, Falloff.Apply(s.FadeCurve, Math.Max(0, Math.Min(1, d / s.BorderFade))));
                    }
                    if (s.CleanFade && s.LockFade > 0 && !double.IsInfinity(lockDist))
                        Lower(basePoly, Falloff.Apply(s.FadeCurve, Math.Max(0, Math.Min(1, lockDist / s.LockFade))));
                    // A cell whose effective height falls under 1e-4 mm is skipped. Flat panels
                    // and layered faces are still built, since they have a surface of their own.
                    if (Math.Abs(basePoly.Height) * basePoly.Lowered < 1e-4 && basePoly.Profile != GeoProfile.FlatPanels && !s.HasLayers)
                    { layout.FlatLeftOut++; continue; }    // a cell pushed flat is not built
                }
                // A flat cell is clipped to its own scaled corners.
                if (cell.Flat) basePoly = basePoly.ClippedTo(corners0, true);

                if (custom != null)
                {
                    // the tile's unit cell mapped onto this lattice cell, mirrored where the cell is flipped
                    double sign = (cell.Flipped ? -1 : 1) / custom.CellSize;
                    layout.CustomCells.Add(new GeoCustomCell
                    {
                        Tile = basePoly,
                        Source = custom,
                        Center = cell.Center,
                        Ex = lattice.StepX * (sign * scale),
                        Ey = lattice.StepY * (sign * scale),
                        ZScale = basePoly.Height / custom.Peak,
                        Border = partial,
                    });
                    layout.Cells++;
                    // A border custom cell adds all of its faces to BorderFacets.
                    if (partial) { layout.BorderCells++; layout.BorderFacets += custom.Faces.Count; }
                    layout.MaxHeight = Math.Max(layout.MaxHeight, Math.Abs(basePoly.Height));
                }
                else
                {
                    int before = layout.Facets.Count;
                    GeoTiles.Facets(basePoly, layout.Facets);
                    if (cell.Flat)
                        for (int i = before; i < layout.Facets.Count; i++) layout.Facets[i].InsideLock = true;
                    layout.Cells++;
                    layout.MaxHeight = Math.Max(layout.MaxHeight, Math.Abs(basePoly.Height));
                }
            }
            if (s.CleanApplies)
            {
                // Point contacts are only removed when clean-up is on. This runs before BuildRim,
                // so the rim sees the final tiles.
                int points = layout.LeavePointContactsOut();
                if (points > 0) layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + $"{points} cell(s) that touched the others only at a corner left out";
            }
            layout.BuildRim(s);
            if (layout.SharpEdgeCells > 0)
                layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + $"{layout.SharpEdgeCells} cell(s) across a sharp edge left out (the edge stays sharp)";
            return layout;
        }

        // The smoothing's factor, and the share of it the tiles get: none when only the smoothing
        // is built and the tiles are not to follow it.
        double Smooth(Vec2 m) => SmoothFactor?.Invoke(m) ?? 1;
        /// <summary>
        /// With SmoothOnly and no TilesSmooth, tiles add 0. With TilesSmooth they scale by the
        /// smoothing. Otherwise they scale by 1.
        /// </summary>
        double TileK(Vec2 m) => SmoothOnly && !TilesSmooth ? 0 : TilesSmooth ? Smooth(m) : 1;

        public double Height(GeoFacet f, double t, Vec2 d, Vec2 m, GeoSettings s, FaceOutline outline)
        {
            // Strips take their height from StripHeight and the rim, not from the tile factor.
            double k = f.Tile.Strip ? 0 : TileK(m);
            return (f.Tile.Strip ? StripHeight(t, m, s) * Smooth(m) * RimFactor(m) : k == 0 ? 0 : f.Tile.HeightAt(f, t, d) * k) + LayerHeight(m) * Smooth(m);
        }
        public double Height(GeoCustomCell c, Vec3 tilePoint, Vec2 m, GeoSettings s, FaceOutline outline)
        {
            double k = TileK(m);
            double tile = (k == 0 ? 0 : tilePoint.Z * c.ZScale * (c.Tile?.PullFactor ?? 1) * k) + LayerHeight(m) * Smooth(m);
            // With clean-up, the fade was already put into each cell's height or Lowered when it
            // was built. Fading again here would apply it twice.
            if (s.CleanApplies) return tile;    // the fade was applied when the cells were built
            double w = s.EdgeFadeUsed;
            if (tile == 0 || w <= 0 || outline == null || outline.IsEmpty) return tile;
            double d = outline.Contains(m) ? outline.DistanceToEdge(m, w) : 0;
            // Points outside the outline get a factor of 0.
            return tile * (d <= 0 ? 0 : w <= 1e-9 ? 1 : Falloff.Apply(s.FadeCurve, d / w));
        }

        /// <summary>A strip tile's height across the strip (t from 0 to 1): the modifier-scaled
        /// height and top size, shaped by the profile (pillow and formula strips use the smooth one).</summary>
        double StripHeight(double t, Vec2 m, GeoSettings s)
        {
            // The height modifiers work in percent and start from 100, so with no modifier the
            // factor is 1.
            double heightFactor = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.Height, m, _outline, 100, true) / 100.0;
            double heightAdd = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.HeightMm, m, _outline, 0, false);
            double topSize = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.TopSize, m, _outline, s.TopSize, false);
            double height = s.Height * heightFactor + heightAdd;
            if (height == 0) return 0;
            // For example, t = 0.25 gives across = 0.5.
            double across = 1 - Math.Abs(2 * Math.Max(0, Math.Min(1, t)) - 1);  // 0 at either edge, 1 at the middle
            // The top inset is clamped to 95 %, so 1 − inset never reaches zero in the next line.
            double topInset = Math.Max(0, Math.Min(0.95, topSize / 100.0));
            // For example, with a top of 50 % and across 0.25, u is 0.5. The shape reaches its top
            // once across reaches 0.5.
            double u = Math.Min(1, across / (1 - topInset));
            var p = s.Profile == GeoProfile.Pillow || s.Profile == GeoProfile.Expression ? GeoProfile.Smooth : s.Profile;
            return height * GeoTiles.Shape(p, u);
        }

        /// <summary>Builds a sketch layout: the drawn and generated creases, plus a border crease
        /// inside the outline, the keep-outs and the sharp edges, cut into a crease network; regions
        /// outside the outline, in a keep-out or faded flat are not built.</summary>
        static GeoLayout BuildSketch(GeoSettings s, FaceOutline outline, Vec2 min, Vec2 max, string note, double period)
        {
            ModifierStack.SetBorder(s.Modifiers, s.EdgeFadeUsed);
            var layout = new GeoLayout
            {
                _cellSize = Math.Max(0.5, s.CreaseWidth),
                _period = period, Used = s, FitNote = note,
                _outline = outline,
                _modifiers = s.Modifiers.Where(m => m.Enabled).ToList(),
                _locks = s.Locks.Where(l => l.Enabled).ToList(),
            };
            layout.PrepareLayers(s);
            var margin = new Vec2(2, 2);
            List<(Vec2[] Points, bool Closed)> curves = (s.SketchCurves ?? new List<ShapeCurve>())
                .Where(c => c.Points != null && c.Points.Length >= 4)
                .Select(c => (Points: Enumerable.Range(0, c.Points.Length / 2)
                                   .Select(i => SketchPlaced(s, new Vec2(c.Points[2 * i], c.Points[2 * i + 1]))).ToArray(),
                              Closed: c.Closed))
                .ToList();
            if (s.CreaseSources != null && s.CreaseSources.Any(c => c.Enabled))
            {
                var frame = new CreaseFrame { Min = min, Max = max, Outline = outline, Period = period, PeriodStart = outline?.PeriodStart ?? 0 };
                curves.AddRange(CreaseGenerator.Curves(s.CreaseSources, frame));
                if (frame.Notes.Count > 0)
                    layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + string.Join(" · ", frame.Notes);
            }
            if (curves.Count == 0)
                throw new InvalidOperationException("Creases: no curves yet. Pick a sketch ('Draw faces outline' first to draw over it) or add generated creases (+ Creases beside the canvas).");
            // CreaseCurves is recorded before the border, keep-out and sharp-edge creases are
            // added. The list is then rebuilt with Concat, so it stays as drawn and generated.
            layout.CreaseCurves = curves;

            if (outline != null && !outline.IsEmpty)
            {
                var frame = new CreaseFrame { Min = min, Max = max, Outline = outline, Period = period, PeriodStart = outline.PeriodStart };
                double border = Math.Max(0.5, s.CreaseWidth);
                // One offset ring a crease width inside the outline stands as the border crease.
                var ring = CreaseGenerator.Curves(new List<CreaseSource> { new CreaseOffsets { Name = "Border", First = border, Spacing = border, Count = 1 } }, frame);
                curves = curves.Concat(ring).ToList();
                layout.BorderCreaseMm = border;
                foreach (var zone in layout._locks)
                {
                    var pts = zone.Polygon(96);
                    // On a closed face the keep-out polygon is wrapped into the period, so it
                    // closes across the seam.
                    if (period > 0) curves.AddRange(CreaseGenerator.Wrap(pts, true, outline.PeriodStart, period));
                    else curves.Add((pts, true));
                }
                foreach (var chain in RimFade.Chains(outline.SharpEdges))
                {
                    if (chain.Length < 2) continue;
                    // A chain counts as closed when its ends meet within 0.001 and it has more
                    // than three points. The repeated end point is then dropped.
                    bool closed = chain.Length > 3 && (chain[0] - chain[chain.Length - 1]).Length < 0.001;
                    var pts = closed ? chain.Take(chain.Length - 1).ToArray() : chain;
                    if (period > 0) curves.AddRange(CreaseGenerator.Wrap(pts, closed, outline.PeriodStart, period));
                    else curves.Add((pts, closed));
                    // For a sketch, SharpEdgeCells counts sharp-edge chains, not cells.
                    layout.SharpEdgeCells++;
                }
            }

            // the network's frame: around a closed face one period, otherwise clear of the curves' ends
            if (period > 0)
            {
                // Around a closed face the frame is exactly one period, less a 2 mm margin at each
                // end. The network's own period handling covers the seam.
                min = new Vec2(outline.PeriodStart + margin.X, min.Y);
                max = new Vec2(outline.PeriodStart + period - margin.X, max.Y);
            }
            double left = period > 0 ? margin.X : FrameMargin(curves, 0, min.X, -1, null);
            double right = period > 0 ? margin.X : FrameMargin(curves, 0, max.X, 1, null);
            var xs = new[] { min.X - left, max.X + right };
            // The Y margins are tested against the X ends of the frame that is already widened, so
            // the frame's corners avoid the curves.
            var lo = new Vec2(left, FrameMargin(curves, 1, min.Y, -1, xs));
            var hi = new Vec2(right, FrameMargin(curves, 1, max.Y, 1, xs));
            // The snap tolerance is a quarter of the crease width, clamped to 0.1–0.5 mm.
            var net = CreaseNetwork.Build(curves, min - lo, max + hi, Math.Min(0.5, Math.Max(0.1, s.CreaseWidth / 4)), Math.Max(0.5, s.CreaseWidth), period);
            layout.Network = net;
            if (net.Warnings.Count > 0)
                layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + "⚠ " + string.Join("; ", net.Warnings);

            if (outline != null && !outline.IsEmpty)
            {
                layout._regionFactor = new Dictionary<int, double>();
                foreach (var region in Enumerable.Range(0, net.Pieces.Count).GroupBy(k => net.Pieces[k].Region))
                {
                    // A region is built only if every piece lies inside the outline and none
                    // contains a point of an outline loop. Without the second test, a hole inside
                    // a piece would be covered over.
                    bool inside = region.All(k => net.Pieces[k].Polygon.All(outline.Contains)
                        && !outline.Loops.Any(l => l.Any(net.Pieces[k].Contains)));
                    if (!inside)
                    {
                        // Regions partly inside are counted as dropped. Regions wholly outside are
                        // not counted.
                        if (region.Any(k => net.Pieces[k].Polygon.Any(outline.Contains))) layout.DroppedCells++;
                        continue;
                    }
                    // One inner point of each piece inside a keep-out is enough to lock the whole
                    // region.
                    if (layout._locks.Count > 0 && region.Any(k => InnerPoint(net.Pieces[k].Polygon) is Vec2 p && layout.LockDistance(p) < 0))
                    { layout.LockedCells++; continue; }
                    double factor = 1;
                    if (s.CleanFade && s.BorderFade > 0)
                    {
                        // For a sketch, the fade takes the region's nearest point to the edge, so
                        // the whole region fades by one factor.
                        double d = region.SelectMany(k => net.Pieces[k].Polygon).Min(p => outline.DistanceToEdge(p, s.BorderFade));
                        factor = Falloff.Apply(s.FadeCurve, Math.Max(0, Math.Min(1, d / s.BorderFade)));
                    }
                    // A region faded below 1e-4 mm is left out, but only when the height is
                    // nonzero. Zero-height regions stay for their creases.
                    if (Math.Abs(s.Height) * factor < 1e-4 && s.Height != 0) layout.FlatLeftOut++;
                    else layout._regionFactor[region.Key] = factor;
                }
            }
            for (int i = 0; i < net.Pieces.Count; i++)
                if (layout._regionFactor == null || layout._regionFactor.ContainsKey(net.Pieces[i].Region))
                    layout.SketchPieces.Add(i);
            layout.Cells = net.Regions.Count;
            layout.BuildRim(s);
            layout.Quads = layout.SketchQuads(s, false);
            layout.MaxHeight = Math.Max(Math.Abs(s.Height), Math.Abs(s.CreaseOffset));
            return layout;
        }

        /// <summary>How far the network's frame stands off one edge, 2 to 5 mm in quarter steps: the
        /// first distance whose frame line keeps clear of the curves' nearest turning points and,
        /// where the frame's corners are given, crosses no curve within a millimetre of them;
        /// failing that, the distance that came closest.</summary>
        static double FrameMargin(List<(Vec2[] Points, bool Closed)> curves, int axis, double edge, int side, double[] corners)
        {
            double bestScore = double.NegativeInfinity, best = 2;
            // The epsilon lets d = 5 in, even with drift from adding 0.25 repeatedly.
            for (double d = 2; d <= 5.000000001; d += 0.25)
            {
                double line = edge + side * d;
                double score = double.MaxValue;
                foreach (var (pts, closed) in curves)
                {
                    // D is positive for points on the inner side of the candidate frame line.
                    double D(int k) => side * (line - (axis == 0 ? pts[k].X : pts[k].Y));
                    int n = pts.Length;
                    double nearest = double.MaxValue;
                    for (int i = 0; i < n; i++)
                    {
                        double v = D(i);
                        if (v <= 0 || v >= nearest) continue;
                        bool end = !closed && (i == 0 || i == n - 1);
                        double before = i > 0 ? D(i - 1) : closed ? D(n - 1) : double.MaxValue;
                        double after = i < n - 1 ? D(i + 1) : closed ? D(0) : double.MaxValue;
                        // Only the ends of an open curve, and local extremes towards the line,
                        // count as turning points.
                        if (end || before >= v && after >= v) nearest = v;
                    }
                    if (nearest < double.MaxValue)
                    {
                        double reach = nearest;
                        for (int i = 0; i < n; i++)
                        {
                            double v = D(i);
                            if (v > 0 && v <= nearest + 8) reach = Math.Max(reach, v);
                        }
                        // The score falls as the curve spreads towards the line. The spread within
                        // 8 mm past the nearest point is subtracted, and it counts as at least 1.
                        score = Math.Min(score, nearest - Math.Max(1, reach - nearest));
                    }
                    if (corners != null)
                        for (int i = 0; i + 1 < (closed ? n + 1 : n); i++)
                        {
                            int j = (i + 1) % n;
                            double a = D(i), b = D(j);
                            if (a > 0 != b > 0)
                            {
                                // The crossing point is interpolated between the two points on
                                // either side of the line.
                                double u = a / (a - b);
                                double cross = axis == 0 ? pts[i].Y + (pts[j].Y - pts[i].Y) * u : pts[i].X + (pts[j].X - pts[i].X) * u;
                                // A crossing within 1 mm of a frame corner makes the score
                                // negative.
                                foreach (double c in corners) score = Math.Min(score, Math.Abs(cross - c) - 1);
                            }
                        }
                }
                // The first clear distance wins, so smaller margins come first.
                if (score >= 0) return d;
                if (score > bestScore) { bestScore = score; best = d; }
            }
            return best;
        }

        /// <summary>A sketch point placed on the map: turned by the rotation, then offset.</summary>
        public static Vec2 SketchPlaced(GeoSettings s, Vec2 p)
        {
            if (s.Rotation != 0)
            {
                double a = s.Rotation * Math.PI / 180.0;
                double cos = Math.Cos(a), sin = Math.Sin(a);
                p = new Vec2(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
            }
            return new Vec2(p.X + s.OffsetX, p.Y + s.OffsetY);
        }

        public double SketchHeight(int piece, Vec2 m, GeoSettings s, FaceOutline outline)
        {
            int region = Network.Pieces[piece].Region;
            // RegionAt returns a negative value off the network, and such points are then treated
            // as inside.
            int at = Network.RegionAt(m);
            return SketchAt(region, m, at == region || at < 0, s, outline);
        }

        double SketchAt(int region, Vec2 m, bool inside, GeoSettings s, FaceOutline outline)
        {
            double heightFactor = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.Height, m, _outline, 100, true) / 100.0;
            double heightAdd = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.HeightMm, m, _outline, 0, false);
            double factor = 1;
            // A region missing from _regionFactor has been left out, so its height is 0.
            if (_regionFactor != null && !_regionFactor.TryGetValue(region, out factor)) return 0;
            // The crease offset scales with the height modifiers and the rim, but not with the
            // height-in-mm modifiers or the region's fade.
            double offset = s.CreaseOffset == 0 ? 0 : s.CreaseOffset * heightFactor * RimFactor(m);
            return (Network.Height(region, m, inside, offset, (s.Height * heightFactor + heightAdd) * factor, s.CreaseWidth, s.Profile) + LayerHeight(m)) * Smooth(m);
        }

        public double SketchHeightAt(Vec2 m, GeoSettings s, FaceOutline outline)
        {
            int region = Network.RegionAt(m);
            return region < 0 ? 0 : SketchAt(region, m, true, s, outline);
        }

        /// <summary>A point inside the polygon: its centroid if that is inside, else the centre of
        /// the largest corner triangle inside it, else the middle of a diagonal inside it.</summary>
        internal static Vec2? InnerPoint(Vec2[] poly)
        {
            if (poly == null || poly.Length < 3) return null;
            double area = 0, cx = 0, cy = 0;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                // This is the shoelace formula. The area is twice the signed area, which is why
                // the centroid divides by 3·area.
                double cr = poly[j].X * poly[i].Y - poly[i].X * poly[j].Y;
                area += cr;
                cx += (poly[j].X + poly[i].X) * cr;
                cy += (poly[j].Y + poly[i].Y) * cr;
            }
            // A near-zero area has no usable centroid.
            if (Math.Abs(area) > 1e-12)
            {
                var c = new Vec2(cx / (3 * area), cy / (3 * area));
                if (CreaseNetwork.Inside(poly, c)) return c;
            }
            int n = poly.Length;
            Vec2? best = null;
            double bestArea = 0;
            for (int i = 0; i < n; i++)
            {
                var a = poly[(i + n - 1) % n]; var b = poly[i]; var d = poly[(i + 1) % n];
                // Among the corner triangles, the one with the largest area is taken.
                var p = (a + b + d) * (1.0 / 3);
                double ar = Math.Abs((b.X - a.X) * (d.Y - a.Y) - (b.Y - a.Y) * (d.X - a.X));
                if (ar > bestArea && CreaseNetwork.Inside(poly, p)) { best = p; bestArea = ar; }
            }
            if (best.HasValue) return best;
            // The last resort is the first diagonal midpoint that is inside, in index order.
            for (int i = 0; i < n; i++)
                for (int j = i + 2; j < n; j++)
                {
                    var p = (poly[i] + poly[j]) * 0.5;
                    if (CreaseNetwork.Inside(poly, p)) return p;
                }
            return null;
        }

        static void Lower(GeoTile tile, double factor)
        {
            // Formula tiles are lowered through Lowered, because their formula sets the height.
            if (tile.Profile == GeoProfile.Expression) tile.Lowered *= factor;
            else tile.Height *= factor;
        }

        /// <summary>Drops cells that meet the rest of the tiling only at a corner: at each shared
        /// corner the tiles joined through a shared edge form groups, and all but the largest group
        /// are dropped, round after round until none are left. Returns the cells removed;
        /// <see cref="PointContactCells"/> keeps the total.</summary>
        public int LeavePointContactsOut()
        {
            double per = _outline != null && _outline.Period > 0 ? _outline.Period : 0;
            double start = _outline?.PeriodStart ?? 0;
            (long, long) Key(Vec2 p)
            {
                double x = p.X;
                // On a closed face, x is wrapped into one period from the period start, and a
                // value within 5e-7 of the period's far end is set back to the start. That way a
                // corner on the seam gets the same key from both sides.
                if (per > 0) { x -= Math.Floor((x - start) / per) * per; if (per - (x - start) < 5e-7) x = start; }
                // Keys are rounded to a millionth of a millimetre, so corners that differ by float
                // noise still count as shared. For example, 1.0000004 and 0.9999996 both round to
                // 1000000.
                return ((long)Math.Round(x * 1e6), (long)Math.Round(p.Y * 1e6));
            }
            int total = 0;
            // A leave-out can leave more behind: up to fifty rounds.
            for (int round = 0; round < 50; round++)
            {
                // Strip tiles and tiles without corners never take part, so they are never dropped
                // here. Distinct is needed because a tile yields several facets.
                var tiles = Facets.Where(f => f.Tile != null && !f.Tile.Strip && f.Tile.Corners != null).Select(f => f.Tile)
                    .Concat(CustomCells.Where(c => c.Tile?.Corners != null).Select(c => c.Tile)).Distinct().ToList();
                var shares = new Dictionary<(long, long), List<(GeoTile Tile, (long, long) Back, (long, long) Fwd)>>();
                foreach (var tile in tiles)
                {
                    var k = tile.Corners.Select(Key).ToArray();
                    int n = k.Length;
                    for (int i = 0; i < n; i++)
                    {
                        if (!shares.TryGetValue(k[i], out var list)) shares[k[i]] = list = new List<(GeoTile, (long, long), (long, long))>();
                        list.Add((tile, k[(i + n - 1) % n], k[(i + 1) % n]));
                    }
                }
                var drop = new HashSet<GeoTile>();
                foreach (var list in shares.Values)
                {
                    if (list.Count < 2) continue;
                    var group = Enumerable.Range(0, list.Count).ToArray();
                    int Root(int k) { while (group[k] != k) k = group[k] = group[group[k]]; return k; }
                    for (int i = 0; i < list.Count; i++)
                        for (int j = i + 1; j < list.Count; j++)
                        {
                            var (at1, b1, f1) = list[i]; var (at2, b2, f2) = list[j];
                            // Two tiles at one corner share an edge when a neighbour corner of the
                            // one matches a neighbour corner of the other, in either direction.
                            // Tiles with opposite windings still match this way.
                            bool shareAnEdge = b1 == b2 || f1 == f2 || b1 == f2 || f1 == b2;
                            if (!shareAnEdge) continue;
                            // Union-find over the tiles at this corner: each group holds the tiles
                            // joined through shared edges.
                            group[Root(i)] = Root(j);
                        }
                    // The largest group stays and every other group at this corner is dropped.
                    // When two groups are the same size, the order of the list decides which one
                    // stays.
                    foreach (var g in Enumerable.Range(0, list.Count).GroupBy(Root).OrderByDescending(grp => grp.Count()).Skip(1))
                        foreach (int k in g) drop.Add(list[k].Tile);
                }
                if (drop.Count == 0) break;
                Facets.RemoveAll(f => drop.Contains(f.Tile));
                CustomCells.RemoveAll(c => drop.Contains(c.Tile));
                total += drop.Count;
            }
            PointContactCells += total;
            return total;
        }


        /// <summary>Removes the raised tiles whose pull factor leaves them flat, then the point
        /// contacts that leaves. Nothing is removed when the face has layers, which lift even a
        /// flat tile. Returns the tiles removed.</summary>
        public int LeavePullFlatOut()
        {
            // This check is repeated in the summary only as the rule; the code returns 0 with no
            // removal.
            if (Used != null && Used.HasLayers) return 0;     // a layer lifts the faces off the level too
            // Tiles that are already at height 0 are kept.
            var flat = new HashSet<GeoTile>(Facets.Where(f => f.Tile != null && !f.Tile.Strip && f.Tile.Height != 0 && f.Tile.PullFactor == 0).Select(f => f.Tile));
            foreach (var c in CustomCells) if (c.Tile != null && c.Tile.PullFactor == 0) flat.Add(c.Tile);
            if (flat.Count == 0) return 0;
            Facets.RemoveAll(f => flat.Contains(f.Tile));
            CustomCells.RemoveAll(cc => flat.Contains(cc.Tile));
            FlatLeftOut += flat.Count;
            LeavePointContactsOut();     // tiles now holding only through a corner
            return flat.Count;
        }

        /// <summary>Lays the rim strip along the part's open border, where the creases run across:
        /// for a sketch, the edges of built pieces whose other side is not built; otherwise the
        /// sides of the tiles, strip ends and whole-cell outlines that no other tile shares.</summary>
        public void BuildRim(GeoSettings s)
        {
            // A whole cell is a flat panel at height 0 with at most four corners and no polygon.
            // Its full outline counts as a side.
            bool WholeCell(GeoFacet g) => g.Top && g.Tile.Profile == GeoProfile.FlatPanels && g.Tile.Height == 0 && g.Tile.Corners.Length <= 4 && g.Poly2 == null;
            _rim = null;
            // The rim is reset first, so when it is skipped, heights are no longer faded by an old
            // rim.
            if (s == null || !s.CleanApplies || !s.RunsAcross || _outline == null || _outline.IsEmpty) return;
            double period = _outline.Period > 0 ? _outline.Period : 0;
            bool Built(Vec2 p)
            {
                foreach (double shift in period > 0 ? new[] { 0.0, period, -period } : new[] { 0.0 })
                {
                    int region = Network.RegionAt(new Vec2(p.X + shift, p.Y));
                    // The first shift that falls in a region decides. The point is built only if
                    // that region has a factor, so a sketch without an outline lays no rim.
                    if (region >= 0) return _regionFactor != null && _regionFactor.ContainsKey(region);
                }
                return false;
            }
            double start = _outline.PeriodStart;
            List<(Vec2, Vec2)> edges;
            if (Network != null)
            {
                edges = new List<(Vec2, Vec2)>();
                foreach (int index in SketchPieces)
                {
                    var piece = Network.Pieces[index];
                    var poly = piece.Polygon;
                    for (int k = 0; k < poly.Length; k++)
                    {
                        var a = poly[k]; var b = poly[(k + 1) % poly.Length];
                        double len = (b - a).Length;
                        if (len < 1e-9) continue;
                        // The side is probed 0.02 mm to either side, to find the piece's other
                        // side.
                        var off = new Vec2(-(b.Y - a.Y) / len, (b.X - a.X) / len) * 0.02;
                        // The side is split into steps of about 2 mm, so that a side only partly
                        // bordering unbuilt regions adds only those steps.
                        int steps = Math.Max(1, (int)Math.Ceiling(len / 2));
                        for (int j = 0; j < steps; j++)
                        {
                            var p = Vec2.Lerp(a, b, (double)j / steps);
                            var q = Vec2.Lerp(a, b, (double)(j + 1) / steps);
                            var mid = (p + q) * 0.5;
                            var beyond = piece.Contains(mid + off) ? mid - off : mid + off;
                            if (!Built(beyond)) edges.Add((p, q));
                        }
                    }
                }
            }
            else
            {
                var sides = new List<(Vec2, Vec2)>();
                int n = s.FacetSamples;
                void Row(Func<double, Vec2> at, double[] ps)
                {
                    var prev = Warp(at(ps[0]));
                    for (int k = 1; k < ps.Length; k++)
                    {
                        var next = Warp(at(ps[k]));
                        sides.Add((prev, next));
                        prev = next;
                    }
                }
                void Side(GeoFacet g) => Row(t => g.At(t, 0), BsplineFit.Params(GeoTiles.SampleCounts(g, n).Item1));
                void Ends(GeoFacet g)
                {
                    var ps = BsplineFit.Params(GeoTiles.SampleCounts(g, n).Item2);
                    Row(t => g.At(0, t), ps);
                    Row(t => g.At(1, t), ps);
                }
                void Around(GeoFacet g)
                {
                    var (along, across) = GeoTiles.SampleCounts(g, n);
                    var pa = BsplineFit.Params(along);
                    var pc = BsplineFit.Params(across);
                    Row(t => g.At(t, 0), pa);
                    Row(t => g.At(1, t), pc);
                    Row(t => g.At(t, 1), pa);
                    Row(t => g.At(0, t), pc);
                }
                foreach (var facet in Facets)
                {
                    if (facet.Tile == null) continue;
                    if (facet.Tile.Strip) Ends(facet);
                    else if (WholeCell(facet)) Around(facet);
                    else if (!facet.Top) Side(facet);
                }
                foreach (var cell in CustomCells)
                {
                    if (cell.Tile?.Corners == null) continue;
                    var parts = new List<GeoFacet>();
                    GeoTiles.Facets(cell.Tile.ClippedTo(cell.Tile.Corners, true), parts);
                    foreach (var part in parts)
                        if (!part.Top) Side(part);
                }
                // Sides that no other tile shares, with the seam taken into account, form the open
                // border.
                edges = RimFade.Unshared(sides, start, period);
            }
            _rim = new RimFade(edges, s.RimFadeWidth, start, period);
        }

        /// <summary>Leaves the sketch regions of the given pieces out, then lays the rim and the
        /// quads again. Returns how many regions went.</summary>
        public int LeaveRegionsOut(IEnumerable<int> pieces, GeoSettings s)
        {
            // Only a sketch with an outline has regions to leave out.
            if (_regionFactor == null) return 0;
            var regions = new HashSet<int>(pieces.Select(p => Network.Pieces[p].Region));
            foreach (int r in regions) _regionFactor.Remove(r);
            SketchPieces.RemoveAll(p => regions.Contains(Network.Pieces[p].Region));
            BuildRim(s);
            Quads = SketchQuads(s, true);
            return regions.Count;
        }

        public CreaseQuads SketchQuads(GeoSettings s, bool checkPatches) =>
            CreaseQuads.Build(Network, SketchPieces.ToList(), Math.Max(0.1, Math.Min(1, s.CreaseWidth / 4.0)), 4, 120, 35, checkPatches);

        public double SketchHeightOnBoundary(int piece, Vec2 m, GeoSettings s, FaceOutline outline) => SketchAt(Network.Pieces[piece].Region, m, true, s, outline);

        // -------------------- a lattice on the model itself -------------------

        /// <summary>A lattice on the model itself: each cell's corners (in model units) and normal
        /// give its panel's frame, with +Y along <paramref name="up"/> projected onto the cell; the
        /// tile is built in that frame in millimetres and its facets mapped back onto the cell.</summary>
        public static GeoLayout BuildOnModel(GeoSettings s, IList<LatticeCell> cells, Vec3 up)
        {
            var layout = new GeoLayout
            {
                _cellSize = s.CellSize,
                Used = s,
                _modifiers = new List<Modifier>(),
            };
            GeoExpression expr = null;
            if (s.Profile == GeoProfile.Expression)
                try { expr = GeoExpression.Compile(s.Expression, TileVariables); }
                catch (FormatException e) { throw new InvalidOperationException("Tile formula: " + e.Message); }
            bool flat = s.Profile == GeoProfile.FlatPanels;
            double top = s.Profile == GeoProfile.Pillow ? 0 : Math.Max(0, Math.Min(0.95, s.TopSize / 100.0));
            for (int i = 0; i < cells.Count; i++)
            {
                var cell = cells[i];
                int nc = cell.Corners.Length;
                if (nc < 3) continue;
                var mid = new Vec3(0, 0, 0);
                foreach (var p in cell.Corners) mid = mid + p;
                mid = mid * (1.0 / nc);
                var n = cell.Normal.Normalized();
                var ey = up - n * n.Dot(up);
                // When up is parallel to the normal, the first corner's direction is used instead.
                if (ey.Length < 1e-6) { var e0 = cell.Corners[0] - mid; ey = e0 - n * n.Dot(e0); }
                ey = ey.Normalized();
                // ey × n completes the frame, with ex in the cell's plane.
                var ex = ey.Cross(n);
                // Model units are metres. Multiplying by 1000 gives the tile's millimetres.
                Vec2 Local(Vec3 p) { var d = p - mid; return new Vec2(d.Dot(ex) * 1000.0, d.Dot(ey) * 1000.0); }
                var c2 = cell.Corners.Select(Local).ToArray();
                double area = 0; var cog = new Vec2(0, 0);
                for (int k = 0; k < nc; k++)
                {
                    var a = c2[k]; var b = c2[(k + 1) % nc];
                    double cr = a.X * b.Y - b.X * a.Y;
                    area += cr; cog += (a + b) * cr;
                }
                // An area at or below zero means the cell winds clockwise in this frame, or is
                // degenerate, so it is skipped.
                if (area <= 1e-9) { layout.SkippedCells++; continue; }
                cog *= 1.0 / (3.0 * area);
                // Multiplying the index by the golden ratio and keeping the fraction spreads the
                // ranks evenly over [0,1).
                double rank = (i + 1) * 0.6180339887498949; rank -= Math.Floor(rank);
                var tile = new GeoTile
                {
                    Cell = new GeoCell { Center = cog, Rank = rank },
                    Corners = c2, Profile = s.Profile, Height = s.Height, Top = top,
                    Expr = expr, AxisX = new Vec2(1, 0), AxisY = new Vec2(0, 1), CellSize = s.CellSize,
                };
                tile.Open = s.OpenTop && top > 0.01;
                tile.Planar = cell.Flat;
                tile.Apex = ApexInside(c2, cog, new Vec2(s.CellSize * s.ApexX / 100.0, s.CellSize * s.ApexY / 100.0));
                tile.TopCorners = c2.Select(c => tile.Apex + (c - tile.Apex) * top).ToArray();
                int before = layout.Facets.Count;
                GeoTiles.Facets(tile, layout.Facets);
                Vec3 To3(Vec2 p)
                {
                    for (int k = 0; k < nc; k++)
                        if (c2[k].X == p.X && c2[k].Y == p.Y) return cell.Corners[k];
                    var base3 = mid + ex * (p.X / 1000.0) + ey * (p.Y / 1000.0);
                    // A flat panel is lifted along the normal by its height, converted from
                    // millimetres.
                    return flat ? base3 + n * (s.Height / 1000.0) : base3;
                }
                for (int k = before; k < layout.Facets.Count; k++)
                {
                    var f = layout.Facets[k];
                    f.Q = new[] { To3(f.P00), To3(f.P10), To3(f.P11), To3(f.P01) };
                    if (f.Poly2 != null) f.Poly = f.Poly2.Select(To3).ToArray();
                    if (!f.Top && cell.SideOnEdge != null)
                    {
                        // The side index is found by matching the facet's first corner to a cell
                        // corner.
                        int si = Array.FindIndex(c2, c => c.X == f.P00.X && c.Y == f.P00.Y);
                        f.OnEdge = si >= 0 && cell.SideOnEdge[si];
                    }
                }
                layout.Cells++;
            }
            layout.MaxHeight = Math.Abs(s.Height);
            return layout;
        }

        /// <summary>A panel's apex: the cell's centre moved by the apex shift, pulled back where the
        /// shift would bring it closer to an edge than a tenth of the centre's smallest distance to
        /// the edges.</summary>
        static Vec2 ApexInside(Vec2[] c, Vec2 center, Vec2 shift)
        {
            if (shift.X == 0 && shift.Y == 0) return center;
            // The margin is a tenth of the centre's smallest distance to an edge. For
            // counter-clockwise corners, inside distances are positive.
            double margin = 0.1 * Enumerable.Range(0, c.Length).Min(i => Signed(i, center));
            double t = 1;
            for (int i = 0; i < c.Length; i++)
            {
                double s0 = Signed(i, center), s1 = Signed(i, center + shift);
                // The shift is cut back only against edges it moves towards. t is the fraction of
                // the shift that stops at the margin.
                if (s1 < margin && s0 > s1) t = Math.Min(t, Math.Max(0, (s0 - margin) / (s0 - s1)));
            }
            return center + shift * t;

            double Signed(int i, Vec2 p)
            {
                var a = c[i]; var b = c[(i + 1) % c.Length] - a; double len = b.Length;
                return len < 1e-12 ? 0 : (b.X * (p.Y - a.Y) - b.Y * (p.X - a.X)) / len;
            }
        }

        /// <summary>Samples a panel's lifted surface into an n×n grid of 3D points: each point's
        /// surface frame, moved along the tile's lift (or the frame's normal) by the height there.
        /// On a panel at the model's edge, each row gets the offset that brings its boundary point
        /// onto the edge, fading to zero across the panel. Returns null where a point has no frame.</summary>
        public double[,,] SampleOnModel(GeoFacet f, int n, Func<Vec3, SurfaceFrame?> frame,
            Func<Vec3, Vec3> ontoEdge, GeoSettings s, ref double maxHeight)
        {
            if (f.Poly != null) return null;   // a facet with its own polygon is not sampled
            // n is only raised to 9 when more than 3 points were asked for.
            if (f.Tile.Profile == GeoProfile.Pillow && n > 3) n = Math.Max(n, 9);  // a pillow's rounding needs at least 9 points
            var ts = BsplineFit.Params(n);
            var spans = new double[n, n, 3];
            bool lift = f.Tile.Profile == GeoProfile.FlatPanels;   // FlatPanels: a level panel
            Vec3[] corr = null;
            if (f.OnEdge && ontoEdge != null)
            {
                corr = new Vec3[n];
                for (int j = 0; j < n; j++)
                {
                    var ring = f.At3(ts[j], 0);
                    if (!lift)
                    {
                        var fring = frame(ring); if (fring == null) return null;
                        ring = fring.Value.Origin;
                    }
                    // The correction is measured from the base surface point, so it does not
                    // include the height.
                    corr[j] = ontoEdge(ring) - ring;
                }
            }
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    Vec3 point;
                    if (lift) point = f.At3(ts[i], ts[j]);
                    else
                    {
                        var fr = frame(f.At3(ts[i], ts[j])); if (fr == null) return null;
                        var cell2 = f.At(ts[i], ts[j]);
                        double h = Height(f, ts[j], cell2, cell2, s, null);
                        maxHeight = Math.Max(maxHeight, Math.Abs(h));

                        point = fr.Value.Origin + (f.Tile.Lift ?? fr.Value.Normal) * (h / 1000.0);
                    }
                    // The correction is full at ts[j] = 0, the boundary row, and fades to zero at
                    // the far side.
                    if (corr != null) point += corr[i] * (1 - ts[j]);   // fading to zero across the panel
                    spans[i, j, 0] = point.X; spans[i, j, 1] = point.Y; spans[i, j, 2] = point.Z;
                }
            // a level panel is returned as sampled
            if (lift) { maxHeight = Math.Max(maxHeight, Math.Abs(s.Height)); return spans; }
            // the boundary's own offsets must survive the even repositioning
            double[,] ring0 = null;
            if (corr != null)
            {
                ring0 = new double[n, 3];
                for (int i = 0; i < n; i++)
                    for (int k = 0; k < 3; k++) ring0[i, k] = spans[i, 0, k];
            }
            // EvenSpacing moves the points. The saved boundary row is written back, so the panel
            // still meets the edge.
            BsplineFit.EvenSpacing(spans);
            if (ring0 != null)
                for (int i = 0; i < n; i++)
                    for (int k = 0; k < 3; k++) spans[i, 0, k] = ring0[i, k];
            return spans;
        }

        /// <summary>The layers' height at a map point, faded by the rim.</summary>
        public double LayerHeight(Vec2 m)
        {
            double body = _layerModifiers
                ? ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.Layer, m, _outline, 0, false)
                : 0;
            if (_layers.Length > 0)
            {
                // The buffer is reused across calls, which means one layout is not safe to
                // evaluate on several threads.
                var vars = _layerVars ?? (_layerVars = new double[LayerVariables.Length]);
                vars[0] = m.X; vars[1] = m.Y; vars[2] = _cellSize; vars[3] = _period;
                foreach (var l in _layers) body += l.Eval(vars);
            }
            // The rim fade scales only nonzero layer heights.
            return body != 0 && _rim != null ? body * _rim.Factor(m) : body;
        }
    }
}
