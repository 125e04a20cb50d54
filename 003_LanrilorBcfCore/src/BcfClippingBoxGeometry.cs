/*
 * Turns an oriented box into the six BCF clipping planes that bound it, and fits a box back from
 * clipping planes. A box is an origin, three unit axes and Min/Max given along those axes, in
 * metres. Each plane sits at the centre of one face and its direction points out of the box, to
 * the side that is cut away. Fitting keeps the initial box's origin and axes: a plane whose
 * direction lies along an axis (|cos| at or above the tolerance) sets that side's bound, the
 * tighter plane wins when two bound the same side, and a side with no plane keeps the initial
 * bound. A plane along no axis, or bounds that cross, make the fit fail.
 */
using System;
using System.Collections.Generic;

namespace Lanrilor.Bcf.Core
{
    public sealed class BcfPoint3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public sealed class BcfOrientedBox
    {
        public BcfPoint3 Origin { get; set; } = new BcfPoint3();
        public BcfPoint3 AxisX { get; set; } = new BcfPoint3 { X = 1 };
        public BcfPoint3 AxisY { get; set; } = new BcfPoint3 { Y = 1 };
        public BcfPoint3 AxisZ { get; set; } = new BcfPoint3 { Z = 1 };
        public BcfPoint3 Min { get; set; } = new BcfPoint3();
        public BcfPoint3 Max { get; set; } = new BcfPoint3();
    }

    public static class BcfClippingBoxGeometry
    {
        public static List<BcfClippingPlane> FromBox(BcfOrientedBox box)
        {
            var planes = new List<BcfClippingPlane>();
            if (box == null)
            {
                return planes;
            }
            var axes = Axes(box);
            double[] min = { box.Min.X, box.Min.Y, box.Min.Z };
            double[] max = { box.Max.X, box.Max.Y, box.Max.Z };
            for (int axis = 0; axis < 3; axis++)
            {
                // The face centre takes the middle of the two other axes, so a 2 x 4 x 6 box at the
                // origin has its +X plane at (1, 2, 3) when Min is zero.
                var centre = new double[3];
                for (int other = 0; other < 3; other++)
                {
                    centre[other] = (min[other] + max[other]) / 2.0;
                }
                centre[axis] = min[axis];
                planes.Add(Plane(box.Origin, axes, centre, axes[axis], -1.0));
                centre[axis] = max[axis];
                planes.Add(Plane(box.Origin, axes, centre, axes[axis], 1.0));
            }
            return planes;
        }

        public static bool TryFitBox(IEnumerable<BcfClippingPlane> planes, BcfOrientedBox initial,
            out BcfOrientedBox fitted, double tolerance)
        {
            fitted = null;
            if (planes == null || initial == null)
            {
                return false;
            }
            var axes = Axes(initial);
            double[] min = { initial.Min.X, initial.Min.Y, initial.Min.Z };
            double[] max = { initial.Max.X, initial.Max.Y, initial.Max.Z };
            var minSet = new bool[3];
            var maxSet = new bool[3];
            foreach (var plane in planes)
            {
                if (plane == null)
                {
                    continue;
                }
                var direction = Unit(new[] { plane.DirectionX, plane.DirectionY, plane.DirectionZ });
                if (direction == null)
                {
                    return false;
                }
                var offset = new[]
                {
                    plane.LocationX - initial.Origin.X,
                    plane.LocationY - initial.Origin.Y,
                    plane.LocationZ - initial.Origin.Z
                };
                int match = -1;
                double cosine = 0;
                for (int axis = 0; axis < 3; axis++)
                {
                    double value = Dot(direction, axes[axis]);
                    if (Math.Abs(value) >= tolerance)
                    {
                        match = axis;
                        cosine = value;
                        break;
                    }
                }
                if (match < 0)
                {
                    return false;
                }
                double position = Dot(offset, axes[match]);
                if (cosine > 0)
                {
                    max[match] = maxSet[match] ? Math.Min(max[match], position) : position;
                    maxSet[match] = true;
                }
                else
                {
                    min[match] = minSet[match] ? Math.Max(min[match], position) : position;
                    minSet[match] = true;
                }
            }
            for (int axis = 0; axis < 3; axis++)
            {
                if (!(max[axis] > min[axis]))
                {
                    return false;
                }
            }
            fitted = new BcfOrientedBox
            {
                Origin = Copy(initial.Origin),
                AxisX = Point(axes[0]),
                AxisY = Point(axes[1]),
                AxisZ = Point(axes[2]),
                Min = new BcfPoint3 { X = min[0], Y = min[1], Z = min[2] },
                Max = new BcfPoint3 { X = max[0], Y = max[1], Z = max[2] }
            };
            return true;
        }

        private static BcfClippingPlane Plane(BcfPoint3 origin, double[][] axes, double[] local, double[] axis, double sign)
        {
            var location = new[] { origin.X, origin.Y, origin.Z };
            for (int index = 0; index < 3; index++)
            {
                for (int component = 0; component < 3; component++)
                {
                    location[component] += axes[index][component] * local[index];
                }
            }
            return new BcfClippingPlane
            {
                LocationX = location[0],
                LocationY = location[1],
                LocationZ = location[2],
                DirectionX = axis[0] * sign,
                DirectionY = axis[1] * sign,
                DirectionZ = axis[2] * sign
            };
        }

        private static double[][] Axes(BcfOrientedBox box)
        {
            return new[]
            {
                Unit(Array(box.AxisX)) ?? new[] { 1.0, 0, 0 },
                Unit(Array(box.AxisY)) ?? new[] { 0, 1.0, 0 },
                Unit(Array(box.AxisZ)) ?? new[] { 0, 0, 1.0 }
            };
        }

        private static double[] Array(BcfPoint3 point)
        {
            return point == null ? new double[3] : new[] { point.X, point.Y, point.Z };
        }

        private static double[] Unit(double[] value)
        {
            double length = Math.Sqrt(Dot(value, value));
            if (double.IsNaN(length) || double.IsInfinity(length) || length < 1e-9)
            {
                return null;
            }
            return new[] { value[0] / length, value[1] / length, value[2] / length };
        }

        private static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
        }

        private static BcfPoint3 Point(double[] value)
        {
            return new BcfPoint3 { X = value[0], Y = value[1], Z = value[2] };
        }

        private static BcfPoint3 Copy(BcfPoint3 value)
        {
            return value == null ? new BcfPoint3() : new BcfPoint3 { X = value.X, Y = value.Y, Z = value.Z };
        }
    }
}
