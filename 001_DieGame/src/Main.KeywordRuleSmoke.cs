/*
 * Runs scripted battle scenarios through the same clicks, pointer moves and keys a player uses,
 * then checks rule outcomes on the battle, forecast, hero and hint state held by Main. A scenario
 * sets a language, builds a battle with SmokeKeywordBattle and calls SmokeAdvance. It then selects
 * a die before hovering or clicking a target: forecasts are read after the hover, and live changes
 * after the click. Confirmed actions are reverted with SmokeUndoLastAction and compared against
 * values captured before selection, and NativeSmokeSettle is awaited before screenshots.
 */
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Dice;

namespace Die.Game
{
    public partial class Main
    {
        /// <summary>
        /// Covers Bloodlust, Self-shield, Pain and Vitality on one Heal face, then Vitality with
        /// Self-heal in a second battle; each action is confirmed and undone.
        /// </summary>
        private async Task SmokeKeywordRules()
        {
            SetLanguage("en", false);
            await NativeSmokeSettle();
            // EmptyMaxHealthDecay of 1 is why the later after-turn check expects a maximum exactly
            // one below the immediate Vitality gain.
            var enemyRules = new EnemyRules
            {
                EmptyMaxHealthDecay = 1,
                HealthCells = new[]
                {
                    new HealthCellRule(8, HealthCellKind.Damage, 1, null, TriggerTarget.AllHeroes, null, DamageSource.Attack),
                },
            };
            var enemy = new Enemy("source_witness", "Practice target", 10, SmokeDie("witness", FaceKind.Single), new EnemyTraits(rules: enemyRules), null, null);
            SmokeKeywordBattle([enemy], [KeywordFaces(FaceKind.Heal, 3, "vitality", "self_shield", "bloodlust", "pain")]);
            // Done before SmokeAdvance; the face-value check then expects the 3-pip Heal face to
            // read 4, which its message attributes to Bloodlust.
            enemy.TakeDamage(1);
            _heroes[0].TakeDamage(5);
            SmokeAdvance();
            var hero = _heroes[0];
            // Captured before any selection, so forecast, confirmation and undo are all compared
            // against one baseline.
            int maxHealthBefore = hero.MaxHealth;
            int healthBefore = hero.Health;
            SmokeClick(DieRect(0).GetCenter());
            SmokeMove(HeroTargetRect(0).GetCenter());
            var projected = _forecast.BeforeEnemyTurn[hero.Id];
            // Heal applies before capacity grows, so health caps at the old maximum: with maximum
            // 10 and health 5, the forecast shows maximum 14 and health min(10, 9) = 9, while the
            // live hero stays at 10.
            SmokeCheck(_battle.GetFaceValue(hero.Id) == 4 &&
                projected.MaxHealth == maxHealthBefore + 4 &&
                projected.Health == Math.Min(maxHealthBefore, healthBefore + 4) &&
                hero.MaxHealth == maxHealthBefore, "Bloodlust pips, pre-action Self-shield and Vitality's heal-before-capacity order appear in the detached forecast.");
            // With maximum 10 this must read 13: the +4 Vitality gain minus one point of decay.
            SmokeCheck(_forecast.AfterEnemyTurn[hero.Id].MaxHealth == maxHealthBefore + 3,
                "The complete turn forecast also includes empty maximum-health decay after the action's Vitality increase.");
            SmokeMove(TableHeroHealthBarRect(0).GetCenter());
            await NativeSmokeSettle();
            // Both transitions must appear, such as "10 → 14" and "10 → 13"; matching is ordinal,
            // so a different arrow character fails.
            SmokeCheck(_visualHints.Any(hint => hint.Text.Contains($"{maxHealthBefore} → {maxHealthBefore + 4}", StringComparison.Ordinal) &&
                hint.Text.Contains($"{maxHealthBefore} → {maxHealthBefore + 3}", StringComparison.Ordinal)),
                "The health-bar hint separates immediate capacity from capacity after enemy cleanup.");
            // No SmokeMove comes between the settle and this check, so the hover hint must refresh
            // from the forecast alone.
            SmokeCheck(_hoverHint.Contains($"Maximum HP {maxHealthBefore} → {maxHealthBefore + 4}", StringComparison.Ordinal) &&
                _hoverHint.Contains($"Maximum HP {maxHealthBefore} → {maxHealthBefore + 3}", StringComparison.Ordinal),
                "The complete capacity forecast reaches the visible hover hint without another pointer movement.");
            await SmokeScreenshot("rules-04b-vitality-maximum-health-preview");
            SmokeClick(HeroTargetRect(0).GetCenter());
            // Shield 0 after confirming means the action's own Self-shield was used up by its
            // Pain.
            SmokeCheck(hero.MaxHealth == projected.MaxHealth && hero.Health == projected.Health && hero.Shield == 0,
                "Confirmed Vitality matches its maximum-health preview and Self-shield absorbs same-action Pain.");
            SmokeUndoLastAction();
            SmokeCheck(hero.MaxHealth == maxHealthBefore && hero.Health == healthBefore && hero.Shield == 0,
                "Undo restores temporary maximum health, healing, shield and Pain together.");

            SetLanguage("zh-CN", false);
            SmokeTranslatedRules(enemy);
            // The check below expects the hero at 10 of 10 here, so a forecast of 12 shows that
            // capacity grows before the heal.
            SmokeKeywordBattle([new Enemy("capacity_witness", "Practice target", 10, SmokeDie("capacity", FaceKind.Single), null, null, null)], [KeywordFaces(FaceKind.Heal, 2, "vitality", "self_heal")], null, 10);
            SmokeAdvance();
            hero = _heroes[0];
            SmokeClick(DieRect(0).GetCenter());
            // Taken after selection but before the hover, so an equal snapshot proves that
            // computing the forecast leaves the rule presentation unchanged.
            var beforeForecast = RulePresentationSnapshot();
            SmokeMove(HeroTargetRect(0).GetCenter());
            var grownForecast = _forecast.BeforeEnemyTurn[hero.Id];
            SmokeCheck(hero.Health == 10 && hero.MaxHealth == 10 &&
                grownForecast.Health == 12 && grownForecast.MaxHealth == 12 &&
                RulePresentationSnapshot() == beforeForecast,
                "Vitality plus Self-heal forecasts health beyond the original capacity without changing the live hero.");
            await NativeSmokeSettle();
            await SmokeScreenshot("rules-04c-vitality-health-beyond-original-capacity");
            SmokeClick(HeroTargetRect(0).GetCenter());
            SmokeCheck(hero.Health == 12 && hero.MaxHealth == 12,
                "Confirmed health growth matches the capacity used by both forecast-bar bands.");
            SmokeUndoLastAction();
            SmokeCheck(hero.Health == 10 && hero.MaxHealth == 10,
                "Undo restores the original capacity after the bounded forecast.");
        }

