/*
 * A topic comment and its attachments, saved inside the project XML. A comment is never removed
 * from the list: deleting it only sets DeletedDate (and who deleted it), and IsDeleted reads that
 * date. Attachment files live in the repository's assets folder under LocalFile; AssetId is
 * "asset-" followed by the SHA-256 of the bytes.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Lanrilor.Bcf.Core
{
    [Serializable]
    public sealed class BcfComment
    {
        [XmlAttribute]
        public string Guid { get; set; } = System.Guid.NewGuid().ToString("D");
        public DateTime Date { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedDate { get; set; }
        public DateTime? DeletedDate { get; set; }
        public string Author { get; set; } = Environment.UserName;
        public string Text { get; set; } = string.Empty;
        public string ViewpointGuid { get; set; } = string.Empty;
        public string CreatedByUserId { get; set; } = string.Empty;
        public string ModifiedAuthor { get; set; } = string.Empty;
        public string ModifiedByUserId { get; set; } = string.Empty;
        public string DeletedByUserId { get; set; } = string.Empty;
        [XmlIgnore]
        public bool IsDeleted => DeletedDate.HasValue;
        [XmlArrayItem("Attachment")]
        public List<BcfCommentAttachment> Attachments { get; set; } = new List<BcfCommentAttachment>();

        public override string ToString()
        {
            // Shown as is by the comment lists that bind BcfComment objects directly.
            return Date.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + " · " + Author + " : " + Text;
        }
    }

    [Serializable]
    public sealed class BcfCommentAttachment
    {
        [XmlAttribute]
        public string Id { get; set; } = System.Guid.NewGuid().ToString("D");
        public string AssetId { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string ContentType { get; set; } = string.Empty;
        /// <summary>
        /// File name inside the assets folder, empty until the file is on this machine.
        /// </summary>
        public string LocalFile { get; set; } = string.Empty;
        public long ByteLength { get; set; }
    }

    /// <summary>
    /// What a BCF import read: the archive's project id and name, its topics, and the warnings
    /// for what was skipped.
    /// </summary>
    public sealed class BcfImportResult
    {
        public string ProjectId { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        public List<BcfTopic> Topics { get; set; } = new List<BcfTopic>();
        public List<string> Warnings { get; set; } = new List<string>();
    }
}
