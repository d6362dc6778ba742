/*
 * Declares an event store driven by EventStoreCommand messages, either sent with no reply or asked
 * for a typed result.
 */
namespace AgentModel.Implementations;

using AgentModel.Contract;
using AgentModel.Messages.EventStore;

public interface IEventStore {
    Task Send(EventStoreCommand message);
    StopWaiting Stop();
    Task<TResult> Ask<TResult>(EventStoreCommand message);
}
