using Die.Core.Achievements;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;

namespace Die.Core.Run;

// The run's steps: battles, then after a victory an upgrade (odd battles) or a reward, the
// node's optional event, and preparation before the next battle.
public sealed partial class RunState
{
    public bool AwaitingUpgrade { get; private set; }
    public bool AwaitingReward { get; private set; }
    public bool AwaitingEvent => _currentEventId is not null;
    public bool AwaitingPreparation { get; private set; }
    /// <summary>True while the current node's battle is being fought (or is about to open).</summary>
    public bool InBattle => !IsComplete && !IsDefeated && !AwaitingUpgrade && !AwaitingReward && !AwaitingEvent && !AwaitingPreparation;
    /// <summary>An upgrade camp loaded from a save made before upgrade offers were frozen.</summary>
    public bool IsLegacyUpgradeCamp => _legacyBoundary && AwaitingUpgrade;
    public IReadOnlyList<string> PendingUpgradeHeroIds => _pendingUpgrades;
    public IReadOnlyList<string> UpgradeHistory => _upgradeHistory;
    public IReadOnlyList<string> RewardHistory => _rewardHistory;
    public IReadOnlyList<ItemDefinition> CurrentRewards => _rewardOffer?.ItemIds.Select(ResolveItem).ToArray() ?? [];
    /// <summary>Whether a blind random item may be taken instead of an offered one (never in the demo).</summary>
    public bool CanChooseRandomReward => AwaitingReward && !IsDemo;
    /// <summary>Every item the run owns, in order; HeroId is the carrier, or null for the stash.</summary>
    public IReadOnlyList<EquipmentCheckpoint> EquipmentInventory => _equipment;
    public int EquipmentSlotLimit => Loadout.SlotLimit;
    public RunEvent? CurrentEvent => _currentEventId is null ? null : ToEvent(Catalog.GetEvent(_currentEventId), CurrentNodeIndex);

    /// <summary>Sets every hero's health back to what it was when the current battle began, for a (re)started battle.</summary>
    public IReadOnlyList<Hero> PrepareBattleHeroes()
    {
        for (var slot = 0; slot < _heroes.Count; slot++) Fit(_heroes[slot]).Health = _health[slot];
        return _heroes;
    }

    /// <summary>
    /// The monsters of the current battle with the run's modifiers applied: the node's planned
    /// monsters, then those of a challenge accepted for this node. Each also gains
    /// <see cref="RunModifiers.MonsterRoundStartShield"/> at every round start.
    /// </summary>
    public IReadOnlyList<MonsterDefinition> GetEncounterMonsters() => CurrentNode.Monsters
        .Concat(_eventHistory.Where(resolution => resolution.Accepted && resolution.NodeIndex == CurrentNodeIndex)
            .SelectMany(resolution => Catalog.GetEvent(resolution.EventId).MonsterIds).Select(Catalog.GetMonster))
        .Select(Modifiers.Apply).ToArray();

    /// <summary>Ends preparation; the battle of the current node begins.</summary>
    public void FinishPreparation()
    {
        Require(AwaitingPreparation, "The run is not preparing for a battle.");
        AwaitingPreparation = false;
    }

    /// <summary>
    /// Ends the current battle. A defeat ends the run. After a victory the heroes who stood start
    /// the next battle at full health and the fallen at half; the last battle completes the run,
    /// any other leads to the next node's steps.
    /// </summary>
    public void CompleteBattle(bool won, int rounds = 0)
    {
        Require(InBattle, "No battle is being fought.");
        var node = CurrentNode;
        var maxima = _heroes.Select(hero => EquippedDefinition(hero).MaxHealth).ToArray();
        var deaths = _heroes.Count(hero => !hero.IsAlive);
        var healthLost = _heroes.Where((hero, slot) => hero.Health < _health[slot]).Any();
        var statistics = Statistics;
        _history = _history with
        {
            Statistics = statistics with
            {
                BattlesWon = statistics.BattlesWon + (won ? 1 : 0),
                BossesWon = statistics.BossesWon + (won && node.IsBoss ? 1 : 0),
                BattleRounds = statistics.BattleRounds + rounds,
                HeroDeaths = statistics.HeroDeaths + deaths
            }
        };
        _achievements = _achievements with
        {
            AnyDeath = _achievements.AnyDeath || deaths > 0,
            CurrentBattleHealthLost = healthLost,
            WonNodes = won ? [.. _achievements.WonNodes, node.Number] : _achievements.WonNodes
        };
        if (!won)
        {
            IsDefeated = true;
            for (var slot = 0; slot < _heroes.Count; slot++) _health[slot] = Math.Max(0, _heroes[slot].Health);
            return;
        }
        for (var slot = 0; slot < _heroes.Count; slot++)
            _health[slot] = _heroes[slot].Health = _heroes[slot].IsAlive ? maxima[slot] : Math.Max(1, maxima[slot] / 2);
        if (node.IsBoss && !healthLost) Earn(AchievementCatalog.UnscathedBoss);
        if (CurrentNodeIndex == NodeCount - 1)
        {
            IsComplete = true;
            _achievements = _achievements with { WinningColors = _heroes.Select(hero => hero.Definition.Role).ToArray() };
            Earn(AchievementCatalog.FirstVictory);
            if (_achievements.WholeRunTracked && !_achievements.AnyDeath) Earn(AchievementCatalog.Flawless);
            if (_achievements.WinningColors.Distinct().Count() >= 5) Earn(AchievementCatalog.Rainbow);
            return;
        }
        CurrentNodeIndex++;
        var candidate = node.Number % 2 == 1 ? _heroes.Where(CanPromote).OrderBy(hero => hero.Definition.Tier).FirstOrDefault() : null;
        if (candidate is not null && OfferUpgrade(candidate.Id))
        {
            _pendingUpgrades.Add(candidate.Id);
            AwaitingUpgrade = true;
        }
        else OfferReward();
        Continue();
    }

