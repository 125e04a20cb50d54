/*
 * The states a plan's location can be in.
 */
using System.Windows.Forms;
using Lanrilor.Bcf.Core;

namespace Lanrilor.Bcf.Navisworks
{
    internal enum PlanLocationState
    {
        Located,
        Missing,
        ToFinalize,
        Review
    }
}
