/*
 * Drives the comment and issue-list side of the panel. Draft attachments gather in
 * _commentDraftFiles, capped at five. Edits and deletions of one's own comments replace the stored
 * comment with a changed copy, queue it on _portalSync, save locally and reload the comment list.
 * Published contributions and numbering resets funnel into RefreshList. RefreshList rebuilds
 * filter options, filters and sorts _store.Topics into the grid, and restores the selection and
 * scroll position before loading the selected topic.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        /// <summary>
        /// Adds user-picked files to the unsent comment draft. Nothing happens without a selected
        /// topic or comment permission; "!= true" also treats a null CurrentPortalAccess as denied.
        /// </summary>
        private void AttachCommentFiles(object sender, EventArgs e)
        {
            try
            {
                if (GetSelectedTopic() == null || CurrentPortalAccess?.CanCommentTopics != true) return;
                using (OpenFileDialog dialog = new OpenFileDialog
                {
                    Multiselect = true,
                    Filter = "Pièces jointes (*.png;*.jpg;*.jpeg;*.pdf;*.txt;*.csv;*.docx;*.xlsx)|*.png;*.jpg;*.jpeg;*.pdf;*.txt;*.csv;*.docx;*.xlsx"
                })
                {
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                    // The limit counts files already in the draft. With 3 drafted and 3 picked, 6
                    // > 5 throws and none of the picked files are added.
                    if (_commentDraftFiles.Count + dialog.FileNames.Length > 5)
                        throw new InvalidDataException("Cinq pièces jointes maximum par commentaire.");
                    // The dialog's paths go through BcfCommentFiles.StageFiles with the assets
                    // folder, and its results are what the draft keeps.
                    _commentDraftFiles.AddRange(BcfCommentFiles.StageFiles(dialog.FileNames, _repository.AssetsPath));
                    UpdateCommentFilesLabel();
                }
            }
            catch (Exception ex) { ShowError("Pièce jointe impossible", ex); }
        }
        private void CaptureCommentIllustration(object sender, EventArgs e)
        {
            try
            {
                if (GetSelectedTopic() == null || CurrentPortalAccess?.CanCommentTopics != true) return;
                // A capture adds exactly one file, so checking for a full draft before capturing
                // is enough to stay within five.
                if (_commentDraftFiles.Count >= 5) throw new InvalidDataException("Cinq pièces jointes maximum.");
                // The current Navisworks view is captured with a null second argument, and only
                // its SnapshotPath is used, staged like any attached file.
                CaptureResult capture = _navisworks.CaptureCurrent(_repository, null);
                _commentDraftFiles.AddRange(BcfCommentFiles.StageFiles(new[] { capture.SnapshotPath }, _repository.AssetsPath));
                UpdateCommentFilesLabel();
                SetStatus("Vue graphique figée jointe au brouillon du commentaire, sans ajouter de vue au sujet.");
            }
            catch (Exception ex) { ShowError("Illustration impossible", ex); }
        }
        /// <summary>
        /// Opens a small editor on the selected comment, allowed only when the user may comment and
        /// IsOwn accepts the comment for _portalIdentity.
        /// </summary>
        private void EditOwnComment(object sender, EventArgs e)
        {
            BcfTopic topic = GetSelectedTopic();
            BcfComment comment = _comments.SelectedItem as BcfComment;
            if (topic == null || CurrentPortalAccess?.CanCommentTopics != true || !BcfCommentFiles.IsOwn(comment, _portalIdentity)) return;
            using (Form dialog = new Form { Text = "Modifier mon commentaire", Width = 650, Height = 350, StartPosition = FormStartPosition.CenterParent })
            {
                TextBox box = new TextBox { Multiline = true, Dock = DockStyle.Fill, Text = comment.Text, ScrollBars = ScrollBars.Vertical };
                Button save = new Button { Text = "Enregistrer", Dock = DockStyle.Bottom, Height = 42, DialogResult = DialogResult.OK };
                dialog.Controls.Add(box); dialog.Controls.Add(save); dialog.AcceptButton = save;
                if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                try
                {
                    // Works on a copy so the stored comment stays untouched if validation or
                    // queueing throws.
                    BcfComment edited = CopyComment(comment);
                    edited.Text = box.Text.Trim();
                    // Trimmed empty text is accepted only when the comment still carries
                    // attachments.
                    if (edited.Text.Length == 0 && edited.Attachments.Count == 0)
                        throw new InvalidDataException("Le commentaire ne peut pas être vide.");
                    edited.ModifiedDate = DateTime.UtcNow;
                    edited.ModifiedAuthor = CurrentAuthor;
                    edited.ModifiedByUserId = _portalIdentity.Id;
                    // The "update" contribution also carries the original comment's previous
                    // ModifiedDate as a round-trip UTC string, or null if it was never modified.
                    // The local list changes only after queueing succeeds.
                    _portalSync.EnqueueCommentContribution(_portalIdentity, CurrentPortalAccess, topic.Guid, edited, _repository.AssetsPath,
                        "update", comment.ModifiedDate?.ToUniversalTime().ToString("o"));
                    // The edited copy takes the original's slot, which keeps the comment order
                    // unchanged.
                    topic.Comments[topic.Comments.IndexOf(comment)] = edited;
                    // Saves through the workspace when one is open, otherwise straight to the
                    // repository with the current store.
                    if (_workspace != null) _workspace.Save(); else _repository.Save(_store);
                    LoadComments(topic);
                    SetStatus("Modification conservée localement — synchronisation en arrière-plan.");
                }
                catch (Exception ex) { ShowError("Modification impossible", ex); }
            }
        }
        /// <summary>
        /// Marks the user's own comment as deleted after confirmation, using the same ownership and
        /// permission checks as editing.
        /// </summary>
        private void DeleteOwnComment(object sender, EventArgs e)
        {
            BcfTopic topic = GetSelectedTopic();
            BcfComment comment = _comments.SelectedItem as BcfComment;
            if (topic == null || CurrentPortalAccess?.CanCommentTopics != true || !BcfCommentFiles.IsOwn(comment, _portalIdentity)) return;
            if (MessageBox.Show("Supprimer votre commentaire ?", "LANRILOR", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                // The comment is not removed from topic.Comments. A copy stamped with DeletedDate
                // and DeletedByUserId replaces it, and a "delete" contribution is queued.
                BcfComment edited = CopyComment(comment);
                edited.DeletedDate = DateTime.UtcNow;
                edited.DeletedByUserId = _portalIdentity.Id;
                _portalSync.EnqueueCommentContribution(_portalIdentity, CurrentPortalAccess, topic.Guid, edited, _repository.AssetsPath,
                    "delete", comment.ModifiedDate?.ToUniversalTime().ToString("o"));
                topic.Comments[topic.Comments.IndexOf(comment)] = edited;
                if (_workspace != null) _workspace.Save(); else _repository.Save(_store);
                // Invalidates the grid so row cells that depend on comments repaint.
                LoadComments(topic); _grid.Invalidate();
                SetStatus("Suppression conservée localement — synchronisation en arrière-plan.");
            }
            catch (Exception ex) { ShowError("Suppression impossible", ex); }
        }
        /// <summary>
        /// Builds a new comment with every field copied. Attachments becomes a new list holding the
        /// same attachment objects, so adding or removing on the copy leaves the original's list
        /// alone.
        /// </summary>
        private static BcfComment CopyComment(BcfComment value)
        {
            return new BcfComment
            {
                Guid = value.Guid, Author = value.Author, CreatedByUserId = value.CreatedByUserId, Date = value.Date, Text = value.Text,
                ViewpointGuid = value.ViewpointGuid, ModifiedDate = value.ModifiedDate, ModifiedAuthor = value.ModifiedAuthor,
                ModifiedByUserId = value.ModifiedByUserId, DeletedDate = value.DeletedDate, DeletedByUserId = value.DeletedByUserId,
                Attachments = value.Attachments.ToList()
            };
        }
        /// <summary>
        /// Opens one of the selected comment's attachments in its default application. Attachments
        /// for the whole selected topic are cached first, then the file path is resolved from the
        /// assets folder.
        /// </summary>
        private async void OpenCommentFiles(object sender, EventArgs e)
        {
            BcfTopic topic = GetSelectedTopic();
            BcfComment comment = _comments.SelectedItem as BcfComment;
            if (topic == null || comment == null || comment.Attachments.Count == 0) return;
            try
            {
                await _portalSync.CacheCommentAttachmentsAsync(_portalIdentity, CurrentPortalAccess, new[] { topic }, _repository.AssetsPath);
                // With a single attachment it opens at once. With several, a picker list is shown
                // and the chosen entry replaces this default.
                BcfCommentAttachment attachment = comment.Attachments[0];
                if (comment.Attachments.Count > 1)
                {
                    using (Form dialog = new Form { Text = "Pièces jointes", Width = 480, Height = 320, StartPosition = FormStartPosition.CenterParent })
                    {
                        ListBox list = new ListBox { Dock = DockStyle.Fill, DataSource = comment.Attachments, DisplayMember = "FileName" };
                        Button open = new Button { Dock = DockStyle.Bottom, Height = 40, Text = "Ouvrir", DialogResult = DialogResult.OK };
                        dialog.Controls.Add(list); dialog.Controls.Add(open);
                        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
                        // SelectedItem may be null, and the null check below then skips opening.
                        attachment = list.SelectedItem as BcfCommentAttachment;
                    }
                }
                // UseShellExecute hands the resolved local path to the shell, which opens it with
                // the program registered for its file type.
                if (attachment != null) Process.Start(new ProcessStartInfo(BcfCommentFiles.ResolveLocalPath(_repository.AssetsPath, attachment.LocalFile)) { UseShellExecute = true });
            }
            catch (Exception ex) { ShowError("Lecture de la pièce jointe impossible", ex); }
        }
        /// <summary>
        /// Reacts to a contribution published for topicId. BeginInvoke needs a live window handle,
        /// so a disposed or handle-less pane ignores the event. The work is queued onto the UI
        /// thread.
        /// </summary>
        private void OnContributionPublished(string topicId, PortalBcfRemoteComment remote)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(new Action(() =>
            {
                if (_store == null) return;
                // An empty search matches everything, because IndexOf of an empty string returns
                // 0. So only a non-blank search can cause the refresh to be skipped.
                bool visible = remote.body.IndexOf(_search.Text ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0 || remote.author.IndexOf(_search.Text ?? string.Empty, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!string.IsNullOrWhiteSpace(_search.Text) && !visible) return;
                string selected = GetSelectedTopic()?.Guid;
                // The published topic is reselected alone and reloaded only if it was already
                // selected and the remote comment is not a deletion.
                bool reselect = string.Equals(selected, topicId, StringComparison.OrdinalIgnoreCase) && remote.deletedAt == null;
                RefreshList(selected, reselect ? new[] { topicId } : null);
                if (reselect) LoadSelectedTopic();
            }));
        }

        /// <summary>
        /// Builds a new issue with the next allocated index, an automatic title, a prepared primary
        /// viewpoint and fixed defaults: type Issue, status Active, priority Normal. Stage comes
        /// from the store's phase, and the current user is both creator and modifier.
        /// </summary>
        private BcfTopic CreateTopic(string title, BcfViewpoint viewpoint)
        {
            int next = NextIndex();
            return new BcfTopic
            {
                Index = next,
                Title = AutomaticTitle(title, next),
                Viewpoint = PreparePrimaryViewpoint(viewpoint),
                TopicType = "Issue",
                Status = "Active",
                Priority = "Normal",
                Stage = NormalizePhase(_store?.Phase),
                CreationAuthor = CurrentAuthor,
                ModifiedAuthor = CurrentAuthor
            };
        }

        /// <summary>
        /// Index allocation is delegated entirely to BcfTopicNumbering against the current store.
        /// </summary>
        private int NextIndex()
        {
            return BcfTopicNumbering.Allocate(_store);
        }
        /// <summary>
        /// Renumbers every topic in the session after explicit confirmation. Pending edits are
        /// saved first, and the selection is kept by GUID, which survives renumbering.
        /// </summary>
        private void ResetTopicNumbering(object sender, EventArgs e)
        {
            try
            {
                EnsureReady();
                if (!EnsureTopicEditingAllowed()) return;
                SaveCurrentTopic(false);
                // An empty session only gets an information message; no reset or save happens.
                if (_store.Topics.Count == 0)
                {
                    MessageBox.Show("La session ne contient aucun sujet à numéroter.", "Numérotation BCF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult confirmation = MessageBox.Show(
                    "Réinitialiser la numérotation de cette session ?\n\n" +
                    "Les sujets seront renumérotés #001, #002, etc. Cette action est volontaire : en dehors de cette commande, chaque numéro reste définitivement attaché à son sujet.",
                    "Réinitialiser les numéros BCF", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (confirmation != DialogResult.Yes) return;
                string selected = GetSelectedTopic()?.Guid;
                BcfTopicNumbering.Reset(_store);
                SaveProject(false);
                RefreshList(selected);
                SetStatus("Numérotation BCF réinitialisée pour cette session.");
            }
            catch (Exception ex) { ShowError("Réinitialisation impossible", ex); }
        }
        /// <summary>
        /// Rebuilds the grid from _store. selectGuid, or else the current topic, becomes the
        /// current row. selectedGuids, or else the present multi-selection, are re-selected.
        /// </summary>
        private void RefreshList(string selectGuid = null, IEnumerable<string> selectedGuids = null)
        {
            if (_store == null) return;
            _planListRefreshPending = false;
            string stableSelection = FirstNonEmpty(selectGuid, GetSelectedTopic()?.Guid);
            HashSet<string> preservedGuids = new HashSet<string>(selectedGuids ?? SelectedTopicGuids(), StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(stableSelection)) preservedGuids.Add(stableSelection);
            int displayedRow = -1;
            // Reading the scroll position and restoring it later are both wrapped in catch-all
            // blocks, so a failing scroll query never aborts the refresh.
            try { displayedRow = _grid.FirstDisplayedScrollingRowIndex; } catch { }
            // _loading is restored to its earlier value rather than false, so a refresh nested
            // inside another loading phase leaves the outer flag set.
            bool wasLoading = _loading;
            _loading = true;
            try
            {
                PopulateFilterOptions();
                string query = (_search.Text ?? string.Empty).Trim();
                List<BcfTopic> visible = _store.Topics
                    .Where(topic => Matches(topic, query) && MatchesFilters(topic))
                    .ToList();
                visible = SortTopics(visible);
                _visibleTopics = new BindingList<BcfTopic>(visible);
                _grid.DataSource = _visibleTopics;
                _grid.ClearSelection();
                _projectLabel.Text = _store.ProjectName + "  ·  " + _store.Topics.Count + " sujet(s)  ·  " + (_store.Models?.Count ?? 0) + " maquette(s)";
                // Shows a plain count when nothing is filtered out, e.g. "40 sujet(s)", otherwise
                // visible over total, e.g. "12 / 40".
                _listCountLabel.Text = visible.Count == _store.Topics.Count ? visible.Count + " sujet(s)" : visible.Count + " / " + _store.Topics.Count;
                UpdatePlanLocationSummary(visible);
                UpdateSortGlyph();
                DataGridViewRow current = null;
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    UpdatePlanLocationCell(row);
                    string guid = (row.DataBoundItem as BcfTopic)?.Guid;
                    if (!string.IsNullOrWhiteSpace(guid) && preservedGuids.Contains(guid)) row.Selected = true;
                    if (string.Equals(guid, stableSelection, StringComparison.OrdinalIgnoreCase)) current = row;
                }
                // The current cell goes to column 1 when the row has one, or column 0 for a
                // single-cell row. Fallbacks are the first selected row, then the first grid row.
                if (current != null)
                    _grid.CurrentCell = current.Cells[Math.Min(1, current.Cells.Count - 1)];
                else if (_grid.SelectedRows.Count > 0)
                    _grid.CurrentCell = _grid.SelectedRows[0].Cells[Math.Min(1, _grid.SelectedRows[0].Cells.Count - 1)];
                else if (_grid.Rows.Count > 0)
                {
                    _grid.Rows[0].Selected = true;
                    _grid.CurrentCell = _grid.Rows[0].Cells[Math.Min(1, _grid.Rows[0].Cells.Count - 1)];
                }
                // Assigning CurrentCell can change which rows are selected. When any preserved
                // topic is still visible, the selection is applied again so exactly the preserved
                // rows stay selected.
                if (_grid.Rows.Cast<DataGridViewRow>().Any(row =>
                    preservedGuids.Contains((row.DataBoundItem as BcfTopic)?.Guid ?? string.Empty)))
                {
                    foreach (DataGridViewRow row in _grid.Rows)
                        row.Selected = preservedGuids.Contains((row.DataBoundItem as BcfTopic)?.Guid ?? string.Empty);
                }
                if (displayedRow >= 0 && displayedRow < _grid.Rows.Count)
                {
                    try { _grid.FirstDisplayedScrollingRowIndex = displayedRow; }
                    catch { }
                }
            }
            finally { _loading = wasLoading; }
            // Runs after the finally block, so topic loading sees _loading back at its earlier
            // value.
            LoadSelectedTopic();
            UpdateSelectionActions();
        }
        /// <summary>
        /// Rebuilds the zone, trade, company, status and priority choices from the values present
        /// in the current topics. _loadingFilters marks the rebuild for as long as it runs.
        /// </summary>
        private void PopulateFilterOptions()
        {
            if (_store == null) return;
            _loadingFilters = true;
            try
            {
                SetFilterItems(_filterZone, "Toutes les zones", _store.Topics.Select(topic => topic.Zone), false);
                SetFilterItems(_filterLot, "Tous les lots", _store.Topics.Select(topic => topic.Lot), false);
                SetFilterItems(_filterCompany, "Toutes les entreprises", _store.Topics.Select(topic => topic.Company), false);
                SetFilterItems(_filterStatus, "Tous les statuts", _store.Topics.Select(topic => topic.Status), true);
                SetFilterItems(_filterPriority, "Toutes les priorités", _store.Topics.Select(topic => topic.Priority), false, PriorityLabel);
            }
            finally { _loadingFilters = false; }
        }
        /// <summary>
        /// Blank values are dropped, and values differing only in case collapse into one option,
        /// sorted culture-aware. E.g. "Haute", "haute" and " " give a single option. The label
        /// comes from the formatter if given, else StatusLabel when statusLabels is set, else the
        /// raw value.
        /// </summary>
        private static void SetFilterItems(LanrilorCheckedFilter combo, string placeholder, IEnumerable<string> values, bool statusLabels, Func<string, string> formatter = null)
        {
            combo.SetItems(
                placeholder,
                (values ?? Enumerable.Empty<string>())
                    .Where(item => !string.IsNullOrWhiteSpace(item))
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(item => item, StringComparer.CurrentCultureIgnoreCase)
                    .Select(value => new LanrilorFilterOption(value, formatter != null ? formatter(value) : statusLabels ? StatusLabel(value) : value, false)));
        }
        /// <summary>
        /// A topic stays visible only if every filter accepts it. The plan, comment and update
        /// filters test option keys through predicates: "with"/"without" and
        /// "unread"/"updated"/"original".
        /// </summary>
        private bool MatchesFilters(BcfTopic topic)
        {
            return _filterZone.Matches(topic.Zone)
                && _filterLot.Matches(topic.Lot)
                && _filterCompany.Matches(topic.Company)
                && _filterStatus.Matches(topic.Status)
                && _filterPriority.Matches(topic.Priority)
                && _filterPlan.Matches(value => _planLocationCatalog.Evaluate(topic).Matches(value))
                && _filterComments.Matches(value => value == "with" && BcfTopicFacts.HasComments(topic) || value == "without" && !BcfTopicFacts.HasComments(topic))
                && _filterUpdated.Matches(value =>
                    value == "unread" && TopicIsUnread(topic) ||
                    value == "updated" && BcfTopicFacts.WasUpdated(topic) ||
                    value == "original" && !BcfTopicFacts.WasUpdated(topic));
        }
        /// <summary>
        /// Sorts by the property name stored in the clicked column's Tag. Row-header clicks (index
        /// -1) and untagged columns are ignored. The same column flips the direction, while a new
        /// column starts ascending.
        /// </summary>
        private void SortByColumn(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.ColumnIndex < 0) return;
            string property = Convert.ToString(_grid.Columns[e.ColumnIndex].Tag);
            if (string.IsNullOrWhiteSpace(property)) return;
            // Pending edits to the current topic are saved before the list is rebuilt.
            SaveCurrentTopic(false);
            if (string.Equals(_sortProperty, property, StringComparison.OrdinalIgnoreCase))
                _sortAscending = !_sortAscending;
            else
            {
                _sortProperty = property;
                _sortAscending = true;
            }
            RefreshList(GetSelectedTopic()?.Guid);
        }
        private List<BcfTopic> SortTopics(IEnumerable<BcfTopic> source)
        {
            IEnumerable<BcfTopic> items = source ?? Enumerable.Empty<BcfTopic>();
            if (string.Equals(_sortProperty, "Index", StringComparison.OrdinalIgnoreCase))
                return (_sortAscending ? items.OrderBy(topic => topic.Index) : items.OrderByDescending(topic => topic.Index)).ToList();
            // Missing due dates sort last in both directions: MaxValue when ascending, MinValue
            // when descending. E.g. ascending gives 03-01, 05-01, then the null. Ties fall back to
            // ascending Index.
            if (string.Equals(_sortProperty, "DueDate", StringComparison.OrdinalIgnoreCase))
                return (_sortAscending
                    ? items.OrderBy(topic => topic.DueDate ?? DateTime.MaxValue).ThenBy(topic => topic.Index)
                    : items.OrderByDescending(topic => topic.DueDate ?? DateTime.MinValue).ThenBy(topic => topic.Index)).ToList();
            // Status, priority and plan columns are compared by their display labels, so the order
            // follows the text the user sees.
            Func<BcfTopic, string> valueSelector;
            switch (_sortProperty)
            {
                case "Title": valueSelector = topic => topic.Title; break;
                case "Zone": valueSelector = topic => topic.Zone; break;
                case "Lot": valueSelector = topic => topic.Lot; break;
                case "Company": valueSelector = topic => topic.Company; break;
                case "Status": valueSelector = topic => StatusLabel(topic.Status); break;
                case "Priority": valueSelector = topic => PriorityLabel(topic.Priority); break;
                case "PlanStatus": valueSelector = topic => _planLocationCatalog.Evaluate(topic).Label; break;
                // An unknown or unset sort property falls back to sorting by title.
                default: valueSelector = topic => topic.Title; break;
            }
            // Ties always break by ascending Index, whatever the chosen direction.
            return (_sortAscending
                ? items.OrderBy(valueSelector, StringComparer.CurrentCultureIgnoreCase).ThenBy(topic => topic.Index)
                : items.OrderByDescending(valueSelector, StringComparer.CurrentCultureIgnoreCase).ThenBy(topic => topic.Index)).ToList();
        }
        /// <summary>
        /// Clears every header's sort arrow, then shows one only on the column whose Tag matches
        /// _sortProperty, pointing in the current direction.
        /// </summary>
        private void UpdateSortGlyph()
        {
            foreach (DataGridViewColumn column in _grid.Columns)
                column.HeaderCell.SortGlyphDirection = SortOrder.None;
            DataGridViewColumn sorted = _grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(column =>
                string.Equals(Convert.ToString(column.Tag), _sortProperty, StringComparison.OrdinalIgnoreCase));
            if (sorted != null) sorted.HeaderCell.SortGlyphDirection = _sortAscending ? SortOrder.Ascending : SortOrder.Descending;
        }
    }
}
