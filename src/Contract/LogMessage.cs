namespace AgentModel.Contract;

/// <summary>
/// A line for the log agent; the format overload puts the agent name at {0} and the count at {1}.
/// </summary>
public class LogMessage
{
    public string Text { get; }

    public LogMessage(string text)
    {
        Text = text;
    }

    public LogMessage(string format, string agentName, int count)
        : this(string.Format(format, agentName, count))
    {
    }
}
