/*
 * Stand-in for the Navisworks API (see Api.cs): the active view. It projects through the current
 * viewpoint with a plain pinhole (or orthographic) camera, draws the visible item boxes as a plain
 * image, picks the nearest item box under a pixel, and keeps the clipping state as the JSON string
 * it is given ({"Type":"ClipPlaneSet",...}).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Web.Script.Serialization;

namespace Autodesk.Navisworks.Api
{
    public sealed class View
    {
        private readonly Document _document;
        private string _clipping = string.Empty;

        internal View(Document document) { _document = document; }

        public int Width { get; set; } = 1280;
        public int Height { get; set; } = 720;

        public string GetClippingPlanes() { return _clipping; }

        /// <summary>Accepts an empty string or a ClipPlaneSet JSON object; refuses anything else.</summary>
        public bool TrySetClippingPlanes(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) { _clipping = string.Empty; return true; }
            try
            {
                var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                if (value == null || !value.TryGetValue("Type", out var type) || !Equals(type, "ClipPlaneSet")) return false;
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            _clipping = json;
            return true;
        }

        /// <summary>The stand-in draws on GenerateImage only.</summary>
        public void RequestDelayedRedraw(ViewRedrawRequests requests) { }

        /// <summary>Screen position (pixels, Y down) of a model point, or null behind the camera.</summary>
        public Point2D ProjectPoint(Point3D point, bool clampToView, bool includeDepth)
        {
            // clampToView and includeDepth have no effect in this stub, so a point outside the
            // view gives pixels beyond 0..Width or 0..Height; in Navisworks clampToView keeps the
            // result inside the view.
            var p = Camera.ToScreen(_document.CurrentViewpoint.Value, Width, Height, new[] { point.X, point.Y, point.Z });
            return p == null ? null : new Point2D(p[0], p[1]);
        }

        /// <summary>The nearest visible item box under the pixel, with the hit point.</summary>
        public PickItemResult PickItemFromPoint(int x, int y, int radius, bool ignoreHidden, PickPrimitives primitives)
        {
            // radius and primitives have no effect in this stub: one ray through the pixel is
            // tested against item bounding boxes, whereas Navisworks searches the given pixel
            // radius for item geometry of the chosen primitive kinds.
            Camera.Ray(_document.CurrentViewpoint.Value, Width, Height, x, y, out var origin, out var direction);
            PickItemResult best = null;
            var bestDistance = double.MaxValue;
            foreach (var item in BoxedItems())
            {
                if (ignoreHidden && item.Hidden) continue;
                var t = Camera.HitBox(origin, direction, item.Box);
                if (t < 0 || t >= bestDistance) continue;
                bestDistance = t;
                best = new PickItemResult
                {
                    ModelItem = item,
                    Point = new Point3D(origin[0] + direction[0] * t, origin[1] + direction[1] * t, origin[2] + direction[2] * t)
                };
            }
            return best;
        }

        /// <summary>A plain picture: a background and the outline of every visible item box.</summary>
        public Bitmap GenerateImage(ImageGenerationStyle style, int width, int height, bool useViewAspect)
        {
            // style and useViewAspect change nothing in this stub, which always projects onto the
            // full width and height it is given; in Navisworks they choose the rendering style and
            // whether the view's aspect ratio is kept.
            var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.FromArgb(236, 240, 242));
                var viewpoint = _document.CurrentViewpoint.Value;
                foreach (var item in BoxedItems().Where(item => !item.Hidden))
                {
                    var color = item.OverrideColor == null
                        ? System.Drawing.Color.FromArgb(40, 80, 90)
                        : System.Drawing.Color.FromArgb((int)(item.OverrideColor.R * 255), (int)(item.OverrideColor.G * 255), (int)(item.OverrideColor.B * 255));
                    using (var pen = new Pen(color, 2))
                    {
                        foreach (var edge in Camera.BoxEdges(item.Box))
                        {
                            var a = Camera.ToScreen(viewpoint, width, height, edge[0]);
                            var b = Camera.ToScreen(viewpoint, width, height, edge[1]);
                            if (a == null || b == null) continue;
                            graphics.DrawLine(pen, (float)a[0], (float)a[1], (float)b[0], (float)b[1]);
                        }
                    }
                }
            }
            return bitmap;
        }

        private IEnumerable<ModelItem> BoxedItems()
        {
            return _document.Models.SelectMany(model => model.RootItem.DescendantsAndSelf).Where(item => item.Box != null);
        }
    }

    /// <summary>Plain camera maths shared by Viewpoint and View.</summary>
    internal static class Camera
    {
        internal static double Dot(double[] a, double[] b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
        internal static double Length(double[] a) { return Math.Sqrt(Dot(a, a)); }
        internal static double[] Cross(double[] a, double[] b) { return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] }; }

        internal static double[] Normalize(double[] a)
        {
            var length = Length(a);
            return length < 1e-12 ? new double[] { 0, 0, 0 } : new[] { a[0] / length, a[1] / length, a[2] / length };
        }

        /// <summary>Any unit vector orthogonal to a.</summary>
        internal static double[] Any(double[] a)
        {
            var other = Math.Abs(a[0]) < 0.9 ? new double[] { 1, 0, 0 } : new double[] { 0, 1, 0 };
            return Normalize(Cross(a, other));
        }

        internal static double[] Rotate(Rotation3D q, double vx, double vy, double vz)
        {
            double x = q.A, y = q.B, z = q.C, w = q.D;
            // v' = v + 2w(q×v) + 2 q×(q×v)
            var tx = 2 * (y * vz - z * vy);
            var ty = 2 * (z * vx - x * vz);
            var tz = 2 * (x * vy - y * vx);
            return new[] { vx + w * tx + (y * tz - z * ty), vy + w * ty + (z * tx - x * tz), vz + w * tz + (x * ty - y * tx) };
        }

        /// <summary>Quaternion of the rotation whose matrix columns are x, y, z.</summary>
        internal static Rotation3D FromBasis(double[] x, double[] y, double[] z)
        {
            double m00 = x[0], m11 = y[1], m22 = z[2];
            double trace = m00 + m11 + m22;
            double a, b, c, d;
            if (trace > 0)
            {
                var s = Math.Sqrt(trace + 1) * 2;
                d = 0.25 * s; a = (y[2] - z[1]) / s; b = (z[0] - x[2]) / s; c = (x[1] - y[0]) / s;
            }
            else if (m00 > m11 && m00 > m22)
            {
                var s = Math.Sqrt(1 + m00 - m11 - m22) * 2;
                d = (y[2] - z[1]) / s; a = 0.25 * s; b = (y[0] + x[1]) / s; c = (z[0] + x[2]) / s;
            }
            else if (m11 > m22)
            {
                var s = Math.Sqrt(1 + m11 - m00 - m22) * 2;
                d = (z[0] - x[2]) / s; a = (y[0] + x[1]) / s; b = 0.25 * s; c = (z[1] + y[2]) / s;
            }
            else
            {
                var s = Math.Sqrt(1 + m22 - m00 - m11) * 2;
                d = (x[1] - y[0]) / s; a = (z[0] + x[2]) / s; b = (z[1] + y[2]) / s; c = 0.25 * s;
            }
            return new Rotation3D(a, b, c, d);
        }

        /// <summary>Pixels (Y down) of a model point; null when it lies behind a perspective camera.</summary>
        internal static double[] ToScreen(Viewpoint viewpoint, int width, int height, double[] point)
        {
            var right = Rotate(viewpoint.Rotation, 1, 0, 0);
            var up = Rotate(viewpoint.Rotation, 0, 1, 0);
            var forward = Rotate(viewpoint.Rotation, 0, 0, -1);
            var d = new[] { point[0] - viewpoint.Position.X, point[1] - viewpoint.Position.Y, point[2] - viewpoint.Position.Z };
            double cx = Dot(d, right), cy = Dot(d, up), cz = Dot(d, forward);
            double scale;
            if (viewpoint.Projection == ViewpointProjection.Orthographic)
            {
                scale = height / Math.Max(viewpoint.HeightField, 1e-9);
            }
            else
            {
                if (cz <= 1e-9) return null;
                scale = height / 2.0 / Math.Tan(viewpoint.HeightField / 2) / cz;
            }
            return new[] { width / 2.0 + cx * scale, height / 2.0 - cy * scale };
        }

        /// <summary>The ray through a pixel, inverse of ToScreen.</summary>
        internal static void Ray(Viewpoint viewpoint, int width, int height, int x, int y, out double[] origin, out double[] direction)
        {
            var right = Rotate(viewpoint.Rotation, 1, 0, 0);
            var up = Rotate(viewpoint.Rotation, 0, 1, 0);
            var forward = Rotate(viewpoint.Rotation, 0, 0, -1);
            double sx = x - width / 2.0, sy = height / 2.0 - y;
            var position = new[] { viewpoint.Position.X, viewpoint.Position.Y, viewpoint.Position.Z };
            if (viewpoint.Projection == ViewpointProjection.Orthographic)
            {
                var unitsPerPixel = viewpoint.HeightField / height;
                origin = new double[3];
                for (var i = 0; i < 3; i++) origin[i] = position[i] + right[i] * sx * unitsPerPixel + up[i] * sy * unitsPerPixel;
                direction = forward;
                return;
            }
            var focal = height / 2.0 / Math.Tan(viewpoint.HeightField / 2);
            origin = position;
            direction = Normalize(new[]
            {
                forward[0] * focal + right[0] * sx + up[0] * sy,
                forward[1] * focal + right[1] * sx + up[1] * sy,
                forward[2] * focal + right[2] * sx + up[2] * sy
            });
        }

        /// <summary>Distance along the ray to the box (slab test), or -1 when missed.</summary>
        internal static double HitBox(double[] origin, double[] direction, BoundingBox3D box)
        {
            var min = new[] { box.Min.X, box.Min.Y, box.Min.Z };
            var max = new[] { box.Max.X, box.Max.Y, box.Max.Z };
            double near = double.MinValue, far = double.MaxValue;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-12)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return -1;
                    continue;
                }
                var t1 = (min[i] - origin[i]) / direction[i];
                var t2 = (max[i] - origin[i]) / direction[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
            }
            if (near > far || far < 0) return -1;
            return near < 0 ? 0 : near;
        }

        internal static IEnumerable<double[][]> BoxEdges(BoundingBox3D box)
        {
            var corners = new List<double[]>();
            for (var i = 0; i < 8; i++)
            {
                corners.Add(new[] { (i & 1) == 0 ? box.Min.X : box.Max.X, (i & 2) == 0 ? box.Min.Y : box.Max.Y, (i & 4) == 0 ? box.Min.Z : box.Max.Z });
            }
            for (var i = 0; i < 8; i++)
            {
                for (var bit = 1; bit < 8; bit <<= 1)
                {
                    if ((i & bit) == 0) yield return new[] { corners[i], corners[i | bit] };
                }
            }
        }
    }
}
