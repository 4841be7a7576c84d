/* Stand-in for the host's math utility (points, vectors, transforms), written from the add-in's
   callers, not from the host's code. */
namespace HostStandIn
{
    /// <summary>
    /// Builds points, vectors and transforms from V and Xf. The casts in ComposeTransform and
    /// MultiplyTransform accept only this stub's own MathVec and MathXf.
    /// </summary>
    public sealed class MathUtility : SolidWorks.Interop.sldworks.MathUtility
    {
        public object CreatePoint(object ArrayDataIn) => new MathPt(V.Of(ArrayDataIn));
        public object CreateVector(object ArrayDataIn) => new MathVec(V.Of(ArrayDataIn));
        public object CreateTransform(object ArrayDataIn) => new MathXf(Xf.From16(Packed.Doubles(ArrayDataIn)));
        public SolidWorks.Interop.sldworks.MathTransform ComposeTransform(SolidWorks.Interop.sldworks.MathVector XVector,
            SolidWorks.Interop.sldworks.MathVector YVector, SolidWorks.Interop.sldworks.MathVector ZVector,
            SolidWorks.Interop.sldworks.MathVector TransVector, double Scale)
        {
            var x = Xf.Frame(((MathVec)TransVector).P, ((MathVec)XVector).P, ((MathVec)YVector).P, ((MathVec)ZVector).P);
            x.S = Scale == 0 ? 1 : Scale;
            return new MathXf(x);
        }
    }

    public sealed class MathXf : SolidWorks.Interop.sldworks.MathTransform
    {
        public readonly Xf X;
        public MathXf(Xf x) { X = x; }
        public object ArrayData => X.Array16();
        public object Inverse() => new MathXf(X.Inverse());
    }

    public sealed class MathPt : SolidWorks.Interop.sldworks.MathPoint
    {
        public readonly V P;
        public MathPt(V p) { P = p; }
        public object ArrayData => P.A;
        public object MultiplyTransform(object Transform) => new MathPt(((MathXf)Transform).X.Point(P));
    }

    public sealed class MathVec : SolidWorks.Interop.sldworks.MathVector
    {
        public readonly V P;
        public MathVec(V p) { P = p; }
        public object ArrayData => P.A;
    }
}
