/*
 * Classifies one topic by three checks. Plan progress is Missing with no plan location, ToFinalize
 * when the location has no element id, and Finalized otherwise. Comments count only when at least
 * one is non-deleted, and a topic counts as updated only if it was modified after creation. A null
 * topic always gets the negative answer.
 */
namespace Lanrilor.Bcf.Core
{
    public static class BcfTopicFacts
    {
        public static BcfPlanProgress PlanProgress(BcfTopic topic)
        {
            if (topic?.PlanLocation == null)
                return BcfPlanProgress.Missing;

            if (!HasPhysicalAnchor(topic.PlanLocation))
                return BcfPlanProgress.ToFinalize;

            return BcfPlanProgress.Finalized;
        }

        public static bool HasPhysicalAnchor(BcfPlanLocation location)
        {
            return location != null
                && (!string.IsNullOrWhiteSpace(location.ElementUniqueId)
                    || !string.IsNullOrWhiteSpace(location.ElementId)
                    || !string.IsNullOrWhiteSpace(location.ElementIfcGuid));
        }

        public static bool HasComments(BcfTopic topic)
        {
            return topic?.Comments != null
                && topic.Comments.Exists(comment => comment != null && !comment.IsDeleted);
        }

        public static bool WasUpdated(BcfTopic topic)
        {
            if (topic == null)
                return false;

            // The five-second margin means a topic modified 4 seconds after creation is not
            // updated, while one modified 6 seconds after is.
            return topic.ModifiedDate > topic.CreationDate.AddSeconds(5);
        }
    }
}
