/*
 * Immutable snapshot of one run's achievement tracking: identity, owner, won nodes, earned
 * entries, hero colors and loss flags.
 */
using Die.Core.Data;

namespace Die.Core.Run;

/// <summary>
/// Record equality compares the array members by reference, so equal contents in separate arrays
/// compare unequal.
/// </summary>
public sealed record RunAchievementCheckpoint(
    int Version,
    string RunId,
    string Owner,
    bool Disabled,
    bool WholeRunTracked,
    int[] WonNodes,
    string[] Earned,
    HeroRole[] StartingColors,
    HeroRole[] WinningColors,
    bool AnyDeath,
    bool CurrentBattleHealthLost);
