/*
 * Runs an end-to-end smoke check on how poison damage is presented, using a live window and real
 * combat state. SmokeArchetypeFeedback builds a battle with SmokePoisonFeedbackBattle, previews
 * and then commits a poison face, and ends the turn so poison ticks. It then compares what
 * CaptureCombatEvents puts into _combatFx and _archetypeFeedback with the engine's
 * DamageResolvedEvent data. Most checks compare SmokeArchetypeSnapshot against a baseline taken
 * after the real combat action, so presentation work must leave Core unchanged. Helper scenarios
 * rebuild _battle for Burst and tactic damage, armor-blocked poison, Shatter, and Boss timing, and
 * the finally block restores language, window size and processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Dice;
using Die.Core.Random;
using Die.Core.Run;
using Godot;

namespace Die.Game;

public partial class Main : Node2D
{
    private CombatFxLayer _combatFxLayer = null!;
    /// <summary>
    /// Each SmokePoisonFeedbackBattle or PrepareBossFxSmoke call replaces this engine, so every
    /// helper scenario inspects only its own battle's LastEvents.
    /// </summary>
    private CombatEngine? _battle;
    /// <summary>
    /// A non-null value stands for an open native details view; the checks below expect feedback
    /// not to age while it is set.
    /// </summary>
    private string? _nativeDetailTitle;
    private async Task SmokeArchetypeFeedback()
    {
        // The pixel comparison and screenshot later on need a real renderer, so a headless run
        // prints a skip marker and does nothing else.
        if (DisplayServer.GetName() == "headless")
        {
            GD.Print("PIPSQUAD_ARCHETYPE_FEEDBACK_SKIPPED: native renderer required");
            return;
        }
        // Window size, language and processing state are saved here and put back in the finally
        // block; SetProcess(false) stops this node's per-frame callback, so only the explicit
        // TickArchetypeFeedback calls move feedback forward.
        var size = GetWindow().Size;
        var language = _language;
        var processing = IsProcessing();
        SetProcess(false);
        try
        {
            // English is forced so the labels built from UiText match the expected strings, and
            // the fixed 844x390 size keeps the screenshot repeatable.
            SetLanguage("en", false);
            await NativeSmokeResize(new Vector2I(844, 390));
            // With AllHealthTough set, the check further down expects 3 requested poison damage to
            // become only 1 health damage.
            SmokePoisonFeedbackBattle(new EnemyRules { AllHealthTough = true });
            var engine = _battle!;
            // Hero index 1 is the one whose die SmokePoisonFeedbackBattle replaces with poison
            // attack faces.
            var hero = _heroes[1];
            var target = _enemies[0];
            // The snapshot is taken before the preview, so any preview that changed Core, or
            // queued a visual or number, would fail the check.
            var committed = SmokeArchetypeSnapshot();
            engine.PreviewFace(hero.Id, target.Id);
            CaptureCombatEvents();
            SmokeCheck(_archetypeFeedback.Count == 0 && _combatFx.Count == 0 && SmokeArchetypeSnapshot() == committed,
                "A real poison-face preview produces no committed visual or damage number.");
            engine.UseFace(hero.Id, target.Id);
            // Single throws unless exactly one face-sourced damage event exists, so this line also
            // asserts that the attack was resolved just once.
            var manual = engine.LastEvents.OfType<DamageResolvedEvent>()
                .Single(hit => hit.Resolution.Context.Source == DamageSource.Face);
            // The baseline is taken again after UseFace because that real attack changed Core;
            // from here on, only the capture must leave it unchanged.
            committed = SmokeArchetypeSnapshot();
            CaptureCombatEvents();
            // The projectile label is built from the actual health damage; for example,
            // HealthDamage 1 gives "-1".
            SmokeCheck(_combatFx.Any(fx => fx.IsDamage && fx.SourceId == hero.Id && fx.TargetId == target.Id
                    && fx.Label == "-" + manual.Resolution.HealthDamage) &&
                _archetypeFeedback.Any(effect => effect.Kind == "poison-applied") &&
                SmokeArchetypeSnapshot() == committed,
                "The same actual manual poison attack retains its ordinary attack projectile and separate applied-status feedback.");
            // Clearing playback here means the poison-turn checks see only the effects that the
            // turn end produces.
            ResetCombatFxPlayback(true);
            engine.EndPlayerTurn();
            var poison = engine.LastEvents.OfType<DamageResolvedEvent>()
                .Single(hit => hit.Resolution.Context.Source == DamageSource.Poison);
            SmokeCheck(poison.Resolution.Requested == 3 && poison.Resolution.HealthDamage == 1,
                "The real Tough target limits three requested poison damage to one actual health damage.");
            committed = SmokeArchetypeSnapshot();
            // The events are copied to an array so that SequenceEqual can later show whether
            // capturing changed LastEvents.
            var coreEvents = engine.LastEvents.ToArray();
            CaptureCombatEvents();
            var feedback = _archetypeFeedback.Single(effect => effect.Kind == "poison-tick");
            // ReferenceEquals requires the feedback to hold the engine's own resolution object,
            // not a rebuilt one; with HealthDamage 1 the expected label is the localized prefix
            // plus " -1".
            SmokeCheck(ReferenceEquals(feedback.Damage, poison.Resolution) &&
                feedback.Damage is { Context.Source: DamageSource.Poison, Context.SourceId: "status:poison",
                    Context.Origin: ActionOrigin.StatusTick } &&
                feedback.SourceId == target.Id && feedback.TargetId == target.Id &&
                ArchetypeFeedbackLabel(feedback) == UiText("Poison at turn end") + " -1" &&
                !_combatFx.Any(fx => fx.IsDamage) && SmokeArchetypeSnapshot() == committed &&
                engine.LastEvents.SequenceEqual(coreEvents),
                "Actual poison owns a local, numerically exact status payout, no unowned ordinary projectile, and leaves Core unchanged.");
            // Capturing the same events a second time must not add a second poison-tick entry.
            CaptureCombatEvents();
            SmokeCheck(_archetypeFeedback.Count(effect => effect.Kind == "poison-tick") == 1,
                "Repeated capture cannot duplicate the poison number or cue.");

            // The pause menu, native details and platform suspension are tested in turn; under
            // each, a 0.2 s tick must leave Age at 0 with no sound played.
            ReturnToMenu();
            TickArchetypeFeedback(0.2f);
            SmokeCheck(feedback.Age == 0f && !feedback.SoundPlayed,
                "The real pause menu freezes the poison payout.");
            // The run is resumed first so that only the details title, not the menu, is holding
            // the payout.
            ResumeOrCreateRun();
            _nativeDetailTitle = "Feedback smoke";
            TickArchetypeFeedback(0.2f);
            SmokeCheck(feedback.Age == 0f && !feedback.SoundPlayed,
                "Native details freeze the same poison payout.");
            _nativeDetailTitle = null;
            SuspendPlatform();
            TickArchetypeFeedback(0.2f);
            SmokeCheck(feedback.Age == 0f && !feedback.SoundPlayed,
                "Platform suspension cannot advance the poison payout.");
            ResumePlatform();
            SmokeCheck(SmokeArchetypeSnapshot() == committed,
                "Presentation pauses do not change actual combat or its payout events.");

            // The payout is advanced a short way once nothing is paused, so that it has something
            // to draw before the frame is captured.
            TickArchetypeFeedback(0.05f);
            await NativeSmokeSettle();
            // Queueing a redraw, waiting one process frame and forcing a draw makes the viewport
            // texture show the current feedback list.
            _combatFxLayer.QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            RenderingServer.ForceDraw(false, 0.0);
            using var visible = GetViewport().GetTexture().GetImage();
            await SmokeScreenshot("archetypes-poison-local-payout");
            var presentedAge = feedback.Age;
            // The payout is removed and the frame is drawn again; different pixel data shows that
            // the payout itself is drawn, and its unchanged Age shows that drawing does not
            // advance it.
            _archetypeFeedback.Remove(feedback);
            _combatFxLayer.QueueRedraw();
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            RenderingServer.ForceDraw(false, 0.0);
            using var removed = GetViewport().GetTexture().GetImage();
            SmokeCheck(!visible.GetData().SequenceEqual(removed.GetData()) &&
                feedback.Age == presentedAge && SmokeArchetypeSnapshot() == committed,
                "Actual rendered frames draw the local poison bubbles and resolved damage label without advancing the payout or Core.");
            // The payout is put back so that the reset has something to remove; the capture after
            // it must not replay events that were already acknowledged.
            _archetypeFeedback.Add(feedback);
            ResetCombatFxPlayback(true);
            CaptureCombatEvents();
            SmokeCheck(_archetypeFeedback.Count == 0 && _combatFx.Count == 0 && SmokeArchetypeSnapshot() == committed,
                "Lifecycle reset removes the poison payout and acknowledges its events without replay or Core changes.");

            // Each helper builds its own battle or Boss setup, so their order here does not pass
            // state from one to the next.
            SmokePoisonFeedbackAbilities();
            SmokePoisonFeedbackBlocked();
            SmokePoisonFeedbackShatter();
            SmokePoisonFeedbackBossBoundary();
            SmokePoisonFeedbackBossDeath();
            GD.Print("PIPSQUAD_ARCHETYPE_FEEDBACK_OK: actual poison provenance and limited/full Shatter HP loss, native local payout pixels, no ordinary poison projectile, manual/Burst/tactic preserved, preview/dedup/pause/reset and delayed Boss cleanup/KO; human viewing pending");
        }
        finally
        {
            // The cleanup runs even if a check throws; processing is restored last, after the
            // window has been resized back.
            _nativeDetailTitle = null;
            ResetCombatFxPlayback(true);
            SetLanguage(language, false);
            await NativeSmokeResize(size);
            SetProcess(processing);
        }
    }

    /// <summary>
    /// Gives hero 1 poison attack faces of 3 and sets up one enemy whose die is all blank, with the
    /// seeded source making rolls repeatable. It then starts the round, finishes rolling and clears
    /// the playback the setup produced, so later captures start empty.
    /// </summary>
    private void SmokePoisonFeedbackBattle(EnemyRules? rules = null, int health = 100)
    {
        SmokeArchetypeBattle();
        _heroes[1].Die.ReplaceDefinition(new DieDefinition("feedback_poison", KeywordFaces(FaceKind.Attack, 3, "poison")));
        var enemy = new Enemy("feedback_target", "Training target", health, SmokeDie("feedback_wait", FaceKind.Blank, 0),
            new EnemyTraits(rules: rules));
        _battle = new CombatEngine(_heroes, [enemy], new SeededRandomSource(762047), 2);
        SyncEnemies(false);
        _battle.StartRound();
        SmokeFinishRolling();
        RefreshForecast();
        ResetCombatFxPlayback(true);
    }

    /// <summary>
    /// Checks that damage not from poison still goes through ordinary projectiles and creates no
    /// archetype feedback.
    /// </summary>
    private void SmokePoisonFeedbackAbilities()
    {
        SmokePoisonFeedbackBattle();
        var enemy = _enemies[0];
        _battle!.GainMana(4);
        _battle.CastSpell("burst", enemy.Id);
        var committed = SmokeArchetypeSnapshot();
        CaptureCombatEvents();
        // Single also asserts that Burst produced exactly one damage projectile; its label must be
        // "-2".
        var burst = _combatFx.Single(fx => fx.IsDamage);
        SmokeCheck(burst.Label == "-2" && _archetypeFeedback.Count == 0 && SmokeArchetypeSnapshot() == committed,
            "Ordinary Burst still uses its existing abstract projectile and actual damage.");
        // A tactic is attached to hero 2 so that the damage projectile can be checked as coming
        // from that hero.
        _heroes[2].SetTactic(new TacticDefinition("feedback_tactic", "Feedback tactic", "Feedback fixture",
            FaceKind.Block, 2, FaceKind.Attack, 2));
        ResetCombatFxPlayback(true);
        _battle.UseTactic("feedback_tactic", enemy.Id);
        committed = SmokeArchetypeSnapshot();
        CaptureCombatEvents();
        var tactic = _combatFx.Single(fx => fx.IsDamage);
        SmokeCheck(tactic.Label == "-2" && tactic.SourceId == _heroes[2].Id &&
            _archetypeFeedback.Count == 0 && SmokeArchetypeSnapshot() == committed,
            "A real dice-paid damage tactic retains its provider projectile, payment effects and actual damage.");
    }

    private void SmokePoisonFeedbackBlocked()
    {
        // Armor 3 that applies only to poison sources fully absorbs the 3-point poison tick:
        // Requested 3, ArmorBlocked 3, HealthDamage 0.
        SmokePoisonFeedbackBattle(new EnemyRules { Armor = 3, ArmorSources = DamageSource.Poison });
        _battle!.UseFace(_heroes[1].Id, _enemies[0].Id);
        ResetCombatFxPlayback(true);
        _battle.EndPlayerTurn();
        var hit = _battle.LastEvents.OfType<DamageResolvedEvent>().Single(hit =>
            hit.Resolution.Context.Source == DamageSource.Poison);
        CaptureCombatEvents();
        // The blocked tick must still show a "-0" pulse on the enemy, but not as a damage
        // projectile, and it must create no poison-tick feedback.
        SmokeCheck(hit.Resolution is { Requested: 3, ArmorBlocked: 3, HealthDamage: 0 } &&
            !_combatFx.Any(fx => fx.IsDamage) &&
            _combatFx.Any(fx => fx.TargetId == _enemies[0].Id && fx.Label == "-0") &&
            !_archetypeFeedback.Any(feedback => feedback.Kind == "poison-tick"),
            "A genuinely armor-blocked poison tick keeps a zero-result pulse without an ordinary projectile or success cue.");
    }

    /// <summary>
    /// Poisons the hero that the Boss intends to hit, so that the Boss impact and the poison
    /// cleanup land on the same target in one turn end.
    /// </summary>
    private void SmokePoisonFeedbackBossBoundary()
    {
        PrepareBossFxSmoke("boss_golem", false, true, false, 0, []);
        var boss = _enemies.Single(enemy => enemy.Id == "fx_boss_0");
        var target = _heroes.Single(hero => hero.Id == _battle!.GetIntentTargetIds(boss.Id).Single());
        target.AddStatus("poison", 3);
        ResetCombatFxPlayback(true);
        _battle!.EndPlayerTurn();
        var committed = SmokeArchetypeSnapshot();
        CaptureCombatEvents();
        var poison = _battle.LastEvents.OfType<DamageResolvedEvent>()
            .Single(hit => hit.Resolution.Context.Source == DamageSource.Poison);
        // CombatDamageEventPairs maps each resolved event to its dealt event, and the Boss delay
        // is looked up from that.
        var dealt = CombatDamageEventPairs(_battle.LastEvents)[poison];
        var delay = BossVitalDelay(dealt);
        var payout = _archetypeFeedback.Single(feedback => feedback.Kind == "poison-tick");
        // A negative Age makes the payout wait: a delay of 0.5 means Age starts at -0.5. Until
        // then, the presented health stays above the actual health.
        SmokeCheck(delay is > 0f && MathF.Abs(payout.Age + delay.Value) < 0.001f && !payout.SoundPlayed &&
            _combatFx.Any(fx => fx.IsDamage && fx.BossImpact && fx.SourceId == boss.Id) &&
            !_combatFx.Any(fx => fx.IsDamage && fx.SourceId.Length == 0 && fx.TargetId == target.Id) &&
            HasPendingBossVitals(target.Id) && PresentedVitals(target).Health > target.Health &&
            SmokeArchetypeSnapshot() == committed,
            "Actual Boss damage keeps its existing impact clock while local poison cleanup waits for the same authoritative vital delay.");
    }

    private void SmokePoisonFeedbackShatter()
    {
        // The enemy has 8 HP, 2 initial poison and a Shatter health cell at 7. The expected
        // resolution is 2 health damage plus 6 execution HP lost, so the label shows -8, matching
        // all 8 HP.
        SmokePoisonFeedbackBattle(new EnemyRules
        {
            InitialPoison = 2,
            HealthCells = [new HealthCellRule(7, HealthCellKind.Shatter)]
        }, 8);
        _battle!.EndPlayerTurn();
        var poison = _battle.LastEvents.OfType<DamageResolvedEvent>()
            .Single(hit => hit.Resolution.Context.Source == DamageSource.Poison);
        var committed = SmokeArchetypeSnapshot();
        CaptureCombatEvents();
        var feedback = _archetypeFeedback.Single(effect => effect.Kind == "poison-tick");
        SmokeCheck(poison.Resolution is { HealthDamage: 2, ExecutionHealthLost: 6 } &&
            !_enemies[0].IsAlive && ReferenceEquals(feedback.Damage, poison.Resolution) &&
            ArchetypeFeedbackLabel(feedback) == UiText("Poison at turn end") + " -8" &&
            !_combatFx.Any(fx => fx.IsDamage) && SmokeArchetypeSnapshot() == committed,
            "A real poison-triggered Shatter shows all eight HP lost, including six execution HP, without an ordinary projectile or Core mutation.");
    }

    private void SmokePoisonFeedbackBossDeath()
    {
        PrepareBossFxSmoke("boss_golem", false, true, false, 0, []);
        var boss = _enemies.Single(enemy => enemy.Id == "fx_boss_0");
        var target = _heroes.Single(hero => hero.Id == _battle!.GetIntentTargetIds(boss.Id).Single());
        // The hero is left with Boss damage + 1 total; for example, Boss damage 5 leaves 6, the
        // hit deals 5 and leaves 1, and the 1 poison is then the lethal hit.
        var authored = boss.Traits.Rules!.Boss!.Damage + 1;
        target.TakeDamage(target.Shield + target.Health - authored);
        target.AddStatus("poison", 1);
        ResetCombatFxPlayback(true);
        _battle!.EndPlayerTurn();
        var authoredDamage = _battle.LastEvents.OfType<DamageResolvedEvent>().Single(hit =>
            hit.Resolution.Context.Source == DamageSource.Enemy);
        var poison = _battle.LastEvents.OfType<DamageResolvedEvent>().Single(hit =>
            hit.Resolution.Context.Source == DamageSource.Poison);
        SmokeCheck(authoredDamage.Resolution.HealthDamage == authored - 1 && poison.Resolution.HealthDamage == 1 &&
            poison.Resolution.ExecutionHealthLost == 0 && !target.IsAlive &&
            _battle.LastEvents.OfType<HeroDiedEvent>().Single().HeroId == target.Id,
            "An actual authored Boss hit leaves one HP, and the same turn's poison cleanup alone causes the recorded death.");
        var committed = SmokeArchetypeSnapshot();
        CaptureCombatEvents();
        var dealt = CombatDamageEventPairs(_battle.LastEvents);
        // ImpactTime minus Age is the time still left until the Boss hit lands, and the poison
        // delay must be longer than that.
        var impact = _bossDamageClocks[dealt[authoredDamage]];
        var delay = BossVitalDelay(dealt[poison]).Value;
        var payout = _archetypeFeedback.Single(feedback => feedback.Kind == "poison-tick");
        var heroFx = _combatFx.Single(fx => fx.IsDamage && fx.TargetId == target.Id);
        // The hero's damage projectile and the payout both start at -delay, and the presented
        // health stays at its value from before the hit.
        SmokeCheck(delay > impact.ImpactTime - impact.Age &&
            MathF.Abs(heroFx.Age + delay) < 0.001f && MathF.Abs(payout.Age + delay) < 0.001f &&
            PresentedVitals(target).Health == authored && PresentedVitals(target).IsAlive,
            "Poison KO and its actual one-HP payout wait for the authoritative cleanup after the Boss impact.");

        // Seeks the presentation by a number of seconds, then marks it as playing if anything is
        // still queued, the Boss is already shown defeated or has a death presentation, or the
        // seek returned false.
        void AdvancePresentation(float seconds)
        {
            var presentation = boss.IsPresentationDefeated || BossDeathPresentations.ContainsKey(boss.Id) ||
                !SeekPresentation(new PresentationHost(this, Language), seconds);
            _presentationPlaying = PresentationQueue.Count > 0 || presentation;
        }

        // Stepping 0.001 s past the impact shows the Boss hit's result alone, leaving 1 HP.
        AdvancePresentation(impact.ImpactTime - impact.Age + 0.001f);
        SmokeCheck(PresentedVitals(target) is { Health: 1, IsAlive: true } && heroFx.Age < 0 && payout.Age < 0,
            "At the real presentation impact the Boss hit reveals one living HP, while poison and KO remain hidden.");
        // BossVitalDelay is queried again because time has already advanced, so this step stops
        // 0.001 s before the poison boundary.
        AdvancePresentation(BossVitalDelay(dealt[poison]).Value - 0.001f);
        SmokeCheck(PresentedVitals(target) is { Health: 1, IsAlive: true } && heroFx.Age < 0 && payout.Age < 0,
            "The hero remains visibly alive immediately before the poison cleanup boundary.");
        // The final 0.003 s step crosses the boundary by 0.002 s, which makes the KO, zero HP and
        // the "-1" payout visible together.
        AdvancePresentation(0.003f);
        SmokeCheck(PresentedVitals(target) is { Health: 0, IsAlive: false } && heroFx.Age >= 0 && payout.Age >= 0 &&
            ArchetypeFeedbackLabel(payout) == UiText("Poison at turn end") + " -1" &&
            SmokeArchetypeSnapshot() == committed,
            "The actual poison payout, KO and zero presented HP become visible at cleanup without changing Core.");
    }
}
