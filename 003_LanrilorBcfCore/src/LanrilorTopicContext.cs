/*
 * Stores and reads a topic's dimension and host as tokens inside its Labels text, which is split
 * on semicolons or commas. Mark replaces those tokens, Get reads the dimension back, and
 * CanApplyIn pairs that dimension with a host kind. Consulting a topic needs only a non-null topic
 * and a defined host value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilor.Bcf.Core
{
    public static class LanrilorTopicContext
    {
        public const string Context3D = "LANRILOR_CONTEXT:3D";
        public const string Context2D = "LANRILOR_CONTEXT:2D";
        public const string HostNavisworks = "LANRILOR_HOST:NAVISWORKS";
        public const string HostRevit = "LANRILOR_HOST:REVIT";
        public const string HostAutoCad = "LANRILOR_HOST:AUTOCAD";

        public static LanrilorTopicContextKind Get(BcfTopic topic)
        {
            // Only an explicit 2D token makes a topic 2D, so a null topic, empty labels or
            // unrelated labels all read as 3D.
            return Split(topic?.Labels).Contains(Context2D,
                StringComparer.OrdinalIgnoreCase)
                ? LanrilorTopicContextKind.TwoDimensional
                : LanrilorTopicContextKind.ThreeDimensional;
        }

        public static bool IsVisibleIn(BcfTopic topic, LanrilorHostKind host)
        {
            return IsConsultableIn(topic, host);
        }

        public static bool IsConsultableIn(BcfTopic topic, LanrilorHostKind host)
        {
            // The topic's dimension is not consulted, so any topic can be consulted in every
            // defined host. An out-of-range enum value gives false.
            return topic != null && Enum.IsDefined(typeof(LanrilorHostKind), host);
        }

        public static bool CanApplyIn(BcfTopic topic, LanrilorHostKind host)
        {
            return topic != null && CanApplyIn(Get(topic), host);
        }

        public static bool CanApplyIn(LanrilorTopicContextKind context, LanrilorHostKind host)
        {
            // Both 3D host kinds accept only 3D topics, and the 2D host kind accepts only 2D
            // topics. Any other host value gives false.
            return host == LanrilorHostKind.Navisworks3D || host == LanrilorHostKind.Revit3D
                ? context == LanrilorTopicContextKind.ThreeDimensional
                : host == LanrilorHostKind.AutoCad2D
                    && context == LanrilorTopicContextKind.TwoDimensional;
        }

        public static void Mark(BcfTopic topic, LanrilorTopicContextKind context,
            LanrilorHostKind host)
        {
            if (topic == null)
            {
                throw new ArgumentNullException("topic");
            }
            // Every existing context and host token is removed first, so after marking a topic
            // carries exactly one of each.
            var tokens = Split(topic.Labels)
                .Where(value => !value.StartsWith("LANRILOR_CONTEXT:",
                    StringComparison.OrdinalIgnoreCase))
                .Where(value => !value.StartsWith("LANRILOR_HOST:",
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            tokens.Add(context == LanrilorTopicContextKind.TwoDimensional
                ? Context2D : Context3D);
            tokens.Add(HostLabel(host));
            // Tokens are rejoined with ";" and duplicates are dropped ignoring case, keeping the
            // first. For example, "A, B,a" marked 2D becomes "A;B;LANRILOR_CONTEXT:2D" followed by
            // the host token.
            topic.Labels = string.Join(";", tokens.Distinct(
                StringComparer.OrdinalIgnoreCase));
        }

        private static string HostLabel(LanrilorHostKind host)
        {
            // Any value other than the two named cases, including undefined ones, maps to the
            // default host label.
            switch (host)
            {
                case LanrilorHostKind.Revit3D: return HostRevit;
                case LanrilorHostKind.AutoCad2D: return HostAutoCad;
                default: return HostNavisworks;
            }
        }

        private static List<string> Split(string value)
        {
            // A null value gives an empty list; items are trimmed and blanks are dropped.
            return (value ?? string.Empty)
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .ToList();
        }
    }
}
