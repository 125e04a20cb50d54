/*
 * Tests NavisworksBridge capture and restore on a document opened through Autodesk.Navisworks.Api.
 * The constructor writes a JSON document with millimetre units, a camera, one wall item carrying
 * an IFC GlobalId, and one saved viewpoint inside a folder. Each test runs in its own temp root,
 * and Dispose clears the active document and deletes that root. MoveCamera moves the view away
 * before each Apply, so the asserted positions show that Apply set them.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Navisworks.Api;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Navisworks;
using Xunit;

namespace Lanrilor.Bcf.Tests.Navisworks
{
    /// <summary>Capture and restore through NavisworksBridge on the Navisworks stand-in.</summary>
    [Collection("Portal")]
    public sealed class NavisworksBridgeTests : IDisposable
    {
        /// <summary>
        /// The id of the saved viewpoint written into the document and expected back on the
        /// captured viewpoint.
        /// </summary>
        private const string SavedGuid = "6f0b3a52-9a1e-4d2c-8f4e-2b7c1d9e0a11";
        /// <summary>
        /// The IFC GlobalId stored on the wall's properties; capturing with the wall selected must
        /// report it.
        /// </summary>
        private const string IfcGuid = "2O2Fr$t4X7Zf8NOew3FLOH";
        private readonly string _root = Path.Combine(Path.GetTempPath(), "lanrilor-tests", Guid.NewGuid().ToString("N"));
        private readonly Document _document;
        private readonly NavisworksBridge _bridge = new NavisworksBridge();

        public NavisworksBridgeTests()
        {
            Directory.CreateDirectory(_root);
            var path = Path.Combine(_root, "tour.json");
            File.WriteAllText(path, @"{
  ""title"": ""Tour A"", ""units"": ""Millimeters"",
  ""camera"": { ""position"": [5000, -20000, 8000], ""direction"": [0, 1, -0.3], ""up"": [0, 0, 1], ""heightField"": 0.8 },
  ""models"": [ { ""fileName"": ""tour.nwc"", ""root"": { ""name"": ""tour.nwc"", ""children"": [
    { ""name"": ""Mur"", ""instanceGuid"": ""0d7b4d0e-4b7a-4c53-9d8b-6c1f1c6a2f10"", ""box"": [0, 0, 0, 10000, 300, 3000],
      ""properties"": { ""IFC"": { ""GlobalId"": """ + IfcGuid + @""" } } } ] } } ],
  ""savedViewpoints"": [ { ""name"": ""Niveaux"", ""children"": [
    { ""name"": ""Nord"", ""guid"": """ + SavedGuid + @""", ""camera"": { ""position"": [5000, 30000, 2000], ""direction"": [0, -1, 0], ""up"": [0, 0, 1] } } ] } ]
}");
            _document = Autodesk.Navisworks.Api.Application.Open(path);
        }

        public void Dispose()
        {
            Autodesk.Navisworks.Api.Application.SetActiveDocument(null);
            try { Directory.Delete(_root, true); } catch { }
        }

        [Fact]
        public void CaptureWritesSnapshotCameraAndPlanesAndApplyRestoresThem()
        {
            // One enabled plane with normal (0,0,2) and distance 6000, in the document's
            // millimetres.
            const string section = "{\"Type\":\"ClipPlaneSet\",\"Version\":1,\"Enabled\":true,\"Planes\":[{\"Type\":\"ClipPlane\",\"Version\":1,\"Normal\":[0,0,2],\"Distance\":6000,\"Enabled\":true}]}";
            Assert.True(_document.ActiveView.TrySetClippingPlanes(section));
            // Selects the root's children, which here is only the wall, so ComponentGuids holds
            // exactly its IFC id.
            _document.CurrentSelection.CopyFrom(_document.Models.First().RootItem.Children);
            var repository = new ProjectRepository(Path.Combine(_root, "session"), null);
            // The native camera string as it was before capture; Apply must restore exactly this
            // string.
            string camera = _document.CurrentViewpoint.Value.GetCamera();

            CaptureResult capture = _bridge.CaptureCurrent(repository);

            BcfViewpoint viewpoint = capture.Viewpoint;
            Assert.True(new FileInfo(capture.SnapshotPath).Length > 0);
            // The snapshot file is named from the new viewpoint's Guid.
            Assert.Equal(viewpoint.Guid + ".png", viewpoint.SnapshotFile);
            Assert.Equal(camera, viewpoint.CameraJson);
            Assert.Equal(section, viewpoint.ClippingPlanesJson);
            // Millimetres become metres: the plane keeps the +Z side above 3 m, and BCF points
            // the other way.
            BcfClippingPlane plane = Assert.Single(viewpoint.ClippingPlanes);
            // A distance of 6000 over a normal of length 2 gives 3000 mm, which is 3 m. The camera
            // Y of -20000 mm becomes -20 m.
            Assert.Equal(3.0, plane.LocationZ, 6);
            Assert.Equal(-1.0, plane.DirectionZ, 6);
            Assert.Equal(-20.0, viewpoint.Camera.ViewPointY, 6);
            Assert.Equal(new[] { IfcGuid }, viewpoint.ComponentGuids);

            // Moved away and uncut, the view comes back from the native camera string.
            MoveCamera();
            // An empty string clears all clipping planes before Apply.
            _document.ActiveView.TrySetClippingPlanes(string.Empty);
            _bridge.Apply(viewpoint);
            Assert.Equal(camera, _document.CurrentViewpoint.Value.GetCamera());
            Assert.Equal(section, _document.ActiveView.GetClippingPlanes());

            // Without it, the BCF camera in metres is put back in millimetres.
            MoveCamera();
            // With the native camera string removed, Apply must fall back to the BCF camera.
            viewpoint.CameraJson = string.Empty;
            _bridge.Apply(viewpoint);
            // The BCF camera values -20 m and 8 m come back as -20000 mm and 8000 mm.
            Assert.Equal(-20000, _document.CurrentViewpoint.Value.Position.Y, 3);
            Assert.Equal(8000, _document.CurrentViewpoint.Value.Position.Z, 3);

            // Sectioning switched off keeps its planes in the host's string, but cuts nothing.
            Assert.True(_document.ActiveView.TrySetClippingPlanes(section.Replace("\"Enabled\":true,\"Planes\"", "\"Enabled\":false,\"Planes\"")));
            Assert.Empty(_bridge.CaptureCurrent(repository).Viewpoint.ClippingPlanes);
        }

        [Fact]
        public void ViewpointFromSavedViewpointKeepsItsGuid()
        {
            SavedViewpointInfo saved = Assert.Single(_bridge.GetSavedViewpoints());
            // The path joins the folder and viewpoint names with " / ".
            Assert.Equal("Niveaux / Nord", saved.Path);
            var repository = new ProjectRepository(Path.Combine(_root, "session"), null);

            BcfViewpoint viewpoint = _bridge.CaptureSavedViewpoint(repository, saved).Viewpoint;

            Assert.Equal(SavedGuid, viewpoint.NavisworksSavedViewpointGuid);
            // The viewpoint gets a Guid of its own and keeps the saved viewpoint's id in a
            // separate property.
            Assert.NotEqual(SavedGuid, viewpoint.Guid);
            // With no native camera, the saved view is found again by that guid.
            MoveCamera();
            viewpoint.CameraJson = string.Empty;
            _bridge.Apply(viewpoint);
            // A Y of 30000 is the saved view's camera position, so the view was found again
            // through its id.
            Assert.Equal(30000, _document.CurrentViewpoint.Value.Position.Y, 3);
        }

        private void MoveCamera()
        {
            // Works on a copy and copies it back rather than editing the current viewpoint in
            // place.
            Viewpoint moved = _document.CurrentViewpoint.CreateCopy();
            moved.Position = new Point3D(1, 2, 3);
            _document.CurrentViewpoint.CopyFrom(moved);
        }
    }
}
