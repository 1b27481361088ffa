/*
 * Game event recording the effects of one resolved combat action; mana and reroll amounts default
 * to zero when omitted.
 */
namespace Die.Core.Combat;

public sealed record CombatActionResolvedEvent(
    long ActionId,
    ActionOrigin Origin,
    string ActorId,
    string FaceId,
    int HealthDamage,
    int ShieldGained,
    int Healed,
    int BuffGained,
    int ManaGained = 0,
    int ManaSpent = 0,
    int RerollsGained = 0) : GameEvent;
