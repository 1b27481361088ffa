using System.Text.Json;
using Die.Core.Combat;
using Die.Core.Data;

namespace Die.Core.Run;

/// <summary>
/// One adventure: its party, its battles, the steps between them (upgrades, rewards, events and
/// preparation) and its outcome. Saved and loaded whole as a <see cref="RunCheckpoint"/>; every
/// choice the run makes is drawn from its seed, so a loaded run goes on exactly as it would have.
/// </summary>
public sealed partial class RunState
{
    /// <summary>The version of the progression, reward, party, item, roster and encounter rules new saves carry.</summary>
    public const int RulesVersion = 1;
    /// <summary>The most monsters one battle holds.</summary>
    public const int MaxEnemies = 10;

    // The checkpoint fields the run does not manage itself, kept as they were loaded.
    private readonly RunCheckpoint _carried;
    private readonly List<Hero> _heroes;
    // Each hero's health at the start of the current node's battle: what a checkpoint keeps.
    private readonly List<int> _health;
    private readonly HeroDefinition[] _roster = [];
    private readonly List<EquipmentCheckpoint> _equipment = [];
    private readonly List<string> _rewardHistory = [], _upgradeHistory = [], _pendingUpgrades = [], _seenClasses = [];
    private readonly List<UpgradeOfferCheckpoint> _upgradeOffers = [];
    private readonly List<HeroDefinition> _generatedClasses = [];
    private readonly List<RunEventResolution> _eventHistory = [];
    private readonly RunEventOffer[] _plannedEvents;
    private readonly EncounterPlanCheckpoint[] _plans;
    private readonly TextMod? _mod;
    private RunNode[]? _nodes;
    private string[]? _seenBeforeUpgrade;
    private RewardOfferCheckpoint? _rewardOffer;
    private string? _currentEventId;
    private bool _legacyBoundary;
    private int _exhaustions;
    private RunAchievementCheckpoint _achievements = null!;
    private RunHistoryCheckpoint _history = null!;

    public RunState(int seed, IReadOnlyList<Hero> heroes, ContentCatalog catalog, int nodeCount,
        RunModifiers? modifiers = null, RunMode mode = RunMode.Classic)
        : this(seed, heroes, catalog, nodeCount, modifiers, mode, false, null) => StartHistory();

    internal RunState(int seed, IReadOnlyList<Hero> heroes, ContentCatalog catalog, int nodeCount,
        RunModifiers? modifiers, RunMode mode, bool demo, TextMod? mod)
    {
        if (heroes.Count == 0 || nodeCount < 1)
            throw new ArgumentException("A run needs a party and at least one battle.");
        Catalog = catalog;
        Seed = seed;
        NodeCount = nodeCount;
        Mode = mode;
        Modifiers = modifiers ?? new RunModifiers([]);
        IsDemo = demo;
        DemoRulesVersion = demo ? DemoRunRules.RulesVersion : 0;
        EventRulesVersion = RulesVersion;
        _mod = mod;
        TextModJson = mod?.Json;
        _heroes = heroes.ToList();
        _health = _heroes.Select(hero => hero.Health).ToList();
        StartingPartyClassIds = _heroes.Select(hero => hero.ClassId).ToArray();
        _seenClasses.AddRange(StartingPartyClassIds.Distinct());
        _plans = PlanEncounters();
        _plannedEvents = PlanEvents();
        _carried = new RunCheckpoint(seed, nodeCount, 0, [], [], [], false, false, false, false, []);
    }

