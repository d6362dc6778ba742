namespace AgentModel.Contract;

/// <summary>
/// Returned by Stop; CompletionTask ends when the agent has stopped.
/// </summary>
public sealed class StopWaiting
{
    public Task CompletionTask { get; }

    public StopWaiting(Task completionTask)
    {
        CompletionTask = completionTask;
    }
}
