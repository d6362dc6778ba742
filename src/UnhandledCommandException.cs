/*
 * Reports an unhandled command, formatting a resource text with the message first and the agent
 * name second.
 */
#nullable enable

namespace AgentModel
{
    public class UnhandledCommandException : UnhandledMessageException
    {
        public UnhandledCommandException(string agentName, object message)
            : base(string.Format(Properties.Resources.UnhandledMessage, message, agentName), message)
        {
        }
    }
}