    private RunState(RunCheckpoint checkpoint, ContentCatalog catalog)
    {
        _carried = checkpoint;
        TextModJson = checkpoint.TextModJson;
        _mod = TextMod.TryParse(checkpoint.TextModJson);
        IsDemo = checkpoint.IsDemo;
        Catalog = _mod?.Catalog ?? (IsDemo ? DemoRunRules.CreateCatalog(catalog) : catalog);
        Seed = checkpoint.Seed;
        NodeCount = checkpoint.NodeCount;
        Mode = checkpoint.Mode;
        Modifiers = new RunModifiers(checkpoint.FrozenModifierDefinitions ?? [], checkpoint.Difficulty);
        DemoRulesVersion = checkpoint.DemoRulesVersion;
        EventRulesVersion = checkpoint.EventRulesVersion;
        CurrentNodeIndex = checkpoint.CurrentNodeIndex;
        IsComplete = checkpoint.IsComplete;
        IsDefeated = checkpoint.IsDefeated;
        AwaitingReward = checkpoint.AwaitingReward;
        AwaitingUpgrade = checkpoint.AwaitingUpgrade;
        AwaitingPreparation = checkpoint.AwaitingPreparation;
        _generatedClasses.AddRange(checkpoint.GeneratedClasses ?? []);
        _roster = checkpoint.FrozenRoster?.Heroes ?? [];
        _heroes = checkpoint.Heroes.Select(saved => new Hero(saved.Id, ResolveClass(saved.ClassId)) { Health = saved.Health }).ToList();
        _health = checkpoint.Heroes.Select(saved => saved.Health).ToList();
        StartingPartyClassIds = checkpoint.StartingPartyClassIds ?? _heroes.Select(hero => hero.ClassId).ToArray();
        // Saves from before equipment had carriers list their items only; those wait in the stash.
        _equipment.AddRange(checkpoint.Equipment ?? (checkpoint.Items ?? []).Select(id => new EquipmentCheckpoint(id, null)));
        _rewardHistory.AddRange(checkpoint.RewardHistory ?? []);
        _upgradeHistory.AddRange(checkpoint.UpgradeHistory ?? []);
        _pendingUpgrades.AddRange(checkpoint.PendingUpgradeHeroIds ?? []);
        _upgradeOffers.AddRange(checkpoint.UpgradeOffers ?? []);
        _seenClasses.AddRange(checkpoint.SeenClassIds ?? StartingPartyClassIds.Distinct());
        _seenBeforeUpgrade = checkpoint.SeenClassIdsBeforeUpgrade;
        _plannedEvents = checkpoint.PlannedEvents ?? [];
        _eventHistory.AddRange(checkpoint.EventHistory ?? []);
        _currentEventId = checkpoint.CurrentEventId;
        _rewardOffer = checkpoint.RewardOffer;
        _exhaustions = checkpoint.UpgradePoolExhaustions;
        _plans = checkpoint.EncounterPlans ?? PlanEncounters();
        if (_plans.Length != NodeCount || _plans.Any(plan => !CheckEncounter(Catalog, plan.MonsterIds).Allowed)
            || _heroes.Select(hero => hero.Id).Distinct().Count() != _heroes.Count
            || _equipment.Any(entry => entry.HeroId is not null && _heroes.All(hero => hero.Id != entry.HeroId))
            || _currentEventId is not null && Catalog.Events.All(runEvent => runEvent.Id != _currentEventId))
            throw new InvalidDataException("Invalid checkpoint.");
        foreach (var entry in _equipment) ResolveItem(entry.ItemId);

        // A camp saved before offers were frozen (progression version 0) is a legacy camp: its
        // offers and any missing reward offer are made again, deterministically, from the seed.
        _legacyBoundary = checkpoint.LegacyProgressionBoundary
                          || checkpoint.ProgressionVersion < RulesVersion && checkpoint.AwaitingUpgrade;
        foreach (var heroId in _pendingUpgrades.ToArray())
            if (_upgradeOffers.All(offer => offer.HeroId != heroId) && !OfferUpgrade(heroId))
                _pendingUpgrades.Remove(heroId);
        if (AwaitingReward && _rewardOffer is null) OfferReward();

        var runId = checkpoint.History?.RunId ?? Guid.NewGuid().ToString("N");
        _achievements = checkpoint.Achievements ?? NewAchievements(runId, false);
        _history = checkpoint.History ?? new RunHistoryCheckpoint(1, runId, DateTimeOffset.UtcNow, ToCheckpoint(), new RunStatistics());
    }

