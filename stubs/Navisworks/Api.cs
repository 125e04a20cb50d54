/*
 * Stand-in for the Navisworks .NET API (Autodesk.Navisworks.Api): the host program cannot be had
 * here, so this small assembly lets the Navisworks part of LANRILOR BCF build and run. It holds
 * only the members that part calls. A run opens a document with Application.Open(path) from a
 * plain JSON file of this stand-in's own (see DocumentFile.cs): models, item trees, properties,
 * item boxes, saved viewpoints and a start camera. Views are drawn as plain images of the item
 * boxes; clipping planes are kept as the JSON string the caller hands in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.ApplicationParts;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        private static Document _active;

        public static event EventHandler<EventArgs> ActiveDocumentChanging;
        public static event EventHandler<EventArgs> ActiveDocumentChanged;

        public static Document ActiveDocument { get { return _active; } }
        public static ApplicationGui Gui { get; } = new ApplicationGui();
        public static ApplicationPlugins Plugins { get; } = new ApplicationPlugins();

        /// <summary>Stand-in entry: opens a document file (DocumentFile.cs) and makes it active.</summary>
        public static Document Open(string path)
        {
            var document = DocumentFile.Load(path);
            SetActiveDocument(document);
            return document;
        }

        /// <summary>Stand-in entry: makes a document (or none) active, raising the change events.</summary>
        public static void SetActiveDocument(Document document)
        {
            ActiveDocumentChanging?.Invoke(null, EventArgs.Empty);
            _active = document;
            ActiveDocumentChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches, Yards, Kilometers, Micrometers, Miles }

    public static class UnitConversion
    {
        /// <summary>Factor that turns a length in <paramref name="from"/> into <paramref name="to"/>.</summary>
        public static double ScaleFactor(Units from, Units to)
        {
            return Metres(from) / Metres(to);
        }

        private static double Metres(Units units)
        {
            switch (units)
            {
                case Units.Millimeters: return 0.001;
                case Units.Centimeters: return 0.01;
                case Units.Kilometers: return 1000;
                case Units.Inches: return 0.0254;
                case Units.Feet: return 0.3048;
                case Units.Yards: return 0.9144;
                case Units.Miles: return 1609.344;
                case Units.Micrometers: return 0.000001;
                default: return 1;
            }
        }
    }

    public sealed class Document
    {
        internal Document()
        {
            Models = new DocumentModels();
            CurrentViewpoint = new DocumentCurrentViewpoint();
            CurrentSelection = new DocumentCurrentSelection();
            SavedViewpoints = new DocumentSavedViewpoints(this);
            Tool = new DocumentTool();
            ActiveView = new View(this);
        }

        public string FileName { get; internal set; } = string.Empty;
        public string Title { get; internal set; } = string.Empty;
        public Units Units { get; internal set; } = Units.Meters;
        public bool IsClear { get { return Models.Count == 0; } }
        public DocumentModels Models { get; }
        public DocumentCurrentViewpoint CurrentViewpoint { get; }
        public DocumentCurrentSelection CurrentSelection { get; }
        public DocumentSavedViewpoints SavedViewpoints { get; }
        public DocumentTool Tool { get; }
        public View ActiveView { get; }
    }

    public sealed class Model
    {
        public string FileName { get; internal set; } = string.Empty;
        public string SourceFileName { get; internal set; } = string.Empty;
        public string Creator { get; internal set; } = string.Empty;
        public Guid SourceGuid { get; internal set; }
        public ModelItem RootItem { get; internal set; }
    }

    public sealed class ModelItem
    {
        internal readonly List<ModelItem> ChildList = new List<ModelItem>();
        internal readonly List<PropertyCategory> Categories = new List<PropertyCategory>();
        internal BoundingBox3D Box;
        internal bool Hidden;
        internal Color OverrideColor;

        public string DisplayName { get; internal set; } = string.Empty;
        public Guid InstanceGuid { get; internal set; }
        public ModelItem Parent { get; internal set; }
        public Model Model { get; internal set; }
        public bool HasModel { get { return Model != null; } }
        public IEnumerable<ModelItem> Children { get { return ChildList; } }
        public IEnumerable<PropertyCategory> PropertyCategories { get { return Categories; } }

        public IEnumerable<ModelItem> Descendants
        {
            get
            {
                foreach (var child in ChildList)
                {
                    yield return child;
                    foreach (var below in child.Descendants) yield return below;
                }
            }
        }

        public IEnumerable<ModelItem> DescendantsAndSelf { get { return new[] { this }.Concat(Descendants); } }

        /// <summary>The item first, then its parents up to the model root.</summary>
        public IEnumerable<ModelItem> AncestorsAndSelf
        {
            get
            {
                for (var item = this; item != null; item = item.Parent) yield return item;
            }
        }
    }

    public class ModelItemCollection : Collection<ModelItem>
    {
        public ModelItemCollection() { }
        public ModelItemCollection(IEnumerable<ModelItem> items) { foreach (var item in items) Add(item); }
    }

    public sealed class PropertyCategory
    {
        internal readonly List<DataProperty> PropertyList = new List<DataProperty>();
        public string Name { get; internal set; } = string.Empty;
        public string DisplayName { get; internal set; } = string.Empty;
        public IEnumerable<DataProperty> Properties { get { return PropertyList; } }
    }

    public sealed class DataProperty
    {
        public string Name { get; internal set; } = string.Empty;
        public string DisplayName { get; internal set; } = string.Empty;
        public VariantData Value { get; internal set; }
    }

    public sealed class VariantData
    {
        private readonly string _text;
        internal VariantData(string text) { _text = text; }
        /// <summary>
        /// The value is only the text read from the document file and comes back unchanged; a
        /// Navisworks VariantData holds a typed value and formats it for display, for example with
        /// units.
        /// </summary>
        public string ToDisplayString() { return _text; }
    }

    public sealed class Color
    {
        public Color(double r, double g, double b) { R = r; G = g; B = b; }
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public static Color FromByteRGB(byte r, byte g, byte b) { return new Color(r / 255.0, g / 255.0, b / 255.0); }
    }

    public sealed class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class Vector3D
    {
        public Vector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public sealed class UnitVector3D : Vector3D
    {
        public UnitVector3D(double x, double y, double z) : base(x / Len(x, y, z), y / Len(x, y, z), z / Len(x, y, z)) { }
        private static double Len(double x, double y, double z) { var l = Math.Sqrt(x * x + y * y + z * z); return l == 0 ? 1 : l; }
    }

    /// <summary>A rotation as a unit quaternion (A, B, C) vector part and D scalar part.</summary>
    public sealed class Rotation3D
    {
        public Rotation3D(double a, double b, double c, double d) { A = a; B = b; C = c; D = d; }
        public double A { get; }
        public double B { get; }
        public double C { get; }
        public double D { get; }
    }

    public sealed class BoundingBox3D
    {
        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Min { get; }
        public Point3D Max { get; }
    }

    public enum ViewpointProjection { Perspective, Orthographic }

    /// <summary>
    /// A camera: position, rotation (the camera looks along its local -Z with +Y up), projection
    /// and HeightField (vertical angle in radians, or view height in document units when
    /// orthographic).
    /// </summary>
    public sealed class Viewpoint : IDisposable
    {
        public Point3D Position { get; set; } = new Point3D(0, 0, 10);
        public Rotation3D Rotation { get; set; } = new Rotation3D(0, 0, 0, 1);
        public ViewpointProjection Projection { get; set; } = ViewpointProjection.Perspective;
        public double HeightField { get; set; } = Math.PI / 4;
        public double FocalDistance { get; set; } = 10;

        public Viewpoint CreateCopy()
        {
            return new Viewpoint { Position = Position, Rotation = Rotation, Projection = Projection, HeightField = HeightField, FocalDistance = FocalDistance };
        }

        public void CopyFrom(Viewpoint other)
        {
            Position = other.Position; Rotation = other.Rotation; Projection = other.Projection;
            HeightField = other.HeightField; FocalDistance = other.FocalDistance;
        }

        /// <summary>The camera as this stand-in's own JSON string.</summary>
        public string GetCamera()
        {
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                ["Type"] = "Camera",
                ["Position"] = new[] { Position.X, Position.Y, Position.Z },
                ["Rotation"] = new[] { Rotation.A, Rotation.B, Rotation.C, Rotation.D },
                ["Projection"] = Projection.ToString(),
                ["HeightField"] = HeightField,
                ["FocalDistance"] = FocalDistance
            });
        }

        /// <summary>Reads a string written by GetCamera; anything else throws.</summary>
        public void SetCamera(string json)
        {
            var value = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            if (value == null || !Equals(value["Type"], "Camera")) throw new ArgumentException("Not a camera.");
            var p = DocumentFile.Numbers(value["Position"]);
            var r = DocumentFile.Numbers(value["Rotation"]);
            Position = new Point3D(p[0], p[1], p[2]);
            Rotation = new Rotation3D(r[0], r[1], r[2], r[3]);
            Projection = (ViewpointProjection)Enum.Parse(typeof(ViewpointProjection), (string)value["Projection"]);
            HeightField = Convert.ToDouble(value["HeightField"]);
            FocalDistance = Convert.ToDouble(value["FocalDistance"]);
        }

        public void AlignDirection(Vector3D direction)
        {
            SetBasis(new[] { direction.X, direction.Y, direction.Z }, Camera.Rotate(Rotation, 0, 1, 0));
        }

        /// <summary>Keeps the view direction and turns the camera about it so that up points along the given vector.</summary>
        public void AlignUp(Vector3D up)
        {
            SetBasis(Camera.Rotate(Rotation, 0, 0, -1), new[] { up.X, up.Y, up.Z });
        }

        /// <summary>Rebuilds the rotation from a view direction and an up vector made orthogonal to it.</summary>
        private void SetBasis(double[] direction, double[] up)
        {
            var z = Camera.Normalize(new[] { -direction[0], -direction[1], -direction[2] });
            var y = Camera.Normalize(up);
            var d = Camera.Dot(y, z);
            y = Camera.Normalize(new[] { y[0] - d * z[0], y[1] - d * z[1], y[2] - d * z[2] });
            if (Camera.Length(y) < 1e-9) y = Camera.Any(z);
            Rotation = Camera.FromBasis(Camera.Cross(y, z), y, z);
        }

        /// <summary>
        /// Nothing is released in this stub, while in Navisworks a Viewpoint wraps a native object
        /// that Dispose frees, so a viewpoint or copy left undisposed goes unnoticed here.
        /// </summary>
        public void Dispose() { }
    }

    public enum ImageGenerationStyle { PixelColor, Scene }

    [Flags]
    public enum ViewRedrawRequests { None = 0, Render = 1, Overlay = 2, All = 3 }

    public enum PickPrimitives { None = 0, Triangle = 1, Line = 2, Point = 4, All = 7 }

    public sealed class PickItemResult
    {
        public ModelItem ModelItem { get; internal set; }
        public Point3D Point { get; internal set; }
    }

    public sealed class Point2D
    {
        public Point2D(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
    }

    public enum Cursor { Default, Target, Hand }

    public enum Tool { None, Select, Orbit, Pan, CustomToolPlugin }

    public abstract class SavedItem
    {
        public string DisplayName { get; internal set; } = string.Empty;
        public Guid Guid { get; internal set; }
    }

    public sealed class SavedViewpoint : SavedItem
    {
        public Viewpoint Viewpoint { get; internal set; } = new Viewpoint();
        /// <summary>Clipping state saved with the view (stand-in; same JSON as View.GetClippingPlanes).</summary>
        internal string ClippingPlanes = string.Empty;
    }

    public sealed class GroupItem : SavedItem
    {
        public SavedItemCollection Children { get; } = new SavedItemCollection();
    }

    public sealed class SavedItemCollection : Collection<SavedItem> { }
}

namespace Autodesk.Navisworks.Api.ApplicationParts
{
    public sealed class ApplicationGui
    {
        /// <summary>The host main window; the stand-in has none unless a run sets one.</summary>
        public IWin32Window MainWindow { get; set; }
    }

    public sealed class ApplicationPlugins
    {
        private readonly Dictionary<string, Plugins.PluginRecord> _records = new Dictionary<string, Plugins.PluginRecord>(StringComparer.Ordinal);

        /// <summary>
        /// Finds a plug-in by "Name.DeveloperId" among the loaded assemblies' [Plugin] classes, as
        /// the host does with the assemblies in its plug-in folders.
        /// </summary>
        public Plugins.PluginRecord FindPlugin(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (_records.TryGetValue(id, out var record)) return record;
            // Only assemblies already loaded into this process are searched, whereas Navisworks
            // lists the plug-ins in its plug-in folders before their assemblies are loaded, so a
            // plug-in Navisworks would find can be missed here.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException error) { types = error.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    var attribute = (Plugins.PluginAttribute)Attribute.GetCustomAttribute(type, typeof(Plugins.PluginAttribute));
                    if (attribute == null || attribute.Name + "." + attribute.DeveloperId != id) continue;
                    record = typeof(Plugins.ToolPlugin).IsAssignableFrom(type) ? new Plugins.ToolPluginRecord(id, type) : new Plugins.PluginRecord(id, type);
                    _records[id] = record;
                    return record;
                }
            }
            return null;
        }
    }
}
