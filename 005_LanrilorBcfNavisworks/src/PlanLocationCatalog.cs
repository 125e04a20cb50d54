/*
 * Builds a per-level index of plan records and their three-point calibrations, then judges each
 * topic's recorded point against it. FromPlans groups plans by level key and keeps, for each
 * level, either a calibration or an error message. Evaluate runs a fixed series of checks and
 * returns the first failing one as a status. The order is: point present, physical object, frame
 * and coordinates, level match, catalog verified, plan available, calibration valid, point inside
 * plan. Unverified builds a catalog that still runs the topic-level checks but then reports its
 * warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    /// <summary>
    /// Holds one plan as described by its fields: level, reference, index, page, calibration
    /// revision and the anchor points used for calibration.
    /// </summary>
    internal sealed class PlanPortalRecord
    {
        public string id { get; set; }
        public string level { get; set; }
        public string reference { get; set; }
        public string index { get; set; }
        public int page { get; set; }
        public int calibrationRevision { get; set; }
        public PlanVisualAnchor[] anchors { get; set; }
        public double? levelElevation { get; set; }
    }

    /// <summary>
    /// Records the version, store, project, email and document that a plan request was made with.
    /// </summary>
    internal sealed class PlanLocationRequest
    {
        private readonly int _version;
        private readonly object _store;
        private readonly string _projectId, _email, _document;
        internal PlanLocationRequest(int version, object store, string projectId, string email, string document)
        {
            _version = version; _store = store; _projectId = projectId; _email = email; _document = document;
        }
        /// <summary>
        /// The store is compared by reference and the email without regard to case; the other
        /// strings must match exactly.
        /// </summary>
        internal bool IsCurrent(int version, object store, string projectId, string email, string document)
        {
            return version == _version && store == _store && projectId == _projectId
                && string.Equals(email, _email, StringComparison.OrdinalIgnoreCase) && document == _document;
        }
    }

    internal sealed class PlanLocationStatus
    {
        internal PlanLocationStatus(PlanLocationState state, string detail)
        {
            State = state; Detail = detail;
        }
        internal PlanLocationState State { get; }
        internal string Detail { get; }
        /// <summary>
        /// Every state other than Located, Missing and ToFinalize is shown as needing review.
        /// </summary>
        internal string Label
        {
            get
            {
                if (State == PlanLocationState.Located) { return "✓ Repéré"; }
                if (State == PlanLocationState.Missing) { return "À repérer"; }
                if (State == PlanLocationState.ToFinalize) { return "● À finaliser"; }
                return "À vérifier";
            }
        }
        /// <summary>
        /// A null or empty filter matches everything, and "remaining" matches every state except
        /// Located. An unrecognised filter string matches nothing.
        /// </summary>
        internal bool Matches(string filter)
        {
            return string.IsNullOrEmpty(filter) || (filter == "remaining" && State != PlanLocationState.Located)
                || (filter == "located" && State == PlanLocationState.Located)
                || (filter == "finalize" && State == PlanLocationState.ToFinalize)
                || (filter == "missing" && State == PlanLocationState.Missing)
                || (filter == "review" && State == PlanLocationState.Review);
        }
    }

    internal sealed class PlanLocationCatalog
    {
        /// <summary>
        /// Maps a level key from LanrilorReportPlans.LevelKey to that level's plan entry.
        /// </summary>
        private readonly Dictionary<string, Entry> _levels = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private PlanLocationCatalog(bool verified, string warning) { Verified = verified; Warning = warning; }
        internal bool Verified { get; }
        internal string Warning { get; }
        internal static PlanLocationCatalog Unverified(string warning) { return new PlanLocationCatalog(false, warning); }
        internal static PlanLocationCatalog FromPlans(IEnumerable<PlanPortalRecord> plans)
        {
            PlanLocationCatalog catalog = new PlanLocationCatalog(true, null);
            // A null sequence is treated as empty, and null records are skipped before grouping.
            foreach (IGrouping<string, PlanPortalRecord> group in (plans ?? Enumerable.Empty<PlanPortalRecord>()).Where(p => p != null)
                .GroupBy(p => LanrilorReportPlans.LevelKey(p.level)))
            {
                // An entry is stored even when it fails, so a topic on that level gets the entry's
                // specific error instead of "plan unavailable".
                Entry entry = new Entry { Plan = group.First() };
                catalog._levels[group.Key] = entry;
                // When two plans share a level key, the level is not calibrated at all, rather
                // than picking one of them.
                if (group.Count() != 1)
                { entry.Error = "Plusieurs plans correspondent à ce niveau. Vérifiez les plans par niveau."; continue; }
                PlanVisualAnchor[] anchors = entry.Plan.anchors;
                // Calibration needs exactly three non-null anchors; two anchors or four anchors
                // both give this error.
                if (anchors == null || anchors.Length != 3 || anchors.Any(a => a == null))
                { entry.Error = "Point enregistré, mais le plan de ce niveau est à caler."; continue; }
                try
                {
                    PlanVisualAnchor p1 = anchors[0], p2 = anchors[1], p3 = anchors[2];
                    // Each anchor pairs an x,y with a u,v. Only an ArgumentException from Create
                    // is turned into a level error; any other exception propagates.
                    entry.Calibration = PlanCalibration.Create(p1.x, p1.y, p1.u, p1.v, p2.x, p2.y, p2.u, p2.v, p3.x, p3.y, p3.u, p3.v);
                }
                catch (ArgumentException)
                { entry.Error = "Le calage du plan est invalide. Recalez le plan de ce niveau."; }
            }
            return catalog;
        }
        /// <summary>
        /// The checks run from the topic itself out to the catalog, so a topic-level problem is
        /// reported even when the catalog is unverified.
        /// </summary>
        internal PlanLocationStatus Evaluate(BcfTopic topic)
        {
            if (topic?.PlanLocation == null)
            {
                return new PlanLocationStatus(PlanLocationState.Missing,
                    string.IsNullOrWhiteSpace(topic?.Zone) ? "Aucun point enregistré. Renseignez le niveau, puis utilisez Repérer sur plan."
                        : "Aucun point enregistré. Utilisez Repérer sur plan pour " + topic.Zone + ".");
            }
            BcfPlanLocation location = topic.PlanLocation;
            // A point without a selected physical object is counted as ToFinalize rather than
            // Review.
            if (!BcfTopicFacts.HasPhysicalAnchor(location))
            { return new PlanLocationStatus(PlanLocationState.ToFinalize, "Un point a été posé sur le plan, mais aucun objet physique n'a été sélectionné. Repérez de nouveau le sujet en confirmant l'objet."); }
            // Only the "navisworks-world-metres" frame is accepted, and all three coordinates must
            // be finite.
            if (location.Frame != "navisworks-world-metres" || !Finite(location.X) || !Finite(location.Y) || !Finite(location.Z))
            { return Review("Le point enregistré est invalide ou incompatible. Repérez de nouveau ce sujet dans Navisworks."); }
            // A blank topic zone or blank point level also ends here. The two levels are compared
            // by LevelKey, not as raw text.
            if (string.IsNullOrWhiteSpace(topic.Zone) || string.IsNullOrWhiteSpace(location.Level) || LanrilorReportPlans.LevelKey(topic.Zone) != LanrilorReportPlans.LevelKey(location.Level))
            { return Review("Le point appartient à " + (string.IsNullOrWhiteSpace(location.Level) ? "un niveau non renseigné" : location.Level) + ", pas au niveau actuel du sujet. Vérifiez le niveau et repérez de nouveau le sujet si nécessaire."); }
            // An unverified catalog has no level entries, so its warning, or a default text,
            // replaces any plan-specific result.
            if (!Verified) { return Review(Warning ?? "Plans non vérifiés. Actualisez les repérages pour confirmer ce point."); }
            if (!_levels.TryGetValue(LanrilorReportPlans.LevelKey(topic.Zone), out Entry entry))
            { return Review("Point enregistré, mais plan indisponible pour " + topic.Zone + ". Ajoutez le PDF dans Plans par niveau."); }
            // A calibration is missing only when FromPlans recorded an error for that level, so
            // that error is shown here.
            if (entry.Calibration == null) { return Review(entry.Error); }
            // Only the X and Y of the point are projected; Z does not take part in the in-plan
            // test.
            if (!entry.Calibration.TryProject(location.X, location.Y, out _, out _))
            { return Review("Le point est hors du plan de " + topic.Zone + ". Vérifiez le calage ou repérez de nouveau le sujet."); }
            return new PlanLocationStatus(PlanLocationState.Located,
                "Point sur le plan de " + topic.Zone + " · " + entry.Plan.reference + " · indice " + entry.Plan.index
                    + " · page " + entry.Plan.page + (string.IsNullOrWhiteSpace(location.CapturedBy) ? "" : " · repéré par " + location.CapturedBy)
                    + ". Cet état confirme le repérage, pas l'envoi de la synchronisation.");
        }
        private static PlanLocationStatus Review(string detail) { return new PlanLocationStatus(PlanLocationState.Review, detail); }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// In a given entry, either Calibration or Error is set by FromPlans, never both.
        /// </summary>
        private sealed class Entry { internal PlanPortalRecord Plan; internal PlanCalibration Calibration; internal string Error; }
    }
}
