/*
 * Holds a fixed snapshot of the BCF outbox state with detail text, package name and diagnostic log
 * path, stamped with its UTC creation time.
 */
using System;

namespace Lanrilor.Bcf.Core
{
    /// <summary>Immutable BCF outbox state.</summary>
    public sealed class BcfOutboxStatus
    {
        /// <summary>
        /// Null strings are stored as empty strings, so readers never see null; because the status
        /// is immutable, each change needs a new instance.
        /// </summary>
        internal BcfOutboxStatus(BcfOutboxState state, string detail, string packageName, string diagnosticLogPath)
        {
            State = state;
            Detail = detail ?? string.Empty;
            PackageName = packageName ?? string.Empty;
            DiagnosticLogPath = diagnosticLogPath ?? string.Empty;
            UpdatedAtUtc = DateTime.UtcNow;
        }

        public BcfOutboxState State { get; }
        public string Detail { get; }
        public string PackageName { get; }
        public string DiagnosticLogPath { get; }
        public DateTime UpdatedAtUtc { get; }
    }
}
