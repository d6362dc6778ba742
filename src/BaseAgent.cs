/*
 * Base for untyped agents. Subclasses register handlers per message type, and the constructor
 * starts an inner agent, named after the concrete type, that passes every message to the
 * registrator's Handle. Send, Stop and Name all forward to that inner agent. Handler failures go
 * to errorHandler.Send, and log messages go to the optional log agent.
 */
using System.Threading.Tasks;
using AgentModel.Contract;

namespace AgentModel;

public abstract class BaseAgent : IAgent
{
    private readonly MessageRegistrator _registrator;

    protected IAgent Self { get; }

    protected BaseAgent(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage>? logAgent = null,
        TaskScheduler? taskScheduler = null,
        bool asParallel = false)
    {
        var name = Agent.NameFromType(this);
        _registrator = new MessageRegistrator(name);
        // With asParallel set, StartAsParallel is used, which throws unless taskScheduler is null
        // or the default scheduler.
        Self = asParallel
                   ? Agent.StartAsParallel(
                       name,
                       _registrator.Handle,
                       errorHandler.Send,
                       logAgent is null ? null : logAgent.Send,
                       taskScheduler)
                   : Agent.Start(name, _registrator.Handle, errorHandler.Send, logAgent is null ? null : logAgent.Send, taskScheduler);
        // Messages with no registered handler reach UnhandledMessage, whose default throws the
        // exception back; override it to handle them differently.
        _registrator.RegisterUnhandledMessageHandler(UnhandledMessage);
    }

    public string Name => Self.Name;

    public virtual Task Send(object message) => Self.Send(message);

    public virtual StopWaiting Stop() => Self.Stop();

    protected void RegisterHandler<TMessage>(Func<TMessage, Task> handle)
        => _registrator.RegisterHandler(handle);

    protected void RegisterHandler<TMessage>(Action<TMessage> handle)
        => _registrator.RegisterHandler(handle);

    protected virtual Task UnhandledMessage(UnhandledMessageException exception)
        => throw exception;
}
