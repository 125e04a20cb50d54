using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Revit;

internal sealed partial class RevitBridge : ILanrilorViewHost
{
}

internal static class RevitCameraMath
{
    internal static double VisibleHeight(double dx, double dy, double dz, double upX, double upY, double upZ)
    {
        // Projects the view extent onto the up vector; the absolute value makes the result
        // independent of the vector's sign.
        double height = Math.Abs((dx * upX) + (dy * upY) + (dz * upZ));
        if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0.001)
            throw new InvalidOperationException("La hauteur visible de la vue Revit ne peut pas être déterminée.");

        return height;
    }

    internal static double FieldOfViewDegrees(double visibleHeight, double targetDistance)
    {
        if (visibleHeight <= 0 || targetDistance <= 0
            || double.IsNaN(visibleHeight) || double.IsInfinity(visibleHeight)
            || double.IsNaN(targetDistance) || double.IsInfinity(targetDistance))
        {
            throw new InvalidOperationException("Le cadrage de la caméra perspective Revit est invalide.");
        }

        // Full vertical angle from half-height over distance: height 2 at distance 1 gives
        // 2·atan(1) = 90 degrees.
        double degrees = 2.0 * Math.Atan(visibleHeight / (2.0 * targetDistance)) * 180.0 / Math.PI;
        if (degrees <= 0.01 || degrees >= 179.0)
            throw new InvalidOperationException("L'angle de la caméra perspective Revit ne peut pas être déterminé.");

        return degrees;
    }
}

internal static class RevitComponentIndex
{
    private static readonly Dictionary<Document, Entry> Entries = [];

    internal static IEnumerable<Element> Find(
        Document document,
        IEnumerable<string> guids,
        Func<Document, Element, string> readGuid)
    {
        if (!Entries.TryGetValue(document, out Entry? entry))
        {
            entry = new Entry(document, readGuid);
            Entries[document] = entry;
        }
        // Each call first spends up to 40 ms indexing; if the index is still incomplete it throws,
        // and the caller is expected to retry after idle warming.
        Advance(entry, 40);
        if (!entry.Complete)
        {
            throw new InvalidOperationException(
                $"L'index des objets IFC se prépare dans Revit ({entry.Position}/{entry.Ids.Count}). La maquette reste utilisable ; recommencez dans quelques instants. Les références Revit natives n'ont pas besoin de cet index.");
        }

        // Duplicate or blank identifiers are dropped, and ids are stored at scan time, so elements
        // deleted since then are filtered out after GetElement.
        return (guids ?? Enumerable.Empty<string>())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(guid => !string.IsNullOrWhiteSpace(guid) && entry.ByIfc.ContainsKey(guid))
            .SelectMany(guid => entry.ByIfc[guid])
            .Distinct()
            .ToList()
            .Select(document.GetElement)
            .Where(element => element is not null && element.IsValidObject)
            .ToList()!;
    }

    internal static void WarmPendingIndexes(int budgetMilliseconds = 20)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Iterates over a copy because closed documents are removed from the dictionary inside the
        // loop.
        foreach (Entry entry in Entries.Values.ToList())
        {
            if (!entry.Document.IsValidObject)
            {
                Entries.Remove(entry.Document);
                continue;
            }
            if (!entry.Complete)
                Advance(entry, Math.Max(1, budgetMilliseconds - (int)stopwatch.ElapsedMilliseconds));
            if (stopwatch.ElapsedMilliseconds >= budgetMilliseconds)
                return;
        }
    }

    internal static void Invalidate(Document? document)
    {
        if (document is not null)
            Entries.Remove(document);
    }

    internal static void Clear() => Entries.Clear();

    private static void Advance(Entry entry, int budgetMilliseconds)
    {
        if (entry.Complete)
            return;

        Stopwatch stopwatch = Stopwatch.StartNew();
        // The time check comes after at least one element is taken, so a budget of 1 ms still
        // advances the position by one, and every call makes progress.
        while (entry.Position < entry.Ids.Count && stopwatch.ElapsedMilliseconds < budgetMilliseconds)
        {
            Element? element = entry.Document.GetElement(entry.Ids[entry.Position++]);
            if (element is null || element is View || element is Level || element is RevitLinkInstance)
                continue;
            if (element.Category?.CategoryType != CategoryType.Model)
                continue;
            // Shapes this add-in created itself carry this application id and are left out, so
            // markers never resolve as referenced components.
            if (element is DirectShape created && created.ApplicationId == "LANRILOR.BCF.Manager")
                continue;
            string guid = entry.ReadGuid(entry.Document, element);
            if (string.IsNullOrWhiteSpace(guid))
                continue;
            // Several elements can share one identifier, so each key maps to a list; lookups
            // ignore case.
            if (!entry.ByIfc.TryGetValue(guid, out List<ElementId>? ids))
                entry.ByIfc[guid] = ids = [];
            ids.Add(element.Id);
        }
        if (entry.Complete)
            RevitDiagnostics.Write($"Index IFC prêt | document={entry.Document.Title} | objets={entry.Position} | guid={entry.ByIfc.Count}");
    }

    private sealed class Entry(Document document, Func<Document, Element, string> readGuid)
    {
        internal Document Document { get; } = document;
        internal Func<Document, Element, string> ReadGuid { get; } = readGuid;
        /// <summary>
        /// The element id list is captured once when the entry is created; later edits need
        /// Invalidate to be seen.
        /// </summary>
        internal List<ElementId> Ids { get; } = new FilteredElementCollector(document).WhereElementIsNotElementType().ToElementIds().ToList();
        internal int Position { get; set; }
        internal Dictionary<string, List<ElementId>> ByIfc { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal bool Complete => Position >= Ids.Count;
    }
}
