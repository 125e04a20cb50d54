/*
 * Two Windows Forms dialogs. The first dialog builds a list of linked source models from the
 * document's root items, opening any `.nwd` container that has children, and shows each one
 * checked and tagged as already published or new. Its export runs three stages in order: FBX
 * export of the checked models, conversion of each FBX to GLB with a copy into a fresh local
 * folder, and the injected publish delegate. Cancellation works by setting a volatile flag. The
 * exporter polls the flag through lambdas, and `EnsureNotCancelled` turns it into an
 * `OperationCanceledException`. Percentages found in status messages drive the progress bar. The
 * second dialog summarises an NWD file and returns a trimmed revision label after OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Color = System.Drawing.Color;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class LinkedIfcExportDialog : Form
    {
        /// <summary>
        /// Flattened list of linked sources. The checklist items are added in this same order, so
        /// checked index i always refers to `_roots[i]`, and `RunExport` relies on that mapping.
        /// </summary>
        private readonly List<ModelItem> _roots;
        /// <summary>
        /// Publish step supplied by the caller. It receives the GLB paths, the labels in the same
        /// order and a progress callback, and its task is awaited.
        /// </summary>
        private readonly Func<IList<string>, IList<string>, Action<string>, Task> _publish;
        private readonly CheckedListBox _files = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, HorizontalScrollbar = true };
        private readonly Button _export = new Button { Text = "Publier les fichiers cochés", AutoSize = true };
        private readonly Button _cancel = new Button { Text = "Annuler", AutoSize = true, Enabled = false };
        private readonly Label _status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true };
        private readonly Label _selectionSummary = new Label { AutoSize = true };
        private readonly Label _elapsed = new Label { AutoSize = true, TextAlign = System.Drawing.ContentAlignment.MiddleRight };
        private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Fill, Height = 8 };
        /// <summary>
        /// A `System.Windows.Forms` timer, so it ticks on the UI thread once a second to refresh
        /// the elapsed label. It is disposed when the form closes.
        /// </summary>
        private readonly Timer _elapsedTimer = new Timer { Interval = 1000 };
        private DateTime _startedAt;
        /// <summary>
        /// True only between the start of `RunExport` and its `finally`. It gates cancellation,
        /// closing, the marquee fallback and the elapsed text.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Volatile so that any thread polling the flag through the lambdas given to the exporter
        /// sees the latest write.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// Reset at the start of every run and set only after the publish delegate has completed.
        /// </summary>
        public bool PublicationSucceeded { get; private set; }

        public LinkedIfcExportDialog(Document document, System.Collections.Generic.IEnumerable<string> publishedModels, Func<IList<string>, IList<string>, Action<string>, Task> publish)
        {
            if (document == null) throw new ArgumentNullException("document");
            _publish = publish ?? throw new ArgumentNullException("publish");
            // Each root item is expanded by `LinkedSources`, so a combined `.nwd` is replaced by
            // the models it contains.
            _roots = document.Models.RootItems.Cast<ModelItem>().SelectMany(LinkedSources).ToList();
            Text = "LANRILOR — Publier les maquettes";
            Size = new System.Drawing.Size(860, 550);
            MinimumSize = new System.Drawing.Size(640, 400);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = System.Drawing.Color.White;
            Font = new System.Drawing.Font("Segoe UI", 9F);
            // Published names are matched against display names case-insensitively. A null
            // sequence is treated as empty.
            var publishedNames = new System.Collections.Generic.HashSet<string>(publishedModels ?? System.Linq.Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var header = new Panel { Dock = DockStyle.Top, Height = 112, Padding = new Padding(18, 14, 18, 10), BackColor = System.Drawing.Color.FromArgb(247, 246, 242) };
            var intro = new Label { Dock = DockStyle.Fill, Text = "PUBLIER LES MAQUETTES SUR LE SITE\r\n\r\nCochez les fichiers à diffuser. Une maquette déjà publiée sera mise à jour ; une maquette non cochée restera disponible sur le site.", ForeColor = System.Drawing.Color.FromArgb(13, 73, 77), Font = new System.Drawing.Font("Segoe UI Semibold", 10F), AutoEllipsis = true };
            header.Controls.Add(intro);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 6), BackColor = System.Drawing.Color.White };
            StyleButton(_export, primary: true);
            StyleButton(_cancel, primary: false);
            buttons.Controls.Add(_export);
            buttons.Controls.Add(_cancel);
            var selectAll = new Button { Text = "Tout cocher", AutoSize = true };
            // `SetItemChecked` raises `ItemCheck`, so the selection summary follows these bulk
            // changes too.
            selectAll.Click += (_, __) => { for (int i = 0; i < _files.Items.Count; i++) _files.SetItemChecked(i, true); };
            StyleButton(selectAll, false); buttons.Controls.Add(selectAll);
            var selectNone = new Button { Text = "Tout décocher", AutoSize = true };
            selectNone.Click += (_, __) => { for (int i = 0; i < _files.Items.Count; i++) _files.SetItemChecked(i, false); };
            StyleButton(selectNone, false); buttons.Controls.Add(selectNone);
            // Every model starts checked. The suffix shows whether its display name is already in
            // the published set.
            foreach (var root in _roots)
            {
                string name = root.DisplayName ?? "Maquette liée";
                _files.Items.Add(new ModelChoice(name, publishedNames.Contains(name)), true);
            }
            _files.BorderStyle = BorderStyle.None;
            _files.Font = new System.Drawing.Font("Segoe UI", 9F);
            _files.Padding = new Padding(10);
            // `ItemCheck` fires before the check state changes, so the summary is deferred with
            // `BeginInvoke` to count the new state.
            _files.ItemCheck += (_, __) => BeginInvoke(new Action(UpdateSelectionSummary));
            var bottom = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 58, ColumnCount = 2, RowCount = 2, Padding = new Padding(18, 6, 18, 4), BackColor = System.Drawing.Color.FromArgb(247, 249, 249) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 9F));
            _status.ForeColor = System.Drawing.Color.FromArgb(91, 101, 103);
            _elapsed.ForeColor = System.Drawing.Color.FromArgb(91, 101, 103);
            _elapsed.Margin = new Padding(12, 0, 0, 0);
            bottom.Controls.Add(_status, 0, 0);
            bottom.Controls.Add(_elapsed, 1, 0);
            bottom.Controls.Add(_progress, 0, 1);
            bottom.SetColumnSpan(_progress, 2);
            var selection = new Panel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(18, 10, 18, 6), BackColor = System.Drawing.Color.White };
            _selectionSummary.ForeColor = System.Drawing.Color.FromArgb(39, 38, 51);
            _selectionSummary.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            _selectionSummary.Dock = DockStyle.Fill;
            selection.Controls.Add(_selectionSummary);
            // The Fill list is added first and the edge panels after it, because docking places
            // the last-added control outermost. As a result the header sits above the selection
            // line, the button row sits under the status panel, and the list takes the remaining
            // space.
            Controls.Add(_files);
            Controls.Add(bottom);
            Controls.Add(buttons);
            Controls.Add(selection);
            Controls.Add(header);
            UpdateSelectionSummary();
            // The async lambda returns to the message loop at each await. `RunExport` catches its
            // own exceptions, so none escape the handler.
            _export.Click += async (_, __) => await RunExport();
            _cancel.Click += (_, __) => RequestCancellation();
            _elapsedTimer.Tick += (_, __) => UpdateElapsed();
            // Closing during a run is refused and turned into a cancellation request. The user can
            // close the form once the run has unwound.
            FormClosing += (_, e) => { if (!_running) return; e.Cancel = true; RequestCancellation(); };
            FormClosed += (_, __) => _elapsedTimer.Dispose();
        }

        /// <summary>
        /// Does nothing when idle or already requested. Disabling the button keeps it to a single
        /// request per run.
        /// </summary>
        private void RequestCancellation()
        {
            if (!_running || _cancelRequested) return;
            _cancelRequested = true;
            _cancel.Enabled = false;
            UpdateStatus("Annulation demandée — arrêt de l’étape en cours puis abandon de la publication…");
        }

        /// <summary>
        /// `DoEvents` pumps queued messages first, so a Cancel click made during synchronous work
        /// can set the flag before it is checked. The exception is handled by `RunExport`'s
        /// cancellation branch.
        /// </summary>
        private void EnsureNotCancelled()
        {
            System.Windows.Forms.Application.DoEvents();
            if (_cancelRequested) throw new OperationCanceledException();
        }

        private void UpdateStatus(string message)
        {
            // Calls from another thread are re-posted to the UI thread, and this call returns at
            // once.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(UpdateStatus), message);
                return;
            }
            _status.Text = message;
            // Takes one to three digits that are not preceded by another digit, followed by an
            // optional space and `%`. "Conversion 45 %" gives 45, while "1234%" does not match at
            // all because of the lookbehind.
            Match match = Regex.Match(message ?? string.Empty, @"(?<!\d)(\d{1,3})\s*%");
            int percentage;
            if (match.Success && int.TryParse(match.Groups[1].Value, out percentage))
            {
                _progress.Style = ProgressBarStyle.Continuous;
                // Clamped, so "150 %" shows a full bar.
                _progress.Value = Math.Max(0, Math.Min(100, percentage));
            }
            else if (_running)
            {
                _progress.Style = ProgressBarStyle.Marquee;
                _progress.MarqueeAnimationSpeed = 24;
            }
            // Repaints immediately, because the UI thread may stay busy in synchronous export
            // work.
            _status.Refresh();
        }

        private async Task RunExport()
        {
            var selected = _files.CheckedIndices.Cast<int>().ToArray();
            // With nothing checked, only a hint is shown and no folder is created.
            if (selected.Length == 0) { _status.Text = "Cochez au moins un fichier."; return; }
            // The timestamp is to the second, followed by the first six hex digits of a new GUID,
            // so two runs in the same second still get distinct folders.
            string id = "publication-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The folder lives under local application data and is kept afterwards. The success
            // message shows its path.
            string output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager", "ModelExports", id, "linked-models");
            Directory.CreateDirectory(output);
            _running = true;
            _cancelRequested = false;
            PublicationSucceeded = false;
            _startedAt = DateTime.UtcNow;
            _elapsedTimer.Start();
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 24;
            // The list and the Export button stay disabled so that the checked indices cannot
            // change or be re-entered mid-run.
            _files.Enabled = false; _export.Enabled = false; _cancel.Enabled = true;
            try
            {
                var exporter = new NavisworksWebModelExporter();
                var selectedModels = selected.Select(index => _roots[index]).ToList();
                // Labels follow the selection order. The fallback here is "Maquette", not the
                // list's "Maquette liée".
                var labels = selected.Select(index => _roots[index].DisplayName ?? "Maquette").ToList();
                // The exporter is given all roots plus the selected subset. Its status callback
                // pumps messages so the dialog stays responsive during this synchronous call.
                IList<string> fbxFiles = exporter.ExportLinkedFbx(
                    id,
                    _roots,
                    selectedModels,
                    labels,
                    () => _cancelRequested,
                    message =>
                    {
                        UpdateStatus(message);
                        System.Windows.Forms.Application.DoEvents();
                    });
                var webFiles = new List<string>();
                // `labels[index]` assumes the exporter returns no more FBX files than there are
                // labels, in matching order.
                for (int index = 0; index < fbxFiles.Count; index++)
                {
                    EnsureNotCancelled();
                    string label = labels[index];
                    _status.Text = "Préparation web " + (index + 1) + " / " + fbxFiles.Count + " — " + label + "…";
                    _status.Refresh();
                    // Each conversion is awaited before `index` advances, so the progress lambda
                    // that captures it reports the current model number.
                    NavisworksWebModelExportResult result = await exporter.ConvertToGlbAsync(
                        fbxFiles[index],
                        message => UpdateStatus("Maquette " + (index + 1) + " / " + fbxFiles.Count + " — " + message),
                        () => _cancelRequested);
                    EnsureNotCancelled();
                    // The index is zero-padded to three digits, so index 7 becomes
                    // "fragment-007.glb". An existing file is overwritten.
                    string fragment = Path.Combine(output, "fragment-" + index.ToString("000") + ".glb");
                    File.Copy(result.GlbPath, fragment, true);
                    webFiles.Add(fragment);
                }
                EnsureNotCancelled();
                // Fragments and labels go to the publisher in selection order.
                await _publish.Invoke(webFiles, labels, message =>
                {
                    UpdateStatus(message);
                    // Throwing inside the progress callback aborts the publish delegate from
                    // within, at its next report.
                    EnsureNotCancelled();
                });
                PublicationSucceeded = true;
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 100;
                // The text contains "100 %", so `UpdateStatus` keeps the bar full.
                UpdateStatus("Publication terminée — 100 % · " + webFiles.Count + " maquette(s) publiée(s).");
                MessageBox.Show(this, webFiles.Count + " maquette(s) publiée(s) sur le site.\r\nLes fichiers de préparation sont conservés dans :\r\n" + output, "Publication terminée", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (OperationCanceledException)
            {
                PluginLog.Write("Publication des maquettes annulée par l’utilisateur : " + output);
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 0;
                _status.Text = "Publication annulée. Aucune maquette en ligne n’a été remplacée.";
                MessageBox.Show(this, _status.Text, "Publication annulée", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                PluginLog.Write("Publication des maquettes LANRILOR : " + ex);
                _progress.Style = ProgressBarStyle.Continuous;
                _progress.Value = 0;
                _status.Text = "Publication non confirmée. Les fichiers locaux sont conservés.";
                MessageBox.Show(this, ex.Message, "Publication des maquettes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _running = false;
                _cancelRequested = false;
                _elapsedTimer.Stop();
                _files.Enabled = true;
                _export.Enabled = true;
                _cancel.Enabled = false;
                UpdateSelectionSummary();
                // The close is posted rather than done inline, so it runs after the async handler
                // has finished. A result of OK tells the caller that publishing succeeded.
                if (PublicationSucceeded)
                    BeginInvoke(new Action(() =>
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    }));
            }
        }

        /// <summary>
        /// Produces text such as "2 / 5 maquette(s) sélectionnée(s)".
        /// </summary>
        private void UpdateSelectionSummary() { _selectionSummary.Text = _files.CheckedItems.Count + " / " + _files.Items.Count + " maquette(s) sélectionnée(s)"; }
        private void UpdateElapsed()
        {
            if (!_running) { _elapsed.Text = string.Empty; return; }
            TimeSpan elapsed = DateTime.UtcNow - _startedAt;
            // Under an hour it shows mm:ss, so 75 seconds reads "01:15". From one hour it shows
            // hh:mm:ss, which drops any days.
            _elapsed.Text = "Durée " + (elapsed.TotalHours >= 1 ? elapsed.ToString(@"hh\:mm\:ss") : elapsed.ToString(@"mm\:ss"));
        }

        /// <summary>
        /// Shared look for the orange primary button and the white secondary buttons.
        /// </summary>
        private static void StyleButton(Button button, bool primary)
        {
            button.AutoSize = true;
            button.Height = 34;
            button.Padding = new Padding(12, 4, 12, 4);
            button.Margin = new Padding(6, 0, 0, 0);
            button.FlatStyle = FlatStyle.Flat;
            button.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            button.BackColor = primary ? System.Drawing.Color.FromArgb(243, 158, 10) : System.Drawing.Color.White;
            button.ForeColor = primary ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(13, 73, 77);
            button.FlatAppearance.BorderColor = primary ? System.Drawing.Color.FromArgb(243, 158, 10) : System.Drawing.Color.FromArgb(177, 190, 191);
            button.FlatAppearance.BorderSize = 1;
        }

        /// <summary>
        /// Recursively replaces a `.nwd` item that has children with its leaf sources. For example,
        /// "site.nwd" containing "a.nwc" and "b.nwd", which in turn holds "c.ifc", yields a.nwc and
        /// c.ifc. A `.nwd` without children yields itself.
        /// </summary>
        private static IEnumerable<ModelItem> LinkedSources(ModelItem root)
        {
            if (string.Equals(Path.GetExtension(root.DisplayName ?? string.Empty), ".nwd", StringComparison.OrdinalIgnoreCase))
            {
                var children = root.Children.Cast<ModelItem>().ToList();
                if (children.Count > 0)
                {
                    foreach (var child in children)
                        foreach (var item in LinkedSources(child)) yield return item;
                    yield break;
                }
            }
            yield return root;
        }

        /// <summary>
        /// Checklist entry. `CheckedListBox` displays it through `ToString`.
        /// </summary>
        private sealed class ModelChoice
        {
            public ModelChoice(string label, bool published) { Label = label; Published = published; }
            public string Label { get; }
            public bool Published { get; }
            public override string ToString() { return Label + (Published ? "   ·   déjà publiée — sera mise à jour" : "   ·   nouvelle — sera ajoutée"); }
        }
    }

    internal sealed class ModelRevisionPublishDialog : Form
    {
        private static readonly Color LanrilorInk = Color.FromArgb(13, 50, 55);
        private static readonly Color LanrilorOrange = Color.FromArgb(245, 158, 31);
        private static readonly Color LanrilorMuted = Color.FromArgb(92, 111, 114);

        private readonly TextBox _label = new TextBox();
        private readonly Button _publish = new Button();

        /// <summary>
        /// `nwdPath` supplies the name and size shown. A null phase becomes "SYN", and a negative
        /// topic count becomes 0.
        /// </summary>
        public ModelRevisionPublishDialog(string nwdPath, string phase, int index, string suggestedLabel, int topicCount)
        {
            Text = "PUBLIER UN INDICE DE MAQUETTE — LANRILOR";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            BackColor = Color.White;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
            ClientSize = new Size(720, 460);
            // Pressing Enter clicks Publish, whose `DialogResult` of OK closes the dialog.
            AcceptButton = _publish;

            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(30, 24, 30, 22), BackColor = Color.White };
            // Row heights are fixed for the title, label, note and actions, and the summary takes
            // the remaining height.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F)); root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52F));
            var title = new Label { Dock = DockStyle.Fill, Text = "INSCRIRE LA MAQUETTE DANS LE FIL DU PROJET", Font = new System.Drawing.Font("Segoe UI Semibold", 17F), ForeColor = LanrilorInk, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }; root.Controls.Add(title, 0, 0);

            // `FileInfo.Length` throws `FileNotFoundException` if the file is missing, so the path
            // must exist when the dialog is built.
            var file = new FileInfo(nwdPath);
            var summary = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, BackColor = Color.FromArgb(246, 248, 248), Padding = new Padding(18) };
            summary.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150F)); summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            AddSummary(summary, 0, "FICHIER NWD", file.Name); AddSummary(summary, 1, "TAILLE", FormatSize(file.Length)); AddSummary(summary, 2, "PHASE", (phase ?? "SYN").ToUpperInvariant()); AddSummary(summary, 3, "SUJETS RELIÉS", Math.Max(0, topicCount) + " sujet(s) BCF");
            root.Controls.Add(summary, 0, 1);

            var labelContainer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 14, 0, 0) };
            labelContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F)); labelContainer.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            labelContainer.Controls.Add(new Label { Text = "NOM DE L’INDICE", Dock = DockStyle.Fill, ForeColor = LanrilorOrange, Font = new System.Drawing.Font("Segoe UI Semibold", 8.5F), TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, 0);
            _label.Dock = DockStyle.Fill;
            _label.Font = new System.Drawing.Font("Segoe UI", 11F);
            // A blank suggestion falls back to "Indice n" with n at least 1, so index 3 gives
            // "Indice 3" and index 0 gives "Indice 1".
            _label.Text = string.IsNullOrWhiteSpace(suggestedLabel) ? "Indice " + Math.Max(1, index) : suggestedLabel;
            _label.MaxLength = 40;
            // The initial text is never blank, so Publish starts enabled. It is disabled only
            // while the user's text is empty or whitespace.
            _label.TextChanged += (_, __) => _publish.Enabled = !string.IsNullOrWhiteSpace(_label.Text);
            labelContainer.Controls.Add(_label, 0, 1);
            root.Controls.Add(labelContainer, 0, 2);

            var note = new Label { Dock = DockStyle.Fill, Text = "L’indice est immuable : une nouvelle maquette créera un nouvel indice. Les sujets restent ouverts et seront marqués à vérifier sur la nouvelle version.", ForeColor = LanrilorMuted, Font = new System.Drawing.Font("Segoe UI", 9F), TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            root.Controls.Add(note, 0, 3);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            _publish.Text = "Publier l’indice"; _publish.DialogResult = DialogResult.OK; _publish.AutoSize = true; _publish.Height = 38; _publish.Padding = new Padding(16, 4, 16, 4); _publish.FlatStyle = FlatStyle.Flat; _publish.FlatAppearance.BorderColor = LanrilorOrange; _publish.BackColor = LanrilorOrange; _publish.ForeColor = Color.White; _publish.Font = new System.Drawing.Font("Segoe UI Semibold", 9F);
            var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, AutoSize = true, Height = 38, Padding = new Padding(16, 4, 16, 4), FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = LanrilorInk };
            cancel.FlatAppearance.BorderColor = Color.FromArgb(218, 226, 227);
            actions.Controls.Add(_publish); actions.Controls.Add(cancel);
            root.Controls.Add(actions, 0, 4);
            Controls.Add(root);
            CancelButton = cancel;
            // On first display the dialog asks `ResponsiveDialogLayout.FitToWorkingArea` for a
            // preferred size of 720×460, a minimum of 620×420 and 20. It then selects the label so
            // that typing replaces the suggestion.
            Shown += (_, __) =>
                {
                    ResponsiveDialogLayout.FitToWorkingArea(
                        this,
                        new System.Drawing.Size(720, 460),
                        new System.Drawing.Size(620, 420),
                        20);
                    _label.SelectAll();
                    _label.Focus();
                };
        }
        /// <summary>
        /// Trimmed. Null is treated as empty.
        /// </summary>
        public string RevisionLabel { get { return (_label.Text ?? string.Empty).Trim(); } }

        /// <summary>
        /// Adds a muted caption in column 0 and an ellipsised value in column 1 of the given row.
        /// </summary>
        private static void AddSummary(TableLayoutPanel panel, int row, string label, string value)
        {
            panel.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, ForeColor = LanrilorMuted, Font = new System.Drawing.Font("Segoe UI Semibold", 8F), TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row);
            panel.Controls.Add(new Label { Text = value, Dock = DockStyle.Fill, ForeColor = LanrilorInk, Font = new System.Drawing.Font("Segoe UI Semibold", 9.5F), TextAlign = System.Drawing.ContentAlignment.MiddleLeft, AutoEllipsis = true }, 1, row);
        }
        /// <summary>
        /// Uses binary thresholds. 1,572,864 bytes gives "1.5 Mo" with the separator set by the
        /// current culture. Anything under 1024 bytes, or negative, gives "0 Ko".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L) return (bytes / 1073741824.0).ToString("0.00") + " Go";
            if (bytes >= 1024L * 1024L) return (bytes / 1048576.0).ToString("0.0") + " Mo";
            return Math.Max(0L, bytes / 1024L) + " Ko";
        }
    }
}
