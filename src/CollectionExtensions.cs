/*
 * Wraps sequences in Collection. An ImmutableArray matches the IEnumerable constructor, so it is
 * copied.
 */
using System.Collections.Immutable;

namespace AgentModel;

internal static class CollectionExtensions
{
    public static Collection<TElement> ToCollection<TElement>(this IEnumerable<TElement> elements) =>
        new(elements);

    public static Collection<TElement> ToCollection<TElement>(this ImmutableArray<TElement> elements) =>
        new(elements);
}
