namespace Die.Core.Combat;

/// <summary>
/// Abstract base record for all combat events.
/// Sealed derived types must be declared with <c>sealed record</c>.
/// </summary>
public abstract record GameEvent;

/// <summary>
/// Fired when a combat round begins.
/// </summary>
/// <param name="RoundNumber">1-based round index.</param>
public sealed record RoundStartedEvent(int RoundNumber) : GameEvent;

/// <summary>
/// Fired after a die has been rolled.
/// </summary>
/// <param name="OwnerId">Unit ID of the die owner.</param>
/// <param name="FaceId">The resolved <c>DieFace.Id</c> that was rolled.</param>
/// <param name="IsReroll">True when this roll was caused by an on-roll reroll modifier, not a regular roll step.</param>
public sealed record DieRolledEvent(string OwnerId, string FaceId, bool IsReroll) : GameEvent;
