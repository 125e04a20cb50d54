/*
 * Lets the user click a point in the Navisworks view, converts it to metres and reads stable
 * identifiers of the element under the cursor. It also calls a web portal to list, upload,
 * calibrate and download PDF floor plans and to build plan previews for reports. PlanPointTool
 * takes over the active tool, passes clicks to PlanPointPicker, and restores the previous tool
 * before it calls back. PlanPortalClient sends every portal call through Send with a bearer token
 * and a phase header, while the PDF itself moves through signed storage URLs. PlanReportBuilder
 * joins the plan list, the topics' levels and PDF rendering into report plans, and falls back to
 * the portal preview when rendering fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Application = Autodesk.Navisworks.Api.Application;
using View = Autodesk.Navisworks.Api.View;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    /// <summary>
    /// Stateless helpers: TryPick turns a screen click into a selection in metres, and
    /// TryEnrichElementIdentity later fills its identifier fields from the picked item's property
    /// tree.
    /// </summary>
    internal static class PlanPointPicker
    {
        /// <summary>
        /// Returns false with a null selection when no model is open, nothing is hit, or the
        /// converted point is not finite; on success the selection carries metre coordinates,
        /// source names and the hit ModelItem for later enrichment.
        /// </summary>
        public static bool TryPick(View view, Document document, int pixelX, int pixelY,
            out PlanPointSelection selection)
        {
            selection = null;
            if (view == null || document == null || document.IsClear) return false;
            var hit = view.PickItemFromPoint(pixelX, pixelY, 1,
                true, default(PickPrimitives));
            if (hit == null || hit.ModelItem == null) return false;

            var point = hit.Point;
            // Coordinates are converted from document units to metres, so a millimetre model gives
            // a factor of 0.001 and an X of 12500 becomes 12.5.
            var scale = UnitConversion.ScaleFactor(document.Units, Units.Meters);
            var x = point.X * scale;
            var y = point.Y * scale;
            var z = point.Z * scale;
            // Rejects NaN or infinite values so callers never receive an unusable position.
            if (!Finite(x) || !Finite(y) || !Finite(z)) return false;

            // An item without a model gives empty source fields instead of failing.
            var model = hit.ModelItem.HasModel ? hit.ModelItem.Model : null;
            var sourcePath = model?.SourceFileName ?? string.Empty;
            var currentPath = model?.FileName ?? string.Empty;
            // The source file name is preferred; the current file name is used only when the
            // source name is blank or whitespace.
            var fileName = string.IsNullOrWhiteSpace(sourcePath) ? currentPath : sourcePath;
            // SourceModel drops the extension while SourceFile keeps it, so "A.rvt" gives "A" and
            // "A.rvt"; an empty Guid is stored as an empty string, and any other Guid in the
            // 36-character hyphenated form.
            selection = new PlanPointSelection
            {
                X = x,
                Y = y,
                Z = z,
                SourceModel = string.IsNullOrWhiteSpace(fileName)
                    ? string.Empty
                    : Path.GetFileNameWithoutExtension(fileName),
                SourceFile = string.IsNullOrWhiteSpace(fileName)
                    ? string.Empty
                    : Path.GetFileName(fileName),
                SourceGuid = model == null || model.SourceGuid == Guid.Empty
                    ? string.Empty
                    : model.SourceGuid.ToString("D"),
                ElementName = hit.ModelItem.DisplayName ?? string.Empty,
                PickedItem = hit.ModelItem
            };
            return true;
        }

        /// <summary>
        /// Fills the IFC GUID, unique id, element id, category and path of a picked selection. It
        /// succeeds when at least one of the three identifiers is found; otherwise it sets a
        /// user-facing French message in error. Any exception while reading is turned into a false
        /// result carrying its message.
        /// </summary>
        internal static bool TryEnrichElementIdentity(PlanPointSelection selection, out string error)
        {
            error = string.Empty;
            if (selection?.PickedItem == null)
            {
                error = "Aucun élément physique n'a été détecté.";
                return false;
            }
            try
            {
                // lineage is the reverse of the order in which AncestorsAndSelf yields items;
                // physical flips it back, so properties are searched in AncestorsAndSelf order
                // while the display path uses the reversed order.
                var lineage = selection.PickedItem.AncestorsAndSelf.Cast<ModelItem>().Reverse().ToList();
                var physical = lineage.AsEnumerable().Reverse().ToList();
                var names = lineage.Select(item => item.DisplayName).Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
                // Each lookup takes the first property, across the items in order, whose
                // normalized key and trimmed value satisfy the predicate; a GUID must also pass
                // IsIfcGuid, so a hyphenated 36-character GUID is skipped.
                selection.ElementIfcGuid = FindProperty(physical, (key, value) =>
                    (key.Contains("ifcguid") || key.Contains("globalid") || key.EndsWith("guid")) && IsIfcGuid(value));
                selection.ElementUniqueId = FindProperty(physical, (key, value) =>
                    key.Contains("uniqueid") && !string.IsNullOrWhiteSpace(value));
                // Keys containing "unique" are excluded and the value must contain a digit, which
                // keeps unique-id properties and empty values out of ElementId.
                selection.ElementId = FindProperty(physical, (key, value) =>
                    key.Contains("elementid") && !key.Contains("unique") && value.Any(char.IsDigit));
                // Both the unaccented and the accented spelling are checked, because NormalizeKey
                // keeps accented letters.
                selection.ElementCategory = FindProperty(physical, (key, value) =>
                    (key.EndsWith("category") || key.Contains("categorie") || key.Contains("catégorie")) &&
                    !string.IsNullOrWhiteSpace(value));
                // Only the last eight names are joined: with 11 names, Skip(3) keeps names 4 to
                // 11.
                selection.ElementPath = string.Join(" / ", names.Skip(Math.Max(0, names.Count - 8)));
                // A category or path alone does not count as success.
                if (!string.IsNullOrWhiteSpace(selection.ElementIfcGuid) ||
                    !string.IsNullOrWhiteSpace(selection.ElementUniqueId) ||
                    !string.IsNullOrWhiteSpace(selection.ElementId)) return true;
                error = "Cet objet ne possède aucun identifiant Revit ou IFC stable. Cliquez un élément physique issu d'une maquette Revit.";
                return false;
            }
            catch (Exception ex)
            {
                error = "L'identité de cet élément n'a pas pu être lue : " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Coordinate-only variant for callers that need no identity; all three outputs stay NaN
        /// when the pick fails.
        /// </summary>
        public static bool TryPick(View view, Document document, int pixelX, int pixelY,
            out double xMeters, out double yMeters, out double zMeters)
        {
            xMeters = yMeters = zMeters = double.NaN;
            PlanPointSelection value;
            if (!TryPick(view, document, pixelX, pixelY, out value)) return false;
            xMeters = value.X;
            yMeters = value.Y;
            zMeters = value.Z;
            return true;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }

        /// <summary>
        /// Scans every property of every category of each item and returns the first matching
        /// trimmed display value, or an empty string. A property that throws while being read is
        /// skipped, so one bad value does not stop the search.
        /// </summary>
        private static string FindProperty(IEnumerable<ModelItem> items, Func<string, string, bool> match)
        {
            foreach (var item in items ?? Enumerable.Empty<ModelItem>())
            {
                foreach (PropertyCategory category in item.PropertyCategories)
                    foreach (DataProperty property in category.Properties)
                    {
                        try
                        {
                            // The key joins both names of the category and of the property before
                            // normalizing, so a category "Element" with a property "Id" gives
                            // "elementelementidid", which contains "elementid".
                            var key = NormalizeKey(category.Name + " " + category.DisplayName + " " + property.Name + " " + property.DisplayName);
                            var value = property.Value == null ? string.Empty : (property.Value.ToDisplayString() ?? string.Empty).Trim();
                            if (match(key, value)) return value;
                        }
                        catch { }
                    }
            }
            return string.Empty;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased with the invariant culture, so "Element ID"
        /// becomes "elementid" and "Catégorie" becomes "catégorie".
        /// </summary>
        private static string NormalizeKey(string value)
        {
            return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>
        /// Accepts exactly 22 characters made of letters, digits, '_' or '$', the length and
        /// alphabet of a compressed IFC GlobalId.
        /// </summary>
        private static bool IsIfcGuid(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length == 22 &&
                value.All(character => char.IsLetterOrDigit(character) || character == '_' || character == '$');
        }
    }

    /// <summary>
    /// Temporary custom tool: Begin records the active tool and installs this plugin, and a pick,
    /// an Escape or a document change ends the session through Restore, which puts the earlier tool
    /// back. Only one session runs at a time.
    /// </summary>
    [Plugin("LanrilorPlanPointTool", "TMPO",
        DisplayName = "LANRILOR - repérer un sujet sur plan")]
    public sealed class PlanPointTool : ToolPlugin
    {
        /// <summary>
        /// A non-null _document marks an active session; every handler does nothing while it is
        /// null.
        /// </summary>
        private Document _document;
        /// <summary>
        /// The tool, and for custom tools the plugin, that were active before Begin; Restore
        /// reinstalls them.
        /// </summary>
        private Tool _previousTool;
        private ToolPlugin _previousPlugin;
        private Action<PlanPointSelection> _picked;
        private Action _cancelled;

        /// <summary>
        /// Wraps the coordinate callback into a selection callback; the null check runs here
        /// because the lambda would otherwise fail only at pick time.
        /// </summary>
        internal void Begin(Document document, Action<double, double, double> picked, Action cancelled)
        {
            if (picked == null) throw new ArgumentNullException("picked");
            Begin(document, selection => picked(selection.X, selection.Y, selection.Z), cancelled);
        }

        /// <summary>
        /// Throws when a session is already running, no model is open, or the current custom tool
        /// cannot be loaded or is this plugin itself, because Restore would then have no earlier
        /// tool to return to.
        /// </summary>
        internal void Begin(Document document, Action<PlanPointSelection> picked, Action cancelled)
        {
            if (_document != null) throw new InvalidOperationException("Un repérage est déjà en cours.");
            if (document == null || document.IsClear) throw new InvalidOperationException("Ouvrez une maquette.");
            if (picked == null) throw new ArgumentNullException("picked");
            var currentTool = document.Tool.Value;
            ToolPlugin currentPlugin = null;
            if (currentTool == Tool.CustomToolPlugin)
            {
                currentPlugin = (Application.Plugins.FindPlugin(document.Tool.CustomToolPluginId) as ToolPluginRecord)?.LoadPlugin();
                if (currentPlugin == null || currentPlugin == this)
                    throw new InvalidOperationException("Terminez l'outil personnalisé actuel avant le repérage.");
            }
            // State is stored before the tool switch; if SetCustomToolPlugin throws, Clear undoes
            // it so that the next Begin is not blocked by a stale session.
            _document = document;
            _previousTool = currentTool;
            _previousPlugin = currentPlugin;
            _picked = picked;
            _cancelled = cancelled;
            try { document.Tool.SetCustomToolPlugin(this); }
            catch { Clear(); throw; }
        }

        /// <summary>
        /// Returning true consumes the click. A change of active document or a closed model cancels
        /// the session; a miss keeps the tool active so the user can click again.
        /// </summary>
        public override bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double time)
        {
            if (_document == null) return false;
            if (Application.ActiveDocument != _document || _document.IsClear) { Cancel(); return true; }
            // Only button 1 is handled; other buttons pass through to Navisworks.
            if (button != 1) return false;
            try
            {
                PlanPointSelection selection;
                if (!PlanPointPicker.TryPick(view, _document, x, y, out selection))
                    return true;
                // The picked item becomes the current selection so the user sees which element was
                // used.
                var selected = new Autodesk.Navisworks.Api.ModelItemCollection { selection.PickedItem };
                _document.CurrentSelection.CopyFrom(selected);
                // The callback is copied first because Restore clears _picked; the earlier tool is
                // already back when the callback runs.
                var callback = _picked;
                Restore();
                callback(selection);
            }
            catch (Exception ex)
            {
                // Any failure still restores the earlier tool and only shows a warning, so an
                // exception does not leave the view in picking mode.
                Restore();
                MessageBox.Show(
                    "Le repérage n'a pas pu être enregistré. Navisworks peut continuer à fonctionner." +
                    "\n\n" + ex.Message,
                    "LANRILOR - repérage sur plan",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            return true;
        }

        public override Autodesk.Navisworks.Api.Cursor GetCursor(View view, KeyModifiers modifiers)
        {
            return Autodesk.Navisworks.Api.Cursor.Target;
        }

        public override bool KeyDown(View view, KeyModifiers modifiers, ushort key, double time)
        {
            // Only Escape during a session is handled; it cancels the session and consumes the
            // key.
            if (_document == null || key != (ushort)Keys.Escape) return false;
            Cancel();
            return true;
        }

        /// <summary>
        /// Ends a session without a pick and calls the cancel callback, if any, after the tool has
        /// been restored; outside a session it does nothing.
        /// </summary>
        internal void Cancel()
        {
            if (_document == null) return;
            var callback = _cancelled;
            Restore();
            if (callback != null) callback();
        }

        /// <summary>
        /// Reads the saved state and clears it, then reinstalls the earlier tool only if the same
        /// document is still active and open and this plugin is still its custom tool, so a tool
        /// the user has chosen since then is not overwritten.
        /// </summary>
        private void Restore()
        {
            var document = _document;
            var tool = _previousTool;
            var plugin = _previousPlugin;
            Clear();
            if (Application.ActiveDocument != document || document.IsClear ||
                document.Tool.CustomToolPluginId != "LanrilorPlanPointTool.TMPO") return;
            // A custom plugin is reinstalled as a plugin; a built-in tool is restored by value.
            if (plugin != null) document.Tool.SetCustomToolPlugin(plugin);
            else document.Tool.Value = tool;
        }

        private void Clear()
        {
            _document = null;
            _previousPlugin = null;
            _picked = null;
            _cancelled = null;
        }
    }

    /// <summary>
    /// Calls one project's floor-plan endpoint on the portal; each instance fixes the base URL and
    /// the phase header for all of its calls.
    /// </summary>
    internal sealed class PlanPortalClient
    {
        /// <summary>
        /// 50 MiB, or 52,428,800 bytes, the cap for uploaded and downloaded PDFs.
        /// </summary>
        internal const long MaxPdfBytes = 50L * 1024L * 1024L;
        /// <summary>
        /// 4 MiB, or 4,194,304 bytes, the limit for both the multipart completion body and the JSON
        /// the serializer will read.
        /// </summary>
        private const int MaxCompletionBytes = 4 * 1024 * 1024;
        private readonly string _base;
        private readonly string _phase;
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = MaxCompletionBytes };

        internal PlanPortalClient(string portalUrl, string projectId, string phase = "SYN")
        {
            // The phase is checked by BcfPhases.Require before any request; projectId is
            // URL-escaped, and a portal URL with or without a trailing slash gives the same base.
            _phase = BcfPhases.Require(phase);
            _base = portalUrl.TrimEnd('/') + "/api/plugin/v1/projects/" + Uri.EscapeDataString(projectId) + "/floor-plans";
        }

        internal async Task<PlanPortalRecord[]> ListAsync(PortalIdentity identity)
        {
            var bytes = await Send(identity, "GET", "", null, null);
            return ParsePlans(Encoding.UTF8.GetString(bytes));
        }

        /// <summary>
        /// Throws when the response has no plans array; an empty array is returned as it is.
        /// </summary>
        internal PlanPortalRecord[] ParsePlans(string json)
        {
            var envelope = _json.Deserialize<Envelope>(json);
            if (envelope == null || envelope.plans == null)
                throw new InvalidOperationException("Réponse des plans incomplète. Actualisez pour vérifier leur disponibilité.");
            return envelope.plans;
        }

        /// <summary>
        /// Works in two steps: the portal returns a signed URL in its envelope, then DownloadSigned
        /// fetches the PDF from storage with its host and size checks.
        /// </summary>
        internal async Task<byte[]> PdfAsync(PortalIdentity identity, string id)
        {
            var envelope = _json.Deserialize<Envelope>(Encoding.UTF8.GetString(
                await Send(identity, "GET", "?id=" + Uri.EscapeDataString(id) + "&asset=pdf-url", null, null)));
            if (string.IsNullOrWhiteSpace(envelope == null ? null : envelope.url))
                throw new InvalidOperationException("Le stockage n'a pas délivré le PDF du plan.");
            return await DownloadSigned(envelope.url);
        }

        internal async Task<byte[]> PreviewAsync(PortalIdentity identity, string id)
        {
            // Returns the raw bytes of the portal's preview asset, within Send's 20 MiB cap.
            return await Send(identity, "GET", "?id=" + Uri.EscapeDataString(id) + "&asset=preview", null, null);
        }

        /// <summary>
        /// PATCHes the anchors and level elevation together with the plan id and its
        /// calibrationRevision, and returns the plan from the response envelope, which is null if
        /// the response has none.
        /// </summary>
        internal async Task<PlanPortalRecord> SaveCalibrationAsync(
            PortalIdentity identity, PlanPortalRecord plan, PlanVisualAnchor[] anchors, double levelElevation)
        {
            var bytes = Encoding.UTF8.GetBytes(_json.Serialize(new
            {
                id = plan.id,
                revision = plan.calibrationRevision,
                anchors = anchors,
                levelElevation = levelElevation
            }));
            return _json.Deserialize<Envelope>(Encoding.UTF8.GetString(
                await Send(identity, "PATCH", "", bytes, "application/json"))).plan;
        }

        /// <summary>
        /// Uploads in three steps: the SHA-256 and size are sent to prepare; the PDF goes straight
        /// to a signed storage URL unless the portal reports it as already uploaded; a multipart
        /// complete request then registers level, reference, index, page, hash, size, storage path
        /// and PNG preview.
        /// </summary>
        internal async Task<PlanPortalRecord> UploadAsync(PortalIdentity identity, string level, string reference,
            string index, int page, string pdfPath, Bitmap preview, Action<string> progress = null)
        {
            var info = new FileInfo(pdfPath);
            // The size is checked before hashing, so a 60 MB file fails without being read.
            if (info.Length > MaxPdfBytes) throw new InvalidOperationException("PDF : 50 Mo maximum pour cet envoi.");
            if (progress != null) progress("Préparation sécurisée du transfert…");
            string sha;
            using (var file = File.OpenRead(pdfPath))
            using (var sha256 = SHA256.Create())
                sha = BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
            var prepareBody = Encoding.UTF8.GetBytes(_json.Serialize(new { sha256 = sha, byteLength = info.Length }));
            var prepared = _json.Deserialize<Envelope>(Encoding.UTF8.GetString(await Send(
                identity, "POST", "?action=prepare", prepareBody, "application/json")));
            if (prepared == null || prepared.upload == null || string.IsNullOrWhiteSpace(prepared.upload.pdfPath))
                throw new InvalidOperationException("Le stockage n'a pas préparé le dépôt du plan.");
            // When the portal reports the file as already uploaded, the PUT is skipped and only
            // complete runs.
            if (!prepared.upload.alreadyUploaded)
            {
                if (progress != null) progress("Transfert du PDF vers LANRILOR…");
                await UploadSigned(pdfPath, prepared.upload.signedUploadUrl);
            }
            if (progress != null) progress("Enregistrement de l'aperçu et du niveau…");
            // The boundary is new for every request and is repeated in the Content-Type header of
            // the complete call.
            var boundary = "LanrilorPlan" + Guid.NewGuid().ToString("N");
            byte[] body;
            using (var memory = new MemoryStream())
            {
                Text(memory, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"level\"\r\n\r\n" + level + "\r\n");
                Text(memory, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"reference\"\r\n\r\n" + reference + "\r\n");
                Text(memory, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"index\"\r\n\r\n" + index + "\r\n");
                // Numbers are written with the invariant culture, so page and size never carry
                // locale separators.
                Text(memory, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"page\"\r\n\r\n" + page.ToString(CultureInfo.InvariantCulture) + "\r\n");
                Text(memory, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"sha256\"\r\n\r\n" + sha + "\r\n");
                Text(memory, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"byteLength\"\r\n\r\n" + info.Length.ToString(CultureInfo.InvariantCulture) + "\r\n");
                Text(memory, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"pdfPath\"\r\n\r\n" + prepared.upload.pdfPath + "\r\n");
                using (var png = new MemoryStream())
                {
                    preview.Save(png, ImageFormat.Png);
                    Chunk(memory, "preview", "image/png", png.ToArray(), boundary);
                }
                Text(memory, "--" + boundary + "--\r\n");
                body = memory.ToArray();
            }
            // The whole multipart body, not just the PNG, must fit in 4 MiB; the PDF is not part
            // of this body.
            if (body.Length > MaxCompletionBytes)
                throw new InvalidOperationException("L'aperçu du plan dépasse 4 Mo. Simplifiez uniquement la page d'aperçu, le PDF original peut peser jusqu'à 50 Mo.");
            return _json.Deserialize<Envelope>(Encoding.UTF8.GetString(
                await Send(identity, "POST", "?action=complete", body, "multipart/form-data; boundary=" + boundary))).plan;
        }

        /// <summary>
        /// Streams the file by PUT to a signed URL in 1 MiB chunks without holding it in memory;
        /// only an absolute HTTPS URL whose host ends with the expected storage suffix is accepted.
        /// </summary>
        private static async Task UploadSigned(string path, string signedUploadUrl)
        {
            Uri target;
            if (!Uri.TryCreate(signedUploadUrl, UriKind.Absolute, out target) ||
                target.Scheme != Uri.UriSchemeHttps ||
                !target.Host.EndsWith(".supabase.co", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("L'adresse de dépôt sécurisé du plan est invalide.");
            var info = new FileInfo(path);
            var request = (HttpWebRequest)WebRequest.Create(target);
            request.Method = "PUT";
            request.ContentType = "application/pdf";
            // ContentLength must be set because write buffering is off; the 600,000 ms timeouts
            // give large files ten minutes.
            request.ContentLength = info.Length;
            request.AllowWriteStreamBuffering = false;
            request.Timeout = 600000;
            request.ReadWriteTimeout = 600000;
            request.Headers["x-upsert"] = "false";
            try
            {
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576,
                    FileOptions.Asynchronous | FileOptions.SequentialScan))
                using (var output = await request.GetRequestStreamAsync())
                {
                    var buffer = new byte[1048576];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        await output.WriteAsync(buffer, 0, read);
                }
                // A 2xx status is required; web errors are rewrapped in a generic French message
                // with the original as inner exception.
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                    if ((int)response.StatusCode < 200 || (int)response.StatusCode >= 300)
                        throw new InvalidOperationException("Le stockage n'a pas confirmé le plan.");
            }
            catch (WebException error)
            {
                throw new InvalidOperationException("Le transfert direct du plan vers le stockage a échoué.", error);
            }
        }

        /// <summary>
        /// Uses the same URL checks as UploadSigned; the body is read in 1 MiB chunks, and reading
        /// stops with an error once the total would exceed 50 MiB, for example 50 MiB already read
        /// plus one more chunk.
        /// </summary>
        private static async Task<byte[]> DownloadSigned(string signedUrl)
        {
            Uri source;
            if (!Uri.TryCreate(signedUrl, UriKind.Absolute, out source) ||
                source.Scheme != Uri.UriSchemeHttps ||
                !source.Host.EndsWith(".supabase.co", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("L'adresse de téléchargement sécurisé du plan est invalide.");
            var request = (HttpWebRequest)WebRequest.Create(source);
            request.Method = "GET";
            request.Timeout = 600000;
            request.ReadWriteTimeout = 600000;
            try
            {
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                using (var input = response.GetResponseStream())
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[1048576];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + read > MaxPdfBytes) throw new InvalidOperationException("Le PDF du plan dépasse 50 Mo.");
                        output.Write(buffer, 0, read);
                    }
                    return output.ToArray();
                }
            }
            catch (WebException error)
            {
                throw new InvalidOperationException("Le téléchargement sécurisé du plan a échoué.", error);
            }
        }

        /// <summary>
        /// Shared path for portal calls: it requires a token, sends it as a bearer header together
        /// with the phase, writes the optional body, and reads at most 20 MiB of response within
        /// 30-second timeouts.
        /// </summary>
        private async Task<byte[]> Send(PortalIdentity identity, string method, string query, byte[] bytes, string contentType)
        {
            if (identity == null || string.IsNullOrWhiteSpace(identity.Token))
                throw new InvalidOperationException("Reconnectez votre compte LANRILOR.");
            var request = (HttpWebRequest)WebRequest.Create(_base + query);
            request.Method = method;
            request.Timeout = 30000;
            request.ReadWriteTimeout = 30000;
            // With automatic redirects off, a 3xx response is returned instead of followed, and
            // the status check below turns it into an error.
            request.AllowAutoRedirect = false;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + identity.Token;
            request.Headers["X-Lanrilor-BCF-Phase"] = _phase;
            if (bytes != null)
            {
                request.ContentType = contentType;
                request.ContentLength = bytes.Length;
                using (var stream = await request.GetRequestStreamAsync()) await stream.WriteAsync(bytes, 0, bytes.Length);
            }
            try
            {
                using (var response = (HttpWebResponse)await request.GetResponseAsync())
                {
                    if ((int)response.StatusCode >= 300) throw new InvalidOperationException("Redirection serveur refusée. Vérifiez la connexion LANRILOR.");
                    using (var stream = response.GetResponseStream())
                    using (var memory = new MemoryStream())
                    {
                        var buffer = new byte[65536];
                        int read;
                        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            // 20 MiB is 20,971,520 bytes; the check runs before each write.
                            if (memory.Length + read > 20L * 1024L * 1024L) throw new InvalidOperationException("Réponse serveur trop volumineuse.");
                            memory.Write(buffer, 0, read);
                        }
                        return memory.ToArray();
                    }
                }
            }
            catch (WebException error)
            {
                // Error statuses arrive as WebException: no response means the server could not be
                // reached, 404 is reported as a server that needs an update, and any other code is
                // shown with its number.
                using (var response = error.Response as HttpWebResponse)
                {
                    if (response == null) throw new InvalidOperationException("Serveur LANRILOR injoignable.", error);
                    throw new InvalidOperationException(response.StatusCode == HttpStatusCode.NotFound
                        ? "Le serveur doit être mis à jour pour les plans depuis Navisworks."
                        : "Opération non confirmée par LANRILOR (" + (int)response.StatusCode + "). Votre PDF est conservé.", error);
                }
            }
        }

        private static void Text(MemoryStream memory, string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            memory.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes one file part as headers, raw bytes, then CRLF; the filename is "plan.pdf" for a
        /// part named "pdf" and "plan.png" otherwise.
        /// </summary>
        private static void Chunk(MemoryStream memory, string name, string type, byte[] bytes, string boundary)
        {
            Text(memory, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name +
                "\"; filename=\"plan." + (name == "pdf" ? "pdf" : "png") +
                "\"\r\nContent-Type: " + type + "\r\n\r\n");
            memory.Write(bytes, 0, bytes.Length);
            Text(memory, "\r\n");
        }

        /// <summary>
        /// Property names are lowercase to match the JSON keys; one type serves every response, and
        /// each call reads only the field it expects.
        /// </summary>
        private sealed class Envelope
        {
            public PlanPortalRecord[] plans { get; set; }
            public PlanPortalRecord plan { get; set; }
            public UploadIntent upload { get; set; }
            public string url { get; set; }
        }

        /// <summary>
        /// Result of the prepare step: whether storage already holds the file, its storage path,
        /// and the signed URL for the PUT.
        /// </summary>
        private sealed class UploadIntent
        {
            public bool alreadyUploaded { get; set; }
            public string pdfPath { get; set; }
            public string signedUploadUrl { get; set; }
        }
    }

    internal static class PlanReportBuilder
    {
        /// <summary>
        /// Keeps only portal plans whose level matches a topic's level, then renders the stored PDF
        /// page as a PNG. If that fails, it uses the portal preview and records a note in Error; if
        /// that also fails, the plan is still returned with an error and no image. Plans are
        /// processed one after another.
        /// </summary>
        internal static async Task<IList<LanrilorReportPlan>> LoadAsync(
            PlanPortalClient client, PortalIdentity identity, IList<BcfTopic> topics)
        {
            // LevelKey is applied on both sides, so topic levels and plan levels are compared by
            // the same key.
            var levels = new HashSet<string>(topics.Select(t => LanrilorReportPlans.LevelKey(LanrilorReportPlans.TopicLevel(t))));
            var result = new List<LanrilorReportPlan>();
            foreach (var record in await client.ListAsync(identity))
            {
                if (!levels.Contains(LanrilorReportPlans.LevelKey(record.level))) continue;
                // Missing anchors become an empty array; each anchor's x, y, u and v are copied
                // one to one.
                var plan = new LanrilorReportPlan
                {
                    Level = record.level,
                    Reference = record.reference,
                    Index = record.index,
                    Page = record.page,
                    Anchors = (record.anchors ?? new PlanVisualAnchor[0])
                        .Select(a => new LanrilorReportPlanAnchor { X = a.x, Y = a.y, U = a.u, V = a.v }).ToArray()
                };
                try
                {
                    // The PDF is downloaded first, then its page is rendered at the record's page
                    // number.
                    using (var rendered = await PlanPdfRenderer.RenderBytesAsync(await client.PdfAsync(identity, record.id), record.page))
                    using (var png = new MemoryStream())
                    {
                        rendered.Save(png, ImageFormat.Png);
                        plan.PreviewPng = png.ToArray();
                    }
                }
                catch (Exception)
                {
                    try { plan.PreviewPng = await client.PreviewAsync(identity, record.id); plan.Error = "Rendu PDF haute définition indisponible : aperçu de secours utilisé."; }
                    catch (Exception) { plan.Error = "Aperçu du plan indisponible. Relancez le rapport après vérification de la connexion."; }
                }
                result.Add(plan);
            }
            return result;
        }

    }
}
