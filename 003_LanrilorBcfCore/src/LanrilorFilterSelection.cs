/*
 * Keeps a case-insensitive set of chosen filter values, where an empty set lets every value
 * through. Set and Replace change the set and return true only when it actually changed. Matches
 * tests a value or a predicate against it. StableOptions merges the options a scan currently
 * offers with chosen values that are no longer offered, so those choices stay visible with a
 * suffix. All comparisons use the current culture and ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// Multi-select export filter. Empty means All.
    /// </summary>
    public sealed class LanrilorFilterSelection
    {
        /// <summary>
        /// Case-insensitive, so "Lot A" and "lot a" are one selection and duplicates collapse.
        /// </summary>
        private readonly HashSet<string> _selected = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Builds a new sorted array on every read, so callers cannot change the set through it.
        /// </summary>
        public IReadOnlyList<string> Values => _selected.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToArray();
        public bool IsAll => _selected.Count == 0;

        public bool Set(string value, bool selected)
        {
            // Blank values are refused, so they can never make the set non-empty and switch off
            // the All state.
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Adding a value already present, or removing one that is absent, returns false.
            return selected ? _selected.Add(value) : _selected.Remove(value);
        }

        public bool Replace(IEnumerable<string> values)
        {
            // Null input counts as empty, so it resets to All; blanks are dropped and case
            // variants merge.
            var next = new HashSet<string>((values ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.CurrentCultureIgnoreCase);
            // {"A","b"} against {"a","B"} counts as unchanged: nothing is touched and false is
            // returned.
            if (_selected.SetEquals(next)) return false;
            _selected.Clear();
            _selected.UnionWith(next);
            return true;
        }

        /// <summary>
        /// Null is looked up as the empty string, which is never stored, so null matches only in
        /// the All state.
        /// </summary>
        public bool Matches(string value) => IsAll || _selected.Contains(value ?? string.Empty);
        /// <summary>
        /// In the All state the predicate is never called; otherwise one selected value satisfying
        /// it is enough.
        /// </summary>
        public bool Matches(Func<string, bool> predicate) => IsAll || _selected.Any(predicate);

        /// <summary>
        /// Keeps selections visible even when a later scan no longer offers them.
        /// </summary>
        public IReadOnlyList<LanrilorFilterOption> StableOptions(IEnumerable<LanrilorFilterOption> available,
                                                              IEnumerable<LanrilorFilterOption> previous)
        {
            // Offered options without null, unavailable or blank-valued entries, keeping the first
            // of each case-insensitive value.
            var options = (available ?? Enumerable.Empty<LanrilorFilterOption>()).Where(option =>
                    option != null && !option.IsUnavailable && !string.IsNullOrWhiteSpace(option.Value))
                .GroupBy(option => option.Value, StringComparer.CurrentCultureIgnoreCase)
                .Select(group => group.First())
                .ToList();
            // Earlier options indexed by value, used only to recover a display label.
            var known = (previous ?? Enumerable.Empty<LanrilorFilterOption>()).Where(option => option != null)
                .GroupBy(option => option.Value, StringComparer.CurrentCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.CurrentCultureIgnoreCase);
            // Each selected value missing from the offered list is appended after the offered
            // options, in Values order.
            foreach (var value in Values.Where(value => !options.Any(option => string.Equals(option.Value, value, StringComparison.CurrentCultureIgnoreCase))))
            {
                // With no earlier option for this value, the raw value becomes the label.
                var label = known.TryGetValue(value, out var option) ? option.Label : value;
                // Removes an existing suffix first, so a label from an earlier pass reads "B
                // (indisponible)" and not "B (indisponible) (indisponible)".
                if (label.EndsWith(" (indisponible)", StringComparison.Ordinal)) label = label.Substring(0, label.Length - " (indisponible)".Length);
                options.Add(new LanrilorFilterOption(value, label + " (indisponible)", true));
            }
            return options;
        }
    }
}
