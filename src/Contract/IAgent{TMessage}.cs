namespace AgentModel.Contract;

/// <summary>
/// An agent that takes messages of one type through its mailbox.
/// </summary>
public interface IAgent<TMessage>
{
    string Name { get; }

    Task Send(TMessage message);

    StopWaiting Stop();
}
