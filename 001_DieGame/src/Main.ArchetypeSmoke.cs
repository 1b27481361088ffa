/*
 * Drives a scripted smoke test of the combat archetype features through the live Godot interface,
 * checking each step with SmokeCheck. SmokeCombatArchetypes first runs the prototype, artwork,
 * locale and promotion checks and then builds a fixed five-hero battle with SmokeArchetypeBattle.
 * It then exercises the equipment follow-up by mouse, keyboard and touch, and covers the counter
 * and poison statuses, the inspector, every locale and unit deaths. Its checks compare
 * SmokeArchetypeSnapshot strings to prove that previews, cancels, undo and language switches leave
 * combat unchanged. The helpers share and overwrite the _run, _catalog, _heroes, _enemies and
 * _battle fields, so the call order inside SmokeCombatArchetypes matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Random;
using Die.Core.Run;
using Rune = System.Text.Rune;

namespace Die.Game;

public partial class Main
{
    /// <summary>
    /// Runs the whole archetype sequence. The try/finally puts the window size and language back
    /// even when a step throws.
    /// </summary>
    async Task SmokeCombatArchetypes()
    {
        // Captures the size and language before anything changes them, so the finally block can
        // restore both.
        Vector2I originalSize = GetWindow().Size;
        string language = _language;
        try
        {
            // Forces English for the run without persisting it, so label comparisons against
            // UiText values are predictable.
            SetLanguage("en", persist: false);
            await NativeSmokeResize(new Vector2I(W, H));
            await SmokeArchetypePrototypeEntry();
            await SmokeArchetypePrototypeIntegration();
            await SmokeArchetypeArtwork();
            await SmokeArchetypeItemLocales();
            await SmokeArchetypeNativePromotion();
            // SmokeArchetypeBattle assigns _battle, which is why the null-forgiving read a few
            // lines below is valid.
            SmokeArchetypeBattle();
            SmokeFinishRolling();
            CombatEngine battle = _battle!;
            // Exactly one ability must carry the EquipmentFollowUp flag, and no class tactic may
            // share the follow-up's name.
            SmokeCheck(BattleAbilities.Count(ability => ability.EquipmentFollowUp) == 1
                       && !battle.AvailableTactics.Any(tactic => tactic.Name == FollowUpName),
                "The relay equipment adds one distinct equipment ability without inventing a class tactic.");
            SmokeCheck(AbilityUnavailableReason(BattleAbilities.Last()) == FollowUpNotReady,
                "Follow-up explains its unmet manual-action requirement.");

            // Hero 0's single face is Block 4, as set in SmokeArchetypeBattle, so shielding itself
            // here should leave a counter budget of exactly 4.
            SmokeClick(DieRect(0).GetCenter(), MouseButton.Left);
            SmokeClick(HeroTargetRect(0).GetCenter(), MouseButton.Left);
            SmokeCheck(battle.GetCounterattackState(_heroes[0].Id).BudgetRemaining == 4
                       && BattleStatusValues(_heroes[0]).Single(status => status.Key == "counterattack").Value == 4,
                "A manual shield sets the same four-point budget in Core and the existing status chips.");
            // Hero 1's face is Damage 3, so attacking the enemy gives a second distinct hero and
            // real health damage, which is what makes the relay ready.
            SmokeClick(DieRect(1).GetCenter(), MouseButton.Left);
            SmokeClick(EnemyRect(0).GetCenter(), MouseButton.Left);
            SmokeCheck(battle.Relay.Ready && battle.Relay.EffectiveHeroIds.Count == 2 && battle.Relay.HasDamage,
                "Two effective manual hero actions including health damage enable the equipment follow-up.");
            // Reference snapshot of the ready state. Later equality checks against it prove that
            // previews and cancels changed nothing.
            string ready = SmokeArchetypeSnapshot();
            // Abilities are paged five at a time. For example, index 7 needs page 7 / 5 = 1 and
            // then key Key1 + 7 % 5, which is the third slot.
            int index = BattleAbilities.ToList().FindIndex(ability => ability.EquipmentFollowUp);
            while (_spellPage < index / 5)
                SmokeClick(SpellNextRect().GetCenter(), MouseButton.Left);
            await NativeSmokeSettle();
            SmokeBattleAbilityGeometry();
            await SmokeNativeKey(Key.Key1 + (index % 5));
            SmokeCheck(IsChoosingFollowUpHero && _selectedHero < 0 && _spell == null && _tactic == null,
                "The current-page keyboard shortcut enters follow-up hero selection.");
            // Keyboard hero selection and its target highlight work even though this manual attack already used the
            // unit. The pure preview remains exact.
            SetBattleFocus(new BattleFocusEntry(BattleFocusKind.HeroTarget, 1, HeroTargetRect(1)));
            await SmokeNativeKey(Key.Enter);
            SmokeCheck(_followUpHeroId == _heroes[1].Id && battle.IsDieUsed(_heroes[1].Id),
                "Keyboard navigation selects an already-used attack hero without consuming a resource.");
            // Moving focus onto the enemy triggers the preview. Hero 1's face deals 3, so the
            // forecast health must be exactly 3 lower while the snapshot stays at the ready state.
            SetBattleFocus(new BattleFocusEntry(BattleFocusKind.EnemyTarget, 0, EnemyRect(0)));
            SmokeCheck(_previewingAction
                       && _forecast.BeforeEnemyTurn[_enemies[0].Id].Health == _enemies[0].Health - 3
                       && _affectedTargetIds.SetEquals([_enemies[0].Id])
                       && SmokeArchetypeSnapshot() == ready,
                "A follow-up's target highlight and pure authoritative forecast cover its complete action scope.");
            await SmokeScreenshot("archetypes-01-desktop-follow-up-preview");
            // A single Esc must leave both the hero and target stages of the follow-up.
            await SmokeNativeKey(Key.Escape);
            SmokeCheck(!_followUp && SmokeArchetypeSnapshot() == ready,
                "Esc cancels both follow-up selection stages without changing combat.");

            // Phone landscape size, used for the touch half of the test.
            await NativeSmokeResize(new Vector2I(844, 390));
            SmokeBattleAbilityGeometry();
            // Phone short-name touch uses the same hero-then-target state, with held targeting preview and cancellation.
            await NativeSmokeTap("p_battle_spell_" + index);
            SmokeTapTable(HeroTargetRect(1).GetCenter());
            // Holds the press on the target without releasing, which should only preview.
            SmokePressTarget(EnemyRect(0).GetCenter());
            await NativeSmokeSettle();
            SmokeCheck(_previewingAction && SmokeArchetypeSnapshot() == ready,
                "A phone touch holds the same preview without spending the follow-up.");
            await SmokeScreenshot("archetypes-02-phone-follow-up-preview");
            // Releasing with resume: true must leave the relay unused, as the next check requires.
            SmokeReleasePreview(resume: true);
            SmokeCheck(!battle.Relay.Used && SmokeArchetypeSnapshot() == ready,
                "Canceling a held target touch preserves the relay and all combat values.");
            // Touch release executes its already dragged target. The follow-up is the exact visible ability and the
            // used manual hero remains usable; its committed fingerprint then proves the event-level undo contract.
            SmokePressTarget(EnemyRect(0).GetCenter());
            // Releasing with false commits, and the checks expect exactly one FollowUpUsedEvent.
            SmokeReleasePreview(false);
            SmokeCheck(battle.Relay.Used && !_followUp
                       && battle.LastEvents.OfType<FollowUpUsedEvent>().Count() == 1,
                "Touch release commits one follow-up from its equipment source.");
            // Undo must bring back the exact ready snapshot, relay readiness included.
            SmokeUndoLastAction();
            SmokeCheck(SmokeArchetypeSnapshot() == ready && battle.Relay.Ready,
                "Undo restores health, dice availability, counter budget and the once-per-round follow-up together.");
            await NativeSmokeTap("p_battle_spell_" + index);
            // Hero 3 has not rolled into an action yet, so a follow-up through it must leave its
            // own die unused.
            SmokeTapTable(HeroTargetRect(3).GetCenter());
            SmokeTapTable(EnemyRect(0).GetCenter());
            SmokeCheck(battle.Relay.Used && !battle.IsDieUsed(_heroes[3].Id),
                "Following up with a fresh attack hero preserves that hero's normal action.");
            // Undoes the fresh-hero follow-up so the status checks start from the ready state
            // again.
            SmokeUndoLastAction();
            await NativeSmokeResize(new Vector2I(W, H));
            SmokeBattleAbilityGeometry();

            // Preserve concrete status details. Poison's actual net is current state; the separate round-end
            // counterattack forecast keeps its finite budget instead of adding another prediction to the status line.
            _enemies[0].AddStatus("poison", 5);
            _enemies[0].AddStatus("regeneration", 2);
            // Statuses were added directly to the unit, so the forecast must be recomputed before
            // the status values and descriptions reflect them.
            RefreshForecast();
            var enemyStatuses = BattleStatusValues(_enemies[0]);
            var poison = enemyStatuses.Single(status => status.Key == "poison");
            SmokeCheck(poison.Value == 5 && poison.LiveValue == 5
                       && poison.Description.Contains(UiFormat(RoundEndDamageFormat, 5, 2, 3)
                           + "\n" + UiFormat(RoundEndForecastDamageFormat, 3))
                       && enemyStatuses.Single(status => status.Key == "regeneration").Value == 2
                       && !enemyStatuses.Any(status => status.Key == "round_end"),
                "Poison retains its real stacks and explains net damage without a duplicate round-end status.");
            // Counter payouts in the enemy turn forecast are capped by hero 0's four-point budget.
            var enemyCounters = _forecast.EnemyEvents.OfType<CounterattackTriggeredEvent>().ToArray();
            SmokeCheck(enemyCounters.Length > 0 && enemyCounters.Sum(value => value.Damage) <= 4,
                "The end-turn forecast contains the actual finite counterattack payout.");
            await SmokeScreenshot("archetypes-03-small-statuses");

            // The hero inspector shows the wearer's equipment passive and its next-encounter recovery label.
            SmokeClick(HeroTargetRect(0).GetCenter(), MouseButton.Right);
            await NativeSmokeSettle();
            var inspector = (Control)_nativeRoot!.FindChild("p_inspect_additional_content", true, false)!;
            // Toggles only when the extra content is hidden, because tapping the toggle on visible
            // content would hide it.
            if (!inspector.Visible) await NativeSmokeTap("p_inspect_additional_toggle");
            SmokeCheck(NativeSmokeDescendants(_nativeRoot).OfType<Label>()
                       .Any(label => label.Text.Contains(UiText(CounterName))),
                "The native inspector explains the wearer's equipment counter passive.");
            SmokeCheck(NativeSmokeDescendants(_nativeRoot).OfType<Label>().Any(label =>
                           label.IsVisibleInTree() && label.Text == UiText("Next encounter"))
                       && NativeSmokeDescendants(_nativeRoot).OfType<Label>().Any(label =>
                           label.IsVisibleInTree() && label.Text == CombatRuleDescription(_heroes[0].CombatRules[0].Rule)),
                "The live hero inspector retains both its next-encounter recovery explanation and complete equipment passive.");
            await SmokeScreenshot("archetypes-04-phone-counter-rules");
            SmokeKey(Key.Escape);
            await NativeSmokeSettle();

            // Single also asserts that hero 0 has exactly one counterattack chip hit area.
            var counterStatus = _battleStatusHits.Single(hit =>
                hit.Unit.Id == _heroes[0].Id && hit.Status.Key == "counterattack");
            SmokeTapTable(counterStatus.Rect.GetCenter());
            await NativeSmokeSettle();
            SmokeCheck(_nativeDetailText?.Contains(CombatRuleDescription(_heroes[0].CombatRules[0].Rule)) == true,
                "Tapping the compact counter chip exposes its entire budget and retaliation rule directly in native details.");
            SmokeCheck(ReferenceEquals(_nativeDetailArtwork, UiIconTexture("archetype_counterattack")),
                "The counter status detail uses its dedicated native icon, matching the compact chip.");
            await SmokeScreenshot("archetypes-05-phone-counter-status-rules");
            // Scrolls the detail overlay to its end for a second screenshot of the rest of the
            // rule text.
            await SmokeArchiveScrollToEnd(_nativeScroll);
            await SmokeScreenshot("archetypes-06-phone-counter-status-rules-end");
            CloseNativeOverlay();
            // Reuses the follow-up's ability index for the per-locale rule display checks.
            await SmokeArchetypeLocalizedDisplay(index);

            // Deaths remove the provider's follow-up and the fallen units' usable budgets and payouts.
            await NativeSmokeTap("p_battle_spell_" + index);
            // Hero 4 holds the relay rule, so its death must remove the equipment follow-up.
            _heroes[4].TakeDamage(999);
            RefreshForecast();
            SmokeCheck(!_followUp && !BattleAbilities.Any(ability => ability.EquipmentFollowUp),
                "Provider death removes the equipment ability and clears an armed selection.");
            // The enemy has 100 health, so 999 kills it. After that its poison chip may only show
            // the generic persistence text, not a payout.
            _heroes[0].TakeDamage(999);
            _enemies[0].TakeDamage(999);
            RefreshForecast();
            SmokeCheck(!BattleStatusValues(_heroes[0]).Any(status => status.Key == "counterattack")
                       && !BattleStatusValues(_enemies[0]).Any(status =>
                           status.Key == "poison"
                           && status.Description != UiText("Poison persists for this battle; at round end it deals damage after regeneration is offset.")),
                "Fallen units do not present a usable return-damage budget or an upcoming poison payout.");

            // Summary marker printed after every step in the try block has finished.
            GD.Print("PIPSQUAD_ARCHETYPES_OK: five frozen prototype CLI drafts and path errors without checkpoint writes, "
                     + "three playable TextMod prototypes, five formal item artworks in native compendium, dedicated native "
                     + "ability/status icons, separate equipment follow-up, hero/target selection, keyboard/touch/cancel, "
                     + "exact preview/undo, fresh/used dice, finite counter budget, current round poison-regeneration net, "
                     + "compendium/passive preview, desktop/844x390/640x360, all registered locale rule display and state isolation");
        }
        finally
        {
            // Restores the language captured at the start, again without persisting it.
            SetLanguage(language, persist: false);
            await NativeSmokeResize(originalSize);
        }
    }

    /// <summary>
    /// Combines the tactic snapshot with a JSON form of the relay and every hero's counter state,
    /// so one string comparison covers all of them.
    /// </summary>
    string SmokeArchetypeSnapshot() => SmokeTacticSnapshot() + JsonSerializer.Serialize(new
    {
        relay = _battle!.Relay,
        counters = _heroes.Select(hero => _battle.GetCounterattackState(hero.Id)).ToArray()
    });
    /// <summary>
    /// Rebuilds a deterministic battle from the default catalog, replacing the heroes, run, battle
    /// and enemies that earlier steps may have set.
    /// </summary>
    void SmokeArchetypeBattle()
    {
        _catalog = ContentCatalog.LoadDefault();
        _heroes.Clear();
        foreach (var (id, index) in new[] { ("warrior", 0), ("rogue", 1), ("cleric", 2), ("mage", 3), ("ranger", 4) })
        {
            // Hero instance ids end in the loop index, for example archetype_2 for the cleric.
            var hero = _catalog.GetHero(id).CreateHero($"archetype_{index}");
            // One normalized face per hero keeps the relay's distinct-hero threshold and following manual action deterministic.
            hero.Die.ReplaceDefinition(new DieDefinition(
                $"archetype_die_{index}",
                KeywordFaces(
                    index == 0 ? FaceKind.Block : FaceKind.Damage,
                    index == 1 ? 3 : index == 0 ? 4 : 2)));
            _heroes.Add(hero);
        }
        // The run and the combat random source use the same seed, 762047, so repeated runs behave
        // the same.
        _run = new RunState(762047, _heroes, _catalog, RunSetup.NodeCount, null, RunMode.Practice);
        // Takes up to five distinct spells. The loop below indexes spells[index] for all five
        // heroes, so the catalog must offer at least five.
        var spells = _catalog.Heroes.Where(hero => hero.Spell != null).Select(hero => hero.Spell!)
            .DistinctBy(spell => spell.Id).Take(5).ToArray();
        for (int index = 0; index < _heroes.Count; index++) _heroes[index].SetSpell(spells[index]);
        // Hero 0 wears the counter budget rule, and hero 4 wears the relay rule that supplies the
        // follow-up.
        _heroes[0].SetCombatRules([new EquippedCombatRule("counter-instance", "counter-smoke",
            new CombatRuleDefinition { Id = "counter", Kind = CombatRuleKind.CounterattackBudget })]);
        _heroes[4].SetCombatRules([new EquippedCombatRule("relay-instance", "relay-smoke",
            new CombatRuleDefinition { Id = "relay", Kind = CombatRuleKind.FollowUpAfterManualHeroes })]);
        // A single 100-health enemy whose six faces are all Damage 2 on one enemy target, so its
        // intent is the same on every roll.
        _battle = new CombatEngine(_heroes, [new Enemy("archetype_target", "Training target", 100,
            new Die.Core.Dice.Die(new DieDefinition("archetype_target",
                Enumerable.Range(0, 6).Select(side => new Die.Core.Dice.Face(
                    $"archetype_intent_{side}", FaceKind.Damage, 2, targeting: TargetShape.SingleEnemy)).ToArray())))],
            new SeededRandomSource(762047), generation: 2);
        // Mirrors the engine's enemy list into the UI's _enemies, which the rect and status
        // helpers read.
        _enemies.Clear();
        _enemies.AddRange(_battle.Enemies);
        _mode = UiMode.Battle;
        _enemyPage = 0;
        ResetTacticalUi(false);
        // Starts the round before the forecast, so dice and the relay begin from a fresh round.
        _battle.StartRound();
        RefreshForecast();
    }

    /// <summary>
    /// Cycles through every registered locale on the phone layout. For each one it checks
    /// translations, font coverage, layout width and that combat is untouched, then returns to
    /// English.
    /// </summary>
    async Task SmokeArchetypeLocalizedDisplay(int abilityIndex)
    {
        string snapshot = SmokeArchetypeSnapshot();
        await NativeSmokeResize(new Vector2I(844, 390));
        // Plain message keys whose translations must exist. The templates list holds the keys for
        // the formatted strings.
        string[] messages = [FollowUpName, FollowUpCost, FollowUpShortCost, FollowUpDescription, ChooseFollowUpHero, FollowUpNotReady,
            FollowUpAlreadyUsed, FollowUpNoAttack, RelayReady, RelayBuilding, RelayUsed, CounterName,
            EquipmentPassive, NoEquipmentAbilities, "CTR", "FUP"];
        string[] templates = [ChooseFollowUpTarget, RelayProgressFormat, CounterDescriptionFormat, CounterBudgetFormat,
            EquipmentAbilitiesFormat, EquipmentAbilitiesChangedFormat, CounterSummaryFormat,
            RepeatedCounterSummaryFormat, RoundEndDamageFormat, RoundEndForecastDamageFormat,
            RoundEndHealFormat, RoundEndOffsetFormat, FollowUpEffectFormat];
        foreach (LocaleDefinition locale in Languages.Locales)
        {
            SetLanguage(locale.Code, persist: false);
            // Only non-default locales are checked for translation entries.
            if (locale.Code != Languages.DefaultLocale)
            {
                SmokeCheck(messages.All(message => _activeCatalog.Messages.ContainsKey(message)),
                    "Every registered locale translates all archetype labels and full rules: " + locale.Code);
                SmokeCheck(templates.All(template => _activeCatalog.TemplateTranslations.ContainsKey(template)),
                    "Every registered locale translates every dynamic archetype parameter template: " + locale.Code);
            }
            await NativeSmokeSettle();
            SmokeBattleAbilityGeometry();
            ShowAbilityRules(BattleAbilities[abilityIndex]);
            await NativeSmokeSettle();
            SmokeCheck(NativeSmokeDescendants(_nativeRoot).OfType<Label>()
                       .Any(label => label.Text.Contains(UiText(FollowUpDescription))),
                "The full translated equipment ability survives the phone's scrollable native detail overlay: " + locale.Code);
            // Enumerates runes rather than chars, so characters outside the basic plane are
            // checked as whole code points against the font.
            SmokeCheck(messages.Select(UiText).Concat([CombatRuleDescription(_heroes[0].CombatRules[0].Rule)])
                           .SelectMany(text => text.EnumerateRunes()).All(rune => _font.HasChar(rune.Value)),
                "The selected locale font renders all new rule and ability glyphs: " + locale.Code);
            await SmokeScreenshot("archetypes-locale-" + locale.Code + "-phone-rules");
            // Allows a one-pixel tolerance before treating the content as wider than the scroll
            // view.
            SmokeCheck(_nativeScroll!.GetHScrollBar().MaxValue <= _nativeScroll.Size.X + 1f,
                "Long translated archetype rules fit the phone without horizontal scrolling: " + locale.Code);
            await SmokeArchiveScrollToEnd(_nativeScroll);
            await SmokeScreenshot("archetypes-locale-" + locale.Code + "-phone-rules-end");
            CloseNativeOverlay();
            await NativeSmokeSettle();
            // Changing language and opening rules must leave the snapshot taken before the loop
            // unchanged.
            SmokeCheck(SmokeArchetypeSnapshot() == snapshot,
                "Switching language and reading rules preserves live combat: " + locale.Code);
        }
        SetLanguage("en", persist: false);
        await NativeSmokeSettle();
    }

    async Task SmokeArchetypePrototypeIntegration()
    {
        foreach (string route in new[] { "block-counter", "manual-relay", "poison-attrition" })
        {
            var mod = TextMod.Parse(File.ReadAllText(Path.GetFullPath(Path.Combine(
                ProjectSettings.GlobalizePath("res://"), "..", "plans", "combat-archetypes", "prototypes", route + ".json"))));
            // Each mod supplies its own run, catalog and heroes, which replace the shared fields.
            _run = mod.CreateRun();
            _catalog = _run.Catalog;
            _heroes.Clear();
            _heroes.AddRange(_run.Heroes);
            // Clears any battle left by an earlier route before entering equipment.
            _battle = null;
            // Enter the exact natural entrance a normal mod run uses.
            OpenEquipment();
            await NativeSmokeSettle();
            SmokeCheck(_run.AwaitingPreparation && _mode == UiMode.Equipment,
                "The frozen fixed prototype opens in the normal playable equipment preparation: " + route);
            // The rule checks run only if some item has battle rules. Otherwise the route goes
            // straight to its screenshot.
            var ruleItem = _catalog.Items.FirstOrDefault(item => (item.BattleRules?.Length ?? 0) > 0);
            if (ruleItem is not null)
            {
                // Previews the item on the catalog's warrior_t2a hero, which each prototype
                // catalog must therefore contain.
                var rulePreview = RunState.PreviewItem(_catalog.GetHero("warrior_t2a"), ruleItem);
                SmokeCheck(rulePreview.AfterCombatRules?.Count == 1
                           && PreviewCombatant("Preview", rulePreview) is Hero { CombatRules.Count: 1 },
                    "The equipment comparison carries its passive even when the six die faces are unchanged.");
                _compendiumCatalog = _catalog;
                // A temporary container is added to the tree so the built compendium labels can be
                // searched, and it is queued for freeing afterward.
                var itemNode = new VBoxContainer();
                AddChild(itemNode);
                BuildCompendiumItem(itemNode, ruleItem);
                SmokeCheck(NativeSmokeDescendants(itemNode).OfType<Label>()
                               .Any(label => label.Text == CombatRuleDescription(ruleItem.BattleRules![0])),
                    "Compendium item rules show the complete authored equipment passive.");
                itemNode.QueueFree();
            }
            await SmokeScreenshot("archetypes-prototype-" + route);
            // Preparation must finish before StartEncounter can move the run into combat.
            _run.FinishPreparation();
            StartEncounter();
            SmokeCheck(_battle is not null && _mode == UiMode.Battle,
                "The fixed prototype enters its first actual combat: " + route);
        }
    }
}
