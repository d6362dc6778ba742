namespace AgentModel.Contract;

/// <summary>
/// Typed counterpart of ISyncAgent.
/// </summary>
public interface ISyncAgent<TMessage> : IAgent<TMessage>
{
    bool Post(TMessage message);
}
