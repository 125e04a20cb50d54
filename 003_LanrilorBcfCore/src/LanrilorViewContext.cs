/*
 * Classifies a viewpoint into a context string by a fixed precedence, and decides whether a
 * topic's viewpoint can be applied in a given host. TopicKind reduces that string to two or three
 * dimensions. CanApplyIn combines it with the topic's labels, read through LanrilorTopicContext.
 */
using System;

namespace Lanrilor.Bcf.Core
{
    public static class LanrilorViewContext
    {
        /// <summary>
        /// Precedence: a null viewpoint gives empty, snapshot-only gives document2d, and an
        /// explicit ContextKind is returned lowercased as given. Camera text naming the 2D host
        /// gives the 2D-host context, a 2D flag gives model2d, and anything else gives model3d.
        /// </summary>
        public static string Get(BcfViewpoint viewpoint)
        {
            if (viewpoint == null)
            {
                return string.Empty;
            }
            if (viewpoint.SnapshotOnly)
            {
                return "document2d";
            }
            if (!string.IsNullOrWhiteSpace(viewpoint.ContextKind))
            {
                return viewpoint.ContextKind.ToLowerInvariant();
            }
            string camera = viewpoint.CameraJson ?? string.Empty;
            if (camera.IndexOf("autocad", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "autocad2d";
            }
            // The flags are matched as exact text with no space after the colon, so differently
            // spaced camera text falls through to model3d.
            if (camera.IndexOf("\"isNative2D\":true",
                    StringComparison.OrdinalIgnoreCase) >= 0
                || camera.IndexOf("\"isModel2D\":true",
                    StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "model2d";
            }
            return "model3d";
        }

        public static LanrilorTopicContextKind TopicKind(BcfViewpoint viewpoint)
        {
            // Any context ending in "2d" counts as 2D. The empty string from a null viewpoint
            // counts as 3D.
            return Get(viewpoint).EndsWith("2d", StringComparison.OrdinalIgnoreCase)
                ? LanrilorTopicContextKind.TwoDimensional
                : LanrilorTopicContextKind.ThreeDimensional;
        }

        public static bool CanApplyIn(BcfTopic topic, BcfViewpoint viewpoint,
            LanrilorHostKind host)
        {
            if (topic == null || viewpoint == null)
            {
                return false;
            }
            string context = Get(viewpoint);
            if (context == "document2d")
            {
                return false;
            }
            if (context == "autocad2d")
            {
                return host == LanrilorHostKind.AutoCad2D;
            }
            // In the 2D host, other contexts apply only when no explicit kind is set and the topic
            // itself is labelled 2D.
            if (host == LanrilorHostKind.AutoCad2D)
            {
                return string.IsNullOrWhiteSpace(viewpoint.ContextKind)
                    && LanrilorTopicContext.Get(topic)
                        == LanrilorTopicContextKind.TwoDimensional;
            }
            // Every other host accepts only the four known contexts, so an explicit kind such as
            // "sheet" is refused.
            return context == "model2d" || context == "model3d"
                || context == "2d" || context == "3d";
        }
    }
}
