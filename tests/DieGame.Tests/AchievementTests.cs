/*
 * Checks that achievements earned by a won Classic run are unlocked in the game's profile and stay
 * unlocked when a fresh Main loads the profile from the same user folder. TemporaryUserDir points
 * DIE_USER_DIR at its own temp folder and, when disposed, puts the previous value back and deletes
 * the folder.
 */
using Die.Core.Data;
using Die.Core.Run;
using Godot.StandIn;
using Xunit;

namespace Die.Game.Tests;

/// <summary>A fresh user:// folder for one test.</summary>
sealed class TemporaryUserDir : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so the previous value is read before it
    /// is overwritten and the folder exists before the variable points at it.
    /// </summary>
    readonly string _previous = Environment.GetEnvironmentVariable("DIE_USER_DIR");
    public string Path { get; } = Directory.CreateTempSubdirectory("die-user-").FullName;
    public TemporaryUserDir() => Environment.SetEnvironmentVariable("DIE_USER_DIR", Path);
    public void Dispose() { Environment.SetEnvironmentVariable("DIE_USER_DIR", _previous); Directory.Delete(Path, true); }

    /// <summary>A Classic adventure won through every node, taking the first choice at each step.</summary>
    public static RunState WonRun()
    {
        var catalog = ContentCatalog.LoadDefault();
        var setup = RunSetup.Create(20261008, catalog);
        setup.ChooseMode(RunMode.Classic);
        setup.ChooseDifficulty(RunDifficulty.Normal);
        setup.ChooseParty(0);
        var run = setup.CreateRun(catalog);
        while (!run.IsComplete)
        {
            run.CompleteBattle(true);
            while (run.AwaitingUpgrade) run.SkipUpgrade(run.PendingUpgradeHeroIds[0]);
            if (run.AwaitingReward) run.ChooseReward(run.CurrentRewards[0].Id);
            if (run.AwaitingEvent) run.SkipEvent();
            if (run.AwaitingPreparation) run.FinishPreparation();
        }
        return run;
    }
}

public class AchievementTests
{
    [Fact]
    public void AWonRunUnlocksItsAchievementsAndTheyAreKeptAfterARestart()
    {
        using var user = new TemporaryUserDir();
        var run = TemporaryUserDir.WonRun();
        var earned = run.Achievements.Earned;
        Assert.NotEmpty(earned);

        var main = new Main();
        Host.Start(main);
        Host.Step();
        main.OnRunFinished(run, false);
        Assert.All(earned, id => Assert.True(main._achievementProfile.IsUnlocked(id)));

        var restarted = new Main();
        Host.Start(restarted);
        Host.Step();
        // A second Main on the same folder must read the unlocks back after loading the local
        // profile.
        restarted.LoadAchievementProfile("local");
        Assert.All(earned, id => Assert.True(restarted._achievementProfile.IsUnlocked(id)));
    }
}