    public IReadOnlyList<UpgradeOption> GetUpgradeOptions(string heroId) =>
        (_upgradeOffers.FirstOrDefault(offer => offer.HeroId == heroId)?.ClassIds ?? []).Select(id =>
        {
            var definition = ResolveClass(id);
            return new UpgradeOption(id, heroId, definition, Catalog.Heroes.Any(hero => hero.Id == id) ? null : definition);
        }).ToArray();

    /// <summary>Promotes the pending hero to the offered class; its items and slot stay.</summary>
    public void ChooseUpgrade(string heroId, string optionId)
    {
        var option = GetUpgradeOptions(heroId).FirstOrDefault(value => value.Id == optionId);
        Require(option is not null && _pendingUpgrades.Contains(heroId), "That upgrade is not offered.");
        var slot = HeroSlot(heroId);
        var before = EquippedDefinition(_heroes[slot]).MaxHealth;
        _heroes[slot] = new Hero(heroId, option!.Definition);
        Refit(slot, before);
        _upgradeHistory.Add(option.ClassId);
        ResolveUpgrade(heroId);
    }

    public void SkipUpgrade(string heroId)
    {
        Require(_pendingUpgrades.Contains(heroId), "The hero has no pending upgrade.");
        ResolveUpgrade(heroId);
    }

    public RewardPreview GetRewardPreview(string itemId, string heroId)
    {
        Require(GetHeroItems(heroId).Count < EquipmentSlotLimit, "The hero's equipment slots are full.");
        var hero = _heroes[HeroSlot(heroId)];
        var item = ResolveItem(itemId);
        var rules = GetCombatRules(heroId);
        return new RewardPreview(EquippedDefinition(hero), Loadout.Apply(hero.Definition, GetHeroItems(heroId).Append(item), FaceCopies(heroId)),
            rules, [.. rules, .. Loadout.Rules([(_equipment.Count, item)])]);
    }

    /// <summary>The hero as it is now and as it would be with the offered class (its items kept).</summary>
    public IEnumerable<RewardPreview> GetUpgradePreviews(string heroId, string optionId)
    {
        var option = GetUpgradeOptions(heroId).First(value => value.Id == optionId);
        var rules = GetCombatRules(heroId);
        return [new RewardPreview(GetEquippedDefinition(heroId), Loadout.Apply(option.Definition, GetHeroItems(heroId), FaceCopies(heroId)), rules, rules)];
    }

    /// <summary>A hero class before and after carrying one item, outside any run.</summary>
    public static RewardPreview PreviewItem(HeroDefinition hero, ItemDefinition item) =>
        new(hero, Loadout.Apply(hero, [item]), [], Loadout.Rules([(0, item)]).ToArray());

    /// <summary>Takes an offered item, for the hero or (heroId null) for the stash.</summary>
    public void ChooseReward(string itemId, string? heroId = null)
    {
        Require(AwaitingReward && _rewardOffer!.ItemIds.Contains(itemId), "That item is not offered.");
        TakeReward(itemId, heroId);
    }

