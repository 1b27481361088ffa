/*
 * Game event recording a provider's follow-up used by a hero on a target.
 */
namespace Die.Core.Combat;

public sealed record FollowUpUsedEvent(
    string ProviderId,
    string InstanceId,
    string HeroId,
    string TargetId) : GameEvent;
