namespace Die.Core.Combat
{
    /// <summary>
    /// Wire event carrying the result of a damage resolution.
    /// </summary>
    public sealed record DamageResolvedEvent(DamageResolution Resolution)
        : GameEvent;
}
