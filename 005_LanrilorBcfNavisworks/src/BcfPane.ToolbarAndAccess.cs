/*
 * Builds and drives the issue panel's toolbar, session menu and form helpers, and keeps every
 * action's visibility and enabled state in line with the signed-in user's rights on the current
 * project. The portal identity is the shared state: sign-in, account change and reconnect all
 * replace it and then rerun ApplyAccessMode, which ends in UpdateSelectionActions. Long operations
 * refresh that identity first. A sign-in also starts the update check, which can download an
 * installer, save the session and flush the outbox, and then ask the host to close so the
 * installer can run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Schema;
using Lanrilor.Bcf.Core;
using NwApplication = Autodesk.Navisworks.Api.Application;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        /// <summary>
        /// Guards every command that needs an open session, and either returns with workspace,
        /// repository and store set or throws with a message the user can read.
        /// </summary>
        private void EnsureReady()
        {
            if (!_navisworks.HasDocument) throw new InvalidOperationException("Ouvrez une maquette Navisworks.");
            // Compares with ordinal equality, so a model reopened under an identity that differs
            // only in case still counts as a new document.
            bool documentChanged = !string.Equals(CurrentDocumentIdentity(), _documentIdentity, StringComparison.Ordinal);
            if (documentChanged) ChangeActiveDocument();
            // The start dialog is offered only when the same document is still open but the
            // session was never opened. After a document switch, the check below throws if
            // ChangeActiveDocument left the session empty.
            if (!documentChanged && (_workspace == null || _repository == null || _store == null)) ShowSessionStart();
            if (_workspace == null || _repository == null || _store == null) throw new InvalidOperationException("Aucune session BCF n'est ouverte.");
        }
        /// <summary>
        /// The primary style swaps to white text on the accent colour. The button is appended at
        /// the end of the toolbar, so the call order sets the left-to-right order of the buttons.
        /// </summary>
        private ToolStripButton AddToolbarButton(string text, EventHandler action, bool primary)
        {
            var button = new ToolStripButton(text) { DisplayStyle = ToolStripItemDisplayStyle.Text, AutoSize = true, Padding = new Padding(8, 3, 8, 3), Margin = new Padding(2, 0, 2, 0), Font = new Font("Segoe UI Semibold", 8.5F), ForeColor = primary ? Color.White : LanrilorInk, BackColor = primary ? LanrilorOrange : Color.White };
            button.Click += action;
            _toolbar.Items.Add(button);
            return button;
        }
        private void AddSessionMenu()
        {
            var session = new ToolStripDropDownButton("Registre central") { DisplayStyle = ToolStripItemDisplayStyle.Text, AutoSize = true, Padding = new Padding(8, 3, 8, 3), Margin = new Padding(2, 0, 2, 0), Font = new Font("Segoe UI Semibold", 8.5F), ForeColor = LanrilorInk, BackColor = Color.White, ToolTipText = "Accéder à l’unique registre BCF partagé de l’affaire" };
            // Passes the current store's project id into the start dialog, or null when no session
            // is open.
            session.DropDownItems.Add("Changer d’affaire…", null, delegate { ShowSessionStart(_store?.GlideProjectId); });
            session.DropDownItems.Add(new ToolStripSeparator());
            session.DropDownItems.Add("Publier les maquettes sur le site…", null, async delegate(object sender, EventArgs args)
            {
                try
                {
                    // Refreshes the token before the target lookup, and again in the export
                    // callback below, because the user may keep the dialog open well past the
                    // first check.
                    await EnsureFreshPortalIdentityAsync();
                    // Access is captured once and reused by the callback, so rights granted or
                    // revoked while the dialog is open are not seen.
                    var access = CurrentPortalAccess;
                    var publicationTarget = await _modelSourceUpload.GetIfcTargetAsync(_portalIdentity, access);
                    using (var exportDialog = new LinkedIfcExportDialog(NwApplication.ActiveDocument, publicationTarget.PublishedModels.Select(model => model.label), async (selectedFiles, selectedLabels, progress) =>
                    {
                        await EnsureFreshPortalIdentityAsync();
                        // Publishes against the revision fetched before the dialog opened,
                        // together with the files and labels the user chose.
                        await _modelSourceUpload.PublishIfcFragmentsAsync(_portalIdentity, access, publicationTarget.Revision, selectedFiles, selectedLabels, progress);
                    }))
                        exportDialog.ShowDialog(this.FindForm());
                }
                catch (Exception error) { MessageBox.Show(this.FindForm(), error.Message, "Publication IFC", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            });
            // The NWD and renumbering items are kept in fields so ApplyAccessMode can hide them
            // for profiles that cannot edit.
            _publishModelRevisionMenuItem = session.DropDownItems.Add("Publier l’indice NWD…", null, new EventHandler(PublishModelRevision)) as ToolStripMenuItem;
            session.DropDownItems.Add(new ToolStripSeparator());
            _resetNumberingMenuItem = session.DropDownItems.Add("Réinitialiser les numéros…", null, ResetTopicNumbering) as ToolStripMenuItem;
            _toolbar.Items.Add(session);
        }
        /// <summary>
        /// For a danger button the red foreground and border win over the primary colours. A null
        /// action gives a button with no click handler.
        /// </summary>
        private static Button ActionButton(string text, EventHandler action, bool primary, bool danger)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 36, Padding = new Padding(12, 4, 12, 4), Margin = new Padding(6, 0, 0, 0), FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 8.5F), BackColor = primary ? LanrilorOrange : Color.White, ForeColor = danger ? Color.FromArgb(176, 48, 48) : primary ? Color.White : LanrilorInk };
            button.FlatAppearance.BorderColor = danger ? Color.FromArgb(236, 196, 196) : primary ? LanrilorOrange : LanrilorLine;
            button.FlatAppearance.BorderSize = 1;
            if (action != null) button.Click += action;
            return button;
        }
        /// <summary>
        /// SplitContainer.SplitterDistance must stay inside the panel's effective
        /// width, otherwise Windows Forms can leave the inspector collapsed during
        /// the first layout pass. Lowering the requested distance only restores
        /// a minimum-size contract; callers may still make the split wider later.
        /// </summary>
        private static void SetSplitterDistanceSafely(SplitContainer split, int preferred, int minimumFirst, int minimumSecond)
        {
            // Worked example: a vertical split 600 px wide with a 4 px splitter gives 596. With
            // minimums 200 and 300 the maximum is 296, so a preferred 400 is clamped to 296.
            int available = (split.Orientation == Orientation.Vertical ? split.ClientSize.Width : split.ClientSize.Height) - split.SplitterWidth;
            // When both minimums cannot fit, the current distance is left as it is rather than
            // forced to a value Windows Forms would reject.
            if (available <= minimumFirst + minimumSecond) return;
            int maximum = available - minimumSecond;
            int distance = Math.Max(minimumFirst, Math.Min(preferred, maximum));
            if (distance > 0 && split.SplitterDistance != distance) split.SplitterDistance = distance;
        }
        /// <summary>
        /// Puts the caption at (column, row) and the control at (column + 1, row). The span applies
        /// only to the control, never to the caption.
        /// </summary>
        private static void AddField(TableLayoutPanel panel, int row, string label, Control control, int span = 1, int column = 0)
        {
            panel.Controls.Add(new System.Windows.Forms.Label { Text = label, Dock = DockStyle.Fill, AutoSize = true, AutoEllipsis = false, MinimumSize = new Size(0, 30), ForeColor = LanrilorMuted, Font = new Font("Segoe UI Semibold", 8F), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(247, 249, 249), Padding = new Padding(10, 0, 6, 0), Margin = new Padding(0, 3, 8, 3) }, column, row);
            control.Dock = DockStyle.Fill;
            // Keeps a minimum height the control already had. Otherwise it uses 30 px to match the
            // caption row.
            control.MinimumSize = new Size(0, control.MinimumSize.Height > 0 ? control.MinimumSize.Height : 30);
            control.Margin = new Padding(0, 3, 0, 3);
            // Gives the control the caption text as its accessible name, so screen readers
            // announce the field.
            control.AccessibleName = label;
            panel.Controls.Add(control, column + 1, row);
            if (span > 1) panel.SetColumnSpan(control, span);
        }

        private static void SelectOption(ComboBox combo, string value)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // Matches on OptionItem.Value without regard to case. Items of any other type
                // compare as null, so a null value can match them.
                if (string.Equals((combo.Items[i] as OptionItem)?.Value, value, StringComparison.OrdinalIgnoreCase)) { combo.SelectedIndex = i; return; }
            }
            // An unknown value falls back to the first option, or to no selection (-1) when the
            // list is empty.
            combo.SelectedIndex = combo.Items.Count > 0 ? 0 : -1;
        }
        private static string SelectedValue(ComboBox combo, string fallback) => (combo.SelectedItem as OptionItem)?.Value ?? fallback;

        /// <summary>
        /// Maps the four known status codes to French labels without regard to case. Any other code
        /// passes through unchanged, and null becomes an empty string.
        /// </summary>
        private static string StatusLabel(string value) => string.Equals(value, "Active", StringComparison.OrdinalIgnoreCase) ? "Ouvert" : string.Equals(value, "InProgress", StringComparison.OrdinalIgnoreCase) ? "En cours" : string.Equals(value, "Resolved", StringComparison.OrdinalIgnoreCase) ? "Résolu" : string.Equals(value, "Closed", StringComparison.OrdinalIgnoreCase) ? "Fermé" : value ?? string.Empty;
        private static string PriorityLabel(string value) => string.Equals(value, "Critical", StringComparison.OrdinalIgnoreCase) ? "Critique" : string.Equals(value, "High", StringComparison.OrdinalIgnoreCase) ? "Haute" : string.Equals(value, "Normal", StringComparison.OrdinalIgnoreCase) ? "Normale" : string.Equals(value, "Low", StringComparison.OrdinalIgnoreCase) ? "Basse" : value ?? string.Empty;
        /// <summary>
        /// Drops blank parts, joins the rest with a spaced middle dot and shows a placeholder
        /// prompt when nothing remains. A null array is treated as empty.
        /// </summary>
        private static string JoinMeta(params string[] values) => string.Join("  ·  ", (values ?? new string[0]).Where(value => !string.IsNullOrWhiteSpace(value))) is { Length: > 0 } result ? result : "Zone, lot et entreprise à renseigner";

        private static string NormalizeSavedViewpointReference(string value)
        {
            // Example: " A \ B // View " becomes "A / B // View" here, "A/B//View" after the space
            // rule and "A/B/View" after the slash rule, with leading and trailing slashes removed
            // last.
            string normalized = (value ?? string.Empty).Trim().Replace('\\', '/');
            normalized = Regex.Replace(normalized, @"\s*/\s*", "/");
            normalized = Regex.Replace(normalized, "/{2,}", "/").Trim('/');
            return normalized;
        }

        /// <summary>LANRILOR phases are a closed official list, not free text.</summary>
        private static string NormalizePhase(string value)
        {
            // Example: " exe" becomes "EXE" and is kept. Null, empty or unlisted input such as
            // "xyz" falls back to "SYN".
            string normalized = (value ?? string.Empty).Trim().ToUpperInvariant();
            return (new[] { "APS", "APD", "PRO", "DCE", "SYN", "EXE", "DOE" }).Contains(normalized) ? normalized : "SYN";
        }

        private static string AutomaticTitle(string proposed, int index)
        {
            string value = (proposed ?? string.Empty).Trim();
            // Blank titles and the two default placeholders are replaced by a numbered title, so
            // index 7 gives "Sujet BCF #007", and 0 or less is raised to 1. Numbers above 999 keep
            // all their digits.
            return string.IsNullOrWhiteSpace(value) || string.Equals(value, "Nouveau sujet", StringComparison.CurrentCultureIgnoreCase) || string.Equals(value, "Vue principale", StringComparison.CurrentCultureIgnoreCase) ? "Sujet BCF #" + Math.Max(1, index).ToString("000") : value;
        }

        private void UpdateSelectionActions()
        {
            var access = CurrentPortalAccess;
            // Editing needs both a finished portal sync and the edit right. Either one alone
            // leaves the edit actions disabled.
            bool editable = _portalSyncReady && access?.CanEditTopics == true;
            int selectedCount = GetSelectedTopics().Count;
            // The field editor is only useful when at least two rows are checked.
            // Keeping it hidden for a single row avoids offering a multi-edit path
            // that would behave like the ordinary inspector.
            if (_bulkEditButton != null)
            {
                _bulkEditButton.Visible = editable;
                _bulkEditButton.Enabled = editable && selectedCount >= 2;
                _bulkEditButton.Text = selectedCount >= 2 ? "Modifier la sélection (" + selectedCount + ")" : "Modifier la sélection";
            }
            _bulkEditListButton.Visible = editable && selectedCount >= 2;
            _bulkEditListButton.Enabled = editable && selectedCount >= 2;
            _bulkEditListButton.Text = selectedCount >= 2 ? "Appliquer aux " + selectedCount + " sujets" : "Appliquer un champ";
            // Visibility follows the delete right alone, but the button is enabled only when
            // editing is also possible and at least one row is checked.
            if (_permanentDeleteButton != null) { _permanentDeleteButton.Visible = access?.CanDeleteTopics == true; _permanentDeleteButton.Enabled = editable && access?.CanDeleteTopics == true && selectedCount > 0; }
            if (_deleteTopicButton != null) _deleteTopicButton.Enabled = (editable || (_portalSyncReady && access?.CanCommentTopics == true)) && selectedCount > 0;
            // A decision applies to exactly one topic, so it is disabled for multi-selection as
            // well as for no selection.
            if (_decisionButton != null) _decisionButton.Enabled = editable && selectedCount == 1;
            bool hasSelection = GetSelectedTopic() != null;
            if (_importDocumentViewButton != null) _importDocumentViewButton.Enabled = !_documentViewImportRunning && hasSelection && _repository != null && LanrilorAccessPolicy.For(access).CanAddViewOrCapture;
            // A missing viewpoint makes the comparison false, so Locate stays disabled both for
            // snapshot-only views and when there is no view.
            if (_locateTopicButton != null) _locateTopicButton.Enabled = hasSelection && GetSelectedViewpoint()?.SnapshotOnly == false;
            // Previous and next need a selected topic and at least one other visible topic to move
            // to.
            if (_previousTopicButton != null) _previousTopicButton.Enabled = hasSelection && _visibleTopics.Count > 1;
            if (_nextTopicButton != null) _nextTopicButton.Enabled = hasSelection && _visibleTopics.Count > 1;
        }

        private static string UserProfilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager", "profile.txt");
        private string CurrentAuthor
        {
            get
            {
                // Order of precedence: portal display name, then the typed user field with line
                // breaks flattened to spaces, then the Windows account name.
                if (_portalIdentity != null && !string.IsNullOrWhiteSpace(_portalIdentity.Name)) return _portalIdentity.Name.Trim();
                string value = (_currentUser.Text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
                return string.IsNullOrWhiteSpace(value) ? Environment.UserName : value;
            }
        }
        private bool EnsurePortalIdentity()
        {
            // Shows the sign-in dialog modally. Cancelling, or a dialog that returns no identity,
            // leaves the current identity unchanged and returns false.
            using (var login = new PortalLoginDialog(_portalAuth))
            {
                if (login.ShowDialog(FindForm()) != DialogResult.OK || login.Identity == null) return false;
                ApplyPortalIdentity(login.Identity);
                return true;
            }
        }

        private async Task EnsureFreshPortalIdentityAsync()
        {
            if (_portalIdentity == null) throw new InvalidOperationException("Reconnectez-vous au portail avant de poursuivre.");
            // Refreshes once fewer than 45 minutes remain: a token expiring at 10:30 UTC is still
            // refreshed at 9:50, since 10:30 is not later than 10:35.
            if (_portalIdentity.ExpiresAtUtc > DateTime.UtcNow.AddMinutes(45)) return;
            var refreshed = await _portalAuth.RefreshAsync(_portalIdentity);
            if (refreshed == null) throw new InvalidOperationException("La session du plug-in doit être renouvelée.");
            _portalIdentity = refreshed;
            PluginLog.Write("Session portail renouvelée automatiquement pour la publication longue.");
        }

        private void ApplyPortalIdentity(PortalIdentity identity)
        {
            // The plan catalog is cleared when the account email changes, compared without regard
            // to case, which includes a first sign-in from no identity.
            if (!string.Equals(_portalIdentity?.Email, identity?.Email, StringComparison.OrdinalIgnoreCase)) ResetPlanCatalog();
            _portalIdentity = identity ?? throw new ArgumentNullException(nameof(identity));
            _currentUser.Text = identity.Name;
            UpdateIdentityLabels();
            // Access mode is reapplied because rights come from the new identity's project list.
            ApplyAccessMode();
            SetStatus("Connecté en tant que " + identity.Name + " · " + identity.Projects.Count + " affaire(s) autorisée(s).");
            // Started without awaiting, so sign-in does not wait for the update server. The check
            // catches and logs its own errors.
            CheckForUpdatesAsync();
        }

        private async Task CheckForUpdatesAsync()
        {
            // The flags make the check single-flight and prevent a new check while an install is
            // under way.
            if (_updateCheckRunning || _updateInstalling || IsDisposed) return;
            _updateCheckRunning = true;
            try
            {
                var update = await _updateService.CheckAsync(CurrentPluginVersion);
                if (!update.UpdateAvailable) return;
                _availableUpdate = update;
                _updateButton.Text = "Mise à jour " + update.LatestVersion;
                _updateButton.Visible = true;
                _updateButton.BackColor = LanrilorOrange;
                _updateButton.ForeColor = Color.White;
                SetStatus("Une mise à jour de LANRILOR BCF Manager est disponible : version " + update.LatestVersion + ".");
                // The button and status always advertise the update, but the dialog appears only
                // once per version for this pane instance.
                if (string.Equals(_promptedUpdateVersion, update.LatestVersion, StringComparison.OrdinalIgnoreCase)) return;
                _promptedUpdateVersion = update.LatestVersion;
                string notes = update.ReleaseNotes.Length == 0 ? string.Empty : Environment.NewLine + Environment.NewLine + "Nouveautés :" + Environment.NewLine + string.Join(Environment.NewLine, update.ReleaseNotes.Select(note => "• " + note));
                var answer = MessageBox.Show((update.Required ? "Cette mise à jour est nécessaire pour continuer à synchroniser les données avec le portail." : "Une nouvelle version de LANRILOR BCF Manager est disponible.") + Environment.NewLine + Environment.NewLine + "Version installée : " + CurrentPluginVersion + Environment.NewLine + "Nouvelle version : " + update.LatestVersion + notes + Environment.NewLine + Environment.NewLine + "Télécharger et installer maintenant ? Navisworks enregistrera la session BCF, se fermera puis redémarrera.", "Mise à jour LANRILOR BCF Manager", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                if (answer == DialogResult.Yes) await InstallAvailableUpdateAsync();
            }
            catch (Exception error) { PluginLog.Write("La recherche de mise à jour n'a pas abouti.", error); }
            finally { _updateCheckRunning = false; }
        }

        private async Task InstallAvailableUpdateAsync()
        {
            if (_updateInstalling) return;
            var update = _availableUpdate;
            // With no update cached, runs a fresh check first, and then gives up quietly if none
            // is found.
            if (update == null || !update.UpdateAvailable) { await CheckForUpdatesAsync(); update = _availableUpdate; if (update == null || !update.UpdateAvailable) return; }
            _updateInstalling = true;
            BeginBusy("Mise à jour LANRILOR BCF Manager", "Téléchargement et vérification de la version " + update.LatestVersion + "…");
            try
            {
                // Downloads before saving anything, so a failed download leaves the session
                // untouched and running.
                string file = await _updateService.DownloadAsync(update, null);
                SaveCurrentTopic(false);
                SaveProject(false);
                // Topic, project and pending outbox are all written before the installer starts,
                // because the host is closed right after.
                _workspace?.FlushOutbox();
                var process = System.Diagnostics.Process.GetCurrentProcess();
                string processPath = process.MainModule?.FileName ?? string.Empty;
                string documentPath = _navisworks.DocumentPath;
                // The installer gets this process's id, its executable path and the open model's
                // path.
                _updateService.LaunchInstaller(file, update, process.Id, processPath, documentPath);
                EndBusy();
                SetStatus("Mise à jour téléchargée et vérifiée — fermeture de Navisworks en cours.");
                // If posting the close request fails, the user is asked to close the host by hand.
                // _updateInstalling stays true, so a second install cannot start.
                if (!RequestNavisworksClose(process)) MessageBox.Show("La mise à jour est prête. Fermez maintenant Navisworks : l’installation démarrera automatiquement, puis Navisworks sera relancé.", "Mise à jour prête", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error) { EndBusy(); _updateInstalling = false; ShowError("Mise à jour impossible", error); }
        }

        /// <summary>
        /// Asks the host itself to leave normal shutdown by posting WM_CLOSE to its
        /// main window, falling back to Process.CloseMainWindow when that window
        /// cannot be reached.
        /// </summary>
        private static bool RequestNavisworksClose(System.Diagnostics.Process process)
        {
            const int WM_CLOSE = 0x0010;
            try
            {
                // Posting WM_CLOSE returns at once, without waiting for the window to process it,
                // so the result only says whether the request was queued.
                IWin32Window window = NwApplication.Gui?.MainWindow;
                if (window != null && window.Handle != IntPtr.Zero) return PostMessage(window.Handle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception error) { PluginLog.Write("La fenêtre principale Navisworks n'a pas pu être ciblée.", error); }
            // Fallback used when the main window handle is missing or could not be read.
            return process != null && process.CloseMainWindow();
        }
        private static string CurrentPluginVersion
        {
            get
            {
                // Prefers the file version, reduced to three parts such as "1.4.2". A file version
                // with fewer parts makes ToString(3) throw, which is caught here and falls through
                // to the assembly version.
                try { if (Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(BcfPane).Assembly.Location).FileVersion, out Version fileVersion)) return fileVersion.ToString(3); } catch { }
                var version = typeof(BcfPane).Assembly.GetName().Version;
                // Assembly versions always have four parts, so this formats cleanly. "0.0.0" is
                // used only when no version is available.
                return version == null ? "0.0.0" : version.ToString(3);
            }
        }
        /// <summary>
        /// Returns the authenticated portal grant for the project attached to the
        /// current BCF store.
        /// </summary>
        private PortalProjectAccess CurrentPortalAccess => _portalIdentity?.Projects?.FirstOrDefault(project => _store != null && string.Equals(project.MetronomeId, _store.GlideProjectId, StringComparison.OrdinalIgnoreCase));

        private void ApplyAccessMode()
        {
            var access = CurrentPortalAccess;
            bool editable = _portalSyncReady && access != null && access.CanEditTopics;
            bool discussionCapable = _portalSyncReady && access != null && access.CanCommentTopics;
            // A company contributor cannot publish an NWD revision and gets a company-limited
            // report in place of the full one.
            bool companyExport = access != null && string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase);
            if (_newTopicButton != null) _newTopicButton.Visible = editable;
            if (_thirdPartyBcfButton != null) _thirdPartyBcfButton.Visible = access != null;
            if (_bulkTopicButton != null) _bulkTopicButton.Visible = editable;
            if (_bulkEditButton != null) _bulkEditButton.Visible = editable;
            if (_publishModelRevisionMenuItem != null) _publishModelRevisionMenuItem.Visible = editable && !companyExport;
            _bulkEditListButton.Visible = editable && GetSelectedTopics().Count >= 2;
            if (_resetNumberingMenuItem != null) _resetNumberingMenuItem.Visible = editable;
            if (_addViewButton != null) _addViewButton.Visible = editable || discussionCapable;
            if (_importDocumentViewButton != null) { _importDocumentViewButton.Visible = LanrilorAccessPolicy.For(access).CanAddViewOrCapture; _importDocumentViewButton.Enabled = !_documentViewImportRunning && GetSelectedTopic() != null && _repository != null && LanrilorAccessPolicy.For(access).CanAddViewOrCapture; }
            // Users who may only comment still see this button, labelled as a proposal to close
            // rather than a closure.
            if (_deleteTopicButton != null) { _deleteTopicButton.Visible = editable || discussionCapable; _deleteTopicButton.Text = editable ? "Clore le sujet" : "Proposer la clôture"; }
            foreach (Button control in new[] { _deleteViewButton, _saveTopicButton, _replaceCaptureButton }) if (control != null) control.Visible = editable;
            if (_decisionButton != null) _decisionButton.Visible = editable;
            if (_permanentDeleteButton != null) _permanentDeleteButton.Visible = access?.CanDeleteTopics == true;
            _phaseLabel.Enabled = _store != null; bool hasSelection = GetSelectedTopic() != null;
            // Topic fields are editable only with both the edit right and a selected topic.
            // Comments below follow the comment right instead.
            foreach (Control control in new Control[] { _title, _type, _status, _priority, _assignedTo, _stage, _labels, _zone, _lot, _company, _dueDate, _description, _decision, _proposedSolution, _includeInReport }) control.Enabled = editable && hasSelection;
            _viewSelector.Enabled = hasSelection; _newComment.Enabled = discussionCapable && hasSelection; if (_addCommentButton != null) _addCommentButton.Enabled = discussionCapable && hasSelection;
            // The report button is shown with report rights or with the company-contributor role.
            // The role check also implies that access is present.
            if (_reportButton != null) { _reportButton.Visible = access != null && access.CanEditReports || companyExport; _reportButton.Text = companyExport ? "Rapport entreprise" : "Compte rendu"; _reportButton.ToolTipText = companyExport ? "Générer un extrait BCF limité à votre entreprise et à vos lots autorisés" : "Générer le compte rendu LANRILOR"; }
            // Runs last so the selection-dependent enabled states override the broader visibility
            // set above.
            UpdateSelectionActions();
        }
        private bool EnsureTopicEditingAllowed()
        {
            // Checks run in this order: project granted, sync finished, edit right. Each failure
            // shows its own message and returns false.
            var access = CurrentPortalAccess;
            if (access == null) { MessageBox.Show("Cette affaire ne fait pas partie de vos accès WE ARE LANRILOR.", "Affaire non autorisée", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            if (!_portalSyncReady) { MessageBox.Show("Le registre central n’est pas encore synchronisé. Attendez la fin de la connexion avant de modifier les sujets.", "Synchronisation requise", MessageBoxButtons.OK, MessageBoxIcon.Information); return false; }
            if (access.CanEditTopics) return true;
            MessageBox.Show("Votre profil peut consulter et commenter les sujets, mais pas modifier le registre BCF.", "Accès en lecture", MessageBoxButtons.OK, MessageBoxIcon.Information); return false;
        }

        private void OnPortalSyncStatus(string message, bool success)
        {
            if (IsDisposed) return;
            // Sync callbacks may arrive on a worker thread, so the call is re-posted to the UI
            // thread. Posting errors, such as a handle already destroyed, are ignored.
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action<string, bool>(OnPortalSyncStatus), message, success); } catch { }
                return;
            }
            SetStatus(message);
            // Status is chosen from the message text: a failure mentioning a scheduled send counts
            // as still working, not as an error.
            if (!success && (message ?? string.Empty).IndexOf("envoi programmé", StringComparison.OrdinalIgnoreCase) >= 0)
            { SetSyncState(SyncVisualState.Working); }
            else if (!success)
            {
                // Either reconnect wording switches the footer to the reconnect state and leaves
                // the time label as it was. Every other failure marks the data as needing to be
                // sent again.
                bool expiredSession = (message ?? string.Empty).IndexOf("reconnect", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (message ?? string.Empty).IndexOf("session portail expirée", StringComparison.OrdinalIgnoreCase) >= 0;
                SetSyncState(expiredSession ? SyncVisualState.Reconnect : SyncVisualState.Error);
                if (!expiredSession)
                {
                    _syncTimeLabel.ForeColor = LanrilorOrange;
                    _syncTimeLabel.Text = "À renvoyer";
                }
            }
            else if ((message ?? string.Empty).IndexOf("en attente", StringComparison.OrdinalIgnoreCase) >= 0)
            { SetSyncState(SyncVisualState.Working); }
            else SetSyncState(SyncVisualState.Ready);
        }

        private void ChangePortalAccount()
        {
            if (MessageBox.Show("Compte connecté : " + (_portalIdentity?.Name ?? CurrentAuthor) + Environment.NewLine + (_portalIdentity?.Email ?? string.Empty) + Environment.NewLine + Environment.NewLine + "Voulez-vous changer de compte ? La session BCF en cours sera enregistrée.", "Mon profil WE ARE LANRILOR", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            // Local work is saved and the outbox flushed before signing out, so nothing pending
            // depends on the old session.
            SaveCurrentTopic(false); SaveProject(false); _workspace?.FlushOutbox(); _portalAuth.SignOut(); _portalIdentity = null;
            if (!EnsurePortalIdentity()) { ShowNoSessionState(); SetStatus("Connexion requise pour reprendre le travail."); return; }
            LoadMetronomeCatalog(false);
            string currentProjectId = _workspace?.Info?.MetronomeProjectId;
            // If the new account is not granted the open workspace's project, the session is
            // closed and the start dialog is shown.
            if (!string.IsNullOrWhiteSpace(currentProjectId) && !_portalIdentity.Projects.Any(project => string.Equals(project.MetronomeId, currentProjectId, StringComparison.OrdinalIgnoreCase))) { ShowNoSessionState(); ShowSessionStart(); }
        }
        private void ReconnectPortalSession()
        {
            // The footer only becomes a link after a portal synchronization
            // error. A second click while the first reconnect window is active
            // would start an overlapping sign-in against the same local queue,
            // so the work itself is explicitly single-flight.
            if (!_syncTimeLabel.IsLink || _portalReconnectRunning) return;
            _portalReconnectRunning = true;
            try
            {
                // Same save-then-sign-out order as an account change. Local changes stay queued
                // for the new session.
                SaveCurrentTopic(false); SaveProject(false); _workspace?.FlushOutbox();
                _portalAuth.SignOut(); _portalIdentity = null;
                SetStatus("Reconnectez votre compte WE ARE LANRILOR. Les modifications locales sont conservées.");
                if (!EnsurePortalIdentity()) { SetStatus("Connexion requise pour envoyer les modifications locales conservées."); SetSyncState(SyncVisualState.Error); return; }
                LoadMetronomeCatalog(false);
                // With a workspace open, the queued changes are sent at once. Without one, the
                // footer just returns to ready.
                if (_workspace != null) SynchronizeNow(); else SetSyncState(SyncVisualState.Ready);
            }
            finally { _portalReconnectRunning = false; }
        }
        private void LoadUserProfile()
        {
            // A missing or unreadable profile file falls back to the Windows account name.
            try { _currentUser.Text = File.Exists(UserProfilePath) ? File.ReadAllText(UserProfilePath).Trim() : Environment.UserName; }
            catch { _currentUser.Text = Environment.UserName; }
        }
        private void SaveUserProfile()
        {
            // The authenticated portal name is the intervenant identity. Writing it
            // back to profile.txt would merely create a stale local fallback.
            if (_portalIdentity != null) return;
            // The parent folder is created first, because a first save on a new machine finds
            // none. Failures are logged and never shown.
            try { string directory = Path.GetDirectoryName(UserProfilePath); if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory); File.WriteAllText(UserProfilePath, CurrentAuthor); }
            catch (Exception error) { PluginLog.Write("Le profil local de l'intervenant n'a pas pu être enregistré.", error); }
        }
    }
}
