/*
 * Stand-in for the Revit API (see Geometry.cs): the user interface side, holding the open
 * document windows with their zoom, the selection, the external event, the dockable pane
 * registry and the ribbon, as plain state. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Keeps the session's user interface as plain state: open view windows with their zoom
    /// corners, the selection, dockable panes in a static registry and ribbon tabs. Events, dialogs
    /// and refresh do nothing visible.
    /// </summary>
    public enum TransactionMode { Automatic, Manual, ReadOnly }
    public enum RegenerationOption { Automatic, Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }
        public RegenerationOption Option { get; }
    }
}

namespace Autodesk.Revit.DB
{
    public class ElementSet : List<Element> { }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        private List<Reference> _references = new List<Reference>();

        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public IList<Reference> GetReferences() => _references.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = elementIds.ToList();
            _references = new List<Reference>();
        }

        public void SetReferences(IList<Reference> references)
        {
            _references = references.ToList();
            _ids = references.Select(item => item.ElementId).Distinct().ToList();
        }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result { Cancelled = 1, Succeeded = 0, Failed = -1 }
    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }
    public enum TaskDialogResult { None, Ok, Cancel, Close }
    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public class UIView
    {
        private IList<XYZ> _corners = new List<XYZ> { new XYZ(-50, -50, 0), new XYZ(50, 50, 0) };
        internal UIView(ElementId viewId) { ViewId = viewId; }
        public ElementId ViewId { get; }
        /// <summary>Stand-in only: the window's size in pixels.</summary>
        public Rectangle WindowRectangle { get; set; } = new Rectangle(0, 0, 1200, 800);
        public Rectangle GetWindowRectangle() => WindowRectangle;
        public IList<XYZ> GetZoomCorners() => _corners.ToList();
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2) => _corners = new List<XYZ> { viewCorner1, viewCorner2 };
    }

    public class UIDocument
    {
        private readonly List<UIView> _views = new List<UIView>();
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();
        public IList<UIView> GetOpenUIViews() => _views.ToList();
        /// <summary>
        /// The body is empty here, while Revit redraws the active view.
        /// </summary>
        public void RefreshActiveView() { }

        /// <summary>Activating a view opens its window when it is not open yet.</summary>
        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null) throw new ArgumentNullException(nameof(value));
                if (Document.IsModifiable) throw new InvalidOperationException("La vue active ne peut pas changer pendant une transaction.");
                if (!_views.Any(item => item.ViewId == value.Id)) _views.Add(new UIView(value.Id));
                Document.ActiveView = value;
            }
        }
    }

    public class UIApplication
    {
        /// <summary>Stand-in only: the session, with its active document window (or none).</summary>
        public UIApplication(UIDocument activeUIDocument = null) { ActiveUIDocument = activeUIDocument; }
        public UIDocument ActiveUIDocument { get; set; }
        /// <summary>
        /// Always zero here, unlike Revit, which gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
        public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Registered(id) ?? throw new InvalidOperationException("Panneau non enregistré.");
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>Raise marks the event pending; the stand-in has no idle loop that runs it.</summary>
    public class ExternalEvent : IDisposable
    {
        public bool IsPending { get; private set; }
        /// <summary>
        /// The handler is dropped, so its Execute never runs, whereas Revit calls it when it
        /// processes the raised event.
        /// </summary>
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent();
        public ExternalEventRequest Raise() { IsPending = true; return ExternalEventRequest.Accepted; }
        public void Dispose() => IsPending = false;
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            // Writes to the error stream and returns Close without showing anything, unlike Revit,
            // which shows a modal dialog and returns the user's choice.
            Console.Error.WriteLine(title + " | " + mainInstruction);
            return TaskDialogResult.Close;
        }
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
        public int MinimumWidth { get; set; }
        public int MinimumHeight { get; set; }
    }

    public class DockablePaneProviderData
    {
        public System.Windows.FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePane
    {
        private static readonly Dictionary<Guid, DockablePane> Panes = new Dictionary<Guid, DockablePane>();
        private bool _shown;
        internal DockablePane(string title) { Title = title; }
        public string Title { get; }
        public static bool PaneIsRegistered(DockablePaneId id) => Registered(id) != null;
        public bool IsShown() => _shown;
        public void Show() => _shown = true;
        public void Hide() => _shown = false;

        internal static DockablePane Registered(DockablePaneId id)
        {
            lock (Panes) return Panes.TryGetValue(id.Guid, out var pane) ? pane : null;
        }

        internal static void Register(DockablePaneId id, string title)
        {
            lock (Panes) Panes[id.Guid] = new DockablePane(title);
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text; AssemblyName = assemblyName; ClassName = className;
        }

        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text, assemblyName, className) { }
    }

    public class RibbonItem
    {
        internal RibbonItem(string name) { Name = name; }
        public string Name { get; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(string name) : base(name) { }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public IList<RibbonItem> GetItems() => _items.ToList();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Every item becomes a PushButton whatever the data type, unlike Revit, which creates
            // the kind of item matching the data.
            var item = new PushButton(itemData.Name);
            _items.Add(item);
            return item;
        }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; } = new Autodesk.Revit.ApplicationServices.ControlledApplication();
        public event EventHandler<Autodesk.Revit.UI.Events.ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<Autodesk.Revit.UI.Events.IdlingEventArgs> Idling;

        /// <summary>
        /// The provider is ignored, so SetupDockablePane is never called, unlike Revit, which uses
        /// it to build the pane.
        /// </summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => DockablePane.Register(id, title);

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName)) throw new ArgumentException("L'onglet existe déjà.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => _tabs.TryGetValue(tabName, out var panels) ? panels.ToList() : new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panel = new RibbonPanel(panelName);
            _tabs[tabName].Add(panel);
            return panel;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs { }
    public class IdlingEventArgs : EventArgs { }
}
