/*
 * A desktop panel that lists, filters and edits BCF topics for the open host document and keeps
 * them in step with the portal. The constructor builds the whole visual tree in code and wires the
 * editor, filter and search events. Asynchronous work shares two things: a one-slot semaphore, so
 * only one operation runs at a time, and a lifetime cancellation source that Dispose cancels.
 * Startup runs in a fixed order: load portal projects, then read the host document context, then
 * optionally check for updates. When the host switches documents, a dirty loaded topic is saved
 * and published before the new context is read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public sealed partial class LanrilorBcfManagerControl : UserControl, IDisposable
    {
        public event EventHandler<LanrilorManagerStatusEventArgs> StatusChanged;

        /// <summary>
        /// One-slot gate for long operations. InitializeCoreAsync waits on it with the lifetime
        /// token and always releases it in a finally block, so a failed startup never leaves it
        /// held.
        /// </summary>
        private readonly SemaphoreSlim _operationGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Cancelled in Dispose. This ends any pending wait on the gate, and InitializeCoreAsync
        /// swallows the resulting cancellation only when this source caused it.
        /// </summary>
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        /// <summary>
        /// Keys compare without regard to letter case, so two keys differing only in case share one
        /// entry. The same holds for the attachment and view dictionaries below.
        /// </summary>
        private readonly Dictionary<string, string> _commentDrafts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<BcfCommentAttachment>> _attachmentDrafts = new Dictionary<string, List<BcfCommentAttachment>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _selectedViews = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly TopicReadState _readState = new TopicReadState();
        /// <summary>
        /// The field initializer uses LanrilorMuted, so LanrilorMuted must be static. An instance member
        /// cannot be read from a field initializer.
        /// </summary>
        private readonly TextBlock _attachmentDraftLabel = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = LanrilorMuted
        };

        /// <summary>
        /// Extended mode lets the user select several topics with Shift or Ctrl.
        /// </summary>
        private readonly ListBox _topics = new ListBox { SelectionMode = SelectionMode.Extended };
        private readonly TextBlock _status = new TextBlock();
        private readonly TextBlock _identityLabel = new TextBlock();
        private readonly TextBlock _accessLabel = new TextBlock();
        private readonly TextBlock _documentContextLabel = new TextBlock();
        private readonly TextBlock _topicHeading = new TextBlock();
        private readonly TextBlock _topicMeta = new TextBlock();
        private readonly TextBlock _snapshotEmpty = new TextBlock();
        private readonly TextBlock _emptyState = new TextBlock();
        private readonly TextBlock _registryCount = new TextBlock();
        private readonly TextBlock _viewCompatibility = new TextBlock();
        private readonly TextBlock _dirtyLabel = new TextBlock();
        private readonly TextBlock _topicUpdateLabel = new TextBlock();
        private readonly TextBlock _navigationCount = new TextBlock();
        private readonly TextBlock _commentsEmpty = new TextBlock();
        private readonly TextBlock _busyLabel = new TextBlock();
        private readonly TextBlock _syncRhythm = new TextBlock { Text = "—╱╲——╱╲—" };
        private readonly TextBlock _syncStateLabel = new TextBlock();
        private readonly Border _busyBar = new Border();
        /// <summary>
        /// Its Tick runs SearchDebounceTick, at most once every 250 ms while the timer is running.
        /// </summary>
        private readonly DispatcherTimer _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        /// <summary>
        /// Items are shown through their DisplayName property.
        /// </summary>
        private readonly ComboBox _projects = new ComboBox { DisplayMemberPath = "DisplayName" };
        private readonly DispatcherTimer _syncRhythmTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
        private readonly ComboBox _viewpoints = new ComboBox();
        /// <summary>
        /// Input, Choice, EditableChoice and Multiline are used in field initializers, so they are
        /// static factory helpers.
        /// </summary>
        private readonly TextBox _search = Input();
        private readonly LanrilorCheckedFilterControl _filterZone = new LanrilorCheckedFilterControl();
        private readonly LanrilorCheckedFilterControl _filterLot = new LanrilorCheckedFilterControl();
        private readonly LanrilorCheckedFilterControl _filterCompany = new LanrilorCheckedFilterControl();
        private readonly LanrilorCheckedFilterControl _filterStatus = new LanrilorCheckedFilterControl();
        private readonly LanrilorCheckedFilterControl _filterPriority = new LanrilorCheckedFilterControl();
        private readonly LanrilorCheckedFilterControl _filterPlan = new LanrilorCheckedFilterControl();
        private readonly LanrilorCheckedFilterControl _filterComments = new LanrilorCheckedFilterControl();
        private readonly LanrilorCheckedFilterControl _filterUpdated = new LanrilorCheckedFilterControl();
        /// <summary>
        /// The type, status and priority pickers offer fixed French option lists.
        /// </summary>
        private readonly ComboBox _type = Choice("Collision", "Problème", "Demande", "Information");
        private readonly ComboBox _topicStatus = Choice("Ouvert", "En cours", "Résolu", "Fermé");
        private readonly ComboBox _priority = Choice("Critique", "Haute", "Normale", "Basse");
        private readonly TextBox _title = Input();
        private readonly ComboBox _zone = EditableChoice();
        private readonly ComboBox _company = EditableChoice();
        private readonly ComboBox _lot = EditableChoice();
        private readonly TextBox _labels = Input();
        private readonly TextBox _description = Multiline(88);
        private readonly TextBox _solution = Multiline(76);
        private readonly TextBox _decision = Multiline(68);
        private readonly TextBox _commentInput = Multiline(64);
        private readonly DatePicker _dueDate = new DatePicker();
        private readonly CheckBox _hasDueDate = new CheckBox { Content = "Définir une échéance", VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// Starts checked, so a new or reset editor includes the topic in the report unless the
        /// user clears it.
        /// </summary>
        private readonly CheckBox _includeInReport = new CheckBox { Content = "Inclure au compte rendu", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
        private readonly Image _snapshot = new Image { Stretch = System.Windows.Media.Stretch.Uniform };
        private readonly ListBox _comments = new ListBox();
        private AdaptivePane _activeAdaptivePane = AdaptivePane.Form;
        /// <summary>
        /// Until a topic and a view are chosen, the compatibility state is incompatible and carries
        /// a prompt for the user.
        /// </summary>
        private LanrilorHostViewCompatibility _currentCompatibility = LanrilorHostViewCompatibility.Incompatible("Sélectionnez un sujet et une vue.");

        private readonly LanrilorBcfManagerOptions _options;
        private readonly PortalAuthService _auth;
        private readonly PortalBcfSyncService _portal;
        private readonly PortalUpdateService _updateService;
        /// <summary>
        /// True only when the constructor created the sync service itself. Dispose disposes the
        /// portal only in that case, leaving an injected service to its owner.
        /// </summary>
        private readonly bool _ownsPortal;
        private readonly ILanrilorDesktopHostAdapter _host;

        private Button _sessionButton;
        private Button _refreshButton;
        private Button _syncButton;
        private Button _newTopicButton;
        private Button _thirdPartyBcfButton;
        private Button _publishModelsButton;
        private Button _additionalToolsButton;
        private Button _bulkEditButton;
        private Button _exportButton;
        private Button _reportButton;
        private Button _saveRegisterButton;
        private Button _previousButton;
        private Button _nextButton;
        private Button _applyViewButton;
        private Button _sectionBoxButton;
        private Button _localizePlanButton;
        private Button _attachCommentButton;
        private Button _captureCommentButton;
        private Button _editCommentButton;
        private Button _deleteCommentButton;
        private Button _openCommentFilesButton;
        private Button _saveButton;
        private Button _addCommentButton;
        private Button _addViewButton;
        private Button _importDocumentViewButton;
        private Button _replaceCaptureButton;
        private Button _deleteViewButton;
        private Button _closeButton;
        private Button _updateButton;
        private Grid _workspaceLayout;
        private ColumnDefinition _registryColumn;
        private ColumnDefinition _workspaceDividerColumn;
        private ColumnDefinition _editorColumn;
        private Border _registrySurface;
        private Border _editorSurface;
        private Grid _editorLayout;
        private ColumnDefinition _formColumn;
        private ColumnDefinition _editorDividerColumn;
        private ColumnDefinition _mediaColumn;
        private FrameworkElement _formSurface;
        private FrameworkElement _mediaSurface;
        private Border _adaptiveNavigation;
        private Button _subjectsPaneButton;
        private Button _formPaneButton;
        private Button _mediaPaneButton;
        private ProjectRepository _repository;
        private BcfProjectStore _store;
        private BcfSessionService _sessionService;
        private BcfSessionWorkspace _workspace;
        private PortalIdentity _identity;
        private PortalProjectAccess _access;
        private PortalUpdateInfo _availableUpdate;
        /// <summary>
        /// While set, filter changes do not repopulate the topic list (see the filter handlers in
        /// the constructor).
        /// </summary>
        private bool _loading;
        private bool _initialized;
        private readonly object _initializationGate = new object();
        /// <summary>
        /// Shared task for the startup run, read and written only under _initializationGate.
        /// </summary>
        private Task _initializationTask;
        private bool _disposed;
        private bool _hostContextTransition;
        private bool _busy;
        private bool _checkingUpdate;
        private bool _installingUpdate;
        /// <summary>
        /// Incremented atomically in Dispose.
        /// </summary>
        private int _compatibilityRevision;
        private bool _syncRhythmAlternate;
        private bool _dirty;
        private bool _restoringSelection;
        private BcfTopic _loadedTopic;
        private string _sessionId = string.Empty;
        /// <summary>
        /// Holds the last seen "path|title" key of the host document, or empty when none has been
        /// read yet.
        /// </summary>
        private string _documentKey = string.Empty;
        private LanrilorThirdPartyBcfWindow _thirdPartyBcfWindow;
        private string _thirdPartyTempRoot = string.Empty;

        /// <summary>
        /// Only the host is required. Auth is built from the options portal URL, but the sync and
        /// update services take _auth.PortalUrl, so an injected auth service's URL wins over the
        /// options. The two portal events subscribed here are removed again in Dispose.
        /// </summary>
        public LanrilorBcfManagerControl(ILanrilorDesktopHostAdapter host, LanrilorBcfManagerOptions options = null, PortalAuthService authService = null, PortalBcfSyncService syncService = null, PortalUpdateService updateService = null)
        {
            _host = host ?? throw new ArgumentNullException(nameof(host));
            _options = options ?? new LanrilorBcfManagerOptions();
            _auth = authService ?? new PortalAuthService(_options.PortalUrl);
            _portal = syncService ?? new PortalBcfSyncService(_auth.PortalUrl);
            _ownsPortal = syncService == null;
            _updateService = updateService ?? new PortalUpdateService(_auth.PortalUrl);
            _portal.StatusChanged += PortalStatusChanged;
            _portal.ContributionPublished += CommentContributionPublished;
            Background = LanrilorCanvas;

            // LastChildFill makes the last child added, _workspaceLayout, fill the remaining
            // space. The docked header, command bar, navigation and bottom status host must
            // therefore be added before it.
            DockPanel root = new DockPanel { LastChildFill = true };
            root.Children.Add(BuildHeader());
            root.Children.Add(BuildCommandBar());
            _adaptiveNavigation = BuildAdaptiveNavigation();
            root.Children.Add(_adaptiveNavigation);

            StackPanel statusHost = new StackPanel();
            _busyBar.Background = Brush(235, 242, 241);
            _busyBar.BorderBrush = Brush(177, 204, 202);
            _busyBar.BorderThickness = new Thickness(0, 1, 0, 0);
            _busyBar.Padding = new Thickness(18, 7, 18, 7);
            // Hidden at start. The busy state is shown through SetBusy.
            _busyBar.Visibility = Visibility.Collapsed;
            Grid busyGrid = new Grid();
            // The indeterminate progress bar takes a fixed 150-pixel column, and the busy label
            // fills the rest.
            busyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            busyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ProgressBar progress = new ProgressBar { IsIndeterminate = true, Height = 4, VerticalAlignment = VerticalAlignment.Center, Foreground = LanrilorOrange };
            busyGrid.Children.Add(progress);
            _busyLabel.Foreground = LanrilorGreen;
            _busyLabel.FontWeight = FontWeights.SemiBold;
            _busyLabel.FontSize = 11;
            _busyLabel.Margin = new Thickness(14, 0, 0, 0);
            Grid.SetColumn(_busyLabel, 1);
            busyGrid.Children.Add(_busyLabel);
            _busyBar.Child = busyGrid;
            statusHost.Children.Add(_busyBar);
            _status.Margin = new Thickness(18, 8, 18, 10);
            _status.Foreground = LanrilorMuted;
            _status.FontSize = 12;
            _status.TextWrapping = TextWrapping.Wrap;
            Grid statusGrid = new Grid();
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The status text takes the remaining width, and the sync indicator sizes to its
            // content on the right.
            statusGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            statusGrid.Children.Add(_status);
            StackPanel syncPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 18, 2)
            };
            _syncRhythm.Foreground = LanrilorMuted;
            _syncRhythm.FontSize = 13;
            _syncRhythm.Margin = new Thickness(0, 0, 9, 0);
            _syncStateLabel.Text = "En attente";
            _syncStateLabel.Foreground = LanrilorMuted;
            _syncStateLabel.FontSize = 11;
            _syncStateLabel.FontWeight = FontWeights.SemiBold;
            syncPanel.Children.Add(_syncRhythm);
            syncPanel.Children.Add(_syncStateLabel);
            Grid.SetColumn(syncPanel, 1);
            statusGrid.Children.Add(syncPanel);
            statusHost.Children.Add(statusGrid);
            DockPanel.SetDock(statusHost, Dock.Bottom);
            root.Children.Add(statusHost);

            _workspaceLayout = new Grid
            {
                Background = LanrilorLine,
                Margin = new Thickness(0, 1, 0, 0)
            };
            // Column widths are not set here. The definitions are kept in fields so their widths
            // can be changed after construction.
            _registryColumn = new ColumnDefinition();
            _workspaceDividerColumn = new ColumnDefinition();
            _editorColumn = new ColumnDefinition();
            _workspaceLayout.ColumnDefinitions.Add(_registryColumn);
            _workspaceLayout.ColumnDefinitions.Add(_workspaceDividerColumn);
            _workspaceLayout.ColumnDefinitions.Add(_editorColumn);
            _registrySurface = BuildRegistry();
            Grid.SetColumn(_registrySurface, 0);
            _workspaceLayout.Children.Add(_registrySurface);
            _editorSurface = BuildEditor();
            // Column 1, between the registry and the editor, is the divider column and gets no
            // content here.
            Grid.SetColumn(_editorSurface, 2);
            _workspaceLayout.Children.Add(_editorSurface);
            root.Children.Add(_workspaceLayout);
            Content = root;
            SizeChanged += ManagerSizeChanged;

            _topics.SelectionChanged += TopicsSelectionChanged;
            _viewpoints.SelectionChanged += ViewpointSelectionChanged;
            _projects.SelectionChanged += ProjectChanged;
            // The due-date picker is enabled only while the checkbox is checked, and toggling it
            // counts as an edit.
            _hasDueDate.Checked += (sender, args) => { _dueDate.IsEnabled = true; EditorChanged(); };
            _hasDueDate.Unchecked += (sender, args) => { _dueDate.IsEnabled = false; EditorChanged(); };
            _searchDebounce.Tick += SearchDebounceTick;
            _search.TextChanged += SearchTextChanged;
            // Changing any checked filter rebuilds the topic list and tries to keep the current
            // topic selected by its Guid.
            foreach (LanrilorCheckedFilterControl filter in new[] { _filterZone, _filterLot, _filterCompany, _filterStatus, _filterPriority, _filterPlan, _filterComments, _filterUpdated })
            {
                filter.SelectionChanged += (sender, args) =>
                {
                    if (!_loading)
                    {
                        // Selected() returns null when nothing is selected, so a null Guid is
                        // passed and no selection is kept.
                        PopulateTopics(Selected()?.Guid);
                    }
                };
            }
            foreach (TextBox field in new[] { _title, _labels, _description, _solution, _decision })
            {
                field.TextChanged += (sender, args) => EditorChanged();
            }
            foreach (ComboBox field in new[] { _zone, _company, _lot })
            {
                // ComboBox has no TextChanged event, so typing into an editable combo is caught
                // through the routed TextBoxBase.TextChangedEvent. SelectionChanged covers picking
                // from the list.
                field.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((sender, args) => EditorChanged()));
                field.SelectionChanged += (sender, args) => EditorChanged();
            }
            // The company combo gets a second handler in addition to the EditorChanged one above.
            _company.SelectionChanged += CompanySelectionChanged;
            foreach (ComboBox field in new[] { _type, _topicStatus, _priority })
            {
                field.SelectionChanged += (sender, args) => EditorChanged();
            }
            _syncRhythmTimer.Tick += SyncRhythmTick;
            _dueDate.SelectedDateChanged += (sender, args) => EditorChanged();
            _includeInReport.Checked += (sender, args) => EditorChanged();
            _includeInReport.Unchecked += (sender, args) => EditorChanged();
            _commentInput.TextChanged += CommentInputChanged;
            // Detached again in Dispose.
            Loaded += ControlLoaded;
            // Sets the initial waiting sync indicator, access-dependent state and pane layout
            // before the control is shown.
            SetSyncState(SyncVisualState.Waiting);
            ApplyAccessMode();
            ApplyAdaptiveLayout();
        }
        public ILanrilorDesktopHostAdapter HostAdapter { get { return _host; } }
        public PortalIdentity Identity { get { return _identity; } }
        public PortalProjectAccess SelectedProject { get { return _access; } }
        public BcfTopic SelectedTopic { get { return Selected(); } }

        /// <summary>
        /// The lock makes concurrent callers share one startup task. After a successful run, later
        /// calls get a completed task. A failed or cancelled run clears the task, so the next call
        /// starts over.
        /// </summary>
        public Task InitializeAsync()
        {
            ThrowIfDisposed();
            lock (_initializationGate)
            {
                if (_initialized) return Task.CompletedTask;
                if (_initializationTask != null) return _initializationTask;
                Task task = InitializeCoreAsync();
                if (!task.IsCompleted) _initializationTask = task;
                return task;
            }
        }

        private async Task InitializeCoreAsync()
        {
            bool completed = false;
            try
            {
                // ConfigureAwait(true) keeps the continuations on the UI thread, which they need
                // because they touch WPF elements.
                await _operationGate.WaitAsync(_lifetime.Token).ConfigureAwait(true);
                try
                {
                    SetBusy(true, "Ouverture de LANRILOR BCF Manager…");
                    // Projects must load first, because the host context refresh runs next against
                    // them.
                    await LoadPortalProjectsAsync(_lifetime.Token).ConfigureAwait(true);
                    await RefreshHostContextCoreAsync("initialisation", _lifetime.Token).ConfigureAwait(true);
                    _initialized = true;
                    completed = true;
                }
                finally
                {
                    // Release the startup lock before scheduling the optional update check.
                    SetBusy(false);
                    _operationGate.Release();
                }
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception ex) { SetStatus("Initialisation impossible : " + ex.Message, true); }
            finally
            {
                lock (_initializationGate)
                {
                    // Clearing the task lets InitializeAsync retry after a failure.
                    if (!completed) _initializationTask = null;
                }
            }
            // Runs only after a successful start and after the gate has been released. Skipped if
            // the control was disposed meanwhile.
            if (completed && _options.CheckForUpdatesOnLoad && !_disposed)
            {
                // Started without awaiting. Its outcome does not affect initialization.
                _ = CheckForUpdatesCoreAsync(false);
            }
        }

        public async Task RefreshHostContextAsync(string reason)
        {
            ThrowIfDisposed();
            // Only the manual-reload reason, matched without regard to case, first asks about
            // unsaved edits. If that returns false, the reload is abandoned.
            bool manualReload = string.Equals(reason, "actualisation manuelle", StringComparison.OrdinalIgnoreCase);
            if (manualReload && !await ResolvePendingChangesAsync("recharger le document")) return;
            await RefreshHostContextFromHostAsync(reason).ConfigureAwait(true);
        }
        public async Task<bool> RefreshHostContextFromHostAsync(string reason)
        {
            ThrowIfDisposed();
            // Example: path "D:\p\m.ifc" and title "m" give "D:\p\m.ifc|m". With no document the
            // key is empty.
            string currentDocument = _host.HasDocument ? (_host.DocumentPath ?? string.Empty) + "|" + (_host.DocumentTitle ?? string.Empty) : string.Empty;
            // Autosave happens only when an earlier key exists, the document key changed, edits
            // are dirty and a topic is loaded. On the first refresh _documentKey is empty, so
            // nothing is saved.
            if (!string.IsNullOrWhiteSpace(_documentKey)
                && !string.Equals(_documentKey, currentDocument, StringComparison.OrdinalIgnoreCase)
                && _dirty && _loadedTopic != null)
            {
                // The topic is captured before any await, so the save applies to the topic that
                // was loaded when the switch was seen.
                BcfTopic topic = _loadedTopic;
                if (!await TryRunOperationAsync(async cancellationToken =>
                {
                    // The editor values are written into the captured topic before saving. The
                    // dirty flag is cleared only after the save and publish succeed.
                    EnsureCurrentProjectBinding();
                    ApplyEditorValues(topic);
                    await SaveAndPublishAsync(cancellationToken);
                    SetDirty(false);
                }, "Conservation des modifications impossible", "Sauvegarde avant changement de document…")) return false;
            }
            return await RunOperationWhenAvailableAsync(
                cancellationToken => RefreshHostContextCoreAsync(reason, cancellationToken),
                "Actualisation du contexte impossible",
                "Actualisation du document…");
        }
        /// <summary>
        /// During a host document switch, the whole control is disabled. When the switch ends,
        /// ApplyAccessMode recomputes which controls are enabled.
        /// </summary>
        public void SetHostContextTransition(bool active)
        {
            if (_disposed) return;
            _hostContextTransition = active;
            IsEnabled = !active;
            if (active) SetStatus("Changement de document en cours…", false);
            else ApplyAccessMode();
        }
        public async Task SynchronizeAsync()
        {
            ThrowIfDisposed();
            // The user settles pending edits before a portal pull. If they decline, no
            // synchronization runs.
            if (!await ResolvePendingChangesAsync("actualiser depuis LANRILOR")) return;
            await RunOperationAsync(SyncFromPortalCoreAsync, "Synchronisation impossible", "Synchronisation avec LANRILOR…");
        }
        public Task CheckForUpdatesAsync(bool notifyIfCurrent)
        {
            ThrowIfDisposed();
            return CheckForUpdatesCoreAsync(notifyIfCurrent);
        }

        /// <summary>
        /// Later calls do nothing. Public methods call ThrowIfDisposed after this point.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Closing the third-party window may throw during teardown, so any error is ignored
            // and cleanup continues.
            try { _thirdPartyBcfWindow?.Close(); } catch { }
            CleanupThirdPartyTemp(_thirdPartyTempRoot);
            _thirdPartyBcfWindow = null;
            _thirdPartyTempRoot = string.Empty;
            Loaded -= ControlLoaded;
            _searchDebounce.Stop();
            _syncRhythmTimer.Stop();
            // Incremented atomically, like any other change to this counter.
            Interlocked.Increment(ref _compatibilityRevision);
            // Cancel must come before _lifetime.Dispose, because a disposed
            // CancellationTokenSource cannot be cancelled. Cancelling first also ends any wait on
            // the operation gate.
            _lifetime.Cancel();
            _portal.StatusChanged -= PortalStatusChanged;
            _portal.ContributionPublished -= CommentContributionPublished;
            // The portal events are detached before disposal, so an owned portal raises no more
            // callbacks into this control.
            if (_ownsPortal) _portal.Dispose();
            _lifetime.Dispose();
        }
    }
}
