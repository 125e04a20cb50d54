/*
 * Keeps the panel's BCF register tied to whichever document the host has open, and to the LANRILOR
 * project the user is signed in to. RefreshHostContextCoreAsync works out whether the document
 * changed, reopens the local session and store for it, re-applies the signed-in identity and, when
 * needed, pulls the full register from the portal. ApplyIdentity picks _access by matching the
 * portal project list against the store. ActivateSharedWorkspace then points _repository and
 * _store at the shared register for that project. SyncFromPortalCoreAsync downloads topics, caches
 * snapshot images and merges pending local work, after which PopulateTopics rebuilds the filtered
 * list. The fields _workspace, _repository, _store and _sessionService are shared by all these
 * methods and are reassigned together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Lanrilor.Bcf.Core;
using WpfBrush = System.Windows.Media.Brush;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfColumnDefinition = System.Windows.Controls.ColumnDefinition;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfCursor = System.Windows.Input.Cursor;
using WpfCursors = System.Windows.Input.Cursors;
using WpfDragDelta = System.Windows.Controls.Primitives.DragDeltaEventArgs;
using WpfGrid = System.Windows.Controls.Grid;
using WpfImage = System.Windows.Controls.Image;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfPanel = System.Windows.Controls.Panel;
using WpfRow = System.Windows.Controls.RowDefinition;
using WpfScrollViewer = System.Windows.Controls.ScrollViewer;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using WpfVisibility = System.Windows.Visibility;
using WpfWindow = System.Windows.Window;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;
using WpfKey = System.Windows.Input.Key;
using WpfPoint = System.Windows.Point;
using WpfToolTip = System.Windows.Controls.ToolTip;

namespace Lanrilor.Bcf.Desktop
{
    public sealed partial class LanrilorBcfManagerControl : UserControl, IDisposable
    {
            private async Task RefreshHostContextCoreAsync(
        string reason,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before any field is touched, so a cancelled refresh leaves the
        // previous context as it was.
        cancellationToken.ThrowIfCancellationRequested();

        if (!_host.HasDocument)
        {
            // With no document, all document state is dropped so later calls find a null
            // repository and store.
            _workspace = null;
            _sessionService = null;
            _repository = null;
            _store = null;
            _topics.ItemsSource = null;
            _registryCount.Text = "0 sujet";
            _emptyState.Text =
                $"Ouvrez un document dans {_host.HostDisplayName} pour retrouver le registre BCF de l'affaire.";
            _emptyState.Visibility = System.Windows.Visibility.Visible;
            // Clearing _documentKey makes the next opened document always count as a context
            // change.
            _documentKey = string.Empty;
            _documentContextLabel.Text =
                $"{_host.HostDisplayName.ToUpperInvariant()} · AUCUN DOCUMENT";
            // Runs after ItemsSource is cleared, so the detail load sees an empty list.
            LoadSelectedTopic();
            SetStatus(
                $"Ouvrez un document dans {_host.HostDisplayName} pour initialiser LANRILOR BCF Manager.",
                false);
            return;
        }

        // The key joins path and title with "|", e.g. "D:\Projet\Tour.ifc|Tour". A null path gives
        // "|Tour", so unsaved documents are still told apart by title.
        string documentKey =
            (_host.DocumentPath ?? string.Empty) + "|" +
            (_host.DocumentTitle ?? string.Empty);
        // The label prefers the file name from the path. An empty path yields an empty name, which
        // falls back to the title.
        string documentLabel = Path.GetFileName(_host.DocumentPath ?? string.Empty);

        if (string.IsNullOrWhiteSpace(documentLabel))
        {
            documentLabel = _host.DocumentTitle;
        }

        _documentContextLabel.Text =
            _host.HostDisplayName.ToUpperInvariant() +
            " · " +
            (string.IsNullOrWhiteSpace(documentLabel)
                ? "DOCUMENT OUVERT"
                : documentLabel.ToUpperInvariant());

        // The comparison ignores case, so a path that differs only in letter case is not treated
        // as a new document.
        bool contextChanged = !string.Equals(
            _documentKey,
            documentKey,
            StringComparison.OrdinalIgnoreCase);

        // A manual refresh is recognised only by this exact reason text (any case). Callers must
        // pass the same phrase to force a full reload.
        bool manualRefresh = string.Equals(
            reason,
            "actualisation manuelle",
            StringComparison.OrdinalIgnoreCase);

        // Fast path: same document, not manual, and a store already loaded. Only view
        // compatibility and access mode are refreshed, so edits flagged by _dirty are not replaced
        // by a reload.
        if (!contextChanged && !manualRefresh &&
            _repository != null && _store != null)
        {
            await RefreshViewCompatibilityAsync();
            ApplyAccessMode();
            SetStatus(
                _dirty
                    ? $"Contexte {_host.HostDisplayName} actualisé · vos modifications non enregistrées sont conservées."
                    : $"Contexte {_host.HostDisplayName} actualisé.",
                false);
            return;
        }

        // The session service is rebuilt only when its DocumentRoot differs from the full path of
        // the resolved root. _workspace is dropped with it because it came from the old service.
        string sessionRoot = ProjectRepository.ResolveForDocument(
            _host.DocumentPath,
            _host.DocumentTitle);

        if (_sessionService == null ||
            !string.Equals(
                _sessionService.DocumentRoot,
                Path.GetFullPath(sessionRoot),
                StringComparison.OrdinalIgnoreCase))
        {
            _sessionService = new BcfSessionService(sessionRoot);
            _workspace = null;
        }

        // A document-local repository and store are loaded or created first as a fallback. They
        // are replaced only if a bound session opens successfully.
        var repository = new ProjectRepository(sessionRoot);
        var store = repository.LoadOrCreate(_host.DocumentTitle);

        // Only the first session marked IsBound is opened; any others are ignored here.
        var activeSession = _sessionService
            .ListSessions()
            .FirstOrDefault(info => info.IsBound);

        if (activeSession != null)
        {
            try
            {
                _workspace = _sessionService.OpenSession(
                    activeSession.SessionId,
                    activeSession.MetronomeProjectId);

                repository = _workspace.Repository;
                store = _workspace.Store;
            }
            catch
            {
                // A failure to open the bound session is swallowed. The panel keeps the
                // document-local store, and _workspace stays null.
                _workspace = null;
            }
        }

        // _documentKey is updated only after loading succeeds, so if an exception is thrown above,
        // the next refresh still sees a context change and retries.
        _documentKey = documentKey;
        _repository = repository;
        _store = store;

        PopulateTopics();

        // The identity is re-applied on a document change or when no project is chosen yet, so
        // project matching reruns against the new store's ProjectGuid and GlideProjectId.
        if (_identity != null &&
            (contextChanged || _access == null))
        {
            ApplyIdentity(_identity);
        }

        // True only when a new shared register was opened, not when the current workspace already
        // belonged to the project.
        bool activatedSharedWorkspace =
            _identity != null &&
            _access != null &&
            ActivateSharedWorkspace(_access);

        // A full portal sync runs on a context change, a newly activated register or an empty
        // store. The method returns right after because the sync sets its own status.
        if (_identity != null && _access != null &&
            (contextChanged || activatedSharedWorkspace || _store.Topics.Count == 0))
        {
            await SyncFromPortalCoreAsync(cancellationToken);
            return;
        }

        // Example: 12 topics with a null reason gives "12 sujet(s) disponible(s) dans le registre
        // commun · contexte actualisé."
        SetStatus(
            _store.Topics.Count +
            " sujet(s) disponible(s) dans le registre commun · " +
            (reason ?? "contexte actualisé") +
            ".",
            false);
    }

    /// <summary>
    /// Returns false without switching anything when there is no project, no MetronomeId or no
    /// session service.
    /// </summary>
    private bool ActivateSharedWorkspace(PortalProjectAccess access)
    {
        if (access == null ||
            string.IsNullOrWhiteSpace(access.MetronomeId) ||
            _sessionService == null)
        {
            return false;
        }

        // If the workspace already belongs to this MetronomeId, it is reused. Repository and store
        // are re-pointed to it, and pending comment contributions resume against its assets path.
        // The method returns false because no new register was opened.
        if (_workspace != null &&
            string.Equals(
                _workspace.Info.MetronomeProjectId,
                access.MetronomeId,
                StringComparison.OrdinalIgnoreCase))
        {
            _repository = _workspace.Repository;
            _store = _workspace.Store;

            _portal.ResumeCommentContributions(
                _identity,
                access,
                _repository.AssetsPath);

            return false;
        }

        // Describes the shared project. Operation falls back to DisplayName when Name is null, and
        // code and company fall back to empty strings.
        var shared = new BcfSessionProject(
            access.MetronomeId,
            access.DisplayName)
        {
            ProjectCode = access.Code ?? string.Empty,
            Client = access.Company ?? string.Empty,
            Operation = access.Name ?? access.DisplayName
        };

        _workspace = _sessionService.OpenSharedRegisterForProject(
            shared,
            _options.ResolveSessionName());

        _repository = _workspace.Repository;
        _store = _workspace.Store;

        _portal.ResumeCommentContributions(
            _identity,
            access,
            _repository.AssetsPath);

        // _sessionId belonged to the previous register's remote session. SyncFromPortalCoreAsync
        // sets it again from the fetched snapshot.
        _sessionId = string.Empty;
        PopulateTopics();

        return true;
    }

        /// <summary>
        /// Restores a saved identity, checking for cancellation before and after the await. A null
        /// result switches the panel to the signed-out state instead of applying projects.
        /// </summary>
        private async Task LoadPortalProjectsAsync(CancellationToken cancellationToken) { cancellationToken.ThrowIfCancellationRequested(); _identity = await _auth.RestoreAsync(); cancellationToken.ThrowIfCancellationRequested(); if (_identity == null) { ApplySignedOutState(); SetStatus("Connectez-vous directement depuis " + _host.HostDisplayName + ". Aucun autre logiciel Autodesk n'est requis.", false); return; } ApplyIdentity(_identity); }
        /// <summary>
        /// Resets identity and access, labels and the session button (if built), sets the Waiting
        /// sync visual and re-applies access mode. _loading is raised only while the project list
        /// source is cleared.
        /// </summary>
        private void ApplySignedOutState() { _identity=null; _access=null; _loading=true; _projects.ItemsSource=null; _loading=false; _identityLabel.Text="NON CONNECTÉ"; _accessLabel.Text="Connexion autonome " + _host.HostDisplayName; if (_sessionButton!=null) _sessionButton.Content="Se connecter depuis " + _host.HostDisplayName; SetSyncState(SyncVisualState.Waiting); ApplyAccessMode(); }
        /// <summary>
        /// Projects are sorted by display name, ignoring case, using the current culture. A null
        /// identity or project list gives an empty list.
        /// </summary>
        private void ApplyIdentity(PortalIdentity identity) { _identity=identity; var projects=(identity?.Projects ?? new List<PortalProjectAccess>()).OrderBy(project=>project.DisplayName,StringComparer.CurrentCultureIgnoreCase).ToList(); _loading=true; _projects.ItemsSource=projects;
        var projectPortalId = _store?.ProjectGuid;
        var projectGlideId = _store?.GlideProjectId;
        // Matches first on ids recorded in the store: Id against ProjectGuid, or MetronomeId
        // against GlideProjectId. A blank stored id never matches.
        PortalProjectAccess selectedProject = projects.FirstOrDefault(project =>
            (!string.IsNullOrWhiteSpace(projectPortalId) &&
             string.Equals(project.Id, projectPortalId, StringComparison.OrdinalIgnoreCase)) ||
            (!string.IsNullOrWhiteSpace(projectGlideId) &&
             string.Equals(project.MetronomeId, projectGlideId, StringComparison.OrdinalIgnoreCase)));
        // Fallback order: stored id match, then PortalProjectMatcher's best match for the document
        // path and title, then the only project if there is exactly one. Example: three projects
        // and no match leaves _access null, so the user must pick. The label shows Name, else
        // Email.
        _access = selectedProject ??
            PortalProjectMatcher.BestForDocument(projects, _host.DocumentPath, _host.DocumentTitle) ??
            (projects.Count == 1 ? projects[0] : null); _projects.SelectedItem=_access; _loading=false; _identityLabel.Text=(identity?.Name ?? identity?.Email ?? string.Empty).ToUpperInvariant(); if (_sessionButton!=null) _sessionButton.Content="Changer de compte"; UpdateAccessLabel(); ApplyAccessMode(); }
        /// <summary>
        /// When signed in, the user must confirm before signing out; declining changes nothing. The
        /// sign-in dialog is owned by the host window when one is found. Cancelling the dialog
        /// after confirming leaves the user signed out. A sync follows only when a repository and a
        /// matched project exist.
        /// </summary>
        private async Task ToggleSessionCoreAsync(CancellationToken cancellationToken) { if (_identity!=null) { if (ShowMessage("Changer de compte LANRILOR dans " + _host.HostDisplayName + " ?","LANRILOR BCF Manager",System.Windows.MessageBoxButton.YesNo,System.Windows.MessageBoxImage.Question)!=System.Windows.MessageBoxResult.Yes) return; _auth.SignOut(); ApplySignedOutState(); } var signIn=new LanrilorSignInWindow(_host.HostDisplayName); var owner=System.Windows.Window.GetWindow(this); if (owner!=null) signIn.Owner=owner; bool? accepted=signIn.ShowDialog(); if (accepted!=true) return; SetStatus("Connexion à LANRILOR depuis " + _host.HostDisplayName + "…",false); _identity=await _auth.SignInAsync(signIn.Email, signIn.Password); cancellationToken.ThrowIfCancellationRequested(); ApplyIdentity(_identity); if (_repository!=null && _access!=null) await SyncFromPortalCoreAsync(cancellationToken); }
        /// <summary>
        /// Preconditions are identity, project, session service and workspace, each throwing with a
        /// user message. Snapshots are cached before mapping, so viewpoints carry
        /// localSnapshotFile. Report settings carry over only for the same GlideProjectId. When
        /// contributions are busy or pending, PreservePendingLocal merges so unsent local changes
        /// survive. Models are merged keyed on NativeFile (else SourceFile), and the last entry,
        /// remote, wins. A marker failure becomes a warning, while cancellation is rethrown. Any
        /// other failure sets the Error visual and rethrows.
        /// </summary>
        private async Task SyncFromPortalCoreAsync(CancellationToken cancellationToken) { EnsureHostDocumentContextCurrent(); if (_identity==null) await LoadPortalProjectsAsync(cancellationToken); _access=_projects.SelectedItem as PortalProjectAccess ?? _access; if (_identity==null || _access==null) throw new InvalidOperationException("Connectez-vous puis choisissez l'affaire LANRILOR à synchroniser."); if (_sessionService==null) throw new InvalidOperationException("Ouvrez un document dans " + _host.HostDisplayName + " avant de synchroniser."); ActivateSharedWorkspace(_access); if (_repository==null || _workspace==null) throw new InvalidOperationException("Aucune session locale n'est disponible pour cette affaire."); SetSyncState(SyncVisualState.Working); try { SetStatus("Synchronisation du registre complet et des captures…",false); var remote=await _portal.FetchAsync(_identity,_access,cancellationToken); cancellationToken.ThrowIfCancellationRequested(); if (remote==null) throw new InvalidOperationException("Aucune session BCF n'est publiée pour cette affaire."); await CachePortalSnapshotsAsync(remote,cancellationToken); EnsureHostDocumentContextCurrent(); _sessionId=remote.sessionId ?? string.Empty; var imported=PortalBcfMapping.ToLocalStore(remote,_access.DisplayName); imported.ProjectGuid=_access.Id; imported.GlideProjectId=_access.MetronomeId; imported.ProjectCode=_access.Code; if (_store!=null && _store.ReportSettings!=null && string.Equals(_store.GlideProjectId,imported.GlideProjectId,StringComparison.OrdinalIgnoreCase)) imported.ReportSettings=_store.ReportSettings; if (_portal.IsBusy || _portal.HasPendingContributions) imported=PortalBcfMapping.PreservePendingLocal(imported,_store); _workspace.ReplaceStore(imported); _store=_workspace.Store; _repository=_workspace.Repository; var modelHost=_host as ILanrilorModelReferenceHost; if (modelHost!=null) { EnsureHostDocumentContextCurrent(); var remoteModels=await modelHost.GetModelReferencesAsync(cancellationToken); _store.Models=(_store.Models ?? new List<LanrilorModelReference>()).Concat(remoteModels).GroupBy(model=>string.IsNullOrWhiteSpace(model.NativeFile)?model.SourceFile:model.NativeFile,StringComparer.OrdinalIgnoreCase).Select(group=>group.Last()).ToList(); SaveLocalStore(); } PopulateTopics(); UpdateAccessLabel(); ApplyAccessMode(); string markerWarning=null; var markerHost=_host as ILanrilorMarkerSynchronizationHost; if (markerHost!=null) { EnsureHostDocumentContextCurrent(); try { await markerHost.SynchronizeMarkersAsync(_store.Topics,cancellationToken); } catch (OperationCanceledException) { throw; } catch (Exception exception) { markerWarning="Actualisation des repères Revit non aboutie : " + exception.Message; } } SetSyncState(_portal.IsBusy || _portal.HasPendingContributions ? SyncVisualState.Working : SyncVisualState.Ready); SetStatus(_store.Topics.Count + " sujet(s), tous contextes confondus, reçus de LANRILOR." + (markerWarning==null ? string.Empty : (" " + markerWarning)), markerWarning!=null); } catch { SetSyncState(SyncVisualState.Error); throw; } }
        /// <summary>
        /// Viewpoints are grouped by asset id, ignoring case, so each asset downloads once; e.g.
        /// ten viewpoints sharing three ids give three downloads, at most four at a time. An
        /// existing valid PNG is reused. Bytes are written and then re-checked. On an invalid file
        /// or an error, the views get no localSnapshotFile, and only cancellation propagates.
        /// </summary>
        private async Task CachePortalSnapshotsAsync(PortalBcfRemoteSnapshot remote,CancellationToken cancellationToken) { if (remote?.topics==null || _repository==null) return; var groups=remote.topics.SelectMany(topic=>topic?.viewpoints ?? new PortalBcfRemoteViewpoint[0]).Where(view=>view!=null && !string.IsNullOrWhiteSpace(view.snapshotAssetId)).GroupBy(view=>view.snapshotAssetId,StringComparer.OrdinalIgnoreCase).ToList(); var downloads=new SemaphoreSlim(4,4); try { await Task.WhenAll(groups.Select(async group=> { await downloads.WaitAsync(cancellationToken); try { cancellationToken.ThrowIfCancellationRequested(); var sample=group.First(); var fileName=sample.snapshotAssetId + ".png"; var path=_repository.GetSnapshotPath(fileName); if (!IsValidPng(path)) { var bytes=await _portal.DownloadAssetAsync(_identity,_access,sample.snapshotAssetId,cancellationToken); cancellationToken.ThrowIfCancellationRequested(); if (bytes==null) return; File.WriteAllBytes(path,bytes); if (!IsValidPng(path)) return; } foreach (var view in group) view.localSnapshotFile=fileName; return; }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { return; }
                finally { downloads.Release(); } })); } finally { downloads?.Dispose(); } }
        /// <summary>
        /// Keeps the selection by guid. A dirty topic that the filters hide is inserted first, so
        /// unsaved edits stay reachable. The count reads "n sujet(s)" or "shown / total", e.g. "4 /
        /// 12". The empty text reports the first missing step. The detail reloads unless the dirty
        /// topic is still selected. The compatibility check starts without being awaited.
        /// </summary>
        private void PopulateTopics(string selectedGuid = null) { selectedGuid = selectedGuid ?? Selected()?.Guid; string dirtyGuid = _dirty ? _loadedTopic?.Guid : null; _loading = true; try { var sourceTopics = (_store?.Topics ?? new List<BcfTopic>()) .Where(topic => LanrilorTopicContext.IsConsultableIn(topic, _host.HostKind)) .ToList(); RebuildFilters(sourceTopics); var topics = sourceTopics.Where(MatchesFilters).OrderBy(topic => topic.Index).ToList(); var rows = topics.Select(topic => new LanrilorBcfManagerControl.TopicRow(topic, IsUnread(topic))).ToList(); if (!string.IsNullOrWhiteSpace(dirtyGuid) && rows.All(row => !string.Equals(row.Topic.Guid, dirtyGuid, StringComparison.OrdinalIgnoreCase))) { var dirtyTopic = sourceTopics.FirstOrDefault(topic => string.Equals(topic.Guid, dirtyGuid, StringComparison.OrdinalIgnoreCase)); if (dirtyTopic != null) rows.Insert(0, new LanrilorBcfManagerControl.TopicRow(dirtyTopic, false)); } _topics.ItemsSource = rows; string filteredSuffix = rows.Count == sourceTopics.Count ? sourceTopics.Count + " sujet(s)" : rows.Count + " / " + sourceTopics.Count; _registryCount.Text = filteredSuffix; _emptyState.Text = !_host.HasDocument ? "Ouvrez un document dans " + _host.HostDisplayName + " pour afficher son registre BCF." : _identity == null ? "Connectez-vous à LANRILOR pour retrouver le registre de cette affaire." : _access == null ? "Choisissez l’affaire LANRILOR associée à ce document." : sourceTopics.Count == 0 ? "Aucun sujet BCF n’est encore publié pour cette affaire.\nCréez le premier sujet depuis la vue courante." : "Aucun résultat.\nEffacez la recherche ou modifiez les filtres."; _emptyState.Visibility = rows.Count == 0 ? WpfVisibility.Visible : WpfVisibility.Collapsed; string guidToSelect = dirtyGuid ?? selectedGuid; var row = rows.FirstOrDefault(candidate => string.Equals(candidate.Topic.Guid, guidToSelect, StringComparison.OrdinalIgnoreCase)) ?? rows.FirstOrDefault(); if (row != null) _topics.SelectedItem = row; } finally { _loading = false; } if (!_dirty || _loadedTopic == null || !string.Equals(Selected()?.Guid, _loadedTopic.Guid, StringComparison.OrdinalIgnoreCase)) LoadSelectedTopic(); else { UpdateNavigationState(); ApplyAccessMode(); } _ = RefreshViewCompatibilityAsync(); }

        /// <summary>
        /// Zone, lot, company, status and priority choices come from values found in the
        /// consultable topics. The plan, comment and update filters use fixed lists.
        /// </summary>
        private void RebuildFilters(IList<BcfTopic> topics)
        {
            SetFilterItems(_filterZone, "Toutes les zones", topics.Select(topic => topic.Zone));
            SetFilterItems(_filterLot, "Tous les lots", topics.Select(topic => topic.Lot));
            SetFilterItems(_filterCompany, "Toutes les entreprises", topics.Select(topic => topic.Company));
            SetFilterItems(_filterStatus, "Tous les statuts", topics.Select(topic => StatusLabel(topic.Status)));
            SetFilterItems(_filterPriority, "Toutes les priorités", topics.Select(topic => PriorityLabel(topic.Priority)));
            SetFixedFilterItems(_filterPlan, new[] { "Tous les repérages", "Finalisés", "À finaliser", "Non repérés" });
            SetFixedFilterItems(_filterComments, new[] { "Tous les sujets", "Avec commentaires", "Sans commentaire" });
            SetFixedFilterItems(_filterUpdated, new[] { "Toutes les mises à jour", "Nouveautés non lues", "Sujets modifiés", "Jamais modifiés" });
        }

        private void PopulateReferenceOptions(
            string preferredZone, string preferredCompany, string preferredLot)
        {
            // The previous _loading value is saved and restored rather than cleared, so calling
            // this inside another loading block leaves that block's flag raised.
            bool restore = _loading;
            _loading = true;

            try
            {
                // Zone choices are the store's Areas followed by the zones already used on topics.
                SetEditableItems(
                    _zone,
                    (_store?.Areas ?? new List<string>()).Concat(
                        (_store?.Topics ?? new List<BcfTopic>()).Select(topic => topic.Zone)),
                    preferredZone);

                // Company choices are the store's company names followed by companies already
                // named on topics.
                SetEditableItems(
                    _company,
                    (_store?.Companies ?? new List<LanrilorCompanyReference>())
                        .Select(company => company.Name)
                        .Concat((_store?.Topics ?? new List<BcfTopic>())
                        .Select(topic => topic.Company)),
                    preferredCompany);

                // Lot choices are built from the preferred company, so they follow the company
                // selection.
                PopulateLotOptions(preferredCompany, preferredLot);
            }
            finally { _loading = restore; }
        }
    }
}
