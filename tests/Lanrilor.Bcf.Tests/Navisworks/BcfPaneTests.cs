/*
 * UI tests that drive the BcfPane window through its real dialogs and controls, on one shared
 * WinForms message-loop thread. The constructor starts a portal server under a fresh temp root,
 * points the portal URL and Metronome CSV variables at it and at the copies beside the test
 * binaries, and opens a JSON document; Dispose reverses each of these steps. RunWindow posts an
 * async script to the UI thread and turns any exception from the loop into a test failure. Small
 * helpers find windows by title and controls by text, poll with Until, and click through the
 * message loop. PublishTopics seeds the SYN register, and StoredTopics reads back what the server
 * stored.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Navisworks;
using PortalStandIn;
using Xunit;

namespace Lanrilor.Bcf.Tests.Navisworks
{
    /// <summary>
    /// The BcfPane window run as a user runs it, under Xvfb on the Navisworks and portal stand-ins:
    /// opened by the dock pane's additional tools, signed in through its dialogs, then driven through
    /// its own buttons, lists and grid. An exception that reaches the window's message loop fails the test.
    /// </summary>
    [Collection("Portal")]
    public sealed class BcfPaneTests : IDisposable
    {
        /// <summary>
        /// Title of the main pane window, matched by Contains through Window and Await.
        /// </summary>
        const string Pane = "LANRILOR BCF — Navisworks";
        /// <summary>
        /// These names are matched by index with the values set in the constructor and with _saved,
        /// which Dispose restores.
        /// </summary>
        static readonly string[] Settings = { "LANRILOR_PORTAL_URL", "METRONOME_PROJECTS", "METRONOME_PACKAGES", "METRONOME_AREAS" };
        /// <summary>
        /// A new folder per test instance, so no portal state, document or output file carries over
        /// between tests.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "lanrilor-pane-" + Guid.NewGuid().ToString("N"));
        readonly string[] _saved = Settings.Select(Environment.GetEnvironmentVariable).ToArray();
        readonly PortalStandInServer _server;
        readonly string _document;

        public BcfPaneTests()
        {
            Directory.CreateDirectory(_root);
            // The server keeps its data under root/portal; StoredTopics reads state.json from that
            // folder.
            _server = Portal.PortalTests.StartStandIn(Path.Combine(_root, "portal"));
            string metronome = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "metronome");
            var values = new[] { _server.BaseUrl, Path.Combine(metronome, "Projects.csv"), Path.Combine(metronome, "Packages.csv"), Path.Combine(metronome, "Areas.csv") };
            for (int i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], values[i]);
            _document = Path.Combine(_root, "Tour A.nwd");
            // Application.Open reads this JSON: a title, millimetre units, a camera and one model
            // with one boxed item.
            File.WriteAllText(_document, @"{ ""title"": ""Tour A"", ""units"": ""Millimeters"",
  ""camera"": { ""position"": [15000, -18000, 12000], ""direction"": [-0.4, 1, -0.5], ""up"": [0, 0, 1], ""heightField"": 0.8 },
  ""models"": [ { ""fileName"": ""structure.nwc"", ""root"": { ""name"": ""Structure"", ""children"": [ { ""name"": ""Dalle"", ""box"": [0, 0, 3000, 12000, 8000, 3250] } ] } } ] }");
            Autodesk.Navisworks.Api.Application.Open(_document);
        }

        public void Dispose()
        {
            // Clears the active document and signs out, so no document or sign-in reaches the next
            // test. IOException during the deletes is ignored so that cleanup cannot fail a test
            // that passed.
            Autodesk.Navisworks.Api.Application.SetActiveDocument(null);
            new PortalAuthService(_server.BaseUrl).SignOut();
            _server.Stop();
            for (int i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], _saved[i]);
            // Deletes the repository folder that ResolveForDocument gives for this document under
            // the title Tour A.
            try { Directory.Delete(ProjectRepository.ResolveForDocument(_document, "Tour A"), true); } catch (IOException) { }
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        /// <summary>
        /// One UI thread for every window test, with its WinForms message loop: Mono marshals all
        /// WinForms posts through the first thread that used them, so that thread must outlive them.
        /// </summary>
        static readonly Lazy<SynchronizationContext> UiThread = new Lazy<SynchronizationContext>(() =>
        {
            // context is assigned on the new thread. Waiting on ready ensures the value returned
            // below is not still null.
            SynchronizationContext context = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                context = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(context);
                ready.Set();
                // Application.Run keeps this thread pumping messages for the rest of the process.
                // IsBackground lets the process exit without stopping the loop, and STA is the
                // apartment WinForms expects.
                System.Windows.Forms.Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return context;
        });

        /// <summary>
        /// Runs the script on the UI thread, as the host runs the pane; waits go through the message
        /// loop, so the script goes on inside the window's modal dialogs. The windows left open are
        /// closed at its end.
        /// </summary>
        static void RunWindow(Func<Task> script)
        {
            // Only the first exception is kept, whether it came from the message loop or from the
            // script's task.
            Exception failure = null;
            var done = new ManualResetEventSlim();
            ThreadExceptionEventHandler unhandled = (sender, e) => failure = failure ?? e.Exception;
            UiThread.Value.Post(state =>
            {
                // The handler is attached on the UI thread and removed in the continuation, so it
                // covers only the time this script runs.
                System.Windows.Forms.Application.ThreadException += unhandled;
                script().ContinueWith(task =>
                {
                    // task.Exception is an AggregateException; the first inner exception is the
                    // one the script threw.
                    if (task.IsFaulted) failure = failure ?? task.Exception.InnerException;
                    // ToList copies the list because closing a form changes OpenForms. Reverse
                    // closes the newest forms, such as dialogs, before the windows that opened
                    // them.
                    foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Reverse().ToList()) form.Close();
                    System.Windows.Forms.Application.ThreadException -= unhandled;
                    done.Set();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }, null);
            // Blocks the test thread for at most two minutes. The rethrow below keeps the original
            // stack trace.
            Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "The window script did not end.");
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        /// <summary>
        /// Depth-first walk that yields every descendant control of parent, not only its direct
        /// children.
        /// </summary>
        static IEnumerable<Control> All(Control parent) { foreach (Control child in parent.Controls) { yield return child; foreach (var inner in All(child)) yield return inner; } }

        /// <summary>
        /// Returns the most recently opened visible form whose title contains the text, or null
        /// when there is none.
        /// </summary>
        static Form Window(string title) { return System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Visible && form.Text.Contains(title)); }

        /// <summary>
        /// Joins the text of visible controls with the text of every ToolStrip item, visible or
        /// not. It is used for status checks and in timeout messages.
        /// </summary>
        static string Texts(Form form) { return string.Join(" ¦ ", All(form).Where(control => control.Visible).Select(control => control.Text).Concat(All(form).OfType<ToolStrip>().SelectMany(strip => strip.Items.Cast<ToolStripItem>()).Select(item => item.Text))); }

        static async Task Until(Func<bool> condition, string what)
        {
            // 400 polls of 50 ms, about 20 s. Each await returns control to the message loop, so
            // the window keeps working while the script waits.
            for (int i = 0; i < 400; i++) { if (condition()) return; await Task.Delay(50); }
            // The timeout message lists every open form with its texts, to show where the script
            // stopped.
            throw new TimeoutException(what + " — " + string.Join(" || ", System.Windows.Forms.Application.OpenForms.Cast<Form>().Select(form => form.Text + ": " + Texts(form))));
        }

        static async Task<Form> Await(string title) { await Until(() => Window(title) != null, "window " + title); return Window(title); }

        /// <summary>
        /// Matches a visible button whose trimmed text starts with the given text. For example,
        /// "Ouvrir la phase" would also match longer labels.
        /// </summary>
        static Button Button(Form form, string text) { return All(form).OfType<Button>().FirstOrDefault(button => button.Visible && button.Text.Trim().StartsWith(text)); }

        /// <summary>Clicks as the user does: the handler runs from the message loop, so a dialog it opens does not stop the script.</summary>
        static void Click(Form form, string text)
        {
            var button = Button(form, text);
            // A ToolStrip item must match the trimmed text exactly, and it is used only when no
            // button matched.
            var item = All(form).OfType<ToolStrip>().SelectMany(strip => strip.Items.Cast<ToolStripItem>()).FirstOrDefault(candidate => candidate.Text.Trim() == text);
            Assert.True(button?.Enabled ?? item.Enabled, text + " is disabled.");
            // BeginInvoke queues the click on the form's thread, so Click returns before the
            // handler runs.
            form.BeginInvoke(new Action(() => { if (button != null) button.PerformClick(); else item.PerformClick(); }));
        }

        /// <summary>
        /// Reads a private instance field of the pane by reflection, so the names passed in must
        /// match the pane's own field names.
        /// </summary>
        static T Field<T>(object owner, string name) { return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner); }

        /// <summary>Opens the window as the dock pane's tools button does, signs in and opens the SYN phase of Tour Horizon.</summary>
        static async Task<BcfPane> OpenPhase(string email, string password)
        {
            // Posted, as the tools button's click is: the window's first dialog opens from the loop.
            SynchronizationContext.Current.Post(state => new NavisworksDesktopHostAdapter().OpenAdditionalTools(), null);
            // The sign-in dialog is found by its title. Its first two visible text boxes are taken
            // as email and password, in that order.
            var login = await Await("CONNEXION");
            var boxes = All(login).OfType<TextBox>().Where(box => box.Visible).ToList();
            boxes[0].Text = email;
            boxes[1].Text = password;
            // The sign-in button is enabled only once the form is ready, and Click asserts that it
            // is enabled.
            await Until(() => Button(login, "Se connecter").Enabled, "sign-in form ready");
            Click(login, "Se connecter");
            var session = await Await("SESSION BCF");
            var project = All(session).OfType<ComboBox>().First(combo => combo.Visible);
            // The project list fills asynchronously, so the script waits until Tour Horizon is
            // listed before choosing it.
            await Until(() => project.Items.Cast<object>().Any(item => item.ToString().Contains("Tour Horizon")), "project Tour Horizon");
            project.SelectedItem = project.Items.Cast<object>().First(item => item.ToString().Contains("Tour Horizon"));
            await Until(() => Button(session, "Ouvrir la phase").Enabled, "phase list");
            Click(session, "Ouvrir la phase");
            var window = await Await(Pane);
            // Any one of these three status texts means the first pull from the portal has ended,
            // whether or not a central register existed.
            await Until(() => Texts(window).Contains("Session partagée à jour") || Texts(window).Contains("mis à jour depuis le portail") || Texts(window).Contains("Aucun registre central"), "first pull");
            return All(window).OfType<BcfPane>().Single();
        }

        /// <summary>Every text the pane's status line shows from now on.</summary>
        static List<string> Statuses(BcfPane pane)
        {
            var seen = new List<string>();
            var label = Field<ToolStripStatusLabel>(pane, "_statusLabel");
            // The handler stays attached to the label, so the list keeps growing with every status
            // shown while the script runs.
            label.TextChanged += (sender, e) => seen.Add(label.Text);
            return seen;
        }

        static void SelectRow(DataGridView grid, int row)
        {
            grid.ClearSelection();
            // The current cell is set to the first visible cell because DataGridView rejects a
            // hidden cell as current.
            grid.CurrentCell = grid.Rows[row].Cells.Cast<DataGridViewCell>().First(cell => cell.Visible);
            grid.Rows[row].Selected = true;
        }

        /// <summary>Publishes topics to the SYN register as the project manager's plug-in would.</summary>
        async Task PublishTopics(params BcfTopic[] topics)
        {
            var auth = new PortalAuthService(_server.BaseUrl);
            // Signs in only to obtain an identity that lists the project access, then signs out at
            // once; the identity object is still used below.
            var identity = await auth.SignInAsync("claire.martin@example.test", "Synthese-2041");
            auth.SignOut();
            var access = identity.Projects.Single(project => project.Id == "prj-horizon");
            // The store is created for phase SYN, matching the sync service below, so the topics
            // land in the register that OpenPhase opens.
            var store = new BcfProjectStore { Phase = "SYN" };
            store.Topics.AddRange(topics);
            var assets = Path.Combine(_root, "assets");
            Directory.CreateDirectory(assets);
            using (var sync = new PortalBcfSyncService(_server.BaseUrl) { Phase = "SYN" })
                await Portal.PortalTests.Publish(sync, identity, access, store, assets);
        }

        [Fact]
        public void APhaseOpensWhenTheCatalogueWritesTheProjectIdInAnotherCase()
        {
            string projects = Path.Combine(_root, "Projects.csv");
            // Copies the projects CSV with the project id lowercased and points the variable at
            // the copy. Dispose restores the original path, because _saved was read in the
            // constructor.
            File.WriteAllText(projects, File.ReadAllText(Environment.GetEnvironmentVariable("METRONOME_PROJECTS")).Replace("MTR-0417,", "mtr-0417,"));
            Environment.SetEnvironmentVariable("METRONOME_PROJECTS", projects);
            // The test passes if OpenPhase reaches the pane and its first pull despite the change
            // of case.
            RunWindow(() => OpenPhase("claire.martin@example.test", "Synthese-2041"));
        }

        [Fact]
        public void AfterACancelledSignInTheToolsButtonOpensNoSession()
        {
            RunWindow(async () =>
            {
                SynchronizationContext.Current.Post(state => new NavisworksDesktopHostAdapter().OpenAdditionalTools(), null);
                // Quitting the sign-in dialog must not go on to the session dialog.
                Click(await Await("CONNEXION"), "Quitter");
                await Until(() => Window("CONNEXION") == null, "sign-in closed");
                SynchronizationContext.Current.Post(state => new NavisworksDesktopHostAdapter().OpenAdditionalTools(), null);
                // Waits a fixed 1.5 s for the second tools click; the session window must still
                // not appear. Any window it did open is closed by RunWindow.
                await Task.Delay(1500);
                Assert.Null(Window("SESSION BCF"));
            });
        }

        [Fact]
        public async Task AfterAClickOnACommentAnotherTopicStillLoads()
        {
            await PublishTopics(new BcfTopic { Index = 1, Title = "Réservation gaine" }, new BcfTopic { Index = 2, Title = "Trémie dalle" });
            RunWindow(async () =>
            {
                var pane = await OpenPhase("claire.martin@example.test", "Synthese-2041");
                var window = pane.FindForm();
                var grid = Field<DataGridView>(pane, "_grid");
                var comments = Field<ListBox>(pane, "_comments");
                // Both published topics must be loaded from the portal before a row is selected.
                await Until(() => grid.Rows.Count == 2, "two topics");
                SelectRow(grid, 0);
                Field<TextBox>(pane, "_newComment").Text = "Gaine à décaler";
                Click(window, "Ajouter le commentaire");
                await Until(() => comments.Items.Count == 1, "comment listed");
                // At the window's size the list shows no row: Mono's list throws on this selection and keeps
                // it, scrolled past its last item, as after the user's selection in the issue.
                try { comments.SelectedIndex = 0; } catch (ArgumentOutOfRangeException) { }
                SelectRow(grid, 1);
                // The 200 ms pauses give the pane time to reload the comment list after the row
                // changes.
                await Task.Delay(200);
                // The other topic has no comments, so the list must be empty. Going back to the
                // first topic shows its single comment again.
                Assert.Empty(comments.Items);
                SelectRow(grid, 0);
                await Task.Delay(200);
                Assert.Single(comments.Items);
            });
        }

        /// <summary>The topics of the SYN register as the stand-in stored them.</summary>
        List<Dictionary<string, object>> StoredTopics()
        {
            // JavaScriptSerializer turns JSON objects into dictionaries and arrays into ArrayList.
            // Registers are keyed as "project|phase".
            var state = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(_root, "portal", "state.json")));
            return ((ArrayList)((Dictionary<string, object>)((Dictionary<string, object>)state["registers"])["prj-horizon|SYN"])["topics"]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public async Task ACompanyContributorProposesTheClosureOfATopic()
        {
            await PublishTopics(new BcfTopic { Index = 1, Title = "Réservation gaine" });
            RunWindow(async () =>
            {
                // Signs in as a company contributor rather than with the account used to publish.
                var pane = await OpenPhase("karim.benali@example.test", "Lot12-Courants");
                var window = pane.FindForm();
                var grid = Field<DataGridView>(pane, "_grid");
                await Until(() => grid.Rows.Count == 1, "topic listed");
                SelectRow(grid, 0);
                // Statuses is subscribed before the click so that the proposal message is not
                // missed.
                var statuses = Statuses(pane);
                Click(window, "Proposer la clôture");
                // The confirmation dialog has the same title as the button and is answered with
                // Yes.
                Click(await Await("Proposer la clôture"), "Yes");
                await Until(() => statuses.Any(text => text.StartsWith("Clôture proposée")), "proposal shown");
            });
            // Checked after the window has closed: the stored topic records the contributor's
            // display name as the one who proposed closure.
            Assert.Equal("Karim Benali", StoredTopics().Single()["resolutionProposedBy"]);
        }

        [Fact]
        public async Task TheMeetingReportEndsWithItsSuccessMessage()
        {
            await PublishTopics(new BcfTopic { Index = 1, Title = "Réservation gaine" });
            RunWindow(async () =>
            {
                var pane = await OpenPhase("claire.martin@example.test", "Synthese-2041");
                var window = pane.FindForm();
                var statuses = Statuses(pane);
                Click(window, "Compte rendu");
                // Compte rendu opens a dialog whose "Générer le dossier" button opens the save
                // dialog.
                Click(await Await("Générer le dossier"), "Générer le dossier");
                // Mono's save dialog: the path is typed in its file name box.
                var save = await Await("Enregistrer le dossier de reunion");
                // The save dialog's file name box is taken as the last visible combo box that can
                // be edited.
                All(save).OfType<ComboBox>().Last(box => box.Visible && box.DropDownStyle != ComboBoxStyle.DropDownList).Text = Path.Combine(_root, "CR.html");
                Click(save, "Save");
                Click(await Await("Dossier de reunion"), "OK");
                // The status must report one topic sent out, which matches the single published
                // topic.
                Assert.Contains(statuses, text => text.StartsWith("1 sujet(s) diffuses"));
            });
            // The register CSV and the BCF zip are written beside the chosen path, named from its
            // base name CR.
            Assert.True(File.Exists(Path.Combine(_root, "CR_REGISTRE.csv")) && File.Exists(Path.Combine(_root, "CR.bcfzip")));
        }

        [Fact]
        public async Task ViewsSharingOneImageKeepItThroughPullAndSync()
        {
            var assets = Path.Combine(_root, "assets");
            Directory.CreateDirectory(assets);
            // A 4×4 PNG saved in the assets folder that PublishTopics uploads from; both
            // viewpoints below name this one file.
            using (var image = new System.Drawing.Bitmap(4, 4)) image.Save(Path.Combine(assets, "vue.png"), System.Drawing.Imaging.ImageFormat.Png);
            await PublishTopics(new BcfTopic { Index = 1, Title = "Réservation gaine", Viewpoint = new BcfViewpoint { DisplayName = "Vue principale", SnapshotFile = "vue.png" },
                AdditionalViewpoints = { new BcfViewpoint { DisplayName = "Vue secondaire 1", SnapshotFile = "vue.png" } } });
            RunWindow(async () =>
            {
                var pane = await OpenPhase("claire.martin@example.test", "Synthese-2041");
                var topic = Field<BcfProjectStore>(pane, "_store").Topics.Single();
                // After the pull, every viewpoint of the topic still names the same snapshot file.
                Assert.All(new[] { topic.Viewpoint }.Concat(topic.AdditionalViewpoints), viewpoint => Assert.Equal(topic.Viewpoint.SnapshotFile, viewpoint.SnapshotFile));
                // That shared file must exist in the pane's repository, so the pull kept the
                // single image.
                Assert.True(File.Exists(Field<ProjectRepository>(pane, "_repository").GetSnapshotPath(topic.Viewpoint.SnapshotFile)));
                var statuses = Statuses(pane);
                Click(pane.FindForm(), "Synchroniser");
                await Until(() => statuses.Any(text => text.StartsWith("Session synchronisée")), "register published");
            });
            var stored = (ArrayList)StoredTopics().Single()["viewpoints"];
            // Each of the two stored viewpoints must carry a non-empty snapshot asset id after the
            // pane's own sync.
            Assert.Equal(2, stored.Cast<Dictionary<string, object>>().Select(viewpoint => viewpoint["snapshotAssetId"]).Where(id => !string.IsNullOrEmpty(id as string)).Count());
        }
    }
}
