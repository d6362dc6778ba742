/*
 * Runs a reader-writer agent where messages sent with Send are writes that run alone, and messages
 * sent with Ask are reads that may run side by side on worker agents, one worker per processor.
 * One coordinator agent receives every request and every completion notice, and the State value
 * and both waiting queues are changed only inside its Handle method. Workers run the registered
 * handlers. Whatever the outcome, they report back with a completion message, which lets the
 * coordinator start the next write or the next batch of reads. A queued write goes ahead of new
 * reads, so reads that arrive behind a waiting write are held until it has run.
 */
using AgentModel.Contract;
using AgentModel.Properties;

namespace AgentModel.Implementations;

public abstract class ManyReadOneWriteAgent<TMessage> : IReplyAgent<TMessage>
{
    /// <summary>
    /// Optional; when null, no read-queue workload messages are produced.
    /// </summary>
    private readonly IAgent<LogMessage>?           _logAgent;
    /// <summary>
    /// Limit given to the workload specification, which decides when a growing read queue is
    /// logged.
    /// </summary>
    private const int MaxReadQueueCount = 100;
    /// <summary>
    /// Coordinator agent; its handler is Handle, and workers send their completion notices back to
    /// it.
    /// </summary>
    private readonly IAgent<InternalMessage<TMessage>> _self;
    /// <summary>
    /// Worker agents picked round-robin through State.Index; their count is
    /// Environment.ProcessorCount at construction.
    /// </summary>
    private readonly List<IAgent<InternalMessage<TMessage>>> _workers;
    /// <summary>
    /// Writes that arrived while reads or a write were running; they are drained one at a time,
    /// ahead of queued reads.
    /// </summary>
    private readonly Queue<InternalMessage<TMessage>> _writeQueue = new();
    /// <summary>
    /// Reads held back because a write was running or waiting; they are released together once no
    /// write is queued.
    /// </summary>
    private readonly Queue<InternalMessage<TMessage>> _readQueue  = new();
    /// <summary>
    /// Holds the current operation, the worker index for the next dispatch and, while reading, the
    /// number of reads in flight.
    /// </summary>
    private          State                            _state;
    private readonly MessageRegistrator<TMessage>               _registrator;
    private readonly ISpecification<MailboxWorkload>                       _specification;
    /// <summary>
    /// Queue length last reported to the log agent; it is passed to the specification together with
    /// the current length.
    /// </summary>
    private          int                              _readQueueWorkload = 0;

    /// <summary>
    /// The registrator is created after Name because it takes the name; the coordinator and workers
    /// route failures to errorHandler and log entries to logAgent when one is given.
    /// </summary>
    protected ManyReadOneWriteAgent(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent = null)
    {
        _logAgent       = logAgent;
        _specification  = new MailboxWorkloadSpecification(inputQueueCountLimit: MaxReadQueueCount);
        Name            = NameFromType(this);
        _registrator    = new(Name);
        _self = Start<InternalMessage<TMessage>>(Name,
                                                 Handle,
                                                 errorHandler.Send,
                                                 logAgent is null ? null : logAgent.Send);
        _workers = Enumerable.Range(0, Environment.ProcessorCount)
                             .Select(i => StartAsParallel<InternalMessage<TMessage>>($"{Name}/worker{i + 1}",
                                                                           HandlePart,
                                                                           errorHandler.Send,
                                                                           logAgent is null ? null : logAgent.Send))
                             .ToList();

        // Messages with no registered handler go to UnhandledMessage, which subclasses can
        // override.
        _registrator.RegisterUnhandledMessageHandler(UnhandledMessage);
    }

    /// <summary>
    /// Runs on a worker: reads go through HandleAsk and settle the asker's completion source, and
    /// writes go through Handle. Both paths send a completion notice to the coordinator in finally,
    /// so a failing handler still frees its slot. Without it the coordinator would stay in SendRead
    /// or SendWrite and queue every later message.
    /// </summary>
    private async Task HandlePart(InternalMessage<TMessage> arg)
    {
        switch (arg.IsWriting)
        {
            case false:
                var completionSource = arg.CompletionSource;

                try
                {
                    var response = await _registrator.HandleAsk(arg.Message);
                    completionSource!.SetResult(response);
                }
                catch (Exception exception)
                {
                    // The asker gets the error; rethrown, it also reaches the error handler.
                    completionSource!.SetException(exception);
                    throw;
                }
                finally
                {
                    await _self.Send(InternalMessage<TMessage>.AsCompleted());
                }

                break;

            case true:
                try
                {
                    await _registrator.Handle(arg.Message);
                }
                finally
                {
                    await _self.Send(InternalMessage<TMessage>.AsCompleted());
                }

                break;
        }
    }

