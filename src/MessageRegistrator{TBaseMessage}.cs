using System.Diagnostics.CodeAnalysis;
using AgentModel.Messages;

namespace AgentModel;

/// <summary>
/// Typed counterpart of MessageRegistrator: handlers must take a TMessage derived from
/// TBaseMessage, and the first registered handler whose type matches the message's runtime type
/// wins.
/// </summary>
public sealed class MessageRegistrator<TBaseMessage>(string ownerAgentName)
{
    private readonly List<(Type Type, Func<TBaseMessage, Task> Handle)> _handlers = [];
    private readonly List<(Type Type, Delegate HandleAsk)> _askHandlers = [];

    public string OwnerAgentName { get; } = ownerAgentName;

    /// <summary>
    /// Can be used on Startup of the agent that exposes using this type, to become, removing all other handlers. Useful 
    /// for having common message handlers between states.
    /// </summary>
    /// <param name="registration">Message registration action which will be called after clearing the existing message handlers</param>
    public void Become(Action registration)
    {
        // Ask handlers and the unhandled-message handler are left untouched, so they remain
        // registered after the state changes.
        _handlers.Clear();
        registration();
    }

    /// <summary>
    /// Register a asynchronous message handler for the specified <see cref="TMessage"/> type. Some agents are just
    /// message handlers with state, this is the primary mechanism to set it up.
    /// </summary>
    /// <param name="handle">Message handler</param>
    /// <typeparam name="TMessage">The type of message to handle</typeparam>
    public void RegisterHandler<TMessage>(Func<TMessage, Task> handle) where TMessage : TBaseMessage =>
        _handlers.Add((typeof(TMessage), o => handle((TMessage)o)));

    /// <summary>
    /// Register a synchronous message handler for the specified <see cref="TMessage"/> type. Some agents are just
    /// message handlers with state, this is the primary mechanism to set it up.
    /// </summary>
    /// <param name="handle">Message handler</param>
    /// <typeparam name="TMessage">The type of message to handle</typeparam>
    public void RegisterHandler<TMessage>(Action<TMessage> handle) where TMessage : TBaseMessage =>
        _handlers.Add((typeof(TMessage), o =>
        {
            // A thrown exception is returned as a faulted task, so synchronous and asynchronous
            // handlers fail in the same way.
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
        Func<TMessage, TResult> handle) where TMessage : TBaseMessage => _askHandlers.Add((typeof(TMessage),
        new HandleAskMessage<TMessage>(msg 
            => {
            // Capturing the exception here keeps it from reaching the caller wrapped by
            // DynamicInvoke.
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
        Func<TMessage, Task<TResult>> handle) where TMessage : TBaseMessage => _askHandlers.Add((typeof(TMessage),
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
    /// Null means an unmatched message throws; when set, this handler gets the exception and the
    /// dispatch completes without error.
    /// </summary>
    private Func<UnhandledMessageException, Task>? _unhandledMessage;

    /// <summary>
    /// Dispatches messages that expect a reply to a handler that's registered with <see cref="RegisterAskHandler{TMessage,TResult}(System.Func{TMessage,TResult})"/>.
    /// </summary>
    /// <param name="msg">The message handler's result will be returned to the caller.</param>
    /// <returns>The reply to the message set</returns>
    /// <exception cref="UnhandledAskMessageException">If there is no handler and no unhandled message handler
    /// an exception is thrown, as this is clearly a bug.</exception>
    public async Task<object?> HandleAsk(TBaseMessage msg)
    {
        var type = msg.GetType();
        // Matching uses the message's runtime type, so a handler for a base type catches every
        // derived message unless a more specific handler was registered before it.
        var (_, handler) = _askHandlers.FirstOrDefault(item => type.IsAssignableTo(item.Type));

        if (handler is null)
        {
            // If the message is null, the GetType call above has already thrown a
            // NullReferenceException, so it is never null at this point.
            var ex = new UnhandledAskMessageException(OwnerAgentName, msg!);
            if (_unhandledMessage is null) throw ex;
            await _unhandledMessage(ex);
            return null;
        }

        // Each entry is a HandleAskMessage returning ValueTask<object?>, which makes this cast
        // valid.
        return await (ValueTask<object?>)handler.DynamicInvoke(msg)!;
    }

    /// <summary>
    /// Dispatches messages that do not expect an explict reply to a handler that's registered with <see cref="RegisterHandler{TMessage}(System.Func{TMessage,System.Threading.Tasks.Task})"/>.
    /// </summary>
    /// <param name="message">The message to match to a handler</param>
    /// <returns>A task that completes when the message has been handled.</returns>
    /// <exception cref="UnhandledCommandException">All messages that are sent directly to Agent actors are commands. If
    /// there is no handler an exception is thrown, as this is clearly a bug.</exception>
    public async Task Handle(TBaseMessage message)
    {
        var type = message!.GetType();
        var (_, handler) = _handlers.FirstOrDefault(item => type.IsAssignableTo(item.Type));

        // The Handle of a default tuple is null, so this is true only when nothing matched.
        if (handler == default) // no handler
        {
            var ex = new UnhandledCommandException(OwnerAgentName, message!);
            if (_unhandledMessage is null) throw ex;
            await _unhandledMessage(ex);
            return;
        }

        await handler(message!);
    }

    private delegate ValueTask<object?> HandleAskMessage<in TMessage>(TMessage message) where TMessage : TBaseMessage;
}
