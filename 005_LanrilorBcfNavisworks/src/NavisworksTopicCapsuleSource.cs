/*
 * Holds the data tied to one topic viewpoint: its FBX file path, how many components it covers and
 * the selection mode as text.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Autodesk.Navisworks.Api;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class NavisworksTopicCapsuleSource
    {
        public string TopicId { get; set; }
        public string ViewpointGuid { get; set; }
        public string FbxPath { get; set; }
        public int ComponentCount { get; set; }
        public string SelectionMode { get; set; }
    }
}
