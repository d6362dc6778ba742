/*
 * Lets callers send, post and ask with one fixed message type by forwarding every call to a
 * private untyped ReplyAgent. That inner agent owns the mailbox and all state. Its handlers cast
 * each object back to TMessage before calling the typed delegates.
 */
using System.Threading.Tasks.Dataflow;
using AgentModel.Contract;

namespace AgentModel;

/// <summary>
/// Typed reply agent; it hands every message on to an untyped ReplyAgent, which owns the mailbox.
/// </summary>
internal class ReplyAgent<TMessage> : IReplyAgent<TMessage>
{
    private readonly ReplyAgent _agent;

    public string Name => _agent.Name;

    public Task Send(TMessage message) => _agent.Send(message!);

    public bool Post(TMessage message) => _agent.Post(message!);

    public Task<TResult> Ask<TResult>(TMessage message) => _agent.Ask<TResult>(message!)!;

    public StopWaiting Stop() => _agent.Stop();

    internal ReplyAgent(
        string name,
        Func<TMessage, Task> handle,
        Func<TMessage, Task<object>> handleAsk,
        ExecutionDataflowBlockOptions options,
        Func<Exception, Task>? unhandledErrorCallback,
        Func<LogMessage, Task>? writeLogMessage)
    {
        // The casts back to TMessage hold because the inner agent is private and only receives
        // messages through this wrapper's typed methods.
        _agent = new ReplyAgent(
            name,
            message => handle((TMessage)message),
            message => handleAsk((TMessage)message),
            options,
            unhandledErrorCallback,
            writeLogMessage);
    }
}
