/*
 * Turns the active Navisworks document's camera, section state, selection and a rendered image
 * into a BcfViewpoint, and applies such viewpoints back to the view. Capture reads the current
 * viewpoint, converts the camera and clipping planes to SI units through MetersPerDocumentUnit,
 * and writes a 1280×720 PNG through the repository's snapshot path. Restoring tries three camera
 * sources in turn: the stored native camera string, then a saved Navisworks viewpoint by GUID,
 * then the standard BCF camera. Clipping planes are applied after the camera. Public entry points
 * other than Restore throw when no document is open. The class also lists loaded models and saved
 * views and brings the host window to the front.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ApplicationParts;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    /// <summary>
    /// Holds no state of its own: every member reads the host's active document again, so results
    /// follow whichever document is active at call time.
    /// </summary>
    internal sealed class NavisworksBridge
    {
        /// <summary>
        /// The three user32 imports are used only by FocusMainWindow.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr hWnd, int command);

        [DllImport("user32.dll", EntryPoint = "IsIconic")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>
        /// Read from the host on every access, so a document opened or closed between calls is seen
        /// at once.
        /// </summary>
        public Autodesk.Navisworks.Api.Document Document => Autodesk.Navisworks.Api.Application.ActiveDocument;
        /// <summary>
        /// A document that exists but is clear counts as no document; EnsureDocument relies on this
        /// check.
        /// </summary>
        public bool HasDocument => Document != null && !Document.IsClear;

        public string DocumentPath => HasDocument ? Document.FileName : string.Empty;
        /// <summary>
        /// Without a document the path is empty and the title falls back to a fixed display label.
        /// </summary>
        public string DocumentTitle => HasDocument ? Document.Title : "Projet Navisworks";

        /// <summary>
        /// The steps run in order: camera and planes are read from one viewpoint copy, the
        /// selection is turned into references, and then the image is rendered and saved. The
        /// returned viewpoint names its snapshot by file name only, and the full path is returned
        /// beside it. An empty savedViewpointGuid is stored as an empty string, which later makes
        /// TryApplySavedViewpoint return false.
        /// </summary>
        public CaptureResult CaptureCurrent(ProjectRepository repository, string savedViewpointGuid = null)
        {
            EnsureDocument();
            var captureStopwatch = Stopwatch.StartNew();
            // CreateCopy yields a disposable snapshot of the camera, so later view changes do not
            // alter what is read here; the using block releases it.
            using (var viewpoint = Document.CurrentViewpoint.CreateCopy())
            {
                // Only directly selected items are inspected (includeDescendants false), so
                // selecting a parent does not walk its subtree. CameraJson and ClippingPlanesJson
                // keep the host's own strings for lossless restore, and Camera holds the SI
                // conversion for other tools.
                var bcfViewpoint = new BcfViewpoint
                {
                    Guid = Guid.NewGuid().ToString("D"),
                    CameraJson = viewpoint.GetCamera(),
                    ClippingPlanesJson = Document.ActiveView.GetClippingPlanes() ?? string.Empty,
                    NavisworksSavedViewpointGuid = savedViewpointGuid ?? string.Empty,
                    Camera = ToBcfCamera(viewpoint),
                    ComponentReferences = ExtractComponentReferences(Document.CurrentSelection.SelectedItems, includeDescendants: false)
                };
                // Keeps only values shaped like IFC GUIDs, without duplicates and ignoring case;
                // references that carry only an InstanceGuid do not appear in this list.
                bcfViewpoint.ComponentGuids = bcfViewpoint.ComponentReferences
                    .Select(reference => reference.IfcGuid)
                    .Where(IsIfcGuid)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Derived from the raw string stored just above, so the standard planes always
                // describe the same section as ClippingPlanesJson.
                bcfViewpoint.ClippingPlanes = ParseStandardClippingPlanes(bcfViewpoint.ClippingPlanesJson);
                // The snapshot file is named after the new viewpoint GUID, so each capture gets
                // its own file and never overwrites another viewpoint's image.
                var fileName = bcfViewpoint.Guid + ".png";
                var snapshotPath = repository.GetSnapshotPath(fileName);
                // The bitmap is disposed right after saving. SaveSnapshot rejects a null image and
                // an empty target path.
                using (var bitmap = Document.ActiveView.GenerateImage(ImageGenerationStyle.PixelColor, 1280, 720, true))
                {
                    SaveSnapshot(bitmap, snapshotPath);
                }
                bcfViewpoint.SnapshotFile = fileName;
                captureStopwatch.Stop();
                PluginLog.Write(
                    "Capture Navisworks terminée en " + captureStopwatch.ElapsedMilliseconds.ToString() +
                    " ms avec " + bcfViewpoint.ComponentReferences.Count.ToString() +
                    " référence(s) sélectionnée(s), sans parcours global de la fédération.");
                return new CaptureResult { Viewpoint = bcfViewpoint, SnapshotPath = snapshotPath };
            }
        }

        /// <summary>
        /// Writes the image first to a local temporary PNG, checks that it is non-empty, then moves
        /// it into place through a temporary file in the destination folder. The target is
        /// therefore replaced only by a complete copy. Both temporary files are removed whether the
        /// transfer succeeds or throws.
        /// </summary>
        private static void SaveSnapshot(Bitmap bitmap, string target)
        {
            if (bitmap == null)
            {
                throw new InvalidOperationException("Navisworks n'a pas produit d'image pour la vue courante.");
            }
            if (string.IsNullOrWhiteSpace(target))
            {
                throw new InvalidOperationException("Le chemin de la capture BCF est vide.");
            }

            // GetDirectoryName gives null or empty for a bare root or a file name with no folder;
            // such targets are rejected because the destination-side temporary file must sit
            // beside the target.
            var destinationDirectory = Path.GetDirectoryName(target);
            if (string.IsNullOrWhiteSpace(destinationDirectory))
            {
                throw new InvalidOperationException("Le dossier de la capture BCF est invalide.");
            }

            // Random names keep concurrent captures from colliding on the temporary files.
            var localTemporaryPath = Path.Combine(
                Path.GetTempPath(),
                "lanrilor-bcf-" + Guid.NewGuid().ToString("N") + ".png");
            var destinationTemporaryPath = Path.Combine(
                destinationDirectory,
                ".tmp-" + Guid.NewGuid().ToString("N") + ".png");

            try
            {
                // The image is redrawn unscaled onto a new 32-bit ARGB bitmap and that copy is
                // saved, so the PNG is written from a bitmap created here in a fixed pixel format.
                using (var copy = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb))
                {
                    using (var graphics = Graphics.FromImage(copy))
                    {
                        graphics.DrawImageUnscaled(bitmap, 0, 0);
                        copy.Save(localTemporaryPath, ImageFormat.Png);
                    }
                }

                // A missing or zero-length file stops the process before anything in the
                // destination folder is touched.
                var generated = new FileInfo(localTemporaryPath);
                if (!generated.Exists || generated.Length == 0)
                {
                    throw new IOException("La capture Navisworks générée est vide.");
                }

                TransferSnapshot(localTemporaryPath, destinationTemporaryPath, target, destinationDirectory);
            }
            finally
            {
                // By now the destination temporary file normally no longer exists because it was
                // moved; TryDelete ignores missing files, so both calls are harmless on success.
                TryDelete(localTemporaryPath);
                TryDelete(destinationTemporaryPath);
            }
        }

        /// <summary>
        /// Makes up to three attempts, and only DirectoryNotFoundException is retried; any other IO
        /// or access error propagates at once. Each attempt recreates the folder, copies to the
        /// temporary name, deletes any existing target and moves the temporary file over it,
        /// because File.Move on this framework fails if the target exists.
        /// </summary>
        private static void TransferSnapshot(
            string source,
            string temporaryTarget,
            string target,
            string destinationDirectory)
        {
            Exception lastError = null;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Directory.CreateDirectory(destinationDirectory);
                    File.Copy(source, temporaryTarget, overwrite: true);
                    if (File.Exists(target))
                    {
                        File.Delete(target);
                    }
                    File.Move(temporaryTarget, target);
                    return;
                }
                catch (DirectoryNotFoundException error)
                {
                    lastError = error;
                    // Removes a partial copy so the next attempt starts from a clean temporary
                    // name.
                    TryDelete(temporaryTarget);
                    if (attempt + 1 < 3)
                    {
                        // Waits are 120 ms after the first failure and 240 ms after the second; no
                        // wait follows the third, which falls through to the IOException below
                        // with the last error as its inner exception.
                        System.Threading.Thread.Sleep(120 * (attempt + 1));
                    }
                }
            }

            throw new IOException(
                "Le dossier de captures de la session BCF est momentanément inaccessible. " +
                "Vérifiez l'accès réseau puis réessayez.",
                lastError);
        }

        /// <summary>
        /// Best-effort cleanup: whitespace paths and missing files are skipped and every exception
        /// is swallowed, so cleanup in a finally block can never hide the original error.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds one entry per loaded model and then filters, de-duplicates and sorts them. The
        /// listing never throws because of file-system problems, since the timestamp lookup ignores
        /// IO and access errors.
        /// </summary>
        public IList<LanrilorModelReference> GetModelReferences()
        {
            EnsureDocument();
            var references = new List<LanrilorModelReference>();
            foreach (Model model in Document.Models)
            {
                string sourceFile = model.FileName ?? string.Empty;
                string nativeFile = model.SourceFileName ?? string.Empty;
                // Prefers the native source file (for example the authoring-tool file behind a
                // cache) over the loaded file, so name, format and date describe the original
                // model when it is known.
                string identityPath = !string.IsNullOrWhiteSpace(nativeFile) ? nativeFile : sourceFile;
                string lastModified = string.Empty;
                try
                {
                    if (!string.IsNullOrWhiteSpace(identityPath) && File.Exists(identityPath))
                    {
                        DateTime value = File.GetLastWriteTime(identityPath);
                        // Local write time formatted day first; an unreachable or missing file
                        // leaves the value empty rather than failing the whole list.
                        lastModified = value.ToString("dd/MM/yyyy HH:mm");
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                // Name and Format both come from identityPath; "C:\m\Tower.rvt" gives Name "Tower"
                // and Format "RVT", while an empty path gives empty strings for both.
                references.Add(new LanrilorModelReference
                {
                    Name = Path.GetFileNameWithoutExtension(identityPath),
                    SourceFile = sourceFile,
                    NativeFile = nativeFile,
                    Creator = model.Creator ?? string.Empty,
                    Format = Path.GetExtension(identityPath).TrimStart('.').ToUpperInvariant(),
                    LastModified = lastModified
                });
            }

            // Entries with neither a name nor a loaded file are dropped. Entries whose loaded and
            // native paths match ignoring case collapse to the first one seen, and the result is
            // sorted by name using the current culture.
            return references
                .Where(item => !string.IsNullOrWhiteSpace(item.Name) || !string.IsNullOrWhiteSpace(item.SourceFile))
                .GroupBy(item => item.SourceFile + "|" + item.NativeFile, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns every saved viewpoint in the document's folder tree in tree order, each with its
        /// folder path.
        /// </summary>
        public IList<SavedViewpointInfo> GetSavedViewpoints()
        {
            EnsureDocument();
            var result = new List<SavedViewpointInfo>();
            WalkSavedItems(Document.SavedViewpoints.Value, string.Empty, result);
            return result;
        }

        /// <summary>
        /// Makes the saved view current, waits for the host to settle, then captures normally,
        /// storing the saved viewpoint's GUID so that Apply can later find the same saved view.
        /// </summary>
        public CaptureResult CaptureSavedViewpoint(ProjectRepository repository, SavedViewpointInfo info)
        {
            if (info?.Viewpoint == null)
            {
                throw new ArgumentNullException(nameof(info));
            }
            EnsureDocument();
            // Setting CurrentSavedViewpoint makes the host apply the saved view, including its
            // section state; the capture must wait for that to show in the active view.
            Document.SavedViewpoints.CurrentSavedViewpoint = info.Viewpoint;
            WaitForSavedViewpointState();
            return CaptureCurrent(repository, info.Viewpoint.Guid.ToString("D"));
        }

        // Wait until Navisworks has finished propagating the saved viewpoint. Waiting for several
        // identical samples avoids capturing an intermediate state.
        private void WaitForSavedViewpointState()
        {
            // The wait is bounded at 2 s, so a view that never settles is captured in whatever
            // state it has reached.
            var stopwatch = Stopwatch.StartNew();
            string previousState = null;
            var stableSamples = 0;
            while (stopwatch.ElapsedMilliseconds < 2000)
            {
                // DoEvents lets the host process pending messages from the UI thread; without it
                // the view state would not advance while this loop runs.
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(50);
                var currentState = Document?.ActiveView?.GetClippingPlanes() ?? string.Empty;
                // Samples taken before 300 ms never count. Four consecutive equal samples after
                // that end the wait: with a state that is already steady, the count reaches 4 at
                // about 500 ms. Any change resets the count to zero.
                if (stopwatch.ElapsedMilliseconds >= 300 && string.Equals(currentState, previousState, StringComparison.Ordinal))
                {
                    stableSamples++;
                }
                else
                {
                    stableSamples = 0;
                }
                previousState = currentState;
                if (stableSamples >= 4)
                {
                    break;
                }
            }
            // A redraw is requested even when the 2 s limit ends the loop.
            RequestRedraw();
        }

        /// <summary>
        /// Public restore that moves camera and section only; it passes false, so hidden state,
        /// selection and colours in the document are not changed.
        /// </summary>
        public void Apply(BcfViewpoint source)
        {
            Apply(source, applyComponentState: false);
        }

        /// <summary>
        /// Used for viewpoints from other BCF tools: the user's hidden overrides are reset to the
        /// model state before the camera and planes are applied. Snapshot-only viewpoints are
        /// refused before the document check, so nothing is reset for them.
        /// </summary>
        public void ApplyThirdPartyPreview(BcfViewpoint source)
        {
            if (source?.SnapshotOnly == true)
            {
                throw new InvalidOperationException("Cette vue documentaire est une illustration sans caméra. Consultez son image dans LANRILOR.");
            }

            EnsureDocument();
            // A BCF issued by Revit or Solibri describes component visibility relative to the IFC
            // model state. Reset the current user's local hidden overrides before applying it.
            Document.Models.ResetAllHiddenToModelState();
            Apply(source, applyComponentState: false);
        }

        /// <summary>
        /// Tries three camera sources and stops at the first that works; each path ends in
        /// FinishApply and a duration log. An error from the native camera is kept only so it can
        /// become the inner exception if the BCF camera is also unusable.
        /// </summary>
        private void Apply(BcfViewpoint source, bool applyComponentState)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (source.SnapshotOnly)
            {
                throw new InvalidOperationException("Cette vue documentaire est une illustration sans caméra. Consultez son image dans LANRILOR.");
            }
            EnsureDocument();

            var navigationStopwatch = Stopwatch.StartNew();
            PluginLog.Write(
                "Navigation BCF démarrée : caméra et coupes prioritaires; " +
                "état global des composants " +
                (applyComponentState ? "activé." : "différé pour préserver la fluidité."));
            Exception nativeCameraError = null;
            // Prefer Navisworks's own camera when it was stored with the viewpoint.
            if (!string.IsNullOrWhiteSpace(source.CameraJson))
            {
                try
                {
                    // The stored string is applied to a copy and then copied into the current
                    // viewpoint, so a SetCamera failure throws before the live view is touched.
                    using (var viewpoint = Document.CurrentViewpoint.CreateCopy())
                    {
                        viewpoint.SetCamera(source.CameraJson);
                        Document.CurrentViewpoint.CopyFrom(viewpoint);
                    }
                    FinishApply(source, applyComponentState);
                    LogNavigationDuration(navigationStopwatch, "caméra native");
                    return;
                }
                catch (Exception error)
                {
                    nativeCameraError = error;
                    PluginLog.Write("La caméra native Navisworks n'a pas pu être restaurée. Tentative via la caméra BCF.", error);
                }
            }

            // Second source: a saved Navisworks view with the stored GUID. An empty, malformed or
            // unknown GUID returns false and falls through to the BCF camera.
            if (TryApplySavedViewpoint(source.NavisworksSavedViewpointGuid))
            {
                FinishApply(source, applyComponentState);
                LogNavigationDuration(navigationStopwatch, "point de vue Navisworks historique");
                return;
            }

            // Last source: the standard BCF camera, which must have finite values and
            // non-parallel, non-zero direction and up vectors.
            var camera = source.Camera;
            if (!IsUsableCamera(camera))
            {
                const string missingCameraMessage =
                    "Le point de vue ne contient pas de caméra exploitable. " +
                    "Utilisez « Actualiser capture/vue » pour l'enregistrer à nouveau.";
                if (nativeCameraError != null)
                {
                    throw new InvalidOperationException(missingCameraMessage, nativeCameraError);
                }
                throw new InvalidOperationException(missingCameraMessage);
            }

            // BCF stores SI units; Navisworks uses document units.
            var metersPerUnit = 1.0 / MetersPerDocumentUnit(Document.Units);
            // metersPerUnit holds the reciprocal, document units per meter: a camera at 5 m in a
            // millimetre document is placed at 5000.
            using (var viewpoint = Document.CurrentViewpoint.CreateCopy())
            {
                viewpoint.Position = new Point3D(
                    camera.ViewPointX * metersPerUnit,
                    camera.ViewPointY * metersPerUnit,
                    camera.ViewPointZ * metersPerUnit);
                // UnitVector3D takes the stored components as they are; IsUsableCamera has only
                // ensured they are finite, non-zero and not parallel.
                viewpoint.AlignDirection(new UnitVector3D(camera.DirectionX, camera.DirectionY, camera.DirectionZ));
                viewpoint.AlignUp(new UnitVector3D(camera.UpX, camera.UpY, camera.UpZ));
                // In orthographic mode HeightField is the view height in document units, floored
                // at 0.001 so a zero or negative scale still gives a valid view.
                if (camera.IsOrthographic)
                {
                    viewpoint.Projection = ViewpointProjection.Orthographic;
                    viewpoint.HeightField = Math.Max(camera.ViewToWorldScale * metersPerUnit, 0.001);
                }
                else
                {
                    viewpoint.Projection = ViewpointProjection.Perspective;
                    // Any field of view outside the open range 0–180 degrees falls back to 45; the
                    // value is then converted to radians, for example 60° becomes about 1.047.
                    var degrees = camera.FieldOfViewDegrees > 0 && camera.FieldOfViewDegrees < 180 ? camera.FieldOfViewDegrees : 45.0;
                    viewpoint.HeightField = degrees * Math.PI / 180.0;
                }
                Document.CurrentViewpoint.CopyFrom(viewpoint);
            }
            FinishApply(source, applyComponentState);
            LogNavigationDuration(navigationStopwatch, "caméra BCF");
        }

        // The camera is set first; clipping planes and the optional component state follow.
        private void FinishApply(BcfViewpoint source, bool applyComponentState)
        {
            // Planes are applied after the camera is in place; component state runs only when
            // requested; the redraw then shows the whole change at once.
            ApplyClippingPlanes(source);
            if (applyComponentState)
            {
                ApplyComponentState(source);
            }
            RequestRedraw();
        }

        /// <summary>
        /// Stops the shared stopwatch and logs which camera source succeeded together with the
        /// elapsed milliseconds.
        /// </summary>
        private static void LogNavigationDuration(Stopwatch stopwatch, string path)
        {
            stopwatch.Stop();
            PluginLog.Write(
                "Navigation BCF via " + path + " : " +
                stopwatch.ElapsedMilliseconds.ToString() + " ms.");
        }

        /// <summary>
        /// Never throws: a missing view returns silently and every failure is only logged, so a
        /// section that cannot be restored does not cancel the camera move.
        /// </summary>
        private void ApplyClippingPlanes(BcfViewpoint source)
        {
            var view = Document?.ActiveView;
            if (view == null)
            {
                return;
            }

            // BCF 3 stores only standard clipping planes. Preserve the native ClipPlaneSet format
            // whenever possible; otherwise convert standard planes back to it, because setting a
            // declared set off disables Navisworks's cut even when its plane list is not empty.
            string clippingState;
            // A stored string that mentions ClipPlaneSet is reused as it is; otherwise the
            // standard planes are rebuilt into that format, which yields an empty string when
            // there are none.
            if (!string.IsNullOrWhiteSpace(source?.ClippingPlanesJson) &&
                source.ClippingPlanesJson.IndexOf("ClipPlaneSet", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                clippingState = source.ClippingPlanesJson;
            }
            else
            {
                clippingState = BuildNativeClippingPlanes(source?.ClippingPlanes);
            }

            // The enable decision rests only on whether the chosen string contains an enabled
            // flag; an empty string is treated as no section.
            var shouldEnable = HasEnabledClipping(clippingState);

            // A BCF without cutting planes disables any cut left active by the previous point
            // of view; otherwise Navisworks keeps applying the old section.
            var disableState = "{\"Type\":\"ClipPlaneSet\",\"Version\":1,\"Planes\":[],\"Enabled\":false}";
            var desiredState = shouldEnable ? clippingState : disableState;
            try
            {
                // Compares with the live state first, so the host is not called when nothing needs
                // to change.
                var current = view.GetClippingPlanes() ?? string.Empty;
                var currentEnabled = HasEnabledClipping(current);
                // When neither the wanted nor the current state has a cut, even a differing
                // disabled state is left as it is.
                if (!shouldEnable && !currentEnabled)
                {
                    return;
                }
                // Strings that differ only in whitespace or letter case count as equal, so a state
                // already applied is not set again.
                if (string.Equals(CompactJson(current), CompactJson(desiredState), StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // If the host rejects the chosen state, the planes rebuilt from the standard list
                // are tried once; a fallback with no enabled plane is not sent at all.
                if (!view.TrySetClippingPlanes(desiredState))
                {
                    var fallback = BuildNativeClippingPlanes(source?.ClippingPlanes);
                    if (!HasEnabledClipping(fallback) || !view.TrySetClippingPlanes(fallback))
                    {
                        PluginLog.Write("Les plans de coupe du point de vue n'ont pas pu être restaurés.");
                    }
                }
            }
            catch (Exception error)
            {
                PluginLog.Write("Les plans de coupe du point de vue n'ont pas pu être restaurés.", error);
            }
        }

        /// <summary>
        /// True when the whitespace-free JSON contains an Enabled true flag anywhere, at set level
        /// or on any single plane; null or blank input is false.
        /// </summary>
        private static bool HasEnabledClipping(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            var compact = CompactJson(json);
            return compact.IndexOf("\"Enabled\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Removes every whitespace character, including any inside string values; used only to
        /// compare and search, never to store.
        /// </summary>
        private static string CompactJson(string json)
        {
            return string.IsNullOrWhiteSpace(json)
                ? string.Empty
                : new string(json.Where(character => !char.IsWhiteSpace(character)).ToArray());
        }

        /// <summary>
        /// Hides or shows, selects and colours model items that match the viewpoint's references.
        /// The whole federation is walked only when the viewpoint carries visibility or colouring
        /// data; otherwise the method returns after at most a log line.
        /// </summary>
        private void ApplyComponentState(BcfViewpoint source)
        {
            if (source == null)
            {
                return;
            }

            var selectionReferences = MergeSelectionReferences(source);
            var visibilityExceptions = source.VisibilityExceptions ?? new List<BcfComponentReference>();
            var coloring = source.Coloring ?? new List<BcfColoringGroup>();
            // Component state exists when there is an explicit visibility flag, a usable
            // visibility exception, or a colouring group with at least one usable component;
            // selection alone does not count.
            var hasComponentState = source.HasVisibilityState ||
                                    visibilityExceptions.Any(IsUsableReference) ||
                                    coloring.Any(group => group != null &&
                                                          (group.Components ?? new List<BcfComponentReference>()).Any(IsUsableReference));
            if (!hasComponentState)
            {
                // A camera is not a component state: keep the current visibility untouched
                // instead of walking the whole federation.
                if (selectionReferences.Any(IsUsableReference))
                {
                    PluginLog.Write(
                        "Navigation BCF fluide : " + selectionReferences.Count().ToString() +
                        " référence(s) de sélection conservée(s) sans parcours global de la fédération.");
                }
                return;
            }
            // Gathers every reference from selection, exceptions and colouring into one list, used
            // only to build the lookup key sets below.
            var references = selectionReferences
                .Concat(visibilityExceptions)
                .Concat(coloring.Where(group => group != null)
                                .SelectMany(group => group.Components ?? new List<BcfComponentReference>()))
                .Where(IsUsableReference)
                .ToList();
            if (!source.HasVisibilityState && references.Count == 0)
            {
                return;
            }
            // Two key sets, IFC GUIDs and native instance ids, both ignoring case; while walking
            // the tree, only items whose own identifiers are in these sets are indexed.
            var wantedIfc = new HashSet<string>(
                references.Select(reference => reference.IfcGuid).Where(IsIfcGuid),
                StringComparer.OrdinalIgnoreCase);
            var wantedNative = new HashSet<string>(
                references.Select(reference => reference.AuthoringToolId).Where(value => !string.IsNullOrWhiteSpace(value)),
                StringComparer.OrdinalIgnoreCase);

            // all collects every item in the model tree, because applying a default visibility
            // needs the full set.
            var all = new ModelItemCollection();
            var ifcIndex = new Dictionary<string, ModelItemCollection>(StringComparer.OrdinalIgnoreCase);
            var nativeIndex = new Dictionary<string, ModelItemCollection>(StringComparer.OrdinalIgnoreCase);
            // One pass over every item reads its properties through GetComponentReference; this is
            // the expensive step the early return avoids.
            foreach (var item in EnumerateModelItems(Document.Models.RootItems))
            {
                all.Add(item);
                var reference = GetComponentReference(item);
                if (reference == null)
                {
                    continue;
                }
                if (wantedIfc.Contains(reference.IfcGuid))
                {
                    AddMatch(ifcIndex, reference.IfcGuid, item);
                }
                if (wantedNative.Contains(reference.AuthoringToolId))
                {
                    AddMatch(nativeIndex, reference.AuthoringToolId, item);
                }
            }

            if (source.HasVisibilityState)
            {
                if (all.Count > 0)
                {
                    // The default goes to everything first, then the exceptions get the opposite:
                    // a default of visible-false hides all items and then shows only the
                    // exceptions.
                    Document.Models.SetHidden(all, !source.DefaultVisibility);
                }
                // The exceptions take the opposite of the default visibility.
                var exceptions = ResolveComponents(visibilityExceptions, ifcIndex, nativeIndex);
                if (exceptions.Count > 0)
                {
                    Document.Models.SetHidden(exceptions, source.DefaultVisibility);
                }
            }

            // Selection replaces the current selection only when at least one item matched; no
            // match leaves the user's selection unchanged.
            var selected = ResolveComponents(selectionReferences, ifcIndex, nativeIndex);
            if (selected.Count > 0)
            {
                Document.CurrentSelection.CopyFrom(selected);
            }

            // Groups with a colour that does not parse are skipped; each other group gets a
            // temporary colour override on its matched items.
            foreach (var group in coloring.Where(group => group != null))
            {
                if (!TryParseColor(group.Color, out var color))
                {
                    continue;
                }
                var components = ResolveComponents(group.Components, ifcIndex, nativeIndex);
                if (components.Count > 0)
                {
                    Document.Models.OverrideTemporaryColor(components, color);
                }
            }
        }

        /// <summary>
        /// Adds an item to the list under a key, creating the list on first use; blank keys and
        /// null items are ignored.
        /// </summary>
        private static void AddMatch(IDictionary<string, ModelItemCollection> index, string key, ModelItem item)
        {
            if (string.IsNullOrWhiteSpace(key) || item == null)
            {
                return;
            }
            if (!index.TryGetValue(key, out var collection))
            {
                collection = new ModelItemCollection();
                index[key] = collection;
            }
            collection.Add(item);
        }

        /// <summary>
        /// Looks each reference up by IFC GUID first and falls back to the native id only when the
        /// IFC lookup found nothing. An item matched by several references appears once, in the
        /// order first seen; null references or a null sequence give an empty collection.
        /// </summary>
        private static ModelItemCollection ResolveComponents(
            IEnumerable<BcfComponentReference> references,
            IDictionary<string, ModelItemCollection> byIfc,
            IDictionary<string, ModelItemCollection> byNative)
        {
            var result = new ModelItemCollection();
            var seen = new HashSet<ModelItem>();
            foreach (var reference in references ?? Enumerable.Empty<BcfComponentReference>())
            {
                ModelItemCollection matches = null;
                // Only IFC-shaped GUIDs are looked up, so the key shape matches how the index was
                // filled.
                if (IsIfcGuid(reference?.IfcGuid))
                {
                    byIfc.TryGetValue(reference.IfcGuid, out matches);
                }
                if ((matches == null || matches.Count == 0) &&
                    !string.IsNullOrWhiteSpace(reference?.AuthoringToolId))
                {
                    byNative.TryGetValue(reference.AuthoringToolId, out matches);
                }
                if (matches == null)
                {
                    continue;
                }
                foreach (var item in matches)
                {
                    if (seen.Add(item))
                    {
                        result.Add(item);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Lazy depth-first pre-order walk with an explicit stack, so deep trees cannot overflow
        /// the call stack. Roots and children are pushed in reverse so they come out in their
        /// original order: roots A, B with A's child A1 yield A, A1, B.
        /// </summary>
        private static IEnumerable<ModelItem> EnumerateModelItems(IEnumerable<ModelItem> items)
        {
            var roots = (items ?? Enumerable.Empty<ModelItem>())
                .Where(item => item != null)
                .ToList();
            // ToList on the roots and on each child list takes a fixed copy before pushing, and
            // null entries are skipped at both levels.
            var pending = new Stack<ModelItem>(roots.AsEnumerable().Reverse());
            while (pending.Count > 0)
            {
                var item = pending.Pop();
                yield return item;
                var children = item.Children.Cast<ModelItem>().Where(child => child != null).ToList();
                for (var index = children.Count - 1; index >= 0; index--)
                {
                    pending.Push(children[index]);
                }
            }
        }

        /// <summary>
        /// True when any property whose category or property name mentions guid or globalid
        /// displays a value found in targets; the comparison follows the set's own comparer.
        /// </summary>
        private static bool ContainsIfcGuid(ModelItem item, ISet<string> targets)
        {
            if (item == null || targets == null || targets.Count == 0)
            {
                return false;
            }
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                foreach (DataProperty property in category.Properties)
                {
                    // Matching on the lower-cased joined names catches labels such as "GlobalId"
                    // or "IFC GUID" regardless of case.
                    var identity = (category.Name + " " + category.DisplayName + " " +
                                    property.Name + " " + property.DisplayName).ToLowerInvariant();
                    if (!identity.Contains("guid") && !identity.Contains("globalid"))
                    {
                        continue;
                    }
                    if (NavisworksPropertyReader.TryGetDisplayString(property, out var value) && targets.Contains(value))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Requires an open document even though only the window is used.
        /// </summary>
        public void FocusMainWindow()
        {
            EnsureDocument();
            var window = IntPtr.Zero;
            try
            {
                // Reading the handle through the API can throw, so a failure is logged and the
                // process main window handle is used instead.
                window = Autodesk.Navisworks.Api.Application.Gui?.MainWindow?.Handle ?? IntPtr.Zero;
            }
            catch (Exception error)
            {
                PluginLog.Write("Le handle natif de Navisworks n'a pas pu être lu; repli Windows utilisé.", error);
            }
            if (window == IntPtr.Zero)
            {
                window = Process.GetCurrentProcess().MainWindowHandle;
            }
            // With no handle from either source the call returns without activating anything.
            if (window == IntPtr.Zero)
            {
                return;
            }
            // ShowWindow is called only for a minimised window, before the foreground request.
            if (IsIconic(window))
            {
                ShowWindow(window, 9);
            }
            // Windows may refuse the foreground change; the result is only logged, never raised.
            var activated = SetForegroundWindow(window);
            PluginLog.Write("Activation de la fenêtre Navisworks : " + (activated ? "réussie." : "demandée à Windows."));
        }

        /// <summary>
        /// Asks for a deferred full redraw rather than an immediate one; nothing happens without an
        /// active view.
        /// </summary>
        private void RequestRedraw()
        {
            Document?.ActiveView?.RequestDelayedRedraw(ViewRedrawRequests.All);
        }

        /// <summary>
        /// Returns true only after a saved viewpoint with that GUID has been made current; a blank
        /// or unparsable string or an unknown GUID returns false without changing the view.
        /// </summary>
        private bool TryApplySavedViewpoint(string savedViewpointGuid)
        {
            if (string.IsNullOrWhiteSpace(savedViewpointGuid) ||
                !Guid.TryParse(savedViewpointGuid, out var target))
            {
                return false;
            }
            var viewpoint = FindSavedViewpoint(Document.SavedViewpoints.Value, target);
            if (viewpoint == null)
            {
                return false;
            }
            Document.SavedViewpoints.CurrentSavedViewpoint = viewpoint;
            return true;
        }

        /// <summary>
        /// Depth-first search through folders; the first match in tree order wins, and items that
        /// are neither viewpoints nor folders are skipped.
        /// </summary>
        private static SavedViewpoint FindSavedViewpoint(SavedItemCollection items, Guid target)
        {
            foreach (SavedItem item in items)
            {
                if (item is SavedViewpoint viewpoint && viewpoint.Guid == target)
                {
                    return viewpoint;
                }
                if (item is GroupItem group)
                {
                    var found = FindSavedViewpoint(group.Children, target);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Rejects null, any non-finite component, and direction or up vectors with length at most
        /// 1e-6. Parallel vectors are rejected through the cross product: direction (0,0,-1) with
        /// up (0,0,1) gives a zero cross product and fails.
        /// </summary>
        private static bool IsUsableCamera(BcfCamera camera)
        {
            if (camera == null)
            {
                return false;
            }
            const double unitTolerance = 0.000001;
            var directionLength = VectorLength(camera.DirectionX, camera.DirectionY, camera.DirectionZ);
            var upLength = VectorLength(camera.UpX, camera.UpY, camera.UpZ);
            var crossX = camera.DirectionY * camera.UpZ - camera.DirectionZ * camera.UpY;
            var crossY = camera.DirectionZ * camera.UpX - camera.DirectionX * camera.UpZ;
            var crossZ = camera.DirectionX * camera.UpY - camera.DirectionY * camera.UpX;
            return AllFinite(
                       camera.ViewPointX,
                       camera.ViewPointY,
                       camera.ViewPointZ,
                       camera.DirectionX,
                       camera.DirectionY,
                       camera.DirectionZ,
                       camera.UpX,
                       camera.UpY,
                       camera.UpZ) &&
                   directionLength > unitTolerance &&
                   upLength > unitTolerance &&
                   VectorLength(crossX, crossY, crossZ) > unitTolerance;
        }

        /// <summary>
        /// NaN and both infinities fail; an empty argument list passes.
        /// </summary>
        private static bool AllFinite(params double[] values)
        {
            return values.All(value => !double.IsNaN(value) && !double.IsInfinity(value));
        }

        private static double VectorLength(double x, double y, double z)
        {
            return Math.Sqrt(x * x + y * y + z * z);
        }

        /// <summary>
        /// Returns a viewpoint copy that the caller owns and should dispose; Restore can later copy
        /// it back.
        /// </summary>
        public Viewpoint CaptureViewpointCopy()
        {
            EnsureDocument();
            return Document.CurrentViewpoint.CreateCopy();
        }

        /// <summary>
        /// Does nothing when no document is open or the viewpoint is null, so it is safe to call
        /// during shutdown paths.
        /// </summary>
        public void Restore(Viewpoint viewpoint)
        {
            if (HasDocument && viewpoint != null)
            {
                Document.CurrentViewpoint.CopyFrom(viewpoint);
            }
        }

        /// <summary>
        /// The camera looks along its local -Z with +Y up, so both vectors come from rotating those
        /// axes by the viewpoint quaternion. The position is converted to metres. HeightField is
        /// written both as degrees for perspective and as a metre scale for orthographic, because
        /// the same value means an angle or a height depending on the projection.
        /// </summary>
        private BcfCamera ToBcfCamera(Viewpoint viewpoint)
        {
            var rotation = viewpoint.Rotation;
            // A, B, C and D are passed as the x, y, z and w parts; the identity rotation (0,0,0,1)
            // gives direction (0,0,-1) and up (0,1,0).
            var direction = Rotate(rotation.A, rotation.B, rotation.C, rotation.D, 0, 0, -1);
            var up = Rotate(rotation.A, rotation.B, rotation.C, rotation.D, 0, 1, 0);
            // A position of 2500 in a millimetre document gives 2.5 m.
            var metersPerDocumentUnit = MetersPerDocumentUnit(Document.Units);
            return new BcfCamera
            {
                IsOrthographic = viewpoint.Projection == ViewpointProjection.Orthographic,
                ViewPointX = viewpoint.Position.X * metersPerDocumentUnit,
                ViewPointY = viewpoint.Position.Y * metersPerDocumentUnit,
                ViewPointZ = viewpoint.Position.Z * metersPerDocumentUnit,
                DirectionX = direction.X,
                DirectionY = direction.Y,
                DirectionZ = direction.Z,
                UpX = up.X,
                UpY = up.Y,
                UpZ = up.Z,
                FieldOfViewDegrees = viewpoint.HeightField * 180.0 / Math.PI,
                ViewToWorldScale = viewpoint.HeightField * metersPerDocumentUnit
            };
        }

        /// <summary>
        /// Rotates vector v by quaternion (x,y,z,w) as q·v·q⁻¹: t is q·v, and the result multiplies
        /// t by the conjugate (-x,-y,-z,w), keeping only the vector part. This assumes a unit
        /// quaternion.
        /// </summary>
        private static Vector Rotate(double x, double y, double z, double w, double vx, double vy, double vz)
        {
            var tx = w * vx + y * vz - z * vy;
            var ty = w * vy + z * vx - x * vz;
            var tz = w * vz + x * vy - y * vx;
            var tw = -x * vx - y * vy - z * vz;
            return new Vector
            {
                X = tx * w + tw * -x + ty * -z - tz * -y,
                Y = ty * w + tw * -y + tz * -x - tx * -z,
                Z = tz * w + tw * -z + tx * -y - ty * -x
            };
        }
        /// <summary>
        /// Collects usable references from the given items, optionally including every descendant.
        /// Duplicates by ComponentKey collapse, with the last item seen kept; the order follows
        /// dictionary insertion.
        /// </summary>
        private static List<BcfComponentReference> ExtractComponentReferences(IEnumerable<ModelItem> items, bool includeDescendants)
        {
            var references = new Dictionary<string, BcfComponentReference>(StringComparer.OrdinalIgnoreCase);
            var inspected = includeDescendants
                ? EnumerateModelItems(items)
                : (items ?? Enumerable.Empty<ModelItem>());
            foreach (var item in inspected)
            {
                var reference = GetComponentReference(item);
                if (IsUsableReference(reference))
                {
                    references[ComponentKey(reference)] = reference;
                }
            }
            return references.Values.ToList();
        }

        /// <summary>
        /// Reads the IFC GUID from any property whose names mention guid or globalid, and the
        /// native id from the item's InstanceGuid. Returns null when the item has neither.
        /// </summary>
        private static BcfComponentReference GetComponentReference(ModelItem item)
        {
            if (item == null)
            {
                return null;
            }
            var ifcGuid = string.Empty;
            foreach (PropertyCategory category in item.PropertyCategories)
            {
                foreach (DataProperty property in category.Properties)
                {
                    // The lower-cased joined names let one check match both category and property
                    // labels in either display form.
                    var identity = (category.Name + " " + category.DisplayName + " " +
                                    property.Name + " " + property.DisplayName).ToLowerInvariant();
                    if (!identity.Contains("guid") && !identity.Contains("globalid"))
                    {
                        continue;
                    }
                    if (NavisworksPropertyReader.TryGetDisplayString(property, out var value) && IsIfcGuid(value))
                    {
                        ifcGuid = value;
                        // The break leaves only the current category; later categories are still
                        // scanned, so a later matching category replaces the value found here.
                        break;
                    }
                }
            }

            // An empty InstanceGuid means no native id; otherwise it is written in hyphenated form
            // to match the stored AuthoringToolId.
            var nativeGuid = item.InstanceGuid == Guid.Empty ? string.Empty : item.InstanceGuid.ToString("D");
            if (!IsIfcGuid(ifcGuid) && string.IsNullOrWhiteSpace(nativeGuid))
            {
                return null;
            }
            // OriginatingSystem is filled only when a native id exists, because it describes where
            // that id comes from.
            return new BcfComponentReference
            {
                IfcGuid = ifcGuid,
                AuthoringToolId = nativeGuid,
                OriginatingSystem = string.IsNullOrWhiteSpace(nativeGuid) ? string.Empty : "Autodesk Navisworks"
            };
        }

        /// <summary>
        /// Joins full references with bare IFC GUIDs from ComponentGuids. Grouping by ComponentKey
        /// keeps the first of each, so a full reference with a native id wins over the bare GUID
        /// for the same component.
        /// </summary>
        private static IEnumerable<BcfComponentReference> MergeSelectionReferences(BcfViewpoint viewpoint)
        {
            var references = new List<BcfComponentReference>();
            references.AddRange(viewpoint?.ComponentReferences ?? new List<BcfComponentReference>());
            references.AddRange((viewpoint?.ComponentGuids ?? new List<string>())
                .Where(IsIfcGuid)
                .Select(guid => new BcfComponentReference { IfcGuid = guid }));
            return references
                .Where(IsUsableReference)
                .GroupBy(ComponentKey, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First());
        }

        /// <summary>
        /// Usable means an IFC-shaped GUID or any non-blank native id; either one is enough for a
        /// lookup.
        /// </summary>
        private static bool IsUsableReference(BcfComponentReference reference)
        {
            return reference != null &&
                   (IsIfcGuid(reference.IfcGuid) || !string.IsNullOrWhiteSpace(reference.AuthoringToolId));
        }

        /// <summary>
        /// An IFC-shaped GUID takes priority for the key; otherwise the native id is used, so
        /// "ifc:…" and "native:…" keys never collide. A null reference gives "native:".
        /// </summary>
        private static string ComponentKey(BcfComponentReference reference)
        {
            return IsIfcGuid(reference?.IfcGuid)
                ? "ifc:" + reference.IfcGuid.Trim()
                : "native:" + (reference?.AuthoringToolId ?? string.Empty).Trim();
        }
        /// <summary>
        /// Turns the host's section string into standard BCF planes in metres. Anything without an
        /// enabled flag, unparsable, or without planes gives an empty list; a parse error is logged
        /// rather than thrown.
        /// </summary>
        private List<BcfClippingPlane> ParseStandardClippingPlanes(string json)
        {
            if (!HasEnabledClipping(json))
            {
                return new List<BcfClippingPlane>();
            }
            try
            {
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var payload = serializer.Deserialize<ClipPlaneSetPayload>(json);
                // A set that says it is switched off cuts nothing, whatever its planes say.
                if (payload?.Planes == null || payload.Enabled == false)
                {
                    return new List<BcfClippingPlane>();
                }
                // Normals are normalised before conversion. For example, normal (0,0,2) with
                // distance 6000 in a millimetre document becomes unit normal (0,0,1) at 3000,
                // giving location (0,0,3) m and direction (0,0,-1).
                var metersPerDocumentUnit = MetersPerDocumentUnit(Document.Units);
                return payload.Planes
                    .Where(plane => plane != null && plane.Enabled && plane.Normal != null && plane.Normal.Length >= 3)
                    .Select(plane =>
                    {
                        // Disabled planes, normals with fewer than three values and near-zero
                        // normals are dropped, so one bad plane does not void the rest.
                        var length = VectorLength(plane.Normal[0], plane.Normal[1], plane.Normal[2]);
                        if (length < 0.000001)
                        {
                            return null;
                        }
                        var normalX = plane.Normal[0] / length;
                        var normalY = plane.Normal[1] / length;
                        var normalZ = plane.Normal[2] / length;
                        var distance = plane.Distance / length;
                        return new BcfClippingPlane
                        {
                            // Navisworks keeps geometry on the positive normal side. BCF removes
                            // geometry in the direction of its clipping-plane stored direction.
                            LocationX = normalX * distance * metersPerDocumentUnit,
                            LocationY = normalY * distance * metersPerDocumentUnit,
                            LocationZ = normalZ * distance * metersPerDocumentUnit,
                            DirectionX = -normalX,
                            DirectionY = -normalY,
                            DirectionZ = -normalZ
                        };
                    })
                    .Where(plane => plane != null)
                    .ToList();
            }
            catch (Exception error)
            {
                PluginLog.Write("Conversion des plans de coupe Navisworks vers BCF impossible.", error);
                return new List<BcfClippingPlane>();
            }
        }

        /// <summary>
        /// Inverse of ParseStandardClippingPlanes: each BCF plane becomes an enabled native plane
        /// in document units. Returns an empty string when no plane has a usable direction, which
        /// HasEnabledClipping treats as no section.
        /// </summary>
        private string BuildNativeClippingPlanes(IEnumerable<BcfClippingPlane> source)
        {
            var metersPerDocumentUnit = MetersPerDocumentUnit(Document.Units);
            // Direction (0,0,-1) with location (0,0,3) m in a millimetre document gives normal
            // (0,0,1) and distance 3 × 1000 = 3000, matching the parse example.
            var unitsPerMeter = 1.0 / metersPerDocumentUnit;
            var planes = (source ?? Enumerable.Empty<BcfClippingPlane>())
                .Where(plane => plane != null &&
                                VectorLength(plane.DirectionX, plane.DirectionY, plane.DirectionZ) > 0.000001)
                .Select(plane =>
                {
                    var length = VectorLength(plane.DirectionX, plane.DirectionY, plane.DirectionZ);
                    // Negating the BCF direction gives the native normal, because the two formats
                    // keep geometry on opposite sides of the plane.
                    var normalX = -plane.DirectionX / length;
                    var normalY = -plane.DirectionY / length;
                    var normalZ = -plane.DirectionZ / length;
                    // The signed distance is expressed on the unit normal, which points away
                    // from the BCF direction vector.
                    var distance = (normalX * plane.LocationX + normalY * plane.LocationY + normalZ * plane.LocationZ) * unitsPerMeter;
                    return new ClipPlanePayload
                    {
                        Type = "ClipPlane",
                        Version = 1,
                        Normal = new[] { normalX, normalY, normalZ },
                        Distance = distance,
                        Enabled = true
                    };
                })
                .ToList();
            // No usable planes returns an empty string rather than an empty set, so callers fall
            // back to the explicit disable state.
            if (planes.Count == 0)
            {
                return string.Empty;
            }
            // The set and each plane carry Type and Version fields in the same shape as the host's
            // own strings, so the result can be sent to TrySetClippingPlanes.
            var set = new ClipPlaneSetPayload
            {
                Type = "ClipPlaneSet",
                Version = 1,
                Enabled = true,
                Planes = planes
            };
            return new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(set);
        }

        /// <summary>
        /// Accepts 6 or 8 hex digits after trimming; with 8, only the first six are used as RGB, so
        /// "3366CCFF" gives red 0x33, green 0x66 and blue 0xCC. Any other length or a non-hex
        /// character returns false with a null colour.
        /// </summary>
        private static bool TryParseColor(string value, out Autodesk.Navisworks.Api.Color color)
        {
            color = null;
            var normalized = (value ?? string.Empty).Trim();
            if (normalized.Length == 8)
            {
                normalized = normalized.Substring(0, 6);
            }
            if (normalized.Length != 6 || !normalized.All(Uri.IsHexDigit))
            {
                return false;
            }
            if (!byte.TryParse(normalized.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var red) ||
                !byte.TryParse(normalized.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var green) ||
                !byte.TryParse(normalized.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var blue))
            {
                return false;
            }
            color = Autodesk.Navisworks.Api.Color.FromByteRGB(red, green, blue);
            return true;
        }

        /// <summary>
        /// Checks only the shape: exactly 22 characters, each a letter, a digit, '_' or '$'. No
        /// decoding is done, and char.IsLetterOrDigit also accepts non-ASCII letters.
        /// </summary>
        private static bool IsIfcGuid(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Length == 22 &&
                   value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$');
        }

        /// <summary>
        /// Recursively lists saved viewpoints, joining folder names with " / ": a view "North" in
        /// folder "Level 1" gets path "Level 1 / North". Items that are neither viewpoints nor
        /// folders are skipped.
        /// </summary>
        private static void WalkSavedItems(SavedItemCollection items, string path, ICollection<SavedViewpointInfo> result)
        {
            foreach (SavedItem item in items)
            {
                var itemPath = string.IsNullOrWhiteSpace(path) ? item.DisplayName : path + " / " + item.DisplayName;
                if (item is SavedViewpoint viewpoint)
                {
                    result.Add(new SavedViewpointInfo { Path = itemPath, Viewpoint = viewpoint });
                }
                else if (item is GroupItem group)
                {
                    // Plain folder containers have no independent camera.
                    WalkSavedItems(group.Children, itemPath, result);
                }
            }
        }

        /// <summary>
        /// Matches on the lower-cased enum name, so only the names listed here convert; any other
        /// unit is treated as metres.
        /// </summary>
        private static double MetersPerDocumentUnit(Autodesk.Navisworks.Api.Units units)
        {
            switch (units.ToString().ToLowerInvariant())
            {
                case "millimeters": return 0.001;
                case "centimeters": return 0.01;
                case "meters": return 1.0;
                case "kilometers": return 1000.0;
                case "inches": return 0.0254;
                case "feet": return 0.3048;
                case "yards": return 0.9144;
                case "miles": return 1609.344;
                case "micrometers": return 0.000001;
                default: return 1.0;
            }
        }

        /// <summary>
        /// Plain result holder for Rotate.
        /// </summary>
        private sealed class Vector { public double X { get; set; } public double Y { get; set; } public double Z { get; set; } }
        /// <summary>
        /// Mirrors the host's section-state JSON so JavaScriptSerializer can read and write it;
        /// property names must match the keys exactly.
        /// </summary>
        private sealed class ClipPlaneSetPayload
        {
            public string Type { get; set; }
            public int Version { get; set; }
            /// <summary>Null when the host's string has no set-level flag.</summary>
            public bool? Enabled { get; set; }
            public List<ClipPlanePayload> Planes { get; set; }
        }
        private sealed class ClipPlanePayload
        {
            public string Type { get; set; }
            public int Version { get; set; }
            public double[] Normal { get; set; }
            public double Distance { get; set; }
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Every public operation except Restore and the document properties calls this first, so
        /// none of them runs against a missing or cleared document.
        /// </summary>
        private void EnsureDocument()
        {
            if (!HasDocument)
            {
                throw new InvalidOperationException("Ouvrez une maquette Navisworks avant d'utiliser LANRILOR BCF.");
            }
        }
    }
}
