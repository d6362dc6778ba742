/*
 * Dispatches messages that carry a CompletionHeader to handlers chosen by runtime type. Send puts
 * a message on a coordinator agent. Its HandleMessage picks the first registered handler whose
 * type the message is assignable to. It then passes the message, its header and the sequential
 * flag to an Aggregator in front of a parallel agent that runs the handler. Messages with no match
 * are reported to the error handler as UnhandledCommandException.
 */
using AgentModel.Contract;
using AgentModel.Messages;

namespace AgentModel.Implementations;

internal class MessageDispatcherWaitingForConfirmation : IMessageDispatcherWaitingForConfirmation,
                                                         IAgent<Message<CompletionHeader>>
{
    /// <summary>
    /// Kept in registration order; HandleMessage takes the first matching entry, so a base-type
    /// entry registered before a derived type catches messages of both.
    /// </summary>
    private readonly List<(Type Type, Func<object, Task> Handler, bool IsSequentially)> _handlers = new();
    private readonly IAgent<Exception>            _errorHandler;
    private readonly Aggregator                   _aggregator;
    private readonly IAgent<Message<CompletionHeader>> _self;

    internal MessageDispatcherWaitingForConfirmation(IAgent<Exception>  errorHandler,
                                                     IAgent<LogMessage> logAgent)
    {
        _errorHandler = errorHandler;

        // Runs the handlers; its log callback is null, while the coordinator below logs through
        // logAgent.
        var parallelAgent = StartAsParallel<MessageWithCompletion>(NameFromType<MessageDispatcherWaitingForConfirmation>(),
                                                                   Run,
                                                                   errorHandler.Send,
                                                                   null);

        _aggregator = new Aggregator(parallelAgent);

        _self = Start<Message<CompletionHeader>>(NameFromType(this),
                                                 HandleMessage,
                                                 errorHandler.Send,
                                                 logAgent.Send);
    }

    public void RegisterHandler<TMessage>(Func<TMessage, Task> handle)
        where TMessage : Message<CompletionHeader>
    {
        EnforceHandlerRegistrationInvariants<TMessage>();

        _handlers.Add((typeof(TMessage),
                       msg => handle((TMessage)msg),
                       IsSequentially: false));
    }

    public void RegisterHandler<TMessage>(Action<TMessage> handle)
        where TMessage : Message<CompletionHeader>
    {
        EnforceHandlerRegistrationInvariants<TMessage>();

        // Wraps the synchronous handler so it returns a task; an exception becomes a faulted task
        // instead of being thrown from the delegate.
        _handlers.Add((typeof(TMessage),
                       o =>
                       {
                           try
                           {
                               handle((TMessage)o);

                               return Task.CompletedTask;
                           }
                           catch (Exception e)
                           {
                               return Task.FromException(e);
                           }

                       },
                       IsSequentially: false));
    }

    /// <summary>
    /// Same as RegisterHandler, but the entry is flagged sequential, and the flag goes to the
    /// aggregator with each message.
    /// </summary>
    public void RegisterSequentiallyHandler<TMessage>(Func<TMessage, Task> handle)
        where TMessage : Message<CompletionHeader>
    {
        EnforceHandlerRegistrationInvariants<TMessage>();

        _handlers.Add((typeof(TMessage),
                       o => handle((TMessage)o),
                       IsSequentially: true));
    }

    public void RegisterSequentiallyHandler<TMessage>(Action<TMessage> handle)
        where TMessage : Message<CompletionHeader>
    {
        EnforceHandlerRegistrationInvariants<TMessage>();

        _handlers.Add((typeof(TMessage),
                       o =>
                       {
                           try
                           {
                               handle((TMessage)o);

                               return Task.CompletedTask;
                           }
                           catch (Exception e)
                           {
                               return Task.FromException(e);
                           }
                       },
                       IsSequentially: true));
    }

    private Task HandleMessage(Message<CompletionHeader> message)
    {
        var type = message.GetType();

        // With no match, FirstOrDefault yields the default tuple of null type, null delegate and
        // false flag, which the test below detects.
        var (handleType, action, isSequential) = _handlers.FirstOrDefault(item => type.IsAssignableTo(item.Type));

        return handleType is null && action is null && isSequential is false
                   ? _errorHandler.Send(new UnhandledCommandException(Name, message))
                   : _aggregator.Send(new MessageWithCompletion(message.Header,
                                                                message,
                                                                action!,
                                                                isSequential));
    }

    /// <summary>
    /// Any exception from the handler propagates out of Run to the parallel agent.
    /// </summary>
    private static async Task Run(MessageWithCompletion msg)
    {
        await msg.Handler(msg.OriginalMessage);
    }

    /// <summary>
    /// Rejects only an exact duplicate type; a base type and a derived type may both register, and
    /// then registration order decides which one runs.
    /// </summary>
    private void EnforceHandlerRegistrationInvariants<TMessage>()
    {
        if (_handlers.Any(item => item.Type == typeof(TMessage)))
            throw new InvalidOperationException(string.Format(Properties.Resources.HandlerAlreadyRegistered,
                                                              Name, typeof(TMessage).FullName));
    }

    public string Name => _self.Name;

    public Task Send(Message<CompletionHeader>                    message) => _self.Send(message);

    public StopWaiting Stop() => new(StopAll());

    /// <summary>
    /// The coordinator is stopped first, so no new message reaches the aggregator once it starts
    /// stopping.
    /// </summary>
    private async Task StopAll()
    {
        await _self.Stop().CompletionTask;

        await _aggregator.Stop().CompletionTask;
    }
}
