/*
 * Defines the records saved as one XML document per project. The store holds project metadata,
 * model and company references, area names and topics, and each topic carries viewpoints, comments
 * and an optional plan location. Non-optional properties have non-null defaults, and GUIDs, dates
 * and user names are generated at construction, so a new object is complete. XmlSerializer runs
 * these initializers before filling in the members the file supplies, so saved values replace
 * them.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Lanrilor.Bcf.Core
{
    [Serializable]
    [XmlRoot("LanrilorBcfProject")]
    public sealed class BcfProjectStore
    {
        /// <summary>
        /// A file without this attribute keeps 8, because the initializer runs before the
        /// serializer reads members.
        /// </summary>
        [XmlAttribute]
        public int SchemaVersion { get; set; } = 8;
        /// <summary>
        /// Starts at 1 for a new store.
        /// </summary>
        public int NextTopicIndex { get; set; } = 1;
        /// <summary>
        /// A new store gets a fresh hyphenated GUID, while a loaded one keeps the saved value.
        /// </summary>
        public string ProjectGuid { get; set; } = Guid.NewGuid().ToString("D");
        public string ProjectName { get; set; } = "Projet Navisworks";
        public string ProjectCode { get; set; } = string.Empty;
        public string Client { get; set; } = string.Empty;
        public string Operation { get; set; } = string.Empty;
        public string GlideProjectId { get; set; } = string.Empty;
        public string ProjectDescription { get; set; } = string.Empty;
        public string ProjectImageUrl { get; set; } = string.Empty;
        public string ProjectStatus { get; set; } = string.Empty;
        public string Phase { get; set; } = "SYN";
        public string GlideDeclaredModels { get; set; } = string.Empty;
        public LanrilorReportSettings ReportSettings { get; set; } = new LanrilorReportSettings();
        /// <summary>
        /// The item names set the XML element of each entry, for example &lt;Model&gt; inside
        /// &lt;Models&gt;.
        /// </summary>
        [XmlArrayItem("Model")]
        public List<LanrilorModelReference> Models { get; set; } = new List<LanrilorModelReference>();
        [XmlArrayItem("Company")]
        public List<LanrilorCompanyReference> Companies { get; set; } = new List<LanrilorCompanyReference>();
        [XmlArrayItem("Area")]
        public List<string> Areas { get; set; } = new List<string>();
        [XmlArrayItem("Topic")]
        public List<BcfTopic> Topics { get; set; } = new List<BcfTopic>();
    }

    [Serializable]
    public sealed class BcfTopic
    {
        [XmlAttribute]
        public string Guid { get; set; } = System.Guid.NewGuid().ToString("D");
        public int Index { get; set; }
        public string Title { get; set; } = "Nouveau sujet";
        public string Description { get; set; } = string.Empty;
        public string TopicType { get; set; } = "Issue";
        public string Status { get; set; } = "Active";
        public string Priority { get; set; } = "Normal";
        public string AssignedTo { get; set; } = string.Empty;
        public string Stage { get; set; } = "Coordination";
        public string Labels { get; set; } = string.Empty;
        public string Zone { get; set; } = string.Empty;
        public string Lot { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        public string Decision { get; set; } = string.Empty;
        public string ProposedSolution { get; set; } = string.Empty;
        /// <summary>
        /// Null means the topic has no due date.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public string SourceKind { get; set; } = "Manual";
        public string SourceReference { get; set; } = string.Empty;
        public bool IncludeInReport { get; set; } = true;
        /// <summary>
        /// Creation and modification stamps default to UTC now and to the logged-on account name.
        /// </summary>
        public DateTime CreationDate { get; set; } = DateTime.UtcNow;
        public string CreationAuthor { get; set; } = Environment.UserName;
        public DateTime ModifiedDate { get; set; } = DateTime.UtcNow;
        public string ModifiedAuthor { get; set; } = Environment.UserName;
        /// <summary>
        /// Each new topic starts with a main viewpoint; further ones go in AdditionalViewpoints.
        /// </summary>
        public BcfViewpoint Viewpoint { get; set; } = new BcfViewpoint { DisplayName = "Vue principale" };
        [XmlArrayItem("Viewpoint")]
        public List<BcfViewpoint> AdditionalViewpoints { get; set; } = new List<BcfViewpoint>();
        [XmlArrayItem("Comment")]
        public List<BcfComment> Comments { get; set; } = new List<BcfComment>();
        /// <summary>
        /// Has no default and stays null until set.
        /// </summary>
        public BcfPlanLocation PlanLocation { get; set; }

        public override string ToString()
        {
            // Index is padded to three digits: Index 7, Status "Active", Title "Fuite" gives "#007
            // [Active] Fuite", and indices from 1000 up print every digit.
            return $"#{Index:000} [{Status}] {Title}";
        }
    }

    [Serializable]
    public sealed class BcfPlanLocation
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        /// <summary>
        /// Fixed label naming the world frame and metre unit of X, Y and Z.
        /// </summary>
        public string Frame { get; set; } = "navisworks-world-metres";
        public string Level { get; set; } = string.Empty;
        public string SourceModel { get; set; } = string.Empty;
        public string SourceFile { get; set; } = string.Empty;
        public string SourceGuid { get; set; } = string.Empty;
        public string ElementIfcGuid { get; set; } = string.Empty;
        public string ElementUniqueId { get; set; } = string.Empty;
        public string ElementId { get; set; } = string.Empty;
        public string ElementCategory { get; set; } = string.Empty;
        public string ElementName { get; set; } = string.Empty;
        public string ElementPath { get; set; } = string.Empty;
        /// <summary>
        /// Capture time and author are kept as text and are not parsed here.
        /// </summary>
        public string CapturedAt { get; set; } = string.Empty;
        public string CapturedBy { get; set; } = string.Empty;
    }

    /// <summary>
    /// Describes one model file known to the project; all fields, including LastModified, are kept
    /// as text.
    /// </summary>
    [Serializable]
    public sealed class LanrilorModelReference
    {
        public string Name { get; set; } = string.Empty;
        public string SourceFile { get; set; } = string.Empty;
        public string NativeFile { get; set; } = string.Empty;
        public string Creator { get; set; } = string.Empty;
        public string Format { get; set; } = string.Empty;
        public string LastModified { get; set; } = string.Empty;
    }

    [Serializable]
    public sealed class LanrilorCompanyReference
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string LogoUrl { get; set; } = string.Empty;
        [XmlArrayItem("Lot")]
        public List<string> Lots { get; set; } = new List<string>();
        public override string ToString()
        {
            return Name;
        }
    }
}
