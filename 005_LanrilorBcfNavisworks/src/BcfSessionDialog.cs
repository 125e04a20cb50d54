/*
 * Lets the user pick a project from the supplied list, then loads that project's phases through
 * the injected loader and enables joining only after a phase from that response is selected. Both
 * a change of project and the first Shown event call RefreshPhasesAsync. A request counter
 * discards late replies, so the combo only ever holds the phases of the current project.
 * RefreshAccess recomputes the join button and the access text from _phasesReady, the selected
 * phase and the edit callback. After an OK result the caller reads SelectedProject, SelectedPhase,
 * SelectedProjectCanEdit and LegacyPhase.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    /// <summary>Choix obligatoire de la phase métier avant ouverture du fil partagé.</summary>
    internal sealed class BcfSessionDialog : Form
    {
        /// <summary>
        /// Returns the phase list for a project; when it is null every refresh ends in the error
        /// text and the join button stays disabled.
        /// </summary>
        private readonly System.Func<GlideProject, System.Threading.Tasks.Task<PortalBcfPhaseInfo>> _loadPhases;
        private readonly string _preferredPhase;

        /// <summary>
        /// Incremented by each refresh and captured before the await. Example: switching to project
        /// A takes 1 and switching to B takes 2, so when A's reply arrives, 1 != 2 and it is
        /// dropped.
        /// </summary>
        private int _phaseRequest;
        /// <summary>
        /// True only once the latest load has filled and selected a phase; both RefreshAccess and
        /// Complete require it.
        /// </summary>
        private bool _phasesReady;
        private readonly System.Collections.Generic.IList<GlideProject> _projects;
        /// <summary>
        /// Defaults to allowing edits for every project id; it only changes SelectedProjectCanEdit
        /// and the access wording, not whether joining is allowed.
        /// </summary>
        private readonly System.Func<string, bool> _canEditProject;
        private readonly ComboBox _project = new ComboBox();
        private readonly ComboBox _phase = new ComboBox();
        /// <summary>
        /// Null while phases are loading or have failed, because RefreshPhasesAsync clears the
        /// items first.
        /// </summary>
        public string SelectedPhase => _phase.SelectedItem as string;
        /// <summary>
        /// Replaced by the loader's legacyPhase on each successful load; a failed or stale load
        /// leaves the previous value in place.
        /// </summary>
        public string LegacyPhase { get; private set; } = "SYN";
        private readonly Label _access = new Label();
        private readonly Label _headline = new Label();
        private readonly Label _introduction = new Label();
        private readonly Button _join = new Button();

        public BcfSessionDialog(
            System.Collections.Generic.IEnumerable<GlideProject> projects,
            string preferredProjectId = null,
            System.Func<string, bool> canEditProject = null,
            System.Func<GlideProject, System.Threading.Tasks.Task<PortalBcfPhaseInfo>> loadPhases = null,
            string preferredPhase = null)
        {
            // A null sequence becomes empty and null entries are dropped, so the later item.Id
            // lookups never meet a null project.
            _projects = (projects ?? Enumerable.Empty<GlideProject>()).Where(item => item != null).ToList();
            _canEditProject = canEditProject ?? (_ => true);
            _loadPhases = loadPhases;
            _preferredPhase = preferredPhase;
            Text = "SESSION BCF PARTAGÉE — MÉTRONOME";
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(760, 470);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            FormBorderStyle = FormBorderStyle.Sizable;

            BuildInterface();
            foreach (GlideProject project in _projects) _project.Items.Add(project);
            // The preferred id is matched ignoring case; a blank id or no match falls back to the
            // first project, and an empty list leaves no selection. The handler is attached only
            // afterwards, so this assignment starts no load; the first load comes from Shown.
            _project.SelectedItem = _projects.FirstOrDefault(item =>
                !string.IsNullOrWhiteSpace(preferredProjectId) && string.Equals(item.Id, preferredProjectId, System.StringComparison.OrdinalIgnoreCase))
                ?? _projects.FirstOrDefault();
            // Any exception in RefreshPhasesAsync is caught there, so this async handler does not
            // throw back into the UI loop.
            _project.SelectedIndexChanged += async (_, __) => await RefreshPhasesAsync();
            _phase.SelectedIndexChanged += (_, __) => RefreshAccess();
            // The Shown handlers run in subscription order: the window is sized first, then the
            // phases load.
            Shown += (_, __) => FitToAvailableScreen();
            SizeChanged += (_, __) => UpdateWrappingWidths();
            Shown += async (_, __) => await RefreshPhasesAsync();
            // Sets the initial access text; the join button starts disabled because no phases are
            // ready yet.
            RefreshAccess();
        }

        public GlideProject SelectedProject => _project.SelectedItem as GlideProject;
        /// <summary>
        /// Calls the edit callback with the project id every time the property is read.
        /// </summary>
        public bool SelectedProjectCanEdit => SelectedProject != null && _canEditProject(SelectedProject.Id);

        /// <summary>
        /// Builds a four-row layout: an intro, the project and phase fields, a status panel that
        /// takes the remaining height, and the command buttons.
        /// </summary>
        private void BuildInterface()
        {
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(30, 26, 30, 24),
                BackColor = Color.White
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));            // intro
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));            // form
            // The percent row absorbs any extra height, which keeps the buttons at the bottom.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));        // state
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));            // commands

            TableLayoutPanel intro = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            _headline.Dock = DockStyle.Top;
            _headline.AutoSize = true;
            _headline.Text = "REJOINDRE LE FIL BCF DU PROJET";
            _headline.ForeColor = LanrilorInk;
            _headline.Font = new Font("Segoe UI Semibold", 18F);
            _headline.Padding = new Padding(0, 0, 0, 7);
            intro.Controls.Add(_headline, 0, 0);
            _introduction.Dock = DockStyle.Top;
            _introduction.AutoSize = true;
            _introduction.Text =
                "Choisissez l’affaire puis sa phase. Chaque phase conserve son registre, ses échanges et ses propres plans.";
            _introduction.ForeColor = LanrilorMuted;
            _introduction.Font = new Font("Segoe UI", 10F);
            _introduction.Padding = new Padding(0, 0, 0, 18);
            intro.Controls.Add(_introduction, 0, 1);
            root.Controls.Add(intro, 0, 0);

            _project.DropDownStyle = ComboBoxStyle.DropDownList;
            _project.Dock = DockStyle.Top; _project.Height = 34;
            _phase.DropDownStyle = ComboBoxStyle.DropDownList; _phase.Dock = DockStyle.Top;
            TableLayoutPanel fields = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty
            };
            // The project combo gets three quarters of the width and the phase combo one quarter.
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 75));
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            fields.Controls.Add(BuildField("AFFAIRE MÉTRONOME", _project), 0, 0);
            Control phaseField = BuildField("PHASE BCF", _phase);
            phaseField.Margin = new Padding(16, 0, 0, 0);
            fields.Controls.Add(phaseField, 1, 0);
            root.Controls.Add(fields, 0, 1);

            TableLayoutPanel status = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = LanrilorCanvas,
                Margin = new Padding(0, 20, 0, 20),
                Padding = new Padding(20, 17, 20, 17)
            };
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 24F));
            status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            status.Controls.Add(new Label
            {
                Text = "●",
                AutoSize = true,
                ForeColor = LanrilorGreen,
                Font = new Font("Segoe UI", 11F),
                Margin = new Padding(0, 1, 0, 0)
            }, 0, 0);
            status.Controls.Add(new Label
            {
                Text = "UNE SESSION PARTAGÉE PAR PHASE",
                AutoSize = true,
                ForeColor = LanrilorInk,
                Font = new Font("Segoe UI Semibold", 9.5F),
                Margin = Padding.Empty
            }, 1, 0);
            _access.AutoSize = true;
            // This is an initial wrap limit; UpdateWrappingWidths replaces it on show and on
            // resize.
            _access.MaximumSize = new Size(620, 0);
            _access.ForeColor = LanrilorMuted;
            _access.Font = new Font("Segoe UI", 9F);
            _access.Margin = new Padding(0, 7, 0, 0);
            status.Controls.Add(_access, 1, 1);
            root.Controls.Add(status, 0, 2);

            // Cancel closes the dialog through its DialogResult. Join has no DialogResult, so
            // Complete can refuse to close.
            Button cancel = new Button { Text = "Annuler", AutoSize = true, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = LanrilorMuted, Padding = new Padding(12, 7, 12, 7), DialogResult = DialogResult.Cancel };
            cancel.FlatAppearance.BorderColor = LanrilorLine;
            cancel.FlatAppearance.MouseOverBackColor = LanrilorCanvas;
            ConfigureButton(_join, "Ouvrir la phase", true);
            // The Enter key (AcceptButton) also routes here through _join.
            _join.Click += (_, __) => Complete();
            // With RightToLeft flow, the first control added (_join) sits at the right edge and
            // cancel sits to its left.
            FlowLayoutPanel commands = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = Padding.Empty,
                Margin = Padding.Empty
            };
            _join.Margin = new Padding(8, 0, 0, 0);
            cancel.Margin = Padding.Empty;
            commands.Controls.Add(_join);
            commands.Controls.Add(cancel);
            root.Controls.Add(commands, 0, 3);
            AcceptButton = _join;
            CancelButton = cancel;
            Controls.Add(root);
        }

        /// <summary>
        /// Joining needs a finished load, a selected phase, and a project with a non-blank Id; the
        /// text depends only on whether there is a project and whether it can be edited.
        /// </summary>
        private void RefreshAccess()
        {
            GlideProject project = SelectedProject;
            _join.Enabled = _phasesReady && SelectedPhase != null && project != null
                && !string.IsNullOrWhiteSpace(project.Id);
            _access.Text = project == null
                ? "Choisissez une affaire pour rejoindre son registre partagé."
                : SelectedProjectCanEdit
                    ? "Accès LANRILOR : consultation, création et mise à jour dans la phase choisie. Les autres phases et leurs plans restent inchangés."
                    : "Accès entreprise : consultation du registre et contribution au fil de commentaires, selon votre périmètre autorisé.";
        }

        /// <summary>
        /// Resets the phase combo, asks the loader for the current project's phases, then fills and
        /// preselects them unless a newer request or disposal has happened in the meantime.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshPhasesAsync()
        {
            int version = ++_phaseRequest;
            GlideProject project = SelectedProject;
            _phasesReady = false;
            // Clearing the items makes SelectedPhase null, so the RefreshAccess call below
            // disables joining while the load runs.
            _phase.Items.Clear();
            RefreshAccess();
            // With no project the cleared state and the prompt text stay in place.
            if (project == null) return;
            _access.Text = "Vérification des phases de cette affaire…";
            try
            {
                // Throwing here sends a missing loader through the same catch path as a failed
                // request.
                if (_loadPhases == null) throw new System.InvalidOperationException("Le portail doit confirmer les phases avant l’ouverture.");
                PortalBcfPhaseInfo response = await _loadPhases(project);
                // The await may resume after the dialog has closed or after another project was
                // chosen; either case drops this reply.
                if (IsDisposed || version != _phaseRequest) return;
                LegacyPhase = BcfPhases.Require(response.legacyPhase);
                foreach (string phase in response.phases) _phase.Items.Add(BcfPhases.Require(phase));
                // A preferred value of "SYN" gives way to LegacyPhase when they differ. Example:
                // preferred "SYN" with legacy "B" becomes "B"; any other preferred value is kept.
                string preferred = _preferredPhase == "SYN" && LegacyPhase != "SYN"
                    ? LegacyPhase : _preferredPhase;
                // If the preferred value is not one of the loaded phases, LegacyPhase is selected
                // instead.
                _phase.SelectedItem = !string.IsNullOrEmpty(preferred) && _phase.Items.Contains(preferred)
                    ? preferred : LegacyPhase;
                // Setting SelectedItem already fired RefreshAccess while the flag was false, so
                // the flag is set and RefreshAccess runs again to enable joining.
                _phasesReady = true;
                RefreshAccess();
            }
            catch (System.Exception ex)
            {
                // Only the latest request on a live dialog writes the error; _phasesReady stays
                // false, so joining remains disabled.
                if (!IsDisposed && version == _phaseRequest) _access.Text = "Phases indisponibles : " + ex.Message;
            }
        }

        /// <summary>
        /// Repeats the RefreshAccess conditions, because Complete can also run through the Enter
        /// key.
        /// </summary>
        private void Complete()
        {
            if (!_phasesReady || SelectedPhase == null || SelectedProject == null
                || string.IsNullOrWhiteSpace(SelectedProject.Id))
            {
                MessageBox.Show("Choisissez d'abord une affaire MÉTRONOME.",
                    "Session BCF partagée", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        private void FitToAvailableScreen()
        {
            // Passes the 760×470 size used in the constructor, a smaller 620×420 size and 24 to
            // ResponsiveDialogLayout.FitToWorkingArea, then recomputes the wrap widths for the
            // resulting client size.
            ResponsiveDialogLayout.FitToWorkingArea(this, new System.Drawing.Size(760, 470), new System.Drawing.Size(620, 420), 24);
            UpdateWrappingWidths();
        }

        private void UpdateWrappingWidths()
        {
            // A zero client width can occur, for example while minimized, and would give
            // meaningless limits.
            if (ClientSize.Width <= 0) return;
            // Example: a client width of 700 with Scale returning 60 and 44 gives 640 for the
            // headline and introduction and max(240, 596) = 596 for the access text; narrow
            // windows are held at 280 and 240.
            int usable = System.Math.Max(280, ClientSize.Width - ResponsiveDialogLayout.Scale(this, 60));
            _headline.MaximumSize = new Size(usable, 0);
            _introduction.MaximumSize = new Size(usable, 0);
            _access.MaximumSize = new Size(System.Math.Max(240, usable - ResponsiveDialogLayout.Scale(this, 44)), 0);
        }

        /// <summary>
        /// Places a caption above an editor in a two-row panel and gives the editor a minimum
        /// height of 32.
        /// </summary>
        private static Control BuildField(string caption, Control editor)
        {
            TableLayoutPanel panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                RowCount = 2,
                ColumnCount = 1,
                Margin = Padding.Empty
            };
            Label label = new Label
            {
                AutoSize = true,
                Text = caption,
                ForeColor = LanrilorMuted,
                Font = new Font("Segoe UI Semibold", 8F),
                Padding = new Padding(0, 0, 0, 6)
            };
            panel.Controls.Add(label, 0, 0);
            editor.Margin = Padding.Empty;
            editor.MinimumSize = new Size(0, 32);
            panel.Controls.Add(editor, 0, 1);
            return panel;
        }

        private static readonly Color LanrilorInk = Color.FromArgb(13, 50, 55);
        private static readonly Color LanrilorOrange = Color.FromArgb(245, 158, 31);
        private static readonly Color LanrilorMuted = Color.FromArgb(92, 111, 114);
        private static readonly Color LanrilorCanvas = Color.FromArgb(244, 247, 247);
        private static readonly Color LanrilorLine = Color.FromArgb(218, 226, 227);
        private static readonly Color LanrilorGreen = Color.FromArgb(42, 143, 100);

        /// <summary>
        /// A primary button gets an orange fill with a darker hover colour; a secondary one is
        /// white with the line colour as its border.
        /// </summary>
        private static void ConfigureButton(Button button, string text, bool primary)
        {
            button.Text = text;
            button.AutoSize = true;
            button.FlatStyle = FlatStyle.Flat;
            button.BackColor = primary ? LanrilorOrange : Color.White;
            button.ForeColor = primary ? Color.White : LanrilorInk;
            button.Font = new Font("Segoe UI Semibold", 9F);
            button.Padding = new Padding(13, 7, 13, 7);
            button.FlatAppearance.BorderColor = primary ? LanrilorOrange : LanrilorLine;
            button.FlatAppearance.MouseOverBackColor = primary
                ? Color.FromArgb(226, 139, 11) : LanrilorCanvas;
        }
    }
}
