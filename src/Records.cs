/*
 * Plain value records that carry samples, placements, frames and path points between the geometry
 * steps, plus a delegate that projects a point onto a surface. Being structs, they are copied on
 * assignment, and a default instance has every number zero, every bool false and every array null.
 */
namespace AdvancedSurfaceTools
{
  /// <summary>
  /// Same fields, in the same order, as FillSample. In a default instance HasCurvature is false and
  /// L, M and N are zero until something sets them.
  /// </summary>
  public struct AfsSample
  {
    public Vec3 Point;
    public Vec3 Tangent;
    public Vec3 Inward;
    public double L;
    public double M;
    public double N;
    public bool HasCurvature;
  }

  public struct BodyPlacement
  {
    public Vec3 Origin;
    public Vec3 Axis;
    public Vec3 X;
    public double Scale;
    public double Skirt;
    /// <summary>
    /// In a default BodyPlacement, Body is BodyType.None, that enum's zero member.
    /// </summary>
    public BodyType Body;
  }

  public struct FillSample
  {
    public Vec3 Point;
    public Vec3 Tangent;
    public Vec3 Inward;
    public double L;
    public double M;
    public double N;
    public bool HasCurvature;
  }

  public struct GenPoint
  {
    public Vec2 P;
    public double Scale;
    public double Angle;
  }

  public struct JoinSample
  {
    public Vec3 Point;
    public Vec3 Normal;
    public Vec3 IntoA;
    public Vec3 IntoB;
    public double Gap;
    public double AngleDeg;
    public double KA;
    public double KB;
    public double Scale;
    public bool HasCurvature;
  }

  public struct ModelPoint
  {
    public Vec3 P;
    public Vec3 N;
    public double Curvature;
    public double EdgeDistance;
  }

  public struct OutlineSite
  {
    public Vec2 Centre;
    public double Spacing;
    /// <summary>
    /// An array, so copying an OutlineSite copies only the reference and both copies share one
    /// Cell. It is null until assigned.
    /// </summary>
    public Vec2[] Cell;
  }

  public struct PathPoint
  {
    public int Chain;
    public double S;
    public double T;
    public int Piece;
    public int Item;
    public double TE;
    public Vec3 Position;
    public Vec3 Tangent;
    public bool AtJoint;
    public double Miter;
    public double Scale;
    public double Rotation;
    public double NormalOffset;
    public double InwardOffset;
  }

  public struct PullTri
  {
    public Vec3 A;
    public Vec3 B;
    public Vec3 C;
    public Vec3 Middle;
    public Vec3 Normal;
    public int Face;
    public Vec2 Map;
  }

  public struct ReliefSample
  {
    public double Slope;
    public double Height;
    public double SlopeChange;
  }

  public struct RunShape
  {
    public RunKind Kind;
    public Vec2 Centre;
    public double Radius;
    public bool CounterClockwise;
    public double Sweep;
  }

  public struct SurfaceFrame
  {
    public Vec3 Origin;
    public Vec3 Normal;
    public Vec3 X;
  }

  /// <summary>
  /// Both out values must be assigned before the method returns, even when it returns false.
  /// </summary>
  public delegate bool SurfaceProjector(Vec3 p, out Vec3 onSurface, out Vec3 normal);
}