        /// <summary>
        /// Checks that two aura sources list both auras from each source but add one pip, that
        /// Petrify marks exactly the used side, and that Cleanse, undo and source removal keep
        /// petrified and spent states apart.
        /// </summary>
        private async Task SmokeAuraPetrifyRules()
        {
            SetLanguage("en", false);
            await NativeSmokeSettle();
            // Each Ensign carries two auras, so two sources give the protagonist 4 listed auras
            // while the value checks expect +1 pip in total.
            var enemyRules = new EnemyRules
            {
                Auras = new[]
                {
                    new AuraRule(AuraKind.Technique, AuraFaction.All, 1),
                    new AuraRule(AuraKind.Specialization, AuraFaction.All, 1),
                }
            };
            // Only this enemy has PetrifyAttackingFace, which is why the protagonist attacks
            // EnemyRect(0).
            var enemy = new Enemy("stone", "Gaze Serpent", 20, SmokeDie("stone", FaceKind.Single), new EnemyTraits(
                rules: new EnemyRules { PetrifyAttackingFace = true }));
            var auraEnemies = new[]
            {
                new Enemy("aura_one", "Ruin Ensign", 2, SmokeDie("aura1", FaceKind.Single), new EnemyTraits(rules: enemyRules)),
                new Enemy("aura_two", "Ruin Ensign", 2, SmokeDie("aura2", FaceKind.Single), new EnemyTraits(rules: enemyRules)),
            };
            // The face order matches the clicks below: dice 0, 2 and 3 attack, and die 1 cleanses.
            SmokeKeywordBattle(
                [enemy, .. auraEnemies],
                [KeywordFaces(FaceKind.Attack, 2), KeywordFaces(FaceKind.Cleanse, 2), KeywordFaces(FaceKind.Attack, 2), KeywordFaces(FaceKind.Attack, 2)]);
            SmokeAdvance();
            var protagonist = _heroes[0];
            // The 2-pip Attack face reads 3, a single aura pip, although both sources grant the
            // same auras.
            SmokeCheck(_battle.GetFaceValue(protagonist.Id) == 3 && _battle.GetActiveAuras(protagonist.Id).Count == 4,
                "Two live aura sources show both identities while applying only one pip bonus.");
            // Read before acting so the later checks name this exact side; Value throws if the
            // nullable index is empty.
            int displayedSide = protagonist.Die.CurrentFaceIndex.Value;
            SmokeClick(DieRect(0).GetCenter());
            SmokeMove(EnemyRect(0).GetCenter());
            // The hover forecast must list one petrified face equal to the shown side, while the
            // live battle still reports that side unpetrified.
            SmokeCheck(_forecast.BeforeEnemyTurn[protagonist.Id].PetrifiedFaces.Single().FaceIndex == displayedSide
                && !_battle.IsFacePetrified(protagonist.Id, displayedSide),
                "Petrify forecast names the exact used side without changing it.");
            SmokeClick(EnemyRect(0).GetCenter());
            // After the attack the side must be both petrified and spent, with both reasons
            // present in its description.
            SmokeCheck(_battle.IsFacePetrified(protagonist.Id, displayedSide)
                && _battle.GetSpentFaceIndices(protagonist.Id).Contains(displayedSide)
                && FaceStateDescription(protagonist, displayedSide).Contains("Source:", StringComparison.Ordinal)
                && FaceStateDescription(protagonist, displayedSide).Contains("Spent Single-use", StringComparison.Ordinal),
                "The same side exposes its independent stone and spent restrictions, so cleansing cannot imply a refund.");
            SetLanguage("zh-CN", false);
            SmokeTranslatedRules(protagonist);
            SmokeTranslatedRules(enemy);
            SmokeTranslatedRules(auraEnemies[0]);
            await NativeSmokeSettle();
            ShowNativeInspector(protagonist);
            await NativeSmokeSettle();
            await SmokeScreenshot("rules-03-petrified-side-and-aura-sources");
            CloseNativeOverlay();
            await NativeSmokeSettle();
            // Die 1 holds the Cleanse face and targets the first hero slot, which is the
            // protagonist.
            SmokeClick(DieRect(1).GetCenter());
            SmokeClick(HeroTargetRect(0).GetCenter());
            SmokeCheck(!_battle.IsFacePetrified(protagonist.Id, displayedSide)
                && _battle.GetSpentFaceIndices(protagonist.Id).Contains(displayedSide),
                "Cleanse restores the stone side but keeps its separately consumed Single-use state.");
            SmokeCheck(FaceStateDescription(protagonist, displayedSide).StartsWith("Spent Single-use", StringComparison.Ordinal),
                "The inspector switches to the remaining availability reason.");
            // Undo must put the stone back on the same side index.
            SmokeUndoLastAction();
            SmokeCheck(_battle.IsFacePetrified(protagonist.Id, displayedSide), "Undo cleansing restores the exact stone marker.");
            // Cleanse is redone so the following attacks run with the side unpetrified.
            SmokeClick(DieRect(1).GetCenter());
            SmokeClick(HeroTargetRect(0).GetCenter());
            SmokeClick(DieRect(2).GetCenter());
            SmokeClick(EnemyRect(1).GetCenter());
            // Die 2 removes the first 2-health Ensign, leaving one source: 2 listed auras, and the
            // fourth hero's 2-pip Attack still reads 3.
            SmokeCheck(_battle.GetFaceValue(_heroes[3].Id) == 3 && _battle.GetActiveAuras(protagonist.Id).Count == 2,
                "Removing one source leaves one non-stacking aura effect.");
            SmokeClick(DieRect(3).GetCenter());
            SmokeClick(EnemyRect(2).GetCenter());
            // With both sources gone the count drops to 0 and the face falls back to 2, while the
            // side stays spent.
            SmokeCheck(_battle.GetActiveAuras(protagonist.Id).Count == 0
                && _battle.GetFaceValue(protagonist.Id) == 2
                && _battle.GetSpentFaceIndices(protagonist.Id).Contains(displayedSide),
                "Removing the last source expires its keyword without refunding a spent side.");
        }

