/*
 * Turns BCF viewpoint data into Revit selection, zoom and view state. Component references are
 * matched first by Revit element id in the host model, then by IFC GUID in the host and in each
 * loaded link. Matched elements feed one shared axis-aligned box that FrameBounds zooms to. Other
 * members restore saved 2D views from a "lanrilor-revit-view/2" camera payload, frame a plan
 * location, derive visible frames and clipping boxes from the current window, and serialize
 * section boxes to JSON. Most Revit calls sit in try/catch so that a failed read falls back
 * instead of aborting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Revit;

internal sealed partial class RevitBridge : ILanrilorViewHost
{
    private bool SelectAndFrameComponents(
        IEnumerable<BcfComponentReference> componentReferences,
        IEnumerable<string> componentGuids,
        View3D view)
    {
        // Clearing the selection first means a lookup that finds nothing leaves no stale selection
        // behind, even when the method returns false.
        UiDocument.Selection.SetElementIds(new List<ElementId>());

        // Null references are dropped here so the later lambdas can read IfcGuid and
        // AuthoringToolId without null checks.
        var references = (componentReferences ?? Enumerable.Empty<BcfComponentReference>()).Where(item => item != null).ToList();
        // Explicit GUIDs and the references' IfcGuid values are merged into one set. Each value is
        // normalized, and anything that fails normalization becomes empty and is filtered out. The
        // set ignores case, so a GUID listed twice counts as one target.
        var targets = new HashSet<string>(
            (componentGuids ?? Enumerable.Empty<string>())
                .Concat(references.Select(item => item.IfcGuid))
                .Select(NormalizeIfcGuid)
                .Where(value => !string.IsNullOrWhiteSpace(value)),
            StringComparer.OrdinalIgnoreCase);
        // Only references that IsRevitReference accepts contribute their trimmed AuthoringToolId,
        // which ResolveNativeComponents later looks up as an element id string.
        var nativeTargets = new HashSet<string>(
            references.Where(IsRevitReference)
                .Select(item => (item.AuthoringToolId ?? string.Empty).Trim())
                .Where(value => !string.IsNullOrWhiteSpace(value)),
            StringComparer.OrdinalIgnoreCase);
        if (targets.Count == 0 && nativeTargets.Count == 0)
        {
            return false;
        }

        var matches = new List<ElementId>();
        XYZ minimum = null;
        XYZ maximum = null;
        // Host-model native ids are resolved first, with the host view, so those elements are
        // selected directly and bounded as they appear in this view.
        ResolveNativeComponents(Document, null, nativeTargets, matches, view, ref minimum, ref maximum);

        foreach (var element in new FilteredElementCollector(Document).WhereElementIsNotElementType())
        {
            if (targets.Count == 0)
            {
                break;
            }

            var guid = GetIfcGuid(Document, element);
            // Remove both tests and consumes the GUID, so only the first element carrying a given
            // GUID is matched. When the set empties, the scan stops early.
            if (string.IsNullOrWhiteSpace(guid) || !targets.Remove(guid))
            {
                continue;
            }

            matches.Add(element.Id);
            IncludeElementBounds(element, view, null, ref minimum, ref maximum);
        }

        // Links are only scanned when something is still unresolved after the host pass.
        if (targets.Count > 0 || nativeTargets.Count > 0)
        {
            foreach (var link in new FilteredElementCollector(Document)
                         .OfClass(typeof(RevitLinkInstance))
                         .Cast<RevitLinkInstance>())
            {
                var linkedDocument = link.GetLinkDocument();
                if (linkedDocument == null)
                {
                    continue;
                }

                // The link's total transform maps linked-model coordinates into host coordinates,
                // so linked bounds merge into the same box as host bounds.
                var transform = link.GetTotalTransform();
                var nativeMatchCount = nativeTargets.Count;
                // Linked elements cannot be selected by themselves, so no match list is passed.
                // The drop in nativeTargets.Count shows whether anything resolved, and if so the
                // link instance is selected in its place.
                ResolveNativeComponents(linkedDocument, transform, nativeTargets, null, null, ref minimum, ref maximum);
                if (nativeTargets.Count < nativeMatchCount)
                {
                    matches.Add(link.Id);
                }
                foreach (var element in new FilteredElementCollector(linkedDocument).WhereElementIsNotElementType())
                {
                    if (targets.Count == 0)
                    {
                        break;
                    }

                    var guid = GetIfcGuid(linkedDocument, element);
                    if (string.IsNullOrWhiteSpace(guid) || !targets.Remove(guid))
                    {
                        continue;
                    }

                    // A GUID match in a link likewise selects the whole link instance. Repeats are
                    // removed later by Distinct.
                    matches.Add(link.Id);
                    IncludeElementBounds(element, null, transform, ref minimum, ref maximum);
                }

                if (targets.Count == 0 && nativeTargets.Count == 0)
                {
                    break;
                }
            }
        }

        // Matches without any bounding box count as failure, and in that case the selection is not
        // applied.
        if (minimum == null || maximum == null)
        {
            return false;
        }

        if (matches.Count > 0)
        {
            UiDocument.Selection.SetElementIds(matches.Distinct().ToList());
        }

        FrameBounds(minimum, maximum, view);
        return true;
    }

    /// <summary>
    /// Accepts only references that carry an authoring id and whose originating system is blank or
    /// contains "Revit" in any case. For example, "Navisworks" with an id is rejected, while ""
    /// with an id is accepted.
    /// </summary>
    private static bool IsRevitReference(BcfComponentReference reference)
    {
        if (reference == null || string.IsNullOrWhiteSpace(reference.AuthoringToolId))
        {
            return false;
        }

        var system = (reference.OriginatingSystem ?? string.Empty).Trim();
        return system.Length == 0 || system.IndexOf("Revit", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Builds an identity key: "ifc:" plus the normalized GUID when one is valid, otherwise
    /// "native:" plus the trimmed system and id, such as "native:Revit:abc".
    /// </summary>
    private static string ComponentReferenceKey(BcfComponentReference reference)
    {
        if (reference == null)
        {
            return string.Empty;
        }

        var guid = NormalizeIfcGuid(reference.IfcGuid);
        if (!string.IsNullOrWhiteSpace(guid))
        {
            return "ifc:" + guid;
        }

        return "native:" + (reference.OriginatingSystem ?? string.Empty).Trim() + ":" + (reference.AuthoringToolId ?? string.Empty).Trim();
    }

    /// <summary>
    /// hostMatches and hostView are null for linked documents, so there the method only removes
    /// resolved ids and widens the bounds.
    /// </summary>
    private static void ResolveNativeComponents(
        Document document,
        Transform transform,
        ISet<string> nativeTargets,
        ICollection<ElementId> hostMatches,
        View hostView,
        ref XYZ minimum,
        ref XYZ maximum)
    {
        if (document == null || nativeTargets == null || nativeTargets.Count == 0)
        {
            return;
        }

        // Iterates over a copy because resolved ids are removed from the set inside the loop.
        foreach (var authoringId in nativeTargets.ToList())
        {
            Element element;
            try
            {
                // Document.GetElement with a string resolves by unique id. Any exception is
                // treated as not found, and the id stays in the set for the next document.
                element = document.GetElement(authoringId);
            }
            catch
            {
                element = null;
            }

            if (element == null)
            {
                continue;
            }

            nativeTargets.Remove(authoringId);
            hostMatches?.Add(element.Id);
            IncludeElementBounds(element, hostView, transform, ref minimum, ref maximum);
        }
    }

    private static void IncludeElementBounds(Element element, View view, Transform outerTransform, ref XYZ minimum, ref XYZ maximum)
    {
        // The view-specific box is tried first, falling back to the model box when the element has
        // none in that view or no view was given.
        var box = element?.get_BoundingBox(view) ?? element?.get_BoundingBox(null);
        if (box == null)
        {
            return;
        }

        foreach (var corner in BoundingBoxCorners(box, outerTransform))
        {
            // The first corner seeds both extremes, and each later corner widens them per axis.
            // The result is axis-aligned in host coordinates even when the source box was rotated.
            minimum = minimum == null ? corner : new XYZ(
                Math.Min(minimum.X, corner.X),
                Math.Min(minimum.Y, corner.Y),
                Math.Min(minimum.Z, corner.Z));
            maximum = maximum == null ? corner : new XYZ(
                Math.Max(maximum.X, corner.X),
                Math.Max(maximum.Y, corner.Y),
                Math.Max(maximum.Z, corner.Z));
        }
    }

    /// <summary>
    /// Tries each configured parameter name in order and returns the first value that normalizes.
    /// Only then does it ask the IFC exporter for the element's export GUID, compressed with
    /// IfcGuidCodec. An empty Guid or a failure yields an empty string.
    /// </summary>
    private static string GetIfcGuid(Document document, Element element)
    {
        foreach (var name in IfcGuidParameterNames)
        {
            try
            {
                var value = NormalizeIfcGuid(element.LookupParameter(name)?.AsString());
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }
            catch
            {
                // A renamed or read-only source parameter is ignored in favour of another source.
            }
        }

        try
        {
            var guid = ExportUtils.GetExportId(document, element.Id);
            return guid == Guid.Empty ? string.Empty : IfcGuidCodec.Compress(guid);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string NormalizeIfcGuid(string value) => IfcGuidCodec.TryNormalize(value, out var normalized) ? normalized : string.Empty;

    /// <summary>
    /// Does nothing when the view has no open window, so the caller still reports success with the
    /// selection already applied.
    /// </summary>
    private void FrameBounds(XYZ minimum, XYZ maximum, View3D view)
    {
        var uiView = UiDocument?.GetOpenUIViews().FirstOrDefault(item => item.ViewId == view.Id);
        if (uiView == null)
        {
            return;
        }

        var center = (minimum + maximum) * 0.5;
        var size = maximum - minimum;
        // Padding is 18% of the box diagonal, never less than 1 internal unit. A diagonal of 10
        // gives 1.8, while a diagonal of 3 gives 0.54, which is raised to 1.0.
        var padding = Math.Max(1.0, size.GetLength() * 0.18);
        var paddingVector = new XYZ(padding, padding, padding);
        var zoomMinimum = minimum - paddingVector;
        var zoomMaximum = maximum + paddingVector;
        try
        {
            uiView.ZoomAndCenterRectangle(zoomMinimum, zoomMaximum);
        }
        catch
        {
            // If Revit rejects the padded rectangle, a cube around the centre is tried instead.
            // Its half-size is the diagonal length, at least 2.
            try
            {
                var fallback = Math.Max(2.0, size.GetLength());
                uiView.ZoomAndCenterRectangle(
                    center - new XYZ(fallback, fallback, fallback),
                    center + new XYZ(fallback, fallback, fallback));
            }
            catch
            {
                // The element remains selected when the exact visible Revit API rectangle is unavailable.
            }
        }
    }

    /// <summary>
    /// Accepts only a "navisworks-world-metres" location with finite coordinates. It places the eye
    /// behind the target along forward, then zooms a rectangle sized from the saved camera.
    /// </summary>
    private bool FramePlanLocation(
        BcfPlanLocation location,
        View3D view,
        Lanrilor.Bcf.Core.BcfCamera camera,
        XYZ forward,
        XYZ up,
        string nativeCameraJson)
    {
        if (location == null ||
            !string.Equals(location.Frame, "navisworks-world-metres", StringComparison.OrdinalIgnoreCase) ||
            !IsFinite(location.X) || !IsFinite(location.Y) || !IsFinite(location.Z))
        {
            return false;
        }

        // Metre coordinates are divided by FeetToMeters to get internal feet. The 10 m default
        // distance below uses the same conversion.
        var targetFeet = new XYZ(location.X / FeetToMeters, location.Y / FeetToMeters, location.Z / FeetToMeters);
        var targetDistanceFeet = NativeTargetDistanceInFeet(nativeCameraJson);
        if (targetDistanceFeet <= 0)
        {
            targetDistanceFeet = 10.0 / FeetToMeters;
        }

        var eyeFeet = targetFeet - forward.Multiply(targetDistanceFeet);
        // The orientation is applied before the window lookup, so a false return can still leave
        // the view reoriented.
        view.SetOrientation(new ViewOrientation3D(eyeFeet, up, forward));

        var uiView = UiDocument?.GetOpenUIViews().FirstOrDefault(item => item.ViewId == view.Id);
        if (uiView == null)
        {
            return false;
        }

        var normalizedUp = Normalize(up, XYZ.BasisZ);
        var normalizedRight = Normalize(forward.CrossProduct(normalizedUp), XYZ.BasisX);
        // Field of view is accepted only strictly between 1 and 170 degrees, otherwise 45 is used.
        var fieldOfView = camera.FieldOfViewDegrees > 1.0 && camera.FieldOfViewDegrees < 170.0
            ? camera.FieldOfViewDegrees
            : 45.0;
        // Perspective height is 2·d·tan(fov/2). Multiplying degrees by π/360 gives the half-angle
        // in radians. With fov 90 and d 10, tan 45° = 1, so the visible height is 20.
        var visibleHeightFeet = camera.IsOrthographic
            ? camera.ViewToWorldScale / FeetToMeters
            : 2.0 * targetDistanceFeet * Math.Tan(fieldOfView * Math.PI / 360.0);
        // The radius is 35% of the visible height, clamped between 2 m and 8 m expressed in feet.
        // A height of 20 m gives 7 m, which is kept.
        var verticalRadius = Math.Max(2.0 / FeetToMeters, Math.Min(visibleHeightFeet * 0.35, 8.0 / FeetToMeters));
        var windowRectangle = uiView.GetWindowRectangle();
        // The aspect ratio comes from window pixels, with each side at least 1 to avoid dividing
        // by zero. A 1200×600 window gives 2, so the horizontal radius is twice the vertical.
        var aspect = Math.Max(1.0, windowRectangle.Right - windowRectangle.Left) / Math.Max(1.0, windowRectangle.Bottom - windowRectangle.Top);
        var horizontalRadius = verticalRadius * aspect;
        var minimum = targetFeet - normalizedRight.Multiply(horizontalRadius) - normalizedUp.Multiply(verticalRadius);
        var maximum = targetFeet + normalizedRight.Multiply(horizontalRadius) + normalizedUp.Multiply(verticalRadius);
        uiView.ZoomAndCenterRectangle(minimum, maximum);
        return true;
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Yields the eight corners of the box. Each corner goes through the box's own transform
    /// (identity if null) and then the optional outer link transform.
    /// </summary>
    private static IEnumerable<XYZ> BoundingBoxCorners(BoundingBoxXYZ box, Transform outerTransform = null)
    {
        var transform = box.Transform ?? Transform.Identity;
        for (var x = 0; x < 2; x++)
        {
            for (var y = 0; y < 2; y++)
            {
                for (var z = 0; z < 2; z++)
                {
                    var local = new XYZ(
                        x == 0 ? box.Min.X : box.Max.X,
                        y == 0 ? box.Min.Y : box.Max.Y,
                        z == 0 ? box.Min.Z : box.Max.Z);
                    var document = transform.OfPoint(local);
                    yield return outerTransform == null ? document : outerTransform.OfPoint(document);
                }
            }
        }
    }

    /// <summary>
    /// Rejects null views, templates and every View3D before deferring to RevitViewCapture for the
    /// view-type rule.
    /// </summary>
    private static bool IsSupportedModelTwoDimensionalView(View view)
    {
        if (view == null || view.IsTemplate || view is View3D)
        {
            return false;
        }

        return RevitViewCapture.IsModelTwoDimensional(view.ViewType);
    }

    private static string TwoDimensionalViewLabel(View view) => RevitViewCapture.ViewLabel(view.ViewType);

    /// <summary>
    /// Reading a view direction can throw on some views. Both a throw and a value Normalize rejects
    /// end in the given fallback.
    /// </summary>
    private static XYZ SafeViewDirection(Func<XYZ> read, XYZ fallback)
    {
        try
        {
            return Normalize(read(), fallback);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Prefers the live window's zoom corners. With allowFallback false, failure throws instead of
    /// guessing. Otherwise it falls back to the crop box, then to the view origin with a 15 m by 10
    /// m frame.
    /// </summary>
    private ViewFrame CurrentViewFrame(View view, XYZ right, XYZ up, XYZ forward, bool allowFallback = true)
    {
        try
        {
            var corners = UiDocument.GetOpenUIViews().FirstOrDefault(item => item.ViewId == view.Id)?.GetZoomCorners();
            if (corners != null && corners.Count == 2)
            {
                var minimum = corners[0];
                var maximum = corners[1];
                var horizontal = maximum - minimum;
                // Width is the corner diagonal projected onto the right vector. Both extents must
                // exceed 0.01, or the corners are treated as unusable.
                var width = Math.Abs(horizontal.DotProduct(right));
                var height = RevitCameraMath.VisibleHeight(horizontal.X, horizontal.Y, horizontal.Z, up.X, up.Y, up.Z);
                if (width > 0.01 && height > 0.01)
                {
                    return new ViewFrame
                    {
                        Center = (minimum + maximum).Multiply(0.5),
                        VisibleWidthFeet = width,
                        VisibleHeightFeet = height
                    };
                }
            }
        }
        catch
        {
            // Revit may briefly refuse to report the zoom corners during an active mouse operation.
        }

        if (!allowFallback)
        {
            throw new InvalidOperationException("Le cadrage visible de cette vue 3D n'est pas disponible. Attendez la fin du rafraîchissement Revit puis recommencez.");
        }

        try
        {
            var box = view.CropBox;
            if (UsableBox(box))
            {
                // The crop box centre is computed in box-local space and then moved to model
                // space. Width and height are read from local X and Y and raised to at least 1.
                var center = box.Transform.OfPoint((box.Min + box.Max).Multiply(0.5));
                return new ViewFrame
                {
                    Center = center,
                    VisibleWidthFeet = Math.Max(1.0, box.Max.X - box.Min.X),
                    VisibleHeightFeet = Math.Max(1.0, box.Max.Y - box.Min.Y)
                };
            }
        }
        catch
        {
        }

        var fallbackCenter = XYZ.Zero;
        try { fallbackCenter = view.Origin; } catch { }
        return new ViewFrame { Center = fallbackCenter, VisibleWidthFeet = 15.0 / FeetToMeters, VisibleHeightFeet = 10.0 / FeetToMeters };
    }

    /// <summary>
    /// An active, usable crop box is returned as it is. Otherwise a box centred on the frame is
    /// built in a right, up and forward basis.
    /// </summary>
    private BoundingBoxXYZ CaptureTwoDimensionalClippingBox(View view, ViewFrame frame, XYZ right, XYZ up, XYZ forward)
    {
        try
        {
            if (view.CropBoxActive && UsableBox(view.CropBox))
            {
                return view.CropBox;
            }
        }
        catch
        {
            // Some model views expose no editable clipping box.
        }

        var normalizedRight = Normalize(right, XYZ.BasisX);
        // Up is made perpendicular to right by removing its component along right, so the
        // transform basis is orthonormal even when the inputs are slightly skewed.
        var normalizedUp = Normalize(up - normalizedRight.Multiply(up.DotProduct(normalizedRight)), XYZ.BasisY);
        var normalizedForward = Normalize(normalizedRight.CrossProduct(normalizedUp), forward.Negate());
        // Depth is the visible height, but never less than 6 m in feet.
        var depth = Math.Max(6.0 / FeetToMeters, frame.VisibleHeightFeet);
        var transform = Transform.Identity;
        transform.Origin = frame.Center;
        transform.BasisX = normalizedRight;
        transform.BasisY = normalizedUp;
        transform.BasisZ = normalizedForward;
        return new BoundingBoxXYZ
        {
            Transform = transform,
            Min = new XYZ(-frame.VisibleWidthFeet / 2.0, -frame.VisibleHeightFeet / 2.0, -depth / 2.0),
            Max = new XYZ(frame.VisibleWidthFeet / 2.0, frame.VisibleHeightFeet / 2.0, depth / 2.0),
            Enabled = true
        };
    }

    /// <summary>
    /// Returns false when the payload is not a usable 2D view for this document.
    /// InvalidOperationException is rethrown so a framing failure reaches the caller, and any other
    /// error is logged and reported as false.
    /// </summary>
    private bool OpenNativeTwoDimensionalView(Lanrilor.Bcf.Core.BcfViewpoint viewpoint, out string summary)
    {
        summary = string.Empty;
        if (string.IsNullOrWhiteSpace(viewpoint?.CameraJson))
        {
            return false;
        }

        try
        {
            var payload = Json.Deserialize<RevitViewPayload>(viewpoint.CameraJson);
            if (payload == null ||
                payload.schema != "lanrilor-revit-view/2" ||
                (!payload.isModel2D && !payload.isNative2D))
            {
                return false;
            }

            // A payload with no documentKey is not rejected, but it does not count as the same
            // document either, which later blocks the numeric id lookup.
            var sameDocument = !string.IsNullOrWhiteSpace(payload.documentKey) &&
                               string.Equals(payload.documentKey, DocumentIdentity(Document), StringComparison.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(payload.documentKey) && !sameDocument)
            {
                return false;
            }

            Element element = null;
            if (!string.IsNullOrWhiteSpace(payload.viewUniqueId))
            {
                try { element = Document.GetElement(payload.viewUniqueId); }
                catch { }
            }

            // Numeric element ids are only tried inside the same document, because the unique id
            // may be missing or unresolved.
            if (element == null && sameDocument && payload.viewId > 0)
            {
                element = Document.GetElement(new ElementId(payload.viewId));
            }

            var view = element as View;
            if (view == null ||
                view.IsTemplate ||
                view is View3D ||
                (payload.isModel2D && !IsSupportedModelTwoDimensionalView(view)))
            {
                return false;
            }

            // The resolved view must still match the saved unique id and view type, so an id that
            // now points at a different view is refused.
            if (!string.IsNullOrWhiteSpace(payload.viewUniqueId) &&
                !string.Equals(view.UniqueId, payload.viewUniqueId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(payload.viewType) &&
                !string.Equals(view.ViewType.ToString(), payload.viewType, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The view is activated before framing. If framing then throws, the view stays active
            // and the error propagates.
            UiDocument.ActiveView = view;
            FrameTwoDimensionalView(viewpoint, payload.targetDistanceMetres);
            summary = TwoDimensionalViewLabel(view) + " « " + view.Name + " » restauré(e) nativement dans Revit.";
            return true;
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception exception)
        {
            RevitDiagnostics.Write("Vue Revit native indisponible | " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Rebuilds eye, forward and up from the camera, with the active view's own directions as
    /// fallbacks. It zooms a rectangle around the point targetDistance ahead of the eye. Every
    /// failure is rewrapped as InvalidOperationException, which OpenNativeTwoDimensionalView lets
    /// through.
    /// </summary>
    private void FrameTwoDimensionalView(Lanrilor.Bcf.Core.BcfViewpoint viewpoint, double targetDistanceMetres)
    {
        try
        {
            var camera = CameraInInternalCoordinates(viewpoint);
            var uiView = UiDocument.GetOpenUIViews().FirstOrDefault(item => item.ViewId == Document.ActiveView.Id);
            if (uiView == null)
            {
                throw new InvalidOperationException("La fenêtre de cette vue n'est pas encore disponible.");
            }

            var eye = new XYZ(camera.ViewPointX / FeetToMeters, camera.ViewPointY / FeetToMeters, camera.ViewPointZ / FeetToMeters);
            var forward = Normalize(new XYZ(camera.DirectionX, camera.DirectionY, camera.DirectionZ), SafeViewDirection(() => Document.ActiveView.ViewDirection, XYZ.BasisZ.Negate()));
            var up = Normalize(new XYZ(camera.UpX, camera.UpY, camera.UpZ), SafeViewDirection(() => Document.ActiveView.UpDirection, XYZ.BasisY));
            var right = Normalize(forward.CrossProduct(up), SafeViewDirection(() => Document.ActiveView.RightDirection, XYZ.BasisX));
            // A positive saved distance wins. Otherwise the distance is the larger of 10 m and
            // ViewToWorldScale, both in feet.
            var targetDistanceFeet = targetDistanceMetres > 0
                ? targetDistanceMetres / FeetToMeters
                : Math.Max(10.0 / FeetToMeters, camera.ViewToWorldScale / FeetToMeters);
            var target = eye + forward.Multiply(targetDistanceFeet);
            // The vertical radius is half of ViewToWorldScale, with a floor of 1 mm so the
            // rectangle never collapses.
            var verticalRadius = Math.Max(0.001 / FeetToMeters, camera.ViewToWorldScale / FeetToMeters / 2.0);
            var windowRectangle = uiView.GetWindowRectangle();
            var aspect = Math.Max(1.0, windowRectangle.Right - windowRectangle.Left) / Math.Max(1.0, windowRectangle.Bottom - windowRectangle.Top);
            var horizontalRadius = verticalRadius * aspect;
            uiView.ZoomAndCenterRectangle(
                target - right.Multiply(horizontalRadius) - up.Multiply(verticalRadius),
                target + right.Multiply(horizontalRadius) + up.Multiply(verticalRadius));
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException("La vue Revit a été ouverte, mais son cadrage n'a pas pu être restauré. " + exception.Message, exception);
        }
    }

    /// <summary>
    /// A box is usable only with both corners present and every extent above 0.001. A flat box,
    /// such as one of zero height, is rejected.
    /// </summary>
    private static bool UsableBox(BoundingBoxXYZ box) => box != null && box.Min != null && box.Max != null &&
        box.Max.X - box.Min.X > 0.001 && box.Max.Y - box.Min.Y > 0.001 && box.Max.Z - box.Min.Z > 0.001;

    /// <summary>
    /// Reuses the active view if it is the non-template 3D view named "LANRILOR BCF". Otherwise it
    /// finds one by that name, or creates an isometric view inside a transaction before activating
    /// it.
    /// </summary>
    private View3D EnsureThreeDimensionalView()
    {
        var document = Document ?? throw new InvalidOperationException("Aucune maquette Revit n'est ouverte.");
        var uiDocument = UiDocument ?? throw new InvalidOperationException("La fenêtre de la maquette Revit est introuvable.");
        if (document.ActiveView is View3D activeView && !activeView.IsTemplate &&
            string.Equals(activeView.Name, "LANRILOR BCF", StringComparison.OrdinalIgnoreCase))
        {
            return activeView;
        }

        var existing = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
            .FirstOrDefault(item => !item.IsTemplate && string.Equals(item.Name, "LANRILOR BCF", StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            var type = ThreeDimensionalViewType(document);
            using (var transaction = new Transaction(document, "LANRILOR — Créer la vue BCF"))
            {
                transaction.Start();
                existing = View3D.CreateIsometric(document, type.Id);
                // A failed rename is ignored, so the new view keeps Revit's default name.
                try { existing.Name = "LANRILOR BCF"; } catch { }
                transaction.Commit();
            }
        }

        // The view is activated only after the transaction has committed.
        uiDocument.ActiveView = existing;
        return existing;
    }

    public void FocusHost()
    {
        // Each step is null-conditional, so a missing application or pane does nothing.
        _application.Invoke()?.GetDockablePane(LanrilorRevitApplication.PaneId)?.Show();
    }

    /// <summary>
    /// Returns an empty string when no section box is active, and the JSON from CaptureBoxJson
    /// otherwise.
    /// </summary>
    private string CaptureSectionBox(View3D view)
    {
        if (!view.IsSectionBoxActive)
        {
            return string.Empty;
        }

        return CaptureBoxJson(view.GetSectionBox());
    }

    private static List<BcfClippingPlane> CaptureBoxPlanes(BoundingBoxXYZ box)
    {
        // An unusable box gives an empty plane list instead of degenerate planes.
        return UsableBox(box) ? BcfClippingBoxGeometry.FromBox(ToBcfBox(box)) : new List<BcfClippingPlane>();
    }

    private string CaptureBoxJson(BoundingBoxXYZ box)
    {
        if (!UsableBox(box))
        {
            return string.Empty;
        }

        // Corners and origin go through VectorMetres, while basis vectors stay unitless. The
        // document key lets a later restore check that it targets the same model.
        return Json.Serialize(new
        {
            schema = "lanrilor-section-box/2",
            enabled = true,
            documentKey = DocumentIdentity(Document),
            editFrame = "revit-internal-metres", isMetric = true, displayUnit = "m",
            min = VectorMetres(box.Min), max = VectorMetres(box.Max), origin = VectorMetres(box.Transform.Origin),
            basisX = Vector(box.Transform.BasisX), basisY = Vector(box.Transform.BasisY), basisZ = Vector(box.Transform.BasisZ)
        });
    }

}