    public ContentCatalog Catalog { get; }
    public int Seed { get; }
    public int NodeCount { get; }
    public RunMode Mode { get; }
    public RunModifiers Modifiers { get; }
    public bool IsDemo { get; }
    public int DemoRulesVersion { get; }
    /// <summary>A demo run under the current demo rules (fixed promotions, no events).</summary>
    public bool IsIntroDemo => IsDemo && DemoRulesVersion >= DemoRunRules.RulesVersion;
    /// <summary>1 for runs planned with the current event rules; 0 for older runs, which have no events.</summary>
    public int EventRulesVersion { get; }
    public IReadOnlyList<string> StartingPartyClassIds { get; }
    /// <summary>The text mod the run was made from, exactly as it was given, or null.</summary>
    public string? TextModJson { get; }
    public string? TextModName => _mod?.Name;
    public int CurrentNodeIndex { get; private set; }
    public bool IsComplete { get; private set; }
    public bool IsDefeated { get; private set; }
    public IReadOnlyList<Hero> Heroes => _heroes;
    public string HistoryRunId => _history.RunId;
    public RunStatistics Statistics => _history.Statistics;
    public RunAchievementCheckpoint Achievements => _achievements;
    public RunLootState State => new(_carried.PendingOpportunityRewards is { Length: > 0 } loot
        ? loot.Select(reward => reward.ItemId).ToArray() : null);

    public IReadOnlyList<RunNode> Nodes => _nodes ??= _plans.Select((plan, index) =>
        new RunNode(index, plan.IsBoss, plan.MonsterIds.Select(Catalog.GetMonster).ToArray())).ToArray();
    /// <summary>The node being played or prepared; the last node once the run is over.</summary>
    public RunNode CurrentNode => Nodes[Math.Min(CurrentNodeIndex, NodeCount - 1)];
    /// <summary>The number of the current battle, counted from 1.</summary>
    public int CurrentLevel => CurrentNode.Number;

    public string SaveCheckpointJson() => JsonSerializer.Serialize(ToCheckpoint());

    /// <summary>
    /// Reads a checkpoint; fields missing from older saves read as their defaults and are migrated.
    /// Throws <see cref="InvalidDataException"/> for anything that is not a valid checkpoint.
    /// </summary>
    public static RunState LoadCheckpointJson(string json, ContentCatalog catalog)
    {
        try
        {
            var checkpoint = JsonSerializer.Deserialize<RunCheckpoint>(json);
            if (checkpoint?.Heroes is not { Length: > 0 } || checkpoint.NodeCount < 1
                || checkpoint.CurrentNodeIndex < 0 || checkpoint.CurrentNodeIndex >= checkpoint.NodeCount)
                throw new InvalidDataException("Invalid checkpoint.");
            return new RunState(checkpoint, catalog);
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or ArgumentException)
        {
            throw new InvalidDataException("Invalid checkpoint: " + exception.Message, exception);
        }
    }

