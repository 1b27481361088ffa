namespace Die.Core.Random;

/// <summary>
/// Where the battle's chance comes from: a number from 0 up to, not including, the bound.
/// </summary>
public interface IRandomSource
{
    int Next(int exclusiveMax);
}

/// <summary>
/// Random numbers that repeat for the same seed.
/// </summary>
public sealed class SeededRandomSource(int seed) : IRandomSource
{
    private readonly System.Random _random = new(seed);

    public int Next(int exclusiveMax) => _random.Next(exclusiveMax);
}
