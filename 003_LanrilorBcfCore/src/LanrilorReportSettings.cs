/*
 * The meeting-report settings saved with the project: cover texts, attendance, the next
 * meeting and how topics are grouped. Defaults give a complete first report.
 */
using System;

namespace Lanrilor.Bcf.Core
{
    [Serializable]
    public sealed class LanrilorReportSettings
    {
        public string ReportTitle { get; set; } = "COMPTE RENDU DE SYNTHESE TECHNIQUE";
        public string MeetingNumber { get; set; } = "01";
        public string PreparedBy { get; set; } = string.Empty;
        public string GeneralNotes { get; set; } = string.Empty;
        public string Participants { get; set; } = string.Empty;
        public string Absentees { get; set; } = string.Empty;
        public string NextMeetingTime { get; set; } = string.Empty;
        public string NextMeetingLocation { get; set; } = string.Empty;
        public DateTime MeetingDate { get; set; } = DateTime.Today;
        public DateTime NextMeetingDate { get; set; } = DateTime.Today.AddDays(7);
        public bool IncludeClosedTopics { get; set; }
        public LanrilorReportGrouping GroupingMode { get; set; } = LanrilorReportGrouping.None;
    }
}
