/*
 * The contract between the manager control and the program that hosts it. A host reports its
 * document, captures the current view, applies a viewpoint and takes focus, each as a task so a
 * host may run the work on its own thread. LanrilorDesktopHostAdapterBase gives every host the
 * default compatibility rule of LanrilorViewContext. The optional interfaces below are tested with
 * "is" or "as" by the control, which shows the matching command only when the host offers it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public interface ILanrilorDesktopHostAdapter
    {
        LanrilorHostKind HostKind { get; }
        string HostDisplayName { get; }
        bool HasDocument { get; }
        string DocumentPath { get; }
        string DocumentTitle { get; }
        Task<LanrilorHostViewCompatibility> CheckViewCompatibilityAsync(BcfTopic topic, BcfViewpoint viewpoint, CancellationToken cancellationToken);
        Task<LanrilorCaptureResult> CaptureCurrentAsync(ProjectRepository repository, CancellationToken cancellationToken);
        Task ApplyAsync(BcfTopic topic, BcfViewpoint viewpoint, CancellationToken cancellationToken);
        Task FocusHostAsync(CancellationToken cancellationToken);
    }

    public abstract class LanrilorDesktopHostAdapterBase : ILanrilorDesktopHostAdapter
    {
        public abstract LanrilorHostKind HostKind { get; }
        public abstract string HostDisplayName { get; }
        public abstract bool HasDocument { get; }
        public abstract string DocumentPath { get; }
        public abstract string DocumentTitle { get; }

        /// <summary>
        /// Applies LanrilorViewContext.CanApplyIn for this host kind. A snapshot-only view is
        /// refused with its own message, because it stays readable as an image.
        /// </summary>
        public virtual Task<LanrilorHostViewCompatibility> CheckViewCompatibilityAsync(BcfTopic topic, BcfViewpoint viewpoint, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (LanrilorViewContext.CanApplyIn(topic, viewpoint, HostKind))
                return Task.FromResult(LanrilorHostViewCompatibility.Compatible());
            return Task.FromResult(LanrilorHostViewCompatibility.Incompatible(LanrilorViewContext.Get(viewpoint) == "document2d"
                ? "Cette vue documentaire reste consultable comme image ; elle ne peut pas être appliquée dans " + HostDisplayName + "."
                : "Ce point de vue n'est pas compatible avec " + HostDisplayName + "."));
        }

        public abstract Task<LanrilorCaptureResult> CaptureCurrentAsync(ProjectRepository repository, CancellationToken cancellationToken);
        public abstract Task ApplyAsync(BcfTopic topic, BcfViewpoint viewpoint, CancellationToken cancellationToken);
        public abstract Task FocusHostAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Result of a compatibility check. Reason is empty for a compatible view.
    /// </summary>
    public sealed class LanrilorHostViewCompatibility
    {
        private LanrilorHostViewCompatibility(bool canApply, string reason)
        {
            CanApply = canApply;
            Reason = reason ?? string.Empty;
        }

        public bool CanApply { get; }
        public string Reason { get; }

        public static LanrilorHostViewCompatibility Compatible() => new LanrilorHostViewCompatibility(true, string.Empty);
        public static LanrilorHostViewCompatibility Incompatible(string reason) => new LanrilorHostViewCompatibility(false, reason);
    }

    public interface ILanrilorSectionBoxHost
    {
        Task<string> CreateSectionBoxViewAsync(BcfTopic topic, BcfViewpoint viewpoint, CancellationToken cancellationToken);
    }

    public interface ILanrilorPlanLocalizationHost
    {
        Task<string> LocalizeInPlanAsync(BcfTopic topic, BcfViewpoint viewpoint, CancellationToken cancellationToken);
    }

    public interface ILanrilorModelReferenceHost
    {
        Task<IReadOnlyList<LanrilorModelReference>> GetModelReferencesAsync(CancellationToken cancellationToken);
    }

    public interface ILanrilorMarkerSynchronizationHost
    {
        Task<string> SynchronizeMarkersAsync(IEnumerable<BcfTopic> topics, CancellationToken cancellationToken);
    }

    public interface ILanrilorLocalizationFeedback
    {
        string LastLocalizationSummary { get; }
    }

    public interface ILanrilorModelPublicationHost
    {
        Task<bool> PublishModelsAsync(PortalIdentity identity, PortalProjectAccess access, Action<string> progress, CancellationToken cancellationToken);
    }

    public interface ILanrilorAdditionalToolsHost
    {
        string AdditionalToolsLabel { get; }
        void OpenAdditionalTools();
    }
}
