/*
 * Holds the settings for pulling crease-lattice lines onto picked face sides, plus plain data
 * types for lattice line families, flow guides and numbered outline sides. A FollowEdge keeps its
 * picks in Sides; a lone X/Y point is still read by Points and is moved into Sides the first time
 * Toggle runs. Properties marked Browsable(false) are hidden from a PropertyGrid, and the rest
 * appear under Follow edge.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    /// <summary>Bends the crease lattice so that chosen sides of the face run along chosen lines of the lattice</summary>
    public class FollowEdge
    {
        [Category("Follow edge")]
        [DisplayName("Name")]
        public string Name { get; set; } = "Follow edges";

        [Category("Follow edge")]
        [DisplayName("Enabled")]
        public bool Enabled { get; set; } = true;

        [Category("Follow edge")]
        [DisplayName("Influence (%)")]
        [Description("How far the lines are pulled onto this side: 100 % = one line lies on it, 0 % = straight lattice.")]
        public double Influence { get; set; } = 100;

        [Category("Follow edge")]
        [DisplayName("Lines")]
        [Description("Which of the lattice's line directions follows this side. Auto takes the lines most parallel to it.")]
        public EdgeLines Lines { get; set; }

        [Browsable(false)]
        public double X { get; set; }

        [Browsable(false)]
        public double Y { get; set; }

        [Browsable(false)]
        public List<SidePick> Sides { get; set; } = new List<SidePick>();

        public IEnumerable<Vec2> Points()
        {
            // Ignored picks are left out; with no Sides, X and Y give one point unless both are
            // zero, which counts as no pick.
            if (Sides.Count > 0) return Sides.Where(p => !p.Ignored).Select(p => new Vec2(p.X, p.Y));
            return X != 0 || Y != 0 ? new[] { new Vec2(X, Y) } : new Vec2[0];
        }

        /// <summary>Toggles one boundary side as a follow target — clicking a picked side unpicks it</summary>
        public void Toggle(OutlineSide side, IList<OutlineSide> all, string mapping = null)
        {
            // Moving a lone X/Y pick into Sides first means toggling works on one list, and Points
            // stops reading X and Y.
            if (Sides.Count == 0 && (X != 0 || Y != 0)) { Sides.Add(new SidePick { X = X, Y = Y }); X = Y = 0; }
            // A pick matches when EdgeFlow.Nearest maps its point to a side with the same Number;
            // a null result never matches, and only the first match is removed.
            int i = Sides.FindIndex(p => !p.Ignored
                && EdgeFlow.Nearest(all, new Vec2(p.X, p.Y), out _)?.Number == side.Number);
            if (i >= 0) Sides.RemoveAt(i);
            else Sides.Add(new SidePick { X = Math.Round(side.Mid.X, 3), Y = Math.Round(side.Mid.Y, 3), Mapping = mapping });
        }

        /// <summary>
        /// A disabled entry named Top at 50 % reads "(off) ⤳ Top 50 %".
        /// </summary>
        public override string ToString() => (Enabled ? "" : "(off) ") + "⤳ " + Name + (Influence != 100 ? string.Format(" {0:0} %", Influence) : "");
    }

    /// <summary>A family of parallel crease lines: direction, the axis they're spaced along, and the spacing</summary>
    public sealed class LineFamily
    {
        public Vec2 Dir;
        public Vec2 Normal;
        public double Spacing;
        public double Ref;
        public bool Snappable = true;
        public double LocalAngle;
        public double RowShift;
    }

    public sealed class FlowGuide
    {
        public Vec2[] Points;
        public double Reach;
        public double Influence = 100;
    }

    /// <summary>One numbered boundary side of the face's flat outline</summary>
    public sealed class OutlineSide
    {
        public int Number;
        public int Loop;
        public Vec2[] Points;
        public Vec2 Mid;
        public double Length;
    }
}
