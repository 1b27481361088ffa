namespace Die.Core.State;

/// <summary>
/// A die side turned to stone: it stays unusable until it is restored.
/// </summary>
public sealed record PetrifiedFaceState(string CombatantId, int FaceIndex);