        /// <summary>
        /// Expects a pending promotion for classId in Upgrade mode; a null expectedTactic means the
        /// tactic is lost, which also picks the loss screenshot name.
        /// </summary>
        private async Task SmokeTacticEvolutionPresentation(string classId, string expectedTactic)
        {
            // Snapshot taken first so the F5 and F9 presses can be checked to leave the checkpoint
            // JSON identical and the mode still Upgrade.
            string before = _run.SaveCheckpointJson();
            SmokeKey(Key.F5);
            SmokeKey(Key.F9);
            SmokeCheck(_mode == UiMode.Upgrade && _run.SaveCheckpointJson() == before,
                "Pending tactic promotion candidates remain frozen through a checkpoint.");
            // FindIndex gives -1 when no visible offer matches; && short-circuiting lets the
            // indexer run only for a found offer.
            int index = VisibleUpgradeOptions().ToList().FindIndex(offer => offer.option.ClassId == classId);
            SmokeCheck(index >= 0 && VisibleUpgradeOptions()[index].option.Tactic?.Id == expectedTactic,
                "Promotion cards expose the exact gained or removed tactic.");
            // Right-click opens the candidate for inspection, and its Hero tactic is compared;
            // Escape closes it before the screenshot.
            SmokeClick(UpgradeRect(index).GetCenter(), MouseButton.Right);
            SmokeCheck(_inspected != null && (_inspected as Hero)?.Tactic?.Id == expectedTactic,
                "Upgrade six-face inspection matches the candidate's future tactic.");
            SmokeKey(Key.Escape);
            await SmokeScreenshot(expectedTactic == null ? "80b-tactic-upgrade-loss" : "80-tactic-upgrade-gain");
            SmokeClick(UpgradeRect(index).GetCenter());
            SmokeCheck(_mode == UiMode.Equipment && _heroes[0].Tactic?.Id == expectedTactic,
                "Choosing the promotion updates the hero ability once.");
            string equipmentSnapshot = _run.SaveCheckpointJson();
            SmokeKey(Key.F5);
            SmokeKey(Key.F9);
            // The other heroes must keep lesson_cover, so the reload restores each hero's tactic
            // separately.
            SmokeCheck(_mode == UiMode.Equipment && _run.SaveCheckpointJson() == equipmentSnapshot
                && _heroes[0].Tactic?.Id == expectedTactic
                && _heroes.Skip(1).All(hero => hero.Tactic?.Id == "lesson_cover"),
                "Preparation reload preserves both built-in and authored tactics independently.");
            SmokeClick(EquipmentContinueRect().GetCenter());
            SmokeCheck(_mode == UiMode.Battle, "The next lesson starts from the actual preparation control.");
        }
    }
}
