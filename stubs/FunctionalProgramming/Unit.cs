// Stand-in for the FunctionalProgramming library: the type that has one value.
namespace FunctionalProgramming;

public readonly struct Unit
{
    public static readonly Unit Default = default;
}
