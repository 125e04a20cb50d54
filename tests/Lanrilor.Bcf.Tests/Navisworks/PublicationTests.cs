/*
 * Runs an NWD model revision and its web model through the local test portal server in publishing
 * order. The steps are: prepare the publication, upload the source file, export one FBX chunk per
 * loaded model, convert each chunk to GLB and upload it, upload the fragment manifest, then
 * publish. The constructor opens a two-model tour in Navisworks and starts a server under a
 * per-instance folder. Dispose clears the active document, signs out, stops the server and deletes
 * that folder. A second test checks that a contributor account is refused both by the desktop host
 * and by the portal's upload service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Navisworks;
using PortalStandIn;
using Xunit;

namespace Lanrilor.Bcf.Tests.Navisworks
{
    /// <summary>
    /// NWD revision and web model publication, in the order BcfPane.PublishModelRevision runs it,
    /// on the Navisworks and portal stand-ins, with the fbx2gltf converter from npm.
    /// </summary>
    [Collection("Portal")]
    public sealed class PublicationTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own root folder and
        /// server.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "lanrilor-publication-" + Guid.NewGuid().ToString("N"));
        readonly PortalStandInServer _server;

        public PublicationTests()
        {
            Directory.CreateDirectory(_root);
            var path = Path.Combine(_root, "tour.json");
            // The tour has two models, each with a root holding one boxed child. The export test
            // expects exactly two chunks, labelled Structure and CVC in this order.
            File.WriteAllText(path, @"{ ""title"": ""Tour A"", ""units"": ""Millimeters"", ""models"": [
  { ""fileName"": ""structure.nwc"", ""root"": { ""name"": ""Structure"", ""children"": [ { ""name"": ""Dalle"", ""box"": [0, 0, 3000, 12000, 8000, 3250] } ] } },
  { ""fileName"": ""cvc.nwc"", ""root"": { ""name"": ""CVC"", ""children"": [ { ""name"": ""Gaine"", ""box"": [2000, 2000, 3250, 2600, 2600, 6000] } ] } } ] }");
            // Opening the tour loads the two models that the export below splits into chunks.
            Autodesk.Navisworks.Api.Application.Open(path);
            _server = Portal.PortalTests.StartStandIn(Path.Combine(_root, "portal"));
        }

        public void Dispose()
        {
            // The active document is cleared before the server stops, so no test leaves the tour
            // open.
            Autodesk.Navisworks.Api.Application.SetActiveDocument(null);
            // Signing out removes the saved session, which the next test in the collection would
            // otherwise find.
            new PortalAuthService(_server.BaseUrl).SignOut();
            _server.Stop();
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        static string Sha(string path) { return Portal.PortalTests.Sha(File.ReadAllBytes(path)); }

        /// <summary>
        /// Sixteen fresh GUID bytes followed by 4096 zero bytes give each NWD file its own sha256.
        /// </summary>
        string Nwd()
        {
            var nwd = Path.Combine(_root, "Tour A.nwd");
            File.WriteAllBytes(nwd, Guid.NewGuid().ToByteArray().Concat(new byte[4096]).ToArray());
            return nwd;
        }

        [Fact]
        public async Task NwdRevisionIsListedWithItsSha256AndItsTwoFragmentsMatchTheManifest()
        {
            var identity = await new PortalAuthService(_server.BaseUrl).SignInAsync("claire.martin@example.test", "Synthese-2041");
            var access = identity.Projects.Single(project => project.Id == "prj-horizon");
            var nwd = Nwd();
            var store = new BcfProjectStore();
            store.Topics.Add(new BcfTopic { Index = 1 });
            var publication = PortalModelReviewService.PreparePublication(access.Id, nwd, "SYN", 1, "Indice A", identity.Name, store, Path.Combine(_root, "assets"), true);
            var revision = publication.modelRevisions[0];
            var upload = new PortalModelSourceUploadService(_server.BaseUrl);
            var review = new PortalModelReviewService(_server.BaseUrl);
            var source = await upload.UploadAsync(identity, access, revision, nwd);
            // The ids returned by the source upload must be copied onto the revision before
            // PublishAsync sends it.
            revision.sourceFileId = source.sourceFileId;
            revision.conversionJobId = source.conversionJobId;

            var exporter = new NavisworksWebModelExporter();
            // One chunk is expected per model in the tour.
            var chunks = exporter.ExportFbxChunks(revision.id, null);
            Assert.Equal(2, chunks.Count);
            var models = new List<NavisworksWebModelExportResult>();
            var uploads = new List<PortalModelDerivativeCompletion>();
            foreach (var chunk in chunks)
            {
                var model = await exporter.ConvertToGlbAsync(chunk, null);
                // One box per root: the GLB's JSON chunk (after the 12-byte header and 8-byte chunk header) holds one mesh.
                var glb = File.ReadAllBytes(model.GlbPath);
                // The JSON chunk's length is the 32-bit little-endian value at byte 12. The JSON
                // text starts at byte 20.
                var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.Text.Encoding.UTF8.GetString(glb, 20, BitConverter.ToInt32(glb, 12)));
                Assert.Single((ArrayList)json["meshes"]);
                models.Add(model);
                // Each GLB is uploaded with its own sha256. The completions are kept in the same
                // order as the models for CreateFragmentManifest.
                uploads.Add(await upload.UploadDerivativeAsync(identity, access, revision, model.GlbPath, model.Sha256));
            }
            var manifest = exporter.CreateFragmentManifest(models, uploads);
            // The manifest is uploaded as a derivative too, and its object path becomes the
            // revision's viewer manifest.
            revision.viewerManifestPath = (await upload.UploadDerivativeAsync(identity, access, revision, manifest.Path, manifest.Sha256)).objectPath;
            // The revision is marked ready before publishing so that the listing carries the
            // manifest path checked below.
            revision.conversionStatus = "ready";
            await review.PublishAsync(identity, access, publication);

            var fragments = ((ArrayList)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(manifest.Path))["fragments"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "Structure", "CVC" }, fragments.Select(fragment => (string)fragment["label"]));
            // Each fragment's sha256 and byteLength must match the GLB file it came from, in model
            // order.
            Assert.Equal(models.Select(model => Sha(model.GlbPath)), fragments.Select(fragment => (string)fragment["sha256"]));
            Assert.Equal(models.Select(model => new FileInfo(model.GlbPath).Length), fragments.Select(fragment => Convert.ToInt64(fragment["byteLength"])));
            // Each fragment is an object of its own in the portal's storage, holding that fragment's GLB.
            Assert.Equal(2, fragments.Select(fragment => fragment["objectPath"]).Distinct().Count());
            // The server stores each object as a blob named by the sha256 of "object/" plus its
            // path. Hashing that blob's bytes must give back the fragment's sha256.
            Assert.All(fragments, fragment => Assert.Equal(fragment["sha256"], Sha(Path.Combine(_root, "portal", "blobs", Portal.PortalTests.Sha(System.Text.Encoding.UTF8.GetBytes("object/" + fragment["objectPath"]))))));
            var listed = (await review.FetchAsync(identity, access)).modelRevisions.Single();
            // The listed sha256 is the hash of the NWD bytes that were uploaded.
            Assert.Equal(Sha(nwd), listed.sha256);
            Assert.Equal(revision.viewerManifestPath, listed.viewerManifestPath);
            models.ForEach(NavisworksWebModelExporter.Cleanup);
            // Cleanup deletes each conversion's working directory.
            Assert.All(models, model => Assert.False(Directory.Exists(model.WorkingDirectory)));
        }

        [Fact]
        public async Task CompanyContributorIsRefusedByTheHostAndByThePortal()
        {
            // This account is a company contributor with access to prj-horizon.
            var identity = await new PortalAuthService(_server.BaseUrl).SignInAsync("karim.benali@example.test", "Lot12-Courants");
            var access = identity.Projects.Single(project => project.Id == "prj-horizon");
            var host = new NavisworksDesktopHostAdapter(null, _server.BaseUrl);

            // The host refuses before any export, with a message saying the profile cannot publish
            // this project's models.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => host.PublishModelsAsync(identity, access, null, CancellationToken.None));
            Assert.Equal("Votre profil ne peut pas publier les maquettes de cette affaire.", refused.Message);

            var nwd = Nwd();
            var publication = PortalModelReviewService.PreparePublication(access.Id, nwd, "SYN", 1, "Indice A", identity.Name, new BcfProjectStore(), Path.Combine(_root, "assets"), true);
            // The portal refuses the source upload on its own, even without the host's check.
            var portal = await Assert.ThrowsAsync<InvalidOperationException>(() => new PortalModelSourceUploadService(_server.BaseUrl).UploadAsync(identity, access, publication.modelRevisions[0], nwd));
            Assert.Equal("Votre profil ne peut pas publier une maquette.", portal.Message);
        }
    }
}
