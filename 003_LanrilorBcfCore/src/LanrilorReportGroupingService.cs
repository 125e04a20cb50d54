/*
 * Splits BCF topics into report groups by level, trade package or company, and orders both the
 * groups and the topics inside them. Value takes a topic's group key from one field and cleans it;
 * placeholder words become empty. Groups buckets topics on that key and orders the buckets with
 * the natural or the level-aware comparer. Topics inside each bucket are ordered by index, then by
 * GUID. Order flattens the same result into one list. The comparer cleans both keys again, puts
 * empty keys last, and for levels ranks recognised storey names by number before comparing text
 * piece by piece.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// One output bucket: Label is the cleaned key, which is empty for topics with no value or when
    /// nothing is grouped, and Title is the heading to show.
    /// </summary>
    public sealed class LanrilorReportGroup
    {
        public string Label { get; internal set; }
        public string Title { get; internal set; }
        public IList<BcfTopic> Topics { get; internal set; }
    }

    /// <summary>
    /// Report grouping.
    /// IFC level labels sort by (usually architectural) level, falling back to a
    /// natural text order. Lots and companies use natural alphanumeric ordering.
    /// </summary>
    public static class LanrilorReportGroupingService
    {
        /// <summary>
        /// Both comparers are stateless apart from the levels flag, so one shared instance of each
        /// serves every call.
        /// </summary>
        public static IComparer<string> NaturalComparer { get; } = new NaturalTextComparer(false);
        public static IComparer<string> LevelComparer { get; } = new NaturalTextComparer(true);

        public static string ChoiceLabel(LanrilorReportGrouping grouping)
        {
            switch (grouping)
            {
                case LanrilorReportGrouping.Level: return "Par niveau";
                case LanrilorReportGrouping.Lot:   return "Par lot";
                case LanrilorReportGrouping.Company: return "Par entreprise";
                default: return "Aucun — ordre des numéros";
            }
        }
        public static string DimensionLabel(LanrilorReportGrouping grouping)
        {
            switch (grouping)
            {
                case LanrilorReportGrouping.Level: return "Niveau";
                case LanrilorReportGrouping.Lot:   return "Lot";
                case LanrilorReportGrouping.Company: return "Entreprise";
                default: return "Sujet";
            }
        }
        public static string Value(BcfTopic topic, LanrilorReportGrouping grouping)
        {
            switch (grouping)
            {
                // Zone wins, and the plan location level is used only when Zone is blank.
                case LanrilorReportGrouping.Level: return Clean(string.IsNullOrWhiteSpace(topic?.Zone) ? topic?.PlanLocation?.Level : topic.Zone);
                case LanrilorReportGrouping.Lot:   return Clean(topic?.Lot);
                case LanrilorReportGrouping.Company: return Clean(topic?.Company);
                default: return string.Empty;
            }
        }
        public static string GroupTitle(BcfTopic topic, LanrilorReportGrouping grouping)
        {
            return Title(Value(topic, grouping), grouping);
        }
        private static string Title(string value, LanrilorReportGrouping grouping)
        {
            // For example "Niveau · R+1"; an empty value gives the "Sans …" heading for that
            // dimension, and no grouping gives an empty title.
            if (!string.IsNullOrWhiteSpace(value)) return DimensionLabel(grouping) + " · " + value;
            if (grouping == LanrilorReportGrouping.Level) return "Sans niveau";
            if (grouping == LanrilorReportGrouping.Lot) return "Sans lot";
            if (grouping == LanrilorReportGrouping.Company) return "Sans entreprise";
            return string.Empty;
        }

        public static IList<LanrilorReportGroup> Groups(IEnumerable<BcfTopic> source, LanrilorReportGrouping grouping)
        {
            // An undefined enum value falls back to no grouping, so the caller always gets at
            // least one list.
            if (!Enum.IsDefined(typeof(LanrilorReportGrouping), grouping)) grouping = LanrilorReportGrouping.None;
            var topics = (source ?? Enumerable.Empty<BcfTopic>()).Where(topic => topic != null).ToList();
            // No grouping: one unlabelled group holding every non-null topic, ordered by index
            // with GUID breaking ties.
            if (grouping == LanrilorReportGrouping.None)
                return new List<LanrilorReportGroup> { new LanrilorReportGroup {
                    Label = string.Empty,
                    Title = string.Empty,
                    Topics = topics.OrderBy(topic => topic.Index).ThenBy(topic => topic.Guid, StringComparer.OrdinalIgnoreCase).ToList()
                } };
            // The secondary ordinal sort settles ties the comparer leaves: "R1" and "R01" compare
            // equal after zeros are trimmed, so "R01" comes first.
            return topics.GroupBy(topic => Value(topic, grouping), StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, grouping == LanrilorReportGrouping.Level ? LevelComparer : NaturalComparer)
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => new LanrilorReportGroup {
                    Label = group.Key,
                    Title = Title(group.Key, grouping),
                    Topics = group.OrderBy(topic => topic.Index).ThenBy(topic => topic.Guid, StringComparer.OrdinalIgnoreCase).ToList()
                }).ToList();
        }

        public static IList<BcfTopic> Order(IEnumerable<BcfTopic> source, LanrilorReportGrouping grouping)
        {
            // The flattened list follows group order first, then the order inside each group.
            return Groups(source, grouping).SelectMany(group => group.Topics).ToList();
        }

        private static string Clean(string value)
        {
            // Trims the text and collapses each whitespace run to a single space.
            var text = Regex.Replace((value ?? string.Empty).Trim(), @"\s+", " ");
            // For the placeholder check only: accents and all whitespace are stripped and the text
            // is upper-cased, so "Non renseigné" becomes NONRENSEIGNE and is treated as no value.
            var key = Regex.Replace(text.Normalize(NormalizationForm.FormD), @"\p{Mn}|\s", string.Empty).ToUpperInvariant();
            return key == "NONRENSEIGNE" ||
                   key == "NONDEFINI" ||
                   key == "INCONNU" ||
                   key == "SANSLOT" ||
                   key == "SANSNIVEAU" ||
                   key == "SANSENTREPRISE" ||
                   key == "-" ||
                   key == "—"
                ? string.Empty : text;
        }

        /// <summary>
        /// Upper-case, accent-free and space-free key without a leading level word, for example
        /// "Niveau R+1" → "R+1" and "Étage 2" → "2".
        /// </summary>
        private static string LevelKey(string value)
        {
            var builder = new StringBuilder();
            var decomposed = Clean(value).Normalize(NormalizationForm.FormD);
            foreach (var character in decomposed)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
                if (!char.IsWhiteSpace(character)) builder.Append(char.ToUpperInvariant(character));
            }
            return Regex.Replace(builder.ToString(), @"^(?:NIVEAU|ETAGE|LEVEL)", string.Empty);
        }

        private static bool TryLevel(string value, out decimal level)
        {
            var key = LevelKey(value);
            // The spellings of the ground floor all map to level 0.
            if (key == "RDC" || key == "REZ-DE-CHAUSSEE" || key == "REZDECHAUSSEE") { level = 0; return true; }
            // Basement forms give negative levels: "Sous-sol 1" → "SOUS-SOL1" → -1. A sign after
            // the prefix is not captured, so "S+2" and "S-2" both give -2.
            var basement = Regex.Match(key, @"^(?:SS|SOUS-SOL|SOUSSOL|S)[-+]?([0-9]+)$");
            if (basement.Success && decimal.TryParse(basement.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out level)) { level = -level; return true; }
            // An optional R or N prefix followed by a signed integer: "R+2" → 2, "N-1" → -1. Any
            // other key is not treated as a level.
            var numbered = Regex.Match(key, @"^(?:R|N)?([+-]?[0-9]+)$");
            if (numbered.Success && decimal.TryParse(numbered.Groups[1].Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out level)) return true;
            level = 0; return false;
        }

        private sealed class NaturalTextComparer : IComparer<string>
        {
            private readonly bool _levels;
            internal NaturalTextComparer(bool levels)
            {
                _levels = levels;
            }
            private static readonly CompareInfo French = CultureInfo.GetCultureInfo("fr-FR").CompareInfo;
            public int Compare(string left, string right)
            {
                left = Clean(left); right = Clean(right);
                // Empty keys (after cleaning) sort after all others, and two empty keys are equal,
                // so "Non défini" goes last.
                if (left.Length == 0 || right.Length == 0) return left.Length == 0 ? (right.Length == 0 ? 0 : 1) : -1;
                if (_levels)
                {
                    decimal leftLevel, rightLevel;
                    bool leftIsLevel = TryLevel(left, out leftLevel), rightIsLevel = TryLevel(right, out rightLevel);
                    // Recognised levels come before names that are not levels, then rise by
                    // number: "SS1" (-1) < "RDC" (0) < "R+1" (1). Equal levels fall through to the
                    // text comparison.
                    if (leftIsLevel != rightIsLevel) return leftIsLevel ? -1 : 1;
                    if (leftIsLevel && leftLevel != rightLevel) return leftLevel.CompareTo(rightLevel);
                }
                // Splits each key into alternating runs of digits and non-digits.
                var leftParts = Regex.Matches(left, @"[0-9]+|[^0-9]+");
                var rightParts = Regex.Matches(right, @"[0-9]+|[^0-9]+");
                for (var index = 0; index < Math.Min(leftParts.Count, rightParts.Count); index++)
                {
                    var l = leftParts[index].Value; var r = rightParts[index].Value; int comparison;
                    if (char.IsDigit(l[0]) && char.IsDigit(r[0]))
                    {
                        // Numbers are compared without parsing: leading zeros are dropped, the
                        // shorter run is smaller, and runs of equal length are compared ordinally.
                        // So "9" < "10", "007" equals "7", and long runs cannot overflow.
                        l = l.TrimStart('0'); r = r.TrimStart('0');
                        comparison = l.Length.CompareTo(r.Length); if (comparison == 0) comparison = string.Compare(l, r, StringComparison.Ordinal);
                    }
                    else comparison = French.Compare(l, r, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
                    if (comparison != 0) return comparison;
                }
                // When every shared run is equal, the key with fewer runs comes first: "Lot 2"
                // before "Lot 2b".
                return leftParts.Count.CompareTo(rightParts.Count);
            }
        }
    }
}
