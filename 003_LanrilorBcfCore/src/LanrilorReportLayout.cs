/*
 * Supplies what the paginated report needs: a constant print stylesheet, a page layout script read
 * from an embedded resource, and plain data types for plan pages. The stylesheet sets two
 * containers: an off-screen source at A4 width and a pages container whose pages have a fixed A4
 * height. Under print media only the pages container is shown. LanrilorReportPlan bundles one plan's
 * level, reference, index, page number, PNG preview, anchors and error text for the report.
 */
using System;
using System.IO;
using System.Reflection;

namespace Lanrilor.Bcf.Core
{
    internal static class LanrilorReportLayout
    {
        /// <summary>
        /// In .report-layout-source, visibility:hidden keeps the boxes laid out at 210mm wide;
        /// print media switches it to display:none. Pages under .report-layout-pages get a fixed
        /// 297mm height. The data-secondary-count='1' rule switches a view group to two columns,
        /// with taller 60mm images. print-color-adjust:exact makes comment bubbles keep their
        /// backgrounds when printed. The register header widths add up to 163mm, out of the 182mm
        /// left between the 14mm side paddings.
        /// </summary>
        internal const string Styles = @"
.page{height:auto;max-height:none;overflow:visible;font-size:10.5pt;padding:12mm 14mm 22mm}
.report-layout-source{position:absolute;left:-100000px;top:0;width:210mm;visibility:hidden;pointer-events:none}
.report-layout-pages .page{height:297mm;min-height:297mm;max-height:none;overflow:visible}
.report-page-body{min-width:0}.report-page-number{position:absolute;right:14mm;bottom:5mm;font-size:8pt;color:var(--muted)}
.report-layout-warning{padding:12px;background:#fff3f1;color:var(--danger);max-width:65vw}
.report-continuation-label{font-size:9pt;color:var(--muted)}
.report-continuation{padding:12mm 14mm 22mm!important}
.footer{left:14mm;right:14mm;bottom:11mm;font-size:8pt;padding-top:3mm}
.head{margin-bottom:5mm}.head .title{font-size:18pt}.head .meta{font-size:9pt}
.issueHead{grid-template-columns:18mm 1fr;gap:3mm;padding:4mm 0;background:#fff;border:0}
.issueNo{font-size:18pt}.issueTitle{font-size:18pt;line-height:1.15}
.issueTitle h2{margin:0;font:inherit;text-transform:none;letter-spacing:0}
.issueHead .badges{grid-column:1/-1;justify-content:flex-start}
.badge{font-size:8pt;border-radius:0;padding:1mm 2mm}
.sourceTitle{font-size:8pt;color:var(--muted);margin-top:1mm}
.facts{grid-template-columns:repeat(4,1fr);gap:2mm 3mm;margin:3mm 0}
.fact{padding:2mm 0}.fact b{font-size:8pt}.fact span{font-size:10pt}
.snapshotFigure{margin:3mm 0}.snapshot{display:block;width:100%;height:66mm;max-height:none;object-fit:contain;border-radius:0;background:#fff}
.snapshotFigure figcaption{font-size:9pt;margin:1mm 0;color:var(--muted)}
.reportViewGroup{margin:3mm 0 4mm;break-inside:avoid}.reportViewGroup>.snapshotFigure{margin-top:0;margin-bottom:0}
.reportViewGroup[data-has-secondary]>.snapshotFigure .snapshot{height:60mm}
.reportViews{display:grid;grid-template-columns:1fr 1fr;gap:4mm;margin:3mm 0 4mm;break-inside:avoid}.reportViews .snapshot{height:34mm}
.reportViews .snapshotFigure{margin:0}.reportViews figcaption{font-size:8pt;line-height:1.35;overflow-wrap:anywhere}.reportViewGroup .reportViews{margin-bottom:0}
.reportViewGroup[data-secondary-count='1']{display:grid;grid-template-columns:1fr 1fr;gap:4mm;align-items:start}.reportViewGroup[data-secondary-count='1'] .reportViews{grid-template-columns:1fr;margin:0}.reportViewGroup[data-secondary-count='1'] .reportViews .snapshot{height:60mm}
.localisationRow{display:grid;grid-template-columns:50mm minmax(0,1fr);gap:6mm;margin:4mm 0;align-items:start}
.localisationRow.report-text-continuation{display:block}
.planContext{margin:0;border:1px solid var(--line)}.planContext img{display:block;width:100%;height:auto;aspect-ratio:4/3;object-fit:contain}
.planContext figcaption{padding:1.5mm 2mm;background:#f7f7f4;font-size:8pt;color:var(--lanrilor)}
.planContext p{font-size:8.5pt;line-height:1.35;padding:2mm;margin:0}.planContext a{display:block;border-top:1px solid var(--line);padding:1mm 2mm;font-size:8pt}
.block{padding:0;margin:0 0 4mm;border:0;font-size:10.5pt;line-height:1.45;overflow-wrap:anywhere}
.block b{font-size:9pt;margin-bottom:2mm;color:var(--orange)}.block p{margin:0;white-space:normal}
.reportComment{font-size:10pt;line-height:1.45;padding:0;margin:2mm 0;border:0;overflow-wrap:anywhere}
.reportCommentBubble{width:fit-content;min-width:min(60mm,100%);max-width:92%;padding:3mm 4mm;background:#f5f5f2;border:1px solid #e1e5df;border-radius:3mm 3mm 3mm 0;print-color-adjust:exact;-webkit-print-color-adjust:exact}
.reportComment[data-conversation-side='end'] .reportCommentBubble{margin-left:auto;background:#eef4f2;border-color:#dce6e1;border-radius:3mm 3mm 0 3mm}
.reportCommentMeta{display:flex;flex-wrap:wrap;align-items:baseline;gap:1mm 2mm}.reportCommentMeta strong{font-size:9.5pt;color:var(--lanrilor);font-weight:600}
.reportComment time{font-size:8.5pt;color:var(--muted)}.reportComment p{margin:2mm 0 0;white-space:pre-wrap}
.reportComment h3{margin:4mm 0 3mm;padding-top:3mm;border-top:1px solid var(--line);color:var(--lanrilor);font-size:11pt}
.planOverview{display:block;width:100%;height:auto;max-height:150mm;object-fit:contain;margin:4mm 0}
.planLegend{display:grid;grid-template-columns:1fr 1fr;gap:2mm 5mm;font-size:9pt;line-height:1.4;margin:4mm 0}
.planNote{font-size:9pt;line-height:1.45;margin:2mm 0}a{color:var(--lanrilor);text-decoration:none}
table{font-size:9.5pt;line-height:1.4;table-layout:fixed}th,td{padding:2.5mm 2mm;overflow-wrap:anywhere}
.register td small{display:block;font-size:8pt;color:var(--muted)}
.register .reportGroupRow th{background:#eaf1f0;color:var(--lanrilor);font-size:11pt;font-weight:700;border-top:1px solid var(--line);width:auto}
.register .reportGroupRow small{display:block;font-size:8pt;font-weight:400;color:var(--muted)}
.reportGroupHeading{font-size:13pt;font-weight:700;color:var(--lanrilor);padding:2mm 0 3mm;margin:0 0 2mm;border-bottom:1px solid var(--line)}
.reportGroupHeading small{display:block;font-size:8pt;font-weight:400;color:var(--muted);margin-top:1mm}
.register th:nth-child(1){width:16mm}.register th:nth-child(2){width:24mm}.register th:nth-child(3){width:44mm}
.register th:nth-child(4){width:26mm}.register th:nth-child(5){width:30mm}.register th:nth-child(6){width:23mm}
.charts{grid-template-columns:1fr 1fr}.charts .chartCard:last-child{grid-column:1/-1}
.chartTitle{font-size:10pt}.legendRow{font-size:9pt}.chartBody{gap:3mm}.kpi span{font-size:8pt}
.cover{padding:0}.coverDescription{font-size:10pt;max-height:none;overflow:visible}
.modelTitle{font-size:10pt}.modelTable{font-size:9pt;line-height:1.4}.modelTable td{font-size:9pt;line-height:1.3;padding:2mm}
.editionMeta{font-size:9pt;color:var(--lanrilor);margin:3mm 0}.cover .report-page-body > :not(.coverHero){margin-left:20mm;margin-right:20mm}
.cover .report-page-body > .brandLogo{margin-top:8mm}.cover .report-page-body > .modelTable{width:170mm}
.cover .report-page-number{left:20mm;right:auto;bottom:4mm;font-size:7pt}
@media print{.report-layout-source{display:none!important}.report-layout-pages .page{padding:12mm 14mm 22mm!important;height:297mm!important;max-height:none!important;overflow:visible!important}.report-layout-pages .cover{padding:0!important}}
";
        /// <summary>
        /// Reads the resource again on every access; nothing is cached.
        /// </summary>
        internal static string Script
        {
            get
            {
                // The name has to match the embedded resource's manifest name exactly. The using
                // blocks dispose both the reader and the stream after ReadToEnd.
                using (var stream = typeof(LanrilorReportLayout).Assembly.GetManifestResourceStream("Lanrilor.Bcf.Core.ReportLayout.js"))
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }
    }

    public sealed class LanrilorReportPlanAnchor { public double X { get; set; } public double Y { get; set; } public double U { get; set; } public double V { get; set; } }
    /// <summary>
    /// A mutable property bag with no validation; each property keeps whatever the caller assigns.
    /// </summary>
    public sealed class LanrilorReportPlan
    {
        public string Level { get; set; }
        public string Reference { get; set; }
        public string Index { get; set; }
        /// <summary>
        /// An int that stays 0 unless it is set.
        /// </summary>
        public int Page { get; set; }
        /// <summary>
        /// PNG-encoded preview bytes; the array reference is stored as given.
        /// </summary>
        public byte[] PreviewPng { get; set; }
        public LanrilorReportPlanAnchor[] Anchors { get; set; }
        public string Error { get; set; }
    }
}