    /// <summary>Takes a blind item one tier above the battle's instead of an offered one.</summary>
    public void ChooseRandomReward(string? heroId = null)
    {
        Require(CanChooseRandomReward, "No random reward can be taken.");
        var tier = Math.Min(NodeTier(CurrentNodeIndex - 1) + 1, Catalog.Items.Max(item => item.Tier));
        var pool = Catalog.Items.Where(item => item.Tier == tier).DefaultIfEmpty(Catalog.Items[0]).ToArray();
        TakeReward(pool[new System.Random(Mix(Seed, CurrentNodeIndex, 202)).Next(pool.Length)].Id, heroId);
    }

    public IReadOnlyList<ItemDefinition> GetHeroItems(string heroId) =>
        _equipment.Where(entry => entry.HeroId == heroId).Select(entry => ResolveItem(entry.ItemId)).ToArray();

    /// <summary>Gives the item at that place of the inventory to the hero, or to the stash when heroId is null.</summary>
    public void Equip(int index, string? heroId)
    {
        var entry = _equipment[index];
        Require(heroId is null || entry.HeroId == heroId || GetHeroItems(heroId).Count < EquipmentSlotLimit,
            "The hero's equipment slots are full.");
        var slots = new[] { entry.HeroId, heroId }.OfType<string>().Distinct().Select(HeroSlot).ToArray();
        var maxima = slots.Select(slot => EquippedDefinition(_heroes[slot]).MaxHealth).ToArray();
        _equipment[index] = entry with { HeroId = heroId };
        for (var i = 0; i < slots.Length; i++) Refit(slots[i], maxima[i]);
    }

    /// <summary>The hero's class with its items applied: its die faces and maximum health in battle.</summary>
    public HeroDefinition GetEquippedDefinition(string heroId) => EquippedDefinition(_heroes[HeroSlot(heroId)]);

    public IReadOnlyList<EquippedCombatRule> GetCombatRules(string heroId) => Loadout.Rules(_equipment
        .Select((entry, slot) => (entry, slot)).Where(pair => pair.entry.HeroId == heroId)
        .Select(pair => (pair.slot, ResolveItem(pair.entry.ItemId)))).ToArray();

    /// <summary>The additional enemies of the pending event as they would fight, with the run's modifiers.</summary>
    public IReadOnlyList<MonsterDefinition> GetEventPreview() =>
        CurrentEvent?.AdditionalEnemies.Select(Modifiers.Apply).ToArray() ?? [];

    /// <summary>Accepts the pending event: its items join the stash now; a challenge's monsters join the next battle.</summary>
    public void AcceptEvent()
    {
        Require(AwaitingEvent, "No event is pending.");
        foreach (var item in CurrentEvent!.Items) Grant(item.Id, null);
        ResolveEvent(true);
    }

    public void SkipEvent()
    {
        Require(AwaitingEvent, "No event is pending.");
        ResolveEvent(false);
    }

    internal void Grant(string itemId, string? heroId)
    {
        ResolveItem(itemId);
        Require(heroId is null || GetHeroItems(heroId).Count < EquipmentSlotLimit, "The hero's equipment slots are full.");
        _equipment.Add(new EquipmentCheckpoint(itemId, null));
        if (heroId is not null) Equip(_equipment.Count - 1, heroId);
    }

    internal void BeginWithPreparation() => AwaitingPreparation = true;

    private void TakeReward(string itemId, string? heroId)
    {
        Grant(itemId, heroId);
        _rewardHistory.Add(itemId);
        AwaitingReward = false;
        _rewardOffer = null;
        Continue();
    }

    private void ResolveUpgrade(string heroId)
    {
        _pendingUpgrades.Remove(heroId);
        _upgradeOffers.RemoveAll(offer => offer.HeroId == heroId);
        _generatedClasses.RemoveAll(definition => _upgradeOffers.All(offer => !offer.ClassIds.Contains(definition.Id)));
        if (_pendingUpgrades.Count > 0) return;
        AwaitingUpgrade = false;
        _legacyBoundary = false;
        _seenBeforeUpgrade = null;
        Continue();
    }

    private void ResolveEvent(bool accepted)
    {
        _eventHistory.Add(new RunEventResolution(_currentEventId!, CurrentNodeIndex, accepted));
        _currentEventId = null;
        AwaitingPreparation = true;
    }

    // Once upgrades and rewards are settled: the node's planned event if any, else preparation.
    private void Continue()
    {
        if (!InBattle) return;
        var planned = _plannedEvents.FirstOrDefault(offer => offer.NodeIndex == CurrentNodeIndex
            && _eventHistory.All(resolution => resolution.NodeIndex != CurrentNodeIndex));
        if (planned is not null && Catalog.Events.Any(runEvent => runEvent.Id == planned.Id)) _currentEventId = planned.Id;
        else AwaitingPreparation = true;
    }

