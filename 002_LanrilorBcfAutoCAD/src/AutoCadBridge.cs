/*
 * Captures and restores 2D drawing views for the coordination panel, always working on the drawing
 * that is active when the call is made. CaptureCurrent reads the current view under a document
 * lock and stores it twice: once as a versioned JSON payload holding every native view field, and
 * once as an orthographic BCF camera. It then writes a PNG of the active viewport, named after the
 * new viewpoint GUID. Apply uses the JSON payload and falls back to the standard camera only when
 * that JSON is blank. Both restore paths check every number before they change the view. Snapshot
 * sizing turns viewport extents into a pixel rectangle held within fixed limits.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsSystem;
using Autodesk.AutoCAD.Windows;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.AutoCAD;

internal sealed class AutoCadBridge : ILanrilorViewHost {
    /// <summary>
    /// Limits for a snapshot: each side may be at most 32768 pixels and the area at most 100
    /// million pixels, so a 20000 × 20000 request is refused even though each side alone passes.
    /// </summary>
    private const int MaxSnapshotDimension = 32768;
    private const long MaxSnapshotPixels = 100_000_000;

    /// <summary>
    /// This is read again on every access, so each call sees whichever drawing is active at that
    /// moment, and null when none is open.
    /// </summary>
    private Document? Document => Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
    public LanrilorHostKind HostKind => LanrilorHostKind.AutoCad2D;
    public bool HasDocument => Document != null;
    public string DocumentPath => Document?.Database?.Filename ?? string.Empty;
    public string DocumentTitle => Document?.Name ?? "Plan AutoCAD";

    /// <summary>
    /// The `using` lock lasts until the method returns, so it covers both reading the view and
    /// taking the snapshot.
    /// </summary>
    public LanrilorCaptureResult CaptureCurrent(ProjectRepository repository) {
        var document = Document;
        if (document == null) throw new InvalidOperationException("Ouvrez un plan AutoCAD.");
        using var _ = document.LockDocument();
        using var current = document.Editor.GetCurrentView();
        // The layout is stored so that ApplyNativeView can switch back to it before restoring the
        // view fields.
        var layout = LayoutManager.Current.CurrentLayout ?? string.Empty;
        // The BCF camera takes the view target as its point, a fixed world Y up vector, and the
        // view height as its scale; a 300 × 200 view gives a ViewToWorldScale of 200. Twist
        // and center survive only in the JSON payload.
        var viewpoint = new BcfViewpoint {
            Guid = Guid.NewGuid().ToString("D"),
            DisplayName = "Vue AutoCAD 2D",
            CameraJson = Json.Serialize(new AutoCadViewPayload {
                schema = "lanrilor-autocad-view/1",
                layout = layout,
                centerX = current.CenterPoint.X,
                centerY = current.CenterPoint.Y,
                targetX = current.Target.X,
                targetY = current.Target.Y,
                targetZ = current.Target.Z,
                directionX = current.ViewDirection.X,
                directionY = current.ViewDirection.Y,
                directionZ = current.ViewDirection.Z,
                width = current.Width,
                height = current.Height,
                twist = current.ViewTwist
            }),
            Camera = new BcfCamera {
                IsOrthographic = true,
                ViewPointX = current.Target.X,
                ViewPointY = current.Target.Y,
                ViewPointZ = current.Target.Z,
                DirectionX = -current.ViewDirection.X,
                DirectionY = -current.ViewDirection.Y,
                DirectionZ = -current.ViewDirection.Z,
                UpX = 0,
                UpY = 1,
                UpZ = 0,
                ViewToWorldScale = current.Height
            }
        };
        // Reusing the viewpoint GUID gives each capture its own file name. SnapshotFile is set
        // only after CaptureViewport returns, so a failed capture throws without producing a
        // result.
        var snapshotFile = viewpoint.Guid + ".png";
        var snapshotPath = repository.GetSnapshotPath(snapshotFile);
        CaptureViewport(document, snapshotPath);
        viewpoint.SnapshotFile = snapshotFile;
        return new LanrilorCaptureResult { Viewpoint = viewpoint, SnapshotPath = snapshotPath };
    }

    /// <summary>
    /// The drawing check runs before the null check on viewpoint. A non-blank CameraJson always
    /// wins, even when a Camera is present. Unreadable or incompatible JSON throws rather than
    /// falling back to the camera.
    /// </summary>
    public void Apply(BcfViewpoint viewpoint) {
        var document = Document;
        if (document == null) throw new InvalidOperationException("Ouvrez un plan AutoCAD.");
        if (viewpoint is null) throw new ArgumentNullException(nameof(viewpoint));
        if (string.IsNullOrWhiteSpace(viewpoint.CameraJson)) {
            ApplyStandardBcfCamera(document, viewpoint.Camera);
            return;
        }
        ApplyNativeView(document, ReadNativeView(viewpoint.CameraJson));
    }

    public void FocusHost() => Autodesk.AutoCAD.ApplicationServices.Application.MainWindow.Focus();

    /// <summary>
    /// Property names of AutoCadViewPayload are written exactly as declared, so the lowercase names
    /// are the JSON keys; renaming one would stop saved views from being read.
    /// </summary>
    private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new();

    /// <summary>
    /// ReadNativeView accepts this only when schema equals lanrilor-autocad-view/1.
    /// </summary>
    internal sealed class AutoCadViewPayload {
        public string? schema { get; set; }
        public string? layout { get; set; }
        public double centerX { get; set; }
        public double centerY { get; set; }
        public double targetX { get; set; }
        public double targetY { get; set; }
        public double targetZ { get; set; }
        public double directionX { get; set; }
        public double directionY { get; set; }
        public double directionZ { get; set; }
        public double width { get; set; }
        public double height { get; set; }
        public double twist { get; set; }
    }

    /// <summary>
    /// The field order matches the Win32 RECT that GetClientRect fills, so it must not change.
    /// </summary>
    private struct Rect {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Parse failures are wrapped, with the original exception kept as the inner one. After
    /// parsing, any non-finite number, a direction shorter than 1e-6, or a width or height of zero
    /// or less is refused.
    /// </summary>
    private static AutoCadViewPayload ReadNativeView(string json) {
        AutoCadViewPayload? data;
        try {
            data = Json.Deserialize<AutoCadViewPayload>(json);
        } catch (Exception ex) {
            throw new InvalidOperationException("Le contexte AutoCAD 2D de ce sujet est illisible.", ex);
        }
        if (data is null || data.schema != "lanrilor-autocad-view/1") throw new InvalidOperationException("Ce sujet ne contient pas de contexte AutoCAD 2D compatible.");
        if (!AllFinite(data.centerX, data.centerY, data.targetX, data.targetY, data.targetZ, data.directionX, data.directionY, data.directionZ, data.width, data.height, data.twist) ||
            VectorLength(data.directionX, data.directionY, data.directionZ) < 1e-6 || data.width <= 0 || data.height <= 0) {
            throw new InvalidOperationException("Le contexte AutoCAD 2D de ce sujet contient une caméra invalide.");
        }
        return data;
    }

    /// <summary>
    /// The layout is switched before the current view is read, so the view fields apply to the
    /// restored layout; a blank layout leaves the current one in place. SetCurrentView commits the
    /// edited copy, and Regen then redraws the drawing.
    /// </summary>
    private static void ApplyNativeView(Document document, AutoCadViewPayload data) {
        using var _ = document.LockDocument();
        if (!string.IsNullOrWhiteSpace(data.layout)) LayoutManager.Current.CurrentLayout = data.layout;
        using (var view = document.Editor.GetCurrentView()) {
            view.CenterPoint = new Point2d(data.centerX, data.centerY);
            view.Target = new Point3d(data.targetX, data.targetY, data.targetZ);
            view.ViewDirection = new Vector3d(data.directionX, data.directionY, data.directionZ);
            view.Width = data.width;
            view.Height = data.height;
            view.ViewTwist = data.twist;
            document.Editor.SetCurrentView(view);
        }
        document.Editor.Regen();
    }

    /// <summary>
    /// Only orthographic cameras are accepted. The scale becomes the view height, and the width
    /// follows the current window aspect: a 400 × 200 view gives aspect 2, so a scale of 50 yields
    /// height 50 and width 100. Twist is reset to zero.
    /// </summary>
    private static void ApplyStandardBcfCamera(Document document, BcfCamera? camera) {
        if (camera is null || !camera.IsOrthographic) throw new InvalidOperationException("Ce sujet ne contient pas de caméra BCF orthogonale exploitable dans AutoCAD.");
        if (!AllFinite(camera.ViewPointX, camera.ViewPointY, camera.ViewPointZ, camera.DirectionX, camera.DirectionY, camera.DirectionZ, camera.UpX, camera.UpY, camera.UpZ, camera.ViewToWorldScale) ||
            VectorLength(camera.DirectionX, camera.DirectionY, camera.DirectionZ) < 1e-6 || camera.ViewToWorldScale <= 1e-6) {
            throw new InvalidOperationException("La caméra BCF standard de ce sujet est invalide.");
        }
        using var _ = document.LockDocument();
        using var view = document.Editor.GetCurrentView();
        // Aspect falls back to 1 when the current height is near zero or not finite, and it is
        // never allowed below 0.001.
        var aspect = view.Height > 1e-6 && IsFinite(view.Width) && IsFinite(view.Height) ? Math.Max(view.Width / view.Height, 0.001) : 1;
        // Un point BCF seul identifie l'origine de la vue, pas son centre écran.
        // Un plan 2D d'AutoCAD conserve ce centre écran à l'origine par défaut.
        view.CenterPoint = Point2d.Origin;
        view.Target = new Point3d(camera.ViewPointX, camera.ViewPointY, camera.ViewPointZ);
        // The length check above guarantees GetNormal receives a vector that is not zero.
        view.ViewDirection = new Vector3d(camera.DirectionX, camera.DirectionY, camera.DirectionZ).GetNormal().Negate();
        view.Height = camera.ViewToWorldScale;
        view.Width = Math.Max(camera.ViewToWorldScale * aspect, 0.001);
        view.ViewTwist = 0;
        document.Editor.SetCurrentView(view);
        document.Editor.Regen();
    }

    /// <summary>
    /// Returns true for an empty argument list.
    /// </summary>
    private static bool AllFinite(params double[] values) {
        foreach (var value in values) if (!IsFinite(value)) return false;
        return true;
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    private static double VectorLength(double x, double y, double z) => Math.Sqrt(x * x + y * y + z * z);

    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetClientRect(IntPtr handle, out Rect rectangle);

    /// <summary>
    /// UpdateScreen runs first so the image shows the view as it now stands. CVPORT names the
    /// active viewport whose graphics view is captured. An image narrower or shorter than 2 pixels
    /// counts as a failure.
    /// </summary>
    private static void CaptureViewport(Document document, string target) {
        if (document == null) throw new ArgumentNullException(nameof(document));
        document.Editor.UpdateScreen();
        var activeViewport = Convert.ToInt32(Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("CVPORT"), CultureInfo.InvariantCulture);
        var graphicsView = document.GraphicsManager.GetCurrentAcGsView(activeViewport);
        if (graphicsView == null || !graphicsView.IsValid) throw new InvalidOperationException("La zone de dessin AutoCAD active est introuvable.");
        var pixels = SnapshotRectangle(document, graphicsView.ViewportExtents);
        using var bitmap = graphicsView.GetSnapshot(pixels);
        if (bitmap is null || bitmap.Width < 2 || bitmap.Height < 2) throw new InvalidOperationException("AutoCAD n'a pas produit d'image pour la zone de dessin active.");
        bitmap.Save(target, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>
    /// Corners are sorted first, so reversed extents still give left &lt; right. Extents within
    /// 0..1 (with a 1e-6 tolerance) are scaled to pixels, first from SCREENSIZE and then from the
    /// window client size. If neither conversion works, or the extents are already in pixels, they
    /// are only rounded outward. Example: extents 0..1 × 0..1 with a SCREENSIZE of 1600 × 900 give
    /// a 1600 × 900 rectangle at 0,0. Unconverted 0..1 extents round to a width of 1, which
    /// PixelRectangle refuses.
    /// </summary>
    private static System.Drawing.Rectangle SnapshotRectangle(Document document, Extents2d viewportExtents) {
        // GetSnapshot attend un rectangle en pixels. Les limites du viewport courant servent de référence,
        // qu'il s'agisse de valeurs normalisées ou déjà exprimées en pixels.
        var left = Math.Min(viewportExtents.MinPoint.X, viewportExtents.MaxPoint.X);
        var bottom = Math.Min(viewportExtents.MinPoint.Y, viewportExtents.MaxPoint.Y);
        var right = Math.Max(viewportExtents.MinPoint.X, viewportExtents.MaxPoint.X);
        var top = Math.Max(viewportExtents.MinPoint.Y, viewportExtents.MaxPoint.Y);
        if (!AllFinite(left, bottom, right, top) || right <= left || top <= bottom) throw new InvalidOperationException("La zone de dessin AutoCAD active possède des limites invalides.");

        if (IsNormalizedViewport(left, bottom, right, top)) {
            // Certains hôtes renvoient encore des limites normalisées. Les dimensions fiables du contrôle
            // permettent alors de les convertir ; autrement, la capture est refusée plutôt que de produire
            // un rectangle infime qui fait échouer GetSnapshot.
            if (TryGetCurrentViewportPixelSize(out var pixelSize)) return PixelRectangle(left * pixelSize.X / (right - left), bottom * pixelSize.Y / (top - bottom), right * pixelSize.X / (right - left), top * pixelSize.Y / (top - bottom));
            var windowHandle = document.Window?.Handle ?? IntPtr.Zero;
            // This branch scales by the whole client width and height, whereas the SCREENSIZE
            // branch divides by the span right - left.
            if (windowHandle != IntPtr.Zero && GetClientRect(windowHandle, out var window)) return PixelRectangle(left * (window.Right - window.Left), bottom * (window.Bottom - window.Top), right * (window.Right - window.Left), top * (window.Bottom - window.Top));
        }
        return PixelRectangle(left, bottom, right, top);
    }

    /// <summary>
    /// Yields false with Origin when reading the variable throws, when the value is not a Point2d,
    /// or when the size falls outside the snapshot limits.
    /// </summary>
    private static bool TryGetCurrentViewportPixelSize(out Point2d viewportPixels) {
        try {
            if (Autodesk.AutoCAD.ApplicationServices.Application.GetSystemVariable("SCREENSIZE") is Point2d size &&
                UsableSnapshotSize(size.X, size.Y)) {
                viewportPixels = size;
                return true;
            }
        } catch {
            // ignorer ; seule une mesure valide permet la conversion
        }
        viewportPixels = Point2d.Origin;
        return false;
    }

    private static bool IsNormalizedViewport(double left, double bottom, double right, double top) =>
        left >= -1e-6 && bottom >= -1e-6 && right <= 1.000001 && top <= 1.000001;

    /// <summary>
    /// Rounds outward: floor of the smaller edge and ceiling of the larger, so 10.4..20.6 becomes x
    /// 10 with width 11. Size and origin are checked against the snapshot limits and int range
    /// before the casts.
    /// </summary>
    private static System.Drawing.Rectangle PixelRectangle(double left, double bottom, double right, double top) {
        var x = Math.Floor(Math.Min(left, right));
        var y = Math.Floor(Math.Min(bottom, top));
        var width = Math.Ceiling(Math.Max(left, right)) - x;
        var height = Math.Ceiling(Math.Max(bottom, top)) - y;
        if (!UsableSnapshotSize(width, height) || x < int.MinValue || x > int.MaxValue || y < int.MinValue || y > int.MaxValue || width > int.MaxValue || height > int.MaxValue) throw new InvalidOperationException("La zone de dessin AutoCAD active possède une taille invalide.");
        return new System.Drawing.Rectangle((int)x, (int)y, (int)width, (int)height);
    }

    private static bool UsableSnapshotSize(double width, double height) {
        return IsFinite(width) && IsFinite(height) && width >= 2 && height >= 2 && width <= MaxSnapshotDimension && height <= MaxSnapshotDimension && width * height <= MaxSnapshotPixels;
    }
}
