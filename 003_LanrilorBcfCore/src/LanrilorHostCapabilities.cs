/*
 * Turns a project access record into the set of topic actions a host may offer. Every capability
 * defaults to false and can be set only inside this assembly, so callers obtain them through
 * LanrilorAccessPolicy.For.
 */
using System;

namespace Lanrilor.Bcf.Core
{
    public sealed class LanrilorHostCapabilities
    {
        public bool CanCreateTopic { get; internal set; }
        public bool CanEditTopic { get; internal set; }
        public bool CanComment { get; internal set; }
        public bool CanAddViewOrCapture { get; internal set; }
        public bool CanProposeClosure { get; internal set; }
        public bool CanCloseTopic { get; internal set; }
        public bool CanValidateTopic { get; internal set; }
        public bool CanDeleteTopic { get; internal set; }
    }

    public static class LanrilorAccessPolicy
    {
        public static LanrilorHostCapabilities For(PortalProjectAccess access)
        {
            if (access == null)
            {
                // A null access record grants nothing.
                return new LanrilorHostCapabilities();
            }
            // The company_contributor role, matched ignoring case, keeps the comment, view and
            // closure-proposal rights but loses create, edit, close, validate and delete. Closing
            // needs either validate or edit rights. For example, edit rights alone under another
            // role give create, edit and close, but not validate.
            bool manager = string.Equals(access.Role, "company_contributor",
                StringComparison.OrdinalIgnoreCase);
            return new LanrilorHostCapabilities
            {
                CanCreateTopic = access.CanEditTopics && !manager,
                CanEditTopic = access.CanEditTopics && !manager,
                CanComment = access.CanCommentTopics,
                CanAddViewOrCapture = access.CanCommentTopics,
                CanProposeClosure = access.CanCommentTopics,
                CanCloseTopic = (access.CanValidateTopics || access.CanEditTopics) && !manager,
                CanValidateTopic = access.CanValidateTopics && !manager,
                CanDeleteTopic = access.CanDeleteTopics && !manager
            };
        }
    }
}
