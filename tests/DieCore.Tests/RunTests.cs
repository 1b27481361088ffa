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

    private static RunHistoryEntry Recorded(RunState run)
    {
        var history = new RunHistory();
        history.Record(run);
        return RunHistory.FromJson(history.ToJson()).Entries.Single();
    }
}
