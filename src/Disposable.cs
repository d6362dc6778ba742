/*
 * Runs its action on the first Dispose only. If the action throws, _disposed stays false and the
 * next Dispose runs it again.
 */
namespace AgentModel;

public class Disposable : IDisposable
{
    private readonly Action _action;
    private bool _disposed;

    public static Disposable Empty => new(() => { });

    private Disposable(Action action)
    {
        _action = action;
    }

    public static Disposable Create(Action action) => new(action);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _action();
        _disposed = true;
    }
}
