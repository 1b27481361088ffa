using Die.Core.Data;

namespace Die.Core.Run;

/// <summary>
/// A hero of the party as a checkpoint keeps it: its class and the health it has left.
/// </summary>
public sealed record HeroCheckpoint(string Id, string ClassId, int Health);

/// <summary>
/// An item of the run's equipment and the hero who carries it, if any.
/// </summary>
public sealed record EquipmentCheckpoint(string ItemId, string HeroId);

/// <summary>
/// The classes offered to one hero at an upgrade camp.
/// </summary>
public sealed record UpgradeOfferCheckpoint(string HeroId, string[] ClassIds);

/// <summary>
/// The items offered after a battle.
/// </summary>
public sealed record RewardOfferCheckpoint(string[] ItemIds);

/// <summary>
/// A reward earned by an opportunity during a battle, still to be claimed.
/// </summary>
public sealed record OpportunityRewardCheckpoint(string OpportunityId, string ItemId);

/// <summary>
/// The hero classes a run was created with, kept so content changes don't alter it.
/// </summary>
public sealed record FrozenRoster(HeroDefinition[] Heroes);

/// <summary>
/// An event planned for a node of the run.
/// </summary>
public sealed record RunEventOffer(string Id, int NodeIndex);

/// <summary>
/// How the event planned for a node of the run ended.
/// </summary>
public sealed record RunEventResolution(string EventId, int NodeIndex, bool Accepted);

/// <summary>
/// A run modifier and the bonuses it gives the monsters.
/// </summary>
public sealed record RunModifierDefinition(
    string Id,
    string Name,
    string Description,
    int MonsterMaxHealthBonus = 0,
    int MonsterFaceBonus = 0,
    int MonsterRoundStartShield = 0);
