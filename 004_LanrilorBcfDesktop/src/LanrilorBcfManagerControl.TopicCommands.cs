/*
 * Implements the panel's issue commands: editing and soft-deleting the user's own comments,
 * opening comment attachments, and restoring, capturing, replacing or removing views. It also adds
 * image or PDF pages as secondary views, creates topics, and previews or imports topics from an
 * outside BCF archive. Most commands follow the same steps: confirm the host document and project
 * binding, take the selected topic, check the profile's capabilities and then change the in-memory
 * store. Users who may edit the topic persist through SaveAndPublishAsync; other users queue a
 * portal contribution and call SaveLocalStore. Afterwards the lists are rebuilt and SetStatus
 * reports the result, while third-party preview callbacks share one non-blocking operation gate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public sealed partial class LanrilorBcfManagerControl : UserControl, IDisposable
    {
        /// <summary>
        /// Replaces the text of the selected comment and keeps its attachments, then queues an
        /// "update" contribution for the portal. The old field values are held so the comment can
        /// be rolled back if queuing throws. The topic is stamped, saved and reloaded only after
        /// queuing succeeds. All the work is synchronous, so a completed task is returned.
        /// </summary>
        private Task EditCommentCoreAsync(CancellationToken cancellationToken)
        {
            EnsureCurrentProjectBinding();
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
            var comment = OwnedSelectedComment();
            var prompt = new LanrilorPromptWindow("Modifier mon commentaire", "Texte du commentaire (les PJ sont conservées) :", comment.Text, true);
            var owner = Window.GetWindow(this);
            if (owner != null) prompt.Owner = owner;
            // Cancelling the prompt returns before anything is changed, so the comment and the
            // topic stay untouched.
            if (prompt.ShowDialog() != true) return Task.CompletedTask;
            // The prior modification time is read before it is overwritten and formatted as a UTC
            // round-trip "o" string; a comment that was never modified sends null. This value goes
            // to the queue together with the new content.
            var previousCommentEditedAt = comment.ModifiedDate == null ? null : comment.ModifiedDate.Value.ToUniversalTime().ToString("o");
            var previousText = comment.Text;
            var previousModifiedDate = comment.ModifiedDate;
            var previousModifiedAuthor = comment.ModifiedAuthor;
            var previousModifiedByUserId = comment.ModifiedByUserId;
            // The new values are written before queuing because EnqueueCommentContribution
            // receives this same comment object, not a copy built here.
            comment.Text = prompt.Value;
            comment.ModifiedDate = DateTime.UtcNow;
            comment.ModifiedAuthor = CurrentAuthor;
            comment.ModifiedByUserId = _identity.Id;
            try
            {
                _portal.EnqueueCommentContribution(_identity, _access, topic.Guid, comment, _repository.AssetsPath, "update", previousCommentEditedAt);
            }
            catch
            {
                // All four fields are restored so a failed enqueue leaves the in-memory comment as
                // it was before the edit; nothing has been saved yet, so a rethrow is enough.
                comment.Text = previousText;
                comment.ModifiedDate = previousModifiedDate;
                comment.ModifiedAuthor = previousModifiedAuthor;
                comment.ModifiedByUserId = previousModifiedByUserId;
                throw;
            }
            // The topic's stamp is bumped only after a successful enqueue; it feeds
            // TopicLatestChange, which drives the unread state.
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
            // The store is persisted locally first and the view reloaded from it; the portal send
            // happens later from the queue, as the status text says.
            SaveLocalStore();
            LoadSelectedTopic();
            SetStatus("Modification enregistrée localement — envoi en arrière-plan.", false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Deletion is soft: DeletedDate and DeletedByUserId are set, the comment stays in
        /// topic.Comments and a "delete" contribution is queued. A failed enqueue is rolled back in
        /// the same way as an edit.
        /// </summary>
        private Task DeleteCommentCoreAsync(CancellationToken cancellationToken)
        {
            EnsureCurrentProjectBinding();
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
            var comment = OwnedSelectedComment();
            // Any answer other than Yes returns without touching the comment.
            if (ShowMessage("Supprimer votre commentaire ? La trace de suppression sera conservée.", "Supprimer mon commentaire", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return Task.CompletedTask;
            // Like an edit, this sends the prior ModifiedDate, not the deletion time. It is null
            // when the comment was never modified.
            var previousCommentEditedAt = comment.ModifiedDate == null ? null : comment.ModifiedDate.Value.ToUniversalTime().ToString("o");
            var previousDeletedDate = comment.DeletedDate;
            var previousDeletedByUserId = comment.DeletedByUserId;
            comment.DeletedDate = DateTime.UtcNow;
            comment.DeletedByUserId = _identity.Id;
            try
            {
                _portal.EnqueueCommentContribution(_identity, _access, topic.Guid, comment, _repository.AssetsPath, "delete", previousCommentEditedAt);
            }
            catch
            {
                // Only the two deletion fields were changed, so only those are restored before
                // rethrowing.
                comment.DeletedDate = previousDeletedDate;
                comment.DeletedByUserId = previousDeletedByUserId;
                throw;
            }
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
            SaveLocalStore();
            LoadSelectedTopic();
            SetStatus("Suppression enregistrée localement — envoi en arrière-plan.", false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Opens every attachment of the selected comment through the shell, downloading any that
        /// are missing locally. It then selects the viewpoint linked to the comment, if there is
        /// one. This command has no ownership check, so it works on any comment.
        /// </summary>
        private async Task OpenCommentFilesCoreAsync(CancellationToken cancellationToken)
        {
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
            var comment = (_comments.SelectedItem as CommentRow)?.Comment ?? throw new InvalidOperationException("Sélectionnez un commentaire.");
            // A null attachment list is treated as empty, so only the viewpoint selection step
            // runs.
            foreach (var file in comment.Attachments ?? new List<BcfCommentAttachment>())
            {
                // Uses the stored LocalFile name when there is one, otherwise builds a name. For
                // example, Id 42 with FileName "plan.pdf" gives "comment-42.pdf".
                var name = string.IsNullOrWhiteSpace(file.LocalFile) ? "comment-" + file.Id + Path.GetExtension(file.FileName) : file.LocalFile;
                var path = BcfCommentFiles.ResolveLocalPath(_repository.AssetsPath, name);
                // A file already on disk is opened directly; only absent files are fetched from
                // the portal by AssetId.
                if (!File.Exists(path))
                {
                    var bytes = await _portal.DownloadCommentAttachmentAsync(_identity, _access, topic.Guid, file.AssetId, cancellationToken);
                    // Checked again after the download so that a cancelled operation writes
                    // nothing to disk.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (bytes == null)
                        throw new IOException("Pièce jointe indisponible : " + file.FileName);
                    // The bytes are written first, then ReadValidated reads the file back.
                    // LocalFile is recorded and the store saved only after that call returns, so a
                    // throw leaves LocalFile unset.
                    File.WriteAllBytes(path, bytes);
                    try
                    {
                        BcfCommentFiles.ReadValidated(path);
                    }
                    catch
                    {
                        File.Delete(path);
                        throw;
                    }
                    file.LocalFile = name;
                    SaveLocalStore();
                }
                // UseShellExecute opens the file with the application the system associates with
                // its extension; an exception here stops the remaining attachments.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            // After the files are opened, the comment's viewpoint row is selected when one matches
            // its Guid; no match leaves the current selection as it is.
            if (!string.IsNullOrWhiteSpace(comment.ViewpointGuid))
            {
                // If ItemsSource is not a sequence of ViewpointRow, the cast yields null and
                // nothing is selected.
                var viewpoint = (_viewpoints.ItemsSource as IEnumerable<ViewpointRow>)?.FirstOrDefault(item => item.Viewpoint.Guid == comment.ViewpointGuid);
                if (viewpoint != null) _viewpoints.SelectedItem = viewpoint;
            }
        }

        /// <summary>
        /// The workspace takes precedence when present; otherwise the repository saves _store; when
        /// both are null nothing is written.
        /// </summary>
        private void SaveLocalStore()
        {
            if (_workspace != null)
                _workspace.Save();
            else
                _repository?.Save(_store);
        }

        /// <summary>
        /// Called once the portal has published a comment contribution. It copies the portal's
        /// modification stamp onto the matching local comment and persists the result.
        /// </summary>
        private void CommentContributionPublished(string topicId, PortalBcfRemoteComment comment)
        {
            // Ignored after disposal or for a null comment, before any work is queued.
            if (_disposed || comment == null) return;
            // BeginInvoke queues the update on the control's dispatcher, so the store is read and
            // saved on the UI thread and not on the caller's thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Guids are matched ordinally. A topic that is missing from the current store, for
                // example after a project switch, makes the callback a no-op.
                var topic = _store?.Topics.FirstOrDefault(candidate =>
                    string.Equals(candidate.Guid, topicId, StringComparison.Ordinal));
                if (topic == null) return;
                // The portal comment id is the local comment Guid, sent as id when it was created.
                var local = topic.Comments.FirstOrDefault(candidate =>
                    string.Equals(candidate.Guid, comment.id, StringComparison.Ordinal));
                if (local == null) return;
                // The portal's modification stamp replaces the local one, so the next edit or
                // deletion sends the stamp the portal expects; a reply without one keeps the local
                // value.
                local.ModifiedDate = PortalBcfMapping.ToLocalComment(comment).ModifiedDate ?? local.ModifiedDate;
                SaveLocalStore();
            }));
        }

        /// <summary>
        /// Delegates to _readState. A null identity, access or topic passes a null id instead of
        /// throwing, because each value is read with "?.".
        /// </summary>
        private bool IsUnread(BcfTopic topic)
        {
            return _readState.IsUnread(_identity?.Id, _access?.Id, topic?.Guid, TopicLatestChange(topic));
        }

        /// <summary>
        /// Returns the latest moment anything on the topic changed. For example, a comment created
        /// at 10:00, edited at 11:00 and deleted at 12:00 contributes 12:00; with the topic
        /// modified at 11:30 the result is 12:00.
        /// </summary>
        private static DateTime TopicLatestChange(BcfTopic topic)
        {
            if (topic == null) return DateTime.MinValue;
            // A null comment list counts as empty. The sequence always holds the topic's two
            // dates, so Max never sees an empty input.
            return (topic.Comments ?? new List<BcfComment>())
                .Select(comment => comment.DeletedDate ?? comment.ModifiedDate ?? comment.Date)
                .Concat(new[] { topic.ModifiedDate, topic.CreationDate })
                .Max();
        }

        /// <summary>
        /// Available only when the host implements ILanrilorPlanLocalizationHost. It uses the selected
        /// view, falling back to the topic's main viewpoint, and shows the host's summary after
        /// focusing the host.
        /// </summary>
        private async Task LocalizeInPlanCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            var localizer = _host as ILanrilorPlanLocalizationHost;
            if (localizer == null)
                throw new InvalidOperationException("Localisation en plan non disponible.");

            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet.");
            var viewpoint = SelectedViewpoint() ?? topic.Viewpoint;
            var summary = await localizer.LocalizeInPlanAsync(topic, viewpoint, cancellationToken);
            await _host.FocusHostAsync(cancellationToken);
            SetStatus(summary, false);
        }

        /// <summary>
        /// Restores a viewpoint in the host, but only after the host reports it as applicable. A
        /// null compatibility result counts as not applicable and uses the default message.
        /// </summary>
        private async Task ApplySelectedCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
            var viewpoint = SelectedViewpoint() ?? topic.Viewpoint ?? throw new InvalidOperationException("Ce sujet ne contient aucun point de vue.");
            var compatibility = await _host.CheckViewCompatibilityAsync(topic, viewpoint, cancellationToken);
            if (compatibility == null || !compatibility.CanApply)
                throw new InvalidOperationException(compatibility?.Reason ?? "Ce point de vue n'est pas applicable dans " + _host.HostDisplayName + ".");

            await _host.ApplyAsync(topic, viewpoint, cancellationToken);
            await _host.FocusHostAsync(cancellationToken);
            var feedback = _host as ILanrilorLocalizationFeedback;
            // The host's own localization summary is preferred when the host implements
            // ILanrilorLocalizationFeedback and the text is not blank. The fallback pads the index,
            // so 7 becomes "007".
            SetStatus(!string.IsNullOrWhiteSpace(feedback?.LastLocalizationSummary)
                ? feedback.LastLocalizationSummary
                : "Point de vue restauré dans " + _host.HostDisplayName + " pour le sujet #" + topic.Index.ToString("000") + ".", false);
        }

        /// <summary>
        /// Only hosts implementing ILanrilorSectionBoxHost support this command. A blank summary from
        /// the host is replaced by a default message naming the topic index.
        /// </summary>
        private async Task CreateSectionBoxViewCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            var sectionHost = _host as ILanrilorSectionBoxHost;
            if (sectionHost == null)
                throw new InvalidOperationException("Cette commande est disponible uniquement dans Revit.");
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
            var viewpoint = SelectedViewpoint() ?? topic.Viewpoint;
            var summary = await sectionHost.CreateSectionBoxViewAsync(topic, viewpoint, cancellationToken);
            await _host.FocusHostAsync(cancellationToken);
            SetStatus(string.IsNullOrWhiteSpace(summary)
                ? "Vue 3D cadrée créée pour le sujet #" + topic.Index.ToString("000") + "."
                : summary, false);
        }

        /// <summary>
        /// Adds a new capture as an additional viewpoint and never replaces existing views. The
        /// prompt text is passed on only in the contribution branch.
        /// </summary>
        private async Task CaptureForSelectedCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF avant d'ajouter une vue.");
            if (!Capabilities().CanAddViewOrCapture)
                throw new InvalidOperationException("Votre profil ne peut pas ajouter de vue à ce sujet.");
            var prompt = new LanrilorPromptWindow("LANRILOR BCF Manager — Ajouter une vue", "Expliquez ce que montre cette vue.", "Vue ajoutée depuis " + _host.HostDisplayName + ".", true);
            var owner = Window.GetWindow(this);
            if (owner != null) prompt.Owner = owner;
            // Closing the prompt returns before any capture is taken.
            if (prompt.ShowDialog() != true) return;

            SetOperationProgress("Capture de la vue " + _host.HostDisplayName + "…");
            var capture = await _host.CaptureCurrentAsync(_repository, cancellationToken);
            // The capture is validated before its Viewpoint is read or renamed.
            ValidateCapture(capture);
            // A blank name or the default "Vue principale" (compared without case) is renamed with
            // the host name and a count. For example, with two additional views it becomes "Vue
            // <host> 3".
            if (string.IsNullOrWhiteSpace(capture.Viewpoint.DisplayName) || string.Equals(capture.Viewpoint.DisplayName, "Vue principale", StringComparison.OrdinalIgnoreCase))
                capture.Viewpoint.DisplayName = "Vue " + _host.HostDisplayName + " " + (topic.AdditionalViewpoints.Count + 1);

            // Editors append the view, save and publish. Other users queue a view contribution
            // first, so a throw there leaves the topic unchanged, and then append and save
            // locally.
            if (Capabilities().CanEditTopic)
            {
                topic.AdditionalViewpoints.Add(capture.Viewpoint);
                topic.ModifiedDate = DateTime.UtcNow;
                topic.ModifiedAuthor = CurrentAuthor;
                // The new view is recorded as this topic's chosen view before PopulateTopics
                // rebuilds the lists.
                _selectedViews[topic.Guid] = capture.Viewpoint.Guid;
                await SaveAndPublishAsync(cancellationToken);
                PopulateTopics(topic.Guid);
            }
            else
            {
                _portal.EnqueueViewContribution(_identity, _access, topic.Guid, capture.Viewpoint, capture.SnapshotPath, prompt.Value, _repository.AssetsPath);
                topic.AdditionalViewpoints.Add(capture.Viewpoint);
                topic.ModifiedDate = DateTime.UtcNow;
                topic.ModifiedAuthor = CurrentAuthor;
                SaveLocalStore();
                _selectedViews[topic.Guid] = capture.Viewpoint.Guid;
                PopulateTopics(topic.Guid);
            }
            SetStatus("Vue ajoutée au sujet, sans remplacer ses autres vues.", false);
        }

        /// <summary>
        /// Adds an image or one PDF page as a secondary view with no camera. The dialogs and the
        /// import await user input and I/O, so the session is checked again before the topic is
        /// changed.
        /// </summary>
        private async Task ImportDocumentViewCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
            if (!Capabilities().CanAddViewOrCapture)
                throw new InvalidOperationException("Votre profil ne peut pas ajouter de vue à ce sujet.");

            // The repository and store references are captured now so that a session change during
            // the awaits can be detected by reference comparison.
            var repository = _repository;
            var store = _store;
            var dialog = new OpenFileDialog
            {
                Title = "LANRILOR — Document comme vue secondaire",
                Filter = "Images et PDF (*.png;*.jpg;*.jpeg;*.pdf)|*.png;*.jpg;*.jpeg;*.pdf",
                Multiselect = false,
                CheckFileExists = true
            };
            if (ShowFileDialog(dialog) != true) return;

            // Inspecting the file first lets the options window offer the page choice for a PDF,
            // and the file is read before the user confirms.
            var source = await BcfDocumentViewImportService.InspectAsync(dialog.FileName, cancellationToken);
            var options = new LanrilorDocumentViewWindow(source);
            var owner = Window.GetWindow(this);
            if (owner != null) options.Owner = owner;
            if (options.ShowDialog() != true) return;

            SetOperationProgress(source.IsPdf ? "Conversion de la page PDF choisie…" : "Préparation de l'image…");
            // The snapshot is written into the repository captured earlier, not into whatever
            // _repository holds when the import finishes.
            var result = await BcfDocumentViewImportService.ImportAsync(
                dialog.FileName,
                options.Page,
                options.ViewName,
                repository,
                cancellationToken);
            try
            {
                // The context, binding, session identity, topic membership and add-view right are
                // checked again. Any failure, or a failure while appending, deletes the snapshot
                // just written and rethrows.
                EnsureHostDocumentContextCurrent();
                EnsureCurrentProjectBinding();
                if (!ReferenceEquals(repository, _repository) || !ReferenceEquals(store, _store) || !store.Topics.Contains(topic))
                    throw new InvalidOperationException("La session a changé pendant l'import. Relancez l'import dans le sujet voulu.");
                if (!Capabilities().CanAddViewOrCapture)
                    throw new InvalidOperationException("Votre droit d'ajout de vue a changé.");

                // Users who cannot edit the topic queue a contribution labelled with the chosen
                // view name before the view is appended locally.
                if (!Capabilities().CanEditTopic)
                {
                    _portal.EnqueueViewContribution(_identity, _access, topic.Guid, result.Viewpoint, result.SnapshotPath,
                        "Vue documentaire : " + options.ViewName, repository.AssetsPath);
                }
                BcfDocumentViewImportService.AppendToTopic(topic, result, CurrentAuthor);
            }
            catch
            {
                if (File.Exists(result.SnapshotPath)) File.Delete(result.SnapshotPath);
                throw;
            }
            // CanEditTopic is evaluated again here to choose between publishing and a local save.
            _selectedViews[topic.Guid] = result.Viewpoint.Guid;
            if (Capabilities().CanEditTopic)
                await SaveAndPublishAsync(cancellationToken);
            else
                SaveLocalStore();
            PopulateTopics(topic.Guid);
            SetStatus("Vue documentaire ajoutée au sujet, sans caméra ni remplacement des vues existantes — conservée localement, synchronisation en arrière-plan.", false);
        }

        /// <summary>
        /// Captures the current host view in place of the selected view, or of the main viewpoint
        /// when no view is selected.
        /// </summary>
        private async Task ReplaceCaptureCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
            if (!Capabilities().CanEditTopic)
                throw new InvalidOperationException("Votre profil ne peut pas remplacer cette capture.");
            var current = SelectedViewpoint() ?? topic.Viewpoint ?? throw new InvalidOperationException("Ce sujet ne contient aucun point de vue.");
            var capture = await _host.CaptureCurrentAsync(_repository, cancellationToken);
            ValidateCapture(capture);
            // The new viewpoint takes over the old Guid and DisplayName, so references to the view
            // by Guid stay valid.
            capture.Viewpoint.Guid = current.Guid;
            capture.Viewpoint.DisplayName = current.DisplayName;
            // Main and additional views are told apart by reference. If the view is not found in
            // AdditionalViewpoints, nothing is replaced, but the topic is still stamped and saved.
            if (ReferenceEquals(current, topic.Viewpoint)) topic.Viewpoint = capture.Viewpoint;
            else
            {
                var index = topic.AdditionalViewpoints.IndexOf(current);
                if (index >= 0) topic.AdditionalViewpoints[index] = capture.Viewpoint;
            }
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
            await SaveAndPublishAsync(cancellationToken);
            PopulateTopics(topic.Guid);
            SetStatus("Capture et point de vue mis à jour depuis " + _host.HostDisplayName + ".", false);
        }

        /// <summary>
        /// Removes a secondary view after confirmation. The main viewpoint is identified by
        /// reference and is refused.
        /// </summary>
        private async Task DeleteSecondaryViewCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            var topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
            if (!Capabilities().CanEditTopic)
                throw new InvalidOperationException("Votre profil ne peut pas supprimer cette vue.");
            var viewpoint = SelectedViewpoint() ?? throw new InvalidOperationException("Sélectionnez une vue secondaire.");
            if (ReferenceEquals(viewpoint, topic.Viewpoint)) throw new InvalidOperationException("La vue principale ne peut pas être supprimée.");
            if (ShowMessage("Supprimer cette vue secondaire ?", "LANRILOR BCF Manager", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The view is removed from AdditionalViewpoints before the topic is stamped and
            // published.
            topic.AdditionalViewpoints.Remove(viewpoint);
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
            await SaveAndPublishAsync(cancellationToken);
            PopulateTopics(topic.Guid);
            SetStatus("Vue secondaire supprimée du sujet.", false);
        }

        /// <summary>
        /// Creates a topic from a fresh capture of the host view. The index is allocated before the
        /// prompt so that the default title can show it, for example 12 gives "Sujet BCF #012".
        /// </summary>
        private async Task CreateTopicCoreAsync(CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            if (!Capabilities().CanCreateTopic)
                throw new InvalidOperationException("Votre profil ne peut pas créer de sujet dans cette affaire.");
            if (_repository == null || _store == null)
                throw new InvalidOperationException("Aucun registre BCF n'est chargé.");
            var index = BcfTopicNumbering.Allocate(_store);
            var prompt = new LanrilorPromptWindow("LANRILOR BCF Manager — Nouveau sujet", "Titre du nouveau sujet :", "Sujet BCF #" + index.ToString("000"), false);
            var owner = Window.GetWindow(this);
            if (owner != null) prompt.Owner = owner;
            // Cancelling returns before the topic is built or added to the store.
            if (prompt.ShowDialog() != true) return;

            SetOperationProgress("Capture de la vue " + _host.HostDisplayName + "…");
            var capture = await _host.CaptureCurrentAsync(_repository, cancellationToken);
            ValidateCapture(capture);
            // New topics start as Active with Normal priority, and their stage is the store's
            // Phase.
            var topic = new BcfTopic
            {
                Index = index,
                Title = prompt.Value,
                Viewpoint = capture.Viewpoint,
                PlanLocation = capture.PlanLocation,
                Status = "Active",
                Priority = "Normal",
                Stage = _store.Phase,
                CreationAuthor = CurrentAuthor,
                ModifiedAuthor = CurrentAuthor
            };
            // The topic is tagged with a kind derived from the captured viewpoint and with the
            // host kind before it joins the store.
            LanrilorTopicContext.Mark(topic, LanrilorViewContext.TopicKind(capture.Viewpoint), _host.HostKind);
            _store.Topics.Add(topic);
            await SaveAndPublishAsync(cancellationToken);
            PopulateTopics(topic.Guid);
            SetStatus("Nouveau sujet créé depuis la vue " + _host.HostDisplayName + " courante.", false);
        }

        /// <summary>
        /// Opens an outside archive for read-only viewing; nothing from it is synchronised. Any
        /// previous preview window is closed and its temporary folder removed first, then the
        /// archive is extracted into a new folder.
        /// </summary>
        private Task OpenThirdPartyBcfCoreAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var dialog = new OpenFileDialog
            {
                Title = "LANRILOR — Lire un BCF tiers sans le synchroniser",
                Filter = "Archive BCF (*.bcfzip;*.bcf)|*.bcfzip;*.bcf|Tous les fichiers (*.*)|*.*",
                Multiselect = false,
                CheckFileExists = true
            };
            if (ShowFileDialog(dialog) != true) return Task.CompletedTask;
            try
            {
                // Errors while closing the previous window are swallowed so they cannot block
                // opening the new archive.
                _thirdPartyBcfWindow?.Close();
            }
            catch
            {
            }
            CleanupThirdPartyTemp(_thirdPartyTempRoot);
            _thirdPartyBcfWindow = null;
            _thirdPartyTempRoot = string.Empty;
            var tempBase = Path.Combine(Path.GetTempPath(), "LANRILOR", "BCF Manager", "ThirdPartyPreview");
            // Each preview gets its own folder, named with 32 hex digits, under a fixed root that
            // CleanupThirdPartyTemp accepts.
            var tempRoot = Path.Combine(tempBase, Guid.NewGuid().ToString("N"));
            var snapshots = Path.Combine(tempRoot, "snapshots");
            Directory.CreateDirectory(snapshots);
            try
            {
                // Each imported topic is tagged with the archive path;
                // IntegrateThirdPartyTopicAsync passes this on as the new topic's SourceReference.
                var result = new BcfZipService(snapshots).Import(dialog.FileName);
                foreach (var topic in result.Topics) topic.SourceReference = dialog.FileName;
                cancellationToken.ThrowIfCancellationRequested();
                // The window calls back into this control to preview or integrate a topic; both
                // callbacks go through RunThirdPartyOperationAsync.
                var window = new LanrilorThirdPartyBcfWindow(
                    dialog.FileName,
                    result,
                    snapshots,
                    _host.HostDisplayName,
                    (topic, viewpoint) => PreviewThirdPartyViewAsync(topic, viewpoint),
                    (topic, viewpoint) => IntegrateThirdPartyTopicAsync(topic, viewpoint));
                var owner = Window.GetWindow(this);
                if (owner != null) window.Owner = owner;
                // The shared fields are cleared only if this window is still the current one, so
                // closing an older window cannot wipe a newer one's state. The window's own folder
                // is always removed.
                window.Closed += (sender, args) =>
                {
                    if (ReferenceEquals(_thirdPartyBcfWindow, window))
                    {
                        _thirdPartyBcfWindow = null;
                        _thirdPartyTempRoot = string.Empty;
                    }
                    CleanupThirdPartyTemp(tempRoot);
                };
                _thirdPartyBcfWindow = window;
                _thirdPartyTempRoot = tempRoot;
                // Shown without a modal wait, so the panel stays usable while the preview is open.
                window.Show();
                window.Activate();
                SetStatus(result.Topics.Count + " sujet(s) BCF ouverts en consultation locale — aucune synchronisation effectuée.", false);
                return Task.CompletedTask;
            }
            catch
            {
                // A failure before the window takes ownership removes the new folder, which would
                // otherwise be left behind.
                CleanupThirdPartyTemp(tempRoot);
                throw;
            }
        }

        /// <summary>
        /// Applies an outside topic's viewpoint in the host without touching the store, after the
        /// same compatibility check as a normal restore.
        /// </summary>
        private Task<string> PreviewThirdPartyViewAsync(BcfTopic sourceTopic, BcfViewpoint sourceViewpoint)
        {
            return RunThirdPartyOperationAsync(async cancellationToken =>
            {
                EnsureHostDocumentContextCurrent();
                var compatibility = await _host.CheckViewCompatibilityAsync(sourceTopic, sourceViewpoint, cancellationToken);
                if (compatibility == null || !compatibility.CanApply)
                    throw new InvalidOperationException(compatibility?.Reason ?? "Ce point de vue ne peut pas être appliqué dans " + _host.HostDisplayName + ".");
                await _host.ApplyAsync(sourceTopic, sourceViewpoint, cancellationToken);
                await _host.FocusHostAsync(cancellationToken);
                return "Vue BCF tiers affichée dans " + _host.HostDisplayName + ". Revenez ici pour l'intégrer avec la vue actuelle.";
            }, "Affichage du BCF tiers impossible", "Affichage de la vue BCF tiers…");
        }

        /// <summary>
        /// Builds a new topic from the outside one, using a new capture of the current host view.
        /// The source topic is passed to CreateTopic, but its viewpoint is not.
        /// </summary>
        private Task<string> IntegrateThirdPartyTopicAsync(BcfTopic sourceTopic, BcfViewpoint sourceViewpoint)
        {
            return RunThirdPartyOperationAsync(async cancellationToken =>
            {
                EnsureHostDocumentContextCurrent();
                EnsureCurrentProjectBinding();
                if (!Capabilities().CanCreateTopic)
                    throw new InvalidOperationException("Votre profil ne peut pas créer de sujet dans cette affaire.");
                if (_repository == null || _store == null)
                    throw new InvalidOperationException("Ouvrez d'abord la session LANRILOR dans laquelle intégrer ce sujet.");

                SetOperationProgress("Recapture de la vue " + _host.HostDisplayName + "…");
                var capture = await _host.CaptureCurrentAsync(_repository, cancellationToken);
                ValidateCapture(capture);
                var index = BcfTopicNumbering.Allocate(_store);
                var topic = ThirdPartyBcfIntegration.CreateTopic(
                    sourceTopic,
                    capture.Viewpoint,
                    index,
                    CurrentAuthor,
                    _store.Phase,
                    sourceTopic?.SourceReference,
                    _host.HostKind);
                // A blank SourceReference, or one that starts with "|", is replaced with "BCF
                // tiers|" plus the source Guid; for example, Guid "abc" gives "BCF tiers|abc".
                if (string.IsNullOrWhiteSpace(topic.SourceReference) || topic.SourceReference.StartsWith("|", StringComparison.Ordinal))
                    topic.SourceReference = "BCF tiers|" + (sourceTopic?.Guid ?? string.Empty);
                _store.Topics.Add(topic);
                await SaveAndPublishAsync(cancellationToken);
                PopulateTopics(topic.Guid);
                var message = "Sujet LANRILOR #" + topic.Index.ToString("000") + " créé avec une nouvelle capture " + _host.HostDisplayName + ".";
                SetStatus(message, false);
                return message;
            }, "Intégration du sujet impossible", "Intégration du sujet BCF tiers…");
        }

        /// <summary>
        /// Runs one preview-window operation under the shared gate with the control's lifetime
        /// token, and sets the busy state and the status.
        /// </summary>
        private async Task<string> RunThirdPartyOperationAsync(Func<CancellationToken, Task<string>> operation, string failurePrefix, string operationLabel)
        {
            if (_disposed) throw new ObjectDisposedException(nameof(LanrilorBcfManagerControl));
            // A wait of zero tries to take the gate at once; if another operation holds it, this
            // call fails immediately instead of queueing.
            if (!await _operationGate.WaitAsync(0))
                throw new InvalidOperationException("Une opération LANRILOR est déjà en cours.");
            try
            {
                SetBusy(true, operationLabel);
                return await operation(_lifetime.Token);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
                return "Opération annulée.";
            }
            catch (Exception ex)
            {
                // The failure is shown in the panel's status and then rethrown to the preview
                // window.
                SetStatus(failurePrefix + " : " + ex.Message, true);
                throw;
            }
            finally
            {
                // This runs only after the gate was acquired, so every Release matches a
                // successful wait.
                SetBusy(false, null);
                _operationGate.Release();
            }
        }

        /// <summary>
        /// Deletes a preview folder recursively, but only when its full path lies under the preview
        /// root. Any error is ignored.
        /// </summary>
        private static void CleanupThirdPartyTemp(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                // A separator is appended to both paths so that a sibling folder whose name begins
                // with the root name does not pass the prefix test.
                var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "LANRILOR", "BCF Manager", "ThirdPartyPreview"))
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var candidate = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase) && Directory.Exists(path))
                    Directory.Delete(path, true);
            }
            catch
            {
            }
        }
    }
}
