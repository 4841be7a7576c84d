/*
 * Connects follow-edge picking to the editing grid and the surface canvas. FollowEdgeView shows
 * one FollowEdge in a property grid: its own settings pass straight through to the edge, while
 * Reach and Snap go through delegates to one shared value. FollowEdgesUi draws the outline's
 * numbered sides and turns a canvas click into the nearest side within a fixed pixel reach. It
 * toggles that side on a FollowEdge or on a divider modifier, and starts a new item on a side no
 * other item uses. Stored picks are always matched back to sides by the nearest side to their
 * points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>A FollowEdge with in-grid editing: Reach and Snap live on the shared modifier, so every item
    /// reads (and setting them writes, for the whole pane) the modifier the grid is bound to.</summary>
    public sealed class FollowEdgeView
    {
        /// <summary>
        /// Getter and setter pairs supplied by the owner; every view built with the same pair reads
        /// and writes one value, so a change made in one row shows in all.
        /// </summary>
        Func<double> _reach;
        Action<double> _setReach;
        Func<bool> _snap;
        Action<bool> _setSnap;

        /// <summary>
        /// Hidden from the grid, so only the properties below are offered for editing.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public FollowEdge Edge { get; }

        public FollowEdgeView(FollowEdge edge, Func<double> reach, Action<double> setReach,
            Func<bool> snap, Action<bool> setSnap)
        {
            Edge = edge;
            _reach = reach; _setReach = setReach; _snap = snap; _setSnap = setSnap;
        }

        [System.ComponentModel.Category("Follow edge"), System.ComponentModel.DisplayName("Influence (%)"),
         EditorRow(10), Slider(0, 100)]
        [System.ComponentModel.Description("How far the lines are pulled onto this side: 100 % = one line lies on it, 0 % = straight lattice.")]
        public double Influence
        {
            get { return Edge.Influence; }
            set { Edge.Influence = value; }
        }

        [System.ComponentModel.Category("Follow edge"), System.ComponentModel.DisplayName("Lines"),
         EditorRow(11)]
        [System.ComponentModel.Description("Which of the lattice's line directions follows this side. Auto takes the lines most parallel to it.")]
        public EdgeLines Lines
        {
            get { return Edge.Lines; }
            set { Edge.Lines = value; }
        }

        [System.ComponentModel.Category("Follow edge"), System.ComponentModel.DisplayName("Follow reach (mm)"),
         EditorRow(20)]
        [System.ComponentModel.Description("How far the bending spreads from the chosen sides into the faces "
            + "(0 = half the faces' size). Small: only the rows near a side bend; large: the whole pattern "
            + "follows the sides. Shared by every Follow edges item.")]
        public double Reach
        {
            get { return _reach(); }
            // Negative reaches are clamped to 0, which the description reads as half the faces'
            // size.
            set { _setReach(Math.Max(0, value)); }
        }

        [System.ComponentModel.Category("Follow edge"), System.ComponentModel.DisplayName("Snap to whole rows"),
         EditorRow(21)]
        [System.ComponentModel.Description("Each chosen side lies on a whole row (cells along it are whole, not cut). "
            + "Shared by every Follow edges item.")]
        public bool Snap
        {
            get { return _snap(); }
            set { _setSnap(value); }
        }

        [System.ComponentModel.Category("Follow edge"), System.ComponentModel.DisplayName("Name"), EditorRow(0, More = true)]
        public string Name
        {
            get { return Edge.Name; }
            set { Edge.Name = value; }
        }
    }

    /// <summary>Everything the surface canvas does for the Follow edges item: drawing the outline's sides,
    /// clicking to pick/unpick a side, and creating the item a first click makes.</summary>
    internal static class FollowEdgesUi
    {
        /// <summary>The status text while sides are picked for a Follow edges item.</summary>
        public const string FollowHint = "Click a side of the outline: follow it · Click it again: no longer";

        /// <summary>The status text for the divider modifiers' side picking: how many of the faces' sides
        /// are left out.</summary>
        public static string EdgePicksHint(object selected, FaceOutline outline)
        {
            var e = selected as EdgeDistance;
            // Returns no hint when the selection is not a divider, when there is no outline, or
            // when the outline has Sites; the drawing and picking below skip the same cases.
            if (e == null || outline == null || outline.IsEmpty || outline.Sites != null) return null;
            var sides = EdgeFlow.Sides(outline);
            if (sides.Count == 0) return null;
            // Left-out sides are matched against the current sides, so the count follows the faces
            // as they change.
            int left = e.ExcludedSides(outline, sides).Count;
            return left == 0
                ? "Every edge counts · Click a side: leave it out"
                : $"{left} side(s) left out (grey) · Click a side: leave it out or count it again";
        }

        public static void DrawSides(Graphics g, FaceOutline outline, IList<FollowEdge> edges,
            object selected, Func<Vec2, PointF> toScreen, Font baseFont)
        {
            if (outline == null || outline.IsEmpty || edges == null) return;
            if (!(selected is FollowEdge) && edges.Count == 0) return; // nothing to show the sides for
            var sides = EdgeFlow.Sides(outline);
            // Each stored pick point is matched to the number of its nearest side; -1 stands for
            // no side and matches no side number.
            var mine = selected is FollowEdge pane
                ? new HashSet<int>(pane.Points().Select(p => { double d; return EdgeFlow.Nearest(sides, p, out d)?.Number ?? -1; }))
                : new HashSet<int>();
            // Includes the selected item's sides when it is enabled; own is checked first below,
            // so those sides still draw orange rather than teal.
            var others = new HashSet<int>(edges.Where(e => e.Enabled).SelectMany(e => e.Points())
                .Select(p => { double d; return EdgeFlow.Nearest(sides, p, out d)?.Number ?? -1; }));
            var otherColor = Color.FromArgb(0, 150, 150);
            using (var penOther = new Pen(otherColor, 3.5f))
            using (var penMine = new Pen(Color.DarkOrange, 4.5f))
            using (var numFont = new Font(baseFont, FontStyle.Bold))
                foreach (var side in sides)
                {
                    var pts = side.Points.Select(toScreen).ToArray();
                    bool own = mine.Contains(side.Number);
                    bool held = others.Contains(side.Number);
                    // A side no item follows gets no line, only its number box.
                    if (own && pts.Length > 1) g.DrawLines(penMine, pts);
                    else if (held && pts.Length > 1) g.DrawLines(penOther, pts);
                    // The number sits ON the line, in a box of the side's colour.
                    var at = toScreen(side.Mid);
                    string label = side.Number.ToString();
                    var sz = g.MeasureString(label, numFont);
                    var lab = new RectangleF(at.X - sz.Width / 2 - 2, at.Y - sz.Height / 2 - 1, sz.Width + 4, sz.Height + 2);
                    Color colour = own ? Color.DarkOrange : (held ? otherColor : Color.SteelBlue);
                    // An alpha of 220 leaves the box slightly see-through over the line.
                    using (var purge = new SolidBrush(Color.FromArgb(220, colour))) g.FillRectangle(purge, lab);
                    g.DrawString(label, numFont, Brushes.White, lab.X + 2, lab.Y + 1);
                }
        }

        /// <summary>The divider modifier's side picking on the canvas: counted sides orange, left-out ones
        /// grey and dashed.</summary>
        public static void DrawEdgePicks(Graphics g, FaceOutline outline, object selected,
            Func<Vec2, PointF> toScreen, Font baseFont)
        {
            var e = selected as EdgeDistance;
            if (e == null || outline == null || outline.IsEmpty || outline.Sites != null) return;
            var sides = EdgeFlow.Sides(outline);
            if (sides.Count == 0) return;
            var left = e.ExcludedSides(outline, sides);
            using (var penCounted = new Pen(Color.DarkOrange, 3.5f))
            using (var penLeft = new Pen(Color.Gray, 2.5f) { DashStyle = DashStyle.Dash })
                foreach (var side in sides)
                    if (side.Points.Length > 1)
                        g.DrawLines(left.Contains(side.Number) ? penLeft : penCounted, side.Points.Select(toScreen).ToArray());
        }

        /// <summary>Toggle the clicked side on the divider modifier being picked (faces untouched); false when
        /// the click missed the outline (so the canvas can say so).</summary>
        public static bool PickEdge(object selected, FaceOutline outline, Vec2 world, double zoom)
        {
            var e = selected as EdgeDistance;
            // An empty outline is caught inside SideAt, which then returns null.
            if (e == null || outline == null || outline.Sites != null) return false;
            var side = SideAt(outline, world, zoom);
            if (side == null) return false;
            // Toggle gets the full side list and the mapping key, so the pick is stored against
            // this mapping.
            e.Toggle(side, EdgeFlow.Sides(outline), outline.MappingKey);
            return true;
        }

        /// <summary>The side nearest to a click, when it lies within <see cref="PickReachPx"/> on screen.</summary>
        public static OutlineSide SideAt(FaceOutline outline, Vec2 world, double zoom)
        {
            if (outline == null || outline.IsEmpty) return null;
            double d;
            var side = EdgeFlow.Nearest(EdgeFlow.Sides(outline), world, out d);
            // Multiplying the world distance by zoom gives pixels, so the reach stays 10 px at any
            // zoom: at zoom 2, a click 4 units away is 8 px and counts.
            return side != null && d * zoom <= PickReachPx ? side : null;
        }

        /// <summary>How close a click must be, in screen pixels, to be read as a click on a side.</summary>
        public const double PickReachPx = 10;

        /// <summary>Toggle the clicked side; returns false when the click missed the outline (so the canvas
        /// can say so).</summary>
        public static bool Pick(FollowEdge pick, FaceOutline outline, Vec2 world, double zoom)
        {
            // pick must not be null; a null or empty outline is handled by SideAt.
            var side = SideAt(outline, world, zoom);
            if (side == null) return false;
            pick.Toggle(side, EdgeFlow.Sides(outline), outline.MappingKey);
            return true;
        }

        public static FollowEdge NewItem(FaceOutline outline, IList<FollowEdge> existing, out string status)
        {
            var sides = EdgeFlow.Sides(outline);
            if (sides.Count == 0)
            {
                status = "Follow edges: the faces have no sides to follow (pick faces first).";
                return null;
            }
            // Sides already followed by existing items, found by matching each stored point to its
            // nearest side; existing must not be null.
            var used = new HashSet<int>(existing.SelectMany(e => e.Points())
                .Select(p => { double d; return EdgeFlow.Nearest(sides, p, out d)?.Number ?? -1; }));
            // Takes the first side no item follows; when every side is taken it falls back to the
            // first side in the list.
            var side = sides.FirstOrDefault(sd => !used.Contains(sd.Number)) ?? sides[0];
            // Named by position: with two items already, the new one is Follow edges 3.
            var f = new FollowEdge { Name = $"Follow edges {existing.Count + 1}" };
            f.Toggle(side, sides, outline.MappingKey);
            status = $"Following side {side.Number}: click more sides in the canvas to add them, a followed one again to remove it.";
            return f;
        }
    }
}
