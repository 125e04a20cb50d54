/*
 * Splits a document into export chunks, one per top-level item of its models. Each chunk holds a
 * one-item collection, an index in root order, and the item's display name or a numbered fallback
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class NavisworksFbxChunk
    {
        public int Index { get; set; }
        public string Label { get; set; }
        public ModelItemCollection Items { get; set; }
    }

    internal static class NavisworksFbxChunkPlanner
    {
        public static IList<NavisworksFbxChunk> Create(Document document)
        {
            if (document == null)
                throw new ArgumentNullException(nameof(document));
            // The roots are copied into a list so they can be counted and read by index. A
            // document with no roots gives an empty list, not null.
            List<ModelItem> roots = document.Models.RootItems.Cast<ModelItem>().ToList();
            if (roots.Count == 0)
                return new List<NavisworksFbxChunk>();
            var chunks = new List<NavisworksFbxChunk>();
            for (int index = 0; index < roots.Count; index++)
            {
                var collection = new ModelItemCollection();
                collection.Add(roots[index]);
                chunks.Add(new NavisworksFbxChunk
                {
                    Index = index,
                    Label = string.IsNullOrWhiteSpace(roots[index].DisplayName)
                        ? "Maquette liée " + (index + 1)
                        : roots[index].DisplayName,
                    Items = collection
                });
            }
            return chunks;
        }
    }
}
