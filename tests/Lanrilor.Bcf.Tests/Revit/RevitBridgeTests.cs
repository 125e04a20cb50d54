/*
 * Drives RevitBridge against Revit documents built in the test: each Model call gives a document
 * its own shared-coordinate offset and angle and a 3D view type, wraps it in UI objects, and hands
 * the bridge a factory that returns that application. A viewpoint captured in one document is
 * applied back to the same document and then to another one placed differently in the shared
 * frame. Cameras, zoom and section boxes are compared, in shared coordinates when the documents
 * differ. A second test checks that a drafting view capture is snapshot-only and reopens only in
 * its source document.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Revit;
using Xunit;

namespace Lanrilor.Bcf.Tests.Revit
{
    public class RevitBridgeTests
    {
        private static (Document Document, UIDocument Ui, RevitBridge Bridge) Model(string title, XYZ sharedOffset, double sharedAngle)
        {
            var document = new Document(title, "/projets/" + title + ".rvt");
            document.ActiveProjectLocation.SharedOffset = sharedOffset;
            document.ActiveProjectLocation.SharedAngle = sharedAngle;
            // The test takes the first ViewFamilyType it finds to create its isometric view, so
            // this type must exist.
            document.Add(new ViewFamilyType(ViewFamily.ThreeDimensional, "Vue 3D"));
            var ui = new UIDocument(document);
            var application = new UIApplication(ui);
            return (document, ui, new RevitBridge(() => application));
        }

        /// <summary>
        /// Each call gives the capture a fresh temporary folder to write its snapshot into.
        /// </summary>
        private static ProjectRepository Repository() => new ProjectRepository(Path.Combine(Path.GetTempPath(), "lanrilor-revit-" + Guid.NewGuid().ToString("N")), null);

        private static void AssertSame(XYZ expected, XYZ actual)
        {
            // Points are compared by distance with a 1e-6 tolerance, and the failure message shows
            // both values.
            Assert.True(expected.DistanceTo(actual) < 1e-6, expected + " ≠ " + actual);
        }

        /// <summary>
        /// Section box Min and Max are in the box's own frame, so the transform maps a corner to
        /// model coordinates before any comparison across views.
        /// </summary>
        private static XYZ Corner(BoundingBoxXYZ box, bool max) => box.Transform.OfPoint(max ? box.Max : box.Min);

        [Fact]
        public void CapturedThreeDimensionalViewIsAppliedBackWithCameraAndSectionBox()
        {
            var a = Model("Lot-CVC", new XYZ(1000, 2000, 30), 0.3);
            var type = new FilteredElementCollector(a.Document).OfClass(typeof(ViewFamilyType)).First().Id;
            var forward = new XYZ(1, 1, -0.5).Normalize();
            // Removing the part along forward leaves a vector orthogonal to it: with forward =
            // (2/3, 2/3, -1/3), up before normalizing is (2/9, 2/9, 8/9).
            var up = (XYZ.BasisZ - forward * forward.Z).Normalize();
            var eye = new XYZ(-40, -30, 25);
            // BasisX (0.6, 0.8) and BasisY (-0.8, 0.6) form a rotation about Z, so the section box
            // is not axis-aligned.
            var rotation = new Transform { Origin = new XYZ(5, 8, 3), BasisX = new XYZ(0.6, 0.8, 0), BasisY = new XYZ(-0.8, 0.6, 0) };
            View3D view;
            using (var transaction = new Transaction(a.Document, "Préparation"))
            {
                transaction.Start();
                view = View3D.CreateIsometric(a.Document, type);
                view.Name = "Coordination";
                view.SetOrientation(new ViewOrientation3D(eye, up, forward));
                view.SetSectionBox(new BoundingBoxXYZ { Transform = rotation, Min = new XYZ(-10, -6, -2), Max = new XYZ(12, 7, 9) });
                transaction.Commit();
            }
            a.Ui.ActiveView = view;
            var target = eye + forward * 60;
            // The zoom rectangle is centred on a point 60 units ahead of the eye, and its diagonal
            // is (30, 0, 20).
            a.Ui.GetOpenUIViews()[0].ZoomAndCenterRectangle(target - new XYZ(15, 0, 10), target + new XYZ(15, 0, 10));

            var capture = a.Bridge.CaptureCurrent(Repository());
            Assert.True(File.Exists(capture.SnapshotPath));
            // The six planes come from the section box, and the view context records the capture
            // as a model 3D view.
            Assert.Equal(6, capture.Viewpoint.ClippingPlanes.Count);
            Assert.Equal("model3d", LanrilorViewContext.Get(capture.Viewpoint));

            // Same document: the native box comes back exactly in the LANRILOR view.
            a.Bridge.Apply(new BcfTopic(), capture.Viewpoint);
            var applied = (View3D)a.Document.ActiveView;
            Assert.Equal("LANRILOR BCF", applied.Name);
            AssertSame(eye, applied.GetOrientation().EyePosition);
            AssertSame(forward, applied.GetOrientation().ForwardDirection);
            AssertSame(up, applied.GetOrientation().UpDirection);
            // Applying opens a second UI view, and that is where the restored zoom corners are
            // read.
            var zoom = a.Ui.GetOpenUIViews()[1].GetZoomCorners();
            AssertSame(target, (zoom[0] + zoom[1]) * 0.5);
            // The restored diagonal must have the same length along the up direction as the (30,
            // 0, 20) rectangle had.
            Assert.Equal(Math.Abs(new XYZ(30, 0, 20).DotProduct(up)), Math.Abs((zoom[1] - zoom[0]).DotProduct(up)), 6);
            Assert.True(applied.IsSectionBoxActive);
            AssertSame(rotation.Origin, applied.GetSectionBox().Transform.Origin);
            AssertSame(new XYZ(-10, -6, -2), applied.GetSectionBox().Min);
            AssertSame(new XYZ(12, 7, 9), applied.GetSectionBox().Max);

            // Another document placed elsewhere in the same shared frame: the box is rebuilt from
            // the BCF planes and the camera lands on the same shared position.
            var b = Model("Lot-Structure", new XYZ(980, 2010, 30), 0.1);
            b.Bridge.Apply(new BcfTopic(), capture.Viewpoint);
            var other = (View3D)b.Document.ActiveView;
            var location = a.Document.ActiveProjectLocation;
            // Maps a model point of document a to shared coordinates through its project location,
            // as east-west, north-south and elevation.
            Func<XYZ, XYZ> toShared = point => { var p = location.GetProjectPosition(point); return new XYZ(p.EastWest, p.NorthSouth, p.Elevation); };
            Func<XYZ, XYZ> otherToShared = point => { var p = b.Document.ActiveProjectLocation.GetProjectPosition(point); return new XYZ(p.EastWest, p.NorthSouth, p.Elevation); };
            AssertSame(toShared(eye), otherToShared(other.GetOrientation().EyePosition));
            var box = other.GetSectionBox();
            Assert.True(other.IsSectionBoxActive);
            // The centre in shared coordinates and the diagonal length checked below stay the same
            // whichever way the rebuilt box orients its own frame.
            var center = (Corner(view.GetSectionBox(), false) + Corner(view.GetSectionBox(), true)) * 0.5;
            AssertSame(toShared(center), otherToShared((Corner(box, false) + Corner(box, true)) * 0.5));
            Assert.Equal((Corner(view.GetSectionBox(), true) - Corner(view.GetSectionBox(), false)).GetLength(), (Corner(box, true) - Corner(box, false)).GetLength(), 6);
        }

        [Fact]
        public void DraftingViewOnlyReopensInItsOwnDocument()
        {
            var a = Model("Lot-CVC", XYZ.Zero, 0);
            var drafting = a.Document.Add(new View(ViewType.DraftingView) { Name = "Détail de trémie" });
            a.Ui.ActiveView = drafting;
            var capture = a.Bridge.CaptureCurrent(Repository());
            // Capturing a drafting view yields a snapshot-only viewpoint.
            Assert.True(capture.Viewpoint.SnapshotOnly);

            var b = Model("Lot-Structure", XYZ.Zero, 0);
            b.Ui.ActiveView = b.Document.Add(new View(ViewType.FloorPlan) { Name = "Niveau 0" });
            // Applying it in another document throws and leaves that document's active view
            // unchanged.
            Assert.Throws<InvalidOperationException>(() => b.Bridge.Apply(new BcfTopic(), capture.Viewpoint));
            Assert.Equal("Niveau 0", b.Document.ActiveView.Name);

            // Switching to a floor plan first shows that Apply reactivates the captured drafting
            // view itself, which is checked by reference.
            a.Ui.ActiveView = a.Document.Add(new View(ViewType.FloorPlan) { Name = "Niveau 1" });
            a.Bridge.Apply(new BcfTopic(), capture.Viewpoint);
            Assert.Same(drafting, a.Document.ActiveView);
        }
    }
}
