/*
 * Builds the pane's loading window, branded header, issue list panel and grid, and runs a manual
 * sync with the portal. EnsureBusyWindow creates one loading window on demand and fills it through
 * BuildBusyOverlay, which sets up the shared _busyTitle, _busyDetail and _busyProgress fields.
 * BeginBusy, UpdateBusy and EndBusy then show, update and hide that same window, pumping messages
 * with Application.DoEvents so its text repaints while long work runs on the UI thread. The header
 * and list builders set up shared control fields and place them in TableLayoutPanels.
 * SynchronizeNow saves the current issue, may queue the store file for upload, flushes the queue,
 * then refreshes plans and starts a pull.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using Color = System.Drawing.Color;
using DataGridViewCellStyle = System.Windows.Forms.DataGridViewCellStyle;
using DataGridViewButtonCell = System.Windows.Forms.DataGridViewButtonCell;
using DataGridViewCheckBoxCell = System.Windows.Forms.DataGridViewCheckBoxCell;
using DataGridViewColumn = System.Windows.Forms.DataGridViewColumn;
using DataGridViewComboBoxCell = System.Windows.Forms.DataGridViewComboBoxCell;
using DataGridViewRow = System.Windows.Forms.DataGridViewRow;
using DataGridViewTextBoxCell = System.Windows.Forms.DataGridViewTextBoxCell;
using DataGridViewTriState = System.Windows.Forms.DataGridViewTriState;
using FlatStyle = System.Windows.Forms.FlatStyle;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Padding = System.Windows.Forms.Padding;
using Panel = System.Windows.Forms.Panel;
using PictureBox = System.Windows.Forms.PictureBox;
using PictureBoxSizeMode = System.Windows.Forms.PictureBoxSizeMode;
using Size = System.Drawing.Size;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using TextBox = System.Windows.Forms.TextBox;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane
    {
        /// <summary>
        /// Sets up the shared busy controls and nests them inside a white card. A 3x3 outer table
        /// frames the card in its centre cell (1,1), with fixed 28px side columns and 20px top and
        /// bottom rows, so the margins stay the same at any window size. The returned control is
        /// always the _busyOverlay field itself, so every caller gets the same instance.
        /// </summary>
        private Control BuildBusyOverlay()
        {
            // The overlay starts hidden. EnsureBusyWindow makes it visible once it has been added
            // to the loading window.
            _busyOverlay.Dock = DockStyle.Fill; _busyOverlay.BackColor = Color.FromArgb(244, 247, 247); _busyOverlay.Visible = false;
            var card = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, BackColor = LanrilorCanvas, Margin = Padding.Empty, Padding = Padding.Empty };
            card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28f)); card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); card.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 28f));
            card.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f)); card.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); card.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));

            var inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.White, Padding = new Padding(28, 20, 28, 18), Margin = Padding.Empty };
            // The rows are a 44px title, a detail area that takes the rest of the height, a 24px
            // caption and a 12px progress strip.
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f)); inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f)); inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 12f));
            _busyTitle.Dock = DockStyle.Fill; _busyTitle.Text = "Ouverture de la session BCF"; _busyTitle.Font = new Font("Segoe UI Semibold", 15f); _busyTitle.ForeColor = LanrilorInk; _busyTitle.TextAlign = ContentAlignment.MiddleLeft;
            _busyDetail.Dock = DockStyle.Fill; _busyDetail.Text = "Préparation du registre…"; _busyDetail.Font = new Font("Segoe UI", 9.5f); _busyDetail.ForeColor = LanrilorMuted; _busyDetail.TextAlign = ContentAlignment.TopLeft;
            var beat = new Label { Dock = DockStyle.Fill, Text = "LE RYTHME SE CHARGE", Font = new Font("Segoe UI Semibold", 8f), ForeColor = LanrilorOrange, TextAlign = ContentAlignment.MiddleLeft };
            // Marquee style makes the bar show work without a known amount. No Value is ever set,
            // and it redraws every 24 ms.
            _busyProgress.Dock = DockStyle.Fill; _busyProgress.Style = ProgressBarStyle.Marquee; _busyProgress.MarqueeAnimationSpeed = 24; _busyProgress.ForeColor = LanrilorOrange;
            inner.Controls.Add(_busyTitle, 0, 0); inner.Controls.Add(_busyDetail, 0, 1); inner.Controls.Add(beat, 0, 2); inner.Controls.Add(_busyProgress, 0, 3);
            card.Controls.Add(inner, 1, 1); _busyOverlay.Controls.Add(card);
            return _busyOverlay;
        }

        /// <summary>
        /// Sets the title and detail on the loading window, creating the window first if needed.
        /// Calling it again while the window is up only changes the text and activates the same
        /// window again.
        /// </summary>
        private void BeginBusy(string title, string detail)
        {
            EnsureBusyWindow();
            _busyTitle.Text = title;
            _busyDetail.Text = detail;
            UseWaitCursor = true;

            var owner = FindForm();
            if (!_busyWindow.Visible)
            {
                // Showing the window with the pane's form as owner keeps it above that form. With
                // no form found, it opens unowned.
                if (owner != null) _busyWindow.Show(owner);
                else _busyWindow.Show();
            }

            _busyWindow.BringToFront();
            _busyWindow.Activate();
            _busyWindow.Refresh();
            // DoEvents lets the window and its new text paint before the caller goes on with
            // blocking work. It also handles queued input, so other handlers of the pane can run
            // here.
            Application.DoEvents();
        }

        /// <summary>
        /// Creates the loading window only the first time, or again after it has been disposed. A
        /// window that is merely hidden is reused as it is.
        /// </summary>
        private void EnsureBusyWindow()
        {
            if (_busyWindow != null && !_busyWindow.IsDisposed) return;

            // FixedDialog with ControlBox false gives no close button and no resizing. The window
            // therefore goes away only through EndBusy, which hides it so it can be reused.
            _busyWindow = new Form
            {
                Text = "BCF MANAGER — CHARGEMENT",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(620, 230),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                ControlBox = false,
                ShowInTaskbar = false,
                BackColor = LanrilorCanvas,
                AutoScaleMode = AutoScaleMode.Dpi,
                AutoScaleDimensions = new SizeF(96f, 96f),
                UseWaitCursor = true
            };
            // The overlay is built hidden, so it must be made visible here or the window would
            // show only its canvas colour.
            var overlay = BuildBusyOverlay();
            overlay.Visible = true;
            _busyWindow.Controls.Add(overlay);
            // Sizing waits for Shown, after the form has a handle and DPI scaling has been
            // applied. Shown fires once per form, so this runs once for each window instance. It
            // passes the 620x230 design size, a smaller 520x210 size and 20.
            _busyWindow.Shown += delegate
            {
                ResponsiveDialogLayout.FitToWorkingArea(_busyWindow, new Size(620, 230), new Size(520, 210), 20);
            };
        }

        /// <summary>
        /// Does nothing unless the window exists and is visible. Progress messages sent outside a
        /// BeginBusy/EndBusy pair are dropped instead of reopening the window.
        /// </summary>
        private void UpdateBusy(string detail)
        {
            if (_busyWindow == null || _busyWindow.IsDisposed || !_busyWindow.Visible) return;

            _busyDetail.Text = detail;
            // Refresh repaints the label and then the window right away. DoEvents then clears any
            // messages still waiting.
            _busyDetail.Refresh();
            _busyWindow.Refresh();
            Application.DoEvents();
        }

        /// <summary>
        /// Hides the window rather than closing it, so the next BeginBusy shows the same instance.
        /// It also works when no window was ever created, and it always restores the normal cursor.
        /// </summary>
        private void EndBusy()
        {
            if (_busyWindow != null && !_busyWindow.IsDisposed)
                _busyWindow.Hide();
            UseWaitCursor = false;
        }

        private Control BuildBrandHeader()
        {
            // Seven columns: a 92px image, a 190px title, an empty stretching column 2, an
            // auto-sized caption, a 230px user box, an empty 12px gap and a 360px project label.
            // Only column 2 absorbs width changes. The fixed columns plus padding take 920px plus
            // the caption width, so a narrower header squeezes the others.
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = LanrilorInk, ColumnCount = 7, RowCount = 1, Padding = new Padding(18, 8, 18, 8), Margin = Padding.Empty, ColumnStyles = { new ColumnStyle(SizeType.Absolute, 92f), new ColumnStyle(SizeType.Absolute, 190f), new ColumnStyle(SizeType.Percent, 100f), new ColumnStyle(SizeType.AutoSize), new ColumnStyle(SizeType.Absolute, 230f), new ColumnStyle(SizeType.Absolute, 12f), new ColumnStyle(SizeType.Absolute, 360f) } };

            _brandMark.Dock = DockStyle.Fill;
            _brandMark.SizeMode = PictureBoxSizeMode.Zoom;
            _brandMark.BackColor = LanrilorInk;
            _brandMark.Margin = new Padding(0, 0, 14, 0);
            // LoadBrandImage returns null when the logo is missing or unreadable, and the
            // PictureBox then stays empty.
            _brandMark.Image = LoadBrandImage();

            var logo = new Label
            {
                Text = "BCF MANAGER",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 12f),
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = Padding.Empty
            };

            var userLabel = new Label
            {
                Text = "INTERVENANT",
                AutoSize = true,
                Anchor = AnchorStyles.Right,
                ForeColor = Color.FromArgb(177, 205, 208),
                Font = new Font("Segoe UI Semibold", 7.5f),
                TextAlign = ContentAlignment.MiddleRight,
                Margin = new Padding(12, 0, 8, 0)
            };

            header.Controls.Add(_brandMark, 0, 0);
            header.Controls.Add(logo, 1, 0);
            header.Controls.Add(userLabel, 3, 0);
            _currentUser.Dock = DockStyle.Fill;
            _currentUser.BorderStyle = BorderStyle.FixedSingle;
            _currentUser.Font = new Font("Segoe UI Semibold", 9f);
            _currentUser.Margin = new Padding(0, 10, 0, 10);
            // Read-only with no tab stop, the user box only displays the identity and is skipped
            // by keyboard focus.
            _currentUser.ReadOnly = true;
            _currentUser.TabStop = false;
            _currentUser.BackColor = Color.White;
            header.Controls.Add(_currentUser, 4, 0);

            _projectLabel.Dock = DockStyle.Fill;
            _projectLabel.ForeColor = Color.White;
            _projectLabel.Font = new Font("Segoe UI Semibold", 9f);
            _projectLabel.TextAlign = ContentAlignment.MiddleRight;
            // With AutoSize off and AutoEllipsis on, a long project name is cut off with an
            // ellipsis inside its 360px column instead of widening the header.
            _projectLabel.AutoEllipsis = true;
            _projectLabel.AutoSize = false;
            _projectLabel.Padding = Padding.Empty;
            _projectLabel.Margin = Padding.Empty;
            header.Controls.Add(_projectLabel, 6, 0);
            return header;
        }

        private Control BuildListPanel()
        {
            // Five rows: a 36px heading, a 44px search box, the auto-sized filter block, the
            // auto-sized hint, and the grid, which takes whatever height is left.
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1, Padding = new Padding(14), BackColor = Color.White,
                RowStyles = { new RowStyle(SizeType.Absolute, 36f), new RowStyle(SizeType.Absolute, 44f), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.Percent, 100f) } };

            var heading = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            heading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            heading.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            heading.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            heading.Controls.Add(new Label { Text = "REGISTRE DES SUJETS", Dock = DockStyle.Fill, ForeColor = LanrilorInk, Font = new Font("Segoe UI Semibold", 11f), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            _listCountLabel.AutoSize = true;
            _listCountLabel.ForeColor = LanrilorMuted;
            _listCountLabel.TextAlign = ContentAlignment.MiddleRight;
            _listCountLabel.Padding = new Padding(8, 8, 0, 0);
            heading.Controls.Add(_listCountLabel, 1, 0);
            _bulkEditListButton.Text = "Appliquer un champ";
            _bulkEditListButton.AutoSize = true;
            _bulkEditListButton.FlatStyle = FlatStyle.Flat;
            _bulkEditListButton.FlatAppearance.BorderColor = LanrilorOrange;
            _bulkEditListButton.BackColor = Color.White;
            _bulkEditListButton.ForeColor = LanrilorInk;
            _bulkEditListButton.Font = new Font("Segoe UI Semibold", 8f);
            _bulkEditListButton.Padding = new Padding(8, 2, 8, 2);
            _bulkEditListButton.Margin = new Padding(10, 2, 0, 2);
            // The button starts hidden. It shares the EditSelectedTopics handler with the grid's
            // context menu item.
            _bulkEditListButton.Visible = false;
            _bulkEditListButton.Click += EditSelectedTopics;
            _tooltips.SetToolTip(_bulkEditListButton, "Appliquer une zone, une entreprise, un lot, un statut, une priorité ou une échéance à tous les sujets sélectionnés");
            heading.Controls.Add(_bulkEditListButton, 2, 0);
            panel.Controls.Add(heading, 0, 0);

            _search.Dock = DockStyle.Fill;
            _search.BorderStyle = BorderStyle.FixedSingle;
            _search.Font = new Font("Segoe UI", 10f);
            _search.Margin = new Padding(0, 4, 0, 8);
            _search.AccessibleName = "Rechercher un sujet";
            _search.AccessibleDescription = "Rechercher dans tous les champs du registre";
            _tooltips.SetToolTip(_search, "Rechercher par titre, zone, lot, entreprise, statut ou auteur");
            panel.Controls.Add(_search, 0, 1);

            // Two equal columns and six auto-sized rows. Rows 0–3 hold the eight filter pairs, row
            // 4 the refresh button and row 5 the plan count, and the last two span both columns.
            var filters = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 6, Margin = Padding.Empty };
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            filters.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            filters.RowStyles.Add(new RowStyle(SizeType.AutoSize)); filters.RowStyles.Add(new RowStyle(SizeType.AutoSize)); filters.RowStyles.Add(new RowStyle(SizeType.AutoSize)); filters.RowStyles.Add(new RowStyle(SizeType.AutoSize)); filters.RowStyles.Add(new RowStyle(SizeType.AutoSize)); filters.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            filters.Controls.Add(BuildFilterCell("ZONE", _filterZone), 0, 0);
            filters.Controls.Add(BuildFilterCell("LOT", _filterLot), 1, 0);
            filters.Controls.Add(BuildFilterCell("ENTREPRISE", _filterCompany), 0, 1);
            filters.Controls.Add(BuildFilterCell("STATUT", _filterStatus), 1, 1);
            filters.Controls.Add(BuildFilterCell("PRIORITÉ", _filterPriority), 0, 2);
            filters.Controls.Add(BuildFilterCell("REPÉRAGE PLAN", _filterPlan), 1, 2);
            filters.Controls.Add(BuildFilterCell("COMMENTAIRES", _filterComments), 0, 3);
            filters.Controls.Add(BuildFilterCell("MISE À JOUR", _filterUpdated), 1, 3);
            // The fixed 20px top row is left empty so the button sits at the same height as the
            // filter controls, matching the 20px minimum caption height in BuildFilterCell.
            var refreshSection = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 8, 4) };
            refreshSection.RowStyles.Add(new RowStyle(SizeType.Absolute, 20f));
            refreshSection.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _refreshPlanLocationsButton.Text = "Actualiser les repérages";
            _refreshPlanLocationsButton.Dock = DockStyle.Top;
            _refreshPlanLocationsButton.Height = 30;
            _refreshPlanLocationsButton.Margin = Padding.Empty;
            _refreshPlanLocationsButton.FlatStyle = FlatStyle.Flat;
            _refreshPlanLocationsButton.FlatAppearance.BorderColor = LanrilorLine;
            _refreshPlanLocationsButton.BackColor = Color.White;
            _refreshPlanLocationsButton.ForeColor = LanrilorInk;
            _refreshPlanLocationsButton.Font = new Font("Segoe UI Semibold", 8f);
            _refreshPlanLocationsButton.Enabled = false;
            _refreshPlanLocationsButton.AccessibleDescription = "Vérifier les plans et leur calage sur ARDENA sans modifier les sujets BCF";
            _tooltips.SetToolTip(_refreshPlanLocationsButton, "Relire les plans de cette affaire et vérifier les points. Aucun PDF n'est téléchargé et aucun sujet n'est modifié.");
            // The handler is an async lambda. Any exception from RefreshPlanCatalogAsync is raised
            // on the UI context, not here.
            _refreshPlanLocationsButton.Click += async (_, __) => await RefreshPlanCatalogAsync(true);
            refreshSection.Controls.Add(_refreshPlanLocationsButton, 0, 1);
            filters.Controls.Add(refreshSection, 0, 4);
            filters.SetColumnSpan(refreshSection, 2);
            _planCountLabel.AutoSize = true;
            _planCountLabel.Dock = DockStyle.Top;
            _planCountLabel.ForeColor = LanrilorMuted;
            _planCountLabel.Font = new Font("Segoe UI", 8f);
            _planCountLabel.Padding = new Padding(0, 4, 0, 4);
            _planCountLabel.Margin = Padding.Empty;
            _planCountLabel.AccessibleName = "Bilan du repérage des sujets affichés";
            filters.Controls.Add(_planCountLabel, 0, 5);
            filters.SetColumnSpan(_planCountLabel, 2);
            panel.Controls.Add(filters, 0, 2);

            var hint = new Label { Text = "Ctrl ou Maj + clic pour sélectionner plusieurs sujets — Ctrl+M pour appliquer une valeur commune.", AutoSize = true, ForeColor = LanrilorMuted, Font = new Font("Segoe UI", 7.5f), Padding = new Padding(0, 5, 0, 7), Margin = Padding.Empty };
            panel.Controls.Add(hint, 0, 3);
            panel.Controls.Add(_grid, 0, 4);
            return panel;
        }

        /// <summary>
        /// Puts a small caption above the given filter control and sets Dock and a 30px minimum
        /// height on that control. A control can have only one parent, so each filter instance
        /// should go through here once.
        /// </summary>
        private static Control BuildFilterCell(string label, LanrilorCheckedFilter combo)
        {
            var group = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 0, 8, 4), RowStyles = { new RowStyle(SizeType.AutoSize), new RowStyle(SizeType.AutoSize) } };
            group.Controls.Add(new Label { Text = label, Dock = DockStyle.Top, AutoSize = true, MinimumSize = new Size(0, 20), Padding = new Padding(0, 2, 0, 3), ForeColor = LanrilorMuted, Font = new Font("Segoe UI Semibold", 7.5f), TextAlign = ContentAlignment.BottomLeft }, 0, 0);
            combo.Dock = DockStyle.Top;
            combo.MinimumSize = new Size(0, 30);
            group.Controls.Add(combo, 0, 1);
            return group;
        }

        private static Image LoadBrandImage()
        {
            // Looks for Assets/lanrilor-report-cover-logo.png next to the plugin assembly. Any
            // missing file or load error gives null, so the header still builds without a logo.
            try
            {
                // Le logo est déployé avec les DLL Navisworks.
                var path = Path.Combine(Path.GetDirectoryName(typeof(BcfPane).Assembly.Location) ?? string.Empty, "Assets", "lanrilor-report-cover-logo.png");
                if (!File.Exists(path)) return null;
                // Image.FromFile keeps the file locked while the image is alive. Copying into a
                // new Bitmap and disposing the source releases the file.
                using (var source = Image.FromFile(path))
                {
                    // Detach the bitmap from the stream/file before the file is closed.
                    return new Bitmap(source);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Styles the grid and adds its fixed columns. AutoGenerateColumns is off, so only the
        /// columns added here appear.
        /// </summary>
        private void ConfigureGrid()
        {
            _grid.Dock = DockStyle.Fill;
            _grid.BackgroundColor = Color.White; _grid.BorderStyle = BorderStyle.None; _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; _grid.GridColor = LanrilorLine;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.AutoGenerateColumns = false;
            // MultiSelect with FullRowSelect lets Ctrl or Shift+click pick whole rows.
            // GetSelectedTopics and the bulk-edit actions rely on this selection.
            _grid.MultiSelect = true;
            _grid.ReadOnly = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowHeadersVisible = false;
            _grid.RowTemplate.Height = 42;
            // Rows start at 42px but grow to fit wrapped text, because cells wrap and rows
            // auto-size over all cells except headers.
            _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
            _grid.EnableHeadersVisualStyles = false; _grid.ColumnHeadersHeight = 38; _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(235, 241, 241); _grid.ColumnHeadersDefaultCellStyle.ForeColor = LanrilorInk; _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI Semibold", 8.5f); _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(235, 241, 241);
            _grid.DefaultCellStyle.BackColor = Color.White; _grid.DefaultCellStyle.ForeColor = Color.FromArgb(35, 48, 50); _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(217, 235, 236); _grid.DefaultCellStyle.SelectionForeColor = LanrilorInk; _grid.DefaultCellStyle.Font = new Font("Segoe UI", 8.5f); _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True; _grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(240, 246, 246);

            AddGridColumn("Index", "N°", 50, false);
            AddGridColumn("Title", "Sujet", 140, false);
            var planColumn = AddGridColumn("PlanStatus", "Repérage plan", 120, false);
            // Clearing DataPropertyName stops the grid from binding this column to a data member
            // by name, and ReadOnly stops users editing it.
            planColumn.DataPropertyName = string.Empty;
            planColumn.ReadOnly = true;
            planColumn.ToolTipText = "Repéré : point sur le plan calé du même niveau. À repérer : sans point. À vérifier : plan ou point non confirmé. Survolez l'état pour le détail.";
            AddGridColumn("Zone", "Zone", 130, false);
            AddGridColumn("Lot", "Lot", 78, false);
            AddGridColumn("Company", "Entreprise", 170, false);
            AddGridColumn("Priority", "Priorité", 86, false);
            AddGridColumn("Status", "Statut", 96, false);
            var commentColumn = AddGridColumn("CommentCount", "Commentaires", 82, false);
            // The comment count is handled the same way: it is not bound by name and cannot be
            // edited.
            commentColumn.DataPropertyName = string.Empty;
            commentColumn.ReadOnly = true;
            AddGridColumn("ModifiedDate", "↻ Mise à jour", 118, false);

            var selectionMenu = new ContextMenuStrip { Font = new Font("Segoe UI", 9f) };
            selectionMenu.Items.Add("Appliquer une valeur aux sujets sélectionnés…", null, EditSelectedTopics);
            // Checked each time the menu opens, so the item follows the current selection and
            // access. It is enabled only when portal access allows editing topics and at least two
            // topics are selected. For example, right-clicking with one row selected shows it
            // greyed out.
            selectionMenu.Opening += delegate
            {
                bool allowed = CurrentPortalAccess != null && CurrentPortalAccess.CanEditTopics;
                selectionMenu.Items[0].Enabled = allowed && GetSelectedTopics().Count >= 2;
            };
            _grid.ContextMenuStrip = selectionMenu;
        }

        /// <summary>
        /// Runs as async void from UI actions, so the catch below is where its failures end up.
        /// They are logged, shown in the status line with a note that local topics are kept, and
        /// the sync state is set to Error.
        /// </summary>
        private async void SynchronizeNow()
        {
            if (_workspace == null) { SetStatus("Ouvrez d’abord la session BCF partagée de l’affaire."); return; }
            try
            {
                SetSyncState(SyncVisualState.Working);
                // The portal identity is refreshed before CurrentPortalAccess is read, so the
                // access check uses fresh data. A missing access counts as a failure.
                await EnsureFreshPortalIdentityAsync();
                var access = CurrentPortalAccess; if (access == null) throw new InvalidOperationException("Cette affaire ne fait pas partie de vos accès ARDENA.");
                // Saves the issue being edited before anything is saved, queued or pulled, so its
                // latest changes are included.
                SaveCurrentTopic(false);
                // Before portal sync is ready, it only saves the workspace locally and starts a
                // pull, and nothing is queued for upload.
                if (!_portalSyncReady) { _workspace.Save(); BeginPortalPull(); return; }
                // The store file is queued only when a store and repository exist and the role can
                // edit topics. A role equal to company_contributor, ignoring case, is never
                // queued, but such users still flush and pull.
                if (_store != null && _repository != null && access.CanEditTopics && !string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase)) _portalSync.EnqueueFromStoreFile(_portalIdentity, access, _workspace.Info, _repository.StorePath, _repository.AssetsPath);
                // FlushAsync is awaited so queued changes are sent before the pull begins.
                // RefreshPlanCatalogAsync is not awaited, so the plan refresh runs alongside that
                // pull.
                await _portalSync.FlushAsync(); RefreshPlanCatalogAsync(true); BeginPortalPull();
            }
            catch (Exception ex) { PluginLog.Write("La synchronisation manuelle n'a pas pu démarrer.", ex); SetStatus("Synchronisation impossible — " + ex.Message + " Les sujets locaux sont conservés."); SetSyncState(SyncVisualState.Error); }
        }
    }
}
