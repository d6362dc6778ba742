// Stand-in for the FunctionalProgramming library: an immutable list over ImmutableList<T>.
using System.Collections;
using System.Collections.Immutable;

namespace FunctionalProgramming;

public sealed class FList<T> : IEnumerable<T>
{
    private readonly ImmutableList<T> _items;

    internal FList(ImmutableList<T> items)
    {
        _items = items;
    }

    public static FList<T> Empty { get; } = new(ImmutableList<T>.Empty);

    public static implicit operator FList<T>(FListEmpty _) => Empty;

    public bool IsEmpty => _items.IsEmpty;

    public FList<T> AddFirst(T item) => new(_items.Insert(0, item));

    public FList<T> Reverse() => new(_items.Reverse());

    /// <summary>
    /// Awaits func for each item in order.
    /// </summary>
    public async Task ForEach(Func<T, Task> func)
    {
        foreach (var item in _items)
            await func(item);
    }

    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
