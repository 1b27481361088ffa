using System.Text.Json;
using System.Text.Json.Nodes;
using Die.Core.Achievements;
using Die.Core.Data;
using Die.Core.Run;
using Xunit;

namespace Die.Core.Tests;

public class RunTests
{
    private static readonly ContentCatalog Catalog = ContentCatalog.LoadDefault();

    private static RunState NewRun(RunMode mode = RunMode.Classic, int seed = 20261008, Action<RunSetup>? configure = null)
    {
        var setup = RunSetup.Create(seed, Catalog);
        setup.ChooseMode(mode);
        setup.ChooseDifficulty(RunDifficulty.Normal);
        configure?.Invoke(setup);
        if (!setup.UsesCustomParty) setup.ChooseParty(0);
        return setup.CreateRun(Catalog);
    }

    private static RunState Reloaded(RunState run)
    {
        var json = run.SaveCheckpointJson();
        var loaded = RunState.LoadCheckpointJson(json, Catalog);
        Assert.Equal(json, loaded.SaveCheckpointJson());
        return loaded;
    }

    // Settles every step after a won battle the plain way, reloading the run at each step; returns
    // the step names met.
    private static List<string> Settle(ref RunState run, bool acceptEvents = false)
    {
        var steps = new List<string>();
        while (!run.InBattle && !run.IsComplete && !run.IsDefeated)
        {
            run = Reloaded(run);
            if (run.AwaitingUpgrade)
            {
                var heroId = run.PendingUpgradeHeroIds[0];
                run.ChooseUpgrade(heroId, run.GetUpgradeOptions(heroId)[0].Id);
                steps.Add("upgrade");
            }
            else if (run.AwaitingReward)
            {
                var current = run;
                var hero = current.Heroes.FirstOrDefault(hero => current.GetHeroItems(hero.Id).Count < current.EquipmentSlotLimit);
                run.ChooseReward(run.CurrentRewards[0].Id, hero?.Id);
                steps.Add("reward");
            }
            else if (run.AwaitingEvent)
            {
                if (acceptEvents) run.AcceptEvent(); else run.SkipEvent();
                steps.Add("event");
            }
            else
            {
                run.FinishPreparation();
                steps.Add("preparation");
            }
        }
        return steps;
    }

    [Fact]
    public void ClassicRunGoesFromSetupToCompletion()
    {
        var run = NewRun();
        Assert.Equal((RunMode.Classic, 20261008, 20, RunDifficulty.Normal, 1), (run.Mode, run.Seed, run.Nodes.Count, run.Modifiers.Difficulty, run.EventRulesVersion));
        Assert.True(run.InBattle && run.CurrentNode.Number == 1 && run.Nodes[^1].IsBoss && run.Nodes.Take(19).All(node => !node.IsBoss));
        Assert.Equal(Catalog.StartingParty, run.Heroes.Select(hero => hero.ClassId));
        var steps = new List<string>();
        var battles = 0;
        while (!run.IsComplete)
        {
            Assert.Equal(++battles, run.CurrentLevel);
            Assert.NotEmpty(run.GetEncounterMonsters());
            run.CompleteBattle(true, rounds: 3);
            steps.AddRange(Settle(ref run, acceptEvents: battles < 10));
        }
        Assert.Equal(20, battles);
        Assert.Equal((10, 9), (run.UpgradeHistory.Count, run.RewardHistory.Count));
        Assert.Contains("event", steps);
        Assert.All(run.Heroes, hero => Assert.Equal(3, hero.Definition.Tier));
        Assert.Equal(new RunStatistics(20, 1, 60, 0), run.Statistics);
        Assert.Contains(AchievementCatalog.FirstVictory, run.Achievements.Earned);
        Assert.Equal(RunHistoryOutcome.Victory, Recorded(run).Outcome);
    }

    [Fact]
    public void DefeatEndsTheRun()
    {
        var run = NewRun(RunMode.Raid);
        Assert.Equal(10, run.Heroes.Count);
        foreach (var hero in run.Heroes) hero.Health = 0;
        run.CompleteBattle(false);
        Assert.True(run.IsDefeated && !run.IsComplete);
        Assert.Throws<InvalidOperationException>(() => run.CompleteBattle(true));
        Assert.Equal(RunHistoryOutcome.Defeat, Recorded(Reloaded(run)).Outcome);
    }

