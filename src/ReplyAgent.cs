/*
 * Runs an agent's mailbox on one dataflow ActionBlock whose queue holds a message paired with an
 * optional reply source. Send and Post enqueue without a source, while Ask enqueues with one and
 * awaits it. The block body may log mailbox growth, then calls handleAsk when a reply source is
 * present and handle otherwise. Stop completes the block and copies its final state into a
 * separate completion source, which an error with no callback also faults.
 */
using System.Threading.Tasks.Dataflow;
using AgentModel.Contract;
using AgentModel.Messages;
using AgentModel.Properties;

namespace AgentModel;

internal class ReplyAgent : IReplyAgent
{
    private readonly ActionBlock<(object, TaskCompletionSource<object>?)> _actionBlock;
    private readonly TaskCompletionSource _tcs;
    private int _mailboxWorkload;

    public string Name { get; }

    public async Task Send(object message)
    {
        // SendAsync returns false once Stop has completed the block, so sending to a stopped agent
        // throws rather than losing the message silently.
        if (!await _actionBlock.SendAsync((message, null)))
        {
            throw new AgentWasStoppedException(string.Format(Resources.AgentWasStopped, Name, message));
        }
    }
    
    public bool Post(object message)
    {
        // Unlike Send, refusal is reported as false rather than thrown.
        return _actionBlock.Post((message, null));
    }

    public async Task<TResult?> Ask<TResult>(object message)
    {
        // RunContinuationsAsynchronously keeps the caller's code after the await from running
        // inline on the block's processing thread when the result is set.
        var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!await _actionBlock.SendAsync((message, tcs)))
        {
            throw new AgentWasStoppedException(string.Format(Resources.AgentWasStopped, Name, message));
        }
        return (TResult?)await tcs.Task;
    }

    public StopWaiting Stop()
    {
        _actionBlock.Complete();
        // Only one of these three continuations runs, matching how the block finished; TrySet
        // leaves an earlier fault set by the error path in place.
        _actionBlock.Completion.ContinueWith(_ => _tcs.TrySetResult(), TaskContinuationOptions.OnlyOnRanToCompletion);
        _actionBlock.Completion.ContinueWith(t => _tcs.TrySetException(t.Exception!), TaskContinuationOptions.OnlyOnFaulted);
        _actionBlock.Completion.ContinueWith(_ => _tcs.TrySetCanceled(), TaskContinuationOptions.OnlyOnCanceled);
        return new StopWaiting(_tcs.Task);
    }

    internal ReplyAgent(
        string name,
        Func<object, Task> handle,
        Func<object, Task<object>> handleAsk,
        ExecutionDataflowBlockOptions options,
        Func<Exception, Task>? unhandledErrorCallback,
        Func<LogMessage, Task>? writeLogMessage) 
    {
        Name = name;
        _tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var specification = new MailboxWorkloadSpecification(100);
        _actionBlock = new(async message =>
        {
            // "Ask" pattern is a scenario where the caller blocks the
            // asynchronous workflow while awaiting a response from the agent.
            // This is why these tasks have a TaskCompletionSource.
            var (msg, reply) = message;
            try
            {
                if (writeLogMessage is not null)
                {
                    // _mailboxWorkload keeps the queue length last logged; the specification built
                    // with 100 compares it with the current InputCount to decide whether to log
                    // and record the new level.
                    var workload = new MailboxWorkload(
                        _actionBlock.InputCount,
                        _mailboxWorkload);

                    if (specification.IsSatisfied(workload))
                    {
                        await writeLogMessage(new (Resources.MailboxWorkloadMessage, name, workload.CurrentInputQueueCount));
                        _mailboxWorkload = workload.CurrentInputQueueCount;
                    }
                }
                
                if (reply is not null)
                {
                    var result = await handleAsk(msg);
                    reply.TrySetResult(result);
                }
                else
                {
                    await handle(msg);
                }
            }
            catch (Exception ex)
            {
                // communicate the error to the caller blocked on an Ask
                reply?.TrySetException(ex);

                // If we are dealing with the error agent we would miss these messages 
                // so we will force them to complete before propagating the error through
                // the system
                if (msg is Message<CompletionHeader> completionMessage)
                {
                    completionMessage.Header.Complete();
                }
                
                if (unhandledErrorCallback is not null)
                {
                    // The continuation runs only when the callback faults, and then logs that
                    // fault's inner exception if a log writer was given.
                    await unhandledErrorCallback(ex)
                       .ContinueWith(
                            t => writeLogMessage?.Invoke(new LogError(t.Exception!.InnerException!)) 
                              ?? Task.CompletedTask,
                            TaskContinuationOptions.OnlyOnFaulted)
                       .Unwrap();
                    
                    return;
                }
                
                // With no error callback, the failure faults the task that Stop returns, while the
                // block keeps running because the exception is caught here.
                _tcs.TrySetException(ex);
            }
        }, options);
    }
}
