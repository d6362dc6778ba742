/*
 * Typed agent base that supports Send and Ask. Messages are TMessage, but the registrator is the
 * non-generic MessageRegistrator, so the private Handle and HandleAsk adapters pass each message
 * on as object. Subclasses register plain and ask handlers for TMessage subtypes, and unhandled
 * messages go to UnhandledMessage.
 */
using System.Threading.Tasks;
using AgentModel.Contract;

namespace AgentModel;

public abstract class BaseReplyAgent<TMessage> : IReplyAgent<TMessage>
{
    private readonly MessageRegistrator _registrator;

    protected IReplyAgent<TMessage> Self { get; }

    protected BaseReplyAgent(
        IAgent<Exception> errorHandler,
        TaskScheduler? taskScheduler = null,
        IAgent<LogMessage>? logAgent = null)
    {
        var name = Agent.NameFromType(this);
        // Handle and HandleAsk are bound as method groups here, so they read _registrator only
        // when a message is processed, not at this point.
        Self = Agent.Start<TMessage>(
            name,
            Handle,
            HandleAsk,
            errorHandler.Send,
            logAgent is null ? null : logAgent.Send,
            taskScheduler);

        // The registrator is created after the agent has started, unlike in the other base agents.
        _registrator = new MessageRegistrator(name);
        _registrator.RegisterUnhandledMessageHandler(UnhandledMessage);
    }

    public string Name => Self.Name;

    public Task Send(TMessage message) => Self.Send(message);

    public StopWaiting Stop() => Self.Stop();

    public Task<TResult> Ask<TResult>(TMessage message) => Self.Ask<TResult>(message);

    /// <summary>
    /// The ! only silences the nullable warning; the message is passed on as object, and value
    /// types are boxed.
    /// </summary>
    private Task Handle(TMessage message) => _registrator.Handle(message!);

    private Task<object> HandleAsk(TMessage msg) => _registrator.HandleAsk(msg!);

    protected void RegisterHandler<TMsg>(Func<TMsg, Task> handle)
        where TMsg : TMessage
        => _registrator.RegisterHandler(handle);

    protected void RegisterHandler<TMsg>(Action<TMsg> handle)
        where TMsg : TMessage
        => _registrator.RegisterHandler(handle);

    /// <summary>
    /// TMsg must derive from TMessage, so ask handlers can only target subtypes of the agent's
    /// message type.
    /// </summary>
    protected void RegisterAskHandler<TMsg, TResult>(Func<TMsg, TResult> handle)
        where TMsg : TMessage
        => _registrator.RegisterAskHandler<TMsg, TResult>(handle);

    protected void RegisterAskHandler<TMsg, TResult>(Func<TMsg, Task<TResult>> handle)
        where TMsg : TMessage
        => _registrator.RegisterAskHandler<TMsg, TResult>(handle);


    protected virtual Task UnhandledMessage(UnhandledMessageException exception)
        => throw exception;
}
