/*
 * Satisfied when the queue count has reached the limit and is also overloaded; for example, limit
 * 5, count 8 and threshold 6 give true.
 */
namespace AgentModel;

internal sealed class MailboxWorkloadSpecification : ISpecification<MailboxWorkload>
{
    private readonly int _inputQueueCountLimit;
    internal MailboxWorkloadSpecification(int inputQueueCountLimit) => _inputQueueCountLimit = inputQueueCountLimit;

    public bool IsSatisfied(MailboxWorkload workload) => workload.CurrentInputQueueCount >= _inputQueueCountLimit && workload.IsOverloaded;
}
