/*
 * Holds the result and option types for a topic report and picks which topics a company's report
 * covers. It keeps that company's topics, optionally narrowed to a set of lots, in index order.
 */
namespace Lanrilor.Bcf.Core
{
    public sealed class LanrilorReportResult
    {
        public string HtmlPath { get; set; }
        public string CsvPath { get; set; }
        public int TopicCount { get; set; }
    }
    public sealed class LanrilorReportOptions
    {
        public bool IsEnterpriseExtract { get; set; }
        public bool IncludeAllSourceTopics { get; set; }
        public System.Collections.Generic.IList<LanrilorReportPlan> Plans { get; set; }
        public LanrilorReportGrouping? GroupingMode { get; set; }
        public string Audience { get; set; } = string.Empty;
        public string ScopeDescription { get; set; } = string.Empty;
        public string PlanWarning { get; set; } = string.Empty;
    }
    public static class EnterpriseReportScope
    {
        public static System.Collections.Generic.IList<BcfTopic> Filter(System.Collections.Generic.IEnumerable<BcfTopic> sourceTopics, string company, System.Collections.Generic.IEnumerable<string> allowedLots)
        {
            // A blank company selects nothing rather than everything.
            if (string.IsNullOrWhiteSpace(company)) return new System.Collections.Generic.List<BcfTopic>();
            // Blank lot names are dropped and matching ignores case, so ["", "GO"] keeps only GO,
            // and a topic on lot "go" still matches.
            var lots = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Where(allowedLots ?? System.Linq.Enumerable.Empty<string>(), value => !string.IsNullOrWhiteSpace(value)), System.StringComparer.CurrentCultureIgnoreCase);
            // An empty lot set means no lot filter. Otherwise a topic with a null lot never
            // matches, since blank entries were removed. Null topics are skipped.
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(
                    System.Linq.Enumerable.Where(sourceTopics ?? System.Linq.Enumerable.Empty<BcfTopic>(), topic => topic != null && string.Equals(topic.Company, company, System.StringComparison.CurrentCultureIgnoreCase)),
                    topic => lots.Count == 0 || lots.Contains(topic.Lot ?? string.Empty)),
                topic => topic.Index));
        }
    }
}
