/*
 * Runs a scripted end-to-end pass over the demo build through the live Godot UI. It forces
 * Chinese, then walks the menu, help, settings, guide, setup, party, battle and every progression
 * page of the ten-battle demo, asserting demo restrictions with SmokeCheck at each step. Every
 * visited page goes through SmokeDemoLocalizedPage, which adds untranslated text to one shared
 * set; strings held in _localizationAudit are rechecked at the end. The run rewrites the language
 * settings and checkpoint files, so their bytes are captured first and written back in the finally
 * block, together with window size and language.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Die.Core;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Run;
using Die.Game;
using Godot;

namespace Die.Game;

public partial class Main : Node2D
{
    public async Task DemoSmokeAsync()
    {
        Vector2I originalSize = GetWindow().Size;
        string originalLanguage = _language;
        string languageSettingsPath = ProjectSettings.GlobalizePath(LanguageSettingsPath);
        // A null snapshot means the file did not exist, so the finally block deletes it instead of
        // writing it back.
        byte[] originalLanguageSettings = File.Exists(languageSettingsPath)
            ? File.ReadAllBytes(languageSettingsPath)
            : null;
        // The player's checkpoint and its backup are kept the same way, because the check below
        // writes demo checkpoints over them.
        string checkpointPath = ProjectSettings.GlobalizePath(CheckpointPath);
        // Null values again mark absent files. ToDictionary throws on duplicate keys, so this
        // relies on BackupPath returning a path different from the checkpoint itself.
        Dictionary<string, byte[]> originalCheckpoints = new[] { checkpointPath, CheckpointStorage.BackupPath(checkpointPath) }
            .ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllBytes(path) : null);
        // A set, so a gap seen on several pages is reported once; entries from the final audit
        // take the form "key => translation".
        HashSet<string> missingDemoText = new();
        try
        {
            SetLanguage("zh-CN", false);
            // A fresh set replaces any earlier audit state; the loop after the completion page
            // reads back whatever strings it holds, and the finally block clears it.
            _localizationAudit = new HashSet<string>();
            await NativeSmokeResize(new Vector2I(W, H));

            await SmokeDemoLocalizedPage("01-menu", missingDemoText);
            await NativeSmokeTap(MenuSmokeButton("menu_help"));
            await SmokeDemoLocalizedPage("02-menu-help", missingDemoText);
            CloseMenuDialog();
            OpenSettings();
            await SmokeDemoLocalizedPage("03-settings", missingDemoText);
            CloseMenuDialog();
            OpenCompendium();
            await NativeSmokeSettle();
            // The guide is opened before any setup exists, so these counts prove the demo catalog
            // is already restricted at menu level.
            SmokeCheck(
                _compendiumCatalog.Heroes.Count == 10
                    && _compendiumCatalog.Items.Count == 5
                    && _compendiumCatalog.Keywords.Count == 3
                    && _compendiumCatalog.GetHero("rogue").Faces
                        .SelectMany(face => face.Keywords).Distinct().SequenceEqual(new[] { "ranged" }),
                "The demo guide shows only its ten simplified classes, five relics and three keywords, even before setup.");
            await SmokeDemoLocalizedPage("03-demo-guide", missingDemoText);
            CloseCompendium();

            // The checks below compare the setup seed against DemoRunRules.Seed, not against this
            // argument.
            OpenRunSetup(20261004);
            await SmokeDemoLocalizedPage("04-setup", missingDemoText);
            SmokeCheck(DemoBuildEnabled && _mode == UiMode.Setup && _setup?.IsDemo == true,
                "The explicit demo launcher opens the restricted setup.");
            SmokeCheck(_setup.Difficulty == DifficultySettings.Normal
                    && !_setup.ComplexModifiers && !_setup.AllowTweaks
                    && _setup.Seed == DemoRunRules.Seed
                    && _setup.Draft.Options[0].HeroClassIds.SequenceEqual(DemoRunRules.StartingClassIds),
                "The demo exposes Normal difficulty and the deterministic five-hero party.");
            SmokeCheck(!NativeSmokeDescendants(_adventureRoot).OfType<Button>().Any(button =>
                    button.Name.ToString().StartsWith("adventure_difficulty_")
                    || button.Name.ToString().StartsWith("adventure_mode_")),
                "The demo setup does not expose full-game difficulty or mode buttons.");
            // Compared later by exact string equality, so any change in the serialized setup after
            // the English round trip fails the check.
            string demoSetupJson = SaveRunSetupJson();
            SetLanguage("en", false);
            await NativeSmokeSettle();
            // English is verified through exact label text, for example the hero name "Rogue" and
            // the difficulty caption "NORMAL".
            SmokeCheck(NativeSmokeDescendants(_adventureRoot).OfType<Label>()
                    .Any(label => label.Text == "Rogue")
                    && NativeSmokeDescendants(_adventureRoot).OfType<Label>()
                        .Any(label => label.Text == "NORMAL"),
                "Switching back to English restores demo hero names and difficulty.");
            SetLanguage("zh-CN", false);
            await NativeSmokeSettle();
            SmokeCheck(SaveRunSetupJson() == demoSetupJson,
                "Changing demo language preserves the fixed party and setup checkpoint.");

            // Repeat the restricted setup at the base window size.
            AdventureSmokeBounds();
            await NativeSmokeResize(new Vector2I(W, H));
            await SmokeDemoLocalizedPage("05-setup-small", missingDemoText);
            AdventureSmokeBounds();
            await NativeSmokeResize(new Vector2I(W, H));

            await NativeSmokeTap(AdventureSmokeControl<Button>("adventure_help"));
            await SmokeDemoLocalizedPage("06-setup-help", missingDemoText);
            CloseAdventureDialog();
            await NativeSmokeSettle();
            await NativeSmokeTap(AdventureSmokeControl<Button>("adventure_setup_continue"));
            await SmokeDemoLocalizedPage("07-party", missingDemoText);
            SmokeCheck(
                _mode == UiMode.PartyDraft
                    && _setup?.IsDemo == true
                    && _partyDraft != null,
                "The demo setup leads to its fixed squad page.");
            SmokeCheck(_partyDraft.Options[0].HeroClassIds
                .SequenceEqual(DemoRunRules.StartingClassIds),
                "The demo squad page keeps the fixed party order.");
            await SmokeDemoFixedPartyPage();

            // Loading an old demo checkpoint ignores stale hidden choices.
            string fixedPartyJson = SaveRunSetupJson();
            var checkpoint = JsonNode.Parse(fixedPartyJson).AsObject();
            checkpoint["UiPartyChoice"] = 2;
            // This overwrites the real checkpoint file, which is why the original bytes were
            // captured at the start.
            File.WriteAllText(ProjectSettings.GlobalizePath(CheckpointPath),
                checkpoint.ToJsonString());
            // The key press must load the edited file: the check needs _mode to stay PartyDraft
            // and _partyChoice to come back as 0.
            await MenuSmokeKey(Key.F9, false, true);
            SmokeCheck(_mode == UiMode.PartyDraft
                    && _setup?.IsDemo == true
                    && _partyChoice == 0
                    && SaveRunSetupJson() == fixedPartyJson,
                "Loading a demo checkpoint with an obsolete alternative selection restores the fixed squad.");
            await NativeSmokeTap(AdventureSmokeControl<Button>("adventure_party_hero_0_0"));
            await SmokeDemoLocalizedPage("08-party-inspector", missingDemoText);
            CloseNativeOverlay();
            await NativeSmokeSettle();
            // The party is confirmed by clicking the centre of the confirm rectangle rather than
            // tapping a named button.
            SmokeClick(PartyConfirmRect().GetCenter(), MouseButton.Left);

            await SmokeDemoLocalizedPage("09-battle", missingDemoText);
            SmokeCheck(
                _mode == UiMode.Battle
                    && _run?.IsDemo == true
                    && _run.Nodes.Count == DemoRunRules.NodeCount
                    && _run.Modifiers.Difficulty == DifficultySettings.Normal
                    && _run.Modifiers.Entries.Count == 0,
                "Starting the demo creates a Normal ten-battle run with no modifiers.");
            // Round-trips the live run through its own catalog to show that demo status, node
            // count and starting party survive serialization.
            RunState demoCheckpoint = RunState.LoadCheckpointJson(
                _run.SaveCheckpointJson(), _run.Catalog);
            SmokeCheck(
                demoCheckpoint.IsDemo
                    && demoCheckpoint.Nodes.Count == DemoRunRules.NodeCount
                    && demoCheckpoint.StartingPartyClassIds.SequenceEqual(DemoRunRules.StartingClassIds),
                "A demo run checkpoint preserves its boundary and starting party.");
            SmokeFinishRolling();
            await SmokeDemoLocalizedPage("09-battle-action", missingDemoText);
            // Help is switched on through the field directly; CloseNativeOverlay below dismisses
            // it again.
            _help = true;
            await SmokeDemoLocalizedPage("09-battle-help", missingDemoText);
            SmokeCheck(HelpIconKeys.Count == 12
                    && !HelpIconKeys.Contains("poison")
                    && !HelpIconKeys.Contains("petrified"),
                "Demo help only introduces the icons used on its route.");
            CloseNativeOverlay();
            await NativeSmokeSettle();
            // Both the checkpoint JSON and the live reroll count are captured, because the count
            // is read from battle state and is compared separately from the saved JSON.
            string resumable = _run.SaveCheckpointJson();
            int resumableRolls = _battle.State.RerollsRemaining;
            SetLanguage("en", false);
            // Two switches with no settle in between; the checks compare state right after.
            SetLanguage("zh-CN", false);
            SmokeCheck(_run.SaveCheckpointJson() == resumable
                    && _battle.State.RerollsRemaining == resumableRolls,
                "Changing demo language preserves battle state and remaining rolls.");

            // Pausing to the menu and calling ResumeOrCreateRun must continue the same run,
            // because the loop below reads _run.CurrentNode.
            ReturnToMenu();
            await SmokeDemoLocalizedPage("10-paused", missingDemoText);
            ResumeOrCreateRun();

            // Each pass wins the current battle outright with CompleteBattle(true) instead of
            // playing it. It then handles any promotions, a reward, the no-event rule and
            // equipment, in that order, until the run reports completion.
            while (!_run.IsComplete)
            {
                // Captured before CompleteBattle advances the node, so page names refer to the
                // battle just won; for example, battle 3 gives "battle-03" and "reward-03".
                int battle = _run.CurrentNode.Number;
                await SmokeDemoLocalizedPage($"battle-{battle:00}", missingDemoText);
                _run.CompleteBattle(true);
                OpenRunProgression();
                // A while loop, so several promotions after one battle are each shown and
                // confirmed; every confirm tap has to clear one for the loop to end.
                while (_run.AwaitingUpgrade)
                {
                    await SmokeDemoLocalizedPage($"promotion-{battle:00}", missingDemoText);
                    SmokeCheck(VisibleUpgradeOptions().Count == 1
                            && !NativeSmokeDescendants(_adventureRoot).OfType<Control>()
                                .Any(control => control.Name == "adventure_upgrade_skip"
                                    || control.Name.ToString().StartsWith("adventure_upgrade_select_")),
                        "The demo promotion has one fixed result and no branch-selection or skip controls.");
                    AdventureSmokeBounds();
                    // Saving and reloading in the middle of a promotion must return to the Upgrade
                    // mode with the same single option.
                    SaveGame(false);
                    LoadGame();
                    await NativeSmokeSettle();
                    SmokeCheck(_mode == UiMode.Upgrade
                            && _run.IsIntroDemo
                            && VisibleUpgradeOptions().Count == 1,
                        "Saving and loading a demo promotion preserves its single fixed result.");
                    await NativeSmokeTap(AdventureSmokeControl<Button>("adventure_upgrade_confirm"));
                }
                if (_run.AwaitingReward)
                {
                    await SmokeDemoLocalizedPage($"reward-{battle:00}", missingDemoText);
                    SmokeCheck(
                        _run.CurrentRewards.Count == DemoRunRules.RewardCount
                            && !_run.CanChooseRandomReward
                            && !NativeSmokeDescendants(_adventureRoot).OfType<Control>()
                                .Any(control => control.Name.ToString().StartsWith("adventure_reward_random")),
                        "The demo exposes only two simple, visible relics without a blind reward.");
                    // These fields choose the first relic and the first hero, so the preview page
                    // renders a concrete pairing.
                    _rewardChoice = 0;
                    _rewardHero = 0;
                    await SmokeDemoLocalizedPage($"reward-preview-{battle:00}", missingDemoText);
                    // Only the reward after battle 2 is given a hero id (the first hero); every
                    // other reward is chosen with null.
                    _run.ChooseReward(_run.CurrentRewards[0].Id,
                        battle == 2 ? _heroes[0].Id : null);
                    // Reopening progression moves the UI to whatever the run awaits next, which
                    // the checks below then read.
                    OpenRunProgression();
                }
                SmokeCheck(!_run.AwaitingEvent,
                    "The introductory demo never adds an optional event.");
                // Equipment appears only when the run asks for preparation; the continue tap
                // leaves it, so the outer loop can reach the next battle.
                if (_run.AwaitingPreparation)
                {
                    await SmokeDemoLocalizedPage($"equipment-{battle:00}", missingDemoText);
                    await NativeSmokeTap(
                        AdventureSmokeControl<Button>("adventure_equipment_continue"));
                }
            }

            await SmokeDemoLocalizedPage("11-complete", missingDemoText);
            SmokeCheck(_mode == UiMode.Complete && _run.Nodes.Count == DemoRunRules.NodeCount,
                "The Chinese demo reaches its ten-battle completion page.");
            // Also audit the restricted English prompts' Chinese catalog while
            // the active language remains Chinese.
            foreach (string englishPrompt in new[]
            {
                "This save belongs to the full game. Start a new demo adventure.",
                "This save belongs to the demo. Relaunch with --demo to continue it.",
            })
                UiText(englishPrompt);
            // Iterates over a copy because the UiText calls inside the loop may add to
            // _localizationAudit, and changing a HashSet while enumerating it throws.
            foreach (string seen in _localizationAudit.ToArray())
                if (DemoHasUntranslatedCopy(UiText(seen)))
                    missingDemoText.Add($"{seen} => {UiText(seen)}");
            // Sorted so the printed list is stable between runs.
            foreach (string missingText in missingDemoText.Order())
                GD.Print($"DEMO_UNTRANSLATED: {missingText}");
            SmokeCheck(missingDemoText.Count == 0,
                "Demo pages, tooltips, growth and completion contain no untranslated English prose or tier labels.");
            GD.Print("PIPSQUAD_DEMO_OK: explicit --demo launcher, fixed Normal five-hero party, ten-battle checkpoint, Chinese menu/setup/party/battle/growth/completion and English restoration");
        }
        finally
        {
            // Restoration starts with the audit and language, then settings, window size and
            // checkpoints; it runs even when a check or await fails partway.
            _localizationAudit = null;
            SetLanguage(originalLanguage, false);
            // Deleting when there was no original keeps the settings file from outliving the check
            // when the player never had one.
            if (originalLanguageSettings == null) File.Delete(languageSettingsPath);
            else File.WriteAllBytes(languageSettingsPath, originalLanguageSettings);
            GetWindow().Size = originalSize;
            // The checkpoint file is removed in every case, because it holds the rewritten demo
            // state and must not be loaded on a later launch; the player's own files, if any, are
            // then written back.
            DirAccess.RemoveAbsolute(
                ProjectSettings.GlobalizePath(CheckpointPath));
            // checkpointPath is one of the keys, so an original checkpoint is rewritten here after
            // the removal above, and a missing backup is deleted.
            foreach ((string path, byte[] bytes) in originalCheckpoints)
                if (bytes == null) File.Delete(path);
                else File.WriteAllBytes(path, bytes);
        }
    }
}
