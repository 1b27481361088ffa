/*
 * Each test builds a Main with BossBattle and ends the player's turn on the CombatEngine held in
 * Main's private _battle field. It then calls CaptureCombatEvents so Main turns the engine's
 * events into presentation state. Private fields and methods are reached by reflection, so
 * renaming them in Main breaks these tests only when they run, not at compile time. Sound checks
 * compare against a copy of _sfxVoiceVersions taken before the action, so only voices started
 * afterwards count.
 */
using System.Reflection;
using Die.Core.Combat;
using Godot;
using Godot.StandIn;
using Xunit;

namespace Die.Game.Tests;

// The battle's events drive the presentation: a boss action gets its effect, its cue and its
// delayed vitals; an archetype event gets its feedback.
public class PresentationTests
{
    /// <summary>
    /// Field and Call throw if the named member is missing, because of the null-forgiving lookups;
    /// callers cast Call's boxed result themselves.
    /// </summary>
    static T Field<T>(Main main, string name) => (T)typeof(Main).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(main)!;
    static object Call(Main main, string name, params object[] args) =>
        typeof(Main).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(main, args)!;

    /// <summary>
    /// Starts the host loop with this Main and readies audio before setting up a battle against the
    /// given boss, with optional player faces.
    /// </summary>
    static Main BossBattle(string bossId, params Die.Core.Dice.Face[] faces)
    {
        var main = new Main();
        Host.Start(main);
        main.EnsureAudioReady();
        main.PrepareBossFxSmoke(bossId, false, false, false, 0, faces);
        return main;
    }

    [Fact]
    public void BossActionPlaysItsEffectCueAndDelayedVitals()
    {
        var main = BossBattle("boss_golem");
        var battle = Field<CombatEngine>(main, "_battle");
        var target = battle.GetIntentTargetIds("fx_boss_0").Single();
        // ToArray copies the versions, so later voice starts change the live array but not this
        // snapshot.
        var before = Field<ulong[]>(main, "_sfxVoiceVersions").ToArray();

        battle.EndPlayerTurn();
        main.CaptureCombatEvents();

        var slam = main.ActiveBossFx().Single(fx => fx.IsRelease && fx.BossId == "fx_boss_0");
        Assert.Equal(new[] { target }, slam.Targets);
        Assert.True(slam.ImpactTime > 0);
        // Until the impact the hero still shows its health from before the hit.
        Assert.True((bool)Call(main, "HasPendingBossVitals", target));
        var cue = Field<Dictionary<BossMechanicKind, AudioStream>>(main, "_bossSkillCues")[BossMechanicKind.BoundedCore];
        Assert.False(main.AudioSmokeCuePlaying(cue, before));

        // Ticking 0.001 past ImpactTime crosses the impact, which clears the pending vitals,
        // starts the cue and adds the boss impact damage effect.
        main.TickBossFx(slam.ImpactTime + .001f);
        Assert.False((bool)Call(main, "HasPendingBossVitals", target));
        Assert.True(main.AudioSmokeCuePlaying(cue, before));
        Assert.Contains(Field<List<CombatFx>>(main, "_combatFx"), fx => fx.IsDamage && fx.BossImpact && fx.TargetId == target);
    }

    [Fact]
    public void MirrorEchoSoundsOnItsOneHeroAndNotOnADeadOne()
    {
        // The same flow runs twice: with the hero alive the echo cue must play, and after it takes
        // damage equal to its full health the cue must not play.
        foreach (var dead in new[] { false, true })
        {
            var main = BossBattle("boss_hex_mirror");
            var hero = Field<List<Hero>>(main, "_heroes").Single(hero => hero.IsAlive);
            if (dead) hero.TakeDamage(hero.Health);
            var before = Field<ulong[]>(main, "_sfxVoiceVersions").ToArray();
            Field<CombatEngine>(main, "_battle").EndPlayerTurn();
            main.CaptureCombatEvents();
            main.TickBossFx(2f);
            var echo = Field<Dictionary<BossMechanicKind, AudioStream>>(main, "_bossSkillCues")[BossMechanicKind.SummonMinion];
            Assert.Equal(!dead, main.AudioSmokeCuePlaying(echo, before));
        }
    }

    [Fact]
    public void PoisonFaceQueuesItsFeedbackOnce()
    {
        var main = BossBattle("boss_golem", Main.BossFace(3, "poison"));
        main.SelectBossFx(0, "fx_boss_0");
        // A second capture of the same command adds nothing.
        main.CaptureCombatEvents();

        var feedback = Field<List<ArchetypeFeedback>>(main, "_archetypeFeedback");
        // Assert.Single with a predicate fails if the poison-applied entry was queued twice, which
        // is what the once rule means; the entry is queued with its sound not yet marked played.
        var applied = Assert.Single(feedback, entry => entry.Kind == "poison-applied");
        Assert.Equal("fx_boss_0", applied.TargetId);
        Assert.False(applied.SoundPlayed);
    }
}
