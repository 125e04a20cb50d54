/*
 * Builds the topic editor surface of the BCF panel and routes its user events into guarded
 * asynchronous operations. BuildEditor assembles a header, a bottom action bar and a two-pane body
 * whose panes come from BuildTopicForm and BuildMediaPanel. Every button handler passes a core
 * method to RunOperationAsync or RunAfterPendingChangesAsync. These share one operation gate and
 * one lifetime token, so only one operation runs at a time and disposal cancels it. Selection
 * handlers for topics, viewpoints, projects and companies return early while _loading is set. The
 * topic and project handlers first put back the current selection when unsaved edits would be
 * lost, and continue only after ResolvePendingChangesAsync allows it.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    /// <summary>
    /// Éditeur portable des sujets BCF. L’adaptateur hôte fournit seulement les actions natives nécessaires.
    /// </summary>
    public sealed partial class LanrilorBcfManagerControl : UserControl, IDisposable
    {
        /// <summary>
        /// Fills the header and the action bar before the body, because DockPanel's last undocked
        /// child takes the remaining space; adding _editorLayout after the docked parts is what
        /// makes the form and media panes stretch between them.
        /// </summary>
        private Border BuildEditor()
        {
            var root = new DockPanel { Background = Brushes.White };
            var header = new Grid { Margin = new Thickness(20, 16, 20, 12) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleStack = new StackPanel();
            _topicHeading.Text = "Sélectionnez un sujet"; _topicHeading.Foreground = LanrilorInk; _topicHeading.FontSize = 19; _topicHeading.FontWeight = FontWeights.SemiBold; _topicHeading.TextWrapping = TextWrapping.Wrap;
            _topicMeta.Foreground = LanrilorMuted; _topicMeta.FontSize = 11; _topicMeta.Margin = new Thickness(0, 4, 0, 0);
            titleStack.Children.Add(_topicHeading); titleStack.Children.Add(_topicMeta);
            _topicUpdateLabel.Foreground = LanrilorOrange;
            _topicUpdateLabel.FontSize = 10;
            _topicUpdateLabel.FontWeight = FontWeights.Bold;
            _topicUpdateLabel.Margin = new Thickness(0, 5, 0, 0);
            _topicUpdateLabel.Visibility = Visibility.Collapsed;
            titleStack.Children.Add(_topicUpdateLabel);
            _dirtyLabel.Text = "MODIFICATIONS NON ENREGISTRÉES";
            _dirtyLabel.Foreground = LanrilorOrange;
            _dirtyLabel.FontSize = 10;
            _dirtyLabel.FontWeight = FontWeights.Bold;
            _dirtyLabel.Margin = new Thickness(0, 5, 0, 0);
            _dirtyLabel.Visibility = Visibility.Collapsed;
            titleStack.Children.Add(_dirtyLabel);
            header.Children.Add(titleStack);
            var machine = new TextBlock { Text = "FICHE DE COORDINATION", Foreground = LanrilorOrange, FontWeight = FontWeights.SemiBold, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(machine, 1); header.Children.Add(machine);
            DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);

            var actions = new WrapPanel { Margin = new Thickness(16, 8, 16, 10), HorizontalAlignment = HorizontalAlignment.Right };
            // Previous and Next call MoveSelection with -1 and +1, with the position counter
            // between them.
            _previousButton = Secondary("← Précédent", (_, __) => MoveSelection(-1)); actions.Children.Add(_previousButton);
            _navigationCount.Foreground = LanrilorMuted;
            _navigationCount.FontSize = 11;
            _navigationCount.FontWeight = FontWeights.SemiBold;
            _navigationCount.Margin = new Thickness(2, 9, 10, 0);
            actions.Children.Add(_navigationCount);
            _nextButton = Secondary("Suivant →", (_, __) => MoveSelection(1)); actions.Children.Add(_nextButton);
            // Showing the view, localizing, creating the 3D view and saving go straight through
            // RunOperationAsync without prompting about unsaved edits, while closing the topic
            // goes through RunAfterPendingChangesAsync.
            _applyViewButton = Primary("Afficher la vue BCF", async (_, __) => await RunOperationAsync(ApplySelectedCoreAsync, "Localisation impossible", "Affichage de la vue BCF…")); actions.Children.Add(_applyViewButton);
            _localizePlanButton = Secondary("Localiser en plan", async (_, __) => await RunOperationAsync(LocalizeInPlanCoreAsync, "Localisation en plan impossible", "Localisation en plan…"));
            // The visibility is set once, at build time, from whether _host implements the
            // plan-localization interface; a host without it never shows this button.
            _localizePlanButton.Visibility = _host is ILanrilorPlanLocalizationHost ? Visibility.Visible : Visibility.Collapsed;
            actions.Children.Add(_localizePlanButton);
            _sectionBoxButton = Secondary("Créer la vue 3D cadrée", async (_, __) => await RunOperationAsync(CreateSectionBoxViewCoreAsync, "Création de la vue 3D impossible", "Création de la vue 3D cadrée…"));
            _sectionBoxButton.Visibility = _host is ILanrilorSectionBoxHost ? Visibility.Visible : Visibility.Collapsed;
            actions.Children.Add(_sectionBoxButton);
            _saveButton = Secondary("Enregistrer le sujet", async (_, __) => await RunOperationAsync(SaveSelectedCoreAsync, "Enregistrement impossible", "Enregistrement du sujet…")); actions.Children.Add(_saveButton);
            // The last argument is the phrase ResolvePendingChangesAsync uses to name the action
            // that is waiting on the unsaved changes.
            _closeButton = Danger("Clore le sujet", async (_, __) => await RunAfterPendingChangesAsync(CloseOrProposeCoreAsync, "Clôture impossible", "Mise à jour du sujet…", "modifier son statut")); actions.Children.Add(_closeButton);
            DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);

            // The grid background shows through the empty 1 px middle column as a divider line.
            // The 43:57 star split of, for example, 1001 px leaves 1000 px after the divider:
            // about 430 px for the form and 570 px for the media.
            _editorLayout = new Grid { Background = LanrilorLine };
            _formColumn = new ColumnDefinition { Width = new GridLength(43, GridUnitType.Star) };
            _editorDividerColumn = new ColumnDefinition { Width = new GridLength(1) };
            _mediaColumn = new ColumnDefinition { Width = new GridLength(57, GridUnitType.Star) };
            _editorLayout.ColumnDefinitions.Add(_formColumn);
            _editorLayout.ColumnDefinitions.Add(_editorDividerColumn);
            _editorLayout.ColumnDefinitions.Add(_mediaColumn);
            _formSurface = BuildTopicForm();
            Grid.SetColumn(_formSurface, 0);
            _editorLayout.Children.Add(_formSurface);
            _mediaSurface = BuildMediaPanel();
            Grid.SetColumn(_mediaSurface, 2);
            _editorLayout.Children.Add(_mediaSurface);
            root.Children.Add(_editorLayout);
            return new Border { Background = Brushes.White, Child = root };
        }

        /// <summary>
        /// Fields go into a two-column grid: a fixed 132 px label column and a stretching input
        /// column. The shared rows counter is passed by ref, so each AddSection or AddField call
        /// appends on the next row in call order.
        /// </summary>
        private ScrollViewer BuildTopicForm()
        {
            var fields = new Grid { Margin = new Thickness(18, 12, 18, 22) };
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(132) });
            fields.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int rows = 0;
            AddSection(fields, ref rows, "QUALIFICATION DU SUJET");
            AddField(fields, ref rows, "Libellé", _title);
            AddField(fields, ref rows, "Type", _type);
            AddField(fields, ref rows, "Statut", _topicStatus);
            AddField(fields, ref rows, "Priorité", _priority);
            AddField(fields, ref rows, "Zone / niveau", _zone);
            AddField(fields, ref rows, "Entreprise", _company);
            AddField(fields, ref rows, "Lot", _lot);
            var dueStack = new StackPanel();
            dueStack.Children.Add(_hasDueDate);
            // The due-date picker starts disabled and sits under the _hasDueDate checkbox in one
            // stacked cell.
            _dueDate.Margin = new Thickness(0, 5, 0, 0); _dueDate.IsEnabled = false;
            dueStack.Children.Add(_dueDate);
            AddField(fields, ref rows, "Échéance", dueStack);
            AddField(fields, ref rows, "Diffusion", _includeInReport);
            AddField(fields, ref rows, "Étiquettes", _labels);
            AddSection(fields, ref rows, "ANALYSE DE SYNTHÈSE");
            AddField(fields, ref rows, "Constat", _description);
            AddField(fields, ref rows, "Solution proposée", _solution);
            AddField(fields, ref rows, "Décision", _decision);
            return new ScrollViewer { Background = Brushes.White, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = fields };
        }

        /// <summary>
        /// Lays out seven rows: section title, viewpoint selector (fixed 36 px), view actions,
        /// compatibility note, snapshot, comments title, and comment thread. The two star rows
        /// share the leftover height 44:56, each with a 220 px floor. For example, 600 px of
        /// leftover height gives 264 px and 336 px, but 400 px gives 220 and 224, so the floors
        /// decide.
        /// </summary>
        private Grid BuildMediaPanel()
        {
            var media = new Grid { Background = Brushes.White, Margin = new Thickness(18, 12, 18, 18) };
            media.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            media.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            media.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            media.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            media.RowDefinitions.Add(new RowDefinition { Height = new GridLength(44, GridUnitType.Star), MinHeight = 220 });
            media.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            media.RowDefinitions.Add(new RowDefinition { Height = new GridLength(56, GridUnitType.Star), MinHeight = 220 });
            // No row is set, so the section title falls in row 0 by default.
            media.Children.Add(Section("POINTS DE VUE BCF"));
            _viewpoints.Margin = new Thickness(0, 4, 0, 4);
            _viewpoints.DisplayMemberPath = "Label";
            Grid.SetRow(_viewpoints, 1);
            media.Children.Add(_viewpoints);
            var viewActions = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            // The label and tooltip of the capture button change only when the host kind is Revit.
            _addViewButton = Primary(_host.HostKind == LanrilorHostKind.Revit3D ? "+ Ajouter la vue Revit actuelle" : "+ Ajouter la vue actuelle", async (_, __) => await RunAfterPendingChangesAsync(CaptureForSelectedCoreAsync, "Ajout de vue impossible", "Capture de la vue…", "ajouter une vue"));
            _addViewButton.ToolTip = _host.HostKind == LanrilorHostKind.Revit3D ? "Ouvrez le plan, la coupe, l'élévation ou la vue 3D à associer, puis cliquez ici." : "Affichez la vue à associer au sujet, puis cliquez ici.";
            _replaceCaptureButton = Secondary("Remplacer la capture", async (_, __) => await RunAfterPendingChangesAsync(ReplaceCaptureCoreAsync, "Remplacement impossible", "Remplacement de la capture…", "remplacer la capture"));
            _importDocumentViewButton = Secondary("+ Ajouter un document comme vue", async (_, __) => await RunAfterPendingChangesAsync(ImportDocumentViewCoreAsync, "Import du document impossible", "Préparation de la vue documentaire…", "ajouter un document comme vue"));
            _importDocumentViewButton.ToolTip = "Image PNG/JPEG ou une page PDF (20 Mio maximum). Vue secondaire illustrative, sans caméra, distincte d'une pièce jointe de commentaire.";
            _deleteViewButton = Secondary("Supprimer la vue secondaire", async (_, __) => await RunAfterPendingChangesAsync(DeleteSecondaryViewCoreAsync, "Suppression impossible", "Suppression de la vue…", "supprimer la vue"));
            viewActions.Children.Add(_addViewButton); viewActions.Children.Add(_importDocumentViewButton); viewActions.Children.Add(_replaceCaptureButton); viewActions.Children.Add(_deleteViewButton);
            Grid.SetRow(viewActions, 2); media.Children.Add(viewActions);
            _viewCompatibility.Foreground = LanrilorMuted; _viewCompatibility.FontSize = 11; _viewCompatibility.TextWrapping = TextWrapping.Wrap; _viewCompatibility.Margin = new Thickness(0, 1, 0, 3);
            Grid.SetRow(_viewCompatibility, 3); media.Children.Add(_viewCompatibility);

            // The snapshot image and the empty-state text share one grid cell, so the text is
            // centred over the same dark frame.
            var snapshotFrame = new Grid { Background = Brush(26, 40, 42), Margin = new Thickness(0, 6, 0, 14) };
            snapshotFrame.Children.Add(_snapshot);
            _snapshotEmpty.Text = "Aucune capture pour cette vue";
            _snapshotEmpty.Foreground = Brush(177, 204, 202);
            _snapshotEmpty.HorizontalAlignment = HorizontalAlignment.Center;
            _snapshotEmpty.VerticalAlignment = VerticalAlignment.Center;
            snapshotFrame.Children.Add(_snapshotEmpty);
            Grid.SetRow(snapshotFrame, 4);
            media.Children.Add(snapshotFrame);

            var commentsHeader = Section("FIL DE COORDINATION · COMMENTAIRES");
            Grid.SetRow(commentsHeader, 5);
            media.Children.Add(commentsHeader);
            // Bottom-docked children stack upward in the order they are added: the publish button
            // lowest, then the input, then the attachment actions, then the draft label. The owner
            // actions dock at the top, and the list panel, added last, fills what remains.
            var comments = new DockPanel();
            _addCommentButton = Secondary("Publier le commentaire", async (_, __) => await RunOperationAsync(AddCommentCoreAsync, "Commentaire non publié", "Publication du commentaire…")); _addCommentButton.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(_addCommentButton, Dock.Bottom);
            comments.Children.Add(_addCommentButton);
            _commentInput.Margin = new Thickness(0, 8, 0, 8);
            DockPanel.SetDock(_commentInput, Dock.Bottom);
            comments.Children.Add(_commentInput);
            var commentActions = new WrapPanel { Margin = new Thickness(0, 5, 0, 3) };
            _attachCommentButton = Secondary("Joindre une PJ", (_, __) => AttachCommentFiles());
            _captureCommentButton = Secondary("Capturer pour ce commentaire", async (_, __) => await RunOperationAsync(CaptureCommentIllustrationAsync, "Capture impossible", "Capture de l'illustration…"));
            // Clears only the selected topic's attachment draft, keyed by its Guid. With no topic
            // selected it still refreshes the draft label and the access mode.
            var removeAttachments = Secondary("Retirer les PJ du brouillon", (_, __) => {
                if (Selected() != null) _attachmentDrafts.Remove(Selected().Guid);
                UpdateAttachmentDraft();
                ApplyAccessMode();
            });
            commentActions.Children.Add(_attachCommentButton);
            commentActions.Children.Add(_captureCommentButton);
            commentActions.Children.Add(removeAttachments);
            DockPanel.SetDock(commentActions, Dock.Bottom);
            comments.Children.Add(commentActions);
            DockPanel.SetDock(_attachmentDraftLabel, Dock.Bottom);
            comments.Children.Add(_attachmentDraftLabel);
            var commentOwnerActions = new WrapPanel();
            _editCommentButton = Secondary("Modifier mon commentaire", async (_, __) => await RunOperationAsync(EditCommentCoreAsync, "Modification impossible", "Enregistrement du commentaire…"));
            _deleteCommentButton = Danger("Supprimer mon commentaire", async (_, __) => await RunOperationAsync(DeleteCommentCoreAsync, "Suppression impossible", "Suppression du commentaire…"));
            _openCommentFilesButton = Secondary("Ouvrir PJ / illustration", async (_, __) => await RunOperationAsync(OpenCommentFilesCoreAsync, "Ouverture impossible", "Chargement de la pièce jointe…"));
            commentOwnerActions.Children.Add(_editCommentButton); commentOwnerActions.Children.Add(_deleteCommentButton); commentOwnerActions.Children.Add(_openCommentFilesButton);
            DockPanel.SetDock(commentOwnerActions, Dock.Top);
            comments.Children.Add(commentOwnerActions);
            // Every change of comment selection re-runs ApplyAccessMode, so the owner actions are
            // recomputed for the newly selected comment.
            _comments.SelectionChanged += (_, __) => ApplyAccessMode();
            // A double-click runs the same open operation as the attachment button and is subject
            // to the same single-operation gate.
            _comments.MouseDoubleClick += async (_, __) => await RunOperationAsync(OpenCommentFilesCoreAsync, "Ouverture impossible", "Chargement de la pièce jointe…");
            _comments.BorderThickness = new Thickness(0); _comments.Background = LanrilorField;
            _comments.ItemTemplate = CommentTemplate(); _comments.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            _commentsEmpty.Text = "Aucun commentaire pour ce sujet.\nLe premier message apparaîtra ici."; _commentsEmpty.TextAlignment = TextAlignment.Center; _commentsEmpty.TextWrapping = TextWrapping.Wrap;
            _commentsEmpty.Foreground = LanrilorMuted; _commentsEmpty.HorizontalAlignment = HorizontalAlignment.Center; _commentsEmpty.VerticalAlignment = VerticalAlignment.Center;
            // The list and its empty-state text overlap in one cell, as the snapshot frame does.
            var commentsPanel = new Grid { Background = LanrilorField };
            commentsPanel.Children.Add(_comments); commentsPanel.Children.Add(_commentsEmpty);
            comments.Children.Add(commentsPanel);
            Grid.SetRow(comments, 6);
            media.Children.Add(comments);
            return media;
        }

        /// <summary>
        /// An async void handler: an ObjectDisposedException from initialization is swallowed when
        /// the control is torn down during loading, but any other exception escapes the handler.
        /// </summary>
        private async void ControlLoaded(object sender, RoutedEventArgs args)
        {
            if (_disposed) return;
            try { await InitializeAsync(); }
            catch (ObjectDisposedException) { }
        }
        /// <summary>
        /// Ignores changes made while topics are loading or while the selection is being restored
        /// programmatically; this prevents recursion.
        /// </summary>
        private async void TopicsSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (_loading || _restoringSelection) return;
            string targetGuid = Selected()?.Guid;
            // A cleared selection (null Guid) also counts as leaving a dirty topic, because the
            // case-insensitive comparison treats null as different.
            if (_dirty && _loadedTopic != null
                && !string.Equals(targetGuid, _loadedTopic.Guid, StringComparison.OrdinalIgnoreCase))
            {
                // The list is put back on the loaded topic before the prompt, so it keeps matching
                // the editor's contents. Only if the pending changes are resolved does
                // PopulateTopics rebuild the list with the requested topic selected.
                RestoreTopicSelection(_loadedTopic.Guid);
                if (!await ResolvePendingChangesAsync("ouvrir un autre sujet")) return;
                PopulateTopics(targetGuid);
                return;
            }
            LoadSelectedTopic();
            // Below 980 px of width, picking a topic switches the adaptive layout to the form
            // pane.
            if (ActualWidth < 980d && Selected() != null)
                SelectAdaptivePane(AdaptivePane.Form);
            await RefreshViewCompatibilityAsync();
        }
        /// <summary>
        /// Records, per topic Guid, the last viewpoint chosen, replacing any earlier entry, then
        /// loads that viewpoint's snapshot, which may be null.
        /// </summary>
        private async void ViewpointSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            if (Selected() != null && SelectedViewpoint() != null)
                _selectedViews[Selected().Guid] = SelectedViewpoint().Guid;
            LoadSnapshot(SelectedViewpoint());
            await RefreshViewCompatibilityAsync();
        }
        private async void ProjectChanged(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            var target = _projects.SelectedItem as PortalProjectAccess;
            if (_dirty && _loadedTopic != null)
            {
                // The prompt appears only when the project Id really changes (ignoring case) while
                // a loaded topic is dirty; reselecting the same project goes straight through.
                if (!string.Equals(target?.Id, _access?.Id, StringComparison.OrdinalIgnoreCase))
                {
                    // Each programmatic reassignment is wrapped in _loading so the re-raised
                    // SelectionChanged returns at once. The previous project is shown during the
                    // prompt, and the target is restored only after approval.
                    _loading = true; _projects.SelectedItem = _access; _loading = false;
                    if (!await ResolvePendingChangesAsync("changer d’affaire")) return;
                    _loading = true; _projects.SelectedItem = target; _loading = false;
                }
            }
            _access = target;
            UpdateAccessLabel(); ApplyAccessMode();
            // Synchronizes only when both a project and a repository exist; clearing the project
            // updates the label and the access mode only.
            if (_access != null && _repository != null) await SynchronizeAsync();
        }
        private void CompanySelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (_loading) return;
            // Prefers the selected item, then the typed text, then an empty string, so the lot
            // list is never built from null.
            string selectedCompany = _company.SelectedItem?.ToString() ?? _company.Text ?? string.Empty;
            // The lot options are rebuilt for the company with an empty current lot, and the
            // change is then flagged as an editor edit.
            PopulateLotOptions(selectedCompany, string.Empty);
            EditorChanged();
        }

        /// <summary>
        /// Discards the success flag from TryRunOperationAsync, for button handlers that do not
        /// need it.
        /// </summary>
        private async Task RunOperationAsync(Func<CancellationToken, Task> operation, string failurePrefix, string operationLabel = null)
        {
            await TryRunOperationAsync(operation, failurePrefix, operationLabel);
        }
        private async Task RunAfterPendingChangesAsync(Func<CancellationToken, Task> operation, string failurePrefix, string operationLabel, string nextAction)
        {
            // If the user declines to resolve pending changes, the operation never starts and no
            // status message is set.
            if (!await ResolvePendingChangesAsync(nextAction)) return;
            await RunOperationAsync(operation, failurePrefix, operationLabel);
        }
        /// <summary>
        /// Returns false without waiting when another operation holds the gate, because
        /// WaitAsync(0) does not block. A second click during a save is therefore refused with a
        /// status message rather than queued.
        /// </summary>
        private async Task<bool> TryRunOperationAsync(Func<CancellationToken, Task> operation, string failurePrefix, string operationLabel = null)
        {
            if (_disposed) return false;
            if (!await _operationGate.WaitAsync(0))
            {
                SetStatus("Une opération LANRILOR est déjà en cours.", false);
                return false;
            }
            // A cancellation caused by the control's lifetime token counts as success. Any other
            // exception, including cancellation from another token, is shown as the failure prefix
            // followed by " : " and the message. The finally block clears the busy state and
            // releases the gate; it is reached only after the gate was acquired.
            try { SetBusy(true, operationLabel); await operation(_lifetime.Token); return true; }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return true; }
            catch (Exception ex) { SetStatus(failurePrefix + " : " + ex.Message, true); return false; }
            finally { SetBusy(false, null); _operationGate.Release(); }
        }
        /// <summary>
        /// Unlike TryRunOperationAsync, this waits for the gate instead of refusing, and the wait
        /// ends only when the gate frees or the lifetime token is cancelled.
        /// </summary>
        private async Task<bool> RunOperationWhenAvailableAsync(Func<CancellationToken, Task> operation, string failurePrefix, string operationLabel = null)
        {
            if (_disposed) return false;
            try { await _operationGate.WaitAsync(_lifetime.Token); }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return false; }
            // Here a lifetime cancellation returns false, whereas TryRunOperationAsync returns
            // true for the same case, so callers can tell that the operation did not complete.
            try { SetBusy(true, operationLabel); await operation(_lifetime.Token); return true; }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return false; }
            catch (Exception ex) { SetStatus(failurePrefix + " : " + ex.Message, true); return false; }
            finally { SetBusy(false, null); _operationGate.Release(); }
        }
    }
}
