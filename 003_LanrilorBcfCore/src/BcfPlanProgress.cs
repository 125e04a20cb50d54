/*
 * Names three progress states for a plan: missing, to finalize, finalized.
 */
namespace Lanrilor.Bcf.Core
{
    public enum BcfPlanProgress
    {
        Missing,
        ToFinalize,
        Finalized
    }
}
