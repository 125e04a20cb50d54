/*
 * Holds one point picked on a plan: its X, Y and Z coordinates, the Navisworks ModelItem that was
 * hit, and text details of that element and its source model. Every string property starts empty
 * rather than null.
 */
using Autodesk.Navisworks.Api;

namespace Lanrilor.Bcf.Navisworks
{
    internal sealed class PlanPointSelection
    {
        internal double X { get; set; }
        internal double Y { get; set; }
        internal double Z { get; set; }
        /// <summary>
        /// PickedItem has no initializer, so it stays null until it is set.
        /// </summary>
        internal ModelItem PickedItem { get; set; }
        internal string SourceModel { get; set; } = string.Empty;
        internal string SourceFile { get; set; } = string.Empty;
        internal string SourceGuid { get; set; } = string.Empty;
        internal string ElementIfcGuid { get; set; } = string.Empty;
        internal string ElementUniqueId { get; set; } = string.Empty;
        internal string ElementId { get; set; } = string.Empty;
        internal string ElementCategory { get; set; } = string.Empty;
        internal string ElementName { get; set; } = string.Empty;
        internal string ElementPath { get; set; } = string.Empty;
    }
}
