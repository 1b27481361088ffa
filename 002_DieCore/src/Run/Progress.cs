/*
 * Immutable records for run progress: an equipment face copy step, run statistics, and a history
 * entry linking a run's start checkpoint to its statistics.
 */
using System.Security.Cryptography;

namespace Die.Core.Run;


public sealed record EquipmentFaceCopyCheckpoint(
    int Index,
    int SourceSide,
    int DestinationSide
);


/// <summary>
/// Defaults give a new run zero counts, with CompleteTracking true.
/// </summary>
public sealed record RunStatistics(
    int BattlesWon = 0,
    int BossesWon = 0,
    int BattleRounds = 0,
    int HeroDeaths = 0,
    bool CompleteTracking = true
);


public sealed record RunHistoryCheckpoint(
    int Version,
    string RunId,
    DateTimeOffset StartedAtUtc,
    RunCheckpoint StartingCheckpoint,
    RunStatistics Statistics
);
