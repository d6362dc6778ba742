/*
 * Declares three dispatcher agents whose handlers are registered per message type parameter.
 */
namespace AgentModel.Implementations;

using AgentModel.Messages;
using Contract;

/// <summary>
/// Accepts only messages with a CompletionHeader, and limits handler message types to them.
/// </summary>
public interface IMessageDispatcherWaitingForConfirmation : IAgent<Message<CompletionHeader>> {
    void RegisterHandler<TMessage>(Func<TMessage, Task> handle)
        where TMessage : Message<CompletionHeader>;
    void RegisterHandler<TMessage>(Action<TMessage> handle)
        where TMessage : Message<CompletionHeader>;
    /// <summary>
    /// Every registration comes as an async delegate and a synchronous action; the Sequentially
    /// pair takes the same shapes.
    /// </summary>
    void RegisterSequentiallyHandler<TMessage>(Func<TMessage, Task> handle)
        where TMessage : Message<CompletionHeader>;
    void RegisterSequentiallyHandler<TMessage>(Action<TMessage> handle)
        where TMessage : Message<CompletionHeader>;
}

/// <summary>
/// Places no constraint on TMessage and extends the non-generic IAgent.
/// </summary>
public interface IParallelMessageDispatcherByType : IAgent {
    void RegisterHandler<TMessage>(Func<TMessage, Task> handle);
    void RegisterHandler<TMessage>(Action<TMessage> handle);
    void RegisterSequentiallyHandler<TMessage>(Func<TMessage, Task> handle);
    void RegisterSequentiallyHandler<TMessage>(Action<TMessage> handle);
}

/// <summary>
/// Offers only the plain registration pair, with no Sequentially variants.
/// </summary>
public interface ISequentiallyMessageDispatcher : IAgent {
    void RegisterHandler<TMessage>(Func<TMessage, Task> handle);
    void RegisterHandler<TMessage>(Action<TMessage> handle);
}
