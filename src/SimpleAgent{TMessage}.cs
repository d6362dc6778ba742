using System.Threading.Tasks.Dataflow;
using AgentModel.Contract;

namespace AgentModel;

/// <summary>
/// Typed counterpart of SimpleAgent: a typed ReplyAgent that is never asked.
/// </summary>
internal sealed class SimpleAgent<TMessage> : ReplyAgent<TMessage>, ISyncAgent<TMessage>
{
    internal SimpleAgent(
        string name,
        Func<TMessage, Task> handle,
        ExecutionDataflowBlockOptions options,
        Func<Exception, Task>? unhandledErrorCallback,
        Func<LogMessage, Task>? writeLogMessage)
        : base(name, handle, null!, options, unhandledErrorCallback, writeLogMessage)
    {
    }
}
