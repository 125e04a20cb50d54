/*
 * Runs the shared-session side of the pane: it wires UI events, lets the user pick a project and
 * phase, activates the resulting workspace, and periodically pulls remote changes into it. Edits
 * to topic fields start a save timer, and that timer's tick persists the current topic. A separate
 * session timer starts a portal pull only when no save is pending, no pull is running and no
 * editor holds focus. The flags _loading, _loadingCatalog, _loadingView, _loadingFilters,
 * _sessionDialogOpen and _portalPullRunning are shared guards that mute handlers during
 * programmatic updates or block re-entry. Every awaited step re-checks the session id captured
 * before it, so results for a replaced session are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Autodesk.Navisworks.Api;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        /// <summary>
        /// Subscribes every handler with +=, so it must run only once. A second call would
        /// subscribe everything again, and each save, refresh and pull trigger would then fire
        /// twice.
        /// </summary>
        private void WireEvents()
        {
            _grid.SelectionChanged += delegate
            {
                // Row changes made while _loading is set are ignored, so refilling the grid does
                // not reload the editor for each row.
                if (_loading) return;
                LoadSelectedTopic();
                UpdateSelectionActions();
            };
            _grid.CellFormatting += FormatGridCell;
            _grid.ColumnHeaderMouseClick += SortByColumn;
            _grid.CellEndEdit += SaveGridCell;
            _grid.KeyDown += HandleGridKeyDown;
            _viewSelector.SelectedIndexChanged += delegate
            {
                if (_loadingView) return;
                LoadSnapshot(GetSelectedViewpoint());
                UpdateSelectionActions();
            };
            // Rebuilds the list on every keystroke and keeps the current topic selected by its
            // Guid, with no multi-selection to restore.
            _search.TextChanged += delegate { RefreshList(GetSelectedTopic()?.Guid, null); };
            _projectSelector.SelectedIndexChanged += SelectMetronomeProject;
            _company.SelectedIndexChanged += delegate
            {
                if (_loading) return;
                // A new company restarts the lot list with an empty current value, because lots
                // are offered per company.
                PopulateLots(_company.Text, string.Empty);
                ScheduleSave();
            };
            // Every bulk filter shares one handler. It first saves the open topic so pending edits
            // are persisted before the list is rebuilt and the selection possibly moves.
            LanrilorCheckedFilter[] bulkFilters = { _filterZone, _filterLot, _filterCompany, _filterStatus, _filterPriority, _filterPlan, _filterComments, _filterUpdated };
            foreach (LanrilorCheckedFilter filter in bulkFilters)
            {
                filter.SelectionChanged += delegate
                {
                    if (_loadingFilters) return;
                    SaveCurrentTopic(false);
                    RefreshList(GetSelectedTopic()?.Guid, null);
                };
            }
            _saveTimer.Tick += delegate
            {
                // The timer stops itself on its first tick, so each start produces exactly one
                // save.
                _saveTimer.Stop();
                SaveCurrentTopic(false);
            };
            _syncRhythmTimer.Tick += delegate { AdvanceSyncRhythm(); };
            // A plan-list refresh that was deferred is applied only when there is no unsaved
            // topic, no cell editing and no focused editor, so rebuilding the grid cannot discard
            // input in progress.
            _sharedSessionTimer.Tick += delegate
            {
                if (_planListRefreshPending && !_topicDirty && !_grid.IsCurrentCellInEditMode && !IsTopicEditorActive())
                {
                    _planListRefreshPending = false;
                    RefreshList(null, null);
                }
                // No pull starts while an edit is waiting on the save timer, while a pull is
                // already running, without a workspace, or while an editor is active; the next
                // tick tries again.
                if (_saveTimer.Enabled || _portalPullRunning || _workspace == null || IsTopicEditorActive()) return;
                BeginPortalPull();
            };
            // Each editable field schedules a save on text change. Combo boxes also schedule one
            // on selection change, so a single pick can schedule twice.
            Control[] editable = { _title, _type, _status, _priority, _labels, _zone, _lot, _company, _dueDate, _description, _proposedSolution };
            foreach (Control c in editable)
            {
                c.TextChanged += delegate { ScheduleSave(); };
                var combo = c as ComboBox;
                if (combo != null) combo.SelectedIndexChanged += delegate { ScheduleSave(); };
            }
            _dueDate.ValueChanged += delegate { ScheduleSave(); };
            _includeInReport.CheckedChanged += delegate { ScheduleSave(); };
            _currentUser.TextChanged += delegate { UpdateIdentityLabels(); };
            // The user profile is saved when the field loses focus rather than on each keystroke;
            // only the identity labels follow typing.
            _currentUser.Leave += delegate { SaveUserProfile(); };
        }

        /// <summary>
        /// Returns whether a workspace is active afterwards: true after a new one opens, otherwise
        /// whether the previous one still exists. The _sessionDialogOpen flag stops a second dialog
        /// from opening while one is shown.
        /// </summary>
        private bool ShowSessionStart(string preferredProjectId = null)
        {
            if (_sessionDialogOpen) return _workspace != null;
            if (!_navisworks.HasDocument) { ShowNoDocumentState(); return false; }
            try
            {
                _sessionDialogOpen = true;
                // The current topic, the project and the outbox of the old session are written out
                // before anything is switched, so nothing pending is lost if the new session
                // opens.
                SaveCurrentTopic(false);
                SaveProject(false);
                _workspace?.FlushOutbox();

                string newDocumentIdentity = CurrentDocumentIdentity();
                string root = ProjectRepository.ResolveForDocument(_navisworks.DocumentPath, _navisworks.DocumentTitle);
                // The session service is rebuilt only when the document root changes, compared as
                // full paths ignoring case; otherwise the existing service is reused.
                if (_sessionService == null || !string.Equals(_sessionService.DocumentRoot, Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
                {
                    _sessionService = new BcfSessionService(root);
                }

                _documentIdentity = newDocumentIdentity;
                // The project catalogue is loaded lazily, only when it is still empty, behind a
                // busy indicator.
                if (_glideProjects == null || _glideProjects.Count == 0)
                {
                    BeginBusy("Chargement des affaires METRONOME", "Lecture du catalogue partagé…");
                    try { LoadMetronomeCatalog(false); } finally { EndBusy(); }
                }
                // The phase loader looks up the portal access entry whose id matches the chosen
                // project, ignoring case as the catalogue filter does. The catalogue only contains
                // projects with such an entry, because LoadMetronomeCatalog filters it that way.
                using (var dialog = new BcfSessionDialog(_glideProjects, preferredProjectId ?? _store?.GlideProjectId, CanCurrentUserManageProject, project => _portalSync.GetPhasesAsync(_portalIdentity, _portalIdentity.Projects.First(access => string.Equals(access.MetronomeId, project.Id, StringComparison.OrdinalIgnoreCase))), _store?.Phase))
                {
                    // Cancelling keeps whatever session was already open.
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return _workspace != null;
                    var selectedProject = dialog.SelectedProject ?? throw new InvalidOperationException("Choisissez une affaire METRONOME.");
                    var selectedSessionProject = ToSessionProject(selectedProject);
                    BeginBusy("Ouverture de la session partagée", "Connexion au registre de la phase choisie…");
                    // The shared register for the chosen phase is opened first, and only then
                    // activated, so a failed open leaves the old workspace in place.
                    var opened = _sessionService.OpenSharedRegisterForPhase(selectedSessionProject, dialog.SelectedPhase, dialog.LegacyPhase);
                    UpdateBusy("Synchronisation des lots, entreprises et périmètres METRONOME…");
                    ActivateWorkspace(opened, selectedProject, true);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported, and the return value again reflects whether the
                // previous workspace survives.
                ShowError("Impossible d'ouvrir la session BCF", ex);
                return _workspace != null;
            }
            finally
            {
                EndBusy();
                // The flag is cleared in finally so a thrown error cannot leave the dialog
                // permanently blocked.
                _sessionDialogOpen = false;
            }
        }

        /// <summary>
        /// Refills the project selector with only the catalogue projects the portal identity may
        /// access. Selection changes made here are muted through _loadingCatalog.
        /// </summary>
        private void LoadMetronomeCatalog(bool notify)
        {
            try
            {
                _loadingCatalog = true;
                // Ids come from the identity's access entries; blank ids are dropped and matching
                // ignores case. With no identity the set is empty, so no project is kept.
                var authorizedIds = new HashSet<string>((_portalIdentity?.Projects ?? new List<PortalProjectAccess>()).Select(project => project.MetronomeId).Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
                // Example: access ids {"A12", "b7"} against catalogue ids {"a12", "C3"} keep only
                // "a12".
                _glideProjects = _glide.LoadProjects().Where(project => authorizedIds.Contains(project.Id)).ToList();
                _projectSelector.Items.Clear();
                foreach (var project in _glideProjects)
                {
                    _projectSelector.Items.Add(project);
                }
                // Preselects the project stored in the current session, if any; otherwise the
                // selection is cleared to null.
                var selected = _glideProjects.FirstOrDefault(project => !string.IsNullOrWhiteSpace(_store?.GlideProjectId) && string.Equals(project.Id, _store.GlideProjectId, StringComparison.OrdinalIgnoreCase));
                _projectSelector.SelectedItem = selected;
                if (selected != null && _workspace != null)
                {
                    RefreshWorkspaceMetadata(selected, false);
                }
                if (notify)
                {
                    SetStatus(_glideProjects.Count + " affaire(s) autorisée(s) relue(s) depuis METRONOME.");
                }
            }
            catch (Exception ex)
            {
                PluginLog.Write("Le catalogue METRONOME n'a pas pu être actualisé.", ex);
                _glideProjects = new List<GlideProject>();
                _projectSelector.Items.Clear();
                SetStatus("Catalogue METRONOME indisponible — la session courante reste accessible.");
                if (notify)
                {
                    MessageBox.Show("Le catalogue METRONOME est momentanément indisponible. La session courante reste accessible.", "Actualisation METRONOME impossible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            finally
            {
                // Company and area options are rebuilt in every case, because they depend on
                // whatever catalogue is now loaded.
                _loadingCatalog = false;
                UpdateCompanyOptions();
                UpdateAreaOptions();
            }
        }

        /// <summary>
        /// Reacts only to user choices. Programmatic changes, an open session dialog, an empty
        /// selection and reselecting the current session's project are all ignored.
        /// </summary>
        private void SelectMetronomeProject(object sender, EventArgs e)
        {
            if (_loadingCatalog || _sessionDialogOpen) return;
            var selected = _projectSelector.SelectedItem as GlideProject;
            if (selected == null || string.IsNullOrWhiteSpace(selected.Id)) return;
            if (_workspace != null && string.Equals(_workspace.Info.MetronomeProjectId, selected.Id, StringComparison.OrdinalIgnoreCase)) return;

            try
            {
                SaveCurrentTopic(false);
                SaveProject(false);
                _workspace?.FlushOutbox();
                // Makes sure a session service exists before the dialog opens, preselecting the
                // chosen project.
                if (_sessionService == null)
                {
                    var root = ProjectRepository.ResolveForDocument(_navisworks.DocumentPath, _navisworks.DocumentTitle);
                    _sessionService = new BcfSessionService(root);
                }
                ShowSessionStart(selected.Id);
            }
            catch (Exception ex)
            {
                // ShowSessionStart reports its own errors, so this catch mainly covers the saves
                // and the service creation. It puts the selector back on the active session's
                // project, or clears it when there is none, with _loadingCatalog set so the reset
                // does not re-enter this handler.
                ShowError("Impossible de changer de session", ex);
                _loadingCatalog = true;
                _projectSelector.SelectedItem = _glideProjects.FirstOrDefault(item => _workspace != null && string.Equals(item.Id, _workspace.Info.MetronomeProjectId, StringComparison.OrdinalIgnoreCase));
                _loadingCatalog = false;
            }
        }

        private BcfSessionProject ToSessionProject(GlideProject project)
        {
            if (project == null) throw new ArgumentNullException("project");
            // The operation name is filled from the project title as well as the session title.
            return new BcfSessionProject(project.Id, project.Title)
            {
                Operation = project.Title,
                Description = project.Description,
                ImageUrl = project.ImageUrl,
                Status = project.Status,
                DeclaredModels = project.DeclaredModels
            };
        }

        /// <summary>
        /// Makes a freshly opened workspace current. It swaps the sync service, resets per-session
        /// state, loads metadata, saves, refreshes the list and starts pulling, in that order.
        /// </summary>
        private void ActivateWorkspace(BcfSessionWorkspace workspace, GlideProject project, bool notify)
        {
            if (workspace == null) throw new ArgumentNullException("workspace");
            UpdateBusy("Préparation de la maquette et des sujets…");
            DisposeSnapshot();
            _saveTimer.Stop();
            _workspace = workspace;
            // Handlers are detached from the previous sync service before _portalSync is
            // reassigned, so the old service stops driving this pane. Removing a handler that was
            // never attached is a no-op.
            _portalSync.StatusChanged -= OnPortalSyncStatus;
            _portalSync.ContributionPublished -= OnContributionPublished;
            // One sync service is cached per project and phase. For example, project "P1" with
            // phase "X" uses the key "P1:X", so returning to that phase reuses its service.
            var syncKey = workspace.Info.MetronomeProjectId + ":" + workspace.Store.Phase;
            if (!_phaseSyncServices.TryGetValue(syncKey, out _portalSync))
            {
                _phaseSyncServices[syncKey] = _portalSync = new PortalBcfSyncService(_portalAuth.PortalUrl) { Phase = workspace.Store.Phase };
            }
            _portalSync.StatusChanged += OnPortalSyncStatus;
            _portalSync.ContributionPublished += OnContributionPublished;
            _portalSyncReady = false;
            // Resetting to 0 makes any positive remote revision count as new, so the first pull of
            // this session always merges.
            _lastPortalRevision = 0;
            _pendingCommentAlerts.Clear();
            UpdateCommentAlertLabel();
            _repository = workspace.Repository;
            _store = workspace.Store;
            // Comment drafts and their attachments belong to the old session, so they are cleared.
            _commentDraftFiles.Clear();
            _commentDrafts.Clear();
            _newComment.Clear();
            UpdateCommentFilesLabel();
            // Comment contributions still pending for this phase are resumed, but only when an
            // identity and a project access are available.
            if (_portalIdentity != null && CurrentPortalAccess != null) _portalSync.ResumeCommentContributions(_portalIdentity, CurrentPortalAccess, _repository.AssetsPath);
            ResetPlanCatalog();
            _phaseLabel.Text = NormalizePhase(_store.Phase);
            _editingTopicGuid = string.Empty;
            _documentIdentity = CurrentDocumentIdentity();
            if (_navisworks.HasDocument) _store.Models = _navisworks.GetModelReferences().ToList();
            // The selector is set with _loadingCatalog on so SelectMetronomeProject does not treat
            // the change as a user choice and reopen the dialog.
            _loadingCatalog = true;
            _projectSelector.SelectedItem = project ?? _glideProjects.FirstOrDefault(item => string.Equals(item.Id, workspace.Info.MetronomeProjectId, StringComparison.OrdinalIgnoreCase));
            _loadingCatalog = false;
            if (project != null)
            {
                UpdateBusy("Chargement des entreprises et zones METRONOME…");
                RefreshWorkspaceMetadata(project, false);
            }
            UpdateCompanyOptions();
            UpdateAreaOptions();
            UpdateBusy("Finalisation de l'affichage…");
            // The workspace is saved before the first list refresh and pull, so the captured model
            // references and metadata are on disk.
            _workspace.Save();
            RefreshList(null, null);
            ApplyAccessMode();
            _sharedSessionTimer.Start();
            BeginPortalPull();
            if (notify) SetStatus("Session BCF partagée ouverte — " + _store.Topics.Count + " sujet(s) — affaire « " + _store.ProjectName + " ».");
        }

        /// <summary>
        /// Runs as async void, so every failure has to be caught inside. The workspace, identity
        /// and access are captured before the first await so a session switch cannot mix two
        /// sessions.
        /// </summary>
        private async void BeginPortalPull()
        {
            if (_portalPullRunning || _saveTimer.Enabled || IsTopicEditorActive()) return;
            var workspace = _workspace;
            var identity = _portalIdentity;
            var access = CurrentPortalAccess;
            // Without the data needed to reach the portal, the session is marked ready so local
            // work is not blocked.
            if (workspace == null || identity == null || access == null) { _portalSyncReady = true; return; }
            string sessionId = workspace.Info.SessionId;
            RefreshPlanCatalogAsync(false);
            _portalPullRunning = true;
            try
            {
                SetSyncState(SyncVisualState.Working);
                SetStatus("Recherche des mises à jour de la session partagée…");
                var remote = await _portalSync.FetchAsync(identity, access);
                // After each await the pane may be disposed or a different session opened;
                // comparing the session id captured earlier drops stale results.
                if (IsDisposed || _workspace == null || !string.Equals(_workspace.Info.SessionId, sessionId, StringComparison.OrdinalIgnoreCase)) return;
                if (remote == null)
                {
                    _portalSyncReady = true;
                    ApplyAccessMode();
                    SetStatus("Aucun registre central n’existe encore — utilisez « Synchroniser » après avoir créé le premier sujet.");
                    return;
                }
                // Snapshot images are downloaded before merging, so merged viewpoints can point at
                // files that already exist.
                int unavailableSnapshots = await CachePortalSnapshotsAsync(remote, identity, access);
                if (IsDisposed || _workspace == null || !string.Equals(_workspace.Info.SessionId, sessionId, StringComparison.OrdinalIgnoreCase)) return;
                // A reply for another phase raises an error that the catch turns into the error
                // state, leaving local data untouched.
                if (!string.Equals(remote.phase, _store.Phase, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("La réponse BCF appartient à une autre phase. Aucune fusion n’a été appliquée.");
                }

                string selectedGuid = GetSelectedTopic()?.Guid;
                string[] selectedGuids = SelectedTopicGuids();
                // Merges when the remote has no revision (0 or less) or a newer one. Example: last
                // seen 12, remote 12 skips the merge; remote 13 merges and records 13; remote 0
                // always merges and leaves 12 recorded.
                bool shouldMerge = remote.revision <= 0L || remote.revision > _lastPortalRevision;
                int reconciled = 0;
                if (shouldMerge)
                {
                    RegisterNewPortalComments(remote, identity.Name, access);
                    reconciled += MergePortalSnapshot(remote, identity.Name);
                    if (remote.revision > 0L) _lastPortalRevision = remote.revision;
                }
                // Image linking runs on every pull, even without a new revision, so captures
                // downloaded after an earlier failure still get attached.
                reconciled += HydratePortalSnapshotFiles(remote);
                // The workspace is saved and the list rebuilt only when something changed,
                // restoring both the single and the multiple selection.
                if (reconciled > 0)
                {
                    _workspace.Save();
                    RefreshList(selectedGuid, selectedGuids);
                }
                _portalSyncReady = true;
                ApplyAccessMode();
                // Status priority: failed captures first, then "up to date" when nothing changed,
                // otherwise the count of changes.
                SetStatus(unavailableSnapshots > 0 ? "Session prête — " + unavailableSnapshots + " capture(s) seront retentées automatiquement à la prochaine synchronisation." : reconciled == 0 ? "Session partagée à jour — vous pouvez commencer à travailler." : reconciled + " sujet(s), commentaire(s) ou capture(s) mis à jour depuis le portail — session prête.");
                SetSyncState(SyncVisualState.Ready);
            }
            catch (Exception ex)
            {
                // Errors are always logged. If the session changed meanwhile, the UI is left
                // alone; otherwise the session is marked not ready and the session timer retries
                // on a later tick.
                PluginLog.Write("La session partagée n'a pas pu être récupérée.", ex);
                if (IsDisposed || _workspace == null || !string.Equals(_workspace.Info.SessionId, sessionId, StringComparison.OrdinalIgnoreCase)) return;
                _portalSyncReady = false;
                ApplyAccessMode();
                SetStatus("Connexion momentanément indisponible — nouvelle tentative automatique dans quelques instants.");
                SetSyncState(SyncVisualState.Error);
            }
            finally
            {
                // Cleared in finally so early returns and errors still allow the next pull.
                _portalPullRunning = false;
            }
        }

        private bool IsTopicEditorActive()
        {
            // An editor is active if a grid cell is being edited or any topic field, including the
            // new-comment box, contains focus.
            if (_grid.IsCurrentCellInEditMode) return true;
            return new Control[] { _title, _type, _status, _priority, _labels, _zone, _lot, _company, _dueDate, _description, _proposedSolution, _newComment }.Any(control => control != null && control.ContainsFocus);
        }

        private string[] SelectedTopicGuids()
        {
            // Collects the Guids of all selected rows, dropping blanks and duplicates (ignoring
            // case), so the multi-selection can be restored after a refresh.
            return _grid.SelectedRows
                .Cast<DataGridViewRow>()
                .Select(row => (row.DataBoundItem as BcfTopic)?.Guid)
                .Where(guid => !string.IsNullOrWhiteSpace(guid))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Downloads each distinct remote snapshot into the local repository and returns how many
        /// could not be obtained. One failure never stops the others.
        /// </summary>
        private async Task<int> CachePortalSnapshotsAsync(PortalBcfRemoteSnapshot remote, PortalIdentity identity, PortalProjectAccess access)
        {
            if (remote?.topics == null || _repository == null) return 0;
            // The repository and sync service are copied to locals so a session switch during an
            // await keeps writing to the original session's repository.
            var repository = _repository;
            var sync = _portalSync;
            int unavailable = 0;
            // Viewpoints are grouped by asset id ignoring case, so each image is fetched once for
            // the first of its group and every viewpoint of the group gets the cached file.
            var groups = remote.topics.SelectMany(topic => topic?.viewpoints ?? new PortalBcfRemoteViewpoint[0]).Where(viewpoint => viewpoint != null && !string.IsNullOrWhiteSpace(viewpoint.snapshotAssetId)).GroupBy(viewpoint => viewpoint.snapshotAssetId, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var group in groups)
            {
                var viewpoint = group.First();
                string fileName = viewpoint.snapshotAssetId + ".png";
                string destination = repository.GetSnapshotPath(fileName);
                try
                {
                    // An existing valid file is reused. An invalid one is deleted and downloaded
                    // again.
                    if (!IsValidSnapshotFile(destination))
                    {
                        if (File.Exists(destination)) File.Delete(destination);
                        var bytes = await sync.DownloadAssetAsync(identity, access, viewpoint.snapshotAssetId);
                        // A null download counts as unavailable and leaves localSnapshotFile
                        // unset, so linking later skips that viewpoint.
                        if (bytes == null) { unavailable++; continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.WriteAllBytes(destination, bytes);
                    }
                    // Records the cached file name on the remote viewpoints for
                    // HydratePortalSnapshotFiles to read.
                    foreach (var member in group) member.localSnapshotFile = fileName;
                }
                catch (Exception ex)
                {
                    unavailable++;
                    PluginLog.Write("La capture BCF " + viewpoint.snapshotAssetId + " n'a pas pu être mise en cache. Les autres captures continuent à se charger.", ex);
                }
            }
            return unavailable;
        }

        /// <summary>
        /// Points local viewpoints at the snapshot files cached for their remote counterparts and
        /// returns how many it changed.
        /// </summary>
        private int HydratePortalSnapshotFiles(PortalBcfRemoteSnapshot remote)
        {
            if (remote?.topics == null || _store?.Topics == null || _repository == null) return 0;
            int changed = 0;
            // Local topics are indexed by Guid ignoring case; if Guids repeat, only the first
            // topic is used.
            var localTopics = _store.Topics.Where(topic => topic != null && !string.IsNullOrWhiteSpace(topic.Guid)).GroupBy(topic => topic.Guid, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToDictionary(topic => topic.Guid, StringComparer.OrdinalIgnoreCase);
            foreach (var remoteTopic in remote.topics)
            {
                BcfTopic localTopic;
                if (remoteTopic == null || string.IsNullOrWhiteSpace(remoteTopic.id) || !localTopics.TryGetValue(remoteTopic.id, out localTopic)) continue;
                var localViewpoints = AllViewpoints(localTopic).Where(viewpoint => !string.IsNullOrWhiteSpace(viewpoint.Guid)).GroupBy(viewpoint => viewpoint.Guid, StringComparer.OrdinalIgnoreCase).Select(group => group.First()).ToDictionary(viewpoint => viewpoint.Guid, StringComparer.OrdinalIgnoreCase);
                foreach (var remoteViewpoint in remoteTopic.viewpoints ?? new PortalBcfRemoteViewpoint[0])
                {
                    BcfViewpoint localViewpoint;
                    if (remoteViewpoint == null || string.IsNullOrWhiteSpace(remoteViewpoint.guid) || string.IsNullOrWhiteSpace(remoteViewpoint.localSnapshotFile) || !localViewpoints.TryGetValue(remoteViewpoint.guid, out localViewpoint)) continue;
                    // Skips remote files that are missing or invalid, so a good local image is
                    // never replaced by a broken one.
                    if (!IsValidSnapshotFile(_repository.GetSnapshotPath(remoteViewpoint.localSnapshotFile))) continue;
                    string currentPath = _repository.GetSnapshotPath(localViewpoint.SnapshotFile);
                    // Updates the local viewpoint when its file name differs or its current file
                    // is invalid; a matching valid file counts as no change.
                    if (!string.Equals(localViewpoint.SnapshotFile, remoteViewpoint.localSnapshotFile, StringComparison.OrdinalIgnoreCase) || !IsValidSnapshotFile(currentPath))
                    {
                        localViewpoint.SnapshotFile = remoteViewpoint.localSnapshotFile;
                        changed++;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Accepts a file only if it exists, holds between 8 bytes and 24 MiB (25,165,824 bytes),
        /// and begins with the fixed eight-byte signature listed. Any I/O error counts as invalid.
        /// </summary>
        private static bool IsValidSnapshotFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    if (stream.Length < 8 || stream.Length > 24L * 1024L * 1024L) return false;
                    var signature = new byte[8];
                    return stream.Read(signature, 0, signature.Length) == signature.Length && signature[0] == 137 && signature[1] == 80 && signature[2] == 78 && signature[3] == 71 && signature[4] == 13 && signature[5] == 10 && signature[6] == 26 && signature[7] == 10;
                }
            }
            catch { return false; }
        }
    }
}
