/*
 * Connects BCF handling to the open Navisworks document and to the project portal. An outside BCF
 * file is unpacked into its own temp folder and shown in a separate WPF preview window. That
 * window calls back here either to apply a viewpoint to the model or to turn a topic into a new
 * local topic. Export and report commands first save the current topic and project, then cache
 * comment attachments, write HTML and BCFZIP output, and publish to the portal where the access
 * allows. The plan-location catalog is refreshed in the background under a version counter so that
 * stale results are dropped, and grid cells read their plan status from that catalog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Interop;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        private void OpenThirdPartyBcf(object sender, EventArgs e)
        {
            try
            {
                // The preview window's apply callback drives the model, so a document must already
                // be open before anything is unpacked.
                if (!_navisworks.HasDocument)
                    throw new InvalidOperationException("Ouvrez une maquette Navisworks avant de consulter un BCF tiers.");
                using (var dialog = new OpenFileDialog
                {
                    Title = "LANRILOR — Lire un BCF tiers sans le synchroniser",
                    Filter = "Archive BCF (*.bcfzip;*.bcf)|*.bcfzip;*.bcf|Tous les fichiers (*.*)|*.*",
                    Multiselect = false,
                    CheckFileExists = true
                })
                {
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                        return;
                    // Only one preview is kept alive: any previous window is closed and its temp
                    // folder deleted before the new file is read.
                    CloseThirdPartyBcfWindow();
                    string root = Path.Combine(Path.GetTempPath(), "LANRILOR", "BCF Manager", "ThirdPartyPreview");
                    // Each preview gets a fresh folder named by a GUID in "N" form, so two
                    // previews never share snapshot files and the whole folder can be deleted in
                    // one call when the window closes.
                    string tempRoot = Path.Combine(root, Guid.NewGuid().ToString("N"));
                    string assetRoot = Path.Combine(tempRoot, "snapshots");
                    Directory.CreateDirectory(assetRoot);
                    try
                    {
                        // Snapshots are extracted into assetRoot. Each topic's SourceReference is
                        // then set to the chosen file path, which IntegrateThirdPartyTopicAsync
                        // later passes on to the integrated topic.
                        BcfImportResult imported = new BcfZipService(assetRoot).Import(dialog.FileName);
                        foreach (BcfTopic topic in imported.Topics)
                            topic.SourceReference = dialog.FileName;
                        LanrilorThirdPartyBcfWindow viewer = new LanrilorThirdPartyBcfWindow(
                            dialog.FileName,
                            imported,
                            assetRoot,
                            "Navisworks",
                            ApplyThirdPartyViewAsync,
                            IntegrateThirdPartyTopicAsync);
                        // FindForm returns null when the pane is not yet hosted in a form; the WPF
                        // window then gets no owner and is shown unowned.
                        IntPtr owner = FindForm() == null ? IntPtr.Zero : FindForm().Handle;
                        if (owner != IntPtr.Zero)
                            new WindowInteropHelper(viewer).Owner = owner;
                        // The fields are cleared only if this viewer is still the current one.
                        // CloseThirdPartyBcfWindow nulls the fields before closing, so in that
                        // case the check fails and only the folder is deleted; a second delete of
                        // the same folder is a no-op.
                        viewer.Closed += delegate
                        {
                            if (ReferenceEquals(_thirdPartyBcfWindow, viewer))
                            {
                                _thirdPartyBcfWindow = null;
                                _thirdPartyTempRoot = String.Empty;
                            }
                            CleanupThirdPartyTemp(tempRoot);
                        };
                        // The window and its folder are registered only after the Closed handler
                        // is attached, so every registered window is sure to clean up after
                        // itself.
                        _thirdPartyBcfWindow = viewer;
                        _thirdPartyTempRoot = tempRoot;
                        viewer.Show();
                        viewer.Activate();
                        SetStatus(imported.Topics.Count + " sujet(s) BCF ouverts en consultation locale — aucune synchronisation effectuée.");
                    }
                    catch
                    {
                        // Any failure during import or window setup deletes the fresh folder
                        // before the error is rethrown to the outer handler, which shows it to the
                        // user.
                        CleanupThirdPartyTemp(tempRoot);
                        throw;
                    }
                }
            }
            catch (Exception ex) { ShowError("Lecture du BCF impossible", ex); }
        }
        /// <summary>
        /// Runs synchronously and returns an already completed task. A viewpoint with a null
        /// ClippingPlanes list is reported as 0 clipping planes, and a null viewpoint throws before
        /// the model is touched.
        /// </summary>
        private Task<string> ApplyThirdPartyViewAsync(BcfTopic sourceTopic, BcfViewpoint sourceViewpoint)
        {
            if (!_navisworks.HasDocument)
                throw new InvalidOperationException("La maquette Navisworks n'est plus ouverte.");
            if (sourceViewpoint == null)
                throw new ArgumentNullException("sourceViewpoint");
            _navisworks.ApplyThirdPartyPreview(sourceViewpoint);
            _navisworks.FocusMainWindow();
            int clippingCount = sourceViewpoint.ClippingPlanes == null ? 0 : sourceViewpoint.ClippingPlanes.Count;
            return Task.FromResult("Vue BCF tiers affichée dans Navisworks : visibilité restaurée, caméra et " + clippingCount + " plan(s) de coupe appliqué(s). Revenez à la fenêtre LANRILOR pour l'intégrer avec la vue actuelle.");
        }
        /// <summary>
        /// The source viewpoint is not reused. The new topic gets a fresh capture of whatever the
        /// Navisworks view shows now, which is why the apply message asks the user to come back and
        /// integrate once the view is positioned.
        /// </summary>
        private Task<string> IntegrateThirdPartyTopicAsync(BcfTopic sourceTopic, BcfViewpoint sourceViewpoint)
        {
            if (!EnsureTopicEditingAllowed())
                throw new InvalidOperationException("Votre profil ne peut pas créer de sujet dans cette affaire.");
            EnsureReady();
            // Pending edits to the topic on screen are saved before the list changes, so they are
            // not lost when RefreshList reselects.
            SaveCurrentTopic(false);
            CaptureResult captured = _navisworks.CaptureCurrent(_repository, null);
            // The throw expression checks sourceTopic before its SourceReference is read, because
            // arguments are evaluated left to right.
            BcfTopic integrated = ThirdPartyBcfIntegration.CreateTopic(sourceTopic ?? throw new ArgumentNullException("sourceTopic"), captured.Viewpoint, NextIndex(), CurrentAuthor,
                _store.Phase, sourceTopic.SourceReference, LanrilorHostKind.Navisworks3D);
            _store.Topics.Add(integrated);
            SaveProject(false);
            // The list is reloaded with the new topic's Guid so that the new row becomes the
            // selection.
            RefreshList(integrated.Guid, null);
            // The index is padded to three digits, so index 7 is shown as "007".
            string message = "Sujet LANRILOR #" + integrated.Index.ToString("000") + " créé avec une nouvelle capture Navisworks.";
            SetStatus(message);
            return Task.FromResult(message);
        }
        private void CloseThirdPartyBcfWindow()
        {
            // The fields are copied and cleared before Close runs, so the window's Closed handler
            // sees that it is no longer current and leaves the pane's state alone.
            object viewer = _thirdPartyBcfWindow;
            string temp = _thirdPartyTempRoot;
            _thirdPartyBcfWindow = null;
            _thirdPartyTempRoot = String.Empty;
            // Errors from closing an already closed or broken window are ignored, so the temp
            // folder is still deleted.
            try { if (viewer != null) CloseWindow(viewer); }
            catch { }
            CleanupThirdPartyTemp(temp);
        }
        /// <summary>
        /// Kept apart so that the pane still closes where WPF is absent (Mono) and no window is
        /// open.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CloseWindow(object viewer) { ((LanrilorThirdPartyBcfWindow)viewer).Close(); }
        private static void CleanupThirdPartyTemp(string path)
        {
            // Returns without action for a blank path or a folder that is already gone. A failed
            // recursive delete, for example because a snapshot file is still open, is ignored and
            // leaves the folder behind.
            if (String.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                return;
            try { Directory.Delete(path, true); }
            catch { }
        }
        /// <summary>
        /// Async void event handler: every exception, including those thrown after an await, has to
        /// end in the catch below, because nothing awaits this method.
        /// </summary>
        private async void ExportBcf(object sender, EventArgs e)
        {
            try
            {
                EnsureReady();
                SaveCurrentTopic(false);
                // Export is refused until a portal project id is set on the store.
                if (String.IsNullOrWhiteSpace(_store.GlideProjectId))
                    throw new InvalidOperationException("Choisissez d'abord l'affaire METRONOME en haut du plugin.");
                // Model references are reread from the open document and saved, so the export
                // lists the models loaded now.
                _store.Models = _navisworks.GetModelReferences().ToList();
                SaveProject(false);
                // Selected rows are mapped to distinct bound topics. Only a selection of two or
                // more topics limits the export: with zero or one row selected, all topics in the
                // store are exported.
                List<BcfTopic> selected = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.DataBoundItem as BcfTopic).Where(t => t != null).Distinct().ToList();
                List<BcfTopic> topics = selected.Count > 1 ? selected : _store.Topics;
                using (var dialog = new SaveFileDialog { Filter = "BCFZIP 2.1 (*.bcfzip)|*.bcfzip" })
                {
                    // Suggested name is the sanitized project name, "_BCF_", today's date as
                    // yyyy-MM-dd and the .bcfzip extension.
                    dialog.FileName = SanitizeFileName(_store.ProjectName) + "_BCF_" + DateTime.Now.ToString("yyyy-MM-dd") + ".bcfzip";
                    dialog.AddExtension = true;
                    dialog.DefaultExt = "bcfzip";
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                        return;
                    // Attachments are downloaded into the same assets folder the zip service is
                    // given next, so they are on disk before the archive is written.
                    await _portalSync.CacheCommentAttachmentsAsync(_portalIdentity, CurrentPortalAccess, topics, _repository.AssetsPath);
                    new BcfZipService(_repository.AssetsPath).Export(dialog.FileName, _store, topics);
                    // The repository outbox is flushed only after the archive has been written
                    // without error.
                    _repository.FlushOutbox();
                    SetStatus(topics.Count + " sujet(s) exporté(s) au format BCFZIP 2.1.");
                }
            }
            catch (Exception ex) { ShowError("Export BCF impossible", ex); }
        }
        private async void GenerateLanrilorReport(object sender, EventArgs e)
        {
            // The role check runs before the try block. Company contributors always get the
            // enterprise extract, which has its own error handling. Other profiles without
            // report-editing rights are stopped here, and a null access (no portal connection)
            // passes through to local editing.
            PortalProjectAccess enterpriseAccess = CurrentPortalAccess;
            if (enterpriseAccess != null && String.Equals(enterpriseAccess.Role, "company_contributor", StringComparison.OrdinalIgnoreCase))
            {
                await GenerateEnterpriseReport(enterpriseAccess);
                return;
            }
            if (enterpriseAccess != null && !enterpriseAccess.CanEditReports)
            {
                MessageBox.Show("Votre profil peut consulter les rapports, mais pas les éditer.", "Droit insuffisant", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                EnsureReady();
                RefreshProjectImageForReport();
                SaveCurrentTopic(false);
                if (String.IsNullOrWhiteSpace(_store.GlideProjectId))
                    throw new InvalidOperationException("Choisissez d'abord l'affaire METRONOME en haut du plugin.");
                _store.Models = _navisworks.GetModelReferences().ToList();
                SaveProject(false);
                List<BcfTopic> selected = _grid.SelectedRows.Cast<DataGridViewRow>()
                    .Select(r => r.DataBoundItem as BcfTopic)
                    .Where(t => t != null)
                    .Distinct()
                    .ToList();
                if (_store.ReportSettings == null) _store.ReportSettings = new LanrilorReportSettings();
                // PreparedBy is overwritten with the current author on every run, whatever value
                // was stored or fetched.
                _store.ReportSettings.PreparedBy = CurrentAuthor;
                PortalProjectAccess access = CurrentPortalAccess;
                // The shared draft, when it can be fetched, is applied over the local settings
                // before the dialog opens. A fetch failure is only logged, and the local settings
                // are used instead.
                if (_portalIdentity != null && access != null)
                {
                    try
                    {
                        SetStatus("Chargement du brouillon de rapport partagé…");
                        PortalReportSyncService.ApplyTo(await _portalReportSync.FetchAsync(_portalIdentity, access, _store.Phase), _store.ReportSettings);
                    }
                    catch (Exception fetchError)
                    {
                        PluginLog.Write("Le brouillon de rapport partagé n'a pas pu être récupéré.", fetchError);
                        SetStatus("Portail indisponible — édition du rapport local autorisée.");
                    }
                }
                // The dialog receives the number of selected topics so it can offer a selection
                // scope.
                using (var settingsDialog = new ReportDialog(_store, selected.Count))
                {
                    if (settingsDialog.ShowDialog(FindForm()) != DialogResult.OK)
                        return;
                    // Settings are applied and saved as soon as the dialog is confirmed, so they
                    // persist even if a later step fails.
                    settingsDialog.ApplyTo(_store);
                    SaveProject(false);
                    // Confirmed settings are pushed as a draft with false; the second PublishAsync
                    // after generation passes true. A failure here is logged and the report still
                    // goes ahead.
                    if (_portalIdentity != null && access != null && access.CanEditReports)
                    {
                        try
                        {
                            SetStatus("Enregistrement du brouillon de rapport partagé…");
                            await _portalReportSync.PublishAsync(_portalIdentity, access, _store.ReportSettings, _store, false);
                        }
                        catch (Exception publishError)
                        {
                            PluginLog.Write("Le brouillon de rapport partagé n'a pas pu être publié.", publishError);
                            SetStatus("Rapport enregistré localement — synchronisation portail différée.");
                        }
                    }
                    // Filters are applied in order: IncludeInReport; then Resolved and Closed
                    // statuses (case-insensitive) unless closed topics are allowed; then the
                    // dialog's Matches; then, if chosen, the selected Guids. For example, a
                    // selected Closed topic is dropped when closed topics are excluded.
                    IEnumerable<BcfTopic> reportTopicQuery = _store.Topics
                        .Where(t => t.IncludeInReport);
                    if (!_store.ReportSettings.IncludeClosedTopics)
                        reportTopicQuery = reportTopicQuery.Where(t =>
                            !String.Equals(t.Status, "Resolved", StringComparison.OrdinalIgnoreCase)
                            && !String.Equals(t.Status, "Closed", StringComparison.OrdinalIgnoreCase));
                    reportTopicQuery = reportTopicQuery.Where(settingsDialog.Matches);
                    if (settingsDialog.UseSelection)
                    {
                        // Guids are compared case-insensitively, so differently cased copies of
                        // the same Guid still match.
                        HashSet<string> selectedGuids = new HashSet<string>(
                            selected.Select(t => t.Guid), StringComparer.OrdinalIgnoreCase);
                        reportTopicQuery = reportTopicQuery.Where(t => selectedGuids.Contains(t.Guid));
                    }
                    // Topics are ordered by Index for the report, whatever the grid order.
                    List<BcfTopic> topics = reportTopicQuery
                        .OrderBy(t => t.Index)
                        .ToList();
                    if (topics.Count == 0)
                        throw new InvalidOperationException("Aucun sujet n'est inclus dans le compte rendu avec les filtres choisis.");
                    // Name pattern: sanitized project name, "_CR_LANRILOR_IND", sanitized meeting
                    // number, the dialog's scope suffix, "_", meeting date as yyyy-MM-dd, ".html".
                    // Meeting number "12" gives "…_IND12…".
                    string suggestedName = SanitizeFileName(_store.ProjectName) + "_CR_LANRILOR_IND" +
                        SanitizeFileName(_store.ReportSettings.MeetingNumber) +
                        settingsDialog.ScopeFileSuffix + "_" +
                        _store.ReportSettings.MeetingDate.ToString("yyyy-MM-dd") + ".html";
                    using (var dialog = new SaveFileDialog
                    {
                        Filter = "Compte rendu LANRILOR (*.html)|*.html",
                        FileName = suggestedName,
                        AddExtension = true,
                        DefaultExt = "html",
                        Title = "Enregistrer le dossier de reunion LANRILOR"
                    })
                    {
                        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                            return;
                        LanrilorReportOptions options = new LanrilorReportOptions { ScopeDescription = settingsDialog.ScopeDescription };
                        // Throws if the project or portal access changed while the plans were
                        // loading, which stops generation before any file is written.
                        await LoadReportPlansAsync(options, _store, access, topics);
                        LanrilorReportResult report = new LanrilorReportService(_repository.AssetsPath)
                            .Generate(dialog.FileName, _store, topics,
                                settingsDialog.ReportModels, options);
                        // The BCFZIP sits beside the HTML with the same base name, so "CR.html"
                        // gives "CR.bcfzip".
                        string bcfPath = Path.Combine(Path.GetDirectoryName(dialog.FileName), Path.GetFileNameWithoutExtension(dialog.FileName) + ".bcfzip");
                        new BcfZipService(_repository.AssetsPath).Export(bcfPath, _store, topics);
                        _repository.FlushOutbox();
                        // A failure to mark the report as published is logged only; the files
                        // already written are kept and still opened.
                        if (_portalIdentity != null && access != null && access.CanPublishReports)
                        {
                            try
                            {
                                await _portalReportSync.PublishAsync(_portalIdentity, access, _store.ReportSettings, _store, true);
                            }
                            catch (Exception publishError)
                            {
                                PluginLog.Write("Le rapport généré n'a pas pu être marqué comme publié sur le portail.", publishError);
                            }
                        }
                        // UseShellExecute opens the HTML in the default handler for .html files; a
                        // failure to open it is logged only, like the publish failure above.
                        try { Process.Start(new ProcessStartInfo { FileName = report.HtmlPath, UseShellExecute = true }); }
                        catch (Exception openError) { PluginLog.Write("Le compte rendu généré n'a pas pu être ouvert.", openError); }
                        SetStatus(report.TopicCount + " sujet(s) diffuses : compte rendu, registre CSV et BCFZIP.");
                        MessageBox.Show("Dossier de reunion genere :" + Environment.NewLine + Environment.NewLine +
                            Path.GetFileName(report.HtmlPath) + Environment.NewLine +
                            Path.GetFileName(report.CsvPath) + Environment.NewLine +
                            Path.GetFileName(bcfPath) + Environment.NewLine + Environment.NewLine +
                            "Le compte rendu est ouvert. Utilisez Imprimer / Enregistrer en PDF pour produire le PDF final.",
                            "LANRILOR — Dossier de reunion", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            }
            catch (Exception ex) { ShowError("Generation du compte rendu impossible", ex); }
        }
        /// <summary>
        /// Builds a read-only extract limited to the user's company and lots, using a separate
        /// store so that the working project's topics and report settings are never modified.
        /// </summary>
        private async Task GenerateEnterpriseReport(PortalProjectAccess access)
        {
            try
            {
                EnsureReady();
                RefreshProjectImageForReport();
                // The role and company are checked again here because this method can be reached
                // only through the role branch and must not trust its caller.
                if (access == null || !String.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Ce rapport est réservé aux profils entreprise autorisés.");
                if (String.IsNullOrWhiteSpace(access.Company))
                    throw new InvalidOperationException("Votre compte n'est pas encore rattaché à une entreprise METRONOME. Contactez LANRILOR avant de générer le rapport.");
                // A null lot list becomes an empty set. Names are compared case-insensitively in
                // the current culture, so "CVC" and "cvc" count as one lot.
                HashSet<string> lots = new HashSet<string>(access.Lots ?? new string[0], StringComparer.CurrentCultureIgnoreCase);
                // Which topics are kept is decided entirely by EnterpriseReportScope.Filter from
                // the company and the lot set.
                IList<BcfTopic> topics = EnterpriseReportScope.Filter(_store.Topics, access.Company, lots);
                if (topics.Count == 0)
                    throw new InvalidOperationException("Aucun sujet BCF n'est publié pour votre entreprise dans le périmètre autorisé.");
                List<LanrilorModelReference> models = _navisworks.GetModelReferences().ToList();
                // An empty lot set is described as all authorized lots; otherwise the lots are
                // listed sorted, for example "CVC, Plomberie".
                string scopeDescription = lots.Count == 0 ? "Tous les lots autorisés" : String.Join(", ", lots.OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase));
                // Project identity fields are copied from the working store, but Topics is a new
                // list and ReportSettings a fresh fixed object: title "RAPPORT BCF ENTREPRISE",
                // meeting "EXTRAIT", today's date, closed topics included.
                BcfProjectStore reportStore = new BcfProjectStore
                {
                    ProjectGuid = _store.ProjectGuid,
                    ProjectName = _store.ProjectName,
                    ProjectCode = _store.ProjectCode,
                    Client = _store.Client,
                    Operation = _store.Operation,
                    GlideProjectId = _store.GlideProjectId,
                    ProjectDescription = _store.ProjectDescription,
                    ProjectImageUrl = _store.ProjectImageUrl,
                    ProjectStatus = _store.ProjectStatus,
                    GlideDeclaredModels = _store.GlideDeclaredModels,
                    Models = models,
                    Topics = topics.ToList(),
                    ReportSettings = new LanrilorReportSettings
                    {
                        ReportTitle = "RAPPORT BCF ENTREPRISE",
                        MeetingNumber = "EXTRAIT",
                        MeetingDate = DateTime.Today,
                        PreparedBy = CurrentAuthor,
                        IncludeClosedTopics = true
                    }
                };
                LanrilorReportOptions options = new LanrilorReportOptions
                {
                    IsEnterpriseExtract = true,
                    IncludeAllSourceTopics = true,
                    Audience = access.Company,
                    ScopeDescription = scopeDescription
                };
                string suggestedName = SanitizeFileName(_store.ProjectName) + "_EXTRAIT_BCF_ENTREPRISE_" + SanitizeFileName(access.Company) + "_" + DateTime.Today.ToString("yyyy-MM-dd") + ".html";
                using (var dialog = new SaveFileDialog
                {
                    Filter = "Rapport entreprise LANRILOR (*.html)|*.html",
                    FileName = suggestedName,
                    AddExtension = true,
                    DefaultExt = "html",
                    Title = "Enregistrer l'extrait BCF entreprise"
                })
                {
                    if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
                        return;
                    // _store, not reportStore, is passed as the captured store, because the
                    // identity check afterwards compares against _store.
                    await LoadReportPlansAsync(options, _store, access, topics);
                    LanrilorReportResult report = new LanrilorReportService(_repository.AssetsPath)
                        .Generate(dialog.FileName, reportStore, topics, models, options);
                    string bcfPath = Path.Combine(Path.GetDirectoryName(dialog.FileName), Path.GetFileNameWithoutExtension(dialog.FileName) + ".bcfzip");
                    // The archive is built from reportStore. Unlike the meeting report, no outbox
                    // flush and no portal publish follow.
                    new BcfZipService(_repository.AssetsPath).Export(bcfPath, reportStore, topics);
                    try { Process.Start(new ProcessStartInfo { FileName = report.HtmlPath, UseShellExecute = true }); }
                    catch (Exception openError) { PluginLog.Write("Le rapport entreprise généré n'a pas pu être ouvert.", openError); }
                    SetStatus(report.TopicCount + " sujet(s) autorisé(s) exporté(s) dans le rapport entreprise.");
                    MessageBox.Show("Extrait BCF entreprise généré :" + Environment.NewLine + Environment.NewLine +
                        Path.GetFileName(report.HtmlPath) + Environment.NewLine +
                        Path.GetFileName(report.CsvPath) + Environment.NewLine +
                        Path.GetFileName(bcfPath) + Environment.NewLine + Environment.NewLine +
                        "Le document est limité à votre entreprise et à vos lots autorisés. Il est identifié comme non contractuel. Utilisez Imprimer / Enregistrer en PDF pour produire le PDF.",
                        "LANRILOR — Rapport entreprise", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex) { ShowError("Génération du rapport entreprise impossible", ex); }
        }
        /// <summary>
        /// Attachment caching runs outside the try block, so its failure reaches the caller's error
        /// handler. Plans are initialised to an empty list first, so a failed plan load leaves the
        /// report with no plans and a warning rather than null.
        /// </summary>
        private async Task LoadReportPlansAsync(LanrilorReportOptions options, BcfProjectStore capturedStore, PortalProjectAccess access, IList<BcfTopic> topics)
        {
            await _portalSync.CacheCommentAttachmentsAsync(_portalIdentity, access, topics, _repository.AssetsPath);
            options.Plans = new List<LanrilorReportPlan>();
            try
            {
                // Without portal access or identity, the plan step is skipped through the catch
                // below: the warning is set and the report is produced without plans.
                if (access == null || _portalIdentity == null) throw new InvalidOperationException("Connexion LANRILOR requise pour récupérer les plans.");
                SetStatus("Préparation des plans et repères du rapport…");
                await EnsureFreshPortalIdentityAsync();
                options.Plans = await PlanReportBuilder.LoadAsync(
                    new PlanPortalClient(_portalAuth.PortalUrl, access.Id, _store.Phase),
                    _portalIdentity, topics);
            }
            catch (Exception ex)
            {
                options.PlanWarning = "Plans non récupérés. Les sujets restent exportés, sans repérage simulé.";
                PluginLog.Write("Récupération des plans du rapport impossible.", ex);
            }
            // Runs after every await. If the working store was replaced, or the portal project
            // changed while plans loaded, the report is refused rather than built with mixed
            // project data. With null access, only the store identity is compared.
            if (!ReferenceEquals(capturedStore, _store) || (access != null && CurrentPortalAccess?.Id != access.Id))
                throw new InvalidOperationException("L'affaire a changé pendant la préparation. Relancez le rapport pour l'affaire choisie.");
        }
        /// <summary>
        /// Incrementing the version makes any refresh still in flight fail its current() check, so
        /// its result is discarded. UpdatedAt set to MinValue lets the next refresh pass the
        /// one-minute throttle.
        /// </summary>
        private void ResetPlanCatalog()
        {
            _planCatalogVersion++;
            _planCatalogRefreshing = false;
            _planListRefreshPending = false;
            _planCatalogUpdatedAt = DateTime.MinValue;
            _planCatalogProjectId = null;
            _planLocationCatalog = PlanLocationCatalog.Unverified("Plans non vérifiés. Actualisez les repérages pour confirmer les points.");
            // The refresh button is enabled only when there is portal access and a workspace, the
            // same things RefreshPlanCatalogAsync needs to start.
            _refreshPlanLocationsButton.Enabled = CurrentPortalAccess != null && _workspace != null;
        }
        private async Task RefreshPlanCatalogAsync(bool force = false)
        {
            PortalProjectAccess access = CurrentPortalAccess;
            BcfProjectStore capturedStore = _store;
            string email = _portalIdentity?.Email;
            // Returns when the pane is disposed or closing, when there is no store, workspace or
            // access, or when a refresh is already running, so only one request is ever active.
            if (IsDisposed || _closingPlans || capturedStore == null || _workspace == null || access == null || _planCatalogRefreshing)
                return;
            // Throttle: for the same portal project, a non-forced call within one minute of the
            // last completed refresh is skipped. A refresh at 10:00:00 blocks one at 10:00:30 but
            // not one at 10:01:05.
            if (!force && _planCatalogProjectId == access.Id && DateTime.UtcNow - _planCatalogUpdatedAt < TimeSpan.FromMinutes(1))
                return;
            string documentIdentity = CurrentDocumentIdentity();
            // Each request takes a new version and records the store, project, email and document
            // identity it was started for.
            int version = ++_planCatalogVersion;
            PlanLocationRequest request = new PlanLocationRequest(version, capturedStore, access.Id, email, documentIdentity);
            // Checked after every await: the request counts only while it still matches the latest
            // version and the pane's current store, project, email and document.
            Func<bool> current = () => !IsDisposed && !_closingPlans
                && request.IsCurrent(_planCatalogVersion, _store, CurrentPortalAccess?.Id, _portalIdentity?.Email, CurrentDocumentIdentity());
            _planCatalogRefreshing = true;
            _refreshPlanLocationsButton.Enabled = false;
            // A catalog that is already verified stays visible during the refresh; only an
            // unverified one has its message changed to "in progress".
            if (!_planLocationCatalog.Verified)
                _planLocationCatalog = PlanLocationCatalog.Unverified("Vérification des plans en cours. Le point est enregistré, mais son repérage sur le plan n'est pas encore confirmé.");
            RefreshPlanIndicators();
            try
            {
                await EnsureFreshPortalIdentityAsync();
                if (!current())
                    return;
                PlanPortalRecord[] plans = await new PlanPortalClient(_portalAuth.PortalUrl, access.Id, capturedStore.Phase).ListAsync(_portalIdentity);
                if (!current())
                    return;
                // The catalog is replaced only when the request is still current, so a slow
                // response for an earlier project never overwrites newer data.
                _planLocationCatalog = PlanLocationCatalog.FromPlans(plans);
            }
            catch (Exception ex)
            {
                // Errors from a stale request are dropped without logging or changing the catalog.
                if (!current())
                    return;
                _planLocationCatalog = PlanLocationCatalog.Unverified("Connexion aux plans indisponible. Le point est conservé, mais son repérage n'est pas confirmé. Utilisez Actualiser les repérages pour réessayer.");
                PluginLog.Write("Vérification du repérage sur plan indisponible; points locaux conservés.", ex);
            }
            finally
            {
                // Completion state is recorded only for the current request, and it is recorded
                // after errors too, so a failed refresh also starts the one-minute throttle. A
                // stale request leaves the flag, timestamp and button untouched.
                if (current())
                {
                    _planCatalogRefreshing = false;
                    _planCatalogProjectId = access.Id;
                    _planCatalogUpdatedAt = DateTime.UtcNow;
                    _refreshPlanLocationsButton.Enabled = true;
                    RefreshPlanIndicators();
                }
            }
        }
        private void UpdatePlanLocationCell(DataGridViewRow row)
        {
            // Rows not bound to a BcfTopic pass null to Evaluate. The status label goes into the
            // PlanStatus cell and its detail into the tooltip.
            PlanLocationStatus status = _planLocationCatalog.Evaluate(row.DataBoundItem as BcfTopic);
            DataGridViewCell cell = row.Cells["PlanStatus"];
            cell.Value = status.Label;
            cell.ToolTipText = status.Detail;
        }
    }
}
