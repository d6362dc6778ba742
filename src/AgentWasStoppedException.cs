namespace AgentModel;

/// <summary>
/// Thrown when a message is sent to an agent that was stopped.
/// </summary>
public class AgentWasStoppedException : Exception
{
    public AgentWasStoppedException(string message) : base(message)
    {
    }
}
