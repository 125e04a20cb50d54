/*
 * Turns coordination topics, viewpoints and comments into display rows for the manager control,
 * and maps French topic type labels onto English type names. TopicRow wraps a BcfTopic and
 * recomputes its number, metadata, plan progress and follow-up text on every property read, using
 * BcfTopicFacts and LanrilorTopicContext. ViewpointRow and CommentRow build their labels once, in the
 * constructor. Static brushes form a shared colour palette that the nested rows read directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Desktop
{
    public sealed partial class LanrilorBcfManagerControl : UserControl, IDisposable
    {
        private static string TypeValue(string value)
        {
            // Any value without a case is returned unchanged, so "Information" and unmapped labels
            // pass through as they are, and a null value reaches default and returns null.
            switch (value)
            {
                case "Collision":
                    return "Clash";

                case "Problème":
                    return "Issue";

                case "Demande":
                    return "Request";

                case "Information":
                    return "Information";

                default:
                    return value;
            }
        }

        private void ThrowIfDisposed()
        {
            // Members that must not run after disposal call this first; the exception carries the
            // control's type name.
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(LanrilorBcfManagerControl));
            }
        }
        #region Lanrilor visual style

        /// <summary>
        /// These static fields are shared by every control instance and by the nested row classes,
        /// which can read them without an instance.
        /// </summary>
        private static readonly SolidColorBrush LanrilorGreen = Brush(13, 73, 77);
        private static readonly SolidColorBrush LanrilorOrange = Brush(243, 158, 10);
        private static readonly SolidColorBrush LanrilorInk = Brush(39, 38, 51);
        private static readonly SolidColorBrush LanrilorMuted = Brush(91, 101, 103);
        private static readonly SolidColorBrush LanrilorLine = Brush(220, 224, 222);
        private static readonly SolidColorBrush LanrilorCanvas = Brush(247, 246, 242);
        private static readonly SolidColorBrush LanrilorField = Brush(247, 249, 249);
        private static readonly SolidColorBrush LanrilorError = Brush(176, 48, 48);

        #endregion

        #region View models

        private enum AdaptivePane
        {
            Subjects,
            Form,
            Media
        }

        private enum SyncVisualState
        {
            Waiting,
            Working,
            Ready,
            Error
        }

        private sealed class TopicRow
        {
            public TopicRow(BcfTopic topic, bool unread = false)
            {
                Topic = topic;
                Unread = unread;
            }

            public bool Unread { get; }
            public BcfTopic Topic { get; }
            /// <summary>
            /// The index is padded to three digits, so index 7 in a 2D context gives "#007 ·
            /// 2D", and every other context kind gives " · 3D". An index above 999 prints all its
            /// digits.
            /// </summary>
            public string Number => "#" + Topic.Index.ToString("000") + (LanrilorTopicContext.Get(Topic) == LanrilorTopicContextKind.TwoDimensional ? " · 2D" : " · 3D");
            public string Title => Topic.Title;

            public string Meta
            {
                get
                {
                    // The parts appear in a fixed order: status, priority, zone, lot, then
                    // company.
                    return Join(" · ",
                        StatusLabel(Topic.Status),
                        PriorityLabel(Topic.Priority),
                        Topic.Zone,
                        Topic.Lot,
                        Topic.Company);
                }
            }

            public string Plan
            {
                get
                {
                    // Every progress value other than Missing and ToFinalize is shown as
                    // finalised.
                    switch (BcfTopicFacts.PlanProgress(Topic))
                    {
                        case BcfPlanProgress.Missing:
                            return "— Non repéré";

                        case BcfPlanProgress.ToFinalize:
                            return "● À finaliser";

                        default:
                            return "✓ Finalisé";
                    }
                }
            }

            public Brush PlanBrush
            {
                get
                {
                    // This mirrors the switch in Plan so that text and colour match, and the two
                    // must change together. The green for the default case is built anew on each
                    // read, not taken from a static field.
                    switch (BcfTopicFacts.PlanProgress(Topic))
                    {
                        case BcfPlanProgress.Missing:
                            return LanrilorMuted;

                        case BcfPlanProgress.ToFinalize:
                            return LanrilorOrange;

                        default:
                            return Brush(33, 111, 72);
                    }
                }
            }

            public string FollowUp
            {
                get
                {
                    // For an unread topic the flag takes its own first line, then the date stamp,
                    // then the count of non-deleted comments when HasComments is true, all
                    // separated by newlines.
                    var unread = Unread ? "● NOUVEAU / NON LU\n" : string.Empty;
                    var stamp = BcfTopicFacts.WasUpdated(Topic)
                        ? "↻ " + Topic.ModifiedDate.ToLocalTime().ToString("dd/MM HH:mm")
                        : "Créé " + Topic.CreationDate.ToLocalTime().ToString("dd/MM");
                    return unread + stamp + (BcfTopicFacts.HasComments(Topic)
                        ? "\n💬 " + Topic.Comments.Count(comment => !comment.IsDeleted).ToString()
                        : string.Empty);
                }
            }
            public Brush FollowUpBrush => Unread ? LanrilorOrange : LanrilorMuted;
        }

        private sealed class ViewpointRow
        {
            public ViewpointRow(BcfViewpoint viewpoint, int index)
            {
                Viewpoint = viewpoint;
                // Index 0 is always the main view. A whitespace-only name counts as missing, so
                // index 2 without a name gives "Secondaire — Vue 2".
                Label = string.IsNullOrWhiteSpace(viewpoint.DisplayName)
                    ? (index == 0 ? "Principale — Vue principale" : "Secondaire — Vue " + index)
                    : (index == 0 ? "Principale — " : "Secondaire — ") + viewpoint.DisplayName;
            }

            public BcfViewpoint Viewpoint { get; }
            public string Label { get; }
        }

        private sealed class CommentRow
        {
            public CommentRow(BcfComment comment)
            {
                Comment = comment;
                // A null author falls back to "Intervenant", and the date is converted to local
                // time before formatting.
                AuthorLine = (comment.Author ?? "Intervenant") + " · " + comment.Date.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                if (comment.ModifiedDate.HasValue)
                {
                    AuthorLine += " · modifié " + comment.ModifiedDate.Value.ToLocalTime().ToString("dd/MM HH:mm");
                }

                Body = comment.Text ?? string.Empty;
                // A null attachment list is treated as empty, which leaves FilesLine empty and
                // Body unchanged. Files "a.pdf" and "b.jpg" give "PJ : a.pdf · PJ : b.jpg",
                // appended to Body after a newline.
                FilesLine = string.Join(" · ", (comment.Attachments ?? new List<BcfCommentAttachment>()).Select(file => "PJ : " + file.FileName));
                if (!string.IsNullOrWhiteSpace(FilesLine))
                {
                    Body += "\n" + FilesLine;
                }
            }

            public BcfComment Comment { get; }
            public string FilesLine { get; }
            public string AuthorLine { get; }
            public string Body { get; }
        }
        #endregion
    }
}