    /// <summary>Whether the text is a checkpoint that loads with the catalog.</summary>
    public static bool ValidateCheckpointJson(string json, ContentCatalog catalog)
    {
        try
        {
            LoadCheckpointJson(json, catalog);
            return true;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>A new attempt at this run from its start, recorded under a new history id.</summary>
    public RunState Retry()
    {
        var run = new RunState(_history.StartingCheckpoint with { History = null, Achievements = null }, Catalog);
        run.StartHistory();
        return run;
    }

    /// <summary>Gives the run a new history id and keeps its current state as the starting checkpoint.</summary>
    internal void StartHistory()
    {
        var runId = Guid.NewGuid().ToString("N");
        _achievements = NewAchievements(runId, true);
        _history = null!;
        _history = new RunHistoryCheckpoint(1, runId, DateTimeOffset.UtcNow, ToCheckpoint(), new RunStatistics());
    }

    private RunAchievementCheckpoint NewAchievements(string runId, bool wholeRun) => new(1, runId, null,
        _mod is not null || Mode is RunMode.Practice or RunMode.Trailer, wholeRun, [], [],
        _heroes.Select(hero => hero.Definition.Role).ToArray(), [], false, false);

    private RunCheckpoint ToCheckpoint() => _carried with
    {
        Seed = Seed,
        NodeCount = NodeCount,
        CurrentNodeIndex = CurrentNodeIndex,
        Items = _equipment.Select(entry => entry.ItemId).ToArray(),
        RewardHistory = [.. _rewardHistory],
        UpgradeHistory = [.. _upgradeHistory],
        AwaitingReward = AwaitingReward,
        AwaitingUpgrade = AwaitingUpgrade,
        IsComplete = IsComplete,
        IsDefeated = IsDefeated,
        Heroes = _heroes.Select((hero, slot) => new HeroCheckpoint(hero.Id, hero.ClassId, _health[slot])).ToArray(),
        PendingUpgradeHeroIds = [.. _pendingUpgrades],
        AwaitingPreparation = AwaitingPreparation,
        Equipment = [.. _equipment],
        ProgressionVersion = RulesVersion,
        LegacyProgressionBoundary = _legacyBoundary,
        UpgradeOffers = [.. _upgradeOffers],
        EnteredBattleNodeIndex = InBattle ? CurrentNodeIndex : null,
        FrozenModifierDefinitions = Modifiers.Entries.ToArray(),
        Difficulty = Modifiers.Difficulty,
        Mode = Mode,
        PartyRulesVersion = RulesVersion,
        SeenClassIds = [.. _seenClasses],
        GeneratedClasses = [.. _generatedClasses],
        SeenClassIdsBeforeUpgrade = _seenBeforeUpgrade,
        TextModJson = TextModJson,
        EventRulesVersion = EventRulesVersion,
        PlannedEvents = _plannedEvents,
        EventHistory = [.. _eventHistory],
        CurrentEventId = _currentEventId,
        ItemCatalogVersion = RulesVersion,
        RewardRulesVersion = RulesVersion,
        RewardOffer = _rewardOffer,
        StashItems = _equipment.Select((entry, index) => (entry, index)).Where(pair => pair.entry.HeroId is null)
            .Select(pair => pair.index).ToArray(),
        RosterVersion = RulesVersion,
        EncounterRulesVersion = RulesVersion,
        FrozenRoster = new FrozenRoster(_heroes.Select(hero => hero.Definition).DistinctBy(definition => definition.Id).ToArray()),
        EncounterPlans = _plans,
        UpgradePoolExhaustions = _exhaustions,
        StartingPartyClassIds = [.. StartingPartyClassIds],
        IsDemo = IsDemo,
        Achievements = _achievements,
        History = _history,
        DemoRulesVersion = DemoRulesVersion
    };

    private HeroDefinition ResolveClass(string id) =>
        _generatedClasses.FirstOrDefault(definition => definition.Id == id)
        ?? _roster.FirstOrDefault(definition => definition.Id == id) ?? Catalog.GetHero(id);

    private ItemDefinition ResolveItem(string id) =>
        (_carried.FrozenItemDefinitions ?? []).Concat(_carried.GeneratedRewardItems ?? []).FirstOrDefault(item => item.Id == id)
        ?? Catalog.GetItem(id);

    private int HeroSlot(string heroId)
    {
        var slot = _heroes.FindIndex(hero => hero.Id == heroId);
        return slot >= 0 ? slot : throw new KeyNotFoundException("Unknown hero: " + heroId);
    }

    private static int Mix(int seed, int a, int b) => unchecked(seed * 1_000_003 + a * 7_919 + b * 104_729);

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
