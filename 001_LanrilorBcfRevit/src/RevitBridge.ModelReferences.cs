/*
 * Captures one selected element as a stored plan anchor in shared coordinates, and resolves stored
 * anchors and BCF component references back to elements in the host document or its loaded links.
 * ModelOccurrences lists the host and every loaded link instance. ResolveViewpointElements narrows
 * that list by the document and link scope written into each reference's OriginatingSystem, then
 * looks the element up by authoring-tool id and falls back to the IFC GUID.
 * ResolveRevitPlanLocation turns a stored anchor back into such a scoped reference, so both paths
 * share one resolver. The file also lists model references, writes topic data into the shared
 * parameters of existing markers, and declares the static lookups and payload types of the class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Rvt = Autodesk.Revit.DB;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Revit
{
    internal sealed partial class RevitBridge : ILanrilorViewHost
    {
        /// <summary>
        /// Returns null unless exactly one element is selected and a bounding box is found for it.
        /// For a linked element, the link's total transform is passed to IncludeElementBounds, so
        /// the box centre lands in host internal coordinates before the shared-frame conversion.
        /// </summary>
        private BcfPlanLocation CapturePhysicalAnchor()
        {
            var selected = CaptureSelectionElements();
            if (selected.Count != 1) return null;
            var occurrence = selected[0];
            var element = occurrence.Element;
            // This is null for host elements. For linked elements it maps link coordinates into
            // the host.
            var transform = occurrence.Link?.GetTotalTransform();
            XYZ minimum = null, maximum = null;
            IncludeElementBounds(element, null, transform, ref minimum, ref maximum);
            if (minimum == null || maximum == null) return null;
            // The anchor is the box midpoint. For example, min (0,0,0) and max (10,4,3) feet give
            // (5,2,1.5).
            var local = (minimum + maximum).Multiply(0.5);
            // Anchors persist in the origin-independent shared-metre frame.
            var shared = InternalToSharedTransform(Document).OfPoint(local);
            // The level lookup uses the host-internal point, not the shared one.
            var level = FindLevelForPoint(local, string.Empty);
            // The document identity, unique id, IFC GUID and "revit-link:"-prefixed link unique id
            // are stored so ResolveRevitPlanLocation can later rebuild a scoped reference.
            // Coordinates are scaled by FeetToMeters to match the metre frame label.
            return new BcfPlanLocation
            {
                Frame = "revit-shared-metres",
                X = shared.X * FeetToMeters,
                Y = shared.Y * FeetToMeters,
                Z = shared.Z * FeetToMeters,
                Level = level?.Name ?? string.Empty,
                SourceModel = occurrence.SourceDocument.Title,
                SourceFile = occurrence.SourceDocument.PathName,
                SourceGuid = DocumentIdentity(occurrence.SourceDocument),
                ElementUniqueId = element.UniqueId,
                ElementIfcGuid = GetIfcGuid(occurrence.SourceDocument, element),
                ElementId = ElementNumber(element.Id),
                ElementCategory = element.Category?.Name ?? string.Empty,
                ElementName = element.Name,
                ElementPath = occurrence.Link == null ? string.Empty : "revit-link:" + occurrence.Link.UniqueId,
                CapturedAt = DateTime.UtcNow.ToString("o"),
                CapturedBy = Environment.UserName
            };
        }

        /// <summary>
        /// Uses the invariant culture so the id text does not change with the user's number format.
        /// </summary>
        private static string ElementNumber(ElementId id) => id.Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// The sequence is lazy. The host comes first, with Element and Link null. Then there is
        /// one entry per link instance whose document is loaded, and unloaded links are skipped.
        /// Two instances of the same link file yield the same document with different Link values.
        /// </summary>
        private IEnumerable<ResolvedPhysicalElement> ModelOccurrences()
        {
            yield return new ResolvedPhysicalElement { SourceDocument = Document };
            var links = new FilteredElementCollector(Document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>();
            foreach (var link in links)
            {
                var linked = link.GetLinkDocument();
                if (linked != null) yield return new ResolvedPhysicalElement { SourceDocument = linked, Link = link };
            }
        }

        /// <summary>
        /// Throws when no document is open. Occurrences are grouped by DocumentIdentity, ignoring
        /// case, so a link placed three times is listed once. The first occurrence of each group is
        /// kept, so the host wins if it shares an identity. The list is sorted by title in the
        /// current culture.
        /// </summary>
        public IReadOnlyList<LanrilorModelReference> GetModelReferences()
        {
            if (Document == null) throw new InvalidOperationException("Aucun document Revit n'est ouvert.");
            return ModelOccurrences()
                .GroupBy(item => DocumentIdentity(item.SourceDocument), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First().SourceDocument)
                .Select(document => new LanrilorModelReference
                {
                    Name = document.Title ?? string.Empty,
                    SourceFile = document.PathName ?? string.Empty,
                    NativeFile = document.PathName ?? string.Empty,
                    Creator = "Autodesk Revit",
                    Format = document.IsFamilyDocument ? "RFA" : "RVT"
                })
                .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Reads "key=value" segments separated by ';' and returns the URL-unescaped value of the
        /// first segment whose key matches, ignoring case. It returns an empty string when there is
        /// no match or system is null. For example, "Autodesk Revit;document=a%20b;link=x" with
        /// name "document" gives "a b". The leading "Autodesk Revit" segment never matches because
        /// the prefix includes '='.
        /// </summary>
        private static string ReferenceScope(string system, string name)
        {
            var prefix = name + "=";
            var value = (system ?? string.Empty)
                .Split(';')
                .FirstOrDefault(part => part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return value == null ? string.Empty : Uri.UnescapeDataString(value.Substring(prefix.Length));
        }

        /// <summary>
        /// Returns the physical elements that the viewpoint's references resolve to. A reference
        /// that resolves to nothing adds nothing and raises no error.
        /// </summary>
        private List<ResolvedPhysicalElement> ResolveViewpointElements(BcfViewpoint viewpoint)
        {
            var occurrences = ModelOccurrences().ToList();
            var resolved = new List<ResolvedPhysicalElement>();
            const int maximumOverlayExtractionReferences = 256;
            // Null entries are dropped. A null viewpoint or null lists give an empty result.
            var references = (viewpoint?.ComponentReferences ?? new List<BcfComponentReference>()).Where(item => item != null).ToList();
            // Bare ComponentGuids become references only when no explicit reference already has
            // that IFC GUID, ignoring case.
            references.AddRange((viewpoint?.ComponentGuids ?? new List<string>())
                .Where(guid => !references.Any(item => string.Equals(item.IfcGuid, guid, StringComparison.OrdinalIgnoreCase)))
                .Select(guid => new BcfComponentReference { IfcGuid = guid }));
            // More than 256 merged references throws. The message says the camera can still be
            // shown but the user must select the topic's physical object and refresh the view.
            if (references.Count > maximumOverlayExtractionReferences) throw new InvalidOperationException("Cette vue contient trop d'objets pour un repérage interactif précis. Sa caméra reste affichable ; sélectionnez l'objet physique du sujet puis actualisez sa vue.");
            foreach (var reference in references)
            {
                // An empty scope value matches every occurrence. A set value must equal the
                // occurrence's DocumentIdentity or link UniqueId, ignoring case.
                var sourceId = ReferenceScope(reference.OriginatingSystem, "document");
                var linkId = ReferenceScope(reference.OriginatingSystem, "link");
                var candidates = occurrences
                    .Where(item => (sourceId.Length == 0 || string.Equals(sourceId, DocumentIdentity(item.SourceDocument), StringComparison.OrdinalIgnoreCase))
                        && (linkId.Length == 0 || string.Equals(linkId, item.Link?.UniqueId, StringComparison.OrdinalIgnoreCase))).ToList();
                var found = new List<ResolvedPhysicalElement>();
                if (IsRevitReference(reference))
                {
                    foreach (var occurrence in candidates)
                    {
                        Rvt.Element target = null;
                        // Any exception from GetElement is treated as not found, so one bad id
                        // does not stop the loop.
                        try { target = occurrence.SourceDocument.GetElement(reference.AuthoringToolId); } catch { }
                        if (IsPhysicalElement(target)) found.Add(new ResolvedPhysicalElement { Element = target, SourceDocument = occurrence.SourceDocument, Link = occurrence.Link });
                    }
                }
                // The IFC GUID path runs only when the id lookup found nothing.
                // RevitComponentIndex.Find is given GetIfcGuid to read each element's GUID.
                if (found.Count == 0 && !string.IsNullOrWhiteSpace(reference.IfcGuid))
                {
                    foreach (var occurrence in candidates)
                        found.AddRange(RevitComponentIndex.Find(occurrence.SourceDocument, new[] { reference.IfcGuid }, GetIfcGuid)
                            .Where(IsPhysicalElement).Select(element => new ResolvedPhysicalElement { Element = element, SourceDocument = occurrence.SourceDocument, Link = occurrence.Link }));
                }
                // If the same linked element is reached through two instances of one link and the
                // reference has no link scope, this throws and asks the user to recapture it in
                // the right occurrence.
                if (found.Count > 1) throw new InvalidOperationException("L'objet BCF appartient à plusieurs occurrences de liens. Recapturez-le dans la bonne occurrence pour préciser sa localisation.");
                resolved.AddRange(found);
            }
            return resolved;
        }

        /// <summary>
        /// Grows the caller's min/max by every resolved element, each in its link's transform. If
        /// nothing resolves, both stay as passed in.
        /// </summary>
        private void ResolveViewpointBounds(BcfViewpoint viewpoint, ref XYZ minimum, ref XYZ maximum)
        {
            foreach (var occurrence in ResolveViewpointElements(viewpoint))
                IncludeElementBounds(occurrence.Element, null, occurrence.Link?.GetTotalTransform(), ref minimum, ref maximum);
        }

        /// <summary>
        /// Builds OriginatingSystem as "Autodesk Revit;document=…;link=…" with escaped values,
        /// which ReferenceScope later unescapes. Blank identity parts are left out so they match
        /// any occurrence.
        /// </summary>
        private PlanLocationResolution ResolveRevitPlanLocation(BcfPlanLocation location)
        {
            var link = (location.ElementPath ?? string.Empty).StartsWith("revit-link:", StringComparison.OrdinalIgnoreCase)
                ? location.ElementPath.Substring("revit-link:".Length) : string.Empty;
            var reference = new BcfComponentReference { AuthoringToolId = location.ElementUniqueId, IfcGuid = location.ElementIfcGuid,
                OriginatingSystem = "Autodesk Revit" + (string.IsNullOrWhiteSpace(location.SourceGuid) ? string.Empty : ";document=" + Uri.EscapeDataString(location.SourceGuid)) +
                (string.IsNullOrWhiteSpace(link) ? string.Empty : ";link=" + Uri.EscapeDataString(link)) };
            // A single reference gives at most one result, because more than one makes
            // ResolveViewpointElements throw.
            var occurrence = ResolveViewpointElements(new BcfViewpoint { ComponentReferences = new List<BcfComponentReference> { reference } }).SingleOrDefault();
            // Metres are divided back to feet and mapped through the inverse shared transform.
            // Despite its name, shared here holds a host internal point.
            var shared = InternalToSharedTransform(Document).Inverse.OfPoint(new XYZ(location.X / FeetToMeters, location.Y / FeetToMeters, location.Z / FeetToMeters));
            if (occurrence != null)
            {
                // Keep the target compact: the exact physical element anchors the point.
                XYZ minimum = null, maximum = null;
                IncludeElementBounds(occurrence.Element, null, occurrence.Link?.GetTotalTransform(), ref minimum, ref maximum);
                // A resolved element's bounding-box centre replaces the stored coordinates, so the
                // point follows an element that has moved since capture.
                if (minimum != null && maximum != null) shared = (minimum + maximum).Multiply(0.5);
            }
            // When HasElementIdentity holds for the location but nothing resolved, this throws
            // instead of falling back to the stored coordinates.
            if (HasElementIdentity(location) && occurrence == null) throw new InvalidOperationException("L'objet physique du sujet n'est pas chargé dans ce document Revit. Chargez la maquette ou le lien source correspondant.");
            // The label tells host-model shared coordinates apart from a named link's physical
            // object.
            return new PlanLocationResolution { Point = shared, AnchorElement = occurrence?.Element, Link = occurrence?.Link,
                SourceLabel = occurrence?.Link == null ? "maquette Revit active · coordonnées partagées" : "lien « " + occurrence.Link.Name + " » · objet physique",
                Evidence = "Repère Revit partagé explicite" };
        }

        /// <summary>
        /// Only topics with a non-blank Guid and a marker returned by FindLanrilorMarker take part.
        /// When none qualify, a message is returned and no transaction is opened.
        /// </summary>
        public string SynchronizeMarkers(IEnumerable<BcfTopic> topics)
        {
            var eligible = (topics ?? Enumerable.Empty<BcfTopic>()).Where(topic => topic != null && !string.IsNullOrWhiteSpace(topic.Guid))
                .Select(topic => new { Topic = topic, Marker = FindLanrilorMarker(topic.Guid) }).Where(item => item.Marker != null).ToList();
            if (eligible.Count == 0) return "Aucun repère LANRILOR existant à actualiser dans ce document.";
            // Parameter writes need an open transaction. If an exception escapes before Commit,
            // disposing the started transaction rolls it back, so no partial update is kept.
            using (var transaction = new Transaction(Document, "LANRILOR — Actualiser les paramètres BCF"))
            {
                transaction.Start();
                // Parameters are ensured before any value is written, inside the same transaction.
                EnsureLanrilorSharedParameters();
                foreach (var item in eligible) SetLanrilorSharedParameterValues(item.Marker, item.Topic);
                transaction.Commit();
            }
            // The returned count is the number of markers found, not of parameters changed.
            return eligible.Count + " repère(s) LANRILOR actualisé(s) pour la nomenclature.";
        }

        /// <summary>
        /// Alternative spellings of the IFC GUID parameter name, kept in this order.
        /// </summary>
        private static readonly string[] IfcGuidParameterNames = { "IfcGUID", "IfcGuid", "IFC GUID", "GUID IFC", "GlobalId", "Global ID" };
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
        /// <summary>
        /// These lookups are static, so every RevitBridge instance shares them for the life of the
        /// process. Keys are compared ignoring case.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, ElementId>> LanrilorMarkerIndexes = new Dictionary<string, Dictionary<string, ElementId>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, PlanLocationResolution> PlanLocationCache = new Dictionary<string, PlanLocationResolution>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ElementId> LanrilorPlanViewIndex = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ElementId> LanrilorMarkerMaterialIndex = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ElementId> LanrilorSolidFillIndex = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ElementId> LanrilorMarkerTypeIndex = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, ElementId> LanrilorLabelTypeIndex = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Twelve fixed name–GUID pairs. The GUID strings are parsed during type initialization.
        /// Shared parameters are identified by GUID, so changing a GUID makes Revit see a different
        /// parameter.
        /// </summary>
        private static readonly LanrilorSharedParameter[] LanrilorSharedParameters =
        {
            new LanrilorSharedParameter("LANRILOR_BCF_ID", "46e43e89-e5f1-49a8-ad6f-fd1f78da7901"),
            new LanrilorSharedParameter("LANRILOR_BCF_GUID", "fda46c18-912a-46d1-833e-a11509375b02"),
            new LanrilorSharedParameter("LANRILOR_BCF_TITRE", "8b12217e-9f31-4f31-a041-d51df3e71f03"),
            new LanrilorSharedParameter("LANRILOR_BCF_STATUT", "16f3539a-b8c2-405b-8eef-5ca263012604"),
            new LanrilorSharedParameter("LANRILOR_BCF_PRIORITE", "414646d0-07d4-4819-a956-6607cf152105"),
            new LanrilorSharedParameter("LANRILOR_BCF_ZONE", "5ba4a859-e717-46a8-805d-f24421f34e06"),
            new LanrilorSharedParameter("LANRILOR_BCF_LOT", "7b445462-b6cd-42c4-a4f8-0a022ce36307"),
            new LanrilorSharedParameter("LANRILOR_BCF_ENTREPRISE", "502c8ad1-fbf1-4d58-a925-35cfe3fa8f08"),
            new LanrilorSharedParameter("LANRILOR_BCF_ECHEANCE", "fdcb43a7-6caa-4da8-bced-d4e98b86fc09"),
            new LanrilorSharedParameter("LANRILOR_BCF_MISE_A_JOUR", "47fac253-694c-4e72-98f3-2427ac676510"),
            new LanrilorSharedParameter("LANRILOR_BCF_COMMENTAIRES", "79f85905-ce99-4c2d-afdd-60a18e015811"),
            new LanrilorSharedParameter("LANRILOR_BCF_REPERAGE", "d56eb7ed-8e43-419a-9a05-fe80c2b51212")
        };
        /// <summary>
        /// True when the UI view shows the document's current active view.
        /// </summary>
        private bool IsActiveUIView(UIView item) => item.ViewId == Document.ActiveView.Id;
        /// <summary>
        /// Result of ResolveRevitPlanLocation. AnchorElement and Link stay null when only stored
        /// coordinates were used.
        /// </summary>
        private sealed class PlanLocationResolution { internal XYZ Point { get; set; } internal string SourceLabel { get; set; } internal string Evidence { get; set; } internal Element AnchorElement { get; set; } internal RevitLinkInstance Link { get; set; } }
        private sealed class LanrilorSharedParameter { internal LanrilorSharedParameter(string name, string guid) { Name = name; Guid = new Guid(guid); } internal string Name { get; } internal Guid Guid { get; } }
        /// <summary>
        /// Distance starts at positive infinity, meaning not measured yet.
        /// </summary>
        private sealed class ElementEvidence { internal Element Element { get; set; } internal int Score { get; set; } internal double Distance { get; set; } = double.PositiveInfinity; internal XYZ Centre { get; set; } }
        private sealed class PlanSourceCandidate
        {
            internal XYZ Point { get; set; }
            internal string SourceLabel { get; set; }
            internal string SourceRootLabel { get; set; }
            internal string CoordinateMode { get; set; }
            internal int SourceMatch { get; set; }
            internal int MetadataMatch { get; set; }
            internal int AnchorIdentityScore { get; set; }
            internal double AnchorDistance { get; set; }
            internal Element AnchorElement { get; set; }
            internal XYZ AnchorPoint { get; set; }
            internal int ComponentMatches { get; set; }
            internal double ComponentDistance { get; set; }
            internal string Evidence { get; set; }
            internal Document SourceDocument { get; set; }
            internal RevitLinkInstance Link { get; set; }
            internal Transform LinkTransform { get; set; }
            /// <summary>
            /// Omits either distance while it is infinite and prints feet converted to metres with
            /// up to three decimals. The format call uses the current culture.
            /// </summary>
            internal string Describe() => SourceLabel + " | point=" + FormatPointMetres(Point) + " | source=" + SourceMatch + " | métadonnées=" + MetadataMatch + " | élément=" + AnchorIdentityScore +
                (double.IsPositiveInfinity(AnchorDistance) ? string.Empty : " à " + (AnchorDistance * FeetToMeters).ToString("0.###") + " m") + (AnchorPoint == null ? string.Empty : " | centre élément=" + FormatPointMetres(AnchorPoint)) +
                " | composants=" + ComponentMatches + (double.IsPositiveInfinity(ComponentDistance) ? string.Empty : " | distance=" + (ComponentDistance * FeetToMeters).ToString("0.###") + " m") + " | " + Evidence;
        }
        private sealed class ViewFrame { public XYZ Center { get; set; } public double VisibleWidthFeet { get; set; } public double VisibleHeightFeet { get; set; } }
        /// <summary>
        /// Property names are kept lowercase because JavaScriptSerializer writes property names as
        /// JSON keys unchanged.
        /// </summary>
        private sealed class VectorPayload { public double x { get; set; } public double y { get; set; } public double z { get; set; } }
        private sealed class SectionBoxPayload { public string schema { get; set; } public string documentKey { get; set; } public string coordinateFrame { get; set; } public bool enabled { get; set; } public VectorPayload min { get; set; } public VectorPayload max { get; set; } public VectorPayload origin { get; set; } public VectorPayload basisX { get; set; } public VectorPayload basisY { get; set; } public VectorPayload basisZ { get; set; } }
        private sealed class AutodeskCameraPayload { public double UnitsToMetersScaleFactor { get; set; } public double TargetDistance { get; set; } }
        private sealed class RevitViewPayload { public string schema { get; set; } public string documentKey { get; set; } public string coordinateFrame { get; set; } public bool snapshotOnly { get; set; } public long viewId { get; set; } public string viewUniqueId { get; set; } public string viewName { get; set; } public string viewType { get; set; } public bool isModel2D { get; set; } public bool isNative2D { get; set; } public double targetDistanceMetres { get; set; } }
        /// <summary>
        /// Element is null for the bare entries from ModelOccurrences. Link is null for host
        /// elements.
        /// </summary>
        private sealed class ResolvedPhysicalElement { public Element Element { get; set; } public Document SourceDocument { get; set; } public RevitLinkInstance Link { get; set; } }
    }
}