    [Fact]
    public void AcceptedChallengeSurvivesACheckpointAndJoinsOnlyItsBattle()
    {
        var modifiers = new RunModifiers(RunModifierCatalog.All.Where(entry => entry.Id is "stout_foes" or "fangs" or "iron_scales"),
            RunDifficulty.Challenger);
        Assert.Equal((3, 1, 2), (modifiers.MonsterMaxHealthBonus, modifiers.MonsterFaceBonus, modifiers.MonsterRoundStartShield));
        var run = new RunState(91, Catalog.CreateStartingParty(), Catalog, 20, modifiers);
        while (run.CurrentEvent?.Kind != RunEventKind.Challenge)
        {
            if (run.AwaitingEvent) run.SkipEvent();
            if (run.AwaitingPreparation) run.FinishPreparation();
            run.CompleteBattle(true);
            while (run.AwaitingUpgrade) run.SkipUpgrade(run.PendingUpgradeHeroIds[0]);
            if (run.AwaitingReward) run.ChooseReward(run.CurrentRewards[0].Id);
        }
        var offer = run.CurrentEvent;
        var checkpoint = run.SaveCheckpointJson();
        var preview = run.GetEventPreview();
        Assert.Equal(checkpoint, run.SaveCheckpointJson());
        Assert.Equal(offer.AdditionalEnemies[0].MaxHealth + 3, preview[0].MaxHealth);
        Assert.All(preview[0].Faces.Zip(offer.AdditionalEnemies[0].Faces), pair => Assert.Equal(pair.Second.Value + 1, pair.First.Value));

        var skipped = RunState.LoadCheckpointJson(checkpoint, Catalog);
        skipped.SkipEvent();
        skipped.FinishPreparation();
        var stash = run.EquipmentInventory.Count;
        run = Reloaded(run);
        run.AcceptEvent();
        Assert.Equal(stash + offer.Items.Length, run.EquipmentInventory.Count);
        run.Equip(stash, run.Heroes[0].Id);
        run = Reloaded(run);
        Assert.Equal(run.Heroes[0].Id, run.EquipmentInventory[stash].HeroId);
        run.FinishPreparation();
        var challenged = Reloaded(run).GetEncounterMonsters().Select(monster => monster.Id).ToArray();
        Assert.Equal(skipped.GetEncounterMonsters().Select(monster => monster.Id).Concat(offer.AdditionalEnemies.Select(monster => monster.Id)), challenged);
        Assert.Equal(challenged, run.GetEncounterMonsters().Select(monster => monster.Id));

        foreach (var fork in new[] { run, skipped })
        {
            fork.CompleteBattle(true);
            while (fork.AwaitingUpgrade) fork.SkipUpgrade(fork.PendingUpgradeHeroIds[0]);
            if (fork.AwaitingReward) fork.ChooseReward(fork.CurrentRewards[0].Id);
            if (fork.AwaitingEvent) fork.SkipEvent();
            fork.FinishPreparation();
        }
        Assert.Equal(skipped.GetEncounterMonsters().Select(monster => monster.Id), run.GetEncounterMonsters().Select(monster => monster.Id));
    }

    [Fact]
    public void AnOlderCampSaveIsMigrated()
    {
        var run = new RunState(444, Catalog.CreateStartingParty(), Catalog, 20);
        var save = JsonNode.Parse(run.SaveCheckpointJson())!.AsObject();
        save["CurrentNodeIndex"] = 4;
        save["AwaitingUpgrade"] = true;
        save["ProgressionVersion"] = 0;
        save["RewardRulesVersion"] = 0;
        foreach (var field in new[] { "RewardOffer", "GeneratedRewardItems", "UpgradeOffers", "EncounterPlans", "PlannedEvents", "Achievements" })
            save.Remove(field);
        save["PendingUpgradeHeroIds"] = JsonSerializer.SerializeToNode(run.Heroes.Select(hero => hero.Id).ToArray());
        var legacy = RunState.LoadCheckpointJson(save.ToJsonString(), Catalog);
        Assert.True(legacy.IsLegacyUpgradeCamp);
        Assert.Equal(5, legacy.PendingUpgradeHeroIds.Count);
        Assert.Equal(run.HistoryRunId, legacy.HistoryRunId);
        Assert.Equal(legacy.SaveCheckpointJson(), RunState.LoadCheckpointJson(save.ToJsonString(), Catalog).SaveCheckpointJson());
        legacy = Reloaded(legacy);
        Assert.True(legacy.IsLegacyUpgradeCamp);
        foreach (var heroId in legacy.PendingUpgradeHeroIds.ToArray())
        {
            var options = legacy.GetUpgradeOptions(heroId);
            Assert.Equal(2, options.Count);
            Assert.All(options, option => Assert.Equal(2, option.Tier));
            legacy.ChooseUpgrade(heroId, options[1].Id);
        }
        Assert.False(legacy.IsLegacyUpgradeCamp || legacy.AwaitingUpgrade);
        Assert.True(legacy.AwaitingPreparation);
        Assert.Equal(5, legacy.UpgradeHistory.Count);
        Assert.False(RunState.ValidateCheckpointJson("{}", Catalog));
    }

