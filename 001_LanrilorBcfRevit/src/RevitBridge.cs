using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Revit;

internal sealed partial class RevitBridge : ILanrilorViewHost
{
    private Dictionary<string, ElementId> LanrilorMarkerIndex()
    {
        var key = DocumentCacheKey();
        if (LanrilorMarkerIndexes.TryGetValue(key, out var index))
            return index;

        index = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        foreach (var direct in new FilteredElementCollector(Document).OfClass(typeof(DirectShape)).Cast<DirectShape>())
        {
            if (!string.Equals(direct.ApplicationId, LanrilorMarkerApplicationId, StringComparison.Ordinal)) continue;
            if (string.IsNullOrWhiteSpace(direct.ApplicationDataId)) continue;
            index[direct.ApplicationDataId] = direct.Id;
        }
        LanrilorMarkerIndexes[key] = index;
        return index;
    }

    private void RememberLanrilorMarker(string dataId, ElementId markerId)
    {
        if (!string.IsNullOrWhiteSpace(dataId) && markerId != null && markerId != ElementId.InvalidElementId)
            LanrilorMarkerIndex()[dataId] = markerId;
    }

    private void ApplyLanrilorMarkerGraphics(ViewPlan view, ElementId markerId)
    {
        var orange = new Color(240, 160, 42);
        var graphics = new OverrideGraphicSettings();
        graphics.SetProjectionLineColor(orange);
        graphics.SetCutLineColor(orange);
        graphics.SetProjectionLineWeight(5);
        graphics.SetCutLineWeight(5);
        var solidFill = CachedElement(LanrilorSolidFillIndex, "solid-fill", () => new FilteredElementCollector(Document)
            .OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(item => item.GetFillPattern()?.IsSolidFill == true));
        if (solidFill != null)
        {
            graphics.SetSurfaceForegroundPatternVisible(true);
            graphics.SetSurfaceForegroundPatternId(solidFill.Id);
            graphics.SetSurfaceForegroundPatternColor(orange);
            graphics.SetCutForegroundPatternVisible(true);
            graphics.SetCutForegroundPatternId(solidFill.Id);
            graphics.SetCutForegroundPatternColor(orange);
        }
        try
        {
            var category = Category.GetCategory(Document, BuiltInCategory.OST_GenericModel);
            if (category != null && view.GetCategoryHidden(category.Id))
                view.SetCategoryHidden(category.Id, hide: false);
        }
        catch
        {
            // Un filtre de vue peut masquer localement cette catégorie. La surcharge de l'élément ci-dessous
            // assure la visibilité du repère sur la vue courante lorsque Revit le permet.
        }
        try
        {
            var marker = Document.GetElement(markerId);
            if (marker != null && marker.IsHidden(view))
                view.UnhideElements([markerId]);
            if (marker != null)
                view.SetWorksetVisibility(marker.WorksetId, WorksetVisibility.Visible);
        }
        catch
        {
            // Certains éléments temporaires peuvent refuser l'opération.
            // La surcharge couleur ci-dessous reste toutefois conservée.
        }
        try { view.SetElementOverrides(markerId, graphics); }
        catch
        {
            // Certains éléments peuvent refuser la surcharge sur une vue donnée.
            // L'ajout du repère reste exploitable même dans ce cas.
        }
    }

    private ElementId FindOrCreateLanrilorMarkerMaterial()
    {
        var key = DocumentCacheKey() + "|material";
        if (LanrilorMarkerMaterialIndex.TryGetValue(key, out var cached) && Document.GetElement(cached) is Autodesk.Revit.DB.Material)
            return cached;
        var existing = new FilteredElementCollector(Document)
            .OfClass(typeof(Autodesk.Revit.DB.Material))
            .Cast<Autodesk.Revit.DB.Material>()
            .FirstOrDefault(item => string.Equals(item.Name, "LANRILOR BCF — Orange", StringComparison.CurrentCultureIgnoreCase));
        if (existing != null)
        {
            LanrilorMarkerMaterialIndex[key] = existing.Id;
            return existing.Id;
        }
        var materialId = Autodesk.Revit.DB.Material.Create(Document, "LANRILOR BCF — Orange");
        if (Document.GetElement(materialId) is Autodesk.Revit.DB.Material material)
        {
            material.Color = new Autodesk.Revit.DB.Color(240, 160, 42);
            material.Transparency = 0;
        }
        LanrilorMarkerMaterialIndex[key] = materialId;
        return materialId;
    }

