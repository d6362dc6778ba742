namespace AgentModel.Contract;

/// <summary>
/// An agent that also queues a message without waiting; Post returns false once it has stopped.
/// </summary>
public interface ISyncAgent : IAgent
{
    bool Post(object message);
}
