// Stand-in for the FunctionalProgramming library: the functions that build options and tries.
namespace FunctionalProgramming;

public static class Prelude
{
    public static OptionNone None => default;

    public static Option<T> Some<T>(T value) => new(value);

    public static Option<T> AsOption<T>(this T? value) where T : class => value;

    /// <summary>
    /// Runs the function; a synchronous throw and a faulted task are both caught in the result.
    /// </summary>
    public static TryTask TryCatch(Func<Task> func)
    {
        try
        {
            return new TryTask(func());
        }
        catch (Exception ex)
        {
            return new TryTask(Task.FromException(ex));
        }
    }

    public static Task Ignore<T>(this Task<T> task) => task;
}
