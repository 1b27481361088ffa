using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Die.Core.Combat;
using Die.Core.Dice;

namespace Die.Game;
public partial class Main : Node2D
{
    /// <summary>
    /// Runs the archetype forecast smoke on a phone-sized window. It checks how poison and
    /// regeneration are explained when the stacks are equal, when healing wins and when poison
    /// wins. It then checks a held Cleanse preview through cancel, commit and undo, and finishes
    /// with the poison damage cases and the boss boundary. The completion marker prints only after
    /// every step has returned.
    /// </summary>
    private async Task SmokeArchetypeForecast()
    {
        // Both values are captured before any change so that the finally block can restore the
        // player's window size and language even when a step throws.
        var originalWindowSize = GetWindow().Size;
        var originalLanguage = _language;
        try
        {
            // English is fixed for the compared strings and the screenshot names; redraw is
            // skipped because later steps refresh the view themselves.
            SetLanguage("en", redraw: false);
            // The 844 by 390 landscape size gives the phone layout whose hit rectangles and native
            // detail overlay the taps below rely on.
            await NativeSmokeResize(new Vector2I(844, 390));
            SmokeArchetypeBattle();
            var target = _heroes[0];
            var cleanser = _heroes[2];
            // Every face of the third hero's die is a keyword action, so the fixed-seed roll below
            // always leaves it holding the action that later produces StatusCleansedEvent.
            cleanser.Die.ReplaceDefinition(new DieDefinition(
                "forecast_cleanser", KeywordFaces(FaceKind.KeywordAction, 5)));
            cleanser.Die.Roll(new BossSmokeRandom(0));
            // Two points of damage give regeneration something to heal; the Cleanse preview later
            // expects a heal of exactly 2.
            target.TakeDamage(2);
            target.AddStatus("poison", 2);
            target.AddStatus("regeneration", 2);
            SmokeFinishRolling();
            RefreshForecast();
            await NativeSmokeSettle();
            var statuses = BattleStatusValues(target);
            var poison = statuses.Single(status => status.Key == "poison");
            // With 2 poison against 2 regeneration the net is 0. Both chips must keep their real
            // value of 2, the poison text must show the offset format for (2, 2), and no extra
            // round_end chip may appear. The forecast must also contain no poison damage and no
            // heal on this hero.
            SmokeCheck(poison.Value == 2 && poison.LiveValue == 2
                    && poison.Description.Contains(UiFormat(RoundEndOffsetFormat, 2, 2))
                    && statuses.Single(status => status.Key == "regeneration").Value == 2
                    && !statuses.Any(status => status.Key == "round_end")
                    && !_forecast!.EnemyEvents.OfType<DamageResolvedEvent>().Any(hit =>
                        hit.Resolution.TargetId == target.Id
                        && hit.Resolution.Context.Source == DamageSource.EnemyStatus)
                    && !_forecast.EnemyEvents.OfType<HealedEvent>().Any(heal => heal.TargetId == target.Id),
                "Equal poison and regeneration retain their real stacks and explain the zero payout without an extra round-end status.");
            // Single requires exactly one poison chip for this hero, so a duplicated chip fails
            // here rather than in the tap.
            var zeroPoisonHit = _battleStatusHits.Single(hit =>
                hit.Unit.Id == target.Id && hit.Status.Key == "poison");
            // The tap goes through the table input path, and the settle lets the native detail
            // overlay fill in before its text is read.
            SmokeTapTable(zeroPoisonHit.Rect.GetCenter());
            await NativeSmokeSettle();
            SmokeCheck(_nativeDetailText?.Contains(
                UiFormat(RoundEndOffsetFormat, 2, 2)) == true,
                "The real phone status detail explains the zero net amount rather than hiding the offset.");
            await SmokeScreenshot("archetypes-forecast-zero-net-detail");
            CloseNativeOverlay();
            // Stacks are written directly so that regeneration 2 minus poison 1 leaves a net heal
            // of 1, which the heal format shows as (2, 1, 1) on the regeneration chip.
            target.Statuses["poison"] = 1;
            RefreshForecast();
            var mixed = BattleStatusValues(target);
            var healing = mixed.Single(status => status.Key == "regeneration");
            SmokeCheck(healing.Value == 2 && healing.LiveValue == 2
                    && healing.Description.Contains(UiFormat(RoundEndHealFormat, 2, 1, 1))
                    && mixed.Single(status => status.Key == "poison").Value == 1
                    && !mixed.Any(status => status.Key == "round_end"),
                "Mixed statuses explain net healing on regeneration while retaining both actual stack counts.");
            // With poison 5 against regeneration 2 the net is 3 damage. The expected text is the
            // damage line (5, 2, 3) followed by a newline and the forecast line for 3.
            target.Statuses["poison"] = 5;
            RefreshForecast();
            await NativeSmokeSettle();
            var poisoned = BattleStatusValues(target).Single(status => status.Key == "poison");
            SmokeCheck(poisoned.Value == 5 && poisoned.LiveValue == 5
                    && poisoned.Description.Contains(
                        UiFormat(RoundEndDamageFormat, 5, 2, 3) + "\n" +
                        UiFormat(RoundEndForecastDamageFormat, 3)),
                "Five poison stacks explain the three-point net payout without changing their displayed stack count.");
            // A left click on the third die locks it and selects its hero, as in ordinary input,
            // before any target is pressed.
            SmokeClick(DieRect(2).GetCenter(), MouseButton.Left);
            SmokeCheck(cleanser.Die.IsLocked && _selectedHero == 2,
                "Selecting the real die keeps it before target preview, matching ordinary battle input.");
            // The snapshot taken here is the reference that the preview, the cancel and the undo
            // must each return to exactly.
            var baseline = SmokeArchetypeSnapshot();
            SmokePressTarget(HeroTargetRect(0).GetCenter());
            await NativeSmokeSettle();
            // While the press is held, _forecast holds the preview. Poison is gone from the
            // pre-enemy-turn state, the cleanse event removes all 5 stacks, and regeneration then
            // heals the full 2 because nothing offsets it.
            var preview = _forecast!;
            var healingDisplay = BattleStatusValues(target)
                .Single(status => status.Key == "regeneration");
            SmokeCheck(_previewingAction
                    && !preview.BeforeEnemyTurn[target.Id].Statuses.ContainsKey("poison")
                    && preview.ActionEvents.OfType<StatusCleansedEvent>().Any(status =>
                        status.TargetId == target.Id && status.Status == "poison" && status.Stacks == 5)
                    && !BattleStatusValues(target).Any(status => status.Key == "poison")
                    && healingDisplay.Value == 2
                    && healingDisplay.Description == UiText(
                        "At round end, regeneration heals after poison is offset, then decreases by 1.")
                    && !BattleStatusValues(target).Any(status => status.Key == "round_end")
                    && preview.EnemyEvents.OfType<HealedEvent>().Any(heal =>
                        heal.TargetId == target.Id && heal.Amount == 2)
                    && target.Statuses["poison"] == 5
                    && SmokeArchetypeSnapshot() == baseline,
                "A real held Cleanse preview leaves one concise regeneration status and forecasts actual healing without changing combat.");
            await SmokeScreenshot("archetypes-forecast-cleanse-held-preview");
            // Passing true takes the cancel path: the next check expects preview mode off, the
            // baseline unchanged and the earlier poison text back.
            SmokeReleasePreview(true);
            await NativeSmokeSettle();
            SmokeCheck(!_previewingAction
                    && SmokeArchetypeSnapshot() == baseline
                    && BattleStatusValues(target).Single(status => status.Key == "poison")
                        .Description == poisoned.Description,
                "Canceling the held preview restores the live poison explanation and every authoritative combat value.");
            // The second press rebuilds the preview, and its forecast is kept before release so
            // the committed events can be compared with it.
            SmokePressTarget(HeroTargetRect(0).GetCenter());
            await NativeSmokeSettle();
            var committedPreview = _forecast!;
            // Passing false commits the held action. LastEvents must then equal the preview's
            // action events element by element, and the die must be marked used.
            SmokeReleasePreview(false);
            await NativeSmokeSettle();
            SmokeCheck(!target.Statuses.ContainsKey("poison")
                    && _battle.IsDieUsed(cleanser.Id)
                    && _battle.LastEvents.SequenceEqual(committedPreview.ActionEvents)
                    && !BattleStatusValues(target).Any(status => status.Key == "poison")
                    && BattleStatusValues(target).Single(status => status.Key == "regeneration")
                        .Description == healingDisplay.Description
                    && !BattleStatusValues(target).Any(status => status.Key == "round_end"),
                "Actual target release commits exactly the forecast Cleanse events and retains one regeneration display.");
            // After the commit the hero has no poison, so the regeneration detail must show its
            // name, value and timing text but not a heal formula with a zero offset, (2, 0, 2).
            var committedHit = _battleStatusHits.Single(hit =>
                hit.Unit.Id == target.Id && hit.Status.Key == "regeneration");
            SmokeTapTable(committedHit.Rect.GetCenter());
            await NativeSmokeSettle();
            SmokeCheck(_nativeDetailText?.Contains(
                        healingDisplay.Name + " " + healingDisplay.Value) == true
                    && _nativeDetailText.Contains(healingDisplay.Description)
                    && !_nativeDetailText.Contains(UiFormat(RoundEndHealFormat, 2, 0, 2)),
                "The committed status detail exposes regeneration once with its round-end timing and no redundant net-healing formula.");
            await SmokeScreenshot("archetypes-forecast-cleanse-committed-detail");
            CloseNativeOverlay();
            // Undo must restore the baseline snapshot, make the die usable again and bring back 5
            // poison with the same damage explanation as before the Cleanse.
            SmokeUndoLastAction();
            await NativeSmokeSettle();
            SmokeCheck(SmokeArchetypeSnapshot() == baseline
                    && !_battle.IsDieUsed(cleanser.Id)
                    && BattleStatusValues(target).Any(status =>
                        status.Key == "poison" && status.Value == 5)
                    && BattleStatusValues(target).Single(status => status.Key == "poison")
                        .Description == poisoned.Description,
                "Real Undo restores poison, face availability and the damage explanation after a committed Cleanse.");
            // Both follow-on scenarios build their own battles, so they run after the Cleanse
            // checks have finished with the current one.
            await SmokeArchetypePoisonDamageForecast();
            SmokeArchetypeForecastBossBoundary();
            GD.Print("PIPSQUAD_ARCHETYPE_FORECAST_OK: complete status snapshots, real poison/regeneration stacks without duplicate round-end chips, mixed net-healing/offset explanations, native Cleanse preview/cancel/commit/undo, actual round-end healing events, poison immunity/armor/tough/shatter/earlier-death outcomes, all locale poison explanations, status details and pending Boss vital boundary");
        }
        finally
        {
            // A non-null title means an overlay is still open after a failure partway through; it
            // is closed before the language and size are restored.
            if (_nativeDetailTitle is not null) CloseNativeOverlay();
            SetLanguage(originalLanguage, redraw: false);
            await NativeSmokeResize(originalWindowSize);
        }
    }

