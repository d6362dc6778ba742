// Stand-in for the FunctionalProgramming library: the result of Prelude.TryCatch.
namespace FunctionalProgramming;

public readonly struct TryTask
{
    private readonly Task _task;

    internal TryTask(Task task)
    {
        _task = task;
    }

    /// <summary>
    /// Runs the action when the task ends, whether or not it failed.
    /// </summary>
    public TryTask Finally(Action action) => new(RunFinally(_task, action));

    /// <summary>
    /// Hands a caught exception on to handle; the returned task ends after it.
    /// </summary>
    public async Task MatchError(Func<Exception, Task> handle)
    {
        try
        {
            await _task;
        }
        catch (Exception ex)
        {
            await handle(ex);
        }
    }

    private static async Task RunFinally(Task task, Action action)
    {
        try
        {
            await task;
        }
        finally
        {
            action();
        }
    }
}
