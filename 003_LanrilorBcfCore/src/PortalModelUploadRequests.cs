/*
 * Defines only the JSON shapes for sending a model source file and a derived file to portal
 * storage; nothing in this file makes a request. Both request types carry the file's revision,
 * name, SHA-256 and size, and inherit from a shared base the storage backend, a multipart upload
 * id and the list of completed parts. An intent comes back with either a single upload URL or
 * numbered multipart URLs with a chunk size, or with alreadyUploaded set. Completion records give
 * the stored path, upload time and conversion state, and each reply is wrapped in an envelope with
 * an ok flag.
 */
using System.Web.Script.Serialization;

namespace Lanrilor.Bcf.Core
{
    public abstract class PortalModelUploadRequestBase
    {
        public string storageBackend { get; set; }
        public string multipartUploadId { get; set; }
        public PortalModelSourceCompletedPart[] completedParts { get; set; }
    }

    public sealed class PortalModelSourceRequest : PortalModelUploadRequestBase
    {
        public string revisionId { get; set; }
        public string sourceFileName { get; set; }
        public string sha256 { get; set; }
        public long byteLength { get; set; }
    }

    public sealed class PortalModelDerivativeRequest : PortalModelUploadRequestBase
    {
        public string revisionId { get; set; }
        public string sourceFileId { get; set; }
        public string conversionJobId { get; set; }
        public string derivativeFileName { get; set; }
        public string sha256 { get; set; }
        public long byteLength { get; set; }
    }

    public sealed class PortalModelSourceIntent
    {
        public bool alreadyUploaded { get; set; }
        public string bucket { get; set; }
        public string objectPath { get; set; }
        public string storageBackend { get; set; }
        public string uploadMode { get; set; }
        public string signedUploadUrl { get; set; }
        public string uploadEndpoint { get; set; }
        public string uploadToken { get; set; }
        public string multipartUploadId { get; set; }
        public PortalModelSourceMultipartPart[] multipartParts { get; set; }
        public int chunkSize { get; set; }
        public string expiresAt { get; set; }
    }

    public sealed class PortalModelSourceMultipartPart
    {
        public int partNumber { get; set; }
        public string uploadUrl { get; set; }
    }

    /// <summary>
    /// One entry of completedParts, pairing a part number with its etag.
    /// </summary>
    public sealed class PortalModelSourceCompletedPart
    {
        public int partNumber { get; set; }
        public string etag { get; set; }
    }

    public sealed class PortalModelSourceCompletion
    {
        public string sourceFileId { get; set; }
        public string objectPath { get; set; }
        public string uploadedAt { get; set; }
        public string conversionJobId { get; set; }
        public string conversionStatus { get; set; }
    }

    public sealed class PortalModelDerivativeCompletion
    {
        public string objectPath { get; set; }
        public string uploadedAt { get; set; }
        public string conversionStatus { get; set; }
    }

    internal sealed class PortalModelSourceIntentEnvelope { public bool ok { get; set; } public PortalModelSourceIntent intent { get; set; } }
    internal sealed class PortalModelSourceCompletionEnvelope { public bool ok { get; set; } public PortalModelSourceCompletion source { get; set; } }
    internal sealed class PortalModelDerivativeCompletionEnvelope { public bool ok { get; set; } public PortalModelDerivativeCompletion derivative { get; set; } }
    internal sealed class PortalModelSourceError { public string message { get; set; } }
}
