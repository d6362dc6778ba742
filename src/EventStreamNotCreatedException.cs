/*
 * Exception whose message is a resource format string filled with the stream name.
 */
using AgentModel.Properties;

namespace AgentModel;

public class EventStreamNotCreatedException : Exception
{
    public EventStreamNotCreatedException(string streamName) : base(string.Format(Resources.EventStreamNotCreated, streamName))
    { }
}
