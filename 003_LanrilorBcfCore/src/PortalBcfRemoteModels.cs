/*
 * Plain property bags that carry one snapshot of a project's issues between this program and the
 * portal. A snapshot holds topics, deleted-topic records and reference lists; each topic holds
 * viewpoints and comments; each viewpoint holds camera, visibility, colouring and clipping data.
 * The types have no behaviour and share no state, and links between them, such as a comment's
 * viewpointGuid naming a viewpoint's guid, are plain strings that nothing here checks. Collection
 * properties start as empty arrays, so newly built objects can be walked without null checks,
 * while strings and uninitialised nested objects start null.
 */
namespace Lanrilor.Bcf.Core
{
    public sealed class PortalBcfPhaseInfo
    {
        public bool phaseIsolation { get; set; }
        public string legacyPhase { get; set; }
        /// <summary>
        /// Unlike the arrays in the other types, phases has no initializer and stays null until
        /// set.
        /// </summary>
        public string[] phases { get; set; }
    }

    public sealed class PortalBcfRemoteSnapshot
    {
        public string projectId { get; set; }
        public string sessionId { get; set; }
        public string phase { get; set; }
        /// <summary>
        /// Both revision and updatedAt are stored as given; nothing here compares or parses them,
        /// so ordering snapshots is left to the code that reads them.
        /// </summary>
        public long revision { get; set; }
        public string updatedAt { get; set; }
        public PortalBcfRemoteTopic[] topics { get; set; } = new PortalBcfRemoteTopic[0];
        public PortalBcfRemoteDeletion[] deletedTopics { get; set; } = new PortalBcfRemoteDeletion[0];
        public PortalBcfRemoteReferenceData referenceData { get; set; } = new PortalBcfRemoteReferenceData();
    }

    public sealed class PortalBcfRemoteReferenceData
    {
        public string[] areas { get; set; } = new string[0];
        public PortalBcfRemoteCompany[] companies { get; set; } = new PortalBcfRemoteCompany[0];
    }

    public sealed class PortalBcfRemoteCompany
    {
        public string id { get; set; }
        public string name { get; set; }
        public string[] lots { get; set; } = new string[0];
    }

    public sealed class PortalBcfRemoteDeletion
    {
        public string id { get; set; }
        public string deletedAt { get; set; }
    }

    public sealed class PortalBcfRemotePlanLocation
    {
        /// <summary>
        /// All three coordinates default to 0, so an unset location looks the same as one at the
        /// origin.
        /// </summary>
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        public string frame { get; set; }
        public string level { get; set; }
        public string sourceModel { get; set; }
        public string sourceFile { get; set; }
        public string sourceGuid { get; set; }
        public string elementIfcGuid { get; set; }
        public string elementUniqueId { get; set; }
        public string elementId { get; set; }
        public string elementCategory { get; set; }
        public string elementName { get; set; }
        public string elementPath { get; set; }
        public string capturedAt { get; set; }
        public string capturedBy { get; set; }
    }

    public sealed class PortalBcfRemoteTopic
    {
        public string id { get; set; }
        public int number { get; set; }
        public string title { get; set; }
        public string type { get; set; }
        public string contextKind { get; set; }
        public string labels { get; set; }
        public string status { get; set; }
        public string priority { get; set; }
        public string zone { get; set; }
        public string lot { get; set; }
        public string company { get; set; }
        public string responsible { get; set; }
        /// <summary>
        /// dueDate and every timestamp are strings, so these types do no date parsing and carry a
        /// malformed value through unchanged.
        /// </summary>
        public string dueDate { get; set; }
        /// <summary>
        /// planLocation has no initializer and is null unless set, unlike viewpoints and comments
        /// below.
        /// </summary>
        public PortalBcfRemotePlanLocation planLocation { get; set; }
        public string updatedAt { get; set; }
        public string createdBy { get; set; }
        public string createdAt { get; set; }
        public string modifiedBy { get; set; }
        public string observation { get; set; }
        public string solution { get; set; }
        public string decision { get; set; }
        public PortalBcfRemoteViewpoint[] viewpoints { get; set; } = new PortalBcfRemoteViewpoint[0];
        public PortalBcfRemoteComment[] comments { get; set; } = new PortalBcfRemoteComment[0];
    }

