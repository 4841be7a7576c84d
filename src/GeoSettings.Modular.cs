/*
 * Holds the preview choice, the custom tile and the keep-out lists. Preview is not saved with the
 * settings but kept in PreviewChoice; the custom tile is saved so a feature can be edited without
 * picking it again. Keep-outs come from two sources, the legacy Locks list and keep-out modifiers,
 * which KeepOutZones and KeepOutItems merge.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>Preview, custom tile and keep-outs.</summary>
    public partial class GeoSettings
    {
        /// <summary>
        /// Reads and writes PreviewChoice.Mode instead of a field, so every settings object shares
        /// one preview choice.
        /// </summary>
        [DisplayName("Preview")]
        [XmlIgnore]
        [Description("Fast: a light mesh on the model right after each change (the feature's own points, without its surfaces). " +
            "Full: the real result after each change (waits until you stop; Esc cancels). None: nothing until OK. " +
            "'Full preview now' builds the real result once — it shows what the mesh cannot (gaps, a solid that does not close), and OK then takes that build.")]
        public PreviewMode Preview { get => PreviewChoice.Mode; set => PreviewChoice.Mode = value; }
        /// <summary>
        /// The setter ignores its value; the shown name always comes from CustomTile, or is empty
        /// without one.
        /// </summary>
        [Category(TileCat)]
        [DisplayName("Custom tile")]
        [ReadOnly(true)]
        [XmlIgnore]
        [Description("The tile picked in the box above (a copy; pick it again after editing it). Model it as surfaces on the outline from 'Draw cell outline' (Front plane), height along Z, at the same height all along the outline; the cell, its size and position are taken from the tile. " +
            "Any faces: n-sided, curved edges, holes. Height scales its peak.")]
        [GeoModes(GeoKind.CustomTile)]
        public string CustomTileName { get => CustomTile?.Name ?? ""; set { } }
        [Category(TileCat)]
        [DisplayName("Fill around open tiles")]
        [GeoModes(GeoKind.CustomTile)]
        [Description("An open tile (it does not fill its cell, its border at height 0): off = only the tiles, each its own patch on the faces; " +
            "on = the rest of each cell too (the faces' own surface), so the result is one closed surface. Output = Solid always fills it (the relief closes into the part).")]
        public bool FillOpenTiles { get; set; }
        /// <summary>
        /// A floor is built when asked for or whenever the relief goes into the part.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool BuildsFloor => FillOpenTiles || IntoPart;
        [Browsable(false)]
        public CustomTile CustomTile { get; set; }          // saved with the settings: a feature can be edited without re-picking its tile
        /// <summary>
        /// Only enabled legacy zones, followed by the zones of keep-out modifiers; the list is
        /// built anew on every call.
        /// </summary>
        public List<KeepOutZone> KeepOutZones() => Locks.Where(z => z.Enabled).Concat(ModifierStack.Zones(Modifiers, m => m.GeoEffect == GeoTarget.KeepOut)).ToList();
        /// <summary>
        /// Unlike KeepOutZones this also yields disabled entries with their enabled flag, and skips
        /// keep-out modifiers that have no ExactZone.
        /// </summary>
        public IEnumerable<(object src, KeepOutZone zone, bool enabled)> KeepOutItems() =>
            Locks.Select(z => ((object)z, z, z.Enabled)).Concat(
                Modifiers.Where(m => m.GeoEffect == GeoTarget.KeepOut && m.ExactZone != null).Select(m => ((object)m, m.ExactZone, m.Enabled)));
        /// <summary>
        /// Needs keep-outs; with border handling it also needs a fading border and a real lattice,
        /// and without border handling (a solid tile) keep-outs alone suffice.
        /// </summary>
        [Browsable(false)] [XmlIgnore] public bool ShowsLockFade => HasLocks && (!CleanApplies || (AtBorder != GeoBorder.DropCells && Lattice != GeoLatticeType.Sketch));
    }
}
