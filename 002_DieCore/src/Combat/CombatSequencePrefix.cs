namespace Die.Core.Combat;

/// <summary>
/// The result of advancing a combat sequence by N actions.
/// </summary>
public sealed record CombatSequencePrefix(
    int CompletedActions,
    IReadOnlyList<GameEvent> ActionEvents,
    CombatSequenceState State,
    IReadOnlyList<CombatAction> NextActions);
