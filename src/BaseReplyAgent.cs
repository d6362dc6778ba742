/*
 * Untyped agent base that supports both Send and Ask. The inner agent is built by the reply
 * overload of Agent.Start, so plain messages go to the registrator's Handle and asked messages to
 * its HandleAsk. Subclasses register plain handlers and ask handlers. Note the constructor
 * parameter order: taskScheduler comes before logAgent, the reverse of BaseAgent.
 */
using System.Threading.Tasks;
using AgentModel.Contract;

namespace AgentModel;

public abstract class BaseReplyAgent : IReplyAgent
{
    private readonly MessageRegistrator _registrator;

    protected IReplyAgent Self { get; }

    protected BaseReplyAgent(
        IAgent<Exception> errorHandler,
        TaskScheduler? taskScheduler = null,
        IAgent<LogMessage>? logAgent = null)
    {
        var name = Agent.NameFromType(this);
        _registrator = new MessageRegistrator(name);
        // There is no parallel option here; the agent is always started through the reply overload
        // of Agent.Start.
        Self = Agent.Start(
            name,
            _registrator.Handle,
            _registrator.HandleAsk,
            errorHandler.Send,
            logAgent is null ? null : logAgent.Send,
            taskScheduler);

        _registrator.RegisterUnhandledMessageHandler(UnhandledMessage);
    }

    public string Name => Self.Name;

    public Task Send(object message) => Self.Send(message);

    public virtual StopWaiting Stop() => Self.Stop();

    /// <summary>
    /// The result is typed as TResult by the inner agent's Ask; the registrator's ask path itself
    /// returns object.
    /// </summary>
    public Task<TResult> Ask<TResult>(object message) => Self.Ask<TResult>(message);

    protected void RegisterHandler<TMessage>(Func<TMessage, Task> handle)
        => _registrator.RegisterHandler(handle);

    protected void RegisterHandler<TMessage>(Action<TMessage> handle)
        => _registrator.RegisterHandler(handle);

    /// <summary>
    /// Synchronous ask handler; the result type is given explicitly so the registrator records it
    /// as TResult.
    /// </summary>
    protected void RegisterAskHandler<TMessage, TResult>(Func<TMessage, TResult> handle)
        => _registrator.RegisterAskHandler<TMessage, TResult>(handle);

    /// <summary>
    /// Asynchronous ask handler form, for handlers that await before producing the TResult.
    /// </summary>
    protected void RegisterAskHandler<TMessage, TResult>(Func<TMessage, Task<TResult>> handle)
        => _registrator.RegisterAskHandler<TMessage, TResult>(handle);


    protected virtual Task UnhandledMessage(UnhandledMessageException exception)
        => throw exception;
}
