/*
 * Declares private helpers of SkinBuilder: small structs that group arc values or hold a single
 * surface, curve, knot or fit result, and two surface factories. On each factory the public fields
 * are filled first, and Make then builds the surface through scope.modeler.
 */
using SolidWorks.Interop.sldworks;

namespace AdvancedSurfaceTools
{
    internal static partial class SkinBuilder
    {
        private struct ArcState
        {
            public Vec3 c;

            public Vec3 axis;

            public double big;

            public double small;

            public Vec3 centre;

            public Vec3 e;

            public double mid;

            public Modeler modeler;

            public Vec3 turn;

            public double hi;

            public double lo;

            public Vec3 at;

            public Vec3 outward;
        }

        private struct ArcHolder
        {
            public Curve arc;
        }

        private struct SurfaceHolder
        {
            public Surface sf;
        }

        private struct KnotHolder
        {
            public double[] knots;
        }

        private struct FitHolder
        {
            public double[][] fit;
        }

        private struct FramePoints
        {
            public Vec3[] fp0;

            public Vec3[] tp0;
        }

        private sealed class PlaneMaker
        {
            public Vec3 a;

            public Vec3 look;

            public Vec3 dir;

            public LiftFrame scope;

            public PlaneMaker()
            {
            }

            internal Surface Make()
            {
                // Copies the three vectors into arrays for the modeler call; the as cast gives
                // null if the result is not a Surface.
                return scope.modeler.CreatePlanarSurface2(new double[] { a.X, a.Y, a.Z }, new double[] { look.X, look.Y, look.Z }, new double[] { dir.X, dir.Y, dir.Z }) as Surface;
            }
        }

        private sealed class NetMaker
        {
            public double[,,] net;

            public double[] ku;

            public LiftFrame scope;

            public NetMaker()
            {
            }

            internal Surface Make()
            {
                // Only net and ku come from the fields; the second knot vector is always
                // BsplineFit.Knots(4, 3).
                return DisplaceWriter.Create(scope.modeler, net, ku, BsplineFit.Knots(4, 3));
            }
        }
    }
}
