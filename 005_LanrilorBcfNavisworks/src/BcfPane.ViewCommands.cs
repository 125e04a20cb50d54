/*
 * Summarises where the visible topics stand on level plans, keeps the grid in step when plan data
 * changes, and moves the model camera to a topic's saved viewpoint. The viewpoint commands capture
 * the current model view, replace or remove a topic's secondary views, or import an image or PDF
 * page as a view without a camera, and they delete snapshot files that no view uses any more. The
 * topic commands close topics, propose their closure or remove them administratively, depending on
 * the user's portal capabilities. New comments are queued for the portal before they are stored
 * locally. Most handlers share the topic selected in the grid, the current store and repository,
 * and the portal identity, and they check again that these have not changed across long or
 * asynchronous steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        /// <summary>
        /// Counts the plan-location state of the given topics only, not of the whole store, and
        /// writes the counts into one label. For example, 10 topics with 6 located, 2 to finalise,
        /// 1 missing and 1 to review give "Plan : 6 / 10 finalisés · 2 à finaliser · 1 à repérer ·
        /// 1 à vérifier".
        /// </summary>
        private void UpdatePlanLocationSummary(IList<BcfTopic> topics)
        {
            // Evaluates each topic once, so the four counts below all read the same set of states.
            var states = topics.Select(topic => _planLocationCatalog.Evaluate(topic).State).ToList();

            int located = states.Count(state => state == PlanLocationState.Located);
            int missing = states.Count(state => state == PlanLocationState.Missing);
            int toFinalize = states.Count(state => state == PlanLocationState.ToFinalize);
            int review = states.Count(state => state == PlanLocationState.Review);
            // The running-refresh notice takes priority. The unverified warning appears only when
            // no refresh is running and there is at least one topic, so an empty list never shows
            // it.
            _planCountLabel.Text =
                "Plan : " + located + " / " + topics.Count +
                " finalisés · " + toFinalize + " à finaliser · " +
                missing + " à repérer · " + review + " à vérifier" +
                (_planCatalogRefreshing
                    ? " · vérification en cours…"
                    : !_planLocationCatalog.Verified && topics.Count > 0
                        ? " · plans non vérifiés"
                        : "");
            // When the catalog is verified, the tooltip explains what the counts cover; otherwise
            // it shows the catalog's own warning text.
            _tooltips.SetToolTip(_planCountLabel, _planLocationCatalog.Verified
                ? "Bilan des sujets actuellement affichés, après recherche et filtres. Repérage et synchronisation restent deux états distincts."
                : _planLocationCatalog.Warning);
        }

        /// <summary>
        /// Redraws the plan column and the summary after plan data changes. It rebuilds the list
        /// only when plan state can change which topics are shown or the order they appear in.
        /// </summary>
        private void RefreshPlanIndicators()
        {
            // Does nothing while the pane is disposed, plans are closing, no store is loaded or a
            // load is in progress, because the grid rows may not match the store at those times.
            if (IsDisposed || _closingPlans || _store == null || _loading) return;
            foreach (DataGridViewRow row in _grid.Rows) UpdatePlanLocationCell(row);
            UpdatePlanLocationSummary(_visibleTopics.ToList());
            // Forces the plan column to repaint, so the updated cell values are drawn without
            // rebuilding the rows.
            _grid.InvalidateColumn(_grid.Columns["PlanStatus"].Index);
            // Only an active plan filter or a sort on plan status makes the shown topics or their
            // order depend on plan state; in every other case the current rows stay valid.
            if (_filterPlan.HasSelection || _sortProperty == "PlanStatus")
            {
                string query = (_search.Text ?? string.Empty).Trim();
                // Recomputes the list the grid would show with the current search text and
                // filters, so it can be compared with the rows on screen by topic Guid, in order.
                var expected = SortTopics(_store.Topics
                    .Where(topic => Matches(topic, query) && MatchesFilters(topic)));
                // If the same Guids appear in the same order, nothing needs rebuilding, and any
                // deferred refresh is cleared as well.
                if (expected.Select(topic => topic.Guid).SequenceEqual(_visibleTopics.Select(topic => topic.Guid)))
                {
                    _planListRefreshPending = false;
                    return;
                }
                if (_topicDirty || _grid.IsCurrentCellInEditMode || IsTopicEditorActive())
                {
                    // Ne jamais reconstruire la grille tant que l'utilisateur peut encore
                    // modifier les champs de sujet : cela perdrait sa saisie.
                    _planListRefreshPending = true;
                    return;
                }
                // Clears the flag before rebuilding, which marks any deferred refresh as done.
                _planListRefreshPending = false;
                RefreshList(null, null);
            }
        }

        /// <summary>
        /// Opens the level-plan window. A window that is still alive is reused; otherwise a new one
        /// is built for the current project access, phase and areas.
        /// </summary>
        private void OpenLevelPlans(object sender, EventArgs e)
        {
            try
            {
                EnsureReady();
                // A disposed form cannot be shown again, so only a live instance is brought to the
                // front.
                if (_planManager != null && !_planManager.IsDisposed)
                {
                    _planManager.Show();
                    _planManager.Activate();
                    return;
                }
                // Captures the store, the model document and the account email now, so that the
                // placement context can tell whether the project, the model or the user changed
                // while the window stayed open.
                PortalProjectAccess access = CurrentPortalAccess ?? throw new InvalidOperationException("Affaire non autorisée.");
                var client = new PlanPortalClient(_portalAuth.PortalUrl, access.Id, _store.Phase);
                var context = new PlanPlacementContext { pane = this, capturedStore = _store, document = _navisworks.Document, access = access, accountEmail = _portalIdentity?.Email, client = client };
                // Plan management requires edit rights and a role other than company_contributor;
                // the role is compared without regard to letter case.
                _planManager = new PlanManagerForm(access.DisplayName, _store.Areas ?? new List<string>(), client,
                    context.RefreshIdentityAsync,
                    access.CanEditTopics && !string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase),
                    context.PlacePlan);
                // Each plan load rebuilds the plan location catalog and refreshes the indicators.
                _planManager.PlansLoaded += context.ApplyPlans;
                // Showing the window with the host form as owner keeps the plan window attached to
                // that form.
                _planManager.Show(FindForm());
            }
            catch (Exception exception) { ShowError("Plans par niveau", exception); }
        }

        /// <summary>
        /// Restores the selected viewpoint's camera in the model and focuses the main window.
        /// Document views have no camera and are refused with a message.
        /// </summary>
        private void GoToView(object sender, EventArgs e)
        {
            try
            {
                BcfTopic topic = GetSelectedTopic() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
                BcfViewpoint viewpoint = GetSelectedViewpoint() ?? throw new InvalidOperationException("Ce sujet ne contient aucun point de vue BCF.");
                if (viewpoint.SnapshotOnly)
                    throw new InvalidOperationException("Cette vue documentaire est une illustration sans caméra. Elle se consulte dans LANRILOR, sans déplacer la maquette.");
                _navisworks.Apply(viewpoint);
                _navisworks.FocusMainWindow();
                // Pads the index to three digits, so topic 7 shows as #007.
                SetStatus("Sujet #" + topic.Index.ToString("000") + " localisé : caméra restaurée et objets BCF sélectionnés dans Navisworks.");
            }
            catch (Exception exception) { ShowError("Impossible de localiser le sujet", exception); }
        }

        /// <summary>
        /// Saves pending edits, then moves to the next visible topic (direction 1) or the previous
        /// one (direction -1), wrapping around, and goes to its view. If any visible topic is open,
        /// resolved and closed topics are skipped; if none is open, every topic is visited.
        /// </summary>
        private void MoveReview(int direction)
        {
            if (_visibleTopics == null || _visibleTopics.Count == 0) return;
            SaveCurrentTopic(false);
            BcfTopic selected = GetSelectedTopic();
            int current = selected == null ? -1 : _visibleTopics.IndexOf(selected);
            // With no selection, forward starts before the first row and backward starts at the
            // first row, so the first step lands on the first or the last topic.
            if (current < 0) current = direction > 0 ? -1 : 0;
            bool openOnly = _visibleTopics.Any(IsOpenTopic);
            // Tries at most Count steps, so each topic, the current one included, is checked once,
            // and the loop ends when no topic qualifies.
            for (int step = 1; step <= _visibleTopics.Count; step++)
            {
                // In C#, % keeps the sign, so with 5 topics -1 % 5 is -1 and the next line
                // corrects it to 4; going forward from index 4 gives 5 % 5 = 0.
                int index = (current + direction * step) % _visibleTopics.Count;
                if (index < 0) index += _visibleTopics.Count;
                BcfTopic candidate = _visibleTopics[index];
                if (openOnly && !IsOpenTopic(candidate)) continue;
                SelectTopic(candidate);
                // GoToView reports its own errors, so a topic without a viewpoint still ends up
                // selected.
                GoToView(this, EventArgs.Empty);
                return;
            }
        }

        /// <summary>
        /// Selects the row whose topic Guid matches, ignoring letter case, makes it the current row
        /// and scrolls it to the top. Nothing happens if the topic is not in the grid.
        /// </summary>
        private void SelectTopic(BcfTopic topic)
        {
            if (topic == null) return;
            _grid.ClearSelection();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var candidate = row.DataBoundItem as BcfTopic;
                if (candidate == null || !string.Equals(candidate.Guid, topic.Guid, StringComparison.OrdinalIgnoreCase)) continue;
                row.Selected = true;
                // Uses the second cell when the row has one, and the first otherwise, so a
                // one-column grid still gets a current cell.
                _grid.CurrentCell = row.Cells[Math.Min(1, row.Cells.Count - 1)];
                _grid.FirstDisplayedScrollingRowIndex = Math.Max(0, row.Index);
                return;
            }
        }

        /// <summary>
        /// Any status other than Resolved or Closed, in any letter case, counts as open. A null
        /// topic is not open.
        /// </summary>
        private static bool IsOpenTopic(BcfTopic topic)
        {
            return topic != null && !string.Equals(topic.Status, "Resolved", StringComparison.OrdinalIgnoreCase) && !string.Equals(topic.Status, "Closed", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Captures the model view again into the selected viewpoint while keeping the viewpoint's
        /// identity, then deletes the old snapshot file.
        /// </summary>
        private void ReplaceCapture(object sender, EventArgs e)
        {
            if (!EnsureTopicEditingAllowed()) return;
            try
            {
                EnsureReady();
                BcfTopic topic = GetSelectedTopic() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
                BcfViewpoint selectedViewpoint = GetSelectedViewpoint() ?? throw new InvalidOperationException("Sélectionnez une vue BCF.");
                string oldSnapshot = selectedViewpoint.SnapshotFile;
                CaptureResult result = _navisworks.CaptureCurrent(_repository, null);
                // The new capture takes the old viewpoint's Guid, saved-viewpoint Guid and name,
                // so the view keeps the same identity. An empty name falls back to "Vue BCF".
                result.Viewpoint.Guid = selectedViewpoint.Guid;
                result.Viewpoint.NavisworksSavedViewpointGuid = selectedViewpoint.NavisworksSavedViewpointGuid;
                result.Viewpoint.DisplayName = string.IsNullOrWhiteSpace(selectedViewpoint.DisplayName) ? "Vue BCF" : selectedViewpoint.DisplayName;
                // The main view is matched by reference. Any other view must still be in the
                // secondary list, where it is replaced at the same position.
                if (ReferenceEquals(selectedViewpoint, topic.Viewpoint)) topic.Viewpoint = result.Viewpoint;
                else
                {
                    int index = topic.AdditionalViewpoints.IndexOf(selectedViewpoint);
                    if (index < 0) throw new InvalidOperationException("La vue secondaire sélectionnée n'est plus disponible.");
                    topic.AdditionalViewpoints[index] = result.Viewpoint;
                }
                topic.ModifiedDate = DateTime.UtcNow;
                topic.ModifiedAuthor = CurrentAuthor;
                // Deletes the old snapshot only after the new viewpoint is in place, and only if a
                // file name was recorded and the file exists.
                if (!string.IsNullOrWhiteSpace(oldSnapshot))
                {
                    string old = _repository.GetSnapshotPath(oldSnapshot);
                    if (File.Exists(old))
                    {
                        File.Delete(old);
                    }
                }
                SaveProject(false);
                // Reloads the viewpoint list with the replaced view selected.
                PopulateViewpoints(topic, result.Viewpoint.Guid);
                SetStatus("Caméra, sélection et capture de « " + result.Viewpoint.DisplayName + " » remplacées.");
            }
            catch (Exception exception) { ShowError("Remplacement impossible", exception); }
        }

        /// <summary>
        /// Adds the current model view to the selected topic as a secondary view. Users who can add
        /// views but cannot edit the topic must describe the view; it is queued as a portal
        /// contribution and kept in the local workspace. Editors save it directly into the project.
        /// </summary>
        private void AddSecondaryView(object sender, EventArgs e)
        {
            try
            {
                EnsureReady();
                BcfTopic topic = GetSelectedTopic() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
                PortalProjectAccess access = CurrentPortalAccess;
                LanrilorHostCapabilities capabilities = LanrilorAccessPolicy.For(access);
                if (!capabilities.CanAddViewOrCapture) throw new InvalidOperationException("Votre profil ne peut pas ajouter de vue à ce sujet.");
                // Creates the list when it is missing, so the count and the Add calls below always
                // work.
                if (topic.AdditionalViewpoints == null) topic.AdditionalViewpoints = new List<BcfViewpoint>();
                CaptureResult result = _navisworks.CaptureCurrent(_repository, null);
                // Numbers the view from the current count, so a topic with two secondary views
                // gets "Vue secondaire 3".
                result.Viewpoint.DisplayName = "Vue secondaire " + (topic.AdditionalViewpoints.Count + 1);
                LanrilorTopicContext.Mark(topic, LanrilorTopicContextKind.ThreeDimensional, LanrilorHostKind.Navisworks3D);
                if (!capabilities.CanEditTopic)
                {
                    // The text entered here becomes the contribution's comment; a default sentence
                    // is filled in beforehand.
                    string prompt = Microsoft.VisualBasic.Interaction.InputBox(
                        "Expliquez ce que montre cette vue. La capture sera rattachée à ce commentaire.",
                        "LANRILOR — Ajouter une vue", "Vue ajoutée depuis Navisworks.");
                    if (string.IsNullOrWhiteSpace(prompt))
                    {
                        if (File.Exists(result.SnapshotPath)) File.Delete(result.SnapshotPath);
                        return;
                    }
                    _portalSync.EnqueueViewContribution(
                        _portalIdentity, access, topic.Guid, result.Viewpoint,
                        result.SnapshotPath, prompt, _repository.AssetsPath);
                    // The view is also kept on the topic locally and saved through the workspace
                    // instead of SaveProject.
                    topic.AdditionalViewpoints.Add(result.Viewpoint);
                    topic.ModifiedDate = DateTime.UtcNow;
                    topic.ModifiedAuthor = CurrentAuthor;
                    _workspace.Save();
                    PopulateViewpoints(topic, result.Viewpoint.Guid);
                    SetStatus("Vue et commentaire conservés localement — synchronisation en arrière-plan.");
                    return;
                }
                topic.AdditionalViewpoints.Add(result.Viewpoint);
                topic.ModifiedDate = DateTime.UtcNow;
                topic.ModifiedAuthor = CurrentAuthor;
                SaveProject(false);
                PopulateViewpoints(topic, result.Viewpoint.Guid);
                SetStatus(result.Viewpoint.DisplayName + " ajoutée au sujet #" + topic.Index.ToString("000") + ".");
            }
            catch (Exception exception) { ShowError("Ajout de la vue secondaire impossible", exception); }
            finally { if (_addViewButton != null) _addViewButton.Enabled = CurrentPortalAccess?.CanCommentTopics == true; }
        }

        /// <summary>
        /// Imports an image, or one page of a PDF, as a secondary view without a camera. Only one
        /// import runs at a time, and disposing the pane cancels the pending asynchronous steps.
        /// The snapshot file is deleted unless the view was actually attached to the topic.
        /// </summary>
        private async void ImportDocumentView(object sender, EventArgs e)
        {
            // The running flag blocks a second import while dialogs or awaits are still pending.
            if (_documentViewImportRunning) return;
            _documentViewImportRunning = true;
            ApplyAccessMode();
            BcfDocumentViewImportResult import = null;
            bool committed = false;
            using (var cancellation = new System.Threading.CancellationTokenSource())
            {
                // Disposing the pane cancels the token passed to InspectAsync and ImportAsync. The
                // handler is removed in finally, before the token source itself is disposed.
                EventHandler disposed = (_, __) => cancellation.Cancel();
                Disposed += disposed;
                try
                {
                    EnsureReady();
                    SaveCurrentTopic(false);
                    BcfTopic topic = GetSelectedTopic() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
                    PortalProjectAccess access = CurrentPortalAccess;
                    if (!LanrilorAccessPolicy.For(access).CanAddViewOrCapture)
                        throw new InvalidOperationException("Votre profil ne peut pas ajouter de vue à ce sujet.");
                    // Captures the store, repository, document identity and access before any
                    // await, so the check after the import can tell whether the context changed in
                    // the meantime.
                    BcfProjectStore store = _store;
                    ProjectRepository repository = _repository;
                    string documentIdentity = CurrentDocumentIdentity();
                    using (var dialog = new OpenFileDialog
                    {
                        Title = "LANRILOR — Document comme vue secondaire",
                        Filter = "Images et PDF (*.png;*.jpg;*.jpeg;*.pdf)|*.png;*.jpg;*.jpeg;*.pdf",
                        Multiselect = false, CheckFileExists = true
                    })
                    {
                        // Cancelling either dialog leaves through finally with no import, so there
                        // is no file to delete.
                        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                        SetStatus("Préparation du document comme vue secondaire…");
                        BcfDocumentViewSource source = await BcfDocumentViewImportService.InspectAsync(dialog.FileName, cancellation.Token);
                        using (var options = new DocumentViewOptionsDialog(source))
                        {
                            if (options.ShowDialog(FindForm()) != DialogResult.OK) return;
                            import = await BcfDocumentViewImportService.ImportAsync(
                                dialog.FileName, options.Page, options.ViewName, repository, cancellation.Token);
                            // After the awaits, aborts if the pane was disposed, if the store,
                            // repository or model document changed, if the topic has left the
                            // store, or if the project access id changed.
                            if (IsDisposed || !ReferenceEquals(store, _store) || !ReferenceEquals(repository, _repository) || documentIdentity != CurrentDocumentIdentity() || !store.Topics.Contains(topic) || access?.Id != CurrentPortalAccess?.Id)
                                throw new InvalidOperationException("Le document ou l'affaire a changé pendant l'import. Relancez l'import dans le sujet voulu.");
                            // Evaluates the rights again from the current access, because they may
                            // have changed during the import.
                            LanrilorHostCapabilities importCapabilities = LanrilorAccessPolicy.For(CurrentPortalAccess);
                            if (!importCapabilities.CanAddViewOrCapture)
                                throw new InvalidOperationException("Votre droit d'ajout de vue a changé.");
                            // Users without edit rights also queue the view as a portal
                            // contribution; in both cases the view is then appended to the topic
                            // locally.
                            if (!importCapabilities.CanEditTopic)
                            {
                                _portalSync.EnqueueViewContribution(
                                    _portalIdentity, access, topic.Guid, import.Viewpoint,
                                    import.SnapshotPath,
                                    "Vue documentaire : " + options.ViewName, repository.AssetsPath);
                            }
                            BcfDocumentViewImportService.AppendToTopic(topic, import, CurrentAuthor);
                            // Sets committed before saving, so a failed save does not delete a
                            // file that the topic now refers to.
                            committed = true;
                            // Editors save through SaveProject. Other users save the workspace, or
                            // the captured repository and store when there is no workspace.
                            if (importCapabilities.CanEditTopic) SaveProject(false);
                            else if (_workspace != null) _workspace.Save();
                            else repository.Save(store);
                            PopulateViewpoints(topic, import.Viewpoint.Guid);
                            UpdateSelectionActions();
                            SetStatus("Vue documentaire ajoutée, sans caméra ni remplacement — conservée localement, synchronisation en arrière-plan.");
                        }
                    }
                }
                catch (OperationCanceledException) { if (!IsDisposed) SetStatus("Import du document annulé, vues existantes conservées."); }
                catch (Exception exception) { if (!IsDisposed) ShowError("Import du document comme vue impossible", exception); }
                finally
                {
                    Disposed -= disposed;
                    // Removes the file of an import that produced a snapshot but was never
                    // attached, whether because of cancellation, a changed context or an error.
                    if (!committed && import != null && File.Exists(import.SnapshotPath)) File.Delete(import.SnapshotPath);
                    _documentViewImportRunning = false;
                    // Applies the access mode again only while the pane still exists.
                    if (!IsDisposed) ApplyAccessMode();
                }
            }
        }

        /// <summary>
        /// Removes the selected secondary view after the user confirms and deletes its snapshot
        /// file. The main view cannot be removed, only replaced.
        /// </summary>
        private void DeleteSecondaryView(object sender, EventArgs e)
        {
            if (!EnsureTopicEditingAllowed()) return;
            BcfTopic topic = GetSelectedTopic();
            BcfViewpoint viewpoint = GetSelectedViewpoint();
            if (topic == null || viewpoint == null) return;
            if (ReferenceEquals(viewpoint, topic.Viewpoint))
            {
                MessageBox.Show("La vue principale ne peut pas être supprimée. Vous pouvez la remplacer avec « Actualiser capture/vue ».",
                    "LANRILOR BCF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show("Supprimer « " + viewpoint.DisplayName + " » de ce sujet ?", "LANRILOR BCF",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            topic.AdditionalViewpoints.Remove(viewpoint);
            if (!string.IsNullOrWhiteSpace(viewpoint.SnapshotFile))
            {
                string path = _repository.GetSnapshotPath(viewpoint.SnapshotFile);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
            SaveProject(false);
            // Afterwards reselects the main view, or no view if the topic has no main view.
            PopulateViewpoints(topic, topic.Viewpoint?.Guid);
            SetStatus("Vue secondaire supprimée.");
        }

        /// <summary>
        /// Closes the selected topics instead of removing them. Users who can close set the status
        /// to Closed on every selected topic. Users who can only propose closure send a request to
        /// the portal for exactly one topic, which stays open.
        /// </summary>
        private async void DeleteTopic(object sender, EventArgs e)
        {
            List<BcfTopic> selected = GetSelectedTopics();
            if (selected.Count == 0) return;
            PortalProjectAccess access = CurrentPortalAccess;
            var capabilities = LanrilorAccessPolicy.For(access);
            if (!capabilities.CanCloseTopic)
            {
                // Proposing requires both the capability and a signed-in identity; otherwise the
                // user is told they cannot close the topic.
                if (!capabilities.CanProposeClosure || _portalIdentity == null)
                {
                    MessageBox.Show("Votre profil ne peut pas clore ce sujet.", "Action non autorisée", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Proposals are limited to one topic so that each one is confirmed on its own.
                if (selected.Count != 1)
                {
                    MessageBox.Show("Proposez la clôture d'un sujet à la fois afin de conserver une validation explicite.", "LANRILOR BCF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // No is the default button, so pressing Enter does not send the proposal.
                if (MessageBox.Show("Proposer la clôture du sujet « " + selected[0].Title + " » ?\r\n\r\nLANRILOR devra encore valider la clôture.",
                    "Proposer la clôture", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                try
                {
                    await _portalSync.ProposeClosureAsync(_portalIdentity, access, selected[0].Guid);
                    SetStatus("Clôture proposée — le sujet reste ouvert jusqu'à validation par LANRILOR.");
                    // Starts a portal pull after a successful proposal.
                    BeginPortalPull();
                }
                catch (Exception exception) { ShowError("Proposition de clôture impossible", exception); }
                return;
            }
            if (!EnsureTopicEditingAllowed()) return;
            // One topic is named by its title, and several are summarised by their count, for
            // example "3 sujets sélectionnés".
            string description = selected.Count == 1 ? "le sujet « " + selected[0].Title + " »" : selected.Count + " sujets sélectionnés";
            if (MessageBox.Show(
                "Clore " + description + " ?" + Environment.NewLine + Environment.NewLine +
                "Le sujet restera dans le registre partagé afin de conserver toute la traçabilité du projet.",
                "Clore dans le registre BCF", MessageBoxButtons.YesNo, MessageBoxIcon.Information,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // Closes all selected topics and saves once, then rebuilds the list, passing the first
            // selected topic's Guid to RefreshList.
            foreach (BcfTopic topic in selected)
            {
                topic.Status = "Closed";
                topic.ModifiedDate = DateTime.UtcNow;
                topic.ModifiedAuthor = CurrentAuthor;
            }
            SaveProject(false);
            RefreshList(selected[0].Guid, null);
            SetStatus(selected.Count + " sujet(s) clos — historique conservé dans la session partagée.");
        }

        /// <summary>
        /// Removes topics administratively. It requires the delete right and an identity, asks for
        /// confirmation, archives the topics on the portal and only then removes them from the
        /// local store.
        /// </summary>
        private async void PermanentlyDeleteTopics(object sender, EventArgs e)
        {
            if (!EnsureTopicEditingAllowed()) return;
            var access = CurrentPortalAccess;
            if (access == null || !access.CanDeleteTopics || _portalIdentity == null)
            {
                MessageBox.Show(
                    "Seul un administrateur désigné peut supprimer définitivement un sujet. Pour les autres utilisateurs, supprimer signifie clore le sujet en conservant sa traçabilité.",
                    "Suppression protégée", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            List<BcfTopic> selected = GetSelectedTopics();
            if (selected.Count == 0) return;
            string description = selected.Count == 1 ? "le sujet « " + selected[0].Title + " »" : selected.Count + " sujets sélectionnés";
            if (MessageBox.Show(
                "Retirer du registre central " + description + " ?" + Environment.NewLine + Environment.NewLine +
                "Cette action administrative masque les sujets pour tous les participants. Une copie immuable est conservée dans l’historique et reste restaurable par un administrateur.",
                "Retrait administratif", MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            try
            {
                SetStatus("Archivage administratif dans le registre central…");
                var store = _store;
                var workspace = _workspace;
                var repository = _repository;
                // The topics are removed locally only after the portal call completes. If the call
                // throws, they stay in the store and an error is shown.
                await _portalSync.DeleteTopicsAsync(_portalIdentity, access, selected.Select(topic => topic.Guid));
                foreach (BcfTopic topic in selected)
                {
                    store.Topics.Remove(topic);
                }
                // Clears the editing Guid, because the topic being edited may be one of those just
                // removed.
                if (ReferenceEquals(store, _store)) _editingTopicGuid = string.Empty;
                if (workspace != null) workspace.Save();
                else repository.Save(store);
                RefreshList(null, null);
                SetStatus(selected.Count + " sujet(s) retiré(s) du registre — copie historique conservée.");
            }
            catch (Exception exception) { ShowError("Retrait administratif impossible", exception); }
        }

        /// <summary>
        /// Handles the grid shortcuts: Ctrl+M edits the selection, Ctrl+Left and Ctrl+Right step
        /// through the topics, Ctrl+Enter goes to the view and Delete closes topics. Each key
        /// handled here is suppressed so the grid does not also act on it.
        /// </summary>
        private void HandleGridKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.M)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                EditSelectedTopics(sender, EventArgs.Empty);
                return;
            }
            if (e.Control && e.KeyCode == Keys.Left)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                MoveReview(-1);
                return;
            }
            if (e.Control && e.KeyCode == Keys.Right)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                MoveReview(1);
                return;
            }
            if (e.Control && e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                GoToView(sender, EventArgs.Empty);
                return;
            }
            // Delete goes to DeleteTopic, which closes topics or proposes closure rather than
            // removing them.
            if (e.KeyCode != Keys.Delete) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            DeleteTopic(sender, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the distinct topics of the selected rows, or the current topic when no whole row
        /// is selected, so selecting a single cell still yields one topic. The result can be empty.
        /// </summary>
        private List<BcfTopic> GetSelectedTopics()
        {
            List<BcfTopic> topics = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(row => row.DataBoundItem as BcfTopic).Where(topic => topic != null).Distinct().ToList();
            if (topics.Count == 0)
            {
                BcfTopic current = GetSelectedTopic();
                if (current != null) topics.Add(current);
            }
            return topics;
        }

        /// <summary>
        /// Queues a new comment for the portal and keeps it on the topic locally. It requires text
        /// or at least one draft attachment, a finished portal sync, comment rights and a signed-in
        /// identity; when the identity is missing it returns without a message.
        /// </summary>
        private void AddComment(object sender, EventArgs e)
        {
            BcfTopic topic = GetSelectedTopic();
            if (topic == null || (string.IsNullOrWhiteSpace(_newComment.Text) && _commentDraftFiles.Count == 0)) return;
            if (!_portalSyncReady)
            {
                MessageBox.Show("Le registre central n’est pas encore synchronisé. Attendez la fin de la connexion avant d’ajouter un commentaire.",
                    "Synchronisation requise", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            PortalProjectAccess access = CurrentPortalAccess;
            if (access == null || !access.CanCommentTopics)
            {
                MessageBox.Show("Votre profil dispose d'un accès en consultation seule.", "Commentaire non autorisé", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The text is trimmed, so a comment made only of attachments is sent with empty text.
            string text = _newComment.Text.Trim();
            if (_portalIdentity == null) return;
            try
            {
                    // Copies the attachments into a new list, so clearing the draft files
                    // afterwards leaves the comment's attachments intact.
                    var comment = new BcfComment
                    {
                        Author = CurrentAuthor, CreatedByUserId = _portalIdentity.Id,
                        Text = text, Attachments = new List<BcfCommentAttachment>(_commentDraftFiles)
                    };
                    // Queues the comment as a "create" contribution before adding it locally, so
                    // if queueing fails the topic and the draft stay unchanged.
                    _portalSync.EnqueueCommentContribution(
                        _portalIdentity, access, topic.Guid, comment,
                        _repository.AssetsPath, "create", null);
                    topic.Comments.Add(comment);
                    topic.ModifiedDate = DateTime.UtcNow;
                    topic.ModifiedAuthor = CurrentAuthor;
                    _newComment.Clear(); _commentDraftFiles.Clear(); UpdateCommentFilesLabel();
                    if (_workspace != null) _workspace.Save();
                    else _repository?.Save(_store);
                // Reloads the comments so the new one is shown.
                LoadComments(topic);
                _grid.Invalidate();
                SetStatus("Commentaire conservé localement — synchronisation en arrière-plan.");
            }
            catch (Exception exception) { ShowError("Enregistrement du commentaire impossible", exception); }
            finally { if (!IsDisposed && _addCommentButton != null) _addCommentButton.Enabled = CurrentPortalAccess?.CanCommentTopics == true; }
        }
        /// <summary>
        /// Shows nothing when there are no drafts; otherwise shows the count and the file names,
        /// for example "2 pièce(s) jointe(s) · a.png, b.pdf".
        /// </summary>
        private void UpdateCommentFilesLabel()
        {
            _commentFilesLabel.Text = _commentDraftFiles.Count == 0 ? string.Empty : _commentDraftFiles.Count + " pièce(s) jointe(s) · " + string.Join(", ", _commentDraftFiles.Select(file => file.FileName));
        }
    }
}