    /// <summary>
    /// Coordinator step. The three cases are tried in order, and the first two require IsCompleted
    /// to be false, so every completion notice reaches the third case whatever its IsWriting flag.
    /// </summary>
    private async Task Handle(InternalMessage<TMessage> arg)
    {
        switch (arg)
        {
            case { IsWriting: true, IsCompleted: false }:

                switch (_state.Operation)
                {
                    // With nothing running, the write goes straight to the worker at the current
                    // index and the index advances.
                    case Operation.Idle:

                        await _workers[_state.Index].Send(arg);
                        _state = State.SendWrite(Next(_state.Index));

                        break;

                    // Any running work, reads or a write, makes the write wait; it starts only
                    // after the in-flight work reports completion.
                    case Operation.SendRead:
                    case Operation.SendWrite:

                        _writeQueue.Enqueue(arg);

                        break;
                }

                break;

            case { IsWriting: false, IsCompleted: false }:

                switch (_state.Operation)
                {
                    case Operation.Idle:

                        await _workers[_state.Index].Send(arg);
                        _state = State.SendRead(Next(_state.Index), 1);

                        break;

                    // A read joins the running reads only while no write waits, so a steady stream
                    // of reads cannot hold a queued write back.
                    case Operation.SendRead when _writeQueue.Count == 0:

                        // Example: with 2 reads in flight and index 2 of 4 workers, the new read
                        // goes to worker 2 and the state becomes SendRead(3, 3).
                        await _workers[_state.Index].Send(arg);
                        _state = State.SendRead(Next(_state.Index), _state.ReadingCount + 1);

                        break;

                    // Reached while a write runs, or while reads run with a write queued; the read
                    // then waits in _readQueue.
                    default:

                        if (_logAgent is not null)
                        {
                            // Pairs the current queue length with the last reported length; when
                            // the specification is satisfied, the length is logged and remembered
                            // for the next check.
                            MailboxWorkload mailboxWorkload = new(_readQueue.Count, _readQueueWorkload);
                            if (_specification.IsSatisfied(mailboxWorkload))
                            {
                                await _logAgent.Send(new LogMessage(Resources.ReadQueueWorkloadMessage,
                                                                    Name,
                                                                    mailboxWorkload.CurrentInputQueueCount));

                                _readQueueWorkload = mailboxWorkload.CurrentInputQueueCount;
                            }
                        }

                        _readQueue.Enqueue(arg);

                        break;
                }

                break;

            case { IsCompleted: true }:

                switch (_state.Operation)
                {
                    // A completion notice with nothing in flight is treated as a broken state.
                    case Operation.Idle:

                        throw new NotSupportedException();

                    // The last running read or the single running write has finished, so the next
                    // batch can start: a queued write first, otherwise all queued reads at once,
                    // otherwise Idle.
                    case Operation.SendRead when _state.ReadingCount <= 1:
                    case Operation.SendWrite:

                        switch (_writeQueue.Count, _readQueue.Count)
                        {
                            // Only one write starts, even when several are queued.
                            case ( > 0, _):

                                await _workers[_state.Index].Send(_writeQueue.Dequeue());
                                _state = State.SendWrite(Next(_state.Index));

                                break;

                            // All held reads start together, spread round-robin from the current
                            // index; with more reads than workers, some workers get several.
                            case (0, > 0):

                                await Task.WhenAll(_readQueue.Select((msg, i) => _workers[(_state.Index + i) % _workers.Count]
                                                                         .Send(msg)));

                                // Example: 4 workers, index 1, 3 queued reads go to workers 1, 2
                                // and 3, and the next index is (1 + 3) % 4 = 0.
                                _state = State.SendRead((_state.Index + _readQueue.Count) % _workers.Count,
                                                        _readQueue.Count);
                                // The queue is cleared only after the new state has taken its
                                // count as the number of reads in flight.
                                _readQueue.Clear();

                                break;

                            default:

                                // The index is kept so the next dispatch continues the
                                // round-robin.
                                _state = State.Idle(_state.Index);

                                break;
                        }

                        break;

                    // Other reads are still running, so only the count drops; for example,
                    // SendRead with count 3 becomes count 2 at the same index.
                    case Operation.SendRead:

                        _state = State.SendRead(_state.Index, _state.ReadingCount - 1);

                        break;
                }

                break;
        }
    }

    /// <summary>
    /// Round-robin step; for example, with 4 workers index 3 wraps to 0.
    /// </summary>
    private int Next(int index) => (index + 1) % _workers.Count;

    public string Name { get; }

