/*
 * Holds the mould pull settings and the cell-area ratio. OffersPull decides whether pull applies
 * at all (no solid tiles, no flat panels on the model); UsePull then turns it on as PullOn, and
 * ShowsPullLower, PullPerPoint and ShowsRaise gate the finer rows in turn.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>Pull direction settings.</summary>
    public partial class GeoSettings
    {
        /// <summary>
        /// The group's switch; it has an effect only together with OffersPull (see PullOn), and
        /// OverrideNote reports it when it is on but not offered.
        /// </summary>
        [Category(PullCat)]
        [GroupToggle]
        [DisplayName("Along a pull direction")]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases, GeoKind.CustomTile)]
        [Description("For moulded parts: every cell must leave the mould. Pick one or more reference planes below — a plane's normal is a pull direction, both ways (the two mould halves); " +
            "each cell takes the first plane its face looks along within 45°, else the one it looks along most. A cell too steep for its face's angle to the pull is lowered as a whole (its creases stay sharp) or left flat; " +
            "what runs on across the cells — layers, strips, crease regions — is lowered smoothly and fades out (over the Edge fade, at least 1 mm) at a parting line and where two directions meet. " +
            "The result is checked: the status says the least draft found, red marks show where it is short. " +
            "Not with solid tiles (bodies beside the part) or Flat panels on the model.")]
        [ShowWhen(nameof(OffersPull))]
        [RefreshProperties(RefreshProperties.All)]
        public bool UsePull { get; set; }
        /// <summary>
        /// Shown only without per-point lowering; Pull combined with enabled layer modifiers is
        /// reported by OverrideNote as raised along the normal.
        /// </summary>
        [Category(PullCat)]
        [DisplayName("Raise along")]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        [ShowWhen(nameof(ShowsRaise))]
        [Description("Surface normal: the tiles keep their shape and are lowered where the draft needs it. " +
            "Pull direction: each cell is raised along its pull (its apex leans that way) — it never undercuts, but keeps less of its height on steep walls.")]
        public ReliefRaise Raise { get; set; }
        [Category(PullCat)]
        [DisplayName("Not demouldable")]
        [GeoModes(GeoKind.Tiles, GeoKind.Creases, GeoKind.CustomTile)]
        [ShowWhen(nameof(PullOn))]
        [Description("A cell that at its full height would not leave the mould. " +
            "Lower to fit: the cell lowered just as far as the draft needs. " +
            "Fade out: the cell left flat (full height or none). " +
            "Build anyway: built as set; the check marks what is short.")]
        public UnfitRelief Unfit { get; set; }
        /// <summary>
        /// Not read on the model or with Build anyway, where ShowsPullLower is false.
        /// </summary>
        [Category(PullCat)]
        [DisplayName("Lower")]
        [GeoModes(GeoKind.Tiles, GeoKind.CustomTile)]
        [ShowWhen(nameof(ShowsPullLower))]
        [Description("How a tile is lowered where it would not leave the mould. " +
            "Whole cell: one height for the cell — the tile keeps its shape exactly, a cell across a parting line is flat; usually the most depth. " +
            "Per point: one smooth height factor over the faces, as for layers — the tile's shape bends (the side facing away gets lower) and a cell across a parting line keeps its relief on each half, faded out along the line; on regular tiles it keeps less depth overall (hex frustums on a cylinder: 50 % against 62 %). " +
            "Raised along the normal.")]
        public PullLowering PullLower { get; set; }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads (not Strips and not Creases) or
        /// CustomTile: a custom tile qualifies even on a strip lattice.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool ShowsPullLower => PullOn && !OnModel && Unfit != UnfitRelief.BuildAnyway && (Lattice != GeoLatticeType.Strips && Kind != GeoKind.Creases || Kind == GeoKind.CustomTile);
        /// <summary>
        /// Per-point lowering counts only while its row is shown, so a stale PerPoint value is
        /// ignored.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool PullPerPoint => ShowsPullLower && PullLower == PullLowering.PerPoint;
        /// <summary>
        /// Solid tiles never take pull; on the model only built-in tiles that are not flat panels
        /// do.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool OffersPull => !SolidTiles
            && (!OnModel || (Kind == GeoKind.Tiles && Profile != GeoProfile.FlatPanels));
        /// <summary>
        /// Per-point lowering hides the raise choice, and strips and creases never show it, but
        /// custom tiles do.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool ShowsRaise => PullOn && !PullPerPoint
            && ((Lattice != GeoLatticeType.Strips && Kind != GeoKind.Creases) || Kind == GeoKind.CustomTile);
        /// <summary>
        /// Pull takes effect only when it is both offered and switched on.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool PullOn => OffersPull && UsePull;
        /// <summary>The area of one cell divided by the cell size squared.</summary>
        public double CellAreaPerSize2()
        {
            // The ratios follow from the cell size's meaning: a hexagon with 6 mm between centres
            // covers 36 × 0.866 ≈ 31.2 mm²; a triangle with 6 mm edges covers 36 × 0.433 ≈ 15.6
            // mm²; a diamond whose diagonal is 6 mm covers 36 / 2 = 18 mm².
            switch (Lattice)
            {
                case GeoLatticeType.Square: return 1d;
                // Voronoi is treated like the regular hex grid its seeds start from.
                case GeoLatticeType.Hex: case GeoLatticeType.Voronoi: return Math.Sqrt(3d) / 2d;
                case GeoLatticeType.Triangle: return Math.Sqrt(3d) / 4d;
                case GeoLatticeType.Diamond: return 0.5;
                // Creases have no cells, so 0; a caller dividing by this must handle that case.
                case GeoLatticeType.Sketch: return 0d;
                // Strips and the radial lattices fall back to 1, as for a square.
                default: return 1d;
            }
        }
    }
}
