/*
 * Declares the three host kinds and the contract a viewer host meets: report its document, capture
 * the current view, apply a viewpoint, take focus.
 */
namespace Lanrilor.Bcf.Core
{
    public enum LanrilorHostKind
    {
        Navisworks3D,
        Revit3D,
        AutoCad2D
    }

    public interface ILanrilorViewHost
    {
        LanrilorHostKind HostKind { get; }
        bool HasDocument { get; }
        string DocumentPath { get; }
        string DocumentTitle { get; }
        LanrilorCaptureResult CaptureCurrent(ProjectRepository repository);
        void Apply(BcfViewpoint viewpoint);
        void FocusHost();
    }
}
