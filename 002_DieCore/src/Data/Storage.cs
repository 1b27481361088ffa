namespace Die.Core.Data;

/// <summary>
/// Legality verdict for an encounter.
/// </summary>
public sealed record EncounterLegality(bool Allowed, string? Reason = null);

/// <summary>
/// One planner checkpoint.
/// </summary>
public sealed record EncounterPlanCheckpoint(
    int NodeNumber,
    string ContextKey,
    string[] MonsterIds,
    bool IsBoss
);
