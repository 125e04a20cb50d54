/*
 * Plan calibration: three anchors pair a model point (x, y in metres) with a position on the plan
 * image (u, v from 0 to 1, v downwards). PlanCalibration projects model points through Core's
 * LanrilorReportPlans.Project, the same maths the report uses. PlanVisualTransform turns the
 * overlay placement chosen on screen into those anchors.
 */
using System;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class PlanVisualAnchor
    {
        public double x { get; set; }
        public double y { get; set; }
        public double u { get; set; }
        public double v { get; set; }
    }

    internal sealed class PlanCalibration
    {
        private const string Level = "calage";
        private readonly LanrilorReportPlan _plan;

        private PlanCalibration(LanrilorReportPlan plan)
        {
            _plan = plan;
        }

        /// <summary>
        /// Throws ArgumentException when the anchors cannot calibrate a plan: collinear model
        /// points, a flat image triangle, or an image position outside 0..1.
        /// </summary>
        internal static PlanCalibration Create(double x1, double y1, double u1, double v1, double x2, double y2, double u2, double v2, double x3, double y3, double u3, double v3)
        {
            var calibration = new PlanCalibration(new LanrilorReportPlan
            {
                Level = Level,
                Anchors = new[]
                {
                    new LanrilorReportPlanAnchor { X = x1, Y = y1, U = u1, V = v1 },
                    new LanrilorReportPlanAnchor { X = x2, Y = y2, U = u2, V = v2 },
                    new LanrilorReportPlanAnchor { X = x3, Y = y3, U = u3, V = v3 }
                }
            });
            // The first anchor projects onto itself whenever the three anchors are usable.
            if (!calibration.TryProject(x1, y1, out _, out _))
                throw new ArgumentException("Les trois points de calage ne définissent pas un plan exploitable.");
            return calibration;
        }

        /// <summary>False when the model point falls outside the plan image.</summary>
        internal bool TryProject(double x, double y, out double u, out double v)
        {
            var point = LanrilorReportPlans.Project(_plan, new BcfPlanLocation { Frame = "navisworks-world-metres", Level = Level, X = x, Y = y, Z = 0 });
            u = point?.X ?? double.NaN;
            v = point?.Y ?? double.NaN;
            return point.HasValue;
        }
    }

    internal static class PlanVisualTransform
    {
        /// <summary>
        /// The model points under the image's top-left, top-right and bottom-left corners. The
        /// screen maps a model point (X, Y) to origin + (X - mx)·xAxis + (Y - my)·yAxis in pixels;
        /// the image is drawn from (left, top), turned by angle degrees and width × height pixels
        /// large. Each corner's pixel position is taken back to the model by inverting that map.
        /// </summary>
        internal static PlanVisualAnchor[] Anchors(double mx, double my, double originX, double originY,
            double xAxisX, double xAxisY, double yAxisX, double yAxisY,
            double left, double top, double width, double height, double angle)
        {
            double det = xAxisX * yAxisY - xAxisY * yAxisX;
            if (Math.Abs(det) < 1e-12 || width <= 0 || height <= 0)
                throw new InvalidOperationException("Projection maquette indisponible.");
            double radians = angle * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
            Func<double, double, double, double, PlanVisualAnchor> anchor = (sx, sy, u, v) =>
            {
                double dx = sx - originX, dy = sy - originY;
                return new PlanVisualAnchor
                {
                    x = mx + (dx * yAxisY - dy * yAxisX) / det,
                    y = my + (xAxisX * dy - xAxisY * dx) / det,
                    u = u,
                    v = v
                };
            };
            return new[]
            {
                anchor(left, top, 0, 0),
                anchor(left + width * cos, top + width * sin, 1, 0),
                anchor(left - height * sin, top + height * cos, 0, 1)
            };
        }
    }
}
