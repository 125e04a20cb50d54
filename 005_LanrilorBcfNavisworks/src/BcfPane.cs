/*
 * Hosts the docked issue-tracking pane: a branded header, a toolbar, a split list and editor area
 * and a status strip, built in code rather than by a designer. The constructor creates the portal
 * services against the URL held by _portalAuth, lays out the controls, wires events and shows a
 * waiting sync state, but opens no session. InitializeProject must run once before
 * ActivateForCurrentDocument does anything, and it decides whether a session is started, an empty
 * state is shown or nothing happens. Shutdown stops timers, saves and flushes work, and then
 * disposes services and images in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;
namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        private PlanManagerForm _planManager;
        private PlanOverlaySession _planOverlay;
        /// <summary>
        /// Raised by Shutdown before the plan overlay and plan manager are disposed, so code
        /// running during that disposal can tell that the pane is closing.
        /// </summary>
        private bool _closingPlans;
        /// <summary>
        /// Not readonly, unlike the other portal services. The constructor also registers it under
        /// the "initial" key of _phaseSyncServices, and only this instance gets the status and
        /// contribution handlers.
        /// </summary>
        private PortalBcfSyncService _portalSync;
        private readonly PortalReportSyncService _portalReportSync;
        private readonly PortalModelReviewService _modelReviewSync;
        private readonly PortalModelSourceUploadService _modelSourceUpload;
        private readonly PortalUpdateService _updateService;
        private PlanPointTool _planPointTool;
        private bool _planCatalogRefreshing;
        private bool _planListRefreshPending;
        private int _planCatalogVersion;
        private string _planCatalogProjectId;
        private ToolStripControlHost _syncRhythmHost;
        private ToolStripButton _updateButton;
        private ToolStripButton _reportButton;
        private ToolStripButton _newTopicButton;
        private ToolStripButton _bulkTopicButton;
        private ToolStripButton _bulkEditButton;
        private ToolStripButton _thirdPartyBcfButton;
        private ToolStripMenuItem _resetNumberingMenuItem;
        private ToolStripMenuItem _publishModelRevisionMenuItem;
        private Button _addViewButton;
        private Button _importDocumentViewButton;
        private bool _documentViewImportRunning;
        private Button _deleteViewButton;
        private Button _deleteTopicButton;
        private Button _permanentDeleteButton;
        private Button _decisionButton;
        private Button _saveTopicButton;
        private Button _replaceCaptureButton;
        private Button _addCommentButton;
        private Button _previousTopicButton;
        private Button _nextTopicButton;
        private Button _locateTopicButton;
        /// <summary>
        /// Disposed by Shutdown only when it exists and is not already disposed.
        /// </summary>
        private Form _busyWindow;
        private BcfProjectStore _store;
        private ProjectRepository _repository;
        private BcfSessionService _sessionService;
        private BcfSessionWorkspace _workspace;
        private bool _loading;
        private bool _loadingCatalog;
        private bool _loadingFilters;
        private bool _loadingView;
        private bool _topicDirty;
        private int _snapshotLoadVersion;
        /// <summary>
        /// Set by InitializeProject once the identity check succeeds, so a failed attempt is re-run
        /// by the next call and only a signed-in call lets later calls take its short path.
        /// </summary>
        private bool _initialized;
        private bool _documentEventsAttached;
        private bool _sessionDialogOpen;
        private PortalIdentity _portalIdentity;
        private bool _portalSyncReady;
        private bool _portalPullRunning;
        private bool _portalReconnectRunning;
        private long _lastPortalRevision;
        private bool _updateCheckRunning;
        private bool _updateInstalling;
        private PortalUpdateInfo _availableUpdate;
        // Typed object so that the pane loads where WPF is absent (Mono); it holds a
        // LanrilorThirdPartyBcfWindow.
        private object _thirdPartyBcfWindow;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error read the Win32 error code after a failed
        /// PostMessage call.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PostMessage", SetLastError = true)]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        private readonly NavisworksBridge _navisworks = new NavisworksBridge();
        /// <summary>
        /// Built with no arguments, so any behaviour that needs these dependencies must cope with
        /// their absence.
        /// </summary>
        private readonly GlideCatalogService _glide = new GlideCatalogService(null, null, null);
        /// <summary>
        /// Its PortalUrl is read once in the constructor and passed to every portal service.
        /// </summary>
        private readonly PortalAuthService _portalAuth = new PortalAuthService(null);
        /// <summary>
        /// Keys compare without regard to case, so "initial" and "INITIAL" name the same service.
        /// One instance may be stored under several keys, which is why Shutdown disposes distinct
        /// values only.
        /// </summary>
        private readonly Dictionary<string, PortalBcfSyncService> _phaseSyncServices = new Dictionary<string, PortalBcfSyncService>(StringComparer.OrdinalIgnoreCase);
        private readonly NavisworksWebModelExporter _webModelExporter = new NavisworksWebModelExporter();
        private readonly ToolStrip _toolbar = new ToolStrip();
        private readonly ToolStripComboBox _projectSelector = new ToolStripComboBox();
        private readonly ToolStripLabel _phaseLabel = new ToolStripLabel();
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _search = new TextBox();
        private readonly LanrilorCheckedFilter _filterZone = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterLot = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterCompany = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterStatus = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterPlan = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterPriority = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterComments = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterUpdated = new LanrilorCheckedFilter();
        private readonly Label _planCountLabel = new Label();
        private readonly Button _refreshPlanLocationsButton = new Button();
        /// <summary>
        /// Starts in the unverified state carrying a user-facing message, until the plan locations
        /// are refreshed.
        /// </summary>
        private PlanLocationCatalog _planLocationCatalog = PlanLocationCatalog.Unverified("Plans non vérifiés. Actualisez les repérages.");
        /// <summary>
        /// DateTime.MinValue is the initial value before any catalog update time is stored.
        /// </summary>
        private DateTime _planCatalogUpdatedAt = DateTime.MinValue;
        private readonly Label _listCountLabel = new Label();
        private readonly Label _editorHeading = new Label();
        private readonly Label _editorMeta = new Label();
        private readonly PictureBox _brandMark = new PictureBox();
        private readonly TextBox _title = new TextBox();
        private readonly ComboBox _type = new ComboBox();
        private readonly ComboBox _status = new ComboBox();
        private readonly ComboBox _priority = new ComboBox();
        private readonly TextBox _assignedTo = new TextBox();
        private readonly TextBox _stage = new TextBox();
        private readonly TextBox _labels = new TextBox();
        private readonly ComboBox _zone = new ComboBox();
        private readonly ComboBox _lot = new ComboBox();
        private readonly ComboBox _company = new ComboBox();
        private readonly DateTimePicker _dueDate = new DateTimePicker();
        private readonly TextBox _description = new TextBox();
        private readonly TextBox _decision = new TextBox();
        private readonly TextBox _proposedSolution = new TextBox();
        private readonly CheckBox _includeInReport = new CheckBox { Text = "Inclure ce sujet dans le compte rendu LANRILOR", AutoSize = true };
        private readonly ComboBox _viewSelector = new ComboBox();
        private readonly PictureBox _snapshot = new PictureBox();
        private readonly ListBox _comments = new ListBox();
        private readonly TextBox _newComment = new TextBox();
        /// <summary>
        /// Attachments collected for the comment being written, kept apart from the saved comments
        /// shown in _comments.
        /// </summary>
        private readonly List<BcfCommentAttachment> _commentDraftFiles = new List<BcfCommentAttachment>();
        private readonly Label _commentFilesLabel = new Label { AutoSize = true };
        private readonly TopicReadState _topicReadState = new TopicReadState(null);
        /// <summary>
        /// Maps a key to a pair of draft comment text and its attachment list. It uses the default
        /// case-sensitive comparer, unlike _phaseSyncServices.
        /// </summary>
        private readonly Dictionary<string, Tuple<string, List<BcfCommentAttachment>>> _commentDrafts = new Dictionary<string, Tuple<string, List<BcfCommentAttachment>>>();
        private readonly Label _projectLabel = new Label();
        private readonly TextBox _currentUser = new TextBox();
        private readonly Label _commentAuthorLabel = new Label();
        private readonly Label _auditTrail = new Label();
        private readonly ToolTip _tooltips = new ToolTip();
        private readonly StatusStrip _statusStrip = new StatusStrip();
        private readonly SyncRhythmControl _syncRhythm = new SyncRhythmControl();
        private readonly ToolStripStatusLabel _statusLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel _commentAlertLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel _syncTimeLabel = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel _versionLabel = new ToolStripStatusLabel();
        private readonly Button _bulkEditListButton = new Button();
        private readonly Panel _busyOverlay = new Panel();
        private readonly Label _busyTitle = new Label();
        private readonly Label _busyDetail = new Label();
        private readonly ProgressBar _busyProgress = new ProgressBar();
        /// <summary>
        /// Windows Forms timers tick on the UI thread, so their handlers never run at the same time
        /// as other UI code. This one has a 500 ms interval.
        /// </summary>
        private readonly Timer _saveTimer = new Timer { Interval = 500 };
        /// <summary>
        /// 30000 ms, so one tick every 30 seconds while it runs.
        /// </summary>
        private readonly Timer _sharedSessionTimer = new Timer { Interval = 30000 };
        /// <summary>
        /// The short 80 ms interval suits a frequent visual refresh; Shutdown stops it along with
        /// the other two timers.
        /// </summary>
        private readonly Timer _syncRhythmTimer = new Timer { Interval = 80 };
        /// <summary>
        /// A BindingList, so the grid sees items being added or removed without being rebound.
        /// </summary>
        private BindingList<BcfTopic> _visibleTopics = new BindingList<BcfTopic>();
        private IList<GlideProject> _glideProjects = new List<GlideProject>();
        /// <summary>
        /// The list starts sorted by "Index", ascending.
        /// </summary>
        private string _sortProperty = "Index";
        private bool _sortAscending = true;
        /// <summary>
        /// Empty until a document is taken in. ActivateForCurrentDocument compares it ordinally
        /// with CurrentDocumentIdentity() to spot a document switch.
        /// </summary>
        private string _documentIdentity = string.Empty;
        private string _editingTopicGuid = string.Empty;
        private string _promptedUpdateVersion = string.Empty;
        private readonly List<PortalCommentAlert> _pendingCommentAlerts = new List<PortalCommentAlert>();
        private string _thirdPartyTempRoot = string.Empty;

        /// <summary>
        /// The services must exist before BuildInterface and WireEvents, because the toolbar
        /// delegates and handlers refer to them. Font and back colour set here are set again by
        /// BuildInterface, which assigns LanrilorCanvas as the final back colour. With
        /// AutoScaleMode.Dpi and a 96×96 base, layout sizes scale with screen DPI; at 144 DPI a
        /// factor of 1.5 turns the 54-pixel toolbar into 81 pixels.
        /// </summary>
        public BcfPane()
        {
            // Other phases can add their own services to the dictionary. This one is stored under
            // "initial" so Shutdown's disposal loop reaches it too.
            _portalSync = new PortalBcfSyncService(_portalAuth.PortalUrl);
            _phaseSyncServices["initial"] = _portalSync;
            _portalReportSync = new PortalReportSyncService(_portalAuth.PortalUrl);
            _modelReviewSync = new PortalModelReviewService(_portalAuth.PortalUrl);
            _modelSourceUpload = new PortalModelSourceUploadService(_portalAuth.PortalUrl);
            _updateService = new PortalUpdateService(_portalAuth.PortalUrl);
            _portalSync.StatusChanged += OnPortalSyncStatus;
            _portalSync.ContributionPublished += OnContributionPublished;
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(242, 244, 247);
            Font = new Font("Segoe UI", 9F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildInterface();
            WireEvents();
            SetSyncState(SyncVisualState.Waiting);
            UpdateIdentityLabels();
        }

        /// <summary>
        /// Returns false only when the portal identity cannot be confirmed, or when a document is
        /// open but no session workspace exists. A call after a signed-in one returns true if a
        /// workspace is loaded or no document is open, so it gives an open document without a
        /// session as false.
        /// </summary>
        public bool InitializeProject()
        {
            if (_initialized) return _workspace != null || !_navisworks.HasDocument;
            // Document events are attached only after the identity check succeeds. Until then the
            // pane is not initialized, so the next call asks again and activation stays idle.
            if (!EnsurePortalIdentity()) return false;
            _initialized = true;
            AttachDocumentEvents();
            // With no document open, the empty state is shown and the call counts as a success.
            if (!_navisworks.HasDocument)
            {
                ShowNoDocumentState();
                return true;
            }
            // The result depends entirely on the session-start flow, which receives null here.
            return ShowSessionStart(null);
        }

        /// <summary>
        /// Called when the pane comes back into focus. It does nothing until InitializeProject has
        /// run.
        /// </summary>
        public void ActivateForCurrentDocument()
        {
            if (!_initialized) return;
            // Ordinal comparison, so identities differing only in case count as a different
            // document.
            if (string.Equals(CurrentDocumentIdentity(), _documentIdentity, StringComparison.Ordinal))
            {
                // Same document but no workspace, for example after the session start was
                // declined. The start flow is offered again, and the no-session state is shown if
                // it returns false.
                if (_navisworks.HasDocument && _workspace == null)
                {
                    if (!ShowSessionStart(null)) ShowNoSessionState();
                }
                return;
            }
            // A different identity, including a change from empty to non-empty, takes the full
            // document-switch path.
            ChangeActiveDocument();
        }

        /// <summary>
        /// The order matters. Plan UI and third-party windows close first, then the timers stop so
        /// no save or sync tick fires during teardown. The current topic is saved before the
        /// project and the project before the outbox flush, so pending edits reach the project
        /// before it is written. Services are disposed only after that flush, since the flush may
        /// still need them.
        /// </summary>
        public void Shutdown()
        {
            _closingPlans = true;
            CloseThirdPartyBcfWindow();
            _planOverlay?.Dispose();
            _planManager?.Dispose();
            _planPointTool?.Cancel();
            _saveTimer.Stop();
            _sharedSessionTimer.Stop();
            _syncRhythmTimer.Stop();
            EndBusy();
            if (_busyWindow != null && !_busyWindow.IsDisposed) _busyWindow.Dispose();
            SaveCurrentTopic(false);
            SaveProject(false);
            _workspace?.FlushOutbox();
            // Distinct stops an instance registered under several phase keys, such as _portalSync,
            // from being disposed more than once.
            foreach (var service in _phaseSyncServices.Values.Distinct()) service.Dispose();
            // Detached after the saves, so events raised while saving are still handled.
            DetachDocumentEvents();
            SaveUserProfile();
            DisposeSnapshot();
            // The image is detached from the PictureBox before it is disposed, so the control
            // never paints a disposed bitmap.
            var image = _brandMark.Image;
            _brandMark.Image = null;
            image?.Dispose();
        }

        /// <summary>
        /// Items appear left to right in the order they are added. With overflow enabled, the
        /// buttons that no longer fit as the pane narrows move into the overflow drop-down. The
        /// toolbar height of 54 matches the fixed 54-pixel second row of the root table below.
        /// </summary>
        private void BuildInterface()
        {
            BackColor = LanrilorCanvas;
            Font = new Font("Segoe UI", 9F);
            _toolbar.GripStyle = ToolStripGripStyle.Hidden;
            _toolbar.BackColor = Color.White;
            _toolbar.ForeColor = LanrilorInk;
            _toolbar.Padding = new Padding(14, 8, 14, 8);
            _toolbar.AutoSize = false;
            _toolbar.CanOverflow = true;
            _toolbar.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            _toolbar.Height = 54;
            _toolbar.RenderMode = ToolStripRenderMode.System;
            var projectLabel = new ToolStripLabel("AFFAIRE METRONOME") { ForeColor = LanrilorMuted, Font = new Font("Segoe UI Semibold", 8F), Margin = new Padding(0, 0, 6, 0) };
            _toolbar.Items.Add(projectLabel);
            _projectSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            _projectSelector.AutoSize = false;
            _projectSelector.Width = 255;
            _projectSelector.ToolTipText = "Changer d'affaire et ouvrir sa session BCF";
            _toolbar.Items.Add(_projectSelector);
            _toolbar.Items.Add(new ToolStripLabel("PHASE") { ForeColor = LanrilorMuted, Font = new Font("Segoe UI Semibold", 8F), Margin = new Padding(10, 0, 4, 0) });
            // Starts showing "SYN", and its tooltip says the phase stays fixed for the whole
            // session.
            _phaseLabel.Text = "SYN";
            _phaseLabel.AutoSize = true;
            _phaseLabel.Padding = new Padding(8, 4, 8, 4);
            _phaseLabel.Margin = Padding.Empty;
            _phaseLabel.ForeColor = LanrilorInk;
            _phaseLabel.BackColor = Color.FromArgb(241, 245, 245);
            _phaseLabel.Font = new Font("Segoe UI Semibold", 9F);
            _phaseLabel.ToolTipText = "Phase attachée à la session BCF — elle ne peut pas être modifiée pendant la session";
            _toolbar.Items.Add(_phaseLabel);
            // Each button's work is given as a delegate, and lambdas wrap the methods that take
            // arguments or are async. The third argument varies per button; its effect depends on
            // AddToolbarButton.
            AddToolbarButton("Actualiser METRONOME", delegate { LoadMetronomeCatalog(true); }, false);
            AddToolbarButton("Synchroniser", delegate { SynchronizeNow(); }, true).ToolTipText = "Envoyer les changements puis rechercher les mises à jour du portail";
            AddSessionMenu();
            _toolbar.Items.Add(new ToolStripSeparator());
            _newTopicButton = AddToolbarButton("+ Nouveau sujet", NewFromCurrentView, true);
            _thirdPartyBcfButton = AddToolbarButton("Lire un BCF tiers", OpenThirdPartyBcf, false);
            _thirdPartyBcfButton.ToolTipText = "Consulter un BCF localement, puis intégrer uniquement les sujets choisis avec une nouvelle capture";
            _bulkTopicButton = AddToolbarButton("Vues → BCF", BulkFromSavedViewpoints, false);
            _bulkTopicButton.ToolTipText = "Créer des sujets BCF depuis les vues enregistrées";
            _bulkEditButton = AddToolbarButton("Modifier la sélection", EditSelectedTopics, false);
            _bulkEditButton.ToolTipText = "Renseigner une valeur une seule fois sur plusieurs sujets sélectionnés";
            // Disabled at start, because no selection exists yet.
            _bulkEditButton.Enabled = false;
            _toolbar.Items.Add(new ToolStripSeparator());
            AddToolbarButton("Exporter", ExportBcf, false).ToolTipText = "Exporter la session au format BCFZIP";
            _reportButton = AddToolbarButton("Compte rendu", GenerateLanrilorReport, false);
            _reportButton.ToolTipText = "Générer le compte rendu LANRILOR";
            _toolbar.Items.Add(new ToolStripSeparator());
            AddToolbarButton("Enregistrer", delegate { SaveProject(true); }, false);
            AddToolbarButton("Repérer sur plan", PickPlanLocation, false).ToolTipText = "Cliquer un point de la maquette pour localiser le sujet sélectionné sur son plan de niveau";
            AddToolbarButton("Plans par niveau", OpenLevelPlans, false).ToolTipText = "Ajouter les PDF par niveau et les caler visuellement dans Navisworks";
            AddToolbarButton("Mon profil", delegate { ChangePortalAccount(); }, false).ToolTipText = "Voir le compte connecté ou changer d'utilisateur";
            // An async delegate lets the click handler await the install without blocking the UI
            // thread. Exceptions thrown after the first await surface through the synchronization
            // context rather than to the caller.
            _updateButton = AddToolbarButton("Mise à jour", async delegate { await InstallAvailableUpdateAsync(); }, true);
            _updateButton.ToolTipText = "Télécharger et installer la dernière version de LANRILOR BCF Manager";
            // Hidden at start and made visible from elsewhere, for example once an update is
            // known.
            _updateButton.Visible = false;
            ConfigureGrid();
            ConfigureEditors();
            ConfigureFilterCombo(_filterZone); ConfigureFilterCombo(_filterLot); ConfigureFilterCombo(_filterCompany);
            ConfigureFilterCombo(_filterStatus); ConfigureFilterCombo(_filterPlan); ConfigureFilterCombo(_filterPriority);
            ConfigureFilterCombo(_filterComments); ConfigureFilterCombo(_filterUpdated);
            // The option keys are "remaining", "located", "finalize", "missing" and "review", each
            // shown with its own label and unchecked by default. The tooltip says "remaining"
            // covers both unlocated topics and points to check, and that this filter combines with
            // the others.
            _filterPlan.SetItems("Tous les repérages", new[] { new LanrilorFilterOption("remaining", "Reste à repérer", false),
                new LanrilorFilterOption("located", "Finalisés", false),
                new LanrilorFilterOption("finalize", "À finaliser — sans objet", false),
                new LanrilorFilterOption("missing", "Non repérés — sans point", false),
                new LanrilorFilterOption("review", "À vérifier", false) });
            _filterPlan.AccessibleName = "Filtrer le repérage sur plan";
            _tooltips.SetToolTip(_filterPlan, "Reste à repérer inclut les sujets sans point et les points à vérifier. Se combine avec les autres filtres.");
            _filterComments.SetItems("Tous les sujets",
                new[] { new LanrilorFilterOption("with", "Avec commentaires", false), new LanrilorFilterOption("without", "Sans commentaire", false) });
            _filterUpdated.SetItems("Toutes les mises à jour",
                new[] { new LanrilorFilterOption("unread", "Nouveautés non lues", false), new LanrilorFilterOption("updated", "Sujets modifiés", false), new LanrilorFilterOption("original", "Jamais modifiés", false) });
            // A one-pixel splitter whose back colour is LanrilorLine, so the split shows as a thin
            // rule between the list and the editor.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                BackColor = LanrilorLine,
                SplitterWidth = 1
            };
            // The splitter distance is reapplied on every resize through
            // SetSplitterDistanceSafely, so the list panel keeps its intended width as the pane is
            // resized.
            split.SizeChanged += delegate { SetSplitterDistanceSafely(split, 760, 660, 720); };
            split.Panel1.BackColor = Color.White;
            split.Panel2.BackColor = LanrilorCanvas;
            split.Panel1.Controls.Add(BuildListPanel());
            split.Panel2.Controls.Add(BuildEditorPanel());
            _statusStrip.BackColor = Color.White;
            _statusStrip.ForeColor = LanrilorMuted;
            _statusStrip.AutoSize = false;
            _statusStrip.Dock = DockStyle.Fill;
            _statusStrip.Padding = new Padding(14, 4, 14, 4);
            _statusStrip.SizingGrip = false;
            _statusStrip.LayoutStyle = ToolStripLayoutStyle.HorizontalStackWithOverflow;
            _syncRhythm.LineColor = Color.FromArgb(132, 143, 145);
            // Hosts the custom rhythm control as a fixed 152×22 status item, with AutoSize off so
            // it keeps that size.
            _syncRhythmHost = new ToolStripControlHost(_syncRhythm)
            {
                AutoSize = false,
                Size = new Size(152, 22),
                Margin = new Padding(0, 0, 12, 0),
                ToolTipText = "Rythme de synchronisation de la session BCF partagée"
            };
            // Spring makes this label take all spare width, which pushes the alert, sync time and
            // version labels to the right edge.
            _statusLabel.Spring = true;
            _statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            _statusLabel.Margin = Padding.Empty;
            // Hidden at start. Clicking it opens the next topic with an unread comment, per
            // OpenNextCommentAlert.
            _commentAlertLabel.Visible = false;
            _commentAlertLabel.IsLink = true;
            _commentAlertLabel.LinkBehavior = LinkBehavior.HoverUnderline;
            _commentAlertLabel.LinkColor = LanrilorOrange;
            _commentAlertLabel.ActiveLinkColor = LanrilorInk;
            _commentAlertLabel.Font = new Font("Segoe UI Semibold", 8.0f);
            _commentAlertLabel.Margin = new Padding(12, 0, 12, 0);
            _commentAlertLabel.ToolTipText = "Ouvrir le prochain sujet ayant reçu un nouveau commentaire";
            _commentAlertLabel.Click += (_, __) => OpenNextCommentAlert();
            _syncTimeLabel.Text = "En attente";
            _syncTimeLabel.ForeColor = Color.FromArgb(132, 143, 145);
            _syncTimeLabel.Font = new Font("Segoe UI Semibold", 7.5F);
            _syncTimeLabel.Margin = new Padding(12, 0, 16, 0);
            // IsLink is false at start, but Click is wired regardless. Any click on the label
            // calls ReconnectPortalSession, and the link colours only take effect once IsLink is
            // switched on.
            _syncTimeLabel.IsLink = false;
            _syncTimeLabel.LinkBehavior = LinkBehavior.HoverUnderline;
            _syncTimeLabel.LinkColor = Color.FromArgb(181, 64, 64);
            _syncTimeLabel.ActiveLinkColor = LanrilorOrange;
            _syncTimeLabel.Click += (_, __) => ReconnectPortalSession();
            _versionLabel.Text = "LANRILOR BCF Manager · v" + CurrentPluginVersion;
            _versionLabel.ForeColor = Color.FromArgb(132, 143, 145);
            _versionLabel.Font = new Font("Segoe UI", 7.5F);
            _versionLabel.TextAlign = ContentAlignment.MiddleRight;
            _versionLabel.Margin = Padding.Empty;
            _versionLabel.ToolTipText = "Version installée de LANRILOR BCF Manager";
            _statusStrip.Items.Add(_syncRhythmHost);
            _statusStrip.Items.Add(_statusLabel);
            _statusStrip.Items.Add(_commentAlertLabel);
            _statusStrip.Items.Add(_syncTimeLabel);
            _statusStrip.Items.Add(_versionLabel);
            // Four fixed rows: a 78-pixel header, a 54-pixel toolbar, a filling middle row and a
            // 42-pixel status strip. A 600-pixel pane leaves 600 − 78 − 54 − 42 = 426 pixels for
            // the split area.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty, Padding = Padding.Empty };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            root.Controls.Add(BuildBrandHeader(), 0, 0);
            root.Controls.Add(_toolbar, 0, 1);
            root.Controls.Add(split, 0, 2);
            root.Controls.Add(_statusStrip, 0, 3);
            // The root table is the only direct child, so it alone decides how the whole pane is
            // laid out.
            Controls.Add(root);
        }
    }
}
