/*
 * Stand-in for the Revit API (Autodesk.Revit.DB, .UI, .Attributes, .DB.Events, .UI.Events,
 * .ApplicationServices, .Creation, .DB.Structure), written from the LANRILOR add-in's calls so its
 * code builds and runs without Revit. It holds plain state only: documents and their elements,
 * views with their orientation and section box, transactions that commit, an image export that
 * writes a blank PNG. Nothing is rendered and no Revit behaviour beyond that is reproduced.
 * This file: points, transforms, boxes, ids and the geometry the marker is built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Provides immutable points and transforms with an inverse. Ids compare by value, and curves
    /// and solids are reduced to the points that bound them, which Bounds turns into an
    /// axis-aligned box.
    /// </summary>
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public XYZ Add(XYZ other) => new XYZ(X + other.X, Y + other.Y, Z + other.Z);
        public XYZ Subtract(XYZ other) => new XYZ(X - other.X, Y - other.Y, Z - other.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var length = GetLength(); return length == 0 ? Zero : Multiply(1 / length); }
        public double DotProduct(XYZ other) => X * other.X + Y * other.Y + Z * other.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public double DistanceTo(XYZ other) => Subtract(other).GetLength();
        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator *(XYZ a, double value) => a.Multiply(value);
        public override string ToString() => "(" + X + ", " + Y + ", " + Z + ")";
    }

    public class Transform
    {
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

        public Transform Inverse
        {
            get
            {
                // Rows of the inverse are the cross products of the columns over the determinant.
                var determinant = BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
                var r0 = BasisY.CrossProduct(BasisZ) * (1 / determinant);
                var r1 = BasisZ.CrossProduct(BasisX) * (1 / determinant);
                var r2 = BasisX.CrossProduct(BasisY) * (1 / determinant);
                var inverse = new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X),
                    BasisY = new XYZ(r0.Y, r1.Y, r2.Y),
                    BasisZ = new XYZ(r0.Z, r1.Z, r2.Z)
                };
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public class ElementId
    {
        public ElementId(long value) { Value = value; }
        public static ElementId InvalidElementId => new ElementId(-1);
        public long Value { get; }
        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => ReferenceEquals(a, b) || (a is not null && a.Equals(b));
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }

    public abstract class GeometryObject
    {
        // Points that bound the object; the stand-in keeps no other geometry.
        internal abstract IEnumerable<XYZ> Points { get; }
    }

    public abstract class Curve : GeometryObject
    {
        internal XYZ[] Ends { get; set; }
        internal override IEnumerable<XYZ> Points => Ends;
    }

    public class Line : Curve
    {
        public static Line CreateBound(XYZ start, XYZ end) => new Line { Ends = new[] { start, end } };
    }

    public class Arc : Curve
    {
        /// <summary>
        /// Only the two ends and the point on the arc are kept, so bounds taken from them can miss
        /// the arc's bulge, unlike a Revit arc.
        /// </summary>
        public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc) => new Arc { Ends = new[] { end0, end1, pointOnArc } };
    }

    public class CurveLoop
    {
        internal List<Curve> Curves { get; } = new List<Curve>();
        public void Append(Curve curve) => Curves.Add(curve);
    }

    public class Solid : GeometryObject
    {
        internal List<XYZ> Corners { get; set; } = new List<XYZ>();
        internal override IEnumerable<XYZ> Points => Corners;
    }

    public class SolidOptions
    {
        public SolidOptions(ElementId materialId, ElementId graphicsStyleId) { MaterialId = materialId; GraphicsStyleId = graphicsStyleId; }
        public ElementId MaterialId { get; }
        public ElementId GraphicsStyleId { get; }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>
        /// Only the profile points and their copies shifted along the extrusion are kept, and the
        /// options are ignored, unlike Revit, which builds a true solid with faces, edges and
        /// volume.
        /// </summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDirection, double extrusionDistance, SolidOptions options)
        {
            var profile = profileLoops.SelectMany(loop => loop.Curves).SelectMany(curve => curve.Points).ToList();
            var offset = extrusionDirection.Normalize() * extrusionDistance;
            return new Solid { Corners = profile.Concat(profile.Select(point => point + offset)).ToList() };
        }
    }

    internal static class Bounds
    {
        internal static BoundingBoxXYZ Of(IEnumerable<XYZ> points)
        {
            var list = points.ToList();
            if (list.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z)),
                Max = new XYZ(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z))
            };
        }
    }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}