    private ElementId GetLanrilorMarkerCategoryId()
    {
        var id = Category.GetCategory(Document, BuiltInCategory.OST_GenericModel)?.Id;
        if (id == null || id == ElementId.InvalidElementId || !DirectShape.IsValidCategoryId(id, Document))
            throw new InvalidOperationException("La catégorie Revit Modèles génériques n'est pas disponible pour le repère LANRILOR.");
        return id;
    }

    private DirectShapeType FindOrCreateLanrilorMarkerType(ElementId materialId, ElementId markerCategoryId, double logoHeightMetres, int viewScale)
    {
        // Le type est propre à l'échelle de la vue.
        var typeName = "LANRILOR — Repère BCF officiel v4 — 1:" + Math.Max(1, viewScale);
        var key = DocumentCacheKey() + "|marker-type|" + Math.Max(1, viewScale);
        if (LanrilorMarkerTypeIndex.TryGetValue(key, out var cachedId) && Document.GetElement(cachedId) is DirectShapeType cached)
            return cached;
        var type = new FilteredElementCollector(Document)
            .OfClass(typeof(DirectShapeType))
            .Cast<DirectShapeType>()
            .FirstOrDefault(item => string.Equals(item.Name, typeName, StringComparison.CurrentCultureIgnoreCase));
        if (type == null)
        {
            type = DirectShapeType.Create(Document, typeName, markerCategoryId);
            type.SetShape(BuildLanrilorMarkerGeometry(materialId, logoHeightMetres));
        }
        var library = DirectShapeLibrary.GetDirectShapeLibrary(Document);
        var definitionId = MarkerDefinitionId(viewScale);
        if (!library.ContainsType(definitionId)) library.AddDefinitionType(definitionId, type.Id);
        LanrilorMarkerTypeIndex[key] = type.Id;
        return type;
    }

    private static void MoveLanrilorMarkerTo(DirectShape marker, XYZ targetOrigin, double logoHeightMetres)
    {
        var box = marker?.get_BoundingBox(null);
        if (box == null) return;
        var scale = logoHeightMetres / 328.0 / FeetToMeters;
        var horizontalOffset = -86.0 * scale;
        var verticalOffset = Math.Min(-1.0 * scale, -0.09022309711286089);
        var baseDepth = -3.608923884514436;
        var currentOrigin = new XYZ(box.Min.X - horizontalOffset, box.Min.Y - verticalOffset, box.Min.Z - baseDepth);
        var translation = targetOrigin - currentOrigin;
        const double minimumMove = 0.001 / FeetToMeters;
        if (translation.GetLength() > minimumMove)
            ElementTransformUtils.MoveElement(marker.Document, marker.Id, translation);
    }
    private static double MarkerLogoHeightMetres(ViewPlan view)
    {
        // Une hauteur papier de 6,5 mm :
        // vue 1:50 => 0,325 m ; 1:100 => 0,65 m ; 1:175 => 1,1375 m.
        var scale = Math.Max(1, view?.Scale ?? 100);
        var papierMetres = scale * LanrilorMarkerPaperHeightMetres;
        return Math.Max(LanrilorMarkerMinimumHeightMetres, Math.Min(LanrilorMarkerMaximumHeightMetres, papierMetres));
    }

    private static string MarkerDefinitionId(int viewScale) => "LANRILOR.BCF.Manager.Marker.OfficialLogo.v4.Scale" + Math.Max(1, viewScale);

