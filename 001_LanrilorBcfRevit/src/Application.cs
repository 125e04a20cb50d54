/*
 * Registers a dockable pane and a ribbon button in Revit at startup, then keeps the pane and
 * shared caches in step with the host through view, idling and document events. SchedulePlanZoom
 * stores a single plan-zoom request under a lock, and the Idling handler applies it once the
 * target view is active in the matching document. Closing a document and shutting down clear the
 * component index and the bridge caches, while changes from other transactions invalidate the
 * caches for the changed document. A read-only command attaches the pane and brings it forward,
 * and a small logger appends timestamped lines to a per-user file, ignoring any I/O failure.
 */
using System.IO;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace Lanrilor.Bcf.Revit;

public sealed class LanrilorRevitApplication : IExternalApplication
{
    /// <summary>
    /// The command looks the pane up with this same id, so registration and ShowLanrilorPaneCommand
    /// must share this GUID.
    /// </summary>
    internal static readonly DockablePaneId PaneId = new(new Guid("E737E10E-3F4E-4F91-A864-56EA49D76E24"));
    internal static LanrilorRevitPane? Pane { get; private set; }
    private static readonly object ZoomGate = new();
    /// <summary>
    /// Only one zoom request is held at a time, and a new SchedulePlanZoom replaces any earlier
    /// one; handlers compare by reference so they clear only the record they read.
    /// </summary>
    private static PendingPlanZoom? _pendingPlanZoom;

    public Result OnStartup(UIControlledApplication application)
    {
        RevitDiagnostics.Write("Initialisation du complément LANRILOR.");
        Pane = new LanrilorRevitPane();
        application.RegisterDockablePane(PaneId, "LANRILOR BCF Manager", Pane);
        RevitDiagnostics.Write("Panneau LANRILOR enregistré.");
        application.ViewActivated += OnViewActivated;
        application.Idling += OnIdling;
        application.ControlledApplication.DocumentOpened += OnDocumentOpened;
        application.ControlledApplication.DocumentCreated += OnDocumentCreated;
        application.ControlledApplication.DocumentClosed += OnDocumentClosed;
        application.ControlledApplication.DocumentChanged += OnDocumentChanged;

        // CreateRibbonTab throws when the tab already exists, so the failure is swallowed and the
        // existing tab is reused.
        try { application.CreateRibbonTab("LANRILOR"); }
        catch
        {
            // L'onglet existe déjà ou un autre complément LANRILOR l'a déjà créé.
        }

        // Reuses a panel whose name matches regardless of case, so the button is not added to a
        // second panel with the same title.
        var panel = application.GetRibbonPanels("LANRILOR")
            .FirstOrDefault(item => string.Equals(item.Name, "Coordination BCF", StringComparison.OrdinalIgnoreCase))
            ?? application.CreateRibbonPanel("LANRILOR", "Coordination BCF");
        // The ordinal name check stops a second button being added when the panel was already
        // filled.
        if (!panel.GetItems().Any(item => string.Equals(item.Name, "LanrilorBcfRevit", StringComparison.Ordinal)))
        {
            // The button runs the command through the assembly location and the command's full
            // type name, so renaming ShowLanrilorPaneCommand or its namespace breaks the button.
            var button = new PushButtonData("LanrilorBcfRevit", "LANRILOR BCF\nManager", Assembly.GetExecutingAssembly().Location, typeof(ShowLanrilorPaneCommand).FullName)
            {
                ToolTip = "Ouvrir LANRILOR BCF Manager : registre, vues, captures, commentaires, caméra et coupes.",
                Image = RibbonImage("lanrilor-ribbon-16.png"),
                LargeImage = RibbonImage("lanrilor-ribbon-32.png")
            };
            panel.AddItem(button);
        }

        return Result.Succeeded;
    }

