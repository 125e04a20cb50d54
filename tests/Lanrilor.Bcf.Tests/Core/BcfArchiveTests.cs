/*
 * Exercises the BCF layer of Core through temporary files from CoreTestFiles. A register is
 * exported to a .bcfzip and imported into another folder, and every field, snapshot, comment link
 * and attachment is checked on the way back. A third-party archive is read and turned into a new
 * local topic by ThirdPartyBcfIntegration. The remaining tests expect archives that are not zips
 * or have entries escaping their folder, refused attachments and attachments stored outside the
 * assets folder to throw, leaving no file extracted, staged or written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Lanrilor.Bcf.Core;
using Xunit;

namespace Lanrilor.Bcf.Tests.Core
{
    public class BcfArchiveTests : CoreTestFiles
    {
        [Fact]
        public void RegisterExportedToBcfZipComesBackOnImport()
        {
            var assets = PathOf("assets");
            WritePng(Path.Combine(assets, "main.png"));
            WritePng(Path.Combine(assets, "detail.png"));
            File.WriteAllText(PathOf("note.txt"), "PV de chantier");
            var topic = new BcfTopic { Index = 7, Title = "Réservation manquante", Labels = "Urgent", Zone = "R+1", Lot = "CVC", Company = "Acme" };
            topic.Viewpoint.SnapshotFile = "main.png";
            topic.Viewpoint.Camera = new BcfCamera { ViewPointX = 1, ViewPointY = 2, ViewPointZ = 3, DirectionX = 1, DirectionZ = 0, FieldOfViewDegrees = 50 };
            var detail = new BcfViewpoint { DisplayName = "Détail", SnapshotFile = "detail.png" };
            topic.AdditionalViewpoints.Add(detail);
            // Staging copies note.txt into the assets folder, and the comment points at the detail
            // viewpoint, so the import must keep that link to the right viewpoint.
            topic.Comments.Add(new BcfComment { Author = "Lucie", Text = "Voir le PV", ViewpointGuid = detail.Guid, Attachments = BcfCommentFiles.StageFiles(new[] { PathOf("note.txt") }, assets) });
            var store = new BcfProjectStore { ProjectName = "Opération test" };
            store.Topics.Add(topic);
            var archive = PathOf("registre.bcfzip");

            // Snapshots and attachments are read from the assets folder, while the import writes
            // to a separate folder, so any file found there came out of the archive.
            new BcfZipService(assets).Export(archive, store, store.Topics);
            var imported = new BcfZipService(PathOf("imported")).Import(archive);

            Assert.Equal(store.ProjectGuid, imported.ProjectId);
            var back = Assert.Single(imported.Topics);
            // A topic built by hand with no source comes back with the Manual source kind.
            Assert.Equal(new object[] { topic.Guid, 7, "Réservation manquante", "Urgent", "R+1", "CVC", "Acme", "Manual" },
                new object[] { back.Guid, back.Index, back.Title, back.Labels, back.Zone, back.Lot, back.Company, back.SourceKind });
            // Camera values are compared to six decimal places rather than exactly.
            Assert.Equal(3, back.Viewpoint.Camera.ViewPointZ, 6);
            Assert.Equal(50, back.Viewpoint.Camera.FieldOfViewDegrees, 6);
            Assert.True(File.Exists(Path.Combine(PathOf("imported"), back.Viewpoint.SnapshotFile)));
            var backDetail = Assert.Single(back.AdditionalViewpoints);
            Assert.True(File.Exists(Path.Combine(PathOf("imported"), backDetail.SnapshotFile)));
            var comment = Assert.Single(back.Comments);
            Assert.Equal("Lucie", comment.Author);
            Assert.Equal("Voir le PV", comment.Text);
            Assert.Equal(backDetail.Guid, comment.ViewpointGuid);
            var attachment = Assert.Single(comment.Attachments);
            Assert.Equal("note.txt", attachment.FileName);
            Assert.Equal("PV de chantier", File.ReadAllText(BcfCommentFiles.ResolveLocalPath(PathOf("imported"), attachment.LocalFile)));
        }

        [Fact]
        public void OutsideTopicIsIntegratedAsANewLocalTopic()
        {
            var outside = PathOf("tiers.bcfzip");
            using (var zip = ZipFile.Open(outside, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("t1/markup.bcf").Open(), Encoding.UTF8))
                writer.Write("<Markup><Topic Guid=\"0f5d1c3e-3a43-4c55-9a7f-2d0c5e0b8a11\" TopicType=\"Clash\" TopicStatus=\"Closed\"><Title>Gaine / poutre</Title>"
                    + "<Labels>Structure</Labels><Labels>LANRILOR_HOST:AUTOCAD</Labels></Topic>"
                    + "<Comment Guid=\"6a1f0e2b-8d7c-4f3a-b1e2-9c8d7e6f5a40\"><Date>2024-03-01T10:00:00Z</Date><Author>Bureau X</Author><Comment>Décaler la gaine</Comment></Comment></Markup>");
            // The preview import only gives a topic to read; its SourceReference is then set to
            // the archive path, which CreateTopic takes as an argument.
            var source = Assert.Single(new BcfZipService(PathOf("preview")).Import(outside).Topics);
            source.SourceReference = outside;
            var store = new BcfProjectStore { Phase = "EXE" };
            // With a topic already at index 4, Allocate must give 5 to the new topic.
            store.Topics.Add(new BcfTopic { Index = 4 });
            var recaptured = new BcfViewpoint { DisplayName = "Vue Revit" };

            var topic = ThirdPartyBcfIntegration.CreateTopic(source, recaptured, BcfTopicNumbering.Allocate(store), "Lucie", store.Phase, source.SourceReference, LanrilorHostKind.Revit3D);

            Assert.NotEqual(source.Guid, topic.Guid);
            Assert.Equal(5, topic.Index);
            // The status is reopened from Closed to Active, the stage comes from the store's
            // phase, and the reference joins the archive's file name and the outside topic's Guid
            // with a bar.
            Assert.Equal(new[] { "Gaine / poutre", "Clash", "Active", "EXE", "ExternalBcf", "tiers.bcfzip|0f5d1c3e-3a43-4c55-9a7f-2d0c5e0b8a11" },
                new[] { topic.Title, topic.TopicType, topic.Status, topic.Stage, topic.SourceKind, topic.SourceReference });
            // The outside host label is dropped; the plain label stays, followed by the
            // third-party mark and the context and host labels of the Revit 3D host passed to
            // CreateTopic.
            Assert.Equal("Structure;BCF_TIERS;" + LanrilorTopicContext.Context3D + ";" + LanrilorTopicContext.HostRevit, topic.Labels);
            Assert.Same(recaptured, topic.Viewpoint);
            // The outside comment is kept first, and a second comment by the current user is tied
            // to the recaptured viewpoint.
            Assert.Equal(new[] { "Bureau X", "Lucie" }, topic.Comments.Select(c => c.Author));
            Assert.Equal("Décaler la gaine", topic.Comments[0].Text);
            Assert.Equal(recaptured.Guid, topic.Comments[1].ViewpointGuid);
        }

        [Fact]
        public void ImportRefusesWhatIsNotASafeBcfZip()
        {
            File.WriteAllText(PathOf("faux.bcfzip"), "pas une archive");
            Assert.ThrowsAny<InvalidDataException>(() => new BcfZipService(PathOf("a")).Import(PathOf("faux.bcfzip")));

            using (var zip = ZipFile.Open(PathOf("evasion.bcfzip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("t1/../../evil.png").Open())) writer.Write("x");
            // The entry name climbs two folders above its topic folder, and the refusal must come
            // before any file is extracted, as the next line checks.
            Assert.Contains("sortie de dossier", Assert.ThrowsAny<IOException>(() => new BcfZipService(PathOf("a")).Import(PathOf("evasion.bcfzip"))).Message);
            Assert.Empty(Directory.GetFiles(PathOf("a"), "*", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData("outil.exe", 10, "Format")]
        [InlineData("plan.pdf", 4 * 1024 * 1024 + 1, "4 Mo")]
        [InlineData("photo.png", 10, "ne correspond pas")]
        public void RefusedAttachmentStagesNothing(string name, int size, string reason)
        {
            File.WriteAllText(PathOf("ok.txt"), "ok");
            var bytes = new byte[size];
            // Only the PDF case gets a real header, so the single failing check is its size, one
            // byte over 4 MiB; the PNG case keeps zero bytes and fails on content that does not
            // match its extension.
            if (name.EndsWith(".pdf")) Encoding.ASCII.GetBytes("%PDF").CopyTo(bytes, 0);
            File.WriteAllBytes(PathOf(name), bytes);

            // A valid file comes first in the list, so the assets folder staying absent shows that
            // staging writes nothing unless every file passes.
            var error = Assert.Throws<InvalidDataException>(() => BcfCommentFiles.StageFiles(new[] { PathOf("ok.txt"), PathOf(name) }, PathOf("assets")));
            Assert.Contains(reason, error.Message);
            Assert.False(Directory.Exists(PathOf("assets")));
        }

        [Theory]
        [InlineData("../ailleurs.txt")]
        [InlineData("sous/../../ailleurs.txt")]
        [InlineData("/tmp/ailleurs.txt")]
        public void ExportRefusesAnAttachmentOutsideTheAssetsFolder(string localFile)
        {
            File.WriteAllText(PathOf("ailleurs.txt"), "hors dossier");
            var topic = new BcfTopic();
            topic.Comments.Add(new BcfComment { Attachments = { new BcfCommentAttachment { FileName = "ailleurs.txt", LocalFile = localFile } } });
            var store = new BcfProjectStore();
            store.Topics.Add(topic);

            Assert.Contains("Chemin de pièce jointe", Assert.Throws<InvalidDataException>(() => new BcfZipService(PathOf("assets")).Export(PathOf("x.bcfzip"), store, null)).Message);
            Assert.False(File.Exists(PathOf("x.bcfzip")));
        }
    }
}