    /// <summary>
    /// Every Send is a write; its completion is reported only to the coordinator, so the caller
    /// gets no result.
    /// </summary>
    public Task Send(TMessage message) => _self.Send(new InternalMessage<TMessage>(message, isWriting: true));

    public StopWaiting Stop() => new(StopAll());

    /// <summary>
    /// Every Ask is a read that may run next to other reads; the worker settles tcs with the
    /// handler's result or exception.
    /// </summary>
    public async Task<TResult> Ask<TResult>(TMessage message)
    {
        // RunContinuationsAsynchronously keeps the asker's continuation from running inline on the
        // worker thread that calls SetResult.
        TaskCompletionSource<object> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        await _self.Send(new InternalMessage<TMessage>(message,
                                                       isWriting: false,
                                                       completionSource: tcs));

        // The boxed result is cast to TResult, so a handler that returns another type fails here
        // with InvalidCastException.
        return (TResult) await tcs.Task;
    }

    protected void RegisterHandler<TMsg>(Func<TMsg, Task> handle) where TMsg : TMessage
        => _registrator.RegisterHandler(handle);

    protected void RegisterHandler<TMsg>(Action<TMsg> handle) where TMsg : TMessage
        => _registrator.RegisterHandler(handle);

    protected void RegisterAskHandler<TMsg, TResult>(Func<TMsg, TResult> handle) where TMsg : TMessage
        => _registrator.RegisterAskHandler(handle);

    protected void RegisterAskHandler<TMsg, TResult>(Func<TMsg, Task<TResult>> handle)
        where TMsg : TMessage
        => _registrator.RegisterAskHandler(handle);

    /// <summary>
    /// The default rethrows, so an unhandled message fails like a throwing handler.
    /// </summary>
    protected virtual Task UnhandledMessage(UnhandledMessageException exception) => throw exception;

    /// <summary>
    /// The coordinator is stopped and awaited before the workers are told to stop.
    /// </summary>
    private async Task StopAll()
    {
        await _self.Stop().CompletionTask;

        await Task.WhenAll(_workers.Select(item => item.Stop().CompletionTask));
    }
}

/// <summary>
/// Immutable snapshot of the coordinator's progress, replaced whole through the factory methods
/// rather than changed.
/// </summary>
internal readonly struct State
{
    internal Operation Operation { get; }
    /// <summary>
    /// Number of reads in flight; it is -1 in the SendWrite and Idle states, where Handle does not
    /// read it.
    /// </summary>
    internal int       ReadingCount { get; }
    /// <summary>
    /// Worker that receives the next dispatch.
    /// </summary>
    public int Index { get; }

    private State(Operation operation,
                  int       index,
                  int       readingCount = -1)
    {
        Operation    = operation;
        Index        = index;
        ReadingCount = readingCount;
    }

    internal static State SendWrite(int currentIndex) => new(Operation.SendWrite,
                                                             currentIndex);

    internal static State SendRead(int currentIndex, int readingCount) => new(Operation.SendRead,
                                                                              currentIndex,
                                                                              readingCount);

    internal static State Idle(int currentIndex) => new(Operation.Idle,
                                                        currentIndex);
}

internal readonly struct InternalMessage
{
    public TaskCompletionSource<object>? CompletionSource { get; }
    public object? Message { get; }
    public bool IsWriting { get; }
    internal bool IsCompleted { get; }

    public InternalMessage(object? message,
                           bool   isWriting,
                           TaskCompletionSource<object>? completionSource = null,
                           bool   isCompleted = false)
    {
        CompletionSource = completionSource;
        Message          = message;
        IsWriting        = isWriting;
        IsCompleted      = isCompleted;
    }

    internal static InternalMessage AsCompleted() => new(null,
                                                         isWriting: true,
                                                         isCompleted: true);
}

/// <summary>
/// Entry on the coordinator's queue: either a request with its write flag and, for reads, the
/// completion source, or a completion notice with no message.
/// </summary>
internal readonly struct InternalMessage<TMessage>
{
    internal TaskCompletionSource<object>? CompletionSource { get; }
    internal TMessage Message { get; }
    internal bool IsWriting { get; }
    internal bool IsCompleted { get; }

    internal InternalMessage(TMessage message,
                             bool   isWriting,
                             TaskCompletionSource<object>? completionSource = null,
                             bool   isCompleted = false)
    {
        CompletionSource = completionSource;
        Message          = message;
        IsWriting        = isWriting;
        IsCompleted      = isCompleted;
    }

    /// <summary>
    /// Completion notices carry a default message; IsWriting true has no effect here because Handle
    /// matches completions by IsCompleted alone.
    /// </summary>
    internal static InternalMessage<TMessage> AsCompleted() => new(default!,
                                                                   isWriting: true,
                                                                   isCompleted: true);
}
