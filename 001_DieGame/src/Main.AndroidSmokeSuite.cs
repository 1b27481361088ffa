/*
 * Runs the Android validation suites for Main: a touch-driven frame-timing run and a staged
 * functional smoke run. SmokeAndroidPerformance taps through run setup into the first Classic
 * battle. It then times three windows in order (idle, one real Reroll, idle again) while the
 * RenderingServer post-draw hook feeds the probe. Both suites restore the state they changed in a
 * finally block, write report.json atomically under user storage, and print the same report as
 * base64 log chunks between BEGIN and END markers. The helpers at the end push synthetic
 * ScreenTouch and ScreenDrag events through the real viewport, and they wait until animations, the
 * roll interval and motion tokens have gone quiet.
 */
using System.Collections.Generic;
using Die.Core.Achievements;
using Die.Core.Combat;
using Die.Core.Dice;
using Die.Core.Run;
using System.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.IO.Compression;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Steamworks;

namespace Die.Game;

public partial class Main : Node2D
{
    private async Task SmokeAndroidPerformance()
    {
        var active = default(AndroidPerformanceWindow?);
        Action renderFrame = () =>
        {
            if (active?.Active is not true)
            {
                return;
            }
            var count = active.Count;
            if (count >= active.Timestamps.Length)
            {
                active.Active = false;
                active.Overflow = true;
                return;
            }
            active.Timestamps[count] = Stopwatch.GetTimestamp();
            active.Count = count + 1;
        };
        // This check sits ahead of the try block, so nothing it does reaches the catch that
        // records a failure stage or the finally that writes the report.
        SmokeCheck(IsAndroidPlatform && _smokeTesting && !_trailerCapture,
            "Frame timing requires the isolated Android performance APK.");
        // The "N" format gives 32 hex digits with no dashes. Every marker line carries this id, so
        // a log reader can tell apart chunks from different runs.
        var runId = Guid.NewGuid().ToString("N");
        GD.Print("PIPSQUAD_ANDROID_PERFORMANCE_BEGIN:" + runId);
        var started = Stopwatch.GetTimestamp();
        // The directory is created before the try, so the finally can always write the report
        // file.
        var directory = ProjectSettings.GlobalizePath("user://android-performance-validation");
        Directory.CreateDirectory(directory);
        var stages = new List<AndroidSmokeStage>();
        // The windows are measured in array order: index 0 idle, 1 around the reroll, 2 idle. The
        // finally summarizes all three even after a partial failure, and unmeasured windows then
        // report zero frame posts.
        var windows = new[] { new AndroidPerformanceWindow("idle-before", 30), new AndroidPerformanceWindow("reroll", 5), new AndroidPerformanceWindow("idle-after", 30) };
        // Language and the physics-smoke flag are restored in the finally. The engine values are
        // kept only for the probe and the report.
        var oldLanguage = _language;
        var oldPhysics = _dicePhysicsSmoke;
        var windowSize = GetWindow().Size;
        var maxFps = Engine.MaxFps;
        var timeScale = Engine.TimeScale;
        var physicsRate = Engine.PhysicsTicksPerSecond;
        var probe = new PerformanceProbe { owner = this, started = started, windowSize = windowSize, maxFps = maxFps, timeScale = timeScale, physicsRate = physicsRate, stages = stages };
        string? failure = null;
        object? reroll = null;
        // Subscribed before the try and removed in the finally, so the sampler never outlives this
        // run.
        RenderingServer.FramePostDraw += probe.SampleFrame;
        try
        {
            _dicePhysicsSmoke = true;
            CancelPlatformGestures();
            CloseNativeOverlay();
            SetLanguage("en");
            EnsureAudioReady();
            OpenRunSetup(SmokeSeed);
            // The control id uses the enum's integer value, for example "adventure_mode_" followed
            // by RunMode.Classic cast to int.
            await AndroidJourneyTapControl("adventure_mode_" + ((int)RunMode.Classic).ToString());
            // This is Core's position in RunDifficulties.All, which the difficulty control ids
            // follow. If Core were listed third, the tap targets "adventure_difficulty_2"; if Core
            // were absent, the index would be -1.
            var coreIndex = RunDifficulties.All.Select(entry => entry.Difficulty).ToList().IndexOf(RunDifficulty.Core);
            await AndroidJourneyTapControl("adventure_difficulty_" + coreIndex.ToString());
            await AndroidJourneyTapControl("adventure_setup_continue");
            // A party pick is tapped only when the draft actually offers a choice; otherwise setup
            // goes straight to confirm.
            if (PartyDraftHasChoice)
            {
                await AndroidJourneyTapControl("adventure_party_select_0");
            }
            await AndroidJourneyTapControl("adventure_party_confirm");
            await AndroidJourneySettleBattle();
            SmokeCheck(_mode == UiMode.Battle && _run?.Mode == RunMode.Classic && _run.Seed == SmokeSeed &&
                _run.CurrentNode.Number == 1 && _battle != null && !_diceTray!.IsAnimating && CanTableReroll,
                "Actual touch setup reaches the unmodified first Classic battle with a legal Reroll.");
            // Held so later checks can prove, with ReferenceEquals, that no window replaced the
            // battle.
            var battle = _battle;

            // Compared after the window to show that idling changed nothing visible.
            var beforeIdle = VisualBattleSnapshot();
            GD.Print("PIPSQUAD_ANDROID_PERFORMANCE_STEP: warmup-before-measurements");
            // A ten-second warmup comes before any window, so startup work is not counted as idle
            // cost.
            await Task.Delay(TimeSpan.FromSeconds(10));
            await probe.Measure(windows[0]);
            SmokeCheck(ReferenceEquals(_battle, battle) && _mode == UiMode.Battle && beforeIdle == VisualBattleSnapshot(),
                "The first idle window performs no combat actions or test policy evaluation.");

            SmokeCheck(_battleButtons.TryGetValue("Reroll:0", out var button) && button.IsVisibleInTree() && !button.Disabled,
                "The real Reroll button is visible and enabled before the measured touch.");
            // The center of the button, in canvas coordinates, is where the synthetic finger
            // lands.
            var point = AndroidSmokeControlPoint(button, new Vector2(0.5f, 0.5f));
            SmokeCheck(SmokeArchiveVisibleRect(button).HasPoint(point), "The Reroll finger lands inside its visible control.");
            var presses = 0;
            // This is the baseline for the reroll-cost check below.
            var beforeRerolls = battle!.State.RerollsRemaining;
            // Each living hero's die should appear among the reroll events.
            var expected = _heroes.Where(hero => hero.IsAlive).Select(hero => hero.Id).ToHashSet();
            // Counting Pressed signals proves the synthetic touch produced exactly one real button
            // press.
            Action pressed = () => presses++;
            button.Pressed += pressed;
            try
            {
                // The reroll window wraps both the tap and the three-frame settle, so the press
                // and its immediate animation fall inside the measurement.
                await probe.Measure(windows[1], async () =>
                {
                    await new TouchBattleProbe { probe = probe, point = point, battle = battle }.Tap();
                    await AndroidSmokeSettle();
                });
            }
            finally
            {
                // The button may have been freed by UI changes during the reroll, so the handler
                // is detached only while the object still exists.
                if (GodotObject.IsInstanceValid(button))
                {
                    button.Pressed -= pressed;
                }
            }
            var rolled = battle.LastEvents.OfType<DieRolledEvent>().Where(entry => entry.IsReroll).Select(entry => entry.OwnerId).ToHashSet();
            // Rerolls gained during the action offset the spend. For example, with 3 before, 1
            // spent and 1 gained, the check expects 3 remaining.
            var embermark = battle.LastEvents.OfType<RerollsGainedEvent>().Sum(entry => entry.Amount);
            SmokeCheck(presses == 1 && expected.Count > 0 && expected.IsSubsetOf(rolled) &&
                battle.State.RerollsRemaining == beforeRerolls - 1 + embermark && windows[1].SawRolling,
                "One real Reroll press rolls the available dice, spends its recorded cost and runs physical dice animation.");
            // This anonymous summary becomes the report's gameplayAction field.
            reroll = new { presses, expected = expected.Count, rolled = rolled.Count, beforeRerolls, battle.State.RerollsRemaining, embermark, windows[1].SawRolling };
            // The per-frame callback cannot await gameplay settlement, so wait for the
            // already-running Reroll resolution before the second truly idle window.
            await AndroidSmokeWait(probe.DiceSettled, "The actual reroll naturally settles before the second idle window.", 12);
            var afterRoll = VisualBattleSnapshot();
            await probe.Measure(windows[2]);
            SmokeCheck(ReferenceEquals(_battle, battle) && _mode == UiMode.Battle && afterRoll == VisualBattleSnapshot(),
                "The second idle window preserves the post-roll battle without taking an action.");
            GD.Print("PIPSQUAD_ANDROID_PERFORMANCE_STEP: all-measurements-complete");
            // The screenshot is taken after all windows so encoding and file I/O stay out of the
            // timing. The using block disposes the Image.
            using (var image = GetViewport().GetTexture().GetImage())
            {
                SmokeCheck(image.SavePng(Path.Combine(directory, "after-measurements.png")) == Error.Ok,
                    "The unchanged final battle is captured only after measuring.");
            }
        }
        catch (Exception exception)
        {
            // The failure is recorded with its elapsed time, then rethrown. The finally still
            // writes the report, and the success line at the end is skipped.
            failure = exception.ToString();
            stages.Add(new AndroidSmokeStage("failure", false, Stopwatch.GetElapsedTime(started).TotalMilliseconds, failure));
            throw;
        }
        finally
        {
            active = null;
            probe.active = null;
            // This unsubscribe happens before the summaries are computed, so no further samples
            // can change the arrays being read.
            RenderingServer.FramePostDraw -= probe.SampleFrame;
            var summaries = windows.Select(capture =>
            {
                // N timestamps give N-1 frame periods, and Math.Max keeps the count at zero when
                // nothing was captured. For example, stamps at 0, 16 and 33 ms give periods of 16
                // and 17.
                var periods = Enumerable.Range(1, Math.Max(0, capture.Count - 1))
                    .Select(index => Stopwatch.GetElapsedTime(capture.Timestamps[index - 1], capture.Timestamps[index]).TotalMilliseconds)
                    .ToArray();
                // A spike is any period above 1000/60, which is about 16.67 ms, so a 17 ms period
                // counts and a 16 ms one does not.
                return new
                {
                    window = capture.Name,
                    requestedSeconds = capture.RequestedSeconds,
                    startedSeconds = capture.StartedSeconds,
                    endedSeconds = capture.EndedSeconds,
                    elapsedSeconds = capture.Count > 1 ? Stopwatch.GetElapsedTime(capture.Timestamps[0], capture.Timestamps[capture.Count - 1]).TotalSeconds : 0,
                    framePosts = capture.Count,
                    capture.Overflow,
                    capture.PhysicsFrames,
                    capture.SawRolling,
                    frameStatistics = AndroidJourneyFrameStatistics(periods),
                    spikesOver16ms = periods.Count(period =>
                        period > 1000.0 / 60.0),
                };
            }).ToArray();
            var report = new
            {
                mode = "android-performance",
                runId,
                ok = failure == null,
                failure,
                stages,
                seed = SmokeSeed,
                language = _language,
                firstMeasurementStartedSeconds = probe.firstMeasurementStartedSeconds,
                totalElapsedSeconds = Stopwatch.GetElapsedTime(started).TotalSeconds,
                windows = summaries,
                gameplayAction = reroll,
                windowSize = windowSize.ToString(),
                visibleViewport = GetViewport().GetVisibleRect().ToString(),
                screenSize = DisplayServer.ScreenGetSize().ToString(),
                screenDpi = DisplayServer.ScreenGetDpi(),
                maxFps,
                timeScale,
                physicsTicksPerSecond = physicsRate,
                notes =
                    "Godot FramePostDraw wall-clock periods in this emulator. These are not GPU, compositor presentation or physical-device FPS measurements. Normal game UI, prediction, physics and audio remain active; no test AI, fixed FPS, physics snapping, screenshot, explicit redraw, log output or file I/O is added inside the measured windows. Timestamp arrays are allocated before warmup and statistics are computed afterward. The host UID log stream and PID polling retain a small observation overhead; use --sample-interval 120 so initial meminfo and the warmup screenshot precede all windows.",
            };
            var json = Path.Combine(directory, "report.json");
            // Writing to .tmp and then moving with overwrite means a reader never sees a
            // half-written report.json.
            File.WriteAllText(json + ".tmp", JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(json + ".tmp", json, true);
            // The log copy is compact rather than indented, which keeps the base64 and the chunk
            // count small.
            var bytes = JsonSerializer.SerializeToUtf8Bytes(report);
            var encoded = Convert.ToBase64String(bytes);
            // This is a ceiling division by 700. For example, 1500 characters give 3 parts of 700,
            // 700 and 100, and an empty string gives 0 parts.
            var parts = (encoded.Length + 700 - 1) / 700;
            for (var part = 0; part < parts; part++)
            {
                // Each line carries runId, part index and part total, so a receiver can reassemble
                // the chunks in order and know when it has all of them.
                GD.Print($"PIPSQUAD_ANDROID_PERFORMANCE_REPORT:{runId}:{part}:{parts}:" + encoded.Substring(part * 700, Math.Min(700, encoded.Length - part * 700)));
            }
            GD.Print("PIPSQUAD_ANDROID_PERFORMANCE_REPORT_END:" + runId);
            // The failure marker follows the END marker, so the report is complete before the
            // outcome is flagged.
            if (failure != null)
            {
                GD.Print("PIPSQUAD_ANDROID_PERFORMANCE_FAILED:" + runId);
            }
            // Gestures are cancelled and the flag and language are restored whether or not the run
            // succeeded.
            CancelPlatformGestures();
            _dicePhysicsSmoke = oldPhysics;
            SetLanguage(oldLanguage);
        }
        // This line is reached only without an exception, because the catch rethrows.
        GD.Print("PIPSQUAD_ANDROID_PERFORMANCE_OK");
    }

    /// <summary>
    /// Runs the named stages in order, and the first exception stops all later ones. The shared
    /// stages list goes to SmokeRun, so the report holds every stage that ran before a failure.
    /// </summary>
    private async Task SmokeAndroid()
    {
        var stages = new List<AndroidSmokeStage>();
        var runId = Guid.NewGuid().ToString("N");
        GD.Print("PIPSQUAD_ANDROID_SMOKE_BEGIN:" + runId);
        var started = Stopwatch.GetTimestamp();
        var directory = ProjectSettings.GlobalizePath("user://android-validation");
        Directory.CreateDirectory(directory);
        var oldLanguage = _language;
        var oldPhysicsSmoke = _dicePhysicsSmoke;
        var oldProfile = _achievementProfile;
        string? failure = null;
        try
        {
            // Unlike the performance gate, this check is inside the try, so its failure is
            // recorded and reported.
            SmokeCheck(IsAndroidPlatform && _smokeTesting, "Android validation must run in the opt-in Android APK.");
            _dicePhysicsSmoke = true;
            var run = new SmokeRun { stages = stages, owner = this, directory = directory };
            await run.RunStage("runtime-and-bundled-assets", run.CheckPlatform);
            await run.RunStage("four-modes-frozen-generated-mod-and-legacy-checkpoints", SmokeAndroidCoreCheckpoints);
            await run.RunStage("nine-locales-fonts-and-bilingual-menu", SmokeAndroidLocales);
            await run.RunStage("phone-menu-setup-party-layouts", SmokeAndroidExpandedLayouts);
            await run.RunStage("phone-archive-and-touch-help", SmokeAndroidArchive);
            await run.RunStage("touch-buttons-preserve-canvas-targets", SmokeAndroidHitTargets);
            await run.RunStage("classic-real-touch-dice-actions", run.TouchBattleSmall);
            await run.RunStage("raid-ten-dice-real-touch-actions", run.TouchBattlePage);
            await run.RunStage("settings-slider-real-touch-drag", SmokeAndroidSlider);
            await run.RunStage("back-pause-resume-and-atomic-node-recovery", SmokeAndroidLifecycle);
            await run.RunStage("local-achievements-history-and-retry", SmokeAndroidLocalProgress);
            await run.RunStage("promotion-reward-modifier-card-touch", SmokeAndroidCardTouch);
        }
        catch (Exception exception)
        {
            failure = exception.ToString();
            throw;
        }
        finally
        {
            // A lifecycle stage can fail while the platform is suspended, so the game is resumed
            // before cleanup.
            if (_platformSuspended)
            {
                ResumePlatform();
            }
            CancelPlatformGestures();
            // The achievement profile is restored because the local-progress stage can replace it.
            _dicePhysicsSmoke = oldPhysicsSmoke;
            _achievementProfile = oldProfile;
            SetLanguage(oldLanguage);
            // notCovered lists what synthetic touches cannot exercise, so readers do not treat a
            // pass as covering it.
            var report = new
            {
                mode = "android",
                runId,
                ok = failure == null,
                failure,
                stages,
                totalElapsedMilliseconds = Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                runtime = System.Environment.Version.ToString(),
                operatingSystem = OS.GetName(),
                displayServer = DisplayServer.GetName(),
                screenSize = DisplayServer.ScreenGetSize().ToString(),
                windowSize = GetWindow().Size.ToString(),
                visibleViewport = GetViewport().GetVisibleRect().ToString(),
                rendererCanvas = GetGlobalTransformWithCanvas().ToString(),
                screenDpi = DisplayServer.ScreenGetDpi(),
                dotnetAllocatedBytes = GC.GetTotalMemory(false),
                locales = Languages.Locales.Select(locale => locale.Code).ToArray(),
                inputMethod = "Synthetic ScreenTouch and ScreenDrag dispatched through the installed APK's actual viewport and touch bridge.",
                notCovered = new[] { "Physical finger/IME/system Back gestures", "Home/lock/browser/process-death and upgrade installation", "Complete player-driven adventure", "Thermal and sustained frame-time measurements" },
            };
            // The same temp-then-move write is used as in the performance run, so a reader never
            // sees a partial file.
            var temporaryPath = Path.Combine(directory, "report.json.tmp");
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporaryPath, Path.Combine(directory, "report.json"), true);

            var bytes = JsonSerializer.SerializeToUtf8Bytes(report);
            var encoded = Convert.ToBase64String(bytes);
            // The same 700-character ceiling chunking is used as the performance report, with a
            // different marker prefix.
            var chunks = (encoded.Length + 700 - 1) / 700;
            for (var index = 0; index < chunks; index++)
            {
                var start = index * 700;
                GD.Print($"PIPSQUAD_ANDROID_SMOKE_REPORT:{runId}:{index}:{chunks}:" + encoded.Substring(start, Math.Min(700, encoded.Length - start)));
            }
            GD.Print("PIPSQUAD_ANDROID_SMOKE_REPORT_END:" + runId);
            if (failure != null)
            {
                GD.Print("PIPSQUAD_ANDROID_SMOKE_FAILED:" + runId);
            }
        }
        GD.Print("PIPSQUAD_ANDROID_SMOKE_OK");
    }

