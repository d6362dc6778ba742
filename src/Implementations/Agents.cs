using System;
using System.Collections.Concurrent;
using System.Threading.Channels;
using AgentModel.Contract;
using AgentModel.Messages.EventStore;

#nullable enable
namespace AgentModel.Implementations;

public sealed class Agents
{
    /// <summary>
    /// snapshotCapacity defaults to -1 and is passed on to EventStore unchanged.
    /// </summary>
    public static IEventStore StartEventStore(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent,
        int snapshotCapacity = -1)
    {
        return new EventStore(errorHandler, logAgent, snapshotCapacity);
    }

    /// <summary>
    /// Creates an agent that handles any message sequentially, in the same order messages arrived.
    /// The new messages will be not handled until previous one is fully handled. 
    /// This agent is the simplest in terms of implementation.
    /// </summary>
    public static ISequentiallyMessageDispatcher StartSequentiallyMessageDispatcher(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent)
    {
        // The type name is used both as the agent name and by the registrator in its error
        // messages.
        var name = Agent.NameFromType<SequentiallyMessageDispatcher>();
        var registrator = new MessageRegistrator(name);

        // The registrator's Handle is the agent's only handler, so every message goes through it
        // one at a time.
        var agent = Agent.Start(name,
            registrator.Handle,
            errorHandler.Send,
            logAgent.Send);

        return new SequentiallyMessageDispatcher(agent, registrator);
    }

    /// <summary>
    /// Creates an agent that runs as many agents per each message type in parallel as needed.
    /// The agent itself handles no more than one message from its mailbox at any moment,
    /// but it passes messages immediately to runners.
    /// </summary>
    public static IParallelMessageDispatcherByType StartParallelMessageDispatcherByType(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent)
    {
        // This dispatcher builds its own agents, so only the error and log sinks are passed in.
        return new ParallelMessageDispatcherByType(errorHandler, logAgent);
    }

    /// <summary>
    /// Creates the main type of message dispatcher.
    /// In contrast to the previous one ('Agent as queue'),
    /// this message dispatcher has a separate mailbox and message handler functions,
    /// so that message handling is not stopped when new message typer is registered for the first time.
    /// </summary>
    /// <remarks>
    /// The new message type will start to be handled after all messages in the queue are handled.
    /// It guarantees maximum one handler will work per each message type in one moment
    /// and all the handlers process messages in order.
    /// </remarks>
    public static IMessageDispatcherWaitingForConfirmation StartMessageDispatcherWaitingForConfirmation(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent)
    {
        // Runners per message type are built inside; ordering comes from the Aggregator.
        return new MessageDispatcherWaitingForConfirmation(errorHandler, logAgent);
    }
}
