/*
 * A modifier over a polygon in the face map: full weight inside it, fading linearly to nothing
 * over Feather outside. Its zone is the polygon, so as a keep-out it leaves out exactly that area.
 * Each corner is a handle; Ctrl + click adds a corner on the nearest side or removes one, down to
 * three.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AdvancedSurfaceTools
{
    public class PolygonRegion : Modifier
    {
        protected override bool AroundTheSeam { get { return true; } }

        /// <summary>The corners (model mm), edited through the handles.</summary>
        [Browsable(false)]
        public List<CurvePoint> Points { get; set; } = new List<CurvePoint>();

        [Category("3 Source"), DisplayName("Feather (mm)"), EditorRow(20),
         Description("Distance outside the polygon over which the influence fades out.")]
        public double Feather { get; set; }

        /// <summary>A regular hexagon of the given width around the centre.</summary>
        public static PolygonRegion Start(Vec2 centre, double size)
        {
            var m = new PolygonRegion();
            for (int k = 0; k < 6; k++)
            {
                double a = k * Math.PI / 3;
                m.Points.Add(new CurvePoint
                {
                    X = PointAttractor.Round(centre.X + size / 2 * Math.Cos(a)),
                    Y = PointAttractor.Round(centre.Y + size / 2 * Math.Sin(a))
                });
            }
            return m;
        }

        Vec2[] Corners => Points.Select(q => new Vec2(q.X, q.Y)).ToArray();

        public override KeepOutZone Zone { get { return Points.Count >= 3 ? new KeepOutPolygon(Corners) : null; } }

        protected override bool IsFeather(string property) { return property == "Feather"; }

        public override Vec2? Centre
        {
            get
            {
                if (Points.Count == 0) return null;
                return new Vec2(Points.Average(q => q.X), Points.Average(q => q.Y));
            }
        }

        public override double Weight(Vec2 p, FaceOutline outline)
        {
            if (Points.Count < 3) return 0.0;
            double d = KeepOutPolygon.Signed(Corners, p);
            if (d <= 0) return 1.0;
            return Feather > 0 ? 1.0 - d / Feather : 0.0;
        }

        /// <summary>Adds a corner at the point, on the side it lies nearest.</summary>
        public void Add(Vec2 p)
        {
            var pt = new CurvePoint { X = PointAttractor.Round(p.X), Y = PointAttractor.Round(p.Y) };
            var c = Corners;
            int best = c.Length - 1;
            double near = double.MaxValue;
            for (int i = 0; i < c.Length; i++)
            {
                double d = KeepOutPolygon.SegmentDistance(p, c[i], c[(i + 1) % c.Length]);
                if (d < near) { near = d; best = i; }
            }
            Points.Insert(best + 1, pt);
        }

        /// <summary>Removes a corner, keeping at least three.</summary>
        public bool Remove(int index)
        {
            if (index < 0 || index >= Points.Count || Points.Count <= 3) return false;
            Points.RemoveAt(index);
            return true;
        }

        public override int HandleCount { get { return Points.Count; } }

        public override Vec2 GetHandle(int i) { return new Vec2(Points[i].X, Points[i].Y); }

        public override void SetHandle(int i, Vec2 p)
        {
            Points[i].X = PointAttractor.Round(p.X);
            Points[i].Y = PointAttractor.Round(p.Y);
        }
    }
}
