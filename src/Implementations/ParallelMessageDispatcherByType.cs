/*
 * Dispatches arbitrary messages to handlers kept by a MessageRegistrator and runs them on a
 * parallel agent behind an Aggregator. Each registration also records in a dictionary whether its
 * type must be handled sequentially. For each message, the coordinator looks up the handler,
 * attaches a new CompletionHeader and that flag, and passes it to the aggregator. Unmatched
 * messages go to the error handler. Run completes the header when the handler ends.
 */
using AgentModel.Contract;
using AgentModel.Messages;

namespace AgentModel.Implementations;

internal class ParallelMessageDispatcherByType : IParallelMessageDispatcherByType,
                                                 IAgent
{
    private readonly List<(Type Type, Func<object, Task> Handler, bool IsSequentially)> _handlers = new();
    private readonly IAgent<Exception> _errorHandler;
    private readonly Aggregator _aggregator;
    private readonly IAgent _self;
    private readonly MessageRegistrator _registrator;
    /// <summary>
    /// Maps each registered type to its sequential flag, keyed by the exact type given at
    /// registration.
    /// </summary>
    private readonly Dictionary<Type, bool> _sequentials;

    /// <summary>
    /// A registrator or self passed in is used instead of a new one; a given self is not wired to
    /// HandleMessage here.
    /// </summary>
    internal ParallelMessageDispatcherByType(IAgent<Exception>  errorHandler,
                                             IAgent<LogMessage> logAgent,
                                             MessageRegistrator? registrator = null,
                                             IAgent?             self = null)
    {
        _errorHandler = errorHandler;

        var parallelAgent = StartAsParallel<MessageWithCompletion>(NameFromType<ParallelMessageDispatcherByType>(),
                                                                   Run,
                                                                   errorHandler.Send,
                                                                   logAgent.Send);

        _aggregator = new Aggregator(parallelAgent);

        var name = NameFromType(this);

        _registrator = registrator ?? new MessageRegistrator(name);
        _sequentials = new Dictionary<Type, bool>();
        _self = self ?? Start(name,
                              HandleMessage,
                              errorHandler.Send,
                              logAgent.Send);
    }

    public void RegisterHandler<TMessage>(Func<TMessage, Task> handle)
    {
        _registrator.RegisterHandler(handle);
        // Added after the registrator call; Dictionary.Add throws ArgumentException if the type
        // already has an entry.
        _sequentials.Add(typeof(TMessage), false);
    }

    public void RegisterHandler<TMessage>(Action<TMessage> handle)
    {
        _registrator.RegisterHandler(handle);
        _sequentials.Add(typeof(TMessage), false);
    }

    public void RegisterSequentiallyHandler<TMessage>(Func<TMessage, Task> handle)
    {
        _registrator.RegisterHandler(handle);
        _sequentials.Add(typeof(TMessage), true);
    }

    public void RegisterSequentiallyHandler<TMessage>(Action<TMessage> handle)
    {
        _registrator.RegisterHandler(handle);
        _sequentials.Add(typeof(TMessage), true);
    }

    private Task HandleMessage(object message)
    {
        var (handleType, action) = _registrator.FindHandler(message);

        // The flag is looked up by the registered type that FindHandler returns; a type registered
        // on a passed-in registrator without going through this class has no entry and raises
        // InvalidOperationException.
        return handleType is null && action is null
                   ? _errorHandler.Send(new UnhandledCommandException(Name, message))
                   : _aggregator.Send(new MessageWithCompletion(new CompletionHeader(),
                                                                message,
                                                                action!,
                                                                _sequentials.TryGetValue(handleType!, out var isSequentially)
                                                                    ? isSequentially
                                                                    : throw new InvalidOperationException()));
    }

    private static async Task Run(MessageWithCompletion msg)
    {
       try
       {
           await msg.Handler(msg.OriginalMessage);
       }
       finally
       {
           // Runs in finally, so the header completes even when the handler throws.
           msg.Header.Complete();
       }
    }


    public string Name => _self.Name;

    public Task Send(object message) => _self.Send(message);

    public StopWaiting Stop() => new(StopAll());

    /// <summary>
    /// The coordinator is stopped first, so nothing new reaches the aggregator once it starts
    /// stopping.
    /// </summary>
    private async Task StopAll()
    {
        await _self.Stop().CompletionTask;

        await _aggregator.Stop().CompletionTask;
    }
}
