/*
 * Gathers the settings of one layout run. PathParams holds the chain-wide choices and the ramps.
 * Per-curve overrides are PathEdge objects in Edges, keyed by curve item. PathEdge is shaped for a
 * property grid: its Category, DisplayName and Description attributes set how each setting shows,
 * Browsable(false) hides the item number and the two derived flags, and XmlIgnore keeps those
 * flags out of XML serialization.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace AdvancedSurfaceTools
{
    /// <summary>Everything the study's settings say, for one layout run.</summary>
    public sealed class PathParams
    {
        public PathSpacing By;
        public PathEnds Ends;
        /// <summary>
        /// These initializers give a new PathParams sharp corners, 5 mm spacing, a count of 10, a
        /// 30° corner angle and MaxPoints 3000.
        /// </summary>
        public PathJoints Joints = PathJoints.SharpCorners;
        public double StartInset;
        public double EndInset;
        public bool Reverse;
        public bool ConstantGap;
        public double Spacing = 5.0;
        public int Count = 10;
        public double CornerAngle = 30.0;
        public double BodyLength;
        public List<PathRamp> Ramps = new List<PathRamp>();
        public HashSet<int> Skip = new HashSet<int>();                 // the curves of the chain that host no bodies
        public Dictionary<int, PathEdge> Edges = new Dictionary<int, PathEdge>();   // their settings, by item; missing: as the chain
        public int MaxPoints = 3000;
    }

    public class PathEdge
    {
        [Browsable(false)]
        public int Item { get; set; }

        [Category("1 Curve"), DisplayName("Skip"), Description("No bodies on this curve (a body on its end stays while the curve beside it has bodies). Double-click the curve in the canvas.")]
        public bool Skip { get; set; }

        [Category("2 Spacing"), DisplayName("Spacing"), Description("As chain: like the rest of the chain. Spacing: its own spacing, fitted between its ends. Count: this many bodies on it, its ends included. Either way it is laid out on its own, with a body on each end.")]
        public PathEdgeSpacing By { get; set; }
        [Category("2 Spacing"), DisplayName("Spacing (mm)"), Description("Spacing: the distance between its bodies (fitted to whole steps).")]
        public double Spacing { get; set; } = 5.0;
        [Category("2 Spacing"), DisplayName("Count"), Description("Count: bodies on this curve, both ends included (a closed curve: round it).")]
        public int Count { get; set; } = 5;

        [Category("3 Bodies"), DisplayName("Size (%)"), Description("The bodies on this curve at this share of their size (the ramps still apply).")]
        public double Size { get; set; } = 100;
        [Category("3 Bodies"), DisplayName("Normal offset (mm)"), Description("Added to the bodies' offset along their axis.")]
        public double NormalOffset { get; set; }
        [Category("3 Bodies"), DisplayName("Inward offset (mm)"), Description("Added to the inward offset across the face.")]
        public double InwardOffset { get; set; }
        [Category("3 Bodies"), DisplayName("Rotation (°)"), Description("Added to the bodies' rotation about their axis.")]
        public double Rotation { get; set; }

        /// <summary>
        /// True only for a curve that is not skipped and is spaced by its own Spacing or Count; a
        /// skipped curve is never Own, whatever By holds.
        /// </summary>
        [Browsable(false), System.Xml.Serialization.XmlIgnore]
        public bool Own => !Skip && By != PathEdgeSpacing.AsChain;
        /// <summary>
        /// Spacing and Count are not compared because the By test already requires AsChain, so
        /// Count 9 with By AsChain still reads as default. Skip, or any changed size, offset or
        /// rotation, does not.
        /// </summary>
        [Browsable(false), System.Xml.Serialization.XmlIgnore]
        public bool IsDefault => !Skip && By == PathEdgeSpacing.AsChain && Size == 100 && NormalOffset == 0 && InwardOffset == 0 && Rotation == 0;

        public override string ToString()
        {
            var bits = new List<string>();
            // A skipped curve reports only "skipped", whatever else it holds.
            if (Skip) bits.Add("skipped");
            else
            {
                if (By == PathEdgeSpacing.Spacing) bits.Add($"spacing {Spacing:0.###} mm");
                if (By == PathEdgeSpacing.Count) bits.Add($"{Count} bodies");
                if (Size != 100) bits.Add($"size {Size:0.#} %");
                if (NormalOffset != 0 || InwardOffset != 0) bits.Add("offset");
                if (Rotation != 0) bits.Add($"{Rotation:0.#}°");
            }
            // Item is shown one-based: Item 2 with By Count, Count 7 and Size 80 gives "▸ curve 3:
            // 7 bodies, size 80 %", and a curve with nothing changed gives "▸ curve 3: as the
            // chain".
            return $"▸ curve {Item + 1}: " + (bits.Count == 0 ? "as the chain" : string.Join(", ", bits));
        }
    }
}
