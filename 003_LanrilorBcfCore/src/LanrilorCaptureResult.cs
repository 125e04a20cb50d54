/*
 * Bundles what one capture returns: the snapshot file path, the viewpoint and an optional plan
 * location.
 */
namespace Lanrilor.Bcf.Core
{
    public sealed class LanrilorCaptureResult
    {
        public string SnapshotPath { get; set; } = string.Empty;
        public BcfViewpoint Viewpoint { get; set; }
        public BcfPlanLocation PlanLocation { get; set; }
    }
}
