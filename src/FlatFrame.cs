/*
 * Builds right-handed plane frames, moves points between model and plane coordinates, and uses
 * them to place an outline beside a solid. A frame comes from two axes or from a face point and
 * normal. Local takes model points into the frame and At brings plane points back. Beside combines
 * both on the points from Corners.
 */
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// A right-handed frame on a plane: an origin, two axes in the plane and its normal.
    /// </summary>
    public readonly struct FlatFrame
    {
        public readonly Vec3 Origin;
        public readonly Vec3 X;      // first axis in the plane
        public readonly Vec3 Y;      // second axis in the plane
        public readonly Vec3 N;      // normal of the plane

        /// <summary>
        /// N is x cross y and X is x with any part along N removed. Y = N cross X then completes a
        /// right-handed set even where y was not square to x. The removal only changes x where N
        /// fell back to UnitZ because x and y were parallel or zero.
        /// </summary>
        public FlatFrame(Vec3 origin, Vec3 x, Vec3 y)
        {
            Origin = origin;
            var n = x.Cross(y);
            N = n.Length > 1e-12 ? n.Normalized() : Vec3.UnitZ;
            X = x.Length > 1e-12 ? (x - N * x.Dot(N)).Normalized() : Vec3.UnitX;
            Y = N.Cross(X);
        }

        /// <summary>
        /// The two in-plane axes of a standard plane.
        /// </summary>
        public static (Vec3 X, Vec3 Y) Axes(FlatPlane plane)
        {
            // Top gives the normal X cross -Z = +Y, Right gives -Z cross Y = +X, and every other
            // plane gives +Z.
            switch (plane)
            {
                case FlatPlane.Top: return (Vec3.UnitX, -Vec3.UnitZ);
                case FlatPlane.Right: return (-Vec3.UnitZ, Vec3.UnitY);
                default: return (Vec3.UnitX, Vec3.UnitY);
            }
        }

        public Vec3 At(Vec2 p) => Origin + X * p.X + Y * p.Y;

        public Vec3 Local(Vec3 p)
        {
            var d = p - Origin;
            return new Vec3(d.Dot(X), d.Dot(Y), d.Dot(N));
        }

        /// <summary>This frame carried along as the first frame moves onto the second.</summary>
        public FlatFrame Moved(FlatFrame from, FlatFrame to)
        {
            var o = from.Local(Origin);
            var x = new Vec3(X.Dot(from.X), X.Dot(from.Y), X.Dot(from.N));
            var y = new Vec3(Y.Dot(from.X), Y.Dot(from.Y), Y.Dot(from.N));
            return new FlatFrame(
                to.Origin + to.X * o.X + to.Y * o.Y + to.N * o.Z,
                to.X * x.X + to.Y * x.Y + to.N * x.Z,
                to.X * y.X + to.Y * y.Y + to.N * y.Z);
        }

        /// <summary>
        /// A frame in the plane through the point with the given normal, its first axis as close to the model's X
        /// as the plane allows (the model's Y where X is nearly along the normal).
        /// </summary>
        public static FlatFrame OfFace(Vec3 point, Vec3 normal)
        {
            var n = normal.Normalized();
            var x = Vec3.UnitX - n * Vec3.UnitX.Dot(n);
            // What is left of UnitX has the length of the sine of its angle to the normal. Below
            // 0.3, within about 17 degrees of the normal, UnitY is used instead; a normal along
            // UnitX leaves nothing of UnitX.
            if (x.Length < 0.3) x = Vec3.UnitY - n * Vec3.UnitY.Dot(n);
            x = x.Normalized();
            return new FlatFrame(point, x, n.Cross(x));
        }

        /// <summary>
        /// Where an outline with the given bounds starts so that it lies past the corners along the first axis,
        /// by the gap, and centred on them along the second.
        /// </summary>
        public static Vec3 Beside(FlatFrame plane, IEnumerable<Vec3> corners, Vec2 outlineMin, Vec2 outlineMax, double gap)
        {
            var local = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(corners, plane.Local));
            double maxX = System.Linq.Enumerable.Max(local, p => p.X), minY = System.Linq.Enumerable.Min(local, p => p.Y), maxY = System.Linq.Enumerable.Max(local, p => p.Y);
            // Example: corners spanning local x 0 to 10 and y -2 to 4, an outline from (1, 0) to
            // (5, 6) and a gap of 3 give (12, -2). The outline's near edge then sits at 13 and its
            // centre at y 1, like the corners'. Depth along the normal is dropped, and no corners
            // makes Max throw.
            var at = new Vec2(maxX + gap - outlineMin.X, (minY + maxY) / 2 - (outlineMin.Y + outlineMax.Y) / 2);
            return plane.At(at);
        }

        /// <summary>
        /// The eight corners of a solid's box.
        /// </summary>
        public static IEnumerable<Vec3> Corners(double[] b)
        {
            // Bit 0 of i picks b[0] or b[3], bit 1 picks b[1] or b[4], and bit 2 picks b[2] or
            // b[5], so i = 5 gives (b[3], b[1], b[5]).
            for (int i = 0; i < 8; i++)
                yield return new Vec3(((i & 1) == 0) ? b[0] : b[3], ((i & 2) == 0) ? b[1] : b[4], ((i & 4) == 0) ? b[2] : b[5]);
        }
    }
}
