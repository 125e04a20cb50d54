/*
 * Places numbered issue markers on a plan preview image and returns the results as PNG data URIs
 * or inline SVG. Project maps a topic's model X/Y onto normalized 0..1 image coordinates through
 * the plan's three anchors. LayoutMarkers turns those coordinates into pixel positions and moves
 * markers apart when they overlap. Overview and LinkedOverview both draw from that layout, and
 * Excerpt crops a 4:3 view around a single topic.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanrilor.Bcf.Core
{
    public static class LanrilorReportPlans
    {
        /// <summary>
        /// Strips a leading "niveau" and all whitespace, then upper-cases, so " Niveau  r+1 " and
        /// "R+1" compare equal; null gives "".
        /// </summary>
        public static string LevelKey(string value)
        {
            return Regex.Replace(Regex.Replace((value ?? "").Trim(), "^niveau\\s+", "", RegexOptions.IgnoreCase), "\\s+", "").ToUpperInvariant();
        }

        /// <summary>
        /// A non-blank plan-location level wins over Zone; with neither, the result is "".
        /// </summary>
        public static string TopicLevel(BcfTopic topic)
        {
            if (!string.IsNullOrWhiteSpace(topic?.PlanLocation?.Level)) return topic.PlanLocation.Level;
            return topic?.Zone ?? "";
        }

        /// <summary>
        /// Returns null unless the frame string matches, the level keys are equal and there are
        /// exactly three anchors; a null Anchors array also fails the length test.
        /// </summary>
        public static PointF? Project(LanrilorReportPlan plan, BcfPlanLocation location)
        {
            if (plan == null || location == null || location.Frame != "navisworks-world-metres"
                || LevelKey(plan.Level) != LevelKey(location.Level) || plan.Anchors?.Length != 3) return null;
            var a = plan.Anchors[0];
            var b = plan.Anchors[1];
            var c = plan.Anchors[2];
            if (a == null || b == null || c == null) return null;
            // Every anchor's U and V must already lie within 0..1, and all coordinates must be
            // finite.
            if (plan.Anchors.Any(p => !Finite(p.X) || !Finite(p.Y) || !Finite(p.U) || !Finite(p.V) || p.U < 0 || p.U > 1 || p.V < 0 || p.V > 1)
                || !Finite(location.X) || !Finite(location.Y) || !Finite(location.Z)) return null;

            var x1 = b.X - a.X;
            var y1 = b.Y - a.Y;
            var x2 = c.X - a.X;
            var y2 = c.Y - a.Y;
            // det is the cross product of the two model-space anchor edges.
            var det = x1 * y2 - y1 * x2;
            var scale = Math.Sqrt(x1 * x1 + y1 * y1) * Math.Sqrt(x2 * x2 + y2 * y2);
            // Dividing det by the product of the edge lengths gives the sine of the angle between
            // them, so near-collinear anchors are rejected whatever their scale; the second test
            // rejects a degenerate triangle in image space.
            if (scale == 0 || Math.Abs(det) <= scale * 0.000001 || Math.Abs((b.U - a.U) * (c.V - a.V) - (b.V - a.V) * (c.U - a.U)) <= 0.0000000001) return null;
            var dx = location.X - a.X;
            var dy = location.Y - a.Y;
            // Cramer's rule gives alpha and beta, the location's weights along edges AB and AC.
            // Example: anchors (0,0)->(0,0), (10,0)->(1,0), (0,10)->(0,1) and location (5,2) give
            // det=100, alpha=0.5, beta=0.2, so u=0.5 and v=0.2.
            var alpha = (dx * y2 - dy * x2) / det;
            var beta = (x1 * dy - y1 * dx) / det;
            var u = a.U + alpha * (b.U - a.U) + beta * (c.U - a.U);
            var v = a.V + alpha * (b.V - a.V) + beta * (c.V - a.V);
            // A point that maps outside the image returns null rather than being clamped.
            return !double.IsNaN(u) && !double.IsInfinity(u) && !double.IsNaN(v) && !double.IsInfinity(v) && u >= 0 && u <= 1 && v >= 0 && v <= 1 ? new PointF((float)u, (float)v) : (PointF?)null;
        }

        public static string Overview(LanrilorReportPlan plan, IList<BcfTopic> topics)
        {
            // The copy into a new Bitmap is the drawing surface, so the decoded source stays
            // unchanged.
            using (var input = new MemoryStream(plan.PreviewPng))
            using (var source = Image.FromStream(input))
            using (var target = new Bitmap(source, new Size(source.Width, source.Height)))
            using (var g = Graphics.FromImage(target))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Uses the same radius formula as LayoutMarkers. A 2000 px wide image gives
                // max(14, 32) = 32.
                float markerRadius = Math.Max(14, target.Width * .016F);
                var markers = LayoutMarkers(plan, topics, target.Width, target.Height);
                foreach (var item in markers)
                {
                    var topic = item.Item1;
                    var point = item.Item2;
                    var imagePoint = item.Item3;
                    // When a marker was pushed more than one radius away from its projected spot,
                    // a leader line and a small dot show where the issue really is.
                    if (Distance(point, imagePoint) > markerRadius)
                    {
                        using (var identification = new Pen(Color.FromArgb(18, 63, 69), Math.Max(2, markerRadius * .10F))) g.DrawLine(identification, point, imagePoint);
                        using (var anchor = new SolidBrush(Color.FromArgb(18, 63, 69))) g.FillEllipse(anchor, point.X - 3, point.Y - 3, 6, 6);
                    }
                    DrawMarker(g, imagePoint, markerRadius, topic.Index, false);
                }
                return Png(target);
            }
        }

        public static string LinkedOverview(LanrilorReportPlan plan, IList<BcfTopic> topics)
        {
            // The overview PNG becomes the SVG background. LayoutMarkers runs again on the same
            // image size and topic order, so each clickable circle lands exactly on its drawn
            // marker.
            var source = Overview(plan, topics);
            using (var input = new MemoryStream(plan.PreviewPng))
            using (var image = Image.FromStream(input))
            {
                float regionRadius = Math.Max(14, image.Width * .016F);
                var markup = new System.Text.StringBuilder("<svg class='planOverview' role='img' aria-label='Plan complet du périmètre' viewBox='0 0 ")
                    .Append(image.Width).Append(" ").Append(image.Height).Append("' width='").Append(image.Width).Append("' height='").Append(image.Height).Append("'><image width='")
                    .Append(image.Width).Append("' height='").Append(image.Height).Append("' href='").Append(source).Append("'/>");
                // The circles are fully transparent hit areas. Topic 7 gets the tooltip "Sujet
                // #007", and invariant culture keeps decimal points in the coordinates.
                foreach (var marker in LayoutMarkers(plan, topics, image.Width, image.Height))
                    markup.Append("<a href='#bcf-report-topic-").Append(marker.Item1.Index).Append("'><title>Sujet #").Append(marker.Item1.Index.ToString("000")).Append("</title><circle cx='")
                        .Append(marker.Item3.X.ToString(CultureInfo.InvariantCulture)).Append("' cy='").Append(marker.Item3.Y.ToString(CultureInfo.InvariantCulture)).Append("' r='")
                        .Append(regionRadius.ToString(CultureInfo.InvariantCulture)).Append("' fill='white' fill-opacity='0'/></a>");
                return markup.Append("</svg>").ToString();
            }
        }

        /// <summary>
        /// Each tuple holds the topic, its unclamped projected pixel and the final marker centre.
        /// Topics that cannot be projected are skipped, and earlier topics keep their spots.
        /// </summary>
        private static IList<Tuple<BcfTopic, PointF, PointF>> LayoutMarkers(LanrilorReportPlan plan, IList<BcfTopic> topics, int width, int height)
        {
            float radius = Math.Max(14, width * .016F);
            var assigned = new List<PointF>();
            var layout = new List<Tuple<BcfTopic, PointF, PointF>>();
            foreach (var topic in topics)
            {
                var projected = Project(plan, topic.PlanLocation);
                if (!projected.HasValue) continue;
                var point = new PointF(projected.Value.X * width, projected.Value.Y * height);
                // The start position is clamped so the whole marker circle stays inside the image.
                var target = new PointF(Math.Max(radius, Math.Min(width - radius, point.X)), Math.Max(radius, Math.Min(height - radius, point.Y)));
                // A marker collides when it is closer than 2.2 radii to any marker already placed.
                // After 100 attempts the last candidate is kept even if it still overlaps.
                for (int attempt = 0; attempt < 100 && assigned.Any(p => Distance(p, target) < radius * 2.2F); attempt++)
                {
                    // A spiral search: the angle steps by 2.4 rad and the distance grows with the
                    // square root of the attempt. With radius 14, attempt 0 tries 35 px at angle 0
                    // and attempt 1 tries 60.2 px at 2.4 rad.
                    var angle = attempt * 2.4;
                    var distance = radius * (2.5 + Math.Sqrt(attempt) * 1.8);
                    target = new PointF((float)(point.X + Math.Cos(angle) * distance), (float)(point.Y + Math.Sin(angle) * distance));
                    target.X = Math.Max(radius, Math.Min(width - radius, target.X));
                    target.Y = Math.Max(radius, Math.Min(height - radius, target.Y));
                }
                assigned.Add(target);
                layout.Add(Tuple.Create(topic, point, target));
            }
            return layout;
        }

        public static string Excerpt(LanrilorReportPlan plan, BcfTopic topic)
        {
            var point = Project(plan, topic.PlanLocation);
            if (!point.HasValue || plan.PreviewPng == null) return null;
            using (var input = new MemoryStream(plan.PreviewPng))
            using (var image = Image.FromStream(input))
            using (var target = new Bitmap(720, 540))
            using (var g = Graphics.FromImage(target))
            {
                // The view is 18% of the image width, capped so its 4:3 height never exceeds the
                // image height. A 4000x2000 image gives a 720x540 view.
                float viewWidth = Math.Min(image.Width * .18F, image.Height / (540F / 720F)), viewHeight = viewWidth * 540 / 720;
                // The view is centred on the point, then shifted to stay inside the image, so
                // issues near an edge appear off-centre.
                float x = Math.Max(0, Math.Min(image.Width - viewWidth, point.Value.X * image.Width - viewWidth / 2)), y = Math.Max(0, Math.Min(image.Height - viewHeight, point.Value.Y * image.Height - viewHeight / 2));
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawImage(image, new RectangleF(0, 0, 720, 540), new RectangleF(x, y, viewWidth, viewHeight), GraphicsUnit.Pixel);
                // The point is mapped from image pixels into the 720x540 output and drawn in the
                // active style with a fixed 14 px radius.
                DrawMarker(g, new PointF((point.Value.X * image.Width - x) * 720 / viewWidth, (point.Value.Y * image.Height - y) * 540 / viewHeight), 14, topic.Index, true);
                return Png(target);
            }
        }

        private static double Distance(PointF a, PointF b) { return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        /// <summary>
        /// The active style uses an orange fill with dark text, and the inactive style a dark fill
        /// with white text. The number's font height is 85% of the radius, in pixels.
        /// </summary>
        private static void DrawMarker(Graphics g, PointF p, float radius, int number, bool active)
        {
            using (var brush = new SolidBrush(active ? Color.FromArgb(238, 158, 17) : Color.FromArgb(18, 63, 69)))
            using (var ring = new Pen(Color.White, Math.Max(2, radius * .12F)))
            using (var text = new SolidBrush(active ? Color.FromArgb(18, 63, 69) : Color.White))
            using (var font = new Font("Arial", radius * .85F, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                var rect = new RectangleF(p.X - radius, p.Y - radius, radius * 2, radius * 2);
                g.FillEllipse(brush, rect); g.DrawEllipse(ring, rect);
                g.DrawString(number.ToString(CultureInfo.InvariantCulture), font, text, rect, format);
            }
        }

        private static string Png(Bitmap image)
        {
            // The encoded PNG is returned as a base64 data URI, which can go straight into an src
            // or href attribute.
            using (var output = new MemoryStream()) { image.Save(output, ImageFormat.Png); return "data:image/png;base64," + Convert.ToBase64String(output.ToArray()); }
        }
    }
}
