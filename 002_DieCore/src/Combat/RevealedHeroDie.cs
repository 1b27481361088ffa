using Die.Core.Dice;

namespace Die.Core.Combat;

/// <summary>
/// Per-die inspect data for a revealed hero die.
/// </summary>
public sealed record RevealedHeroDie(
    Face Face,
    int Value,
    bool IsUsed,
    bool IsLocked,
    bool CanReroll,
    bool IsFaceAvailable,
    bool WillSkipNextRound = false,
    IReadOnlyDictionary<int, int>? GrowthPips = null);
