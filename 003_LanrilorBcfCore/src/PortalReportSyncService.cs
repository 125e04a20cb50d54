/*
 * Keeps the meeting-report settings that plugin users share, at one current-report URL per
 * project. FetchAsync GETs the report for a phase sent in a header; PublishAsync builds a report
 * from local settings and the store's topics and PUTs it; ApplyTo copies a fetched report onto
 * local settings. A missing identity, project, token or input makes both network calls return null
 * instead of throwing, and so does a reply without ok true; transport errors still propagate as
 * WebException. GroupingContract and the switch in ApplyTo map the grouping enum to and from its
 * lowercase wire names.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lanrilor.Bcf.Core
{
    /// <summary>Stores and retrieves the shared report configuration.</summary>
    public sealed class PortalReportSyncService
    {
        /// <summary>
        /// JSON is limited to 4 MiB in both directions.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        private readonly string _portalUrl;

        public PortalReportSyncService(string portalUrl)
        {
            _portalUrl = (portalUrl ?? string.Empty).TrimEnd('/');
        }

        /// <summary>
        /// The phase defaults to SYN and goes through BcfPhases.Require before being sent in the
        /// X-Lanrilor-BCF-Phase header.
        /// </summary>
        public async Task<PortalSharedReport> FetchAsync(PortalIdentity identity, PortalProjectAccess access, string phase = "SYN")
        {
            if (identity == null || access == null || string.IsNullOrWhiteSpace(identity.Token))
                return null;
            var request = Create(access, identity.Token, "GET");
            request.Headers["X-Lanrilor-BCF-Phase"] = BcfPhases.Require(phase);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var envelope = Json.Deserialize<PortalReportEnvelope>(await reader.ReadToEndAsync().ConfigureAwait(false));
                return envelope != null && envelope.ok ? envelope.report : null;
            }
        }

        /// <summary>
        /// publish chooses between the published and draft status. The report id is derived from
        /// the project id, so every publish for a project carries the same reportId.
        /// </summary>
        public async Task<PortalSharedReport> PublishAsync(PortalIdentity identity, PortalProjectAccess access, LanrilorReportSettings settings, BcfProjectStore store, bool publish)
        {
            if (identity == null || access == null || settings == null || store == null || string.IsNullOrWhiteSpace(identity.Token))
                return null;
            var now = DateTime.UtcNow;
            // Only topics flagged IncludeInReport are listed, as Guids in Index order. The meeting
            // date is sent as yyyy-MM-dd with no time, revision is the current Unix time in
            // milliseconds, and updatedBy comes from identity.Name.
            var report = new PortalSharedReport
            {
                schema = "lanrilor-shared-report/1",
                projectId = access.Id,
                reportId = "report-" + access.Id,
                title = settings.ReportTitle,
                index = settings.MeetingNumber,
                meetingDate = settings.MeetingDate.ToString("yyyy-MM-dd"),
                preparedBy = settings.PreparedBy,
                generalNotes = settings.GeneralNotes,
                includeClosedTopics = settings.IncludeClosedTopics,
                groupingMode = GroupingContract(settings.GroupingMode),
                topicIds = store.Topics.Where(topic => topic.IncludeInReport).OrderBy(topic => topic.Index).Select(topic => topic.Guid).ToArray(),
                status = publish ? "published" : "draft",
                revision = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                updatedAt = now.ToString("o"),
                updatedBy = identity.Name
            };
            var request = Create(access, identity.Token, "PUT");
            // Here the phase header comes from the store, not from a parameter as in FetchAsync.
            request.Headers["X-Lanrilor-BCF-Phase"] = BcfPhases.Require(store.Phase);
            // Only the PUT declares a JSON content type, and its length is the UTF-8 byte count of
            // the serialized report.
            request.ContentType = "application/json; charset=utf-8";
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(report));
            request.ContentLength = bytes.Length;
            using (var stream = await request.GetRequestStreamAsync().WithTimeout(request).ConfigureAwait(false))
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            using (var response = (HttpWebResponse)await request.GetResponseAsync().WithTimeout(request).ConfigureAwait(false))
            using (var reader = new StreamReader(response.GetResponseStream() ?? Stream.Null, Encoding.UTF8))
            {
                var envelope = Json.Deserialize<PortalReportEnvelope>(await reader.ReadToEndAsync().ConfigureAwait(false));
                return envelope != null && envelope.ok ? envelope.report : null;
            }
        }

        /// <summary>
        /// Title, meeting number and author keep their local values when the portal's are blank.
        /// Notes, the closed-topics flag and grouping are always overwritten, and null notes become
        /// empty.
        /// </summary>
        public static void ApplyTo(PortalSharedReport source, LanrilorReportSettings target)
        {
            if (source == null || target == null) return;
            target.ReportTitle = string.IsNullOrWhiteSpace(source.title) ? target.ReportTitle : source.title;
            target.MeetingNumber = string.IsNullOrWhiteSpace(source.index) ? target.MeetingNumber : source.index;
            DateTime meetingDate;
            // A null or unparsable date leaves the local date unchanged; a parsed value keeps only
            // its date part.
            if (DateTime.TryParse(source.meetingDate, out meetingDate)) target.MeetingDate = meetingDate.Date;
            target.PreparedBy = string.IsNullOrWhiteSpace(source.preparedBy) ? target.PreparedBy : source.preparedBy;
            target.GeneralNotes = source.generalNotes ?? string.Empty;
            target.IncludeClosedTopics = source.includeClosedTopics;
            // Grouping names match in any letter case; an unknown or missing value resets grouping
            // to None instead of keeping the local setting.
            switch ((source.groupingMode ?? string.Empty).ToLowerInvariant())
            {
                case "level": target.GroupingMode = LanrilorReportGrouping.Level; break;
                case "lot": target.GroupingMode = LanrilorReportGrouping.Lot; break;
                case "company": target.GroupingMode = LanrilorReportGrouping.Company; break;
                default: target.GroupingMode = LanrilorReportGrouping.None; break;
            }
        }

        /// <summary>
        /// Inverse of the switch in ApplyTo; any enum value not listed is sent as none.
        /// </summary>
        private static string GroupingContract(LanrilorReportGrouping grouping)
        {
            switch (grouping)
            {
                case LanrilorReportGrouping.Level: return "level";
                case LanrilorReportGrouping.Lot: return "lot";
                case LanrilorReportGrouping.Company: return "company";
                default: return "none";
            }
        }

        /// <summary>
        /// Both calls target the project's current report, with the project id escaped as one path
        /// segment, a bearer token and 15-second timeouts.
        /// </summary>
        private HttpWebRequest Create(PortalProjectAccess access, string token, string method)
        {
            var request = (HttpWebRequest)WebRequest.Create(_portalUrl + "/api/plugin/v1/projects/" + Uri.EscapeDataString(access.Id) + "/reports/current");
            request.Method = method;
            request.Accept = "application/json";
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            return request;
        }

        private sealed class PortalReportEnvelope { public bool ok { get; set; } public PortalSharedReport report { get; set; } }
    }

    /// <summary>
    /// topicIds starts empty, so a reply that omits it gives an empty array.
    /// </summary>
    public sealed class PortalSharedReport
    {
        public string schema { get; set; }
        public string projectId { get; set; }
        public string reportId { get; set; }
        public string title { get; set; }
        public string index { get; set; }
        public string meetingDate { get; set; }
        public string preparedBy { get; set; }
        public string generalNotes { get; set; }
        public bool includeClosedTopics { get; set; }
        public string groupingMode { get; set; }
        public string status { get; set; }
        public long revision { get; set; }
        public string updatedAt { get; set; }
        public string updatedBy { get; set; }
        public string[] topicIds { get; set; } = new string[0];
    }
}
