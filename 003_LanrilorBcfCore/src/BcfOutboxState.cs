/*
 * Names the seven states a BCF outbox can report.
 */
namespace Lanrilor.Bcf.Core
{
    public enum BcfOutboxState
    {
        Disabled,
        Idle,
        Queued,
        Publishing,
        Skipped,
        Ready,
        Failed
    }
}
