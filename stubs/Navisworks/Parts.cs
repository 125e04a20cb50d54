/*
 * Stand-in for the Navisworks API (see Api.cs): the document parts (models, current viewpoint,
 * selection, saved viewpoints, tool) and the plug-in records. Plain state, no host behind it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public sealed class DocumentModels : IEnumerable<Model>
    {
        internal readonly List<Model> List = new List<Model>();

        public int Count { get { return List.Count; } }

        /// <summary>The root item of every model, in model order.</summary>
        public ModelItemEnumerableCollection RootItems { get { return new ModelItemEnumerableCollection(List.Select(model => model.RootItem)); } }

        /// <summary>
        /// This stub unhides every item of every model, whereas Navisworks resets each item to the
        /// hidden state that its loaded model specifies.
        /// </summary>
        public void ResetAllHiddenToModelState()
        {
            foreach (var item in List.SelectMany(model => model.RootItem.DescendantsAndSelf)) item.Hidden = false;
        }

        public void SetHidden(IEnumerable<ModelItem> items, bool hidden)
        {
            foreach (var item in items) item.Hidden = hidden;
        }

        public void OverrideTemporaryColor(IEnumerable<ModelItem> items, Color color)
        {
            foreach (var item in items) item.OverrideColor = color;
        }

        public IEnumerator<Model> GetEnumerator() { return List.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class ModelItemEnumerableCollection : IEnumerable<ModelItem>
    {
        private readonly List<ModelItem> _items;
        internal ModelItemEnumerableCollection(IEnumerable<ModelItem> items) { _items = items.ToList(); }
        public IEnumerator<ModelItem> GetEnumerator() { return _items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class DocumentCurrentViewpoint
    {
        public Viewpoint Value { get; } = new Viewpoint();
        public Viewpoint CreateCopy() { return Value.CreateCopy(); }
        public void CopyFrom(Viewpoint viewpoint) { Value.CopyFrom(viewpoint); }
    }

    public sealed class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();

        public void CopyFrom(IEnumerable<ModelItem> items)
        {
            var copy = items.ToList();
            SelectedItems.Clear();
            foreach (var item in copy) SelectedItems.Add(item);
        }
    }

    public sealed class DocumentSavedViewpoints
    {
        private readonly Document _document;
        private SavedViewpoint _current;

        internal DocumentSavedViewpoints(Document document) { _document = document; }

        public SavedItemCollection Value { get; } = new SavedItemCollection();

        /// <summary>Making a saved view current applies its camera and its section to the document.</summary>
        public SavedViewpoint CurrentSavedViewpoint
        {
            get { return _current; }
            set
            {
                _current = value;
                if (value == null) return;
                _document.CurrentViewpoint.CopyFrom(value.Viewpoint);
                _document.ActiveView.TrySetClippingPlanes(value.ClippingPlanes);
            }
        }
    }

    public sealed class DocumentTool
    {
        private Tool _value = Tool.Select;

        public Tool Value
        {
            get { return _value; }
            set { _value = value; if (value != Tool.CustomToolPlugin) CustomToolPluginId = string.Empty; }
        }

        public string CustomToolPluginId { get; private set; } = string.Empty;

        /// <summary>The plug-in found by its [Plugin] id becomes the active tool.</summary>
        public void SetCustomToolPlugin(Plugins.ToolPlugin plugin)
        {
            var attribute = (Plugins.PluginAttribute)Attribute.GetCustomAttribute(plugin.GetType(), typeof(Plugins.PluginAttribute));
            if (attribute == null) throw new ArgumentException("The tool has no Plugin attribute.");
            _value = Tool.CustomToolPlugin;
            CustomToolPluginId = attribute.Name + "." + attribute.DeveloperId;
            Plugins.PluginRecord.Register(CustomToolPluginId, plugin);
        }
    }
}

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        public PluginAttribute(string name, string developerId) { Name = name; DeveloperId = developerId; }
        public string Name { get; }
        public string DeveloperId { get; }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    public abstract class Plugin
    {
    }

    [Flags]
    public enum KeyModifiers { None = 0, Shift = 1, Control = 2, Alt = 4 }

    public abstract class ToolPlugin : Plugin
    {
        public virtual bool MouseDown(View view, KeyModifiers modifiers, ushort button, int x, int y, double timeOffset) { return false; }
        public virtual bool KeyDown(View view, KeyModifiers modifiers, ushort key, double timeOffset) { return false; }
        public virtual Cursor GetCursor(View view, KeyModifiers modifiers) { return Cursor.Default; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DockPanePluginAttribute : Attribute
    {
        public DockPanePluginAttribute(int preferredWidth, int preferredHeight) { PreferredWidth = preferredWidth; PreferredHeight = preferredHeight; }
        public int PreferredWidth { get; }
        public int PreferredHeight { get; }
    }

    /// <summary>A pane the host docks: it asks for the control once and hands it back when the pane closes.</summary>
    public abstract class DockPanePlugin : Plugin
    {
        public abstract System.Windows.Forms.Control CreateControlPane();
        public abstract void DestroyControlPane(System.Windows.Forms.Control pane);
    }

    /// <summary>A loaded or loadable plug-in class; LoadPlugin gives the one instance.</summary>
    public class PluginRecord
    {
        private static readonly Dictionary<string, Plugin> Loaded = new Dictionary<string, Plugin>(StringComparer.Ordinal);
        private readonly Type _type;

        internal PluginRecord(string id, Type type) { Id = id; _type = type; }

        public string Id { get; }

        public Plugin LoadPlugin()
        {
            if (!Loaded.TryGetValue(Id, out var plugin))
            {
                plugin = (Plugin)Activator.CreateInstance(_type, true);
                Loaded[Id] = plugin;
            }
            return plugin;
        }

        internal static void Register(string id, Plugin plugin) { if (!Loaded.ContainsKey(id)) Loaded[id] = plugin; }
    }

    public sealed class ToolPluginRecord : PluginRecord
    {
        internal ToolPluginRecord(string id, Type type) : base(id, type) { }
        public new ToolPlugin LoadPlugin() { return (ToolPlugin)base.LoadPlugin(); }
    }
}
