namespace AgentModel.Contract;

/// <summary>
/// Logs an exception that could not be handed to the error callback.
/// </summary>
public sealed class LogError : LogMessage
{
    public Exception Exception { get; }

    public LogError(Exception exception) : base(exception.Message)
    {
        Exception = exception;
    }
}