    /// <summary>
    /// Each case gives the enemy rules, the poison stacks, the expected health loss and whether
    /// immunity is set up first. For example, armor 2 that applies to enemy-status damage turns 4
    /// stacks into 2 health lost. The shatter case expects 8 from 2 stacks because execution loss
    /// is counted too.
    /// </summary>
    private async Task SmokeArchetypePoisonDamageForecast()
    {
        (string Name, EnemyRules Rules, int Stacks, int ExpectedHealth, bool Immune)[] cases = [
            ("invulnerable", new(), 4, 0, true),
            ("armor", new() { Armor = 2, ArmorSources = DamageSource.EnemyStatus }, 4, 2, false),
            ("tough", new() { AllHealthTough = true }, 7, 1, false),
            ("shatter", new() {
                HealthCells = [new HealthCellRule(7, HealthCellKind.Shatter, 1)]
            }, 2, 8, false)
        ];
        // Each case starts from a new battle so that statuses, immunity and health from one case
        // cannot leak into the next.
        foreach (var (name, rules, stacks, expected, immune) in cases)
        {
            SmokeArchetypeBattle();
            // The second hero gets attack faces so the immune case has a real hit to land on the
            // enemy.
            _heroes[1].Die.ReplaceDefinition(new DieDefinition("poison_forecast_hit",
                KeywordFaces(FaceKind.Attack, 1)));
            // The enemy has 8 health and a die of block faces. Only the immune case passes the
            // single threshold 7 in its traits, and its hit below makes the enemy invulnerable.
            var enemy = new Enemy("poison_forecast_" + name, "Poison forecast " + name, 8,
                new Die.Core.Dice.Die(new DieDefinition("poison_forecast_wait",
                    KeywordFaces(FaceKind.Block, 0))),
                new EnemyTraits(false, 0, immune ? [7] : [], 0, false, 0, rules));
            // The engine is seeded with BossSmokeRandom(0), so the rolls and the forecast are
            // repeatable from run to run.
            _battle = new CombatEngine(_heroes, [enemy],
                new BossSmokeRandom(0), 2);
            // The UI enemy list is replaced to match the new engine, so chip and hit lookups find
            // only this enemy.
            _enemies.Clear();
            _enemies.Add(enemy);
            ResetTacticalUi(false);
            _battle.StartRound();
            SmokeFinishRolling();
            if (immune)
            {
                _battle.UseFace(_heroes[1].Id, enemy.Id);
                SmokeCheck(enemy.IsInvulnerable,
                    "The actual threshold hit establishes poison immunity before forecasting.");
            }
            // Poison is added after immunity is set, so the forecast starts from the invulnerable
            // state.
            enemy.AddStatus("poison", stacks);
            ResetCombatFxPlayback(true);
            RefreshForecast();
            var snapshot = SmokeArchetypeSnapshot();
            var forecast = _forecast!;
            var poison = BattleStatusValues(enemy).Single(value => value.Key == "poison");
            // Only damage from the enemy-status source on this enemy counts, adding health damage
            // to execution loss, so that shatter and execution results reach the expected total.
            var forecastHealthLoss = forecast.EnemyEvents.OfType<DamageResolvedEvent>()
                .Where(damage => damage.Resolution.TargetId == enemy.Id
                    && damage.Resolution.Context.Source == DamageSource.EnemyStatus)
                .Sum(damage => damage.Resolution.HealthDamage
                    + damage.Resolution.ExecutionHealthLost);
            // The text must not contain the naive undefended line (stacks, 0, stacks), which would
            // hide the effect of armor, toughness or immunity.
            SmokeCheck(poison.Value == stacks && poison.LiveValue == stacks
                    && forecastHealthLoss == expected
                    && poison.Description.Contains(UiFormat(RoundEndForecastDamageFormat, expected))
                    && !poison.Description.Contains(
                        UiFormat(RoundEndDamageFormat, stacks, 0, stacks))
                    && !BattleStatusValues(enemy).Any(value => value.Key == "round_end")
                    && SmokeArchetypeSnapshot() == snapshot,
                "The poison chip retains its stacks and explains actual health loss, including defenses and execution, without changing combat: " + name);
            // Each locale outside the default must have its own translation of the forecast
            // template, and every character except line breaks must exist in the font.
            foreach (var locale in Languages.Locales)
            {
                SetLanguage(locale.Code, redraw: false);
                var translated = BattleStatusValues(enemy)
                    .Single(value => value.Key == "poison").Description;
                SmokeCheck(
                    translated.Contains(UiFormat(RoundEndForecastDamageFormat, expected))
                    && (locale.Code == Languages.DefaultLocale
                        || _activeCatalog.TemplateTranslations.ContainsKey(
                            RoundEndForecastDamageFormat))
                    && translated.EnumerateRunes()
                        .Where(rune => rune.Value is not '\n' and not '\r')
                        .All(rune => _font.HasChar(rune.Value))
                    && SmokeArchetypeSnapshot() == snapshot,
                    "Every registered locale explains actual poison health loss without changing combat: " + locale.Code);
                // Only the tough case also opens the native detail and takes a screenshot in every
                // locale.
                if (name == "tough")
                {
                    await NativeSmokeSettle();
                    var toughHit = _battleStatusHits.Single(hit =>
                        hit.Unit.Id == enemy.Id && hit.Status.Key == "poison");
                    SmokeTapTable(toughHit.Rect.GetCenter());
                    await NativeSmokeSettle();
                    SmokeCheck(_nativeDetailText?.Contains(translated) == true,
                        "The complete poison forecast survives the real phone detail in every locale: " + locale.Code);
                    await SmokeScreenshot("archetypes-poison-forecast-tough-" + locale.Code);
                    CloseNativeOverlay();
                }
            }
            // English is restored so the per-case detail check and screenshot use the same text as
            // the earlier check.
            SetLanguage("en", redraw: false);
            await NativeSmokeSettle();
            var hit = _battleStatusHits.Single(hit => hit.Unit.Id == enemy.Id && hit.Status.Key == "poison");
            SmokeTapTable(hit.Rect.GetCenter());
            await NativeSmokeSettle();
            SmokeCheck(_nativeDetailText?.Contains(
                UiFormat(RoundEndForecastDamageFormat, expected)) == true,
                "Native status detail exposes the actual poison outcome: " + name);
            await SmokeScreenshot("archetypes-poison-forecast-" + name);
            CloseNativeOverlay();
            // Ending the turn for real must produce exactly the forecast enemy event stream and
            // the forecast health.
            _battle.EndPlayerTurn();
            SmokeCheck(_battle.LastEvents.SequenceEqual(forecast.EnemyEvents)
                    && enemy.Health == forecast.AfterEnemyTurn[enemy.Id].Health,
                "The actual poison cleanup commits exactly the forecast event stream and health result: " + name);
        }
        // The hero is left at 1 health with 4 poison. An enemy action that kills earlier means the
        // forecast shows 0 poison loss and no status damage event.
        SmokeArchetypeBattle();
        var hero = _heroes[0];
        hero.TakeDamage(hero.Health - 1);
        hero.AddStatus("poison", 4);
        RefreshForecast();
        var earlierDeath = BattleStatusValues(hero).Single(value => value.Key == "poison");
        SmokeCheck(earlierDeath.Value == 4
                && earlierDeath.Description.Contains(UiFormat(RoundEndForecastDamageFormat, 0))
                && !_forecast!.AfterEnemyTurn[hero.Id].IsAlive
                && !_forecast.EnemyEvents.OfType<DamageResolvedEvent>().Any(damage =>
                    damage.Resolution.TargetId == hero.Id
                    && damage.Resolution.Context.Source == DamageSource.EnemyStatus),
            "An earlier lethal enemy action prevents the poison tick instead of inventing four additional health damage.");
    }

