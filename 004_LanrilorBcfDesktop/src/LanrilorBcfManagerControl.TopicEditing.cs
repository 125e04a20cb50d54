/*
 * Runs the issue editor panel: it builds option lists and filters, loads the selected topic into
 * the editor fields, tracks unsaved edits, writes edits and new comments back to the topic, and
 * saves locally before queuing the send. `_loading` is raised while fields are filled from code,
 * so change handlers ignore those changes. `_dirty` only means something together with
 * `_loadedTopic`. `_commentDrafts`, `_attachmentDrafts` and `_selectedViews` are keyed by topic
 * Guid, so drafts and chosen viewpoints survive switching topics. Every save runs
 * `ApplyEditorValues`, then `SaveAndPublishAsync`, then `SetDirty(false)`, so the dirty flag
 * clears only after a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public sealed partial class LanrilorBcfManagerControl : UserControl, IDisposable
    {
        /// <summary>
        /// Lots come from the company whose name matches (current culture, case-insensitive), or
        /// from every company if none matches. Lots already used by that company's topics, or by
        /// all topics, are added. Example: company A lists lot L1 and one of its topics uses L2, so
        /// the box offers L1 and L2.
        /// </summary>
        private void PopulateLotOptions(string companyName, string preferredLot)
        {
            // The previous `_loading` value is restored instead of being reset to false, so a
            // caller that is already loading stays in loading mode after this returns.
            bool wasLoading = _loading;
            _loading = true;
            try
            {
                var companies = _store?.Companies ?? new List<LanrilorCompanyReference>();
                LanrilorCompanyReference company = companies.FirstOrDefault(item => string.Equals(item.Name, companyName, StringComparison.CurrentCultureIgnoreCase));
                IEnumerable<string> values = company == null
                    ? companies.SelectMany(item => item.Lots ?? new List<string>())
                    : company.Lots ?? new List<string>();
                values = values.Concat((_store?.Topics ?? new List<BcfTopic>())
                    .Where(topic => company == null || string.Equals(topic.Company, company.Name, StringComparison.CurrentCultureIgnoreCase))
                    .Select(topic => topic.Lot));

                SetEditableItems(_lot, values, preferredLot);
                // `SetEditableItems` has already set the text to the empty preferred value. When
                // the matched company has exactly one lot, that lot is picked automatically.
                if (string.IsNullOrWhiteSpace(preferredLot) && company != null && _lot.Items.Count == 1)
                    _lot.SelectedIndex = 0;
            }
            finally
            {
                _loading = wasLoading;
            }
        }

        /// <summary>
        /// Blank values are dropped and the rest are trimmed. Duplicates are removed
        /// case-insensitively, keeping the first, and the list is sorted. Example: [" b", "B", "",
        /// "a"] becomes ["a", "b"]. The text is set even when it is not in the list, because the
        /// box accepts free text.
        /// </summary>
        internal static void SetEditableItems(ComboBox box, IEnumerable<string> values, string preferredValue)
        {
            box.Items.Clear();
            foreach (string value in (values ?? Enumerable.Empty<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value.Trim())
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase))
                box.Items.Add(value);
            box.Text = preferredValue ?? string.Empty;
        }

        /// <summary>
        /// A topic is shown only if it passes the keyword test and every dropdown filter. An empty
        /// or whitespace keyword skips the text test entirely.
        /// </summary>
        private bool MatchesFilters(BcfTopic topic)
        {
            string keyword = (_search.Text ?? string.Empty).Trim();
            if (keyword.Length > 0)
            {
                // Each comment adds its author and then its text, so the search also finds topics
                // by who commented or by what was written.
                string comments = string.Join(" ", (topic.Comments ?? new List<BcfComment>())
                    .Select(comment => (comment.Author ?? string.Empty) + " " + (comment.Text ?? string.Empty)));
                string haystack = Join(" ", new[]
                {
                    topic.Title, topic.Description, topic.ProposedSolution, topic.Decision, topic.Zone,
                    topic.Lot, topic.Company, topic.Labels, StatusLabel(topic.Status),
                    PriorityLabel(topic.Priority), TypeLabel(topic.TopicType), comments
                });
                // The keyword is matched as a substring of the whole joined text, so it can match
                // inside a word or across two adjacent fields.
                if (haystack.IndexOf(keyword, StringComparison.CurrentCultureIgnoreCase) < 0)
                    return false;
            }

            // The `&&` chain stops at the first filter that rejects the topic.
            return MatchesFilter(_filterZone, topic.Zone)
                && MatchesFilter(_filterLot, topic.Lot)
                && MatchesFilter(_filterCompany, topic.Company)
                && MatchesFilter(_filterStatus, StatusLabel(topic.Status))
                && MatchesFilter(_filterPriority, PriorityLabel(topic.Priority))
                && MatchesPlanFilter(topic)
                && MatchesCommentFilter(topic)
                && MatchesUpdatedFilter(topic);
        }

        /// <summary>
        /// Each of the three plan filter labels maps to one `BcfPlanProgress` value. Any other
        /// label makes the predicate return false.
        /// </summary>
        private bool MatchesPlanFilter(BcfTopic topic)
        {
            BcfPlanProgress progress = BcfTopicFacts.PlanProgress(topic);
            return _filterPlan.Matches(filter => filter == "Finalisés"
                ? progress == BcfPlanProgress.Finalized
                : filter == "À finaliser"
                    ? progress == BcfPlanProgress.ToFinalize
                    : filter == "Non repérés" && progress == BcfPlanProgress.Missing);
        }

        private bool MatchesCommentFilter(BcfTopic topic)
        {
            // `&&` binds tighter than `||`, so each label is tested only with its own condition.
            return _filterComments.Matches(filter => filter == "Avec commentaires" && BcfTopicFacts.HasComments(topic)
                || filter == "Sans commentaire" && !BcfTopicFacts.HasComments(topic));
        }

        private bool MatchesUpdatedFilter(BcfTopic topic)
        {
            // "Nouveautés non lues" relies on the per-user read state through `IsUnread`. The
            // other two labels rely only on `WasUpdated`.
            return _filterUpdated.Matches(filter => filter == "Nouveautés non lues" && IsUnread(topic)
                || filter == "Sujets modifiés" && BcfTopicFacts.WasUpdated(topic)
                || filter == "Jamais modifiés" && !BcfTopicFacts.WasUpdated(topic));
        }

        /// <summary>
        /// The compatibility state is reset to a pending "incompatible" state first, so the
        /// previous topic's result never stands for the new one while the async check runs. The
        /// fields are then filled and the topic is marked as loaded and read. The dirty flag is
        /// cleared and the view state is refreshed.
        /// </summary>
        private void LoadSelectedTopic()
        {
            BcfTopic topic = Selected();
            _currentCompatibility = topic == null
                ? LanrilorHostViewCompatibility.Incompatible("Sélectionnez un sujet et un point de vue.")
                : LanrilorHostViewCompatibility.Incompatible("Vérification de la compatibilité du point de vue…");
            _viewCompatibility.Text = _currentCompatibility.Reason;
            _viewCompatibility.Foreground = LanrilorMuted;

            // While `_loading` is true, `EditorChanged`, `CommentInputChanged` and
            // `SearchTextChanged` return early, so filling fields from code never marks the topic
            // dirty or saves a draft.
            _loading = true;
            try
            {
                string topicContext = topic == null
                    ? string.Empty
                    : LanrilorTopicContext.Get(topic) == LanrilorTopicContextKind.TwoDimensional ? "Vue 2D" : "Vue 3D";
                // The index is padded to three digits; index 7 shows as "#007 — " followed by the
                // title.
                _topicHeading.Text = topic == null ? "Sélectionnez un sujet" : "#" + topic.Index.ToString("000") + " — " + topic.Title;
                _topicMeta.Text = topic == null
                    ? string.Empty
                    : Join(" · ", new[] { topicContext, StatusLabel(topic.Status), PriorityLabel(topic.Priority), topic.Zone, topic.Lot, topic.Company });
                // The update line appears only for topics where `WasUpdated` is true. It shows the
                // UTC date in local time as dd/MM/yyyy HH:mm, with the author in upper case when
                // known.
                _topicUpdateLabel.Text = topic == null || !BcfTopicFacts.WasUpdated(topic)
                    ? string.Empty
                    : "● MIS À JOUR LE " + topic.ModifiedDate.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                      + (string.IsNullOrWhiteSpace(topic.ModifiedAuthor) ? string.Empty : " PAR " + topic.ModifiedAuthor.ToUpperInvariant());
                _topicUpdateLabel.Visibility = topic != null && BcfTopicFacts.WasUpdated(topic) ? Visibility.Visible : Visibility.Collapsed;
                _title.Text = topic == null ? string.Empty : topic.Title;
                Select(_type, TypeLabel(topic == null ? null : topic.TopicType));
                Select(_topicStatus, StatusLabel(topic == null ? null : topic.Status));
                Select(_priority, PriorityLabel(topic == null ? null : topic.Priority));
                // The reference options are built before the three texts are assigned, so the
                // final texts are the topic's values whatever the option building leaves in the
                // boxes.
                PopulateReferenceOptions(topic?.Zone, topic?.Company, topic?.Lot);
                _zone.Text = topic == null ? string.Empty : topic.Zone;
                _company.Text = topic == null ? string.Empty : topic.Company;
                _lot.Text = topic == null ? string.Empty : topic.Lot;
                _labels.Text = topic == null ? string.Empty : topic.Labels;
                _description.Text = topic == null ? string.Empty : topic.Description;
                _solution.Text = topic == null ? string.Empty : topic.ProposedSolution;
                _decision.Text = topic == null ? string.Empty : topic.Decision;
                _hasDueDate.IsChecked = topic != null && topic.DueDate.HasValue;
                // The date picker is enabled only while the due-date box is checked. The stored
                // UTC date is shown in local time.
                _dueDate.IsEnabled = _hasDueDate.IsChecked == true;
                _dueDate.SelectedDate = topic == null || !topic.DueDate.HasValue ? (DateTime?)null : topic.DueDate.Value.ToLocalTime();
                // With no topic, "include in report" shows as checked.
                _includeInReport.IsChecked = topic == null || topic.IncludeInReport;

                _viewpoints.ItemsSource = topic == null
                    ? null
                    : AllViewpoints(topic)
                        .Select((view, index) => new ViewpointRow(view, index))
                        .ToList();
                var options = _viewpoints.ItemsSource as IEnumerable<ViewpointRow>;
                var rows = options == null ? null : options.ToList();
                string selectedView;
                // The viewpoint last chosen for this topic is found again by Guid in
                // `_selectedViews`. If there is none, or it no longer exists, the first row is
                // used; with no topic nothing is selected.
                _viewpoints.SelectedItem = topic != null && _selectedViews.TryGetValue(topic.Guid, out selectedView)
                    ? (rows == null ? null : rows.FirstOrDefault(row => row.Viewpoint.Guid == selectedView)) ?? (rows == null ? null : rows.FirstOrDefault())
                    : (rows == null ? null : rows.FirstOrDefault());

                string draft;
                // Deleted comments are hidden and the rest are listed newest first.
                _comments.ItemsSource = topic == null || topic.Comments == null
                    ? null
                    : topic.Comments
                        .Where(comment => !comment.IsDeleted)
                        .OrderByDescending(comment => comment.Date)
                        .Select(comment => new CommentRow(comment))
                        .ToList();
                // Any unsent comment text kept for this topic is put back into the input.
                _commentInput.Text = topic != null && _commentDrafts.TryGetValue(topic.Guid, out draft) ? draft : string.Empty;
                _commentsEmpty.Visibility = topic != null && !BcfTopicFacts.HasComments(topic) ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                // `_loading` is set to false here rather than restored, so this method always
                // leaves loading mode off.
                _loading = false;
            }

            // `_loadedTopic` is set before `SetDirty(false)`, because `SetDirty` reads it. The
            // read mark stores the topic's latest change, so the topic stops counting as unread.
            _loadedTopic = topic;
            if (topic != null) _readState.Mark(_identity?.Id, _access?.Id, topic.Guid, TopicLatestChange(topic));
            UpdateAttachmentDraft();
            SetDirty(false);
            LoadSnapshot(SelectedViewpoint());
            UpdateNavigationState();
            ApplyAccessMode();
        }

        /// <summary>
        /// Each call takes a new revision number, and only the latest call may apply its result.
        /// Example: call A gets revision 5 and call B gets revision 6. If A finishes after B, 5 ≠ 6
        /// and A's result is dropped.
        /// </summary>
        private async Task RefreshViewCompatibilityAsync()
        {
            int revision = Interlocked.Increment(ref _compatibilityRevision);
            BcfTopic topic = Selected();
            BcfViewpoint viewpoint = SelectedViewpoint();
            LanrilorHostViewCompatibility compatibility;
            if (topic == null || viewpoint == null)
                compatibility = LanrilorHostViewCompatibility.Incompatible("Sélectionnez un sujet et un point de vue.");
            else
            {
                try
                {
                    compatibility = await _host.CheckViewCompatibilityAsync(topic, viewpoint, _lifetime.Token)
                        ?? LanrilorHostViewCompatibility.Incompatible("Le contexte de cette vue n'a pas pu être vérifié.");
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    // Cancellation caused by disposing the control ends the check silently,
                    // without touching the display.
                    return;
                }
                catch (Exception exception)
                {
                    // Any other failure becomes an "incompatible" result that shows the exception
                    // message, so the check never throws to its caller.
                    compatibility = LanrilorHostViewCompatibility.Incompatible("Compatibilité non vérifiée : " + exception.Message);
                }
            }

            // A call that is stale, or that finishes after disposal, leaves the controls and
            // `_currentCompatibility` untouched.
            if (revision != _compatibilityRevision || _disposed) return;
            _currentCompatibility = compatibility;
            _viewCompatibility.Text = compatibility.CanApply
                ? "Compatible avec " + _host.HostDisplayName + " · le cadrage peut être appliqué."
                : compatibility.Reason;
            _viewCompatibility.Foreground = compatibility.CanApply ? LanrilorMuted : LanrilorError;
            ApplyAccessMode();
        }

        /// <summary>
        /// Context, binding, selection and edit permission are all checked before
        /// `ApplyEditorValues` changes the topic, so a refused save leaves the topic unchanged.
        /// `PopulateTopics` gets the Guid so the same topic stays selected after the list is
        /// rebuilt.
        /// </summary>
        private async Task SaveSelectedCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            BcfTopic topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
            if (!Capabilities().CanEditTopic)
                throw new InvalidOperationException("Votre profil peut consulter et commenter ce sujet, mais pas modifier sa qualification.");

            ApplyEditorValues(topic);
            await SaveAndPublishAsync(cancellationToken);
            SetDirty(false);
            PopulateTopics(topic.Guid);
            SetStatus("Sujet #" + topic.Index.ToString("000") + " enregistré localement — envoi en arrière-plan.", false);
        }

        /// <summary>
        /// A blank title becomes "Sujet BCF #" plus the padded index, for example "Sujet BCF #012".
        /// Labels are merged with the existing ones instead of replaced. The due date is stored in
        /// UTC, and the modified date and author are stamped on every call.
        /// </summary>
        private void ApplyEditorValues(BcfTopic topic)
        {
            if (topic == null) return;
            topic.Title = string.IsNullOrWhiteSpace(_title.Text) ? "Sujet BCF #" + topic.Index.ToString("000") : _title.Text.Trim();
            topic.TopicType = TypeValue(_type.Text);
            topic.Status = StatusValue(_topicStatus.Text);
            topic.Priority = PriorityValue(_priority.Text);
            topic.Zone = _zone.Text.Trim();
            topic.Company = _company.Text.Trim();
            topic.Lot = _lot.Text.Trim();
            topic.Labels = MergeLabelsPreservingContext(topic.Labels, _labels.Text);
            topic.Description = _description.Text.Trim();
            topic.ProposedSolution = _solution.Text.Trim();
            topic.Decision = _decision.Text.Trim();
            topic.DueDate = _hasDueDate.IsChecked == true && _dueDate.SelectedDate.HasValue
                ? _dueDate.SelectedDate.Value.ToUniversalTime()
                : (DateTime?)null;
            topic.IncludeInReport = _includeInReport.IsChecked == true;
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
        }

        /// <summary>
        /// Returns true when the requested action may go ahead. "No" clears the dirty flag without
        /// calling `ApplyEditorValues`, so the topic object keeps its last saved values. "Cancel",
        /// or closing the dialog, returns false. With "Yes", the loaded topic is captured first, so
        /// a selection change during the save still saves the right topic.
        /// </summary>
        private async Task<bool> ResolvePendingChangesAsync(string nextAction)
        {
            if (!_dirty || _loadedTopic == null) return true;
            MessageBoxResult answer = ShowMessage(
                "Le sujet #" + _loadedTopic.Index.ToString("000") + " contient des modifications non enregistrées.\n\n" +
                "Oui — enregistrer et continuer\nNon — ignorer les modifications et continuer\nAnnuler — rester sur ce sujet\n\n" +
                "Action demandée : " + nextAction + ".",
                "Modifications non enregistrées",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (answer == MessageBoxResult.No) { SetDirty(false); return true; }
            if (answer != MessageBoxResult.Yes) return false;

            BcfTopic topic = _loadedTopic;
            return await TryRunOperationAsync(async cancellationToken =>
            {
                EnsureCurrentProjectBinding();
                if (!Capabilities().CanEditTopic) throw new InvalidOperationException("Votre profil ne peut pas enregistrer ces modifications.");
                ApplyEditorValues(topic);
                await SaveAndPublishAsync(cancellationToken);
                SetDirty(false);
                SetStatus("Sujet #" + topic.Index.ToString("000") + " enregistré avant de poursuivre.", false);
            }, "Enregistrement impossible", "Enregistrement des modifications…");
        }

        private void EditorChanged()
        {
            // Changes made by loading, with no topic loaded, or under a profile that cannot edit
            // never mark the topic dirty.
            if (_loading || _loadedTopic == null || !Capabilities().CanEditTopic) return;
            SetDirty(true);
        }

        private void SetDirty(bool dirty)
        {
            // The dirty flag can never be true without a loaded topic, even if `SetDirty(true)` is
            // requested.
            _dirty = dirty && _loadedTopic != null;
            _dirtyLabel.Visibility = _dirty ? Visibility.Visible : Visibility.Collapsed;
            ApplyAccessMode();
        }

        private void SearchTextChanged(object sender, TextChangedEventArgs args)
        {
            if (_loading) return;
            // Restarting the timer on every keystroke delays filtering until typing pauses.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void CommentInputChanged(object sender, TextChangedEventArgs args)
        {
            if (_loading || _loadedTopic == null) return;
            string draft = _commentInput.Text ?? string.Empty;
            // An empty or whitespace-only draft is removed instead of stored, so the topic has no
            // leftover draft.
            if (string.IsNullOrWhiteSpace(draft)) _commentDrafts.Remove(_loadedTopic.Guid);
            else _commentDrafts[_loadedTopic.Guid] = draft;
            ApplyAccessMode();
        }

        private void SearchDebounceTick(object sender, EventArgs args)
        {
            // The timer is stopped so one pause in typing triggers one rebuild. The current
            // topic's Guid is passed so it stays selected if it still matches.
            _searchDebounce.Stop();
            if (!_disposed) PopulateTopics(Selected()?.Guid);
        }

        private void RestoreTopicSelection(string guid)
        {
            // `_restoringSelection` is raised around the programmatic selection so
            // selection-change code can tell it apart from a user's click.
            _restoringSelection = true;
            try
            {
                TopicRow restored = _topics.Items.Cast<TopicRow>()
                    .FirstOrDefault(item => string.Equals(item.Topic.Guid, guid, StringComparison.OrdinalIgnoreCase));
                // If no row matches the Guid, for example when the filters now hide the topic, the
                // selection is cleared.
                _topics.SelectedItem = restored;
                if (restored != null) _topics.ScrollIntoView(restored);
            }
            finally
            {
                _restoringSelection = false;
            }
        }

        private async Task AddCommentCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            BcfTopic topic = Selected();
            string text = _commentInput.Text.Trim();
            // With no topic, or with neither text nor draft attachments, nothing happens and no
            // error is shown.
            if (topic == null || (String.IsNullOrWhiteSpace(text) && !HasDraftAttachments(topic))) return;
            if (!Capabilities().CanComment) throw new InvalidOperationException("Votre profil dispose d'un accès en consultation seule.");
            var comment = new BcfComment { Author = CurrentAuthor, Text = text, CreatedByUserId = _identity.Id };
            List<BcfCommentAttachment> attachments;
            // The draft list is copied, so later changes to the draft do not alter the comment
            // being sent.
            if (_attachmentDrafts.TryGetValue(topic.Guid, out attachments)) comment.Attachments = attachments.ToList();
            // This is the last cancellation point; after it the comment is queued and the topic is
            // changed and saved without further checks.
            cancellationToken.ThrowIfCancellationRequested();
            // The comment is queued for sending before it is added to the topic and saved locally.
            // The drafts are then cleared and the topic is reloaded to show it.
            _portal.EnqueueCommentContribution(_identity, _access, topic.Guid, comment, _repository.AssetsPath, "create", null);
            topic.Comments.Add(comment);
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
            SaveLocalStore();
            _commentDrafts.Remove(topic.Guid);
            _attachmentDrafts.Remove(topic.Guid);
            _commentInput.Clear();
            LoadSelectedTopic();
            SetSyncState(SyncVisualState.Working);
            SetStatus("Commentaire et PJ enregistrés localement — envoi en arrière-plan.", false);
            // Nothing in this method actually waits, so it always completes synchronously.
            await Task.CompletedTask;
        }

        private bool HasDraftAttachments(BcfTopic topic)
        {
            List<BcfCommentAttachment> attachments;
            // Returns false for a null topic, a topic with no draft entry, or an empty draft list.
            return topic != null && _attachmentDrafts.TryGetValue(topic.Guid, out attachments) && attachments.Count > 0;
        }

        private void UpdateAttachmentDraft()
        {
            BcfTopic topic = Selected();
            // The `_attachmentDrafts` indexer is reached only after `HasDraftAttachments` has
            // confirmed that the key exists.
            _attachmentDraftLabel.Text = HasDraftAttachments(topic)
                ? "PJ du brouillon : " + string.Join(" · ", _attachmentDrafts[topic.Guid].Select(file => file.FileName))
                : string.Empty;
        }

        private void AttachCommentFiles()
        {
            // Errors are shown in a message box instead of being thrown, because this runs
            // directly from a user action.
            try
            {
                EnsureCurrentProjectBinding();
                BcfTopic topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
                if (!Capabilities().CanComment) throw new InvalidOperationException("Votre profil ne peut pas commenter.");
                var fileDialog = new OpenFileDialog
                {
                    Title = "Joindre des fichiers au commentaire",
                    Multiselect = true,
                    CheckFileExists = true,
                    Filter = "Pièces jointes autorisées|*.png;*.jpg;*.jpeg;*.pdf;*.txt;*.csv;*.docx;*.xlsx"
                };
                // Cancelling the dialog returns without changing the draft.
                if (ShowFileDialog(fileDialog) != true) return;
                AddDraftAttachments(topic, fileDialog.FileNames);
            }
            catch (Exception exception)
            {
                ShowMessage(exception.Message, "Pièce jointe impossible", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private void AddDraftAttachments(BcfTopic topic, IEnumerable<string> paths)
        {
            List<BcfCommentAttachment> drafts;
            if (!_attachmentDrafts.TryGetValue(topic.Guid, out drafts)) drafts = new List<BcfCommentAttachment>();
            var files = paths.ToList();
            // The limit is checked before any file is staged, so going over it changes nothing.
            // Example: 3 drafts plus 3 new files is 6 > 5, so it throws. The count is taken before
            // duplicates are removed.
            if (drafts.Count + files.Count > 5)
                throw new InvalidOperationException("Un commentaire peut contenir au maximum cinq PJ (4 Mo chacune).");
            drafts.AddRange(BcfCommentFiles.StageFiles(files, _repository.AssetsPath));
            // Duplicates are removed by `AssetId`, keeping the first, and the list is stored only
            // after staging succeeds.
            _attachmentDrafts[topic.Guid] = drafts.GroupBy(file => file.AssetId).Select(group => group.First()).ToList();
            UpdateAttachmentDraft();
            ApplyAccessMode();
        }

        private async Task CaptureCommentIllustrationAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            BcfTopic topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
            if (!Capabilities().CanComment) throw new InvalidOperationException("Votre profil ne peut pas commenter.");
            // The capture is added to the comment draft and counts toward the attachment limit; it
            // is sent only when the comment is published.
            LanrilorCaptureResult capture = await _host.CaptureCurrentAsync(_repository, cancellationToken);
            ValidateCapture(capture);
            AddDraftAttachments(topic, new[] { capture.SnapshotPath });
            SetStatus("Illustration ajoutée au brouillon du commentaire. Publiez le commentaire pour l'envoyer.", false);
        }

        private BcfComment OwnedSelectedComment()
        {
            BcfComment comment = (_comments.SelectedItem as CommentRow)?.Comment;
            // Throws unless the profile may comment and `BcfCommentFiles.IsOwn` accepts the
            // selected comment for the current identity. Callers therefore get back only a comment
            // they own.
            if (!Capabilities().CanComment || !BcfCommentFiles.IsOwn(comment, _identity))
                throw new InvalidOperationException("Vous pouvez modifier ou supprimer uniquement vos propres commentaires identifiés par LANRILOR.");
            return comment;
        }
    }
}
