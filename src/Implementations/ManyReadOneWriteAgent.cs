/*
 * Runs registered handlers on worker agents, one per processor, under a reader-writer rule: Ask
 * messages are reads that may run on several workers at once, and Send messages are writes that
 * run alone. Every message first reaches a coordinator agent, which, depending on its State,
 * dispatches the message to the next worker in round-robin order or holds it in a write or read
 * queue. Each worker reports back with a completion notice, which the coordinator uses to count
 * in-flight reads and release held work, writes before reads.
 */
using AgentModel.Contract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgentModel.Properties;


namespace AgentModel.Implementations
{
    public abstract class ManyReadOneWriteAgent : IReplyAgent
    {
        /// <summary>
        /// Read-queue limit given to the workload specification that decides when queue growth is
        /// logged.
        /// </summary>
        private const int MaxReadQueueCount = 100;
        private readonly Queue<InternalMessage> _writeQueue = new Queue<InternalMessage>();
        private readonly Queue<InternalMessage> _readQueue = new Queue<InternalMessage>();
        private readonly IAgent<LogMessage> _logAgent;
        private readonly IAgent<InternalMessage> _self;
        /// <summary>
        /// One worker per Environment.ProcessorCount; _state.Index names the worker that gets the
        /// next dispatched message.
        /// </summary>
        private readonly List<IAgent<InternalMessage>> _workers;

        private State _state;        
        private readonly MessageRegistrator _registrator;
        /// <summary>
        /// Last read-queue length that was logged, passed to the specification together with the
        /// current length.
        /// </summary>
        private int _readQueueWorkload;
        private readonly ISpecification<MailboxWorkload> _specification;

        protected ManyReadOneWriteAgent(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent = null)
        {
            _logAgent = logAgent;
            _specification = new MailboxWorkloadSpecification(MaxReadQueueCount);
            Name = Agent.NameFromType(this);
            _registrator = new MessageRegistrator(Name);
            _self = Agent.Start<InternalMessage>(
                Name,
                Handle,
                errorHandler.Send,
                logAgent is not null ?  logAgent.Send : null);

            _workers = Enumerable.Range(0, Environment.ProcessorCount)                    
                    .Select(i => Agent.Start<InternalMessage>(Name + "/worker" + (i+1),
                        HandlePart,
                        errorHandler.Send,
                        logAgent is not null ? logAgent.Send : null)).ToList();


            // Messages without a registered handler go to UnhandledMessage, which by default
            // rethrows.
            _registrator.RegisterUnhandledMessageHandler(UnhandledMessage);
        }

        private async Task HandlePart(InternalMessage arg)
        {
            // A read hands the handler's result to the TaskCompletionSource awaited in Ask.
            if (arg.IsWriting == false)
            {
                var tcs = arg.CompletionSource;

                try
                {
                    var result = await _registrator.HandleAsk(arg.Message);
                    tcs.SetResult(result);
                }
                catch (Exception ex)
                {
                    // The asker gets the error; rethrown, it also reaches the error handler.
                    tcs.SetException(ex);
                    throw;
                }
                finally
                {
                    // Every worker reports completion back to the coordinator, also when the
                    // handler fails, so it can release the next queued work.
                    await _self.Send(InternalMessage.AsCompleted());
                }
                return;
            }

            try
            {
                await _registrator.Handle(arg.Message);
            }
            finally
            {
                await _self.Send(InternalMessage.AsCompleted());
            }
        }

