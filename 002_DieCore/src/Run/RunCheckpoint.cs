/*
 * Stores a run's saved state as one positional record: the seed and node count, progress flags,
 * heroes, items, equipment, event and reward data, and definitions frozen into the run. Every
 * parameter after Heroes is optional and defaults to null, false, 0 or a fixed enum value, so
 * callers can build a checkpoint without naming them. Each property is declared explicitly and
 * initialized from its matching parameter, which replaces the property the record would otherwise
 * generate. Some properties also carry System.Text.Json attributes that shape how the record is
 * written.
 */
using System.Text.Json.Serialization;
using Die.Core.Data;

namespace Die.Core.Run;

// Encapsulates the rules and randomness that define the run and snapshots the mutable progress.
public sealed record RunCheckpoint(
    int Seed,
    int NodeCount,
    int CurrentNodeIndex,
    string[] Items,
    string[] RewardHistory,
    string[] UpgradeHistory,
    bool AwaitingReward,
    bool AwaitingUpgrade,
    bool IsComplete,
    bool IsDefeated,
    HeroCheckpoint[] Heroes,
    string[] PendingUpgradeHeroIds = null,
    bool AwaitingPreparation = false,
    EquipmentCheckpoint[] Equipment = null,
    int ProgressionVersion = 0,
    bool LegacyProgressionBoundary = false,
    UpgradeOfferCheckpoint[] UpgradeOffers = null,
    int? EnteredBattleNodeIndex = null,
    RunModifierDefinition[] FrozenModifierDefinitions = null,
    RunDifficulty Difficulty = RunDifficulty.Normal,
    RunMode Mode = RunMode.Classic,
    int PartyRulesVersion = 0,
    string[] SeenClassIds = null,
    HeroDefinition[] GeneratedClasses = null,
    string[] SeenClassIdsBeforeUpgrade = null,
    string TextModJson = null,
    int EventRulesVersion = 0,
    RunEventOffer[] PlannedEvents = null,
    RunEventResolution[] EventHistory = null,
    string CurrentEventId = null,
    int ItemCatalogVersion = 0,
    ItemDefinition[] FrozenItemDefinitions = null,
    int RewardRulesVersion = 0,
    RewardOfferCheckpoint RewardOffer = null,
    ItemDefinition[] GeneratedRewardItems = null,
    int[] StashItems = null,
    int RosterVersion = 0,
    int EncounterRulesVersion = 0,
    FrozenRoster FrozenRoster = null,
    OpportunityRewardCheckpoint[] PendingOpportunityRewards = null,
    string[] ClaimedOpportunityIds = null,
    EncounterPlanCheckpoint[] EncounterPlans = null,
    int UpgradePoolExhaustions = 0,
    string[] StartingPartyClassIds = null,
    bool IsDemo = false,
    RunAchievementCheckpoint Achievements = null,
    RunHistoryCheckpoint History = null,
    int DemoRulesVersion = 0,
    EquipmentFaceCopyCheckpoint[] EquipmentFaceCopies = null)
{
    // The seed and node count describe the run's setup, while the index and flags below record how
    // far the run has gone and what it is waiting for.
    public int Seed { get; init; } = Seed;
    public int NodeCount { get; init; } = NodeCount;
    public int CurrentNodeIndex { get; init; } = CurrentNodeIndex;
    // Record equality compares array properties by reference, so two checkpoints whose arrays hold
    // the same contents but are different instances compare unequal. A with-expression copies
    // these array references and does not clone the arrays.
    public string[] Items { get; init; } = Items;
    public string[] RewardHistory { get; init; } = RewardHistory;
    public string[] UpgradeHistory { get; init; } = UpgradeHistory;
    public bool AwaitingReward { get; init; } = AwaitingReward;
    public bool AwaitingUpgrade { get; init; } = AwaitingUpgrade;
    public bool IsComplete { get; init; } = IsComplete;
    public bool IsDefeated { get; init; } = IsDefeated;
    public HeroCheckpoint[] Heroes { get; init; } = Heroes;
    // This and every later property can be null, false or 0 when the caller does not supply them,
    // so code reading a checkpoint has to handle those defaults.
    public string[] PendingUpgradeHeroIds { get; init; } = PendingUpgradeHeroIds;
    public bool AwaitingPreparation { get; init; } = AwaitingPreparation;
    public EquipmentCheckpoint[] Equipment { get; init; } = Equipment;
    // Each rules, catalog and version number defaults to 0, so a checkpoint built without them
    // reports version 0.
    public int ProgressionVersion { get; init; } = ProgressionVersion;
    public bool LegacyProgressionBoundary { get; init; } = LegacyProgressionBoundary;
    public UpgradeOfferCheckpoint[] UpgradeOffers { get; init; } = UpgradeOffers;
    // This is nullable, so null means no battle node index has been recorded, which is different
    // from node 0.
    public int? EnteredBattleNodeIndex { get; init; } = EnteredBattleNodeIndex;
    public RunModifierDefinition[] FrozenModifierDefinitions { get; init; } = FrozenModifierDefinitions;
    public RunDifficulty Difficulty { get; init; } = Difficulty;
    public RunMode Mode { get; init; } = Mode;
    public int PartyRulesVersion { get; init; } = PartyRulesVersion;
    public string[] SeenClassIds { get; init; } = SeenClassIds;
    public HeroDefinition[] GeneratedClasses { get; init; } = GeneratedClasses;
    public string[] SeenClassIdsBeforeUpgrade { get; init; } = SeenClassIdsBeforeUpgrade;
    public string TextModJson { get; init; } = TextModJson;
    public int EventRulesVersion { get; init; } = EventRulesVersion;
    public RunEventOffer[] PlannedEvents { get; init; } = PlannedEvents;
    public RunEventResolution[] EventHistory { get; init; } = EventHistory;
    public string CurrentEventId { get; init; } = CurrentEventId;
    public int ItemCatalogVersion { get; init; } = ItemCatalogVersion;
    public ItemDefinition[] FrozenItemDefinitions { get; init; } = FrozenItemDefinitions;
    public int RewardRulesVersion { get; init; } = RewardRulesVersion;
    public RewardOfferCheckpoint RewardOffer { get; init; } = RewardOffer;
    public ItemDefinition[] GeneratedRewardItems { get; init; } = GeneratedRewardItems;
    public int[] StashItems { get; init; } = StashItems;
    public int RosterVersion { get; init; } = RosterVersion;
    public int EncounterRulesVersion { get; init; } = EncounterRulesVersion;
    public FrozenRoster FrozenRoster { get; init; } = FrozenRoster;
    public OpportunityRewardCheckpoint[] PendingOpportunityRewards { get; init; } = PendingOpportunityRewards;
    public string[] ClaimedOpportunityIds { get; init; } = ClaimedOpportunityIds;
    public EncounterPlanCheckpoint[] EncounterPlans { get; init; } = EncounterPlans;
    public int UpgradePoolExhaustions { get; init; } = UpgradePoolExhaustions;
    public string[] StartingPartyClassIds { get; init; } = StartingPartyClassIds;

    // With WhenWritingDefault, the serializer leaves this out when it is false, so only demo runs
    // write the field.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsDemo { get; init; } = IsDemo;

    public RunAchievementCheckpoint Achievements { get; init; } = Achievements;

    // With WhenWritingNull, nothing is written for History when it is null.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RunHistoryCheckpoint History { get; init; } = History;

    // When this value is 0 it is omitted from the JSON output, in the same way as IsDemo.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DemoRulesVersion { get; init; } = DemoRulesVersion;

    // A null array is omitted from the output, while an empty array is still written.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public EquipmentFaceCopyCheckpoint[] EquipmentFaceCopies { get; init; } = EquipmentFaceCopies;
}
