using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A trace line along body sides: the lines of a crease lattice are pulled onto the picked sides. Influence blends toward 0 % as the straight lattice.
    /// </summary>
    public class FollowEdge
    {
        [DisplayName("Name"), Category("Follow edge")] public string Name { get; set; } = "Follow edges";
        [DisplayName("Enabled"), Category("Follow edge")] public bool Enabled { get; set; } = true;

        /// <summary>
        /// Which of the lattice's line directions follow the picked sides.
        /// </summary>
        [DisplayName("Lines"), Category("Follow edge"), Description("Which of the lattice's line directions follows this side. Auto takes the lines most parallel to it.")] public EdgeLines Lines { get; set; }
        [DisplayName("Influence (%)"), Category("Follow edge"), Description("How far the lines are pulled onto this side: 100 % = one line lies on it, 0 % = straight lattice.")] public double Influence { get; set; } = 100;
        [Browsable(false)] public List<SidePick> Sides { get; set; } = new List<SidePick>();
        [Browsable(false)] public double X { get; set; } // legacy: the single normalized pick of older settings files
        [Browsable(false)] public double Y { get; set; }

        public IEnumerable<Vec2> Points()
        {
            if (Sides.Count > 0) return Sides.Where(p => !p.Ignored).Select(p => new Vec2(p.X, p.Y));
            // An all-zero legacy pick means no pick was stored.
            return (X == 0 && Y == 0) ? Enumerable.Empty<Vec2>() : new[] { new Vec2(X, Y) };
        }

        public void Toggle(OutlineSide side, IList<OutlineSide> all, string mapping = null)
        {
            // A legacy single pick is moved into Sides first, so it can be toggled like the
            // others.
            if (Sides.Count == 0 && (X != 0 || Y != 0)) { Sides.Add(new SidePick { X = X, Y = Y }); X = Y = 0; }
            // A pick matches a side when the side nearest to it has that side's Number.
            int i = Sides.FindIndex(p => !p.Ignored && EdgeFlow.Nearest(all, new Vec2(p.X, p.Y), out _)?.Number == side.Number);
            if (i >= 0) Sides.RemoveAt(i); // clicking a followed side again lets it go
            else Sides.Add(new SidePick { X = Math.Round(side.Mid.X, 3), Y = Math.Round(side.Mid.Y, 3), Mapping = mapping });
        }

        /// <summary>
        /// The influence is shown only when it differs from 100.
        /// </summary>
        public override string ToString() => (Enabled ? "" : "(off) ") + "⤳ " + Name + (Influence != 100 ? $" {Influence:0} %" : "");
    }
}
