// Stand-in for the FunctionalProgramming library: builds immutable lists.
using System.Collections.Immutable;

namespace FunctionalProgramming;

public static class FList
{
    /// <summary>
    /// Converts to the empty list of any item type.
    /// </summary>
    public static FListEmpty Empty => default;

    public static FList<T> CreateRange<T>(IEnumerable<T> items) => new(ImmutableList.CreateRange(items));
}
