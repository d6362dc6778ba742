/*
 * Typed base agent: the same design as the untyped BaseAgent, but messages are TMessage and the
 * registrator is generic over TMessage. Subclasses register handlers for TMessage or its subtypes.
 * The inner agent, named after the concrete type, sends each message to the registrator. Errors go
 * to errorHandler and logs to the optional log agent.
 */
using System.Threading.Tasks;
using AgentModel.Contract;

namespace AgentModel;

public abstract class BaseAgent<TMessage> : IAgent<TMessage>
{
    private readonly MessageRegistrator<TMessage> _registrator;

    protected IAgent<TMessage> Self { get; }

    protected BaseAgent(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage>? logAgent = null,
        TaskScheduler? taskScheduler = null,
        bool asParallel = false)
    {
        var name = Agent.NameFromType(this);
        _registrator = new MessageRegistrator<TMessage>(name);
        // asParallel selects StartAsParallel<TMessage>, which rejects any scheduler other than
        // null or the default.
        Self = asParallel
                   ? Agent.StartAsParallel<TMessage>(
                       name,
                       _registrator.Handle,
                       errorHandler.Send,
                       logAgent is null ? null : logAgent.Send,
                       taskScheduler)
                   : Agent.Start<TMessage>(
                       name,
                       _registrator.Handle,
                       errorHandler.Send,
                       logAgent is null ? null : logAgent.Send,
                       taskScheduler);
        // The default UnhandledMessage throws, so a message with no matching handler surfaces
        // through the error path.
        _registrator.RegisterUnhandledMessageHandler(UnhandledMessage);
    }

    public string Name => Self.Name;

    public virtual Task Send(TMessage message) => Self.Send(message);

    public virtual StopWaiting Stop() => Self.Stop();

    /// <summary>
    /// The TMsg : TMessage constraint limits handlers to the agent's message type or its subtypes.
    /// </summary>
    protected void RegisterHandler<TMsg>(Func<TMsg, Task> handle)
        where TMsg : TMessage
        => _registrator.RegisterHandler(handle);

    protected void RegisterHandler<TMsg>(Action<TMsg> handle)
        where TMsg : TMessage
        => _registrator.RegisterHandler(handle);


    protected virtual Task UnhandledMessage(UnhandledMessageException exception)
        => throw exception;
}