    [Fact]
    public void TextModsAreParsedPlayedAndRestored()
    {
        var run = TextMod.Parse(TextMod.ExampleJson()).CreateRun();
        Assert.Equal("The Lantern Trail", run.TextModName);
        Assert.True(run.AwaitingPreparation && run.Mode == RunMode.Scenario && run.Nodes.Count == 3 && run.Nodes[^1].IsBoss);
        Assert.Equal([run.Heroes[1].Id, null], run.EquipmentInventory.Select(entry => entry.HeroId));
        Assert.Contains("ranged", run.GetEquippedDefinition(run.Heroes[1].Id).Faces[2].Keywords);
        var history = new RunHistory();
        history.Record(run);
        var restored = RunHistory.FromJson(history.ToJson()).Entries.Single().RestoreRun();
        Assert.Equal(run.TextModJson, restored.TextModJson);
        Assert.Equal(run.SaveCheckpointJson(), restored.SaveCheckpointJson());
        Assert.Equal("Lantern Moth", restored.CurrentNode.Monsters[0].Name);
        restored.FinishPreparation();
        var retry = restored.Retry();
        Assert.NotEqual(run.HistoryRunId, retry.HistoryRunId);
        Assert.True(retry.AwaitingPreparation && retry.CurrentNodeIndex == 0);

        var document = new TextModDocument
        {
            Name = "Relay trial",
            Seed = 3,
            Heroes = [Catalog.GetHero("warrior") with { Id = "trial_hero" }],
            Monsters = [Catalog.GetMonster("monster_01") with { Id = "trial_target" }],
            Items = [new ItemDefinition { Id = "trial_relay", Name = "Relay", BattleRules = [new CombatRuleDefinition { Id = "relay", Kind = CombatRuleKind.SynergyRelay }] }],
            Scenario = new TextModScenario
            {
                Party = ["trial_hero", "trial_hero"],
                StartingItems = [new TextModStartingItem { ItemId = "trial_relay", HeroSlot = 1 }],
                Encounters = [new TextModEncounter { Monsters = ["trial_target"] }]
            }
        };
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            IgnoreReadOnlyProperties = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        };
        var trial = TextMod.Parse(JsonSerializer.Serialize(document, options)).CreateRun();
        Assert.Equal(CombatRuleKind.ManualRelay, trial.GetCombatRules("hero_1").Single().Rule.Kind);
        document.Scenario.Encounters = [new TextModEncounter { Monsters = ["monster_01"] }];
        Assert.Throws<InvalidDataException>(() => TextMod.Parse(JsonSerializer.Serialize(document, options)));
        Assert.Throws<InvalidDataException>(() => TextMod.Parse("{\"name\": \"No scenario\"}"));
    }

    [Fact]
    public void AchievementsAreUnlockedByAWonRunAndKeptInTheProfile()
    {
        var profile = new AchievementProfile("player");
        var lost = new RunState(5, Catalog.CreateStartingParty(), Catalog, 1);
        lost.CompleteBattle(false);
        Assert.Empty(profile.Record(lost));
        for (var attempt = 0; attempt < AchievementCatalog.BossCount; attempt++)
        {
            var won = new RunState(attempt, Catalog.CreateStartingParty(), Catalog, 1);
            won.CompleteBattle(true);
            Assert.True(won.IsComplete && won.Nodes[0].IsBoss);
            profile.Record(won);
            profile.Record(won);
        }
        var loaded = AchievementProfile.FromJson(profile.ToJson());
        Assert.Equal(AchievementCatalog.BossCount, loaded.BossesDefeated);
        Assert.True(loaded.IsUnlocked(AchievementCatalog.FirstVictory) && loaded.IsUnlocked(AchievementCatalog.Bosses)
                    && loaded.IsUnlocked(AchievementCatalog.Flawless));
        Assert.All(loaded.Unlocked, id => Assert.Contains(AchievementCatalog.All, entry => entry.Id == id));
        Assert.Empty(loaded.Record(TextMod.Parse(TextMod.ExampleJson()).CreateRun()));
    }

    [Fact]
    public void DemoCustomAndGeneratedSetupsFollowTheirRules()
    {
        var demoSetup = RunSetup.Create(20261004, Catalog, demo: true);
        Assert.Equal((20261008, false, false), (demoSetup.Seed, demoSetup.ComplexModifiers, demoSetup.AllowTweaks));
        Assert.Equal(DemoRunRules.StartingClassIds, demoSetup.Draft.Options.Single().HeroClassIds);
        var demo = demoSetup.CreateRun(Catalog);
        Assert.Equal((10, 5, 3), (demo.Catalog.Heroes.Count, demo.Catalog.Items.Count, demo.Catalog.Keywords.Count));
        Assert.True(demo.IsDemo && demo.Nodes.Count == 10 && demo.Modifiers.Entries.Count == 0);
        while (!demo.IsComplete)
        {
            demo.CompleteBattle(true);
            Assert.False(demo.AwaitingEvent);
            if (demo.AwaitingUpgrade) Assert.Single(Reloaded(demo).GetUpgradeOptions(demo.PendingUpgradeHeroIds[0]));
            if (demo.AwaitingReward) Assert.True(demo.CurrentRewards.Count == 2 && !demo.CanChooseRandomReward);
            Settle(ref demo);
        }
        Assert.All(demo.Heroes, hero => Assert.Equal(DemoRunRules.Promotions[hero.Definition.Id[..^4]], hero.ClassId));

        var custom = NewRun(RunMode.Custom, configure: setup =>
        {
            for (var slot = 0; slot < 5; slot++) setup.SetPartyHero(slot, "mage");
            setup.ConfirmCustomParty();
            var code = setup.ExportPartyCode();
            Assert.StartsWith("PS1-", code);
            setup.ImportPartyCode(code);
            Assert.Throws<InvalidDataException>(() => setup.ImportPartyCode("PS1-" + Convert.ToBase64String("Normal:knight_t2a,mage,mage,mage,mage"u8.ToArray())));
        });
        Assert.Equal(5, custom.Heroes.Select(hero => hero.Id).Distinct().Count());
        custom.CompleteBattle(true);
        var upgrade = custom.GetUpgradeOptions(custom.PendingUpgradeHeroIds.Single())[0];
        custom.ChooseUpgrade(upgrade.OldHeroId, upgrade.Id);
        Assert.Equal(4, Reloaded(custom).Heroes.Count(hero => hero.ClassId == "mage"));

        var setup = RunSetup.Create(20260933, Catalog);
        setup.ChooseMode(RunMode.Generate);
        var draft = setup.Draft.SaveCheckpointJson();
        setup.ChooseMode(RunMode.Classic);
        setup.ChooseMode(RunMode.Generate);
        Assert.Equal(draft, RunSetup.LoadCheckpointJson(setup.SaveCheckpointJson(), Catalog).Draft.SaveCheckpointJson());
        var generated = setup.CreateRun(Catalog);
        Assert.Equal(JsonSerializer.Serialize(setup.Draft.GeneratedClasses.Take(5)),
            JsonSerializer.Serialize(Reloaded(generated).Heroes.Select(hero => hero.Definition)));
        generated.CompleteBattle(true);
        var options = Reloaded(generated).GetUpgradeOptions(generated.PendingUpgradeHeroIds[0]);
        Assert.All(options, option => Assert.True(option.NewClass is not null && option.Definition.Role == generated.Heroes[0].Definition.Role));
    }

    [Fact]
    public void StorageFallsBackToTheBackup()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "checkpoint.json");
        var json = NewRun().SaveCheckpointJson();
        bool Valid(string text) => RunState.ValidateCheckpointJson(text, Catalog);
        Assert.Throws<InvalidDataException>(() => CheckpointStorage.Write(path, "{}", Valid));
        CheckpointStorage.Write(path, json, Valid);
        File.WriteAllText(path, "{}");
        Assert.Equal(json, CheckpointStorage.Read(path, Valid));
        Directory.Delete(Path.GetDirectoryName(path)!, true);
    }

    private static RunHistoryEntry Recorded(RunState run)
    {
        var history = new RunHistory();
        history.Record(run);
        return RunHistory.FromJson(history.ToJson()).Entries.Single();
    }
}
