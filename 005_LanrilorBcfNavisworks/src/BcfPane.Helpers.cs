/*
 * Supplies the shared helpers, small state-holding classes and event handlers behind the review
 * pane: the identity and sync-status display, error reporting, per-project edit rights and the
 * floor-plan placement flow. Each nested class captures the pane and a few values so that its
 * methods can serve as event handlers, predicates or async callbacks. PlanPlacementContext takes a
 * snapshot of the store, Navisworks document, project access and account email, and later steps
 * compare the live pane against that snapshot, aborting or discarding results if anything changed.
 * Placement runs in order: pick a level point with the tool plugin, show the overlay, and when
 * anchors arrive publish the page, drawing definition, calibration and fidelity review.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.DocumentParts;
using Autodesk.Navisworks.Api.Plugins;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;
using Color = System.Drawing.Color;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed partial class BcfPane : UserControl
    {
        private static readonly Color LanrilorInk = Color.FromArgb(13, 50, 55);
        private static readonly Color LanrilorInkSoft = Color.FromArgb(31, 75, 81);
        /// <summary>
        /// LanrilorOrange marks the working state of the sync indicator below.
        /// </summary>
        private static readonly Color LanrilorOrange = Color.FromArgb(245, 158, 31);
        private static readonly Color LanrilorCanvas = Color.FromArgb(244, 247, 247);
        private static readonly Color LanrilorLine = Color.FromArgb(218, 226, 227);
        private static readonly Color LanrilorMuted = Color.FromArgb(92, 111, 114);

        /// <summary>
        /// Holds one comment notification from the portal; CommentId is the key that
        /// CommentAlertFilter and CommentAlertExclusion compare on.
        /// </summary>
        private sealed class PortalCommentAlert
        {
            public string CommentId { get; set; }
            public string TopicId { get; set; }
            public int TopicNumber { get; set; }
            public string Author { get; set; }
            public string Body { get; set; }
            public string TopicTitle { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// List entry that pairs a viewpoint with whether it is the primary one; ToString supplies
        /// the displayed text, with a primary or secondary prefix and a fallback name when
        /// DisplayName is blank.
        /// </summary>
        private sealed class ViewpointOption
        {
            public ViewpointOption(BcfViewpoint viewpoint, bool primary)
            {
                Viewpoint = viewpoint;
                Primary = primary;
            }

            public BcfViewpoint Viewpoint { get; }
            public bool Primary { get; }
            public override string ToString() { return (Primary ? "Principale — " : "Secondaire — ") + (string.IsNullOrWhiteSpace(Viewpoint.DisplayName) ? "Vue BCF" : Viewpoint.DisplayName); }
        }

        /// <summary>
        /// Value and label pair for choice lists: the control displays Label through ToString while
        /// code reads Value.
        /// </summary>
        private sealed class OptionItem
        {
            public OptionItem(string value, string label)
            {
                Value = value;
                Label = label;
            }

            public string Value { get; }
            public string Label { get; }
            public override string ToString() { return Label; }
        }

        /// <summary>
        /// Refreshes the author caption and the user tooltip; it must be called again whenever
        /// CurrentAuthor or _portalIdentity changes, because nothing here updates them
        /// automatically. With no identity, the tooltip asks for a login instead of showing an
        /// email.
        /// </summary>
        private void UpdateIdentityLabels()
        {
            _commentAuthorLabel.Text = "NOUVEAU COMMENTAIRE — auteur : " + CurrentAuthor;
            _tooltips.SetToolTip(_currentUser, _portalIdentity == null ? "Connexion au portail NORVEL requise." : "Profil NORVEL authentifié : " + _portalIdentity.Email + ". Ce compte signe les sujets, modifications et commentaires.");
        }

        /// <summary>
        /// Substitutes a fixed placeholder for null, empty or whitespace-only names, so captions
        /// never show a blank author.
        /// </summary>
        private static string SafeAuthor(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "auteur inconnu" : value;
        }

        private void SetStatus(string text) { _statusLabel.Text = text; }

        /// <summary>
        /// Sets the rhythm line and the status label together from one state: colour, step size,
        /// text, tooltip and whether the label acts as a link. Only Error turns the label into a
        /// link, so the click is offered just when reconnection is needed; any unlisted state falls
        /// to the waiting appearance.
        /// </summary>
        private void SetSyncState(SyncVisualState state)
        {
            // Starts the animation timer on first use and leaves it running; nothing here stops
            // it.
            if (!_syncRhythmTimer.Enabled) _syncRhythmTimer.Start();
            switch (state)
            {
                case SyncVisualState.Working:
                    _syncTimeLabel.IsLink = false;
                    _syncTimeLabel.ToolTipText = "Synchronisation du registre central en cours";
                    _syncRhythm.LineColor = LanrilorOrange;
                    _syncRhythm.StepSize = 5;
                    _syncTimeLabel.ForeColor = LanrilorOrange;
                    _syncTimeLabel.Text = "Synchronisation…";
                    // Steps the line once immediately, so the working state shows motion without
                    // waiting for the first timer tick.
                    AdvanceSyncRhythm();
                    break;
                case SyncVisualState.Ready:
                    _syncTimeLabel.IsLink = false;
                    _syncTimeLabel.ToolTipText = "La session BCF partagée est synchronisée";
                    _syncRhythm.LineColor = Color.FromArgb(46, 132, 103);
                    _syncRhythm.StepSize = 2;
                    _syncTimeLabel.ForeColor = Color.FromArgb(46, 132, 103);
                    // Uses local time with hours and minutes only, for example "À jour · 14:05".
                    _syncTimeLabel.Text = "À jour · " + DateTime.Now.ToString("HH:mm");
                    break;
                case SyncVisualState.Error:
                case SyncVisualState.Reconnect:
                    _syncTimeLabel.IsLink = true;
                    _syncTimeLabel.ToolTipText = "Cliquez pour reconnecter votre compte NORVEL";
                    _syncRhythm.LineColor = Color.FromArgb(181, 64, 64);
                    _syncRhythm.StepSize = 1;
                    _syncTimeLabel.ForeColor = Color.FromArgb(181, 64, 64);
                    _syncTimeLabel.Text = "À reconnecter";
                    break;
                default:
                    _syncTimeLabel.IsLink = false;
                    _syncTimeLabel.ToolTipText = "Synchronisation en attente";
                    _syncRhythm.LineColor = Color.FromArgb(132, 143, 145);
                    _syncRhythm.StepSize = 1;
                    _syncTimeLabel.ForeColor = Color.FromArgb(132, 143, 145);
                    _syncTimeLabel.Text = "En attente";
                    break;
            }
        }

        private void AdvanceSyncRhythm()
        {
            _syncRhythm.Advance();
        }

        /// <summary>
        /// Replaces every character the file system forbids in names with an underscore and keeps
        /// the length unchanged; a null input becomes the default project name. For example,
        /// "A/B:C" becomes "A_B_C" on Windows.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string((value ?? "Projet").Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Reports a failure in three places: the status bar, the plugin log, and a modal dialog
        /// that also shows the log path so the user can find the diagnostic. The dialog blocks
        /// until it is dismissed.
        /// </summary>
        private void ShowError(string title, Exception ex)
        {
            SetStatus(title + " : " + ex.Message);
            PluginLog.Write(title, ex);
            MessageBox.Show(ex.Message + Environment.NewLine + Environment.NewLine + "Diagnostic : " + PluginLog.Path, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// True only when the user is signed in and the identity lists an access entry for this
        /// project id, compared without case, that has topic-edit rights; a null Projects list
        /// gives false through the null-coalescing.
        /// </summary>
        private bool CanCurrentUserManageProject(string projectId)
        {
            // Read once into a local, so both checks see the same identity.
            var id = _portalIdentity;
            return id != null && (id.Projects?.Any(access =>
                string.Equals(access.MetronomeId, projectId, StringComparison.OrdinalIgnoreCase) &&
                access.CanEditTopics) ?? false);
        }

        /// <summary>
        /// Compares against the open store's project id; gives false when no store is open.
        /// </summary>
        private bool IsCurrentPortalProject(PortalProjectAccess project)
        {
            return _store != null &&
                string.Equals(project.MetronomeId, _store.GlideProjectId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Carries the references that the editor event handlers need, so the handlers can be wired
        /// as instance methods.
        /// </summary>
        private sealed class EditorBindings
        {
            public SplitContainer editorSplit;
            public BcfPane pane;
            public ToolStripItem editComment;
            public ToolStripItem deleteComment;

            internal void OnEditorSplitResize(object sender, EventArgs e) { SetSplitterDistanceSafely(editorSplit, 900, 660, 460); }
            /// <summary>
            /// Edit and delete are enabled only for a selected comment written by the signed-in
            /// user, and only while the current project grants comment rights; a missing access
            /// counts as no right.
            /// </summary>
            internal void OnCommentMenuOpening(object sender, CancelEventArgs e) { bool can = pane._comments.SelectedItem is BcfComment comment && BcfCommentFiles.IsOwn(comment, pane._portalIdentity) && (pane.CurrentPortalAccess?.CanCommentTopics ?? false); editComment.Enabled = can; deleteComment.Enabled = can; }
            /// <summary>
            /// A right-click first selects the item under the cursor, so the context menu acts on
            /// that comment; a click on empty space (index -1) keeps the existing selection.
            /// </summary>
            internal void OnCommentsMouseDown(object sender, MouseEventArgs e) { if (e.Button == MouseButtons.Right) { int index = pane._comments.IndexFromPoint(e.Location); if (index >= 0) pane._comments.SelectedIndex = index; } }
            internal void OnNextReview(object sender, EventArgs e) { pane.MoveReview(1); }
            internal void OnPreviousReview(object sender, EventArgs e) { pane.MoveReview(-1); }
            internal void OnSaveTopic(object sender, EventArgs e) { pane.SaveCurrentTopic(true); }
        }

        /// <summary>
        /// Predicate object for the same test as CanCurrentUserManageProject, usable with Any or
        /// Where over access lists.
        /// </summary>
        private sealed class ProjectAccessFilter
        {
            public string projectId;
            internal bool CanEdit(PortalProjectAccess access) { return string.Equals(access.MetronomeId, projectId, StringComparison.OrdinalIgnoreCase) && access.CanEditTopics; }
        }
        private sealed class CommentAlertFilter
        {
            public HashSet<string> seen;
            public string currentAuthor;
            public Func<PortalCommentAlert, bool> newAlertFilter;

            /// <summary>
            /// An alert is new when its id has not been seen yet and its author differs from the
            /// current one, ignoring case under the current culture, so users are not alerted to
            /// their own comments.
            /// </summary>
            internal bool IsNewAlert(PortalCommentAlert alert)
            {
                return !seen.Contains(alert.CommentId) && !string.Equals(alert.Author, currentAuthor, StringComparison.CurrentCultureIgnoreCase);
            }
        }
        private sealed class CommentAlertExclusion
        {
            public PortalCommentAlert alert;

            /// <summary>
            /// Keeps every alert whose id differs from the captured one, ignoring case; filtering a
            /// list with it removes that alert, including any duplicates.
            /// </summary>
            internal bool IsOther(PortalCommentAlert existing)
            {
                return !string.Equals(existing.CommentId, alert.CommentId, StringComparison.OrdinalIgnoreCase);
            }
        }
        private sealed class ThirdPartyWindowCleanup
        {
            public BcfPane pane; public string tempRoot; public LanrilorThirdPartyBcfWindow window;
            /// <summary>
            /// Clears the pane's references only if they still point to this window, so a newer
            /// window opened in the meantime stays attached; the temp folder captured for this
            /// window is cleaned either way.
            /// </summary>
            internal void OnWindowClosed(object sender, EventArgs e) { if (ReferenceEquals(pane._thirdPartyBcfWindow, window)) { pane._thirdPartyBcfWindow = null; pane._thirdPartyTempRoot = string.Empty; } CleanupThirdPartyTemp(tempRoot); }
        }
        private sealed class PlanPlacementContext
        {
            public BcfPane pane; public BcfProjectStore capturedStore; public Document document; public PortalProjectAccess access; public string accountEmail; public PlanPortalClient client;

            /// <summary>
            /// Checks the snapshot both before and after refreshing the identity, because the await
            /// lets the user switch project, model or account; any mismatch throws with a message
            /// asking to reopen the plans menu.
            /// </summary>
            internal async Task<PortalIdentity> RefreshIdentityAsync()
            {
                if (!ReferenceEquals(pane._store, capturedStore) || !ReferenceEquals(pane._navisworks.Document, document)) throw new InvalidOperationException("L'affaire ou la maquette a changé. Rouvrez le menu Plans.");
                await pane.EnsureFreshPortalIdentityAsync();
                if (!ReferenceEquals(pane._store, capturedStore) || !ReferenceEquals(pane._navisworks.Document, document) || pane.CurrentPortalAccess?.Id != access.Id || !string.Equals(pane._portalIdentity?.Email, accountEmail, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("L'affaire ou le compte a changé. Rouvrez le menu Plans.");
                return pane._portalIdentity;
            }
            /// <summary>
            /// Checks the session and refuses to start while an overlay already exists. It then
            /// loads the point-picking tool plugin, hides the plan manager and owner window, and
            /// lets the tool report a clicked point. The restore action shows both windows again
            /// unless the pane is disposed or the plans are closing.
            /// </summary>
            internal void PlacePlan(PlanPortalRecord plan, Bitmap bitmap)
            {
                if (!ReferenceEquals(pane._store, capturedStore) || !ReferenceEquals(pane._navisworks.Document, document)) throw new InvalidOperationException("L'affaire ou la maquette a changé.");
                if (pane._planOverlay != null) throw new InvalidOperationException("Terminez le calage actuel.");
                // Copies the bitmap, so the overlay works on its own image rather than the
                // caller's.
                var image = new Bitmap(bitmap); var owner = pane.FindForm(); var manager = pane._planManager;
                // Looks up the tool plugin by its id and loads it; a missing record or a wrong
                // type leaves null.
                pane._planPointTool = Autodesk.Navisworks.Api.Application.Plugins.FindPlugin("LanrilorPlanPointTool.TMPO") is ToolPluginRecord tool ? tool.LoadPlugin() as PlanPointTool : null;
                // The copy is released before throwing because nothing else will own it.
                if (pane._planPointTool == null) { image.Dispose(); throw new InvalidOperationException("Outil de repérage indisponible."); }
                MessageBox.Show(manager, "Préparez une vue/coupe lisible du niveau " + plan.level + ".\n\nAprès OK, cliquez un point du sol de ce niveau dans Navisworks pour définir son altitude. Aucun sujet BCF n'est créé. Échap annule.", "NORVEL — Définir le niveau du plan", MessageBoxButtons.OK, MessageBoxIcon.Information);
                manager.Hide(); owner?.Hide(); pane.SetStatus("Cliquez un point du niveau " + plan.level + " dans la maquette. Échap pour annuler.");
                Action restore = () => { if (!pane.IsDisposed && !pane._closingPlans) { owner?.Show(); if (!manager.IsDisposed) manager.Show(); } };
                // The first callback receives the picked point's coordinates; the second runs on
                // cancel (Escape) and shows the windows again.
                try { pane._planPointTool.Begin(document, (x, y, z) =>
                {
                    try
                    {
                        if (!ReferenceEquals(pane._store, capturedStore) || !ReferenceEquals(pane._navisworks.Document, document)) throw new InvalidOperationException("Session changée : calage annulé.");
                        pane._planOverlay = new PlanOverlaySession(document, image, x, y, z, plan.level, plan, anchors =>
                        {
                            // The picked point's height is the level elevation saved with the
                            // anchors.
                            pane.SaveCurrentPlanCalibrationAsync(capturedStore, document, access, accountEmail, client, plan, manager, anchors, z);
                        }, () => { pane._planOverlay = null; restore(); });
                        // The close callback passed above clears the overlay reference, which
                        // allows a new placement, and shows the windows again.
                        pane._planOverlay.Show();
                    }
                    catch (Exception ex) { pane._planOverlay?.Dispose(); pane._planOverlay = null; restore(); manager.Message(ex.Message); }
                    finally { image.Dispose(); }
                }, () => { image.Dispose(); restore(); });
                } catch { image.Dispose(); restore(); throw; }
            }
            /// <summary>
            /// Applies a fetched catalog only if the pane, project, model and account still match
            /// the snapshot, so results from an outdated request are dropped. On a match, it
            /// increments the catalog version, clears the refreshing flag, stamps the UTC time,
            /// rebuilds the location catalog, re-enables the refresh button and redraws the
            /// indicators.
            /// </summary>
            internal void ApplyPlans(PlanPortalRecord[] plans) { if (!pane.IsDisposed && !pane._closingPlans && ReferenceEquals(pane._store, capturedStore) && pane.CurrentPortalAccess?.Id == access.Id && ReferenceEquals(pane._navisworks.Document, document) && string.Equals(pane._portalIdentity?.Email, accountEmail, StringComparison.OrdinalIgnoreCase)) { pane._planCatalogVersion++; pane._planCatalogRefreshing = false; pane._planCatalogProjectId = access.Id; pane._planCatalogUpdatedAt = DateTime.UtcNow; pane._planLocationCatalog = PlanLocationCatalog.FromPlans(plans); pane._refreshPlanLocationsButton.Enabled = true; pane.RefreshPlanIndicators(); } }
        }
    }
}
