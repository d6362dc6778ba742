using System.Threading.Channels;

namespace AgentModel.Tests;

/// <summary>
/// An agent that collects what it receives, so a test can await each item.
/// </summary>
internal sealed class Sink<T>
{
    private readonly Channel<T> _items = Channel.CreateUnbounded<T>();

    public IAgent<T> Agent { get; }

    public Sink() => Agent = AgentModel.Agent.Start<T>(typeof(T).Name, item => _items.Writer.WriteAsync(item).AsTask());

    public Task<T> Next() => _items.Reader.ReadAsync().AsTask().Within();

    public bool TryNext(out T item) => _items.Reader.TryRead(out item!);
}

internal static class Wait
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    public static Task Within(this Task task) => task.WaitAsync(Limit);

    public static Task<T> Within<T>(this Task<T> task) => task.WaitAsync(Limit);

    public static TaskCompletionSource Source() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Signals this side and waits for the other, so it ends only while both run at once.
    /// </summary>
    public static async Task Meet(TaskCompletionSource mine, TaskCompletionSource other)
    {
        mine.TrySetResult();
        await other.Task.Within();
    }
}

/// <summary>
/// Runs handlers through one await and notes when two of them were in flight at once.
/// </summary>
internal sealed class OverlapProbe
{
    private int _inFlight;

    public bool Overlapped { get; private set; }

    public async Task Run(Action handle)
    {
        if (Interlocked.Increment(ref _inFlight) > 1) Overlapped = true;
        await Task.Yield();
        Interlocked.Decrement(ref _inFlight);
        handle();
    }
}
