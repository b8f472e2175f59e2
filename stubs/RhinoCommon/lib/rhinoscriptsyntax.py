# Stand-in for Rhino's rhinoscriptsyntax module: a few plain functions over Rhino.Geometry.
from Rhino.Geometry import Point3d, Vector3d


def CreatePoint(x, y, z=0.0):
    """Returns a Point3d of the given coordinates."""
    return Point3d(x, y, z)


def VectorCreate(to_point, from_point):
    """Returns the vector from from_point to to_point."""
    return Vector3d(to_point.X - from_point.X, to_point.Y - from_point.Y, to_point.Z - from_point.Z)


def Distance(point1, point2):
    """Returns the distance between two points."""
    v = VectorCreate(point2, point1)
    return (v.X * v.X + v.Y * v.Y + v.Z * v.Z) ** 0.5
