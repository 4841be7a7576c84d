/*
 * Turns layout settings and a flattened face outline into raised tiles, custom cells or crease
 * pieces, and later samples their heights back onto the 3D surface. Build calls BuildAt once, and
 * when cells at the cut line were refused or came out sharp it rebuilds with the cut line moved
 * near those places, keeping the best result. BuildAt fits the lattice around a seam, builds or
 * reuses the lattice, sets up the warp fields and the cut depth, then walks every cell to skip,
 * drop, cut or keep it, and finishes with corner-contact removal, the rim and low-cut fading.
 * Sketch lattices branch to BuildSketch, which builds a crease network instead of cells. After a
 * build, the Height, SketchHeight and LayerHeight methods read the private fields set here, and
 * SampleOnModel and SampleAlongSurface turn facets into point grids through frame callbacks,
 * reusing surface lines kept in _surfaceLines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One built layout: the lattice or crease network, the facets and custom cells that were kept,
    /// counters of what was cut, dropped or left out, and the private state that the height and
    /// sampling methods read after the build.
    /// </summary>
    public sealed class GeoLayout
    {
        public GeoLattice Lattice;
        public CreaseNetwork Network;
        public CreaseQuads Quads;
        /// <summary>
        /// Counters that BuildAt fills as each cell is kept, cut, refused or left out. Build
        /// compares CutRefused first and SharpCells second between nudged builds to choose the
        /// result it returns.
        /// </summary>
        public int Cells = 0, BorderCells, BorderFacets, LockedCells, CutCells, CutRefused, SharpCells, SewnOnEdge;
        public int SoftEdgeSegments;
        /// <summary>How far the cut line was moved so that the cells there could be cut, and at how many places</summary>
        public double NudgeShift;
        /// <summary>
        /// Number of places the nudge was centred on; 0 whenever the shift is 0 or there were no
        /// places.
        /// </summary>
        public int NudgedAt;
        /// <summary>
        /// Null when no cut applies or the outline is empty. When it is set, border cells are cut
        /// instead of being dropped.
        /// </summary>
        private GeoCut _cut;
        public int FlatLeftOut;
        public int DroppedCells;
        /// <summary>Why the first cell at the margin was left out whole</summary>
        public string CutRefusedWhy;
        /// <summary>Where the cells at the cut were left out whole, and why</summary>
        public List<(Vec2 At, string Why)> CutRefusedAt = new List<(Vec2, string)>();
        /// <summary>Where a cut cell came out with a cusp or a pinch</summary>
        public List<Vec2> SharpAt = new List<Vec2>();
        public int SharpEdgeCells;
        public double MaxHeight;
        /// <summary>
        /// Facets of all kept tiles. Each tile appends its facets as one contiguous run, which lets
        /// BuildAt find a tile's pieces from the index where the run starts.
        /// </summary>
        public readonly List<GeoFacet> Facets = new List<GeoFacet>();
        /// <summary>The tiles that went through a custom cell (a face modelled by hand, repeated)</summary>
        public readonly List<GeoCustomCell> CustomCells = new List<GeoCustomCell>();
        /// <summary>
        /// Indices into Network.Pieces of the crease pieces that are built.
        /// </summary>
        public readonly List<int> SketchPieces = new List<int>();
        public int SkippedCells, JunctionCells, ScaledTiles;
        /// <summary>The warped outlines of the cells where the cut meets a soft edge</summary>
        public readonly List<Vec2[]> JunctionPolys = new List<Vec2[]>();
        /// <summary>Lines along the surface that were followed bent, taken straight, and respaced evenly</summary>
        public int BentLines, StraightLines, RespacedLines;
        /// <summary>
        /// Notes joined with " · " describing what fitting, cutting and leaving out did.
        /// </summary>
        public string FitNote;

        /// <summary>The last settings we built the layout from</summary>
        public GeoSettings Used;

        /// <summary>
        /// Buffer reused by LayerHeight on every call, filled in LayerVariables order.
        /// </summary>
        private double[] _layerVars;
        private bool _layerModifiers;
        private double _cellSize;
        /// <summary>
        /// Length of one turn around the axis; 0 when the faces do not close around.
        /// </summary>
        private double _period;
        /// <summary>
        /// Set only by SetupWarp. False leaves Wave as the identity.
        /// </summary>
        private bool _warped;
        private Vec2 _waveDir;
        private Vec2 _waveNormal;
        private Vec2 _waveOrigin;
        private double _amp0;
        private double _amp1;
        private double _phase0;
        private double _phase1;
        private double _waveLength;
        private double _acrossLo;
        /// <summary>
        /// Width of the outline box measured across the wave; SetupWarp keeps it at 1e-6 or more so
        /// the morph share never divides by zero.
        /// </summary>
        private double _acrossSpan;
        private double _periodStart;
        /// <summary>
        /// True when the morph blends around the period with a cosine, so that the start and end of
        /// the turn match at the seam.
        /// </summary>
        private bool _morph;
        private bool _morphAround;
        private List<Modifier> _modifiers;
        private FaceOutline _outline;
        private PositionField _position;
        private EdgeFlow _flow;

        /// <summary>
        /// When set, the quick whole-cell inside test is skipped and every ring point of every cell
        /// is tested against the outline.
        /// </summary>
        public static bool InsideCheckOff;
        /// <summary>
        /// Single-entry store of the last preview lattice and its LatticeKey, read and written only
        /// under _latLock.
        /// </summary>
        private static (string, GeoLattice) _latKept;
        [ThreadStatic]
        public static Nudge ForcedNudges;
        /// <summary>
        /// Multiplies tile and layer heights at a point; null counts as 1.
        /// </summary>
        public Func<Vec2, double> SmoothFactor;
        public bool SmoothOnly;
        public bool TilesSmooth;
        /// <summary>
        /// Cut tiles whose walls stay lower than this many mm are marked ToLine by FadeLowCuts.
        /// </summary>
        public const double LowCutWall = 0.05;
        /// <summary>
        /// Depth past the cut line over which ToLineFactor climbs from 0 to 1.
        /// </summary>
        public const double LowCutFade = 0.5;
        public List<(Vec2[], bool)> CreaseCurves;
        public double BorderCreaseMm;
        /// <summary>
        /// The same depth function that the cut uses, kept so that heights, InsideCut and
        /// TopOntoLine agree with the cut.
        /// </summary>
        private Func<Vec2, double> _cutDepth;
        public const double CustomCutStep = 0.05;
        public int TopsMoved;
        /// <summary>
        /// Created on first use by TileHeights, one height function per tile face.
        /// </summary>
        private Dictionary<TileFace, Func<Vec2, double?>> _tileHeights;
        private Dictionary<GeoCustomCell, List<GeoFacet>> _cutFans;
        public double CutMarginMm;
        /// <summary>
        /// Pieces kept inside the cut lines. Null when there are no cut lines, and then every piece
        /// passes the check.
        /// </summary>
        private HashSet<int> _inside;
        /// <summary>
        /// _quadCutSides, _cutEdges and _cutGrid are built together on the first QuadCutSides call;
        /// LeaveRegionsOut clears _cutEdges so the next call rebuilds all three.
        /// </summary>
        private Dictionary<CreaseQuad, int> _quadCutSides;
        private List<(Vec2, Vec2)> _cutEdges;
        private Dictionary<(int, int), List<int>> _cutGrid;
        public int PointContactCells;
        /// <summary>
        /// A tile is left out when bend curvature times its lift reaches this share.
        /// </summary>
        public const double TightBendShare = 0.75;
        public int TightBendLeftOut;
        private RimFade _rim;
        /// <summary>
        /// Height factor per crease region. A region that is missing from the map gets height 0 in
        /// SketchAt.
        /// </summary>
        private Dictionary<int, double> _regionFactor;

        // The layer formulas, compiled once per build
        private GeoExpression[] _layers = new GeoExpression[0];

        /// <summary>
        /// Keep-out zones from the settings; an empty list makes every lock test pass through.
        /// </summary>
        private List<KeepOutZone> _locks = new List<KeepOutZone>();
        /// <summary>
        /// Sharp-edge segments of the outline, filled only when cleaning applies.
        /// </summary>
        private List<(Vec2 A, Vec2 B)> _sharp = new List<(Vec2, Vec2)>();

        /// <summary>
        /// Surface lines kept by their ordered, rounded end points and point count, so that a line
        /// and its reverse share one entry.
        /// </summary>
        private readonly Dictionary<((long, long, long), (long, long, long), int), FaceLine> _surfaceLines = new Dictionary<((long, long, long), (long, long, long), int), FaceLine>();

        public static readonly string[] TileVariables = { "t", "d", "r", "a", "lx", "ly", "x", "y", "H", "T", "c", "rank", "cx", "cy", "L" };
        /// <summary>
        /// LayerHeight fills its buffer in this order: point x, point y, cell size, period.
        /// </summary>
        public static readonly string[] LayerVariables = { "x", "y", "c", "L" };
        private static readonly object _latLock = new object();
        /// <summary>
        /// Removes the Modifiers, Locks, Layers and FollowEdges elements, in paired or self-closing
        /// form, from the settings XML. The backreference makes a closing tag match only its own
        /// opening tag, so edits to these elements leave the lattice key unchanged.
        /// </summary>
        private static readonly Regex _notLattice = new Regex(@"<(Modifiers|Locks|Layers|FollowEdges)>.*?</\1>|<(Modifiers|Locks|Layers|FollowEdges) />", RegexOptions.Compiled | RegexOptions.Singleline);
        public static bool CuspNudge = true;
        public static bool LineShifts = true;
        public static bool FadeLowWalls = true;
        public static bool ApexOntoLine = true;
        public static bool LeaveTightBends = true;

        /// <summary>
        /// Facets, plus the faces of each custom cell's source tile, plus the built crease pieces.
        /// </summary>
        public int FaceCount => Facets.Count + CustomCells.Sum(c => c.Source.Faces.Count) + SketchPieces.Count;

        /// <summary>
        /// True when nothing beyond the tile shape changes the height: no layer formulas or layer
        /// modifiers, no expression profile, no strips and no smoothing. False before Used is set.
        /// </summary>
        public bool PlainHeights =>
            (_layers == null || _layers.Length == 0) && !_layerModifiers && Used != null
            && Used.Profile != GeoProfile.Expression && Used.Lattice != GeoLatticeType.Strips && SmoothFactor == null;

        /// <summary>
        /// Compiles the enabled, non-blank layer formulas. A FormatException is rethrown with the
        /// layer's name. It also hands the cell size to each LayerFormula modifier and throws that
        /// modifier's error, so _modifiers and _cellSize must be set before this runs.
        /// </summary>
        private void PrepareLayers(GeoSettings s)
        {
            _layers = s.Layers.Where(l => l.Enabled && !string.IsNullOrWhiteSpace(l.Expression))
                .Select(l =>
                {
                    try
                    {
                        return GeoExpression.Compile(l.Expression, LayerVariables);
                    }
                    catch (FormatException e)
                    {
                        throw new InvalidOperationException("Layer '" + l.Name + "': " + e.Message);
                    }
                }).ToArray();
            foreach (LayerFormula formula in _modifiers.OfType<LayerFormula>())
            {
                formula.CellSize = _cellSize;
                if (formula.Error != null)
                    throw new InvalidOperationException("Layer '" + formula.Name + "': " + formula.Error);
            }
            // Mask-only layer modifiers are not counted; when none remain, LayerHeight skips
            // ModifierStack altogether.
            _layerModifiers = _modifiers.Any(m => m.GeoEffect == GeoTarget.Layer && m.Combine != ModifierCombine.MaskOnly);
        }

        /// <summary>
        /// True when a sharp edge segment properly crosses the polygon outline, or when its
        /// midpoint lies inside the polygon and more than 1e-6 from its sides. With a period, each
        /// segment is also tried shifted by one turn either way.
        /// </summary>
        private bool SharpCrosses(Vec2[] poly)
        {
            if (_sharp.Count == 0) return false;
            double period = _outline != null && _outline.Period > 0 ? _outline.Period : 0;
            double minX = poly.Min(p => p.X), maxX = poly.Max(p => p.X);
            double minY = poly.Min(p => p.Y), maxY = poly.Max(p => p.Y);
            double Side(Vec2 p, Vec2 q, Vec2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            foreach (var (start, end) in _sharp)
            {
                // A one-element array of zero gives the single unshifted pass when there is no
                // period.
                foreach (double shift in period > 0 ? new[] { 0d, period, -period } : new double[1])
                {
                    var a = new Vec2(start.X + shift, start.Y);
                    var b = new Vec2(end.X + shift, end.Y);
                    // Bounding-box test that rejects segments which cannot reach the polygon.
                    if (Math.Max(a.X, b.X) < minX || Math.Min(a.X, b.X) > maxX || Math.Max(a.Y, b.Y) < minY || Math.Min(a.Y, b.Y) > maxY) continue;
                    for (int i = 0; i < poly.Length; i++)
                    {
                        Vec2 p = poly[i], q = poly[(i + 1) % poly.Length];
                        double lenAB = (b - a).Length, lenPQ = (q - p).Length;
                        if (lenAB < 1e-9 || lenPQ < 1e-9) continue;
                        // The sides are divided by the segment lengths so the 1e-6 limits below
                        // are distances. A segment that only touches a corner or a side therefore
                        // does not count as crossing.
                        double sp = Side(a, b, p) / lenAB, sq = Side(a, b, q) / lenAB;
                        double sa = Side(p, q, a) / lenPQ, sb = Side(p, q, b) / lenPQ;
                        if (sp * sq < 0 && sa * sb < 0 && Math.Abs(sp) > 1e-6 && Math.Abs(sq) > 1e-6 && Math.Abs(sa) > 1e-6 && Math.Abs(sb) > 1e-6)
                            return true;
                    }
                    // Catches a segment that lies wholly inside the cell. A midpoint within 1e-6
                    // of a side counts as lying on the outline, so a sharp edge that runs along a
                    // cell side does not remove the cell.
                    Vec2 mid = (a + b) * 0.5;
                    if (PolyClip.Inside(mid, poly))
                    {
                        double nearest = double.MaxValue;
                        for (int i = 0; i < poly.Length; i++)
                        {
                            Vec2 p = poly[i], q = poly[(i + 1) % poly.Length];
                            double dx = q.X - p.X, dy = q.Y - p.Y;
                            double len2 = dx * dx + dy * dy;
                            double t = len2 < 1e-24 ? 0 : Math.Max(0, Math.Min(1, ((mid.X - p.X) * dx + (mid.Y - p.Y) * dy) / len2));
                            nearest = Math.Min(nearest, (mid - (p + (q - p) * t)).Length);
                        }
                        if (nearest > 1e-6) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when a keep-out ring, taken as 72 points, has a point inside the polygon or a side
        /// that strictly crosses one of the polygon's sides. Each ring is also tried shifted by one
        /// turn either way.
        /// </summary>
        private bool LockReachesInto(Vec2[] poly)
        {
            double Side(Vec2 p, Vec2 q, Vec2 r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            bool Crosses(Vec2 a, Vec2 b, Vec2 c, Vec2 d) => Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;
            double period = _outline != null && _outline.Period > 0 ? _outline.Period : 0;
            foreach (KeepOutZone zone in _locks)
            {
                Vec2[] ring = zone.Polygon(72);
                foreach (double shift in period > 0 ? new[] { 0d, period, -period } : new double[1])
                {
                    Vec2[] moved = shift == 0 ? ring : ring.Select(p => new Vec2(p.X + shift, p.Y)).ToArray();
                    if (moved.Any(p => PolyClip.Inside(p, poly))) return true;
                    for (int k = 0; k < moved.Length; k++)
                        for (int l = 0; l < poly.Length; l++)
                            if (Crosses(moved[k], moved[(k + 1) % moved.Length], poly[l], poly[(l + 1) % poly.Length]))
                                return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Smallest signed distance to any keep-out zone, or +infinity when there are none. With a
        /// period, the point is wrapped and also tried one turn either way, so zones across the
        /// seam are seen.
        /// </summary>
        public double LockDistance(Vec2 m)
        {
            double Dist(Vec2 p)
            {
                double d = double.PositiveInfinity;
                foreach (KeepOutZone zone in _locks) d = Math.Min(d, zone.SignedDistance(p));
                return d;
            }
            if (_outline == null || _outline.Period <= 0) return Dist(m);
            Vec2 a = _outline.Wrap(m);
            double period = _outline.Period;
            return Math.Min(Dist(a), Math.Min(Dist(new Vec2(a.X + period, a.Y)), Dist(new Vec2(a.X - period, a.Y))));
        }

        /// <summary>
        /// True when a wave, an edge flow or a position field moves lattice points.
        /// </summary>
        public bool Warped => _warped || _flow != null || _position != null;

        public PositionField Position => _position;

        public EdgeFlow Flow => _flow;

        public static List<LineFamily> LineFamilies(GeoSettings s)
        {
            // Sizes below 0.05 are raised to 0.05 so that no spacing comes out zero.
            double size = Math.Max(0.05, s.CellSize);
            double stretch = s.Stretch > 0 ? s.Stretch : 1;
            double rot = s.Rotation * Math.PI / 180;
            var offset = new Vec2(s.OffsetX, s.OffsetY);
            var list = new List<LineFamily>();
            // Row height of the triangle and hex lattices, for example 1.732 for a cell size of 2.
            double rowStep = size * Math.Sqrt(3) / 2;

            Vec2 Placed(Vec2 p) => new Vec2(p.X, p.Y * stretch).Rotated(rot) + offset;

            void Add(double angleDeg, double spacing, double refAlongNormal, bool snap = true)
            {
                double angle = angleDeg * Math.PI / 180;
                var dir = new Vec2(Math.Cos(angle), Math.Sin(angle));
                var normal = new Vec2(-dir.Y, dir.X);
                Vec2 onLine = normal * refAlongNormal;
                Vec2 onNext = normal * (refAlongNormal + spacing);
                Vec2 placedDir = new Vec2(dir.X, dir.Y * stretch).Rotated(rot).Normalized();
                var placedNormal = new Vec2(-placedDir.Y, placedDir.X);
                Vec2 g = Placed(onLine);
                Vec2 h = Placed(onNext);
                // Distance between this line and the next one after placing, measured along the
                // placed normal, so it already includes stretch and rotation.
                double gap = Math.Abs(placedNormal.X * (h - g).X + placedNormal.Y * (h - g).Y);
                list.Add(new LineFamily
                {
                    Dir = placedDir,
                    Normal = placedNormal,
                    Spacing = gap,
                    Ref = placedNormal.X * g.X + placedNormal.Y * g.Y,
                    LocalAngle = angleDeg,
                    Snappable = snap && gap > 1e-9
                });
            }

            switch (s.Lattice)
            {
                case GeoLatticeType.Square:
                    Add(0, size, 0, true);
                    Add(90, size, 0, true);
                    break;
                case GeoLatticeType.Diamond:
                    Add(45, size / Math.Sqrt(2), 0, true);
                    Add(135, size / Math.Sqrt(2), 0, true);
                    break;
                case GeoLatticeType.Triangle:
                    Add(0, rowStep, 0, true);
                    Add(60, rowStep, 0, true);
                    Add(120, rowStep, 0, true);
                    break;
                case GeoLatticeType.Strips:
                    Add(0, size, 0, true);
                    Add(90, s.ChunkLength > 0 ? s.ChunkLength : 4 * size, 0, true);
                    break;
                case GeoLatticeType.Voronoi:
                    // Voronoi lines follow the triangle layout but are marked not snappable.
                    Add(0, rowStep, 0, false);
                    Add(60, rowStep, 0, false);
                    Add(120, rowStep, 0, false);
                    break;
                // Hex and any other lattice: the same three directions as Triangle, but each
                // family is shifted half a row step off the origin.
                default:
                    Add(0, rowStep, rowStep / 2, true);
                    Add(60, rowStep, rowStep / 2, true);
                    Add(120, rowStep, rowStep / 2, true);
                    break;
            }
            return list;
        }

        /// <summary>
        /// Maps a lattice point to the face in a fixed order: wave, then edge flow, then position
        /// field. Each field maps the result of the one before it.
        /// </summary>
        public Vec2 Warp(Vec2 d)
        {
            Vec2 p = Wave(d);
            if (_flow != null) p = _flow.ToMapping(p);
            return _position == null ? p : _position.ToMapping(p);
        }

        /// <summary>
        /// Moves a point along the wave normal by amp·sin(2π·along/λ + phase). For example, along =
        /// λ/4, phase 0 and amp 1 moves the point 1 along the normal. With morph, amplitude and
        /// phase blend between their start and end values by a share f.
        /// </summary>
        private Vec2 Wave(Vec2 d)
        {
            if (!_warped) return d;
            Vec2 rel = d - _waveOrigin;
            double along = rel.X * _waveDir.X + rel.Y * _waveDir.Y;
            double amp = _amp0;
            double phase = _phase0;
            if (_morph)
            {
                // Around the axis, f runs 0→1→0 over one turn with a cosine. Otherwise f is the
                // point's place across the outline box, clamped to 0–1.
                double f = _morphAround
                    ? 0.5 - 0.5 * Math.Cos(2 * Math.PI * (d.X - _periodStart) / _period)
                    : Math.Max(0, Math.Min(1, (rel.X * _waveNormal.X + rel.Y * _waveNormal.Y - _acrossLo) / _acrossSpan));
                amp = _amp0 + (_amp1 - _amp0) * f;
                phase = _phase0 + (_phase1 - _phase0) * f;
            }
            return d + _waveNormal * (amp * Math.Sin(2 * Math.PI * along / _waveLength + phase));
        }

        /// <summary>
        /// Fills the wave fields from the settings and the lattice's X step rotated by WarpAngle.
        /// It adds notes about seams and steepness, and returns at once when warping is off.
        /// </summary>
        private void SetupWarp(GeoSettings s, GeoLattice lat, FaceOutline outline, Vec2 min, Vec2 max, double period, ref string note)
        {
            _warped = s.Warped;
            if (!_warped) return;
            Vec2 stepDir = lat.StepX * (1 / Math.Max(1e-12, lat.StepX.Length));
            _waveDir = stepDir.Rotated(s.WarpAngle * Math.PI / 180);
            _waveNormal = new Vec2(-_waveDir.Y, _waveDir.X);
            _waveOrigin = new Vec2(s.OffsetX, s.OffsetY);
            _amp0 = s.WarpAmplitude;
            _amp1 = s.WarpMorph ? s.WarpAmplitudeEnd : s.WarpAmplitude;
            _phase0 = s.WarpPhase * Math.PI / 180;
            _phase1 = (s.WarpMorph ? s.WarpPhaseEnd : s.WarpPhase) * Math.PI / 180;
            _morph = s.WarpMorph;
            _waveLength = Math.Max(0.5, s.WarpWavelength);
            _period = period;
            _periodStart = outline?.PeriodStart ?? 0;
            // On closed faces a wave that runs purely around has its wavelength rounded to a whole
            // number of waves. For example, period 100 and λ 30 give round(3.33) = 3 waves, so λ
            // becomes 33.33. A wave with a slant keeps λ and only gets a note.
            if (period > 0 && Math.Abs(_waveDir.X) > 1e-6)
            {
                double around = Math.Abs(_waveDir.X) * period;
                int waves = Math.Max(1, (int)Math.Round(around / _waveLength));
                if (Math.Abs(_waveDir.Y) > 1e-6)
                {
                    note = (note != null ? note + " · " : "") + "the wave is not seamless around: set its direction along or across the axis";
                }
                else
                {
                    _waveLength = around / waves;
                    note = (note != null ? note + " · " : "") + string.Format("{0} waves around ({1:0.##} mm)", waves, _waveLength);
                }
            }
            // Morph runs around the turn only when the wave normal points mostly around the axis.
            _morphAround = _morph && period > 0 && Math.Abs(_waveNormal.X) > 0.5;
            // Projects the four corners of the outline box onto the wave normal to find the range
            // that the across-morph share spans.
            double[] across = new[] { min, new Vec2(max.X, min.Y), max, new Vec2(min.X, max.Y) }
                .Select(corner =>
                {
                    Vec2 rel = corner - _waveOrigin;
                    return rel.X * _waveNormal.X + rel.Y * _waveNormal.Y;
                }).ToArray();
            _acrossLo = across.Min();
            _acrossSpan = Math.Max(1e-6, across.Max() - _acrossLo);
            // The wave's steepest slope is 2π·amp/λ. For example, amp 2 and λ 10 give 1.26, which
            // is over 1 and raises the warning.
            if (Math.Max(Math.Abs(_amp0), Math.Abs(_amp1)) * 2 * Math.PI / _waveLength > 1)
                note = (note != null ? note + " · " : "") + "⚠ the wave is very steep for its length: cells may fold (raise the wavelength)";
        }

        /// <summary>
        /// Builds once with any forced nudge. If a cut applies and cells were refused or came out
        /// sharp, it rebuilds with the cut line moved by growing steps near those places and the
        /// earlier ones. It keeps the build with the fewest refusals, breaking ties with fewer
        /// sharp cells, and stops as soon as both reach 0.
        /// </summary>
        public static GeoLayout Build(GeoSettings s, FaceOutline outline, Vec2 min, Vec2 max, bool preview = false)
        {
            Nudge forced = ForcedNudges;
            GeoLayout first = BuildAt(s, outline, min, max, preview, forced?.Centres, forced?.Shift ?? 0);
            // Previews, or CuspNudge off, clear the sharp counts so that only refusals lead to
            // retries.
            if (preview || !CuspNudge)
            {
                first.SharpCells = 0;
                first.SharpAt.Clear();
            }
            if (!LineShifts || s == null || !s.CutApplies || first.CutRefused + first.SharpCells == 0) return first;
            IEnumerable<Vec2> places = first.CutRefusedAt.Select(r => r.At).Concat(first.SharpAt);
            List<Vec2> earlier = forced?.Centres ?? new List<Vec2>();
            List<Vec2> centres = places.Concat(earlier).ToList();
            // When the cut is neither at nor on the edge, steps alternate inward and outward;
            // otherwise the line only moves inward.
            bool bothWays = !s.CutAtEdge && !s.CutOnEdge && !s.CutAcrossOnEdge;
            GeoLayout best = first;
            foreach (double step in bothWays ? new[] { 0.05, -0.05, 0.1, -0.1, 0.15, -0.15, 0.2, -0.2, 0.3 } : new[] { 0.05, 0.1, 0.15, 0.2, 0.3, 0.4 })
            {
                GeoLayout next = BuildAt(s, outline, min, max, preview, centres, (forced?.Shift ?? 0) + step);
                if (preview || !CuspNudge)
                {
                    next.SharpCells = 0;
                    next.SharpAt.Clear();
                }
                // A retry must do strictly better to replace the current best, so a tie keeps the
                // smaller shift.
                if (next.CutRefused < best.CutRefused || next.CutRefused == best.CutRefused && next.SharpCells < best.SharpCells)
                    best = next;
                if (best.CutRefused + best.SharpCells == 0) break;
            }
            return best;
        }

        /// <summary>
        /// Key for the preview lattice: the settings XML without its non-lattice elements, the
        /// outline's identity hash, the box corners and grow in round-trip form, and the period. A
        /// different outline object misses the key even when its contents are equal.
        /// </summary>
        private static string LatticeKey(GeoSettings s, FaceOutline outline, Vec2 min, Vec2 max, double grow, double period)
        {
            return _notLattice.Replace(s.ToXml(), "") + "|" + (outline != null ? RuntimeHelpers.GetHashCode(outline) : 0).ToString()
                + "|" + min.X.ToString("R") + "," + min.Y.ToString("R") + "," + max.X.ToString("R") + "," + max.Y.ToString("R")
                + "|" + grow.ToString("R") + "|" + period.ToString("R");
        }

        /// <summary>
        /// Builds one layout with the cut line moved by `nudge` near `nudgeAt`. The order is: fit
        /// the lattice around the seam, build fields and lattice, set up the cut, test every cell,
        /// then run the corner-contact, rim and low-cut passes and write the notes.
        /// </summary>
        private static GeoLayout BuildAt(GeoSettings s, FaceOutline outline, Vec2 min, Vec2 max, bool preview, List<Vec2> nudgeAt, double nudge)
        {
            double period = outline?.Period ?? 0;
            string note = null;
            Stopwatch lap = Stopwatch.StartNew();

            // Logs how long each stage took and restarts the stopwatch for the next stage.
            void Lap(string what)
            {
                DragTrace.Add("layout: " + what, lap.Elapsed.TotalMilliseconds);
                lap.Restart();
            }

            if (period > 0 && s.IsRadial)
            {
                note = "a radial lattice is not repeated around (keep it within the faces' turn)";
            }
            else if (s.Lattice == GeoLatticeType.Voronoi && outline?.Scale != null)
            {
                note = s.SizeFollowsRadius <= 0
                    ? "Voronoi: cells of one size on the faces"
                    : string.Format("Voronoi: cell size follows the radius {0:0.#} %", Math.Min(100, s.SizeFollowsRadius));
            }
            else if (period > 0 && s.Lattice != GeoLatticeType.Sketch)
            {
                // Folds the rotation into [0, 180), so that -90 becomes 90 and counts as across.
                // "Along" means 0 or 180 within 1e-6.
                double turn = (s.Rotation % 180 + 180) % 180;
                bool along = turn < 1e-6 || turn > 179.999999;
                bool across = Math.Abs(turn - 90) < 1e-6;
                // Strips along the axis: the chunk length is fitted to a whole number per turn.
                // For example, CellSize 3 with no ChunkLength gives a chunk of 12, and period 100
                // then gives round(8.33) = 8 chunks of 12.5.
                if (s.Lattice == GeoLatticeType.Strips && along && s.CellSize > 0)
                {
                    double chunk = s.ChunkLength > 0 ? s.ChunkLength : 4 * s.CellSize;
                    int count = Math.Max(1, (int)Math.Round(period / chunk));
                    // The settings are cloned before any fitted value is written, so the caller's
                    // object is left as it was.
                    s = s.Clone();
                    s.ChunkLength = period / count;
                    note = string.Format("fitted around: {0} chunks × {1:0.###} mm", count, s.ChunkLength);
                }
                else if ((s.Lattice == GeoLatticeType.Strips || s.Lattice == GeoLatticeType.Square) && across && s.CellSize > 0)
                {
                    // Square cells or strips across the axis: the stretched step is fitted and
                    // then turned back into an unstretched size. For example, period 100, CellSize
                    // 3 and Stretch 2 give a step of 6, 17 counts, and a size of 100/17/2 = 2.941.
                    double step = s.CellSize * (s.Stretch > 0 ? s.Stretch : 1);
                    int count = Math.Max(1, (int)Math.Round(period / step));
                    double size = period / count / (s.Stretch > 0 ? s.Stretch : 1);
                    if (Math.Abs(size - s.CellSize) > 1e-9)
                    {
                        s = s.Clone();
                        s.CellSize = size;
                    }
                    note = string.Format("fitted around: {0} {1} × {2:0.###} mm", count, s.Lattice == GeoLatticeType.Strips ? "strips" : "cells", period / count);
                }
                else if (s.CellSize > 0 && along)
                {
                    // Other lattices along the axis: for example, period 100 and CellSize 3 give
                    // 33 cells of 3.0303.
                    int count = Math.Max(1, (int)Math.Round(period / s.CellSize));
                    double size = period / count;
                    if (Math.Abs(size - s.CellSize) > 1e-9)
                    {
                        s = s.Clone();
                        s.CellSize = size;
                    }
                    note = string.Format("fitted around: {0} cells × {1:0.###} mm", count, size);
                }
                else
                {
                    note = s.Lattice == GeoLatticeType.Strips || s.Lattice == GeoLatticeType.Square
                        ? "not seamless around: set Rotation to 0 or 90°"
                        : "not seamless around: set Rotation to 0 (or 180)°";
                }
            }

            if (s.Profile == GeoProfile.Custom && (s.Lattice == GeoLatticeType.Voronoi || s.IsRadial))
                throw new InvalidOperationException(string.Format("A custom tile needs a regular lattice (Square, Hex, Triangle or Diamond), not {0}.", s.Lattice));
            // Sketch lattices leave here, before any lattice or warp field is built.
            if (s.Lattice == GeoLatticeType.Sketch)
                return BuildSketch(s, outline, min, max, note, period);
            if ((s.Warped || s.Follows) && s.Profile == GeoProfile.Custom)
                throw new InvalidOperationException("Warp and Follow edges work with the built-in profiles, not a custom tile.");

            // Follow guides come from the modifiers; either edge follows or guides alone are
            // enough to build an EdgeFlow.
            List<FlowGuide> guides = s.Offers(GeoTarget.Follow) ? PositionField.Guides(s.Modifiers, PositionField.ForGeo) : new List<FlowGuide>();
            EdgeFlow flow = s.Follows || guides.Count > 0
                ? EdgeFlow.Build(outline, s.Follows ? s.FollowEdges : new List<FollowEdge>(), LineFamilies(s), s.FollowReach, s.FollowSnap, guides)
                : null;
            if (flow?.Note != null) note = (note != null ? note + " · " : "") + flow.Note;
            PositionField position = s.Offers(GeoTarget.Push) ? PositionField.Build(s.Modifiers, PositionField.ForGeo, outline, min, max, null) : null;
            if (position?.Note != null) note = (note != null ? note + " · " : "") + position.Note;
            // The farthest any field can move a point. The lattice box is grown by this much so
            // that warped cells still cover the faces; for example, amplitude 1.5 plus a flow
            // shift of 0.5 gives 2.
            double grow = (s.Warped ? Math.Max(Math.Abs(s.WarpAmplitude), s.WarpMorph ? Math.Abs(s.WarpAmplitudeEnd) : 0) : 0)
                          + (flow?.MaxShift ?? 0) + (position?.MaxShift ?? 0);
            Lap("fields");

            GeoLattice lattice = null;
            string key = null;
            if (preview)
            {
                // In preview the grow is rounded up to whole cells so that small changes in the
                // shifts keep the same key. For example, grow 2 with cell 3 becomes 3.
                if (s.CellSize > 0) grow = Math.Ceiling(grow / s.CellSize) * s.CellSize;
                key = LatticeKey(s, outline, min, max, grow, period);
                lock (_latLock)
                {
                    if (_latKept.Item1 == key) lattice = _latKept.Item2;
                }
            }
            if (lattice == null)
            {
                lattice = GeoLattice.Build(s, min - new Vec2(grow, grow), max + new Vec2(grow, grow), period, outline);
                if (key != null)
                {
                    lock (_latLock)
                    {
                        _latKept = (key, lattice);
                    }
                }
            }
            if (lattice.Note != null) note = (note != null ? note + " · " : "") + lattice.Note;

            // Cutting at the edge applies only outside preview.
            bool atEdge = s.CutAtEdge && !preview;
            // The margin is the cut margin when cutting (0 in a preview that cuts at the edge),
            // the border margin when cleaning, and 0 otherwise.
            double margin = s.CutApplies ? (s.CutAtEdge && preview ? 0 : s.CutMargin) : s.CleanApplies ? Math.Max(0, s.BorderMargin) : 0;
            // Soft edges fade the cut margin over 4 mm. This applies only when cutting at the
            // edge, and only when walls are off on the edge or sewing applies now.
            RimFade soft = s.CutAtEdge && (!GeoSettings.WallOnEdge || GeoSettings.SewOnEdgeNow) && outline != null && outline.SoftEdges.Count > 0
                ? new RimFade(outline.SoftEdges, 4, outline.PeriodStart, outline.Period)
                : null;
            // The land is the margin used right at a soft edge: 0 when sewing on the edge,
            // otherwise at least 0.1 and at least the cut tolerance plus 0.05.
            double land = GeoSettings.SewOnEdgeNow ? 0 : Math.Max(0.1, GeoCut.Tolerance(s.CutSamples) + 0.05);
            bool junctionStep = GeoSettings.JunctionStepNow && land == 0;

            // How much of the nudge applies at a point: full near a place that needed it, fading out over one cell
            double NudgeWeight(Vec2 m)
            {
                if (nudgeAt == null || nudge == 0) return 0;
                double best = 0;
                double reach = 0.75 * s.CellSize;
                double width = Math.Max(1e-6, s.CellSize);
                foreach (Vec2 place in nudgeAt)
                {
                    foreach (double shift in period > 0 ? new[] { 0d, period, -period } : new double[1])
                    {
                        double t = ((m - new Vec2(place.X + shift, place.Y)).Length - reach) / width;
                        double w = t <= 0 ? 1 : t >= 1 ? 0 : 1 - t * t * (3 - 2 * t);
                        if (w > best) best = w;
                    }
                }
                return best;
            }

            // Signed distance inside the cut line (negative outside it)
            double EdgeDepth(Vec2 m)
            {
                bool inside = outline.Contains(m);
                if (soft != null)
                {
                    Vec2 closest = outline.ClosestBoundaryPoint(m, out double distance);
                    double toSoft = soft.Distance(closest);
                    double f = junctionStep ? (toSoft > 1e-9 ? 1 : 0) : toSoft / 4;
                    if (f < 1)
                    {
                        f = f <= 0 ? 0 : f * f * (3 - 2 * f);
                        return (inside ? distance : -distance) - (land + (margin - land) * f);
                    }
                }
                if (inside) return outline.DistanceToEdge(m, Math.Max(0, margin) + 1) - margin;
                outline.ClosestBoundaryPoint(m, out double outside);
                return -outside - margin;
            }

            // A positive nudge lowers the depth near the places, which moves the cut line inward
            // there.
            double DepthAt(Vec2 m) => nudge != 0 ? EdgeDepth(m) - nudge * NudgeWeight(m) : EdgeDepth(m);

            // With a positive margin a point must be that far inside; a negative margin uses the
            // nudged depth; a zero margin is plain containment.
            bool InsideMargin(Vec2 m)
            {
                if (margin > 0) return outline.Contains(m) && outline.DistanceToEdge(m, margin + 1) >= margin;
                if (margin != 0) return DepthAt(m) >= 0;
                return outline.Contains(m);
            }

            ModifierStack.SetBorder(s.Modifiers, margin + s.EdgeFadeUsed);
            var layout = new GeoLayout
            {
                Lattice = lattice,
                _cellSize = s.CellSize,
                _period = period,
                Used = s,
                _modifiers = s.Modifiers.Where(mod => mod.Enabled).ToList(),
                _outline = outline,
                _locks = s.KeepOutZones(),
                _sharp = s.CleanApplies && outline != null ? outline.SharpEdges : new List<(Vec2, Vec2)>()
            };
            if (layout._locks.Count > 0 && s.Profile == GeoProfile.Custom && !s.CleanApplies)
                throw new InvalidOperationException("Keep-outs work with the built-in profiles, not a custom tile.");
            layout.SetupWarp(s, lattice, outline, min, max, period, ref note);
            layout._flow = flow;
            layout._position = position;
            layout.FitNote = note;
            // The cut sees points through Warp and DepthAt. It builds walls unless cutting on the
            // edge or flat at zero, and kinks unless cutting at the edge.
            if (!s.CutApplies || outline == null || outline.IsEmpty)
                layout._cut = null;
            else
                layout._cut = new GeoCut(layout.Warp, DepthAt, s.CutSamples)
                {
                    Walls = !s.CutOnEdge && !s.FlatAtZero,
                    Kinks = !s.CutAtEdge
                };
            if (layout._cut != null) layout._cutDepth = DepthAt;
            layout.SoftEdgeSegments = soft?.Segments ?? 0;
            GeoLattice lat = layout.Lattice;
            // Keep-out modifiers without an exact zone are tested against each cell centre in the
            // loop below.
            bool zoneModifiers = s.Modifiers.Exists(mod => mod.Enabled && mod.GeoEffect == GeoTarget.KeepOut && mod.ExactZone == null);
            GeoExpression expr = null;
            if (s.Profile == GeoProfile.Expression)
            {
                try
                {
                    expr = GeoExpression.Compile(s.Expression, TileVariables);
                }
                catch (FormatException e)
                {
                    throw new InvalidOperationException("Tile formula: " + e.Message);
                }
            }
            layout.PrepareLayers(s);
            Lap("lattice + setup");

            double placeMs = 0, tileMs = 0, facetMs = 0;
            var watch = new Stopwatch();
            // Unit lattice axes; the guard keeps a zero step from dividing by zero.
            Vec2 axisX = lat.StepX * (1 / Math.Max(1e-12, lat.StepX.Length));
            Vec2 axisY = lat.StepY * (1 / Math.Max(1e-12, lat.StepY.Length));
            CustomTile custom = s.Profile == GeoProfile.Custom ? s.CustomTile : null;
            if (s.Profile == GeoProfile.Custom)
            {
                if (custom == null || custom.Faces.Count == 0)
                    throw new InvalidOperationException("Profile = Custom: no tile yet. Model one on 'Draw cell outline', select it and click 'Use selected tile'.");
                if (custom.Lattice != s.Lattice)
                    throw new InvalidOperationException(string.Format("The custom tile was modelled for the {0} lattice: switch back to {1}, or pick a tile for {2}.", custom.Lattice, custom.Lattice, s.Lattice));
            }
            // The cheap whole-cell inside test is used only for outlines without Sites that are
            // bounded by edges.
            bool quickInside = outline != null && !outline.IsEmpty && outline.Sites == null && outline.BoundedByEdges;

            // For a large preview with a bent lattice, warp every cell's outline in parallel up front
            (Vec2[], Vec2)[] bentCells = null;
            // Large bent previews warp every cell in parallel first. Each entry holds the warped
            // corners followed by the warped side midpoints, plus the warped centre, which is the
            // same ring the loop builds otherwise. Scaled tiles are excluded because their corners
            // shrink first.
            if (preview && outline != null && !outline.IsEmpty && !s.ScalesTiles && lat.Cells.Count >= 400
                && (layout._flow != null || layout._position != null || layout._warped))
            {
                bentCells = new (Vec2[], Vec2)[lat.Cells.Count];
                Parallel.For(0, lat.Cells.Count, k =>
                {
                    GeoCell bent = lat.Cells[k];
                    int count = bent.Corners.Length;
                    var warped = new Vec2[2 * count];
                    for (int d = 0; d < count; d++)
                    {
                        Vec2 e = lat.Vertices[bent.Corners[d]];
                        Vec2 f = lat.Vertices[bent.Corners[(d + 1) % count]];
                        warped[d] = layout.Warp(e);
                        warped[count + d] = layout.Warp((e + f) * 0.5);
                    }
                    bentCells[k] = (warped, layout.Warp(bent.Center));
                });
            }

            // Position in lat.Cells, used to read bentCells.
            int index = -1;
            foreach (GeoCell cell in lat.Cells)
            {
                index++;
                // With a period only one copy of each cell around the turn is built.
                if (period > 0 && !outline.OncePerPeriod(cell.Center.X)) continue;
                watch.Restart();
                Vec2[] corners = cell.Corners.Select(vi => lat.Vertices[vi]).ToArray();
                // A scale below 1 shrinks the corners toward the cell centre.
                double scale = GeoTiles.ScaleOf(cell, s, outline, layout.Warp);
                if (scale < 1)
                    corners = corners.Select(pt => cell.Center + (pt - cell.Center) * scale).ToArray();

                bool border = false;
                if (outline != null && !outline.IsEmpty)
                {
                    Vec2[] ring = bentCells != null
                        ? bentCells[index].Item1
                        : corners.Concat(corners.Select((pt, k) => (pt + corners[(k + 1) % corners.Length]) * 0.5)).Select(layout.Warp).ToArray();
                    Vec2 center = bentCells != null ? bentCells[index].Item2 : layout.Warp(cell.Center);
                    // Radius of the warped ring around the warped centre.
                    double spread = ring.Max(pt => (pt - center).Length);
                    outline.ClosestBoundaryPoint(center, out double toEdge);
                    // When the centre is farther from the edge than the margin plus that radius,
                    // the whole ring counts as inside without testing. For example, toEdge 5,
                    // margin 1 and spread 2 give 4 > 2. Otherwise each ring point is tested.
                    int inside = quickInside && !InsideCheckOff && margin >= 0 && toEdge - margin > spread + 1e-9 && outline.Contains(center)
                        ? ring.Length
                        : atEdge ? ring.Count(outline.Contains) : ring.Count(InsideMargin);
                    // Skips a cell that has no point inside and its centre outside, when cutting
                    // at the edge or when the ring cannot reach the edge.
                    if (inside == 0 && !outline.Contains(center) && (atEdge || toEdge > spread)) continue;
                    // A cell is on the border when any ring point is outside, or when its ring
                    // reaches within the margin plus the nudge of the edge.
                    border = inside < ring.Length || toEdge - Math.Max(0, margin) <= spread + Math.Abs(nudge);
                }

                // Flat cells are never cut.
                bool cut = border && layout._cut != null && !cell.Flat;
                // Border cells that cannot be cut are dropped unless SolidTiles keeps them whole.
                if (border && !cut && !s.SolidTiles)
                {
                    layout.DroppedCells++;
                    continue;
                }

                // Samples each cell side at 4 warped points and leaves the cell out when a sharp
                // edge crosses it, so the edge stays sharp.
                if (layout._sharp.Count > 0)
                {
                    var outlinePts = new List<Vec2>();
                    for (int i = 0; i < corners.Length; i++)
                        for (int j = 0; j < 4; j++)
                            outlinePts.Add(layout.Warp(Vec2.Lerp(corners[i], corners[(i + 1) % corners.Length], j / 4.0)));
                    if (layout.SharpCrosses(outlinePts.ToArray()))
                    {
                        layout.SharpEdgeCells++;
                        continue;
                    }
                }

                // A distance within 1e-6 means a point lies in or on a zone. Beyond that,
                // crossings are only tested when a zone is nearer than the cell's radius.
                double toLock = double.PositiveInfinity;
                if (layout._locks.Count > 0)
                {
                    var edgePts = new List<Vec2>();
                    for (int i = 0; i < corners.Length; i++)
                        for (int j = 0; j < 4; j++)
                            edgePts.Add(layout.Warp(Vec2.Lerp(corners[i], corners[(i + 1) % corners.Length], j / 4.0)));
                    Vec2 mid = layout.Warp(cell.Center);
                    toLock = Math.Min(layout.LockDistance(mid), edgePts.Min(pt => layout.LockDistance(pt)));
                    if (toLock < 1e-6 || toLock < edgePts.Max(pt => (pt - mid).Length) && layout.LockReachesInto(edgePts.ToArray()))
                    {
                        layout.LockedCells++;
                        continue;
                    }
                }
                if (zoneModifiers && ModifierStack.KeptOut(s.Modifiers, mod => mod.GeoEffect == GeoTarget.KeepOut, layout.Warp(cell.Center), outline))
                {
                    layout.LockedCells++;
                    continue;
                }

                placeMs += watch.Elapsed.TotalMilliseconds;
                watch.Restart();
                GeoTile tile = GeoTiles.Tile(lat, cell, s, outline, layout.Warp, scale);
                tile.Expr = expr;
                tile.AxisX = axisX;
                tile.AxisY = axisY;
                tile.CellSize = s.CellSize;
                tile.Period = period;
                // Tiles shrunk below 3% are left out unless their cell is flat.
                if (scale < 0.03 && !cell.Flat)
                {
                    layout.FlatLeftOut++;
                    continue;
                }

                // When cleaning, the tile height is lowered by a falloff of its distance from the
                // margin over BorderFade. For example, BorderFade 4 and a distance of 1 give
                // Falloff(curve, 0.25).
                if (s.CleanApplies && !cell.Flat && !tile.Strip)
                {
                    if (s.CleanFade && s.BorderFade > 0 && outline != null && !outline.IsEmpty)
                    {
                        Vec2 centre = layout.Warp(cell.Center);
                        double fromEdge;
                        // Without a cut, the nearest ring point decides, and a point outside
                        // counts as 0. With a cut, only the centre is used because the cut trims
                        // the rest.
                        if (layout._cut == null)
                            fromEdge = corners.Concat(corners.Select((pt, k) => (pt + corners[(k + 1) % corners.Length]) * 0.5))
                                .Select(layout.Warp)
                                .Min(pt => outline.Contains(pt) ? outline.DistanceToEdge(pt, margin + s.BorderFade) - margin : 0);
                        else
                            fromEdge = (outline.Contains(centre) ? outline.DistanceToEdge(centre, margin + s.BorderFade) : 0) - margin;
                        Lower(tile, Falloff.Apply(s.FadeCurve, Math.Max(0, Math.Min(1, fromEdge / s.BorderFade))));
                    }
                    if (s.CleanFade && s.LockFade > 0 && !double.IsInfinity(toLock))
                        Lower(tile, Falloff.Apply(s.FadeCurve, Math.Max(0, Math.Min(1, toLock / s.LockFade))));
                    // Tiles lowered below 0.0001 mm are left out, except flat panels and layouts
                    // with layers, whose height can still come from elsewhere.
                    if (Math.Abs(tile.Height) * tile.Lowered < 0.0001 && tile.Profile != GeoProfile.FlatPanels && !s.HasLayers)
                    {
                        layout.FlatLeftOut++;
                        continue;
                    }
                }
                if (cell.Flat) tile = tile.ClippedTo(corners, true);

                if (custom != null)
                {
                    // Maps custom tile units onto the lattice: custom.CellSize units become one
                    // lattice step times the scale, and flipped cells are mirrored by the sign.
                    double unit = (cell.Flipped ? -1 : 1) / custom.CellSize;
                    var cc = new GeoCustomCell
                    {
                        Tile = tile,
                        Source = custom,
                        Center = cell.Center,
                        Ex = lat.StepX * (unit * scale),
                        Ey = lat.StepY * (unit * scale),
                        ZScale = tile.Height / custom.Peak,
                        Border = border && !cut
                    };
                    if (cut)
                    {
                        string why = null;
                        bool any = false;
                        var parts = new List<TileCutPart>[custom.Faces.Count];
                        // Cuts face by face and stops at the first refusal; `why` then carries the
                        // reason.
                        for (int f = 0; f < custom.Faces.Count && why == null; f++)
                        {
                            parts[f] = GeoCustomTile.CutFace(custom.Faces[f], xy => cc.Map(new Vec3(xy.X, xy.Y, 0)), cc.Unmap,
                                layout._cutDepth, layout.TileHeights(custom.Faces[f]), CustomCutStep, out why);
                            // `any` is true when some face stayed whole (a null part list) or kept
                            // pieces after the cut.
                            any |= why == null && (parts[f] == null || parts[f].Count > 0);
                        }
                        if (why != null)
                        {
                            layout.CutRefused++;
                            if (layout.CutRefusedWhy == null) layout.CutRefusedWhy = why;
                            layout.CutRefusedAt.Add((cell.Center, why));
                            layout.DroppedCells++;
                            continue;
                        }
                        // Every face was cut away, so the cell lies outside and is skipped without
                        // being counted.
                        if (!any) continue;
                        // The cell is marked cut only when at least one face actually got cut
                        // parts.
                        if (parts.Any(part => part != null))
                        {
                            cc.Cut = true;
                            cc.Parts = parts;
                            layout.CutCells++;
                        }
                    }
                    layout.CustomCells.Add(cc);
                    layout.Cells++;
                    if (border)
                    {
                        layout.BorderCells++;
                        layout.BorderFacets += custom.Faces.Count;
                    }
                    layout.MaxHeight = Math.Max(layout.MaxHeight, Math.Abs(tile.Height));
                }
                else
                {
                    // Start of this tile's run in Facets, used by the sharp, beyond and junction
                    // checks below.
                    int first = layout.Facets.Count;
                    tileMs += watch.Elapsed.TotalMilliseconds;
                    watch.Restart();
                    if (cut)
                    {
                        // The apex is moved before the facets are made, so the facets already use
                        // the moved top.
                        if (ApexOntoLine) layout.TopOntoLine(tile);
                        var own = new List<GeoFacet>();
                        GeoTiles.Facets(tile, own);
                        // The cut writes its kept pieces straight into Facets. For Inside the
                        // uncut facets are added on the next lines; Outside adds nothing.
                        GeoCut.Result result = layout._cut.Cell(own, layout.Facets, out string why);
                        if (result == GeoCut.Result.Outside) continue;
                        if (result == GeoCut.Result.Refused)
                        {
                            layout.CutRefused++;
                            if (layout.CutRefusedWhy == null) layout.CutRefusedWhy = why;
                            layout.CutRefusedAt.Add((cell.Center, why));
                            layout.DroppedCells++;
                            continue;
                        }
                        if (result == GeoCut.Result.Whole) layout.Facets.AddRange(own);
                        // Cells cut at the edge are marked cut even when they lie wholly inside.
                        if (result != GeoCut.Result.Whole || atEdge)
                        {
                            tile.Cut = true;
                            layout.CutCells++;
                        }
                        if (result == GeoCut.Result.Cut)
                        {
                            // Only cut pieces (Of set) that are not walls are checked for cusps
                            // and pinches.
                            bool sharp = false;
                            for (int i = first; i < layout.Facets.Count && !sharp; i++)
                            {
                                GeoFacet facet = layout.Facets[i];
                                sharp = facet.Of != null && !facet.Wall && (GeoCut.Cusp(facet) || GeoCut.Pinched(facet));
                            }
                            if (sharp)
                            {
                                layout.SharpCells++;
                                layout.SharpAt.Add(cell.Center);
                            }
                        }
                        tile.AtEdge = atEdge;
                        if (atEdge)
                        {
                            // Samples every non-wall facet on a 5×5 grid. The tile is beyond the
                            // edge when any warped point lies outside the outline by more than the
                            // cut tolerance plus 0.02.
                            double tolerance = GeoCut.Tolerance(s.CutSamples) + 0.02;
                            bool beyond = false;
                            for (int i = first; i < layout.Facets.Count && !beyond; i++)
                            {
                                GeoFacet facet = layout.Facets[i];
                                if (facet.Wall) continue;
                                for (int u = 0; u <= 4 && !beyond; u++)
                                {
                                    for (int v = 0; v <= 4 && !beyond; v++)
                                    {
                                        Vec2 pt = layout.Warp(facet.At(u / 4.0, v / 4.0));
                                        if (!outline.Contains(pt))
                                        {
                                            outline.ClosestBoundaryPoint(pt, out double off);
                                            beyond = off > tolerance;
                                        }
                                    }
                                }
                            }
                            // A junction is a sample within 1 mm of the boundary whose nearest
                            // boundary point lies between 0.001 and 4 mm from a soft edge, inside
                            // the band where EdgeDepth blends the margin.
                            bool junction = false;
                            if (soft != null)
                            {
                                for (int i = first; i < layout.Facets.Count && !junction; i++)
                                {
                                    GeoFacet facet = layout.Facets[i];
                                    for (int u = 0; u <= 4 && !junction; u++)
                                    {
                                        for (int v = 0; v <= 4 && !junction; v++)
                                        {
                                            Vec2 pt = layout.Warp(facet.At(u / 4.0, v / 4.0));
                                            Vec2 closest = outline.ClosestBoundaryPoint(pt, out double off);
                                            if (off <= 1)
                                            {
                                                double toSoft = soft.Distance(closest);
                                                junction = toSoft > 0.001 && toSoft < 4;
                                            }
                                        }
                                    }
                                }
                            }
                            // AtEdge stays set only for tiles that reach beyond the edge or sit at
                            // a junction.
                            tile.AtEdge = beyond | junction;
                            tile.Junction = junction;
                            if (junction)
                            {
                                layout.JunctionCells++;
                                layout.JunctionPolys.Add(corners.Select(layout.Warp).ToArray());
                            }
                            else if (!beyond && soft != null)
                            {
                                layout.SewnOnEdge++;
                            }
                        }
                    }
                    else
                    {
                        GeoTiles.Facets(tile, layout.Facets);
                    }
                    if (cell.Flat)
                        for (int i = first; i < layout.Facets.Count; i++)
                            layout.Facets[i].FlatCentre = true;
                    layout.Cells++;
                    layout.MaxHeight = Math.Max(layout.MaxHeight, Math.Abs(tile.Height));
                    facetMs += watch.Elapsed.TotalMilliseconds;
                }
            }
            DragTrace.Add("layout: cells - where they lie", placeMs);
            DragTrace.Add("layout: cells - tiles", tileMs);
            DragTrace.Add("layout: cells - facets / cuts", facetMs);
            lap.Restart();

            // Corner-only contacts are removed after all cells exist, because they depend on
            // neighbours; draft previews skip this pass.
            if (s.CleanApplies && (!preview || !EdgeFlow.Draft))
            {
                int contacts = layout.LeavePointContactsOut();
                if (contacts > 0)
                    layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + string.Format("{0} cell(s) that touched the others only at a corner left out", contacts);
            }
            // The rim must be built from the final facets before FadeLowCuts, because FadeLowCuts
            // reads heights through the rim and layer factors.
            layout.BuildRim(s);
            Lap("rim");
            int faded = layout.FadeLowCuts(s);
            if (faded > 0)
                layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + string.Format("{0} cut cell(s) with a wall lower than {1:0.##} mm faded to the line instead", faded, LowCutWall);
            if (layout.CutCells > 0 || layout.CutRefused > 0)
                layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + string.Format("{0} cell(s) cut at the margin", layout.CutCells)
                                 + (layout.CutRefused > 0 ? string.Format(" · ⚠ {0} cell(s) at the margin left out whole ({1})", layout.CutRefused, layout.CutRefusedWhy) : "");
            if (layout.SharpEdgeCells > 0)
                layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + string.Format("{0} cell(s) across a sharp edge left out (the edge stays sharp)", layout.SharpEdgeCells);
            layout.NudgeShift = nudge;
            layout.NudgedAt = nudge != 0 && nudgeAt != null ? nudgeAt.Count : 0;
            if (layout.NudgedAt > 0)
                layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "")
                                 + string.Format("the cut line moved {0:0.##} mm {1} at {2} place(s) so that the cells there could be cut", Math.Abs(nudge), nudge > 0 ? "inward" : "outward", layout.NudgedAt);
            return layout;
        }

        private double Smooth(Vec2 m) => SmoothFactor?.Invoke(m) ?? 1;

        /// <summary>
        /// Gives 0 when only smoothing applies and tiles are not smoothed, the smoothing factor
        /// when tiles are smoothed, and 1 otherwise.
        /// </summary>
        private double TileK(Vec2 m)
        {
            if (SmoothOnly && !TilesSmooth) return 0;
            return TilesSmooth ? Smooth(m) : 1;
        }

        /// <summary>
        /// Strips take StripHeight scaled by smoothing and the rim; other tiles take their own
        /// height scaled by TileK. Cut tiles marked ToLine then fade toward the line, and layers
        /// are always added on top, scaled by smoothing.
        /// </summary>
        public double Height(GeoFacet f, double t, Vec2 d, Vec2 m, GeoSettings s)
        {
            double k = f.Tile.Strip ? 0 : TileK(m);
            double h = f.Tile.Strip ? StripHeight(t, m, s) * Smooth(m) * RimFactor(m) : k == 0 ? 0 : f.Tile.HeightAt(f, t, d) * k;
            if (f.Tile.ToLine && h != 0) h *= ToLineFactor(m);
            return h + LayerHeight(m) * Smooth(m);
        }

        /// <summary>
        /// Gives 0 at or outside the cut line's OnLine depth and 1 from LowCutFade beyond it, with
        /// a smoothstep between. For example, OnLine 0.1 and depth 0.35 give t = 0.5 and a factor
        /// of 0.5.
        /// </summary>
        private double ToLineFactor(Vec2 m)
        {
            if (_cutDepth == null) return 1;
            double depth = _cutDepth(m);
            double line = _cut?.OnLine ?? 0;
            if (depth >= line + LowCutFade) return 1;
            if (depth <= line) return 0;
            double t = (depth - line) / LowCutFade;
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// For every cut tile that is not at the edge and is not a strip, finds the highest point
        /// along the tops of its walls, sampled 9 times per wall. Tiles whose highest wall stays
        /// above 0 but below LowCutWall are marked ToLine, so a wall topping out at 0.03 mm fades
        /// to the line instead. Returns how many were marked.
        /// </summary>
        public int FadeLowCuts(GeoSettings s)
        {
            if (!FadeLowWalls || _cut == null || s == null) return 0;
            var highest = new Dictionary<GeoTile, double>();
            foreach (GeoFacet f in Facets)
            {
                if (!f.Wall || f.Tile == null || f.Tile.AtEdge || f.Tile.Strip) continue;
                double top = highest.TryGetValue(f.Tile, out double known) ? known : 0;
                for (int g = 0; g <= 8; g++)
                {
                    double u = g / 8.0;
                    Vec2 d = f.At(u, 1);
                    Vec2 m = Warp(d);
                    top = Math.Max(top, Math.Abs(HeightAt(f, u, 1, d, m, s)));
                }
                highest[f.Tile] = top;
            }
            int count = 0;
            foreach (KeyValuePair<GeoTile, double> entry in highest)
            {
                if (entry.Value < LowCutWall && entry.Value > 1e-12)
                {
                    entry.Key.ToLine = true;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// A zero height share skips the height evaluation altogether.
        /// </summary>
        public double HeightAt(GeoFacet f, double u, double v, Vec2 d, Vec2 m, GeoSettings s)
        {
            double share = f.HeightShare(u, v);
            return share != 0 ? share * Height(f, f.HeightT(u, v), d, m, s) : 0;
        }

        /// <summary>
        /// Scales the tile point's Z by ZScale, the pull factor and TileK, then adds layers. When
        /// cleaning applies the fade was already applied at placement. Otherwise the edge fade
        /// applies here: for example, fade 2 at depth 1 gives Falloff(curve, 0.5).
        /// </summary>
        public double Height(GeoCustomCell c, Vec3 tilePoint, Vec2 m, GeoSettings s, FaceOutline outline)
        {
            double k = TileK(m);
            double h = (k == 0 ? 0 : tilePoint.Z * c.ZScale * (c.Tile?.PullFactor ?? 1) * k) + LayerHeight(m) * Smooth(m);
            if (s.CleanApplies) return h;
            double fade = s.EdgeFadeUsed;
            if (h == 0 || fade <= 0 || outline == null || outline.IsEmpty) return h;
            double depth = outline.Contains(m) ? outline.DistanceToEdge(m, fade) : 0;
            return h * (depth <= 0 ? 0 : fade <= 1e-9 ? 1 : Falloff.Apply(s.FadeCurve, depth / fade));
        }

        /// <summary>
        /// Height across a strip. `across` runs 0→1→0 as t goes 0→0.5→1, and the top share flattens
        /// the middle. For example, a top of 50% at t = 0.25 gives across 0.5 and u = 1, so full
        /// height. Pillow and Expression are shaped as Smooth.
        /// </summary>
        private double StripHeight(double t, Vec2 m, GeoSettings s)
        {
            double share = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.Height, m, _outline, 100, true) / 100;
            double extra = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.HeightMm, m, _outline, 0, false);
            double topSize = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.TopSize, m, _outline, s.TopSize, false);
            double height = s.Height * share + extra;
            if (height == 0) return 0;
            double across = 1 - Math.Abs(2 * Math.Max(0, Math.Min(1, t)) - 1);
            double top = Math.Max(0, Math.Min(0.95, topSize / 100));
            double u = Math.Min(1, across / (1 - top));
            GeoProfile profile = s.Profile == GeoProfile.Pillow || s.Profile == GeoProfile.Expression ? GeoProfile.Smooth : s.Profile;
            return height * GeoTiles.Shape(profile, u);
        }

        /// <summary>
        /// Builds the crease layout. It gathers sketch and generated curves, adds margin or border
        /// lines, keep-out rings and sharp-edge chains, builds the network over a padded frame,
        /// then decides per region whether it is kept, cut, faded or left out.
        /// </summary>
        private static GeoLayout BuildSketch(GeoSettings s, FaceOutline outline, Vec2 min, Vec2 max, string note, double period)
        {
            ModifierStack.SetBorder(s.Modifiers, s.EdgeFadeUsed);
            var layout = new GeoLayout
            {
                _cellSize = Math.Max(0.5, s.CreaseWidth),
                _period = period,
                Used = s,
                FitNote = note,
                _outline = outline,
                _modifiers = s.Modifiers.Where(mod => mod.Enabled).ToList(),
                _locks = s.KeepOutZones()
            };
            layout.PrepareLayers(s);
            var pad = new Vec2(2, 2);
            // Points are stored as flat x,y pairs; at least 4 numbers (two points) are needed for
            // a curve.
            List<(Vec2[], bool)> curves = (s.SketchCurves ?? new List<ShapeCurve>())
                .Where(sc => sc.Points != null && sc.Points.Length >= 4)
                .Select(sc => (Enumerable.Range(0, sc.Points.Length / 2)
                    .Select(pi => SketchPlaced(s, new Vec2(sc.Points[2 * pi], sc.Points[2 * pi + 1]))).ToArray(), sc.Closed))
                .ToList();
            if (s.CreaseSources != null && s.CreaseSources.Any(src => src.Enabled))
            {
                var frame = new CreaseFrame { Min = min, Max = max, Outline = outline, Period = period, PeriodStart = outline?.PeriodStart ?? 0 };
                curves.AddRange(CreaseGenerator.Curves(s.CreaseSources, frame));
                if (frame.Notes.Count > 0)
                    layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + string.Join(" · ", frame.Notes);
            }
            if (curves.Count == 0)
                throw new InvalidOperationException("Creases: no curves yet. Pick a sketch ('Draw faces outline' first to draw over it) or add generated creases (+ Creases beside the canvas).");
            layout.CreaseCurves = curves;

            // Cut lines are an offset line at the cut margin, or the outline's real edges when the
            // margin is 0.
            List<(Vec2[], bool)> cutLines = null;
            if (outline != null && !outline.IsEmpty)
            {
                var frame = new CreaseFrame { Min = min, Max = max, Outline = outline, Period = period, PeriodStart = outline.PeriodStart };
                if (s.CutApplies)
                {
                    layout.CutMarginMm = s.CutMargin;
                    cutLines = s.CutMargin > 1e-9
                        ? CreaseGenerator.Curves(new List<CreaseSource> { new CreaseOffsets { Name = "Margin", First = s.CutMargin, Spacing = s.CutMargin, Count = 1 } }, frame)
                        : RealEdges(outline, period);
                }
                else
                {
                    // Without a cut, a border crease one crease width inside the outline closes
                    // the regions at the edge.
                    double width = Math.Max(0.5, s.CreaseWidth);
                    List<(Vec2[], bool)> borderLines = CreaseGenerator.Curves(new List<CreaseSource> { new CreaseOffsets { Name = "Border", First = width, Spacing = width, Count = 1 } }, frame);
                    curves = curves.Concat(borderLines).ToList();
                    layout.BorderCreaseMm = width;
                }
                foreach (KeepOutZone zone in layout._locks)
                {
                    Vec2[] ring = zone.Polygon(96);
                    if (period > 0) curves.AddRange(CreaseGenerator.Wrap(ring, true, outline.PeriodStart, period));
                    else curves.Add((ring, true));
                }
                // A chain counts as closed when it has more than 3 points and its ends meet within
                // 0.001; the repeated end point is then dropped.
                foreach (Vec2[] chain in RimFade.Chains(outline.SharpEdges))
                {
                    if (chain.Length < 2) continue;
                    bool closed = chain.Length > 3 && (chain[0] - chain[chain.Length - 1]).Length < 0.001;
                    Vec2[] pts = closed ? chain.Take(chain.Length - 1).ToArray() : chain;
                    if (period > 0) curves.AddRange(CreaseGenerator.Wrap(pts, closed, outline.PeriodStart, period));
                    else curves.Add((pts, closed));
                    layout.SharpEdgeCells++;
                }
            }
            // With a period the frame spans exactly one turn: the pad is added here and taken back
            // off by left and right below.
            if (period > 0)
            {
                min = new Vec2(outline.PeriodStart + pad.X, min.Y);
                max = new Vec2(outline.PeriodStart + period - pad.X, max.Y);
            }
            double left = period > 0 ? pad.X : FrameMargin(curves, 0, min.X, -1, null);
            double right = period > 0 ? pad.X : FrameMargin(curves, 0, max.X, 1, null);
            double[] ends = { min.X - left, max.X + right };
            // The Y margins also check where curves cross near the frame's X ends.
            var below = new Vec2(left, FrameMargin(curves, 1, min.Y, -1, ends));
            var above = new Vec2(right, FrameMargin(curves, 1, max.Y, 1, ends));
            // The tolerance is CreaseWidth/4 clamped to 0.1–0.5, and the crease width is at least
            // 0.5.
            CreaseNetwork net = CreaseNetwork.Build(curves, min - below, max + above, Math.Min(0.5, Math.Max(0.1, s.CreaseWidth / 4)), Math.Max(0.5, s.CreaseWidth), period, cutLines);
            layout.Network = net;
            if (net.Warnings.Count > 0)
                layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + "⚠ " + string.Join("; ", net.Warnings);

            if (outline != null && !outline.IsEmpty)
            {
                layout._regionFactor = new Dictionary<int, double>();
                if (cutLines != null) layout._inside = new HashSet<int>();
                foreach (IGrouping<int, int> region in Enumerable.Range(0, net.Pieces.Count).GroupBy(k => net.Pieces[k].Region))
                {
                    if (cutLines != null)
                    {
                        double line = layout.CutMarginMm;
                        // A piece is kept when a point inside it lies inside the outline and
                        // farther than the cut margin from the edge.
                        List<int> kept = region.Where(k =>
                        {
                            Vec2? inner = InnerPoint(net.Pieces[k].Polygon);
                            return inner.HasValue && outline.Contains(inner.Value) && outline.DistanceToEdge(inner.Value, line + 1) > line;
                        }).ToList();
                        if (kept.Count == 0) continue;
                        if (layout._locks.Count > 0 && region.Any(k =>
                            {
                                Vec2? inner = InnerPoint(net.Pieces[k].Polygon);
                                return inner.HasValue && layout.LockDistance(inner.Value) < 0;
                            }))
                        {
                            layout.LockedCells++;
                            continue;
                        }
                        double factor = 1;
                        if (s.BorderFade > 0)
                        {
                            // With cut lines the fade follows the deepest vertex of the kept
                            // pieces; without them, at 1164, it follows the nearest vertex.
                            double deepest = kept.SelectMany(k => net.Pieces[k].Polygon).Max(pt => outline.DistanceToEdge(pt, line + s.BorderFade) - line);
                            factor = Falloff.Apply(s.FadeCurve, Math.Max(0, Math.Min(1, deepest / s.BorderFade)));
                        }
                        if (Math.Abs(s.Height) * factor < 0.0001 && s.Height != 0)
                        {
                            layout.FlatLeftOut++;
                            continue;
                        }
                        // A region that lost some of its pieces to the cut is counted as cut.
                        if (kept.Count < region.Count()) layout.CutCells++;
                        layout._regionFactor[region.Key] = factor;
                        foreach (int piece in kept) layout._inside.Add(piece);
                    }
                    else if (!region.All(k => net.Pieces[k].Polygon.All(outline.Contains) && !outline.Loops.Any(loop => loop.Any(net.Pieces[k].Contains))))
                    {
                        if (region.Any(k => net.Pieces[k].Polygon.Any(outline.Contains))) layout.DroppedCells++;
                    }
                    else
                    {
                        if (layout._locks.Count > 0 && region.Any(k =>
                            {
                                Vec2? inner = InnerPoint(net.Pieces[k].Polygon);
                                return inner.HasValue && layout.LockDistance(inner.Value) < 0;
                            }))
                        {
                            layout.LockedCells++;
                            continue;
                        }
                        double factor = 1;
                        if (s.CleanFade && s.BorderFade > 0)
                        {
                            double nearest = region.SelectMany(k => net.Pieces[k].Polygon).Min(pt => outline.DistanceToEdge(pt, s.BorderFade));
                            factor = Falloff.Apply(s.FadeCurve, Math.Max(0, Math.Min(1, nearest / s.BorderFade)));
                        }
                        if (Math.Abs(s.Height) * factor < 0.0001 && s.Height != 0) layout.FlatLeftOut++;
                        else layout._regionFactor[region.Key] = factor;
                    }
                }
            }
            // A piece is built when its region has a factor (or no factors are kept) and it passed
            // the cut test (or there is no cut).
            for (int i = 0; i < net.Pieces.Count; i++)
            {
                if ((layout._regionFactor == null || layout._regionFactor.ContainsKey(net.Pieces[i].Region))
                    && (layout._inside == null || layout._inside.Contains(i)))
                    layout.SketchPieces.Add(i);
            }
            // Counts every region in the network, including regions that were left out.
            layout.Cells = net.Regions.Count;
            if (cutLines != null && layout.CutCells > 0)
                layout.FitNote = (layout.FitNote != null ? layout.FitNote + " · " : "") + string.Format("{0} region(s) cut at the margin", layout.CutCells);
            layout.BuildRim(s);
            layout.Quads = layout.SketchQuads(s, false);
            layout.MaxHeight = Math.Max(Math.Abs(s.Height), Math.Abs(s.CreaseOffset));
            return layout;
        }

        /// <summary>How far beyond an edge of the frame to reach (2 to 5 mm) so that no curve ends or turns back too close to it</summary>
        private static double FrameMargin(List<(Vec2[], bool)> curves, int axis, double edge, int side, double[] corners)
        {
            double bestGap = double.NegativeInfinity;
            double best = 2;
            for (double reach = 2; reach <= 5.000000001; reach += 0.25)
            {
                double line = edge + side * reach;
                double gap = double.MaxValue;
                foreach (var (pts, closed) in curves)
                {
                    // Positive while a point is still short of the line on the frame side.
                    double Beyond(int at) => side * (line - (axis == 0 ? pts[at].X : pts[at].Y));
                    int count = pts.Length;
                    double nearest = double.MaxValue;
                    for (int k = 0; k < count; k++)
                    {
                        double here = Beyond(k);
                        if (here <= 0 || here >= nearest) continue;
                        bool end = !closed && (k == 0 || k == count - 1);
                        double prev = k > 0 ? Beyond(k - 1) : closed ? Beyond(count - 1) : double.MaxValue;
                        double next = k < count - 1 ? Beyond(k + 1) : closed ? Beyond(0) : double.MaxValue;
                        // Only curve ends and local minima count, so a curve that turns back just
                        // short of the line is caught.
                        if (end || prev >= here && next >= here) nearest = here;
                    }
                    if (nearest < double.MaxValue)
                    {
                        double far = nearest;
                        for (int r = 0; r < count; r++)
                        {
                            double there = Beyond(r);
                            if (there > 0 && there <= nearest + 8) far = Math.Max(far, there);
                        }
                        gap = Math.Min(gap, nearest - Math.Max(1, far - nearest));
                    }
                    if (corners != null)
                    {
                        for (int t = 0; t + 1 < (closed ? count + 1 : count); t++)
                        {
                            int u = (t + 1) % count;
                            double dt = Beyond(t);
                            double du = Beyond(u);
                            // The curve crosses the line between these two points; f interpolates
                            // where the crossing lies.
                            if ((dt > 0) != (du > 0))
                            {
                                double f = dt / (dt - du);
                                double cross = axis == 0 ? pts[t].Y + (pts[u].Y - pts[t].Y) * f : pts[t].X + (pts[u].X - pts[t].X) * f;
                                foreach (double corner in corners) gap = Math.Min(gap, Math.Abs(cross - corner) - 1);
                            }
                        }
                    }
                }
                // The first reach that clears everything is returned; if none does, the reach with
                // the least shortfall is returned.
                if (gap >= 0) return reach;
                if (gap > bestGap)
                {
                    bestGap = gap;
                    best = reach;
                }
            }
            return best;
        }

        /// <summary>
        /// Splits each outline loop into runs of consecutive real sides; side j runs from loop[j]
        /// to loop[j+1]. Loops that are real all round are returned closed. The walk starts just
        /// after a non-real side, so a run is never split at index 0.
        /// </summary>
        private static List<(Vec2[], bool)> RealEdges(FaceOutline outline, double period)
        {
            var runs = new List<(Vec2[], bool)>();
            for (int l = 0; l < outline.Loops.Count; l++)
            {
                Vec2[] loop = outline.Loops[l];
                bool[] real = outline.Real[l];
                int count = loop.Length;
                if (count < 2) continue;
                if (real.All(r => r))
                {
                    runs.Add((loop.ToArray(), true));
                    continue;
                }
                int startAt = Array.FindIndex(real, r => !r);
                var run = new List<Vec2>();
                for (int i = 1; i <= count; i++)
                {
                    int j = (startAt + i) % count;
                    if (real[j])
                    {
                        if (run.Count == 0) run.Add(loop[j]);
                        run.Add(loop[(j + 1) % count]);
                    }
                    else if (run.Count >= 2)
                    {
                        runs.Add((run.ToArray(), false));
                        run = new List<Vec2>();
                    }
                    else
                    {
                        run.Clear();
                    }
                }
                if (run.Count >= 2) runs.Add((run.ToArray(), false));
            }
            if (period <= 0) return runs;
            // With a period the runs are wrapped across the seam.
            return runs.SelectMany(c => CreaseGenerator.Wrap(c.Item1, c.Item2, outline.PeriodStart, period)).ToList();
        }

        /// <summary>
        /// Rotates about the origin and then offsets; unlike lattice lines, sketch points are not
        /// stretched.
        /// </summary>
        public static Vec2 SketchPlaced(GeoSettings s, Vec2 p)
        {
            if (s.Rotation != 0)
            {
                double angle = s.Rotation * Math.PI / 180;
                double cos = Math.Cos(angle);
                double sin = Math.Sin(angle);
                p = new Vec2(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
            }
            return new Vec2(p.X + s.OffsetX, p.Y + s.OffsetY);
        }

        /// <summary>
        /// Points inside the piece's own region, or inside no region, are treated as inside.
        /// </summary>
        public double SketchHeight(int piece, Vec2 m, GeoSettings s)
        {
            int region = Network.Pieces[piece].Region;
            int here = Network.RegionAt(m);
            bool inside = here == region || here < 0;
            return SketchAt(region, m, inside, s);
        }

        /// <summary>
        /// A region missing from _regionFactor gives 0. The crease offset is scaled by the height
        /// share and the rim factor, and the sum with layers is scaled by smoothing.
        /// </summary>
        private double SketchAt(int region, Vec2 m, bool inside, GeoSettings s)
        {
            double share = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.Height, m, _outline, 100, true) / 100;
            double extra = ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.HeightMm, m, _outline, 0, false);
            double factor = 1;
            if (_regionFactor != null && !_regionFactor.TryGetValue(region, out factor)) return 0;
            double offset = s.CreaseOffset == 0 ? 0 : s.CreaseOffset * share * RimFactor(m);
            return (Network.Height(region, m, inside, offset, (s.Height * share + extra) * factor, s.CreaseWidth, s.Profile) + LayerHeight(m)) * Smooth(m);
        }

        /// <summary>
        /// Gives 0 outside every piece and on pieces trimmed away by the cut.
        /// </summary>
        public double SketchHeightAt(Vec2 m, GeoSettings s)
        {
            int piece = Network.PieceAt(m);
            if (piece < 0) return 0;
            if (_inside != null && !_inside.Contains(piece)) return 0;
            return SketchAt(Network.Pieces[piece].Region, m, true, s);
        }

        /// <summary>
        /// With no cut every point counts as inside.
        /// </summary>
        public bool InsideCut(Vec2 m) => _cutDepth == null || _cutDepth(m) >= 0;

        public double CutDepth(Vec2 m) => _cutDepth?.Invoke(m) ?? double.NaN;

        /// <summary>Moves the top of a cut tile onto the cut line when one of its top corners lies just off it</summary>
        private void TopOntoLine(GeoTile tile)
        {
            if (_cutDepth == null || _cut == null) return;
            double Depth(Vec2 at) => _cutDepth(Warp(at));
            // The apex alone is used when there are no top corners or all of them sit on the apex.
            Vec2[] tops = tile.TopCorners != null && tile.TopCorners.Length != 0 && tile.TopCorners.Any(c => (c - tile.Apex).Length > 1e-9)
                ? tile.TopCorners
                : new[] { tile.Apex };
            int pick = -1;
            double closest = double.MaxValue;
            for (int i = 0; i < tops.Length; i++)
            {
                double off = Math.Abs(Depth(tops[i]));
                if (off > 1e-6 && off < Math.Max(_cut.OnLine, GeoCut.ThinWidth) && off < closest)
                {
                    closest = off;
                    pick = i;
                }
            }
            if (pick < 0) return;
            Vec2 top = tops[pick];
            for (int step = 0; step < 4; step++)
            {
                double depth = Depth(top);
                if (Math.Abs(depth) < 1e-6) break;
                var grad = new Vec2(
                    (Depth(top + new Vec2(0.01, 0)) - Depth(top - new Vec2(0.01, 0))) / 0.02,
                    (Depth(top + new Vec2(0, 0.01)) - Depth(top - new Vec2(0, 0.01))) / 0.02);
                double grad2 = grad.X * grad.X + grad.Y * grad.Y;
                if (grad2 < 1e-12) return;
                top -= grad * (depth / grad2);
            }
            Vec2 move = top - tops[pick];
            if (move.Length > 2 * Math.Max(_cut.OnLine, GeoCut.ThinWidth) || Math.Abs(Depth(top)) > 0.0001) return;
            tile.Apex = tile.Apex + move;
            tile.TopCorners = tile.TopCorners?.Select(c => c + move).ToArray();
            TopsMoved++;
        }

        /// <summary>
        /// One height function per tile face, created on first request and reused after that.
        /// </summary>
        public Func<Vec2, double?> TileHeights(TileFace tf)
        {
            if (_tileHeights == null) _tileHeights = new Dictionary<TileFace, Func<Vec2, double?>>();
            if (!_tileHeights.TryGetValue(tf, out Func<Vec2, double?> heights))
                _tileHeights[tf] = heights = GeoCustomTile.HeightOf(tf);
            return heights;
        }

        /// <summary>
        /// Clips the custom cell's tile to its corners, facets it, and runs the result through the
        /// cut. Inside keeps the whole tile, while Outside or Refused give nothing. Walls are
        /// removed and the result is kept per cell.
        /// </summary>
        public List<GeoFacet> CutFan(GeoCustomCell cc)
        {
            if (_cutFans == null) _cutFans = new Dictionary<GeoCustomCell, List<GeoFacet>>();
            if (_cutFans.TryGetValue(cc, out List<GeoFacet> known)) return known;
            var whole = new List<GeoFacet>();
            GeoTiles.Facets(cc.Tile.ClippedTo(cc.Tile.Corners, true), whole);
            var fan = new List<GeoFacet>();
            if (_cut != null && cc.Cut)
            {
                GeoCut.Result result = _cut.Cell(whole, fan, out string _);
                if (result == GeoCut.Result.Whole) fan = whole;
                else if (result != GeoCut.Result.Cut) fan = new List<GeoFacet>();
            }
            else
            {
                fan = whole;
            }
            _cutFans[cc] = fan = fan.Where(f => !f.Wall).ToList();
            return fan;
        }

        /// <summary>Which sides of a quad (bit per side) lie wholly on cut edges of the built pieces</summary>
        public int QuadCutSides(CreaseQuad quad)
        {
            if (_inside == null || Network == null) return 0;
            if (_cutEdges == null)
            {
                _cutEdges = new List<(Vec2, Vec2)>();
                _cutGrid = new Dictionary<(int, int), List<int>>();
                foreach (int index in SketchPieces)
                {
                    CreasePiece piece = Network.Pieces[index];
                    for (int k = 0; k < piece.Polygon.Length; k++)
                    {
                        if (piece.Kinds[k] != CreaseEdge.Cut) continue;
                        Vec2 a = piece.Polygon[k];
                        Vec2 b = piece.Polygon[(k + 1) % piece.Polygon.Length];
                        int x0 = (int)Math.Floor(Math.Min(a.X, b.X));
                        int x1 = (int)Math.Floor(Math.Max(a.X, b.X));
                        int y0 = (int)Math.Floor(Math.Min(a.Y, b.Y));
                        int y1 = (int)Math.Floor(Math.Max(a.Y, b.Y));
                        for (int x = x0 - 1; x <= x1 + 1; x++)
                        {
                            for (int y = y0 - 1; y <= y1 + 1; y++)
                            {
                                if (!_cutGrid.TryGetValue((x, y), out List<int> bucket))
                                    _cutGrid[(x, y)] = bucket = new List<int>();
                                bucket.Add(_cutEdges.Count);
                            }
                        }
                        _cutEdges.Add((a, b));
                    }
                }
                _quadCutSides = new Dictionary<CreaseQuad, int>();
            }
            if (_quadCutSides.TryGetValue(quad, out int cached)) return cached;
            Vec2[,] grid = quad.Grid;
            int nu = grid.GetLength(0);
            int nv = grid.GetLength(1);

            bool OnCut(Vec2 p)
            {
                if (!_cutGrid.TryGetValue(((int)Math.Floor(p.X), (int)Math.Floor(p.Y)), out List<int> near)) return false;
                foreach (int e in near)
                    if (CreaseNetwork.SegmentDistance(p, _cutEdges[e].Item1, _cutEdges[e].Item2) < 1e-6)
                        return true;
                return false;
            }

            int sides = 0;
            for (int side = 0; side < 4; side++)
            {
                Vec2 At(int i) => side == 0 ? grid[i, 0] : side == 1 ? grid[nu - 1, i] : side == 2 ? grid[i, nv - 1] : grid[0, i];
                int count = side % 2 == 0 ? nu : nv;
                // Sides whose two ends coincide are skipped.
                if ((At(0) - At(count - 1)).Length < 1e-9) continue;
                bool all = true;
                for (int t = 0; t < count && all; t++) all = OnCut(At(t));
                if (all) sides |= 1 << side;
            }
            _quadCutSides[quad] = sides;
            return sides;
        }

        /// <summary>
        /// Returns a point inside the polygon: the centroid when it lies inside; otherwise the
        /// centroid of the largest ear triangle that lies inside; otherwise the midpoint of the
        /// first diagonal that lies inside. Returns null for fewer than 3 points. A U shape, for
        /// example, has its centroid in the notch and falls through to an ear.
        /// </summary>
        internal static Vec2? InnerPoint(Vec2[] poly)
        {
            if (poly == null || poly.Length < 3) return null;
            double area = 0, cx = 0, cy = 0;
            for (int h = 0, i = poly.Length - 1; h < poly.Length; i = h++)
            {
                double cross = poly[i].X * poly[h].Y - poly[h].X * poly[i].Y;
                area += cross;
                cx += (poly[i].X + poly[h].X) * cross;
                cy += (poly[i].Y + poly[h].Y) * cross;
            }
            if (Math.Abs(area) > 1e-12)
            {
                var centroid = new Vec2(cx / (3 * area), cy / (3 * area));
                if (CreaseNetwork.Inside(poly, centroid)) return centroid;
            }
            int count = poly.Length;
            Vec2? best = null;
            double bestArea = 0;
            for (int l = 0; l < count; l++)
            {
                Vec2 prev = poly[(l + count - 1) % count];
                Vec2 here = poly[l];
                Vec2 next = poly[(l + 1) % count];
                Vec2 mid = (prev + here + next) * (1.0 / 3);
                double ear = Math.Abs((here.X - prev.X) * (next.Y - prev.Y) - (here.Y - prev.Y) * (next.X - prev.X));
                if (ear > bestArea && CreaseNetwork.Inside(poly, mid))
                {
                    best = mid;
                    bestArea = ear;
                }
            }
            if (best.HasValue) return best;
            for (int r = 0; r < count; r++)
            {
                for (int t = r + 2; t < count; t++)
                {
                    Vec2 mid = (poly[r] + poly[t]) * 0.5;
                    if (CreaseNetwork.Inside(poly, mid)) return mid;
                }
            }
            return null;
        }

        /// <summary>Leaves out tiles that touch the rest only at a corner, keeping the largest group joined by sides at each corner</summary>
        public int LeavePointContactsOut()
        {
            double per = _outline != null && _outline.Period > 0 ? _outline.Period : 0;
            double start = _outline?.PeriodStart ?? 0;

            (long, long) Key(Vec2 p)
            {
                double x = p.X;
                if (per > 0)
                {
                    x -= Math.Floor((x - start) / per) * per;
                    // An x within 5e-7 of the end of the turn snaps to the start, so both seam
                    // copies of a corner share one key.
                    if (per - (x - start) < 5e-7) x = start;
                }
                return ((long)Math.Round(x * 1e6), (long)Math.Round(p.Y * 1e6));
            }

            int total = 0;
            for (int pass = 0; pass < 50; pass++)
            {
                List<GeoTile> tiles = Facets.Where(f => f.Tile != null && !f.Tile.Strip && f.Tile.Corners != null).Select(f => f.Tile)
                    .Concat(CustomCells.Where(c => c.Tile?.Corners != null).Select(c => c.Tile))
                    .Distinct().ToList();
                var meeting = new Dictionary<(long, long), List<(GeoTile Tile, (long, long) Prev, (long, long) Next)>>();
                foreach (GeoTile tile in tiles)
                {
                    (long, long)[] keys = tile.Corners.Select(Key).ToArray();
                    int n = keys.Length;
                    for (int j = 0; j < n; j++)
                    {
                        if (!meeting.TryGetValue(keys[j], out var entries))
                            meeting[keys[j]] = entries = new List<(GeoTile, (long, long), (long, long))>();
                        entries.Add((tile, keys[(j + n - 1) % n], keys[(j + 1) % n]));
                    }
                }
                var drop = new HashSet<GeoTile>();
                foreach (var list in meeting.Values)
                {
                    if (list.Count < 2) continue;
                    int[] group = Enumerable.Range(0, list.Count).ToArray();
                    int Root(int a)
                    {
                        int b;
                        // Path halving keeps the union-find trees shallow.
                        for (; group[a] != a; a = b) group[a] = b = group[group[a]];
                        return a;
                    }
                    for (int o = 0; o < list.Count; o++)
                    {
                        for (int p = o + 1; p < list.Count; p++)
                        {
                            // Matching either neighbour of the corner in either order joins tiles
                            // whatever their winding.
                            bool shareSide = list[o].Prev.Equals(list[p].Next) || list[o].Next.Equals(list[p].Prev)
                                             || list[o].Prev.Equals(list[p].Prev) || list[o].Next.Equals(list[p].Next);
                            if (shareSide) group[Root(o)] = Root(p);
                        }
                    }
                    foreach (IGrouping<int, int> cluster in Enumerable.Range(0, list.Count).GroupBy(Root).OrderByDescending(g => g.Count()).ToList().Skip(1))
                        foreach (int u in cluster)
                            drop.Add(list[u].Tile);
                }
                if (drop.Count == 0) break;
                Facets.RemoveAll(f => drop.Contains(f.Tile));
                CustomCells.RemoveAll(c => drop.Contains(c.Tile));
                total += drop.Count;
            }
            PointContactCells += total;
            return total;
        }

        /// <summary>Leaves out tiles standing on a bend too tight for their height, and the corner-only contacts that leaves</summary>
        public int LeaveTightBendsOut(Func<Vec2, SurfaceFrame?> frame, out double tightest, List<Vec2> at = null)
        {
            tightest = double.PositiveInfinity;
            if (!LeaveTightBends || frame == null || Used != null && Used.RunsAcross) return 0;
            var tiles = new HashSet<GeoTile>(Facets.Where(f => f.Tile != null && !f.Tile.Strip && !f.FlatCentre).Select(f => f.Tile));
            foreach (GeoCustomCell cc in CustomCells)
                if (cc.Tile != null) tiles.Add(cc.Tile);
            var gone = new HashSet<GeoTile>();
            foreach (GeoTile tile in tiles)
            {
                // The lift is in the same units as the frame origins, that is height/1000.
                double lift = Math.Abs(tile.Height * tile.Lowered) * 0.001;
                if (lift < 1e-6 || tile.Corners == null || tile.Corners.Length < 3) continue;
                var points = new List<Vec2> { tile.Cell.Center };
                for (int m = 0; m < tile.Corners.Length; m++)
                {
                    points.Add(tile.Corners[m]);
                    points.Add((tile.Corners[m] + tile.Corners[(m + 1) % tile.Corners.Length]) * 0.5);
                }
                var frames = new List<SurfaceFrame>();
                foreach (Vec2 pt in points)
                {
                    SurfaceFrame? on = frame(Warp(pt));
                    if (on.HasValue) frames.Add(on.Value);
                }
                // With fewer than 3 frames on the surface, there is too little to measure a bend.
                if (frames.Count < 3) continue;
                double convex = 0, concave = 0;
                for (int r = 0; r < frames.Count; r++)
                {
                    for (int q = r + 1; q < frames.Count; q++)
                    {
                        Vec3 d = frames[r].Origin - frames[q].Origin;
                        double d2 = d.Dot(d);
                        if (d2 < 1e-14) continue;
                        double bend = (frames[r].Normal - frames[q].Normal).Dot(d) / d2;
                        if (bend > convex) convex = bend;
                        else if (-bend > concave) concave = -bend;
                    }
                }
                double curvature = tile.Height > 0 ? concave : convex;
                if (curvature * lift >= TightBendShare)
                {
                    gone.Add(tile);
                    tightest = Math.Min(tightest, 1000 / curvature);
                    at?.Add(Warp(tile.Cell.Center));
                }
            }
            if (gone.Count == 0) return 0;
            Facets.RemoveAll(f => gone.Contains(f.Tile));
            CustomCells.RemoveAll(cc => gone.Contains(cc.Tile));
            TightBendLeftOut += gone.Count;
            LeavePointContactsOut();
            return gone.Count;
        }

        /// <summary>Leaves out raised tiles whose pull factor took them flat</summary>
        public int LeavePullFlatOut()
        {
            if (Used != null && Used.HasLayers) return 0;
            var flat = new HashSet<GeoTile>(Facets.Where(f => f.Tile != null && !f.Tile.Strip && f.Tile.Height != 0 && f.Tile.PullFactor == 0).Select(f => f.Tile));
            foreach (GeoCustomCell cc in CustomCells)
                if (cc.Tile != null && cc.Tile.PullFactor == 0) flat.Add(cc.Tile);
            if (flat.Count == 0) return 0;
            Facets.RemoveAll(f => flat.Contains(f.Tile));
            CustomCells.RemoveAll(cc => flat.Contains(cc.Tile));
            FlatLeftOut += flat.Count;
            LeavePointContactsOut();
            return flat.Count;
        }

        public RimFade Rim => _rim;

        private double RimFactor(Vec2 m) => _rim?.Factor(m) ?? 1;

        /// <summary>Collects the outer rim of what was built (sides not shared with a neighbour, and cut sides) and fades heights towards it</summary>
        public void BuildRim(GeoSettings s)
        {
            bool WholeCell(GeoFacet face) =>
                face.Top && face.Tile.Profile == GeoProfile.FlatPanels && face.Tile.Height == 0 && face.Tile.Corners.Length <= 4 && face.Poly2 == null;

            _rim = null;
            // The rim is built only when cleaning applies across the faces and an outline exists;
            // otherwise it stays null and every rim factor is 1.
            if (s == null || !s.CleanApplies || !s.RunsAcross || _outline == null || _outline.IsEmpty) return;
            double period = _outline.Period > 0 ? _outline.Period : 0;
            double start = _outline.PeriodStart;
            List<(Vec2, Vec2)> rim;
            if (Network != null)
            {
                rim = new List<(Vec2, Vec2)>();
                var builtPieces = new HashSet<int>(SketchPieces);

                // A point counts as built when it falls in a built piece, trying the point as it
                // stands and one turn either way.
                bool Built(Vec2 pt)
                {
                    foreach (double shift in period > 0 ? new[] { 0d, period, -period } : new double[1])
                    {
                        var moved = new Vec2(pt.X + shift, pt.Y);
                        for (int g = 0; g < Network.Pieces.Count; g++)
                            if (Network.Pieces[g].Contains(moved)) return builtPieces.Contains(g);
                    }
                    return false;
                }

                foreach (int index in SketchPieces)
                {
                    CreasePiece piece = Network.Pieces[index];
                    Vec2[] poly = piece.Polygon;
                    for (int i = 0; i < poly.Length; i++)
                    {
                        Vec2 a = poly[i];
                        Vec2 b = poly[(i + 1) % poly.Length];
                        double len = (b - a).Length;
                        if (len < 1e-9) continue;
                        Vec2 off = new Vec2(-(b.Y - a.Y) / len, (b.X - a.X) / len) * 0.02;
                        int parts = Math.Max(1, (int)Math.Ceiling(len / 2));
                        for (int p = 0; p < parts; p++)
                        {
                            Vec2 q = Vec2.Lerp(a, b, (double)p / parts);
                            Vec2 r = Vec2.Lerp(a, b, (double)(p + 1) / parts);
                            Vec2 mid = (q + r) * 0.5;
                            // Picks the offset point on the side of the edge that leaves this
                            // piece.
                            Vec2 across = piece.Contains(mid + off) ? mid - off : mid + off;
                            if (!Built(across)) rim.Add((q, r));
                        }
                    }
                }
            }
            else
            {
                var sides = new List<(Vec2, Vec2)>();
                int n = s.FacetSamples;
                var cutSides = new List<(Vec2, Vec2)>();

                void AddRun(Func<double, Vec2> along, double[] ps)
                {
                    Vec2 prev = Warp(along(ps[0]));
                    for (int i = 1; i < ps.Length; i++)
                    {
                        Vec2 next = Warp(along(ps[i]));
                        sides.Add((prev, next));
                        prev = next;
                    }
                }

                void AddFoot(GeoFacet face)
                {
                    double[] ps = BsplineFit.Params(GeoTiles.SampleCounts(face, n).Item1);
                    AddRun(t => face.At(t, 0), ps);
                }

                void AddStripSides(GeoFacet face)
                {
                    double[] ps = BsplineFit.Params(GeoTiles.SampleCounts(face, n).Item2);
                    foreach (double edge in new[] { 0d, 1d })
                        AddRun(t => face.At(edge, t), ps);
                }

                void AddOutline(GeoFacet face)
                {
                    var (nu, nv) = GeoTiles.SampleCounts(face, n);
                    double[] pu = BsplineFit.Params(nu);
                    double[] pv = BsplineFit.Params(nv);
                    AddRun(t => face.At(t, 0), pu);
                    AddRun(t => face.At(1, t), pv);
                    AddRun(t => face.At(t, 1), pu);
                    AddRun(t => face.At(0, t), pv);
                }

                Vec2 OnSide(GeoFacet face, int k, double t) =>
                    Warp(k == 0 ? face.At(t, 0) : k == 1 ? face.At(1, t) : k == 2 ? face.At(t, 1) : face.At(0, t));

                void AddCutSides(GeoFacet face)
                {
                    var (nu, nv) = GeoTiles.SampleCounts(face, n);
                    for (int k = 0; k < 4; k++)
                    {
                        if ((face.CutSides & 1 << k) == 0) continue;
                        double[] ps = BsplineFit.Params(k % 2 == 0 ? nu : nv);
                        Vec2 prev = OnSide(face, k, ps[0]);
                        for (int i = 1; i < ps.Length; i++)
                        {
                            Vec2 next = OnSide(face, k, ps[i]);
                            cutSides.Add((prev, next));
                            prev = next;
                        }
                    }
                }

                var seen = new HashSet<GeoFacet>();
                foreach (GeoFacet f in Facets)
                {
                    if (f.Tile == null || f.Wall) continue;
                    // The uncut source of a cut facet contributes its foot or strip sides once;
                    // each cut piece adds its own cut sides.
                    if (f.Of != null || f.CutSides != 0)
                    {
                        GeoFacet source = f.Of ?? f;
                        if (f.Of != null && seen.Add(source))
                        {
                            if (source.Tile.Strip) AddStripSides(source);
                            else if (!source.Top) AddFoot(source);
                        }
                        AddCutSides(f);
                        if (f.Of == null)
                        {
                            if (f.Tile.Strip) AddStripSides(f);
                            else if (!f.Top) AddFoot(f);
                        }
                    }
                    else if (f.Tile.Strip)
                    {
                        AddStripSides(f);
                    }
                    else if (WholeCell(f))
                    {
                        AddOutline(f);
                    }
                    else if (!f.Top)
                    {
                        AddFoot(f);
                    }
                }
                foreach (GeoCustomCell cc in CustomCells)
                {
                    if (cc.Tile?.Corners == null) continue;
                    var whole = new List<GeoFacet>();
                    GeoTiles.Facets(cc.Tile.ClippedTo(cc.Tile.Corners, true), whole);
                    foreach (GeoFacet part in whole)
                        if (!part.Top) AddFoot(part);
                    if (cc.Cut)
                        foreach (GeoFacet part in CutFan(cc))
                            AddCutSides(part);
                }
                rim = RimFade.Unshared(sides, start, period);
                rim.AddRange(cutSides);
            }
            _rim = new RimFade(rim, s.RimFadeWidth, start, period);
        }

        /// <summary>The wall drops to its chord with it, by the same share, which is what a pulled lever does</summary>
        private static void Lower(GeoTile tile, double factor)
        {
            if (tile.Profile == GeoProfile.Expression) tile.Lowered *= factor; else tile.Height *= factor;
        }

        /// <summary>
        /// Removes whole regions, then rebuilds the rim, clears the cut-side index, and rebuilds
        /// the quads with patch checks. Returns how many regions went.
        /// </summary>
        public int LeaveRegionsOut(IEnumerable<int> pieces, GeoSettings s)
        {
            if (_regionFactor == null) return 0;
            var regions = new HashSet<int>(pieces.Select(p => Network.Pieces[p].Region));
            foreach (int region in regions) _regionFactor.Remove(region);
            SketchPieces.RemoveAll(p => regions.Contains(Network.Pieces[p].Region));
            BuildRim(s);
            _cutEdges = null;
            Quads = SketchQuads(s, true);
            return regions.Count;
        }

        public CreaseQuads SketchQuads(GeoSettings s, bool checkPatches)
        {
            // The tolerance is CreaseWidth/4 clamped to 0.1–1.
            return CreaseQuads.Build(Network, SketchPieces.ToList(), Math.Max(0.1, Math.Min(1, s.CreaseWidth / 4)), 4, 120, 35, checkPatches);
        }

        public double SketchHeightOnBoundary(int piece, Vec2 m, GeoSettings s)
        {
            return SketchAt(Network.Pieces[piece].Region, m, true, s);
        }

        /// <summary>Builds one tile over each cell of a lattice laid on a model, each in the plane of its own cell</summary>
        public static GeoLayout BuildOnModel(GeoSettings s, IList<LatticeCell> cells, Vec3 up, LatticeMesh lattice = null)
        {
            var layout = new GeoLayout { _cellSize = s.CellSize, Used = s, _modifiers = new List<Modifier>() };
            bool varies = s.ModifiersOnModel && s.Modifiers.Any(mod => mod.Enabled && mod.ActsOnModel && s.Offers(mod.GeoEffect));
            ModelFields fields = varies && lattice != null ? ModelFields.Of(lattice) : null;
            double highest = 0;
            GeoExpression expr = null;
            if (s.Profile == GeoProfile.Expression)
            {
                try
                {
                    expr = GeoExpression.Compile(s.Expression, TileVariables);
                }
                catch (FormatException e)
                {
                    throw new InvalidOperationException("Tile formula: " + e.Message);
                }
            }
            bool flat = s.Profile == GeoProfile.FlatPanels;
            for (int j = 0; j < cells.Count; j++)
            {
                LatticeCell cell = cells[j];
                int nc = cell.Corners.Length;
                if (nc < 3) continue;
                var mid = new Vec3(0, 0, 0);
                foreach (Vec3 corner in cell.Corners) mid = mid + corner;
                mid = mid * (1.0 / nc);
                Vec3 normal = cell.Normal.Normalized();
                Vec3 ey = up - normal * normal.Dot(up);
                if (ey.Length < 1e-6)
                {
                    Vec3 toCorner = cell.Corners[0] - mid;
                    ey = toCorner - normal * normal.Dot(toCorner);
                }
                ey = ey.Normalized();
                // ex = ey × normal makes (ex, ey, normal) right-handed, so corners running
                // counter-clockwise about the normal give a positive area.
                Vec3 ex = ey.Cross(normal);

                Vec2 ToPlane(Vec3 p)
                {
                    Vec3 d = p - mid;
                    return new Vec2(d.Dot(ex) * 1000, d.Dot(ey) * 1000);
                }

                Vec2[] c2 = cell.Corners.Select(ToPlane).ToArray();
                double area = 0;
                var cen = new Vec2(0, 0);
                for (int k = 0; k < nc; k++)
                {
                    Vec2 a = c2[k];
                    Vec2 b = c2[(k + 1) % nc];
                    double cross = a.X * b.Y - b.X * a.Y;
                    area += cross;
                    cen = cen + (a + b) * cross;
                }
                if (area <= 1e-9)
                {
                    layout.SkippedCells++;
                    continue;
                }
                cen = cen * (1 / (3 * area));
                // The fractional parts of the rank spread the cells over [0, 1): j = 0 gives 0.618
                // and j = 1 gives 0.236.
                double rank = (j + 1) * 0.6180339887498949;
                double heightShare = 1, heightMm = 0;
                double topSize = s.TopSize, apexX = s.ApexX, apexY = s.ApexY;
                double scale = 1;
                bool shown = true;
                if (varies)
                {
                    var at = new ModelPoint
                    {
                        P = cell.Centre * 1000,
                        N = normal,
                        Curvature = fields?.CurvatureAt(cell.Centre) ?? double.NaN,
                        EdgeDistance = fields?.EdgeDistanceAt(cell.Centre) ?? double.PositiveInfinity
                    };
                    double Apply(GeoTarget target, double startValue, bool percent) =>
                        ModifierStack.ApplyOnModel(s.Modifiers, mod => mod.GeoEffect == target, at, startValue, percent);
                    heightShare = Apply(GeoTarget.Height, 100, true) / 100;
                    heightMm = Apply(GeoTarget.HeightMm, 0, false);
                    topSize = Apply(GeoTarget.TopSize, s.TopSize, false);
                    apexX = Apply(GeoTarget.ApexX, s.ApexX, false);
                    apexY = Apply(GeoTarget.ApexY, s.ApexY, false);
                    double visible = Math.Max(0, Math.Min(1, Apply(GeoTarget.Visibility, 100, true) / 100));
                    // A cell is shown when its rank fraction is below the visible share; for
                    // example, 50% visibility shows fractions below 0.5.
                    shown = rank - Math.Floor(rank) < visible && !ModifierStack.KeptOutOnModel(s.Modifiers, mod => mod.GeoEffect == GeoTarget.KeepOut, at);
                    // Tile scale and the scale modifier are both percentages; for example, 80 and
                    // 50% give 0.4.
                    if (s.ScalesTiles) scale = s.TileScale * Apply(GeoTarget.Scale, 100, true) / 100 / 100;
                }
                else if (s.ScalesTiles)
                {
                    scale = s.TileScale / 100;
                }
                scale = Math.Max(0, Math.Min(1, scale));
                // Tiles shrunk below 3% are hidden at full size with zero height instead of being
                // removed.
                if (scale < 0.03)
                {
                    scale = 1;
                    shown = false;
                }
                if (scale > 0.999999999) scale = 1;
                double cellTop = s.Profile == GeoProfile.Pillow ? 0 : Math.Max(0, Math.Min(0.95, topSize / 100));
                Vec2[] corners = scale < 1 ? c2.Select(pt => cen + (pt - cen) * scale).ToArray() : c2;
                var tile = new GeoTile
                {
                    Cell = new GeoCell { Center = cen, Rank = rank - Math.Floor(rank) },
                    Corners = corners,
                    Profile = s.Profile,
                    Height = shown ? (s.Height * heightShare + heightMm) * (scale < 1 && s.ScaleHeight ? scale : 1) : 0,
                    Top = cellTop,
                    Expr = expr,
                    AxisX = new Vec2(1, 0),
                    AxisY = new Vec2(0, 1),
                    CellSize = s.CellSize
                };
                // A hidden expression tile becomes a plain linear tile, so no formula is evaluated
                // for it.
                if (!shown && s.Profile == GeoProfile.Expression)
                {
                    tile.Profile = GeoProfile.Linear;
                    tile.Expr = null;
                }
                // Expression tiles keep their full height and take the scale through Lowered.
                if (s.Profile == GeoProfile.Expression && shown && scale < 1 && s.ScaleHeight)
                {
                    tile.Height = s.Height * heightShare + heightMm;
                    tile.Lowered = scale;
                }
                tile.Open = shown && s.OpenTop && cellTop > 0.01;
                tile.Planar = cell.Flat;
                tile.Apex = ApexInside(corners, cen, new Vec2(s.CellSize * apexX / 100, s.CellSize * apexY / 100) * scale);
                tile.TopCorners = corners.Select(pt => tile.Apex + (pt - tile.Apex) * cellTop).ToArray();
                highest = Math.Max(highest, Math.Abs(tile.Height * tile.Lowered));
                int first = layout.Facets.Count;
                GeoTiles.Facets(tile, layout.Facets);
                // Flat linear facets fill the ring between the full cell outline and the shrunken
                // tile, so the whole cell stays covered.
                if (scale < 1)
                {
                    var ring = new GeoTile
                    {
                        Cell = tile.Cell,
                        Corners = c2,
                        Profile = GeoProfile.Linear,
                        Height = 0,
                        AxisX = tile.AxisX,
                        AxisY = tile.AxisY,
                        CellSize = s.CellSize,
                        Apex = cen,
                        TopCorners = c2
                    };
                    for (int k = 0; k < nc; k++)
                        layout.Facets.Add(new GeoFacet { P00 = c2[k], P10 = c2[(k + 1) % nc], P11 = corners[(k + 1) % nc], P01 = corners[k], Tile = ring });
                    layout.ScaledTiles++;
                }
                double lift = tile.Height;

                // Exact matches with the cell's 2D corners return the original 3D corners,
                // avoiding round-trip drift. Flat panels are lifted along the normal by the tile
                // height.
                Vec3 ToModel(Vec2 p)
                {
                    for (int k = 0; k < nc; k++)
                        if (c2[k].X == p.X && c2[k].Y == p.Y) return cell.Corners[k];
                    Vec3 onPlane = mid + ex * (p.X / 1000) + ey * (p.Y / 1000);
                    return flat ? onPlane + normal * (lift / 1000) : onPlane;
                }

                for (int k = first; k < layout.Facets.Count; k++)
                {
                    GeoFacet f = layout.Facets[k];
                    f.Q = new[] { ToModel(f.P00), ToModel(f.P10), ToModel(f.P11), ToModel(f.P01) };
                    if (f.Poly2 != null) f.Poly = f.Poly2.Select(ToModel).ToArray();
                    if (!f.Top && cell.SideOnEdge != null)
                    {
                        // The side index comes from an exact match of the facet's first corner
                        // with the cell corners.
                        int side = Array.FindIndex(c2, pt => pt.X == f.P00.X && pt.Y == f.P00.Y);
                        f.OnEdge = side >= 0 && cell.SideOnEdge[side];
                    }
                }
                layout.Cells++;
            }
            layout.MaxHeight = varies ? highest : Math.Abs(s.Height);
            return layout;
        }

        /// <summary>Moves the apex by the shift, but no nearer to any side than a tenth of its distance from the centre</summary>
        private static Vec2 ApexInside(Vec2[] c, Vec2 center, Vec2 shift)
        {
            if (shift.X == 0 && shift.Y == 0) return center;

            double Inset(int side, Vec2 p)
            {
                Vec2 a = c[side];
                Vec2 b = c[(side + 1) % c.Length] - a;
                double len = b.Length;
                return len < 1e-12 ? 0 : (b.X * (p.Y - a.Y) - b.Y * (p.X - a.X)) / len;
            }

            double least = Enumerable.Range(0, c.Length).Min(k => Inset(k, center));
            double keep = 0.1 * least;
            double share = 1;
            for (int i = 0; i < c.Length; i++)
            {
                double before = Inset(i, center);
                double after = Inset(i, center + shift);
                if (after < keep && before > after)
                    share = Math.Min(share, Math.Max(0, (before - keep) / (before - after)));
            }
            return center + shift * share;
        }

        /// <summary>
        /// Returns an n×n grid of 3D points for a facet, or null for polygon facets or when any
        /// frame lookup fails. Pillow is raised to at least 9 samples. Curved profiles go to
        /// SampleAlongSurface when AlongSurface is set. A foot on the edge is pulled onto it, with
        /// the pull fading linearly to 0 at the top.
        /// </summary>
        public double[,,] SampleOnModel(GeoFacet f, int n, Func<Vec3, SurfaceFrame?> frame, Func<Vec3, Vec3> ontoEdge, GeoSettings s, ref double maxHeight)
        {
            if (f.Poly != null) return null;
            if (f.Tile.Profile == GeoProfile.Pillow && n > 3) n = Math.Max(n, 9);
            double[] par = BsplineFit.Params(n);
            var grid = new double[n, n, 3];
            bool flat = f.Tile.Profile == GeoProfile.FlatPanels;
            if (!flat && s.AlongSurface)
                return SampleAlongSurface(f, n, par, frame, ontoEdge, s, ref maxHeight);
            Vec3[] toEdge = null;
            if (f.OnEdge && ontoEdge != null)
            {
                toEdge = new Vec3[n];
                for (int i = 0; i < n; i++)
                {
                    Vec3 p = f.At3(par[i], 0);
                    if (!flat)
                    {
                        SurfaceFrame? on = frame(p);
                        if (!on.HasValue) return null;
                        p = on.Value.Origin;
                    }
                    toEdge[i] = ontoEdge(p) - p;
                }
            }
            for (int i = 0; i < n; i++)
            {
                for (int k = 0; k < n; k++)
                {
                    Vec3 p;
                    if (flat)
                    {
                        p = f.At3(par[i], par[k]);
                    }
                    else
                    {
                        SurfaceFrame? on = frame(f.At3(par[i], par[k]));
                        if (!on.HasValue) return null;
                        Vec2 uv = f.At(par[i], par[k]);
                        double h = Height(f, par[k], uv, uv, s);
                        maxHeight = Math.Max(maxHeight, Math.Abs(h));
                        // Raises the point along the tile's Lift when set, otherwise along the
                        // surface normal, by h/1000.
                        p = on.Value.Origin + (f.Tile.Lift ?? on.Value.Normal) * (h / 1000);
                    }
                    if (toEdge != null) p += toEdge[i] * (1 - par[k]);
                    grid[i, k, 0] = p.X;
                    grid[i, k, 1] = p.Y;
                    grid[i, k, 2] = p.Z;
                }
            }
            if (flat)
            {
                maxHeight = Math.Max(maxHeight, Math.Abs(s.Height));
                return grid;
            }
            // The foot row is saved and restored around the even respacing, so it stays on the
            // edge.
            double[,] edgeRow = null;
            if (toEdge != null)
            {
                edgeRow = new double[n, 3];
                for (int r = 0; r < n; r++)
                    for (int t = 0; t < 3; t++)
                        edgeRow[r, t] = grid[r, 0, t];
            }
            BsplineFit.EvenSpacing(grid);
            if (edgeRow != null)
            {
                for (int u = 0; u < n; u++)
                    for (int v = 0; v < 3; v++)
                        grid[u, 0, v] = edgeRow[u, v];
            }
            return grid;
        }

        /// <summary>
        /// Rounds to 1e-10 so that the same point reached from neighbouring facets gets the same
        /// key.
        /// </summary>
        private static (long, long, long) LineKey(Vec3 p)
        {
            return ((long)Math.Round(p.X * 1e10), (long)Math.Round(p.Y * 1e10), (long)Math.Round(p.Z * 1e10));
        }

        /// <summary>The line along the surface between two points, n frames evenly spread along it; cached when kept</summary>
        private FaceLine SurfaceLine(SurfaceFrame a, SurfaceFrame b, int n, Func<Vec3, SurfaceFrame?> frame, bool keep, out bool swap)
        {
            var ka = LineKey(a.Origin);
            var kb = LineKey(b.Origin);
            swap = ka.CompareTo(kb) > 0;
            if (ka.Equals(kb)) return null;
            if (swap)
            {
                (a, b) = (b, a);
                (ka, kb) = (kb, ka);
            }
            if (keep && _surfaceLines.TryGetValue((ka, kb, n), out FaceLine line)) return line;
            line = new FaceLine { Points = new SurfaceFrame[n] };
            line.Points[0] = a;
            line.Points[n - 1] = b;
            Vec3 span = b.Origin - a.Origin;
            SurfaceFrame? middle = frame(a.Origin + span * 0.5);
            if (!middle.HasValue) return null;
            SurfaceFrame mid = middle.Value;
            // Straight means the normals agree within about 8° and the midpoint frame lies within
            // 2% of the span from the chord's midpoint.
            bool straight = a.Normal.Dot(b.Normal) > 0.99 && a.Normal.Dot(mid.Normal) > 0.99
                            && (mid.Origin - (a.Origin + span * 0.5)).Length < 0.02 * span.Length;
            if (straight)
            {
                StraightLines++;
                for (int k = 1; k + 1 < n; k++)
                {
                    // With odd n the middle point reuses the midpoint frame already found.
                    SurfaceFrame? on = 2 * k == n - 1 ? middle : frame(a.Origin + span * ((double)k / (n - 1)));
                    if (!on.HasValue) return null;
                    line.Points[k] = on.Value;
                }
                line.Poly = line.Points;
            }
            else
            {
                BentLines++;
                var pts = new List<SurfaceFrame> { a, mid, b };
                // Halves any polyline piece longer than length/(2(n−1)), for up to 6 rounds; with
                // n = 5 that limit is length/8.
                for (int round = 0; round < 6; round++)
                {
                    double length = 0;
                    for (int t = 0; t + 1 < pts.Count; t++) length += (pts[t + 1].Origin - pts[t].Origin).Length;
                    double longest = length / (2 * (n - 1)) * 1.0001;
                    var finer = new List<SurfaceFrame>(pts.Count * 2) { pts[0] };
                    bool split = false;
                    for (int u = 0; u + 1 < pts.Count; u++)
                    {
                        if ((pts[u + 1].Origin - pts[u].Origin).Length > longest)
                        {
                            SurfaceFrame? between = frame((pts[u].Origin + pts[u + 1].Origin) * 0.5);
                            if (!between.HasValue) return null;
                            finer.Add(between.Value);
                            split = true;
                        }
                        finer.Add(pts[u + 1]);
                    }
                    pts = finer;
                    if (!split) break;
                }
                line.Poly = pts.ToArray();
            }
            line.At = new double[line.Poly.Length];
            for (int w = 1; w < line.Poly.Length; w++)
                line.At[w] = line.At[w - 1] + (line.Poly[w].Origin - line.Poly[w - 1].Origin).Length;
            if (!straight)
            {
                for (int x = 1; x + 1 < n; x++)
                {
                    SurfaceFrame? on = OnLine(line, (double)x / (n - 1), frame);
                    if (!on.HasValue) return null;
                    line.Points[x] = on.Value;
                }
            }
            if (keep) _surfaceLines[(ka, kb, n)] = line;
            return line;
        }

        /// <summary>
        /// Finds the point at share u of the polyline's length by binary search on the cumulative
        /// lengths, then asks the frame callback for the surface point there.
        /// </summary>
        private static SurfaceFrame? OnLine(FaceLine line, double u, Func<Vec3, SurfaceFrame?> frame)
        {
            int last = line.Poly.Length - 1;
            if (u <= 0) return line.Poly[0];
            if (u >= 1) return line.Poly[last];
            double target = line.At[last] * u;
            int lo = 0;
            int hi = last;
            while (hi - lo > 1)
            {
                int m = (lo + hi) / 2;
                if (line.At[m] <= target) lo = m; else hi = m;
            }
            double seg = line.At[hi] - line.At[lo];
            double f = seg < 1e-15 ? 0 : (target - line.At[lo]) / seg;
            return frame(line.Poly[lo].Origin + (line.Poly[hi].Origin - line.Poly[lo].Origin) * f);
        }

        /// <summary>Points raised off the surface line between two frames by the given heights, respaced so that they come out evenly apart</summary>
        private Vec3[] RaisedLine(SurfaceFrame a, SurfaceFrame b, int n, double[] heights, Vec3? lift, Func<Vec3, SurfaceFrame?> frame, bool keep, out SurfaceFrame[] bases)
        {
            bases = new SurfaceFrame[n];
            var raised = new Vec3[n];
            FaceLine line = SurfaceLine(a, b, n, frame, keep, out bool swap);
            if (line == null)
            {
                if (!LineKey(a.Origin).Equals(LineKey(b.Origin))) return null;
                for (int m = 0; m < n; m++)
                {
                    bases[m] = a;
                    raised[m] = a.Origin + (lift ?? a.Normal) * (heights[m] / 1000);
                }
                return raised;
            }
            var on = (SurfaceFrame[])line.Points.Clone();
            var h = new double[n];
            // Heights are reversed to follow the line's own order when it was swapped.
            for (int p = 0; p < n; p++) h[p] = heights[swap ? n - 1 - p : p];
            var t = new double[n];
            for (int q = 0; q < n; q++) t[q] = (double)q / (n - 1);
            var pts = new Vec3[n];
            var along = new double[n];
            bool moved = false;
            for (int round = 0; ; round++)
            {
                for (int w = 0; w < n; w++)
                    pts[w] = on[w].Origin + (lift ?? on[w].Normal) * (h[w] / 1000);
                double shortest = double.MaxValue;
                double longest = 0;
                for (int x = 1; x < n; x++)
                {
                    double step = (pts[x] - pts[x - 1]).Length;
                    along[x] = along[x - 1] + step;
                    shortest = Math.Min(shortest, step);
                    longest = Math.Max(longest, step);
                }
                if (round == 4 || longest <= shortest * 1.03 || along[n - 1] < 1e-9) break;
                var next = new double[n];
                next[0] = 0;
                next[n - 1] = 1;
                int v = 1;
                for (int i = 1; i + 1 < n; i++)
                {
                    // Target arc length for the i-th point, interpolated back into a line share.
                    double target = along[n - 1] * i / (n - 1);
                    while (v < n - 1 && along[v] < target) v++;
                    double seg = along[v] - along[v - 1];
                    double f = seg < 1e-15 ? 0 : (target - along[v - 1]) / seg;
                    next[i] = t[v - 1] + (t[v] - t[v - 1]) * f;
                }
                for (int i = 1; i + 1 < n; i++)
                {
                    t[i] = next[i];
                    SurfaceFrame? at = OnLine(line, t[i], frame);
                    if (!at.HasValue) return null;
                    on[i] = at.Value;
                }
                moved = true;
            }
            if (moved) RespacedLines++;
            for (int i = 0; i < n; i++)
            {
                int src = swap ? n - 1 - i : i;
                bases[i] = on[src];
                raised[i] = pts[src];
            }
            return raised;
        }

        /// <summary>
        /// Builds the left (u = 0) and right (u = n−1) columns as raised surface lines, then fills
        /// each row o between their base frames. Only the outer rows and columns are kept for
        /// reuse, since neighbouring facets share them. The grid is indexed [u, o].
        /// </summary>
        private double[,,] SampleAlongSurface(GeoFacet f, int n, double[] par, Func<Vec3, SurfaceFrame?> frame, Func<Vec3, Vec3> ontoEdge, GeoSettings s, ref double maxHeight)
        {
            double H(int i, int k)
            {
                Vec2 uv = f.At(par[i], par[k]);
                return Height(f, par[k], uv, uv, s);
            }

            var corners = new SurfaceFrame[4];
            for (int k = 0; k < 4; k++)
            {
                SurfaceFrame? on = frame(f.Q[k]);
                if (!on.HasValue) return null;
                corners[k] = on.Value;
            }
            var left = new double[n];
            var right = new double[n];
            for (int m = 0; m < n; m++)
            {
                left[m] = H(0, m);
                right[m] = H(n - 1, m);
            }
            if (RaisedLine(corners[0], corners[3], n, left, f.Tile.Lift, frame, true, out SurfaceFrame[] leftBases) == null) return null;
            if (RaisedLine(corners[1], corners[2], n, right, f.Tile.Lift, frame, true, out SurfaceFrame[] rightBases) == null) return null;
            var grid = new double[n, n, 3];
            var row = new double[n];
            Vec3[] toEdge = null;
            for (int o = 0; o < n; o++)
            {
                for (int r = 0; r < n; r++)
                {
                    row[r] = H(r, o);
                    maxHeight = Math.Max(maxHeight, Math.Abs(row[r]));
                }
                Vec3[] pts = RaisedLine(leftBases[o], rightBases[o], n, row, f.Tile.Lift, frame, o == 0 || o == n - 1, out SurfaceFrame[] bases);
                if (pts == null) return null;
                // The edge pull is taken from the bases of the foot row and fades out toward the
                // top row.
                if (o == 0 && f.OnEdge && ontoEdge != null)
                {
                    toEdge = new Vec3[n];
                    for (int t = 0; t < n; t++) toEdge[t] = ontoEdge(bases[t].Origin) - bases[t].Origin;
                }
                for (int u = 0; u < n; u++)
                {
                    Vec3 p = pts[u];
                    if (toEdge != null) p += toEdge[u] * (1 - par[o]);
                    grid[u, o, 0] = p.X;
                    grid[u, o, 1] = p.Y;
                    grid[u, o, 2] = p.Z;
                }
            }
            return grid;
        }

        /// <summary>
        /// Sums the layer modifiers and layer formulas at a point and fades the sum by the rim
        /// factor when a rim exists.
        /// </summary>
        public double LayerHeight(Vec2 m)
        {
            double sum = _layerModifiers ? ModifierStack.Apply(_modifiers, x => x.GeoEffect == GeoTarget.Layer, m, _outline, 0, false) : 0;
            if (_layers.Length != 0)
            {
                double[] vars = _layerVars ?? (_layerVars = new double[LayerVariables.Length]);
                vars[0] = m.X;
                vars[1] = m.Y;
                vars[2] = _cellSize;
                vars[3] = _period;
                foreach (GeoExpression layer in _layers) sum += layer.Eval(vars);
            }
            return sum != 0 && _rim != null ? sum * _rim.Factor(m) : sum;
        }

        /// <summary>
        /// A nudge to start from: the places to centre it on and the shift in mm.
        /// </summary>
        public sealed class Nudge
        {
            public List<Vec2> Centres;
            public double Shift;
        }

        /// <summary>Curvature and distance to the nearest edge line at each vertex of a model mesh, kept per mesh</summary>
        internal sealed class ModelFields
        {
            private static readonly ConditionalWeakTable<LatticeMesh, ModelFields> Kept = new ConditionalWeakTable<LatticeMesh, ModelFields>();
            private readonly Vec3[] _v;
            private readonly double[] _curv;
            private readonly int[] _seed;
            private readonly List<int>[] _edgeNb;
            private readonly double _bucket;
            private readonly Dictionary<(long, long, long), List<int>> _grid = new Dictionary<(long, long, long), List<int>>();

            public static ModelFields Of(LatticeMesh m) => Kept.GetValue(m, x => new ModelFields(x));

            /// <summary>
            /// Links neighbours from the triangles, skipping repeated edges, and takes each
            /// vertex's curvature as the largest |ΔN·d|/|d|² to a neighbour. Edge lines pack their
            /// two vertex indices into the high and low 32 bits. The grid bucket is the mean edge
            /// length.
            /// </summary>
            private ModelFields(LatticeMesh m)
            {
                _v = m.V;
                int count = _v.Length;
                var neighbours = new List<int>[count];
                for (int i = 0; i < count; i++) neighbours[i] = new List<int>(6);
                double total = 0;
                int edges = 0;
                for (int t = 0; t + 2 < m.T.Length; t += 3)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int a = m.T[t + k];
                        int b = m.T[t + (k + 1) % 3];
                        if (neighbours[a].Contains(b)) continue;
                        neighbours[a].Add(b);
                        neighbours[b].Add(a);
                        total += (_v[a] - _v[b]).Length;
                        edges++;
                    }
                }
                _curv = new double[count];
                for (int i = 0; i < count; i++)
                {
                    double most = 0;
                    foreach (int q in neighbours[i])
                    {
                        Vec3 d = _v[q] - _v[i];
                        double d2 = d.Dot(d);
                        if (d2 < 1e-18 || m.N == null) continue;
                        most = Math.Max(most, Math.Abs((m.N[q] - m.N[i]).Dot(d)) / d2);
                    }
                    _curv[i] = most;
                }
                _edgeNb = new List<int>[count];
                foreach (long line in m.EdgeLines)
                {
                    int u = (int)(line >> 32);
                    int v = (int)(line & 0xFFFFFFFFL);
                    if (u < 0 || v < 0 || u >= count || v >= count) continue;
                    (_edgeNb[u] ?? (_edgeNb[u] = new List<int>(2))).Add(v);
                    (_edgeNb[v] ?? (_edgeNb[v] = new List<int>(2))).Add(u);
                }
                // A shortest-path spread from every vertex with Kind ≥ 1 or on an edge line. Each
                // vertex inherits a seed, and its distance is measured straight to that seed's
                // edge segments, not along the path.
                _seed = Enumerable.Repeat(-1, count).ToArray();
                double[] dist = Enumerable.Repeat(double.PositiveInfinity, count).ToArray();
                var queue = new SortedSet<(double, int)>();
                for (int x = 0; x < count; x++)
                {
                    if (m.Kind != null && m.Kind[x] >= 1 || _edgeNb[x] != null)
                    {
                        dist[x] = 0;
                        _seed[x] = x;
                        queue.Add((0, x));
                    }
                }
                while (queue.Count > 0)
                {
                    var head = queue.Min;
                    queue.Remove(head);
                    int z = head.Item2;
                    foreach (int next in neighbours[z])
                    {
                        double d = ToEdge(_v[next], _seed[z]);
                        if (d >= dist[next] - 1e-15) continue;
                        // The old entry is removed before the update, since the sorted set holds
                        // (distance, index) pairs.
                        if (!double.IsPositiveInfinity(dist[next])) queue.Remove((dist[next], next));
                        dist[next] = d;
                        _seed[next] = _seed[z];
                        queue.Add((d, next));
                    }
                }
                _bucket = edges > 0 ? Math.Max(1e-6, total / edges) : 0.001;
                for (int i = 0; i < count; i++)
                {
                    var key = Key(_v[i]);
                    if (!_grid.TryGetValue(key, out List<int> bucket))
                        _grid[key] = bucket = new List<int>(4);
                    bucket.Add(i);
                }
            }

            /// <summary>
            /// Distance from p to the seed vertex and to each edge-line segment leaving it,
            /// whichever is least.
            /// </summary>
            private double ToEdge(Vec3 p, int e)
            {
                double best = (p - _v[e]).Length;
                if (_edgeNb[e] != null)
                {
                    foreach (int d in _edgeNb[e])
                    {
                        Vec3 f = _v[d] - _v[e];
                        double f2 = f.Dot(f);
                        if (f2 < 1e-24) continue;
                        double t = Math.Max(0, Math.Min(1, (p - _v[e]).Dot(f) / f2));
                        best = Math.Min(best, (p - (_v[e] + f * t)).Length);
                    }
                }
                return best;
            }

            private (long, long, long) Key(Vec3 p)
            {
                return ((long)Math.Floor(p.X / _bucket), (long)Math.Floor(p.Y / _bucket), (long)Math.Floor(p.Z / _bucket));
            }

            /// <summary>
            /// Searches cubes of buckets of growing size, from 1 to 4, stopping at the first size
            /// that finds a vertex, and scans every vertex when none does.
            /// </summary>
            private int Nearest(Vec3 p)
            {
                var key = Key(p);
                int best = -1;
                double bestDist = double.MaxValue;
                for (int ring = 1; ring <= 4 && best < 0; ring++)
                {
                    for (long x = key.Item1 - ring; x <= key.Item1 + ring; x++)
                    {
                        for (long y = key.Item2 - ring; y <= key.Item2 + ring; y++)
                        {
                            for (long z = key.Item3 - ring; z <= key.Item3 + ring; z++)
                            {
                                if (!_grid.TryGetValue((x, y, z), out List<int> bucket)) continue;
                                foreach (int j in bucket)
                                {
                                    double d = (_v[j] - p).Length;
                                    if (d < bestDist)
                                    {
                                        bestDist = d;
                                        best = j;
                                    }
                                }
                            }
                        }
                    }
                }
                if (best < 0)
                {
                    for (int i = 0; i < _v.Length; i++)
                    {
                        double d = (_v[i] - p).Length;
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = i;
                        }
                    }
                }
                return best;
            }

            public double CurvatureAt(Vec3 p)
            {
                int i = Nearest(p);
                return i >= 0 ? _curv[i] : double.NaN;
            }

            public double EdgeDistanceAt(Vec3 p)
            {
                int i = Nearest(p);
                // Converted to mm; +infinity when the nearest vertex was never reached from any
                // seed.
                return i >= 0 && _seed[i] >= 0 ? ToEdge(p, _seed[i]) * 1000 : double.PositiveInfinity;
            }
        }

        /// <summary>
        /// Points holds n evenly spread frames; Poly holds the dense polyline they were taken from,
        /// with At its cumulative lengths.
        /// </summary>
        private sealed class FaceLine
        {
            public SurfaceFrame[] Points;
            public SurfaceFrame[] Poly;
            public double[] At;
        }
    }
}
