// Stand-in for the FunctionalProgramming library: FList.Empty, which converts to any FList<T>.
namespace FunctionalProgramming;

public readonly struct FListEmpty
{
}
