using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>The editing side of a modifier that follows sides of the outline
    /// (<see cref="FollowEdge"/>, <see cref="EdgeDistance"/>): numbered sides
    /// drawn in the canvas, the selected modifier's sides in orange, and a click
    /// toggling the side under it. <see cref="EdgeDistance.Excluded"/> and its
    /// reading are EdgeDistance's; this is only how they're picked and drawn.</summary>
    internal static class FollowEdgesUi
    {
        /// <summary>Every numbered side; the selected modifier's lit up (and
        /// followed sides too, so the click target can be aimed).</summary>
        public static void DrawSides(Graphics g, FaceOutline outline, IList<FollowEdge> edges,
                                     object selected, Func<Vec2, PointF> toScreen, Font baseFont)
        {
            if (outline == null || outline.IsEmpty || edges == null) return;
            // Nothing to label while no follower is selected and none exists.
            if (!(selected is FollowEdge) && edges.Count == 0) return;
            List<OutlineSide> sides = EdgeFlow.Sides(outline);
            FollowEdge chosen = selected as FollowEdge;
            // Side -1 stands for a point near no side; no side carries that number, so it never
            // lights one up.
            HashSet<int> fs = chosen != null
                ? new HashSet<int>(chosen.Points().Select(p => EdgeFlow.Nearest(sides, p, out _)?.Number ?? -1))
                : new HashSet<int>();
            // Disabled followers are left out, so their sides draw unhighlighted.
            HashSet<int> followed = new HashSet<int>(edges.Where(e => e.Enabled)
                .SelectMany(e => e.Points()).Select(p => EdgeFlow.Nearest(sides, p, out _)?.Number ?? -1));
            Color teal = Color.FromArgb(0, 150, 150);
            using (Pen thin = new Pen(teal, 3.5f))
            using (Pen lit = new Pen(Color.DarkOrange, 4.5f))
            using (Font numberFont = new Font(baseFont, FontStyle.Bold))
            {
                foreach (OutlineSide side in sides)
                {
                    PointF[] pts = side.Points.Select(toScreen).ToArray();
                    bool inF = fs.Contains(side.Number);
                    bool inR = followed.Contains(side.Number);
                    // The selected follower's orange takes precedence over teal when a side is in
                    // both sets.
                    if (inF) g.DrawLines(lit, pts);
                    else if (inR) g.DrawLines(thin, pts);
                    PointF at = toScreen(side.Mid);
                    string label = side.Number.ToString();
                    SizeF size = g.MeasureString(label, numberFont);
                    // The label box has 2 px of padding across and 1 px up and down.
                    RectangleF box = new RectangleF(at.X - size.Width / 2f - 2f, at.Y - size.Height / 2f - 1f,
                                                    size.Width + 4f, size.Height + 2f);
                    using (SolidBrush back = new SolidBrush(Color.FromArgb(220, inF ? Color.DarkOrange : inR ? teal : Color.SteelBlue)))
                        g.FillRectangle(back, box);
                    g.DrawString(label, numberFont, Brushes.White, box.X + 2f, box.Y + 1f);
                }
            }
            if (selected is FollowEdge)
                g.DrawString("Click sides of the outline to follow them (click again to remove).",
                             baseFont, Brushes.DarkOrange, 8f, 8f);
        }

        /// <summary>"Sides to count": every side drawn (grey left out, dashed;
        /// the rest plain), and a click on one toggles it.</summary>
        public static void DrawEdgePicks(Graphics g, FaceOutline outline, object selected,
                                         Func<Vec2, PointF> toScreen, Font baseFont)
        {
            // Outlines with Sites set get no side picking; drawing and picking both stop there.
            if (!(selected is EdgeDistance distance) || outline == null || outline.IsEmpty || outline.Sites != null)
                return;
            List<OutlineSide> sides = EdgeFlow.Sides(outline);
            if (sides.Count == 0) return;
            HashSet<int> excluded = distance.ExcludedSides(outline, sides);
            using (Pen normal = new Pen(Color.DarkOrange, 3.5f))
            using (Pen left = new Pen(Color.Gray, 2.5f) { DashStyle = DashStyle.Dash })
            {
                foreach (OutlineSide side in sides)
                    if (side.Points.Length > 1)
                        g.DrawLines(excluded.Contains(side.Number) ? left : normal,
                                    side.Points.Select(toScreen).ToArray());
            }
            g.DrawString(excluded.Count == 0
                    ? "Every edge counts. Click a side of the outline to leave it out."
                    : $"{excluded.Count} side(s) left out (grey). Click a side to leave it out or to count it again.",
                baseFont, Brushes.DarkOrange, 8f, 8f);
        }

        /// <summary>Toggles the edge picked at this canvas position in the selected
        /// modifier, if there is one; returns true when it was handled.</summary>
        public static bool PickEdge(object selected, FaceOutline outline, Vec2 world, double zoom)
        {
            if (!(selected is EdgeDistance distance) || outline == null || outline.Sites != null)
                return false;
            OutlineSide side = SideAt(outline, world, zoom);
            if (side == null) return false;
            distance.Toggle(side, EdgeFlow.Sides(outline), outline.MappingKey);
            return true;
        }

        /// <summary>The side within about 10 screen pixels of this point, or null.</summary>
        public static OutlineSide SideAt(FaceOutline outline, Vec2 world, double zoom)
        {
            if (outline == null || outline.IsEmpty) return null;
            List<OutlineSide> sides = EdgeFlow.Sides(outline);
            OutlineSide side = EdgeFlow.Nearest(sides, world, out double dist);
            // The distance is in world units; multiplying by the zoom turns it into screen pixels
            // for the 10-pixel limit.
            return side != null && dist * zoom <= 10 ? side : null;
        }

        /// <summary>
        /// Toggles the side near the click in this follower; returns false when no side lies within
        /// reach.
        /// </summary>
        public static bool Pick(FollowEdge pick, FaceOutline outline, Vec2 world, double zoom)
        {
            OutlineSide side = SideAt(outline, world, zoom);
            if (side == null) return false;
            pick.Toggle(side, EdgeFlow.Sides(outline), outline.MappingKey);
            return true;
        }

        /// <summary>A new follower on the first side no existing follower uses.</summary>
        public static FollowEdge NewItem(FaceOutline outline, IList<FollowEdge> existing, out string status)
        {
            var sides = EdgeFlow.Sides(outline);
            if (sides.Count == 0)
            {
                status = "Follow edges: the faces have no sides to follow (pick faces first).";
                return null;
            }
            // Sides of disabled followers count as used here too.
            var used = new HashSet<int>(existing.SelectMany(e => e.Points())
                .Select(p => EdgeFlow.Nearest(sides, p, out _)?.Number ?? -1));
            // When every side is in use, the new follower starts on the first side anyway.
            OutlineSide untouched = sides.FirstOrDefault(sd => !used.Contains(sd.Number)) ?? sides[0];
            var newArc = new FollowEdge { Name = $"Follow edges {existing.Count + 1}" };
            newArc.Toggle(untouched, sides, outline.MappingKey);
            status = $"Following side {untouched.Number}: click more sides in the canvas to add them, a followed one again to remove it.";
            return newArc;
        }
    }
}
