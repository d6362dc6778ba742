// Stand-in for the FunctionalProgramming library: a value that may be missing.
namespace FunctionalProgramming;

public readonly struct Option<T>
{
    private readonly T _value;
    private readonly bool _isSome;

    internal Option(T value)
    {
        _value = value;
        _isSome = true;
    }

    /// <summary>
    /// A null value gives None.
    /// </summary>
    public static implicit operator Option<T>(T? value) => value is null ? default : new(value!);

    public static implicit operator Option<T>(OptionNone _) => default;

    public Option<T> Where(Func<T, bool> predicate) => _isSome && predicate(_value) ? this : default;

    public Option<T> Tap(Action<T> action)
    {
        if (_isSome)
            action(_value);
        return this;
    }

    public async Task<Option<T>> Tap(Func<T, Task> func)
    {
        if (_isSome)
            await func(_value);
        return this;
    }

    public Option<T> IfNone(Action action)
    {
        if (!_isSome)
            action();
        return this;
    }

    public TResult Match<TResult>(Func<T, TResult> Some, Func<TResult> None) => _isSome ? Some(_value) : None();
}
