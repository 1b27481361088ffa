/*
 * Android smoke checks on the partial Main class drive the installed game through synthesized
 * touch events, on-disk checkpoint loads and frame captures, and each expectation goes through
 * SmokeCheck. AndroidSmokeRevealByTouch swipes nested scroll containers until a control can be
 * touched, and AndroidSmokeLoadRun writes a RunState checkpoint to disk and reloads it through
 * LoadGame. The checkpoint, locale and slider checks build on those two helpers. Every gesture
 * uses touch index 7, and the checks compare it with the shared touch state (_touchIndex,
 * _touchScroll), so presses, drags and releases must pair up on that index.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;

namespace Die.Game;

public partial class Main : Node2D
{
    /// <summary>
    /// Makes up to 48 attempts, and each attempt re-fetches the control and its scroll chain. Each
    /// scroll's target is the next scroll in the chain, and the last scroll's target is the control
    /// itself. The first scroll whose target is more than 1 pixel from revealed gets exactly one
    /// swipe, and then the attempt restarts. When no scroll needs moving, the touch point is
    /// checked for reachability and the control is returned.
    /// </summary>
    async Task<Control> AndroidSmokeRevealByTouch(string id, Vector2? fraction = null)
    {
        // The default touch point is the centre of the control.
        var targetFraction = fraction ?? new Vector2(.5f, .5f);
        for (var attempt = 0; attempt < 48; attempt++)
        {
            var control = AndroidSmokeControl<Control>(id);
            var scrolls = AndroidSmokeScrollChain(control);
            var swipedPage = false;
            for (var level = 0; level < scrolls.Count; level++)
            {
                var scroll = scrolls[level];
                var visible = SmokeArchiveVisibleRect(scroll);
                // The swipe area is inset 4 pixels from the visible clip on every side. It must
                // stay larger than 24 by 32 to hold a full swipe.
                var scrollRect = visible.Grow(-4);
                SmokeCheck(scrollRect.Size.X > 24 && scrollRect.Size.Y > 32,
                    $"Android scroll has room for an on-screen swipe: {id}; scroll={scroll.Name}; visible={visible}");
                var target = level + 1 < scrolls.Count ? scrolls[level + 1] : control;
                var rect = SmokeArchiveCanvasRect(target);
                // Only the final control uses the caller's fraction. Intermediate scroll
                // containers are aimed at their centre.
                var point = AndroidSmokeControlPoint(target, ReferenceEquals(target, control) ? targetFraction : new(.5f, .5f));
                var signedDistance = SmokeScrollRevealDistance(rect, point, visible);
                // Within one pixel counts as revealed, so this level is skipped and the next inner
                // scroll is examined.
                if (Math.Abs(signedDistance) <= 1) continue;
                var direction = Math.Sign(signedDistance);
                // Each swipe is capped at half the inset height. For example, a distance of 900 in
                // a 600-pixel-tall inset area gives 300 per swipe, so long distances take several
                // attempts.
                var requestedDistance = Math.Min(Math.Abs(signedDistance), scrollRect.Size.Y * .5f);

                // Keep swipe origins off editing controls and sliders: they
                // consume ScrollContainer drags.
                var blockers = NativeSmokeDescendants(scroll)
                    .OfType<Control>()
                    .Where(candidate => candidate.IsVisibleInTree()
                        && (candidate is LineEdit || candidate is TextEdit
                            || candidate is Slider || candidate is ScrollBar))
                    .Select(SmokeArchiveVisibleRect)
                    .ToArray();
                // Candidate origins are tried row by row at heights .85, .7 and .55, then at
                // widths .08, .5 and .92, and the first one clear of every blocker wins. A
                // negative direction mirrors the heights to .15, .3 and .45, so the finger always
                // starts on the side it moves away from.
                Vector2? start = null;
                foreach (var vertical in new[] { .85f, .7f, .55f })
                {
                    foreach (var horizontal in new[] { .08f, .5f, .92f })
                    {
                        var candidate = scrollRect.Position + scrollRect.Size
                            * new Vector2(horizontal, direction > 0 ? vertical : 1 - vertical);
                        if (!blockers.Any(rectangle => rectangle.HasPoint(candidate)))
                        {
                            start = candidate;
                            break;
                        }
                    }
                    if (start.HasValue) break;
                }
                SmokeCheck(start.HasValue, "Android scroll has a swipe origin outside text fields and sliders: " + id);
                var origin = start.Value;

                // Check the Android gesture target at the instant a finger may
                // land, not merely when the sequence was built. Earlier scrolls
                // or their confirming clicks can re-layout this validation UI.
                var scrollInstance = scroll.GetInstanceId();
                var scrollName = scroll.Name.ToString();
                // The finger goes down first, and three frames pass before the gesture is
                // validated against the live layout.
                AndroidSmokeTouch(origin, true, 7, false);
                for (var frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                control = AndroidSmokeControl<Control>(id);
                var currentScrolls = AndroidSmokeScrollChain(control);
                // After the press, the same scroll must still sit at this chain level, and the
                // touch handler must hold finger 7 on that scroll. Otherwise the touch is released
                // and the attempt restarts from a fresh lookup.
                if (level >= currentScrolls.Count || currentScrolls[level].GetInstanceId() != scrollInstance
                    || _touchIndex != 7 || !GodotObject.IsInstanceValid(_touchScroll)
                    || _touchScroll.GetInstanceId() != scrollInstance)
                {
                    AndroidSmokeTouch(origin, false, 7, true);
                    for (var frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    GD.Print($"PIPSQUAD_ANDROID_TOUCH_SCROLL_RETRY: {id}; {scrollName}; page or gesture changed during press");
                    swipedPage = true;
                    break;
                }
                // Target, clip and distance are recomputed from the post-press layout, because
                // focus changes can move the target.
                scroll = currentScrolls[level];
                target = level + 1 < currentScrolls.Count ? currentScrolls[level + 1] : control;
                visible = SmokeArchiveVisibleRect(scroll);
                scrollRect = visible.Grow(-4);
                rect = SmokeArchiveCanvasRect(target);
                point = AndroidSmokeControlPoint(target, ReferenceEquals(target, control) ? targetFraction : new(.5f, .5f));
                signedDistance = SmokeScrollRevealDistance(rect, point, visible);
                // The press is abandoned if the target became revealed, if the required direction
                // flipped, or if the origin left the inset area.
                if (Math.Abs(signedDistance) <= 1 || Math.Sign(signedDistance) != direction
                    || !scrollRect.HasPoint(origin))
                {
                    AndroidSmokeTouch(origin, false, 7, true);
                    for (var frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    GD.Print($"PIPSQUAD_ANDROID_TOUCH_SCROLL_RECHECK: {id}; {scrollName}; focus changed target={rect}; clip={visible}");
                    swipedPage = true;
                    break;
                }
                requestedDistance = Math.Min(Math.Abs(signedDistance), scrollRect.Size.Y * .5f);
                // A positive direction moves the finger up, toward smaller y. For example, origin
                // y 800 with distance 300 ends at y 500, and ScrollVertical is then expected to
                // increase.
                var end = origin - new Vector2(0, direction * requestedDistance);
                // A short 12-pixel first step precedes the long drag, so the motion arrives as two
                // drag events.
                var intermediate = origin - new Vector2(0, direction * 12);
                SmokeCheck(visible.HasPoint(origin) && visible.HasPoint(intermediate) && visible.HasPoint(end),
                    "The complete Android swipe stays inside its current scroll viewport: " + id);
                var fromY = scroll.ScrollVertical;

                AndroidSmokeDrag(origin, intermediate, 7);
                AndroidSmokeDrag(intermediate, end, 7);
                AndroidSmokeTouch(end, false, 7, false);
                // The scroll offset is read right after the release, before any further frames are
                // processed.
                var toY = scroll.ScrollVertical;
                for (var frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                GD.Print($"PIPSQUAD_ANDROID_TOUCH_SCROLL: {id}; {scrollName}={fromY}->{toY}; target={rect}; clip={visible}");
                // The sign test accepts any movement toward the target, however small.
                SmokeCheck((toY - fromY) * direction > 0,
                    $"A real Android swipe moves toward its target: {id}; scroll={scrollName}; {fromY}->{toY}; target={rect}; clip={visible}");
                // Only one swipe is made per attempt. The outer loop re-reads the whole chain,
                // because scrolling an outer container moves every inner one.
                swipedPage = true;
                break;
            }
            // Reached only when every level was within one pixel. The point must then lie inside
            // both the viewport and the control's own visible rect.
            if (!swipedPage)
            {
                var point = AndroidSmokeControlPoint(control, targetFraction);
                SmokeCheck(GetViewport().GetVisibleRect().HasPoint(point)
                    && SmokeArchiveVisibleRect(control).HasPoint(point),
                    $"Android target is touch-reachable after real swipes: {id}; target={SmokeArchiveCanvasRect(control)}; visible={SmokeArchiveVisibleRect(control)}; point={point}");
                return control;
            }
        }
        throw new InvalidOperationException("Android touch scrolling did not reach its target within 48 swipes: " + id);
    }

    async Task AndroidSmokeCapture(string name)
    {
        await AndroidSmokeSettle();
        RenderingServer.ForceDraw(false, 0.0);
        using var image = GetViewport().GetTexture().GetImage();
        var path = ProjectSettings.GlobalizePath("user://android-validation/" + name + ".png");
        SmokeCheck(image.SavePng(path) == Error.Ok, "Android frame capture is saved: " + name);
    }

    /// <summary>
    /// Routes the run through the real disk path: its checkpoint JSON is written with validation
    /// against the default catalog, and then LoadGame reads it back. Battle screens also wait for
    /// the dice tray to stop animating.
    /// </summary>
    async Task AndroidSmokeLoadRun(RunState run)
    {
        var json = run.SaveCheckpointJson();
        CheckpointStorage.Write(ProjectSettings.GlobalizePath(CheckpointPath), json,
            value => ValidateCheckpointJson(value, ContentCatalog.LoadDefault()));
        LoadGame();
        SmokeCheck(_run?.HistoryRunId == run.HistoryRunId && _run.Mode == run.Mode, "The installed game loads the exact checkpoint identity and mode.");
        await AndroidSmokeSettle();
        if (_mode == UiMode.Battle) await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Loaded dice settle on the actual Android viewport.", 12);
    }

    /// <summary>
    /// Builds one run per mode from a seed offset by the mode's numeric value, so each mode gets
    /// its own repeatable seed. It also covers the example text mod and a legacy upgrade-camp save.
    /// Hero signatures taken before loading must match after the load and again after a save and
    /// reload.
    /// </summary>
    async Task SmokeAndroidCoreCheckpoints()
    {
        var catalog = ContentCatalog.LoadDefault();
        foreach (var mode in new[] { RunMode.Apprentice, RunMode.Artificer, RunMode.Battleship, RunMode.RandomGeneration })
        {
            var setup = RunSetup.Create(906_140 + (int)mode, catalog);
            setup.ChooseMode(mode);
            setup.ChooseDifficulty(RunDifficulty.Easy);
            // Artificer fills all five slots with the same class to test duplicate heroes. The
            // other modes take party 0.
            if (mode == RunMode.Artificer)
            {
                for (var slot = 0; slot < 5; slot++) setup.SetPartyHero(slot, "mage");
                setup.ConfirmCustomParty();
            }
            else setup.ChooseParty(0);
            var run = setup.CreateRun(catalog);
            var signatures = run.Heroes.Select(HeroPreviewSignature).ToArray();
            await AndroidSmokeLoadRun(run);
            // RandomGeneration is expected to field EnemyPageSize heroes, and the other modes
            // five. Every hero must also have a dice body.
            SmokeCheck(_heroes.Count == (mode == RunMode.RandomGeneration ? EnemyPageSize : 5)
                && _diceTray.BodyCount == _heroes.Count && _heroes.Select(HeroPreviewSignature).SequenceEqual(signatures),
                "Actual APK checkpoint freezes the party's definitions: " + mode);
            // Five identical classes must still yield five distinct hero ids and five distinct
            // dice.
            if (mode == RunMode.Artificer)
                SmokeCheck(_heroes.All(hero => hero.ClassId == "mage")
                    && _heroes.Select(hero => hero.Id).Distinct().Count() == 5
                    && _heroes.Select(hero => hero.Die).Distinct().Count() == 5,
                    "Repeated classes keep independent hero and die identities.");
            SaveGame(false);
            LoadGame();
            SmokeCheck(_run.Mode == mode && _heroes.Select(HeroPreviewSignature).SequenceEqual(signatures),
                "Saving and reloading preserves all generated and authored definitions: " + mode);
            await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Reloaded mode dice settle.", 12);
            await AndroidSmokeCapture("mode-" + mode.ToString().ToLowerInvariant());
        }
        // Load the generated default example itself, including its authored
        // starter gear, rather than reopening the hidden in-game editor.
        var frozen = TextMod.Parse(TextMod.ExampleJson()).CreateRun();
        var modJson = frozen.TextModJson;
        await AndroidSmokeLoadRun(frozen);
        SmokeCheck(_run.TextModJson == modJson && _run.TextModName == "The Lantern Trail"
            && _run.EquipmentInventory.Count > 0,
            "Frozen text mod definitions and its authored equipment load without opening the hidden editor.");
        SaveGame(false);
        LoadGame();
        SmokeCheck(_run.TextModJson == modJson, "Frozen text mod survives an actual disk save/reload.");

        // Existing versionless saves contain no RewardOffer. Construct that
        // historical format from a current fixture and migrate it in the
        // installed APK.
        await AndroidSmokeLoadRun(AndroidSmokeLegacyCamp());
        // The migrated camp must open in Upgrade mode with five heroes pending.
        SmokeCheck(_run.IsLegacyUpgradeCamp && _run.PendingUpgradeHeroIds.Count == 5
            && _mode == UiMode.Upgrade, "A generated legacy-format camp fixture migrates on the actual Android runtime.");
    }

    /// <summary>
    /// Produces an old-format checkpoint: it sets the node index and the awaiting-upgrade flag, and
    /// zeroes both version fields. It then removes the reward and upgrade-offer fields and lists
    /// every hero as pending upgrade. Parsing the result through LoadCheckpointJson hands the
    /// caller a RunState that came from that older shape.
    /// </summary>
    static RunState AndroidSmokeLegacyCamp()
    {
        var catalog = ContentCatalog.LoadDefault();
        var run = new RunState(444, catalog.CreateStartingParty(), catalog, 20);
        var save = JsonNode.Parse(run.SaveCheckpointJson()).AsObject();
        save["CurrentNodeIndex"] = 4;
        save["AwaitingUpgrade"] = true;
        save["ProgressionVersion"] = 0;
        save["RewardRulesVersion"] = 0;
        save.Remove("RewardOffer");
        save.Remove("GeneratedRewardItems");
        save.Remove("UpgradeOffers");
        save["PendingUpgradeHeroIds"] = JsonSerializer.SerializeToNode(
            run.Heroes.Select(hero => hero.Id).ToArray()
        );
        return RunState.LoadCheckpointJson(save.ToJsonString(), catalog);
    }

    /// <summary>
    /// Switches to each locale in turn and checks three things: the font covers every character
    /// used, the settings button shows the translated label, and the menu scroll has no horizontal
    /// overflow. Screenshots are taken only for en and zh-CN, and English is restored at the end.
    /// </summary>
    async Task SmokeAndroidLocales()
    {
        CloseNativeOverlay();
        ReturnToMenu();
        foreach (var locale in Languages.Locales)
        {
            SetLanguage(locale.Code, true);
            await AndroidSmokeSettle();
            // The character set is the union of all messages, the second element of every template
            // entry and the locale's native name. Control characters are dropped, and the set is
            // deduplicated before the font lookup.
            var missing = LocalizedMessages.Values.Concat(LocalizedTemplates.Select(entry => entry.Item2))
                .Append(locale.NativeName)
                .SelectMany(text => text)
                .Where(character => !char.IsControl(character))
                .Distinct()
                .Where(character => !_font.HasChar(character))
                .ToArray();
            SmokeCheck(missing.Length == 0, "Packaged fonts cover " + locale.Code + ": " + new string(missing));
            SmokeCheck(AndroidSmokeControl<Button>("menu_settings").Text == UiText("Settings"),
                "Android menu renders the active language: " + locale.Code);
            // One pixel of slack is allowed between the horizontal scrollbar's maximum and the
            // container width.
            SmokeCheck(_menuScroll.GetHScrollBar().MaxValue <= _menuScroll.Size.X + 1,
                "Android menu has no horizontal text overflow: " + locale.Code);
            if (locale.Code is "en" or "zh-CN") await AndroidSmokeCapture("menu-" + locale.Code);
        }
        SetLanguage("en", false);
    }

    /// <summary>
    /// Prints one JSON line that combines battle, presentation, dice tray and touch state with the
    /// end-turn button's hit geometry. Values that depend on _battle are null when no battle
    /// exists.
    /// </summary>
    void AndroidSmokeEndTurnDiagnostic(string point, int count, int previousRound, int pressedSignals)
    {
        var button = _battleButtons["EndTurn:0"];
        GD.Print("PIPSQUAD_ANDROID_END_TURN: " + JsonSerializer.Serialize(new
        {
            point,
            count,
            previousRound,
            pressedSignals,
            round = _battle?.State.RoundNumber,
            phase = _battle?.State.Phase.ToString(),
            mode = _mode.ToString(),
            pendingCantrips = _battle?.HasPendingCantrips,
            presentationPending = _enemyTurnPresentationPending,
            presentationRemaining = _enemyTurnPresentationRemaining,
            rolling = _diceTray.IsRolling,
            animating = _diceTray.IsAnimating,
            trayWasAnimating = _trayWasAnimating,
            nativeRefreshQueued = _nativeRefreshQueued,
            disabled = button.Disabled,
            visible = button.IsVisibleInTree(),
            tableEnd = TableEndRect().GetCenter().ToString(),
            canvasEnd = AndroidSmokeCanvasPoint(TableEndRect().GetCenter()).ToString(),
            buttonPoint = AndroidSmokeControlPoint(button, new Vector2(.5f, .5f)).ToString(),
            hitButton = BattleButtonAt(TableEndRect().GetCenter())?.Name.ToString(),
            hovered = GetViewport().GuiGetHoveredControl()?.GetPath().ToString(),
            selectedHero = _selectedHero,
            hasSelectedAbility = HasSelectedAbility,
            touchIndex = _touchIndex,
            tablePressed = _tablePressed,
            tableDragging = _tableDragging,
            battleGuiPressed = _battleGuiPressed,
            platformSuspended = _platformSuspended,
            paused = GetTree().Paused,
            message = _message,
        }));
    }

    /// <summary>
    /// Opens settings with a real tap and drags the music slider with touch events. It checks that
    /// the slider follows the drag, that a cancelled hold does not jump, that the value is
    /// persisted, and that platform Back closes settings.
    /// </summary>
    async Task SmokeAndroidSlider()
    {
        ReturnToMenu();
        await AndroidSmokeTapControl("menu_settings");
        SmokeCheck(_settingsOpen, "A real menu touch opens settings.");
        var slider = AndroidSmokeControl<HSlider>("menu_volume_music");
        RevealNativeControl(slider);
        await AndroidSmokeSettle();
        // The slider is looked up again after revealing it, and its points are computed from the
        // post-settle layout.
        slider = AndroidSmokeControl<HSlider>("menu_volume_music");
        var start = AndroidSmokeControlPoint(slider, new Vector2(.25f, .5f));
        var end = AndroidSmokeControlPoint(slider, new Vector2(.8f, .5f));
        AndroidSmokeTouch(start, true, 7, false);
        var initial = slider.Value;
        // The drag runs from 25% to 80% of the slider's width in five equal segments, with one
        // frame per segment. Each segment starts where the previous one ended.
        for (var step = 1; step <= 5; step++)
        {
            var next = start.Lerp(end, step / 5f);
            AndroidSmokeDrag(step == 1 ? start : start.Lerp(end, (step - 1) / 5f), next, 7);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
        AndroidSmokeTouch(end, false, 7, false);
        // The slider must gain more than 30 and match MusicVolume times 100 within 1, which treats
        // the slider as a 0 to 100 scale for a 0 to 1 volume.
        SmokeCheck(slider.Value > initial + 30 && Math.Abs(MusicVolume * 100f - slider.Value) < 1,
            "A touch-event drag keeps controlling the HSlider instead of becoming a scroll cancellation.");
        var released = slider.Value;
        // Presses where the released value sits on the track, dividing by 100 to turn it into a
        // fraction, so that cancelling can be checked for an unchanged value.
        var holdPoint = AndroidSmokeControlPoint(slider, new Vector2((float)(released / 100), .5f));
        AndroidSmokeTouch(holdPoint, true, 7, false);
        var pressed = slider.Value;
        CancelTouch();
        SmokeCheck(Math.Abs(slider.Value - pressed) < .01 && !_touchIndex.HasValue,
            "Canceling a held slider releases at its current point without jumping to zero.");
        // The settings file is read straight from disk, so the check passes only if the drag
        // actually saved the music volume.
        var settings = new ConfigFile();
        SmokeCheck(settings.Load(LanguageSettingsPath) == Error.Ok
            && Math.Abs(settings.GetValue("audio", "music").AsDouble() - MusicVolume) < .01,
            "Touch slider writes the actual persisted audio preference.");
        await AndroidSmokeCapture("settings-touch-slider");
        RequestPlatformBack("internal");
        await AndroidSmokeSettle();
        SmokeCheck(!_settingsOpen && _mode == UiMode.Menu, "Platform Back closes settings before leaving the menu.");
    }
}
