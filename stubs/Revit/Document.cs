/*
 * Stand-in for the Revit API (see Geometry.cs): the document with its element table,
 * transactions, the element collector, parameters and the image export.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private readonly Dictionary<BuiltInCategory, Category> _categories = new Dictionary<BuiltInCategory, Category>();
        private long _nextId = 1000;

        /// <summary>Stand-in only: a project document with its project information and location.</summary>
        public Document(string title, string pathName = "")
        {
            Title = title;
            PathName = pathName ?? string.Empty;
            ProjectInformation = Add(new ProjectInfo());
            ActiveProjectLocation = Add(new ProjectLocation { Name = "Interne" });
        }

        public string Title { get; set; }
        public string PathName { get; set; }
        public View ActiveView { get; internal set; }
        /// <summary>
        /// Always false in this stub, so every document here acts as a project; Revit returns true
        /// for a family document.
        /// </summary>
        public bool IsFamilyDocument => false;
        public Family OwnerFamily => null;
        public ProjectInfo ProjectInformation { get; }
        /// <summary>
        /// Always false here, whereas Revit reports true for a workshared model.
        /// </summary>
        public bool IsWorkshared => false;
        public Guid WorksharingCentralGUID => Guid.Empty;
        public ProjectLocation ActiveProjectLocation { get; }
        public bool IsValidObject => true;
        public bool IsModifiable => OpenTransaction != null;
        public ApplicationServices.Application Application { get; set; } = new ApplicationServices.Application();
        public BindingMap ParameterBindings { get; } = new BindingMap();
        internal Transaction OpenTransaction { get; set; }

        /// <summary>Stand-in only: registers an element as if it had been loaded with the model.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(_nextId++);
            element.UniqueId = Guid.NewGuid().ToString("D") + "-" + element.Id.Value.ToString("x8");
            element.Document = this;
            _elements[element.Id.Value] = element;
            return element;
        }

        /// <summary>Elements made through the API need an open transaction, as in Revit.</summary>
        internal T Create<T>(T element) where T : Element
        {
            EnsureModifiable();
            return Add(element);
        }

        internal void EnsureModifiable()
        {
            if (!IsModifiable) throw new InvalidOperationException("Modification du document en dehors d'une transaction.");
        }

        public Element GetElement(ElementId id) => id != null && _elements.TryGetValue(id.Value, out var element) ? element : null;
        public Element GetElement(string uniqueId) => _elements.Values.FirstOrDefault(item => item.UniqueId == uniqueId);
        internal IEnumerable<Element> Elements => _elements.Values.OrderBy(item => item.Id.Value).ToList();

        internal Category Category(BuiltInCategory category)
        {
            if (!_categories.TryGetValue(category, out var value))
                _categories[category] = value = new Category(category);
            return value;
        }

        /// <summary>
        /// Unlike Revit, which renders the view and honours the file type and export range, this
        /// stub writes a blank white PNG at FilePath plus ".png". With PixelSize 512 the image is
        /// 512 by 384, or 384 by 512 when FitDirection is Vertical.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            // A blank image of the requested size, saved where Revit would put it.
            var width = Math.Max(1, options.PixelSize);
            var height = Math.Max(1, width * 3 / 4);
            if (options.FitDirection == FitDirectionType.Vertical) { height = width; width = Math.Max(1, height * 3 / 4); }
            using (var bitmap = new System.Drawing.Bitmap(width, height))
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.White);
                bitmap.Save(options.FilePath + ".png", System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    public enum TransactionStatus { Uninitialized, Started, Committed, RolledBack }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status;

        /// <summary>
        /// The name is dropped here, while Revit keeps it as the transaction's name.
        /// </summary>
        public Transaction(Document document, string name) { _document = document; }
        public bool HasStarted() => _status == TransactionStatus.Started;

        public TransactionStatus Start()
        {
            if (_document.OpenTransaction != null) throw new InvalidOperationException("Une transaction est déjà ouverte.");
            _document.OpenTransaction = this;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            if (_status != TransactionStatus.Started) throw new InvalidOperationException("La transaction n'est pas ouverte.");
            _document.OpenTransaction = null;
            return _status = TransactionStatus.Committed;
        }

        // The stand-in keeps no undo history: a roll-back only closes the transaction.
        public TransactionStatus RollBack()
        {
            if (_document.OpenTransaction == this) _document.OpenTransaction = null;
            return _status = TransactionStatus.RolledBack;
        }

        public void Dispose() { if (HasStarted()) RollBack(); }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;

        public FilteredElementCollector(Document document) { _items = document.Elements; }

        public FilteredElementCollector(Document document, ElementId viewId)
        {
            _items = document.Elements.Where(item => item.OwnerViewId == ElementId.InvalidElementId || item.OwnerViewId == viewId);
        }

        public FilteredElementCollector OfClass(Type type) { _items = _items.Where(type.IsInstanceOfType); return this; }
        public FilteredElementCollector WhereElementIsNotElementType() { _items = _items.Where(item => item is not ElementType); return this; }
        public ICollection<ElementId> ToElementIds() => _items.Select(item => item.Id).ToList();
        public IEnumerator<Element> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementId, XYZ translation)
        {
            document.EnsureModifiable();
            document.GetElement(elementId)?.Move(translation);
        }
    }

    public static class ExportUtils
    {
        /// <summary>A GUID derived from the element's unique id, stable for the element.</summary>
        public static Guid GetExportId(Document document, ElementId id)
        {
            var element = document.GetElement(id);
            if (element == null) return Guid.Empty;
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(element.UniqueId)));
        }
    }

    public enum BuiltInParameter { INVALID, TEXT_SIZE, TEXT_FONT, TEXT_BACKGROUND, LINE_COLOR, ALL_MODEL_MARK, ALL_MODEL_INSTANCE_COMMENTS }

    public class Parameter
    {
        private readonly Element _element;
        private readonly string _key;
        internal Parameter(Element element, string key) { _element = element; _key = key; }
        /// <summary>
        /// Always false in this stub, while Revit reports true for read-only parameters.
        /// </summary>
        public bool IsReadOnly => false;
        public string AsString() => _element.Values.TryGetValue(_key, out var value) ? value as string : null;
        /// <summary>
        /// Every Set here stores the value under the key and returns true whatever its type. Revit
        /// refuses a value that does not match the parameter's storage type, and refuses any value
        /// for a read-only parameter.
        /// </summary>
        public bool Set(string value) => Store(value);
        public bool Set(double value) => Store(value);
        public bool Set(int value) => Store(value);

        private bool Store(object value)
        {
            _element.Document.EnsureModifiable();
            _element.Values[_key] = value;
            return true;
        }
    }

    public class ForgeTypeId
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
    }

    public static class SpecTypeId
    {
        public static class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string");
        }
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData => new ForgeTypeId("autodesk.parameter.group:identityData");
    }

    public class Definition
    {
        public string Name { get; internal set; }
    }

    public class ExternalDefinition : Definition
    {
        public Guid GUID { get; internal set; }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId type) { Name = name; Type = type; }
        public string Name { get; }
        public ForgeTypeId Type { get; }
        public Guid GUID { get; set; }
        public string Description { get; set; }
        public bool UserModifiable { get; set; }
        public bool Visible { get; set; }
    }

    public class Definitions
    {
        private readonly List<Definition> _items = new List<Definition>();
        public Definition this[string name] => _items.FirstOrDefault(item => item.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            var definition = new ExternalDefinition { Name = options.Name, GUID = options.GUID };
            _items.Add(definition);
            return definition;
        }
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(string name) { Name = name; }
        public string Name { get; }
        public Definitions Definitions { get; } = new Definitions();
    }

    public class DefinitionGroups
    {
        private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
        public DefinitionGroup this[string name] => _items.FirstOrDefault(item => item.Name == name);
        public DefinitionGroup Create(string name) { var group = new DefinitionGroup(name); _items.Add(group); return group; }
    }

    /// <summary>The stand-in keeps the definitions in memory, one set per shared parameter file path.</summary>
    public class DefinitionFile
    {
        public DefinitionGroups Groups { get; } = new DefinitionGroups();
    }

    public class CategorySet
    {
        private readonly List<Category> _items = new List<Category>();
        public bool Insert(Category category) { if (category == null || _items.Contains(category)) return false; _items.Add(category); return true; }
        internal bool Contains(Category category) => _items.Contains(category);
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) { Categories = categories; }
    }

    public class BindingMap
    {
        internal List<KeyValuePair<Definition, Binding>> Items { get; } = new List<KeyValuePair<Definition, Binding>>();

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            // The group type id is ignored here, while Revit files the bound parameter under that
            // group.
            if (key == null || Items.Any(pair => pair.Key.Name == key.Name)) return false;
            Items.Add(new KeyValuePair<Definition, Binding>(key, item));
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Items.ToList());
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _position = -1;
        internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { _items = items; }
        public void Reset() => _position = -1;
        public bool MoveNext() => ++_position < _items.Count;
        public Definition Key => _position >= 0 && _position < _items.Count ? _items[_position].Key : null;
    }

    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }

    public class ImageExportOptions : IDisposable
    {
        public string FilePath { get; set; }
        public ExportRange ExportRange { get; set; }
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; } = 512;
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public bool ShouldCreateWebSite { get; set; }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        private static readonly Dictionary<string, DefinitionFile> SharedFiles = new Dictionary<string, DefinitionFile>(StringComparer.OrdinalIgnoreCase);
        public string SharedParametersFilename { get; set; } = string.Empty;
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();

        /// <summary>
        /// The file must exist, but its contents are never read. Revit reads the definitions from
        /// the file, whereas here they live in the static map, keyed by path without regard to case
        /// and shared by every Application.
        /// </summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrWhiteSpace(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)) return null;
            lock (SharedFiles)
            {
                if (!SharedFiles.TryGetValue(SharedParametersFilename, out var file))
                    SharedFiles[SharedParametersFilename] = file = new DefinitionFile();
                return file;
            }
        }
    }

    public class ControlledApplication
    {
        /// <summary>
        /// Nothing in this stub raises these events, while Revit raises them as documents open, are
        /// created, close and change.
        /// </summary>
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentClosedEventArgs> DocumentClosed;
        public event EventHandler<Autodesk.Revit.DB.Events.DocumentChangedEventArgs> DocumentChanged;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public CategorySet NewCategorySet() => new CategorySet();
        public InstanceBinding NewInstanceBinding(CategorySet categories) => new InstanceBinding(categories);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentOpenedEventArgs : EventArgs { }
    public class DocumentCreatedEventArgs : EventArgs { }
    public class DocumentClosedEventArgs : EventArgs { }

    public class DocumentChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly ICollection<string> _names;
        public DocumentChangedEventArgs(Document document, ICollection<string> transactionNames) { _document = document; _names = transactionNames; }
        public Document GetDocument() => _document;
        public ICollection<string> GetTransactionNames() => _names;
    }
}
