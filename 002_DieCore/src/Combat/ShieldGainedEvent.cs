namespace Die.Core.Combat
{
    /// <summary>
    /// Wire event emitted when a target gains shield, with the gained amount.
    /// </summary>
    public sealed record ShieldGainedEvent(
        string TargetId,
        int Amount) : GameEvent;
}
