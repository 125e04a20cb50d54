/*
 * Merges a project-portal issue snapshot into the open session's local store and queues alerts for
 * portal comments written by other participants. The set of alerted comment ids is kept on disk
 * for each user and project. It also copies the project catalogue's title, companies, areas and
 * cover image into the store, caching the image beside the session assets. When the Navisworks
 * document switches, it saves the current session, clears every per-session field and then shows
 * either the session start or an empty pane.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        /// <summary>
        /// Returns a change count: one per deleted topic, one per new topic and one per processed
        /// remote topic, so a new topic counts twice. For example, 1 deletion plus 2 remote topics,
        /// one of them new, gives 1 + 1 + 2 = 4. Phases are compared ordinally, so they must match
        /// exactly, case included.
        /// </summary>
        private int MergePortalSnapshot(PortalBcfRemoteSnapshot remote, string currentAuthor)
        {
            // Returns 0 before the phase check when there is no store, no snapshot or no topic
            // list.
            if (_store == null || remote == null || remote.topics == null) return 0;
            if (!string.Equals(remote.phase, _store.Phase, StringComparison.Ordinal))
                throw new InvalidOperationException("Fusion entre phases BCF interdite.");
            var merged = 0;
            // Deletion ids match case-insensitively, and blank ids are dropped. Deletions run
            // before the topic loop, so an id that is both deleted and listed in topics is removed
            // and then re-created as a new topic.
            var deletedIds = new HashSet<string>((remote.deletedTopics ?? new PortalBcfRemoteDeletion[0])
                .Where(deletion => deletion != null && !string.IsNullOrWhiteSpace(deletion.id))
                .Select(deletion => deletion.id), StringComparer.OrdinalIgnoreCase);
            if (deletedIds.Count > 0)
            {
                // A topic with a null Guid is compared as empty text and never matches, because
                // blank ids were filtered out above.
                var removed = _store.Topics.RemoveAll(topic => deletedIds.Contains(topic.Guid ?? string.Empty));
                merged += removed;
            }
            // Remote topics are handled in number order, so topics that get NextIndex are numbered
            // in that order.
            foreach (var remoteTopic in remote.topics.OrderBy(topic => topic == null ? 0 : topic.number))
            {
                if (remoteTopic == null || string.IsNullOrWhiteSpace(remoteTopic.id)) continue;
                var local = _store.Topics.FirstOrDefault(topic => string.Equals(topic.Guid, remoteTopic.id, StringComparison.OrdinalIgnoreCase));
                // A missing or unreadable updatedAt falls back to now. The remote side then counts
                // as newest, and its fields overwrite an existing topic.
                var remoteModified = ParsePortalDate(remoteTopic.updatedAt, DateTime.UtcNow);
                var existingTopic = local != null;
                if (local == null)
                {
                    // New topics use the remote number when it is positive, otherwise NextIndex.
                    // Their creation date falls back to the remote modified time and their author
                    // to the current user. They start with a placeholder viewpoint.
                    local = new BcfTopic
                    {
                        Guid = remoteTopic.id,
                        Index = remoteTopic.number > 0 ? remoteTopic.number : NextIndex(),
                        CreationDate = ParsePortalDate(remoteTopic.createdAt, remoteModified),
                        CreationAuthor = FirstNonEmpty(remoteTopic.createdBy, currentAuthor),
                        Viewpoint = new BcfViewpoint { DisplayName = "Vue à compléter dans Navisworks" }
                    };
                    _store.Topics.Add(local);
                    merged++;
                }
                // Only a topic that already existed can be newer locally, so a freshly created
                // topic always takes the remote fields. Times are compared in UTC: a local edit at
                // 10:05Z beats a remote update at 10:00Z.
                var localNewer = existingTopic
                    && local.ModifiedDate.ToUniversalTime() > remoteModified.ToUniversalTime();
                // The index follows any positive remote number even when the local fields are
                // kept.
                local.Index = remoteTopic.number > 0 ? remoteTopic.number : local.Index;
                // The remote fields fill blanks with the defaults shown, and a null text becomes
                // empty, so a remote null clears a local value.
                if (!localNewer)
                {
                    local.Title = FirstNonEmpty(remoteTopic.title, "Nouveau sujet");
                    local.TopicType = FirstNonEmpty(remoteTopic.type, "Issue");
                    local.Status = FirstNonEmpty(remoteTopic.status, "Active");
                    local.Priority = FirstNonEmpty(remoteTopic.priority, "Normal");
                    local.Zone = remoteTopic.zone ?? string.Empty;
                    local.Lot = remoteTopic.lot ?? string.Empty;
                    local.Company = remoteTopic.company ?? string.Empty;
                    local.AssignedTo = remoteTopic.responsible ?? string.Empty;
                    local.DueDate = ParsePortalNullableDate(remoteTopic.dueDate);
                    local.Description = remoteTopic.observation ?? string.Empty;
                    local.ProposedSolution = remoteTopic.solution ?? string.Empty;
                    local.Decision = remoteTopic.decision ?? string.Empty;
                }
                var remoteLocation = remoteTopic.planLocation;
                // A remote location is taken only in this exact frame, and only when there is no
                // local location or the remote capture time is strictly later. Unreadable times
                // become MinValue, so an unreadable remote time never replaces an existing
                // location.
                if (remoteLocation != null && remoteLocation.frame == "navisworks-world-metres"
                    && (local.PlanLocation == null
                        || ParsePortalDate(remoteLocation.capturedAt, DateTime.MinValue)
                           > ParsePortalDate(local.PlanLocation.CapturedAt, DateTime.MinValue)))
                {
                    local.PlanLocation = new BcfPlanLocation
                    {
                        X = remoteLocation.x,
                        Y = remoteLocation.y,
                        Z = remoteLocation.z,
                        Frame = remoteLocation.frame,
                        Level = remoteLocation.level,
                        SourceModel = remoteLocation.sourceModel,
                        SourceFile = remoteLocation.sourceFile,
                        SourceGuid = remoteLocation.sourceGuid,
                        ElementIfcGuid = remoteLocation.elementIfcGuid,
                        ElementUniqueId = remoteLocation.elementUniqueId,
                        ElementId = remoteLocation.elementId,
                        ElementCategory = remoteLocation.elementCategory,
                        ElementName = remoteLocation.elementName,
                        ElementPath = remoteLocation.elementPath,
                        CapturedAt = remoteLocation.capturedAt,
                        CapturedBy = remoteLocation.capturedBy
                    };
                }
                // Viewpoints are merged for every topic, and the localNewer flag is handed to the
                // mapping.
                PortalBcfMapping.ApplyRemoteViewpoints(local, remoteTopic.viewpoints ?? new PortalBcfRemoteViewpoint[0], localNewer);
                // Comments without an id are dropped. The rest are ordered by the raw createdAt
                // text, not by a parsed date.
                var remoteComments = (remoteTopic.comments ?? new PortalBcfRemoteComment[0])
                    .Where(comment => comment != null && !string.IsNullOrWhiteSpace(comment.id))
                    .OrderBy(comment => comment.createdAt)
                    .Select(PortalBcfMapping.ToLocalComment)
                    .ToList();
                // Comments are merged in both branches. Only when the remote side wins are the
                // topic's modified time and author replaced, so a newer local edit keeps its own
                // stamp and still counts as newer at the next merge.
                if (localNewer)
                {
                    local.Comments = PortalBcfMapping.MergeComments(remoteComments, local.Comments);
                }
                else
                {
                    local.Comments = PortalBcfMapping.MergeComments(remoteComments, local.Comments);
                    local.ModifiedDate = remoteModified;
                    // The author falls back from modifiedBy to createdBy and then to the current
                    // user.
                    local.ModifiedAuthor = FirstNonEmpty(remoteTopic.modifiedBy, remoteTopic.createdBy, currentAuthor);
                }
                merged++;
            }
            // The list is rebuilt sorted by Index, which replaces the store's list instance.
            _store.Topics = _store.Topics.OrderBy(topic => topic.Index).ToList();
            return merged;
        }

        /// <summary>
        /// Alerts cover only comments by other authors created after the portal identity's
        /// CreatedAt. Comment dates that cannot be read become MinValue and never alert. On the
        /// first run for a user and project there is no state file yet, so ids are only recorded,
        /// and existing history does not turn into a flood of alerts.
        /// </summary>
        private void RegisterNewPortalComments(PortalBcfRemoteSnapshot remote, string currentAuthor, PortalProjectAccess access)
        {
            if (remote?.topics == null || access == null || _portalIdentity == null) return;
            var statePath = CommentAlertStatePath(_portalIdentity.Id, access.Id);
            var alerts = remote.topics
                .Where(topic => topic != null && !string.IsNullOrWhiteSpace(topic.id))
                .SelectMany(topic => (topic.comments ?? new PortalBcfRemoteComment[0])
                    .Where(comment => comment != null && !string.IsNullOrWhiteSpace(comment.id))
                    .Where(comment => !string.Equals(comment.author, currentAuthor, StringComparison.CurrentCultureIgnoreCase)
                        && ParsePortalDate(comment.createdAt, DateTime.MinValue) > _portalIdentity.CreatedAt.ToUniversalTime())
                    .Select(comment => new PortalCommentAlert
                    {
                        CommentId = comment.id,
                        TopicId = topic.id,
                        TopicNumber = topic.number,
                        TopicTitle = topic.title ?? string.Empty,
                        Author = FirstNonEmpty(comment.author, "Un participant"),
                        CreatedAt = ParsePortalDate(comment.createdAt, DateTime.UtcNow),
                        Body = comment.body ?? string.Empty
                    }))
                .ToList();
            // A read failure is handled like a first run: nothing is queued and the file is
            // rewritten.
            var hasSeen = File.Exists(statePath);
            HashSet<string> seen;
            try
            {
                seen = hasSeen
                    ? new HashSet<string>(File.ReadAllLines(statePath).Where(line => !string.IsNullOrWhiteSpace(line)), StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                hasSeen = false;
            }
            if (hasSeen)
            {
                // An alert is queued only if its id is not yet seen and not already pending, so
                // repeated syncs never queue it twice.
                foreach (var alert in alerts.Where(item => !seen.Contains(item.CommentId)))
                {
                    if (_pendingCommentAlerts.All(existing => existing.CommentId != alert.CommentId))
                        _pendingCommentAlerts.Add(alert);
                }
            }
            // Every current id is marked seen, including the ones just queued, so they alert only
            // once even if they are never opened.
            foreach (var alert in alerts) seen.Add(alert.CommentId);
            try
            {
                var parent = Path.GetDirectoryName(statePath);
                if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                // At most 5000 ids are written, taken in set enumeration order. An id left out
                // would alert again while its comment is still in the snapshot.
                File.WriteAllLines(statePath, seen.Take(5000));
            }
            catch (Exception error)
            {
                // A failed write is only logged. The queued alerts stay and the label is still
                // updated.
                PluginLog.Write("L'état local des alertes de commentaires n'a pas pu être enregistré.", error);
            }
            UpdateCommentAlertLabel();
        }

        /// <summary>
        /// Builds one state file per user and project under the local application data folder. An
        /// empty user id or project id is replaced by a fixed word before the name is sanitised.
        /// </summary>
        private static string CommentAlertStatePath(string userId, string projectId)
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LANRILOR", "BCF Manager", "comment-alerts");
            var fileName = SanitizeFileName(FirstNonEmpty(userId, "utilisateur") + "-" + FirstNonEmpty(projectId, "affaire")) + ".txt";
            return Path.Combine(root, fileName);
        }

        /// <summary>
        /// The label is hidden when nothing is pending, and the text switches between singular and
        /// plural.
        /// </summary>
        private void UpdateCommentAlertLabel()
        {
            if (_commentAlertLabel == null) return;
            _commentAlertLabel.Visible = _pendingCommentAlerts.Count > 0;
            _commentAlertLabel.Text = _pendingCommentAlerts.Count == 1
                ? "● 1 nouveau commentaire · ouvrir"
                : "● " + _pendingCommentAlerts.Count + " nouveaux commentaires · ouvrir";
        }

        /// <summary>
        /// Pending alerts are opened oldest queued first. The search box and every filter are
        /// cleared first so that the target topic is not filtered out of the list.
        /// </summary>
        private void OpenNextCommentAlert()
        {
            if (_pendingCommentAlerts.Count == 0) return;
            var alert = _pendingCommentAlerts[0];
            _pendingCommentAlerts.RemoveAt(0);
            UpdateCommentAlertLabel();
            _search.Clear();
            foreach (var filter in new[] { _filterZone, _filterLot, _filterCompany, _filterStatus, _filterPriority, _filterPlan, _filterComments, _filterUpdated })
                filter.Clear();
            RefreshList(alert.TopicId);
            // The topic number is zero-padded to three digits, so 7 shows as 007.
            SetStatus("Commentaire de " + alert.Author + " sur le sujet #" + alert.TopicNumber.ToString("000") + " — " + alert.Body);
        }

        /// <summary>
        /// Parses with the current culture. Text without an offset is assumed to be UTC, and text
        /// with one is shifted to UTC, so 10:00+01:00 becomes 09:00Z. The fallback value is also
        /// converted to UTC.
        /// </summary>
        private static DateTime ParsePortalDate(string value, DateTime fallback)
        {
            DateTime parsed;
            return DateTime.TryParse(
                value,
                null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed)
                ? parsed.ToUniversalTime()
                : fallback.ToUniversalTime();
        }

        /// <summary>
        /// Returns null for blank or unreadable text instead of falling back, so an unreadable
        /// remote due date clears the local one.
        /// </summary>
        private static DateTime? ParsePortalNullableDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            DateTime parsed;
            return DateTime.TryParse(
                value,
                null,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out parsed)
                ? parsed.ToUniversalTime()
                : (DateTime?)null;
        }

        /// <summary>
        /// Returns the first value that is neither null nor whitespace. With no such value, or a
        /// null array, it returns an empty string.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            return (values ?? new string[0]).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }

        /// <summary>
        /// Throws when the catalogue project is not the one the workspace belongs to, with ids
        /// compared case-insensitively. The notify flag only controls the warning boxes; failures
        /// are always logged.
        /// </summary>
        private void RefreshWorkspaceMetadata(GlideProject project, bool notify)
        {
            if (project == null || _store == null || _workspace == null) return;
            if (!string.Equals(_workspace.Info.MetronomeProjectId, project.Id, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La session ouverte appartient à une autre affaire METRONOME.");
            _store.ProjectName = project.Title;
            // The project title fills both the project name and the operation.
            _store.Operation = project.Title;
            _store.ProjectDescription = project.Description;
            // The remote URL is stored first, and CacheProjectImage may swap it for a local file
            // path.
            _store.ProjectImageUrl = project.ImageUrl;
            _store.ProjectStatus = project.Status;
            _store.GlideDeclaredModels = project.DeclaredModels;
            try
            {
                // The company list is replaced only when loading and mapping succeed. On failure
                // the previous list is kept.
                _store.Companies = _glide.LoadCompanies(project)
                    .Select(company => new LanrilorCompanyReference
                    {
                        Id = company.Id,
                        Name = company.Name,
                        LogoUrl = company.LogoUrl,
                        Lots = company.Lots.ToList()
                    }).ToList();
            }
            catch (Exception error)
            {
                PluginLog.Write("Entreprises METRONOME indisponibles.", error);
                if (notify) MessageBox.Show("Les entreprises de cette affaire n'ont pas pu être actualisées.", "Entreprises METRONOME", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            try
            {
                _store.Areas = _glide.LoadAreas(project).ToList();
            }
            catch (Exception error)
            {
                PluginLog.Write("Périmètres METRONOME indisponibles.", error);
                // On failure the previous areas are kept, and the list is only created when none
                // existed.
                if (_store.Areas == null) _store.Areas = new List<string>();
                if (notify) MessageBox.Show("Les périmètres de cette affaire n'ont pas pu être actualisés.", "Périmètres METRONOME", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            CacheProjectImage(project);
            // Models are refreshed only while a document is open. Otherwise the stored list is
            // left as it was.
            if (_navisworks.HasDocument)
                _store.Models = _navisworks.GetModelReferences().ToList();
            UpdateCompanyOptions();
            UpdateAreaOptions();
            SaveProject(false);
        }

        private void AttachDocumentEvents()
        {
            // The flag prevents a second subscription, which would make each handler run twice per
            // document switch.
            if (_documentEventsAttached) return;
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanging += OnActiveDocumentChanging;
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged += OnActiveDocumentChanged;
            _documentEventsAttached = true;
        }

        private void DetachDocumentEvents()
        {
            if (!_documentEventsAttached) return;
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanging -= OnActiveDocumentChanging;
            Autodesk.Navisworks.Api.Application.ActiveDocumentChanged -= OnActiveDocumentChanged;
            _documentEventsAttached = false;
        }

        /// <summary>
        /// Runs before the switch. It stops the autosave timer, saves the current topic and the
        /// project, and flushes the outbox. Errors are logged and never block the switch.
        /// </summary>
        private void OnActiveDocumentChanging(object sender, EventArgs e)
        {
            try
            {
                _saveTimer.Stop();
                SaveCurrentTopic(false);
                SaveProject(false);
                _workspace?.FlushOutbox();
            }
            catch (Exception error)
            {
                PluginLog.Write("La session courante n'a pas pu être finalisée avant le changement de maquette.", error);
            }
        }

        private void OnActiveDocumentChanged(object sender, EventArgs e)
        {
            if (IsDisposed) return;
            // The event may arrive off the UI thread, so the work is queued onto the control's
            // thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(ChangeActiveDocument));
                return;
            }
            ChangeActiveDocument();
        }

        /// <summary>
        /// Saves once more, then clears every per-session field and sets the store to null. Next it
        /// records the new document identity and shows the empty state, or the session start when a
        /// document is open. When the session start returns false, the no-session state is shown.
        /// </summary>
        private void ChangeActiveDocument()
        {
            if (IsDisposed) return;
            try
            {
                _saveTimer.Stop();
                SaveCurrentTopic(false);
                SaveProject(false);
                _workspace?.FlushOutbox();
            }
            catch (Exception error)
            {
                PluginLog.Write("La session courante n'a pas pu être finalisée avant le changement de maquette.", error);
            }
            DisposeSnapshot();
            _workspace = null;
            _portalSyncReady = false;
            _sessionService = null;
            _repository = null;
            _store = null;
            ResetPlanCatalog();
            _editingTopicGuid = string.Empty;
            _documentIdentity = CurrentDocumentIdentity();
            if (!_navisworks.HasDocument)
            {
                ShowNoDocumentState();
                return;
            }
            if (!ShowSessionStart(null))
            {
                ShowNoSessionState();
            }
        }

        private string CurrentDocumentIdentity()
        {
            if (!_navisworks.HasDocument) return string.Empty;
            // The identity is the trimmed path and title joined by a bar, and it is empty when no
            // document is open.
            return (_navisworks.DocumentPath ?? string.Empty).Trim() + "|" + (_navisworks.DocumentTitle ?? string.Empty).Trim();
        }

        private void ShowNoDocumentState()
        {
            _workspace = null;
            _portalSyncReady = false;
            _sessionService = null;
            _repository = null;
            // An empty store replaces null, so the following list refresh has data to read.
            _store = new BcfProjectStore();
            ResetPlanCatalog();
            _phaseLabel.Text = "—";
            _editingTopicGuid = string.Empty;
            _documentIdentity = string.Empty;
            _projectLabel.Text = "BCF MANAGER — aucune maquette ouverte";
            // The flag is raised only while the selector is cleared, and then lowered again.
            _loadingCatalog = true;
            _projectSelector.Items.Clear();
            _projectSelector.SelectedIndex = -1;
            _loadingCatalog = false;
            RefreshList();
            SetStatus("Ouvrez une maquette Navisworks, puis choisissez une session BCF.");
            SetSyncState(SyncVisualState.Waiting);
        }

        /// <summary>
        /// Unlike the no-document state, this keeps the selector items, the session service and the
        /// document identity. It also disposes the snapshot and rebuilds the company and area
        /// choices from the empty store.
        /// </summary>
        private void ShowNoSessionState()
        {
            DisposeSnapshot();
            _workspace = null;
            _portalSyncReady = false;
            _repository = null;
            _store = new BcfProjectStore();
            ResetPlanCatalog();
            _phaseLabel.Text = "—";
            _editingTopicGuid = string.Empty;
            _projectLabel.Text = "BCF MANAGER — aucune session ouverte";
            _loadingCatalog = true;
            _projectSelector.SelectedIndex = -1;
            _loadingCatalog = false;
            UpdateCompanyOptions();
            UpdateAreaOptions();
            RefreshList();
            SetStatus("Aucune affaire ouverte — rejoignez sa session BCF partagée.");
            SetSyncState(SyncVisualState.Waiting);
        }

        /// <summary>
        /// Downloads the cover once into the repository assets folder and skips the download when a
        /// non-empty file already exists. On success the store points at the local file; any
        /// failure falls back to the remote URL.
        /// </summary>
        private void CacheProjectImage(GlideProject project)
        {
            if (project == null || _store == null || _repository == null || string.IsNullOrWhiteSpace(project.ImageUrl)) return;
            try
            {
                Uri remote;
                if (!Uri.TryCreate(project.ImageUrl, UriKind.Absolute, out remote)) return;
                // The extension is read from the path without the query, so cover.PNG?x=1 gives
                // .png. Any extension other than png, jpg, jpeg or webp becomes .jpg.
                var extension = Path.GetExtension(remote.AbsolutePath).ToLowerInvariant();
                if (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".webp") extension = ".jpg";
                // The file name uses the project id, or the title when the id is blank.
                var fileName = "metronome-project-" + SanitizeFileName(string.IsNullOrWhiteSpace(project.Id) ? project.Title : project.Id) + extension;
                var local = Path.Combine(_repository.AssetsPath, fileName);
                if (!File.Exists(local) || new FileInfo(local).Length == 0)
                {
                    // TLS 1.2 is added to the protocols already enabled, and the request times out
                    // after 30 seconds.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    var request = WebRequest.Create(remote);
                    request.Timeout = 30000;
                    try
                    {
                        using (var response = request.GetResponse())
                        using (var stream = response.GetResponseStream())
                        using (var target = File.Create(local))
                            stream.CopyTo(target);
                    }
                    catch
                    {
                        File.Delete(local);
                        throw;
                    }
                }
                if (File.Exists(local) && new FileInfo(local).Length > 0)
                    _store.ProjectImageUrl = local;
            }
            catch
            {
                _store.ProjectImageUrl = project.ImageUrl;
            }
        }

        /// <summary>
        /// Uses the already loaded project list first. The full catalogue is reloaded only when the
        /// project is missing there or has no image URL. Errors are logged and leave the store
        /// unchanged.
        /// </summary>
        private void RefreshProjectImageForReport()
        {
            if (_store == null || _repository == null || string.IsNullOrWhiteSpace(_store.GlideProjectId)) return;
            try
            {
                var project = (_glideProjects ?? new List<GlideProject>())
                    .FirstOrDefault(item => string.Equals(item.Id, _store.GlideProjectId, StringComparison.OrdinalIgnoreCase));
                if (project == null || string.IsNullOrWhiteSpace(project.ImageUrl))
                    project = _glide.LoadProjects()
                        .FirstOrDefault(item => string.Equals(item.Id, _store.GlideProjectId, StringComparison.OrdinalIgnoreCase));
                if (project == null || string.IsNullOrWhiteSpace(project.ImageUrl)) return;
                _store.ProjectImageUrl = project.ImageUrl;
                CacheProjectImage(project);
            }
            catch (Exception error)
            {
                PluginLog.Write("L'image METRONOME n'a pas pu être actualisée pour le rapport.", error);
            }
        }

        /// <summary>
        /// Keeps the typed company text across the rebuild and lists companies by name,
        /// case-insensitively in the current culture. The previous _loading value is restored
        /// rather than false, so a caller that already set it keeps it set.
        /// </summary>
        private void UpdateCompanyOptions()
        {
            var selected = _company.Text;
            var oldLoading = _loading;
            _loading = true;
            try
            {
                _company.Items.Clear();
                foreach (var company in (_store?.Companies ?? new List<LanrilorCompanyReference>()).OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
                    _company.Items.Add(company);
                _company.Text = selected;
                // Lots are rebuilt for the kept company text and the current lot.
                PopulateLots(selected, _lot.Text);
            }
            finally { _loading = oldLoading; }
        }

        /// <summary>
        /// Blank areas are skipped. Duplicates are removed case-insensitively, keeping the first
        /// spelling, and the catalogue order is kept without sorting.
        /// </summary>
        private void UpdateAreaOptions()
        {
            var selected = _zone.Text;
            var oldLoading = _loading;
            _loading = true;
            try
            {
                _zone.Items.Clear();
                foreach (var area in (_store?.Areas ?? new List<string>()).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase))
                    _zone.Items.Add(area);
                _zone.Text = selected;
            }
            finally { _loading = oldLoading; }
        }
    }
}
