/*
 * Tests for Core jobs whose behaviour depends on process environment variables. WithEnvironment
 * sets variables only for the length of one job and always puts the previous values back. The
 * tests cover four paths: a document-bound BCF session that is saved and reopened, image and PDF
 * pages imported as topic views, the Metronome project catalogue read from the CSV paths in the
 * environment, and a saved register published through the outbox folder. The collection attribute
 * keeps these tests from running alongside others that change the same variables.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrilor.Bcf.Core;
using Xunit;

namespace Lanrilor.Bcf.Tests.Core
{
    /// <summary>
    /// Jobs that read the process environment (the METRONOME exports, and the outbox root that every
    /// ProjectRepository and BcfSessionService picks up): one collection, so they never overlap.
    /// </summary>
    [Collection("Core environment")]
    public class EnvironmentJobTests : CoreTestFiles
    {
        /// <summary>
        /// names and values are paired by index, so both arrays must be the same length. Every
        /// variable that was unset is saved as null, and setting it back to null removes it again.
        /// </summary>
        static void WithEnvironment(string[] names, string[] values, Action job)
        {
            // The old values are captured before any variable is set. If they were captured later,
            // the finally block would restore the values this job wrote.
            var saved = names.Select(Environment.GetEnvironmentVariable).ToArray();
            // The restore runs in finally, so a failed assertion inside the job still leaves the
            // environment as it was for the next test.
            try { for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], values[i]); job(); }
            finally { for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], saved[i]); }
        }

        [Fact]
        public void DocumentSessionIsCreatedSavedAndReopened()
        {
            var document = PathOf("plans/site.nwd");
            // The root is worked out from the document path, the name and the cache folder. Later
            // asserts show that the same three inputs give the same root and that another document
            // gives a different one.
            var root = ProjectRepository.ResolveForDocument(document, "site", PathOf("cache"));
            // Opens the shared register named "Registre" for project P-42 with project code TB.
            // The session created here is the one that ListSessions later reports as bound.
            var workspace = new BcfSessionService(root).OpenSharedRegisterForProject(new BcfSessionProject("P-42", "Tour B") { ProjectCode = "TB" }, "Registre");
            workspace.Store.Topics.Add(new BcfTopic { Index = 1, Title = "Fuite" });
            // Save writes the store under root, so the fresh BcfSessionService below can find the
            // session with nothing kept in memory.
            workspace.Save();

            Assert.Equal(root, ProjectRepository.ResolveForDocument(document, "site", PathOf("cache")));
            Assert.NotEqual(root, ProjectRepository.ResolveForDocument(PathOf("plans/autre.nwd"), "autre", PathOf("cache")));
            var service = new BcfSessionService(root);
            // Only the session bound to a project is checked: its project id, register name and
            // one saved topic must come back from disk.
            var session = service.ListSessions().First(info => info.IsBound);
            Assert.Equal(new object[] { "P-42", "Registre", 1 }, new object[] { session.MetronomeProjectId, session.SessionName, session.TopicCount });
            var reopened = service.OpenSession(session.SessionId, session.MetronomeProjectId);
            Assert.Equal("TB", reopened.Store.ProjectCode);
            Assert.Equal("Fuite", Assert.Single(reopened.Store.Topics).Title);
            // A reopened session bound to P-42 refuses a store that belongs to another project id.
            Assert.Throws<InvalidOperationException>(() => reopened.ReplaceStore(new BcfProjectStore { GlideProjectId = "P-43" }));

            // A phase copy of this register that fails on a link leaves no hidden copy behind.
            Directory.CreateDirectory(reopened.Repository.AssetsPath);
            // Runs the ln command to add a symbolic link named "lien" in the assets folder, so
            // this step needs a host that has ln. The link is what makes the phase copy below
            // fail.
            System.Diagnostics.Process.Start("ln", "-s ../project.xml \"" + Path.Combine(reopened.Repository.AssetsPath, "lien") + "\"").WaitForExit();
            // Snapshot of every file under root before the failing copy, compared afterwards to
            // show the failed copy left nothing behind.
            var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
            Assert.Throws<IOException>(() => service.OpenSharedRegisterForPhase(new BcfSessionProject("P-42", "Tour B"), "SYN"));
            Assert.Equal(files, Directory.GetFiles(root, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task ImageAndPdfPageBecomeDocumentViews()
        {
            var repository = new ProjectRepository(PathOf("session"));
            var topic = new BcfTopic();
            // The 3000×1500 size is chosen so the resize can be checked: it should come out at
            // 2400×1200, keeping the 2:1 ratio.
            var png = WritePng(PathOf("photo.png"), 3000, 1500);
            var pdf = WritePdf(PathOf("plan.pdf"));

            // Inspect reports the kind of source and its page count. A plain image counts as a
            // single page.
            var imageSource = await BcfDocumentViewImportService.InspectAsync(png, CancellationToken.None);
            var image = await BcfDocumentViewImportService.ImportAsync(png, 1, null, repository, CancellationToken.None);
            BcfDocumentViewImportService.AppendToTopic(topic, image, "Lucie");
            var pdfSource = await BcfDocumentViewImportService.InspectAsync(pdf, CancellationToken.None);
            // Page 1 of the PDF is imported. The name argument is null for the image and empty
            // here; in both cases the display name comes from the file name.
            var page = await BcfDocumentViewImportService.ImportAsync(pdf, 1, "", repository, CancellationToken.None);
            BcfDocumentViewImportService.AppendToTopic(topic, page, "Lucie");

            Assert.Equal(new object[] { false, 1, true, 1 }, new object[] { imageSource.IsPdf, imageSource.PageCount, pdfSource.IsPdf, pdfSource.PageCount });
            // An image keeps its file name without the extension, while a PDF page gets the suffix
            // "— page N".
            Assert.Equal(new[] { "photo", "plan — page 1" }, topic.AdditionalViewpoints.Select(v => v.DisplayName));
            // Every imported view is snapshot only, has the document2d context, and has its image
            // saved in the repository's snapshot folder.
            Assert.All(topic.AdditionalViewpoints, v => Assert.True(v.SnapshotOnly && v.ContextKind == "document2d" && File.Exists(repository.GetSnapshotPath(v.SnapshotFile))));
            using (var resized = new Bitmap(image.SnapshotPath)) Assert.Equal(new Size(2400, 1200), resized.Size);
            using (var rendered = new Bitmap(page.SnapshotPath))
            {
                Assert.Equal(new Size(2400, 1200), rendered.Size);
                // The pixel checks depend on what WritePdf draws: a white margin at the corner and
                // blue at a point inside the drawn shape, after scaling to 2400×1200.
                Assert.Equal(Color.White.ToArgb(), rendered.GetPixel(10, 10).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), rendered.GetPixel(840, 660).ToArgb());
            }
            // AppendToTopic also records the given author as the topic's last modifier.
            Assert.Equal("Lucie", topic.ModifiedAuthor);
        }

        [Fact]
        public void MetronomeCatalogueIsReadFromTheConfiguredExports()
        {
            // The header starts with a BOM. The rows are an archived project P0, P1 written twice,
            // and an all-empty row. The test expects P1 once, with the models of its first row
            // (the quoted "ARC, STR"), listed before the archived project. The archived label ends
            // in "[Archivee]", and the empty row is dropped.
            File.WriteAllText(PathOf("Projects.csv"), "\uFEFFRow ID,Title,Archived/Text,Archived/true/false,Packages (dev)/All Package Models\n"
                + "P0,Ancien site,Archivée,,\nP1,Tour B,,false,\"ARC, STR\"\nP1,Tour B,,false,doublon\n,,,,\n");
            // The P1 packages are grouped by company id and each company's lots are sorted (Lot 1
            // before Lot 2). The P0 row must not appear.
            File.WriteAllText(PathOf("Packages.csv"), "Project/ID,Company/ID,Company/Name,Name/Text\nP1,C1,Acme,Lot 2\nP1,C1,Acme,Lot 1\nP1,C2,Béton SA,Gros oeuvre\nP0,C3,Autre,Lot 9\n");
            // Areas are ordered by their area number (1, then 5). An area with no number, Toiture,
            // comes last, and the P0 area is left out.
            File.WriteAllText(PathOf("Areas.csv"), "Project/ID,Name,Order/Current Area number\nP1,Toiture,\nP1,Niveau 2,5\nP1,Niveau 1,1\nP0,Sous-sol,0\n");

            WithEnvironment(new[] { "METRONOME_PROJECTS", "METRONOME_PACKAGES", "METRONOME_AREAS" }, new[] { PathOf("Projects.csv"), PathOf("Packages.csv"), PathOf("Areas.csv") }, () =>
            {
                var catalogue = new GlideCatalogService();
                var projects = catalogue.LoadProjects();
                Assert.Equal(new[] { "Tour B", "Ancien site [Archivee]" }, projects.Select(p => p.ToString()));
                Assert.Equal("ARC, STR", projects[0].DeclaredModels);
                var companies = catalogue.LoadCompanies(projects[0]);
                Assert.Equal(new[] { "Acme: Lot 1, Lot 2", "Béton SA: Gros oeuvre" }, companies.Select(c => c.Name + ": " + string.Join(", ", c.Lots)));
                Assert.Equal(new[] { "Niveau 1", "Niveau 2", "Toiture" }, catalogue.LoadAreas(projects[0]));
            });
            // When the configured file is missing, the call throws instead of returning an empty
            // list.
            WithEnvironment(new[] { "METRONOME_AREAS" }, new[] { PathOf("absent.csv") }, () =>
                Assert.Throws<FileNotFoundException>(() => new GlideCatalogService().LoadAreas(new GlideProject { Id = "P1", Title = "Tour B" })));
        }

        [Fact]
        public void SavedBoundRegisterIsPublishedAsAReadyPackage()
        {
            var outbox = PathOf("outbox");
            // The outbox root is read from the variable named by ConfigurationName, so it must be
            // set before the repository is created.
            WithEnvironment(new[] { BcfOutboxPublisher.ConfigurationName }, new[] { outbox }, () =>
            {
                var repository = new ProjectRepository(PathOf("session"));
                var store = repository.LoadOrCreate("Tour B");
                store.GlideProjectId = "P-42";
                var topic = new BcfTopic { Index = 1, Title = "Fuite" };
                topic.Viewpoint.SnapshotFile = "shot.png";
                // The snapshot named by the viewpoint must exist on disk so the package can
                // include it.
                WritePng(repository.GetSnapshotPath("shot.png"));
                store.Topics.Add(topic);
                repository.Save(store);
                // FlushOutbox only queues the publish; the state is then polled until it leaves
                // Queued and Publishing.
                repository.FlushOutbox();

                // Polls every 100 ms for up to 30 s. Any state other than Ready at the end,
                // including a timeout, fails the next assertion.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while ((repository.OutboxStatus.State == BcfOutboxState.Queued || repository.OutboxStatus.State == BcfOutboxState.Publishing) && DateTime.UtcNow < deadline) Thread.Sleep(100);
                Assert.Equal(BcfOutboxState.Ready, repository.OutboxStatus.State);
                // Each ready package is a folder under the outbox, named by PackageName, that
                // holds the zip and its manifest.
                var ready = Path.Combine(outbox, repository.OutboxStatus.PackageName);
                var package = Path.Combine(ready, BcfOutboxPublisher.BcfZipFileName);
                var manifest = File.ReadAllText(Path.Combine(ready, BcfOutboxPublisher.ManifestFileName));
                Assert.Contains("\"glideProjectId\": \"P-42\"", manifest);
                // The manifest must carry the hash of the zip exactly as written, computed with
                // the same Sha helper the portal tests use.
                Assert.Contains(Portal.PortalTests.Sha(File.ReadAllBytes(package)), manifest);
                // Inside the zip, each topic is stored as a folder named by its Guid, holding
                // markup.bcf.
                using (var zip = ZipFile.OpenRead(package)) Assert.NotNull(zip.GetEntry(topic.Guid + "/markup.bcf"));
            });
        }
    }
}