    private static System.Windows.Media.Imaging.BitmapImage RibbonImage(string fileName)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        // The pack URI expects the image to be embedded as a resource under Assets in the
        // Lanrilor.Bcf.Revit assembly.
        image.UriSource = new Uri("pack://application:,,,/Lanrilor.Bcf.Revit;component/Assets/" + fileName, UriKind.Absolute);
        // OnLoad reads the whole image during EndInit, and Freeze then makes the bitmap immutable
        // so it can be shared across threads.
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Unsubscribes every handler added in OnStartup before clearing caches, so no event can reach
    /// a disposed pane.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        application.ViewActivated -= OnViewActivated;
        application.Idling -= OnIdling;
        application.ControlledApplication.DocumentOpened -= OnDocumentOpened;
        application.ControlledApplication.DocumentCreated -= OnDocumentCreated;
        application.ControlledApplication.DocumentClosed -= OnDocumentClosed;
        application.ControlledApplication.DocumentChanged -= OnDocumentChanged;
        RevitComponentIndex.Clear();
        RevitBridge.InvalidateDocumentCaches(null);
        Pane?.Dispose();
        Pane = null;
        return Result.Succeeded;
    }

    private static void OnViewActivated(object? sender, ViewActivatedEventArgs args)
    {
        // A UIApplication sender re-attaches the pane to the live application; any other sender
        // only notifies it.
        if (sender is UIApplication application) Pane?.Attach(application);
        else Pane?.HostContextChanged("vue activée");
    }

    internal static void SchedulePlanZoom(ElementId viewId, XYZ centre, double halfExtent, string documentIdentity)
    {
        // A missing view or centre, or a zero or negative half-extent, is ignored without logging.
        if (viewId == null || centre == null || halfExtent <= 0) return;
        lock (ZoomGate)
        {
            // RemainingAttempts counts Idling passes on which the target view is not yet active;
            // after twelve such passes the request is dropped.
            _pendingPlanZoom = new PendingPlanZoom
            {
                ViewId = viewId,
                DocumentIdentity = documentIdentity,
                Centre = centre,
                HalfExtent = halfExtent,
                RemainingAttempts = 12
            };
        }
        RevitDiagnostics.Write($"Cadrage différé programmé | vue={viewId} | centre=({centre.X:0.###}, {centre.Y:0.###}) | demi-étendue={halfExtent:0.###} ft");
    }

    private static void OnIdling(object? sender, IdlingEventArgs args)
    {
        // Index warming runs on every Idling pass, and its exceptions are logged so the zoom
        // handling below still runs.
        try { RevitComponentIndex.WarmPendingIndexes(20); }
        catch (Exception ex) { RevitDiagnostics.Write("Préparation de l'index IFC interrompue | " + ex.Message); }

        PendingPlanZoom? pending;
        // The record is read under the lock, and the zoom work is done outside it.
        lock (ZoomGate) pending = _pendingPlanZoom;
        if (pending is null) return;

        var uiDocument = (sender as UIApplication)?.ActiveUIDocument;
        // A request for another document, or one made when no document is active, is dropped at
        // once with no retry.
        if (uiDocument?.Document is null || !string.Equals(pending.DocumentIdentity, RevitBridge.DocumentIdentity(uiDocument.Document), StringComparison.OrdinalIgnoreCase))
        {
            lock (ZoomGate)
                if (ReferenceEquals(_pendingPlanZoom, pending)) _pendingPlanZoom = null;
            return;
        }
        // Example: if the user stays in another view, each pass lowers RemainingAttempts from 12,
        // and on the twelfth pass it reaches 0 and the request is cleared.
        if (uiDocument?.ActiveView is null || !pending.ViewId.Equals(uiDocument.ActiveView.Id))
        {
            lock (ZoomGate)
            {
                if (!ReferenceEquals(_pendingPlanZoom, pending)) return;
                pending.RemainingAttempts--;
                if (pending.RemainingAttempts <= 0)
                {
                    RevitDiagnostics.Write("Cadrage différé abandonné : la vue cible n'est pas devenue active.");
                    _pendingPlanZoom = null;
                }
            }
            return;
        }

        try
        {
            // When no open window shows the target view, the method returns, but the finally block
            // still clears the request, so it is not retried.
            var window = uiDocument.GetOpenUIViews().FirstOrDefault(item => item.ViewId.Equals(pending.ViewId));
            if (window is null) return;
            // The rectangle is a square in plan: for centre (10, 20) and half-extent 5, the
            // corners are (5, 15) and (15, 25), with no offset in Z.
            var offset = new XYZ(pending.HalfExtent, pending.HalfExtent, 0);
            window.ZoomAndCenterRectangle(pending.Centre - offset, pending.Centre + offset);
            uiDocument.RefreshActiveView();
            var corners = window.GetZoomCorners();
            // The resulting zoom corners are logged only when at least two are returned.
            RevitDiagnostics.Write("Cadrage différé appliqué" + (corners is { Count: >= 2 } ? $" | résultat=({corners[0].X:0.###}, {corners[0].Y:0.###}) -> ({corners[1].X:0.###}, {corners[1].Y:0.###})" : string.Empty));
        }
        catch (Exception ex)
        {
            RevitDiagnostics.Write("Cadrage différé impossible | " + ex.Message);
        }
        finally
        {
            // The request is cleared after success or failure, unless SchedulePlanZoom has already
            // replaced it.
            lock (ZoomGate)
                if (ReferenceEquals(_pendingPlanZoom, pending)) _pendingPlanZoom = null;
        }
    }

    private sealed class PendingPlanZoom
    {
        internal ElementId? ViewId { get; set; }
        internal string? DocumentIdentity { get; set; }
        internal XYZ? Centre { get; set; }
        internal double HalfExtent { get; set; }
        internal int RemainingAttempts { get; set; }
    }

    private static void OnDocumentOpened(object? sender, DocumentOpenedEventArgs args) => Pane?.HostContextChanged("maquette ouverte");
    private static void OnDocumentCreated(object? sender, DocumentCreatedEventArgs args) => Pane?.HostContextChanged("maquette créée");
    private static void OnDocumentClosed(object? sender, DocumentClosedEventArgs args)
    {
        RevitComponentIndex.Clear();
        RevitBridge.InvalidateDocumentCaches(null);
        Pane?.HostContextChanged("maquette fermée");
    }
    private static void OnDocumentChanged(object? sender, DocumentChangedEventArgs args)
    {
        var names = args.GetTransactionNames();
        // Changes made only by transactions named with the "LANRILOR —" prefix leave the caches in
        // place; any other transaction, or a change with no name, invalidates them for that
        // document.
        if (names.Count > 0 && names.All(name => name.StartsWith("LANRILOR —", StringComparison.Ordinal))) return;
        RevitBridge.InvalidateDocumentCaches(args.GetDocument());
    }
}

