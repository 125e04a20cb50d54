/*
 * The signed-in portal account and the projects it may open, with the rights the portal grants
 * on each. Returned by PortalAuthService; the token travels as a bearer header on every call.
 */
using System;
using System.Collections.Generic;

namespace Lanrilor.Bcf.Core
{
    public sealed class PortalIdentity
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Token { get; set; } = string.Empty;
        public DateTime ExpiresAtUtc { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<PortalProjectAccess> Projects { get; set; } = new List<PortalProjectAccess>();
    }

    public sealed class PortalProjectAccess
    {
        public string Id { get; set; } = string.Empty;
        public string MetronomeId { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Company { get; set; } = string.Empty;
        /// <summary>
        /// For example "project_manager" or "company_contributor".
        /// </summary>
        public string Role { get; set; } = string.Empty;
        public string[] Lots { get; set; } = new string[0];
        public bool CanEditTopics { get; set; }
        public bool CanCommentTopics { get; set; }
        public bool CanValidateTopics { get; set; }
        public bool CanDeleteTopics { get; set; }
        public bool CanEditReports { get; set; }
        public bool CanPublishReports { get; set; }

        public override string ToString()
        {
            return string.IsNullOrWhiteSpace(DisplayName) ? Name : DisplayName;
        }
    }
}
