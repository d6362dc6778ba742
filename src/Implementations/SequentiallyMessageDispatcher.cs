/*
 * Pairs an existing agent with a registrator: handler registrations go to the registrator, while
 * Name, Send and Stop pass straight to the agent. Nothing here links the two; the caller supplies
 * both.
 */
using AgentModel.Contract;

namespace AgentModel.Implementations;

internal class SequentiallyMessageDispatcher : ISequentiallyMessageDispatcher
{
    private readonly MessageRegistrator _messageRegistrator;
    private readonly IAgent _self;

    internal SequentiallyMessageDispatcher(IAgent self, MessageRegistrator messageRegistrator)
    {
        _messageRegistrator = messageRegistrator;
        _self = self;
    }

    public void RegisterHandler<TMessage>(Func<TMessage, Task> handle)
    {
        _messageRegistrator.RegisterHandler(handle);
    }

    public void RegisterHandler<TMessage>(Action<TMessage> handle)
    {
        _messageRegistrator.RegisterHandler(handle);
    }

    public string Name => _self.Name;

    public Task Send(object message) => _self.Send(message);

    public StopWaiting Stop() => _self.Stop();
}
