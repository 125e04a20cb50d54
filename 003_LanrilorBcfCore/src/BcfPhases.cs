/*
 * Holds the closed list of project phase codes and maps free text onto it, either with a default
 * or with a rejection.
 */
using System;
using System.Linq;

namespace Lanrilor.Bcf.Core
{
    /// <summary>Phases BCF fermées et persistées en mots techniques / Allowed BCF project phases.</summary>
    public static class BcfPhases
    {
        public static readonly string[] All = { "APS", "APD", "PRO", "DCE", "SYN", "EXE", "DOE" };

        /// <summary>
        /// Trims and upper-cases before the lookup, so " pro " gives "PRO". Unknown, empty or null
        /// input falls back to "SYN" instead of failing.
        /// </summary>
        public static string Normalize(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            return All.Contains(normalized, StringComparer.Ordinal) ? normalized : "SYN";
        }

        /// <summary>
        /// Same normalization as Normalize, but a value outside the list throws ArgumentException
        /// instead of falling back.
        /// </summary>
        public static string Require(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            if (!All.Contains(normalized, StringComparer.Ordinal))
                throw new ArgumentException("Choisissez une phase BCF valide.", "value");
            return normalized;
        }
    }
}
