/*
 * Turns the active Revit view into a BCF viewpoint and turns a viewpoint back into a Revit view. A
 * capture stores the camera in shared metres, clipping planes, selected components and a PNG
 * snapshot, or for sheets, drafting views and legends only the view's own camera and image. Apply
 * reopens a native 2D view when it can; otherwise it orients a LANRILOR 3D view and restores its
 * section box, then frames selected objects, the topic's plan location or the stored camera. Other
 * entry points build a section-box view around a topic and place a marker with a label in a level
 * plan. RevitCameraMath derives perspective angles, and RevitComponentIndex builds a per-document
 * IFC GUID lookup in timed slices that later calls continue.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Lanrilor.Bcf.Core;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Lanrilor.Bcf.Tests")]

namespace Lanrilor.Bcf.Revit;

internal sealed partial class RevitBridge : ILanrilorViewHost
{
    /// <summary>
    /// Revit stores lengths in feet: multiplying by this gives metres and dividing converts back,
    /// so 10 m becomes about 32.81 ft.
    /// </summary>
    internal const double FeetToMeters = 0.3048;
    /// <summary>
    /// Stamped on every marker DirectShape; RevitComponentIndex skips elements carrying it, so
    /// markers never count as topic objects.
    /// </summary>
    internal const string LanrilorMarkerApplicationId = "LANRILOR.BCF.Manager";
    /// <summary>
    /// The marker is 6.5 mm high on paper, held between 0.25 m and 2 m in the model.
    /// </summary>
    private const double LanrilorMarkerPaperHeightMetres = 0.0065;
    /// <summary>
    /// Lower and upper bounds of the marker's model height; with LanrilorMarkerPaperHeightMetres
    /// they bound the paper-derived height.
    /// </summary>
    private const double LanrilorMarkerMinimumHeightMetres = 0.25;
    private const double LanrilorMarkerMaximumHeightMetres = 2.0;
    private const string LanrilorMarkerLabelTypeName = "LANRILOR BCF — Étiquette de repère";
    /// <summary>
    /// Tag written to payload.coordinateFrame when the camera was moved into shared coordinates in
    /// metres.
    /// </summary>
    private const string ThreeDimensionalFrame = "revit-shared-metres";
    /// <summary>
    /// Tag for cameras left in the view's own coordinates, which only the capturing document can
    /// interpret.
    /// </summary>
    private const string DocumentViewFrame = "revit-document-view";

    /// <summary>
    /// Kept as a factory and not as a cached UIApplication, so the properties below always read the
    /// current session.
    /// </summary>
    private readonly Func<UIApplication> _application;

    public RevitBridge(Func<UIApplication> application)
    {
        _application = application ?? throw new ArgumentNullException(nameof(application));
    }

    /// <summary>
    /// Read again on every access, so each call works on the document active at that moment.
    /// </summary>
    private UIDocument UiDocument => _application()?.ActiveUIDocument;
    private Document Document => UiDocument?.Document;

    /// <summary>
    /// This bridge always reports itself as the Revit 3D host, whatever view is active.
    /// </summary>
    public LanrilorHostKind HostKind => LanrilorHostKind.Revit3D;
    public bool HasDocument => Document != null;
    public string DocumentPath => Document?.PathName ?? string.Empty;
    /// <summary>
    /// French fallback title shown when no document is open.
    /// </summary>
    public string DocumentTitle => Document?.Title ?? "Projet Revit";

    /// <summary>
    /// A 3D view is stored as a BCF camera in shared metres with its section box; a plan, section
    /// or elevation as an orthographic camera with its clipping box, so another model can show it
    /// in 3D; a sheet, drafting view or legend only as an image that its own document reopens.
    /// </summary>
    public LanrilorCaptureResult CaptureCurrent(ProjectRepository repository)
    {
        if (repository == null) throw new ArgumentNullException(nameof(repository));
        var document = Document ?? throw new InvalidOperationException("Aucune maquette Revit n'est ouverte.");
        var view = document.ActiveView;
        if (view == null || view.IsTemplate) throw new InvalidOperationException("Ouvrez la vue Revit à capturer.");
        // The same key goes on both the viewpoint and the serialized payload.
        var documentKey = DocumentIdentity(document);
        var viewpoint = new BcfViewpoint { Guid = Guid.NewGuid().ToString("D"), SourceDocumentId = documentKey };
        // Apply recognises a Revit capture by this schema string, or by the older
        // "lanrilor-revit-camera/1", and then keeps the stored framing.
        var payload = new RevitViewPayload
        {
            schema = "lanrilor-revit-view/2",
            documentKey = documentKey,
            viewId = view.Id.Value,
            viewUniqueId = view.UniqueId,
            viewName = view.Name,
            viewType = view.ViewType.ToString()
        };
        // Stays null for snapshot-only captures, which have no model position.
        BcfPlanLocation anchor = null;
        if (view is View3D threeDimensional) CaptureThreeDimensionalView(threeDimensional, viewpoint, payload);
        else CaptureTwoDimensionalView(view, viewpoint, payload);
        // Snapshot-only views carry no model objects or anchor, so the selection and physical
        // anchor are read only for model views.
        if (!viewpoint.SnapshotOnly)
        {
            viewpoint.ComponentReferences = CaptureSelectedComponentReferences();
            // Blank IFC GUIDs are dropped, and GUIDs that differ only in letter case count once.
            viewpoint.ComponentGuids = viewpoint.ComponentReferences.Select(item => item.IfcGuid)
                .Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            anchor = CapturePhysicalAnchor();
        }
        // Serialized only after the capture helpers have filled coordinateFrame, the 2D flags and
        // the target distance.
        viewpoint.CameraJson = Json.Serialize(payload);
        // The file is named after the viewpoint and only recorded once the export succeeded.
        var snapshotFile = viewpoint.Guid + ".png";
        var snapshotPath = repository.GetSnapshotPath(snapshotFile);
        // If the export throws, the method leaves before SnapshotFile is set and returns no
        // result.
        CaptureViewport(snapshotPath);
        viewpoint.SnapshotFile = snapshotFile;
        RevitDiagnostics.Write("Vue capturée | " + viewpoint.DisplayName + " | contexte=" + LanrilorViewContext.Get(viewpoint));
        return new LanrilorCaptureResult { SnapshotPath = snapshotPath, Viewpoint = viewpoint, PlanLocation = anchor };
    }

    private void CaptureThreeDimensionalView(View3D view, BcfViewpoint viewpoint, RevitViewPayload payload)
    {
        // The orientation is in internal feet; forward, up and right form the basis used to
        // measure the visible frame.
        var orientation = view.GetOrientation();
        var eye = orientation.EyePosition;
        var forward = Normalize(orientation.ForwardDirection, XYZ.BasisY);
        var up = Normalize(orientation.UpDirection, XYZ.BasisZ);
        // Right comes from forward × up, so it is perpendicular to both.
        var right = Normalize(forward.CrossProduct(up), XYZ.BasisX);
        var frame = CurrentViewFrame(view, right, up, forward, allowFallback: false);
        // The target is the centre of the visible frame, measured along the view direction.
        var targetDistance = (frame.Center - eye).DotProduct(forward);
        var camera = Camera(eye, forward, up, !view.IsPerspective);
        // A perspective view keeps its angle, derived from visible height and target distance; an
        // orthographic view keeps its visible height in metres, so 50 ft becomes 15.24 m.
        if (view.IsPerspective) camera.FieldOfViewDegrees = RevitCameraMath.FieldOfViewDegrees(frame.VisibleHeightFeet, targetDistance);
        else camera.ViewToWorldScale = frame.VisibleHeightFeet * FeetToMeters;
        payload.coordinateFrame = ThreeDimensionalFrame;
        // A frame centre behind or on the eye is recorded as 0 and not as a negative distance.
        payload.targetDistanceMetres = targetDistance > 0 ? targetDistance * FeetToMeters : 0;
        // The camera is built from internal coordinates converted to metres, then moved into the
        // shared coordinate system.
        viewpoint.Camera = TransformCamera(camera, InternalToSharedTransform(Document));
        // Both forms are kept: the native box as JSON, and standard BCF planes, which are empty
        // when the section box is off.
        viewpoint.ClippingPlanesJson = CaptureSectionBox(view);
        viewpoint.ClippingPlanes = view.IsSectionBoxActive ? CaptureSharedBoxPlanes(view.GetSectionBox()) : new List<BcfClippingPlane>();
        viewpoint.ContextKind = "model3d";
        viewpoint.DisplayName = "Vue 3D Revit « " + view.Name + " »";
    }

    private void CaptureTwoDimensionalView(View view, BcfViewpoint viewpoint, RevitViewPayload payload)
    {
        // Revit's view direction points to the viewer; the BCF direction looks into the model.
        var forward = SafeViewDirection(() => view.ViewDirection, XYZ.BasisZ).Negate();
        var up = SafeViewDirection(() => view.UpDirection, XYZ.BasisY);
        var right = SafeViewDirection(() => view.RightDirection, XYZ.BasisX);
        var frame = CurrentViewFrame(view, right, up, forward);
        // The eye stands back from the frame centre by the distance FrameTwoDimensionalView uses.
        var distance = Math.Max(10.0 / FeetToMeters, frame.VisibleHeightFeet);
        // Stepping back against forward places the eye on the viewer's side, looking into the
        // frame centre.
        var camera = Camera(frame.Center - forward.Multiply(distance), forward, up, true);
        camera.ViewToWorldScale = frame.VisibleHeightFeet * FeetToMeters;
        payload.targetDistanceMetres = distance * FeetToMeters;
        viewpoint.DisplayName = TwoDimensionalViewLabel(view) + " « " + view.Name + " »";
        if (!IsSupportedModelTwoDimensionalView(view))
        {
            // A sheet, drafting view or legend is not in model space: its camera stays in the
            // view's own coordinates and only its document can reopen it.
            payload.isNative2D = true;
            payload.snapshotOnly = true;
            payload.coordinateFrame = DocumentViewFrame;
            // Not transformed to shared coordinates, because the view's own coordinates are not
            // model space.
            viewpoint.Camera = camera;
            viewpoint.SnapshotOnly = true;
            viewpoint.ContextKind = "document2d";
            return;
        }
        // The clipping box comes from the frame and the view axes, so another model can cut its 3D
        // view to the plan or section depth.
        var box = CaptureTwoDimensionalClippingBox(view, frame, right, up, forward);
        payload.isModel2D = true;
        payload.coordinateFrame = ThreeDimensionalFrame;
        viewpoint.Camera = TransformCamera(camera, InternalToSharedTransform(Document));
        viewpoint.ClippingPlanesJson = CaptureBoxJson(box);
        viewpoint.ClippingPlanes = CaptureSharedBoxPlanes(box);
        viewpoint.ContextKind = "model2d";
    }

    /// <summary>
    /// Only the eye position is scaled to metres; direction and up are unit vectors and stay as
    /// they are.
    /// </summary>
    private static BcfCamera Camera(XYZ eye, XYZ forward, XYZ up, bool orthographic) => new BcfCamera
    {
        IsOrthographic = orthographic,
        ViewPointX = eye.X * FeetToMeters,
        ViewPointY = eye.Y * FeetToMeters,
        ViewPointZ = eye.Z * FeetToMeters,
        DirectionX = forward.X,
        DirectionY = forward.Y,
        DirectionZ = forward.Z,
        UpX = up.X,
        UpY = up.Y,
        UpZ = up.Z
    };

    /// <summary>
    /// Takes the first 3D view family type the collector yields and throws when the model has none.
    /// </summary>
    private static ViewFamilyType ThreeDimensionalViewType(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .FirstOrDefault(item => item.ViewFamily == ViewFamily.ThreeDimensional)
        ?? throw new InvalidOperationException("Aucun type de vue 3D n'est disponible dans cette maquette.");

    /// <summary>
    /// Without a topic there is no plan location to frame, and the summary text is discarded.
    /// </summary>
    public void Apply(BcfViewpoint viewpoint) => Apply(null, viewpoint);

    /// <summary>
    /// A 2D viewpoint reopens its own Revit view. Elsewhere a plan or section is shown in the
    /// LANRILOR 3D view through its camera and clipping box, while a sheet or drafting view is
    /// refused. A 3D viewpoint sets the camera and section box; objects of another host's
    /// viewpoint are selected and framed, or its plan location is, and a Revit capture keeps its
    /// own framing.
    /// </summary>
    public string Apply(BcfTopic topic, BcfViewpoint viewpoint)
    {
        if (viewpoint == null) throw new ArgumentNullException(nameof(viewpoint));
        if (Document == null) throw new InvalidOperationException("Aucune maquette Revit n'est ouverte.");
        var native = NativeViewPayload(viewpoint);
        var context = LanrilorViewContext.Get(viewpoint);
        // The "document2d" context also catches a 2D viewpoint whose payload could not be read.
        var twoDimensional = native?.isModel2D == true || native?.isNative2D == true || context == "document2d";
        if (twoDimensional)
        {
            // Reopening the original Revit view wins; its summary is returned and the 3D path is
            // skipped.
            if (OpenNativeTwoDimensionalView(viewpoint, out var summary)) return summary;
            // Only a model plan or section with a camera may fall back to the 3D view; sheets,
            // drafting views and snapshot-only captures stop here.
            if (native?.isModel2D != true || viewpoint.SnapshotOnly || viewpoint.Camera == null)
                throw new InvalidOperationException("Cette feuille ou vue de dessin reste consultable comme image ; elle ne peut être ouverte que dans son document Revit d'origine.");
        }

        var camera = CameraInInternalCoordinates(viewpoint);
        var view = EnsureThreeDimensionalView();
        // The stored camera is in metres, so each coordinate is divided back into internal feet.
        var eye = new XYZ(camera.ViewPointX / FeetToMeters, camera.ViewPointY / FeetToMeters, camera.ViewPointZ / FeetToMeters);
        // A missing or zero direction falls back to looking straight down.
        var forward = Normalize(new XYZ(camera.DirectionX, camera.DirectionY, camera.DirectionZ), XYZ.BasisZ.Negate());
        // Revit needs an up direction exactly perpendicular to the view direction.
        var rawUp = new XYZ(camera.UpX, camera.UpY, camera.UpZ);
        // Removes the part of up that lies along forward; forward (0,0,-1) with up (0,1,0.2) gives
        // (0,1,0). When up is parallel to forward, almost nothing is left.
        var up = Normalize(rawUp - forward.Multiply(rawUp.DotProduct(forward)), XYZ.Zero);
        if (up.GetLength() < 0.5)
        {
            // Z serves as helper unless the view is nearly vertical (|Z| ≥ 0.95); looking straight
            // down, Y is used and up becomes (0,1,0).
            var helper = Math.Abs(forward.Z) < 0.95 ? XYZ.BasisZ : XYZ.BasisY;
            up = Normalize(helper - forward.Multiply(helper.DotProduct(forward)), XYZ.BasisY);
        }
        // Changing a view's orientation modifies the document, so it needs its own transaction.
        using (var transaction = new Transaction(Document, "LANRILOR — Restaurer la vue BCF"))
        {
            transaction.Start();
            view.SetOrientation(new ViewOrientation3D(eye, up, forward));
            transaction.Commit();
        }
        // The section box is applied after the orientation, with the camera and basis just
        // computed.
        ApplySectionBox(view, NativeSectionBoxForDocument(viewpoint), StandardPlanesInInternalCoordinates(viewpoint), camera, eye, forward, up);

        var revitCapture = native?.schema == "lanrilor-revit-view/2" || native?.schema == "lanrilor-revit-camera/1";
        // Objects are selected for every viewpoint; the flag only decides which framing is kept.
        var selected = SelectAndFrameComponents(viewpoint.ComponentReferences, viewpoint.ComponentGuids, view);
        string framing;
        // A viewpoint from another host frames its selected objects, or failing that the topic's
        // plan location; a Revit capture, or one with neither, restores the stored camera.
        if (selected && !revitCapture)
        {
            framing = "objets du sujet sélectionnés et cadrés";
        }
        else if (!revitCapture && FramePlanLocationInTransaction(topic?.PlanLocation, view, camera, forward, up, viewpoint.CameraJson))
        {
            framing = "cadrage sur le repère du sujet";
        }
        else
        {
            FrameView(camera, eye, forward, up, viewpoint.CameraJson);
            framing = "caméra BCF restaurée" + (selected ? ", objets du sujet sélectionnés" : string.Empty);
        }
        // A 2D viewpoint that reached this point is a plan or section from another document shown
        // in 3D.
        var result = (twoDimensional ? "Vue 2D d'un autre document montrée en 3D dans « " : "Vue BCF appliquée dans « ") + view.Name + " » : " + framing
            + (view.IsSectionBoxActive ? ", zone de coupe restaurée." : ".");
        RevitDiagnostics.Write("Vue BCF appliquée | " + result);
        return result;
    }

    /// <summary>
    /// Wraps FramePlanLocation in its own transaction and commits whether or not framing succeeded;
    /// an exception skips Commit.
    /// </summary>
    private bool FramePlanLocationInTransaction(BcfPlanLocation location, View3D view, BcfCamera camera, XYZ forward, XYZ up, string nativeCameraJson)
    {
        using (var transaction = new Transaction(Document, "LANRILOR — Cadrer le repère BCF"))
        {
            transaction.Start();
            var framed = FramePlanLocation(location, view, camera, forward, up, nativeCameraJson);
            transaction.Commit();
            return framed;
        }
    }

    /// <summary>
    /// Opens a 3D view named after the topic whose section box encloses the topic's objects, or
    /// a 4 m cube around its plan location when no object is found.
    /// </summary>
    public string CreateSectionBoxView(BcfTopic topic, BcfViewpoint viewpoint)
    {
        if (topic == null) throw new ArgumentNullException(nameof(topic));
        var document = Document ?? throw new InvalidOperationException("Aucune maquette Revit n'est ouverte.");
        XYZ minimum = null, maximum = null;
        // Bounds of the topic's objects are tried first; the plan location is used only when none
        // were found.
        ResolveViewpointBounds(viewpoint, ref minimum, ref maximum);
        var basis = "des objets du sujet";
        PlanLocationResolution resolution = null;
        if ((minimum == null || maximum == null) && UsablePlanLocation(topic.PlanLocation))
        {
            resolution = ResolvePlanLocationCached(topic, viewpoint);
            if (resolution?.Point != null)
            {
                // Two metres on each side gives a 4 m cube, about 6.56 ft per half side in
                // internal units.
                var half = new XYZ(2.0 / FeetToMeters, 2.0 / FeetToMeters, 2.0 / FeetToMeters);
                minimum = resolution.Point - half;
                maximum = resolution.Point + half;
                basis = "du repère du sujet (" + resolution.SourceLabel + ")";
            }
        }
        if (minimum == null || maximum == null)
            throw new InvalidOperationException("Aucun objet ni repère de ce sujet n'a été trouvé dans cette maquette. Sélectionnez l'objet physique du sujet puis actualisez sa vue.");

        // The box is padded by a tenth of its diagonal, and at least 0.5 m, on every side.
        var padding = Math.Max(0.5 / FeetToMeters, (maximum - minimum).GetLength() * 0.1);
        var offset = new XYZ(padding, padding, padding);
        var box = new BoundingBoxXYZ { Min = minimum - offset, Max = maximum + offset, Transform = Transform.Identity, Enabled = true };
        var name = "LANRILOR BCF — Sujet #" + topic.Index.ToString("000");
        // A non-template view with the same name, compared case-insensitively in the current
        // culture, is reused so repeat calls do not multiply views.
        var view = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
            .FirstOrDefault(item => !item.IsTemplate && string.Equals(item.Name, name, StringComparison.CurrentCultureIgnoreCase));
        using (var transaction = new Transaction(document, "LANRILOR — Créer la vue de coupe BCF"))
        {
            transaction.Start();
            if (view == null)
            {
                view = View3D.CreateIsometric(document, ThreeDimensionalViewType(document).Id);
                // A failed rename keeps Revit's default name and does not abort the transaction.
                try { view.Name = UniqueViewName(name); } catch { }
            }
            // A reused view also gets the new box, replacing its previous section box.
            view.SetSectionBox(box);
            view.IsSectionBoxActive = true;
            transaction.Commit();
        }
        // The view is activated after commit, then framed on the padded box.
        UiDocument.ActiveView = view;
        FrameBounds(box.Min, box.Max, view);
        // The anchor element is highlighted only when the plan location supplied the box.
        if (resolution != null) HighlightAnchorElement(resolution);
        return "Vue 3D « " + view.Name + " » ouverte avec une zone de coupe autour " + basis + ".";
    }

    /// <summary>
    /// Resolves the topic's plan location in this model, opens the LANRILOR plan of its level,
    /// places or moves the topic's marker and label there, selects the anchor object and frames
    /// the point, again once Revit has settled the view.
    /// </summary>
    public string LocalizeInPlan(BcfTopic topic, BcfViewpoint viewpoint)
    {
        if (topic == null) throw new ArgumentNullException(nameof(topic));
        if (Document == null) throw new InvalidOperationException("Aucune maquette Revit n'est ouverte.");
        if (!UsablePlanLocation(topic.PlanLocation))
            throw new InvalidOperationException("Ce sujet n'a pas encore de repère de plan exploitable. Sélectionnez son objet physique puis actualisez sa vue.");
        var resolution = ResolvePlanLocationCached(topic, viewpoint)
            ?? throw new InvalidOperationException("Le repère de ce sujet ne correspond à aucune maquette chargée dans Revit.");
        // The level is chosen from the resolved point and the level name stored with the location.
        var level = FindLevelForPoint(resolution.Point, topic.PlanLocation.Level)
            ?? throw new InvalidOperationException("Aucun niveau Revit ne permet de situer ce sujet en plan.");
        var view = FindOrCreatePlanView(level, resolution.Link)
            ?? throw new InvalidOperationException("Aucune vue en plan n'est disponible pour le niveau « " + level.Name + " ».");

        // Computed before the transaction because the logo height depends on the plan's scale.
        var logoHeight = MarkerLogoHeightMetres(view);
        using (var transaction = new Transaction(Document, "LANRILOR — Placer le repère BCF"))
        {
            transaction.Start();
            var categoryId = GetLanrilorMarkerCategoryId();
            // The marker type depends on logo height and view scale, so plans at different scales
            // get different types.
            var type = FindOrCreateLanrilorMarkerType(FindOrCreateLanrilorMarkerMaterial(), categoryId, logoHeight, view.Scale);
            var marker = FindLanrilorMarker(topic.Guid);
            if (marker == null)
            {
                // A new marker is tagged with the application id and the topic GUID, then recorded
                // in the marker index so later calls find it.
                marker = DirectShape.CreateElementInstance(Document, type.Id, categoryId, MarkerDefinitionId(view.Scale), Transform.Identity);
                marker.ApplicationId = LanrilorMarkerApplicationId;
                // A null topic GUID is stored as an empty string.
                marker.ApplicationDataId = topic.Guid ?? string.Empty;
                RememberLanrilorMarker(topic.Guid, marker.Id);
            }
            // Moving runs for existing markers as well, so a marker follows an updated location.
            MoveLanrilorMarkerTo(marker, resolution.Point, logoHeight);
            EnsureLanrilorSharedParameters();
            SetLanrilorSharedParameterValues(marker, topic);
            // The mark is "BCF-" plus the zero-padded index, so topic 7 becomes "BCF-007".
            SetMarkerParameter(marker, BuiltInParameter.ALL_MODEL_MARK, "BCF-" + topic.Index.ToString("000"));
            SetMarkerParameter(marker, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, topic.Title);
            ApplyLanrilorMarkerGraphics(view, marker.Id);
            UpsertLanrilorMarkerLabel(topic, resolution.Point, view);
            transaction.Commit();
        }

        UiDocument.ActiveView = view;
        HighlightAnchorElement(resolution);
        // Six metres each side gives a 12 m square, about 19.69 ft per half side.
        const double halfExtent = 6.0 / FeetToMeters;
        var offset = new XYZ(halfExtent, halfExtent, 0);
        // The immediate zoom uses the active UI view if one is open; the scheduled zoom repeats it
        // for this view id and document.
        UiDocument.GetOpenUIViews().FirstOrDefault(IsActiveUIView)?.ZoomAndCenterRectangle(resolution.Point - offset, resolution.Point + offset);
        LanrilorRevitApplication.SchedulePlanZoom(view.Id, resolution.Point, halfExtent, DocumentIdentity(Document));
        RevitDiagnostics.Write("Sujet localisé en plan | #" + topic.Index.ToString("000") + " | " + resolution.Evidence);
        return "Sujet #" + topic.Index.ToString("000") + " localisé dans « " + view.Name + " » (" + level.Name + ") · " + resolution.SourceLabel + ".";
    }

    private DirectShape FindLanrilorMarker(string topicGuid)
    {
        if (string.IsNullOrWhiteSpace(topicGuid) || Document == null) return null;
        // The index maps topic GUIDs to marker element ids.
        var index = LanrilorMarkerIndex();
        if (!index.TryGetValue(topicGuid, out var markerId)) return null;
        // Only a valid DirectShape counts; any other element under that id is treated as missing.
        if (Document.GetElement(markerId) is DirectShape marker && marker.IsValidObject) return marker;
        // A marker deleted by hand leaves its entry behind; it is dropped so a new one is placed.
        index.Remove(topicGuid);
        return null;
    }
}

internal static class RevitCameraMath
{
    /// <summary>
    /// Returns the absolute projection of (dx, dy, dz) on the up vector; (0,0,12) with up (0,0,1)
    /// gives 12. Heights of 0.001 or less, NaN or infinity throw.
    /// </summary>
    internal static double VisibleHeight(double dx, double dy, double dz, double upX, double upY, double upZ)
    {
        double height = Math.Abs((dx * upX) + (dy * upY) + (dz * upZ));
        if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0.001)
            throw new InvalidOperationException("La hauteur visible de la vue Revit ne peut pas être déterminée.");

        return height;
    }

    internal static double FieldOfViewDegrees(double visibleHeight, double targetDistance)
    {
        if (visibleHeight <= 0 || targetDistance <= 0
            || double.IsNaN(visibleHeight) || double.IsInfinity(visibleHeight)
            || double.IsNaN(targetDistance) || double.IsInfinity(targetDistance))
        {
            throw new InvalidOperationException("Le cadrage de la caméra perspective Revit est invalide.");
        }

        // For example, a 10 ft visible height at 10 ft distance gives 2·atan(0.5) ≈ 53.13°.
        double degrees = 2.0 * Math.Atan(visibleHeight / (2.0 * targetDistance)) * 180.0 / Math.PI;
        // Angles at or below 0.01° or at or above 179° throw.
        if (degrees <= 0.01 || degrees >= 179.0)
            throw new InvalidOperationException("L'angle de la caméra perspective Revit ne peut pas être déterminé.");

        return degrees;
    }
}

internal static class RevitComponentIndex
{
    /// <summary>
    /// One entry per document, kept until Invalidate or Clear, or until WarmPendingIndexes finds
    /// its document invalid.
    /// </summary>
    private static readonly Dictionary<Document, Entry> Entries = [];

    internal static IEnumerable<Element> Find(
        Document document,
        IEnumerable<string> guids,
        Func<Document, Element, string> readGuid)
    {
        // The first call for a document creates the entry, which collects every non-type element
        // id at once; later calls reuse it with its original GUID reader.
        if (!Entries.TryGetValue(document, out Entry? entry))
        {
            entry = new Entry(document, readGuid);
            Entries[document] = entry;
        }
        // Each call indexes for up to 40 ms and throws until the whole document is indexed, so
        // callers retry later.
        Advance(entry, 40);
        if (!entry.Complete)
        {
            throw new InvalidOperationException(
                $"L'index des objets IFC se prépare dans Revit ({entry.Position}/{entry.Ids.Count}). La maquette reste utilisable ; recommencez dans quelques instants. Les références Revit natives n'ont pas besoin de cet index.");
        }

        // GUIDs are deduplicated case-insensitively and blank or unknown ones skipped; ids are
        // flattened and deduplicated, then resolved, and deleted or invalid elements dropped.
        return (guids ?? Enumerable.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(guid => !string.IsNullOrWhiteSpace(guid) && entry.ByIfc.ContainsKey(guid))
            .SelectMany(guid => entry.ByIfc[guid])
            .Distinct()
            .ToList()
            .Select(document.GetElement)
            .Where(element => element is not null && element.IsValidObject)
            .ToList()!;
    }

    /// <summary>
    /// Shares one time budget across all documents, working on a copy of the entries so invalid
    /// ones can be removed while looping.
    /// </summary>
    internal static void WarmPendingIndexes(int budgetMilliseconds = 20)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        foreach (Entry entry in Entries.Values.ToList())
        {
            if (!entry.Document.IsValidObject)
            {
                Entries.Remove(entry.Document);
                continue;
            }
            if (!entry.Complete)
                Advance(entry, Math.Max(1, budgetMilliseconds - (int)stopwatch.ElapsedMilliseconds));
            if (stopwatch.ElapsedMilliseconds >= budgetMilliseconds)
                return;
        }
    }

    /// <summary>
    /// A null document is ignored; after removal the next Find rebuilds the index from scratch.
    /// </summary>
    internal static void Invalidate(Document? document)
    {
        if (document is not null)
            Entries.Remove(document);
    }

    internal static void Clear() => Entries.Clear();

    /// <summary>
    /// The time is checked before each element, so a slow element can overrun the budget.
    /// </summary>
    private static void Advance(Entry entry, int budgetMilliseconds)
    {
        if (entry.Complete)
            return;

        Stopwatch stopwatch = Stopwatch.StartNew();
        while (entry.Position < entry.Ids.Count && stopwatch.ElapsedMilliseconds < budgetMilliseconds)
        {
            // Position advances before filtering, so skipped elements are never visited again.
            Element? element = entry.Document.GetElement(entry.Ids[entry.Position++]);
            // Views, levels, link instances, non-model categories and LANRILOR markers never enter
            // the index.
            if (element is null || element is View || element is Level || element is RevitLinkInstance)
                continue;
            if (element.Category?.CategoryType != CategoryType.Model)
                continue;
            if (element is DirectShape created && created.ApplicationId == RevitBridge.LanrilorMarkerApplicationId)
                continue;
            string guid = entry.ReadGuid(entry.Document, element);
            if (string.IsNullOrWhiteSpace(guid))
                continue;
            // A GUID can map to several elements, so each key holds a list.
            if (!entry.ByIfc.TryGetValue(guid, out List<ElementId>? ids))
                entry.ByIfc[guid] = ids = [];
            ids.Add(element.Id);
        }
        // Advance returns early once complete, so only the call that reaches the end writes this
        // line.
        if (entry.Complete)
            RevitDiagnostics.Write($"Index IFC prêt | document={entry.Document.Title} | objets={entry.Position} | guid={entry.ByIfc.Count}");
    }

    private sealed class Entry(Document document, Func<Document, Element, string> readGuid)
    {
        internal Document Document { get; } = document;
        internal Func<Document, Element, string> ReadGuid { get; } = readGuid;
        /// <summary>
        /// Captured once when the entry is created; elements added later are not indexed until the
        /// entry is invalidated.
        /// </summary>
        internal List<ElementId> Ids { get; } = new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds().ToList();
        internal int Position { get; set; }
        internal Dictionary<string, List<ElementId>> ByIfc { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal bool Complete => Position >= Ids.Count;
    }
}