    private bool CanPromote(Hero hero) =>
        !hero.Definition.CannotLevelUp && (!IsDemo || DemoRunRules.Promotions.ContainsKey(hero.ClassId));

    // Two classes of the next tier and the same role, unseen ones first; classes generated from
    // the seed fill in where the catalog has none, and in the generating modes. The demo offers
    // its one fixed promotion.
    private bool OfferUpgrade(string heroId)
    {
        _seenBeforeUpgrade ??= [.. _seenClasses];
        var slot = HeroSlot(heroId);
        var current = _heroes[slot].Definition;
        var tier = current.Tier + 1;
        var ids = new List<string>();
        var generates = Mode is RunMode.Generate or RunMode.RandomGeneration;
        if (IsDemo)
        {
            if (DemoRunRules.Promotions.TryGetValue(current.Id, out var promotion)) ids.Add(promotion);
        }
        else
        {
            if (!generates)
                ids.AddRange(Catalog.Heroes.Where(hero => hero.Role == current.Role && hero.Tier == tier && !hero.CannotLevelUp)
                    .OrderBy(hero => _seenBeforeUpgrade.Contains(hero.Id)).ThenBy(hero => hero.Id, StringComparer.Ordinal)
                    .Take(2).Select(hero => hero.Id));
            if (ids.Count < 2 && !generates) _exhaustions++;
            var random = new System.Random(Mix(Seed, CurrentNodeIndex, slot));
            try
            {
                while (ids.Count < 2)
                {
                    var generated = GeneratedHeroes.Create(Catalog, current.Role, tier, random.Next(), $"gen_{CurrentNodeIndex}_{heroId}_{ids.Count}");
                    _generatedClasses.Add(generated);
                    ids.Add(generated.Id);
                }
            }
            catch (InvalidOperationException)
            {
                // The catalog has no class of this role to generate from.
            }
        }
        if (ids.Count == 0) return false;
        _seenClasses.AddRange(ids.Except(_seenClasses));
        _upgradeOffers.Add(new UpgradeOfferCheckpoint(heroId, [.. ids]));
        return true;
    }

    // Three items (two in the demo), drawn from the seed, of the won battle's tier or below first.
    private void OfferReward()
    {
        var tier = NodeTier(CurrentNodeIndex - 1);
        var random = new System.Random(Mix(Seed, CurrentNodeIndex, 101));
        var ids = Catalog.Items.OrderBy(item => item.Tier > tier).ThenBy(_ => random.Next())
            .Take(IsDemo ? DemoRunRules.RewardCount : 3).Select(item => item.Id).ToArray();
        _rewardOffer = ids.Length > 0 ? new RewardOfferCheckpoint(ids) : null;
        AwaitingReward = ids.Length > 0;
    }

    private HeroDefinition EquippedDefinition(Hero hero) => Loadout.Apply(hero.Definition, GetHeroItems(hero.Id), FaceCopies(hero.Id));

    private IEnumerable<EquipmentFaceCopyCheckpoint> FaceCopies(string heroId) => (_carried.EquipmentFaceCopies ?? [])
        .Where(copy => copy.Index < _equipment.Count && _equipment[copy.Index].HeroId == heroId);

    // After a change of items or class, a hero at full health stays full; otherwise its health
    // only shrinks to the new maximum.
    private void Refit(int slot, int previousMaximum)
    {
        var maximum = Fit(_heroes[slot]).MaxHealth;
        _health[slot] = _health[slot] >= previousMaximum ? maximum : Math.Min(_health[slot], maximum);
        _heroes[slot].Health = _health[slot];
    }

    // The hero as it fights: its items' maximum health, die faces and combat rules.
    private Hero Fit(Hero hero)
    {
        var equipped = EquippedDefinition(hero);
        hero.MaxHealth = equipped.MaxHealth;
        hero.Die.ReplaceDefinition(new DieDefinition(hero.ClassId, equipped.Faces));
        hero.SetCombatRules([.. GetCombatRules(hero.Id)]);
        return hero;
    }

    private void Earn(string achievementId)
    {
        if (!_achievements.Disabled && !_achievements.Earned.Contains(achievementId))
            _achievements = _achievements with { Earned = [.. _achievements.Earned, achievementId] };
    }

    private RunEvent ToEvent(RunEventDefinition definition, int nodeIndex) => new(definition.Id, definition.Kind, definition.Name,
        definition.Description, nodeIndex, definition.ItemIds.Select(ResolveItem).ToArray(),
        definition.MonsterIds.Select(Catalog.GetMonster).ToArray());
}
