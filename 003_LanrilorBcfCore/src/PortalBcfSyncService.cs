/*
 * Talks to the portal's per-project plugin API over HttpWebRequest, sending a bearer token and
 * usually a phase header. Direct calls run at once and throw on refusal; these cover comments,
 * attachments, views, closure, topic deletion and fetching. Whole-session publication goes through
 * one latest-wins slot, _pending, which Enqueue or a background preparation fills and a one-shot
 * timer or FlushAsync drains. PublishAsync lists assets already stored remotely, uploads the rest,
 * then PUTs the session JSON, and re-queues on failure with a growing delay. Shared state is
 * guarded by _gate, and binary assets are named by the SHA-256 of their bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Web.Script.Serialization;

namespace Lanrilor.Bcf.Core
{
    // Fusionne les sessions BCF locales avec les sujets, commentaires, vues et captures
    // autorisés par l'abonnement au portail. Aucun stockage d'identifiant local.
    public sealed class PortalBcfSyncService : IDisposable
    {
        readonly string _portalUrl;
        /// <summary>
        /// One serializer is shared by every call; its length limit uses the same 64 × 1024 × 1024
        /// figure as the byte cap FetchAsync puts on the snapshot download.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        /// <summary>
        /// One-shot timer: every arm passes Timeout.Infinite as the period, so each callback runs
        /// once and the next run must be armed explicitly by Enqueue, a preparation, OnTimer or
        /// ScheduleRetry. It is created lazily on first use and dropped in Dispose.
        /// </summary>
        Timer _timer;
        /// <summary>
        /// Single slot for the next whole-session publication. A newer request overwrites it
        /// instead of queuing behind it, so only the latest state is sent; a publisher empties the
        /// slot when it takes the object and may put the same object back after a failure.
        /// </summary>
        PendingPublication _pending;
        /// <summary>
        /// True while one publication is in flight; OnTimer and FlushAsync both check it, so at
        /// most one session PUT runs at a time.
        /// </summary>
        bool _publishing;
        /// <summary>
        /// Outboxes keyed by the full path of the assets folder, compared case-insensitively, so
        /// two spellings of the same folder share one outbox.
        /// </summary>
        readonly Dictionary<string, BcfContributionOutbox> _contributionOutboxes = new Dictionary<string, BcfContributionOutbox>(StringComparer.OrdinalIgnoreCase);
        string _phase = "SYN";
        /// <summary>
        /// Number of background preparations started by EnqueueFromStoreFile and not yet finished;
        /// while above zero, IsBusy is true and FlushAsync waits.
        /// </summary>
        int _preparing;
        /// <summary>
        /// Lock for _pending, _publishing, _preparing, _timer, the outboxes, the view-state cache
        /// and _latestRequestedRevision, which are touched from the UI thread, timer callbacks and
        /// pool tasks.
        /// </summary>
        readonly object _gate = new object();
        /// <summary>
        /// Downloaded view states keyed by asset id; because an id is derived from the hash of the
        /// stored bytes, an entry stays valid for that id across later fetches.
        /// </summary>
        readonly Dictionary<string, BcfViewStatePayload> _viewStateCache = new Dictionary<string, BcfViewStatePayload>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Last revision handed out by NextRevision; each new revision is the larger of the clock
        /// and this value plus one, so no two requests share a revision (see Enqueue).
        /// </summary>
        long _lastRevision;
        /// <summary>
        /// Highest revision requested so far; a background preparation installs its result only if
        /// its revision still equals this value, so a slower, older preparation cannot overwrite a
        /// newer request.
        /// </summary>
        long _latestRequestedRevision;

        public PortalBcfSyncService(string portalUrl)
        {
            // Trailing slashes are trimmed because every URL appends a path beginning with '/'; a
            // base ending in '/' would otherwise produce a double slash. A null argument becomes
            // the empty string.
            _portalUrl = (portalUrl ?? string.Empty).TrimEnd('/');
        }

        /// <summary>
        /// Carries a user-facing status text and a success flag; always raised through Raise, which
        /// swallows handler exceptions.
        /// </summary>
        public event Action<string, bool> StatusChanged;

        /// <summary>Déclenché après qu'une contribution de la file locale a été synchronisée.</summary>
        public event Action<string, PortalBcfRemoteComment> ContributionPublished;

        public bool HasPendingContributions
        {
            // Read under _gate because GetContributionOutbox can add outboxes from any caller
            // thread.
            get { lock (_gate) return _contributionOutboxes.Values.Any(outbox => outbox.HasPending); }
        }

        public bool IsBusy
        {
            // The three busy states are read under one lock, so the answer reflects a single
            // instant rather than a mix of before and after a hand-over.
            get { lock (_gate) return _pending != null || _publishing || _preparing > 0; }
        }

        public void EnqueueCommentContribution(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfComment comment, string assetsPath, string operation = "create", string expectedModifiedAt = null)
        {
            // The contribution goes to the outbox of this assets folder; operation and
            // expectedModifiedAt are passed on unchanged.
            GetContributionOutbox(assetsPath).Enqueue(identity, access, topicId, comment, operation, expectedModifiedAt);
        }

        public void ResumeCommentContributions(PortalIdentity identity, PortalProjectAccess access, string assetsPath)
        {
            GetContributionOutbox(assetsPath).Resume(identity, access);
        }

        public void EnqueueViewContribution(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfViewpoint viewpoint, string snapshotPath, string commentText, string assetsPath)
        {
            GetContributionOutbox(assetsPath).EnqueueView(identity, access, topicId, viewpoint, snapshotPath, commentText);
        }

        BcfContributionOutbox GetContributionOutbox(string assetsPath)
        {
            // Path.GetFullPath normalizes relative paths and '..' segments before the lookup, so
            // two routes to one folder map to one key; it throws for a null or invalid path before
            // the lock is taken.
            var key = Path.GetFullPath(assetsPath);
            lock (_gate)
            {
                BcfContributionOutbox outbox;
                if (!_contributionOutboxes.TryGetValue(key, out outbox))
                    _contributionOutboxes[key] = outbox = new BcfContributionOutbox(this, key, Raise);
                return outbox;
            }
        }
        internal void RaiseContributionPublished(string topicId, PortalBcfRemoteComment comment)
        {
            // Subscriber exceptions are swallowed, so a faulty handler cannot break the caller
            // that reported the publication.
            try { ContributionPublished?.Invoke(topicId, comment); }
            catch { }
        }

        void StopContributionOutboxes()
        {
            // Disposes every outbox while holding _gate, which also keeps GetContributionOutbox
            // from adding one during the loop.
            lock (_gate) foreach (var outbox in _contributionOutboxes.Values) outbox.Dispose();
        }
        public Task<PortalBcfRemoteComment> AddCommentWithAttachmentsAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfComment comment, string assetsPath)
        {
            // POST creates the comment at the collection URL; PATCH and DELETE address the comment
            // by its Guid in the path.
            return SendCommentAsync(identity, access, topicId, comment, assetsPath, "POST");
        }

        public Task<PortalBcfRemoteComment> UpdateCommentAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfComment comment, string assetsPath = null, string expectedModifiedAt = null)
        {
            return SendCommentAsync(identity, access, topicId, comment, assetsPath, "PATCH", expectedModifiedAt);
        }

        public Task<PortalBcfRemoteComment> DeleteCommentAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, string commentId, string expectedModifiedAt = null)
        {
            // Only the Guid matters for deletion: the text and attachment checks are skipped for
            // DELETE, and the body carries just topicId and expectedModifiedAt.
            return SendCommentAsync(identity, access, topicId, new BcfComment { Guid = commentId }, null, "DELETE", expectedModifiedAt);
        }

        async Task<PortalBcfRemoteComment> SendCommentAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfComment comment, string assetsPath, string method, string expectedModifiedAt = null)
        {
            // Rights are checked before any request; a missing identity, access, token or comment
            // right throws InvalidOperationException and nothing is sent.
            if (identity == null || access == null || !access.CanCommentTopics || string.IsNullOrWhiteSpace(identity.Token))
                throw new InvalidOperationException("Votre profil ne peut pas commenter cette session BCF.");
            Guid stableCommentId;
            // comment.Guid must parse as a GUID because it is the id of a POST and the path
            // segment of PATCH and DELETE; a comment without one fails here with
            // ArgumentException.
            if (string.IsNullOrWhiteSpace(topicId) || comment == null || !Guid.TryParse(comment.Guid, out stableCommentId))
                throw new ArgumentException("Le sujet et l'identifiant stable du commentaire sont requis.");
            var attachments = comment.Attachments ?? new List<BcfCommentAttachment>();
            // A null attachment list counts as empty; six attachments throw, five pass.
            if (attachments.Count > 5)
                throw new InvalidDataException("Cinq pièces jointes maximum par commentaire.");
            if (method != "DELETE")
            {
                if (string.IsNullOrWhiteSpace(comment.Text) && attachments.Count == 0)
                    throw new InvalidDataException("Le commentaire doit contenir un texte ou une pièce jointe.");
                // Attachments with a local file are uploaded before the JSON is built.
                // UploadCommentAttachmentAsync overwrites AssetId, ByteLength and ContentType with
                // the portal's values, and ToRemoteAttachments below serializes those. Without
                // assetsPath nothing is uploaded and the existing values are sent as they are.
                foreach (var attachment in attachments)
                    if (!string.IsNullOrWhiteSpace(attachment.LocalFile) && !string.IsNullOrWhiteSpace(assetsPath))
                        await UploadCommentAttachmentAsync(identity, access, topicId, attachment, assetsPath).ConfigureAwait(false);
            }

            // expectedModifiedAt is serialized even when null, as JSON null; the body text is
            // trimmed, and a missing viewpoint link becomes the empty string.
            var json = method == "DELETE"
                ? Json.Serialize(new { topicId, expectedModifiedAt })
                : Json.Serialize(new
                {
                    id = comment.Guid,
                    topicId,
                    body = (comment.Text ?? string.Empty).Trim(),
                    viewpointGuid = comment.ViewpointGuid ?? string.Empty,
                    attachments = ToRemoteAttachments(attachments),
                    expectedModifiedAt
                });
            var suffix = "/bcf/comments" + (method == "POST" ? string.Empty : "/" + Uri.EscapeDataString(comment.Guid));
            var bytes = Encoding.UTF8.GetBytes(json);
            // The declared length is the UTF-8 byte count, so accented text is sent with its real
            // size rather than its character count.
            var request = CreateAuthorizedRequest(identity, access, suffix, method, "application/json; charset=utf-8", bytes.Length);
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                // An error status already throws WebException from GetResponseAsync; a successful
                // reply without ok and a comment throws InvalidOperationException, so the caller
                // only ever gets a confirmed comment.
                var envelope = Json.Deserialize<CommentEnvelope>(body);
                if (envelope == null || !envelope.ok || envelope.comment == null)
                    throw new InvalidOperationException("Le portail n'a pas confirmé la modification du commentaire.");
                return envelope.comment;
            }
        }

        public async Task UploadCommentAttachmentAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfCommentAttachment attachment, string assetsPath)
        {
            if (attachment == null) throw new ArgumentNullException("attachment");
            // The whole file is read and checked into memory before the request is opened, so a
            // read or validation failure aborts before anything is sent.
            var localPath = BcfCommentFiles.ResolveLocalPath(assetsPath, attachment.LocalFile);
            var bytes = BcfCommentFiles.ReadValidated(localPath);
            var contentType = BcfCommentFiles.ContentType(attachment.FileName);
            // The current AssetId is the path key, and the topic and file name travel in the query
            // string, all escaped.
            var suffix = "/bcf-attachments/" + Uri.EscapeDataString(attachment.AssetId) + "?topicId=" + Uri.EscapeDataString(topicId) + "&fileName=" + Uri.EscapeDataString(attachment.FileName);
            var request = CreateAuthorizedRequest(identity, access, suffix, "PUT", contentType, bytes.Length);
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                var envelope = Json.Deserialize<AttachmentEnvelope>(body);
                if (envelope == null || !envelope.ok || envelope.attachment == null) throw new InvalidOperationException("Le portail n'a pas confirmé la pièce jointe.");
                // The portal's reply replaces the asset id, length and content type on the
                // caller's attachment object in place; SendCommentAsync depends on this before
                // serializing.
                attachment.AssetId = envelope.attachment.assetId;
                attachment.ByteLength = envelope.attachment.byteLength;
                attachment.ContentType = envelope.attachment.contentType;
            }
        }

        public Task<byte[]> DownloadCommentAttachmentAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, string assetId)
        {
            return DownloadCommentAttachmentAsync(identity, access, topicId, assetId, CancellationToken.None);
        }

        public async Task<byte[]> DownloadCommentAttachmentAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, string assetId, CancellationToken cancellationToken)
        {
            // Reading needs only a signed-in identity; no comment right is checked here, unlike
            // SendCommentAsync.
            if (identity == null || access == null || string.IsNullOrWhiteSpace(identity.Token)) throw new InvalidOperationException("Connectez-vous pour consulter cette pièce jointe.");
            var suffix = "/bcf-attachments/" + Uri.EscapeDataString(assetId) + "?topicId=" + Uri.EscapeDataString(topicId);
            var request = CreateAuthorizedRequest(identity, access, suffix, "GET", "application/octet-stream", 0);
            // The download is capped at 4 × 1024 × 1024 bytes and 30 seconds by
            // ReadHttpBytesAsync.
            return await ReadHttpBytesAsync(request, 4 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
        }

        public Task CacheCommentAttachmentsAsync(PortalIdentity identity, PortalProjectAccess access, IEnumerable<BcfTopic> topics, string assetsPath)
        {
            return CacheCommentAttachmentsAsync(identity, access, topics, assetsPath, CancellationToken.None);
        }

        public async Task CacheCommentAttachmentsAsync(PortalIdentity identity, PortalProjectAccess access, IEnumerable<BcfTopic> topics, string assetsPath, CancellationToken cancellationToken)
        {
            // The folder is created first so that ResolveLocalPath and WriteAllBytes below have a
            // target. Attachments of deleted comments are never cached.
            Directory.CreateDirectory(assetsPath);
            foreach (var topic in topics ?? Enumerable.Empty<BcfTopic>())
            {
                foreach (var attachment in (topic.Comments ?? new List<BcfComment>()).Where(comment => !comment.IsDeleted).SelectMany(comment => comment.Attachments ?? new List<BcfCommentAttachment>()))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // An attachment whose local file passes ReadValidated is kept as it is.
                    // IOException or InvalidDataException from that check fall through to a fresh
                    // download instead of failing the whole pass.
                    if (!string.IsNullOrWhiteSpace(attachment.LocalFile))
                    {
                        try { BcfCommentFiles.ReadValidated(BcfCommentFiles.ResolveLocalPath(assetsPath, attachment.LocalFile)); continue; }
                        catch (IOException) { }
                        catch (InvalidDataException) { }
                    }
                    // Downloads run one after another, and any failure, including the size or time
                    // limit, ends the pass for all remaining topics with that exception.
                    var bytes = await DownloadCommentAttachmentAsync(identity, access, topic.Guid, attachment.AssetId, cancellationToken).ConfigureAwait(false);
                    string digest;
                    // Content check: AssetId must equal "asset-" followed by the lowercase hex
                    // SHA-256 of the received bytes, compared case-insensitively. For bytes
                    // hashing to ab12…, only "asset-ab12…" passes, so altered or misrouted content
                    // is rejected before it reaches disk.
                    using (var hash = SHA256.Create()) digest = string.Concat(hash.ComputeHash(bytes).Select(value => value.ToString("x2")));
                    if (!string.Equals(attachment.AssetId, "asset-" + digest, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Le contenu reçu ne correspond pas à la pièce jointe publiée.");
                    BcfCommentFiles.ContentType(attachment.FileName);
                    // The local name comes from the digest and the lower-cased extension; Plan.PNG
                    // with digest ab12… becomes comment-ab12….png. Identical content from two
                    // comments therefore shares one file, and an existing file is not rewritten.
                    var localName = "comment-" + digest + Path.GetExtension(attachment.FileName).ToLowerInvariant();
                    var localPath = BcfCommentFiles.ResolveLocalPath(assetsPath, localName);
                    if (!File.Exists(localPath)) File.WriteAllBytes(localPath, bytes);
                    // The written or already present file is validated again before LocalFile is
                    // set, so LocalFile is only assigned a file that passed ReadValidated here.
                    BcfCommentFiles.ReadValidated(localPath);
                    attachment.LocalFile = localName;
                }
            }
        }

        static PortalBcfRemoteAttachment[] ToRemoteAttachments(IEnumerable<BcfCommentAttachment> attachments)
        {
            // Null entries are dropped and each remaining attachment maps one-to-one to its wire
            // shape; a null list gives an empty array.
            return (attachments ?? Enumerable.Empty<BcfCommentAttachment>()).Where(item => item != null).Select(item => new PortalBcfRemoteAttachment { id = item.Id, assetId = item.AssetId, fileName = item.FileName, contentType = item.ContentType, byteLength = item.ByteLength }).ToArray();
        }

        static async Task<byte[]> ReadHttpBytesAsync(HttpWebRequest request, long maximumBytes, CancellationToken cancellationToken)
        {
            // A linked source joins the caller's token to a 30-second budget that covers the
            // connection, the headers and the full body.
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                budget.CancelAfter(TimeSpan.FromSeconds(30));
                // Cancellation from either source aborts the request, because GetResponseAsync
                // takes no token and can only be interrupted this way.
                using (var registration = budget.Token.Register(request.Abort))
                {
                    try
                    {
                        budget.Token.ThrowIfCancellationRequested();
                        var response = await request.GetResponseAsync().ConfigureAwait(false);
                        using (var httpResponse = (HttpWebResponse)response)
                        using (var input = httpResponse.GetResponseStream() ?? Stream.Null)
                        using (var output = new MemoryStream())
                        {
                            // The declared length is checked first, so an oversize reply fails
                            // before reading. An unknown length of -1 passes, and the running
                            // check then stops the read once the total would pass the cap. For
                            // example, with a 64 KiB cap and 60 KiB already read, an 8 KiB chunk
                            // throws.
                            if (httpResponse.ContentLength > maximumBytes) throw new InvalidDataException("La ressource reçue dépasse la taille autorisée.");
                            var buffer = new byte[81920]; int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, budget.Token).ConfigureAwait(false)) > 0)
                            {
                                if (output.Length + read > maximumBytes) throw new InvalidDataException("La ressource reçue dépasse la taille autorisée.");
                                output.Write(buffer, 0, read);
                            }
                            // A cancellation that lands after the last read still discards the
                            // bytes instead of returning them.
                            budget.Token.ThrowIfCancellationRequested();
                            return output.ToArray();
                        }
                    }
                    catch (Exception exception) when (budget.IsCancellationRequested && (exception is WebException || exception is IOException || exception is OperationCanceledException))
                    {
                        // Le jeton utilisateur prime sur l'annulation déclenchée par le délai.
                        cancellationToken.ThrowIfCancellationRequested();
                        // Reached only when the budget, not the caller, caused the cancellation;
                        // the 30-second limit surfaces as TimeoutException with the original error
                        // inside. Exceptions raised without any cancellation do not match the
                        // filter and propagate unchanged.
                        throw new TimeoutException("Le téléchargement LANRILOR a dépassé son délai de 30 secondes.", exception);
                    }
                }
            }
        }
        /// <summary>
        /// The current phase name, sent in the phase header of every direct request; queued
        /// publications carry the phase taken from their own store instead.
        /// </summary>
        public string Phase
        {
            get { return _phase; }
            set
            {
                var phase = BcfPhases.Require(value);
                // Une publication déjà planifiée appartient à la phase où elle a été produite.
                // Interdire le changement pendant qu'elle attend ou s'exécute évite d'envoyer
                // par erreur ses métadonnées dans la nouvelle phase.
                if (_phase != phase && IsBusy)
                    throw new InvalidOperationException("Attendez la fin de la synchronisation avant de changer de phase.");
                _phase = phase;
            }
        }

        public async Task<PortalBcfPhaseInfo> GetPhasesAsync(PortalIdentity identity, PortalProjectAccess access)
        {
            if (identity == null || access == null) throw new InvalidOperationException("Reconnectez votre compte LANRILOR.");
            // Built by hand and sends no phase header, unlike CreateAuthorizedRequest; the reply
            // is capped at 64 KiB.
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(access.Id) + "/bcf/phases");
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + identity.Token;
            request.Accept = "application/json"; request.Timeout = 15000;
            var bytes = await ReadHttpBytesAsync(request, 64 * 1024, CancellationToken.None).ConfigureAwait(false);
            var info = Json.Deserialize<PortalBcfPhaseInfo>(Encoding.UTF8.GetString(bytes));
            // The portal must confirm phase isolation and list at least one phase; otherwise the
            // caller gets an exception rather than a partial answer.
            if (info == null || !info.phaseIsolation || info.phases == null || info.phases.Length == 0)
                throw new InvalidOperationException("Le portail ne confirme pas encore la séparation des phases. Ouverture bloquée pour protéger les BCF.");
            // legacyPhase and every listed phase go through BcfPhases.Require, the same check the
            // Phase setter applies, before info is returned.
            BcfPhases.Require(info.legacyPhase);
            foreach (var phase in info.phases) BcfPhases.Require(phase);
            return info;
        }
        public Task<PortalBcfRemoteSnapshot> FetchAsync(PortalIdentity identity, PortalProjectAccess access)
        {
            return FetchAsync(identity, access, null, CancellationToken.None);
        }

        public Task<PortalBcfRemoteSnapshot> FetchAsync(PortalIdentity identity, PortalProjectAccess access, LanrilorTopicContextKind? context)
        {
            return FetchAsync(identity, access, context, CancellationToken.None);
        }

        public Task<PortalBcfRemoteSnapshot> FetchAsync(PortalIdentity identity, PortalProjectAccess access, CancellationToken cancellationToken)
        {
            return FetchAsync(identity, access, null, cancellationToken);
        }

        public async Task<PortalBcfRemoteSnapshot> FetchAsync(PortalIdentity identity, PortalProjectAccess access, LanrilorTopicContextKind? context, CancellationToken cancellationToken)
        {
            // A missing identity, access or token returns null instead of throwing, so a caller
            // who is not signed in simply gets no snapshot.
            if (identity == null || access == null || string.IsNullOrWhiteSpace(identity.Token))
                return null;
            // A null context requests every topic; TwoDimensional maps to "2d" and any other value
            // to "3d".
            var suffix = context.HasValue ? "?context=" + (context.Value == LanrilorTopicContextKind.TwoDimensional ? "2d" : "3d") : string.Empty;
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(access.Id) + "/bcf" + suffix);
            request.Method = "GET";
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + identity.Token;
            request.Headers["X-Lanrilor-BCF-Phase"] = Phase;
            request.Timeout = 15000;
            var responseBytes = await ReadHttpBytesAsync(request, 64 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
            var envelope = Json.Deserialize<RemoteEnvelope>(Encoding.UTF8.GetString(responseBytes));
            // The reply must confirm isolation and echo exactly the phase that was sent, compared
            // ordinally. A mismatch throws even when ok is true, so topics of another phase never
            // reach the caller; ok false with a matching phase gives null.
            if (envelope == null || !envelope.phaseIsolation || envelope.phase != Phase)
                throw new InvalidOperationException("Le portail ne confirme pas la phase ouverte. Synchronisation bloquée.");
            var snapshot = envelope.ok ? envelope.snapshot : null;
            // View states are stored as separate assets, so they are loaded into the snapshot's
            // viewpoints before it is returned.
            if (snapshot != null)
                await HydrateViewStateAssetsAsync(identity, access, snapshot, cancellationToken).ConfigureAwait(false);
            return snapshot;
        }

        public async Task<PortalBcfRemoteComment> AddCommentAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, string body, string viewpointGuid)
        {
            // Wraps the text in a comment without attachments; SendCommentAsync still requires
            // that comment's Guid to parse.
            return await AddCommentWithAttachmentsAsync(identity, access, topicId, new BcfComment { Text = body, ViewpointGuid = viewpointGuid }, null).ConfigureAwait(false);
        }

        public async Task<PortalBcfRemoteViewpoint> AddViewAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfViewpoint viewpoint, string snapshotPath, string comment)
        {
            // The right to add a view comes from the project's access policy rather than from a
            // flag on access itself.
            if (identity == null || access == null || !LanrilorAccessPolicy.For(access).CanAddViewOrCapture || string.IsNullOrWhiteSpace(identity.Token))
                throw new InvalidOperationException("Votre profil ne peut pas ajouter de vue à ce sujet.");
            if (viewpoint == null || string.IsNullOrWhiteSpace(topicId)) throw new ArgumentException("Le sujet et la vue sont requis.");
            var snapshotAssetId = string.Empty;
            // A snapshot path that is blank or names no existing file is ignored, and the view is
            // posted with an empty snapshotAssetId.
            if (!string.IsNullOrWhiteSpace(snapshotPath) && File.Exists(snapshotPath))
            {
                var snapshotUpload = await UploadContributionAssetAsync(identity, access, topicId, snapshotPath).ConfigureAwait(false);
                snapshotAssetId = snapshotUpload;
            }
            // Both uploads come before the POST, so the asset ids the view references exist on the
            // portal when it arrives; an upload failure throws and no view is created. A viewpoint
            // without state yields the empty string.
            var viewStateAssetId = await UploadContributionViewStateAsync(identity, access, topicId, viewpoint).ConfigureAwait(false);

            var camera = viewpoint.Camera ?? new BcfCamera();
            // The inline view is always index 0, and a snapshot-only view sends camera as null. A
            // missing camera is replaced by a default BcfCamera so that reading its fields cannot
            // throw.
            var json = Json.Serialize(new
            {
                topicId = topicId.Trim(),
                comment = (comment ?? string.Empty).Trim(),
                viewpoint = new
                {
                    guid = viewpoint.Guid,
                    index = 0,
                    label = viewpoint.DisplayName,
                    snapshotAssetId = snapshotAssetId,
                    viewStateAssetId = viewStateAssetId,
                    clippingPlanesJson = viewpoint.ClippingPlanesJson,
                    hostViewJson = viewpoint.CameraJson,
                    contextKind = viewpoint.ContextKind,
                    sourceDocumentId = viewpoint.SourceDocumentId,
                    snapshotOnly = viewpoint.SnapshotOnly,
                    camera = viewpoint.SnapshotOnly ? null : new
                    {
                        kind = camera.IsOrthographic ? "orthogonal" : "perspective",
                        position = new { x = camera.ViewPointX, y = camera.ViewPointY, z = camera.ViewPointZ },
                        direction = new { x = camera.DirectionX, y = camera.DirectionY, z = camera.DirectionZ },
                        upVector = new { x = camera.UpX, y = camera.UpY, z = camera.UpZ },
                        fieldOfView = camera.FieldOfViewDegrees,
                        viewToWorldScale = camera.ViewToWorldScale
                    },
                    componentGuids = viewpoint.ComponentGuids ?? new List<string>()
                }
            });
            var request = CreateAuthorizedRequest(identity, access, "/bcf/views", "POST", "application/json; charset=utf-8", json.Length);
            var bytes = Encoding.UTF8.GetBytes(json);
            request.ContentLength = bytes.Length;
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var confirmation = await reader.ReadToEndAsync().ConfigureAwait(false);
                var envelope = Json.Deserialize<ViewEnvelope>(confirmation);
                // Success needs ok and a returned viewpoint; the caller receives the portal's
                // version of the viewpoint.
                if (envelope == null || !envelope.ok || envelope.viewpoint == null) throw new InvalidOperationException("Le portail n'a pas confirmé la vue.");
                return envelope.viewpoint;
            }
        }

        public async Task ProposeClosureAsync(PortalIdentity identity, PortalProjectAccess access, string topicId)
        {
            if (identity == null || access == null || !LanrilorAccessPolicy.For(access).CanProposeClosure || string.IsNullOrWhiteSpace(identity.Token))
                throw new InvalidOperationException("Votre profil ne peut pas proposer la clôture.");
            // A null topic id is sent as the empty string. The reply body is read and discarded,
            // so success only means that no error status came back.
            var json = Json.Serialize(new { topicId = (topicId ?? string.Empty).Trim() });
            var bytes = Encoding.UTF8.GetBytes(json);
            var request = CreateAuthorizedRequest(identity, access, "/bcf/resolution", "POST", "application/json; charset=utf-8", bytes.Length);
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the whole file and compares its leading bytes with the PNG signature, with a limit
        /// of 24 × 1024 × 1024 bytes. The id is derived from the SHA-256 of the bytes, so the same
        /// image always maps to the same asset id.
        /// </summary>
        async Task<string> UploadContributionAssetAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, string path)
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 8 || bytes.Length > 24 * 1024 * 1024 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4e || bytes[3] != 0x47) throw new InvalidOperationException("La capture doit être un PNG valide de moins de 24 Mo.");
            string assetId;
            using (var hash = SHA256.Create()) assetId = "asset-" + string.Concat(hash.ComputeHash(bytes).Select(value => value.ToString("x2")));
            var suffix = "/bcf-assets/" + Uri.EscapeDataString(assetId) + "?topicId=" + Uri.EscapeDataString(topicId);
            var request = CreateAuthorizedRequest(identity, access, suffix, "PUT", "image/png", bytes.Length);
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) await reader.ReadToEndAsync().ConfigureAwait(false);
            return assetId;
        }

        /// <summary>
        /// The view state is compressed and hashed as in RegisterViewState, so a view posted here
        /// and one published with the session get the same asset id for identical state.
        /// </summary>
        async Task<string> UploadContributionViewStateAsync(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfViewpoint viewpoint)
        {
            var bytes = CompressViewState(viewpoint); if (bytes.Length == 0) return string.Empty;
            string assetId; using (var hash = SHA256.Create()) assetId = "asset-" + string.Concat(hash.ComputeHash(bytes).Select(value => value.ToString("x2")));
            var request = CreateAuthorizedRequest(identity, access, "/bcf-assets/" + Uri.EscapeDataString(assetId) + "?topicId=" + Uri.EscapeDataString(topicId), "PUT", "application/gzip", bytes.Length);
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false)) using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) await reader.ReadToEndAsync().ConfigureAwait(false);
            return assetId;
        }

        /// <summary>
        /// Shared builder for direct calls: bearer token, the current Phase in the phase header,
        /// 30-second timeouts and the caller's content length. The project id is escaped here;
        /// suffix is appended as given, so callers escape their own segments.
        /// </summary>
        HttpWebRequest CreateAuthorizedRequest(PortalIdentity identity, PortalProjectAccess access, string suffix, string method, string contentType, long contentLength)
        {
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(access.Id) + suffix);
            request.Method = method; request.Accept = "application/json"; request.ContentType = contentType;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + identity.Token;
            request.Headers["X-Lanrilor-BCF-Phase"] = Phase; request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.ContentLength = contentLength;
            return request;
        }
        public async Task DeleteTopicsAsync(PortalIdentity identity, PortalProjectAccess access, IEnumerable<string> topicIds)
        {
            if (identity == null || access == null || !access.CanDeleteTopics || string.IsNullOrWhiteSpace(identity.Token))
                throw new InvalidOperationException("Seul un administrateur désigné peut supprimer définitivement un sujet.");
            // Ids are trimmed, blanks are dropped and duplicates are removed case-insensitively:
            // [" A ", "a", ""] becomes ["A"]. An empty result sends nothing.
            var distinctIds = (topicIds ?? Enumerable.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (distinctIds.Length == 0) return;
            var json = Json.Serialize(new { topicIds = distinctIds });
            // One DELETE on the collection URL carries all ids in a JSON body.
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(access.Id) + "/bcf");
            request.Method = "DELETE"; request.Accept = "application/json"; request.ContentType = "application/json; charset=utf-8";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + identity.Token;
            request.Headers["X-Lanrilor-BCF-Phase"] = Phase; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            var bytes = Encoding.UTF8.GetBytes(json); request.ContentLength = bytes.Length;
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) await reader.ReadToEndAsync().ConfigureAwait(false);
        }


        public Task<byte[]> DownloadAssetAsync(PortalIdentity identity, PortalProjectAccess access, string assetId)
        {
            return DownloadAssetAsync(identity, access, assetId, CancellationToken.None);
        }

        public async Task<byte[]> DownloadAssetAsync(PortalIdentity identity, PortalProjectAccess access, string assetId, CancellationToken cancellationToken)
        {
            // Returns null without any request when not signed in or when the id is blank.
            if (identity == null || access == null || string.IsNullOrWhiteSpace(identity.Token) || string.IsNullOrWhiteSpace(assetId)) return null;
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(access.Id) + "/bcf-assets/" + Uri.EscapeDataString(assetId));
            request.Method = "GET";
            request.Accept = "image/png";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + identity.Token;
            request.Headers["X-Lanrilor-BCF-Phase"] = Phase;
            request.Timeout = 30000;
            var bytes = await ReadHttpBytesAsync(request, 20 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
            // Bytes that do not start with the full 8-byte PNG signature give null, so callers
            // receive either a PNG or nothing.
            return bytes.Length >= 8 && bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71 && bytes[4] == 13 && bytes[5] == 10 && bytes[6] == 26 && bytes[7] == 10 ? bytes : null;
        }
        async Task HydrateViewStateAssetsAsync(PortalIdentity identity, PortalProjectAccess access, PortalBcfRemoteSnapshot snapshot, CancellationToken cancellationToken)
        {
            // Only viewpoints that reference a view-state asset are considered; null topics, null
            // viewpoints and blank ids are skipped.
            var viewpoints = (snapshot.topics ?? new PortalBcfRemoteTopic[0])
                .Where(topic => topic != null)
                .SelectMany(topic => topic.viewpoints ?? new PortalBcfRemoteViewpoint[0])
                .Where(viewpoint => viewpoint != null && !string.IsNullOrWhiteSpace(viewpoint.viewStateAssetId))
                .ToList();
            if (viewpoints.Count == 0) return;
            // Several viewpoints may share one asset id, so each distinct id is resolved once,
            // from the cache when possible.
            var referencedAssets = viewpoints.Select(viewpoint => viewpoint.viewStateAssetId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var states = new Dictionary<string, BcfViewStatePayload>(StringComparer.OrdinalIgnoreCase);
            lock (_gate)
                foreach (var assetId in referencedAssets)
                {
                    BcfViewStatePayload cached;
                    if (_viewStateCache.TryGetValue(assetId, out cached)) states[assetId] = cached;
                }
            var missing = referencedAssets.Where(assetId => !states.ContainsKey(assetId)).ToArray();
            // At most four downloads run at once: each task waits on the semaphore before
            // requesting and releases it in finally, even on failure. Task.WhenAll completes
            // before the semaphore is disposed.
            using (var limiter = new SemaphoreSlim(4))
            foreach (var download in await Task.WhenAll(missing.Select(async assetId =>
            {
                await limiter.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    var downloaded = await DownloadViewStateAssetAsync(identity, access, assetId, cancellationToken).ConfigureAwait(false);
                    // A failed or invalid download becomes an entry with an empty key, which is
                    // filtered out below, so one bad asset leaves its viewpoints as they were
                    // instead of failing the fetch.
                    return downloaded.TryGetValue(out var loadedState) ? new KeyValuePair<string, BcfViewStatePayload>(assetId, loadedState) : new KeyValuePair<string, BcfViewStatePayload>(string.Empty, null);
                }
                finally { limiter.Release(); }
            })).ConfigureAwait(false)) if (!string.IsNullOrWhiteSpace(download.Key) && download.Value != null)
            {
                states[download.Key] = download.Value;
                // Only successful downloads enter the cache; failed ids are requested again on the
                // next fetch.
                lock (_gate) _viewStateCache[download.Key] = download.Value;
            }
            foreach (var viewpoint in viewpoints)
            {
                BcfViewStatePayload state;
                // A viewpoint whose state could not be obtained keeps what the snapshot JSON gave
                // it. Otherwise its component, visibility, colouring and clipping fields are
                // replaced, with null arrays becoming empty ones.
                if (!states.TryGetValue(viewpoint.viewStateAssetId, out state)) continue;
                viewpoint.componentReferences = state.componentReferences ?? new PortalBcfRemoteComponentReference[0];
                viewpoint.hasVisibilityState = state.hasVisibilityState;
                viewpoint.defaultVisibility = state.defaultVisibility;
                viewpoint.visibilityExceptions = state.visibilityExceptions ?? new PortalBcfRemoteComponentReference[0];
                viewpoint.coloring = state.coloring ?? new PortalBcfRemoteColoringGroup[0];
                viewpoint.clippingPlanes = state.clippingPlanes ?? new PortalBcfRemoteClippingPlane[0];
            }
        }
        async Task<ViewStateDownload> DownloadViewStateAssetAsync(PortalIdentity identity, PortalProjectAccess access, string assetId, CancellationToken cancellationToken)
        {
            // A caller cancellation is rethrown; every other failure, including the time limit
            // reported as TimeoutException, yields an empty ViewStateDownload.
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(access.Id) + "/bcf-assets/" + Uri.EscapeDataString(assetId));
                request.Method = "GET"; request.Accept = "application/gzip"; request.Headers[HttpRequestHeader.Authorization] = "Bearer " + identity.Token;
                request.Headers["X-Lanrilor-BCF-Phase"] = Phase; request.Timeout = 30000;
                var bytes = await ReadHttpBytesAsync(request, 20 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
                using (var input = new MemoryStream(bytes, false))
                {
                    // A reply shorter than two bytes cannot be a gzip stream, so it is treated as
                    // absent rather than raising an error.
                    if (input.Length < 2) return new ViewStateDownload();
                    input.Position = 0;
                using (var gzip = new System.IO.Compression.GZipStream(input, System.IO.Compression.CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[81920]; int read;
                    // The decompressed size is checked after each chunk and the state is dropped
                    // past 64 MiB, bounding memory even though the compressed body may be up to 20
                    // MiB. The caller's token is checked between chunks.
                    while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0) { cancellationToken.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); if (output.Length > 64 * 1024 * 1024) return new ViewStateDownload(); }
                    var payload = Json.Deserialize<BcfViewStatePayload>(Encoding.UTF8.GetString(output.ToArray()));
                    // Only a payload whose schema equals the exact string CompressViewState writes
                    // is accepted; any other schema, or JSON that parses to null, yields an empty
                    // result.
                    return payload == null || !string.Equals(payload.schema, "lanrilor-bcf-view-state/1", StringComparison.Ordinal) ? new ViewStateDownload() : new ViewStateDownload { State = payload };
                }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { return new ViewStateDownload(); }
        }

        /// <summary>
        /// Reply to an attachment upload; ok and attachment must both be present for the upload to
        /// count.
        /// </summary>
        sealed class AttachmentEnvelope { public bool ok { get; set; } public PortalBcfRemoteAttachment attachment { get; set; } }
        /// <summary>
        /// One queued whole-session publication. Phase, project, token and JSON are captured at
        /// enqueue time, so a later phase change or sign-out does not alter what it sends. On
        /// failure the same object is re-queued, keeping Attempts and UploadedAssetIds so that a
        /// retry does not upload again the assets that already went through.
        /// </summary>
        sealed class PendingPublication
        {
            public string Phase { get; set; }
            public string ProjectId { get; set; }
            public string Token { get; set; }
            public string Json { get; set; }
            public int Attempts { get; set; }
            public PendingAsset[] Assets { get; set; } = new PendingAsset[0];
            public HashSet<string> UploadedAssetIds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Asset waiting for upload, whose AssetId is derived from Bytes; the content type defaults
        /// to PNG.
        /// </summary>
        sealed class PendingAsset
        {
            public string AssetId { get; set; }
            public byte[] Bytes { get; set; }
            public string ContentType { get; set; } = "image/png";
        }
        /// <summary>
        /// Result of a view-state download; a null State means the asset was missing, invalid or
        /// unreadable.
        /// </summary>
        sealed class ViewStateDownload
        {
            public BcfViewStatePayload State { get; set; }
            public bool TryGetValue(out BcfViewStatePayload state) { state = State; return state != null; }
        }

        /// <summary>
        /// Wire shape of a compressed view-state asset, with property names matching the JSON keys.
        /// Defaults set by the initializers remain when a key is absent, so a payload without
        /// defaultVisibility reads as true.
        /// </summary>
        sealed class BcfViewStatePayload
        {
            public string schema { get; set; }
            public PortalBcfRemoteComponentReference[] componentReferences { get; set; } = new PortalBcfRemoteComponentReference[0];
            public bool hasVisibilityState { get; set; }
            public bool defaultVisibility { get; set; } = true;
            public PortalBcfRemoteComponentReference[] visibilityExceptions { get; set; } = new PortalBcfRemoteComponentReference[0];
            public PortalBcfRemoteColoringGroup[] coloring { get; set; } = new PortalBcfRemoteColoringGroup[0];
            public PortalBcfRemoteClippingPlane[] clippingPlanes { get; set; } = new PortalBcfRemoteClippingPlane[0];
        }
        /// <summary>
        /// Reply of the session endpoint, read by FetchAsync and before publishing; phaseIsolation
        /// and phase let FetchAsync reject a reply that belongs to another phase.
        /// </summary>
        sealed class RemoteEnvelope
        {
            public bool phaseIsolation { get; set; }
            public string phase { get; set; }
            public bool ok { get; set; }
            public PortalBcfRemoteSnapshot snapshot { get; set; }
        }
        sealed class CommentEnvelope { public bool ok { get; set; } public PortalBcfRemoteComment comment { get; set; } }
        sealed class ViewEnvelope { public bool ok { get; set; } public PortalBcfRemoteViewpoint viewpoint { get; set; } }

        public void Enqueue(PortalIdentity identity, PortalProjectAccess access, BcfSessionInfo session, BcfProjectStore store, string assetsPath)
        {
            // Returns silently when the session, store, right or token is missing; nothing is
            // queued and no status is raised.
            if (identity == null || access == null || session == null || store == null || !access.CanEditTopics || string.IsNullOrWhiteSpace(identity.Token)) return;
            Enqueue(identity, access, session.SessionId, session.SessionName, store, assetsPath);
        }

        public void Enqueue(PortalIdentity identity, PortalProjectAccess access, string sessionId, string sessionName, BcfProjectStore store, string assetsPath)
        {
            // Besides the edit right, the "company_contributor" role is excluded from
            // whole-session publication, and a refusal here is silent.
            if (identity == null || access == null || store == null || !access.CanEditTopics || string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(identity.Token)) return;
            // The revision is the larger of the current Unix time in milliseconds and the last
            // revision plus one. For example, with the clock at 900 000 ms and the last revision
            // at 4, the revision is 900 000.
            var revision = NextRevision();
            var assets = new Dictionary<string, PendingAsset>(StringComparer.OrdinalIgnoreCase);
            // The payload is built on the calling thread, and assets collects every snapshot and
            // view-state file it references so they can be uploaded later.
            var json = BuildPayload(access.Id, access.MetronomeId, sessionId, sessionName, store, assetsPath, revision, DateTime.UtcNow, identity.Name, assets);
            lock (_gate)
            {
                _latestRequestedRevision = Math.Max(_latestRequestedRevision, revision);
                // The new publication replaces any waiting one; its phase comes from the store,
                // not from the Phase property.
                _pending = new PendingPublication { Phase = BcfPhases.Require(store.Phase), ProjectId = access.Id, Token = identity.Token, Json = json, Assets = assets.Values.ToArray() };
                // Each call restarts the 1.2-second one-shot timer, so a burst of edits inside
                // that window collapses into one publication carrying the last state.
                if (_timer == null) _timer = new Timer(OnTimer, null, 1200, Timeout.Infinite); else _timer.Change(1200, Timeout.Infinite);
            }
            Raise("Synchronisation avec le portail en attente…", true);
        }
        public void EnqueueFromStoreFile(PortalIdentity identity, PortalProjectAccess access, BcfSessionInfo session, string storePath, string assetsPath)
        {
            if (identity == null || access == null || session == null || !access.CanEditTopics || string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(identity.Token) || string.IsNullOrWhiteSpace(storePath)) return;
            var revision = NextRevision();
            // The revision is recorded and _preparing raised before the task starts, so IsBusy and
            // FlushAsync see the work at once and the preparation can later tell whether it has
            // been overtaken.
            lock (_gate) { _latestRequestedRevision = Math.Max(_latestRequestedRevision, revision); _preparing++; }
            Raise("Synchronisation avec le portail en attente…", true);
            // Le dispositif est préparé hors thread UI : horodatage, calcul des pièces jointes et
            // sérialisation peuvent représenter un travail non négligeable. Une course naturelle
            // avec un Exit rapide ne doit jamais publier les métadonnées d'une phase suivante ;
            // chaque préparation porte donc sa révision et reste bornée par la phase snapshottée
            // tant que _preparing maintient l'arrêt du service.
            Task.Run(() => PreparePublicationFromStoreFile(identity, access, session, storePath, assetsPath, revision));
        }

        long NextRevision()
        {
            while (true)
            {
                var last = Interlocked.Read(ref _lastRevision);
                var next = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), last + 1);
                if (Interlocked.CompareExchange(ref _lastRevision, next, last) == last) return next;
            }
        }

        void PreparePublicationFromStoreFile(PortalIdentity identity, PortalProjectAccess access, BcfSessionInfo session, string storePath, string assetsPath, long revision)
        {
            PendingPublication publication = null; Exception error = null;
            try
            {
                BcfProjectStore store;
                // The store is read from disk with XmlSerializer on the pool thread; any read,
                // parse or payload error is captured and handled after the lock.
                using (var input = File.OpenRead(storePath)) store = (BcfProjectStore)new XmlSerializer(typeof(BcfProjectStore)).Deserialize(input);
                var assets = new Dictionary<string, PendingAsset>(StringComparer.OrdinalIgnoreCase);
                var json = BuildPayload(access.Id, access.MetronomeId, session.SessionId, session.SessionName, store, assetsPath, revision, DateTime.UtcNow, identity.Name, assets);
                publication = new PendingPublication { Phase = BcfPhases.Require(store.Phase), ProjectId = access.Id, Token = identity.Token, Json = json, Assets = assets.Values.ToArray() };
            }
            catch (Exception exception) { error = exception; }
            var publish = false;
            lock (_gate)
            {
                _preparing = Math.Max(0, _preparing - 1);
                // The counter always goes down, floored at zero. The result is installed only if
                // its revision is still the latest: if requests 10 and 11 are both preparing and
                // 10 finishes last, 10 is discarded.
                if (publication != null && revision == _latestRequestedRevision)
                {
                    _pending = publication;
                    publish = true;
                    if (_timer == null) _timer = new Timer(OnTimer, null, 1200, Timeout.Infinite); else _timer.Change(1200, Timeout.Infinite);
                }
            }
            // Only the latest request reports a failure; an overtaken preparation fails quietly,
            // since a newer one replaces it.
            if (error != null && revision == Interlocked.Read(ref _latestRequestedRevision))
            {
                System.Diagnostics.Trace.WriteLine("LANRILOR portal sync preparation: " + error.Message);
                Raise("Synchronisation différée — préparation locale non aboutie. Les modifications restent enregistrées.", false);
            }
        }


        /// <summary>
        /// Produces the same JSON as a real publication, with revision 1 and a fixed author; the
        /// asset bytes gathered on the way are discarded.
        /// </summary>
        public static string BuildPublicationJsonForDiagnostics(string projectId, string metronomeId, string sessionId, string sessionName, BcfProjectStore store, string assetsPath)
        {
            var discardedAssets = new Dictionary<string, PendingAsset>(StringComparer.OrdinalIgnoreCase);
            return BuildPayload(projectId, metronomeId, sessionId, sessionName, store, assetsPath, 1, DateTime.UtcNow, "Diagnostic LANRILOR", discardedAssets);
        }

        /// <summary>
        /// Returns the candidate ids that the remote snapshot does not reference as either a
        /// snapshot or a view-state asset, ignoring blanks and case-insensitive duplicates.
        /// </summary>
        public static string[] MissingAssetIdsForDiagnostics(PortalBcfRemoteSnapshot remote, IEnumerable<string> candidateAssetIds)
        {
            var referenced = ReferencedAssetIds(remote);
            return (candidateAssetIds ?? Enumerable.Empty<string>()).Where(assetId => !string.IsNullOrWhiteSpace(assetId) && !referenced.Contains(assetId)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Serializes the whole store into one JSON document. Topics are ordered by Index and
        /// comments by Date, and every timestamp is converted to UTC in round-trip "o" format.
        /// </summary>
        static string BuildPayload(string projectId, string metronomeId, string sessionId, string sessionName, BcfProjectStore store, string assetsPath, long revision, DateTime updatedAt, string updatedBy, IDictionary<string, PendingAsset> assets)
        {
            if (store == null) throw new ArgumentNullException("store");
            return Json.Serialize(new
            {
                schema = "lanrilor-shared-bcf/1", projectId, metronomeId, sessionId, sessionName, phase = store.Phase, revision,
                updatedAt = updatedAt.ToUniversalTime().ToString("o"), updatedBy,
                topics = store.Topics.OrderBy(topic => topic.Index).Select(topic =>
                {
                    // CollectViewpoints also registers each snapshot and view-state file into
                    // assets, which is how Enqueue learns what to upload.
                    var viewpoints = CollectViewpoints(topic, assetsPath, assets);
                    // imageAssetIds lists each distinct snapshot id of the topic's viewpoints
                    // once, even when several viewpoints share one image.
                    var snapshotIds = viewpoints.Where(viewpoint => !string.IsNullOrWhiteSpace(viewpoint.snapshotAssetId)).Select(viewpoint => viewpoint.snapshotAssetId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    return new
                    {
                        id = topic.Guid, number = topic.Index, title = topic.Title, type = topic.TopicType, contextKind = LanrilorTopicContext.Get(topic) == LanrilorTopicContextKind.TwoDimensional ? "2d" : "3d", labels = topic.Labels,
                        planLocation = topic.PlanLocation == null ? null : new PortalBcfRemotePlanLocation
                        {
                            x = topic.PlanLocation.X, y = topic.PlanLocation.Y, z = topic.PlanLocation.Z, frame = topic.PlanLocation.Frame,
                            level = topic.PlanLocation.Level, sourceModel = topic.PlanLocation.SourceModel, sourceFile = topic.PlanLocation.SourceFile, sourceGuid = topic.PlanLocation.SourceGuid,
                            elementIfcGuid = topic.PlanLocation.ElementIfcGuid, elementUniqueId = topic.PlanLocation.ElementUniqueId,
                            elementId = topic.PlanLocation.ElementId, elementCategory = topic.PlanLocation.ElementCategory,
                            elementName = topic.PlanLocation.ElementName, elementPath = topic.PlanLocation.ElementPath,
                            capturedAt = topic.PlanLocation.CapturedAt, capturedBy = topic.PlanLocation.CapturedBy
                        },
                        status = topic.Status, priority = topic.Priority, zone = topic.Zone, lot = topic.Lot,
                        company = topic.Company, responsible = topic.AssignedTo,
                        dueDate = topic.DueDate.HasValue ? topic.DueDate.Value.ToUniversalTime().ToString("o") : string.Empty,
                        updatedAt = topic.ModifiedDate.ToUniversalTime().ToString("o"), createdBy = topic.CreationAuthor,
                        createdAt = topic.CreationDate.ToUniversalTime().ToString("o"), modifiedBy = topic.ModifiedAuthor,
                        observation = topic.Description, solution = topic.ProposedSolution, decision = topic.Decision,
                        imageAssetIds = snapshotIds,
                        viewpoints,
                        comments = topic.Comments.OrderBy(comment => comment.Date).Select(comment => new
                        {
                            id = comment.Guid, author = comment.Author, createdAt = comment.Date.ToUniversalTime().ToString("o"), body = comment.Text,
                            viewpointGuid = comment.ViewpointGuid, createdByUserId = comment.CreatedByUserId, modifiedAt = comment.ModifiedDate.HasValue ? comment.ModifiedDate.Value.ToUniversalTime().ToString("o") : null,
                            modifiedAuthor = comment.ModifiedAuthor, modifiedByUserId = comment.ModifiedByUserId, deletedAt = comment.DeletedDate.HasValue ? comment.DeletedDate.Value.ToUniversalTime().ToString("o") : null,
                            deletedByUserId = comment.DeletedByUserId, attachments = ToRemoteAttachments(comment.Attachments)
                        }).ToArray()
                    };
                }).ToArray()
            });
        }

        /// <summary>
        /// Fire-and-forget: the drain runs on the thread pool, and the caller observes neither its
        /// result nor its exceptions.
        /// </summary>
        public void Flush() { Task.Run(() => FlushAsync()); }
        /// <summary>
        /// Drains the slot until it is empty. It waits 50 ms while a preparation runs and 100 ms
        /// while a publication is in flight, so a flush never overtakes or replaces queued work.
        /// </summary>
        public async Task FlushAsync()
        {
            while (true)
            {
                PendingPublication pending = null; bool isPublishing = false; bool isPreparing = false;
                lock (_gate)
                {
                    // La création initiale d'une session peut encore attendre sa préparation
                    // dans un thread I/O. Aucun Publish ne doit alors sauter ou remplacer le travail.
                    if (_preparing > 0) isPreparing = true;
                    else if (_publishing) isPublishing = true;
                    else if (_pending != null) { pending = _pending; _pending = null; _publishing = true; }
                    else return;
                }
                if (isPreparing) { await Task.Delay(50).ConfigureAwait(false); continue; }
                if (isPublishing) { await Task.Delay(100).ConfigureAwait(false); continue; }
                var published = false;
                // _publishing is cleared in finally, so an exception cannot leave the service busy
                // for good.
                try { published = await PublishAsync(pending).ConfigureAwait(false); }
                finally { lock (_gate) _publishing = false; }
                // After a failure the retry is handed to the timer and the flush ends; after a
                // success the loop runs again to send anything enqueued meanwhile.
                if (!published)
                {
                    ScheduleRetry(pending);
                    return;
                }
                pending = null;
            }
        }

        /// <summary>
        /// If a publication is already running, the callback re-arms itself for 500 ms and leaves
        /// the slot alone. Otherwise it takes the pending object and sets _publishing before
        /// releasing the lock, so FlushAsync cannot take the same object.
        /// </summary>
        void OnTimer(object state)
        {
            PendingPublication pending;
            lock (_gate)
            {
                if (_publishing) { _timer?.Change(500, Timeout.Infinite); return; }
                pending = _pending; _pending = null; _publishing = pending != null;
            }
            if (pending != null) Task.Run(async () =>
            {
                var published = false;
                try { published = await PublishAsync(pending).ConfigureAwait(false); }
                finally
                {
                    lock (_gate)
                    {
                        _publishing = false;
                        var delayMs = 500;
                        // A failed publication is re-queued with Attempts incremented only if
                        // nothing newer arrived; a newer one wins and runs after 500 ms. For
                        // example, the third failure sets Attempts to 3 and waits 12 s.
                        if (!published && _pending == null) { pending.Attempts++; _pending = pending; delayMs = RetryDelay(pending.Attempts); }
                        if (_pending != null) _timer?.Change(delayMs, Timeout.Infinite);
                    }
                }
            });
        }

        async Task<bool> PublishAsync(PendingPublication pending)
        {
            try
            {
                // The remote asset list is read first so that assets the portal already holds are
                // skipped; if this call fails, nothing is uploaded and the publication is retried.
                var referenced = await FetchReferencedAssetIdsAsync(pending).ConfigureAwait(false);
                int uploaded = 0, skipped = 0;
                foreach (var asset in pending.Assets ?? new PendingAsset[0])
                {
                    if (asset == null || string.IsNullOrWhiteSpace(asset.AssetId)) continue;
                    // An asset is skipped when the portal already references it or when an earlier
                    // attempt of this same publication uploaded it.
                    if (referenced.Contains(asset.AssetId) || pending.UploadedAssetIds.Contains(asset.AssetId)) { skipped++; continue; }
                    await UploadAssetAsync(pending, asset).ConfigureAwait(false);
                    pending.UploadedAssetIds.Add(asset.AssetId);
                    uploaded++;
                }
                // The session JSON is sent only after every asset not already referenced has been
                // uploaded; an upload failure throws before this request is made.
                var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(pending.ProjectId) + "/bcf");
                request.Method = "PUT"; request.Accept = "application/json"; request.ContentType = "application/json; charset=utf-8";
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + pending.Token;
                request.Headers["X-Lanrilor-BCF-Phase"] = pending.Phase;
                request.Timeout = 15000; request.ReadWriteTimeout = 15000;
                var bytes = Encoding.UTF8.GetBytes(pending.Json); request.ContentLength = bytes.Length;
                using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
                using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) await reader.ReadToEndAsync().ConfigureAwait(false);
                Raise("Session synchronisée avec le portail HELIOS — " + uploaded + " nouvelle(s) ressource(s) envoyée(s), " + skipped + " déjà présente(s).", true);
                return true;
            }
            catch (Exception exception)
            {
                // Every failure, from listing to the final PUT, is logged, reported as a status
                // and turned into false for the retry logic, so no exception leaves PublishAsync.
                WriteSyncLog(pending, exception);
                Raise(DescribeSyncFailure(exception), false);
                System.Diagnostics.Trace.WriteLine("LANRILOR portal sync: " + exception.Message);
                return false;
            }
        }

        async Task<HashSet<string>> FetchReferencedAssetIdsAsync(PendingPublication pending)
        {
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(pending.ProjectId) + "/bcf");
            request.Method = "GET"; request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + pending.Token;
            request.Headers["X-Lanrilor-BCF-Phase"] = pending.Phase;
            request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var body = await reader.ReadToEndAsync().ConfigureAwait(false);
                var envelope = Json.Deserialize<RemoteEnvelope>(body);
                // A reply that is not ok gives an empty set, and every asset of the publication is
                // then uploaded.
                return ReferencedAssetIds(envelope != null && envelope.ok ? envelope.snapshot : null);
            }
        }

        static HashSet<string> ReferencedAssetIds(PortalBcfRemoteSnapshot snapshot)
        {
            // Both snapshot and view-state ids count, compared case-insensitively; null topics,
            // null viewpoints and blank ids are ignored.
            return new HashSet<string>((snapshot?.topics ?? new PortalBcfRemoteTopic[0])
                .Where(topic => topic != null)
                .SelectMany(topic => topic.viewpoints ?? new PortalBcfRemoteViewpoint[0])
                .Where(viewpoint => viewpoint != null)
                .SelectMany(viewpoint => new[] { viewpoint.snapshotAssetId, viewpoint.viewStateAssetId })
                .Where(assetId => !string.IsNullOrWhiteSpace(assetId)), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Used by FlushAsync after a failure, with the same rule as OnTimer: the failed
        /// publication is re-queued with backoff only if no newer one took the slot, otherwise the
        /// timer fires in 500 ms for the newer one. It only re-arms an existing timer, so nothing
        /// is scheduled once Dispose has dropped it.
        /// </summary>
        void ScheduleRetry(PendingPublication failed)
        {
            lock (_gate)
            {
                var delayMs = 500;
                if (_pending == null)
                {
                    failed.Attempts++; _pending = failed;
                    delayMs = RetryDelay(failed.Attempts);
                }
                _timer?.Change(delayMs, Timeout.Infinite);
            }
        }

        static int RetryDelay(int attempts)
        {
            // The delay doubles from 3 s, with the exponent clamped to 0–4. Attempts 1 gives 3 000
            // ms, 2 gives 6 000, 3 gives 12 000, 4 gives 24 000, and 5 or more give 48 000;
            // Attempts 0 also gives 3 000.
            var step = Math.Max(0, Math.Min(attempts - 1, 4));
            return Math.Min(60000, 3000 * (1 << step));
        }

        static string DescribeSyncFailure(Exception exception)
        {
            // Maps a failure to a user message: 401 asks the user to sign in again and 403 reports
            // missing rights. Timeouts and connection, name or TLS failures report the portal as
            // unreachable, and anything else gets a generic deferral.
            var web = exception as WebException;
            var http = web == null ? null : web.Response as HttpWebResponse;
            if (http != null && http.StatusCode == HttpStatusCode.Unauthorized)
                return "Session portail expirée — reconnectez-vous pour envoyer les modifications locales conservées.";
            if (http != null && http.StatusCode == HttpStatusCode.Forbidden)
                return "Synchronisation refusée — votre session est valide, mais cette opération sort de vos droits sur l’affaire. Les modifications locales sont conservées.";
            if (web != null && (web.Status == WebExceptionStatus.Timeout || web.Status == WebExceptionStatus.ConnectFailure || web.Status == WebExceptionStatus.NameResolutionFailure || web.Status == WebExceptionStatus.SecureChannelFailure))
                return "Synchronisation différée — portail momentanément inaccessible. Les modifications locales sont conservées et seront renvoyées automatiquement.";
            return "Synchronisation différée — envoi non abouti. Les modifications locales sont conservées et une nouvelle tentative est programmée.";
        }

        static void WriteSyncLog(PendingPublication pending, Exception exception)
        {
            try
            {
                // Appends to a log file under the user's local application data folder. The
                // attempt number written is Attempts + 1, counting the failure being logged, and
                // errors while logging are swallowed so they cannot replace the sync failure.
                var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager", "Logs");
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "lanrilor-bcf-sync.log");
                var message = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | Projet " + (pending?.ProjectId ?? "inconnu")
                    + " | tentative " + (((pending == null ? 0 : pending.Attempts) + 1)).ToString() + Environment.NewLine + exception;
                File.AppendAllText(path, message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        async Task UploadAssetAsync(PendingPublication pending, PendingAsset asset)
        {
            // Ids reaching this method come from RegisterSnapshot and RegisterViewState: "asset-"
            // followed by hex digits.
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(pending.ProjectId) + "/bcf-assets/" + asset.AssetId);
            request.Method = "PUT"; request.Accept = "application/json"; request.ContentType = asset.ContentType;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + pending.Token;
            request.Headers["X-Lanrilor-BCF-Phase"] = pending.Phase;
            request.Timeout = 30000; request.ReadWriteTimeout = 30000; request.ContentLength = asset.Bytes.Length;
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false)) await stream.WriteAsync(asset.Bytes, 0, asset.Bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8)) await reader.ReadToEndAsync().ConfigureAwait(false);
        }

        static PortalBcfRemoteViewpoint[] CollectViewpoints(BcfTopic topic, string assetsPath, IDictionary<string, PendingAsset> assets)
        {
            if (topic == null) return new PortalBcfRemoteViewpoint[0];
            // The primary viewpoint comes first, then the additional ones. Nulls are removed
            // before numbering, so a null primary with two extras gives indices 0 and 1.
            return new[] { topic.Viewpoint }.Concat(topic.AdditionalViewpoints ?? new List<BcfViewpoint>()).Where(viewpoint => viewpoint != null)
                .Select((viewpoint, index) =>
                {
                    var camera = viewpoint.Camera ?? new BcfCamera();
                    // Component ids lose blanks and case-insensitive duplicates: ["a", "A", " "]
                    // becomes ["a"].
                    return new PortalBcfRemoteViewpoint
                    {
                        guid = viewpoint.Guid, index = index, label = viewpoint.DisplayName,
                        snapshotAssetId = RegisterSnapshot(viewpoint, assetsPath, assets),
                        viewStateAssetId = RegisterViewState(viewpoint, assets),
                        clippingPlanesJson = viewpoint.ClippingPlanesJson,
                        hostViewJson = viewpoint.CameraJson,
                        contextKind = viewpoint.ContextKind,
                        sourceDocumentId = viewpoint.SourceDocumentId,
                        snapshotOnly = viewpoint.SnapshotOnly,
                        camera = viewpoint.SnapshotOnly ? null : new PortalBcfRemoteCamera
                        {
                            kind = camera.IsOrthographic ? "orthogonal" : "perspective",
                            position = new PortalBcfRemoteVector { x = camera.ViewPointX, y = camera.ViewPointY, z = camera.ViewPointZ },
                            direction = new PortalBcfRemoteVector { x = camera.DirectionX, y = camera.DirectionY, z = camera.DirectionZ },
                            upVector = new PortalBcfRemoteVector { x = camera.UpX, y = camera.UpY, z = camera.UpZ },
                            fieldOfView = camera.FieldOfViewDegrees,
                            viewToWorldScale = camera.ViewToWorldScale
                        },
                        componentGuids = (viewpoint.ComponentGuids ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                    };
                }).ToArray();
        }

        static string RegisterSnapshot(BcfViewpoint viewpoint, string assetsPath, IDictionary<string, PendingAsset> assets)
        {
            if (viewpoint == null || string.IsNullOrWhiteSpace(assetsPath)) return string.Empty;
            // Only the file name of SnapshotFile is kept and looked up inside assetsPath, so any
            // directory part of the stored path is ignored.
            var fileName = Path.GetFileName(viewpoint?.SnapshotFile ?? string.Empty);
            if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;
            var path = Path.Combine(assetsPath, fileName);
            if (!File.Exists(path)) return string.Empty;
            var bytes = File.ReadAllBytes(path);
            // A missing file, a file over 24 MiB or one without the full PNG signature gives an
            // empty id. The viewpoint is then published without a snapshot rather than failing the
            // whole payload.
            if (bytes.Length < 8 || bytes.Length > 24 * 1024 * 1024 || bytes[0] != 0x89 || bytes[1] != 0x50 || bytes[2] != 0x4e || bytes[3] != 0x47 || bytes[4] != 0x0d || bytes[5] != 0x0a || bytes[6] != 0x1a || bytes[7] != 0x0a) return string.Empty;
            string digest; using (var hash = SHA256.Create()) digest = string.Concat(hash.ComputeHash(bytes).Select(value => value.ToString("x2")));
            var assetId = "asset-" + digest;
            // Assets are keyed by content hash, so one image used by several viewpoints is
            // uploaded once; the first entry registered is kept.
            if (!assets.ContainsKey(assetId)) assets[assetId] = new PendingAsset { AssetId = assetId, Bytes = bytes, ContentType = "image/png" };
            return assetId;
        }

        static string RegisterViewState(BcfViewpoint viewpoint, IDictionary<string, PendingAsset> assets)
        {
            // Same hash-based naming as snapshots but with a gzip content type; a viewpoint
            // without state contributes no asset.
            var bytes = CompressViewState(viewpoint); if (bytes.Length == 0) return string.Empty;
            string digest; using (var hash = SHA256.Create()) digest = string.Concat(hash.ComputeHash(bytes).Select(value => value.ToString("x2")));
            var assetId = "asset-" + digest;
            if (!assets.ContainsKey(assetId)) assets[assetId] = new PendingAsset { AssetId = assetId, Bytes = bytes, ContentType = "application/gzip" };
            return assetId;
        }

        static byte[] CompressViewState(BcfViewpoint viewpoint)
        {
            if (viewpoint == null) return new byte[0];
            var references = viewpoint.ComponentReferences ?? new List<BcfComponentReference>();
            var exceptions = viewpoint.VisibilityExceptions ?? new List<BcfComponentReference>();
            var colors = viewpoint.Coloring ?? new List<BcfColoringGroup>();
            var planes = viewpoint.ClippingPlanes ?? new List<BcfClippingPlane>();
            // Nothing is produced when there are no component references, no visibility state, no
            // colouring and no clipping planes. Visibility exceptions or DefaultVisibility alone
            // do not create an asset.
            if (references.Count == 0 && !viewpoint.HasVisibilityState && colors.Count == 0 && planes.Count == 0) return new byte[0];
            var payload = new BcfViewStatePayload
            {
                schema = "lanrilor-bcf-view-state/1",
                componentReferences = references.Select(ToRemoteReference).ToArray(),
                hasVisibilityState = viewpoint.HasVisibilityState,
                defaultVisibility = viewpoint.DefaultVisibility,
                visibilityExceptions = exceptions.Select(ToRemoteReference).ToArray(),
                coloring = colors.Select(group => new PortalBcfRemoteColoringGroup { color = group?.Color ?? string.Empty, components = (group?.Components ?? new List<BcfComponentReference>()).Select(ToRemoteReference).ToArray() }).ToArray(),
                clippingPlanes = planes.Select(plane => new PortalBcfRemoteClippingPlane { locationX = plane.LocationX, locationY = plane.LocationY, locationZ = plane.LocationZ, directionX = plane.DirectionX, directionY = plane.DirectionY, directionZ = plane.DirectionZ }).ToArray()
            };
            var raw = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            using (var memory = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives the gzip stream's disposal, and
                // the gzip stream is disposed before ToArray so that its final block and trailer
                // are written.
                using (var gzip = new System.IO.Compression.GZipStream(memory, System.IO.Compression.CompressionLevel.Optimal, true)) gzip.Write(raw, 0, raw.Length);
                return memory.ToArray();
            }
        }
        static PortalBcfRemoteComponentReference ToRemoteReference(BcfComponentReference reference)
        {
            // A null reference becomes three empty strings rather than null fields.
            return new PortalBcfRemoteComponentReference { ifcGuid = reference?.IfcGuid ?? string.Empty, authoringToolId = reference?.AuthoringToolId ?? string.Empty, originatingSystem = reference?.OriginatingSystem ?? string.Empty };
        }
        /// <summary>
        /// Handler exceptions are swallowed, so status reporting cannot disturb the sync path that
        /// raised it.
        /// </summary>
        void Raise(string message, bool success) { try { StatusChanged?.Invoke(message, success); } catch { } }
        public void Dispose()
        {
            // The outboxes stop first. Flush then starts a background drain that Dispose does not
            // wait for, and the timer is disposed right after.
            StopContributionOutboxes(); Flush();
            lock (_gate) { _timer?.Dispose(); _timer = null; }
        }
    }
}
