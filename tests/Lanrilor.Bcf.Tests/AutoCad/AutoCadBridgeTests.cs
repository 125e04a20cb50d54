/*
 * AutoCadBridge on a drawing of the AutoCAD stand-in: a captured 2D view comes back whole, a
 * viewpoint without the AutoCAD payload goes through the standard BCF camera, and unusable
 * viewpoints are refused without touching the view.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Lanrilor.Bcf.Core;
using Xunit;

namespace Lanrilor.Bcf.Tests.AutoCad;

public sealed class AutoCadBridgeTests : IDisposable {
    private readonly string _root = Path.Combine(Path.GetTempPath(), "lanrilor-autocad-" + Guid.NewGuid().ToString("N"));
    private readonly Document _document = Application.DocumentManager.Add("plan.dwg");
    // The add-in builds its bridge itself; the class is internal.
    private readonly ILanrilorViewHost _bridge = (ILanrilorViewHost)Activator.CreateInstance(Type.GetType("Lanrilor.Bcf.AutoCAD.AutoCadBridge, Lanrilor.Bcf.AutoCAD", true), true);

    public void Dispose() {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public void CapturedViewIsAppliedBack() {
        SetView(120, -40, 250, 125, 0.3);
        var capture = _bridge.CaptureCurrent(new ProjectRepository(_root));
        Assert.True(new FileInfo(capture.SnapshotPath).Length > 0);
        Assert.Equal(capture.Viewpoint.Guid + ".png", capture.Viewpoint.SnapshotFile);
        // The plan view looks down, and the BCF scale is the view height.
        var camera = capture.Viewpoint.Camera;
        Assert.Equal(new double[] { 0, 0, -1, 125 }, new[] { camera.DirectionX, camera.DirectionY, camera.DirectionZ, camera.ViewToWorldScale });

        SetView(0, 0, 10, 10, 0);
        _bridge.Apply(capture.Viewpoint);
        Assert.Equal(new double[] { 120, -40, 250, 125, 0.3 }, View());
    }

    [Fact]
    public void ViewpointWithoutPayloadUsesStandardCamera() {
        SetView(120, -40, 400, 200, 0.3);
        _bridge.Apply(new BcfViewpoint { Camera = new BcfCamera { IsOrthographic = true, ViewPointX = 5, ViewPointY = 6, DirectionZ = -2, UpY = 1, ViewToWorldScale = 50 } });
        // Centre at the origin, height from the scale, width from the 2:1 window, twist reset.
        Assert.Equal(new double[] { 0, 0, 100, 50, 0 }, View());
        using var view = _document.Editor.GetCurrentView();
        Assert.Equal(new double[] { 5, 6, 0, 0, 1 }, new[] { view.Target.X, view.Target.Y, view.ViewDirection.X, view.ViewDirection.Y, view.ViewDirection.Z });
    }

    [Fact]
    public void UnusableViewpointsAreRefusedWithoutChangingTheView() {
        SetView(120, -40, 250, 125, 0.3);
        var camera = new BcfCamera { IsOrthographic = true, DirectionZ = -1, ViewToWorldScale = 50 };
        BcfViewpoint[] refused = [
            new() { Camera = new BcfCamera { DirectionZ = -1, ViewToWorldScale = 50 } },
            new() { Camera = new BcfCamera { IsOrthographic = true, DirectionZ = 0, ViewToWorldScale = 50 } },
            // A payload that can't be used never falls back to the camera beside it.
            new() { CameraJson = "{\"schema\":\"autre/1\"}", Camera = camera },
            new() { CameraJson = "{illisible", Camera = camera },
            new() { CameraJson = "{\"schema\":\"lanrilor-autocad-view/1\",\"directionZ\":1,\"width\":0,\"height\":10}", Camera = camera }
        ];
        foreach (var viewpoint in refused) Assert.Throws<InvalidOperationException>(() => _bridge.Apply(viewpoint));
        Assert.Equal(new double[] { 120, -40, 250, 125, 0.3 }, View());
    }

    private void SetView(double centerX, double centerY, double width, double height, double twist) {
        using var view = _document.Editor.GetCurrentView();
        view.CenterPoint = new Point2d(centerX, centerY);
        view.Width = width;
        view.Height = height;
        view.ViewTwist = twist;
        _document.Editor.SetCurrentView(view);
    }

    private double[] View() {
        using var view = _document.Editor.GetCurrentView();
        return [view.CenterPoint.X, view.CenterPoint.Y, view.Width, view.Height, view.ViewTwist];
    }
}