    private T CachedElement<T>(Dictionary<string, ElementId> index, string suffix, Func<T> factory)
        where T : Autodesk.Revit.DB.Element
    {
        var key = DocumentCacheKey() + "|" + suffix;
        if (index.TryGetValue(key, out var cachedId) && Document.GetElement(cachedId) is T cached)
            return cached;
        var created = factory();
        if (created != null)
            index[key] = created.Id;
        return created;
    }

    private void EnsureLanrilorSharedParameters()
    {
        var missing = LanrilorSharedParameters.Where(item => !HasProjectParameter(item.Name)).ToList();
        if (missing.Count == 0) return;
        var application = Document.Application;
        var originalPath = application.SharedParametersFilename;
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRILOR", "BCF Manager");
        Directory.CreateDirectory(folder);
        var filePath = Path.Combine(folder, "LANRILOR-BCF-parametres-partages.txt");
        if (!File.Exists(filePath))
            File.WriteAllText(filePath,
                "# This is a Revit shared parameter file.\r\n" +
                "# Do not edit manually.\r\n" +
                "*META\tVERSION\tMINVERSION\r\n" +
                "META\t2\t1\r\n" +
                "*GROUP\tID\tNAME\r\n" +
                "GROUP\t1\tLANRILOR BCF\r\n" +
                "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
        try
        {
            application.SharedParametersFilename = filePath;
            var definitions = application.OpenSharedParameterFile()
                ?? throw new InvalidOperationException("Le fichier de paramètres partagés LANRILOR ne peut pas être ouvert.");
            var group = definitions.Groups["LANRILOR BCF"] ?? definitions.Groups.Create("LANRILOR BCF");
            var categories = application.Create.NewCategorySet();
            categories.Insert(Category.GetCategory(Document, BuiltInCategory.OST_GenericModel));
            var binding = application.Create.NewInstanceBinding(categories);
            foreach (var parameter in missing)
            {
                var definition = group.Definitions[parameter.Name];
                if (definition == null)
                {
                    var options = new ExternalDefinitionCreationOptions(parameter.Name, SpecTypeId.String.Text)
                    {
                        GUID = parameter.Guid,
                        Description = "Donnée de coordination LANRILOR BCF pour nomenclature Revit",
                        UserModifiable = false,
                        Visible = true
                    };
                    definition = group.Definitions.Create(options);
                }
                Document.ParameterBindings.Insert(definition, binding, GroupTypeId.IdentityData);
            }
        }
        finally
        {
            application.SharedParametersFilename = originalPath;
        }
    }

    private bool HasProjectParameter(string name)
    {
        var iterator = Document.ParameterBindings.ForwardIterator();
        iterator.Reset();
        while (iterator.MoveNext())
            if (string.Equals(iterator.Key?.Name, name, StringComparison.Ordinal))
                return true;
        return false;
    }

    private static void SetLanrilorSharedParameterValues(Autodesk.Revit.DB.Element marker, BcfTopic topic)
    {
        if (marker == null || topic == null) return;
        SetNamedParameter(marker, "LANRILOR_BCF_ID", "BCF-" + topic.Index.ToString("000"));
        SetNamedParameter(marker, "LANRILOR_BCF_GUID", topic.Guid);
        SetNamedParameter(marker, "LANRILOR_BCF_TITRE", topic.Title);
        SetNamedParameter(marker, "LANRILOR_BCF_STATUT", TopicStatusLabel(topic.Status));
        SetNamedParameter(marker, "LANRILOR_BCF_PRIORITE", TopicPriorityLabel(topic.Priority));
        SetNamedParameter(marker, "LANRILOR_BCF_ZONE", topic.Zone);
        SetNamedParameter(marker, "LANRILOR_BCF_LOT", topic.Lot);
        SetNamedParameter(marker, "LANRILOR_BCF_ENTREPRISE", topic.Company);
        SetNamedParameter(marker, "LANRILOR_BCF_ECHEANCE", topic.DueDate?.ToLocalTime().ToString("dd/MM/yyyy"));
        SetNamedParameter(marker, "LANRILOR_BCF_MISE_A_JOUR", topic.ModifiedDate.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
        SetNamedParameter(marker, "LANRILOR_BCF_COMMENTAIRES", (topic.Comments?.Count(comment => comment?.IsDeleted == false) ?? 0).ToString());
        SetNamedParameter(marker, "LANRILOR_BCF_REPERAGE", BcfTopicFacts.PlanProgress(topic) == BcfPlanProgress.Finalized ? "Finalisé" : "À finaliser");
    }

    private static void SetNamedParameter(Autodesk.Revit.DB.Element element, string name, string value)
    {
        try
        {
            var parameter = element.LookupParameter(name);
            if (parameter != null && !parameter.IsReadOnly)
                parameter.Set(value ?? string.Empty);
        }
        catch
        {
            // Une donnée d'annotation technique ne doit jamais bloquer le dépôt BCF.
        }
    }

    private static string TopicStatusLabel(string value) => value switch
    {
        "Active" => "Ouvert",
        "InProgress" => "En cours",
        "Resolved" => "Résolu",
        "Closed" => "Fermé",
        null => string.Empty,
        _ => value
    };

    private static string TopicPriorityLabel(string value) => value switch
    {
        "Critical" => "Critique",
        "High" => "Haute",
        "Normal" => "Normale",
        "Low" => "Basse",
        null => string.Empty,
        _ => value
    };

    private static void SetMarkerParameter(Autodesk.Revit.DB.Element marker, BuiltInParameter parameterId, string value)
    {
        try
        {
            var parameter = marker?.get_Parameter(parameterId);
            if (parameter != null && !parameter.IsReadOnly)
                parameter.Set(value ?? string.Empty);
        }
        catch
        {
        }
    }

    private ElementId UpsertLanrilorMarkerLabel(BcfTopic topic, XYZ anchor, ViewPlan view)
    {
        if (topic == null || anchor == null || view == null) return ElementId.InvalidElementId;
        const double labelOffsetFeet = 0.7 / FeetToMeters;
        var label = "BCF #" + topic.Index.ToString("000");
        var labelPoint = new XYZ(anchor.X + labelOffsetFeet, anchor.Y + (0.2 / FeetToMeters), view.GenLevel?.Elevation ?? anchor.Z);
        var existing = new FilteredElementCollector(Document, view.Id).OfClass(typeof(TextNote)).Cast<TextNote>()
            .FirstOrDefault(item => string.Equals(item.Text, label, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            var labelType = FindOrCreateLanrilorMarkerLabelType();
            if (labelType == null) return ElementId.InvalidElementId;
            existing = TextNote.Create(Document, view.Id, labelPoint, label, labelType.Id);
        }
        else
        {
            var delta = labelPoint - existing.Coord;
            if (delta.GetLength() > 0.001 / FeetToMeters)
                ElementTransformUtils.MoveElement(Document, existing.Id, delta);
            if (!string.Equals(existing.Text, label, StringComparison.Ordinal)) existing.Text = label;
        }
        return existing?.Id ?? ElementId.InvalidElementId;
    }

    private TextNoteType FindOrCreateLanrilorMarkerLabelType()
    {
        var key = DocumentCacheKey() + "|label-type";
        if (LanrilorLabelTypeIndex.TryGetValue(key, out var cachedId) && Document.GetElement(cachedId) is TextNoteType cached)
            return cached;
        var labelTypes = new FilteredElementCollector(Document)
            .OfClass(typeof(TextNoteType))
            .Cast<TextNoteType>()
            .ToList();
        var existing = labelTypes.FirstOrDefault(item => string.Equals(item.Name, LanrilorMarkerLabelTypeName, StringComparison.CurrentCultureIgnoreCase));
        if (existing != null) { LanrilorLabelTypeIndex[key] = existing.Id; return existing; }
        var baseType = labelTypes.FirstOrDefault();
        if (baseType == null) return null;
        if (baseType.Duplicate(LanrilorMarkerLabelTypeName) is not TextNoteType created) return null;
        TrySetParameter(created, BuiltInParameter.TEXT_SIZE, 4.0 / 304.8);
        TrySetParameter(created, BuiltInParameter.TEXT_FONT, "Arial");
        TrySetParameter(created, BuiltInParameter.TEXT_BACKGROUND, 1);
        TrySetParameter(created, BuiltInParameter.LINE_COLOR, 240 + 160 * 256 + 42 * 65536);
        LanrilorLabelTypeIndex[key] = created.Id;
        return created;
    }

    private static void TrySetParameter(Autodesk.Revit.DB.Element element, BuiltInParameter parameterId, double value)
    {
        try
        {
            var parameter = element?.get_Parameter(parameterId);
            if (parameter != null && !parameter.IsReadOnly) parameter.Set(value);
        }
        catch
        {
            // Un paramètre facultatif d'annotation ne doit pas empêcher un repère BCF de partager.
        }
    }

    private static void TrySetParameter(Autodesk.Revit.DB.Element element, BuiltInParameter parameterId, int value)
    {
        try
        {
            var parameter = element?.get_Parameter(parameterId);
            if (parameter != null && !parameter.IsReadOnly) parameter.Set(value);
        }
        catch
        {
            // Un paramètre facultatif d'annotation ne doit pas empêcher un repère BCF de partager.
        }
    }

    private static void TrySetParameter(Autodesk.Revit.DB.Element element, BuiltInParameter parameterId, string value)
    {
        try
        {
            var parameter = element?.get_Parameter(parameterId);
            if (parameter != null && !parameter.IsReadOnly) parameter.Set(value ?? string.Empty);
        }
        catch
        {
            // Un paramètre facultatif d'annotation ne doit pas empêcher un repère BCF de partager.
        }
    }

    private static List<GeometryObject> BuildLanrilorMarkerGeometry(ElementId materialId, double logoHeightMetres) => new()
    {
        CreateLanrilorLogoSolid(materialId, logoHeightMetres),
        BoxSolid(0, 0, -3.608923884514436, 0.18044619422572178, 0.18044619422572178, 4.429133858267717, materialId)
    };

    private static Solid CreateLanrilorLogoSolid(ElementId materialId, double logoHeightMetres)
    {
        var scale = logoHeightMetres / 328.0 / FeetToMeters;
        XYZ P(double x, double y) => new(x * scale, y * scale, 0);
        var start = P(120, 327);       // bout de l'anse
        var neck1 = P(-74, 327);
        var crestRight = P(-86, 312);  // retombée de l'anse
        var crestLeft = P(-76, 297);   // creux de l'anse
        var topRight = P(-15, 296);     // départ du dos du paraphe
        var edgeTop = P(-15, 13);
        var corner = P(0, -1);
        var edgeBottom = P(15, 8);
        var lowerLeft = P(130, 305);
        var lowerEnd = P(131, 318);
        var paraphe = new CurveLoop();
        paraphe.Append(Line.CreateBound(start, neck1));
        paraphe.Append(Arc.Create(neck1, crestLeft, crestRight));
        paraphe.Append(Line.CreateBound(crestLeft, topRight));
        paraphe.Append(Line.CreateBound(topRight, edgeTop));
        paraphe.Append(Arc.Create(edgeTop, edgeBottom, corner));
        paraphe.Append(Line.CreateBound(edgeBottom, lowerLeft));
        paraphe.Append(Arc.Create(lowerLeft, start, lowerEnd));
        var p2Right = P(92, 297);
        var p2Corner = P(17, 100);
        var p2Left = P(16, 296);
        var p2 = new CurveLoop();
        p2.Append(Line.CreateBound(p2Right, p2Corner));
        p2.Append(Line.CreateBound(p2Corner, p2Left));
        p2.Append(Line.CreateBound(p2Left, p2Right));
        const double visibleFrontDepth = 120.0 / 304.8;
        return GeometryCreationUtilities.CreateExtrusionGeometry(
            new List<CurveLoop> { paraphe, p2 },
            XYZ.BasisZ,
            visibleFrontDepth,
            new SolidOptions(materialId, ElementId.InvalidElementId));
    }
}
