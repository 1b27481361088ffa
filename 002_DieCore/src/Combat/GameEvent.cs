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
/// <param name="FaceId">The resolved <c>Face.Id</c> that was rolled.</param>
/// <param name="IsReroll">True for a reroll, false for the first roll of the round.</param>
public sealed record DieRolledEvent(string OwnerId, string FaceId, bool IsReroll) : GameEvent;
