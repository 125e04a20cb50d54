/*
 * Keeps topic indexes positive and unique, and keeps NextTopicIndex above every index in use.
 * Normalize keeps the first occurrence of each positive index and gives duplicates and
 * non-positive indexes the next free number. Allocate normalizes first, then returns the next
 * unused index and moves the counter past it. Reset discards the existing gaps and renumbers all
 * topics 1..n.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrilor.Bcf.Core
{
    public static class BcfTopicNumbering
    {
        public static void Normalize(BcfProjectStore store)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));

            if (store.Topics == null)
                store.Topics = new List<BcfTopic>();

            HashSet<int> used = new HashSet<int>();
            int next = Math.Max(1, store.NextTopicIndex);

            foreach (BcfTopic topic in store.Topics)
            {
                // A topic keeps its index only if it is positive and not seen earlier, so indexes
                // 3, 3, 0 with a counter of 1 become 3, 4, 5.
                if (topic.Index > 0 && used.Add(topic.Index))
                {
                    next = Math.Max(next, topic.Index + 1);
                    continue;
                }

                while (used.Contains(next))
                    next++;

                topic.Index = next;
                used.Add(next);
                next++;
            }

            store.NextTopicIndex = Math.Max(next, used.Count == 0 ? 1 : used.Max() + 1);
        }

        public static int Allocate(BcfProjectStore store)
        {
            Normalize(store);

            HashSet<int> used = new HashSet<int>(store.Topics.Select(topic => topic.Index));
            int next = Math.Max(1, store.NextTopicIndex);
            while (used.Contains(next))
                next++;

            store.NextTopicIndex = next + 1;
            return next;
        }

        public static void Reset(BcfProjectStore store)
        {
            if (store == null)
                throw new ArgumentNullException(nameof(store));

            if (store.Topics == null)
                store.Topics = new List<BcfTopic>();

            // Non-positive indexes sort last, and ties break by creation date and then
            // case-insensitive guid, so indexes 5, 0, 2 become 2, 3, 1.
            List<BcfTopic> ordered = store.Topics
                .OrderBy(topic => topic.Index <= 0 ? int.MaxValue : topic.Index)
                .ThenBy(topic => topic.CreationDate)
                .ThenBy(topic => topic.Guid, StringComparer.OrdinalIgnoreCase)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
                ordered[i].Index = i + 1;

            store.NextTopicIndex = ordered.Count + 1;
        }
    }
}