    /// <summary>
    /// Requests a native refresh and a redraw, then waits three process frames.
    /// </summary>
    private async Task AndroidSmokeSettle()
    {
        RequestNativeRefresh();
        QueueRedraw();
        for (var frame = 0; frame < 3; frame++)
        {
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    /// <summary>
    /// Waits for an actual visible control or a mathematically specified app barrier.
    /// </summary>
    private async Task AndroidSmokeWait(Func<bool> ready, string message, double seconds = 12)
    {
        // When outside the Play phase, this waits until the roll interval at the current budget
        // matches its value at zero budget. The match is within a relative tolerance of 0.0001 ×
        // max(1, |current|): 0.005 when current is 50, and 0.0001 when current is 0.3. During Play
        // both sides evaluate the same budget.
        bool intervalReady()
        {
            var previous = RollInterval.Evaluate(CurrentRunPhase == RunPhase.Play ? RollBudget : 0);
            var current = RollInterval.Evaluate(RollBudget);
            return Mathf.Abs(current - previous) < 0.0001f * Mathf.Max(1, Mathf.Abs(current));
        }
        // Every condition must hold together, with the caller's check first. Pending loot blocks
        // readiness only outside battle mode.
        await AndroidJourneyWait(() => ready() && !_diceTray!.IsAnimating && !ArchitectureAnimating && intervalReady() &&
            _rollIndicatorToken == 0 && _rollIndicatorStatusToken == 0 && _raidOverlayMotionToken == 0 &&
            (_mode == UiMode.Battle || _run?.State.PendingLoot == null), message, seconds);
    }

    /// <summary>
    /// Maps a point from Main's local space into canvas coordinates through its global canvas
    /// transform.
    /// </summary>
    private Vector2 AndroidSmokeCanvasPoint(Vector2 point) => GetGlobalTransformWithCanvas() * point;

    /// <summary>
    /// The fraction picks a point relative to the control's size. For example, (0.5, 0.5) on a
    /// 200×80 control is local (100, 40), then transformed to canvas space.
    /// </summary>
    private static Vector2 AndroidSmokeControlPoint(Control control, Vector2 fraction) =>
        control.GetGlobalTransformWithCanvas() * (control.Size * fraction);

    /// <summary>Dispatches through the installed APK's actual Godot viewport/input pipeline.</summary>
    private void AndroidSmokeTouch(Vector2 point, bool pressed, int index = 7, bool canceled = false) =>
        GetViewport().PushInput(new InputEventScreenTouch { Position = point, Pressed = pressed, Index = index, Canceled = canceled }, true);

    /// <summary>
    /// Relative is the full from-to delta in one event, so a single call represents the whole drag
    /// step.
    /// </summary>
    private void AndroidSmokeDrag(Vector2 from, Vector2 to, int index = 7) =>
        GetViewport().PushInput(new InputEventScreenDrag { Position = to, Relative = to - from, Index = index }, true);

    /// <summary>Taps a canvas point, first waiting for any native battle button there to become ready.</summary>
    private async Task AndroidSmokeTapCanvas(Vector2 point)
    {
        // If a native battle button covers the point, the tap waits until that button is visible
        // and enabled, so the touch is not lost on a disabled button.
        var native = BattleButtonAt(point); if (native != null) await AndroidSmokeWait(() => native.IsVisibleInTree() && !native.Disabled, "The native battle touch target becomes ready: " + native.Name);
        // The point is converted only after the wait, so the conversion uses the transform current
        // at the moment of the tap.
        var screen = AndroidSmokeCanvasPoint(point);
        AndroidSmokeTouch(screen, true);
        AndroidSmokeTouch(screen, false);
        await AndroidSmokeSettle();
    }

    /// <summary>
    /// SingleOrDefault also throws if two visible controls share the name. A missing control
    /// becomes an InvalidOperationException naming the id.
    /// </summary>
    private T AndroidSmokeControl<T>(string id) where T : Control =>
        NativeSmokeDescendants(this).OfType<T>().SingleOrDefault(control => control.Name == id && control.IsVisibleInTree()) ??
        throw new InvalidOperationException("Missing visible Android control: " + id);

    private async Task AndroidSmokeTapControl(string id)
    {
        // Settling first lets pending layout and redraws finish before the control is looked up.
        await AndroidSmokeSettle();
        await AndroidSmokeWait(() => NativeSmokeDescendants(this).OfType<Control>().Any(candidate =>
            candidate.Name == id && candidate.IsVisibleInTree() && candidate is not BaseButton { Disabled: true }), "Android touch control is enabled: " + id);
        Control control;
        try { control = await AndroidSmokeRevealByTouch(id); }
        catch
        {
            // A screenshot is saved to a fixed path, overwritten by each failure, and the bare
            // throw preserves the original exception.
            using var image = GetViewport().GetTexture().GetImage();
            image.SavePng(ProjectSettings.GlobalizePath("user://android-validation/touch-target-failure.png"));
            throw;
        }
        var point = AndroidSmokeControlPoint(control, new Vector2(0.5f, 0.5f));
        // The point must lie both inside the viewport and inside every enclosing scroll clip, or
        // the touch could hit something else.
        SmokeCheck(GetViewport().GetVisibleRect().HasPoint(point), "Android touch target is inside the viewport: " + id);
        SmokeCheck(SmokeArchiveVisibleRect(control).HasPoint(point), "Android touch target is inside every scroll viewport: " + id);
        // A press and a release at the same point make one tap, followed by a settle so the
        // resulting UI change is visible to the caller.
        AndroidSmokeTouch(point, true);
        AndroidSmokeTouch(point, false);
        await AndroidSmokeSettle();
    }
}
