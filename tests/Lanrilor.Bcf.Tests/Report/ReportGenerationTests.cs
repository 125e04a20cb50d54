/*
 * Checks the meeting report end to end on a three-topic project: each test runs
 * LanrilorReportService.Generate, then exports the BCF zip next to it, and reads back the HTML,
 * the CSV register and the zip entries. The constructor fills a new store and a temporary assets
 * folder holding one snapshot, and Dispose deletes the whole folder. Because xUnit creates a new
 * class instance for each test, every test works on its own folder and store. The tests cover the
 * full report with a plan, grouping by lot, and a company extract filtered through
 * EnterpriseReportScope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Lanrilor.Bcf.Core;
using Xunit;

namespace Lanrilor.Bcf.Tests.Report
{
    /// <summary>
    /// The meeting report as Desktop (GenerateReportCoreAsync) and Navisworks (GenerateLanrilorReport,
    /// GenerateEnterpriseReport) produce it: LanrilorReportService.Generate, then the BCF zip beside it.
    /// </summary>
    public sealed class ReportGenerationTests : IDisposable
    {
        /// <summary>
        /// Written to disk as the topic snapshot and reused as the plan preview; the first test
        /// expects these exact bytes back as a base64 data URI in the HTML.
        /// </summary>
        private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");
        /// <summary>
        /// A new GUID for each instance keeps repeated or parallel runs from sharing output files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "lanrilor-report-" + Guid.NewGuid().ToString("N"));
        private readonly string _assets;
        private readonly BcfProjectStore _store = new BcfProjectStore { ProjectName = "Résidence Test" };

        public ReportGenerationTests()
        {
            _assets = Path.Combine(_folder, "assets");
            Directory.CreateDirectory(_assets);
            File.WriteAllBytes(Path.Combine(_assets, "snap.png"), Png);
            // Topics 1 and 3 share a company while topic 2 has another, which the company extract
            // test depends on; the three lots all differ, so grouping by lot yields three groups.
            _store.Topics.Add(Topic(1, "Gaine CVC en conflit", "CVC", "Entreprise A"));
            _store.Topics.Add(Topic(2, "Réseau EU à dévoyer", "Plomberie", "Entreprise B"));
            _store.Topics.Add(Topic(3, "Chemin de câbles bas", "Électricité", "Entreprise A"));
            // Only topic 1 gets a snapshot; the zip test expects it under the entry name <topic
            // guid>/<viewpoint guid>.png.
            _store.Topics[0].Viewpoint.SnapshotFile = "snap.png";
            _store.Topics[0].Comments.Add(new BcfComment { Author = "Bob", Date = DateTime.UtcNow.AddHours(-2), Text = "Reprendre la trémie" });
            _store.Topics[0].Comments.Add(new BcfComment { Author = "Carla", Date = DateTime.UtcNow.AddHours(-1), Text = "Trémie validée" });
            // Marked deleted: the HTML must not show it, and the CSV row ends with the previous
            // comment even though this one is the newest.
            _store.Topics[0].Comments.Add(new BcfComment { Author = "Carla", Date = DateTime.UtcNow, Text = "Message retiré", DeletedDate = DateTime.UtcNow });
        }

        public void Dispose()
        {
            // Cleanup failures are swallowed so that a file still held open cannot fail a test
            // that has already passed.
            try { Directory.Delete(_folder, true); } catch { }
        }

        /// <summary>
        /// Plan X grows by 10 per index, so topic 2 sits at (20, 20); every topic uses level R+1,
        /// the level of the plan given in the first test.
        /// </summary>
        private static BcfTopic Topic(int index, string title, string lot, string company)
        {
            return new BcfTopic { Index = index, Title = title, Lot = lot, Company = company, Zone = "R+1",
                PlanLocation = new BcfPlanLocation { X = index * 10, Y = 20, Level = "R+1" } };
        }

        /// <summary>
        /// The service derives the CSV path from the HTML name (A12_COMPTE_RENDU_REGISTRE.csv
        /// here), and the zip reuses the same base name with a .bcfzip extension in the out folder.
        /// </summary>
        private LanrilorReportResult Generate(IList<BcfTopic> topics, LanrilorReportOptions options, out string bcfPath)
        {
            var htmlPath = Path.Combine(_folder, "out", "A12_COMPTE_RENDU.html");
            var report = new LanrilorReportService(_assets).Generate(htmlPath, _store, topics, null, options);
            bcfPath = Path.ChangeExtension(htmlPath, ".bcfzip");
            new BcfZipService(_assets).Export(bcfPath, _store, topics);
            return report;
        }

        /// <summary>
        /// Expected HTML fragments go through WebUtility encoding, so accented text and the middle
        /// dot are compared in encoded form.
        /// </summary>
        private static string H(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text);
        }

        private static string[] Rows(LanrilorReportResult report)
        {
            // Drops any preamble lines, such as the extract warning, so element 0 is the header
            // line and data rows start at 1.
            return File.ReadAllLines(report.CsvPath).SkipWhile(line => !line.StartsWith("Numero;", StringComparison.Ordinal)).ToArray();
        }

        [Fact]
        public void MeetingReportWritesPagedHtmlCsvRegisterAndBcfZip()
        {
            // The three anchors pair model X,Y with U,V so that 100 model units span one unit of U
            // or V, with V following Y.
            var plan = new LanrilorReportPlan { Level = "R+1", Reference = "PLN-01", Index = "B", PreviewPng = Png, Anchors = new[] {
                new LanrilorReportPlanAnchor { X = 0, Y = 0, U = 0, V = 0 }, new LanrilorReportPlanAnchor { X = 100, Y = 0, U = 1, V = 0 }, new LanrilorReportPlanAnchor { X = 0, Y = 100, U = 0, V = 1 } } };
            // Due dates are shown as the project's day in Paris: 23:30 UTC on 2 March is 3 March there.
            _store.Topics[1].DueDate = new DateTime(2026, 3, 2, 23, 30, 0, DateTimeKind.Utc);
            var report = Generate(_store.Topics, new LanrilorReportOptions { IncludeAllSourceTopics = true, Plans = new List<LanrilorReportPlan> { plan } }, out var bcfPath);

            Assert.Equal(3, report.TopicCount);
            Assert.Equal(Path.Combine(_folder, "out", "A12_COMPTE_RENDU_REGISTRE.csv"), report.CsvPath);
            var html = File.ReadAllText(report.HtmlPath);
            // The embedded layout script must appear verbatim inside the page.
            using (var layout = new StreamReader(typeof(LanrilorReportService).Assembly.GetManifestResourceStream("Lanrilor.Bcf.Core.ReportLayout.js")))
                Assert.Contains(layout.ReadToEnd(), html);
            Assert.Contains("data-report-anchor='bcf-report-topic-1'", html);
            // Topics get both an anchor and page-reference spans, keyed by their index.
            Assert.Contains("<span data-report-page-ref='bcf-report-topic-3'>", html);
            Assert.Contains("data-report-anchor='bcf-report-plan-R-2b1'", html);
            Assert.Contains("data:image/png;base64," + Convert.ToBase64String(Png), html);
            Assert.Contains(H("Trémie validée"), html);
            Assert.DoesNotContain(H("Message retiré"), html);

            var rows = Rows(report);
            // One header plus one row per topic: 1 + 3 = 4.
            Assert.Equal(4, rows.Length);
            // Numbers are zero-padded to three digits, and every field is quoted and separated by
            // semicolons.
            Assert.StartsWith("\"001\";\"" + _store.Topics[0].Guid + "\";\"R+1\";\"CVC\";\"Entreprise A\"", rows[1]);
            Assert.EndsWith("\"Carla\";\"Trémie validée\"", rows[1]);
            // Row 2 is topic 2, so its due date appears in dd/MM/yyyy form.
            Assert.Contains(";\"03/03/2026\";", rows[2]);

            using (var zip = ZipFile.OpenRead(bcfPath))
            {
                var names = zip.Entries.Select(entry => entry.FullName).ToList();
                Assert.Contains("bcf.version", names);
                Assert.All(_store.Topics, topic => Assert.Contains(topic.Guid + "/markup.bcf", names));
                Assert.Contains(_store.Topics[0].Guid + "/" + _store.Topics[0].Viewpoint.Guid + ".png", names);
                // In the BCF markup, the comment text is checked as plain text, without HTML
                // encoding.
                using (var markup = new StreamReader(zip.GetEntry(_store.Topics[0].Guid + "/markup.bcf").Open()))
                    Assert.Contains("Reprendre la trémie", markup.ReadToEnd());
            }
        }

        [Fact]
        public void GroupingByLotOrdersTopicsAndHeadsEachLot()
        {
            var report = Generate(_store.Topics, new LanrilorReportOptions { IncludeAllSourceTopics = true, GroupingMode = LanrilorReportGrouping.Lot }, out _);

            // Substring(1, 3) skips the opening quote to read the number; the order 001, 003, 002
            // follows the lots CVC, Électricité, Plomberie rather than the topic index.
            Assert.Equal(new[] { "001", "003", "002" }, Rows(report).Skip(1).Select(row => row.Substring(1, 3)));
            var html = File.ReadAllText(report.HtmlPath);
            var cvc = html.IndexOf("<tr class='reportGroupRow'><th colspan='6'>" + H("Lot · CVC"), StringComparison.Ordinal);
            var electricity = html.IndexOf("<tr class='reportGroupRow'><th colspan='6'>" + H("Lot · Électricité"), StringComparison.Ordinal);
            var plumbing = html.IndexOf("<tr class='reportGroupRow'><th colspan='6'>" + H("Lot · Plomberie"), StringComparison.Ordinal);
            // IndexOf returns -1 when a heading is absent, so cvc > 0 together with the chain
            // proves that all three headings exist and appear in this order.
            Assert.True(cvc > 0 && cvc < electricity && electricity < plumbing);
            // Besides the table row, each lot also gets a heading block that carries the
            // keep-together attribute.
            Assert.Contains("<div class='reportGroupHeading' data-report-keep-together>" + H("Lot · Plomberie"), html);
        }

        [Fact]
        public void CompanyExtractKeepsOnlyThatCompanysTopics()
        {
            // The company name is lowercase and the lot list holds one empty entry; the assertions
            // expect topics 1 and 3, so the company match ignores case and the empty entry admits
            // every lot.
            var topics = EnterpriseReportScope.Filter(_store.Topics, "entreprise a", new[] { "" });
            var options = new LanrilorReportOptions { IsEnterpriseExtract = true, IncludeAllSourceTopics = true, Audience = "Entreprise A", ScopeDescription = "Tous les lots autorisés" };
            var report = Generate(topics, options, out var bcfPath);

            Assert.Equal(2, report.TopicCount);
            var lines = File.ReadAllLines(report.CsvPath);
            // The extract warning comes before the CSV header, which is why Rows skips leading
            // lines.
            Assert.StartsWith("AVERTISSEMENT;", lines[0]);
            Assert.Equal(new[] { "001", "003" }, Rows(report).Skip(1).Select(row => row.Substring(1, 3)));
            var html = File.ReadAllText(report.HtmlPath);
            Assert.Contains("EXTRAIT NON CONTRACTUEL", html);
            // The trailing quote keeps the check from matching any anchor that merely begins with
            // topic-2.
            Assert.DoesNotContain("bcf-report-topic-2'", html);
            using (var zip = ZipFile.OpenRead(bcfPath))
                Assert.DoesNotContain(zip.Entries, entry => entry.FullName.StartsWith(_store.Topics[1].Guid, StringComparison.Ordinal));
            // Restricting the lots to cvc leaves only topic 1, the CVC topic of that company.
            Assert.Equal(new[] { 1 }, EnterpriseReportScope.Filter(_store.Topics, "Entreprise A", new[] { "cvc" }).Select(topic => topic.Index));
        }
    }
}
