/*
 * Sets up and runs the topic grid and the detail sheet of this pane. AddGridColumn creates the
 * bound text columns. FormatGridCell turns stored English codes, dates and counts into French
 * labels and colours as each cell is painted. SaveGridCell writes every finished grid edit
 * straight to the repository, then refreshes the filters, the detail sheet and the plan
 * indicators. ConfigureEditors styles the editor controls and fills the fixed choice lists, and
 * BuildEditorPanel places them into the detail sheet layout; the list values they hold are the
 * same codes that the grid formatting compares against.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        private static readonly Font GridCellEmphasisFont = new Font("Segoe UI Semibold", 8f);

        /// <summary>
        /// Adds one text column bound to the BcfTopic property of the same name. The property name
        /// is also the column's Name and Tag, so other code can find the column or its sort key.
        /// With fill set, the column takes the remaining width instead of keeping its fixed width.
        /// </summary>
        private DataGridViewColumn AddGridColumn(string property, string header, int width, bool fill = false)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = property;
            column.DataPropertyName = property;
            column.HeaderText = header;
            column.Width = width;
            // Title keeps at least 120 px; other columns may shrink to 60 px, or to their own
            // width if that is narrower: width 45 gives 45, and width 200 gives 60.
            column.MinimumWidth = property == "Title" ? 120 : Math.Min(width, 60);
            // In programmatic mode, a header click does not sort the bound list by itself; any
            // ordering has to be applied by code.
            column.SortMode = DataGridViewColumnSortMode.Programmatic;
            column.Tag = property;
            column.AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
            // Only the Index column is locked, matched without regard to case; every other column
            // can be edited in place, and each edit goes through SaveGridCell.
            column.ReadOnly = string.Equals(property, "Index", StringComparison.OrdinalIgnoreCase);
            _grid.Columns.Add(column);
            return column;
        }

        // Le tableau est une vue de saisie groupée : toute modification se persiste
        // immédiatement, avec l'auteur et la date de modification.
        private void SaveGridCell(object sender, DataGridViewCellEventArgs e)
        {
            // Skips edits raised while the grid is being filled (_loading), edits made when no
            // store or repository is open, and header cells, whose row or column index is -1.
            if (_loading || _store == null || _repository == null || e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            // Cells edit the bound BcfTopic object directly, so the new value is already in the
            // topic when this runs; only the clean-up and the save remain.
            BcfTopic topic = _grid.Rows[e.RowIndex].DataBoundItem as BcfTopic;
            if (topic == null)
            {
                return;
            }
            // A blank or whitespace-only title is replaced by the default label rather than stored
            // empty. The other text fields are trimmed and null becomes empty, so "  B2 " is saved
            // as "B2".
            topic.Title = string.IsNullOrWhiteSpace(topic.Title) ? "Sujet sans titre" : topic.Title.Trim();
            topic.Zone = (topic.Zone ?? string.Empty).Trim();
            topic.Lot = (topic.Lot ?? string.Empty).Trim();
            topic.Company = (topic.Company ?? string.Empty).Trim();
            topic.Status = (topic.Status ?? string.Empty).Trim();
            // Stamps the change in UTC with the current author; FormatGridCell converts it to
            // local time only for display.
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
            // Each cell change saves the whole store, not just this topic.
            _repository.Save(_store);
            // These refreshes follow the save so they read the edited values. The filter lists may
            // gain a new zone, lot or company, the detail sheet reloads the same topic, and the
            // plan indicators are recomputed because location fields may have changed.
            PopulateFilterOptions();
            LoadTopic(topic);
            RefreshPlanIndicators();
            SetStatus("Modification du tableau enregistrée.");
        }

        /// <summary>
        /// Sets only the font; the filter control keeps its other defaults.
        /// </summary>
        private static void ConfigureFilterCombo(LanrilorCheckedFilter combo)
        {
            combo.Font = new Font("Segoe UI", 8.5f);
        }

        /// <summary>
        /// Runs for every painted cell and changes only the displayed value. It sets
        /// FormattingApplied so the grid does not convert the raw value again, and the bound topic
        /// keeps its stored codes.
        /// </summary>
        private void FormatGridCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            BcfTopic topic = _grid.Rows[e.RowIndex].DataBoundItem as BcfTopic;
            // The PlanStatus column shows a value computed from the plan location catalogue rather
            // than a topic property, so both its text and its colour come from Evaluate.
            if (_grid.Columns[e.ColumnIndex].Name == "PlanStatus")
            {
                PlanLocationStatus location = _planLocationCatalog.Evaluate(topic);
                e.Value = location.Label;
                e.FormattingApplied = true;
                // Located topics get one colour, Review and ToFinalize share a second, and
                // every other state falls back to the muted colour. SelectionForeColor is set to
                // match so the colour survives row selection.
                e.CellStyle.ForeColor = location.State == PlanLocationState.Located
                    ? Color.FromArgb(33, 111, 72)
                    : location.State == PlanLocationState.Review || location.State == PlanLocationState.ToFinalize
                        ? Color.FromArgb(159, 91, 0) : LanrilorMuted;
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
                return;
            }
            if (_grid.Columns[e.ColumnIndex].Name == "CommentCount")
            {
                // Counts only comments not flagged as deleted. A missing topic or comment list
                // gives 0, shown as a dash, while 3 live comments show "● 3" in orange.
                int visible = topic == null ? 0 : topic.Comments?.Count(comment => !comment.IsDeleted) ?? 0;
                e.Value = visible > 0 ? "● " + visible : "—";
                e.FormattingApplied = true;
                e.CellStyle.ForeColor = visible > 0 ? LanrilorOrange : LanrilorMuted;
                e.CellStyle.SelectionForeColor = e.CellStyle.ForeColor;
                return;
            }
            // The remaining columns are recognised by their bound property. Convert.ToString turns
            // a null value into an empty string, which then falls into the default branch of each
            // label and colour choice.
            string property = _grid.Columns[e.ColumnIndex].DataPropertyName;
            string value = Convert.ToString(e.Value);
            if (property == "Status")
            {
                e.Value = StatusLabel(value);
                e.FormattingApplied = true;
                // Colour and the bold font are applied only to unselected rows, so a selected row
                // keeps the grid's selection colours.
                if (!_grid.Rows[e.RowIndex].Selected)
                {
                    // Closed and Resolved share one colour and InProgress uses a second. Active,
                    // or any unknown code, gets the soft ink colour; all comparisons ignore case.
                    e.CellStyle.ForeColor = string.Equals(value, "Closed", StringComparison.OrdinalIgnoreCase) || string.Equals(value, "Resolved", StringComparison.OrdinalIgnoreCase)
                        ? Color.FromArgb(33, 111, 72)
                        : string.Equals(value, "InProgress", StringComparison.OrdinalIgnoreCase)
                            ? Color.FromArgb(159, 91, 0)
                            : LanrilorInkSoft;
                    e.CellStyle.Font = GridCellEmphasisFont;
                }
            }
            else if (property == "Priority")
            {
                e.Value = PriorityLabel(value);
                e.FormattingApplied = true;
                // Only Critical and High are highlighted; Normal, Low and unknown codes keep the
                // default style.
                if (!_grid.Rows[e.RowIndex].Selected
                    && (string.Equals(value, "Critical", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(value, "High", StringComparison.OrdinalIgnoreCase)))
                {
                    e.CellStyle.ForeColor = Color.FromArgb(177, 46, 46);
                    e.CellStyle.Font = GridCellEmphasisFont;
                }
            }
            else if (property == "ModifiedDate" && topic != null)
            {
                // Shows the modification time only when WasUpdated says the topic changed after
                // creation; otherwise it shows the creation time with a "Créé" prefix. Either time
                // is converted to local time and split over two lines, day/month/two-digit year
                // and then hour:minute, so an updated topic reads "↻ " followed by those two
                // lines.
                bool updated = BcfTopicFacts.WasUpdated(topic);
                DateTime displayed = updated ? topic.ModifiedDate : topic.CreationDate;
                e.Value = (updated ? "↻ " : "Créé ") + displayed.ToLocalTime().ToString("dd/MM/yy\nHH:mm");
                e.FormattingApplied = true;
                if (!_grid.Rows[e.RowIndex].Selected)
                {
                    e.CellStyle.ForeColor = updated ? LanrilorOrange : LanrilorMuted;
                    e.CellStyle.Font = GridCellEmphasisFont;
                }
            }
        }

        /// <summary>
        /// Styles the editor controls and fills the fixed choice lists, so the lists have items for
        /// a loaded topic's values to match.
        /// </summary>
        private void ConfigureEditors()
        {
            // Type, status and priority accept only listed items. Each OptionItem holds a stored
            // code and its French label, and the status and priority codes are the same strings
            // that FormatGridCell compares against.
            _type.DropDownStyle = ComboBoxStyle.DropDownList;
            _type.Items.AddRange(new object[] { new OptionItem("Clash", "Collision"), new OptionItem("Issue", "Problème"), new OptionItem("Request", "Demande"), new OptionItem("Information", "Information") });
            _status.DropDownStyle = ComboBoxStyle.DropDownList;
            _status.Items.AddRange(new object[] { new OptionItem("Active", "Ouvert"), new OptionItem("InProgress", "En cours"), new OptionItem("Resolved", "Résolu"), new OptionItem("Closed", "Fermé") });
            _priority.DropDownStyle = ComboBoxStyle.DropDownList;
            _priority.Items.AddRange(new object[] { new OptionItem("Critical", "Critique"), new OptionItem("High", "Haute"), new OptionItem("Normal", "Normale"), new OptionItem("Low", "Basse") });
            foreach (ComboBox choice in new[] { _type, _status, _priority, _zone, _company, _lot })
            {
                choice.FlatStyle = FlatStyle.Standard;
                choice.Font = new Font("Segoe UI", 9f);
                choice.BackColor = Color.White;
                choice.ForeColor = LanrilorInk;
                // With IntegralHeight off, the drop-down list is sized freely, showing up to 16
                // items.
                choice.IntegralHeight = false;
                choice.MaxDropDownItems = 16;
                // Hauteur minimale explicite pour une sélection lisible.
                choice.MinimumSize = new Size(0, 30);
            }
            // Zone, company and lot switch back to editable text, so a value outside the list can
            // be typed; suggestions come from the items already in each list.
            _zone.DropDownStyle = ComboBoxStyle.DropDown;
            _zone.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _zone.AutoCompleteSource = AutoCompleteSource.ListItems;
            _company.DropDownStyle = ComboBoxStyle.DropDown;
            _company.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _company.AutoCompleteSource = AutoCompleteSource.ListItems;
            _lot.DropDownStyle = ComboBoxStyle.DropDown;
            _lot.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _lot.AutoCompleteSource = AutoCompleteSource.ListItems;
            foreach (TextBox box in new[] { _search, _title, _assignedTo, _stage, _labels, _description, _decision, _proposedSolution, _newComment })
            {
                box.BorderStyle = BorderStyle.FixedSingle;
                box.Font = new Font("Segoe UI", 9f);
                box.BackColor = Color.White;
                box.ForeColor = LanrilorInk;
            }
            // The check box lets a topic be left without a due date: an unchecked picker carries
            // no deadline.
            _dueDate.ShowCheckBox = true;
            _dueDate.Format = DateTimePickerFormat.Short;
            // The free-text fields are multiline and have minimum heights, so long text stays
            // readable inside the scrolling form.
            _description.Multiline = true;
            _description.ScrollBars = ScrollBars.Vertical;
            _description.MinimumSize = new Size(0, 96);
            _decision.Multiline = true;
            _decision.ScrollBars = ScrollBars.Vertical;
            _decision.MinimumSize = new Size(0, 82);
            _proposedSolution.Multiline = true;
            _proposedSolution.ScrollBars = ScrollBars.Vertical;
            _proposedSolution.MinimumSize = new Size(0, 96);
            _newComment.Multiline = true;
            _newComment.MinimumSize = new Size(0, 58);
            _comments.IntegralHeight = false;
            _comments.HorizontalScrollbar = true;
            _comments.BorderStyle = BorderStyle.None;
            _comments.BackColor = Color.FromArgb(248, 250, 250);
            _viewSelector.DropDownStyle = ComboBoxStyle.DropDownList;
            _viewSelector.FlatStyle = FlatStyle.Flat;
            _viewSelector.Font = new Font("Segoe UI Semibold", 8.5f);
            _viewSelector.Width = 250;
            _snapshot.SizeMode = PictureBoxSizeMode.Zoom;
            _snapshot.BackColor = Color.FromArgb(27, 34, 35);
            _snapshot.MinimumSize = new Size(300, 210);
            _auditTrail.AutoSize = true;
            _auditTrail.ForeColor = LanrilorMuted;
            _auditTrail.Font = new Font("Segoe UI", 8.5f);
            _auditTrail.Padding = new Padding(0, 7, 0, 7);
            _includeInReport.ForeColor = LanrilorInk;
            _includeInReport.Padding = new Padding(0, 4, 0, 4);
            _tooltips.SetToolTip(_includeInReport, "Coché : le sujet apparaît dans le compte rendu LANRILOR et dans le dossier de réunion. Décochez pour le conserver uniquement dans le registre BCF.");
            _tooltips.SetToolTip(_title, "Ce libellé est proposé automatiquement depuis la vue Navisworks. Modifiez-le uniquement si une précision est réellement utile.");
        }

        /// <summary>
        /// Builds the detail sheet as three stacked rows: a 96 px heading, a split area taking all
        /// remaining height, and an action bar sized to its wrapped buttons. It only lays out
        /// controls; the values in them are set by other methods.
        /// </summary>
        private Control BuildEditorPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = Padding.Empty, BackColor = LanrilorCanvas };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 96f));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            TableLayoutPanel heading = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(20, 10, 20, 9), BackColor = Color.White, Margin = Padding.Empty };
            // The heading gives 78% of its width to the title and meta lines and 22% to the fixed
            // sheet label on the right.
            heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 78f));
            heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22f));
            TableLayoutPanel titleStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
            titleStack.RowStyles.Add(new RowStyle(SizeType.Percent, 58f));
            titleStack.RowStyles.Add(new RowStyle(SizeType.Percent, 42f));
            _editorHeading.Text = "Sélectionnez un sujet";
            _editorHeading.Dock = DockStyle.Fill;
            _editorHeading.ForeColor = LanrilorInk;
            _editorHeading.Font = new Font("Segoe UI Semibold", 13f);
            // The heading is never cut with an ellipsis but the meta line below it is, so a long
            // meta text is shortened before the topic title ever is.
            _editorHeading.AutoEllipsis = false;
            _editorHeading.TextAlign = ContentAlignment.BottomLeft;
            titleStack.Controls.Add(_editorHeading, 0, 0);
            _editorMeta.Dock = DockStyle.Fill;
            _editorMeta.ForeColor = LanrilorMuted;
            _editorMeta.Font = new Font("Segoe UI", 8.5f);
            _editorMeta.AutoEllipsis = true;
            _editorMeta.TextAlign = ContentAlignment.TopLeft;
            titleStack.Controls.Add(_editorMeta, 0, 1);
            heading.Controls.Add(titleStack, 0, 0);
            heading.Controls.Add(new Label { Text = "FICHE DE COORDINATION", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = LanrilorOrange, Font = new Font("Segoe UI Semibold", 8f), AutoEllipsis = true }, 1, 0);
            panel.Controls.Add(heading, 0, 0);

            SplitContainer editorSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 1, BackColor = LanrilorLine };
            // The ratio between the two halves is reapplied every time the split area is resized.
            EditorBindings bindings = new EditorBindings { editorSplit = editorSplit, pane = this };
            editorSplit.SizeChanged += bindings.OnEditorSplitResize;
            editorSplit.Panel1.BackColor = Color.White;
            editorSplit.Panel2.BackColor = Color.White;
            Panel form = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
            // The fields table has a 174 px label column and a value column that takes the rest.
            // FixedSize keeps it at 16 auto-sized rows: rows 0 to 14 are filled below and row 15
            // is free, so adding fields means raising RowCount and the row-style loop together.
            TableLayoutPanel fields = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 16, AutoSize = true, Padding = new Padding(20, 14, 22, 22), BackColor = Color.White, GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 174f));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int row = 0; row < 16; row++)
            {
                fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            // Section labels span both columns so each heading runs across the whole row.
            Label qualification = SectionLabel("QUALIFICATION DU SUJET");
            fields.Controls.Add(qualification, 0, 0);
            fields.SetColumnSpan(qualification, 2);
            AddField(fields, 1, "Libellé automatique", _title);
            AddField(fields, 2, "Type", _type);
            AddField(fields, 3, "Statut", _status);
            AddField(fields, 4, "Priorité", _priority);
            AddField(fields, 5, "Zone / niveau", _zone);
            AddField(fields, 6, "Entreprise", _company);
            AddField(fields, 7, "Lot", _lot);
            AddField(fields, 8, "Échéance", _dueDate);
            AddField(fields, 9, "Diffusion", _includeInReport);
            AddField(fields, 10, "Étiquettes", _labels);
            AddField(fields, 11, "Traçabilité", _auditTrail);
            Label synthesis = SectionLabel("ANALYSE DE SYNTHÈSE");
            fields.Controls.Add(synthesis, 0, 12);
            fields.SetColumnSpan(synthesis, 2);
            AddField(fields, 13, "Constat", _description);
            AddField(fields, 14, "Solution proposée", _proposedSolution);
            form.Controls.Add(fields);
            editorSplit.Panel1.Controls.Add(form);

            // The right pane's rows are a 46 px title, a 142 px view toolbar, the snapshot,
            // another 46 px title, and the comments. The snapshot and the comments share the
            // remaining height 46 to 54.
            TableLayoutPanel rightPane = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16), BackColor = Color.White };
            rightPane.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            rightPane.RowStyles.Add(new RowStyle(SizeType.Absolute, 142f));
            rightPane.RowStyles.Add(new RowStyle(SizeType.Percent, 46f));
            rightPane.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            rightPane.RowStyles.Add(new RowStyle(SizeType.Percent, 54f));
            rightPane.Controls.Add(SectionLabel("POINTS DE VUE BCF"), 0, 0);
            // The toolbar's 38 px selector row, 92 px button row and 8 px of vertical padding come
            // to 138 px, which fits inside the 142 px row above. Its buttons wrap and scroll when
            // the pane is narrow.
            TableLayoutPanel viewToolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = new Padding(0, 4, 0, 4) };
            viewToolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
            viewToolbar.RowStyles.Add(new RowStyle(SizeType.Absolute, 92f));
            TableLayoutPanel selectorRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            selectorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
            selectorRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            selectorRow.Controls.Add(new Label { Text = "Vue affichée", Dock = DockStyle.Fill, ForeColor = LanrilorMuted, Font = new Font("Segoe UI Semibold", 8f), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            _viewSelector.Dock = DockStyle.Fill;
            _viewSelector.Margin = new Padding(0, 2, 0, 2);
            selectorRow.Controls.Add(_viewSelector, 1, 0);
            viewToolbar.Controls.Add(selectorRow, 0, 0);
            FlowLayoutPanel viewActions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoScroll = true, Margin = Padding.Empty, Padding = new Padding(0, 5, 0, 0) };
            _addViewButton = ActionButton("+ Ajouter une vue secondaire", AddSecondaryView, false, false);
            _importDocumentViewButton = ActionButton("+ Ajouter un document comme vue", ImportDocumentView, false, false);
            _tooltips.SetToolTip(_importDocumentViewButton, "PNG/JPEG ou une page PDF (20 Mio maximum). Illustration sans caméra, distincte d'une pièce jointe de commentaire.");
            _deleteViewButton = ActionButton("Supprimer la vue secondaire", DeleteSecondaryView, false, true);
            viewActions.Controls.Add(_addViewButton);
            viewActions.Controls.Add(_importDocumentViewButton);
            viewActions.Controls.Add(_deleteViewButton);
            viewToolbar.Controls.Add(viewActions, 0, 1);
            rightPane.Controls.Add(viewToolbar, 0, 1);
            _snapshot.Dock = DockStyle.Fill;
            _snapshot.Margin = new Padding(0, 4, 0, 12);
            rightPane.Controls.Add(_snapshot, 0, 2);
            rightPane.Controls.Add(SectionLabel("COMMENTAIRES"), 0, 3);
            // In the comments block, the list takes all spare height, followed by fixed rows: a 26
            // px author label, an 82 px input box and 88 px of buttons.
            TableLayoutPanel comments = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Margin = Padding.Empty };
            comments.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            comments.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            comments.RowStyles.Add(new RowStyle(SizeType.Absolute, 82f));
            comments.RowStyles.Add(new RowStyle(SizeType.Absolute, 88f));
            _comments.Dock = DockStyle.Fill;
            _comments.Margin = new Padding(0, 4, 0, 8);
            comments.Controls.Add(_comments, 0, 0);
            _commentAuthorLabel.Dock = DockStyle.Fill;
            _commentAuthorLabel.ForeColor = LanrilorMuted;
            _commentAuthorLabel.Font = new Font("Segoe UI Semibold", 8f);
            _commentAuthorLabel.TextAlign = ContentAlignment.BottomLeft;
            comments.Controls.Add(_commentAuthorLabel, 0, 1);
            _newComment.Dock = DockStyle.Fill;
            _newComment.Margin = new Padding(0, 4, 0, 6);
            comments.Controls.Add(_newComment, 0, 2);
            _addCommentButton = ActionButton("Ajouter le commentaire", AddComment, false, false);
            FlowLayoutPanel commentActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Margin = Padding.Empty };
            commentActions.Controls.Add(ActionButton("Joindre un fichier", AttachCommentFiles, false, false));
            commentActions.Controls.Add(ActionButton("Illustrer avec la vue", CaptureCommentIllustration, false, false));
            commentActions.Controls.Add(_addCommentButton);
            commentActions.Controls.Add(_commentFilesLabel);
            comments.Controls.Add(commentActions, 0, 3);
            ContextMenuStrip commentMenu = new ContextMenuStrip();
            ToolStripItem editComment = commentMenu.Items.Add("Modifier mon commentaire", null, EditOwnComment);
            ToolStripItem deleteComment = commentMenu.Items.Add("Supprimer mon commentaire", null, DeleteOwnComment);
            commentMenu.Items.Add("Ouvrir les pièces jointes", null, OpenCommentFiles);
            // Recomputed each time the menu opens. Edit and delete are enabled only for the
            // signed-in user's own comment with comment rights; opening attachments stays
            // available for any comment.
            bindings.editComment = editComment;
            bindings.deleteComment = deleteComment;
            commentMenu.Opening += bindings.OnCommentMenuOpening;
            _comments.ContextMenuStrip = commentMenu;
            // A ListBox does not select an item on right-click, so any mouse press first selects
            // the item under the pointer, and the menu then acts on that comment. Over empty space
            // IndexFromPoint returns -1 and the selection is left unchanged.
            _comments.MouseDown += (sender, args) => { int index = _comments.IndexFromPoint(args.Location); if (index >= 0) { _comments.SelectedIndex = index; } };
            _tooltips.SetToolTip(_comments, "Clic droit : pièces jointes, modification ou suppression de vos propres commentaires.");
            rightPane.Controls.Add(comments, 0, 4);
            editorSplit.Panel2.Controls.Add(rightPane);
            panel.Controls.Add(editorSplit, 0, 1);

            // The action bar grows and shrinks with its wrapped buttons, which the outer panel's
            // AutoSize third row relies on.
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true, Padding = new Padding(18, 8, 18, 8), BackColor = Color.White, Margin = Padding.Empty };
            // All buttons flow left to right in the order they are added: close, the hidden removal
            // button, locate, next, previous, decision, save and refresh capture.
            _deleteTopicButton = ActionButton("Clore le sujet", DeleteTopic, false, true);
            actions.Controls.Add(_deleteTopicButton);
            _permanentDeleteButton = ActionButton("Retirer du registre", PermanentlyDeleteTopics, false, true);
            // The removal button starts hidden; nothing in this method shows it.
            _permanentDeleteButton.Visible = false;
            actions.Controls.Add(_permanentDeleteButton);
            _locateTopicButton = ActionButton("Voir dans la maquette", GoToView, true, false);
            _tooltips.SetToolTip(_locateTopicButton, "Restaurer la caméra et sélectionner les objets du sujet dans Navisworks (Ctrl+Entrée)");
            actions.Controls.Add(_locateTopicButton);
            // Next and previous move through the open topics by +1 and -1 with MoveReview.
            _nextTopicButton = ActionButton("Suivant →", bindings.OnNextReview, false, false);
            _tooltips.SetToolTip(_nextTopicButton, "Passer au prochain sujet ouvert de la liste (Ctrl+→)");
            actions.Controls.Add(_nextTopicButton);
            _previousTopicButton = ActionButton("← Précédent", bindings.OnPreviousReview, false, false);
            _tooltips.SetToolTip(_previousTopicButton, "Revenir au sujet ouvert précédent de la liste (Ctrl+←)");
            actions.Controls.Add(_previousTopicButton);
            _decisionButton = ActionButton("Consigner une décision", EditDecision, false, false);
            actions.Controls.Add(_decisionButton);
            _saveTopicButton = ActionButton("Enregistrer", bindings.OnSaveTopic, false, false);
            _replaceCaptureButton = ActionButton("Actualiser capture/vue", ReplaceCapture, false, false);
            actions.Controls.Add(_saveTopicButton);
            actions.Controls.Add(_replaceCaptureButton);
            panel.Controls.Add(actions, 0, 2);
            return panel;
        }

        /// <summary>
        /// Creates a section heading for the editor tables. The 42 px minimum height, with 11 px of
        /// top and 7 px of bottom padding, keeps headings evenly spaced even though they are
        /// auto-sized.
        /// </summary>
        private static Label SectionLabel(string text)
        {
            return new Label { Text = text, Dock = DockStyle.Fill, ForeColor = LanrilorInk, Font = new Font("Segoe UI Semibold", 8f), TextAlign = ContentAlignment.MiddleLeft, AutoSize = true, MinimumSize = new Size(0, 42), Padding = new Padding(0, 11, 0, 7), Margin = Padding.Empty };
        }
    }
}
