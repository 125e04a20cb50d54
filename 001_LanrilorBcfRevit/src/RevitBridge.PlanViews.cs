/*
 * Turns a BCF plan location into a Revit plan view and a selection. FindLevelForPoint picks a
 * level for a point. FindOrCreatePlanView then returns a plan view on that level: it looks first
 * in LanrilorPlanViewIndex, then by the dedicated view name, and otherwise creates a view in its
 * own transaction. Each dedicated view it returns has its template, crop and hidden settings
 * cleared first. ResolvePlanLocationCached keeps resolved locations in PlanLocationCache. Both
 * dictionaries are keyed by DocumentCacheKey, so entries from one document are not reused for
 * another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Revit;

internal sealed partial class RevitBridge : ILanrilorViewHost
{
    /// <summary>
    /// Builds an axis-aligned box: a rectangle centred on (centreX, centreY) at baseZ, extruded
    /// upward by height along Z. For example, centre (0, 0) with sizes 4 and 2 gives corners at x =
    /// ±2 and y = ±1. The material goes into SolidOptions, and no graphics style is set.
    /// </summary>
    private static Solid BoxSolid(double centreX, double centreY, double baseZ, double sizeX, double sizeY, double height, ElementId materialId)
    {
        double x = sizeX / 2.0;
        double y = sizeY / 2.0;
        var p0 = new XYZ(centreX - x, centreY - y, baseZ);
        var p1 = new XYZ(centreX + x, centreY - y, baseZ);
        var p2 = new XYZ(centreX + x, centreY + y, baseZ);
        var p3 = new XYZ(centreX - x, centreY + y, baseZ);
        var loop = new CurveLoop();
        loop.Append(Line.CreateBound(p0, p1));
        loop.Append(Line.CreateBound(p1, p2));
        loop.Append(Line.CreateBound(p2, p3));
        loop.Append(Line.CreateBound(p3, p0));
        return GeometryCreationUtilities.CreateExtrusionGeometry(
            new List<CurveLoop> { loop },
            XYZ.BasisZ,
            height,
            new SolidOptions(materialId, ElementId.InvalidElementId));
    }

    /// <summary>
    /// Selects the located element, or clears the selection when there is none, so a selection from
    /// an earlier topic never lingers.
    /// </summary>
    private void HighlightAnchorElement(PlanLocationResolution resolution)
    {
        try
        {
            if (resolution?.AnchorElement == null)
            {
                UiDocument.Selection.SetElementIds(new List<ElementId>());
                return;
            }

            if (resolution.Link == null)
            {
                UiDocument.Selection.SetElementIds(new List<ElementId> { resolution.AnchorElement.Id });
                return;
            }

            // An element inside a linked model has no id in the host document, so its reference is
            // converted into a link reference through the link instance before it is selected.
            var linked = new Reference(resolution.AnchorElement).CreateLinkReference(resolution.Link);
            UiDocument.Selection.SetReferences(new List<Reference> { linked });
        }
        catch (Exception ex)
        {
            RevitDiagnostics.Write("Élément localisé mais surlignage impossible | " + ex.Message);
            // The selection is cleared after a failure, so a partial or stale selection is not
            // left behind.
            UiDocument.Selection.SetElementIds(new List<ElementId>());
        }
    }

    /// <summary>
    /// Accepts a location only if all of these hold: it is non-null, its frame is one of the two
    /// known metre frames (compared case-insensitively), its level name is not blank, and all three
    /// coordinates pass IsFinite.
    /// </summary>
    private static bool UsablePlanLocation(BcfPlanLocation location)
    {
        return location != null
            && (string.Equals(location.Frame, "navisworks-world-metres", StringComparison.OrdinalIgnoreCase)
                || string.Equals(location.Frame, "revit-shared-metres", StringComparison.OrdinalIgnoreCase))
            && !string.IsNullOrWhiteSpace(location.Level)
            && IsFinite(location.X)
            && IsFinite(location.Y)
            && IsFinite(location.Z);
    }


    /// <summary>
    /// Picks a level for the point from its elevation. requestedLevel is only written to the log.
    /// Only levels that have a non-template plan view count as candidates, unless no level has one.
    /// </summary>
    private Level FindLevelForPoint(XYZ point, string requestedLevel)
    {
        var levels = new FilteredElementCollector(Document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .ToList();
        // With no levels, null is returned, and callers must handle it.
        if (levels.Count == 0) return null;

        var planLevelIds = new HashSet<ElementId>(
            new FilteredElementCollector(Document)
                .OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .Where(item => !item.IsTemplate && item.GenLevel != null)
                .Select(item => item.GenLevel.Id));
        // 0.3 m converted to internal units. This lets a point slightly below a level still count
        // as being on that level.
        const double tolerance = 0.3 / FeetToMeters;
        // The container is the highest plan-bearing level at or below the point plus the
        // tolerance. With levels at 0, 3.5 and 7 m, a point at 3.3 m picks 3.5 m, because 3.5 ≤
        // 3.6.
        var container = levels
            .Where(item => planLevelIds.Contains(item.Id) && item.Elevation <= point.Z + tolerance)
            .OrderByDescending(item => item.Elevation)
            .FirstOrDefault();
        // The container is kept only if the point is at most 6 m above it. For a point at 20 m,
        // the 7 m level is 13 m below, so the search falls through to the nearest level.
        if (container != null && point.Z - container.Elevation <= 6.0 / FeetToMeters)
        {
            RevitDiagnostics.Write("Niveau BCF résolu par altitude | déclaré=" + (requestedLevel ?? string.Empty) + " | pointZ=" + (point.Z * FeetToMeters).ToString("0.###") + " m | retenu=" + container.Name + " | altitude=" + (container.Elevation * FeetToMeters).ToString("0.###") + " m");
            return container;
        }

        // Nearest by absolute elevation difference among plan-bearing levels. If none has a plan
        // view, the nearest of all levels is used, and .First() cannot fail because the list is
        // non-empty.
        var nearest = levels
            .Where(item => planLevelIds.Contains(item.Id))
            .OrderBy(item => Math.Abs(item.Elevation - point.Z))
            .FirstOrDefault() ?? levels.OrderBy(item => Math.Abs(item.Elevation - point.Z)).First();
        RevitDiagnostics.Write("Niveau BCF résolu par proximité | déclaré=" + (requestedLevel ?? string.Empty) + " | pointZ=" + (point.Z * FeetToMeters).ToString("0.###") + " m | retenu=" + nearest.Name + " | altitude=" + (nearest.Elevation * FeetToMeters).ToString("0.###") + " m");
        return nearest;
    }

    /// <summary>
    /// Returns a plan view of the given level in three stages: the cached index, a dedicated view
    /// found by name, and a newly created view. If the dedicated view is missing and cannot be
    /// created, the best existing plan is returned. The result is null only when the level has no
    /// usable plan and creation fails.
    /// </summary>
    private ViewPlan FindOrCreatePlanView(Level level, RevitLinkInstance sourceLink)
    {
        string lanrilorName = "LANRILOR BCF — " + level.Name;
        string indexKey = DocumentCacheKey() + "|plan|" + level.UniqueId;
        ElementId indexedId;
        if (LanrilorPlanViewIndex.TryGetValue(indexKey, out indexedId))
        {
            // The indexed id is checked again because the element may have been deleted, or it may
            // no longer be a plan of this level.
            if (Document.GetElement(indexedId) is ViewPlan indexed
                && !indexed.IsTemplate
                && indexed.GenLevel != null
                && indexed.GenLevel.Id == level.Id)
            {
                PrepareLanrilorPlanView(indexed, sourceLink);
                return indexed;
            }

            // Stale entries are dropped, so the name search below can repopulate the index.
            LanrilorPlanViewIndex.Remove(indexKey);
        }

        var lanrilorView = new FilteredElementCollector(Document)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .Where(item => !item.IsTemplate
                && item.GenLevel != null
                && item.GenLevel.Id == level.Id
                && string.Equals(item.Name, lanrilorName, StringComparison.CurrentCultureIgnoreCase))
            .FirstOrDefault();
        if (lanrilorView != null)
        {
            PrepareLanrilorPlanView(lanrilorView, sourceLink);
            LanrilorPlanViewIndex[indexKey] = lanrilorView.Id;
            return lanrilorView;
        }

        // Fallback when no LANRILOR view exists and creation is impossible or fails: floor plans
        // before engineering and ceiling plans, then the largest crop area, then name order.
        var existing = new FilteredElementCollector(Document)
            .OfClass(typeof(ViewPlan))
            .Cast<ViewPlan>()
            .Where(item => !item.IsTemplate
                && item.GenLevel != null
                && item.GenLevel.Id == level.Id)
            .OrderBy(item => PlanViewPreference(item))
            .ThenByDescending(item => PlanViewCoverage(item))
            .ThenBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .FirstOrDefault();
        // The first floor-plan view family type in the document is used to create the view.
        var planType = new FilteredElementCollector(Document)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(item => item.ViewFamily == ViewFamily.FloorPlan);
        if (planType == null) return existing;

        using (var transaction = new Transaction(Document, "LANRILOR — Créer la vue de localisation"))
        {
            try
            {
                transaction.Start();
                var view = ViewPlan.Create(Document, planType.Id, level.Id);
                // If renaming fails, the view keeps the default name Revit gave it, and creation
                // still goes on.
                try { view.Name = UniqueViewName(lanrilorName); } catch { }
                ConfigureLanrilorPlanView(view, sourceLink);
                transaction.Commit();
                // The index is updated only after a successful commit, so a rolled-back view id is
                // never cached.
                LanrilorPlanViewIndex[indexKey] = view.Id;
                return view;
            }
            catch
            {
                // Any failure is caught and returns the fallback plan instead. This includes Start
                // throwing, for example while another transaction is open.
                if (transaction.HasStarted()) transaction.RollBack();
                return existing;
            }
        }
    }

    /// <summary>
    /// Opens a transaction only when some setting actually needs changing. Views that are already
    /// prepared are returned without modifying the document.
    /// </summary>
    private void PrepareLanrilorPlanView(ViewPlan view, RevitLinkInstance sourceLink)
    {
        if (!NeedsLanrilorPlanPreparation(view, sourceLink)) return;
        using (var transaction = new Transaction(Document, "LANRILOR — Préparer la vue de localisation"))
        {
            try
            {
                transaction.Start();
                ConfigureLanrilorPlanView(view, sourceLink);
                transaction.Commit();
            }
            catch
            {
                if (transaction.HasStarted()) transaction.RollBack();
            }
        }
    }

    /// <summary>
    /// Mirrors each condition that ConfigureLanrilorPlanView corrects. Each check sits in its own
    /// try block, so one failing API call neither stops the others nor counts as a need.
    /// </summary>
    private static bool NeedsLanrilorPlanPreparation(ViewPlan view, RevitLinkInstance sourceLink)
    {
        if (view == null) return false;
        try { if (view.ViewTemplateId != ElementId.InvalidElementId) return true; } catch { }
        try { if (view.CropBoxActive || view.CropBoxVisible) return true; } catch { }
        try
        {
            var genericModelCategory = Category.GetCategory(view.Document, BuiltInCategory.OST_GenericModel);
            if (genericModelCategory != null && view.GetCategoryHidden(genericModelCategory.Id)) return true;
        }
        catch { }
        try { if (view.GetFilters().Any(filterId => !view.GetFilterVisibility(filterId))) return true; } catch { }
        try
        {
            var category = sourceLink?.Category;
            if (category != null && view.GetCategoryHidden(category.Id)) return true;
        }
        catch { }
        try { if (sourceLink != null && sourceLink.IsHidden(view)) return true; } catch { }
        return false;
    }

    /// <summary>
    /// Each setting is changed in its own try block, so one rejected change does not prevent the
    /// rest. The template is detached first, and the view can then be edited directly.
    /// </summary>
    private static void ConfigureLanrilorPlanView(ViewPlan view, RevitLinkInstance sourceLink)
    {
        // LANRILOR vérifie le viewpoint dans la vue plan complète. Ne jamais activer
        // le crop d'une template d'entreprise, sinon Revit peut restituer une bbox vide.
        try { view.ViewTemplateId = ElementId.InvalidElementId; } catch { }
        try { view.CropBoxActive = false; } catch { }
        try { view.CropBoxVisible = false; } catch { }
        try
        {
            var genericModelCategory = Category.GetCategory(view.Document, BuiltInCategory.OST_GenericModel);
            if (genericModelCategory != null && view.GetCategoryHidden(genericModelCategory.Id))
            {
                view.SetCategoryHidden(genericModelCategory.Id, false);
            }
        }
        catch { }
        try
        {
            foreach (var filterId in view.GetFilters())
            {
                if (!view.GetFilterVisibility(filterId))
                {
                    view.SetFilterVisibility(filterId, true);
                }
            }
        }
        catch { }
        try
        {
            var category = sourceLink?.Category;
            if (category != null && view.GetCategoryHidden(category.Id))
            {
                view.SetCategoryHidden(category.Id, false);
            }
        }
        catch { }
        try
        {
            if (sourceLink != null && sourceLink.IsHidden(view))
            {
                view.UnhideElements(new List<ElementId> { sourceLink.Id });
            }
        }
        catch { }
    }

    /// <summary>
    /// Lower values sort first in the fallback choice: floor, then engineering, then ceiling plans,
    /// then anything else.
    /// </summary>
    private static int PlanViewPreference(ViewPlan view)
    {
        if (view.ViewType == ViewType.FloorPlan) return 0;
        if (view.ViewType == ViewType.EngineeringPlan) return 1;
        if (view.ViewType == ViewType.CeilingPlan) return 2;
        return 3;
    }

    /// <summary>
    /// Plan area of the crop box. A missing box or an exception yields 0, which sorts that view
    /// last among views of equal preference.
    /// </summary>
    private static double PlanViewCoverage(ViewPlan view)
    {
        try
        {
            var box = view.CropBox;
            if (box == null) return 0.0;
            return Math.Abs(box.Max.X - box.Min.X) * Math.Abs(box.Max.Y - box.Min.Y);
        }
        catch { return 0.0; }
    }

    /// <summary>
    /// Returns seed if it is unused, otherwise the first free suffix from " (2)" to " (999)". Names
    /// are compared case-insensitively, so if "X" and "x (2)" exist, the result is "X (3)". After
    /// that range, a six-character random hex suffix is used.
    /// </summary>
    private string UniqueViewName(string seed)
    {
        var used = new HashSet<string>(new FilteredElementCollector(Document).OfClass(typeof(Autodesk.Revit.DB.View)).Cast<Autodesk.Revit.DB.View>()
            .Select(item => item.Name), StringComparer.CurrentCultureIgnoreCase);
        if (!used.Contains(seed)) return seed;
        for (int i = 2; i < 1000; i++)
        {
            string candidate = seed + " (" + i.ToString() + ")";
            if (!used.Contains(candidate)) return candidate;
        }
        return seed + " — " + Guid.NewGuid().ToString("N").Substring(0, 6);
    }

    /// <summary>
    /// Caches resolutions per document, topic and full location. The viewpoint argument is not part
    /// of the key, so a cached result is reused for any viewpoint of the same topic.
    /// </summary>
    private PlanLocationResolution ResolvePlanLocationCached(
        BcfTopic topic,
        BcfViewpoint viewpoint)
    {
        var location = topic?.PlanLocation;
        if (location == null) return null;

        // FirstNonEmpty picks between the topic Guid and the index padded to three digits (7
        // becomes "007").
        string topicKey = FirstNonEmpty(new[] { topic.Guid, topic.Index.ToString("000") });
        // Coordinates use round-trip "R" formatting with the invariant culture. Equal doubles
        // therefore give the same key text whatever the machine's culture.
        string locationKey = string.Join("|", new[]
        {
            topicKey ?? string.Empty,
            location.X.ToString("R", CultureInfo.InvariantCulture),
            location.Y.ToString("R", CultureInfo.InvariantCulture),
            location.Z.ToString("R", CultureInfo.InvariantCulture),
            location.Level ?? string.Empty,
            location.SourceModel ?? string.Empty,
            location.SourceFile ?? string.Empty,
            location.SourceGuid ?? string.Empty,
            location.Frame ?? string.Empty,
            location.ElementPath ?? string.Empty,
            location.ElementUniqueId ?? string.Empty,
            location.ElementId ?? string.Empty,
            location.ElementIfcGuid ?? string.Empty
        });
        string key = DocumentCacheKey() + "|location|" + locationKey;
        PlanLocationResolution cached;
        // A cached entry is reused only if it has a point and its link and anchor, when present,
        // are still valid Revit objects. Otherwise the location is resolved again and the entry
        // replaced.
        if (PlanLocationCache.TryGetValue(key, out cached)
            && cached?.Point != null
            && (cached.Link == null || cached.Link.IsValidObject)
            && (cached.AnchorElement == null || cached.AnchorElement.IsValidObject))
        {
            RevitDiagnostics.Write("Localisation BCF réutilisée depuis le cache | sujet=#" + topic.Index.ToString("000"));
            return cached;
        }

        var resolved = ResolvePlanLocation(topic, viewpoint);
        if (resolved != null)
        {
            // Null results are not cached, so an unresolved location is retried on every call.
            PlanLocationCache[key] = resolved;
        }
        return resolved;
    }

    /// <summary>
    /// Combines the path, or the title for an unsaved document, with the Document object's hash
    /// code. Cache entries therefore also depend on the object, not only on the file name.
    /// </summary>
    private string DocumentCacheKey()
    {
        return FirstNonEmpty(new[] { Document?.PathName, Document?.Title }) + "|" + (Document?.GetHashCode() ?? 0).ToString();
    }
}
