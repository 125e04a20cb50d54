/*
 * Saves a plan calibration to the portal only when the store, document, portal access and account
 * are still the same before and after the identity refresh. It also merges a remote portal comment
 * into a local topic, persists it and repaints. The picker dialog keeps its choices in two
 * case-insensitive key sets rather than in the check boxes, so narrowing the list by search never
 * drops a selection. The number of BCF topics shown is the number of chosen views times the number
 * of chosen assignments, and the final choices are read through SelectedItems and
 * SelectedAssignments. BcfAssignment supplies each key, the "Sans affectation" entry and the list
 * text.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Navisworks.Api;
using Color = System.Drawing.Color;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        private enum SyncVisualState
        {
            Waiting,
            Working,
            Ready,
            Error,
            Reconnect
        }

        /// <summary>
        /// Async void, so every failure, including a changed session, must end in the catch below,
        /// which reports it through the overlay session instead of letting it escape.
        /// </summary>
        private async void SaveCurrentPlanCalibrationAsync(
            BcfProjectStore capturedStore,
            object document,
            PortalProjectAccess access,
            string accountEmail,
            PlanPortalClient client,
            PlanPortalRecord plan,
            PlanManagerForm manager,
            PlanVisualAnchor[] anchors,
            double levelElevation)
        {
            // The overlay is read once up front so that the session disposed on success, or told
            // of a failure, is the one that was open when the save began, even if _planOverlay
            // changes during the awaits.
            PlanOverlaySession session = _planOverlay;
            try
            {
                // First check, before any network call: if the store or the Navisworks document
                // was swapped since the caller captured them, the throw goes to the catch and the
                // message reaches SaveFailed.
                if (!ReferenceEquals(_store, capturedStore)
                    || !ReferenceEquals(_navisworks.Document, document))
                    throw new InvalidOperationException("Session changée.");
                // The await yields to the UI thread, so the user may switch documents, portal
                // access or account meanwhile; that is why the same checks are repeated below, now
                // also against the refreshed access id and the account email (case-insensitive).
                await EnsureFreshPortalIdentityAsync();
                if (!ReferenceEquals(_store, capturedStore)
                    || !ReferenceEquals(_navisworks.Document, document)
                    || CurrentPortalAccess?.Id != access.Id
                    || !string.Equals(_portalIdentity?.Email, accountEmail,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Session changée.");
                // Only reached when all checks pass; the portal returns the saved plan record,
                // which replaces the plan held by the manager.
                PlanPortalRecord record =
                    await client.SaveCalibrationAsync(
                        _portalIdentity, plan, anchors, levelElevation);
                manager.AcceptPlan(record);
                // The overlay session is closed only after the manager has accepted the saved
                // record.
                session?.Dispose();
                // The manager form may have been closed while the save was awaited; refreshing and
                // messaging it is skipped then.
                if (!manager.IsDisposed)
                {
                    await manager.RefreshPlans();
                    manager.Message(
                        "Calage enregistré sur LANRILOR. Les repères du site utilisent ce calage.");
                }
            }
            catch (Exception ex)
            {
                session?.SaveFailed(ex.Message);
            }
        }

        /// <summary>
        /// Finds the local topic by its GUID, merges in the remote comment, saves, and refreshes
        /// only the views that show that topic; an unknown topic or missing store returns without
        /// doing anything.
        /// </summary>
        private void SetRemotePortalComment(
            string topicId,
            PortalBcfRemoteComment remote)
        {
            // Taken once so that the topic search and the repository save below both use the same
            // store.
            BcfProjectStore store = _store;
            BcfTopic topic = store?.Topics?.FirstOrDefault(
                value => value.Guid == topicId);
            if (topic == null)
                return;
            // The remote comment is converted to a local comment and combined with the existing
            // list through PortalBcfMapping.MergeComments; the topic's Comments list is replaced
            // by the result.
            topic.Comments = PortalBcfMapping.MergeComments(
                new[] { PortalBcfMapping.ToLocalComment(remote) },
                topic.Comments);
            // Persists through the workspace when one is open, otherwise through the repository
            // with the captured store; when neither exists the merge stays in memory only.
            if (_workspace != null)
                _workspace.Save();
            else
                _repository?.Save(store);
            // The comments panel is reloaded only if this topic is the one selected, so viewing
            // another topic is not disturbed.
            if (GetSelectedTopic()?.Guid == topicId)
                LoadComments(topic);
            // Repaints the grid so the row reflects the new comment.
            _grid.Invalidate();
        }
    }

    /// <summary>
    /// Modal dialog: the left list holds saved viewpoints, the right list company/lot assignments;
    /// OK is enabled only when at least one view and one assignment are chosen.
    /// </summary>
    internal sealed class SavedViewpointPicker : Form
    {
        private readonly List<SavedViewpointInfo> _items;
        private readonly List<BcfAssignment> _assignments;
        /// <summary>
        /// Selected view keys are trimmed paths compared case-insensitively; they include items
        /// hidden by the current search, which is why selection is not read from _list's check
        /// states.
        /// </summary>
        private readonly HashSet<string> _selectedReferences = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys of checked assignments, also case-insensitive, matching the GroupBy comparer used
        /// in BuildAssignments.
        /// </summary>
        private readonly HashSet<string> _selectedAssignmentKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly CheckedListBox _list = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle
        };
        private readonly CheckedListBox _assignmentList = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle
        };
        private readonly TextBox _search = new TextBox { Dock = DockStyle.Fill };
        private readonly Label _resultCount = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Color.FromArgb(92, 111, 114),
            AutoEllipsis = true
        };
        private readonly Label _summary = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(13, 50, 55),
            Font = new Font("Segoe UI Semibold", 9f),
            AutoEllipsis = true
        };
        private readonly Button _ok = new Button
        {
            Text = "Créer les BCF",
            DialogResult = DialogResult.OK,
            AutoSize = true
        };
        /// <summary>
        /// Set while the view list is being rebuilt or checked in code so the ItemCheck handler
        /// does not change _selectedReferences a second time.
        /// </summary>
        private bool _reloading;
        /// <summary>
        /// Re-entry guard: SetItemChecked inside HandleAssignmentCheck raises ItemCheck again, and
        /// those nested events must return at once.
        /// </summary>
        private bool _updatingAssignments;

        public SavedViewpointPicker(
            IList<SavedViewpointInfo> items,
            IList<LanrilorCompanyReference> companies,
            int hiddenCount)
        {
            // Copies the input so later changes to the caller's list do not affect the dialog;
            // null gives an empty list.
            _items = (items ?? new List<SavedViewpointInfo>()).ToList();
            _assignments = BuildAssignments(companies);
            Text = "Créer des BCF depuis les vues enregistrées";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1120;
            Height = 680;
            MinimizeBox = false;
            MaximizeBox = true;
            Font = new Font("Segoe UI", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            // Preselection rule: if any path contains a preferred marker, only those views start
            // selected; otherwise all do. For example, paths "A/REVUE_COORDINATION/1" and "B/2"
            // preselect only the first.
            bool preferredExists = _items.Any(IsPreferred);
            foreach (SavedViewpointInfo item in _items)
                if (!preferredExists || IsPreferred(item))
                    _selectedReferences.Add(ItemKey(item));
            // HandleAssignmentCheck is not attached yet, so the key set must be filled by hand;
            // only the "Sans affectation" entry starts checked.
            foreach (BcfAssignment assignment in _assignments)
            {
                bool unassigned = assignment.IsUnassigned;
                _assignmentList.Items.Add(assignment, unassigned);
                if (unassigned) _selectedAssignmentKeys.Add(assignment.Key);
            }
            string prefix =
                "Sélectionnez les vues puis leurs affectations. " +
                "Une vue est dupliquée en sujets unitaires si plusieurs couples " +
                "entreprise / lot sont cochés.";
            // The count of already converted views is only reported in the explanation text; those
            // views are not in items.
            if (hiddenCount > 0)
                prefix += " " + hiddenCount + " vue(s) déjà convertie(s) masquée(s).";
            var explanation = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                Text = prefix
            };
            var searchLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "RECHERCHER UNE VUE"
            };
            var searchRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                Margin = new Padding(0, 4, 0, 8)
            };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 155f));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175f));
            searchRow.Controls.Add(searchLabel, 0, 0);
            searchRow.Controls.Add(_search, 1, 0);
            searchRow.Controls.Add(_resultCount, 2, 0);
            // RightToLeft flow puts the first added button, _ok, at the far right, followed by
            // Annuler, then the two selection buttons.
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 7, 0, 7),
                Margin = Padding.Empty,
                WrapContents = false
            };
            var cancel = new Button
            {
                Text = "Annuler",
                DialogResult = DialogResult.Cancel,
                AutoSize = true
            };
            var selectVisible = new Button
            {
                Text = "Sélectionner les résultats",
                AutoSize = true
            };
            var clear = new Button { Text = "Tout désélectionner", AutoSize = true };
            foreach (Button button in new[] { _ok, cancel, clear, selectVisible })
            {
                button.MinimumSize = new Size(0, 34);
                button.Margin = new Padding(6, 0, 0, 0);
            }
            selectVisible.Click += (_, __) => SetVisibleSelection(true);
            clear.Click += (_, __) => ClearSelection();
            buttons.Controls.Add(_ok);
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(clear);
            buttons.Controls.Add(selectVisible);
            var viewpointsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty
            };
            viewpointsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            viewpointsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            viewpointsPanel.Controls.Add(
                new Label
                {
                    Text = "VUES À CONVERTIR",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(13, 50, 55),
                    Font = new Font("Segoe UI Semibold", 9f)
                },
                0,
                0);
            viewpointsPanel.Controls.Add(_list, 0, 1);
            var assignmentsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Margin = Padding.Empty
            };
            assignmentsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            assignmentsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            assignmentsPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            assignmentsPanel.Controls.Add(
                new Label
                {
                    Text = "ENTREPRISE / LOT",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(13, 50, 55),
                    Font = new Font("Segoe UI Semibold", 9f)
                },
                0,
                0);
            assignmentsPanel.Controls.Add(
                new Label
                {
                    Text = "Chaque ligne cochée produit un sujet distinct.",
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(92, 111, 114)
                },
                0,
                1);
            assignmentsPanel.Controls.Add(_assignmentList, 0, 2);
            // Size is set before SplitterDistance in the initializer because the distance is
            // checked against the current width; 680 leaves 1060 − 680 − 10 = 370 pixels for panel
            // 2, above its 300 minimum.
            var splitter = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                Size = new Size(1060, 500),
                SplitterDistance = 680,
                SplitterWidth = 10,
                Panel1MinSize = 430,
                Panel2MinSize = 300,
                BackColor = Color.FromArgb(218, 226, 227)
            };
            splitter.Panel1.BackColor = Color.White;
            splitter.Panel2.BackColor = Color.White;
            splitter.Panel1.Padding = new Padding(0, 0, 8, 0);
            splitter.Panel2.Padding = new Padding(8, 0, 0, 0);
            splitter.Panel1.Controls.Add(viewpointsPanel);
            splitter.Panel2.Controls.Add(assignmentsPanel);
            var footer = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(0, 4, 0, 0)
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            footer.Controls.Add(_summary, 0, 0);
            footer.Controls.Add(buttons, 1, 0);
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(14, 8, 14, 8),
                BackColor = Color.White
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(explanation, 0, 0);
            layout.Controls.Add(searchRow, 0, 1);
            layout.Controls.Add(splitter, 0, 2);
            layout.Controls.Add(footer, 0, 3);
            // Every keystroke re-filters and rebuilds the view list; the selection set is kept.
            _search.TextChanged += (_, __) => ReloadList();
            // ItemCheck fires before the check state changes, so e.NewValue, not the current
            // state, decides whether the key is added or removed.
            _list.ItemCheck += (_, e) =>
            {
                if (_reloading || e.Index < 0 || e.Index >= _list.Items.Count) return;
                var item = _list.Items[e.Index] as SavedViewpointInfo;
                if (item == null) return;
                if (e.NewValue == CheckState.Checked)
                    _selectedReferences.Add(ItemKey(item));
                else
                    _selectedReferences.Remove(ItemKey(item));
                UpdateCounts();
            };
            // Attached only after the initial assignment checks so those adds do not pass through
            // the exclusivity logic.
            _assignmentList.ItemCheck += HandleAssignmentCheck;
            Controls.Add(layout);
            // Sizing happens once the dialog is shown; the two PerformLayout calls then make the
            // table and the auto-sized footer lay out again for the new size.
            Shown += (_, __) =>
            {
                ResponsiveDialogLayout.FitToWorkingArea(
                    this, new Size(1120, 680), new Size(820, 520), 18);
                layout.PerformLayout();
                footer.PerformLayout();
            };
            // Fills the list and the counts for the first time; _reloading keeps the Add calls
            // from going through the ItemCheck handler.
            ReloadList();
            AcceptButton = _ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Returns views in their original order, including selected views hidden by the search;
        /// two views whose trimmed paths differ only in case share one key and are returned
        /// together.
        /// </summary>
        public List<SavedViewpointInfo> SelectedItems
        {
            get
            {
                return _items.Where(item => _selectedReferences.Contains(ItemKey(item))).ToList();
            }
        }

        /// <summary>
        /// Returned in list order, with "Sans affectation" first whenever it is selected.
        /// </summary>
        public List<BcfAssignment> SelectedAssignments
        {
            get
            {
                return _assignments.Where(
                    assignment => _selectedAssignmentKeys.Contains(assignment.Key)).ToList();
            }
        }

        /// <summary>
        /// Builds the assignment list: "Sans affectation" first, then for each named company sorted
        /// by culture, a company-only entry followed by its trimmed, distinct, sorted lots.
        /// Example: Beta with lots ["Elec", "elec", " "] and Alpha with no lots give Sans
        /// affectation, Alpha — Sans lot, Beta — Sans lot, Beta — Elec.
        /// </summary>
        private static List<BcfAssignment> BuildAssignments(
    IList<LanrilorCompanyReference> companies)
        {
            var assignments = new List<BcfAssignment>();
            assignments.Add(BcfAssignment.Unassigned());
            // Companies that are null or have a blank name are skipped, so a null company list
            // yields only the unassigned entry.
            foreach (LanrilorCompanyReference company in (companies ??
                new List<LanrilorCompanyReference>()).Where(item =>
                    !string.IsNullOrWhiteSpace(item?.Name))
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                string companyName = company.Name.Trim();
                assignments.Add(new BcfAssignment(companyName, string.Empty));
                foreach (string lot in (company.Lots ?? new List<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value.Trim())
                    .Distinct(StringComparer.CurrentCultureIgnoreCase)
                    .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase))
                {
                    assignments.Add(new BcfAssignment(companyName, lot));
                }
            }
            // A final pass on the key removes entries repeated across companies of the same name,
            // keeping the first one, so the key sets never see duplicates.
            return assignments
                .GroupBy(assignment => assignment.Key, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Keeps the assignment choices consistent: "Sans affectation" excludes every other entry
        /// and any other entry excludes it, while several company/lot entries may be checked
        /// together.
        /// </summary>
        private void HandleAssignmentCheck(object sender, ItemCheckEventArgs e)
        {
            // Nested events raised by the SetItemChecked calls below return here, so the key set
            // is maintained only by this outer call.
            if (_updatingAssignments || e.Index < 0 ||
                e.Index >= _assignmentList.Items.Count)
                return;
            var assignment = _assignmentList.Items[e.Index] as BcfAssignment;
            if (assignment == null) return;
            _updatingAssignments = true;
            try
            {
                if (e.NewValue == CheckState.Checked)
                {
                    // Checking "Sans affectation" clears every other key and unchecks every other
                    // row.
                    if (assignment.IsUnassigned)
                    {
                        _selectedAssignmentKeys.Clear();
                        _selectedAssignmentKeys.Add(assignment.Key);
                        for (int index = 0; index < _assignmentList.Items.Count; index++)
                            if (index != e.Index)
                                _assignmentList.SetItemChecked(index, false);
                    }
                    else
                    {
                        // Checking a company entry unchecks the "Sans affectation" row and drops
                        // its key, leaving other company entries as they are.
                        List<BcfAssignment> values =
                            _assignmentList.Items.Cast<BcfAssignment>().ToList();
                        int unassignedIndex = values.FindIndex(item => item.IsUnassigned);
                        if (unassignedIndex >= 0)
                        {
                            var unassigned =
                                _assignmentList.Items[unassignedIndex] as BcfAssignment;
                            if (unassigned != null)
                                _selectedAssignmentKeys.Remove(unassigned.Key);
                            _assignmentList.SetItemChecked(unassignedIndex, false);
                        }
                        _selectedAssignmentKeys.Add(assignment.Key);
                    }
                }
                else
                {
                    // Unchecking may leave no assignment selected; the count then becomes 0 and OK
                    // is disabled.
                    _selectedAssignmentKeys.Remove(assignment.Key);
                }
            }
            finally
            {
                _updatingAssignments = false;
            }
            UpdateCounts();
        }

        /// <summary>
        /// A view is preferred when its path contains either marker, ignoring case; a null item or
        /// path is never preferred.
        /// </summary>
        private static bool IsPreferred(SavedViewpointInfo item)
        {
            string path = item?.Path ?? string.Empty;
            return path.IndexOf("REVUE_COORDINATION", StringComparison.OrdinalIgnoreCase) >= 0
                || path.IndexOf("N0_SYN", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The selection key is the trimmed path; null items or paths map to the same key.
        /// </summary>
        private static string ItemKey(SavedViewpointInfo item)
        {
            return (item?.Path ?? string.Empty).Trim();
        }

        /// <summary>
        /// Splits the search on spaces, and a view matches only if its path contains every term,
        /// ignoring case: "rdc nord" matches "Nord/RDC/V1" but not "RDC/Sud". With no terms _items
        /// itself is returned.
        /// </summary>
        private IList<SavedViewpointInfo> FilteredItems()
        {
            string[] terms = (_search.Text ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (terms.Length == 0) return _items;
            return _items.Where(item => terms.All(term =>
                (item.Path ?? string.Empty).IndexOf(term,
                    StringComparison.CurrentCultureIgnoreCase) >= 0)).ToList();
        }

        private void ReloadList()
        {
            IList<SavedViewpointInfo> filtered = FilteredItems();
            // Set before the list is cleared and refilled, because adding a checked item raises
            // ItemCheck; the checks are restored from the selection set.
            _reloading = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (SavedViewpointInfo item in filtered)
                    _list.Items.Add(item, _selectedReferences.Contains(ItemKey(item)));
            }
            finally
            {
                _list.EndUpdate();
                _reloading = false;
            }
            UpdateCounts();
        }

        /// <summary>
        /// Acts only on the rows currently displayed; selected views hidden by the search keep
        /// their state.
        /// </summary>
        private void SetVisibleSelection(bool selected)
        {
            // The set is updated directly, so the ItemCheck handler is muted while the rows are
            // checked or unchecked.
            _reloading = true;
            try
            {
                for (int index = 0; index < _list.Items.Count; index++)
                {
                    var item = _list.Items[index] as SavedViewpointInfo;
                    if (item == null) continue;
                    if (selected) _selectedReferences.Add(ItemKey(item));
                    else _selectedReferences.Remove(ItemKey(item));
                    _list.SetItemChecked(index, selected);
                }
            }
            finally
            {
                _reloading = false;
            }
            UpdateCounts();
        }

        /// <summary>
        /// Clears the whole set, hidden views included, then unchecks the visible rows.
        /// </summary>
        private void ClearSelection()
        {
            _selectedReferences.Clear();
            SetVisibleSelection(false);
        }

        /// <summary>
        /// Refreshes the counters and the OK button. For 3 selected views and 2 assignments the
        /// summary reads 3 × 2 = 6 and the button "Créer 6 BCF"; with either count at 0 the button
        /// is disabled.
        /// </summary>
        private void UpdateCounts()
        {
            _resultCount.Text = _list.Items.Count + " affichée(s) · " +
                _selectedReferences.Count + " sélectionnée(s)";
            int count = _selectedReferences.Count * _selectedAssignmentKeys.Count;
            _summary.Text = _selectedReferences.Count + " vue(s) × " +
                _selectedAssignmentKeys.Count + " affectation(s) = " + count +
                " sujet(s) BCF";
            _ok.Text = count > 0 ? "Créer " + count + " BCF" : "Créer les BCF";
            _ok.Enabled = count > 0;
        }
    }

    /// <summary>
    /// An immutable company/lot pair; empty strings mean no company or no lot.
    /// </summary>
    internal sealed class BcfAssignment
    {
        public BcfAssignment(string company, string lot)
        {
            // Null becomes empty and whitespace is trimmed, so keys and the unassigned test do not
            // depend on spacing.
            Company = (company ?? string.Empty).Trim();
            Lot = (lot ?? string.Empty).Trim();
        }

        public string Company { get; }

        public string Lot { get; }

        public string Key
        {
            // A control character joins the two parts so that company "AB" with lot "C" and
            // company "A" with lot "BC" get different keys.
            get { return Company + "\u001F" + Lot; }
        }

        public bool IsUnassigned
        {
            // True only when both parts are empty after trimming; a company with no lot is still
            // an assignment.
            get { return string.IsNullOrWhiteSpace(Company) && string.IsNullOrWhiteSpace(Lot); }
        }

        public static BcfAssignment Unassigned()
        {
            return new BcfAssignment(string.Empty, string.Empty);
        }

        /// <summary>
        /// CheckedListBox shows items through ToString, so this is the text of each row.
        /// </summary>
        public override string ToString()
        {
            if (IsUnassigned) return "Sans affectation";
            return string.IsNullOrWhiteSpace(Lot)
                ? Company + " — Sans lot"
                : Company + " — " + Lot;
        }
    }
}
