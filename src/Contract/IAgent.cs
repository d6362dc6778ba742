namespace AgentModel.Contract;

/// <summary>
/// An agent that takes any message through its mailbox.
/// </summary>
public interface IAgent
{
    string Name { get; }

    Task Send(object message);

    StopWaiting Stop();
}
