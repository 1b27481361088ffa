using Die.Core.State;

namespace Die.Core.Combat;

/// <summary>
/// A combatant as a forecast sees it at one moment of the turn.
/// </summary>
public sealed record CombatantForecast(
    string Id,
    int Health,
    int MaxHealth,
    int Shield,
    bool IsAlive,
    IReadOnlyDictionary<string, int> Statuses,
    IReadOnlyList<PetrifiedFaceState> PetrifiedFaces,
    CounterattackState? Counterattack = null);

/// <summary>
/// The outcome of the player's pending actions and of the enemy turn that follows them.
/// </summary>
public sealed record CombatForecast(
    IReadOnlyDictionary<string, CombatantForecast> BeforeEnemyTurn,
    IReadOnlyDictionary<string, CombatantForecast> AfterEnemyTurn,
    IReadOnlyList<GameEvent> ActionEvents,
    IReadOnlyList<GameEvent> EnemyEvents,
    RelayState BeforeRelay = null);