    public sealed class PortalBcfRemoteViewpoint
    {
        public string guid { get; set; }
        public int index { get; set; }
        public string label { get; set; }
        public string snapshotAssetId { get; set; }
        public string viewStateAssetId { get; set; }
        public string localSnapshotFile { get; set; }
        /// <summary>
        /// Both JSON strings sit beside the structured clippingPlanes array, and nothing in this
        /// class keeps the text and the array in step.
        /// </summary>
        public string clippingPlanesJson { get; set; }
        public string hostViewJson { get; set; }
        public string contextKind { get; set; }
        public string sourceDocumentId { get; set; }
        public bool snapshotOnly { get; set; }
        public bool hasVisibilityState { get; set; }
        public PortalBcfRemoteCamera camera { get; set; } = new PortalBcfRemoteCamera();
        public string[] componentGuids { get; set; } = new string[0];
        public PortalBcfRemoteComponentReference[] componentReferences { get; set; } = new PortalBcfRemoteComponentReference[0];
        /// <summary>
        /// This is the only boolean in these types that starts true; every other one starts false.
        /// </summary>
        public bool defaultVisibility { get; set; } = true;
        public PortalBcfRemoteComponentReference[] visibilityExceptions { get; set; } = new PortalBcfRemoteComponentReference[0];
        public PortalBcfRemoteColoringGroup[] coloring { get; set; } = new PortalBcfRemoteColoringGroup[0];
        public PortalBcfRemoteClippingPlane[] clippingPlanes { get; set; } = new PortalBcfRemoteClippingPlane[0];
    }

    public sealed class PortalBcfRemoteComponentReference
    {
        public string ifcGuid { get; set; }
        public string authoringToolId { get; set; }
        public string originatingSystem { get; set; }
    }

    public sealed class PortalBcfRemoteColoringGroup
    {
        public string color { get; set; }
        public PortalBcfRemoteComponentReference[] components { get; set; } = new PortalBcfRemoteComponentReference[0];
    }

    public sealed class PortalBcfRemoteClippingPlane
    {
        /// <summary>
        /// Location and direction are six separate doubles, and the direction is neither normalised
        /// nor checked for zero length here.
        /// </summary>
        public double locationX { get; set; }
        public double locationY { get; set; }
        public double locationZ { get; set; }
        public double directionX { get; set; }
        public double directionY { get; set; }
        public double directionZ { get; set; }
    }

    public sealed class PortalBcfRemoteCamera
    {
        public string kind { get; set; }
        public PortalBcfRemoteVector position { get; set; } = new PortalBcfRemoteVector();
        /// <summary>
        /// The defaults give position (0,0,0), direction (0,0,-1) and up (0,1,0); their dot product
        /// is 0·0 + 0·1 + (-1)·0 = 0, so the default direction and up vector are perpendicular.
        /// </summary>
        public PortalBcfRemoteVector direction { get; set; } = new PortalBcfRemoteVector { z = -1 };
        public PortalBcfRemoteVector upVector { get; set; } = new PortalBcfRemoteVector { y = 1 };
        public double fieldOfView { get; set; } = 45;
        public double viewToWorldScale { get; set; } = 10;
    }

    public sealed class PortalBcfRemoteVector
    {
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
    }

    public sealed class PortalBcfRemoteComment
    {
        public string id { get; set; }
        public string author { get; set; }
        public string createdAt { get; set; }
        public string body { get; set; }
        /// <summary>
        /// The viewpoint is named only by its guid text, and nothing here checks that a viewpoint
        /// with that guid exists on the topic.
        /// </summary>
        public string viewpointGuid { get; set; }
        public string createdByUserId { get; set; }
        public string modifiedAt { get; set; }
        public string modifiedAuthor { get; set; }
        public string modifiedByUserId { get; set; }
        /// <summary>
        /// A comment records its own deletion time and user, while deleted topics are listed
        /// separately in the snapshot's deletedTopics with only an id and a time.
        /// </summary>
        public string deletedAt { get; set; }
        public string deletedByUserId { get; set; }
        public PortalBcfRemoteAttachment[] attachments { get; set; } = new PortalBcfRemoteAttachment[0];
    }

    public sealed class PortalBcfRemoteAttachment
    {
        public string id { get; set; }
        public string assetId { get; set; }
        public string fileName { get; set; }
        public string contentType { get; set; }
        /// <summary>
        /// Because byteLength is a long, sizes above int.MaxValue (2,147,483,647 bytes) still fit.
        /// </summary>
        public long byteLength { get; set; }
    }
}
