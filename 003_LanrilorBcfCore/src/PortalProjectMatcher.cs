/*
 * Picks the portal project that best fits a local document. If exactly one non-null project is
 * offered, it is returned without matching; otherwise the path and title are reduced to upper-case
 * letters and digits, and each project scores when its code, name or MetronomeId, reduced the same
 * way, appears in that text. Code counts triple and name double, the highest positive score wins,
 * and null is returned when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilor.Bcf.Core
{
    public static class PortalProjectMatcher
    {
        public static PortalProjectAccess BestForDocument(IEnumerable<PortalProjectAccess> projects, string path, string title)
        {
            var candidates = (projects ?? Enumerable.Empty<PortalProjectAccess>()).Where(item => item != null).ToList();
            if (candidates.Count == 1)
                return candidates[0];

            var haystack = Normalize((path ?? string.Empty) + " " + (title ?? string.Empty));
            return candidates
                .Select(project => new { Project = project, Score = Score(haystack, project.Code) * 3 + Score(haystack, project.Name) * 2 + Score(haystack, project.MetronomeId) })
                .Where(candidate => candidate.Score > 0)
                .OrderByDescending(candidate => candidate.Score)
                .Select(candidate => candidate.Project)
                .FirstOrDefault();
        }

        private static int Score(string haystack, string value)
        {
            var normalized = Normalize(value);
            // Values shorter than four characters score nothing, and a match scores its length
            // capped at 30: code "AB-1234" becomes "AB1234", scores 6, and counts 18 after the
            // triple weight. On equal totals the stable sort keeps the project that came first.
            if (normalized.Length < 4 || !haystack.Contains(normalized)) return 0;
            return Math.Min(normalized.Length, 30);
        }

        private static string Normalize(string value)
        {
            return new string((value ?? string.Empty).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
