/*
 * Factory and naming helpers for dataflow-backed agents. Each Start, StartSync and StartAsParallel
 * overload builds a SimpleAgent or ReplyAgent from the caller's handlers and an
 * ExecutionDataflowBlockOptions. In those options, a null scheduler becomes TaskScheduler.Default
 * and singleProducer becomes SingleProducerConstrained. The error and log callbacks pass through
 * unchanged, null included. The naming helpers derive agent names from full type names, and the
 * base agent classes use them to name their inner agents.
 */
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using AgentModel.Contract;

namespace AgentModel;

public static class Agent
{
    /// <summary>
    /// Builds an untyped agent over a single handler that receives every message as object.
    /// </summary>
    public static IAgent Start(
        string name,
        Func<object, Task> handle,
        Func<Exception, Task>? errorCallback = null,
        Func<LogMessage, Task>? writeLogMessage = null,
        TaskScheduler? taskScheduler = null,
        bool singleProducer = false)
        => new SimpleAgent(
            name,
            handle,
            new ExecutionDataflowBlockOptions
            {
                TaskScheduler = taskScheduler ?? TaskScheduler.Default,
                SingleProducerConstrained = singleProducer
            },
            errorCallback,
            writeLogMessage);

    /// <summary>
    /// Untyped agent with a second handler, handleAsk, which returns an object result; built as a
    /// ReplyAgent rather than a SimpleAgent.
    /// </summary>
    public static IReplyAgent Start(
            string name,
            Func<object, Task> handle,
            Func<object, Task<object>> handleAsk,
            Func<Exception, Task>? errorCallback = null,
            Func<LogMessage, Task>? writeLogMessage = null,
            TaskScheduler? taskScheduler = null,
            bool singleProducer = false)
        => new ReplyAgent(
            name,
            handle,
            handleAsk,
            new ExecutionDataflowBlockOptions
            {
                TaskScheduler = taskScheduler ?? TaskScheduler.Default,
                SingleProducerConstrained = singleProducer
            },
            errorCallback,
            writeLogMessage);

    /// <summary>
    /// Typed counterpart of the reply overload; both handlers take TMessage. It is told apart from
    /// the next overload by its third parameter, a Func returning Task&lt;object&gt;.
    /// </summary>
    public static IReplyAgent<TMessage> Start<TMessage>(
        string name,
        Func<TMessage, Task> handle,
        Func<TMessage, Task<object>> handleAsk,
        Func<Exception, Task>? errorCallback = null,
        Func<LogMessage, Task>? writeLogMessage = null,
        TaskScheduler? taskScheduler = null,
        bool singleProducer = false)
        => new ReplyAgent<TMessage>(
            name,
            handle,
            handleAsk,
            new ExecutionDataflowBlockOptions
            {
                TaskScheduler = taskScheduler ?? TaskScheduler.Default,
                SingleProducerConstrained = singleProducer
            },
            errorCallback,
            writeLogMessage);

    /// <summary>
    /// Typed agent without an ask handler, built as SimpleAgent&lt;TMessage&gt;.
    /// </summary>
    public static IAgent<TMessage> Start<TMessage>(
        string name,
        Func<TMessage, Task> handle,
        Func<Exception, Task>? errorCallback = null,
        Func<LogMessage, Task>? writeLogMessage = null,
        TaskScheduler? taskScheduler = null,
        bool singleProducer = false)
        => new SimpleAgent<TMessage>(
            name,
            handle,
            new ExecutionDataflowBlockOptions
            {
                TaskScheduler = taskScheduler ?? TaskScheduler.Default,
                SingleProducerConstrained = singleProducer
            },
            errorCallback,
            writeLogMessage);

