/*
 * Runs an automated presentation check of structured enemy rules: it resizes the window, stages a
 * three-enemy battle with one composite Adjacent face, and checks preview, forecast, commit, undo,
 * inspector text, Chinese translation and inspector paging. Further rule-presentation checks then
 * run in a fixed order. Window size, language and overlay are restored afterward even when a step
 * throws, and the caught exception is then rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Die.Core;
using Die.Core.Combat;
using Die.Core.Dice;

namespace Die.Game
{
    public partial class Main : Node2D
    {
        // Structured inspector rows and forecasts are complete; pages contain
        // at most seven rows.
        private async Task SmokeExpandedRulePresentation()
        {
            // Size and language are captured before anything changes so the cleanup after the
            // catch can put both back.
            var restoredSize = GetWindow().Size;
            var restoredLanguage = _language;
            // Holds any failure so cleanup runs first and the exception is rethrown only
            // afterward.
            Exception rulePresentationException = null;
            try
            {
                await NativeSmokeResize(new Vector2I(W, H));
                var enemies = new Enemy[]
                {
                    new Enemy("rule_armor", "Armor and Tough", 10, SmokeDie(
                        "armor", FaceKind.Attack, 4), new EnemyTraits(
                        rules: new EnemyRules
                        {
                            Armor = 1,
                            HealthCells =
                            [new HealthCellRule(8, threshold: 1)]
                        })),
                    new Enemy("rule_counter", "Five-hit execution", 10, SmokeDie(
                        "counter", FaceKind.Attack, 4), new EnemyTraits(
                        rules: new EnemyRules { ExecutionHitThreshold = 5 })),
                    new Enemy("rule_ghost", "Invulnerability cell", 10, SmokeDie(
                        "ghost", FaceKind.Attack, 4), new EnemyTraits(
                        rules: new EnemyRules
                        {
                            HealthCells =
                            [new HealthCellRule(8, kind: HealthCellKind.Invulnerable)]
                        }))
                };
                // All six faces are identical, so whatever side the die shows, the test always
                // acts with the same 3-pip Adjacent face carrying Pain, Damage 3 and Weaken 2.
                var scopeIdentity = Enumerable.Range(0, 6).Select(index => new Face(
                    "scope_" + index, FaceKind.Attack, 3, ["pain"],
                    TargetShape.Adjacent,
                    [
                        new ActionEffect(EffectKind.Damage, 3),
                        new ActionEffect(EffectKind.Weaken, 2)
                    ])).ToArray();
                // Uses the three rule enemies and one die built from the identical faces.
                SmokeKeywordBattle(enemies, [scopeIdentity]);
                SmokeAdvance();
                SmokeClick(DieRect(0).GetCenter());
                // Taken before any preview so later comparisons can prove that forecasting and
                // undo leave combat state untouched.
                var rulePresentationSnapshot = RulePresentationSnapshot();
                // Hovering the middle enemy makes the Adjacent shape reach both neighbours, so the
                // check expects all three enemy ids.
                SmokeMove(EnemyRect(1).GetCenter());
                SmokeCheck(
                    _previewingAction &&
                    _affectedTargetIds.SetEquals(enemies.Select(enemy => enemy.Id)),
                    "Adjacent composite preview highlights the full concrete action scope.");
                // Expected numbers: the armored enemy takes 3 - 1 = 2 and drops from 10 to 8, the
                // other two drop from 10 to 7, and the hero is expected to lose 3 once for the
                // whole action, not once per target.
                SmokeCheck(
                    _forecast.BeforeEnemyTurn[enemies[0].Id].Health == 8 &&
                    _forecast.BeforeEnemyTurn[enemies[1].Id].Health == 7 &&
                    _forecast.BeforeEnemyTurn[enemies[2].Id].Health == 7 &&
                    _forecast.BeforeEnemyTurn[_heroes[0].Id].Health == _heroes[0].Health - 3 &&
                    RulePresentationSnapshot() == rulePresentationSnapshot,
                    "Armor, an invulnerability cell and once-per-action Pain are reflected without changing combat state.");
                // Besides the final health, the forecast events must record that armor blocked
                // exactly 1.
                SmokeCheck(
                    _forecast.ActionEvents.OfType<DamageResolvedEvent>().Any(
                        hit => hit.Resolution.ArmorBlocked == 1),
                    "Forecast retains the exact armor reduction evidence.");
                await SmokeScreenshot("rules-01-desktop-composite-preview");

                // Clicking the hovered enemy commits the previewed action.
                SmokeClick(EnemyRect(1).GetCenter());
                // Committed health must equal the forecast values, and every enemy's intent is
                // expected to read 2 after Weaken 2.
                SmokeCheck(
                    enemies.Select(enemy => enemy.Health).SequenceEqual(new[] { 8, 7, 7 }) &&
                    enemies.All(enemy => _battle.GetIntentValue(enemy.Id) == 2),
                    "Confirmed composite damage and Weaken match their forecast and shown intent pips.");
                // After undo, the snapshot must match the one taken before the preview.
                SmokeUndoLastAction();
                SmokeCheck(
                    RulePresentationSnapshot() == rulePresentationSnapshot,
                    "Undo restores health cells, hit counters, statuses and Pain together.");
                foreach (var enemy in enemies)
                {
                    var lines = new List<(string Label, string Text)>();
                    // Builds the inspector lines for this enemy, so the checks below test real
                    // inspector output.
                    AddEnemyExplanations(enemy, lines, enemy.Die.Definition.Faces);
                    // At least one line per enemy must carry one of the structured-rule labels.
                    SmokeCheck(
                        lines.Any(line => line.Label == "Health cell" ||
                            line.Label == "Invulnerable body" || line.Label == "Phase cycle" ||
                            line.Label == "Spawn cells" || line.Label == "Cascade cell" ||
                            line.Label == "Delayed threshold" || line.Label == "Hit counter" ||
                            line.Label == "Execution"),
                        "Every structured enemy rule is reachable from its inspector.");
                    // Switching to Chinese without the extra step the false flag controls lets the
                    // same lines be checked through UiText; any run of two or more Latin letters
                    // counts as untranslated, and single letters are tolerated.
                    SetLanguage("zh-CN", false);
                    foreach (var line in lines)
                        SmokeCheck(
                            !System.Text.RegularExpressions.Regex.IsMatch(
                                UiText(line.Label + ": " + line.Text), "[A-Za-z]{2,}"),
                            "Structured health and damage rules translate completely.");
                }
                // Makes sure Chinese is active before the native inspector screenshot.
                SetLanguage("zh-CN", false);
                await NativeSmokeSettle();
                ShowNativeInspector(enemies[0]);
                await NativeSmokeSettle();
                await SmokeScreenshot("rules-02-touch-armor-inspector");
                SmokeCheck(_inspected == enemies[0],
                    "Structured enemy inspection shows the selected enemy.");
                CloseNativeOverlay();
                // Walks every TargetShape value, so adding a shape without a Chinese name fails
                // this check.
                foreach (TargetShape shape in Enum.GetValues(typeof(TargetShape)))
                    SmokeCheck(
                        !System.Text.RegularExpressions.Regex.IsMatch(
                            UiText(ShapeDescription(shape)), "[A-Za-z]{2,}"),
                        "Every finite target shape has a Chinese display name.");

                // This cell kind carries a summon rule but no ordered effects; its description
                // must still mention Stun and the summon and translate fully.
                var spawnCell = new HealthCellRule(
                    8, kind: HealthCellKind.SpawnCells, summonRule: "monster_04");
                var spawnCellDescription = HealthCellDescription(spawnCell);
                SmokeCheck(
                    spawnCellDescription.Contains("Stun", StringComparison.Ordinal) &&
                    spawnCellDescription.Contains("Summon 1 " + SummonRuleName("monster_04"), StringComparison.Ordinal) &&
                    !System.Text.RegularExpressions.Regex.IsMatch(UiText(spawnCellDescription), "[A-Za-z]{2,}"),
                    "A non-damage health marker describes and translates its independent summon payload even without ordered effects.");
                // The text is built long on purpose: EnemyPageSize source names plus eight copies
                // of an aura description, enough to need more than one inspector page.
                var longSource = string.Join(", ",
                    Enumerable.Range(1, EnemyPageSize).Select(index =>
                        "Ruin Ensign (enemy #" + index + ")")) + ". " + string.Join(" ",
                    Enumerable.Repeat(AuraDescription(AuraKind.SourceDamage, 1), 8));
                var rulePages = new List<(string Label, string Text)>
                {
                    ("Sources", longSource)
                };
                // Pagination must keep every wrapped line: pages hold at most seven lines, there
                // is more than one page, and joining the pages gives exactly the lines from the
                // wrap call with the arguments used here.
                var paginatedLines = InspectorTextPages(rulePages);
                var longSourceLines = WrapUiText(UiText(rulePages[0].Label) + ": " +
                    UiText(rulePages[0].Text), 9, 548f);
                SmokeCheck(
                    paginatedLines.Count > 1 &&
                    paginatedLines.All(page => page.Length <= 7) &&
                    paginatedLines.SelectMany(page => page).SequenceEqual(longSourceLines),
                    "Desktop rule paging retains every line of long source and availability explanations.");
                // The remaining checks run one after another inside the try, so a failure in any
                // of them still reaches the restore steps.
                await SmokeSourceRulesPresentation();
                await SmokeSourceFacePresentation();
                await SmokeReflectionOpportunityPresentation();
                await SmokeMandatoryRuleDriver();
                await SmokePossessedResourceInput();
                await SmokeWeakenDurationPresentation();
                await SmokeForecastIntentReassignment();
                await SmokeSummonFrontierDriver();
                // Reached only when no exception escaped the steps above.
                GD.Print("PIPSQUAD_EXPANDED_RULES_OK: targets, ordered effects, defenses, exact petrified/spent sides, non-stacking source auras, reflection, mana burn, opportunity progress and one-time rewards, mandatory resources and summon-frontier desktop/touch actions, forecast/commit/undo, bilingual inspectors");
            }
            catch (Exception exception)
            {
                rulePresentationException = exception;
            }
            // Cleanup runs whether or not a step failed: overlay closed, language restored, window
            // resized to its captured size.
            CloseNativeOverlay();
            SetLanguage(restoredLanguage, false);
            await NativeSmokeResize(restoredSize);
            // ExceptionDispatchInfo rethrows the captured exception and keeps its original stack
            // trace, unlike a plain throw of the saved object.
            if (rulePresentationException != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                    rulePresentationException).Throw();
        }
    }
}
