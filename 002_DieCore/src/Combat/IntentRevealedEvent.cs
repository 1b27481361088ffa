namespace Die.Core.Combat
{
    /// <summary>
    /// Raised when an enemy's intent is revealed: the face that is now facing and its value.
    /// TargetId is optional and may be null.
    /// </summary>
    public sealed record IntentRevealedEvent(
        string EnemyId,
        string FaceId,
        int Value,
        string TargetId = null) : GameEvent;
}
