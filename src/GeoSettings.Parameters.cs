/*
 * Holds the switches shared by every settings object and the XML round trip. ToXml first moves
 * legacy layers into modifiers, then writes the lowest file version that still holds every feature
 * in use, then serialises. FromXml checks that version, deserialises, fixes placement on very old
 * crease files, and turns legacy layers and keep-out zones into modifiers. Clone is a
 * write-then-read through XML. ApplyPreset copies a preset's lattice, warp and shape onto the
 * current settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Clipper2Lib;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace AdvancedSurfaceTools
{
    /// <summary>Shared switches, keep-outs, presets and the XML form of the settings.</summary>
    public partial class GeoSettings
    {
        /// <summary>
        /// Static, so these switches hold for all settings objects on all threads, unlike the
        /// ThreadStatic flags.
        /// </summary>
        public static bool FlatCutBent = true;
        public static bool SewOnEdge = true;
        public static bool WallOnEdge = false;
        public static bool EdgeCutEnabled = true;
        /// <summary>
        /// Reasons from CutWhyNot listed here are cut anyway; a match needs the exact text.
        /// </summary>
        public static HashSet<string> CutAlso = new HashSet<string>();
        /// <summary>
        /// One serializer shared by all calls, since building an XmlSerializer for a type is
        /// costly.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(GeoSettings));
        [Browsable(false)]
        [XmlIgnore]
        public bool HasLocks => Locks.Exists(l => l.Enabled) || Modifiers.Exists(m => m.Enabled && m.GeoEffect == GeoTarget.KeepOut);

        /// <summary>
        /// Converted layers keep their order and go before the existing modifiers; the list is then
        /// cleared, so a second call does nothing.
        /// </summary>
        public void LayersToModifiers()
        {
            if (Layers.Count == 0) return;
            Modifiers.InsertRange(0, Layers.Select(l => (Modifier)new LayerFormula
            {
                Name = l.Name, Enabled = l.Enabled, Formula = l.Expression
            }));
            Layers.Clear();
        }
        /// <summary>The oldest file version that holds everything these settings use.</summary>
        [XmlAttribute("version")]
        [Browsable(false)]
        public int Version { get; set; }
        public string ToXml()
        {
            LayersToModifiers();
            // Features are tested from the newest version down and the first match wins: a
            // keep-out modifier without model modifiers gives 14, even if a helix crease (13) is
            // also present.
            int version;
            if (ModifiersOnModel && (Modifiers.Exists(m => m.Enabled && m.ActsOnModel && Offers(m.GeoEffect)) || (ScalesTiles && TileScale != 100)))
                version = CurrentVersion;
            else if (Modifiers.Exists(m => m.GeoEffect == GeoTarget.KeepOut || m is RectRegion || m is PolygonRegion || (m is PointAttractor attractor && attractor.Core > 0)))
                version = 14;
            else if (CreaseSources.Exists(c => c is CreaseHelix))
                version = 13;
            else if (Modifiers.Exists(m => m is DrawnCurve || m.GeoEffect == GeoTarget.Push || m.GeoEffect == GeoTarget.Twist || m.GeoEffect == GeoTarget.Follow))
                version = 12;
            else if (OnModel && AlongSurface && Profile != GeoProfile.FlatPanels)
                version = 11;
            else if (AtBorder == GeoBorder.Cut || BorderMargin != 0 || (OpenBand && Output == GeoOutput.SurfaceBody && AtBorder == GeoBorder.Trim))
                version = 10;
            else
                version = 9;
            // Set before serialising, so the version attribute carries the computed value.
            Version = version;
            using (var writer = new StringWriter())
            {
                Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }
        public static GeoSettings FromXml(string xml)
        {
            // The stored version is checked before anything is deserialised.
            SettingsVersion.Check(xml, CurrentVersion, "Geometric Surface");
            GeoSettings settings;
            using (var reader = new StringReader(xml))
                settings = (GeoSettings)Serializer.Deserialize(reader);
            // Sketch settings below version 2 lose their placement: rotation and both offsets are
            // set to 0.
            if (settings.Version < 2 && settings.Lattice == GeoLatticeType.Sketch)
                settings.Rotation = settings.OffsetX = settings.OffsetY = 0;
            settings.LayersToModifiers();
            // Each legacy zone becomes a keep-out modifier; zones for which FromZone returns null
            // are dropped, and the list is cleared either way.
            foreach (KeepOutZone zone in settings.Locks)
            {
                Modifier modifier = ModifierStack.FromZone(zone);
                if (modifier != null)
                {
                    modifier.GeoEffect = GeoTarget.KeepOut;
                    settings.Modifiers.Add(modifier);
                }
            }
            settings.Locks.Clear();
            return settings;
        }
        /// <summary>
        /// A deep copy through XML; as a side effect it moves this object's layers into modifiers
        /// and sets its Version.
        /// </summary>
        public GeoSettings Clone() => FromXml(ToXml());
        /// <summary>Takes over a preset's lattice, warp and shape (On model presets their layout too).</summary>
        public void ApplyPreset(GeoSettings p)
        {
            // Only an On model preset changes the mapping and its layout; a flat preset leaves the
            // current mapping as it is.
            if (p.OnModel)
            {
                Mode = MappingMode.OnModel;
                ModelLayout = p.ModelLayout;
                ModelCell = p.ModelCell;
                SizeBy = p.SizeBy;
                Frequency = p.Frequency;
            }
            Lattice = p.Lattice;
            CellSize = p.CellSize;
            Stretch = p.Stretch;
            Randomness = p.Randomness;
            ChunkLength = p.ChunkLength;
            WarpAmplitude = p.WarpAmplitude;
            WarpWavelength = p.WarpWavelength;
            WarpAngle = p.WarpAngle;
            WarpPhase = p.WarpPhase;
            WarpMorph = p.WarpMorph;
            WarpAmplitudeEnd = p.WarpAmplitudeEnd;
            WarpPhaseEnd = p.WarpPhaseEnd;
            Height = p.Height;
            TopSize = p.TopSize;
            Profile = p.Profile;
            OpenTop = p.OpenTop;
            ApexX = p.ApexX;
            ApexY = p.ApexY;
            // The formula and the custom tile are taken only when the preset uses them, so the
            // current ones survive other presets; a Custom preset without a tile keeps the current
            // tile.
            if (p.Profile == GeoProfile.Expression) Expression = p.Expression;
            if (p.Profile == GeoProfile.Custom && p.CustomTile != null) CustomTile = p.CustomTile;
        }
    }
}
