/*
 * Checks the plan pipeline from plain maths up to a full round trip on the local test portal
 * server. The calibration test maps model points to plan fractions, and the overlay test checks
 * that the anchors sit under the corners of a turned image. A PDF built in memory by OnePagePdf
 * feeds both the renderer test and the upload test. The last test chains upload, listing,
 * calibration saving, location evaluation and report pinning, so each step works on what the step
 * before it left on the server.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Navisworks;
using PortalStandIn;
using Xunit;

namespace Lanrilor.Bcf.Tests.Navisworks
{
    /// <summary>Level plans: calibration maths, overlay anchors, PDF rendering, and the calibrated plan on the portal stand-in.</summary>
    [Collection("Portal")]
    public sealed class PlanTests
    {
        [Fact]
        public void CalibrationProjectsAModelPointAndRefusesADegenerateTriangle()
        {
            // The twelve numbers read as three points: model (0,0) at plan (0,0), (10,0) at (1,0)
            // and (0,10) at (0,1). This makes u = x/10 and v = y/10, so (5,2) projects to (0.5,
            // 0.2).
            var calibration = PlanCalibration.Create(0, 0, 0, 0, 10, 0, 1, 0, 0, 10, 0, 1);
            Assert.True(calibration.TryProject(5, 2, out var u, out var v));
            Assert.Equal(0.5, u, 6);
            Assert.Equal(0.2, v, 6);
            // With this calibration x = 12 gives u = 1.2, past the plan's far edge, and TryProject
            // reports false instead of returning a point off the sheet.
            Assert.False(calibration.TryProject(12, 2, out _, out _));
            // Collinear model points give no plane.
            Assert.Throws<ArgumentException>(() => PlanCalibration.Create(0, 0, 0, 0, 10, 0, 1, 0, 20, 0, 0, 1));
        }

        /// <summary>
        /// Anchors has to turn a screen rectangle into three model points. The test maps those
        /// points back through the same screen transform and checks that they land on the image
        /// corners.
        /// </summary>
        [Fact]
        public void OverlayAnchorsLieUnderTheImageCorners()
        {
            // 25 px per metre, screen y downwards, model slightly turned; image turned by 30°.
            double mx = 12, my = -4, ox = 400, oy = 300, xx = 24, xy = 7, yx = 7, yy = -24;
            double left = 150, top = 120, width = 300, height = 180, angle = 30;
            var anchors = PlanVisualTransform.Anchors(mx, my, ox, oy, xx, xy, yx, yy, left, top, width, height, angle);
            // This lambda is the model-to-screen transform built from the arguments passed to
            // Anchors: the origin (ox, oy) plus (x - mx) times the first column and (y - my) times
            // the second. Its determinant, 24·-24 - 7·7 = -625, is negative because screen y
            // points down.
            Func<PlanVisualAnchor, PointF> screen = a => new PointF((float)(ox + (a.x - mx) * xx + (a.y - my) * yx), (float)(oy + (a.x - mx) * xy + (a.y - my) * yy));
            double c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
            // The top-left corner stays at (150, 120). The top edge of 300 px turned 30° clockwise
            // ends at about (409.81, 270), and the left edge of 180 px ends at about (60, 275.88).
            var expected = new[] { new PointF(150, 120), new PointF((float)(left + width * c), (float)(top + width * s)), new PointF((float)(left - height * s), (float)(top + height * c)) };
            for (int i = 0; i < 3; i++)
            {
                // Two decimals, because the screen points are floats.
                Assert.Equal(expected[i].X, screen(anchors[i]).X, 2);
                Assert.Equal(expected[i].Y, screen(anchors[i]).Y, 2);
            }
            // The anchor order is fixed: top-left, then top-right, then bottom-left. That order
            // gives (u, v) = (0,0), (1,0), (0,1).
            Assert.Equal(new[] { 0d, 1, 0 }, anchors.Select(a => a.u));
            Assert.Equal(new[] { 0d, 0, 1 }, anchors.Select(a => a.v));
        }

        [Fact]
        public async Task OnePagePdfRendersToTheAskedSize()
        {
            // A GUID in the name keeps parallel or repeated runs from sharing a file.
            var path = Path.Combine(Path.GetTempPath(), "lanrilor-plan-" + Guid.NewGuid().ToString("N") + ".pdf");
            File.WriteAllBytes(path, OnePagePdf(400, 200));
            try
            {
                // Paths render with their longest side at 2000 px.
                using (var bitmap = await PlanPdfRenderer.RenderAsync(path, 1)) Assert.Equal(new Size(2000, 1000), bitmap.Size);
                // The page number starts at 1, and this PDF has one page, so page 2 is refused
                // with ArgumentException.
                await Assert.ThrowsAsync<ArgumentException>(() => PlanPdfRenderer.RenderAsync(path, 2));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public async Task UploadedPlanIsCalibratedLocatesATopicAndTheReportPinsIt()
        {
            // The server keeps its data under this folder, and the finally block deletes it.
            var data = Path.Combine(Path.GetTempPath(), "lanrilor-plans-" + Guid.NewGuid().ToString("N"));
            using (var server = Portal.PortalTests.StartStandIn(data))
            {
                var auth = new PortalAuthService(server.BaseUrl);
                try
                {
                    var identity = await auth.SignInAsync("claire.martin@example.test", "Synthese-2041");
                    var client = new PlanPortalClient(server.BaseUrl, "prj-horizon", "SYN");
                    // The topic at (5, 2) lies inside the 20-metre overlay saved below. The second
                    // topic, at x = 25, lies past its right edge.
                    var topic = new BcfTopic { Index = 7, Zone = "Niveau R+1", PlanLocation = new BcfPlanLocation { X = 5, Y = 2, Z = 3.1, Level = "R+1", ElementIfcGuid = "2O2Fr$t4X7Zf8NOew3FLOH" } };
                    var outside = new BcfTopic { Index = 8, Zone = "R+1", PlanLocation = new BcfPlanLocation { X = 25, Y = 2, Level = "R+1", ElementId = "4711" } };

                    // The stand-in holds no HTTPS storage: the PDF is already there under its sha256.
                    var pdf = OnePagePdf(400, 200);
                    // The server serves plan PDFs from PlanPdfFolder by their sha256 name, so the
                    // same bytes must be there before the upload refers to them.
                    Directory.CreateDirectory(server.PlanPdfFolder);
                    string sha = Portal.PortalTests.Sha(pdf);
                    File.WriteAllBytes(Path.Combine(server.PlanPdfFolder, sha + ".pdf"), pdf);
                    // The local copy is what UploadAsync reads and what the preview is rendered
                    // from.
                    var path = Path.Combine(data, "PLN-TH-R1.pdf");
                    File.WriteAllBytes(path, pdf);
                    using (var preview = await PlanPdfRenderer.RenderAsync(path, 1))
                        Assert.Equal("C", (await client.UploadAsync(identity, "Niveau R+1", "PLN-TH-R1", "C", 1, path, preview)).index);
                    // The new PDF replaces the level's plan.
                    var plan = (await client.ListAsync(identity)).Single();
                    Assert.Equal("C", plan.index);
                    // The plan is listed but has no calibration yet, so evaluation says the point
                    // is recorded but the level's plan still needs calibrating.
                    Assert.Equal("Point enregistré, mais le plan de ce niveau est à caler.", PlanLocationCatalog.FromPlans(new[] { plan }).Evaluate(topic).Detail);

                    // The overlay at 10 px per metre covers the model from (0, 0) to (20, 20).
                    var anchors = PlanVisualTransform.Anchors(0, 0, 100, 500, 10, 0, 0, -10, 100, 300, 200, 200, 0);
                    var saved = await client.SaveCalibrationAsync(identity, plan, anchors, 3.1);
                    // Each save returns the calibration revision raised by one.
                    Assert.Equal(plan.calibrationRevision + 1, saved.calibrationRevision);
                    // The plan object still carries the old calibrationRevision, so a second save
                    // from it is refused with a 409.
                    var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => client.SaveCalibrationAsync(identity, plan, anchors, 3.1));
                    Assert.Contains("(409)", stale.Message);

                    // The catalog is rebuilt from a fresh list, because only that list carries the
                    // saved calibration.
                    var catalog = PlanLocationCatalog.FromPlans(await client.ListAsync(identity));
                    Assert.Equal(PlanLocationState.Located, catalog.Evaluate(topic).State);
                    Assert.Equal(PlanLocationState.Review, catalog.Evaluate(outside).State);

                    // The portal gives no signed PDF URL here, so the report takes the preview.
                    var reportPlan = (await PlanReportBuilder.LoadAsync(client, identity, new[] { topic, outside })).Single();
                    // The preview stored at upload keeps the renderer's 2000 px width.
                    using (var preview = new Bitmap(new MemoryStream(reportPlan.PreviewPng))) Assert.Equal(2000, preview.Width);
                    // Topic (5, 2) gives u = 5/20 = 0.25 and v = (20 - 2)/20 = 0.9, since v grows
                    // downwards as model y falls.
                    var pin = LanrilorReportPlans.Project(reportPlan, topic.PlanLocation).Value;
                    Assert.Equal(0.25, pin.X, 4);
                    Assert.Equal(0.9, pin.Y, 4);
                    Assert.StartsWith("data:image/png;base64,", LanrilorReportPlans.Overview(reportPlan, new[] { topic, outside }));
                }
                finally
                {
                    auth.SignOut();
                    // A failed cleanup only leaves files behind; it does not fail the test.
                    try { Directory.Delete(data, true); } catch (IOException) { }
                }
            }
        }

        /// <summary>A blank one-page PDF of the given size in points, with a correct cross-reference table.</summary>
        static byte[] OnePagePdf(int width, int height)
        {
            var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] >>" };
            var text = new StringBuilder("%PDF-1.4\n");
            // ToList runs the lazy Select at once, so each object is appended and its offset taken
            // before xref reads text.Length. Without it, the offsets would be computed after the
            // table was written. With ASCII text, characters equal bytes.
            var offsets = objects.Select((body, i) => { var offset = text.Length; text.Append(i + 1).Append(" 0 obj\n").Append(body).Append("\nendobj\n"); return offset; }).ToList();
            var xref = text.Length;
            // Every xref entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, f or
            // n, then space and newline. Object 0 is the free-list head.
            text.Append("xref\n0 4\n0000000000 65535 f \n");
            foreach (var offset in offsets) text.Append(offset.ToString("0000000000")).Append(" 00000 n \n");
            // /Size 4 counts object 0 and the three real objects. startxref gives the byte offset
            // of the xref keyword.
            text.Append("trailer\n<< /Size 4 /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(text.ToString());
        }
    }
}
