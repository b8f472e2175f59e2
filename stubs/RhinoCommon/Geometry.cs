// Stand-in for RhinoCommon's Rhino.Geometry: the value types that the IronPython plug-in
// gives len() and indexing in Python, with the constructors a script makes them with.
namespace Rhino.Geometry
{
  public record struct Point2d(double X, double Y);
  public record struct Point2f(float X, float Y);
  public record struct Point3d(double X, double Y, double Z);
  public record struct Point3f(float X, float Y, float Z);
  public record struct Point4d(double X, double Y, double Z, double W);
  public record struct Vector2d(double X, double Y);
  public record struct Vector2f(float X, float Y);
  public record struct Vector3d(double X, double Y, double Z);
  public record struct Vector3f(float X, float Y, float Z);
  public record struct Interval(double T0, double T1);
  public record struct Line(Point3d From, Point3d To);

  public record struct Plane(Point3d Origin, Vector3d XAxis, Vector3d YAxis, Vector3d ZAxis)
  {
    /// <summary>A plane through origin; its z-axis is xDirection x yDirection.</summary>
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
      : this(origin, xDirection, yDirection, new Vector3d(
          xDirection.Y * yDirection.Z - xDirection.Z * yDirection.Y,
          xDirection.Z * yDirection.X - xDirection.X * yDirection.Z,
          xDirection.X * yDirection.Y - xDirection.Y * yDirection.X))
    {
    }
  }
}
