/*
 * Stand-in for the AutoCAD geometry types (not AutoCAD itself): plain immutable points and
 * vectors with the maths the add-in uses.
 */
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d {
    public Point2d(double x, double y) {
        X = x;
        Y = y;
    }

    public static Point2d Origin => new(0, 0);
    public double X { get; }
    public double Y { get; }
}

public readonly struct Point3d {
    public Point3d(double x, double y, double z) {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}

public readonly struct Vector3d {
    public Vector3d(double x, double y, double z) {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    /// <summary>
    /// The unit vector of the same direction; a zero vector has none.
    /// </summary>
    public Vector3d GetNormal() {
        var length = Math.Sqrt(X * X + Y * Y + Z * Z);
        if (length == 0) throw new InvalidOperationException("Un vecteur nul n'a pas de direction.");
        return new Vector3d(X / length, Y / length, Z / length);
    }

    public Vector3d Negate() => new(-X, -Y, -Z);
}
