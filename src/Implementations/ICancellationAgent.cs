/*
 * Declares an agent that hands out disposable cancellation sources, cancels them, and starts or
 * stops its watching.
 */
namespace AgentModel.Implementations;

public interface ICancellationAgent {
    Task<DisposableCancellation> CreateCancellationSource();
    Task Cancel();
    Task StartWatching();
    Task StopWatching();
}