    /// <summary>
    /// Frame processing is turned off so that nothing advances the effect playback between ending
    /// the turn and the check; the earlier state is restored in finally.
    /// </summary>
    private void SmokeArchetypeForecastBossBoundary()
    {
        var wasProcessing = IsProcessing();
        SetProcess(false);
        try
        {
            PrepareBossFxSmoke("boss_golem", false, true, false, 0);
            var boss = _enemies.Single(enemy => enemy.Id == "fx_boss_0");
            // Single requires the boss intent to target exactly one hero, and that hero is the one
            // whose shield is watched.
            var hero = _heroes.Single(hero => hero.Id == _battle!.GetIntentTargetIds(boss.Id).Single());
            // With 100 shield the stone impact is absorbed. After the turn the real shield is 0
            // while the pending effect still presents 100, and the status chip must follow the
            // presented value.
            hero.AddShield(100);
            ResetCombatFxPlayback(true);
            _battle!.EndPlayerTurn();
            CaptureCombatEvents();
            SmokeCheck(HasPendingBossVitals(hero.Id)
                    && hero.Shield == 0 && PresentedVitals(hero).Shield == 100
                    && BattleStatusValues(hero).Single(status =>
                        status.Key == "shield").Value == 100,
                "An actual pending stone impact still uses presented shield instead of exposing an old forecast or already-resolved cleanup.");
            // Playback is reset again so that queued boss effects do not carry into later smoke
            // steps.
            ResetCombatFxPlayback(true);
        }
        finally
        {
            SetProcess(wasProcessing);
        }
    }
}
