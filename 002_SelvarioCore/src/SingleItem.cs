using System.Collections;

namespace Selvario.Core;

/// <summary>One value seen as a list of one, for checks that take a set.</summary>
public sealed class SingleItem<T>(T item) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator() { yield return item; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
