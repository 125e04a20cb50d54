/*
 * The viewpoint records a topic carries, saved inside the project XML. A viewpoint holds its
 * snapshot file name, the host's own view state as JSON, the standard BCF camera, components,
 * visibility, coloring and clipping planes. Lists default to empty and a new viewpoint gets a
 * fresh GUID, so a new object is complete; saved values replace the defaults on load.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Lanrilor.Bcf.Core
{
    [Serializable]
    public sealed class BcfViewpoint
    {
        [XmlAttribute]
        public string Guid { get; set; } = System.Guid.NewGuid().ToString("D");
        public string DisplayName { get; set; } = string.Empty;
        public string SnapshotFile { get; set; } = string.Empty;
        /// <summary>
        /// The host's native view state (Revit, AutoCAD or Navisworks payload) as JSON.
        /// </summary>
        public string CameraJson { get; set; } = string.Empty;
        public string ClippingPlanesJson { get; set; } = string.Empty;
        public string ContextKind { get; set; } = string.Empty;
        public string SourceDocumentId { get; set; } = string.Empty;
        public string NavisworksSavedViewpointGuid { get; set; } = string.Empty;
        /// <summary>
        /// A snapshot-only viewpoint has no camera and is shown as an image alone.
        /// </summary>
        public bool SnapshotOnly { get; set; }
        public bool HasVisibilityState { get; set; }
        public bool DefaultVisibility { get; set; } = true;
        public BcfCamera Camera { get; set; } = new BcfCamera();
        [XmlArrayItem("Guid")]
        public List<string> ComponentGuids { get; set; } = new List<string>();
        [XmlArrayItem("Component")]
        public List<BcfComponentReference> ComponentReferences { get; set; } = new List<BcfComponentReference>();
        [XmlArrayItem("Component")]
        public List<BcfComponentReference> VisibilityExceptions { get; set; } = new List<BcfComponentReference>();
        [XmlArrayItem("Group")]
        public List<BcfColoringGroup> Coloring { get; set; } = new List<BcfColoringGroup>();
        [XmlArrayItem("Plane")]
        public List<BcfClippingPlane> ClippingPlanes { get; set; } = new List<BcfClippingPlane>();
    }

    /// <summary>
    /// Standard BCF camera: a perspective one uses FieldOfViewDegrees, an orthographic one
    /// ViewToWorldScale. The default looks down the Z axis with Y up.
    /// </summary>
    [Serializable]
    public sealed class BcfCamera
    {
        public bool IsOrthographic { get; set; }
        public double ViewPointX { get; set; }
        public double ViewPointY { get; set; }
        public double ViewPointZ { get; set; }
        public double DirectionX { get; set; }
        public double DirectionY { get; set; }
        public double DirectionZ { get; set; } = -1;
        public double UpX { get; set; }
        public double UpY { get; set; } = 1;
        public double UpZ { get; set; }
        public double FieldOfViewDegrees { get; set; } = 60;
        public double ViewToWorldScale { get; set; } = 1;
    }

    [Serializable]
    public sealed class BcfClippingPlane
    {
        public double LocationX { get; set; }
        public double LocationY { get; set; }
        public double LocationZ { get; set; }
        public double DirectionX { get; set; }
        public double DirectionY { get; set; }
        public double DirectionZ { get; set; }
    }

    [Serializable]
    public sealed class BcfColoringGroup
    {
        /// <summary>
        /// Hex colour as BCF writes it, for example "FF0000" or "80FF0000".
        /// </summary>
        public string Color { get; set; } = string.Empty;
        [XmlArrayItem("Component")]
        public List<BcfComponentReference> Components { get; set; } = new List<BcfComponentReference>();
    }

    [Serializable]
    public sealed class BcfComponentReference
    {
        public string IfcGuid { get; set; } = string.Empty;
        public string AuthoringToolId { get; set; } = string.Empty;
        public string OriginatingSystem { get; set; } = string.Empty;
    }
}
