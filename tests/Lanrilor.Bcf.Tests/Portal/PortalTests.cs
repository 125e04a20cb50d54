/*
 * Tests the client services against the local test portal server: sign-in and session restore,
 * register publication and sync, contributor comments, shared report settings, model uploads,
 * update checks and plan calibration. The constructor starts a server on a free loopback port
 * under a per-instance temp folder. Dispose signs out, stops the server and deletes the folder, so
 * the saved session file, which is one per user, does not leak into the next test. StartStandIn,
 * Sha and Publish are internal static and reused by the Navisworks tests in the same collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Lanrilor.Bcf.Core;
using PortalStandIn;
using Xunit;

namespace Lanrilor.Bcf.Tests.Portal
{
    /// <summary>
    /// Each test starts the portal stand-in on a free loopback port and goes through the client's
    /// own services. One collection, because the saved portal session is one file per user.
    /// </summary>
    [Collection("Portal")]
    public sealed class PortalTests : IDisposable
    {
        /// <summary>
        /// The manager account can delete topics in prj-horizon. The contributor account sees one
        /// project and cannot delete topics.
        /// </summary>
        const string Manager = "claire.martin@example.test", ManagerPassword = "Synthese-2041";
        const string Contributor = "karim.benali@example.test", ContributorPassword = "Lot12-Courants";
        /// <summary>
        /// These fixed bytes serve as a snapshot, and later as the content of a .glb file. They are
        /// only ever compared byte for byte.
        /// </summary>
        static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==");
        readonly string _temp = Path.Combine(Path.GetTempPath(), "lanrilor-portal-" + Guid.NewGuid().ToString("N"));
        readonly PortalStandInServer _server;

        public PortalTests()
        {
            _server = StartStandIn(Path.Combine(_temp, "portal"));
        }

        /// <summary>Starts the portal stand-in on a free loopback port, keeping its data in the given folder.</summary>
        internal static PortalStandInServer StartStandIn(string data)
        {
            var server = new PortalStandInServer(null, data);
            // Listening on port 0 makes the system pick a free port. The port number is read, then
            // the probe is stopped so the server can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server.Start(port);
            return server;
        }

        public void Dispose()
        {
            // After SignOut a new RestoreAsync returns null, as the first test shows, so the next
            // test starts signed out.
            new PortalAuthService(_server.BaseUrl).SignOut();
            _server.Stop();
            try { Directory.Delete(_temp, true); } catch (IOException) { }
        }

        Task<PortalIdentity> SignIn(string email, string password) { return new PortalAuthService(_server.BaseUrl).SignInAsync(email, password); }

        string Folder(string name) { var path = Path.Combine(_temp, name); Directory.CreateDirectory(path); return path; }

        /// <summary>
        /// Gives the 64-character lowercase hex form, the same form the server uses in names such
        /// as "asset-" plus this hash.
        /// </summary>
        internal static string Sha(byte[] bytes) { using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(bytes).Select(value => value.ToString("x2"))); }

        /// <summary>
        /// This only works for a WebException that carries an HTTP response.
        /// </summary>
        static HttpStatusCode Status(WebException exception) { return ((HttpWebResponse)exception.Response).StatusCode; }

        /// <summary>Publishes the store as the manager would and fails with the sync status if it did not go through.</summary>
        internal static async Task<PortalBcfRemoteSnapshot> Publish(PortalBcfSyncService sync, PortalIdentity identity, PortalProjectAccess access, BcfProjectStore store, string assets)
        {
            string failure = null;
            // Only failures are recorded. The last failure message reported during the flush ends
            // up in failure.
            sync.StatusChanged += (message, success) => { if (!success) failure = message; };
            sync.Enqueue(identity, access, "session-horizon", "Synthèse Horizon", store, assets);
            // FlushAsync waits until the queued publication has been sent, so the fetch below sees
            // it.
            await sync.FlushAsync();
            Assert.Null(failure);
            return await sync.FetchAsync(identity, access);
        }

        [Fact]
        public async Task SignInIsRestoredAfterRestartWithoutPasswordAndUnknownTokensAreNotRenewed()
        {
            var auth = new PortalAuthService(_server.BaseUrl);
            // A wrong password gives the message for an incorrect e-mail or password.
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.SignInAsync(Manager, "mauvais"));
            Assert.Equal("Adresse e-mail ou mot de passe incorrect.", refused.Message);

            var identity = await auth.SignInAsync(Manager, ManagerPassword);
            Assert.True(identity.Projects.Single(project => project.Id == "prj-horizon").CanDeleteTopics);
            var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager", "portal-session.json");
            // The saved session file must hold no trace of the password.
            Assert.DoesNotContain(ManagerPassword, File.ReadAllText(saved));

            // A new service stands for the host after a restart.
            var restored = await new PortalAuthService(_server.BaseUrl).RestoreAsync();
            Assert.Equal(identity.Email, restored.Email);
            Assert.Equal(identity.Projects.Count, restored.Projects.Count);
            // Restoring issues a new token instead of reusing the one stored at sign-in.
            Assert.NotEqual(identity.Token, restored.Token);
            // A token the server never issued is not renewed, and RefreshAsync returns null.
            Assert.Null(await auth.RefreshAsync(new PortalIdentity { Token = restored.Token + "0" }));

            auth.SignOut();
            Assert.Null(await new PortalAuthService(_server.BaseUrl).RestoreAsync());
        }

        [Fact]
        public async Task RegisterIsPublishedFetchedChangedAndReadBack()
        {
            var identity = await SignIn(Manager, ManagerPassword);
            var access = identity.Projects.Single(project => project.Id == "prj-horizon");
            var assets = Folder("assets");
            File.WriteAllBytes(Path.Combine(assets, "vue.png"), Png);
            var store = new BcfProjectStore();
            store.Topics.Add(new BcfTopic { Index = 1, Title = "Réservation gaine CVC", Zone = "R+1", Viewpoint = new BcfViewpoint { DisplayName = "Vue", SnapshotFile = "vue.png" } });
            using (var sync = new PortalBcfSyncService(_server.BaseUrl))
            {
                var remote = await Publish(sync, identity, access, store, assets);
                // The snapshot named in the viewpoint is uploaded as an asset and comes back with
                // the same bytes.
                Assert.Equal(Png, await sync.DownloadAssetAsync(identity, access, remote.topics.Single().viewpoints[0].snapshotAssetId));
                // The topic's Zone value appears in the project's reference areas.
                Assert.Contains("R+1", remote.referenceData.areas);

                var local = PortalBcfMapping.ToLocalStore(remote, access.DisplayName);
                local.Topics[0].Title = "Réservation gaine CVC décalée";
                // The edit's time is set one second later than now, so it is later than the
                // published copy.
                local.Topics[0].ModifiedDate = DateTime.UtcNow.AddSeconds(1);
                var back = await Publish(sync, identity, access, local, assets);

                Assert.Equal("Réservation gaine CVC décalée", back.topics.Single().title);
                // Each publication raises the register revision.
                Assert.True(back.revision > remote.revision);
            }
        }

        [Fact]
        public async Task ContributorCommentWithAttachmentGoesThroughTheQueueButTopicsCannotBeDeleted()
        {
            var manager = await SignIn(Manager, ManagerPassword);
            var managerAccess = manager.Projects.Single(project => project.Id == "prj-horizon");
            var store = new BcfProjectStore();
            store.Topics.Add(new BcfTopic { Index = 1, Title = "Trémie non reportée" });
            // The topic's Guid exists as soon as the topic is built, and the contributor's comment
            // points to it.
            var topicId = store.Topics[0].Guid;
            var contributor = await SignIn(Contributor, ContributorPassword);
            var access = contributor.Projects.Single();
            var assets = Folder("contributor");
            var file = Path.Combine(_temp, "releve.txt");
            File.WriteAllText(file, "Gaine décalée de 20 cm vers l'axe B.");
            var comment = new BcfComment { Text = "Voir le relevé joint.", Author = contributor.Name, CreatedByUserId = contributor.Id, Attachments = BcfCommentFiles.StageFiles(new[] { file }, assets) };

            using (var sync = new PortalBcfSyncService(_server.BaseUrl))
            {
                // The manager publishes first so that the topic exists on the portal when the
                // comment arrives.
                await Publish(sync, manager, managerAccess, store, Folder("manager"));
                // The TrySet calls let the first outcome win, so a later event does not throw.
                var published = new TaskCompletionSource<PortalBcfRemoteComment>();
                sync.ContributionPublished += (topic, remote) => published.TrySetResult(remote);
                sync.StatusChanged += (message, success) => { if (!success) published.TrySetException(new InvalidOperationException(message)); };
                sync.EnqueueCommentContribution(contributor, access, topicId, comment, assets);
                // If 20 seconds pass first, WhenAny returns the delay task and the assertion
                // fails.
                Assert.Same(published.Task, await Task.WhenAny(published.Task, Task.Delay(20000)));
                // The remote comment keeps the local comment's Guid as its id.
                Assert.Equal(comment.Guid, (await published.Task).id);

                var onPortal = (await sync.FetchAsync(contributor, access)).topics.Single().comments.Single();
                Assert.Equal(contributor.Id, onPortal.createdByUserId);
                var bytes = await sync.DownloadCommentAttachmentAsync(contributor, access, topicId, onPortal.attachments.Single().assetId);
                // Attachment ids are "asset-" plus the sha256 of the file's bytes.
                Assert.Equal(onPortal.attachments[0].assetId, "asset-" + Sha(bytes));

                // An edit based on a state the portal no longer holds is a conflict.
                var conflict = await Assert.ThrowsAsync<WebException>(() => sync.UpdateCommentAsync(contributor, access, topicId, comment, null, "2020-01-01T00:00:00.0000000Z"));
                Assert.Equal(HttpStatusCode.Conflict, Status(conflict));

                // With CanDeleteTopics false, the client refuses locally with
                // InvalidOperationException and sends no request.
                await Assert.ThrowsAsync<InvalidOperationException>(() => sync.DeleteTopicsAsync(contributor, access, new[] { topicId }));
                // Setting the flag on the client side only makes the request go out. The server
                // still answers 403, and the topic stays.
                access.CanDeleteTopics = true;
                var refused = await Assert.ThrowsAsync<WebException>(() => sync.DeleteTopicsAsync(contributor, access, new[] { topicId }));
                Assert.Equal(HttpStatusCode.Forbidden, Status(refused));
                Assert.Single((await sync.FetchAsync(manager, managerAccess)).topics);
            }
        }

        [Fact]
        public async Task SharedReportSettingsArePublishedAndFetchedBack()
        {
            var identity = await SignIn(Manager, ManagerPassword);
            var access = identity.Projects.Single(project => project.Id == "prj-horizon");
            var store = new BcfProjectStore();
            store.Topics.Add(new BcfTopic { Index = 1 });
            // PreparedBy is set but not part of the comparison below.
            var settings = new LanrilorReportSettings { ReportTitle = "CR synthèse n°7", MeetingNumber = "7", PreparedBy = identity.Name, GeneralNotes = "Visite du lot 12.", IncludeClosedTopics = true, GroupingMode = LanrilorReportGrouping.Company, MeetingDate = new DateTime(2026, 12, 17) };
            var service = new PortalReportSyncService(_server.BaseUrl);

            Assert.NotNull(await service.PublishAsync(identity, access, settings, store, true));
            var fetched = await service.FetchAsync(identity, access, "SYN");
            var applied = new LanrilorReportSettings();
            // ApplyTo copies the fetched values onto a fresh settings object, so the comparison
            // shows what a user would get back.
            PortalReportSyncService.ApplyTo(fetched, applied);

            Assert.Equal(new[] { store.Topics[0].Guid }, fetched.topicIds);
            Assert.Equal(new object[] { settings.ReportTitle, settings.MeetingNumber, settings.GeneralNotes, settings.GroupingMode, settings.MeetingDate, true },
                new object[] { applied.ReportTitle, applied.MeetingNumber, applied.GeneralNotes, applied.GroupingMode, applied.MeetingDate, applied.IncludeClosedTopics });
            // Settings are kept per code. "EXE" was never published, so fetching it gives null.
            Assert.Null(await service.FetchAsync(identity, access, "EXE"));
        }

        [Fact]
        public async Task ModelRevisionUploadedOnTheResumableChannelIsListedAndMismatchingBytesAreRefused()
        {
            var identity = await SignIn(Manager, ManagerPassword);
            var access = identity.Projects.Single(project => project.Id == "prj-horizon");
            var nwd = Path.Combine(Folder("models"), "Horizon-synthese.nwd");
            // 6,500,000 bytes from a fixed seed make a large, repeatable source file.
            var bytes = new byte[6500000];
            new Random(7).NextBytes(bytes);
            File.WriteAllBytes(nwd, bytes);
            var store = new BcfProjectStore();
            store.Topics.Add(new BcfTopic { Index = 1 });
            var publication = PortalModelReviewService.PreparePublication(access.Id, nwd, "SYN", 1, "Indice A", identity.Name, store, Folder("assets"), true);
            var revision = publication.modelRevisions[0];
            var upload = new PortalModelSourceUploadService(_server.BaseUrl);
            var review = new PortalModelReviewService(_server.BaseUrl);

            var source = await upload.UploadAsync(identity, access, revision, nwd);
            revision.sourceFileId = source.sourceFileId;
            revision.conversionJobId = source.conversionJobId;
            // The count matches the single topic in the store.
            Assert.Equal(1, (await review.PublishAsync(identity, access, publication)).observationCount);
            Assert.Equal(source.sourceFileId, (await review.FetchAsync(identity, access)).modelRevisions.Single().sourceFileId);

            var glb = Path.Combine(Folder("models"), "Niveau R+1.glb");
            File.WriteAllBytes(glb, Png);
            await upload.PublishIfcFragmentsAsync(identity, access, (await upload.GetIfcTargetAsync(identity, access)).Revision, new[] { glb }, new[] { "Niveau R+1.glb" }, null);
            // The model key comes from the file name: "Niveau R+1.glb" becomes "niveau-r-1".
            Assert.Equal("niveau-r-1", (await upload.GetIfcTargetAsync(identity, access)).PublishedModels.Single().modelKey);

            // The declared sha256 does not match the NWD's bytes.
            var wrong = new PortalModelRevision { id = "model-mismatch", sha256 = new string('0', 64) };
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => upload.UploadAsync(identity, access, wrong, nwd));
            // The refusal message names the fingerprint ("empreinte").
            Assert.Contains("empreinte", refused.Message);
        }

        [Fact]
        public async Task UpdateCheckSeesTheNewerVersionAndATamperedDownloadIsRefused()
        {
            Directory.CreateDirectory(_server.UpdatesFolder);
            var package = Path.Combine(_server.UpdatesFolder, "LANRILOR-BCF-Manager-9.4.1.zip");
            // The version comes from the package file name, 9.4.1, which is newer than the 1.2.0
            // passed to CheckAsync.
            File.WriteAllBytes(package, Guid.NewGuid().ToByteArray());
            var service = new PortalUpdateService(_server.BaseUrl);

            var update = await service.CheckAsync("1.2.0");
            Assert.True(update.UpdateAvailable);
            Assert.Equal("9.4.1", update.LatestVersion);

            var altered = Guid.NewGuid().ToByteArray();
            // The package is replaced after the check, so its bytes no longer match what the check
            // returned.
            File.WriteAllBytes(package, altered);
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => service.DownloadAsync(update));
            Assert.Equal("La signature de contrôle de la mise à jour est invalide.", refused.Message);

            // A fresh check describes the new bytes, so that download is accepted and matches
            // them.
            var downloaded = await service.DownloadAsync(await service.CheckAsync("1.2.0"));
            Assert.Equal(altered, File.ReadAllBytes(downloaded));
            File.Delete(downloaded);
        }

        [Fact]
        public async Task FloorPlanCalibrationIsSavedAndTheReportListsThePlanOfTheTopicsLevel()
        {
            var identity = await SignIn(Manager, ManagerPassword);
            var plans = new Lanrilor.Bcf.Navisworks.PlanPortalClient(_server.BaseUrl, "prj-horizon", "SYN");
            var plan = (await plans.ListAsync(identity)).Single();
            // Model (0, 0) sits at plan (0.1, 0.9), model (30, 0) at (0.8, 0.9) and model (0, 20)
            // at (0.1, 0.2).
            var anchors = new[] { new Lanrilor.Bcf.Navisworks.PlanVisualAnchor { x = 0, y = 0, u = 0.1, v = 0.9 }, new Lanrilor.Bcf.Navisworks.PlanVisualAnchor { x = 30, y = 0, u = 0.8, v = 0.9 }, new Lanrilor.Bcf.Navisworks.PlanVisualAnchor { x = 0, y = 20, u = 0.1, v = 0.2 } };

            var saved = await plans.SaveCalibrationAsync(identity, plan, anchors, 4.2);
            Assert.Equal(plan.calibrationRevision + 1, saved.calibrationRevision);
            // A second save from the same plan object carries the old revision and is refused with
            // a 409.
            var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => plans.SaveCalibrationAsync(identity, plan, anchors, 4.2));
            Assert.Contains("(409)", stale.Message);

            // The report client of the desktop panel picks the plan of the topics' level.
            var client = Activator.CreateInstance(Type.GetType("Lanrilor.Bcf.Desktop.LanrilorReportPlanClient, Lanrilor.Bcf.Desktop", true), _server.BaseUrl, "prj-horizon");
            var options = new LanrilorReportOptions();
            var topics = new List<BcfTopic> { new BcfTopic { Zone = "Niveau R+1" }, new BcfTopic { Zone = "RDC" } };
            // Invoke returns the Task unawaited, so it is cast to Task and awaited.
            await (Task)client.GetType().GetMethod("EnrichAsync").Invoke(client, new object[] { options, identity, topics, CancellationToken.None });
            // Only "Niveau R+1" has a plan on the portal, so the RDC topic adds no plan.
            var reported = options.Plans.Single();
            Assert.Equal(new[] { 30d, 0.8 }, new[] { reported.Anchors[1].X, reported.Anchors[1].U });
            // The report gets the same preview bytes that PreviewAsync returns for this plan.
            Assert.Equal(await plans.PreviewAsync(identity, plan.id), reported.PreviewPng);
        }
    }
}
