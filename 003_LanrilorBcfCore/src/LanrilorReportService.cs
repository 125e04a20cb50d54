/*
 * Builds a printable multi-page HTML report and a semicolon-separated CSV register from a set of
 * BCF topics, then writes both files side by side on disk. Generate filters and orders the topics
 * and hands them to BuildHtml, which emits, in this order, a cover, a dashboard of counts and
 * donut charts, a register table, plan pages per level and one issue page per topic, each as a
 * "page" section sharing the same header and footer helpers. Snapshots, comment attachments, brand
 * logos and the project picture are inlined as base64 data URLs. The only instance state is the
 * assets folder used to read snapshots and attachments; every other helper is static and appends
 * into one shared StringBuilder, with user text passed through H or NL for HTML and through Csv
 * for the register.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Lanrilor.Bcf.Core
{
    /// <summary>
    /// Produit un compte rendu HTML imprimable et un registre CSV.
    /// </summary>
    public sealed class LanrilorReportService
    {
        /// <summary>
        /// Reduces a timestamp to a calendar day in the zone registered under the Windows ID
        /// "Romance Standard Time". Unspecified values are taken as already expressed in that zone
        /// and are only truncated. Utc and Local values are first brought to UTC, so both kinds
        /// give the same day. Example: 23:30 UTC becomes 00:30 on the following day while that zone
        /// is one hour ahead, so the due day moves forward by one.
        /// </summary>
        public static DateTime ProjectDay(DateTime value)
        {
            if (value.Kind == DateTimeKind.Unspecified)
            {
                return value.Date;
            }

            // The zone is looked up on every call; the converted value is truncated to midnight to
            // compare or print whole days.
            var paris = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");
            return TimeZoneInfo.ConvertTimeFromUtc(value.ToUniversalTime(), paris).Date;
        }

        /// <summary>
        /// Chooses the title shown in the report. Only a generic title of the shape "Sujet BCF #12"
        /// (case ignored, spaces and hash optional, nothing else around it) is replaced, by the
        /// first sentence of the description. Any other non-blank title is returned unchanged.
        /// </summary>
        public static string ReportTitleFor(BcfTopic topic)
        {
            var original = topic.Title ?? "";
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    original.Trim(),
                    @"^Sujet\s+BCF\s*#?\s*\d+\s*$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return string.IsNullOrWhiteSpace(original) ? "Sujet sans titre" : original;
            }

            // Collapses every run of whitespace, newlines included, into one space so the
            // single-line sentence pattern below can see the whole description.
            var noteValue = System.Text.RegularExpressions.Regex.Replace(topic.Description ?? "", @"\s+", " ").Trim();
            // An empty description, or one starting with "Aucun constat" in any case, offers
            // nothing better, so the generic title is kept as it is.
            if (noteValue.Length == 0 || noteValue.StartsWith("Aucun constat", StringComparison.OrdinalIgnoreCase))
            {
                return original;
            }

            // The lazy quantifier takes the shortest prefix of 1 to 130 characters that ends with
            // ., ! or ? followed by a space or the end, or else the whole text when it is at most
            // 131 characters long. Example: "Gaine en conflit. Voir plan." gives "Gaine en
            // conflit.".
            var match = System.Text.RegularExpressions.Regex.Match(noteValue, @"^.{1,130}?(?:[.!?](?:\s|$)|$)");
            // The match fails only for a text longer than 130 characters with no sentence end in
            // reach; the fallback keeps its first 127 characters, trims trailing spaces and
            // appends an ellipsis, so a 200-character run yields at most 128 characters.
            return match.Success ? match.Value.Trim() : noteValue.Substring(0, Math.Min(127, noteValue.Length)).TrimEnd() + "…";
        }

        /// <summary>
        /// The anchor depends only on the topic index; register links, plan legend links and the
        /// issue section's data-report-anchor all use it, so two topics with the same index would
        /// share one anchor.
        /// </summary>
        private static string TopicAnchor(BcfTopic topic)
        {
            return "bcf-report-topic-" + topic.Index;
        }

        /// <summary>
        /// Builds the anchor of a level's plan page from its normalised key. Each character outside
        /// letters, digits, underscore and hyphen is replaced by "-" followed by its lower-case hex
        /// code; a key of R+1 becomes "R-2b1". The locator link, the plan page and the availability
        /// row all call this on the same key, so their anchors match.
        /// </summary>
        private static string PlanAnchor(string level)
        {
            return "bcf-report-plan-" + System.Text.RegularExpressions.Regex.Replace(
                LanrilorReportPlans.LevelKey(level),
                "[^a-z0-9_-]",
                m => "-" + ((int)m.Value[0]).ToString("x"),
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Formats the due day in the project zone with the invariant culture, so the separator is
        /// always "/"; a topic without a due date shows an em dash.
        /// </summary>
        private static string Deadline(BcfTopic topic)
        {
            return topic.DueDate.HasValue
                ? ProjectDay(topic.DueDate.Value).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : "—";
        }

        /// <summary>
        /// Maps a level key to a sort number: RDC and R+0 give 0, keys starting with SS give minus
        /// their first number, other keys give their first number, and keys without digits give
        /// int.MaxValue so they sort last. Examples: SS2 gives -2, R+3 gives 3.
        /// </summary>
        private static int LevelOrder(string value)
        {
            var key = LanrilorReportPlans.LevelKey(value);
            var number = System.Text.RegularExpressions.Regex.Match(key, @"\d+");
            if (key == "RDC" || key == "R+0")
            {
                return 0;
            }

            if (!number.Success)
            {
                return int.MaxValue;
            }

            return key.StartsWith("SS") ? -int.Parse(number.Value) : int.Parse(number.Value);
        }

        /// <summary>
        /// Writes the register page, anchored "bcf-report-register" so the link at the bottom of
        /// each issue page lands here. It lists every included topic with a link to its issue page,
        /// grouped the same way as the issue pages.
        /// </summary>
        private static void AppendReadableRegister(
            StringBuilder sb,
            BcfProjectStore project,
            LanrilorReportSettings settings,
            IList<BcfTopic> topics,
            LanrilorReportOptions options)
        {
            sb.Append("<section class='page' data-report-anchor='bcf-report-register'>");
            AppendHeader(sb, project, settings, "Registre des actions", options);
            AppendEnterpriseNotice(sb, options);
            // The count is of topics after filtering in Generate; a null scope description prints
            // as an empty string through H.
            sb.Append("<p class='planNote'>").Append(topics.Count).Append(" sujets effectivement inclus · ")
                .Append(H(options?.ScopeDescription)).Append(" · cliquez sur un numéro pour accéder à sa fiche.</p>");
            // Null options fall back to no grouping, matching the default used by BuildHtml.
            var groupingMode = options?.GroupingMode ?? LanrilorReportGrouping.None;
            foreach (var group in LanrilorReportGroupingService.Groups(topics, groupingMode))
            {
                // Each group opens its own table with its own column header row.
                sb.Append("<table class='register'><thead><tr><th>N° / page</th><th>Périmètre / lot</th><th>Sujet</th><th>Entreprise</th><th>Statut / priorité</th><th>Échéance</th></tr>");
                // The group title row, with its topic count, is added only when a grouping mode is
                // active.
                if (groupingMode != LanrilorReportGrouping.None)
                {
                    sb.Append("<tr class='reportGroupRow'><th colspan='6'>")
                      .Append(H(group.Title))
                      .Append("<small>")
                      .Append(group.Topics.Count)
                      .Append(" sujet(s)</small></th></tr>");
                }
                sb.Append("</thead><tbody>");
                foreach (var topic in group.Topics)
                {
                    // The page cell holds a dash inside a span whose data-report-page-ref equals
                    // the topic's anchor, the same value the issue section carries in
                    // data-report-anchor. The company column falls back to the assignee when the
                    // company is blank.
                    sb.Append("<tr><td><a href='#").Append(TopicAnchor(topic)).Append("'><b>#")
                        .Append(topic.Index.ToString("000")).Append("</b></a>")
                        .Append("<small>p. <span data-report-page-ref='")
                        .Append(TopicAnchor(topic))
                        .Append("'>—</span></small></td><td>")
                        .Append(H(topic.Zone)).Append("<br/>")
                        .Append(H(topic.Lot)).Append("</td><td>")
                        .Append(H(ReportTitleFor(topic)))
                        .Append("</td><td>")
                        .Append(H(First(topic.Company, topic.AssignedTo))).Append("</td><td>")
                        .Append(H(StatusLabel(topic.Status))).Append("<br/>")
                        .Append(H(PriorityLabel(topic.Priority))).Append("</td><td>")
                        .Append(Deadline(topic)).Append("</td></tr>");
                }
                sb.Append("</tbody></table>");
            }
            AppendFooter(sb, project, settings, options);
            sb.Append("</section>");
        }

        /// <summary>
        /// Writes the body of one issue page: heading with the display title, badges, a row of
        /// facts, snapshots, the plan locator, the text blocks, the comment thread and a closing
        /// line. It is an instance method because snapshots and attachments are read from the
        /// assets folder.
        /// </summary>
        private void AppendReadableIssue(StringBuilder sb, BcfTopic topic, LanrilorReportOptions options)
        {
            // Snapshots are loaded once here and the same list drives the layout, the
            // missing-capture note and the closing count.
            var views = SnapshotDataUrls(topic);
            sb.Append("<div class='issueHead'><div class='issueNo'>#")
              .Append(topic.Index.ToString("000")).Append("</div><div class='issueTitle'><h2>")
              .Append(H(ReportTitleFor(topic))).Append("</h2>");
            // The source title line appears only when ReportTitleFor changed the title; a blank
            // title also triggers it, because it is shown as the fallback label.
            if (ReportTitleFor(topic) != (topic.Title ?? ""))
            {
                sb.Append("<div class='sourceTitle'>Titre source : ").Append(H(topic.Title)).Append("</div>");
            }
            sb.Append("</div><div class='badges'>");
            // The raw status and priority are passed as CSS classes and lower-cased by Badge, so
            // "InProgress" becomes class "inprogress", which the stylesheet colours.
            Badge(sb, StatusLabel(topic.Status), topic.Status);
            Badge(sb, PriorityLabel(topic.Priority), topic.Priority);
            if (!string.IsNullOrWhiteSpace(topic.TopicType))
            {
                // The type badge gets an empty class, so it keeps the default badge colours.
                Badge(sb, TypeLabel(topic.TopicType), "");
            }
            sb.Append("</div></div>");
            sb.Append("<div class='facts'>");
            Fact(sb, "Entreprise", topic.Company);
            Fact(sb, "Lot", topic.Lot);
            Fact(sb, "Périmètre", topic.Zone);
            Fact(sb, "Échéance", Deadline(topic));
            sb.Append("</div>");
            // The first view is shown large; up to two more go inside the same keep-together
            // group, and data-secondary-count, 0 to 2, lets the stylesheet switch to a two-column
            // grid when it is 1.
            if (views.Count > 0)
            {
                sb.Append("<div class='reportViewGroup' data-report-keep-together data-secondary-count='")
                    .Append(Math.Min(2, views.Count - 1)).Append("'")
                    .Append(views.Count > 1 ? " data-has-secondary='true'" : "")
                    .Append(">");
                AppendReportSnapshot(sb, views[0]);
                if (views.Count > 1)
                {
                    sb.Append("<div class='reportViews'>");
                    AppendReportSnapshot(sb, views[1]);
                    if (views.Count > 2)
                    {
                        AppendReportSnapshot(sb, views[2]);
                    }
                    sb.Append("</div>");
                }
                sb.Append("</div>");
                // Views from index 3 on are paired two per row. Example: six views give one group
                // with views 0, 1 and 2, then a row with 3 and 4, then a row with 5 alone.
                for (var index = 3; index < views.Count; index += 2)
                {
                    sb.Append("<div class='reportViews' data-report-keep-together>");
                    AppendReportSnapshot(sb, views[index]);
                    if (index + 1 < views.Count)
                    {
                        AppendReportSnapshot(sb, views[index + 1]);
                    }
                    sb.Append("</div>");
                }
            }
            else
            {
                sb.Append("<p class='planNote'>Point de vue non publié.</p>");
            }
            // Counts the viewpoints that name a snapshot file, primary first; a null primary or a
            // null entry counts as none through the null-conditional access.
            var declaredViews = (new[] { topic.Viewpoint }.Concat(topic.AdditionalViewpoints ?? new List<BcfViewpoint>()))
                .Count(v => !string.IsNullOrWhiteSpace(v?.SnapshotFile));
            // A gap between declared and loaded snapshots means some files were not found in the
            // assets folder; the note gives the number missing.
            if (views.Count < declaredViews)
            {
                sb.Append("<p class='planNote'>").Append(declaredViews - views.Count)
                  .Append(" capture(s) indisponible(s) dans la session locale.</p>");
            }
            sb.Append("<div class='localisationRow'>");
            AppendLocator(sb, topic, options);
            sb.Append("<div>");
            ReportText(sb, "Constat / observation", topic.Description);
            ReportText(sb, "Solution proposée", topic.ProposedSolution);
            if (!string.IsNullOrWhiteSpace(topic.Decision))
            {
                ReportText(sb, "Décision validée", topic.Decision);
            }
            sb.Append("</div></div>");
            // Null and deleted comments are dropped and the rest sorted by date ascending; OrderBy
            // is stable, so comments with equal dates keep their stored order.
            var comments = (topic.Comments ?? new List<BcfComment>())
                .Where(c => c != null && !c.IsDeleted)
                .OrderBy(c => c.Date)
                .ToList();
            // Assigns a side to each distinct author in order of first appearance: first "start",
            // second "end", third "start" again. Names are trimmed, inner spaces collapsed and
            // compared case-insensitively, so the same author written with a double space or other
            // casing keeps one side.
            var participantSides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var commentIndex = 0; commentIndex < comments.Count; commentIndex++)
            {
                var comment = comments[commentIndex];
                var participant = System.Text.RegularExpressions.Regex.Replace((comment.Author ?? "").Trim(), @"\s+", " ");
                if (!participantSides.ContainsKey(participant))
                {
                    participantSides.Add(participant, participantSides.Count % 2 == 0 ? "start" : "end");
                }
                sb.Append("<section class='reportComment' data-conversation-side='")
                  .Append(participantSides[participant]).Append("'>");
                // The thread heading, with the total number of exchanges, goes inside the first
                // comment's section, so nothing is written when there are no comments.
                if (commentIndex == 0)
                {
                    sb.Append("<h3>Fil de coordination · ").Append(comments.Count)
                      .Append(comments.Count > 1 ? " échanges</h3>" : " échange</h3>");
                }
                sb.Append("<div class='reportCommentBubble' data-report-comment-bubble>")
                  .Append("<div class='reportCommentMeta' data-report-comment-meta><strong>").Append(H(comment.Author)).Append("</strong><time>")
                  .Append(comment.Date.ToLocalTime().ToString("dd/MM/yyyy HH:mm")).Append("</time></div><p data-report-comment-body>")
                  .Append(NL(comment.Text)).Append("</p>");
                // The edit line appears only when a modification date exists; a blank modifying
                // author prints as an empty name.
                if (comment.ModifiedDate.HasValue)
                {
                    sb.Append("<small>Modifié le ")
                      .Append(comment.ModifiedDate.Value.ToLocalTime().ToString("dd/MM/yyyy HH:mm"))
                      .Append(" par ").Append(H(comment.ModifiedAuthor)).Append("</small>");
                }
                AppendCommentAttachments(sb, comment);
                sb.Append("</div></section>");
            }
            // The closing line links back to the register and reports how many snapshots were
            // actually loaded, not how many were declared.
            sb.Append("<p class='planNote'>Créé par ").Append(H(topic.CreationAuthor))
              .Append(" · attribué à ").Append(H(topic.AssignedTo)).Append(" · ")
              .Append(views.Count)
              .Append(" vues publiées · <a href='#bcf-report-register'>Registre ↗</a></p>");
        }

        /// <summary>
        /// Each snapshot is an image whose click calls openSnapshot, defined in the script at the
        /// end of the document, to show it in the lightbox; name serves as both alt text and
        /// caption.
        /// </summary>
        private static void AppendReportSnapshot(StringBuilder sb, SnapshotImage image)
        {
            sb.Append("<figure class='snapshotFigure'><img class='snapshot' onclick='openSnapshot(this.src)' alt='")
                .Append(H(image.Name))
                .Append("' src='")
                .Append(image.DataUrl)
                .Append("'/><figcaption>")
                .Append(H(image.Name))
                .Append("</figcaption></figure>");
        }

        /// <summary>
        /// Renders each attachment of a comment from the assets folder. Any exception while
        /// resolving, validating or reading the file leaves dataUrl null and prints an unavailable
        /// notice instead of stopping the report.
        /// </summary>
        private void AppendCommentAttachments(StringBuilder sb, BcfComment comment)
        {
            foreach (var attachment in comment.Attachments ?? new List<BcfCommentAttachment>())
            {
                string dataUrl = null;
                try
                {
                    var bytes = BcfCommentFiles.ReadValidated(BcfCommentFiles.ResolveLocalPath(_assetsPath, attachment.LocalFile));
                    // The MIME type in the data URL comes from the file name through
                    // BcfCommentFiles, while the choice below uses the attachment's stored
                    // ContentType.
                    dataUrl = "data:" + BcfCommentFiles.ContentType(attachment.FileName) + ";base64," + Convert.ToBase64String(bytes);
                }
                catch { }
                if (dataUrl == null)
                {
                    sb.Append("<p class='planNote'>Pièce jointe indisponible localement : ").Append(H(attachment.FileName)).Append("</p>");
                }
                else if (attachment.ContentType == "image/png" || attachment.ContentType == "image/jpeg")
                {
                    sb.Append("<figure class='snapshotFigure'><img class='snapshot' style='max-height:70mm;object-fit:contain' alt='")
                        .Append(H(attachment.FileName))
                        .Append("' src='")
                        .Append(dataUrl)
                        .Append("'/><figcaption>")
                        .Append(H(attachment.FileName))
                        .Append(" · illustration du commentaire</figcaption></figure>");
                }
                else
                {
                    sb.Append("<p><a download='").Append(H(attachment.FileName)).Append("' href='").Append(dataUrl).Append("'>Pièce jointe : ")
                        .Append(H(attachment.FileName)).Append("</a></p>");
                }
            }
        }

        /// <summary>
        /// Writes a labelled text block; label and text are encoded and line breaks become br tags,
        /// and a blank text gives an empty paragraph.
        /// </summary>
        private static void ReportText(StringBuilder sb, string label, string text)
        {
            sb.Append("<div class='block'><b>").Append(H(label)).Append("</b><p>").Append(NL(text)).Append("</p></div>");
        }

        /// <summary>
        /// Writes the small plan excerpt beside the texts. It picks the first plan whose level key
        /// equals the topic's level key and asks for an excerpt only when that plan has a PNG
        /// preview; an exception from Excerpt is swallowed and handled like a missing image.
        /// </summary>
        private static void AppendLocator(StringBuilder sb, BcfTopic topic, LanrilorReportOptions options)
        {
            var level = LanrilorReportPlans.TopicLevel(topic);
            var plan = options?.Plans == null ? null : options.Plans.FirstOrDefault(
                p => LanrilorReportPlans.LevelKey(p.Level) == LanrilorReportPlans.LevelKey(level));
            string image = null;
            try
            {
                if (plan?.PreviewPng != null)
                {
                    image = LanrilorReportPlans.Excerpt(plan, topic);
                }
            }
            catch { }
            sb.Append("<figure class='planContext'><figcaption>Repère #")
                .Append(topic.Index.ToString("000")).Append(" · ").Append(H(level)).Append("</figcaption>");
            if (image != null)
            {
                sb.Append("<img alt='Environnement proche du sujet BCF' src='").Append(image).Append("'/>");
            }
            else
            {
                // The message tells three cases apart: no plans loaded at all, no plan for this
                // level, or a plan whose excerpt failed, which shows the plan's error or a default
                // text.
                sb.Append("<p>")
                    .Append(H(options?.Plans != null ? (plan != null ? (plan.Error ?? "Point absent, hors du plan ou calage indisponible.") : "Plan non publié pour ce niveau.") : "Repérage non chargé pour ce rapport.")).Append("</p>");
            }
            // The overview link is written whenever plans were loaded, because every level then
            // gets an anchor, either on its plan page or on a row of the availability page.
            if (options?.Plans != null)
            {
                sb.Append("<a href='#").Append(PlanAnchor(level)).Append("'>Plan d’ensemble ↗</a>");
            }
            sb.Append("</figure>");
        }

        /// <summary>
        /// Writes one page per level that has a published plan and, if some levels have none, one
        /// availability page listing them. Nothing is written when no plans were supplied.
        /// </summary>
        private static void AppendReadablePlanPages(
            StringBuilder sb,
            BcfProjectStore project,
            LanrilorReportSettings settings,
            IList<BcfTopic> topics,
            LanrilorReportOptions options)
        {
            if (options?.Plans == null)
            {
                return;
            }

            // Topics are grouped by normalised level key and the groups ordered with the grouping
            // service's level comparer.
            var planned = topics.GroupBy(t => LanrilorReportPlans.LevelKey(LanrilorReportPlans.TopicLevel(t)))
                .OrderBy(g => g.Key, LanrilorReportGroupingService.LevelComparer)
                .ToList();
            // A level is missing when no plan has the same key; Contains below compares the same
            // group objects, so each group lands in exactly one of the two branches.
            var missing = planned.Where(g => !options.Plans.Any(p => LanrilorReportPlans.LevelKey(p.Level) == g.Key)).ToList();
            foreach (var group in planned.Where(g => !missing.Contains(g)))
            {
                // The displayed level name comes from the group's first topic; other topics may
                // spell it differently but share the same key.
                var level = LanrilorReportPlans.TopicLevel(group.First());
                // First cannot throw here, because groups without a matching plan were set aside
                // as missing.
                var plan = options.Plans.First(p => LanrilorReportPlans.LevelKey(p.Level) == group.Key);
                var groupTopics = group.ToList();
                // A topic counts as located when Project returns a position for its plan location;
                // the legend below uses the same test to tag unlocated topics.
                var located = groupTopics.Count(t => LanrilorReportPlans.Project(plan, t.PlanLocation).HasValue);
                sb.Append("<section class='page planPage' data-report-anchor='")
                    .Append(PlanAnchor(level)).Append("'>");
                AppendHeader(sb, project, settings, "Repérage sur plan", options);
                AppendEnterpriseNotice(sb, options);
                sb.Append("<h2>Plan d'ensemble · ").Append(H(level)).Append("</h2>")
                        .Append("<p class='planNote'>Périmètre : ")
                        .Append(H(level))
                        .Append(" · ")
                        .Append(H(options.ScopeDescription))
                        .Append(" · ")
                        .Append(groupTopics.Count)
                        .Append(" sujets, ")
                        .Append(located)
                        .Append(" repérés</p>");
                sb.Append("<p class='planNote'>").Append(H(plan.Reference))
                    .Append(" · indice ").Append(H(plan.Index))
                    .Append(" · page ").Append(plan.Page).Append("</p>");
                // A failure in LinkedOverview is swallowed and leaves overview null, which falls
                // back to the plan's error or a default note.
                string overview = null;
                try
                {
                    if (plan.PreviewPng != null)
                    {
                        overview = LanrilorReportPlans.LinkedOverview(plan, groupTopics);
                    }
                }
                catch { }
                if (overview != null)
                {
                    sb.Append(overview);
                }
                else
                {
                    sb.Append("<p class='planNote'>").Append(H(plan.Error ?? "Aperçu du plan indisponible.")).Append("</p>");
                }
                // Only a plan with exactly three anchors counts as calibrated; otherwise a note
                // warns that markers are not simulated.
                if (plan.Anchors == null || plan.Anchors.Length != 3)
                {
                    sb.Append("<p class='planNote'>Plan non calé : les repères ne sont pas simulés.</p>");
                }
                if (!string.IsNullOrWhiteSpace(plan.Error))
                {
                    sb.Append("<p class='planNote'>").Append(H(plan.Error)).Append("</p>");
                }
                sb.Append("<div class='planLegend'>");
                foreach (var topic in groupTopics)
                {
                    sb.Append("<a href='#").Append(TopicAnchor(topic)).Append("'><b>#").Append(topic.Index.ToString("000"))
                        .Append("</b> ").Append(H(ReportTitleFor(topic)))
                        .Append(LanrilorReportPlans.Project(plan, topic.PlanLocation).HasValue ? "" : " · non repéré")
                        .Append("</a>");
                }
                sb.Append("</div>");
                if (!string.IsNullOrWhiteSpace(options.PlanWarning))
                {
                    sb.Append("<p class='planNote'>").Append(H(options.PlanWarning)).Append("</p>");
                }
                AppendFooter(sb, project, settings, options);
                sb.Append("</section>");
            }

            // Levels without a plan are listed in one table; each row carries the plan anchor of
            // its level so locator links from issue pages land on that row.
            if (missing.Count > 0)
            {
                sb.Append("<section class='page planAvailability'>");
                AppendHeader(sb, project, settings, "Disponibilité des niveaux", options);
                sb.Append("<p class='planNote'>Ces niveaux ne disposent pas de plan publié. Aucun autre niveau n’est substitué. Les fiches BCF restent incluses.</p><table><thead><tr><th>Périmètre</th><th>Sujets retenus</th><th>Disponibilité</th></tr></thead><tbody>");
                foreach (var group in missing)
                {
                    var groupLevel = LanrilorReportPlans.TopicLevel(group.First());
                    sb.Append("<tr data-report-anchor='").Append(PlanAnchor(groupLevel)).Append("'><td>")
                        .Append(H(groupLevel)).Append("</td><td>");
                    foreach (var topic in group)
                    {
                        sb.Append("<a href='#").Append(TopicAnchor(topic)).Append("'>#")
                          .Append(topic.Index.ToString("000")).Append(" </a>");
                    }
                    sb.Append("</td><td>Plan non publié</td></tr>");
                }
                sb.Append("</tbody></table>");
                AppendFooter(sb, project, settings, options);
                sb.Append("</section>");
            }
        }

        /// <summary>
        /// Folder in which snapshot files and comment attachments are looked up by file name.
        /// </summary>
        private readonly string _assetsPath;

        public LanrilorReportService(string assetsPath)
        {
            // A null path becomes empty, so Path.Combine then resolves snapshot files relative to
            // the current directory.
            _assetsPath = assetsPath ?? string.Empty;
        }

        /// <summary>
        /// Entry point: validates its inputs, writes the HTML report at htmlPath and a CSV register
        /// next to it, and returns both paths with the number of topics included. The options
        /// object passed in is modified, since its grouping mode is filled in and may be reset.
        /// </summary>
        public LanrilorReportResult Generate(
            string htmlPath,
            BcfProjectStore project,
            IEnumerable<BcfTopic> sourceTopics,
            IEnumerable<LanrilorModelReference> sourceModels = null,
            LanrilorReportOptions options = null)
        {
            if (string.IsNullOrWhiteSpace(htmlPath))
            {
                throw new ArgumentException("Le chemin du compte rendu est requis.", "htmlPath");
            }
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }

            var settings = project.ReportSettings ?? new LanrilorReportSettings();
            options = options ?? new LanrilorReportOptions();
            // An unset grouping mode takes the project setting; a numeric value outside the enum
            // is then reset to no grouping before any ordering uses it.
            options.GroupingMode = options.GroupingMode ?? settings.GroupingMode;
            if (!Enum.IsDefined(typeof(LanrilorReportGrouping), options.GroupingMode.Value))
            {
                options.GroupingMode = LanrilorReportGrouping.None;
            }
            // Null topics are dropped, and a topic is kept only when flagged for the report unless
            // the options ask for every source topic; the ordering depends on the grouping mode.
            var topics = LanrilorReportGroupingService.Order(
                (sourceTopics ?? Enumerable.Empty<BcfTopic>())
                    .Where(t => t != null && (options.IncludeAllSourceTopics || t.IncludeInReport)),
                options.GroupingMode.Value);
            // Explicit models win over the project's list even when empty, because ?? only
            // replaces null; entries with every field blank are dropped.
            var models = (sourceModels ?? project.Models ?? Enumerable.Empty<LanrilorModelReference>())
                .Where(ModelHasContent).ToList();
            // The target folder is created when missing; the CSV goes there with "_REGISTRE" added
            // to the base name, so "CR_12.html" gives "CR_12_REGISTRE.csv".
            var directory = Path.GetDirectoryName(Path.GetFullPath(htmlPath));
            Directory.CreateDirectory(directory);
            var csvPath = Path.Combine(directory, Path.GetFileNameWithoutExtension(htmlPath) + "_REGISTRE.csv");

            // Both files are written as UTF-8 with a byte order mark and replace any existing
            // file; the HTML is written first, so a failure on the CSV leaves the HTML in place.
            File.WriteAllText(htmlPath, BuildHtml(project, settings, topics, models, options), new UTF8Encoding(true));
            File.WriteAllText(csvPath, BuildCsv(topics, options), new UTF8Encoding(true));

            return new LanrilorReportResult
            {
                HtmlPath = htmlPath,
                CsvPath = csvPath,
                TopicCount = topics.Count
            };
        }

        /// <summary>
        /// Assembles the full HTML document in one StringBuilder. Dashboard counts are taken once
        /// from the whole filtered list, then the sections follow in a fixed order: cover,
        /// dashboard, register, plan pages, issue pages, lightbox and scripts.
        /// </summary>
        private string BuildHtml(
            BcfProjectStore project,
            LanrilorReportSettings settings,
            IList<BcfTopic> topics,
            IList<LanrilorModelReference> models,
            LanrilorReportOptions options)
        {
            // Any status other than Resolved or Closed counts as open, including null and unknown
            // statuses.
            var openTopics = topics.Count(t => IsOpen(t.Status));
            var inProgressTopics = topics.Count(t => string.Equals(t.Status, "InProgress", StringComparison.OrdinalIgnoreCase));
            // The "open" slice excludes topics in progress so the three status slices add up to
            // the total. Example: 10 topics with 6 open, 2 of them in progress, and 4 resolved
            // give slices of 4, 2 and 4.
            var openStatusTotal = Math.Max(0, openTopics - inProgressTopics);
            var criticalTopics = topics.Count(t => string.Equals(t.Priority, "Critical", StringComparison.OrdinalIgnoreCase));
            var highTopics = topics.Count(t => string.Equals(t.Priority, "High", StringComparison.OrdinalIgnoreCase));
            var normalTopics = topics.Count(t => string.Equals(t.Priority, "Normal", StringComparison.OrdinalIgnoreCase));
            // "Other" priorities cover Low, blank and unknown values, so the four priority slices
            // also add up to the total.
            var otherPriorityTopics = Math.Max(0, topics.Count - criticalTopics - highTopics - normalTopics);
            var resolvedClosedTopics = topics.Count(t => !IsOpen(t.Status));
            // A topic is overdue only when open and its due day falls strictly before today's day
            // in the project zone; one due today is not overdue.
            var overdueTopics = topics.Count(t => IsOpen(t.Status) && t.DueDate != null && ProjectDay(t.DueDate.Value) < ProjectDay(DateTime.UtcNow));
            // Math.Round rounds halves to the even neighbour by default: 1 resolved topic out of 8
            // is 12.5 and shows as 12%, while an empty list shows 0% instead of dividing by zero.
            var resolutionRate = topics.Count == 0 ? 0 : (int)Math.Round(resolvedClosedTopics * 100.0 / topics.Count);
            var groupingMode = options?.GroupingMode ?? LanrilorReportGrouping.None;
            var groups = LanrilorReportGroupingService.Groups(topics, groupingMode);
            var summaryGroupMode = groupingMode == LanrilorReportGrouping.None
                ? LanrilorReportGrouping.Level
                : groupingMode;
            // With no grouping, the summary table groups by zone instead, merging blank zones
            // under one label; GroupBy keeps first-appearance order and compares zone names
            // case-sensitively.
            IList<LanrilorReportGroup> summaryGroups = groupingMode != LanrilorReportGrouping.None
                ? LanrilorReportGroupingService.Groups(topics, groupingMode)
                : topics.GroupBy(topic => string.IsNullOrWhiteSpace(topic.Zone) ? "Zone non renseignée" : topic.Zone)
                    .Select(group => new LanrilorReportGroup { Label = group.Key, Title = group.Key, Topics = group.ToList() })
                    .ToList();

            var sb = new StringBuilder(65536);
            sb.AppendLine("<!doctype html><html lang='fr'><head><meta charset='utf-8'/>");
            sb.AppendLine("<meta name='viewport' content='width=device-width,initial-scale=1'/>");
            sb.Append("<title>").Append(H(settings.ReportTitle)).Append(" - ").Append(H(project.ProjectName)).AppendLine("</title>");
            // First stylesheet: fixed A4 pages of 210 by 297 mm, the cover, dashboard, issue and
            // register styles, and print rules that hide the toolbar and break after each page.
            sb.AppendLine(@"<style>
:root{--lanrilor:#123f45;--lanrilor2:#1d6a73;--orange:#f59e0b;--ink:#0b1220;--muted:#64748b;--line:#dbe5e7;--paper:#fff;--wash:#f3f7f7;--danger:#b42318;--ok:#157347}
*{box-sizing:border-box}
html,body{margin:0;padding:0;background:#e8eeee;color:var(--ink);font-family:Bahnschrift,'Arial Nova Cond Light','Segoe UI',Arial,sans-serif}
body{padding:22px;display:flex;flex-direction:column;align-items:center;min-width:210mm}
.toolbar{position:sticky;top:10px;z-index:50;display:flex;gap:10px;justify-content:center;margin:0 auto 18px}.toolbar button{border:0;border-radius:8px;padding:10px 16px;background:var(--lanrilor);color:#fff;font-weight:800;cursor:pointer;box-shadow:0 5px 18px #123f4540}.toolbar .light{background:#fff;color:var(--lanrilor)}
.page{position:relative;flex:0 0 auto;width:210mm;height:297mm;min-height:297mm;max-height:297mm;margin:0 auto 18px;background:var(--paper);padding:18mm 16mm 26mm;box-shadow:0 10px 35px #123f4530;overflow:hidden}.cover{padding:0}
.coverHero{height:102mm;background:#edf2f2;position:relative;overflow:hidden}.coverHeroImage{display:block;width:100%;height:100%;object-fit:cover;object-position:center}.coverHero.noImage{display:flex;align-items:center;justify-content:center;border-bottom:1px solid var(--line)}.coverPlaceholder{color:var(--muted);font-size:11px;text-transform:uppercase;letter-spacing:1.4px}.brandLogo{display:block;width:38mm;height:26mm;object-fit:contain;object-position:left center;margin-bottom:5mm}.brand{font-weight:900;font-size:24px;letter-spacing:8px}.brandLine{width:58px;height:5px;background:var(--orange);margin-top:10px}.coverKicker{font-size:10px;letter-spacing:2px;text-transform:uppercase;color:var(--muted)}.coverProject{font-size:29px;line-height:1.08;font-weight:850;max-width:155mm;margin-top:5px;color:var(--lanrilor)}.coverBody{padding:8mm 20mm 20mm}.coverTitle{font-size:20px;font-weight:900;color:var(--lanrilor);text-transform:uppercase;margin-top:5mm}.coverMeta{font-size:15px;margin-top:5px}.coverDescription{font-size:9px;color:var(--muted);line-height:1.4;margin-top:3mm;max-height:12mm;overflow:hidden}
.modelTitle{font-size:10px;font-weight:900;color:var(--lanrilor);letter-spacing:.8px;text-transform:uppercase;margin:7mm 0 2mm}.modelTable{width:100%;margin:0 auto;font-size:7.2px;border:1px solid var(--line);table-layout:fixed}.modelTable th{padding:5px 6px;background:var(--lanrilor)}.modelTable th:nth-child(1){width:72%}.modelTable th:nth-child(2){width:10%}.modelTable th:nth-child(3){width:18%}.modelTable td{padding:4px 6px;white-space:normal;overflow:visible;text-overflow:clip;overflow-wrap:anywhere;word-break:break-word;max-width:none;line-height:1.15}.modelTable td:nth-child(2),.modelTable td:nth-child(3){white-space:nowrap}.next{margin-top:6mm;padding:8px 12px;border-left:5px solid var(--orange);background:var(--wash);line-height:1.45;font-size:9px}.legal{position:absolute;left:20mm;right:20mm;bottom:8mm;display:grid;grid-template-columns:45px 1fr 70px;align-items:center;gap:8px;color:var(--muted);font-size:8px;border-top:1px solid var(--line);padding-top:3mm}.legal img{display:block;max-height:12mm;max-width:30mm}.legal .center{text-align:center}.legal .right{text-align:right}
.head{display:flex;justify-content:space-between;align-items:flex-end;border-bottom:3px solid var(--lanrilor);padding-bottom:7px;margin-bottom:14px}.head .title{font-size:21px;font-weight:900;color:var(--lanrilor)}.head .meta{text-align:right;font-size:10px;color:var(--muted)}.accent{color:var(--orange)}
.kpis{display:grid;grid-template-columns:repeat(3,1fr);gap:8px;margin:12px 0 14px}.kpi{border:1px solid var(--line);border-radius:10px;padding:10px 12px;background:#fff}.kpi strong{display:block;font-size:24px;line-height:1;color:var(--lanrilor)}.kpi span{display:block;margin-top:5px;font-size:8px;text-transform:uppercase;letter-spacing:.65px;color:var(--muted);font-weight:800}.kpi.warn strong{color:var(--orange)}.kpi.danger strong{color:var(--danger)}.kpi.ok strong{color:var(--ok)}
.charts{display:grid;grid-template-columns:repeat(3,1fr);gap:8px;margin:10px 0 12px}.chartCard{border:1px solid var(--line);border-radius:7px;padding:8px 9px;background:#fff}.chartTitle{font-size:11px;font-weight:900;color:var(--lanrilor);text-transform:uppercase;letter-spacing:.55px}.chartBody{display:grid;grid-template-columns:31mm 1fr;align-items:center;gap:5px;margin-top:5px}.donut{display:block;width:30mm;height:30mm}.donutTrack{fill:none;stroke:#e8eeee;stroke-width:16}.donutSegment{fill:none;stroke-width:16;stroke-linecap:butt}.donutValue{font-size:22px;font-weight:900;fill:var(--lanrilor);text-anchor:middle}.donutLabel{font-size:7px;font-weight:800;fill:var(--muted);text-anchor:middle;text-transform:uppercase}.chartLegend{display:grid;gap:6px}.legendRow{display:grid;grid-template-columns:10px 1fr auto;align-items:center;gap:6px;font-size:9px}.legendDot{width:8px;height:8px;border-radius:50%}.legendRow b{color:var(--lanrilor)}.summaryPage h2{margin:12px 0 6px;font-size:13px}
h2{font-size:16px;color:var(--lanrilor);margin:22px 0 8px;text-transform:uppercase;letter-spacing:.5px}table{width:100%;border-collapse:collapse;font-size:10px}th{background:var(--lanrilor);color:#fff;text-align:left;padding:8px 7px}td{border-bottom:1px solid var(--line);padding:8px 7px;vertical-align:top}tbody tr:nth-child(even){background:#f3f7f7}.zoneSummary td:first-child{font-weight:850}.people{display:grid;grid-template-columns:1fr 1fr;gap:12px}.peopleBox{border:1px solid var(--line);border-radius:10px;padding:12px;min-height:56px}.peopleBox b{display:block;color:var(--lanrilor);margin-bottom:5px}.notes{white-space:pre-wrap;line-height:1.5}
.zoneTitle{background:var(--lanrilor);color:#fff;margin:0 -16mm 12px;padding:9px 16mm;font-size:17px;font-weight:900;border-left:8px solid var(--orange)}.issuePage{padding-top:13mm;padding-bottom:23mm}.issue{border:1px solid var(--line);border-radius:6px;margin:0 0 7px;overflow:hidden;break-inside:avoid;page-break-inside:avoid}.issueHead{display:grid;grid-template-columns:70px 1fr auto;align-items:center;background:var(--wash);border-bottom:1px solid var(--line);padding:5px 8px}.issueNo{font-weight:900;color:var(--lanrilor);font-size:12px}.issueTitle{font-weight:850;font-size:11px}.badges{display:flex;gap:5px;flex-wrap:wrap;justify-content:flex-end}.badge{border-radius:999px;padding:3px 5px;font-size:7px;text-transform:uppercase;font-weight:900;background:#dfeaed;color:var(--lanrilor)}.badge.critical,.badge.high{background:#fee4e2;color:#9b1c1c}.badge.active,.badge.inprogress{background:#fff0d5;color:#8a4b00}.badge.resolved,.badge.closed{background:#dcfce7;color:#166534}.issueBody{display:grid;grid-template-columns:1.05fr .95fr;gap:8px;padding:7px}.issue.noImage .issueBody{grid-template-columns:1fr}.snapshotGrid{display:grid;grid-template-columns:1fr;gap:7px}.snapshotFigure{margin:0}.snapshotFigure a{display:block;cursor:zoom-in}.snapshot{width:100%;max-height:32mm;object-fit:contain;background:#1c1f24;border-radius:4px;cursor:zoom-in}.snapshotFigure figcaption{font-size:8px;color:var(--muted);margin-top:3px}.snapshotGrid.multi{grid-template-columns:repeat(2,1fr)}.snapshotGrid.multi .snapshot{max-height:24mm}.facts{display:grid;grid-template-columns:repeat(3,1fr);gap:3px 7px;margin-bottom:5px}.fact{border-bottom:1px solid var(--line);padding:2px 0}.fact b{display:block;color:var(--muted);font-size:8px;text-transform:uppercase;letter-spacing:.5px}.fact span{font-size:8.5px;font-weight:700}.block{margin-top:4px;padding:4px 6px;border-radius:2px;background:transparent;border-left:3px solid #94a3b8;font-size:8.5px;line-height:1.3}.block b{display:block;color:var(--lanrilor);text-transform:uppercase;font-size:8px;letter-spacing:.5px;margin-bottom:3px}.block.solution{border-color:var(--orange);background:transparent}.block.decision{border-color:var(--lanrilor2);background:transparent}.comments{margin:7px 0 0;padding:0;list-style:none}.comments li{font-size:8px;padding:3px 0;border-top:1px dotted var(--line)}.comments time{color:var(--muted);font-weight:700}.footer{position:absolute;z-index:10;left:16mm;right:16mm;bottom:8mm;display:flex;justify-content:space-between;border-top:1px solid var(--line);padding-top:4mm;font-size:8px;color:var(--muted);background:#fff}
.register th:nth-child(1){width:9mm}.register th:nth-child(2){width:23mm}.register th:nth-child(4){width:22mm}.register th:nth-child(5){width:24mm}.register th:nth-child(6){width:22mm}.register tr{break-inside:avoid}.register[contenteditable=true]:focus,.modelTable[contenteditable=true]:focus{outline:2px solid var(--orange);outline-offset:2px}.enterpriseNotice{margin:0 0 10px;padding:7px 10px;border:1px solid #f1c46f;border-left:4px solid var(--orange);background:#fff8e8;color:#6f4b09;font-size:8px;line-height:1.35}.enterpriseNotice strong{display:block;text-transform:uppercase;letter-spacing:.7px;font-size:8px}.enterpriseScope{margin-top:2px;color:var(--muted)}.lightbox{display:none;position:fixed;inset:0;z-index:999;background:#071013e8;align-items:center;justify-content:center;padding:3vh}.lightbox.open{display:flex}.lightbox img{max-width:94vw;max-height:94vh;object-fit:contain}.lightboxClose{position:absolute;right:24px;top:16px;color:#fff;font-size:34px;cursor:pointer}.muted{color:var(--muted)}
@page{size:A4 portrait;margin:0}@media print{*{-webkit-print-color-adjust:exact!important;print-color-adjust:exact!important;color-adjust:exact!important}html,body{width:210mm!important;margin:0!important;padding:0!important;background:#fff!important}body{display:block!important;min-width:0!important}.toolbar{display:none!important}.page{display:block!important;width:210mm!important;height:297mm!important;min-height:297mm!important;max-height:297mm!important;margin:0!important;padding-top:18mm;padding-right:16mm;padding-bottom:26mm;padding-left:16mm;box-shadow:none!important;overflow:hidden!important;break-after:page!important;page-break-after:always!important;break-inside:avoid!important;page-break-inside:avoid!important}.page.cover{padding:0!important}.page:last-child{break-after:auto!important;page-break-after:auto!important}.coverHeroImage,.brandLogo,.snapshot,.legal img{visibility:visible!important;opacity:1!important}.footer{display:flex!important}.lightbox{display:none!important}}
</style></head><body>");
            // The toolbar prints through the browser's print dialog and toggles a "compact" class
            // on the body; the print rules above hide it.
            sb.AppendLine("<div class='toolbar'><button onclick='window.print()'>Imprimer / Enregistrer en PDF</button><button class='light' onclick='document.body.classList.toggle(&quot;compact&quot;)'>Mode lecture</button></div>");
            // Second stylesheet, placed after the first so its rules of equal specificity win:
            // pages grow to their content, and classes for a hidden layout source, paged output,
            // page numbers and continuations are defined.
            sb.Append("<style>").Append(@"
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
").Append("</style>");

            AppendCover(sb, project, settings, models, options);

            // Dashboard page: six KPI tiles, three donut charts and a summary table, all built
            // from the counts computed above.
            sb.AppendLine("<section class='page summaryPage'>");
            AppendHeader(sb, project, settings, "Tableau de bord", options);
            AppendEnterpriseNotice(sb, options);
            sb.Append("<div class='kpis'><div class='kpi'><strong>").Append(topics.Count).Append("</strong><span>Sujets suivis</span></div>");
            sb.Append("<div class='kpi warn'><strong>").Append(openTopics).Append("</strong><span>Restant à traiter</span></div>");
            sb.Append("<div class='kpi danger'><strong>").Append(criticalTopics).Append("</strong><span>Critiques</span></div>");
            sb.Append("<div class='kpi danger'><strong>").Append(overdueTopics).Append("</strong><span>En retard</span></div>");
            sb.Append("<div class='kpi ok'><strong>").Append(resolvedClosedTopics).Append("</strong><span>Résolus / fermés</span></div>");
            sb.Append("<div class='kpi ok'><strong>").Append(resolutionRate).Append("%</strong><span>Taux de résolution</span></div></div>");
            sb.Append("<div class='charts'>");
            AppendDonutChart(sb, "Répartition par statut", topics.Count, new[] {
                Tuple.Create("Ouverts", openStatusTotal, "#f59e0b"),
                Tuple.Create("En cours", inProgressTopics, "#1d6a73"),
                Tuple.Create("Résolus / fermés", resolvedClosedTopics, "#157347")
            });
            AppendDonutChart(sb, "Répartition par priorité", topics.Count, new[] {
                Tuple.Create("Critiques", criticalTopics, "#b42318"),
                Tuple.Create("Élevées", highTopics, "#f59e0b"),
                Tuple.Create("Normales", normalTopics, "#1d6a73"),
                Tuple.Create("Autres", otherPriorityTopics, "#94a3b8")
            });
            // Seven colours: the first six lots by size take colours 0 to 5 and "Autres lots"
            // takes the seventh, so no two slices share a colour.
            var lotColors = new[] { "#123f45", "#f59e0b", "#1d6a73", "#7c8fa3", "#b45309", "#4f6d7a", "#8a6d3b" };
            // Lots are ordered by topic count, largest first, ties by name ignoring case; blank
            // lots merge under one label.
            var lotGroups = topics.GroupBy(t => string.IsNullOrWhiteSpace(t.Lot) ? "Lot non renseigné" : t.Lot)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            var lotSlices = lotGroups.Take(6)
                .Select((g, index) => Tuple.Create(g.Key, g.Count(), lotColors[index % lotColors.Length]))
                .ToList();
            // With more than six lots the rest are summed into one slice. Example: nine lots give
            // six slices plus one holding the topics of the last three.
            if (lotGroups.Count > 6)
            {
                lotSlices.Add(Tuple.Create("Autres lots", lotGroups.Skip(6).Sum(g => g.Count()), lotColors[6]));
            }
            AppendDonutChart(sb, "Sujets par lot", topics.Count, lotSlices);
            sb.AppendLine("</div>");
            // The column label is "Zone" when no grouping is active, matching the zone grouping
            // used for the summary table.
            var summaryDimensionLabel = groupingMode == LanrilorReportGrouping.None
                ? "Zone"
                : LanrilorReportGroupingService.DimensionLabel(summaryGroupMode);
            sb.Append("<h2>Répartition par ").Append(H(summaryDimensionLabel.ToLowerInvariant())).Append("</h2><table class='zoneSummary'><thead><tr><th>")
              .Append(H(summaryDimensionLabel))
              .AppendLine("</th><th>Total</th><th>Ouverts</th><th>Critiques</th><th>En retard</th></tr></thead><tbody>");
            // Each summary row recounts open, critical and overdue topics within its group with
            // the same rules as the KPI tiles.
            foreach (var group in summaryGroups)
            {
                sb.Append("<tr><td>").Append(H(group.Title)).Append("</td><td>").Append(group.Topics.Count)
                  .Append("</td><td>").Append(group.Topics.Count(t => IsOpen(t.Status))).Append("</td><td>")
                  .Append(group.Topics.Count(t => string.Equals(t.Priority, "Critical", StringComparison.OrdinalIgnoreCase))).Append("</td><td>")
                  .Append(group.Topics.Count(t => IsOpen(t.Status) && t.DueDate != null && ProjectDay(t.DueDate.Value) < ProjectDay(DateTime.UtcNow)))
                  .AppendLine("</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
            AppendFooter(sb, project, settings, options);
            sb.AppendLine("</section>");

            AppendReadableRegister(sb, project, settings, topics, options);
            AppendReadablePlanPages(sb, project, settings, topics, options);

            // One page per topic, walked group by group; when grouping is active, the group
            // heading is repeated at the top of each of its topics' pages.
            foreach (var group in groups)
            {
                foreach (var topic in group.Topics)
                {
                    sb.Append("<section class='page issuePage' data-report-anchor='")
                        .Append(TopicAnchor(topic)).Append("'>");
                    AppendHeader(sb, project, settings, "Fiches de coordination", options);
                    AppendEnterpriseNotice(sb, options);
                    sb.Append("<div data-report-flow>");
                    if (groupingMode != LanrilorReportGrouping.None)
                    {
                        sb.Append("<div class='reportGroupHeading' data-report-keep-together>")
                            .Append(H(group.Title))
                            .Append("<small>")
                            .Append(group.Topics.Count)
                            .Append(" sujet(s) dans ce groupe</small></div>");
                    }
                    AppendReadableIssue(sb, topic, options);
                    sb.Append("</div>");
                    AppendFooter(sb, project, settings, options);
                    sb.AppendLine("</section>");
                }
            }

            // The lightbox closes on a click on the backdrop or on the close button, and on the
            // Escape key through the listener below; stopPropagation keeps the button click from
            // also reaching the backdrop handler.
            sb.AppendLine("<div id='lightbox' class='lightbox' onclick='closeSnapshot(event)'><button class='lightboxClose' type='button' aria-label='Fermer' onclick='closeSnapshot(event)'>&times;</button><img id='lightboxImage' alt='Vue BCF agrandie'/></div>");
            sb.AppendLine("<script>function openSnapshot(src){var box=document.getElementById('lightbox');document.getElementById('lightboxImage').src=src;box.classList.add('open');}function closeSnapshot(e){if(e)e.stopPropagation();document.getElementById('lightbox').classList.remove('open');}document.addEventListener('keydown',function(e){if(e.key==='Escape')closeSnapshot(e);});</script>");
            // The layout script is appended after every section so the whole document already
            // exists when it runs.
            sb.Append("<script>").Append(LanrilorReportLayout.Script).Append("</script>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Draws a donut as SVG circles with pathLength 100, so dash lengths read directly as
        /// percentages of the total. Each slice's dash is its percentage followed by the remainder,
        /// offset by minus the sum of earlier slices, and rotated by -90 degrees to start at the
        /// top. Example: total 10 with slices 4, 2 and 4 gives dash arrays "40 60", "20 80", "40
        /// 60" with offsets 0, -40 and -60.
        /// </summary>
        private static void AppendDonutChart(StringBuilder sb, string title, int total, IEnumerable<Tuple<string, int, string>> slices)
        {
            // Null slices and slices with a count of zero or less are dropped, so they draw
            // nothing and get no legend row.
            var items = (slices ?? Enumerable.Empty<Tuple<string, int, string>>()).Where(slice => slice != null && slice.Item2 > 0).ToList();
            sb.Append("<article class='chartCard'><div class='chartTitle'>").Append(H(title)).Append("</div><div class='chartBody'>");
            sb.Append("<svg class='donut' viewBox='0 0 120 120' role='img' aria-label='").Append(H(title)).Append("'>");
            sb.Append("<circle class='donutTrack' cx='60' cy='60' r='44' pathLength='100'/>");
            double offset = 0;
            foreach (var slice in items)
            {
                // A total of zero or less gives 0% for every slice; numbers use the invariant
                // culture so SVG always receives dot decimals.
                var percent = total <= 0 ? 0 : slice.Item2 * 100.0 / total;
                sb.Append("<circle class='donutSegment' cx='60' cy='60' r='44' pathLength='100' transform='rotate(-90 60 60)' stroke='")
                  .Append(H(slice.Item3)).Append("' stroke-dasharray='")
                  .Append(percent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" ")
                  .Append((100 - percent).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append("' stroke-dashoffset='")
                  .Append((-offset).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append("'/>");
                offset += percent;
            }
            // The centre shows the total passed in, not the sum of the drawn slices.
            sb.Append("<text class='donutValue' x='60' y='58'>").Append(total).Append("</text><text class='donutLabel' x='60' y='73'>SUJETS</text></svg>");
            sb.Append("<div class='chartLegend'>");
            if (items.Count == 0)
            {
                sb.Append("<div class='legendRow'><span class='legendDot' style='background:#dbe5e7'></span><span>Aucune donnée</span><b>0</b></div>");
            }
            foreach (var slice in items)
            {
                sb.Append("<div class='legendRow'><span class='legendDot' style='background:").Append(H(slice.Item3)).Append("'></span><span>")
                  .Append(H(slice.Item1)).Append("</span><b>").Append(slice.Item2).Append("</b></div>");
            }
            sb.Append("</div></div></article>");
        }

        /// <summary>
        /// Writes the cover page: project picture or placeholder, logo or text brand, project and
        /// meeting details, the edition line, the scope and grouping lines, the extract notice, the
        /// description and the table of models. Missing images fall back to text.
        /// </summary>
        private void AppendCover(
            StringBuilder sb,
            BcfProjectStore project,
            LanrilorReportSettings settings,
            IList<LanrilorModelReference> models,
            LanrilorReportOptions options)
        {
            // Images that cannot be resolved come back as empty strings, which select the
            // "noImage" hero class and the placeholder text.
            var imageUrl = RemoteDataUrl(project.ProjectImageUrl);
            var report = BrandDataUrl("lanrilor-report-cover-logo.png");
            var lanrilor = BrandDataUrl("t-logo.png");
            var rythme = BrandDataUrl("rythme.png");
            var heroClass = string.IsNullOrWhiteSpace(imageUrl) ? "coverHero noImage" : "coverHero";
            sb.Append("<section class='page cover'><div class='")
              .Append(heroClass).Append("'>");
            if (!string.IsNullOrWhiteSpace(imageUrl))
            {
                sb.Append("<img class='coverHeroImage' src='").Append(H(imageUrl)).Append("' alt='Image du projet'/>");
            }
            else
            {
                sb.Append("<div class='coverPlaceholder'>Image du projet METRONOME indisponible</div>");
            }
            sb.Append("</div><div class='coverBody'>");
            if (!string.IsNullOrWhiteSpace(report))
            {
                sb.Append("<img class='brandLogo' src='").Append(report).Append("' alt='LANRILOR'/>");
            }
            else
            {
                sb.Append("<div class='brand'>LANRILOR</div><div class='brandLine'></div>");
            }
            sb.Append("<div class='coverKicker'>ATELIER LANRILOR</div><div class='coverProject'>")
              .Append(H(project.ProjectName)).Append("</div>");
            // The meeting date is formatted with the invariant culture so it always prints with
            // slashes.
            sb.Append("<div class='coverTitle'>").Append(H(settings.ReportTitle)).Append("</div><div class='coverMeta'>Indice ")
              .Append(H(settings.MeetingNumber)).Append(" du <strong>")
              .Append(settings.MeetingDate.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)).AppendLine("</strong></div>");
            // The edition line depends on the extract flag and stamps the current local time of
            // generation.
            sb.Append("<div class='editionMeta'>")
              .Append(options?.IsEnterpriseExtract == true
                  ? "Extrait édité depuis le plug-in"
                  : "Rapport édité par les équipes LANRILOR")
              .Append(" · ")
              .Append(H(settings.PreparedBy))
              .Append(" · édition du ")
              .Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm"))
              .Append("</div>");
            if (!string.IsNullOrWhiteSpace(options?.ScopeDescription))
            {
                sb.Append("<div class='editionMeta'>Périmètre retenu : ")
                  .Append(H(options.ScopeDescription))
                  .Append("</div>");
            }
            sb.Append("<div class='editionMeta'>Classement : ")
              .Append(H(LanrilorReportGroupingService.ChoiceLabel(options?.GroupingMode ?? LanrilorReportGrouping.None)))
              .Append("</div>");
            AppendEnterpriseNotice(sb, options);
            if (!string.IsNullOrWhiteSpace(project.ProjectDescription))
            {
                sb.Append("<div class='coverDescription'>").Append(NL(project.ProjectDescription)).AppendLine("</div>");
            }
            models = models ?? new List<LanrilorModelReference>();
            sb.Append("<div class='modelTitle'>Maquettes utilisées — ").Append(models.Count).AppendLine(" modèle(s) fédéré(s)</div>");
            // The model table is contenteditable, so its cells can be corrected in the browser
            // before printing; the title attribute tells the user so.
            sb.AppendLine("<table class='modelTable' contenteditable='true' title='Cliquez dans une cellule pour corriger le contenu avant impression'><thead><tr><th>Maquette</th><th>Format</th><th>Mise à jour</th></tr></thead><tbody>");
            if (models.Count == 0)
            {
                sb.AppendLine("<tr><td colspan='3'>Aucune maquette fédérée détectée dans le document Navisworks.</td></tr>");
            }
            foreach (var model in models)
            {
                // The shown model name falls back to the file name without extension of the native
                // file, then of the source file. Example: a source file "STR_N2.ifc" with no name
                // gives "STR_N2".
                sb.Append("<tr><td><b>").Append(H(First(model.Name, Path.GetFileNameWithoutExtension(First(model.NativeFile, model.SourceFile)))))
                  .Append("</b></td><td>").Append(H(model.Format)).Append("</td><td>")
                  .Append(H(string.IsNullOrWhiteSpace(model.LastModified) ? "—" : model.LastModified)).AppendLine("</td></tr>");
            }
            sb.AppendLine("</tbody></table>");
            sb.Append("</div><div class='legal'><span>");
            if (!string.IsNullOrWhiteSpace(lanrilor))
            {
                sb.Append("<img src='").Append(lanrilor).Append("' alt=''/>");
            }
            sb.Append("</span><span class='center'><b>LANRILOR</b><br/>1, rue de l'Exemple, 75000 Paris<br/>RCS Exemple n° 000 000 000 — APE 7112 B</span><span class='right'>");
            if (!string.IsNullOrWhiteSpace(rythme))
            {
                sb.Append("<img src='").Append(rythme).Append("' alt='Rythme LANRILOR'/>");
            }
            else
            {
                sb.Append("Préparé par ").Append(H(settings.PreparedBy));
            }
            sb.AppendLine("</span></div></section>");
        }

        /// <summary>
        /// A model is kept when at least one of its five descriptive fields is not blank; null
        /// models are dropped.
        /// </summary>
        private static bool ModelHasContent(LanrilorModelReference model)
        {
            return model != null && (!string.IsNullOrWhiteSpace(model.Name)
                || !string.IsNullOrWhiteSpace(model.Format)
                || !string.IsNullOrWhiteSpace(model.LastModified)
                || !string.IsNullOrWhiteSpace(model.NativeFile)
                || !string.IsNullOrWhiteSpace(model.SourceFile));
        }

        /// <summary>
        /// Writes the header shared by every page except the cover. For an extract, an extract
        /// label replaces the meeting index; the meeting date follows either way.
        /// </summary>
        private static void AppendHeader(
            StringBuilder sb,
            BcfProjectStore project,
            LanrilorReportSettings settings,
            string title,
            LanrilorReportOptions options)
        {
            sb.Append("<header class='head'><div class='title'>LANRILOR <span class='accent'>— ")
              .Append(H(title)).Append("</span></div><div class='meta'>")
              .Append(H(project.ProjectName)).Append("<br/>");
            if (options?.IsEnterpriseExtract == true)
            {
                sb.Append("Extrait entreprise — ");
            }
            else
            {
                sb.Append("Indice ").Append(H(settings.MeetingNumber)).Append(" — ");
            }
            // Without a culture argument, "/" in this format is replaced by the current culture's
            // date separator.
            sb.Append(settings.MeetingDate.ToString("dd/MM/yyyy")).AppendLine("</div></header>");
        }

        /// <summary>
        /// Reads a brand image from the "Assets" folder beside the assembly. Path.GetFileName
        /// strips any folders from the requested name, and a missing file or any exception gives an
        /// empty string so the cover uses its text fallbacks.
        /// </summary>
        private static string BrandDataUrl(string name)
        {
            try
            {
                var assets = Path.Combine(Path.GetDirectoryName(typeof(LanrilorReportService).Assembly.Location) ?? string.Empty, "Assets");
                var path = Path.Combine(assets, Path.GetFileName(name));
                return File.Exists(path) ? FileDataUrl(path, null) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns the project image setting into a data URL, testing in order: blank gives empty, an
        /// existing image data URL passes through, an existing local file is inlined, an absolute
        /// URI is downloaded, and anything else gives empty.
        /// </summary>
        private static string RemoteDataUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)) return value;
            if (File.Exists(value)) return FileDataUrl(value, null);
            if (!Uri.IsWellFormedUriString(value, UriKind.Absolute)) return string.Empty;
            try
            {
                var request = WebRequest.Create(value);
                // TLS 1.2 is added to the process-wide protocol set, so the change also applies to
                // other requests made later in the same process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                request.Timeout = 30000;
                using (var response = request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var memory = new MemoryStream())
                {
                    // The whole body is read into memory before the size check; an empty body or
                    // one over 12 MiB is discarded.
                    stream.CopyTo(memory);
                    if (memory.Length == 0 || memory.Length > 12 * 1024 * 1024) return string.Empty;
                    // Parameters after ";" in the response's content type are dropped, and a
                    // missing content type is reported as JPEG.
                    return "data:" + (string.IsNullOrWhiteSpace(response.ContentType) ? "image/jpeg" : response.ContentType.Split(';')[0]) + ";base64," + Convert.ToBase64String(memory.ToArray());
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Inlines a file as a data URL, taking the MIME type from the extension when none is
        /// given: .png, .webp and .gif map to their types and anything else is labelled JPEG. Both
        /// callers here pass null.
        /// </summary>
        private static string FileDataUrl(string path, string contentType)
        {
            var extension = Path.GetExtension(path).ToLowerInvariant();
            var type = !string.IsNullOrWhiteSpace(contentType) ? contentType :
                extension == ".png" ? "image/png" :
                extension == ".webp" ? "image/webp" :
                extension == ".gif" ? "image/gif" : "image/jpeg";
            return "data:" + type + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Loads the topic's snapshots from the assets folder, primary viewpoint first, then the
        /// additional ones. Files are looked up by file name only, and viewpoints without a file or
        /// whose file is absent are skipped.
        /// </summary>
        private List<SnapshotImage> SnapshotDataUrls(BcfTopic topic)
        {
            var images = new List<SnapshotImage>();
            var views = new List<BcfViewpoint>();
            if (topic?.Viewpoint != null)
            {
                views.Add(topic.Viewpoint);
            }
            views.AddRange(topic?.AdditionalViewpoints ?? new List<BcfViewpoint>());
            for (var index = 0; index < views.Count; index++)
            {
                var viewpoint = views[index];
                if (string.IsNullOrWhiteSpace(viewpoint?.SnapshotFile))
                {
                    continue;
                }
                var path = Path.Combine(_assetsPath, Path.GetFileName(viewpoint.SnapshotFile));
                if (File.Exists(path))
                {
                    // The default caption uses the position in the combined list: with a primary
                    // viewpoint, the first additional one becomes "Vue secondaire 1", but without
                    // one it becomes "Vue principale". Every snapshot is labelled PNG, whatever
                    // its file holds.
                    images.Add(new SnapshotImage
                    {
                        Name = string.IsNullOrWhiteSpace(viewpoint.DisplayName)
                            ? (index == 0 ? "Vue principale" : "Vue secondaire " + index)
                            : viewpoint.DisplayName,
                        DataUrl = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(path))
                    });
                }
            }
            return images;
        }

        /// <summary>
        /// Builds the CSV register: one semicolon-separated line per topic, every field quoted. An
        /// extract first gets three lines of warning, audience and scope before the column header.
        /// </summary>
        private static string BuildCsv(IEnumerable<BcfTopic> topics, LanrilorReportOptions options)
        {
            var sb = new StringBuilder();
            if (options?.IsEnterpriseExtract == true)
            {
                sb.AppendLine("AVERTISSEMENT;Extrait BCF entreprise non contractuel - ne remplace pas le compte rendu officiel LANRILOR");
                sb.Append("DESTINATAIRE;").AppendLine(Csv(options.Audience));
                sb.Append("PERIMETRE;").AppendLine(Csv(options.ScopeDescription));
            }
            sb.AppendLine("Numero;Guid;Zone;Lot;Entreprise;Type;Titre;Statut;Priorite;Attribué à;Créé par;Créé le;Modifié par;Modifié le;Échéance;Solution proposée;Décision validée;Description;Source;Reference source;Dernier commentaire par;Dernier commentaire");
            foreach (var topic in topics)
            {
                // The last comment is the latest-dated one that is neither null nor deleted; ties
                // keep the first in stored order.
                var lastComment = (topic.Comments ?? new List<BcfComment>())
                    .Where(c => c != null && !c.IsDeleted)
                    .OrderByDescending(c => c.Date)
                    .FirstOrDefault();
                // The title column holds the raw topic title, not the display title used in the
                // HTML; creation and modification times use the machine's local zone, while the
                // due date uses the project day.
                sb.AppendLine(string.Join(";", new[] {
                    Csv(topic.Index.ToString("000")), Csv(topic.Guid), Csv(topic.Zone), Csv(topic.Lot), Csv(topic.Company), Csv(TypeLabel(topic.TopicType)), Csv(topic.Title),
                    Csv(StatusLabel(topic.Status)), Csv(PriorityLabel(topic.Priority)), Csv(topic.AssignedTo), Csv(topic.CreationAuthor),
                    Csv(topic.CreationDate.ToLocalTime().ToString("dd/MM/yyyy HH:mm")), Csv(topic.ModifiedAuthor),
                    Csv(topic.ModifiedDate.ToLocalTime().ToString("dd/MM/yyyy HH:mm")),
                    Csv(topic.DueDate == null ? string.Empty : ProjectDay(topic.DueDate.Value).ToString("dd/MM/yyyy")),
                    Csv(topic.ProposedSolution), Csv(topic.Decision), Csv(topic.Description), Csv(topic.SourceKind), Csv(topic.SourceReference),
                    Csv(lastComment == null ? string.Empty : lastComment.Author), Csv(lastComment == null ? string.Empty : lastComment.Text)
                }));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the footer shared by every page except the cover. An extract adds a
        /// non-contractual mark and drops the meeting index; each call reads the clock again for
        /// the generation time.
        /// </summary>
        private static void AppendFooter(
            StringBuilder sb,
            BcfProjectStore project,
            LanrilorReportSettings settings,
            LanrilorReportOptions options)
        {
            sb.Append("<footer class='footer'><span>LANRILOR — ").Append(H(project.ProjectName));
            if (options?.IsEnterpriseExtract == true)
            {
                sb.Append(" — EXTRAIT NON CONTRACTUEL");
            }
            sb.Append("</span><span>");
            if (options?.IsEnterpriseExtract != true)
            {
                sb.Append("Indice ").Append(H(settings.MeetingNumber)).Append(" — ");
            }
            sb.Append("généré le ").Append(DateTime.Now.ToString("dd/MM/yyyy HH:mm"))
                .AppendLine("</span></footer>");
        }

        /// <summary>
        /// Writes the non-contractual notice only for extracts; the audience and scope line is
        /// added when either is non-blank, a blank one printing as empty.
        /// </summary>
        private static void AppendEnterpriseNotice(StringBuilder sb, LanrilorReportOptions options)
        {
            if (options?.IsEnterpriseExtract != true)
            {
                return;
            }
            sb.Append("<aside class='enterpriseNotice'><strong>Extrait BCF entreprise — document non contractuel</strong>")
                .Append("Ce document restitue uniquement les sujets BCF autorisés et ne remplace pas le compte rendu officiel publié par LANRILOR.");
            if (!string.IsNullOrWhiteSpace(options.Audience) || !string.IsNullOrWhiteSpace(options.ScopeDescription))
            {
                sb.Append("<div class='enterpriseScope'>Destinataire : ")
                    .Append(H(options.Audience))
                    .Append(" · Périmètre : ")
                    .Append(H(options.ScopeDescription))
                    .Append("</div>");
            }
            sb.Append("</aside>");
        }

        /// <summary>
        /// Writes one labelled fact; a blank value shows an em dash.
        /// </summary>
        private static void Fact(StringBuilder sb, string label, string value)
        {
            sb.Append("<div class='fact'><b>").Append(H(label)).Append("</b><span>")
              .Append(H(string.IsNullOrWhiteSpace(value) ? "—" : value)).Append("</span></div>");
        }

        /// <summary>
        /// Writes a labelled block whose text is encoded with its line breaks turned into br tags,
        /// with css appended to the "block" class.
        /// </summary>
        private static void TextBlock(StringBuilder sb, string label, string value, string css)
        {
            sb.Append("<div class='block ").Append(css).Append("'><b>").Append(H(label)).Append("</b>").Append(NL(value)).Append("</div>");
        }

        /// <summary>
        /// The CSS class is lower-cased and encoded, so a null value gives a bare "badge" class.
        /// </summary>
        private static void Badge(StringBuilder sb, string label, string css)
        {
            sb.Append("<span class='badge ").Append(H((css ?? string.Empty).ToLowerInvariant())).Append("'>").Append(H(label)).Append("</span>");
        }

        /// <summary>
        /// Encodes for HTML, quotes and apostrophes included, which matters because attributes in
        /// this document are delimited with single quotes; null becomes an empty string.
        /// </summary>
        private static string H(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        private static string NL(string value, string fallback = "")
        {
            // Encodes first and then inserts line breaks, so the added br tags are not themselves
            // escaped; Windows and Unix line endings both convert, and a blank value is replaced
            // by the fallback.
            return H(string.IsNullOrWhiteSpace(value) ? fallback : value).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
        }

        private static string Csv(string value)
        {
            // Quotes every field and doubles inner quotes, so a "b" becomes "a ""b""", and
            // replaces CR and LF with spaces so each topic stays on one line.
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        private static string First(params string[] values)
        {
            // Returns the first argument that is not null or whitespace, or an empty string when
            // none qualifies.
            return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
        }

        private static string JoinNonEmpty(string separator, params string[] values)
        {
            // Joins only the values that are not null or whitespace, so blanks leave no doubled
            // separators.
            return string.Join(separator, values.Where(v => !string.IsNullOrWhiteSpace(v)));
        }

        private static bool IsOpen(string status)
        {
            // Only Resolved and Closed, compared case-insensitively, count as finished; everything
            // else, including null, is open.
            return !string.Equals(status, "Resolved", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(status, "Closed", StringComparison.OrdinalIgnoreCase);
        }

        private static int PriorityRank(string priority)
        {
            // Ranks Critical, High and Normal as 0 to 2; any other value, Low and null included,
            // ranks 3.
            if (string.Equals(priority, "Critical", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(priority, "High", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(priority, "Normal", StringComparison.OrdinalIgnoreCase)) return 2;
            return 3;
        }

        private static string StatusLabel(string value)
        {
            // Translates the four known statuses case-insensitively; unknown values pass through
            // unchanged and null becomes empty.
            if (string.Equals(value, "Active", StringComparison.OrdinalIgnoreCase)) return "Ouvert";
            if (string.Equals(value, "InProgress", StringComparison.OrdinalIgnoreCase)) return "En cours";
            if (string.Equals(value, "Resolved", StringComparison.OrdinalIgnoreCase)) return "Résolu";
            if (string.Equals(value, "Closed", StringComparison.OrdinalIgnoreCase)) return "Fermé";
            return value ?? string.Empty;
        }

        private static string PriorityLabel(string value)
        {
            // Translates the four known priorities case-insensitively; unknown values pass through
            // unchanged and null becomes empty.
            if (string.Equals(value, "Critical", StringComparison.OrdinalIgnoreCase)) return "Critique";
            if (string.Equals(value, "High", StringComparison.OrdinalIgnoreCase)) return "Haute";
            if (string.Equals(value, "Normal", StringComparison.OrdinalIgnoreCase)) return "Normale";
            if (string.Equals(value, "Low", StringComparison.OrdinalIgnoreCase)) return "Basse";
            return value ?? string.Empty;
        }

        private static string TypeLabel(string value)
        {
            // Translates the four known topic types case-insensitively; unknown values pass
            // through unchanged and null becomes empty.
            if (string.Equals(value, "Clash", StringComparison.OrdinalIgnoreCase)) return "Collision";
            if (string.Equals(value, "Issue", StringComparison.OrdinalIgnoreCase)) return "Problème";
            if (string.Equals(value, "Request", StringComparison.OrdinalIgnoreCase)) return "Demande";
            if (string.Equals(value, "Information", StringComparison.OrdinalIgnoreCase)) return "Information";
            return value ?? string.Empty;
        }

        /// <summary>
        /// Pairs a snapshot's caption with its inlined image, as built by SnapshotDataUrls and read
        /// by AppendReportSnapshot.
        /// </summary>
        private sealed class SnapshotImage
        {
            public string Name { get; set; }
            public string DataUrl { get; set; }
        }
    }
}
