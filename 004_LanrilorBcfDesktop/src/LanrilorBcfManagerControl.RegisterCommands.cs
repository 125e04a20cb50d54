/*
 * Runs the panel's issue-register commands: closing a topic or proposing its closure, bulk edits,
 * local save with sync queuing, model publication, archive export, HTML report generation with
 * companion archive and CSV paths, and update checks and installs. Most commands first call
 * EnsureHostDocumentContextCurrent and EnsureCurrentProjectBinding, so they act only on the
 * document and project the loaded register belongs to. They then change the shared _store and go
 * through SaveAndPublishAsync, which writes to disk before any sync is queued. Rights come from
 * Capabilities, built from _access. ApplyAccessMode turns those rights and the _busy and update
 * flags into control states, and SetOperationProgress moves progress text onto the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    /// <summary>Workflow BCF, catalogue, images, fichiers et rapport portés par les organisations visibles.</summary>
    public sealed partial class LanrilorBcfManagerControl
    {
        /// <summary>Clôt directement un Admin LANRILOR ou propose la clôture à LANRILOR pour les autres profils.</summary>
        private async System.Threading.Tasks.Task CloseOrProposeCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Both guards run before the selection is read, so a document switch or a register
            // still bound to another project stops the command before any topic is changed.
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            // Selected() yields null when no topic is selected, and the null-coalescing throw
            // turns that into an InvalidOperationException carrying the user-facing message.
            BcfTopic topic = Selected() ?? throw new InvalidOperationException("Sélectionnez un sujet BCF.");
            LanrilorHostCapabilities capabilities = Capabilities();
            // Profiles that may close change the status themselves; every other profile falls
            // through to the proposal path, which leaves the local topic unchanged.
            if (capabilities.CanCloseTopic)
            {
                // Any answer other than Yes returns before a field is touched, so nothing is
                // saved.
                if (ShowMessage("Clore le sujet « " + topic.Title + " » ?", "LANRILOR BCF Manager", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
                // Status, UTC date and author are set together before the save, so the written and
                // queued copy records who closed the topic and when.
                topic.Status = "Closed";
                topic.ModifiedDate = DateTime.UtcNow;
                topic.ModifiedAuthor = CurrentAuthor;
                await SaveAndPublishAsync(cancellationToken);
                // PopulateTopics rebuilds the rows, and passing the Guid reselects the closed
                // topic.
                PopulateTopics(topic.Guid);
                SetStatus("Sujet clos. Toute sa traçabilité reste conservée.", false);
                return;
            }
            // A profile with neither right stops here, after the selection check, so it gets the
            // permission message only when a topic is selected.
            if (!capabilities.CanProposeClosure) throw new InvalidOperationException("Votre profil ne peut pas proposer la clôture.");
            // The proposal goes straight to the portal; the local store is neither changed nor
            // saved, so the topic stays open until closure is validated.
            await _portal.ProposeClosureAsync(_identity, _access!, topic.Guid);
            // The token is checked only after the proposal call returns, so a cancellation raised
            // during that call still leaves the proposal sent.
            cancellationToken.ThrowIfCancellationRequested();
            SetStatus("Clôture proposée à LANRILOR. Le sujet reste ouvert jusqu'à validation.", false);
        }

        /// <summary>Modifie un lot de sujets sans remplacer les valeurs non choisies.</summary>
        private async System.Threading.Tasks.Task EditSelectionCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            // The selected rows are copied into a list, so the edit loop keeps the same topics
            // even after PopulateTopics rebuilds the grid.
            List<BcfTopic> selected = _topics.SelectedItems.Cast<TopicRow>().Select(row => row.Topic).ToList();
            // Bulk editing needs at least two topics; ApplyAccessMode enables the bulk edit button
            // under the same two-row rule.
            if (selected.Count < 2) throw new InvalidOperationException("Sélectionnez au moins deux sujets.");
            if (!Capabilities().CanEditTopic) throw new InvalidOperationException("Votre profil ne peut pas modifier ces sujets.");
            LanrilorBulkEditWindow dialog = new LanrilorBulkEditWindow(selected.Count, _store!.Topics, _store.Companies, _store.Areas);
            // GetWindow returns null when the panel is not inside a WPF window; in that case the
            // dialog opens without an owner.
            System.Windows.Window? ownerWindow = System.Windows.Window.GetWindow(this);
            if (ownerWindow is not null) dialog.Owner = ownerWindow;
            // ShowDialog returns false or null on cancel, and only an explicit true goes on, so a
            // cancelled dialog leaves every topic untouched.
            if (dialog.ShowDialog() != true) return;
            // Every selected topic gets a new date and author, even when Apply leaves its fields
            // as they were.
            foreach (BcfTopic topic in selected)
            {
                dialog.Apply(topic);
                topic.ModifiedDate = DateTime.UtcNow;
                topic.ModifiedAuthor = CurrentAuthor;
            }
            // The whole batch is saved once. For three edited topics the status then reads the
            // dialog's FieldLabel followed by "appliqué à 3 sujets."
            await SaveAndPublishAsync(cancellationToken);
            // The first topic of the original selection is reselected after the rebuild.
            PopulateTopics(selected[0].Guid);
            SetStatus(dialog.FieldLabel + " appliqué à " + selected.Count + " sujets.", false);
        }

        /// <summary>Enregistre le registre puis déclenche l'envoi durable si le profil peut éditer.</summary>
        private async System.Threading.Tasks.Task SaveAndPublishAsync(System.Threading.CancellationToken cancellationToken)
        {
            // With no repository or store loaded, this returns silently. SaveRegisterCoreAsync
            // checks the same condition first and throws instead.
            if (_repository is null || _store is null) return;
            // The binding guard runs again here because SaveRegisterCoreAsync reaches this method
            // without calling it, so no save path writes a register bound to another project.
            EnsureCurrentProjectBinding();
            SetOperationProgress("Enregistrement local du registre…");
            // An open workspace saves itself; otherwise the repository writes the store directly.
            // Either way the local file is written before any network step, so a failed sync still
            // leaves the changes on disk.
            if (_workspace is not null) _workspace.Save(); else _repository.Save(_store);
            // Sync is queued only for a signed-in identity with a selected project that allows
            // topic edits; other profiles get the local save alone.
            if (_identity is not null && _access is not null && _access.CanEditTopics)
            {
                // The sync indicator switches to Working here. Any exception below sets it to
                // Error and is rethrown, so the caller still sees the failure.
                SetSyncState(SyncVisualState.Working);
                try
                {
                    SetOperationProgress("Préparation de la synchronisation LANRILOR…");
                    // With a workspace, the files on disk are queued synchronously. Otherwise the
                    // in-memory store is queued on a thread-pool task; its token only prevents the
                    // task from starting if cancellation has already been requested.
                    if (_workspace is not null) _portal.EnqueueFromStoreFile(_identity, _access, _workspace.Info, _repository.StorePath, _repository.AssetsPath);
                    else await System.Threading.Tasks.Task.Run(() => _portal.Enqueue(_identity, _access, _sessionId, _options.ResolveSessionName(), _store, _repository.AssetsPath), cancellationToken);
                    // Both branches only queue the contribution; the upload continues in the
                    // background, which is what the status message reports.
                    cancellationToken.ThrowIfCancellationRequested();
                    SetStatus("Enregistré localement — synchronisation en arrière-plan.", false);
                }
                catch { SetSyncState(SyncVisualState.Error); throw; }
            }
        }

        /// <summary>Publie les maquettes locales pour l'affaire LANRILOR actuellement sélectionnée.</summary>
        private async System.Threading.Tasks.Task PublishModelsCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            EnsureCurrentProjectBinding();
            // Only hosts implementing ILanrilorModelPublicationHost can publish; the pattern variable
            // gives typed access for the call further down.
            if (_host is not ILanrilorModelPublicationHost publisher) throw new InvalidOperationException("La publication de maquettes n'est pas disponible dans " + _host.HostDisplayName + ".");
            if (_identity is null || _access is null) throw new InvalidOperationException("Connectez-vous puis choisissez l'affaire LANRILOR à publier.");
            // Company contributors are refused even when CanEditTopics is true; ApplyAccessMode
            // uses the same test to hide the publish button.
            if (!_access.CanEditTopics || string.Equals(_access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Votre profil ne peut pas publier les maquettes de cette affaire.");
            // A default ExpiresAtUtc means no known expiry, and the refresh is skipped. Otherwise
            // a session ending within five minutes is renewed first: an expiry at 10:03 UTC
            // checked at 10:00 gives 10:03 <= 10:05, so it is refreshed.
            if (_identity.ExpiresAtUtc != default && _identity.ExpiresAtUtc <= DateTime.UtcNow.AddMinutes(5))
            {
                SetOperationProgress("Renouvellement de la session LANRILOR…");
                // A null result from RefreshAsync stops the publication with a reconnect message,
                // so it never starts with a session about to expire.
                PortalIdentity refreshed = await _auth.RefreshAsync(_identity) ?? throw new InvalidOperationException("La session LANRILOR a expiré. Reconnectez-vous puis relancez la publication.");
                // The renewed identity replaces the shared field, so later portal calls from this
                // panel use it as well.
                _identity = refreshed;
            }
            // The host reports progress through SetOperationProgress, which is safe to call from
            // any thread. A false result is handled below as an abandoned publication.
            bool completed = await publisher.PublishModelsAsync(_identity, _access, SetOperationProgress, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (!completed) { SetStatus("Publication des maquettes annulée. Les maquettes déjà en ligne restent inchangées.", false); return; }
            SetStatus("Publication des maquettes terminée pour l'affaire « " + _access.DisplayName + " ».", false);
        }

        /// <summary>Affiche le message exact réellement en cours de transfert ou de préparation.</summary>
        private void SetOperationProgress(string message)
        {
            // After disposal, or for a blank message, the label keeps its current text.
            if (_disposed || string.IsNullOrWhiteSpace(message)) return;
            // On the UI thread the label is set at once. From another thread the change is queued
            // with BeginInvoke, and _disposed is checked again when it runs because the panel may
            // have closed in the meantime.
            if (Dispatcher.CheckAccess()) { _busyLabel.Text = message; return; }
            try { Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) _busyLabel.Text = message; })); }
            catch (InvalidOperationException) { /* Le panneau a été fermé pendant le transfert. */ }
        }

        /// <summary>Enregistre localement puis synchronise dans la session.</summary>
        private async System.Threading.Tasks.Task SaveRegisterCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            EnsureHostDocumentContextCurrent();
            // Unlike SaveAndPublishAsync, an explicit save with nothing loaded is reported as an
            // error instead of silently doing nothing.
            if (_repository is null || _store is null) throw new InvalidOperationException("Aucun registre BCF n'est chargé.");
            await SaveAndPublishAsync(cancellationToken);
            // The flush is awaited before the status is chosen, so the message below reflects the
            // queue state after the send attempt.
            await _portal.FlushAsync();
            cancellationToken.ThrowIfCancellationRequested();
            // If the portal is still busy or has pending contributions, the status says the
            // register is saved locally and the upload is waiting; otherwise it says saved and
            // synchronized.
            SetStatus(_portal.IsBusy || _portal.HasPendingContributions ? "Registre enregistré localement — envoi encore en attente." : "Registre BCF enregistré et synchronisé.", false);
        }

        /// <summary>Exporte l'ensemble du registre affecté au modèle actif.</summary>
        private async System.Threading.Tasks.Task ExportBcfCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            // Cancellation is checked before any dialog opens.
            cancellationToken.ThrowIfCancellationRequested();
            EnsureHostDocumentContextCurrent();
            if (_repository is null || _store is null) throw new InvalidOperationException("Aucun registre BCF n'est chargé.");
            // The default name takes the project code, then the store's project name, then a fixed
            // fallback, and appends "_REGISTRE.bcfzip"; a code of "A12" gives
            // "A12_REGISTRE.bcfzip".
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog { Title = "LANRILOR BCF Manager — Exporter le registre", Filter = "Archive BCF (*.bcfzip)|*.bcfzip", FileName = (_access?.Code ?? _store.ProjectName ?? "LANRILOR") + "_REGISTRE.bcfzip", AddExtension = true, DefaultExt = ".bcfzip" };
            if (ShowFileDialog(dialog) != true) return;
            // Comment attachments are cached into the assets folder first, so the export, which is
            // built on that same folder, can find them.
            await _portal.CacheCommentAttachmentsAsync(_identity, _access!, _store.Topics, _repository.AssetsPath, cancellationToken);
            // The archive holds every topic in the store, not just the rows shown in the grid; the
            // status counts the same list.
            new BcfZipService(_repository.AssetsPath).Export(dialog.FileName, _store, _store.Topics);
            SetStatus(_store.Topics.Count + " sujet(s) exporté(s) dans " + Path.GetFileName(dialog.FileName) + ".", false);
        }

        /// <summary>Génère le compte rendu HTML et l'archive BCFZIP associée pour le périmètre choisi.</summary>
        private async System.Threading.Tasks.Task GenerateReportCoreAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            EnsureHostDocumentContextCurrent();
            // Unlike export, a report needs a selected project, because its role, company and lots
            // decide the scope.
            if (_repository is null || _store is null || _access is null) throw new InvalidOperationException("Aucune affaire LANRILOR n'est chargée.");
            // The project image is refreshed first so the report can use the latest catalogue
            // image; that refresh never throws.
            RefreshProjectImageForReport();
            // Company contributors may produce their company report without CanEditReports; every
            // other profile needs that right.
            bool companyAccess = string.Equals(_access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase);
            if (!companyAccess && !_access.CanEditReports) throw new InvalidOperationException("Votre profil ne peut pas éditer le compte rendu.");
            // Company contributors start from topics filtered to their company and lots; other
            // profiles start from a copy of all store topics.
            IList<BcfTopic> topics = companyAccess
                ? EnterpriseReportScope.Filter(_store.Topics, _access.Company, _access.Lots)
                : _store.Topics.ToList();
            LanrilorReportPreparationWindow preparation = new LanrilorReportPreparationWindow(_store, _topics.SelectedItems.Count, _identity!, _access, _auth.PortalUrl);
            if (System.Windows.Window.GetWindow(this) is not null) preparation.Owner = System.Windows.Window.GetWindow(this);
            if (preparation.ShowDialog() != true) return;
            // Scope receives the starting list, the selected grid rows and all grid rows, and
            // returns the final topic list used for every file below.
            topics = preparation.Scope(topics,
                _topics.SelectedItems.Cast<TopicRow>().Select(row => row.Topic),
                _topics.Items.Cast<TopicRow>().Select(row => row.Topic));
            // An empty scope is rejected before the save dialog opens, so no file is written.
            if (topics.Count == 0) throw new InvalidOperationException("Aucun sujet dans le périmètre choisi.");
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = companyAccess ? "LANRILOR — Rapport de mon entreprise" : "LANRILOR — Compte rendu",
                Filter = "Compte rendu HTML (*.html)|*.html",
                FileName = (_access.Code ?? _store.ProjectName ?? "LANRILOR") + (companyAccess ? "_RAPPORT_ENTREPRISE.html" : "_COMPTE_RENDU.html"),
                AddExtension = true, DefaultExt = ".html"
            };
            if (ShowFileDialog(dialog) != true) return;
            // The companion paths come from the chosen HTML path: "R\A12_COMPTE_RENDU.html" gives
            // "R\A12_COMPTE_RENDU.bcfzip" and "R\A12_COMPTE_RENDU_REGISTRE.csv".
            string bcfPath = Path.ChangeExtension(dialog.FileName, ".bcfzip");
            string csvPath = Path.Combine(Path.GetDirectoryName(dialog.FileName)!, Path.GetFileNameWithoutExtension(dialog.FileName) + "_REGISTRE.csv");
            // On garde l'utilisateur dans LANRILOR pour confirmer le remplacement du dossier.
            if ((File.Exists(bcfPath) || File.Exists(csvPath)) && ShowMessage("Les fichiers CSV / BCFZIP associés existent déjà. Les remplacer avec ce compte rendu ?", "Remplacer le dossier", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
            // Attachments are cached only for the scoped topics, before the report and archive
            // read the assets folder.
            await _portal.CacheCommentAttachmentsAsync(_identity, _access, topics, _repository.AssetsPath, cancellationToken);
            // IncludeAllSourceTopics is always set here; company extracts add their audience and
            // lot description below.
            LanrilorReportOptions reportOptions = new LanrilorReportOptions { IncludeAllSourceTopics = true };
            if (companyAccess)
            {
                reportOptions.IsEnterpriseExtract = true;
                reportOptions.Audience = _access.Company;
                // A null lot list gives "Lots : " with nothing after it.
                reportOptions.ScopeDescription = "Lots : " + string.Join(", ", _access.Lots ?? Array.Empty<string>());
            }
            // The options are enriched for the scoped topics before Generate reads them, so this
            // call must come first.
            await new LanrilorReportPlanClient(_auth.PortalUrl, _access.Id).EnrichAsync(reportOptions, _identity, topics, cancellationToken);
            // The result supplies the HTML path that is opened and the topic count shown in the
            // status.
            LanrilorReportResult report = new LanrilorReportService(_repository.AssetsPath).Generate(dialog.FileName, _store, topics, preparation.Models, reportOptions);
            // Unlike ExportBcfCoreAsync, this archive holds only the scoped topics.
            new BcfZipService(_repository.AssetsPath).Export(bcfPath, _store, topics);
            // Only the local save runs here; no portal contribution is queued, unlike
            // SaveAndPublishAsync.
            SaveLocalStore();
            string? draftWarning = null;
            // The shared draft is a separate store holding only the scoped topics and the current
            // report settings. A failure becomes a warning appended to the status, because the
            // local files already exist.
            if (preparation.ShareDraft)
            {
                BcfProjectStore sharedStore = new BcfProjectStore { Topics = topics.ToList(), ReportSettings = _store.ReportSettings };
                try { await new PortalReportSyncService(_auth.PortalUrl).PublishAsync(_identity!, _access, _store.ReportSettings, sharedStore, false); }
                catch (Exception ex) { draftWarning = " Le dossier local est créé ; le brouillon partagé n'a pas été envoyé : " + ex.Message; }
            }
            // UseShellExecute opens the HTML file with the system's default handler.
            if (_options.OpenGeneratedReport) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = report.HtmlPath, UseShellExecute = true });
            // The status is flagged as an error only when the draft upload failed.
            SetStatus(report.TopicCount + " sujet(s) intégrés au dossier HTML / CSV / BCFZIP." + draftWarning, draftWarning is not null);
        }

        /// <summary>Recharge l'image projet avant la génération sans exiger une seconde connexion.</summary>
        private void RefreshProjectImageForReport()
        {
            // Without a linked catalogue project id there is nothing to look up.
            if (_store is null || string.IsNullOrWhiteSpace(_store.GlideProjectId)) return;
            try
            {
                // Ids match case-insensitively. Only a non-blank image URL replaces the stored
                // one, so a missing catalogue entry or empty URL keeps the previous image.
                GlideProject? glideProject = new GlideCatalogService().LoadProjects().FirstOrDefault(item => string.Equals(item.Id, _store.GlideProjectId, StringComparison.OrdinalIgnoreCase));
                if (glideProject is not null && !string.IsNullOrWhiteSpace(glideProject.ImageUrl)) _store.ProjectImageUrl = glideProject.ImageUrl;
            }
            catch { /* Le projet local contient déjà la dernière image chargée. */ }
        }

        #region Update and generic context helpers
        /// <summary>
        /// notifyIfCurrent decides whether an up-to-date result and check failures are shown;
        /// silent checks only update the button text.
        /// </summary>
        private async System.Threading.Tasks.Task CheckForUpdatesCoreAsync(bool notifyIfCurrent)
        {
            // The method returns at once while a check or install is running or after disposal.
            // The flag is reset in finally, so a failed check does not block later ones.
            if (_checkingUpdate || _installingUpdate || _disposed) return;
            _checkingUpdate = true;
            try
            {
                string currentVersion = _options.ResolveCurrentVersion();
                PortalUpdateInfo update = await _updateService.CheckAsync(currentVersion);
                if (!update.UpdateAvailable)
                {
                    _updateButton.Content = "Version " + currentVersion + " à jour";
                    if (notifyIfCurrent) ShowMessage("LANRILOR BCF Manager " + currentVersion + " est à jour dans " + _host.HostDisplayName + ".", "Mise à jour LANRILOR", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }
                // The update is stored because InstallUpdateAsync reads _availableUpdate instead
                // of taking a parameter.
                _availableUpdate = update;
                _updateButton.Content = "Mettre à jour vers " + update.LatestVersion;
                _updateButton.Background = LanrilorOrange;
                _updateButton.Foreground = System.Windows.Media.Brushes.White;
                // Release notes become bullet lines after a blank line; null or empty notes add
                // nothing. ["A","B"] gives "\n\n• A\n• B".
                string notes = update.ReleaseNotes == null || update.ReleaseNotes.Length == 0 ? string.Empty : "\n\n" + string.Join("\n", update.ReleaseNotes.Select(note => "• " + note));
                // The install is awaited inside the try, so _checkingUpdate stays true, and the
                // update button stays disabled, for the whole install.
                if (ShowMessage("Une nouvelle version de LANRILOR BCF Manager est disponible.\n\nVersion installée : " + currentVersion + "\nNouvelle version : " + update.LatestVersion + notes + "\n\nL'installer maintenant ?", "Mise à jour LANRILOR BCF Manager", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.Yes) await InstallUpdateAsync();
            }
            catch (Exception ex)
            {
                // Silent checks swallow failures completely.
                if (notifyIfCurrent) SetStatus("Recherche de mise à jour impossible : " + ex.Message, true);
            }
            finally { _checkingUpdate = false; }
        }

        private async System.Threading.Tasks.Task InstallUpdateAsync()
        {
            // An install needs a previous positive check; calls made while an install is running
            // are ignored.
            if (_installingUpdate || _availableUpdate is null) return;
            _installingUpdate = true;
            try
            {
                SetStatus("Téléchargement et vérification de la mise à jour…", false);
                // Progress may be reported off the UI thread, so it is marshalled the same way as
                // in SetOperationProgress, but without the _disposed check.
                string installer = await _updateService.DownloadAsync(_availableUpdate, progress =>
                {
                    if (Dispatcher.CheckAccess()) SetStatus("Téléchargement de la mise à jour · " + progress + " %", false);
                    else Dispatcher.BeginInvoke(new Action(() => SetStatus("Téléchargement de la mise à jour · " + progress + " %", false)));
                });
                System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
                // MainModule can be null, and an empty path is then passed.
                string hostExecutablePath = current.MainModule?.FileName ?? string.Empty;
                // The launcher receives this host's process id, executable path and open document
                // path, which it needs to install and restart after the user closes the host.
                _updateService.LaunchInstaller(installer, _availableUpdate, current.Id, hostExecutablePath, _host.DocumentPath ?? string.Empty);
                SetStatus("Mise à jour prête. Enregistrez puis fermez " + _host.HostDisplayName + " : l'installation et le redémarrage seront automatiques.", false);
                ShowMessage("La mise à jour est prête. Enregistrez votre travail puis fermez " + _host.HostDisplayName + ".", "Mise à jour prête", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex) { SetStatus("Mise à jour impossible : " + ex.Message, true); }
            finally { _installingUpdate = false; }
        }

        private async System.Threading.Tasks.Task EnsureTopicContextCompatibleAsync(BcfTopic topic, BcfViewpoint viewpoint, System.Threading.CancellationToken cancellationToken)
        {
            LanrilorHostViewCompatibility compatibility = await _host.CheckViewCompatibilityAsync(topic, viewpoint, cancellationToken);
            // A null compatibility result is treated like an incompatible one; the host's Reason
            // is used when present, otherwise a generic message naming the host.
            if (compatibility is null || !compatibility.CanApply) throw new InvalidOperationException(compatibility?.Reason ?? "Ce type de vue n'est pas compatible avec " + _host.HostDisplayName + ".");
        }

        private void EnsureHostDocumentContextCurrent()
        {
            // Commands are refused while the host context is changing, so they never run between a
            // document switch and the register reload.
            if (_hostContextTransition) throw new InvalidOperationException("Le document actif est en cours d'actualisation. Patientez un instant puis recommencez.");
            if (!_host.HasDocument || _repository is null) throw new InvalidOperationException("Aucun document Autodesk n'est associé au registre BCF.");
            // The document identity is path and title joined by "|" and compared
            // case-insensitively with _documentKey; a difference in either part means the active
            // document changed.
            string current = (_host.DocumentPath ?? string.Empty) + "|" + (_host.DocumentTitle ?? string.Empty);
            if (!string.Equals(_documentKey, current, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Le document actif a changé. Attendez l'actualisation LANRILOR puis recommencez.");
        }

        private void EnsureCurrentProjectBinding()
        {
            // Without a store, access or identity there is nothing to compare, and the check
            // passes.
            if (_store is null || _access is null || _identity is null) return;
            // The identity's project list, treated as empty when null, is searched for the store's
            // project, matched either by catalogue id against MetronomeId or by ProjectGuid
            // against Id. Blank store ids and null entries are skipped.
            PortalProjectAccess? bound = (_identity.Projects ?? new List<PortalProjectAccess>()).FirstOrDefault(project => project is not null && ((!string.IsNullOrWhiteSpace(_store.GlideProjectId) && string.Equals(project.MetronomeId, _store.GlideProjectId, StringComparison.OrdinalIgnoreCase)) || (!string.IsNullOrWhiteSpace(_store.ProjectGuid) && string.Equals(project.Id, _store.ProjectGuid, StringComparison.OrdinalIgnoreCase))));
            // Only a match with a project other than the selected _access throws; finding no match
            // at all passes.
            if (bound is not null && !string.Equals(bound.Id, _access.Id, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Ce registre local est encore rattaché à l'affaire « " + bound.DisplayName + " ». Synchronisez l'affaire sélectionnée avant de la modifier.");
        }

        /// <summary>
        /// A null capture and a capture without a viewpoint are rejected with the same message.
        /// </summary>
        private static void ValidateCapture(LanrilorCaptureResult capture) { if (capture?.Viewpoint is null) throw new InvalidOperationException("L'hôte n'a pas retourné de point de vue BCF."); }

        private void ApplyAccessMode()
        {
            LanrilorHostCapabilities capabilities = Capabilities();
            BcfTopic? topic = Selected();
            bool hasTopic = topic is not null;
            // canEdit controls every detail field: the panel must not be busy, the profile must
            // allow edits and a topic must be selected.
            bool canEdit = !_busy && capabilities.CanEditTopic && hasTopic;
            foreach (System.Windows.Controls.Control control in new System.Windows.Controls.Control[] { _title, _type, _topicStatus, _priority, _zone, _company, _lot, _labels, _description, _solution, _decision, _dueDate, _hasDueDate })
                control.IsEnabled = canEdit;
            _includeInReport.IsEnabled = canEdit;
            // The due date picker is enabled only while its checkbox is ticked.
            _dueDate.IsEnabled = canEdit && _hasDueDate.IsChecked == true;
            _projects.IsEnabled = !_busy && _identity is not null && _projects.Items.Count > 0;
            if (_sessionButton is not null) _sessionButton.IsEnabled = !_busy;
            if (_updateButton is not null) _updateButton.IsEnabled = !_busy && !_checkingUpdate && !_installingUpdate;
            if (_refreshButton is not null) _refreshButton.IsEnabled = !_busy && _host.HasDocument;
            if (_syncButton is not null) _syncButton.IsEnabled = !_busy && _identity is not null && _access is not null && _repository is not null;
            if (_newTopicButton is not null) { _newTopicButton.Visibility = capabilities.CanCreateTopic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; _newTopicButton.IsEnabled = !_busy && capabilities.CanCreateTopic && _repository is not null; }
            if (_thirdPartyBcfButton is not null) _thirdPartyBcfButton.IsEnabled = !_busy;
            // The publish button uses the same role and right tests as PublishModelsCoreAsync,
            // plus an open document and a signed-in identity.
            if (_publishModelsButton is not null) { bool visible = _host.HasDocument && _identity is not null && _access is not null && _access.CanEditTopics && !string.Equals(_access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase); _publishModelsButton.Visibility = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; _publishModelsButton.IsEnabled = !_busy && visible; }
            if (_additionalToolsButton is not null) _additionalToolsButton.IsEnabled = !_busy && _host.HasDocument;
            // The bulk edit button is enabled at two selected rows or more, which matches the
            // check in EditSelectionCoreAsync.
            if (_bulkEditButton is not null) { _bulkEditButton.Visibility = capabilities.CanEditTopic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; _bulkEditButton.IsEnabled = !_busy && capabilities.CanEditTopic && _topics.SelectedItems.Count >= 2; }
            if (_exportButton is not null) _exportButton.IsEnabled = !_busy && _repository is not null && _store is not null;
            if (_reportButton is not null) _reportButton.IsEnabled = !_busy && _repository is not null && _store is not null && _access is not null;
            if (_saveRegisterButton is not null) _saveRegisterButton.IsEnabled = !_busy && _repository is not null && _store is not null && capabilities.CanEditTopic;
            // Save is enabled only when there are unsaved edits (_dirty) on an editable topic.
            if (_saveButton is not null) { _saveButton.Visibility = capabilities.CanEditTopic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; _saveButton.IsEnabled = canEdit && _dirty; }
            bool canApplyView = !_busy && hasTopic && _currentCompatibility.CanApply;
            if (_applyViewButton is not null) _applyViewButton.IsEnabled = canApplyView;
            if (_localizePlanButton is not null) _localizePlanButton.IsEnabled = !_busy && hasTopic && _host.HasDocument;
            if (_sectionBoxButton is not null) _sectionBoxButton.IsEnabled = !_busy && hasTopic && _host is ILanrilorSectionBoxHost;
            if (_addViewButton is not null) _addViewButton.IsEnabled = !_busy && hasTopic && _host.HasDocument && capabilities.CanAddViewOrCapture;
            if (_importDocumentViewButton is not null) _importDocumentViewButton.IsEnabled = !_busy && hasTopic && _repository is not null && capabilities.CanAddViewOrCapture;
            if (_replaceCaptureButton is not null) { _replaceCaptureButton.Visibility = capabilities.CanEditTopic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; _replaceCaptureButton.IsEnabled = canEdit && _host.HasDocument && SelectedViewpoint() is not null; }
            // A view can be deleted only when it is not the topic's main viewpoint.
            if (_deleteViewButton is not null) { _deleteViewButton.Visibility = capabilities.CanEditTopic ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; _deleteViewButton.IsEnabled = canEdit && SelectedViewpoint() is not null && SelectedViewpoint() != topic?.Viewpoint; }
            // Adding a comment needs either text or draft attachments on the selected topic.
            if (_addCommentButton is not null) _addCommentButton.IsEnabled = !_busy && hasTopic && capabilities.CanComment && (!string.IsNullOrWhiteSpace(_commentInput.Text) || HasDraftAttachments(topic));
            if (_attachCommentButton is not null) _attachCommentButton.IsEnabled = !_busy && hasTopic && capabilities.CanComment;
            if (_captureCommentButton is not null) _captureCommentButton.IsEnabled = !_busy && hasTopic && capabilities.CanComment && _host.HasDocument;
            BcfComment? selectedComment = (_comments.SelectedItem as CommentRow)?.Comment;
            // Editing and deleting are allowed only on comments that BcfCommentFiles.IsOwn
            // attributes to the current identity.
            bool canModifySelected = !_busy && capabilities.CanComment && BcfCommentFiles.IsOwn(selectedComment, _identity);
            if (_editCommentButton is not null) _editCommentButton.IsEnabled = canModifySelected;
            if (_deleteCommentButton is not null) _deleteCommentButton.IsEnabled = canModifySelected;
            // Comment files can be opened when the comment has attachments or a linked viewpoint
            // guid.
            if (_openCommentFilesButton is not null) _openCommentFilesButton.IsEnabled = !_busy && selectedComment is not null && ((selectedComment.Attachments?.Count ?? 0) > 0 || !string.IsNullOrWhiteSpace(selectedComment.ViewpointGuid));
            _commentInput.IsEnabled = !_busy && hasTopic && capabilities.CanComment;
            // The label and rights follow the same CanCloseTopic branch as
            // CloseOrProposeCoreAsync.
            if (_closeButton is not null) { _closeButton.Content = capabilities.CanCloseTopic ? "Clore le sujet" : "Proposer la clôture"; _closeButton.IsEnabled = !_busy && hasTopic && (capabilities.CanCloseTopic || capabilities.CanProposeClosure); }
            UpdateNavigationState();
        }

        private void SetBusy(bool busy, string? label = null)
        {
            _busy = busy;
            // A blank label falls back to a generic busy text; the label is set even when busy is
            // cleared, but the bar is then hidden.
            _busyLabel.Text = string.IsNullOrWhiteSpace(label) ? "Opération LANRILOR en cours…" : label!;
            _busyBar.Visibility = busy ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // Every busy change recomputes all control states, so no button stays active during an
            // operation.
            ApplyAccessMode();
        }

        private void UpdateNavigationState()
        {
            int count = _topics.Items.Count;
            int index = _topics.SelectedIndex;
            // The counter is 1-based: index 2 of 5 shows "3 / 5"; an empty list or no selection
            // shows "0 / 0".
            _navigationCount.Text = count == 0 || index < 0 ? "0 / 0" : (index + 1) + " / " + count;
            if (_previousButton is not null) _previousButton.IsEnabled = !_busy && index > 0;
            // Next is enabled only when a row is selected and it is not the last one.
            if (_nextButton is not null) _nextButton.IsEnabled = !_busy && index >= 0 && index < count - 1;
        }
        #endregion

        /// <summary>
        /// Every rights check is rebuilt from the current _access, so selecting another project
        /// changes the rights without other state.
        /// </summary>
        private LanrilorHostCapabilities Capabilities() => LanrilorAccessPolicy.For(_access);
    }
}
