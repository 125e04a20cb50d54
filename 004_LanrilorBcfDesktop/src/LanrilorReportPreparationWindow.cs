/*
 * Collects meeting-report settings, topic scope filters, grouping and the model list for a project
 * store, then writes the settings back only when the user confirms. The constructor builds every
 * row and registers each text box in _text and each filter in _filters under its label text;
 * Apply, Scope and the draft-reload handler later look controls up by those same labels. The
 * Generate button calls Apply before closing with DialogResult true, so cancelling leaves the
 * store untouched. After a confirmed close, the caller reads Scope, BuildOptions, Models and
 * ShareDraft, which query the still-live controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    internal sealed class LanrilorReportPreparationWindow : Window
    {
        /// <summary>
        /// Keyed by the visible label passed to Add, so renaming a label without updating Apply and
        /// the reload handler makes their lookups throw KeyNotFoundException.
        /// </summary>
        readonly Dictionary<string, TextBox> _text = new Dictionary<string, TextBox>();
        readonly Dictionary<string, LanrilorCheckedFilterControl> _filters = new Dictionary<string, LanrilorCheckedFilterControl>();
        readonly DatePicker _date = new DatePicker();
        readonly DatePicker _nextDate = new DatePicker();
        readonly ComboBox _grouping = new ComboBox();
        readonly CheckBox _closed = new CheckBox { Content = "Inclure les sujets résolus / fermés" };
        readonly CheckBox _selection = new CheckBox { Content = "Limiter à la sélection du registre" };
        readonly CheckBox _visible = new CheckBox { Content = "Limiter aux sujets visibles (filtres du registre)" };
        readonly CheckBox _share = new CheckBox { Content = "Enregistrer aussi le brouillon partagé LANRILOR" };
        readonly ObservableCollection<LanrilorModelReference> _models;
        readonly TextBlock _feedback = new TextBlock { TextWrapping = TextWrapping.Wrap };
        readonly PortalReportSyncService _reports;
        readonly PortalIdentity _identity;
        readonly PortalProjectAccess _access;
        readonly BcfProjectStore _store;

        public LanrilorReportPreparationWindow(BcfProjectStore store, int selectedCount, PortalIdentity identity, PortalProjectAccess access, string portalUrl)
        {
            _store = store; _identity = identity; _access = access; _reports = new PortalReportSyncService(portalUrl);
            Title = "LANRILOR — Préparer le compte rendu";
            Width = 840; Height = 840; MinWidth = 640; MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;

            var root = new DockPanel { Margin = new Thickness(20) };
            var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
            var cancel = new Button { Content = "Annuler", Padding = new Thickness(16,7,16,7), Margin = new Thickness(6), IsCancel = true };
            var generate = new Button { Content = "Générer HTML / CSV / BCFZIP", Padding = new Thickness(16,7,16,7), Margin = new Thickness(6), Background = Brushes.Orange, IsDefault = true };
            // Apply must run before DialogResult is set, because setting it closes the window and
            // the caller then reads the store.
            generate.Click += (_,__) => { Apply(); DialogResult = true; };
            actions.Children.Add(cancel); actions.Children.Add(generate);
            DockPanel.SetDock(actions, Dock.Bottom);
            root.Children.Add(actions);

            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = "Un seul périmètre pour le rapport, le registre CSV et le BCFZIP. Les captures et les PJ des commentaires sont conservées.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0,0,0,12) });
            // When the store has no settings yet, a fresh instance only seeds the controls here;
            // Apply is what attaches one to the store.
            var s = store.ReportSettings ?? new LanrilorReportSettings();
            // Shown read-only and never written back by Apply; the other three project fields are.
            Add(body, "Affaire", store.ProjectName, true);
            Add(body, "Opération", store.Operation);
            Add(body, "Référence", store.ProjectCode);
            Add(body, "Client / MOA", store.Client);
            Add(body, "Titre", s.ReportTitle);
            Add(body, "Indice", s.MeetingNumber);
            _date.SelectedDate = s.MeetingDate;
            Row(body, "Date de réunion", _date);
            Add(body, "Établi par", s.PreparedBy);
            Add(body, "Participants", s.Participants);
            Add(body, "Absents", s.Absentees);
            Add(body, "Notes générales", s.GeneralNotes, false, true);
            _nextDate.SelectedDate = s.NextMeetingDate;
            Row(body, "Prochaine réunion", _nextDate);
            Add(body, "Heure", s.NextMeetingTime);
            Add(body, "Lieu", s.NextMeetingLocation);
            _closed.IsChecked = s.IncludeClosedTopics;
            body.Children.Add(_closed);
            _selection.Content = $"Limiter aux {selectedCount} sujet(s) sélectionnés";
            // With nothing selected the checkbox cannot be ticked, so Scope never narrows to an
            // empty selection.
            _selection.IsEnabled = selectedCount > 0;
            body.Children.Add(_selection);
            body.Children.Add(_visible);
            Filter(body, "Zone", store.Topics.Select(topic => topic.Zone));
            Filter(body, "Lot", store.Topics.Select(topic => topic.Lot));
            Filter(body, "Entreprise", store.Topics.Select(topic => topic.Company));
            Filter(body, "Statut", store.Topics.Select(topic => topic.Status));
            Filter(body, "Priorité", store.Topics.Select(topic => topic.Priority));
            _grouping.ItemsSource = Enum.GetValues(typeof(LanrilorReportGrouping)).Cast<LanrilorReportGrouping>().Select(LanrilorReportGroupingService.ChoiceLabel).ToList();
            // The combo position doubles as the enum value: list order follows Enum.GetValues, and
            // SelectedGrouping casts the index back. A stored value outside the enum falls back to
            // position 0.
            _grouping.SelectedIndex = Enum.IsDefined(typeof(LanrilorReportGrouping), s.GroupingMode) ? (int)s.GroupingMode : 0;
            _grouping.MinHeight = 28;
            Row(body, "Classement", _grouping);
            body.Children.Add(new TextBlock { Text = "Le tableau de bord, le registre et les fiches suivent le même classement. Les numéros des sujets sont conservés ; les valeurs non renseignées sont placées à la fin.", TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSlateGray, Margin = new Thickness(160,2,0,8) });
            body.Children.Add(new TextBlock { Text = "MAQUETTES UTILISÉES — tableau éditable", Foreground = Brushes.DarkSlateGray, Margin = new Thickness(0,14,0,6) });
            // Each model is copied into a new instance, so grid edits, additions and deletions
            // stay local until the caller reads Models.
            _models = new ObservableCollection<LanrilorModelReference>((store.Models ?? new List<LanrilorModelReference>()).Select(model => new LanrilorModelReference { Name = model.Name, SourceFile = model.SourceFile, NativeFile = model.NativeFile, Creator = model.Creator, Format = model.Format, LastModified = model.LastModified }));
            body.Children.Add(new DataGrid { ItemsSource = _models, AutoGenerateColumns = true, CanUserAddRows = true, CanUserDeleteRows = true, MinHeight = 150, MaxHeight = 230 });
            // Enabled only when access is non-null and CanEditReports is true; a null access
            // leaves sharing off.
            _share.IsEnabled = access?.CanEditReports == true;
            body.Children.Add(_share);
            var load = new Button { Content = "Recharger le brouillon partagé LANRILOR", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,8,0,5), Padding = new Thickness(10,6,10,6) };
            load.Click += async (_,__) =>
            {
                // Disabling the button blocks a second overlapping fetch; finally re-enables it on
                // success, empty result or failure.
                load.IsEnabled = false;
                try
                {
                    var remote = await _reports.FetchAsync(_identity, _access, "SYN");
                    // A null result means no shared draft exists; the form is left as it is.
                    if (remote == null) { _feedback.Text = "Aucun brouillon partagé."; return; }
                    // The remote draft is applied to a throwaway settings object so the store is
                    // not changed until Apply. Only title, number, date, author, notes, closed
                    // flag and grouping are copied into the controls; participants, absentees,
                    // next-meeting fields and filters keep what the user typed.
                    var remoteSettings = new LanrilorReportSettings();
                    PortalReportSyncService.ApplyTo(remote, remoteSettings);
                    _text["Titre"].Text = remoteSettings.ReportTitle; _text["Indice"].Text = remoteSettings.MeetingNumber; _date.SelectedDate = remoteSettings.MeetingDate; _text["Établi par"].Text = remoteSettings.PreparedBy;
                    _text["Notes générales"].Text = remoteSettings.GeneralNotes; _closed.IsChecked = remoteSettings.IncludeClosedTopics;
                    _feedback.Text = "Brouillon partagé chargé — vérifiez le périmètre avant génération.";
                    _grouping.SelectedIndex = (int)remoteSettings.GroupingMode;
                }
                catch (Exception ex) { _feedback.Text = "Brouillon non chargé : " + ex.Message; }
                finally { load.IsEnabled = true; }
            };
            body.Children.Add(load);
            body.Children.Add(_feedback);
            root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Content = root;
        }

        /// <summary>
        /// True only when the checkbox is ticked, which requires the edit right checked in the
        /// constructor.
        /// </summary>
        public bool ShareDraft => _share.IsChecked == true;
        /// <summary>
        /// Always requests all source topics; the grouping comes from the combo.
        /// </summary>
        public LanrilorReportOptions BuildOptions() => new LanrilorReportOptions { IncludeAllSourceTopics = true, GroupingMode = SelectedGrouping };
        /// <summary>
        /// An empty selection (index -1) maps to the enum's default value.
        /// </summary>
        LanrilorReportGrouping SelectedGrouping => _grouping.SelectedIndex < 0 ? default(LanrilorReportGrouping) : (LanrilorReportGrouping)_grouping.SelectedIndex;
        /// <summary>
        /// Rows whose name and source file are both blank, such as the grid's empty new-item row,
        /// are dropped.
        /// </summary>
        public IList<LanrilorModelReference> Models => _models.Where(model => !string.IsNullOrWhiteSpace(model.Name) || !string.IsNullOrWhiteSpace(model.SourceFile)).ToList();
        /// <summary>
        /// Filters apply in sequence: selection and visibility by Guid match, then the per-topic
        /// IncludeInReport flag, then the closed-status rule, then all five column filters. With
        /// both limits ticked, a topic must be in both the selected and visible sets.
        /// </summary>
        public IList<BcfTopic> Scope(IEnumerable<BcfTopic> all, IEnumerable<BcfTopic> selected, IEnumerable<BcfTopic> visible)
        {
            IEnumerable<BcfTopic> q = all;
            if (_selection.IsChecked == true) { var ids = new HashSet<string>(selected.Select(topic => topic.Guid)); q = q.Where(topic => ids.Contains(topic.Guid)); }
            if (_visible.IsChecked == true) { var ids = new HashSet<string>(visible.Select(topic => topic.Guid)); q = q.Where(topic => ids.Contains(topic.Guid)); }
            return q.Where(topic => topic.IncludeInReport)
                .Where(topic => _closed.IsChecked == true || (topic.Status != "Closed" && topic.Status != "Resolved"))
                .Where(topic => Matches("Zone", topic.Zone) && Matches("Lot", topic.Lot) && Matches("Entreprise", topic.Company) && Matches("Statut", topic.Status) && Matches("Priorité", topic.Priority))
                .ToList();
        }
        /// <summary>
        /// The key must be one registered by Filter; any other key throws.
        /// </summary>
        bool Matches(string key, string value) => _filters[key].Matches(value);
        void Filter(Panel body, string key, IEnumerable<string> values)
        {
            var filter = new LanrilorCheckedFilterControl();
            // Blank values are removed, duplicates merged ignoring case with the first spelling
            // kept, and the rest sorted. For example, Zone values "b", "A", "a", "" become the
            // options "A", "b".
            filter.SetItems("Tous", values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).Select(value => new LanrilorFilterOption(value)));
            _filters[key] = filter; Row(body, key, filter);
        }
        /// <summary>
        /// The label is both the row caption and the _text key used by Apply and the reload
        /// handler.
        /// </summary>
        void Add(Panel body, string key, string value, bool readOnly = false, bool multiline = false)
        {
            var box = new TextBox { Text = value ?? string.Empty, IsReadOnly = readOnly, AcceptsReturn = multiline, TextWrapping = TextWrapping.Wrap, MinHeight = multiline ? 70 : 28, Padding = new Thickness(6,4,6,4) };
            _text[key] = box; Row(body, key, box);
        }
        static void Row(Panel body, string label, FrameworkElement control)
        {
            // The fixed 160-unit label column matches the left margin of the grouping note, so
            // that note lines up with the controls.
            var row = new Grid { Margin = new Thickness(0,3,0,3) }; row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) }); row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new TextBlock { Text = label, Foreground = Brushes.DarkSlateGray, VerticalAlignment = VerticalAlignment.Center });
            Grid.SetColumn(control, 1); row.Children.Add(control); body.Children.Add(row);
        }
        void Apply()
        {
            _store.ProjectCode = _text["Référence"].Text.Trim(); _store.Operation = _text["Opération"].Text.Trim(); _store.Client = _text["Client / MOA"].Text.Trim();
            // Text fields are trimmed. An empty meeting date becomes today, and an empty
            // next-meeting date becomes seven days from today. GroupingMode takes the combo index
            // through SelectedGrouping.
            var s= _store.ReportSettings ?? (_store.ReportSettings = new LanrilorReportSettings()); s.ReportTitle=_text["Titre"].Text.Trim(); s.MeetingNumber=_text["Indice"].Text.Trim(); s.MeetingDate=_date.SelectedDate ?? DateTime.Today; s.PreparedBy=_text["Établi par"].Text.Trim(); s.Participants = _text["Participants"].Text.Trim(); s.Absentees=_text["Absents"].Text.Trim(); s.GeneralNotes=_text["Notes générales"].Text.Trim(); s.IncludeClosedTopics=_closed.IsChecked==true; s.GroupingMode=SelectedGrouping; s.NextMeetingDate=_nextDate.SelectedDate ?? DateTime.Today.AddDays(7); s.NextMeetingTime=_text["Heure"].Text.Trim(); s.NextMeetingLocation=_text["Lieu"].Text.Trim();
        }
    }
}