    /// <summary>
    /// Builds exactly the same SimpleAgent&lt;TMessage&gt;, with the same options, as
    /// Start&lt;TMessage&gt;; only the returned interface differs, ISyncAgent&lt;TMessage&gt;.
    /// </summary>
    public static ISyncAgent<TMessage> StartSync<TMessage>(
        string name,
        Func<TMessage, Task> handle,
        Func<Exception, Task>? errorCallback = null,
        Func<LogMessage, Task>? writeLogMessage = null,
        TaskScheduler? taskScheduler = null,
        bool singleProducer = false)
        => new SimpleAgent<TMessage>(
            name,
            handle,
            new ExecutionDataflowBlockOptions
            {
                TaskScheduler = taskScheduler ?? TaskScheduler.Default,
                SingleProducerConstrained = singleProducer
            },
            errorCallback,
            writeLogMessage);

    /// <summary>
    /// Untyped counterpart of StartSync&lt;TMessage&gt;: the same SimpleAgent as the untyped Start,
    /// exposed as ISyncAgent.
    /// </summary>
    public static ISyncAgent StartSync(
        string name,
        Func<object, Task> handle,
        Func<Exception, Task>? errorCallback = null,
        Func<LogMessage, Task>? writeLogMessage = null,
        TaskScheduler? taskScheduler = null,
        bool singleProducer = false)
        => new SimpleAgent(
            name,
            handle,
            new ExecutionDataflowBlockOptions
            {
                TaskScheduler = taskScheduler ?? TaskScheduler.Default,
                SingleProducerConstrained = singleProducer
            },
            errorCallback,
            writeLogMessage);

    /// <summary>
    /// MaxDegreeOfParallelism is set to the processor count, so the dataflow block may run handle
    /// for several messages at once. Handlers must therefore tolerate concurrent calls and messages
    /// finishing out of order.
    /// </summary>
    public static IAgent<TMessage> StartAsParallel<TMessage>(
        string name,
        Func<TMessage, Task> handle,
        Func<Exception, Task>? errorCallback = null,
        Func<LogMessage, Task>? writeLogMessage = null,
        TaskScheduler? taskScheduler = null,
        bool singleProducer = false)
    {
        // Only null or TaskScheduler.Default is accepted; any other scheduler throws an
        // ArgumentException that has no message.
        if (taskScheduler is not null && taskScheduler != TaskScheduler.Default)
            throw new ArgumentException();

        return new SimpleAgent<TMessage>(
            name,
            handle,
            new ExecutionDataflowBlockOptions
            {
                TaskScheduler = taskScheduler ?? TaskScheduler.Default,
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                SingleProducerConstrained = singleProducer
            },
            errorCallback,
            writeLogMessage);
    }

    /// <summary>
    /// Untyped counterpart of StartAsParallel&lt;TMessage&gt;, with the same scheduler check and
    /// the same processor-count parallelism.
    /// </summary>
    public static IAgent StartAsParallel(
        string name,
        Func<object, Task> handle,
        Func<Exception, Task>? errorCallback = null,
        Func<LogMessage, Task>? writeLogMessage = null,
        TaskScheduler? taskScheduler = null,
        bool singleProducer = false)
    {
        if (taskScheduler is not null && taskScheduler != TaskScheduler.Default)
            throw new ArgumentException();

        return new SimpleAgent(
            name,
            handle,
            new ExecutionDataflowBlockOptions
            {
                TaskScheduler = taskScheduler ?? TaskScheduler.Default,
                MaxDegreeOfParallelism = Environment.ProcessorCount,
                SingleProducerConstrained = singleProducer
            },
            errorCallback,
            writeLogMessage);
    }

    /// <summary>
    /// Uses the namespace-qualified type name; for example, NameFromType&lt;Disposable&gt;() gives
    /// "AgentModel.Disposable".
    /// </summary>
    public static string NameFromType<TType>()
        => typeof(TType).FullName!;

    /// <summary>
    /// Uses the runtime type, so when a base agent constructor passes this, the name is the
    /// concrete subclass's, not the base's.
    /// </summary>
    public static string NameFromType(object agentOwner)
        => agentOwner.GetType().FullName!;

    /// <summary>
    /// For example, NameAsChild&lt;Disposable&gt;("worker") gives "AgentModel.Disposable/worker".
    /// </summary>
    public static string NameAsChild<TType>(string childName)
        => typeof(TType).FullName + "/" + childName;
}
