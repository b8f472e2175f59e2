/*
 * Lets IronPython code index and take len() of RhinoCommon geometry values and
 * System.Drawing.Color by registering extension types through assembly attributes. IterExtension
 * supplies __getitem__ for Plane, Color and Line, and LengthExtension supplies a fixed __len__ for
 * each listed type. For Plane, Color and Line the length equals the number of indexes __getitem__
 * accepts: 4, 4 and 2. The point and vector types get only __len__ here, so indexing them is not
 * provided by these classes.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using Microsoft.Scripting.Runtime;
using Rhino.Geometry;

// Python obj[i] and len(obj) on these types
[assembly: ExtensionType(typeof(Plane), typeof(IterExtension))]
[assembly: ExtensionType(typeof(Color), typeof(IterExtension))]
[assembly: ExtensionType(typeof(Line), typeof(IterExtension))]
[assembly: ExtensionType(typeof(Point2d), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Point2f), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Point3d), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Point3f), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Point4d), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Vector2d), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Vector2f), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Vector3d), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Vector3f), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Plane), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Color), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Interval), typeof(LengthExtension))]
[assembly: ExtensionType(typeof(Line), typeof(LengthExtension))]

/// <summary>
/// Provides additional functionality for doing iterator and len methods on the Rhino Common.
/// </summary>
public class IterExtension
{
  /// <summary>
  /// Index 0 yields the origin and 1 to 3 the X, Y and Z axes. Any other index, including a
  /// negative one such as -1, raises IndexOutOfRangeException instead of counting from the end.
  /// </summary>
  [SpecialName, ImplicitConversionMethod]
  public static object __getitem__(Plane pl, int index)
  {
    if (index == 0)
      return pl.Origin;
    else if (1 == index)
      return pl.XAxis;
    else if (2 == index)
      return pl.YAxis;
    else if (3 == index)
      return pl.ZAxis;
    else
      throw new IndexOutOfRangeException("Index cannot be negative or larger than 3.");
  }

  /// <summary>
  /// Indexes 0 to 3 yield R, G, B, A in that order, so alpha comes last. Each is the channel byte
  /// boxed as object.
  /// </summary>
  [SpecialName, ImplicitConversionMethod]
  public static object __getitem__(Color col, int index)
  {
    if (index == 0)
      return col.R;
    else if (1 == index)
      return col.G;
    else if (2 == index)
      return col.B;
    else if (3 == index)
      return col.A;
    else
      throw new IndexOutOfRangeException("Index cannot be negative or larger than 3.");
  }

  /// <summary>
  /// Index 0 is the start point From and 1 is the end point To. Any other value throws.
  /// </summary>
  [SpecialName, ImplicitConversionMethod]
  public static object __getitem__(Line line, int index)
  {
    if (index == 0)
      return line.From;
    else if (1 == index)
      return line.To;
    else
      throw new IndexOutOfRangeException("Index cannot be negative or larger than 1.");
  }
}

/// <summary>
/// Provides additional functionality for doing len methods on the Rhino Common.
/// </summary>
public class LengthExtension
{
  /// <summary>
  /// Each __len__ returns a constant component count and never reads its argument. Point2d gives 2
  /// for X and Y.
  /// </summary>
  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Point2d pt)
  {
    return 2;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Point2f pt)
  {
    return 2;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Point3d pt)
  {
    return 3;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Point3f pt)
  {
    return 3;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Point4d pt)
  {
    // Point4d counts four coordinates, the weight included.
    return 4;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Vector2d vector)
  {
    return 2;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Vector2f vector)
  {
    return 2;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Vector3d vector)
  {
    return 3;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Vector3f vector)
  {
    return 3;
  }

  /// <summary>
  /// Four, matching the origin plus three axes that __getitem__ returns for indexes 0 to 3.
  /// </summary>
  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Plane plane)
  {
    return 4;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Color col)
  {
    return 4;
  }

  /// <summary>
  /// Two, for the interval's two ends. No __getitem__ is registered for Interval, so only len()
  /// works on it.
  /// </summary>
  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Interval interval)
  {
    return 2;
  }

  [SpecialName, ImplicitConversionMethod]
  public static int __len__(Line line)
  {
    return 2;
  }
}
