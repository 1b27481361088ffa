using System.Collections;

namespace Die.Core.Dice;

/// <summary>
/// A value that may be absent, enumerated as zero or one item.
/// </summary>
public sealed class Optional<T>(T? value) : IEnumerable<T>
{
    public IEnumerator<T> GetEnumerator()
    {
        if (value is not null) yield return value;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
