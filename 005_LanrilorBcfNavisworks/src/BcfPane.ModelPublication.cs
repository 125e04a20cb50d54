/*
 * Publishes the open, saved NWD federation as a numbered model revision on the project portal, and
 * can add per-topic 3D excerpts to a revision that is already published. Both entry points pass
 * the same gate first: a portal access that can edit topics and is not a company contributor, and
 * an existing .nwd file on disk. They then save local topics, flush pending portal sync and fetch
 * the current revision register. A SHA-256 match against that register decides whether the model
 * is new, a revision to resume, or already complete. The revision is registered on the portal
 * before local web conversion starts, so a conversion failure still leaves a published revision,
 * which is then republished with a failed conversion status.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks;

internal sealed partial class BcfPane : UserControl
{
    /// <summary>
    /// Event handler for revision publishing. Because it is async void, every failure is caught
    /// here and shown rather than left to escape to the UI thread. webModels collects each
    /// converted fragment; the finally block deletes them only once webPreparationCompleted is set,
    /// which happens after the final portal publish returns.
    /// </summary>
    private async void PublishModelRevision(object? sender, EventArgs e)
    {
        var webModels = new List<NavisworksWebModelExportResult>();
        var webPreparationCompleted = false;
        try
        {
            EnsureReady();
            var access = CurrentPortalAccess;
            // Refused when no access or identity is loaded, when the access cannot edit topics, or
            // when the role is company_contributor (compared case-insensitively), even if that
            // role can edit topics.
            if (access is null
                || _portalIdentity is null
                || !access.CanEditTopics
                || string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Votre profil ne peut pas publier un indice de maquette pour cette affaire.",
                    "Publication non autorisée",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Only an existing file with a .nwd extension qualifies; an unsaved document or a file
            // with any other extension returns early with a message.
            var nwdPath = _navisworks.DocumentPath;
            if (string.IsNullOrWhiteSpace(nwdPath) || !System.IO.File.Exists(nwdPath)
                || !string.Equals(Path.GetExtension(nwdPath), ".nwd", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(
                    "Enregistrez d’abord la maquette fédérée au format NWD, puis relancez « Publier l’indice NWD ».",
                    "Maquette NWD requise",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Local topics are saved and pending portal sync is flushed before the register is
            // read, so the topic count given to the dialog and the observations prepared below
            // include the latest local edits.
            SaveCurrentTopic(notify: false);
            SaveProject(false);
            SetSyncState(SyncVisualState.Working);
            BeginBusy("Préparation de l’indice", "Synchronisation des sujets et lecture du registre des versions…");
            await _portalSync!.FlushAsync();
            var current = await _modelReviewSync.FetchAsync(_portalIdentity, access);
            // The pane may be closed while an await is pending; each IsDisposed check after an
            // await returns before any member of the disposed control is touched.
            if (IsDisposed)
            {
                return;
            }
            var existing = (current?.modelRevisions ?? Array.Empty<PortalModelRevision>())
                .OrderBy(revision => revision.index)
                .ToArray();
            // The next index is one past the highest existing index and never below 1: indices 1,
            // 2 and 4 give 5, an empty register gives 1, and a maximum of -3 still gives 1.
            var nextIndex = existing.Length == 0 ? 1 : Math.Max(1, existing.Max(revision => revision.index) + 1);
            // The default label spells the index in letters, for example 3 gives Indice C and 28
            // gives Indice AB.
            var defaultLabel = "Indice " + RevisionLetters(nextIndex);
            EndBusy();
            using var dialog = new ModelRevisionPublishDialog(
                nwdPath,
                NormalizePhase(_store!.Phase),
                nextIndex,
                defaultLabel,
                _store.Topics.Count);
            // Cancelling only resets the sync state; no revision has been published at this point.
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            {
                SetSyncState(SyncVisualState.Ready);
                return;
            }

            BeginBusy("Publication de " + dialog.RevisionLabel, "Calcul de l’empreinte de la maquette NWD…");
            // Preparation runs off the UI thread because it computes the NWD fingerprint shown in
            // the busy text. The last argument tells it whether the register is still empty.
            var publication = await Task.Run(() => PortalModelReviewService.PreparePublication(
                access.Id,
                nwdPath,
                _store.Phase,
                nextIndex,
                dialog.RevisionLabel,
                CurrentAuthor,
                _store,
                _repository!.AssetsPath,
                existing.Length == 0));
            if (IsDisposed)
            {
                return;
            }
            // A register entry whose sha256 equals any prepared revision's hash, ignoring case, is
            // the same model file deposited earlier.
            var existingRevision = existing.FirstOrDefault(existingRevision =>
                publication.modelRevisions.Any(item => string.Equals(
                    item.sha256,
                    existingRevision.sha256,
                    StringComparison.OrdinalIgnoreCase)));
            // The model counts as already published only when the match is ready and has a viewer
            // manifest. A match that is processing, failed or lacks a manifest falls through and
            // is resumed.
            if (existingRevision is not null && string.Equals(
                    existingRevision.conversionStatus,
                    "ready",
                    StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(existingRevision.viewerManifestPath))
            {
                EndBusy();
                MessageBox.Show(
                    "Cette maquette est déjà publiée sous « " + existingRevision.label + " ».",
                    "Publication des maquettes",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                SetSyncState(SyncVisualState.Ready);
                return;
            }

            // Without a match, the first prepared revision is the new one. With a match, the
            // existing record is reused, including its id and any recorded source upload fields.
            var revision = existingRevision ?? publication.modelRevisions[0];
            if (existingRevision is not null)
            {
                publication.modelRevisions = new[] { revision };
                // For a reused revision, each topic keeps the observation already stored on the
                // portal for this revision, choosing the most recent by updatedAt when there are
                // several. Topics with no prior observation keep the freshly prepared one. Null
                // topic ids are keyed as the empty string on both sides.
                var priorObservations = (current?.observations ?? Array.Empty<PortalTopicModelObservation>())
                    .Where(item => string.Equals(item.modelRevisionId, revision.id, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(item => item.topicId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group
                        .OrderByDescending(item => item.updatedAt)
                        .First(), StringComparer.OrdinalIgnoreCase);
                publication.observations = (publication.observations ?? Array.Empty<PortalTopicModelObservation>())
                    .Select(item => priorObservations.TryGetValue(item.topicId ?? string.Empty, out var prior) ? prior : item)
                    .ToArray();
                // These processing values are overwritten below before the first publish.
                revision.status = "processing";
                revision.conversionStatus = "processing";
                revision.conversionMessage = "Préparation locale du modèle web en cours.";
                UpdateBusy(revision.label + " déjà déposé — préparation de sa version web…");
            }

            // The source upload is skipped only when both a source file id and a conversion job id
            // are already recorded, so a revision resumed after a completed deposit is not
            // uploaded again.
            var hasUploadedSource = !string.IsNullOrWhiteSpace(revision.sourceFileId)
                                    && !string.IsNullOrWhiteSpace(revision.conversionJobId);
            if (!hasUploadedSource)
            {
                UpdateBusy("Dépôt sécurisé de la maquette NWD — 0 %…");
            }
            // Upload progress is marshalled to the UI thread with BeginInvoke, which requires a
            // created handle. The percentage is clamped to 0–100 and is 0 when the total is
            // unknown: 512 of 2048 bytes shows 25 %.
            var progress = new Action<long, long>((sent, total) =>
            {
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    var percent = total > 0 ? Math.Min(100, Math.Max(0, (int)Math.Round(sent * 100d / total))) : 0;
                    UpdateBusy("Dépôt sécurisé de la maquette NWD — " + percent.ToString() + " %…");
                }));
            });
            if (!hasUploadedSource)
            {
                // The portal identity is refreshed right before each network step in this method
                // that follows a potentially long local or upload step, not only once at the
                // start.
                await EnsureFreshPortalIdentityAsync();
                var uploaded = await _modelSourceUpload.UploadAsync(
                    _portalIdentity,
                    access,
                    revision,
                    nwdPath,
                    progress);
                if (IsDisposed)
                {
                    return;
                }
                // The upload result fills the revision in place. publication's revision array
                // holds this same object, so the publish below sends these fields.
                revision.sourceFileId = uploaded.sourceFileId;
                revision.sourceObjectPath = uploaded.objectPath;
                revision.sourceUploadedAt = uploaded.uploadedAt;
                revision.conversionJobId = uploaded.conversionJobId;
                revision.conversionStatus = uploaded.conversionStatus;
                revision.status = "published";
            }
            // Whether or not an upload happened, the revision is registered now as published and
            // converting, before any local conversion. As a result, the revision and its topic
            // links exist on the portal even if the web preparation below fails.
            revision.status = "published";
            revision.conversionStatus = "converting";
            revision.conversionMessage = "Indice NWD publié. Préparation locale de la version web en cours.";
            UpdateBusy("Inscription immédiate de l’indice dans le fil du projet…");
            var registered = await _modelReviewSync.PublishAsync(_portalIdentity, access, publication);
            if (IsDisposed) return;
            SetStatus(revision.label + " enregistré — préparation de la vue 3D en cours.");
            // Failures inside this block do not reach the outer handler. They are logged, and the
            // revision is republished with a failed conversion status.
            try
            {
                UpdateBusy("Découpage local de la fédération depuis Navisworks…");
                // Yields once so pending UI messages, including the busy text, are processed
                // before the synchronous export call that follows on this thread.
                await Task.Yield();
                var fbxChunks = _webModelExporter.ExportFbxChunks(
                    revision.id,
                    message => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => UpdateBusy(message))); });
                if (IsDisposed) return;
                var uploadedFragments = new List<PortalModelDerivativeCompletion>();
                // Each chunk is converted to GLB, recorded in webModels, then uploaded as a
                // derivative of the revision. uploadedFragments is filled in the same order as
                // webModels, and both are handed to the manifest builder together.
                for (var fragmentIndex = 0; fragmentIndex < fbxChunks.Count; fragmentIndex++)
                {
                    // A for loop shares one variable across all iterations, so the index is copied
                    // for the progress lambdas that run later through BeginInvoke; without the
                    // copy they could show a later fragment number.
                    var currentFragment = fragmentIndex;
                    await EnsureFreshPortalIdentityAsync();
                    UpdateBusy("Optimisation du fragment " + (currentFragment + 1) + " / " + fbxChunks.Count + "…");
                    var webModel = await _webModelExporter.ConvertToGlbAsync(
                        fbxChunks[currentFragment],
                        message =>
                        {
                            if (!IsDisposed && IsHandleCreated)
                                BeginInvoke(new Action(() => UpdateBusy(
                                    "Fragment " + (currentFragment + 1) + " / " + fbxChunks.Count + " — " + message)));
                        });
                    // Added before the upload, so a fragment that was converted but not uploaded
                    // is still listed.
                    webModels.Add(webModel);
                    if (IsDisposed) return;
                    await EnsureFreshPortalIdentityAsync();
                    var fragmentProgress = new Action<long, long>((sent, total) =>
                    {
                        if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(new Action(() =>
                            {
                                var fragmentPercent = total > 0
                                    ? Math.Min(100, Math.Max(0, (int)Math.Round(sent * 100d / total)))
                                    : 0;
                                UpdateBusy("Dépôt du fragment " + (currentFragment + 1) + " / " + fbxChunks.Count + " — " + fragmentPercent + " %…");
                            }));
                    });
                    uploadedFragments.Add(await _modelSourceUpload.UploadDerivativeAsync(
                        _portalIdentity, access, revision, webModel.GlbPath, webModel.Sha256, fragmentProgress));
                }
                if (IsDisposed) return;
                UpdateBusy("Finalisation du manifeste des " + uploadedFragments.Count + " fragments…");
                await EnsureFreshPortalIdentityAsync();
                // The manifest is built from the converted fragments and their upload results,
                // then uploaded like a fragment. Its object path becomes the viewer manifest path,
                // and the conversion status is taken from that upload result rather than set here.
                var manifest = _webModelExporter.CreateFragmentManifest(webModels, uploadedFragments);
                var uploadedManifest = await _modelSourceUpload.UploadDerivativeAsync(
                    _portalIdentity, access, revision, manifest.Path, manifest.Sha256);
                revision.viewerManifestPath = uploadedManifest.objectPath;
                revision.conversionStatus = uploadedManifest.conversionStatus;
                revision.status = "published";
                revision.conversionMessage = uploadedFragments.Count + " fragments web prêts.";
            }
            catch (Exception prepareError)
            {
                // The full exception goes to the log; the user sees only the warning below.
                PluginLog.Write("Modèle web différé pour " + revision.label + ". " + prepareError);
                revision.status = "published";
                revision.conversionStatus = "failed";
                revision.conversionMessage = "Indice disponible. La version web 3D reste à préparer depuis le plug-in.";
                UpdateBusy("Conservation de l’indice publié malgré l’échec de la vue 3D…");
                // Republishes the same publication so the portal record moves from converting to
                // failed. If this call throws, the outer handler reports the whole publication as
                // failed.
                await _modelReviewSync.PublishAsync(_portalIdentity, access, publication);
                if (IsDisposed) return;
                EndBusy();
                SetSyncState(SyncVisualState.Ready);
                SetStatus(revision.label + " publié — préparation 3D à reprendre ultérieurement.");
                // The topic count shown here comes from the first registration, because this
                // republish's result is not kept.
                MessageBox.Show(
                    revision.label + " et ses " + registered.observationCount + " sujet(s) BCF sont bien enregistrés."
                    + Environment.NewLine + Environment.NewLine
                    + "La préparation de la vue 3D n’a pas abouti sur ce poste. Vous pourrez la reprendre sans republier la maquette ni perdre les liens BCF.",
                    "Indice publié — vue 3D différée",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            UpdateBusy("Finalisation de la version web dans le fil du projet…");
            // The final publish carries the manifest path and conversion status set in the block
            // above, and its observation count is the one reported to the user.
            var result = await _modelReviewSync.PublishAsync(_portalIdentity, access, publication);
            if (IsDisposed) return;
            // Only this flag lets the finally block delete the converted fragments.
            webPreparationCompleted = true;
            EndBusy();
            SetSyncState(SyncVisualState.Ready);
            SetStatus(revision.label + " publié — modèle web prêt, " + result.observationCount + " sujet(s) relié(s).");
            MessageBox.Show(
                revision.label + " est enregistré dans le fil du projet."
                + Environment.NewLine + Environment.NewLine
                + "La maquette a été convertie sur ce poste depuis Navisworks, puis déposée dans l’espace sécurisé LANRILOR. "
                + result.observationCount + " sujet(s) BCF sont maintenant reliés à cette version.",
                "Indice publié",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Any failure outside the inner web-preparation catch ends here with the error state.
            // This includes the fetch, preparation, source upload and first registration.
            EndBusy();
            SetSyncState(SyncVisualState.Error);
            ShowError("Publication de l’indice impossible", ex);
        }
        finally
        {
            if (webPreparationCompleted)
                foreach (var webModel in webModels) NavisworksWebModelExporter.Cleanup(webModel);
        }
    }

    /// <summary>
    /// Event handler for per-topic capsules. It runs the same gate, saves and register fetch as
    /// revision publishing, but its checks throw so that the single catch below reports them, and
    /// it never creates a revision.
    /// </summary>
    private async void PublishTopicCapsules(object? sender, EventArgs e)
    {
        try
        {
            EnsureReady();
            var access = CurrentPortalAccess;
            if (access is null
                || _portalIdentity is null
                || !access.CanEditTopics
                || string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Votre profil ne peut pas publier de capsules 3D pour cette affaire.");

            var nwdPath = _navisworks.DocumentPath;
            if (string.IsNullOrWhiteSpace(nwdPath) || !File.Exists(nwdPath)
                || !string.Equals(Path.GetExtension(nwdPath), ".nwd", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Ouvrez la maquette NWD correspondant à l’indice déjà publié.");

            SaveCurrentTopic(notify: false);
            SaveProject(false);
            SetSyncState(SyncVisualState.Working);
            BeginBusy("Capsules 3D BCF", "Vérification de la maquette ouverte et de l’indice publié…");
            await _portalSync!.FlushAsync();
            var current = await _modelReviewSync.FetchAsync(_portalIdentity, access);
            var existing = (current?.modelRevisions ?? Array.Empty<PortalModelRevision>())
                .OrderBy(item => item.index).ToArray();
            var nextIndex = existing.Length == 0 ? 1 : Math.Max(1, existing.Max(item => item.index) + 1);
            // PreparePublication serves only to hash the open NWD. Its label Capsules and its
            // computed index are not published, because the revisions it prepares are replaced by
            // the matching register entry.
            var probe = await Task.Run(() => PortalModelReviewService.PreparePublication(
                access.Id, nwdPath, _store!.Phase, nextIndex, "Capsules", CurrentAuthor,
                _store, _repository!.AssetsPath, existing.Length == 0));
            var revision = existing.FirstOrDefault(candidate => probe.modelRevisions.Any(item => string.Equals(
                item.sha256, candidate.sha256, StringComparison.OrdinalIgnoreCase)));
            // Capsules are added only to a revision that matches the open file's hash, is ready,
            // has a viewer manifest, and has both a source file id and a conversion job id.
            if (revision is null || !string.Equals(revision.conversionStatus, "ready", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(revision.viewerManifestPath)
                || string.IsNullOrWhiteSpace(revision.sourceFileId)
                || string.IsNullOrWhiteSpace(revision.conversionJobId))
                throw new InvalidOperationException("Cette maquette ne correspond à aucun indice 3D déjà publié et prêt sur le portail.");

            probe.modelRevisions = new[] { revision };
            // Observations are emptied, so publishing capsules sends no topic links.
            probe.observations = Array.Empty<PortalTopicModelObservation>();
            // The busy state ends here because PublishTopicCapsulesAsync opens its own. Its
            // exceptions propagate back to the catch below.
            EndBusy();
            await PublishTopicCapsulesAsync(probe, revision, access);
        }
        catch (Exception ex)
        {
            EndBusy();
            SetSyncState(SyncVisualState.Error);
            ShowError("Publication des capsules impossible", ex);
        }
    }

    /// <summary>
    /// Converts each per-topic capsule to GLB and uploads it as a derivative of the given revision.
    /// It then uploads a capsule manifest and republishes the revision with that manifest as its
    /// viewer path. Capsules that fail are counted and skipped. models collects every converted
    /// GLB, so finally deletes them whether or not the method succeeds. Any other exception
    /// propagates to the caller.
    /// </summary>
    private async Task PublishTopicCapsulesAsync(
        PortalModelReviewSnapshot publication,
        PortalModelRevision revision,
        PortalProjectAccess access)
    {
        var models = new List<NavisworksWebModelExportResult>();
        try
        {
            SetSyncState(SyncVisualState.Working);
            BeginBusy("Capsules 3D BCF", "Analyse des caméras et des zones réellement visées…");
            await Task.Yield();
            // The export runs on the UI thread after the yield above. An empty result means no
            // capsule could be framed, and the method returns before any upload or portal change.
            var capsules = _webModelExporter.ExportTopicCapsules(
                revision.id, _store!.Topics,
                message => { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(() => UpdateBusy(message))); });
            if (capsules.Count == 0)
            {
                EndBusy();
                SetSyncState(SyncVisualState.Ready);
                MessageBox.Show(
                    "Aucune capsule n’a été créée : Navisworks n’a trouvé aucun volume fiable devant les caméras BCF."
                    + Environment.NewLine + Environment.NewLine
                    + "Les captures restent disponibles et aucune donnée BCF n’a été modifiée. Vérifiez les points de vue puis relancez la préparation.",
                    "Capsules 3D non cadrées", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // These three lists are appended together only after a capsule's upload succeeds, so
            // position i in each refers to the same capsule. They are passed together to the
            // manifest builder.
            var publishedCapsules = new List<NavisworksTopicCapsuleSource>();
            var publishedModels = new List<NavisworksWebModelExportResult>();
            var uploads = new List<PortalModelDerivativeCompletion>();
            var failures = 0;
            for (var index = 0; index < capsules.Count; index++)
            {
                // Copied for the same reason as in the fragment loop: the progress lambdas run
                // later and must see this iteration's index.
                var current = index;
                try
                {
                    await EnsureFreshPortalIdentityAsync();
                    UpdateBusy("Capsule " + (current + 1) + " / " + capsules.Count + " — optimisation web…");
                    var model = await _webModelExporter.ConvertToGlbAsync(
                        capsules[current].FbxPath,
                        message =>
                        {
                            if (!IsDisposed && IsHandleCreated)
                                BeginInvoke(new Action(() => UpdateBusy(
                                    "Capsule " + (current + 1) + " / " + capsules.Count + " — " + message)));
                        });
                    // Added to models right after conversion, so finally deletes the file even if
                    // the upload then fails.
                    models.Add(model);
                    await EnsureFreshPortalIdentityAsync();
                    var uploaded = await _modelSourceUpload.UploadDerivativeAsync(
                        _portalIdentity, access, revision, model.GlbPath, model.Sha256);
                    uploads.Add(uploaded);
                    publishedModels.Add(model);
                    publishedCapsules.Add(capsules[current]);
                }
                catch (Exception capsuleError)
                {
                    // A failed capsule is logged with its topic id and skipped; the loop continues
                    // with the next one.
                    failures++;
                    PluginLog.Write("Capsule BCF " + capsules[current].TopicId + " ignorée : " + capsuleError);
                }
            }
            // If every capsule failed, nothing is uploaded as a manifest and the revision is not
            // republished.
            if (publishedCapsules.Count == 0)
                throw new InvalidOperationException("Aucune capsule allégée n’a pu être convertie. Les sujets BCF restent inchangés.");

            UpdateBusy("Publication du manifeste léger des capsules BCF…");
            // The capsule manifest receives the revision's current viewer manifest path before
            // that path is replaced by the capsule manifest's object path below.
            var manifest = _webModelExporter.CreateTopicCapsuleManifest(
                publishedCapsules, publishedModels, uploads, revision.viewerManifestPath);
            await EnsureFreshPortalIdentityAsync();
            var uploadedManifest = await _modelSourceUpload.UploadDerivativeAsync(
                _portalIdentity, access, revision, manifest.Path, manifest.Sha256);
            revision.viewerManifestPath = uploadedManifest.objectPath;
            // Unlike the fragment path, the status is set to ready here rather than taken from the
            // upload result. With 5 published and 2 failed, the message reads "5 capsule(s) 3D BCF
            // prête(s). 2 capsule(s) à reprendre."
            revision.conversionStatus = "ready";
            revision.status = "published";
            revision.conversionMessage = publishedCapsules.Count + " capsule(s) 3D BCF prête(s)."
                                         + (failures > 0 ? " " + failures + " capsule(s) à reprendre." : string.Empty);
            publication.modelRevisions = new[] { revision };
            publication.observations = Array.Empty<PortalTopicModelObservation>();
            await _modelReviewSync.PublishAsync(_portalIdentity, access, publication);
            EndBusy();
            SetSyncState(SyncVisualState.Ready);
            SetStatus(publishedCapsules.Count + " capsule(s) 3D publiée(s) pour " + revision.label + ".");
            MessageBox.Show(
                publishedCapsules.Count + " capsule(s) 3D légère(s) sont maintenant reliées aux sujets BCF de " + revision.label + "."
                + (failures > 0 ? Environment.NewLine + failures + " capsule(s) trop complexes ont été laissées sur leur capture BCF." : string.Empty)
                + Environment.NewLine + Environment.NewLine
                + "Les autres sujets conservent leur capture et ne chargeront plus la fédération complète par défaut.",
                "Capsules 3D publiées", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        finally
        {
            foreach (var model in models) NavisworksWebModelExporter.Cleanup(model);
        }
    }

    /// <summary>
    /// Converts an index to spreadsheet-style letters in bijective base 26. Decrementing before
    /// each digit maps 1..26 to A..Z and 27 to AA. For 28: value 27 gives B and leaves 1, which
    /// gives A, so the result is AB. Values below 1 are treated as 1 and give A.
    /// </summary>
    private static string RevisionLetters(int index)
    {
        var value = Math.Max(1, index);
        var result = string.Empty;
        while (value > 0)
        {
            value--;
            result = ((char)('A' + value % 26)) + result;
            value /= 26;
        }
        return result;
    }

}
