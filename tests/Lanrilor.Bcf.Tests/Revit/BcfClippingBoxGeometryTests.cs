/*
 * Round-trips an oriented clipping box through BcfClippingBoxGeometry: FromBox turns a box rotated
 * 0.5 rad about Z into planes, and TryFitBox fits those planes back onto a wider box with the same
 * axes. A full set of planes must restore the original extents, a partial set moves only the
 * matching sides, and an added oblique plane makes the fit fail.
 */
using System;
using System.Linq;
using Lanrilor.Bcf.Core;
using Xunit;

namespace Lanrilor.Bcf.Tests.Revit
{
    public class BcfClippingBoxGeometryTests
    {
        private static BcfOrientedBox RotatedBox(double minX, double maxX)
        {
            // AxisX and AxisY are world X and Y rotated 0.5 rad about Z; Min and Max are given in
            // that local frame.
            double c = Math.Cos(0.5), s = Math.Sin(0.5);
            return new BcfOrientedBox
            {
                Origin = new BcfPoint3 { X = 10, Y = -4, Z = 2 },
                AxisX = new BcfPoint3 { X = c, Y = s },
                AxisY = new BcfPoint3 { X = -s, Y = c },
                AxisZ = new BcfPoint3 { Z = 1 },
                Min = new BcfPoint3 { X = minX, Y = -2, Z = 0 },
                Max = new BcfPoint3 { X = maxX, Y = 3, Z = 4 }
            };
        }

        [Fact]
        public void BoxSurvivesPlanesAndObliquePlaneIsRefused()
        {
            var planes = BcfClippingBoxGeometry.FromBox(RotatedBox(-1, 5));
            Assert.Equal(6, planes.Count);

            Assert.True(BcfClippingBoxGeometry.TryFitBox(planes, RotatedBox(-50, 50), out var fitted, 0.985));
            // Rounding to 9 decimals absorbs the floating error that the sine and cosine axes
            // introduce.
            Assert.Equal(new[] { -1.0, -2, 0, 5, 3, 4 },
                new[] { fitted.Min.X, fitted.Min.Y, fitted.Min.Z, fitted.Max.X, fitted.Max.Y, fitted.Max.Z }.Select(v => Math.Round(v, 9)));

            // Only the top plane: the other sides keep the initial bounds.
            Assert.True(BcfClippingBoxGeometry.TryFitBox(planes.Where(p => p.DirectionZ > 0.5), RotatedBox(-50, 50), out fitted, 0.985));
            Assert.Equal(4, fitted.Max.Z, 9);
            Assert.Equal(-50, fitted.Min.X, 9);

            planes.Add(new BcfClippingPlane { DirectionX = 1, DirectionY = 1, DirectionZ = 1 });
            Assert.False(BcfClippingBoxGeometry.TryFitBox(planes, RotatedBox(-50, 50), out fitted, 0.985));
        }
    }
}
