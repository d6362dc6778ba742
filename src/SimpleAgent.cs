using System.Threading.Tasks.Dataflow;
using AgentModel.Contract;

namespace AgentModel;

/// <summary>
/// A ReplyAgent that is never asked: it only handles sent and posted messages.
/// </summary>
internal sealed class SimpleAgent : ReplyAgent, ISyncAgent
{
    internal SimpleAgent(
        string name,
        Func<object, Task> handle,
        ExecutionDataflowBlockOptions options,
        Func<Exception, Task>? unhandledErrorCallback,
        Func<LogMessage, Task>? writeLogMessage)
        : base(name, handle, null!, options, unhandledErrorCallback, writeLogMessage)
    {
    }
}
