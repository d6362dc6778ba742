/*
 * Snapshot of a mailbox queue length, overloaded only above the threshold: a count of 11 over 10
 * is overloaded, but 10 is not.
 */
namespace AgentModel;

internal readonly struct MailboxWorkload
{
    internal int CurrentInputQueueCount { get; }
    public bool IsOverloaded { get; }

    internal MailboxWorkload(int currentInputQueueCount, int inputQueueWorkloadMaxExceeding)
    {
        CurrentInputQueueCount = currentInputQueueCount;
        IsOverloaded = currentInputQueueCount > inputQueueWorkloadMaxExceeding;
    }
}
