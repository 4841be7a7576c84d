using System;
using System.Collections.Generic;

namespace AdvancedSurfaceTools
{
    /// <summary>
    /// One curve of the chain's path, as long as its bodies' layout will be.
    /// </summary>
    public sealed class PathPiece
    {
        public Vec3[] Points;
        public int Item;
        public bool Closed;
    }

    /// <summary>The drawn chain (the canvas's own), as points in mm with arc lengths, the joints between the curves, and each corner's turn.
    /// One or several curves; a chain of several does not have to meet itself; closed only as one curve.</summary>
    public sealed class PathChain
    {
        public readonly List<(PathPiece Piece, bool Rev)> Pieces = new List<(PathPiece, bool)>();
        public bool Closed;
        public Vec3[] Points;
        public double[] S;
        public readonly List<double> Joints = new List<double>();
        public readonly List<double> Corners = new List<double>();
        public double[] PieceStart;              // arc length where each piece starts, so PieceAt is a search

        public double Length => S[S.Length - 1];

        /// <summary>The number (0 …) of the curve the point at s (0 … Length) lies on, s on its way.</summary>
        public int PieceAt(double s)
        {
            // A start exactly on a boundary belongs to the piece it opens; between two starts the
            // miss gives the one before, and the clamp keeps s before the first or past the last
            // on a real piece.
            var i = Array.BinarySearch(PieceStart, s);
            if (i < 0) i = ~i - 1;
            return Math.Max(0, Math.Min(Pieces.Count - 1, i));
        }

        public Vec3 At(double s, out Vec3 tangent)
        {
            var l = Length;
            if (Closed && l > 0)
            {
                // A closed chain wraps, so s of Length + 3 lands at 3; an open chain is only
                // clamped to its ends.
                s %= l;
                if (s < 0) s += l;
            }
            s = Math.Max(0, Math.Min(l, s));
            var i = Array.BinarySearch(S, s);
            if (i < 0) i = ~i - 1;
            // Clamped so that i + 1 is always a valid point, also for s equal to Length.
            i = Math.Max(0, Math.Min(Points.Length - 2, i));
            var j = i;
            while (j < Points.Length - 2 && S[j + 1] - S[j] < 1e-12) j++;
            var d = Points[j + 1] - Points[j];
            tangent = d.Length > 1e-15 ? d.Normalized() : new Vec3(1, 0, 0);
            var seg = S[i + 1] - S[i];
            // A zero-length segment gives its first point instead of dividing by zero.
            var f = seg > 1e-12 ? (s - S[i]) / seg : 0;
            return Points[i] + (Points[i + 1] - Points[i]) * f;
        }

        /// <summary>The direction of the chain at s, a little ahead or astern (to see which way a body should turn at its end).</summary>
        internal Vec3 Direction(double s, bool forward)
        {
            // The look-ahead is 0.2 % of the chain, kept between 0.0001 and 0.25 mm: a 50 mm chain
            // looks 0.1 mm ahead, a 500 mm chain 0.25 mm.
            var d = Math.Min(0.25, Math.Max(0.0001, Length * 0.002));
            var here = At(s, out var tangent);
            var a = At(forward ? s + d : s - d, out _);
            // Astern the vector still points the way the chain runs, from the earlier point to
            // here.
            var v = forward ? a - here : here - a;
            return v.Length > 1e-12 ? v.Normalized() : tangent;
        }
    }
}
