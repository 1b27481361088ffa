/*
 * Runs automated Android smoke checks from the Main class by driving the real UI with taps and
 * drags. A journey policy plays battles, picks rewards and upgrades, and saves screenshots. Layout
 * checks walk every locale and several run modes to confirm that controls fit the viewport
 * horizontally. A network suite runs each AndroidNetworkFailure case and writes a JSON report.
 * These paths share _mode, _battle, _run, _language and the page indices, so code after each await
 * re-checks that the expected screen and battle are still current. SmokeCheck is used as the
 * assertion throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;

namespace Die.Game;

public partial class Main
{
    /// <summary>
    /// Plays one battle through the same inputs a player uses, up to 1600 decisions. Each pass
    /// settles, resolves cantrips, chooses dice in the ChooseDice phase, resolves cantrips again,
    /// and then performs one action from TrailerChooseAction.
    /// </summary>
    private async Task AndroidJourneyBattle(CombatEngine battle)
    {
        // The loop ends as soon as the mode leaves Battle or _battle is replaced, for example by a
        // victory transition. The same test after each await keeps the policy from acting on an
        // engine that is no longer shown.
        for (int decision = 0; decision < 1600 && _mode == UiMode.Battle && _battle == battle; decision++)
        {
            await AndroidJourneySettleBattle();
            if (_mode != UiMode.Battle || _battle != battle) return;
            // The fixed linear priest/gunner/prophet order would otherwise pause
            // on an actionless healing core or restoration cantrip. Spending a
            // legal free pass happens before targeting, dice drags, or the Pass
            // Turn button and uses the ordinary combat event path.
            await AndroidJourneyResolveCantrips(battle);
            if (_mode != UiMode.Battle || _battle != battle) return;
            if (battle.State.Phase == CombatPhase.ChooseDice) await AndroidJourneyChooseDice(battle);
            if (_mode != UiMode.Battle || _battle != battle) return;
            // Cantrips are resolved again after the dice choice, so the action policy below sees
            // the state left by both steps.
            await AndroidJourneyResolveCantrips(battle);
            if (_mode != UiMode.Battle || _battle != battle) return;

            (int die, string spell, string tactic, string target)? action = battle.AliveEnemies == 0 ? null : TrailerChooseAction(battle);
            if (action == null)
            {
                _androidJourneyTrace?.Invoke("end_turn", new { battle.State.RoundNumber });
                await AndroidJourneyBattleButton("EndTurn:0");
                continue;
            }

            // This snapshot is compared after the touch to prove the action really changed the
            // battle.
            string before = VisualBattleSnapshot();
            _androidJourneyTrace?.Invoke("decision", new { action.Value.die, action.Value.spell, action.Value.tactic, action.Value.target });
            // The target id may name an enemy or a hero. FindIndex returns -1 for a hero, and the
            // hero rectangle is then used below.
            int enemyIndex = _enemies.FindIndex(enemy => enemy.Id == action.Value.target);
            if (enemyIndex >= 0)
            {
                // The enemy page is the formation index divided by EnemyPageSize. For example,
                // with a page size of 10, formation index 13 sits on page 1, so one EnemyNext tap
                // is made from page 0. The check after each tap asserts that the page actually
                // moved.
                while (_enemyPage != EnemyFormationIndex(enemyIndex) / EnemyPageSize)
                {
                    int previous = _enemyPage;
                    await AndroidJourneyBattleButton(_enemyPage < EnemyFormationIndex(enemyIndex) / EnemyPageSize ? "EnemyNext:0" : "EnemyPrevious:0");
                    SmokeCheck(_enemyPage != previous, "Touch changes the enemy page.");
                }
            }
            Vector2 target = enemyIndex >= 0
                ? EnemyRect(enemyIndex).GetCenter()
                : HeroTargetRect(_heroes.FindIndex(hero => hero.Id == action.Value.target)).GetCenter();
            // Spells and tactics share one ability bar with five slots per page. Index 7, for
            // example, is on page 1 and is pressed as "Spell:2" before the target is tapped.
            if (action.Value.spell != null || action.Value.tactic != null)
            {
                List<BattleAbility> abilities = BattleAbilities.ToList();
                // A tactic is matched when the action has no spell; otherwise the spell id is
                // matched.
                int index = abilities.FindIndex(ability => action.Value.spell == null ? ability.Tactic?.Id == action.Value.tactic : ability.Spell?.Id == action.Value.spell);
                SmokeCheck(index >= 0, "The policy's legal ability exists in the shared ability bar.");
                while (_spellPage != index / 5)
                {
                    int previous = _spellPage;
                    await AndroidJourneyBattleButton(_spellPage < index / 5 ? "SpellNext:0" : "SpellPrevious:0");
                    SmokeCheck(_spellPage != previous, "Touch changes the ability page.");
                }
                await AndroidJourneyBattleButton("Spell:" + index % 5);
                await AndroidJourneyTapCanvas(target, "ability target " + action.Value.target);
            }
            else
            {
                // The die index doubles as the hero index. AddMana faces are dropped on the table
                // mana area, Heal and Shield faces on the die's own hero, and every other face on
                // the chosen target.
                FaceKind face = _heroes[action.Value.die].Die.CurrentFace.Kind;
                Vector2 dropTarget = face == FaceKind.AddMana
                    ? TableManaRect().GetCenter()
                    : face is FaceKind.Heal or FaceKind.Shield
                        ? HeroTargetRect(action.Value.die).GetCenter()
                        : target;
                await AndroidJourneyDragCanvas(DieRect(action.Value.die).GetCenter(), dropTarget);
            }
            // A legal action must either end the battle or change the visual snapshot.
            SmokeCheck(_mode != UiMode.Battle || _battle != battle || VisualBattleSnapshot() != before,
                "A legal touch action must change the actual battle state: " + _message);
        }
        // Reaching this line with the same battle still active means all 1600 decisions were used.
        SmokeCheck(_mode != UiMode.Battle || _battle != battle, "The touch policy exhausted its battle decision limit.");
    }

    /// <summary>
    /// Scores every reward and hero pair where the hero has fewer items than EquipmentSlotLimit,
    /// using SmokeBuildGain on the reward preview, and keeps the highest. When no pair qualifies,
    /// the default (-1, -1) selects reward 0 and sends it to the stash.
    /// </summary>
    private async Task AndroidJourneyReward()
    {
        RunState run = _run!;
        int previous = run.RewardHistory.Count;
        // The pairs are formed as the cross product of reward indices and hero indices before the
        // slot filter is applied.
        var best = Enumerable.Range(0, run.CurrentRewards.Count)
            .SelectMany(reward => Enumerable.Range(0, _heroes.Count), (reward, hero) => new { reward, hero })
            .Where(a => run.GetHeroItems(_heroes[a.hero].Id).Count < run.EquipmentSlotLimit)
            .Select(a => new { a.reward, a.hero, preview = run.GetRewardPreview(run.CurrentRewards[a.reward].Id, _heroes[a.hero].Id) })
            .OrderByDescending(a => SmokeBuildGain(a.preview)).Select(a => (a.reward, a.hero)).FirstOrDefault((-1, -1));
        // This check runs after scoring, so an empty reward list still yields the (-1, -1) default
        // rather than an error.
        SmokeCheck(run.CurrentRewards.Count > 0, "The full journey presents an authored reward choice.");
        await AndroidJourneyTapControl("adventure_reward_select_" + Math.Max(0, best.Item1));
        await AndroidJourneyTapControl(best.Item2 >= 0 ? "adventure_reward_hero_" + best.Item2 : "adventure_reward_stash");
        await AndroidJourneyTapControl("adventure_reward_confirm");
        // A confirmed reward must add exactly one history entry and clear AwaitingReward.
        SmokeCheck(run.RewardHistory.Count == previous + 1 && !run.AwaitingReward,
            "Touch reward confirmation grants exactly one relic through the shared flow.");
    }

    /// <summary>
    /// Ranks the visible upgrade offers by the summed gain of all their previews, then taps the
    /// best offer and confirms it. First throws if no offer is visible.
    /// </summary>
    private async Task AndroidJourneyUpgrade()
    {
        RunState run = _run!;
        int previous = run.UpgradeHistory.Count;
        var best = VisibleUpgradeOptions().Select((offer, index) => new { offer, index })
            .OrderByDescending(option => run.GetUpgradePreviews(option.offer.heroId, option.offer.option.Id)
                .Sum(SmokeBuildGain)).First();
        await AndroidJourneyTapControl("adventure_upgrade_select_" + best.index);
        await AndroidJourneyTapControl("adventure_upgrade_confirm");
        SmokeCheck(run.UpgradeHistory.Count == previous + 1, "Touch promotion confirmation applies exactly one selected upgrade.");
    }

    /// <summary>
    /// Waits three frames so the screen can update, then saves the viewport image as name.png in
    /// the given directory.
    /// </summary>
    private async Task AndroidJourneyCapture(string directory, string name)
    {
        await AndroidJourneyFrames(3);
        using Image image = GetViewport().GetTexture().GetImage();
        string path = Path.Combine(directory, name + ".png");
        SmokeCheck(image.SavePng(path) == Error.Ok, "Journey screenshot is saved: " + name);
    }

    /// <summary>
    /// Requires the handheld UI in smoke testing. The empty-menu check runs first. Then, for each
    /// locale, seeded Roguelite and Raid fixtures are paused and checkpointed, and four modes open
    /// their setup and party pages. The catch saves a failure screenshot before rethrowing. The
    /// finally restores gestures, the overlay and the original language.
    /// </summary>
    private async Task SmokeAndroidExpandedLayouts()
    {
        SmokeCheck(HandheldUi && _smokeTesting, "Expanded phone layout checks require the isolated Android APK.");
        string originalLanguage = _language;
        Vector2I originalWindow = GetWindow().Size;
        ContentCatalog catalog = ContentCatalog.LoadDefault();
        try
        {
            CancelPlatformGestures();
            CloseCompendium();
            CloseNativeOverlay();
            SmokeAndroidBackNotificationGate();
            await SmokeAndroidEmptyMenuInitialAction();
            foreach (LocaleDefinition locale in Languages.Locales)
            {
                SetLanguage(locale.Code, false);
                foreach (RunMode mode in new[] { RunMode.Roguelite, RunMode.Raid })
                {
                    // Adding the enum value to the seed gives each mode its own repeatable
                    // fixture.
                    RunSetup fixture = RunSetup.Create(905540 + (int)mode, catalog);
                    fixture.ChooseMode(mode);
                    fixture.ChooseDifficulty(RunDifficulty.Normal);
                    fixture.ChooseParty(0);
                    RunState run = fixture.CreateRun(catalog);
                    CombatEngine preview = run.CreateEncounter();
                    preview.StartRound();
                    SmokeEndAdventureAttach(run, preview);
                    // Taken before the layout is prepared, so the check two lines below can prove
                    // that preparing the first frame did not advance combat.
                    string previewBattleSnapshot = VisualBattleSnapshot();
                    CaptureCombatEvents();
                    SmokeAndroidLayoutBattleReady(run.Heroes.Count);
                    SmokeCheck(VisualBattleSnapshot() == previewBattleSnapshot, "Preparing the layout fixture's first frame does not advance combat.");
                    await AndroidSmokeSettle();

                    ReturnToMenu();
                    await AndroidSmokeSettle();
                    SmokeAndroidFixedActionVisible("menu_primary");
                    // Raid parties are expected to hold EnemyPageSize heroes and other modes five.
                    SmokeCheck(MenuCanContinue && CurrentMenuJourney?.Party.Count == (mode == RunMode.Raid ? EnemyPageSize : 5),
                        "The layout fixture has a real paused journey and all companions: " + mode);
                    SmokeAndroidExpandedWidth(_menuRoot!, "paused-menu-" + mode);
                    SmokeCheck(AndroidSmokeControl<GridContainer>("menu_party").GetChildCount() == run.Heroes.Count,
                        "Continue card keeps every companion: " + mode);
                    // Screenshots are taken only for English and Simplified Chinese, while the
                    // width checks run for every locale.
                    if (locale.Code is "en" or "zh-CN")
                    {
                        SmokeAndroidExpandedWidth(_menuRoot!, "menu-actions-" + mode);
                        await AndroidLayoutSmokeCapture("layout-menu-actions-" + mode.ToString().ToLowerInvariant() + "-" + locale.Code);
                        await AndroidSmokeRevealByTouch("menu_journey");
                        SmokeAndroidExpandedWidth(_menuRoot!, "menu-journey-" + mode);
                        await AndroidLayoutSmokeCapture("layout-menu-journey-" + mode.ToString().ToLowerInvariant() + "-" + locale.Code);
                    }

                    // After saving, the in-memory run, battle and resume mode are cleared, which
                    // leaves the saved checkpoint as the only source for the menu card checked
                    // next.
                    SaveGame(false);
                    _resumeMode = null;
                    _run = null;
                    _battle = null;
                    _menuRoot!.Visible = false;
                    _menuPageReturnFocus = null;
                    InvalidateMenuCheckpoint();
                    await AndroidSmokeSettle();
                    SmokeAndroidFixedActionVisible("menu_primary");
                    SmokeCheck(CurrentMenuJourney is { Checkpoint: true, RestartsBattle: true },
                        "The saved battle card includes Android's restart explanation.");
                    SmokeAndroidExpandedWidth(_menuRoot!, "checkpoint-menu-" + mode);
                }

                // The catalog is reassigned on each pass before the setup is restored. Scenario
                // continues to the GameMode page, and the other modes continue to Party.
                foreach (RunMode mode in new[] { RunMode.Roguelite, RunMode.Scenario, RunMode.Trailer, RunMode.Raid })
                {
                    _catalog = catalog;
                    RunSetup fixture = RunSetup.Create(905600 + (int)mode, catalog);
                    fixture.ChooseMode(mode);
                    RestoreRunSetup(fixture);
                    await AndroidSmokeSettle();
                    SmokeCheck(_mode == UiMode.Setup, "The actual setup page is visible: " + mode);
                    SmokeAndroidExpandedWidth(_adventureRoot!, "setup-" + mode);
                    SmokeAndroidFixedActionVisible("adventure_setup_continue");
                    await AndroidSmokeTapControl("adventure_setup_continue");
                    SmokeCheck(_mode == (mode == RunMode.Scenario ? UiMode.GameMode : UiMode.Party),
                        "Touching the setup footer opens the expected party page: " + mode);
                    SmokeAndroidExpandedWidth(_adventureRoot!, "party-" + mode);
                    SmokeAndroidFixedActionVisible("adventure_party_save");
                    SmokeAndroidFixedActionVisible("adventure_party_confirm");
                    if (mode == RunMode.Raid)
                        SmokeCheck(_partyPreviews.Count > 0 && _partyPreviews.All(party => party.Count == EnemyPageSize),
                            "Raid layout checks contain ten heroes per squad.");
                    if (locale.Code is "en" or "zh-CN")
                        await AndroidLayoutSmokeCapture("layout-party-" + mode.ToString().ToLowerInvariant() + "-" + locale.Code);
                }
            }
            // The window size recorded at the start must be unchanged after all locales and modes.
            SmokeCheck(GetWindow().Size == originalWindow, "Phone layout validation never changes the real device window.");
        }
        catch
        {
            // The failing frame is saved before the exception is rethrown.
            using (Image failure = GetViewport().GetTexture().GetImage())
                failure.SavePng(ProjectSettings.GlobalizePath("user://android-validation/layout-horizontal-failure.png"));
            throw;
        }
        finally
        {
            CancelPlatformGestures();
            CloseNativeOverlay();
            SetLanguage(originalLanguage, false);
        }
    }

    /// <summary>
    /// Confirms the battle fixture's first frame: hero count and tray bodies equal count, the dice
    /// viewport is larger than 2 pixels, and the opening roll is running. Each die's committed
    /// state must carry its hero's id and current face index with six faces, its displayed state
    /// must match that id, and its face blend must be exactly 1.
    /// </summary>
    private void SmokeAndroidLayoutBattleReady(int count)
    {
        SmokeCheck(_mode == UiMode.Battle && _heroes.Count == count && _diceTray.BodyCount == count,
            "The layout fixture has its entire current roster before the first battle draw.");
        SmokeCheck(_diceViewport.Size.X > 2f && _diceViewport.Size.Y > 2f && _diceTray.IsRolling,
            "The layout fixture starts its opening roll with a sized dice viewport.");
        for (int i = 0; i < count; i++)
        {
            TrayDie committed = _diceTray.GetDieState(i), displayed = _diceTray.GetDisplayedDieState(i);
            SmokeCheck(committed.Id == _heroes[i].Id &&
                committed.FaceIndex == _heroes[i].Die.CurrentFaceIndex &&
                committed.Faces.Count == 6 &&
                displayed.Id == committed.Id &&
                displayed.Faces.Count == 6 &&
                _diceTray.GetFaceBlend(i) == 1f,
                "Every first-frame layout die belongs to the current hero and opening result.");
        }
    }

    /// <summary>
    /// Removes the checkpoint and its .bak copy and resets run state, so the menu is seen as a
    /// first launch in English and Simplified Chinese.
    /// </summary>
    private async Task SmokeAndroidEmptyMenuInitialAction()
    {
        // Use the real empty-storage release condition rather than inferring it
        // from allegedly compatible previews. The fixture snapshots the owning
        // player's local checkpoints and restores them even if an assertion fails.
        string[] paths = new[] { ProjectSettings.GlobalizePath(CheckpointPath), ProjectSettings.GlobalizePath(CheckpointPath) + ".bak" };
        // Files that were absent are stored as null, so they can be distinguished from files that
        // existed.
        Dictionary<string, byte[]?> saved = paths.ToDictionary(path => path, path => File.Exists(path) ? File.ReadAllBytes(path) : null);
        try
        {
            foreach (string path in saved.Keys) File.Delete(path);
            _run = null;
            _battle = null;
            _setup = null;
            _partyDraft = null;
            _resumeMode = null;
            _mode = UiMode.Menu;
            _menuPageReturnFocus = null;

            foreach (string code in new[] { "en", "zh-CN" })
            {
                SetLanguage(code, false);
                _menuRoot!.Visible = false;
                InvalidateMenuCheckpoint();
                await AndroidSmokeSettle();
                SmokeCheck(!MenuCanContinue, "The first-run menu fixture has no checkpoint or paused run.");
                SmokeAndroidFixedActionVisible("menu_primary");
                await AndroidLayoutSmokeCapture("layout-menu-first-launch-" + code);
            }
        }
        finally
        {
            // Restores the storage snapshot even after a failed check. Files that were absent are
            // deleted again, and the others are rewritten with their saved bytes.
            foreach ((string path, byte[]? bytes) in saved)
            {
                if (bytes == null) File.Delete(path);
                else File.WriteAllBytes(path, bytes);
            }
            InvalidateMenuCheckpoint();
        }
    }

    private async Task AndroidLayoutSmokeCapture(string name)
    {
        QueueRedraw();
        for (int frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        using Image image = GetViewport().GetTexture().GetImage();
        SmokeCheck(image.SavePng(ProjectSettings.GlobalizePath("user://android-validation/" + name + ".png")) == Error.Ok,
            "The actual phone layout frame is saved: " + name);
    }

    /// <summary>
    /// Checks horizontal fit only. The root's canvas rectangle must lie inside the visible
    /// viewport, and each visible descendant must lie inside the root's rectangle, both within a
    /// 1-pixel tolerance. A summary line with the control count is printed afterwards.
    /// </summary>
    private void SmokeAndroidExpandedWidth(Control root, string page)
    {
        Rect2 safe = SmokeArchiveCanvasRect(root), viewport = GetViewport().GetVisibleRect();
        // Parent controls are the panel, columns, and grids laid out by the
        // screen. No arbitrary fixed dimensions are part of this rule.
        SmokeCheck(root.IsVisibleInTree() && safe.Position.X >= viewport.Position.X - 1f && safe.End.X <= viewport.End.X + 1f,
            $"The expanded root stays inside the actual viewport: {page}, {safe}, {viewport}.");
        // Controls with zero width are skipped, since they occupy no horizontal space.
        Control[] visible = MenuDescendants(root).OfType<Control>()
            .Where(control => control.IsVisibleInTree() && control.Size.X > 0f).ToArray();
        foreach (Control control in visible)
        {
            Rect2 rect = SmokeArchiveCanvasRect(control);
            SmokeCheck(rect.Position.X >= safe.Position.X - 1f && rect.End.X <= safe.End.X + 1f,
                $"Phone expanded control fits horizontally: {page}/{_language}, {control.GetPath()}, {rect}, allowed={safe}, logical={root.Size}.");
        }
        GD.Print($"PIPSQUAD_ANDROID_LAYOUT: {page}/{_language}, logical={root.Size}, controls={visible.Length}, safe={safe}");
    }

    /// <summary>
    /// A persistent action passes when its visible rectangle, grown by 1 pixel, encloses its full
    /// canvas rectangle and the control is at least 48 by 32.
    /// </summary>
    private void SmokeAndroidFixedActionVisible(string id)
    {
        Control control = AndroidSmokeControl<Control>(id);
        Rect2 safe = SmokeArchiveCanvasRect(control), rect = SmokeArchiveVisibleRect(control);
        // Menu/footer controls must survive deliberately different journey
        // heights. The measured rectangles always come from their real parents.
        SmokeCheck(rect.Grow(1f).Encloses(safe) && control.Size.X >= 48f && control.Size.Y >= 32f,
            $"Phone persistent action is completely visible and usable: {id}/{_language}, {safe}, visible={rect}.");
    }

    /// <summary>
    /// Runs only on Android in smoke testing, outside trailer capture, and with the
    /// --android-network-only argument. Each AndroidNetworkFailure value runs in enum value order
    /// as a timed stage with a screenshot. The first failing stage records its exception and a
    /// failure-prefixed screenshot, then rethrows, so the remaining kinds are skipped.
    /// </summary>
    private async Task SmokeAndroidNetwork()
    {
        SmokeCheck(IsAndroidPlatform && _smokeTesting && !_trailerCapture && Godot.OS.GetCmdlineUserArgs().Contains("--android-network-only"),
            "Network validation requires its explicit isolated Android smoke selector.");
        string runId = Guid.NewGuid().ToString("N");
        GD.Print("PIPSQUAD_ANDROID_NETWORK_BEGIN:" + runId);
        string directory = ProjectSettings.GlobalizePath("user://android-network-validation");
        Directory.CreateDirectory(directory);
        List<AndroidSmokeStage> stages = new();
        List<object> cases = new();
        long started = Stopwatch.GetTimestamp();
        // A null failure marks the run as successful in the report.
        string oldLanguage = _language, failure = null;
        bool oldPhysics = _dicePhysicsSmoke;
        try
        {
            // Use existing English labels, but never let network fixtures perform
            // ordinary disk writes against the real locale preference.
            SetLanguage("en", false);
            // The previous physics flag is restored in the finally block.
            _dicePhysicsSmoke = true;
            foreach (AndroidNetworkFailure kind in Enum.GetValues<AndroidNetworkFailure>())
            {
                GD.Print("PIPSQUAD_ANDROID_NETWORK_STEP: " + kind);
                long stageStarted = Stopwatch.GetTimestamp();
                try
                {
                    await AndroidNetworkCase(kind, cases);
                    stages.Add(new(kind.ToString(), true, Stopwatch.GetElapsedTime(stageStarted).TotalMilliseconds, null));
                    await AndroidNetworkCapture(directory, kind.ToString());
                }
                catch (Exception exception)
                {
                    stages.Add(new(kind.ToString(), false, Stopwatch.GetElapsedTime(stageStarted).TotalMilliseconds, exception.ToString()));
                    await AndroidNetworkCapture(directory, "failure-" + kind);
                    throw;
                }
            }
        }
        catch (Exception exception)
        {
            // The failure text is kept for the report before the exception continues outward.
            failure = exception.ToString();
            throw;
        }
        finally
        {
            // Cleanup runs whether or not a case failed. It disposes the loopback, cancels and
            // frees any live upload request, and restores the physics flag and language.
            _teamUploadLoopback?.Dispose();
            if (GodotObject.IsInstanceValid(_teamUploadRequest)) { _teamUploadRequest!.CancelRequest(); _teamUploadRequest.QueueFree(); }
            _teamUploadRequest = null;
            CancelPlatformGestures();
            _dicePhysicsSmoke = oldPhysics;
            SetLanguage(oldLanguage, false);
            var report = new
            {
                suite = "android-network", runId, success = failure == null, failure, stages, cases,
                elapsedMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                viewport = GetWindow().Size.ToString(), visible = GetViewport().GetVisibleRect().ToString(),
                screen = DisplayServer.ScreenGetSize().ToString(), dpi = DisplayServer.ScreenGetDpi(),
                networkScope = "Numeric IPv4 loopback only; no external server or redirect is permitted.",
                battleFinalization = "A seeded one-battle fixture wins through real ScreenTouch/ScreenDrag; the ordinary victory transition creates HttpRequest."
            };
            string reportPath = Path.Combine(directory, "report.json");
            // The report is written to a .tmp file and then moved over report.json, so the final
            // file is replaced in one step.
            File.WriteAllText(reportPath + ".tmp", JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(reportPath + ".tmp", reportPath, true);
            // The report is also printed to the log as Base64 pieces of 700 characters, tagged
            // with runId, index and count. For example, 1500 characters give (1500 + 699) / 700 =
            // 3 pieces, and the last holds 100 characters.
            string encoded = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(report));
            const int chunk = 700;
            int pageCount = (encoded.Length + chunk - 1) / chunk;
            for (int index = 0; index < pageCount; index++) GD.Print($"PIPSQUAD_ANDROID_NETWORK_REPORT:{runId}:{index}:{pageCount}:" + encoded.Substring(index * chunk, Math.Min(chunk, encoded.Length - index * chunk)));
            GD.Print("PIPSQUAD_ANDROID_NETWORK_REPORT_END:" + runId);
            // The FAILED marker is printed before the exception leaves the method, so the OK line
            // below appears only when every case passed.
            if (failure != null) GD.Print("PIPSQUAD_ANDROID_NETWORK_FAILED:" + runId);
        }
        GD.Print("PIPSQUAD_ANDROID_NETWORK_OK");
    }

    /// <summary>
    /// Waits two frames before saving the frame for a network case into the suite's directory.
    /// </summary>
    private async Task AndroidNetworkCapture(string directory, string name)
    {
        for (int frame = 0; frame < 2; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        using Image image = GetViewport().GetTexture().GetImage();
        SmokeCheck(image.SavePng(Path.Combine(directory, name + ".png")) == Error.Ok, "The unchanged network result frame is saved: " + name);
    }
}
