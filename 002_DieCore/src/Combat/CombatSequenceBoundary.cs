namespace Die.Core.Combat;

/// <summary>
/// The concrete action limit represented by a completed prefix.
/// </summary>
public enum CombatSequenceLimitKind
{
    /// <summary>
    /// Stop before the action at ActionIndex runs; its events are not yet in the prefix.
    /// </summary>
    BeforeAction,
    AfterAction,
    AfterSetup,
    AfterCompleteRound,
    AfterCombatComplete,
    /// <summary>
    /// Stops mid-action; CombatSequenceBoundary.IsPartialAction marks such a prefix.
    /// </summary>
    InsideAction
}

/// <summary>
/// Describes the repeatable boundary selected by sequence control.
/// </summary>
public sealed record CombatSequenceBoundary(
    CombatSequenceLimitKind Kind,
    int ActionIndex,
    int? ChoiceCount,
    IReadOnlyList<string> RequiredHeroIds,
    bool IsPartialAction);
