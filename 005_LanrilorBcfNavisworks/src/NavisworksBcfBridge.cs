/*
 * Adapts the open Navisworks session to the shared desktop host contract. Capture, apply and focus
 * calls go straight to a NavisworksBridge and return already-finished tasks, so the token is
 * checked only before the work starts. Model publication first checks the document, the sign-in
 * and the role. It then fetches the portal's IFC target and opens a modal export dialog. The
 * dialog is given a callback that uploads the chosen files to that target's revision and sends
 * upload messages to both the dialog and the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class CaptureResult
    {
        public BcfViewpoint Viewpoint { get; set; }
        public string SnapshotPath { get; set; }
    }

    internal sealed class SavedViewpointInfo
    {
        public string Path { get; set; }
        public SavedViewpoint Viewpoint { get; set; }

        /// <summary>
        /// Windows Forms list controls show items by calling ToString, so each saved view is listed
        /// by its path.
        /// </summary>
        public override string ToString()
        {
            return Path;
        }
    }

    internal sealed class NavisworksDesktopHostAdapter : LanrilorDesktopHostAdapterBase, ILanrilorModelPublicationHost, ILanrilorAdditionalToolsHost
    {
        private readonly NavisworksBridge _bridge;
        private readonly PortalModelSourceUploadService _modelSourceUpload;

        /// <summary>
        /// Both arguments are optional, and a null bridge is replaced by a new one. The upload
        /// service is built from the auth service's resolved PortalUrl, so uploads go to the same
        /// address that sign-in uses.
        /// </summary>
        public NavisworksDesktopHostAdapter(NavisworksBridge bridge = null, string portalUrl = null)
        {
            _bridge = bridge ?? new NavisworksBridge();
            var authService = new PortalAuthService(portalUrl);
            _modelSourceUpload = new PortalModelSourceUploadService(authService.PortalUrl);
        }

        public override LanrilorHostKind HostKind { get { return LanrilorHostKind.Navisworks3D; } }

        public override string HostDisplayName { get { return "Navisworks"; } }

        public string AdditionalToolsLabel { get { return "Vues enregistrées / indice NWD"; } }

        public override bool HasDocument { get { return _bridge.HasDocument; } }

        public override string DocumentPath { get { return _bridge.DocumentPath; } }

        public override string DocumentTitle { get { return _bridge.DocumentTitle; } }

        public override Task<LanrilorCaptureResult> CaptureCurrentAsync(ProjectRepository repository, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Capture runs synchronously on the calling thread, so it cannot be cancelled once
            // started.
            CaptureResult capture = _bridge.CaptureCurrent(repository, null);
            return Task.FromResult(new LanrilorCaptureResult
            {
                Viewpoint = capture.Viewpoint,
                SnapshotPath = capture.SnapshotPath
            });
        }

        public override Task ApplyAsync(BcfTopic topic, BcfViewpoint viewpoint, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null viewpoint throws ArgumentNullException before the bridge is touched, and the
            // topic argument is not used.
            _bridge.Apply(viewpoint ?? throw new ArgumentNullException(nameof(viewpoint)));
            return Task.CompletedTask;
        }

        public override Task FocusHostAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            _bridge.FocusMainWindow();
            return Task.CompletedTask;
        }

        public async Task<bool> PublishModelsAsync(
            PortalIdentity identity,
            PortalProjectAccess access,
            Action<string> progress,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!HasDocument)
                throw new InvalidOperationException("Ouvrez une maquette Navisworks avant de publier.");
            if (identity == null || access == null)
                throw new InvalidOperationException("Connectez-vous puis choisissez l'affaire LANRILOR à publier.");
            // Publishing is refused when CanEditTopics is false, and also for the
            // company_contributor role in any letter case, even if that role can edit topics.
            if (!access.CanEditTopics || string.Equals(access.Role, "company_contributor", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Votre profil ne peut pas publier les maquettes de cette affaire.");

            progress?.Invoke("Préparation de la publication des maquettes…");
            // ConfigureAwait(true) resumes on the captured context, so the dialog below is created
            // on the thread that called this method.
            PortalModelSourceUploadService.PortalIfcPublicationTarget target = await _modelSourceUpload.GetIfcTargetAsync(identity, access).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            Document document = Autodesk.Navisworks.Api.Application.ActiveDocument;
            using (var dialog = new LinkedIfcExportDialog(
                document,
                target.PublishedModels == null ? new string[0] : target.PublishedModels.Select(model => model.label),
                async (files, labels, dialogProgress) =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    await _modelSourceUpload.PublishIfcFragmentsAsync(
                        identity,
                        access,
                        target.Revision,
                        files,
                        labels,
                        message =>
                        {
                            dialogProgress?.Invoke(message);
                            progress?.Invoke(message);
                        });
                    cancellationToken.ThrowIfCancellationRequested();
                }))
            {
                // ShowDialog blocks until the dialog closes, and the outcome is read from
                // PublicationSucceeded rather than from the dialog result.
                dialog.ShowDialog();
                if (!dialog.PublicationSucceeded)
                {
                    progress?.Invoke("Publication des maquettes annulée.");
                    return false;
                }
            }
            progress?.Invoke("Publication des maquettes terminée.");
            return true;
        }

        public void OpenAdditionalTools()
        {
            LanrilorBcfAdvancedWindowHost.Show();
        }
    }
}