/// <summary>
/// In ReadOnly mode Revit opens no transaction for the command, so it cannot modify the model.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
[Regeneration(RegenerationOption.Manual)]
public sealed class ShowLanrilorPaneCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        try
        {
            // Both checks fail with a message that the catch block shows to the user and writes to
            // the log.
            if (LanrilorRevitApplication.Pane == null) throw new InvalidOperationException("Le panneau LANRILOR n'a pas été initialisé par Revit.");
            if (!DockablePane.PaneIsRegistered(LanrilorRevitApplication.PaneId)) throw new InvalidOperationException("Le panneau LANRILOR n'est pas enregistré dans cette session Revit.");
            LanrilorRevitApplication.Pane.Attach(commandData.Application);

            var pane = commandData.Application.GetDockablePane(LanrilorRevitApplication.PaneId);
            RevitDiagnostics.Write("Commande d'ouverture reçue. Visible avant ouverture : " + pane.IsShown());
            // Hide/Show ramènent le pane au premier plan.
            if (pane.IsShown()) pane.Hide();
            pane.Show();
            RevitDiagnostics.Write("Panneau affiché. Visible après ouverture : " + pane.IsShown());
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            RevitDiagnostics.Write("Échec d'ouverture du panneau LANRILOR : " + ex);
            // The message goes back to Revit through the ref parameter, and the dialog also gives
            // the log path for diagnosis.
            message = ex.Message;
            TaskDialog.Show("LANRILOR BCF Manager", "Impossible d'ouvrir le panneau LANRILOR.\n\n" + ex.Message + "\n\nDiagnostic : " + RevitDiagnostics.LogPath);
            return Result.Failed;
        }
    }
}

internal static class RevitDiagnostics
{
    private static readonly object Gate = new();
    /// <summary>
    /// The log sits under the user's local application data folder, so each Windows user has a
    /// separate file.
    /// </summary>
    internal static readonly string LogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager", "Logs", "lanrilor-bcf-revit.log");

    internal static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // The folder is created on every write so that a deleted log folder is rebuilt,
                // and the lock serialises appends from concurrent callers in this process.
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + (message ?? string.Empty) + Environment.NewLine);
            }
        }
        catch
        {
            // Le diagnostic ne doit jamais empêcher Revit d'ouvrir le panneau.
        }
    }
}
