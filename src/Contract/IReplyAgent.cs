namespace AgentModel.Contract;

/// <summary>
/// An agent that also answers a message with a result (the "ask" pattern).
/// </summary>
public interface IReplyAgent : IAgent
{
    Task<TResult> Ask<TResult>(object message);
}
