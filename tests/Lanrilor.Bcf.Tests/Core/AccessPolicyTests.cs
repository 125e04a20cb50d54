/*
 * Checks that LanrilorAccessPolicy.For turns a portal role and its four topic grants into eight
 * topic rights, and that no project access at all gives neither commenting, topic creation nor
 * view capture.
 */
using System.Linq;
using Lanrilor.Bcf.Core;
using Xunit;

namespace Lanrilor.Bcf.Tests.Core
{
    public class AccessPolicyTests
    {
        // Expected rights, in order: create, edit, comment, add view, propose closure, close, validate, delete.
        [Theory]
        [InlineData("project_manager", true, true, true, true, "11111111")]
        [InlineData("Company_Contributor", true, true, true, true, "00111000")]
        [InlineData("reviewer", true, false, false, false, "11000100")]
        [InlineData("reviewer", false, true, true, false, "00111110")]
        public void RightsFollowRoleAndPortalGrants(string role, bool edit, bool comment, bool validate, bool delete, string expected)
        {
            var rights = LanrilorAccessPolicy.For(new PortalProjectAccess { Role = role, CanEditTopics = edit, CanCommentTopics = comment, CanValidateTopics = validate, CanDeleteTopics = delete });

            // Each right becomes one character in the order of the comment above, so one string
            // compare shows which right differs; for the first reviewer row, 11000100 means
            // create, edit and close only.
            Assert.Equal(expected, string.Concat(new[] { rights.CanCreateTopic, rights.CanEditTopic, rights.CanComment, rights.CanAddViewOrCapture,
                rights.CanProposeClosure, rights.CanCloseTopic, rights.CanValidateTopic, rights.CanDeleteTopic }.Select(value => value ? "1" : "0")));
        }

        [Fact]
        public void NoProjectGrantsNothing()
        {
            var rights = LanrilorAccessPolicy.For(null);
            Assert.False(rights.CanComment || rights.CanCreateTopic || rights.CanAddViewOrCapture);
        }
    }
}
