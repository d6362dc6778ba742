/*
 * Reports an unhandled ask message, formatting a resource text with the message first and the
 * owner agent's name second.
 */
#nullable enable

namespace AgentModel
{
    public class UnhandledAskMessageException : UnhandledMessageException
    {
        public UnhandledAskMessageException(string ownerAgentName, object message)
            : base(string.Format(Properties.Resources.UnhandledAskMessage, message, ownerAgentName), message)
        {
        }
    }
}
