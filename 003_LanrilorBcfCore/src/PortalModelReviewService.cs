/*
 * Builds a federated model revision and sends it to the portal. PreparePublication hashes a .nwd
 * file with SHA-256, derives the revision id from that hash, and turns every stored topic into an
 * observation tied to that revision; PublishAsync then PUTs the snapshot to the project's
 * model-revisions endpoint. FetchAsync GETs the same endpoint and unwraps the returned snapshot.
 * Both network calls first pass EnsureAccess and share CreateRequest for the URL, bearer token and
 * timeouts. The remaining classes are the JSON shapes exchanged, whose lowercase property names
 * are the wire field names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lanrilor.Bcf.Core
{
    public sealed class PortalModelReviewService
    {
        /// <summary>
        /// Shared by every call in this class, with the JSON length limit raised to 16 MiB so large
        /// snapshots with many observations can be serialized and read.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        /// <summary>
        /// Expected first eight bytes of a snapshot image; SnapshotAssetId gives no asset for any
        /// file whose header differs from these bytes.
        /// </summary>
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private readonly string _portalUrl;

        public PortalModelReviewService(string portalUrl)
        {
            // Trailing slashes are removed so the path appended in CreateRequest does not produce
            // a double slash; a null URL becomes the empty string.
            _portalUrl = (portalUrl ?? string.Empty).TrimEnd('/');
        }

        /// <summary>
        /// Reads the current review registry for the project. A reply that is not JSON with ok set
        /// to true raises InvalidOperationException, while HTTP failures surface as the
        /// WebException from GetResponseAsync because this method does not pass them to
        /// PortalError.
        /// </summary>
        public async Task<PortalModelReviewSnapshot> FetchAsync(PortalIdentity identity, PortalProjectAccess access)
        {
            EnsureAccess(identity, access);
            var request = CreateRequest(identity, access, "GET");
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var envelope = Json.Deserialize<PortalModelReviewEnvelope>(await reader.ReadToEndAsync().ConfigureAwait(false));
                if (envelope == null || !envelope.ok)
                    throw new InvalidOperationException("Le portail n'a pas retourné le registre des indices.");
                return envelope.review;
            }
        }

        public async Task<PortalModelReviewPublishResult> PublishAsync(
            PortalIdentity identity,
            PortalProjectAccess access,
            PortalModelReviewSnapshot publication)
        {
            EnsureAccess(identity, access);
            // Publishing needs topic edit rights, and the company_contributor role is refused even
            // when it has them; the role comparison ignores case.
            if (!access.CanEditTopics || string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Votre profil ne peut pas publier un indice de maquette.");
            // Exactly one model revision per call is accepted, which is the shape
            // PreparePublication builds; a null, empty or multi-revision snapshot is rejected
            // before any network traffic.
            if (publication == null || publication.modelRevisions == null || publication.modelRevisions.Length != 1)
                throw new InvalidOperationException("L'indice de maquette à publier n'est pas valide.");

            var request = CreateRequest(identity, access, "PUT");
            var body = Encoding.UTF8.GetBytes(Json.Serialize(publication));
            // The length comes from the UTF-8 byte count, not the string length, so accented
            // characters in labels or author names are counted correctly.
            request.ContentLength = body.Length;
            // Both the upload and the response read are inside the try, so a WebException from
            // either becomes an InvalidOperationException through PortalError; the
            // InvalidOperationException for a reply without ok passes through unchanged.
            try
            {
                using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                    await stream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
                using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                {
                    var result = Json.Deserialize<PortalModelReviewPublishResult>(await reader.ReadToEndAsync().ConfigureAwait(false));
                    if (result == null || !result.ok)
                        throw new InvalidOperationException("Le portail n'a pas confirmé la publication de l'indice.");
                    return result;
                }
            }
            catch (WebException ex)
            {
                throw PortalError(ex, "La publication de l'indice n'a pas abouti.");
            }
        }

        /// <summary>
        /// Builds the publication locally without contacting the portal. Checks run in order:
        /// project id, that the file exists, the .nwd extension (case-insensitive), then the store.
        /// The whole model file is read to hash it, so the cost grows with the model size.
        /// </summary>
        public static PortalModelReviewSnapshot PreparePublication(
            string projectId,
            string nwdPath,
            string phase,
            int index,
            string label,
            string publishedBy,
            BcfProjectStore store,
            string assetsPath,
            bool firstRevision)
        {
            if (string.IsNullOrWhiteSpace(projectId)) throw new ArgumentException("L'affaire portail est requise.", "projectId");
            if (string.IsNullOrWhiteSpace(nwdPath) || !File.Exists(nwdPath))
                throw new FileNotFoundException("La maquette NWD est introuvable.", nwdPath);
            if (!string.Equals(Path.GetExtension(nwdPath), ".nwd", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La publication d'un indice exige une maquette fédérée enregistrée au format NWD.");
            if (store == null) throw new ArgumentNullException("store");

            var nwd = new FileInfo(nwdPath);
            var sha256 = ComputeSha256(nwdPath);
            // The revision id depends only on file content: publishing the same unchanged NWD
            // twice yields the same id, and any changed byte yields a new one.
            var revisionId = "model-" + sha256;
            // One UTC timestamp in round-trip format is reused for the snapshot, the revision and
            // every observation, so they all carry the same time.
            var now = DateTime.UtcNow.ToString("o");
            var author = string.IsNullOrWhiteSpace(publishedBy) ? "Intervenant projet" : publishedBy.Trim();
            // Null topics and topics without a Guid are skipped, because the Guid feeds both
            // topicId and the observation id; a null topic list gives no observations.
            var observations = (store.Topics ?? new List<BcfTopic>())
                .Where(topic => topic != null && !string.IsNullOrWhiteSpace(topic.Guid))
                .Select(topic => BuildObservation(topic, revisionId, firstRevision, assetsPath, now, author))
                .ToArray();

            // revision is the current Unix time in milliseconds, never below 1, and acts as the
            // snapshot's version number.
            return new PortalModelReviewSnapshot
            {
                schema = "lanrilor-model-review/1",
                projectId = projectId.Trim(),
                revision = Math.Max(1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
                updatedAt = now,
                updatedBy = author,
                modelRevisions = new[]
                {
                    new PortalModelRevision
                    {
                        // The label falls back to the index. With index 0 and no label the result
                        // is "Indice 1" with index 0; with index -3 it is also "Indice 1" with
                        // index 0. The revision starts with status processing and conversion
                        // queued.
                        id = revisionId,
                        label = string.IsNullOrWhiteSpace(label) ? "Indice " + Math.Max(1, index) : label.Trim(),
                        index = Math.Max(0, index),
                        phase = NormalizePhase(phase),
                        sourceFileName = nwd.Name,
                        sourceFormat = "NWD",
                        sha256 = sha256,
                        byteLength = nwd.Length,
                        status = "processing",
                        publishedAt = now,
                        publishedBy = author,
                        conversionStatus = "queued"
                    }
                },
                observations = observations
            };
        }

        /// <summary>
        /// Returns the same snapshot as PreparePublication, serialized by the shared serializer, so
        /// the exact body PublishAsync would send can be inspected; it has the same file-read cost
        /// and the same exceptions.
        /// </summary>
        public static string BuildPublicationJsonForDiagnostics(
            string projectId,
            string nwdPath,
            string phase,
            int index,
            string label,
            string publishedBy,
            BcfProjectStore store,
            string assetsPath,
            bool firstRevision)
        {
            return Json.Serialize(PreparePublication(projectId, nwdPath, phase, index, label, publishedBy, store, assetsPath, firstRevision));
        }

        /// <summary>
        /// Fetch and publish share this one URL, built from the escaped project id so that spaces
        /// or slashes stay inside a single path segment; the requests differ only in method.
        /// Connect and read/write timeouts are 30 seconds each.
        /// </summary>
        private HttpWebRequest CreateRequest(PortalIdentity identity, PortalProjectAccess access, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(access.Id) + "/model-revisions");
            request.Method = method;
            request.Accept = "application/json";
            request.ContentType = "application/json; charset=utf-8";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + identity.Token;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            return request;
        }

        /// <summary>
        /// Rejects a missing identity or project, a blank token or a blank project id before any
        /// request is built, because CreateRequest uses the token and id without checking them.
        /// </summary>
        private static void EnsureAccess(PortalIdentity identity, PortalProjectAccess access)
        {
            if (identity == null || access == null || string.IsNullOrWhiteSpace(identity.Token) || string.IsNullOrWhiteSpace(access.Id))
                throw new InvalidOperationException("Reconnectez-vous au portail Orbis avant de publier un indice.");
        }

        /// <summary>
        /// The observation id is a SHA-256 of the trimmed topic Guid, a colon and the revision id,
        /// so it stays the same for a given topic and revision. A first revision marks observations
        /// as reference, and later ones as to_review. The viewpoint Guid and snapshot asset are
        /// kept only as a pair: if either is missing, both are left empty.
        /// </summary>
        private static PortalTopicModelObservation BuildObservation(BcfTopic topic, string revisionId, bool firstRevision, string assetsPath, string now, string author)
        {
            var viewpoint = topic.Viewpoint;
            var asset = SnapshotAssetId(viewpoint, assetsPath);
            var hasSnapshot = viewpoint != null && !string.IsNullOrWhiteSpace(viewpoint.Guid) && !string.IsNullOrWhiteSpace(asset);
            return new PortalTopicModelObservation
            {
                id = "observation-" + HashText(topic.Guid.Trim() + ":" + revisionId),
                topicId = topic.Guid.Trim(),
                modelRevisionId = revisionId,
                reviewStatus = firstRevision ? "reference" : "to_review",
                viewpointGuid = hasSnapshot ? viewpoint.Guid.Trim() : string.Empty,
                snapshotAssetId = hasSnapshot ? asset : string.Empty,
                componentKeys = new string[0],
                notes = string.Empty,
                updatedAt = now,
                updatedBy = author
            };
        }

        /// <summary>
        /// Returns empty when there is no viewpoint, no assets folder, no snapshot file name, no
        /// such file, fewer than eight readable bytes, or a header different from PngSignature.
        /// Only the file-name part of SnapshotFile is used, so any folder in it is ignored and the
        /// file is looked up in assetsPath.
        /// </summary>
        private static string SnapshotAssetId(BcfViewpoint viewpoint, string assetsPath)
        {
            if (viewpoint == null || string.IsNullOrWhiteSpace(assetsPath)) return string.Empty;
            var fileName = Path.GetFileName(viewpoint.SnapshotFile ?? string.Empty);
            if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;
            var snapshotPath = Path.Combine(assetsPath, fileName);
            if (!File.Exists(snapshotPath)) return string.Empty;
            try
            {
                // Opened with shared read/write so an image still open elsewhere can be read; this
                // stream is closed before ComputeSha256 opens the file again.
                using (var stream = File.Open(snapshotPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var header = new byte[8];
                    if (stream.Read(header, 0, header.Length) != header.Length || !header.SequenceEqual(PngSignature))
                        return string.Empty;
                }
                // The asset id comes from the image content, so identical images share an id. I/O
                // or permission errors count as no snapshot instead of failing the whole
                // publication.
                return "asset-" + ComputeSha256(snapshotPath);
            }
            catch (IOException) { return string.Empty; }
            catch (UnauthorizedAccessException) { return string.Empty; }
        }

        /// <summary>
        /// Returns the hash as 64 lowercase hex characters. The 1 MiB buffer and sequential-scan
        /// hint suit large model files, and FileShare.ReadWrite lets the model stay open in another
        /// program.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576, FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(stream).Select(value => value.ToString("x2")));
        }

        /// <summary>
        /// Same lowercase hex SHA-256, taken over the UTF-8 bytes of a string; null is hashed as
        /// the empty string.
        /// </summary>
        private static string HashText(string value)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty)).Select(item => item.ToString("x2")));
        }

        /// <summary>
        /// Trims and upper-cases the phase and keeps it only if it is one of the six listed codes:
        /// " pro " becomes "PRO", while null or "xyz" becomes "SYN".
        /// </summary>
        private static string NormalizePhase(string value)
        {
            var normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            return new[] { "APS", "APD", "PRO", "SYN", "EXE", "DOE" }.Contains(normalized) ? normalized : "SYN";
        }

        /// <summary>
        /// Prefers the error field of a JSON error body, then its message field, then the fallback
        /// text. Any failure to read or parse the body is ignored, this method disposes the
        /// response, and the WebException is kept as the inner exception.
        /// </summary>
        private static InvalidOperationException PortalError(WebException ex, string fallback)
        {
            var message = string.Empty;
            var response = ex.Response as HttpWebResponse;
            if (response != null)
            {
                using (response)
                using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
                {
                    try
                    {
                        var error = Json.Deserialize<PortalModelReviewError>(reader.ReadToEnd());
                        message = !string.IsNullOrWhiteSpace(error?.error) ? error.error : error?.message;
                    }
                    catch { }
                }
            }
            return new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? fallback : message, ex);
        }
    }

    /// <summary>
    /// The whole review registry as exchanged with the portal. The arrays start empty, so a JSON
    /// body that omits them deserializes to empty arrays rather than null.
    /// </summary>
    public sealed class PortalModelReviewSnapshot
    {
        public string schema { get; set; }
        public string projectId { get; set; }
        public long revision { get; set; }
        public string updatedAt { get; set; }
        public string updatedBy { get; set; }
        public PortalModelRevision[] modelRevisions { get; set; } = new PortalModelRevision[0];
        public PortalTopicModelObservation[] observations { get; set; } = new PortalTopicModelObservation[0];
    }

    /// <summary>
    /// PreparePublication fills only the naming, fingerprint and status fields; the source file,
    /// upload, conversion and viewer fields are left null there.
    /// </summary>
    public sealed class PortalModelRevision
    {
        public string id { get; set; }
        public string label { get; set; }
        public int index { get; set; }
        public string phase { get; set; }
        public string sourceFileName { get; set; }
        public string sourceFormat { get; set; }
        public string sha256 { get; set; }
        public long byteLength { get; set; }
        public string status { get; set; }
        public string publishedAt { get; set; }
        public string publishedBy { get; set; }
        public string sourceFileId { get; set; }
        public string sourceObjectPath { get; set; }
        public string sourceUploadedAt { get; set; }
        public string conversionJobId { get; set; }
        public string conversionStatus { get; set; }
        public string conversionMessage { get; set; }
        public string viewerManifestPath { get; set; }
    }

    public sealed class PortalTopicModelObservation
    {
        public string id { get; set; }
        public string topicId { get; set; }
        public string modelRevisionId { get; set; }
        public string reviewStatus { get; set; }
        public string viewpointGuid { get; set; }
        public string snapshotAssetId { get; set; }
        public string[] componentKeys { get; set; } = new string[0];
        public string notes { get; set; }
        public string updatedAt { get; set; }
        public string updatedBy { get; set; }
    }

    /// <summary>
    /// PublishAsync returns this only when ok is true.
    /// </summary>
    public sealed class PortalModelReviewPublishResult
    {
        public bool ok { get; set; }
        public string result { get; set; }
        public long revision { get; set; }
        public string updatedAt { get; set; }
        public int modelRevisionCount { get; set; }
        public int observationCount { get; set; }
    }

    /// <summary>
    /// FetchAsync reads review only when ok is true; PortalModelReviewError is read by PortalError,
    /// which uses error before message.
    /// </summary>
    internal sealed class PortalModelReviewEnvelope { public bool ok { get; set; } public PortalModelReviewSnapshot review { get; set; } }
    internal sealed class PortalModelReviewError { public string error { get; set; } public string message { get; set; } }
}
