/*
 * Immutable GameEvent records carrying combat changes: raised maximum health, queued enemy
 * triggers, hatched summons, and faces petrified or restored.
 */
using Die.Core.State;

namespace Die.Core.Combat;

public sealed record MaxHealthIncreasedEvent(string CombatantId, int Amount, int MaxHealth) : GameEvent;

public sealed record EnemyTriggerQueuedEvent(string EnemyId, string TriggerId, EnemyTriggerKind Kind) : GameEvent;

public sealed record EnemyHatchedEvent(string EnemyId, string SummonDefinitionId) : GameEvent;

/// <summary>
/// Petrification carries a whole PetrifiedFaceState, whereas restoration names the face only by
/// combatant id and face index.
/// </summary>
public sealed record FacePetrifiedEvent(PetrifiedFaceState State) : GameEvent;

public sealed record FaceRestoredEvent(string CombatantId, int FaceIndex) : GameEvent;
