/*
 * Works out which model occurrence a BCF plan location refers to, either the active document or
 * one of its loaded links, and returns a point in the host model's coordinates.
 * ResolvePlanLocation builds candidates for each document through AddPlanSourceCandidates and
 * BuildPlanSourceCandidate, trying the recorded point both as shared and as internal coordinates.
 * It scores them by source name, anchor element identity and distance, selected components and
 * topic metadata. The evidence helpers write into mutable candidate objects, so ranking has to
 * follow the refresh steps. A source that is missing or ambiguous raises InvalidOperationException
 * rather than a guessed result, and CaptureSelectedComponentReferences turns the current selection
 * into deduplicated component references that carry document and link identity.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lanrilor.Bcf.Core;
using Lanrilor.Bcf.Desktop;
using Path = System.IO.Path;

namespace Lanrilor.Bcf.Revit;

internal sealed partial class RevitBridge : ILanrilorViewHost
{
    /// <summary>
    /// Returns null only when no candidate survives, and throws when the recorded source is not
    /// loaded or the best candidate cannot be separated from the runner-up.
    /// </summary>
    private PlanLocationResolution ResolvePlanLocation(BcfTopic topic, BcfViewpoint viewpoint)
    {
        var location = topic.PlanLocation;
        // A location already in the Revit shared metre frame skips the whole candidate search
        // below and goes to ResolveRevitPlanLocation.
        if (string.Equals(location.Frame, "revit-shared-metres", StringComparison.OrdinalIgnoreCase))
            return ResolveRevitPlanLocation(location);

        // The recorded X, Y and Z are divided by FeetToMeters, the inverse of the multiplication
        // in FormatPointMetres, so the point is in Revit's internal length unit before any
        // transform is applied.
        var navisPoint = new XYZ(location.X / FeetToMeters, location.Y / FeetToMeters, location.Z / FeetToMeters);
        // Selected component GUIDs and the anchor's IFC GUID are merged into one case-insensitive
        // set, and blank values are dropped after normalisation. An empty set later turns off
        // every component-based check.
        var targets = new HashSet<string>((viewpoint?.ComponentGuids ?? new List<string>())
            .Select(NormalizeIfcGuid)
            .Where(value => !string.IsNullOrWhiteSpace(value)), StringComparer.OrdinalIgnoreCase);
        var anchorIfcGuid = NormalizeIfcGuid(location.ElementIfcGuid);
        if (!string.IsNullOrWhiteSpace(anchorIfcGuid))
            targets.Add(anchorIfcGuid);
        // Any one of the three identifiers is enough to enable anchor matching, even if only the
        // numeric ElementId was recorded.
        var hasElementIdentity = !string.IsNullOrWhiteSpace(anchorIfcGuid)
            || !string.IsNullOrWhiteSpace(location.ElementUniqueId)
            || !string.IsNullOrWhiteSpace(location.ElementId);
        RevitDiagnostics.Write("Localisation BCF demandée | sujet=#" + topic.Index.ToString("000")
            + " | point Navis=" + FormatPointMetres(navisPoint)
            + " | niveau déclaré=" + (location.Level ?? string.Empty)
            + " | source=" + FirstNonEmpty(location.SourceModel, location.SourceFile, "non renseignée")
            + " | élément=" + FirstNonEmpty(location.ElementUniqueId, location.ElementId, anchorIfcGuid, "non renseigné")
            + " | composants=" + targets.Count);

        var candidates = new List<PlanSourceCandidate>();
        // The active document is passed with a null link, so its candidates use no link transform
        // and are labelled as the active model.
        AddPlanSourceCandidates(candidates, Document, null, navisPoint, location, topic, targets);
        foreach (var link in new FilteredElementCollector(Document).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
        {
            var linkedDocument = link.GetLinkDocument();
            // Link instances whose document is not loaded are skipped, which is how an unloaded
            // source ends up in the "not loaded" error below.
            if (linkedDocument is null) continue;
            AddPlanSourceCandidates(candidates, linkedDocument, link, navisPoint, location, topic, targets);
        }

        // Once a model name or file was recorded, only candidates whose names partly or fully
        // match it stay in play. Without a recorded source, every candidate competes.
        var sourceWasRecorded = !string.IsNullOrWhiteSpace(location.SourceModel) || !string.IsNullOrWhiteSpace(location.SourceFile);
        var sourceCandidates = sourceWasRecorded
            ? candidates.Where(item => item.SourceMatch > 0).ToList()
            : candidates;
        if (sourceWasRecorded && sourceCandidates.Count == 0)
            throw new InvalidOperationException("La maquette source « "
                + FirstNonEmpty(location.SourceModel, Path.GetFileName(location.SourceFile))
                + " » n'est pas chargée dans Revit. Chargez le lien correspondant puis recommencez.");

        // Un même élément peut être physiquement présent dans plusieurs fichiers
        // agrégés : le nom/GUID IFC seul ne suffit donc pas à sélectionner une
        // occurrence de lien. Lorsque le point de repère Navis est disponible,
        // l'élément physique le plus proche devient la source autoritaire ; les
        // coordonnées du repère restent seulement la caméra BCF.
        if (hasElementIdentity)
            foreach (var candidate in sourceCandidates)
                RefreshAnchorEvidence(candidate, location);

        // Sans repère pourvu de GUID, les paires de sélection restent le signal
        // le plus précis pour distinguer des maquettes portant un nom identique.
        if (targets.Count > 0 && sourceCandidates.All(item => item.AnchorIdentityScore == 0)
            && sourceCandidates.All(item => item.ComponentMatches == 0))
            foreach (var candidate in sourceCandidates)
                RefreshComponentEvidence(candidate, targets);

        // Logs every candidate, including those the source filter removed, so the diagnostics show
        // why a model was rejected.
        foreach (var candidate in candidates)
            RevitDiagnostics.Write("Candidat de localisation | " + candidate.Describe());

        // The sort order matches the checks in IsUnambiguous: source name, anchor score, anchor
        // distance, component count, component distance, metadata, then label as a stable
        // alphabetical tie-break.
        var ranked = sourceCandidates
            .OrderByDescending(item => item.SourceMatch)
            .ThenByDescending(item => item.AnchorIdentityScore)
            .ThenBy(item => item.AnchorDistance)
            .ThenByDescending(item => item.ComponentMatches)
            .ThenBy(item => item.ComponentDistance)
            .ThenByDescending(item => item.MetadataMatch)
            .ThenBy(item => item.SourceLabel, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (ranked.Count == 0)
            return null;

        var best = ranked[0];
        var second = ranked.Skip(1).FirstOrDefault();
        // A ranked list can still be refused when the top two candidates are tied on every signal
        // that applies to this location.
        if (!IsUnambiguous(best, second, sourceWasRecorded, hasElementIdentity,
                           targets.Count > 0, ranked.Count))
        {
            // Only the first four labels are listed, which keeps the message short when many links
            // compete.
            var summary = string.Join(", ", ranked.Take(4).Select(item => item.SourceLabel));
            RevitDiagnostics.Write("Localisation BCF ambiguë | candidats=" + summary);
            throw new InvalidOperationException("La maquette source du repère est ambiguë dans Revit ("
                + summary + "). Repérez de nouveau ce sujet depuis Navisworks 0.8.66 "
                + "en confirmant l'élément physique détecté, ou ouvrez uniquement la bonne occurrence du lien.");
        }

        // The centre of the anchor element's bounding box is preferred over the transformed point
        // when an anchor was found, so the view frames the physical element.
        return new PlanLocationResolution
        {
            Point = best.AnchorPoint ?? best.Point,
            SourceLabel = best.SourceLabel,
            Evidence = best.Describe() + (best.AnchorPoint is null
                ? " | cadrage=coordonnées Navisworks"
                : " | cadrage=centre élément " + FormatPointMetres(best.AnchorPoint)),
            AnchorElement = best.AnchorElement,
            Link = best.Link
        };
    }

    /// <summary>
    /// Adds one or two candidates for a document. The internal-origin reading is kept only when it
    /// lands more than 0.01 m, converted to feet, away from the shared reading.
    /// </summary>
    private void AddPlanSourceCandidates(ICollection<PlanSourceCandidate> candidates,
                               Document sourceDocument,
                               RevitLinkInstance link,
                               XYZ navisPoint,
                               BcfPlanLocation location,
                               BcfTopic topic,
                               HashSet<string> targets)
    {
        // Les « coordonnées partagées » Navisworks peuvent correspondre soit au
        // site partagé du fichier, soit à son origine interne. Ces deux hypothèses
        // produisent des points très différents en présence d'un emplacement
        // orienté : on les soumet donc aux mêmes preuves structurées
        // (maquette, repère, composants).
        var sharedCandidate = BuildPlanSourceCandidate(sourceDocument, link, navisPoint,
                                                       location, topic, targets, true);
        // Both readings are built before comparison. For example, when the shared-to-internal
        // transform is the identity, both points coincide and only the shared candidate is added.
        var internalCandidate = BuildPlanSourceCandidate(sourceDocument, link, navisPoint,
                                                         location, topic, targets, false);
        candidates.Add(sharedCandidate);
        // Lorsque les deux transformations confondent le point
        // (absence fréquente de site orienté), une seule entrée suffit.
        if (sharedCandidate.Point.DistanceTo(internalCandidate.Point) > 0.01d / FeetToMeters)
            candidates.Add(internalCandidate);
    }

    /// <summary>
    /// The point is first mapped from the source document's shared coordinates into its internal
    /// coordinates, or left as is, and then through the link's total transform into host
    /// coordinates.
    /// </summary>
    private PlanSourceCandidate BuildPlanSourceCandidate(Document sourceDocument,
                                         RevitLinkInstance link,
                                         XYZ navisPoint,
                                         BcfPlanLocation location,
                                         BcfTopic topic,
                                         HashSet<string> targets,
                                         bool navisPointUsesSharedCoordinates)
    {
        var siteTransform = navisPointUsesSharedCoordinates
            ? SourceSharedToInternalTransform(sourceDocument)
            : Transform.Identity;
        var sourcePoint = siteTransform.OfPoint(navisPoint);
        // A null link leaves linkTransform null, and the same null later tells the bounds helpers
        // that no outer transform applies.
        var linkTransform = link?.GetTotalTransform();
        var resolvedPoint = linkTransform is null ? sourcePoint : linkTransform.OfPoint(sourcePoint);
        var modelLabel = link is null ? "maquette active « " + sourceDocument.Title + " »" : "lien « " + link.Name + " »";
        var coordinateLabel = navisPointUsesSharedCoordinates ? "coordonnées partagées" : "coordonnées internes";
        var candidate = new PlanSourceCandidate
        {
            Point = resolvedPoint,
            SourceLabel = modelLabel + " · " + coordinateLabel,
            SourceRootLabel = modelLabel,
            CoordinateMode = coordinateLabel,
            SourceMatch = SourceMatch(location, sourceDocument, link),
            MetadataMatch = MetadataMatch(topic, sourceDocument, link),
            SourceDocument = sourceDocument,
            Link = link,
            LinkTransform = linkTransform,
            AnchorDistance = double.PositiveInfinity,
            ComponentDistance = double.PositiveInfinity,
            Evidence = "référentiel Navis=" + coordinateLabel + " ; site=" + sourceDocument.ActiveProjectLocation?.Name
                       + " ; siteTransform=" + DescribeTransform(siteTransform)
                       + (linkTransform is null ? string.Empty : " ; linkTransform=" + DescribeTransform(linkTransform))
        };

        var hasSourceHint = !string.IsNullOrWhiteSpace(location.SourceModel)
            || !string.IsNullOrWhiteSpace(location.SourceFile);
        // Component evidence is measured here only when the location has no element identity and
        // the candidate already looks like the right source. With a hint, that means any name
        // match; without one, it means a lot-name metadata score of at least 20.
        if (targets.Count > 0 && !HasElementIdentity(location)
            && ((hasSourceHint && candidate.SourceMatch > 0)
                || (!hasSourceHint && candidate.MetadataMatch >= 20)))
        {
            RefreshComponentEvidence(candidate, targets);
        }

        return candidate;
    }

    /// <summary>
    /// Overwrites both component fields with the number of target elements that have bounds and the
    /// smallest distance from the candidate point to any of those bounds.
    /// </summary>
    private void RefreshComponentEvidence(PlanSourceCandidate candidate, HashSet<string> targets)
    {
        var evidence = MeasureComponentEvidence(candidate.SourceDocument, candidate.LinkTransform, targets, candidate.Point);
        candidate.ComponentMatches = evidence.Item1;
        candidate.ComponentDistance = evidence.Item2;
    }

    /// <summary>
    /// Copies the anchor score, distance, element and bounding-box centre into the candidate. A
    /// candidate with no match receives whatever a default ElementEvidence holds.
    /// </summary>
    private void RefreshAnchorEvidence(PlanSourceCandidate candidate, BcfPlanLocation location)
    {
        var evidence = FindAnchorElement(candidate.SourceDocument, candidate.LinkTransform, location, candidate.Point);
        candidate.AnchorIdentityScore = evidence.Score;
        candidate.AnchorDistance = evidence.Distance;
        candidate.AnchorElement = evidence.Element;
        candidate.AnchorPoint = evidence.Centre;
    }

    /// <summary>
    /// Looks the anchor up by UniqueId (score 300), then by numeric id (score 200), then by IFC
    /// GUID (score 100). The first two return as soon as they match.
    /// </summary>
    private ElementEvidence FindAnchorElement(Document sourceDocument, Transform outerTransform, BcfPlanLocation location, XYZ hostPoint)
    {
        var matches = new Dictionary<ElementId, ElementEvidence>();
        // Keeps one entry per element id. An element found again replaces the entry only with a
        // higher score, or with the same score and a smaller distance. Elements without computable
        // bounds are ignored.
        void Include(Element element, int score)
        {
            if (element is null) return;
            XYZ minimum = null, maximum = null;
            IncludeElementBounds(element, null, outerTransform, ref minimum, ref maximum);
            if (minimum is null || maximum is null) return;
            var distance = DistanceToBounds(hostPoint, minimum, maximum);
            // The centre is the midpoint of the transformed box corners, for example (0,0,0) and
            // (2,4,6) give (1,2,3).
            var centre = minimum.Add(maximum).Multiply(0.5);
            if (!matches.TryGetValue(element.Id, out var current)
                || score > current.Score
                || (score == current.Score && distance < current.Distance))
                matches[element.Id] = new ElementEvidence { Element = element, Score = score, Distance = distance, Centre = centre };
        }

        if (!string.IsNullOrWhiteSpace(location.ElementUniqueId))
        {
            // GetElement exceptions are swallowed so that a malformed UniqueId only falls through
            // to the weaker lookups.
            try { Include(sourceDocument.GetElement(location.ElementUniqueId), 300); }
            catch { }
            var uniqueMatch = matches.Values.FirstOrDefault(item => item.Score == 300);
            if (uniqueMatch is not null) return uniqueMatch;
        }
        // Every non-digit character is stripped before parsing, so a value such as "Id 12345"
        // becomes 12345. A value with no digits fails TryParse and skips this step.
        if (!string.IsNullOrWhiteSpace(location.ElementId)
            && long.TryParse(new string(location.ElementId.Where(char.IsDigit).ToArray()), out var numericId))
        {
            try { Include(sourceDocument.GetElement(new ElementId(numericId)), 200); }
            catch { }
            var idMatch = matches.Values.FirstOrDefault(item => item.Score == 200);
            if (idMatch is not null) return idMatch;
        }
        var ifcGuid = NormalizeIfcGuid(location.ElementIfcGuid);
        if (!string.IsNullOrWhiteSpace(ifcGuid))
            foreach (var element in RevitComponentIndex.Find(sourceDocument, new[] { ifcGuid }, GetIfcGuid))
                Include(element, 100);
        // Several IFC GUID hits in the same document are resolved by taking the element whose
        // bounds are closest to the host point.
        return matches.Values
            .OrderByDescending(item => item.Score)
            .ThenBy(item => item.Distance)
            .FirstOrDefault() ?? new ElementEvidence();
    }

    private static bool HasElementIdentity(BcfPlanLocation location)
        => location is not null && (!string.IsNullOrWhiteSpace(location.ElementUniqueId)
            || !string.IsNullOrWhiteSpace(location.ElementId)
            || !string.IsNullOrWhiteSpace(location.ElementIfcGuid));

    private static Transform SourceSharedToInternalTransform(Document document)
        => InternalToSharedTransform(document).Inverse;

    /// <summary>
    /// Returns the count of matched elements that have bounds and the closest distance to them.
    /// With no targets or no hits, it returns (0, infinity).
    /// </summary>
    private Tuple<int, double> MeasureComponentEvidence(Document sourceDocument, Transform outerTransform,
                                         HashSet<string> targets, XYZ hostPoint)
    {
        if (targets is null || targets.Count == 0) return Tuple.Create(0, double.PositiveInfinity);
        var count = 0;
        var best = double.PositiveInfinity;
        foreach (var element in RevitComponentIndex.Find(sourceDocument, targets, GetIfcGuid))
        {
            XYZ minimum = null, maximum = null;
            IncludeElementBounds(element, null, outerTransform, ref minimum, ref maximum);
            if (minimum is null || maximum is null) continue;
            count++;
            best = Math.Min(best, DistanceToBounds(hostPoint, minimum, maximum));
        }
        return Tuple.Create(count, best);
    }

    /// <summary>
    /// Gives the Euclidean distance from a point to an axis-aligned box, which is zero inside it.
    /// For example, point (5,0,0) and box (0,0,0)–(2,1,1) give dx=3, dy=0, dz=0, so the distance is
    /// 3.
    /// </summary>
    private static double DistanceToBounds(XYZ point, XYZ minimum, XYZ maximum)
    {
        var dx = point.X < minimum.X ? minimum.X - point.X : point.X > maximum.X ? point.X - maximum.X : 0d;
        var dy = point.Y < minimum.Y ? minimum.Y - point.Y : point.Y > maximum.Y ? point.Y - maximum.Y : 0d;
        var dz = point.Z < minimum.Z ? minimum.Z - point.Z : point.Z > maximum.Z ? point.Z - maximum.Z : 0d;
        return Math.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>
    /// Compares normalised keys. An exact key match scores 100 and a substring match in either
    /// direction scores 60. For example, "Lot-02 Struct.rvt" gives "LOT02STRUCT", which scores 60
    /// against the title "LOT02STRUCTV2".
    /// </summary>
    private static int SourceMatch(BcfPlanLocation location, Document sourceDocument, RevitLinkInstance link)
    {
        var expected = new[]
        {
            location.SourceModel, SafeFileStem(location.SourceFile)
        }.Select(ModelKey).Where(value => value.Length > 0).Distinct().ToList();
        if (expected.Count == 0)
            return 0;
        var available = new[]
        {
            sourceDocument.Title, link?.Name
        }.Select(ModelKey).Where(value => value.Length > 0).ToList();
        if (expected.Any(value => available.Any(candidate => candidate == value)))
            return 100;
        if (expected.Any(value => available.Any(candidate => candidate.Contains(value) || value.Contains(candidate))))
            return 60;
        return 0;
    }

    /// <summary>
    /// The lot name must be at least two characters and the company name at least three before a
    /// substring hit counts. A lot hit is worth 20 and a company hit 5, so the maximum score is 25.
    /// </summary>
    private static int MetadataMatch(BcfTopic topic, Document sourceDocument, RevitLinkInstance link)
    {
        var haystack = ModelKey((sourceDocument?.Title ?? string.Empty) + " " + (link?.Name ?? string.Empty));
        var lot = ModelKey(topic?.Lot);
        var company = ModelKey(topic?.Company);
        var score = 0;
        if (lot.Length > 1 && haystack.Contains(lot)) score += 20;
        if (company.Length > 2 && haystack.Contains(company)) score += 5;
        return score;
    }

    /// <summary>
    /// Accepts the best candidate only when a signal that applies separates it strictly from the
    /// second. Distances must differ by more than 0.25 m for the anchor and 0.75 m for components,
    /// both converted to feet.
    /// </summary>
    private static bool IsUnambiguous(PlanSourceCandidate best, PlanSourceCandidate second,
                                      bool sourceWasRecorded, bool hasAnchorIdentity, bool hasComponents, int candidateCount)
    {
        const double anchorTieTolerance = 0.25 / FeetToMeters;
        const double componentTieTolerance = 0.75 / FeetToMeters;
        if (candidateCount == 1 || second is null)
            return true;
        if (sourceWasRecorded && best.SourceMatch > second.SourceMatch)
            return true;
        if (hasAnchorIdentity)
        {
            if (best.AnchorIdentityScore > second.AnchorIdentityScore) return true;
            if (best.AnchorIdentityScore > 0 && best.AnchorDistance + anchorTieTolerance < second.AnchorDistance) return true;
        }
        if (hasComponents)
        {
            if (best.ComponentMatches > second.ComponentMatches) return true;
            if (best.ComponentMatches > 0 && best.ComponentDistance + componentTieTolerance < second.ComponentDistance) return true;
        }
        // The final metadata check needs the lot bonus of 20, so a company hit alone can never
        // break a tie.
        return best.MetadataMatch >= 20 && best.MetadataMatch > second.MetadataMatch;
    }

    /// <summary>
    /// Keeps only letters and digits, upper-cased invariantly. For example, "Lot 02-A" becomes
    /// "LOT02A". A null value yields an empty key, which callers filter out.
    /// </summary>
    private static string ModelKey(string value)
        => new string((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// If GetFileNameWithoutExtension throws, the raw value is returned rather than losing the
    /// hint.
    /// </summary>
    private static string SafeFileStem(string value)
    {
        try { return string.IsNullOrWhiteSpace(value) ? string.Empty : Path.GetFileNameWithoutExtension(value); }
        catch { return value ?? string.Empty; }
    }

    private static string FirstNonEmpty(params string[] values)
        => (values ?? Array.Empty<string>()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;

    private static string FormatPointMetres(XYZ point)
        => "(" + (point.X * FeetToMeters).ToString("0.###") + ", "
            + (point.Y * FeetToMeters).ToString("0.###") + ", "
            + (point.Z * FeetToMeters).ToString("0.###") + ") m";

    private static string DescribeTransform(Transform transform)
    {
        if (transform is null) return "aucune";
        // The Z rotation is read from BasisX. For example, BasisX (0,1,0) gives atan2(1,0), which
        // is 90°.
        var angle = Math.Atan2(transform.BasisX.Y, transform.BasisX.X) * 180d / Math.PI;
        return "rotationZ=" + angle.ToString("0.######") + "° translation=" + FormatPointMetres(transform.Origin);
    }

    /// <summary>
    /// References with neither an IFC GUID nor a UniqueId are dropped. Duplicates under
    /// ComponentReferenceKey, compared case-insensitively, keep their first occurrence.
    /// </summary>
    private List<BcfComponentReference> CaptureSelectedComponentReferences()
        => CaptureSelectionElements()
            .Select(item =>
            {
                // Un repère de plan doit pointer la même occurrence que la caméra BCF.
                return new BcfComponentReference
                {
                    IfcGuid = GetIfcGuid(item.SourceDocument, item.Element),
                    AuthoringToolId = item.Element.UniqueId ?? string.Empty,
                    OriginatingSystem = "Autodesk Revit;document=" + Uri.EscapeDataString(DocumentIdentity(item.SourceDocument))
                        + (item.Link is null ? string.Empty : ";link=" + Uri.EscapeDataString(item.Link.UniqueId))
                };
            })
            .Where(item => !string.IsNullOrWhiteSpace(item.IfcGuid) || !string.IsNullOrWhiteSpace(item.AuthoringToolId))
            .GroupBy(ComponentReferenceKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
}
