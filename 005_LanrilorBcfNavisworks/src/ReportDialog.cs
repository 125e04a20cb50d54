/*
 * Collects a report's identity fields and an issue scope, then hands the choices back to the
 * caller. The constructor copies project data and report settings from a BcfProjectStore into the
 * controls, and fills four checked filters from the store's topics. After the dialog closes with
 * OK, the caller reads the filter properties, Matches, UseSelection and ReportModels, and calls
 * ApplyTo to write identity and settings back into a store. The model rows are kept as private
 * copies and edited through a nested dialog. That dialog returns new copies, which replace the
 * list only when it ends with OK.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class ReportDialog : Form
    {
        /// <summary>
        /// Working list of model rows for the report table. The constructor fills it with clones
        /// and EditModels replaces its contents, so the objects inside store.Models are never
        /// edited from here.
        /// </summary>
        private readonly List<LanrilorModelReference> _reportModels;
        private readonly TextBox _projectName = new TextBox();
        private readonly TextBox _projectCode = new TextBox();
        private readonly TextBox _client = new TextBox();
        private readonly TextBox _operation = new TextBox();
        private readonly TextBox _reportTitle = new TextBox();
        private readonly TextBox _meetingNumber = new TextBox();
        private readonly DateTimePicker _meetingDate = new DateTimePicker { Format = DateTimePickerFormat.Short };
        private readonly TextBox _preparedBy = new TextBox();
        private readonly TextBox _generalNotes = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Populate fills these four filters from the store's topics. They are read back through
        /// the Filter* properties, Matches, ScopeDescription and ScopeFileSuffix.
        /// </summary>
        private readonly LanrilorCheckedFilter _filterZone = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterLot = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterCompany = new LanrilorCheckedFilter();
        private readonly LanrilorCheckedFilter _filterStatus = new LanrilorCheckedFilter();
        private readonly ComboBox _grouping = FilterCombo();
        private readonly CheckBox _includeClosed = new CheckBox { Text = "Inclure aussi les sujets résolus et fermés", AutoSize = true };
        /// <summary>
        /// Its text and enabled state depend on the selected topic count passed to the constructor.
        /// </summary>
        private readonly CheckBox _useSelection = new CheckBox { AutoSize = true };
        /// <summary>
        /// Shows how many model rows have content; UpdateModelsSummary rewrites it.
        /// </summary>
        private readonly Label _modelsSummary = new Label
        {
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            ForeColor = Color.FromArgb(74, 91, 94),
            Margin = new Padding(0, 9, 12, 6)
        };

        /// <summary>
        /// selectedCount is the number of topics selected in the register, and zero disables the
        /// selection option. A null store throws ArgumentNullException before anything else is
        /// read.
        /// </summary>
        public ReportDialog(BcfProjectStore store, int selectedCount)
        {
            if (store == null) throw new ArgumentNullException("store");

            // A store without report settings falls back to a fresh LanrilorReportSettings, so every
            // settings read below has an object behind it.
            var settings = store.ReportSettings ?? new LanrilorReportSettings();
            // Only rows with a name, format or modification text are kept, and each one is cloned
            // so edits stay local to this dialog.
            _reportModels = (store.Models ?? new List<LanrilorModelReference>())
                .Where(ModelHasContent)
                .Select(CloneModel)
                .ToList();

            Text = "Générer le dossier LANRILOR";
            StartPosition = FormStartPosition.CenterParent;
            Width = 860;
            Height = 860;
            MinimumSize = new Size(760, 760);
            Font = new Font("Segoe UI", 9F);
            // Declares the layout as designed at 96 DPI so Windows Forms scales it on higher-DPI
            // screens.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            MinimizeBox = false;
            MaximizeBox = true;
            // Fitting the window to the screen's working area waits until the form is shown.
            Shown += delegate
            {
                ResponsiveDialogLayout.FitToWorkingArea(this, new Size(860, 860), new Size(720, 680), 18);
            };

            _projectName.Text = store.ProjectName;
            // The project name is displayed read-only, yet ApplyTo still writes it back, using a
            // fallback when it is blank.
            _projectName.ReadOnly = true;
            _projectName.BackColor = Color.FromArgb(243, 247, 247);
            _projectCode.Text = store.ProjectCode;
            _client.Text = store.Client;
            _operation.Text = store.Operation;
            _reportTitle.Text = settings.ReportTitle;
            _meetingNumber.Text = settings.MeetingNumber;
            // An unset or pre-2000 meeting date is replaced by today, as SafeDate decides.
            _meetingDate.Value = SafeDate(settings.MeetingDate, DateTime.Today);
            _preparedBy.Text = settings.PreparedBy;
            _generalNotes.Text = settings.GeneralNotes;
            _includeClosed.Checked = settings.IncludeClosedTopics;
            _useSelection.Text = selectedCount > 0
                ? "Limiter aux " + selectedCount + " sujet(s) sélectionné(s) dans le registre"
                : "Limiter aux sujets sélectionnés dans le registre";
            // With no selected topics the box is disabled, and UseSelection then reports false
            // even if it is checked.
            _useSelection.Enabled = selectedCount > 0;

            // Each filter lists the distinct non-blank values found across all topics.
            Populate(_filterZone, "Toutes les zones", store.Topics.Select(t => t.Zone));
            Populate(_filterLot, "Tous les lots", store.Topics.Select(t => t.Lot));
            Populate(_filterCompany, "Toutes les entreprises", store.Topics.Select(t => t.Company));
            // Statuses are shown with French labels but filtered on their raw values, so labels
            // and values are passed as two parallel sequences built from the same topics.
            Populate(_filterStatus, "Tous les statuts",
                store.Topics.Select(t => StatusLabel(t.Status)),
                store.Topics.Select(t => t.Status));
            // Adds one item per enum value, in the order Enum.GetValues returns them, which is
            // sorted by underlying value.
            _grouping.Items.AddRange(Enum.GetValues(typeof(LanrilorReportGrouping)).Cast<LanrilorReportGrouping>()
                .Select(value => (object)LanrilorReportGroupingService.ChoiceLabel(value)).ToArray());
            // The list position stands for the enum value here and is cast back in ApplyTo, so
            // item order must match the enum's integer values 0, 1, 2 and so on. A stored mode
            // that is not defined selects the first item.
            _grouping.SelectedIndex = Enum.IsDefined(typeof(LanrilorReportGrouping), settings.GroupingMode)
                ? (int)settings.GroupingMode
                : 0;

            // Four rows: the intro text, the identity group at a fixed 330 pixels, the scope group
            // taking the remaining height, and the action buttons.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(20),
                BackColor = Color.White
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 330));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var intro = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(790, 0),
                Text = "Le même périmètre est appliqué au compte rendu HTML/PDF, au registre CSV et au BCFZIP.",
                ForeColor = Color.FromArgb(18, 63, 69),
                Font = new Font("Segoe UI Semibold", 10F),
                Padding = new Padding(0, 0, 0, 12)
            };
            layout.Controls.Add(intro, 0, 0);

            var group = Group("IDENTITÉ DU RAPPORT");
            // Each field becomes one label/control row through the Add helper, with rows numbered
            // 0 to 7.
            var form = FormGrid(8);
            Add(form, 0, "Affaire METRONOME", _projectName);
            Add(form, 1, "Opération", _operation);
            Add(form, 2, "Référence", _projectCode);
            Add(form, 3, "Client / MOA", _client);
            Add(form, 4, "Titre du rapport", _reportTitle);
            Add(form, 5, "Indice", _meetingNumber);
            Add(form, 6, "Date", _meetingDate);
            Add(form, 7, "Établi par", _preparedBy);
            group.Controls.Add(form);
            layout.Controls.Add(group, 0, 1);

            var scope = Group("PÉRIMÈTRE À EXPORTER");
            var scopeForm = FormGrid(8);
            Add(scopeForm, 0, "Zone", _filterZone);
            Add(scopeForm, 1, "Lot", _filterLot);
            Add(scopeForm, 2, "Entreprise", _filterCompany);
            Add(scopeForm, 3, "Statut", _filterStatus);
            Add(scopeForm, 4, "Classement", _grouping);
            var toggles = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0, 6, 0, 6)
            };
            toggles.Controls.Add(_includeClosed);
            toggles.Controls.Add(_useSelection);
            // Row 5 is filled directly, with a caption in column 0 and the two check boxes stacked
            // in column 1.
            scopeForm.Controls.Add(new Label
            {
                Text = "Options",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font("Segoe UI Semibold", 8.5F),
                ForeColor = Color.FromArgb(74, 91, 94),
                Margin = new Padding(0, 9, 12, 6)
            }, 0, 5);
            scopeForm.Controls.Add(toggles, 1, 5);
            // Keeps the multiline notes box at least 60 pixels tall even though its row is
            // auto-sized.
            _generalNotes.MinimumSize = new Size(0, 60);
            Add(scopeForm, 6, "Notes générales", _generalNotes);
            // Row 7 pairs the edit button with the label showing the live row count.
            var models = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 8, 4)
            };
            var editModels = new Button
            {
                Text = "Modifier les lignes…",
                AutoSize = true,
                Padding = new Padding(10, 4, 10, 4),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(18, 63, 69),
                Margin = new Padding(0, 2, 12, 2)
            };
            editModels.Click += delegate(object sender, EventArgs args) { EditModels(); };
            models.Controls.Add(editModels);
            models.Controls.Add(_modelsSummary);
            scopeForm.Controls.Add(new Label
            {
                Text = "Maquettes utilisées",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font("Segoe UI Semibold", 8.5F),
                ForeColor = Color.FromArgb(74, 91, 94),
                Margin = new Padding(0, 9, 12, 6)
            }, 0, 7);
            scopeForm.Controls.Add(models, 1, 7);
            // Sets the summary text once now; EditModels refreshes it after each accepted edit.
            UpdateModelsSummary();
            scope.Controls.Add(scopeForm);
            layout.Controls.Add(scope, 0, 2);

            // Right-to-left flow puts the first-added button, OK, at the right edge with Cancel to
            // its left.
            var actions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 14, 0, 0)
            };
            // The buttons' DialogResult values close the form without click handlers, and
            // AcceptButton and CancelButton bind Enter and Escape to them.
            var ok = new Button { Text = "Générer le dossier", DialogResult = DialogResult.OK, AutoSize = true, Padding = new Padding(14, 6, 14, 6), BackColor = Color.FromArgb(18, 63, 69), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, AutoSize = true, Padding = new Padding(10, 6, 10, 6) };
            actions.Controls.Add(ok);
            actions.Controls.Add(cancel);
            layout.Controls.Add(actions, 0, 3);

            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// True only when the box is both checked and enabled, so a selection count of zero always
        /// yields false.
        /// </summary>
        public bool UseSelection { get { return _useSelection.Checked && _useSelection.Enabled; } }
        public IReadOnlyList<string> FilterZones { get { return _filterZone.SelectedValues; } }
        public IReadOnlyList<string> FilterLots { get { return _filterLot.SelectedValues; } }
        public IReadOnlyList<string> FilterCompanies { get { return _filterCompany.SelectedValues; } }
        public IReadOnlyList<string> FilterStatuses { get { return _filterStatus.SelectedValues; } }
        /// <summary>
        /// Joins the four filter labels, plus a marker when the selection option is active, with "
        /// · " and skips blank parts. For example, filter labels A and B with the selection option
        /// on give "A · B · Sélection de sujets".
        /// </summary>
        public string ScopeDescription
        {
            get
            {
                return string.Join(" · ", new[]
                {
                    _filterZone.SelectionLabel,
                    _filterLot.SelectionLabel,
                    _filterCompany.SelectionLabel,
                    _filterStatus.SelectionLabel,
                    UseSelection ? "Sélection de sujets" : string.Empty
                }.Where(value => !string.IsNullOrWhiteSpace(value)));
            }
        }

        /// <summary>
        /// A topic passes only if all four filters accept it. The closed-topic option and the
        /// register selection are not checked here.
        /// </summary>
        public bool Matches(BcfTopic topic)
        {
            return _filterZone.Matches(topic.Zone)
                && _filterLot.Matches(topic.Lot)
                && _filterCompany.Matches(topic.Company)
                && _filterStatus.Matches(topic.Status);
        }
        /// <summary>
        /// Returns fresh clones of the rows with content. Callers therefore cannot change the
        /// working list, and rows left blank in the editor are dropped.
        /// </summary>
        public IReadOnlyList<LanrilorModelReference> ReportModels
        {
            get { return _reportModels.Where(ModelHasContent).Select(CloneModel).ToList(); }
        }
        /// <summary>
        /// Builds a file-name suffix from every chosen filter value. No value gives an empty
        /// string, exactly one value such as "Lot 03" gives "_Lot_03", and two or more across all
        /// filters give "_SELECTION_MULTIPLE".
        /// </summary>
        public string ScopeFileSuffix
        {
            get
            {
                var values = FilterLots.Concat(FilterCompanies).Concat(FilterZones).Concat(FilterStatuses).ToArray();
                // FirstOrDefault yields null when nothing is chosen, and the blank check below
                // turns that into an empty suffix.
                string value = values.Length > 1 ? "SELECTION_MULTIPLE" : values.FirstOrDefault();
                return string.IsNullOrWhiteSpace(value) ? string.Empty : "_" + Sanitize(value);
            }
        }

        /// <summary>
        /// Writes identity fields to the store and report options to its ReportSettings, creating
        /// those settings if absent. A blank project name, title or index falls back to a default;
        /// other text fields are only trimmed and may end up empty.
        /// </summary>
        public void ApplyTo(BcfProjectStore store)
        {
            store.ProjectName = Value(_projectName, "Projet Navisworks");
            store.ProjectCode = _projectCode.Text.Trim();
            store.Client = _client.Text.Trim();
            store.Operation = _operation.Text.Trim();
            if (store.ReportSettings == null) store.ReportSettings = new LanrilorReportSettings();
            var settings = store.ReportSettings;
            settings.ReportTitle = Value(_reportTitle, "COMPTE RENDU DE SYNTHESE TECHNIQUE");
            settings.MeetingNumber = Value(_meetingNumber, "01");
            // .Date drops any time part the picker value carries.
            settings.MeetingDate = _meetingDate.Value.Date;
            settings.PreparedBy = _preparedBy.Text.Trim();
            settings.GeneralNotes = _generalNotes.Text.Trim();
            settings.IncludeClosedTopics = _includeClosed.Checked;
            // SelectedIndex is -1 when nothing is selected, which falls back to grouping by zone.
            settings.GroupingMode = _grouping.SelectedIndex >= 0
                ? (LanrilorReportGrouping)_grouping.SelectedIndex
                : LanrilorReportGrouping.Level;
        }
        /// <summary>
        /// The child dialog receives the working list but clones it, so Cancel or closing leaves
        /// _reportModels untouched. On OK the list is cleared, refilled with clones of the returned
        /// rows, and the summary is refreshed. The using block disposes the dialog on either path.
        /// </summary>
        private void EditModels()
        {
            using (var dialog = new ReportModelsDialog(_reportModels))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _reportModels.Clear();
                _reportModels.AddRange(dialog.Models.Select(CloneModel));
                UpdateModelsSummary();
            }
        }

        private void UpdateModelsSummary()
        {
            // Counts only rows with content, matching what ReportModels returns.
            int count = _reportModels.Count(ModelHasContent);
            _modelsSummary.Text = count == 0
                ? "Aucune ligne dans le tableau du compte rendu"
                : count + " ligne(s) dans le tableau du compte rendu";
        }
        /// <summary>
        /// Copies the six fields into a new reference. A null source becomes an empty reference and
        /// every null string becomes empty, so later code never meets nulls in these fields.
        /// </summary>
        private static LanrilorModelReference CloneModel(LanrilorModelReference source)
        {
            source = source ?? new LanrilorModelReference();
            return new LanrilorModelReference
            {
                Name = source.Name ?? string.Empty,
                SourceFile = source.SourceFile ?? string.Empty,
                NativeFile = source.NativeFile ?? string.Empty,
                Creator = source.Creator ?? string.Empty,
                Format = source.Format ?? string.Empty,
                LastModified = source.LastModified ?? string.Empty
            };
        }

        /// <summary>
        /// A row has content when its name, format or modification text is non-blank. SourceFile,
        /// NativeFile and Creator are not checked, so a row holding only those is treated as empty
        /// and dropped.
        /// </summary>
        private static bool ModelHasContent(LanrilorModelReference model)
        {
            return model != null
                && (!string.IsNullOrWhiteSpace(model.Name)
                    || !string.IsNullOrWhiteSpace(model.Format)
                    || !string.IsNullOrWhiteSpace(model.LastModified));
        }

        /// <summary>
        /// Editor for the report's model rows, bound to a BindingList of clones. Grid edits touch
        /// only this copy, and the caller reads the result through Models.
        /// </summary>
        private sealed class ReportModelsDialog : Form
        {
            private readonly BindingList<LanrilorModelReference> _models;
            private readonly DataGridView _grid = new DataGridView();

            public ReportModelsDialog(IEnumerable<LanrilorModelReference> models)
            {
                // Blank rows are filtered out and the rest cloned, so the list passed in is never
                // changed.
                _models = new BindingList<LanrilorModelReference>((models ?? Enumerable.Empty<LanrilorModelReference>())
                    .Where(ModelHasContent)
                    .Select(CloneModel)
                    .ToList());
                Text = "Lignes du tableau — Maquettes utilisées";
                StartPosition = FormStartPosition.CenterParent;
                Width = 920;
                Height = 620;
                MinimumSize = new Size(760, 480);
                Font = new Font("Segoe UI", 9F);
                AutoScaleMode = AutoScaleMode.Dpi;
                AutoScaleDimensions = new SizeF(96F, 96F);
                BackColor = Color.White;
                MinimizeBox = false;
                Shown += delegate
                {
                    ResponsiveDialogLayout.FitToWorkingArea(this, new Size(920, 620), new Size(720, 460), 18);
                };

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 4,
                    Padding = new Padding(20),
                    BackColor = Color.White
                };
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

                layout.Controls.Add(new Label
                {
                    Text = "MAQUETTES UTILISÉES",
                    AutoSize = true,
                    Font = new Font("Segoe UI Semibold", 13F),
                    ForeColor = Color.FromArgb(18, 63, 69),
                    Margin = new Padding(0, 0, 0, 4)
                }, 0, 0);
                layout.Controls.Add(new Label
                {
                    Text = "Ajoutez, corrigez ou retirez les lignes qui apparaîtront dans ce compte rendu. La liste réelle des modèles Navisworks n’est pas modifiée.",
                    AutoSize = true,
                    MaximumSize = new Size(840, 0),
                    ForeColor = Color.FromArgb(74, 91, 94),
                    Margin = new Padding(0, 0, 0, 14)
                }, 0, 1);

                ConfigureGrid();
                layout.Controls.Add(_grid, 0, 2);

                // Two columns: the row buttons on the left take the spare width, and the dialog
                // buttons on the right size to their content.
                var actions = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 1,
                    AutoSize = true,
                    Margin = new Padding(0, 14, 0, 0)
                };
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

                var rowActions = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    AutoSize = true,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = true
                };
                var addRow = SecondaryButton("+ Ajouter une ligne");
                var removeRow = SecondaryButton("Supprimer la sélection");
                removeRow.ForeColor = Color.FromArgb(177, 38, 38);
                addRow.Click += delegate(object sender, EventArgs args) { AddRow(); };
                removeRow.Click += delegate(object sender, EventArgs args) { RemoveSelectedRows(); };
                rowActions.Controls.Add(addRow);
                rowActions.Controls.Add(removeRow);
                actions.Controls.Add(rowActions, 0, 0);

                var dialogActions = new FlowLayoutPanel
                {
                    AutoSize = true,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false
                };
                var cancel = SecondaryButton("Annuler");
                cancel.DialogResult = DialogResult.Cancel;
                var apply = new Button
                {
                    Text = "Appliquer au compte rendu",
                    DialogResult = DialogResult.OK,
                    AutoSize = true,
                    Padding = new Padding(14, 6, 14, 6),
                    BackColor = Color.FromArgb(238, 158, 17),
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat,
                    Margin = new Padding(8, 0, 0, 0)
                };
                dialogActions.Controls.Add(cancel);
                dialogActions.Controls.Add(apply);
                actions.Controls.Add(dialogActions, 1, 0);
                layout.Controls.Add(actions, 0, 3);

                Controls.Add(layout);
                AcceptButton = apply;
                CancelButton = cancel;
            }

            /// <summary>
            /// Returns clones of the rows with content, so rows added but never filled in are
            /// discarded.
            /// </summary>
            public IReadOnlyList<LanrilorModelReference> Models
            {
                get { return _models.Where(ModelHasContent).Select(CloneModel).ToList(); }
            }

            private void ConfigureGrid()
            {
                _grid.Dock = DockStyle.Fill;
                // Columns are declared by hand, so only name, format and modification date appear,
                // each bound through DataPropertyName.
                _grid.AutoGenerateColumns = false;
                // The built-in new-row placeholder and delete handling are off, and rows change
                // only through AddRow and RemoveSelectedRows. This keeps every grid row index
                // equal to its index in _models, which both methods rely on.
                _grid.AllowUserToAddRows = false;
                _grid.AllowUserToDeleteRows = false;
                _grid.AllowUserToResizeRows = false;
                _grid.MultiSelect = true;
                _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                _grid.RowHeadersVisible = false;
                _grid.BackgroundColor = Color.White;
                _grid.BorderStyle = BorderStyle.FixedSingle;
                _grid.GridColor = Color.FromArgb(217, 226, 227);
                _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                _grid.ColumnHeadersHeight = 42;
                _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(18, 63, 69),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI Semibold", 9F),
                    SelectionBackColor = Color.FromArgb(18, 63, 69)
                };
                _grid.EnableHeadersVisualStyles = false;
                _grid.DefaultCellStyle.Padding = new Padding(6, 4, 6, 4);
                _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(247, 249, 249);

                // The name column fills whatever width the two fixed-width columns leave.
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "Name",
                    HeaderText = "Maquette",
                    AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                    FillWeight = 72F
                });
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "Format",
                    HeaderText = "Format",
                    Width = 110
                });
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = "LastModified",
                    HeaderText = "Mise à jour",
                    Width = 180
                });
                // Binding the BindingList makes list additions and removals appear in the grid
                // immediately.
                _grid.DataSource = _models;
                // Delete removes rows only when no cell is being edited, so inside a cell the key
                // still deletes text.
                _grid.KeyDown += delegate(object sender, KeyEventArgs args)
                {
                    if (args.KeyCode != Keys.Delete || _grid.IsCurrentCellInEditMode) return;
                    RemoveSelectedRows();
                    args.Handled = true;
                };
            }

            /// <summary>
            /// EndEdit first commits any pending cell edit. The new row's index equals the count
            /// before adding, so 3 rows give index 3. Once the binding has created that grid row,
            /// it is selected and its name cell opens for editing with the text selected. The
            /// bounds check skips this when the grid has no such row.
            /// </summary>
            private void AddRow()
            {
                _grid.EndEdit();
                int index = _models.Count;
                _models.Add(new LanrilorModelReference());
                if (index >= 0 && index < _grid.Rows.Count)
                {
                    _grid.ClearSelection();
                    _grid.Rows[index].Selected = true;
                    _grid.CurrentCell = _grid.Rows[index].Cells[0];
                    _grid.BeginEdit(true);
                }
            }

            /// <summary>
            /// Commits pending edits, then gathers the distinct in-range indexes of the selected
            /// rows and removes them from highest to lowest, so earlier removals do not shift later
            /// ones. For example, selecting rows 1 and 3 removes 3, then 1. With no full row
            /// selected, the current cell's row is removed instead; with neither, nothing changes.
            /// </summary>
            private void RemoveSelectedRows()
            {
                _grid.EndEdit();
                var indexes = _grid.SelectedRows.Cast<DataGridViewRow>()
                    .Select(row => row.Index)
                    .Where(index => index >= 0 && index < _models.Count)
                    .Distinct()
                    .OrderByDescending(index => index)
                    .ToList();
                if (indexes.Count == 0 && _grid.CurrentRow != null && _grid.CurrentRow.Index >= 0 && _grid.CurrentRow.Index < _models.Count)
                    indexes.Add(_grid.CurrentRow.Index);
                foreach (int index in indexes) _models.RemoveAt(index);
            }

            private static Button SecondaryButton(string text)
            {
                return new Button
                {
                    Text = text,
                    AutoSize = true,
                    Padding = new Padding(10, 6, 10, 6),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(18, 63, 69),
                    Margin = new Padding(0, 0, 8, 0)
                };
            }
        }

        /// <summary>
        /// Shared section frame for the identity and scope groups, docked to fill its layout cell.
        /// </summary>
        private static GroupBox Group(string title)
        {
            return new GroupBox
            {
                Text = title,
                Dock = DockStyle.Fill,
                Padding = new Padding(14, 22, 14, 14),
                Margin = new Padding(0, 4, 0, 8),
                ForeColor = Color.FromArgb(18, 63, 69),
                Font = new Font("Segoe UI Semibold", 9F),
                BackColor = Color.White
            };
        }

        /// <summary>
        /// Two-column grid with a fixed 170-pixel caption column and a value column taking the
        /// rest. Each of the requested rows sizes to its content, and AutoScroll lets rows scroll
        /// when the group is too short.
        /// </summary>
        private static TableLayoutPanel FormGrid(int rows)
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = rows,
                Padding = new Padding(0, 2, 0, 0),
                AutoScroll = true
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            for (int i = 0; i < rows; i++) panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            return panel;
        }

        /// <summary>
        /// Drop-down list style lets the user pick only listed items and type nothing.
        /// </summary>
        private static ComboBox FilterCombo()
        {
            return new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        }

        /// <summary>
        /// Pairs labels and values by position, using the label as the value when values is omitted
        /// or shorter. Blank values are dropped, values equal ignoring case are merged keeping the
        /// first, and the result is sorted by label in the current culture. For example, statuses
        /// "Active" and "active" both label "Ouvert" and become one option, whose value is
        /// whichever came first.
        /// </summary>
        private static void Populate(LanrilorCheckedFilter combo,
            string placeholder,
            IEnumerable<string> labels,
            IEnumerable<string> values = null)
        {
            var sourceLabels = (labels ?? Enumerable.Empty<string>()).ToList();
            var sourceValues = (values ?? sourceLabels).ToList();
            var options = sourceLabels
                .Select((label, index) => new Option(index < sourceValues.Count ? sourceValues[index] : label, label))
                .Where(item => !string.IsNullOrWhiteSpace(item.Value))
                .GroupBy(item => item.Value, StringComparer.CurrentCultureIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.Label, StringComparer.CurrentCultureIgnoreCase);
            combo.SetItems(placeholder, options.Select(item =>
                new LanrilorFilterOption(item.Value, item.Label, false)));
        }

        private static string SelectedValue(ComboBox combo)
        {
            var option = combo.SelectedItem as Option;
            return option == null || option.Value == null ? string.Empty : option.Value;
        }
        /// <summary>
        /// Years before 2000, including the default DateTime in year 1, take the fallback.
        /// </summary>
        private static DateTime SafeDate(DateTime value, DateTime fallback)
        {
            return value.Year >= 2000 ? value : fallback;
        }
        /// <summary>
        /// Blank or whitespace-only text yields the fallback; any other text is returned trimmed.
        /// </summary>
        private static string Value(TextBox box, string fallback)
        {
            return string.IsNullOrWhiteSpace(box.Text) ? fallback : box.Text.Trim();
        }
        private static string First(params string[] values)
        {
            return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
        }
        /// <summary>
        /// Replaces every whitespace character, and every character listed by
        /// Path.GetInvalidFileNameChars, with an underscore. For example, "Lot 03/A" becomes
        /// "Lot_03_A".
        /// </summary>
        private static string Sanitize(string value)
        {
            return new string((value ?? string.Empty).Select(character =>
                Array.IndexOf(Path.GetInvalidFileNameChars(), character) >= 0 || char.IsWhiteSpace(character) ? '_' : character).ToArray());
        }
        /// <summary>
        /// Maps the four known status codes, ignoring case, to French labels. Other values pass
        /// through unchanged and null becomes empty.
        /// </summary>
        private static string StatusLabel(string value)
        {
            return string.Equals(value, "Active", StringComparison.OrdinalIgnoreCase) ? "Ouvert"
                : string.Equals(value, "InProgress", StringComparison.OrdinalIgnoreCase) ? "En cours"
                : string.Equals(value, "Resolved", StringComparison.OrdinalIgnoreCase) ? "Résolu"
                : string.Equals(value, "Closed", StringComparison.OrdinalIgnoreCase) ? "Fermé" : value ?? string.Empty;
        }
        /// <summary>
        /// Value/label pair built by Populate; ToString returns the label so list controls display
        /// it.
        /// </summary>
        private sealed class Option
        {
            public Option(string value, string label)
            {
                Value = value;
                Label = label;
            }
            public string Value { get; private set; }
            public string Label { get; private set; }
            public override string ToString() { return Label; }
        }
        /// <summary>
        /// Places a styled caption in column 0 and the control in column 1 of the given row. The
        /// control is docked to fill and its margin is reset, overwriting any Dock or Margin set
        /// earlier.
        /// </summary>
        private static void Add(TableLayoutPanel panel, int row, string label, Control control)
        {
            panel.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Font = new Font("Segoe UI Semibold", 8.5F),
                ForeColor = Color.FromArgb(74, 91, 94),
                Margin = new Padding(0, 9, 12, 6)
            }, 0, row);
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 4, 8, 7);
            panel.Controls.Add(control, 1, row);
        }
    }
}
