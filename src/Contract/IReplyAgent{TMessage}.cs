namespace AgentModel.Contract;

/// <summary>
/// Typed counterpart of IReplyAgent.
/// </summary>
public interface IReplyAgent<TMessage> : IAgent<TMessage>
{
    Task<TResult> Ask<TResult>(TMessage message);
}
