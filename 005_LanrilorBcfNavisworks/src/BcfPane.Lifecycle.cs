/*
 * Drives the issue editor's lifecycle. Selecting a grid row parks the previous topic's unsent
 * comment draft and saves its pending edits. It then fills the fields, the view list, the preview
 * image and the comment list from the new topic. Edits mark the topic dirty and restart a save
 * timer; SaveCurrentTopic copies the fields back onto the topic, writes the workspace or
 * repository and queues the store for portal sync. Snapshot previews decode on a worker thread,
 * and a version counter drops results that arrive after a newer request. Pinning hides the window,
 * hands control to a plan point tool, and on its callback confirms that the project, document and
 * topic are unchanged before asking the user and saving the pin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane
    {
        /// <summary>
        /// Case-insensitive substring search over a topic's text fields, its status and priority
        /// both as stored values and as labels, and the author and text of every comment not marked
        /// deleted, all joined by spaces. A blank or whitespace query matches every topic. Because
        /// fields are joined, a query can match across a boundary, e.g. the last word of the title
        /// plus the first word of the description.
        /// </summary>
        private static bool Matches(BcfTopic topic, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            // When Comments is null the inner join receives an empty list, and null fields become
            // empty strings in string.Join, so the haystack always builds.
            var haystack = string.Join(" ", topic.Title, topic.Description,
                topic.Status, StatusLabel(topic.Status), topic.Priority,
                PriorityLabel(topic.Priority), topic.AssignedTo, topic.Labels,
                topic.Stage, topic.Zone, topic.Lot, topic.Company,
                topic.Decision, topic.ProposedSolution, topic.SourceReference,
                topic.CreationAuthor, topic.ModifiedAuthor,
                string.Join(" ", topic.Comments?.Where(comment => !comment.IsDeleted)
                    .Select(comment => comment.Author + " " + comment.Text)
                    ?? new System.Collections.Generic.List<string>()));
            // Any non-negative index counts as a match; the comparison follows the current culture
            // with case ignored.
            return haystack.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Switches the editor to the grid's current row. If another topic is being edited, it is
        /// saved first, while the editor controls still hold that topic's values. Reselecting the
        /// same topic skips the save and just reloads it. Returns at once while a load is in
        /// progress.
        /// </summary>
        private void LoadSelectedTopic()
        {
            if (_loading) return;
            var selected = GetSelectedTopic();
            if (!string.IsNullOrWhiteSpace(_editingTopicGuid))
            {
                if (!string.Equals(_editingTopicGuid, selected?.Guid, StringComparison.OrdinalIgnoreCase))
                    SaveCurrentTopic(false);
            }
            // A null selection, such as no current row, clears the editor.
            LoadTopic(selected);
        }

        /// <summary>
        /// Fills the editor from a topic, or clears it when topic is null. Comment drafts are
        /// swapped only when the guid actually changes, so reloading the same topic keeps the
        /// comment text being typed and its attached files.
        /// </summary>
        private void LoadTopic(BcfTopic topic)
        {
            if (!string.Equals(_editingTopicGuid, topic?.Guid, StringComparison.OrdinalIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(_editingTopicGuid))
                    _commentDrafts[_editingTopicGuid] = Tuple.Create(_newComment.Text, _commentDraftFiles.ToList());
                _commentDraftFiles.Clear();
                _newComment.Clear();
                Tuple<string, List<BcfCommentAttachment>> draft;
                // A topic without a stored draft starts with an empty comment box and no files.
                if (topic != null && _commentDrafts.TryGetValue(topic.Guid, out draft))
                {
                    _newComment.Text = draft.Item1;
                    _commentDraftFiles.AddRange(draft.Item2);
                }
                UpdateCommentFilesLabel();
            }
            // _loading is raised before any control is written, so ScheduleSave returns early if
            // it is called during these writes. _topicDirty is reset because the controls are
            // about to match the topic exactly.
            _loading = true;
            _topicDirty = false;
            try
            {
                // Fields are editable only when a topic is shown and the current portal access
                // grants edit rights; with no access object the == true test fails, so everything
                // stays read-only. Commenting is gated separately by CanCommentTopics, and
                // _addCommentButton may be null.
                var editable = topic != null && CurrentPortalAccess?.CanEditTopics == true;
                var commentable = topic != null && CurrentPortalAccess?.CanCommentTopics == true;
                foreach (var control in new System.Windows.Forms.Control[] { _title, _type, _status, _priority,
                    _assignedTo, _stage, _labels, _zone, _lot, _company, _dueDate, _description, _decision,
                    _proposedSolution, _includeInReport })
                    control.Enabled = editable;
                _viewSelector.Enabled = topic != null;
                _newComment.Enabled = commentable;
                if (_addCommentButton != null) _addCommentButton.Enabled = commentable;
                // Clearing branch: emptying _editingTopicGuid stops the next LoadSelectedTopic
                // from trying to save. It also resets the text fields, view list, comments and
                // preview before returning; the finally block still lowers _loading.
                if (topic == null)
                {
                    _editingTopicGuid = string.Empty;
                    _editorHeading.Text = "Sélectionnez un sujet";
                    _editorMeta.Text = "Le registre conserve le contexte pendant la revue de synthèse.";
                    _title.Clear();
                    _assignedTo.Clear();
                    _stage.Clear();
                    _labels.Clear();
                    _zone.Text = string.Empty;
                    _lot.Text = string.Empty;
                    _company.Text = string.Empty;
                    _description.Clear();
                    _decision.Clear();
                    _proposedSolution.Clear();
                    _auditTrail.Text = "—";
                    _viewSelector.Items.Clear();
                    UpdateIdentityLabels();
                    _comments.TopIndex = 0;
                    _comments.Items.Clear();
                    DisposeSnapshot();
                    return;
                }
                _editingTopicGuid = topic.Guid;
                // The unread flag is read before _topicReadState.Mark receives the same identity,
                // access, guid and latest update time, so the heading reflects the state as it was
                // before this load.
                var unread = TopicIsUnread(topic);
                // The index is zero-padded to three digits, e.g. 7 becomes "#007".
                _editorHeading.Text = "#" + topic.Index.ToString("000") + "  —  " + topic.Title
                    + (unread ? "  · NOUVEAUTÉ" : string.Empty);
                _topicReadState.Mark(_portalIdentity?.Id, CurrentPortalAccess?.Id, topic.Guid, TopicUpdateTime(topic));
                _editorMeta.Text = StatusLabel(topic.Status) + "  ·  Phase " + NormalizePhase(_store?.Phase)
                    + "  ·  " + PriorityLabel(topic.Priority)
                    + "  ·  " + JoinMeta(topic.Zone, topic.Lot, topic.Company)
                    + "  ·  créé par " + SafeAuthor(topic.CreationAuthor);
                _title.Text = topic.Title;
                SelectOption(_type, topic.TopicType);
                SelectOption(_status, topic.Status);
                SelectOption(_priority, topic.Priority);
                _assignedTo.Text = topic.AssignedTo;
                _stage.Text = topic.Stage;
                _labels.Text = topic.Labels;
                _zone.Text = topic.Zone;
                _company.Text = topic.Company;
                // _lot is not assigned directly: PopulateLots receives the company, which is
                // already written, and the topic's lot.
                PopulateLots(topic.Company, topic.Lot);
                _description.Text = topic.Description;
                _decision.Text = topic.Decision;
                _proposedSolution.Text = topic.ProposedSolution;
                _includeInReport.Checked = topic.IncludeInReport;
                // Dates are kept in UTC (SaveCurrentTopic writes UtcNow and ToUniversalTime) and
                // shown in local time as day/month/year hours:minutes.
                _auditTrail.Text = "Créé par " + SafeAuthor(topic.CreationAuthor) + " le "
                    + topic.CreationDate.ToLocalTime().ToString("dd/MM/yyyy HH:mm")
                    + "  ·  Modifié par " + SafeAuthor(topic.ModifiedAuthor) + " le "
                    + topic.ModifiedDate.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                UpdateIdentityLabels();
                // A null DueDate unchecks the picker and shows today's date as a placeholder;
                // while unchecked, SaveCurrentTopic writes null back.
                _dueDate.Checked = topic.DueDate.HasValue;
                _dueDate.Value = topic.DueDate.HasValue ? topic.DueDate.Value.ToLocalTime() : DateTime.Today;
                // PopulateViewpoints also starts the preview image load for the chosen view.
                PopulateViewpoints(topic);
                LoadComments(topic);
            }
            finally { _loading = false; }
        }

        /// <summary>
        /// Rebuilds the view list with the main viewpoint first, then the non-null additional ones.
        /// Unnamed views get a default name written onto the viewpoint object itself: index 0 "Vue
        /// principale", index 2 "Vue secondaire 2". When the topic has no main viewpoint, the first
        /// additional one takes index 0 and is flagged primary. selectedGuid reselects a view; if
        /// it is absent or not found, the first entry is chosen, and an empty list gives -1.
        /// </summary>
        private void PopulateViewpoints(BcfTopic topic, string selectedGuid = null)
        {
            // _loadingView stays raised while items and SelectedIndex change. It is lowered before
            // LoadSnapshot and UpdateSelectionActions, which then act once on the final selection.
            _loadingView = true;
            try
            {
                _viewSelector.Items.Clear();
                var views = AllViewpoints(topic).ToList();
                for (int index = 0; index < views.Count; index++)
                {
                    var view = views[index];
                    var defaultName = index == 0 ? "Vue principale" : "Vue secondaire " + index;
                    if (string.IsNullOrWhiteSpace(view.DisplayName)) view.DisplayName = defaultName;
                    _viewSelector.Items.Add(new ViewpointOption(view, index == 0));
                }
                int selectedIndex = 0;
                if (!string.IsNullOrWhiteSpace(selectedGuid))
                {
                    for (int index = 0; index < _viewSelector.Items.Count; index++)
                        if (string.Equals((_viewSelector.Items[index] as ViewpointOption)?.Viewpoint.Guid,
                            selectedGuid, StringComparison.OrdinalIgnoreCase)) { selectedIndex = index; break; }
                }
                _viewSelector.SelectedIndex = _viewSelector.Items.Count == 0 ? -1 : selectedIndex;
            }
            finally { _loadingView = false; }
            LoadSnapshot(GetSelectedViewpoint());
            UpdateSelectionActions();
        }

        /// <summary>
        /// Falls back to the topic's main viewpoint when the list has no selected option, e.g. when
        /// it is empty.
        /// </summary>
        private BcfViewpoint GetSelectedViewpoint()
        {
            return (_viewSelector.SelectedItem as ViewpointOption)?.Viewpoint ?? GetSelectedTopic()?.Viewpoint;
        }

        /// <summary>
        /// Lazy sequence: the main viewpoint if present, then non-null additional ones; a null
        /// topic or null list yields nothing.
        /// </summary>
        private static IEnumerable<BcfViewpoint> AllViewpoints(BcfTopic topic)
        {
            if (topic?.Viewpoint != null) yield return topic.Viewpoint;
            foreach (var viewpoint in topic?.AdditionalViewpoints ?? new List<BcfViewpoint>())
                if (viewpoint != null) yield return viewpoint;
        }

        /// <summary>
        /// Returns the given viewpoint, or a new one when it is null, and names it "Vue principale"
        /// if unnamed; the passed object is changed in place, not copied.
        /// </summary>
        private static BcfViewpoint PreparePrimaryViewpoint(BcfViewpoint viewpoint)
        {
            var result = viewpoint ?? new BcfViewpoint(); if (string.IsNullOrWhiteSpace(result.DisplayName))
                result.DisplayName = "Vue principale"; return result;
        }

        /// <summary>
        /// Copy under a fresh guid. Component, colouring and clipping plane lists are rebuilt
        /// element by element, so editing the clone's lists does not touch the source. A null
        /// source returns an empty viewpoint. Snapshot-only views get no camera; otherwise a
        /// missing source camera is copied from a default BcfCamera, so the clone always has one.
        /// </summary>
        private static BcfViewpoint CloneViewpoint(BcfViewpoint source)
        {
            if (source == null) return new BcfViewpoint();
            var camera = source.Camera ?? new BcfCamera();
            var clone = new BcfViewpoint
            {
                Guid = Guid.NewGuid().ToString("D"),
                DisplayName = source.DisplayName,
                SnapshotFile = source.SnapshotFile,
                CameraJson = source.CameraJson,
                ClippingPlanesJson = source.ClippingPlanesJson,
                NavisworksSavedViewpointGuid = source.NavisworksSavedViewpointGuid,
                SnapshotOnly = source.SnapshotOnly,
                ContextKind = source.ContextKind,
                SourceDocumentId = source.SourceDocumentId,
                ComponentGuids = (source.ComponentGuids ?? new List<string>()).ToList(),
                ComponentReferences = (source.ComponentReferences ?? new List<BcfComponentReference>())
                    .Select(CloneComponent).ToList(),
                HasVisibilityState = source.HasVisibilityState,
                DefaultVisibility = source.DefaultVisibility,
                VisibilityExceptions = (source.VisibilityExceptions ?? new List<BcfComponentReference>())
                    .Select(CloneComponent).ToList(),
                Coloring = (source.Coloring ?? new List<BcfColoringGroup>()).Select(group =>
                    new BcfColoringGroup
                    {
                        Color = group.Color,
                        Components = (group.Components ?? new List<BcfComponentReference>())
                            .Select(CloneComponent).ToList()
                    }).ToList(),
                ClippingPlanes = (source.ClippingPlanes ?? new List<BcfClippingPlane>())
                    .Select(plane => new BcfClippingPlane
                    {
                        LocationX = plane.LocationX,
                        LocationY = plane.LocationY,
                        LocationZ = plane.LocationZ,
                        DirectionX = plane.DirectionX,
                        DirectionY = plane.DirectionY,
                        DirectionZ = plane.DirectionZ
                    }).ToList(),
                // Each viewpoint owns its own camera instance.
                Camera = source.SnapshotOnly ? null : new BcfCamera
                {
                    IsOrthographic = camera.IsOrthographic,
                    ViewPointX = camera.ViewPointX,
                    ViewPointY = camera.ViewPointY,
                    ViewPointZ = camera.ViewPointZ,
                    DirectionX = camera.DirectionX,
                    DirectionY = camera.DirectionY,
                    DirectionZ = camera.DirectionZ,
                    UpX = camera.UpX,
                    UpY = camera.UpY,
                    UpZ = camera.UpZ,
                    FieldOfViewDegrees = camera.FieldOfViewDegrees,
                    ViewToWorldScale = camera.ViewToWorldScale
                }
            };
            return clone;
        }

        /// <summary>
        /// Null references or null fields become empty strings, so cloned references carry no
        /// nulls.
        /// </summary>
        private static BcfComponentReference CloneComponent(BcfComponentReference source)
        {
            return new BcfComponentReference
            {
                IfcGuid = source?.IfcGuid ?? string.Empty,
                AuthoringToolId = source?.AuthoringToolId ?? string.Empty,
                OriginatingSystem = source?.OriginatingSystem ?? string.Empty
            };
        }

        /// <summary>
        /// async void: the caller regains control at the await, so failures while building the
        /// preview are caught and logged here. Each call bumps _snapshotLoadVersion, and a result
        /// whose version is stale is disposed instead of shown. Example: choosing view A then B
        /// quickly gives A version 1 and B version 2; if A finishes last, the field reads 2 and A's
        /// bitmap is dropped.
        /// </summary>
        private async void LoadSnapshot(BcfViewpoint viewpoint)
        {
            var loadVersion = Interlocked.Increment(ref _snapshotLoadVersion);
            // The old image is cleared first, so a missing repository, file name or file leaves
            // the box blank rather than showing the previous view.
            DisposeSnapshot();
            if (_repository == null || string.IsNullOrWhiteSpace(viewpoint?.SnapshotFile)) return;
            var path = _repository.GetSnapshotPath(viewpoint.SnapshotFile);
            if (!File.Exists(path)) return;
            try
            {
                // Decoding and scaling run on a thread-pool thread; the continuation resumes on
                // the context captured at the await, where _snapshot.Image is set.
                var preview = await Task.Run(() => CreateSnapshotPreview(path));
                // IsDisposed covers the pane closing while the image was being built.
                if (IsDisposed || loadVersion != _snapshotLoadVersion)
                {
                    preview?.Dispose();
                    return;
                }
                _snapshot.Image = preview;
            }
            catch (Exception ex) { PluginLog.Write("La prévisualisation de la capture BCF n'a pas pu être chargée.", ex); }
        }

        /// <summary>
        /// Scales down to fit within 1600×900, never up. Example: 3200×1200 gives min(0.5, 0.75) =
        /// 0.5, so 1600×600; an 800×600 image keeps scale 1. Max(1, …) guards zero sizes and
        /// rounding to zero. The source image is disposed on return, so the file is not held by the
        /// returned bitmap.
        /// </summary>
        private static Bitmap CreateSnapshotPreview(string path)
        {
            using (var source = Image.FromFile(path))
            {
                var scale = Math.Min(1.0, Math.Min((double)1600 / Math.Max(1, source.Width),
                    (double)900 / Math.Max(1, source.Height)));
                var width = Math.Max(1, (int)Math.Round(source.Width * scale));
                var height = Math.Max(1, (int)Math.Round(source.Height * scale));
                var preview = new Bitmap(width, height);
                using (var graphics = Graphics.FromImage(preview))
                {
                    // Settings favour speed: straight pixel copy, bilinear filtering, no
                    // smoothing.
                    graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighSpeed;
                    graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                    graphics.DrawImage(source, 0, 0, width, height);
                }
                return preview;
            }
        }

        /// <summary>
        /// Detaches the image from the control before disposing it, so the control is never left
        /// holding a disposed bitmap.
        /// </summary>
        private void DisposeSnapshot()
        {
            var previous = _snapshot.Image;
            _snapshot.Image = null;
            if (previous != null) previous.Dispose();
        }

        /// <summary>
        /// Lists the comments not marked deleted, newest first; the list is cleared before the new
        /// comments are added.
        /// </summary>
        private void LoadComments(BcfTopic topic)
        {
            // Filled through Items: Mono's ListBox throws when a non-empty data source is set. A
            // selection made while the list shows no row leaves Mono's list scrolled past its last
            // item, and clearing the selection or the items then throws: it is scrolled back first.
            _comments.TopIndex = 0;
            _comments.Items.Clear();
            _comments.Items.AddRange(topic.Comments.Where(c => !c.IsDeleted).OrderByDescending(c => c.Date).Cast<object>().ToArray());
            UpdateIdentityLabels();
        }

        /// <summary>
        /// Latest change time of a topic. Each comment counts its deletion date if set, else its
        /// modification date, else its creation date, and the topic's own ModifiedDate is added.
        /// Example: topic modified on the 1st, a comment deleted on the 5th gives the 5th. The
        /// added ModifiedDate guarantees Max has at least one element when there are no comments.
        /// </summary>
        private static System.DateTime TopicUpdateTime(BcfTopic topic)
        {
            return (topic.Comments ?? new List<BcfComment>())
                .Select(comment => comment.DeletedDate ?? comment.ModifiedDate ?? comment.Date)
                .Concat(new[] { topic.ModifiedDate })
                .Max();
        }

        /// <summary>
        /// Judged per portal identity and access id, against the same update time that LoadTopic
        /// passes to Mark.
        /// </summary>
        private bool TopicIsUnread(BcfTopic topic)
        {
            return _topicReadState.IsUnread(_portalIdentity?.Id, CurrentPortalAccess?.Id,
                topic.Guid, TopicUpdateTime(topic));
        }

        /// <summary>
        /// Writes the editor fields back to the topic being edited and persists the project.
        /// Stopping _saveTimer first cancels the delayed run started by ScheduleSave. Nothing is
        /// saved while loading, without a store or repository, before portal sync is ready, or when
        /// the current access forbids editing; a null access does not block. With notify set, a
        /// clean topic reports that there is nothing to save.
        /// </summary>
        private void SaveCurrentTopic(bool notify)
        {
            _saveTimer.Stop();
            if (_loading || _store == null || _repository == null) return;
            if (!_portalSyncReady) return;
            if (CurrentPortalAccess != null && !CurrentPortalAccess.CanEditTopics) return;
            if (!_topicDirty) { if (notify) SetStatus("Aucune modification à enregistrer."); return; }
            // The guid recorded at load time is used rather than the grid row, because when
            // LoadSelectedTopic calls this the grid already points at the next topic. The selected
            // row is used only when no guid is held.
            var topic = string.IsNullOrWhiteSpace(_editingTopicGuid)
                ? GetSelectedTopic() : _store.Topics.FirstOrDefault(item =>
                    string.Equals(item.Guid, _editingTopicGuid, StringComparison.OrdinalIgnoreCase));
            if (topic == null) return;
            // A blank title becomes AutomaticTitle for the topic's index; the lists fall back to
            // "Issue", "Active" and "Normal".
            topic.Title = string.IsNullOrWhiteSpace(_title.Text) ? AutomaticTitle(null, topic.Index) : _title.Text.Trim();
            topic.TopicType = SelectedValue(_type, "Issue");
            topic.Status = SelectedValue(_status, "Active");
            topic.Priority = SelectedValue(_priority, "Normal");
            topic.AssignedTo = _company.Text.Trim();
            topic.Stage = NormalizePhase(_store.Phase);
            topic.Labels = _labels.Text.Trim();
            topic.Zone = _zone.Text.Trim();
            topic.Lot = _lot.Text.Trim();
            topic.Company = _company.Text.Trim();
            topic.Description = _description.Text.Trim();
            topic.Decision = _decision.Text.Trim();
            topic.ProposedSolution = _proposedSolution.Text.Trim();
            topic.IncludeInReport = _includeInReport.Checked;
            // The due date is stored in UTC only while the picker is checked.
            topic.DueDate = _dueDate.Checked ? (DateTime?)_dueDate.Value.ToUniversalTime() : null;
            topic.ModifiedDate = DateTime.UtcNow;
            topic.ModifiedAuthor = CurrentAuthor;
            SaveProject(false);
            // _topicDirty is cleared only after SaveProject returns, so if saving throws the topic
            // stays dirty.
            _topicDirty = false;
            _grid.Refresh();
            RefreshPlanIndicators(); if (notify) SetStatus("Sujet enregistré.");
        }

        /// <summary>
        /// Persists the whole store through the workspace when one is open, otherwise directly
        /// through the repository. A sync job is queued only when portal sync is ready and a
        /// workspace, access and identity all exist; it receives the store file path and the assets
        /// folder path.
        /// </summary>
        private void SaveProject(bool notify)
        {
            if (_repository == null || _store == null) return;
            if (_workspace != null) _workspace.Save();
            else _repository.Save(_store);
            var access = CurrentPortalAccess;
            if (_portalSyncReady && _workspace != null && access != null && _portalIdentity != null)
                _portalSync.EnqueueFromStoreFile(_portalIdentity, access, _workspace.Info,
                    _repository.StorePath, _repository.AssetsPath);
            if (notify) SetStatus("Session BCF enregistrée.");
        }

        /// <summary>
        /// Starts pinning the selected topic to a picked element. Each precondition throws
        /// InvalidOperationException, and the outer catch shows its message in an information box.
        /// The current topic is saved first, and its Zone must be filled because it is used as the
        /// level.
        /// </summary>
        private void PickPlanLocation(object sender, EventArgs e)
        {
            try
            {
                EnsureReady();
                if (CurrentPortalAccess?.CanEditTopics != true)
                    throw new InvalidOperationException("Votre profil ne permet pas de modifier les sujets.");
                SaveCurrentTopic(false);
                var topic = GetSelectedTopic() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
                if (string.IsNullOrWhiteSpace(topic.Zone))
                    throw new InvalidOperationException("Renseignez le niveau du sujet avant le repérage.");
                // Store, document identity, topic and level are captured now because the pick
                // callback runs later. There they are compared with the live state, and the pick
                // is dropped if the project or document changed or the topic left the store.
                var store = _store;
                var documentIdentity = CurrentDocumentIdentity();
                var level = topic.Zone;
                var window = FindForm();
                var plugin = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LanrilorPlanPointTool.TMPO")
                    as Autodesk.Navisworks.Api.Plugins.ToolPluginRecord;
                // Fails with a message when the plugin is not found or its loaded instance is not
                // a PlanPointTool.
                _planPointTool = plugin?.LoadPlugin() as PlanPointTool;
                if (_planPointTool == null) throw new InvalidOperationException("L'outil de repérage LANRILOR n'est pas chargé.");
                // Restores and activates the hidden window; both the pick callback and the cancel
                // callback use it.
                Action show = () =>
                {
                    if (window != null && !window.IsDisposed) { window.Show(); window.Activate(); }
                };
                // Begin takes the active document, a pick callback and a cancel callback. The
                // window is hidden only after Begin returns, so a failure here leaves the pane
                // visible and is reported by the outer catch.
                _planPointTool.Begin(Autodesk.Navisworks.Api.Application.ActiveDocument,
                    selection =>
                    {
                        // BeginInvoke posts the work to the pane's UI thread and returns at once;
                        // IsDisposed is checked both before posting and when the posted work runs.
                        if (IsDisposed) return;
                        BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                if (IsDisposed || _store != store || documentIdentity != CurrentDocumentIdentity()
                                    || !store.Topics.Contains(topic)) return;
                                string detail;
                                // Without an identifiable physical element, PlanLocation is left
                                // as it was and the user is told.
                                if (!PlanPointPicker.TryEnrichElementIdentity(selection, out detail))
                                {
                                    System.Windows.Forms.MessageBox.Show(detail +
                                        "\n\nL'ancien repère du sujet reste inchangé.",
                                        "LANRILOR - élément non identifiable",
                                        System.Windows.Forms.MessageBoxButtons.OK,
                                        System.Windows.Forms.MessageBoxIcon.Information);
                                    SetStatus("Repérage non enregistré : aucun élément physique identifiable n'a été capturé.");
                                    return;
                                }
                                var elementName = string.IsNullOrWhiteSpace(selection.ElementName)
                                    ? "Élément sans nom" : selection.ElementName;
                                var sourceDisplay = string.IsNullOrWhiteSpace(selection.SourceFile)
                                    ? selection.SourceModel : selection.SourceFile;
                                // The confirmation defaults to Yes; any other answer keeps the
                                // previous point.
                                if (System.Windows.Forms.MessageBox.Show("Élément détecté : " + elementName
                                    + (string.IsNullOrWhiteSpace(selection.ElementCategory) ? string.Empty
                                        : "\nCatégorie : " + selection.ElementCategory)
                                    + (string.IsNullOrWhiteSpace(sourceDisplay) ? string.Empty
                                        : "\nMaquette source : " + sourceDisplay)
                                    + "\nNiveau : " + level + "\n\nEnregistrer ce repère pour le sujet #"
                                    + topic.Index.ToString("000") + " ?",
                                    "LANRILOR - confirmer le repérage",
                                    System.Windows.Forms.MessageBoxButtons.YesNo,
                                    System.Windows.Forms.MessageBoxIcon.Question,
                                    System.Windows.Forms.MessageBoxDefaultButton.Button1)
                                    != System.Windows.Forms.DialogResult.Yes)
                                {
                                    SetStatus("Repérage annulé : l'ancien point du sujet #"
                                        + topic.Index.ToString("000") + " est conservé.");
                                    return;
                                }
                                // A new location object replaces the old one whole; CapturedAt
                                // uses the round-trip "o" format of the UTC time.
                                topic.PlanLocation = new BcfPlanLocation
                                {
                                    X = selection.X,
                                    Y = selection.Y,
                                    Z = selection.Z,
                                    Level = level,
                                    SourceModel = selection.SourceModel,
                                    SourceFile = selection.SourceFile,
                                    SourceGuid = selection.SourceGuid,
                                    ElementIfcGuid = selection.ElementIfcGuid,
                                    ElementUniqueId = selection.ElementUniqueId,
                                    ElementId = selection.ElementId,
                                    ElementCategory = selection.ElementCategory,
                                    ElementName = selection.ElementName,
                                    ElementPath = selection.ElementPath,
                                    CapturedAt = DateTime.UtcNow.ToString("o"),
                                    CapturedBy = CurrentAuthor
                                };
                                topic.ModifiedDate = DateTime.UtcNow;
                                topic.ModifiedAuthor = CurrentAuthor;
                                // After saving and refreshing indicators, _planLocationCatalog
                                // evaluates the topic so the status line says whether the pin is
                                // current or gives its label and detail.
                                SaveProject(false);
                                RefreshPlanIndicators();
                                var status = _planLocationCatalog.Evaluate(topic);
                                SetStatus("Point du sujet #" + topic.Index.ToString("000") + " enregistré sur « "
                                    + elementName + " » - " + level + ". " + (status.State == PlanLocationState.Located
                                        ? "Repérage finalisé." : status.Label + " — " + status.Detail));
                                RefreshPlanCatalogAsync(true);
                            }
                            catch (Exception ex)
                            {
                                // Any failure after the staleness checks is logged, shown in a
                                // warning box and echoed in the status line.
                                PluginLog.Write("Le repérage confirmé n'a pas pu être enregistré.", ex);
                                System.Windows.Forms.MessageBox.Show(
                                    "Le repérage n'a pas été enregistré. L'ancien point reste inchangé.\n\n"
                                    + ex.Message, "LANRILOR - repérage sur plan",
                                    System.Windows.Forms.MessageBoxButtons.OK,
                                    System.Windows.Forms.MessageBoxIcon.Warning);
                                SetStatus("Repérage non enregistré : l'ancien point est conservé.");
                            }
                            finally
                            {
                                // Runs on every exit from the posted work, early returns included:
                                // the picked item is released and the window is restored.
                                selection.PickedItem = null;
                                show();
                            }
                        }));
                    },
                    () => { show(); SetStatus("Repérage annulé."); });
                // The instruction is shown and the window hidden only once the tool has started.
                SetStatus("Visez un élément physique : il sera surligné, puis vous devrez confirmer le repère. Échap pour annuler.");
                window?.Hide();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(this, ex.Message, "LANRILOR - repérage sur plan",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The topic bound to the grid's current row, or null when there is no row or its item is
        /// not a BcfTopic.
        /// </summary>
        private BcfTopic GetSelectedTopic() { return _grid.CurrentRow?.DataBoundItem as BcfTopic; }

        /// <summary>
        /// Ignored while _loading so that filling controls in code never marks the topic dirty.
        /// Each edit restarts _saveTimer, so a burst of edits leaves a single pending timer, which
        /// SaveCurrentTopic stops when it runs.
        /// </summary>
        private void ScheduleSave()
        {
            if (_loading) return;
            _topicDirty = true;
            _saveTimer.Stop();
            _saveTimer.Start();
        }
    }
}
