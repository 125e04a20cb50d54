/*
 * Describes one local session of the issue manager as a read-only record: ids, names, UTC
 * timestamps, topic count and storage folder.
 */
using System;
using System.Xml.Serialization;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// Métadonnées légères d'une session locale du gestionnaire BCF / Lightweight local BCF session information.
    /// </summary>
    public sealed class BcfSessionInfo
    {
        /// <summary>
        /// Only this assembly can create it. Null strings become empty strings, so readers and
        /// IsBound never meet a null, while the timestamps and count are stored as given.
        /// </summary>
        internal BcfSessionInfo(string sessionId, string metronomeProjectId, string projectName,
            string sessionName, DateTime createdAtUtc, DateTime updatedAtUtc, DateTime lastOpenedAtUtc,
            int topicCount, bool isLegacy, string storageRoot)
        {
            SessionId = sessionId ?? string.Empty;
            MetronomeProjectId = metronomeProjectId ?? string.Empty;
            ProjectName = projectName ?? string.Empty;
            SessionName = sessionName ?? string.Empty;
            CreatedAtUtc = createdAtUtc;
            UpdatedAtUtc = updatedAtUtc;
            LastOpenedAtUtc = lastOpenedAtUtc;
            TopicCount = topicCount;
            IsLegacy = isLegacy;
            StorageRoot = storageRoot ?? string.Empty;
        }

        public string SessionId { get; }
        public string MetronomeProjectId { get; }
        public string ProjectName { get; }
        public string SessionName { get; }
        public DateTime CreatedAtUtc { get; }
        public DateTime UpdatedAtUtc { get; }
        public DateTime LastOpenedAtUtc { get; }
        public int TopicCount { get; }
        public bool IsLegacy { get; }
        /// <summary>
        /// True only when MetronomeProjectId holds a non-blank value; since the constructor turns
        /// null into an empty string, an unlinked session is always false.
        /// </summary>
        public bool IsBound { get { return !string.IsNullOrWhiteSpace(MetronomeProjectId); } }
        /// <summary>
        /// Internal, so only this assembly can see where the session is stored; null is stored as
        /// an empty string.
        /// </summary>
        internal string StorageRoot { get; }
    }
}
