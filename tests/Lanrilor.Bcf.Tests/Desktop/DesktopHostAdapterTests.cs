/*
 * Tests for LanrilorLegacyViewHostAdapter, which exposes a synchronous ILanrilorViewHost through
 * async calls. A counting host records each call it receives: calls with a live token reach it,
 * while calls with a token that is already cancelled throw before they do. The second test checks
 * the adapter's default view compatibility rules against the host kind.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;
using Xunit;

namespace Lanrilor.Bcf.Tests.Desktop
{
    public class DesktopHostAdapterTests
    {
        /// <summary>
        /// A fake host that counts calls to its three methods and remembers the last viewpoint
        /// applied. Its host kind defaults to AutoCad2D.
        /// </summary>
        private sealed class ViewHost : ILanrilorViewHost
        {
            public LanrilorHostKind HostKind { get; set; } = LanrilorHostKind.AutoCad2D;
            public bool HasDocument => true;
            public string DocumentPath => "plan.dwg";
            public string DocumentTitle => "plan";
            public int Calls;
            public BcfViewpoint Applied;
            public LanrilorCaptureResult CaptureCurrent(ProjectRepository repository) { Calls++; return new LanrilorCaptureResult { Viewpoint = new BcfViewpoint() }; }
            public void Apply(BcfViewpoint viewpoint) { Calls++; Applied = viewpoint; }
            public void FocusHost() { Calls++; }
        }

        [Fact]
        public async Task LegacyAdapterRunsTheHostAndRefusesACancelledToken()
        {
            var host = new ViewHost();
            var adapter = new LanrilorLegacyViewHostAdapter(host, "AutoCAD");
            var viewpoint = new BcfViewpoint();
            await adapter.ApplyAsync(new BcfTopic(), viewpoint, CancellationToken.None);
            Assert.Same(viewpoint, host.Applied);
            // The repository argument is null here; the fake host never reads it.
            Assert.NotNull((await adapter.CaptureCurrentAsync(null, CancellationToken.None)).Viewpoint);

            var cancelled = new CancellationToken(true);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => adapter.CaptureCurrentAsync(null, cancelled));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => adapter.ApplyAsync(null, viewpoint, cancelled));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => adapter.FocusHostAsync(cancelled));
            // The two counted calls are the Apply and Capture made above. None of the three
            // cancelled calls reached the host.
            Assert.Equal(2, host.Calls);
        }

        [Fact]
        public async Task DefaultCompatibilityFollowsTheViewContextOfTheHost()
        {
            var revit = new LanrilorLegacyViewHostAdapter(new ViewHost { HostKind = LanrilorHostKind.Revit3D }, "Revit");
            var autocad = new LanrilorLegacyViewHostAdapter(new ViewHost(), "AutoCAD");
            var topic = new BcfTopic();
            var model = new BcfViewpoint();
            // A CameraJson whose schema is "autocad" marks a drawing view. The model view has no
            // camera JSON, and the image view is snapshot only.
            var drawing = new BcfViewpoint { CameraJson = "{\"schema\":\"autocad\"}" };
            var image = new BcfViewpoint { SnapshotOnly = true };

            // A Revit3D host accepts a model view, while an AutoCad2D host accepts the drawing
            // view.
            Assert.True((await revit.CheckViewCompatibilityAsync(topic, model, CancellationToken.None)).CanApply);
            Assert.True((await autocad.CheckViewCompatibilityAsync(topic, drawing, CancellationToken.None)).CanApply);
            // The drawing is refused on Revit, with a reason that names the host.
            var refused = await revit.CheckViewCompatibilityAsync(topic, drawing, CancellationToken.None);
            Assert.False(refused.CanApply);
            Assert.Contains("Revit", refused.Reason);
            // The refusal reason for a snapshot-only view mentions image, and the AutoCAD host
            // also refuses the plain model view.
            Assert.Contains("image", (await autocad.CheckViewCompatibilityAsync(topic, image, CancellationToken.None)).Reason);
            Assert.False((await autocad.CheckViewCompatibilityAsync(topic, model, CancellationToken.None)).CanApply);
        }
    }
}
