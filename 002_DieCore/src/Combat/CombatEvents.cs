namespace Die.Core.Combat;

/// <summary>A combatant regained health.</summary>
public sealed record HealedEvent(string TargetId, int Amount) : GameEvent;

/// <summary>A combatant gained stacks of a status such as poison, regeneration or weaken.</summary>
public sealed record StatusAppliedEvent(string TargetId, string Status, int Stacks) : GameEvent;

/// <summary>A cleanse removed every stack of a harmful status.</summary>
public sealed record StatusCleansedEvent(string TargetId, string Status, int Stacks) : GameEvent;

/// <summary>A hero fell.</summary>
public sealed record HeroDiedEvent(string HeroId) : GameEvent;

/// <summary>
/// A beat of a boss mechanic, such as "Part appeared" or "Lich revived", with the unit it
/// concerns and its amount.
/// </summary>
public sealed record BossMechanicEvent(string BossId, string Message, string? TargetId, int Amount) : GameEvent;

/// <summary>A new enemy joined the battle, or a fallen one returned.</summary>
public sealed record EnemySummonedEvent(string SummonerId, string EnemyId) : GameEvent;

/// <summary>A face gave the party more rerolls this round.</summary>
public sealed record RerollsGainedEvent(string HeroId, int Amount) : GameEvent;

/// <summary>The round's end effects are done; the next round has not started.</summary>
public sealed record RoundEndedEvent(int RoundNumber) : GameEvent;

/// <summary>An enemy's aura that reaches a combatant while its source lives.</summary>
public sealed record ActiveAura(string SourceId, AuraRule Rule);
