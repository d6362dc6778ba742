/*
 * Read-only sequence wrapper. The IEnumerable constructor copies the elements into an array. The
 * params constructor and the implicit array conversion keep the given array itself, so later
 * writes to that array show through.
 */
using System.Collections;

namespace AgentModel;

internal sealed class Collection<TElement> : IEnumerable<TElement>
{
    private readonly IReadOnlyCollection<TElement> _elements;

    public Collection(IEnumerable<TElement> elements)
    {
        _elements = elements.ToArray();
    }

    public Collection(params TElement[] elements)
    {
        _elements = elements;
    }

    public static implicit operator Collection<TElement>(TElement[] elements) => new(elements);

    public IEnumerator<TElement> GetEnumerator() => _elements.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _elements.GetEnumerator();
}
