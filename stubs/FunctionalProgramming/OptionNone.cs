// Stand-in for the FunctionalProgramming library: Prelude.None, which converts to any Option<T>.
namespace FunctionalProgramming;

public readonly struct OptionNone
{
}
