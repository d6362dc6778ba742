using System.Diagnostics.CodeAnalysis;

namespace AgentModel;

/// <summary>
/// Routes each incoming message to the first registered handler whose type the message's runtime
/// type is assignable to, so registration order decides which handler wins when a base and a
/// derived type are both registered.
/// </summary>
public sealed class MessageRegistrator(string ownerAgentName)
{
    private readonly List<(Type Type, Func<object, Task> Handle)> _handlers = [];
    private readonly List<(Type Type, Delegate HandleAsk)> _askHandlers = [];

    public string OwnerAgentName { get; } = ownerAgentName;

    /// <summary>
    /// Can be used on Startup of the agent that exposes using this type, to become, removing all other handlers. Useful 
    /// for having common message handlers between states.
    /// </summary>
    /// <param name="registration">Message registration action which will be called after clearing the existing message handlers</param>
    public void Become(Action registration)
    {
        // Only plain handlers are cleared; ask handlers and the unhandled-message handler survive
        // a Become and stay active across states.
        _handlers.Clear();
        registration();
    }

    /// <summary>
    /// Register a asynchronous message handler for the specified <see cref="TMessage"/> type. Some agents are just
    /// message handlers with state, this is the primary mechanism to set it up.
    /// </summary>
    /// <param name="handle">Message handler</param>
    /// <typeparam name="TMessage">The type of message to handle</typeparam>
    public void RegisterHandler<TMessage>(Func<TMessage, Task> handle) =>
        _handlers.Add((typeof(TMessage), o => handle((TMessage)o)));

    /// <summary>
    /// Register a synchronous message handler for the specified <see cref="TMessage"/> type. Some agents are just
    /// message handlers with state, this is the primary mechanism to set it up.
    /// </summary>
    /// <param name="handle">Message handler</param>
    /// <typeparam name="TMessage">The type of message to handle</typeparam>
    public void RegisterHandler<TMessage>(Action<TMessage> handle) =>
        _handlers.Add((typeof(TMessage), o =>
        {
            // A synchronous handler's exception is turned into a faulted task, so callers see
            // failures the same way as from asynchronous handlers.
            try
            {
                handle((TMessage)o);
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                return Task.FromException(ex);
            }
        }));

    /// <summary>
    /// Register a synchronous message handler for the specified <see cref="TMessage"/> type that will return a result. This
    /// is sometimes referred to as the 'ask pattern'.
    /// </summary>
    /// <param name="handle">Message handler</param>
    /// <typeparam name="TMessage">The type of message to handle</typeparam>
    public void RegisterAskHandler<TMessage, TResult>(
        Func<TMessage, TResult> handle) => _askHandlers.Add((typeof(TMessage),
        new HandleAskMessage<TMessage>(msg
            => {
            // Exceptions from the handler become a faulted ValueTask instead of escaping
            // DynamicInvoke wrapped in a TargetInvocationException.
            try
            {
                return new ValueTask<object?>(handle(msg));
            }
            catch (Exception ex)
            {
                return ValueTask.FromException<object?>(ex);
            }
        })));

    /// <summary>
    /// Register a asynchronous message handler for the specified <see cref="TMessage"/> type that will return a result. This
    /// is sometimes referred to as the 'ask pattern'.
    /// </summary>
    /// <param name="handle">Message handler</param>
    /// <typeparam name="TMessage">The type of message to handle</typeparam>
    public void RegisterAskHandler<TMessage, TResult>(
        Func<TMessage, Task<TResult>> handle) => _askHandlers.Add((typeof(TMessage),
        new HandleAskMessage<TMessage>(async msg => await handle(msg))));

    /// <summary>
    /// Register a handler for unhandled messages. If not set an exception is thrown for every unhandled message.
    /// Registering a handler is convenient for ignoring messages that are irrelevant to a given state, instead of setting up a default
    /// do nothing handler.
    /// </summary>
    /// <param name="handle"></param>
    public void RegisterUnhandledMessageHandler(
        Func<UnhandledMessageException, Task> handle) => _unhandledMessage = handle;

    /// <summary>
    /// When null, a message with no matching handler throws; when set, it receives the exception
    /// instead and dispatch returns normally.
    /// </summary>
    private Func<UnhandledMessageException, Task>? _unhandledMessage;

    /// <summary>
    /// Dispatches messages that expect a reply to a handler that's registered with <see cref="RegisterAskHandler{TMessage,TResult}(System.Func{TMessage,TResult})"/>.
    /// </summary>
    /// <param name="msg">The message handler's result will be returned to the caller.</param>
    /// <returns>The reply to the message set</returns>
    /// <exception cref="UnhandledAskMessageException">If there is no handler and no unhandled message handler
    /// an exception is thrown, as this is clearly a bug.</exception>
    public async Task<object?> HandleAsk(object msg)
    {
        var type = msg.GetType();
        // The first match in registration order wins; a handler for a base type registered earlier
        // hides later handlers for derived types.
        var (_, handler) = _askHandlers
           .FirstOrDefault(item => type.IsAssignableTo(item.Type));

        // With a handler registered for unhandled messages, the caller of an ask with no match
        // gets null as its reply.
        if (handler is null)
        {
            var ex = new UnhandledAskMessageException(OwnerAgentName, msg);
            if (_unhandledMessage is null) throw ex;
            await _unhandledMessage(ex);
            return null;
        }

        // The stored delegate is always a HandleAskMessage, which returns ValueTask<object?>, so
        // this cast holds for every entry in the list.
        return await (ValueTask<object?>)handler.DynamicInvoke(msg)!;
    }

    /// <summary>
    /// Dispatches messages that do not expect an explict reply to a handler that's registered with <see cref="RegisterHandler{TMessage}(System.Func{TMessage,System.Threading.Tasks.Task})"/>.
    /// </summary>
    /// <param name="message">The message to match to a handler</param>
    /// <returns>A task that completes when the message has been handled.</returns>
    /// <exception cref="UnhandledCommandException">All messages that are sent directly to Agent actors are commands. If
    /// there is no handler an exception is thrown, as this is clearly a bug.</exception>
    public async Task Handle(object message)
    {
        var (_, handler) = FindHandler(message);

        // A default tuple has a null Handle, so this check is true only when no registered type
        // matched.
        if (handler == default) // no handler
        {
            var ex = new UnhandledCommandException(OwnerAgentName, message);
            if (_unhandledMessage is null) throw ex;
            await _unhandledMessage(ex);
            return;
        }

        await handler(message);
    }

    internal (Type? CommandType, Func<object, Task>? Handle) FindHandler(object message)
    {
        var type = message.GetType();
        var handler = _handlers
           .FirstOrDefault(item => type.IsAssignableTo(item.Type));
        return handler;
    }

    private delegate ValueTask<object?> HandleAskMessage<in TMessage>(TMessage message);
}
