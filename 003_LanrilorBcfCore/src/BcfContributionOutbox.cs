/*
 * The local queue of comment and view contributions for one assets folder. Each contribution is
 * written to portal-contributions.xml in that folder before it is sent, so nothing typed is lost
 * when the portal is unreachable or the host closes; Resume sends what was left. One background
 * task sends the queue in order through the owning PortalBcfSyncService: a network failure keeps
 * the item and retries later with a growing delay, a refusal by the portal drops it and reports
 * why. Each published comment is handed back through RaiseContributionPublished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// Every read or write of the queue list, identity, access, failure count and the sending and
    /// disposed flags happens under _gate, while the network calls themselves run outside the lock,
    /// so queuing never waits on the portal.
    /// </summary>
    internal sealed class BcfContributionOutbox : IDisposable
    {
        const string FileName = "portal-contributions.xml";
        /// <summary>
        /// Built once and shared, because the whole list is written on every change and read once
        /// in the constructor.
        /// </summary>
        static readonly XmlSerializer Serializer = new XmlSerializer(typeof(List<BcfContribution>));

        readonly PortalBcfSyncService _owner;
        readonly string _assetsPath;
        readonly Action<string, bool> _raiseStatus;
        readonly object _gate = new object();
        readonly List<BcfContribution> _items;
        /// <summary>
        /// The identity and access from the latest Enqueue, EnqueueView or Resume; the sender reads
        /// them again for each item, so a later call changes the account used for the rest of the
        /// queue.
        /// </summary>
        PortalIdentity _identity;
        PortalProjectAccess _access;
        Timer _retry;
        /// <summary>
        /// Consecutive transient failures; any success, Add or Resume sets it back to zero, so the
        /// retry delay starts again at 5 seconds.
        /// </summary>
        int _failures;
        /// <summary>
        /// True while one SendAllAsync loop owns the queue; Kick checks it so only one loop runs at
        /// a time.
        /// </summary>
        bool _sending;
        bool _disposed;

        public BcfContributionOutbox(PortalBcfSyncService owner, string assetsPath, Action<string, bool> raiseStatus)
        {
            _owner = owner ?? throw new ArgumentNullException("owner");
            _assetsPath = assetsPath;
            _raiseStatus = raiseStatus ?? ((message, success) => { });
            // Missing or unreadable XML gives an empty queue, but other I/O errors from reading
            // the file escape the constructor.
            _items = Load();
        }

        string StorePath => Path.Combine(_assetsPath, FileName);

        public bool HasPending
        {
            get { lock (_gate) return _items.Count > 0; }
        }

        public void Enqueue(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfComment comment, string operation, string expectedModifiedAt)
        {
            // Rights are checked when the item is queued; sending later uses whatever identity and
            // access are current.
            if (identity == null || access == null || !access.CanCommentTopics || string.IsNullOrWhiteSpace(identity.Token))
                throw new InvalidOperationException("Votre profil ne peut pas commenter cette session BCF.");
            if (string.IsNullOrWhiteSpace(topicId) || comment == null)
                throw new ArgumentException("Le sujet et le commentaire sont requis.");
            // Checked here because SendAsync sends any operation it does not recognise as a view.
            if (operation != "create" && operation != "update" && operation != "delete")
                throw new ArgumentException("Opération de commentaire inconnue : " + operation);
            // The comment is cloned, so later edits to the caller's object do not change what is
            // queued.
            Add(identity, access, new BcfContribution
            {
                ProjectId = access.Id, TopicId = topicId, Operation = operation, ExpectedModifiedAt = expectedModifiedAt,
                Comment = Clone(comment)
            });
        }

        public void EnqueueView(PortalIdentity identity, PortalProjectAccess access, string topicId, BcfViewpoint viewpoint, string snapshotPath, string commentText)
        {
            if (identity == null || access == null || !LanrilorAccessPolicy.For(access).CanAddViewOrCapture || string.IsNullOrWhiteSpace(identity.Token))
                throw new InvalidOperationException("Votre profil ne peut pas ajouter de vue à ce sujet.");
            if (viewpoint == null || string.IsNullOrWhiteSpace(topicId)) throw new ArgumentException("Le sujet et la vue sont requis.");
            Add(identity, access, new BcfContribution
            {
                ProjectId = access.Id, TopicId = topicId, Operation = "view", Viewpoint = viewpoint,
                SnapshotPath = snapshotPath ?? string.Empty, CommentText = commentText ?? string.Empty
            });
        }

        /// <summary>
        /// Sends what is left for this project, for example after the host restarted.
        /// </summary>
        public void Resume(PortalIdentity identity, PortalProjectAccess access)
        {
            if (identity == null || access == null) return;
            lock (_gate)
            {
                _identity = identity; _access = access; _failures = 0;
            }
            Kick();
        }

        void Add(PortalIdentity identity, PortalProjectAccess access, BcfContribution item)
        {
            lock (_gate)
            {
                // A disposed outbox refuses new items, since no loop or timer would ever send
                // them.
                if (_disposed) throw new ObjectDisposedException("BcfContributionOutbox");
                _identity = identity; _access = access; _failures = 0;
                _items.Add(item);
                // The item reaches the file before any send starts, so a crash after this point
                // still leaves it for Resume.
                Save();
            }
            Kick();
        }

        void Kick()
        {
            lock (_gate)
            {
                // A running loop looks at the list again before each item, so it also picks up
                // items added while it runs, and no second task is needed.
                if (_sending || _disposed) return;
                _sending = true;
            }
            Task.Run(SendAllAsync);
        }

        async Task SendAllAsync()
        {
            while (true)
            {
                BcfContribution item; PortalIdentity identity; PortalProjectAccess access;
                lock (_gate)
                {
                    identity = _identity; access = _access;
                    // FirstOrDefault returns the oldest item for the current project, so each
                    // project's queue goes out in order; items for other projects stay in the
                    // file. Finding no item and clearing _sending happen under the same lock as
                    // Add, so a new item is either seen here or started by Kick.
                    item = _disposed || access == null ? null : _items.FirstOrDefault(candidate => string.Equals(candidate.ProjectId, access.Id, StringComparison.OrdinalIgnoreCase));
                    if (item == null) { _sending = false; return; }
                }
                try
                {
                    // If the host closes during this await, the item is still in the file and is
                    // sent again on the next Resume.
                    var published = await SendAsync(identity, access, item).ConfigureAwait(false);
                    lock (_gate) { _items.Remove(item); _failures = 0; Save(); }
                    // Views return null and raise nothing.
                    if (published != null) _owner.RaiseContributionPublished(item.TopicId, published);
                }
                catch (Exception exception) when (IsTransient(exception))
                {
                    lock (_gate)
                    {
                        _sending = false;
                        // After Dispose no retry is scheduled and no status is raised.
                        if (_disposed) return;
                        _failures++;
                        // The delay doubles from 5 seconds: failures 1 to 6 give 5, 10, 20, 40, 80
                        // and 160 seconds; from the 7th the exponent stops at 6, giving 320, which
                        // the 300-second cap reduces to 300.
                        var delay = TimeSpan.FromSeconds(Math.Min(300, 5 * Math.Pow(2, Math.Min(6, _failures - 1))));
                        _retry?.Dispose();
                        // A one-shot timer, since the period is infinite; its Kick starts a new
                        // loop because _sending was cleared above.
                        _retry = new Timer(state => Kick(), null, delay, Timeout.InfiniteTimeSpan);
                    }
                    _raiseStatus("Contribution LANRILOR en attente, nouvel essai automatique : " + exception.Message, false);
                    return;
                }
                catch (Exception exception)
                {
                    // A refused item is dropped and the loop moves on to the next one without
                    // resetting _failures.
                    lock (_gate) { _items.Remove(item); Save(); }
                    _raiseStatus("Contribution refusée par LANRILOR : " + PortalMessage(exception), false);
                }
            }
        }

        async Task<PortalBcfRemoteComment> SendAsync(PortalIdentity identity, PortalProjectAccess access, BcfContribution item)
        {
            switch (item.Operation)
            {
                case "create":
                    return await _owner.AddCommentWithAttachmentsAsync(identity, access, item.TopicId, item.Comment, _assetsPath).ConfigureAwait(false);
                case "update":
                    return await _owner.UpdateCommentAsync(identity, access, item.TopicId, item.Comment, _assetsPath, item.ExpectedModifiedAt).ConfigureAwait(false);
                case "delete":
                    return await _owner.DeleteCommentAsync(identity, access, item.TopicId, item.Comment.Guid, item.ExpectedModifiedAt).ConfigureAwait(false);
                default:
                    await _owner.AddViewAsync(identity, access, item.TopicId, item.Viewpoint, item.SnapshotPath, item.CommentText).ConfigureAwait(false);
                    return null;
            }
        }

        /// <summary>
        /// No answer, or a server error, may pass later; a reply of the portal below 500 is its
        /// decision on this contribution.
        /// </summary>
        static bool IsTransient(Exception exception)
        {
            var web = exception as WebException;
            if (web != null)
            {
                var response = web.Response as HttpWebResponse;
                // A null response means no HTTP answer came back at all; 429 (too many requests)
                // is retried like a server error.
                return response == null || (int)response.StatusCode >= 500 || response.StatusCode == (HttpStatusCode)429;
            }
            // A FileNotFoundException or InvalidDataException counts as a refusal, so that item is
            // dropped instead of being retried without end; any other non-I/O exception is also
            // final.
            return exception is TimeoutException || exception is IOException && !(exception is InvalidDataException) && !(exception is FileNotFoundException);
        }

        static string PortalMessage(Exception exception)
        {
            // Reads the portal's error body as JSON and uses its "message" entry; a missing body,
            // bad JSON or a missing key falls back to the exception text.
            var response = (exception as WebException)?.Response;
            if (response == null) return exception.Message;
            try
            {
                using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null))
                {
                    var body = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
                    object message;
                    return body != null && body.TryGetValue("message", out message) && message != null ? message.ToString() : exception.Message;
                }
            }
            catch { return exception.Message; }
        }

        static BcfComment Clone(BcfComment comment)
        {
            // An XML round trip copies every serialised member, attachments included; IsDeleted is
            // not stored and is read again from DeletedDate.
            var serializer = new XmlSerializer(typeof(BcfComment));
            using (var buffer = new MemoryStream())
            {
                serializer.Serialize(buffer, comment);
                buffer.Position = 0;
                return (BcfComment)serializer.Deserialize(buffer);
            }
        }

        List<BcfContribution> Load()
        {
            try
            {
                if (!File.Exists(StorePath)) return new List<BcfContribution>();
                // A file that deserialises to null also gives an empty queue.
                using (var stream = File.OpenRead(StorePath)) return (List<BcfContribution>)Serializer.Deserialize(stream) ?? new List<BcfContribution>();
            }
            catch (InvalidOperationException) { return new List<BcfContribution>(); }
        }

        void Save()
        {
            // Always called under _gate, so two saves never write the temporary file at the same
            // time.
            Directory.CreateDirectory(_assetsPath);
            // A failure while serialising touches only the .tmp file and leaves the existing queue
            // file as it was.
            var temporary = StorePath + ".tmp";
            using (var stream = File.Create(temporary)) Serializer.Serialize(stream, _items);
            if (File.Exists(StorePath)) File.Delete(StorePath);
            File.Move(temporary, StorePath);
        }

        /// <summary>
        /// Does not wait for a send already in progress; that send finishes and saves, and the loop
        /// stops at its next check.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                _retry?.Dispose();
                _retry = null;
            }
        }
    }

    /// <summary>
    /// One queued contribution as saved in portal-contributions.xml.
    /// </summary>
    public sealed class BcfContribution
    {
        public string ProjectId { get; set; } = string.Empty;
        public string TopicId { get; set; } = string.Empty;
        /// <summary>
        /// "create", "update", "delete" or "view".
        /// </summary>
        public string Operation { get; set; } = string.Empty;
        /// <summary>
        /// Passed only to update and delete, as the version the portal should find.
        /// </summary>
        public string ExpectedModifiedAt { get; set; }
        /// <summary>
        /// Set for comment operations only; a view item carries Viewpoint, SnapshotPath and
        /// CommentText instead.
        /// </summary>
        public BcfComment Comment { get; set; }
        public BcfViewpoint Viewpoint { get; set; }
        public string SnapshotPath { get; set; } = string.Empty;
        public string CommentText { get; set; } = string.Empty;
    }
}
