/*
 * Stand-in for the Revit API (see Geometry.cs): elements, categories, levels, links, the marker
 * shapes and text notes, as plain state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Holds Revit-like elements as plain state in their document: parameter values sit in a
    /// per-element dictionary, and direct shapes and text notes can be moved and bounded.
    /// </summary>
    public enum BuiltInCategory : long { OST_GenericModel = -2000151 }
    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    public class Category
    {
        internal Category(BuiltInCategory category)
        {
            Id = new ElementId((long)category);
            // The name is the enum name without its four-character prefix (GenericModel), unlike
            // Revit, which gives the category's display name.
            Name = category.ToString().Substring(4);
            CategoryType = CategoryType.Model;
        }

        public ElementId Id { get; }
        public string Name { get; }
        public CategoryType CategoryType { get; }
        public static Category GetCategory(Document document, BuiltInCategory category) => document.Category(category);
    }

    public class Element
    {
        internal Dictionary<string, object> Values { get; private set; } = new Dictionary<string, object>(StringComparer.Ordinal);
        private BoundingBoxXYZ _box;
        private string _name = string.Empty;

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;
        public Document Document { get; internal set; }
        /// <summary>Stand-in only: settable so a test can place a model element in a category.</summary>
        public Category Category { get; set; }
        public bool IsValidObject => Document?.GetElement(Id) == this;
        public WorksetId WorksetId { get; } = new WorksetId(0);
        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

        public virtual string Name
        {
            get => _name;
            set { if (Document?.GetElement(Id) == this) Document.EnsureModifiable(); _name = value ?? string.Empty; }
        }

        public virtual BoundingBoxXYZ get_BoundingBox(View view) => _box;
        /// <summary>Stand-in only: the element's model extent.</summary>
        public void SetBoundingBox(XYZ min, XYZ max) => _box = new BoundingBoxXYZ { Min = min, Max = max };
        internal virtual void Move(XYZ translation) { if (_box != null) SetBoundingBox(_box.Min + translation, _box.Max + translation); }

        public Parameter LookupParameter(string name)
        {
            // A value already held, or a shared parameter bound to the element's category.
            if (Values.ContainsKey(name)) return new Parameter(this, name);
            var bound = Document?.ParameterBindings.Items.Any(pair => pair.Key.Name == name
                && pair.Value is ElementBinding binding && binding.Categories != null && binding.Categories.Contains(Category)) == true;
            return bound ? new Parameter(this, name) : null;
        }

        /// <summary>
        /// A Parameter comes back for any built-in parameter, unlike Revit, which gives null when
        /// the element has no such parameter.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId) => new Parameter(this, "builtin:" + parameterId);
        public bool IsHidden(View view) => view != null && view.HiddenElements.Contains(Id);

        internal void ResetState()
        {
            Values = new Dictionary<string, object>(StringComparer.Ordinal);
            Id = ElementId.InvalidElementId;
        }
    }

    public class ElementType : Element
    {
        public virtual ElementType Duplicate(string name)
        {
            var copy = (ElementType)MemberwiseClone();
            copy.ResetState();
            foreach (var pair in Values) copy.Values[pair.Key] = pair.Value;
            copy.Name = name;
            return Document.Create(copy);
        }
    }

    public class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
    }

    public enum WorksetVisibility { Visible, Hidden, UseGlobalSetting }

    public class ProjectInfo : Element { }
    public class Family : Element { }

    public class ProjectPosition
    {
        public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
        {
            EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
        }

        public double EastWest { get; }
        public double NorthSouth { get; }
        public double Elevation { get; }
        public double Angle { get; }
    }

    public class ProjectLocation : Element
    {
        /// <summary>Stand-in only: shared coordinates of the internal origin, in feet.</summary>
        public XYZ SharedOffset { get; set; } = XYZ.Zero;
        /// <summary>Stand-in only: angle from internal to shared axes, in radians.</summary>
        public double SharedAngle { get; set; }

        public ProjectPosition GetProjectPosition(XYZ point)
        {
            var cos = Math.Cos(SharedAngle);
            var sin = Math.Sin(SharedAngle);
            return new ProjectPosition(SharedOffset.X + point.X * cos - point.Y * sin,
                SharedOffset.Y + point.X * sin + point.Y * cos, SharedOffset.Z + point.Z, SharedAngle);
        }
    }

    public class Level : Element
    {
        /// <summary>Stand-in only.</summary>
        public Level(string name, double elevation) { Name = name; Elevation = elevation; }
        public double Elevation { get; set; }
    }

    public class RevitLinkInstance : Element
    {
        private readonly Document _linked;
        private readonly Transform _transform;

        /// <summary>Stand-in only: a loaded link of another document placed by a transform.</summary>
        public RevitLinkInstance(Document linked, Transform transform, string name)
        {
            _linked = linked;
            _transform = transform ?? Transform.Identity;
            Name = name;
        }

        public Document GetLinkDocument() => _linked;
        public Transform GetTotalTransform() => _transform;
    }

    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        private Reference(ElementId hostId, ElementId linkedId) { ElementId = hostId; LinkedElementId = linkedId; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
        public Reference CreateLinkReference(RevitLinkInstance link) => new Reference(link.Id, ElementId);
    }

    public class Material : Element
    {
        public Color Color { get; set; }
        public int Transparency { get; set; }
        public static ElementId Create(Document document, string name) => document.Create(new Material { Name = name }).Id;
    }

    public class FillPattern
    {
        public FillPattern(bool isSolidFill) { IsSolidFill = isSolidFill; }
        public bool IsSolidFill { get; }
    }

    public class FillPatternElement : Element
    {
        private readonly FillPattern _pattern;
        /// <summary>Stand-in only.</summary>
        public FillPatternElement(FillPattern pattern) { _pattern = pattern; }
        public FillPattern GetFillPattern() => _pattern;
    }

    public class OverrideGraphicSettings
    {
        public Color ProjectionLineColor { get; private set; }
        public Color CutLineColor { get; private set; }
        public int ProjectionLineWeight { get; private set; }
        public int CutLineWeight { get; private set; }
        public bool IsSurfaceForegroundPatternVisible { get; private set; }
        public ElementId SurfaceForegroundPatternId { get; private set; }
        public Color SurfaceForegroundPatternColor { get; private set; }
        public bool IsCutForegroundPatternVisible { get; private set; }
        public ElementId CutForegroundPatternId { get; private set; }
        public Color CutForegroundPatternColor { get; private set; }
        public OverrideGraphicSettings SetProjectionLineColor(Color color) { ProjectionLineColor = color; return this; }
        public OverrideGraphicSettings SetCutLineColor(Color color) { CutLineColor = color; return this; }
        public OverrideGraphicSettings SetProjectionLineWeight(int weight) { ProjectionLineWeight = weight; return this; }
        public OverrideGraphicSettings SetCutLineWeight(int weight) { CutLineWeight = weight; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) { SurfaceForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) { SurfaceForegroundPatternColor = color; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) { IsCutForegroundPatternVisible = visible; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) { CutForegroundPatternId = id; return this; }
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) { CutForegroundPatternColor = color; return this; }
    }

    public class DirectShapeType : ElementType
    {
        internal List<GeometryObject> Shape { get; private set; } = new List<GeometryObject>();

        public static DirectShapeType Create(Document document, string name, ElementId categoryId)
        {
            var type = document.Create(new DirectShapeType());
            type.Name = name;
            type.Category = document.Category((BuiltInCategory)categoryId.Value);
            return type;
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Document.EnsureModifiable();
            Shape = shape.ToList();
        }
    }

    public class DirectShapeLibrary
    {
        private static readonly Dictionary<Document, DirectShapeLibrary> Libraries = new Dictionary<Document, DirectShapeLibrary>();
        private readonly Dictionary<string, ElementId> _types = new Dictionary<string, ElementId>(StringComparer.Ordinal);

        public static DirectShapeLibrary GetDirectShapeLibrary(Document document)
        {
            lock (Libraries)
            {
                if (!Libraries.TryGetValue(document, out var library)) Libraries[document] = library = new DirectShapeLibrary();
                return library;
            }
        }

        public bool ContainsType(string id) => _types.ContainsKey(id);
        public void AddDefinitionType(string id, ElementId typeId) => _types[id] = typeId;
    }

    public class DirectShape : Element
    {
        private XYZ _offset = XYZ.Zero;
        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;
        public ElementId TypeId { get; private set; } = ElementId.InvalidElementId;

        public static bool IsValidCategoryId(ElementId categoryId, Document document)
            => categoryId != null && Enum.IsDefined(typeof(BuiltInCategory), categoryId.Value);

        /// <summary>An instance of a shape type registered in the document's library, placed by the transform.</summary>
        public static DirectShape CreateElementInstance(Document document, ElementId typeId, ElementId categoryId, string definitionId, Transform transform)
        {
            if (!DirectShapeLibrary.GetDirectShapeLibrary(document).ContainsType(definitionId))
                throw new ArgumentException("Définition absente de la bibliothèque DirectShape.", nameof(definitionId));
            var shape = document.Create(new DirectShape { TypeId = typeId, Category = document.Category((BuiltInCategory)categoryId.Value) });
            shape._offset = (transform ?? Transform.Identity).Origin;
            return shape;
        }

        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var type = Document?.GetElement(TypeId) as DirectShapeType;
            var box = type == null ? null : Bounds.Of(type.Shape.SelectMany(item => item.Points));
            if (box == null) return base.get_BoundingBox(view);
            return new BoundingBoxXYZ { Min = box.Min + _offset, Max = box.Max + _offset };
        }

        internal override void Move(XYZ translation) => _offset += translation;
    }

    public class TextNoteType : ElementType { }

    public class TextNote : Element
    {
        private string _text = string.Empty;
        public XYZ Coord { get; private set; }
        public ElementId TypeId { get; private set; }

        public string Text
        {
            get => _text;
            set { Document.EnsureModifiable(); _text = value ?? string.Empty; }
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            var note = document.Create(new TextNote { Coord = position, TypeId = typeId, OwnerViewId = viewId });
            note.Text = text;
            return note;
        }

        internal override void Move(XYZ translation) => Coord += translation;
    }
}