        private async Task Handle(InternalMessage arg)
        {
            // Writes map to 0 and reads to 1; completion notices fail both guarded cases and fall
            // through to the default branch.
            int index = arg.IsWriting == false ? 1 : 0;
            

            switch (index)
            {
                case 0 when arg.IsCompleted == false:
                    await HandleWrite();
                    break;
                case 1 when arg.IsCompleted == false:
                    await HandleRead();
                    break;
                default:{
                    switch(_state.Operation)
                    {                    
                        // A completion notice while idle has no in-flight work to match, so it is
                        // rejected.
                        case Operation.Idle:                                               
                            throw new NotSupportedException();
                        // More than one read was sent and one of them has finished.
                        case Operation.SendRead when _state.ReadingCount > 1:
                            _state = State.SendRead(_state.Index, _state.ReadingCount - 1);
                            break;
                        // The last in-flight read or the running write has finished, and queued
                        // writes take priority, so one of them is dispatched alone.
                        case Operation.SendRead when _writeQueue.Count > 0:
                        case Operation.SendWrite when _writeQueue.Count > 0:
                            await _workers[_state.Index].Send(_writeQueue.Dequeue());
                            _state = State.SendWrite(Next(_state.Index));
                            break;
                        case Operation.SendRead when _readQueue.Count > 0:
                        case Operation.SendWrite when _readQueue.Count > 0:
                            // All queued reads are sent together, one per worker from the saved
                            // index on, and become the new in-flight read count.
                            await Task.WhenAll(_readQueue.Select((msg, i) => _workers[(_state.Index + i) % _workers.Count].Send(msg)));
                            // For example, with 4 workers, index 2 and three queued reads, the
                            // reads go to workers 2, 3 and 0, the next index becomes (2 + 3) % 4 =
                            // 1 and the read count becomes 3; when there are more reads than
                            // workers they wrap, so one worker gets several.
                            _state = State.SendRead((_state.Index + _readQueue.Count) % _workers.Count, _readQueue.Count);
                            _readQueue.Clear();
                            break;
                        case Operation.SendRead:
                        case Operation.SendWrite:
                            // Nothing is in flight or queued, so the coordinator goes idle and
                            // keeps its round-robin position.
                            _state = State.Idle(_state.Index);
                            break;
                    }
                    break;
                }
            }

            async Task HandleRead()
            {
                switch (_state.Operation)
                {
                    case Operation.Idle:
                        await _workers[_state.Index].Send(arg);
                        _state = State.SendRead(Next(_state.Index), 1);
                        break;
                    // New reads join running reads only while no write is waiting, so a steady
                    // stream of reads cannot keep a queued write from its turn.
                    case var _ when _state.Operation == Operation.SendRead && _writeQueue.Count == 0:
                        await _workers[_state.Index].Send(arg);
                        _state = State.SendRead(Next(_state.Index), _state.ReadingCount + 1);
                        break;
                    // Reads that arrive during a write or behind a queued write wait here and are
                    // released together once no writes remain queued.
                    default:
                        if (_logAgent is not null)
                        {
                            var workload = new MailboxWorkload(_readQueue.Count, _readQueueWorkload);

                            if (_specification.IsSatisfied(workload))
                            {
                                await _logAgent.Send(new LogMessage(Resources.ReadQueueWorkloadMessage, Name, workload.CurrentInputQueueCount));
                                _readQueueWorkload = workload.CurrentInputQueueCount;
                            }
                        }
                        _readQueue.Enqueue(arg);
                        break;

                }
            }

            async Task HandleWrite()
            {
                switch(_state.Operation)
                {
                    case Operation.Idle:
                        await _workers[_state.Index].Send(arg);
                        _state = State.SendWrite(Next(_state.Index));
                        break;
                    // Any in-flight work makes the write wait until a completion notice finds
                    // nothing else running.
                    case Operation.SendRead:
                    case Operation.SendWrite:
                        _writeQueue.Enqueue(arg);
                        break;
                }
            }
        }

        /// <summary>
        /// Wraps around, so with 4 workers index 3 goes back to 0.
        /// </summary>
        private int Next(int index) => (index + 1) % _workers.Count;

        public string Name { get; }

        /// <summary>
        /// Every Send is treated as a write and runs exclusively.
        /// </summary>
        public Task Send(object message) => _self.Send(new InternalMessage(message, true));
        public StopWaiting Stop() => new StopWaiting(StopAgents());

        public async Task<TResult> Ask<TResult>(object message)
        {
            // RunContinuationsAsynchronously keeps the caller's continuation from running inline
            // on the worker that sets the result.
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _self.Send(new InternalMessage(message, false, tcs));
            // The cast throws if the handler's result is not a TResult.
            return (TResult)(await tcs.Task);
        }

        protected void RegisterHandler<TMessage>(Func<TMessage, Task> handle) => _registrator.RegisterHandler(handle);

        protected void RegisterHandler<TMessage>(Action<TMessage> handle) => _registrator.RegisterHandler(handle);

        protected void RegisterAskHandler<TMessage, TResult>(Func<TMessage, TResult> handle) => _registrator.RegisterAskHandler<TMessage, TResult>(handle);
        protected void RegisterAskHandler<TMessage, TResult>(Func<TMessage, Task<TResult>> handle) => _registrator.RegisterAskHandler<TMessage, TResult>(handle);


        protected virtual Task UnhandledMessage(UnhandledMessageException exception) => throw exception;            


        /// <summary>
        /// The coordinator is stopped and awaited first, then all workers are stopped together.
        /// </summary>
        private async Task StopAgents()
        {
            await _self.Stop().CompletionTask;
            await Task.WhenAll(_workers.Select(item => item.Stop().CompletionTask));
        }
    }
}
