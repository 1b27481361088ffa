using Die.Core.Dice;

namespace Die.Core.Combat;

/// <summary>
/// A fully inspectable, serializable view of an in-memory combat state at a decision boundary.
/// All combatants, the locked roll, per-die hero state, and Relay pins are included.
/// This record is runtime-only and is never persisted; persistence continues to use the hidden-die
/// <see cref="CombatState"/> model.
/// </summary>
public sealed record CombatSequenceState(
    int RoundNumber,
    CombatPhase Phase,
    int RerollsRemaining,
    int PartyMana,
    IReadOnlyDictionary<string, CombatantForecast> Combatants,
    RelayState Relay,
    IReadOnlyDictionary<string, RevealedHeroDie>? HeroDice = null);
