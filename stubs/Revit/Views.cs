/*
 * Stand-in for the Revit API (see Geometry.cs): views with their orientation, crop box, section
 * box and visibility settings, as plain state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ViewType
    {
        Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report,
        DraftingView, Legend, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport,
        ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal
    }

    public enum ViewFamily { Invalid, ThreeDimensional, Walkthrough, ImageView, Schedule, CostReport, Sheet, Drafting, Legend, FloorPlan, CeilingPlan, AreaPlan, Section, Detail, Elevation }

    public class ViewFamilyType : ElementType
    {
        /// <summary>Stand-in only.</summary>
        public ViewFamilyType(ViewFamily family, string name) { ViewFamily = family; Name = name; }
        public ViewFamily ViewFamily { get; }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            // Revit refuses directions that are not unit length and perpendicular.
            if (Math.Abs(upDirection.GetLength() - 1) > 1e-6 || Math.Abs(forwardDirection.GetLength() - 1) > 1e-6
                || Math.Abs(upDirection.DotProduct(forwardDirection)) > 1e-6)
                throw new ArgumentException("Les directions de la vue doivent être unitaires et perpendiculaires.");
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class View : Element
    {
        private readonly Dictionary<ElementId, bool> _hiddenCategories = new Dictionary<ElementId, bool>();
        private readonly Dictionary<ElementId, bool> _filters = new Dictionary<ElementId, bool>();
        internal HashSet<ElementId> HiddenElements { get; } = new HashSet<ElementId>();
        internal Dictionary<ElementId, OverrideGraphicSettings> Overrides { get; } = new Dictionary<ElementId, OverrideGraphicSettings>();

        /// <summary>Stand-in only: a view of the given type looking down -Z with +Y up.</summary>
        public View(ViewType viewType) { ViewType = viewType; }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }
        public int Scale { get; set; } = 100;
        public BoundingBoxXYZ CropBox { get; set; }
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public virtual XYZ Origin { get; set; } = XYZ.Zero;
        public virtual XYZ ViewDirection { get; set; } = XYZ.BasisZ;
        public virtual XYZ UpDirection { get; set; } = XYZ.BasisY;
        public virtual XYZ RightDirection { get; set; } = XYZ.BasisX;

        public override string Name
        {
            get => base.Name;
            set
            {
                // View names are unique in a document.
                if (Document != null && new FilteredElementCollector(Document).OfClass(typeof(View))
                        .Any(item => item != this && string.Equals(item.Name, value, StringComparison.CurrentCultureIgnoreCase)))
                    throw new ArgumentException("Le nom de vue « " + value + " » est déjà utilisé.");
                base.Name = value;
            }
        }

        public bool GetCategoryHidden(ElementId categoryId) => _hiddenCategories.TryGetValue(categoryId, out var hidden) && hidden;
        public void SetCategoryHidden(ElementId categoryId, bool hide) { Document.EnsureModifiable(); _hiddenCategories[categoryId] = hide; }
        public ICollection<ElementId> GetFilters() => _filters.Keys.ToList();
        public bool GetFilterVisibility(ElementId filterId) => !_filters.TryGetValue(filterId, out var visible) || visible;
        /// <summary>
        /// In this stub a filter not yet on the view is added by this call, and GetFilters then
        /// lists it, unlike Revit, which throws for a filter that was not first applied to the
        /// view.
        /// </summary>
        public void SetFilterVisibility(ElementId filterId, bool visibility) { Document.EnsureModifiable(); _filters[filterId] = visibility; }
        public void UnhideElements(ICollection<ElementId> elementIds) { Document.EnsureModifiable(); foreach (var id in elementIds) HiddenElements.Remove(id); }
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) { Document.EnsureModifiable(); Overrides[elementId] = settings; }
        /// <summary>
        /// Only checks that the document can be modified and ignores both the workset and the
        /// visibility in this stub, so nothing is recorded, unlike Revit, which changes that
        /// workset's visibility in the view.
        /// </summary>
        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visible) => Document.EnsureModifiable();
    }

    public class ViewPlan : View
    {
        /// <summary>Stand-in only.</summary>
        public ViewPlan(ViewType viewType, Level level) : base(viewType) { GenLevel = level; }
        public Level GenLevel { get; }

        /// <summary>
        /// The view family type id is ignored here and the result is always a FloorPlan, unlike
        /// Revit, where the given view family type decides whether a floor, ceiling or other plan
        /// is created.
        /// </summary>
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            var level = document.GetElement(levelId) as Level ?? throw new ArgumentException("Niveau introuvable.", nameof(levelId));
            var view = document.Create(new ViewPlan(ViewType.FloorPlan, level));
            view.Name = "Plan " + level.Name + " " + view.Id;
            return view;
        }
    }

    public class View3D : View
    {
        private ViewOrientation3D _orientation;
        private BoundingBoxXYZ _sectionBox;
        private bool _sectionBoxActive;

        /// <summary>Stand-in only: an isometric view from the south-east, above.</summary>
        public View3D() : base(ViewType.ThreeD)
        {
            var forward = new XYZ(-1, 1, -1).Normalize();
            var up = (XYZ.BasisZ - forward * forward.Z).Normalize();
            _orientation = new ViewOrientation3D(new XYZ(100, -100, 100), up, forward);
        }

        public bool IsPerspective { get; set; }
        public override XYZ Origin { get => _orientation.EyePosition; set { } }
        public override XYZ ViewDirection { get => _orientation.ForwardDirection.Negate(); set { } }
        public override XYZ UpDirection { get => _orientation.UpDirection; set { } }
        public override XYZ RightDirection { get => _orientation.ForwardDirection.CrossProduct(_orientation.UpDirection); set { } }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType type || type.ViewFamily != ViewFamily.ThreeDimensional)
                throw new ArgumentException("Type de vue 3D invalide.", nameof(viewFamilyTypeId));
            var view = document.Create(new View3D());
            view.Name = "{3D} " + view.Id;
            return view;
        }

        public ViewOrientation3D GetOrientation() => _orientation;
        public void SetOrientation(ViewOrientation3D orientation) { Document.EnsureModifiable(); _orientation = orientation; }

        public bool IsSectionBoxActive
        {
            get => _sectionBoxActive;
            set { Document.EnsureModifiable(); _sectionBoxActive = value; }
        }

        public BoundingBoxXYZ GetSectionBox() => _sectionBox == null ? null : Copy(_sectionBox);

        public void SetSectionBox(BoundingBoxXYZ box)
        {
            Document.EnsureModifiable();
            _sectionBox = Copy(box);
            _sectionBoxActive = true;
        }

        private static BoundingBoxXYZ Copy(BoundingBoxXYZ box)
        {
            var transform = box.Transform ?? Transform.Identity;
            return new BoundingBoxXYZ
            {
                Min = box.Min, Max = box.Max, Enabled = box.Enabled,
                Transform = new Transform { Origin = transform.Origin, BasisX = transform.BasisX, BasisY = transform.BasisY, BasisZ = transform.BasisZ }
            };
        }
    }
}
