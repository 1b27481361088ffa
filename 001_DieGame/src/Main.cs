/*
 * Drives a full Classic adventure on an Android device through injected screen touches and drags,
 * then writes a measured report. SmokeAndroidJourney sets the locale, taps through setup and party
 * selection, and loops over screens, passing battles, rewards, upgrades, events and preparation to
 * helpers that tap through AndroidJourneyTapPoint or drag through AndroidJourneyDragCanvas. A
 * post-draw hook records frame intervals and throttled memory samples into locals shared by
 * closures. _androidJourneyTrace is set only for the journey; it appends JSON lines, while the
 * gesture helpers count gestures. On success or failure the finally block writes report.json,
 * echoes it to the log in chunks, and restores language and physics settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;

namespace Die.Game;

public partial class Main
{
    /// <summary>
    /// Requires the isolated Android smoke build with smoke testing on and trailer capture off, and
    /// a language of exactly en or zh-CN, which also picks the suite name. Any exception during the
    /// journey is recorded, a failure screenshot is attempted, and the exception is rethrown after
    /// the report is written.
    /// </summary>
    async Task SmokeAndroidJourney(string language = "en")
    {
        SmokeCheck(
            IsAndroidPlatform && _smokeTesting && !_trailerCapture,
            "The complete journey requires the isolated Android smoke APK.");
        SmokeCheck(
            language is "en" or "zh-CN",
            "The journey uses a controlled English or Chinese locale.");
        string suite = language == "zh-CN"
            ? "android-journey-zh"
            : "android-journey";
        // A fresh dashless GUID tags every log marker and report chunk, so a log reader can tell
        // repeated or interleaved runs apart.
        string runId = Guid.NewGuid().ToString("N");
        GD.Print("PIPSQUAD_ANDROID_JOURNEY_BEGIN:" + runId);
        string directory = ProjectSettings.GlobalizePath(
            "user://android-journey-validation");
        System.IO.Directory.CreateDirectory(directory);
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        // The prior language and physics flag are saved so the finally block can restore them
        // whatever the outcome.
        string oldLanguage = _language;
        bool oldPhysicsSmoke = _dicePhysicsSmoke;
        var windowSize = GetWindow().Size;
        var frames = new List<double>();
        var processFrames = new List<double>();
        var memorySamples = new List<object>();
        var initializationMemory = new List<object>();
        var nodes = new List<object>();
        var visited = new HashSet<int>();
        var stages = new Dictionary<string, int>();
        // Baseline collection counts for generations 0 through GC.MaxGeneration. Later stages
        // subtract them to report only the collections that occurred during the journey.
        int[] collections = Enumerable
            .Range(0, GC.MaxGeneration + 1)
            .Select(GC.CollectionCount)
            .ToArray();
        long startMemory = GC.GetTotalMemory(false);
        long peakMemory = startMemory;
        // previousFrame starts at the journey start, so the first measured interval includes setup
        // time. FrameDrawn discards that interval for this reason.
        long previousFrame = started;
        // A value of -1 lets the first Sample call pass the 0.25-second throttle, because elapsed
        // seconds minus -1 is at least 1.
        double sampledAt = -1.0;
        bool passed = false;
        bool firstFrameSampled = false;
        string? failure = null;
        // These are fields incremented by the tap, drag and scroll helpers, so they are reset for
        // each journey.
        _androidJourneyGestures = 0;
        _androidJourneyScrollGestures = 0;
        // Each trace event becomes one JSON line in actions.jsonl. AutoFlush pushes every line to
        // the file as it is written, so an aborted journey still leaves the events logged so far.
        using var trace = new System.IO.StreamWriter(
            System.IO.Path.Combine(directory, "actions.jsonl"))
        { AutoFlush = true };
        // Any event other than frame or smoke also saves smoke evidence, and every event updates
        // CurrentSmokeStep. The @ prefix lets the serialized property be named event, which is a
        // C# keyword.
        _androidJourneyTrace = (event_, value) =>
        {
            CurrentSmokeStep = event_;
            if (event_ != "frame"
                && event_ != "smoke")
                SaveSmokeEvidence();
            trace.WriteLine(System.Text.Json.JsonSerializer.Serialize(
                new
                {
                    t = System.Diagnostics.Stopwatch.GetElapsedTime(started)
                        .TotalSeconds,
                    @event = event_,
                    value
                }));
        };
        // Records a memory sample at most every 0.25 seconds unless before is zero or more. For
        // example, with calls at 1.00 s and 1.10 s, the second returns early because 0.10 < .25
        // and before is -1.
        void Sample(long before = -1)
        {
            double seconds = System.Diagnostics.Stopwatch.GetElapsedTime(started)
                .TotalSeconds;
            if (seconds - sampledAt < .25 && before < 0)
                return;
            sampledAt = seconds;
            long memory = GC.GetTotalMemory(false);
            peakMemory = Math.Max(peakMemory, memory);
            int[] generations = Enumerable
                .Range(0, GC.MaxGeneration + 1)
                .Select(GC.CollectionCount)
                .ToArray();
            // node is 0 before a run exists. The collections here are cumulative process counts,
            // unlike the per-stage deltas in CheckInitialization.
            memorySamples.Add(new
            {
                t = seconds,
                live = memory,
                peak = peakMemory,
                collections = generations,
                node = _run?.CurrentNode.Number ?? 0,
                mode = _mode.ToString()
            });
        }

        // Runs after each rendered frame. The first interval is dropped because it spans from the
        // journey start rather than from a previous frame. For example, frames at +16.7 ms and
        // +33.4 ms after the first yield the intervals [16.7, 16.7].
        void FrameDrawn()
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            double interval = System.Diagnostics.Stopwatch
                .GetElapsedTime(previousFrame, now).TotalMilliseconds;
            previousFrame = now;
            if (firstFrameSampled)
                frames.Add(interval);
            else
                firstFrameSampled = true;
            Sample();
        }

        // Snapshots live memory and per-generation collections since the journey baseline at a
        // named stage; peak equals live because there is no history yet. The one-gibibyte,
        // 100000-young and 10000-oldest-generation thresholds flag runaway allocation during
        // language setup.
        void CheckInitialization(string stage)
        {
            long live = GC.GetTotalMemory(false);
            int[] generations = Enumerable
                .Range(0, GC.MaxGeneration + 1)
                .Select(value => GC.CollectionCount(value) - collections[value])
                .ToArray();
            initializationMemory.Add(new
            {
                stage,
                live,
                peak = live,
                collections = generations
            });
            SmokeCheck(live < 1024L * 1024L * 1024L,
                "Diagnostic initialization memory exceeds one gibibyte at " + stage + " (" + live + " bytes).");
            SmokeCheck(generations[0] < 100000,
                "Diagnostic initialization is allocating without recovery at " + stage + " (" + generations[0] + " young collections).");
            SmokeCheck(generations[GC.MaxGeneration] < 10000,
                "Diagnostic initialization is repeatedly collecting the oldest generation at " + stage + " (" + generations[GC.MaxGeneration] + ").");
        }

        // Subscribed just before the try, so the unsubscribe in finally always has a matching
        // subscription.
        RenderingServer.FramePostDraw += FrameDrawn;
        try
        {
            _dicePhysicsSmoke = true;
            CancelPlatformGestures();
            CloseNativeOverlay();
            CheckInitialization("before-language");
            SetLanguage(language, false);
            CheckInitialization("after-language");
            _androidJourneyTrace("setup", null);
            // Only the deterministic seed is injected here. Mode, difficulty and party are then
            // chosen by touching the real controls.
            OpenRunSetup(SmokeSeed);
            await AndroidJourneyFrames(3);
            await AndroidJourneyTapControl(
                "adventure_mode_" + ((int)RunMode.Classic).ToString());
            // Difficulty buttons are named by their index in RunDifficulties.All, so the position
            // of Normal is looked up rather than assumed. IndexOf gives -1 if Normal is absent,
            // and no button has that name.
            int normalDifficulty = RunDifficulties.All
                .Select(entry => entry.Difficulty)
                .ToList()
                .IndexOf(RunDifficulty.Normal);
            await AndroidJourneyTapControl(
                "adventure_difficulty_" + normalDifficulty.ToString());
            _androidJourneyTrace("configured setup", null);
            await AndroidJourneyCapture(directory, "00-setup");
            await AndroidJourneyTapControl("adventure_setup_continue");
            SmokeCheck(
                _mode == UiMode.PartyDraft,
                "The real setup confirmation opens the Classic party screen.");
            // The first party is tapped only when the draft offers a choice. Otherwise
            // confirmation proceeds with the party as drafted.
            if (PartyDraftHasChoice)
                await AndroidJourneyTapControl("adventure_party_select_0");
            _androidJourneyTrace("party", null);
            await AndroidJourneyCapture(directory, "00-party");
            await AndroidJourneyTapControl("adventure_party_confirm");
            // Confirms that touch input produced exactly the intended run: Classic mode, the smoke
            // seed, twenty nodes, Normal difficulty and event rules version 1.
            SmokeCheck(
                _run != null
                    && _run.Mode == RunMode.Classic
                    && _run.Seed == SmokeSeed
                    && _run.Nodes.Count == 20
                    && _run.Modifiers.Difficulty == RunDifficulty.Normal
                    && _run.EventRulesVersion == 1,
                "Touch setup creates a current-rules Normal Classic adventure with twenty nodes.");
            _androidJourneyTrace(
                "run_started",
                new
                {
                    seed = SmokeSeed,
                    heroes = _heroes.Select(hero => hero.ClassId).ToArray()
                });
            // Each pass handles the current screen once and then waits two frames. The 200-pass
            // cap ends the loop if Complete is never reached, and the elapsed-time check caps the
            // journey at 45 minutes.
            for (int stage = 0; stage < 200 && _mode != UiMode.Complete; stage++)
            {
                SmokeCheck(
                    System.Diagnostics.Stopwatch.GetElapsedTime(started)
                        .TotalMinutes < 45,
                    "The touch journey exceeded its 45-minute diagnostic limit.");
                // The window size captured at the start must not change, so the recorded timings
                // reflect the device's real resolution.
                SmokeCheck(
                    GetWindow().Size == windowSize,
                    "Journey validation must retain the actual device window size.");
                string screen = _mode.ToString();
                _androidJourneyTrace(screen + " entry", null);
                // Counts entries per screen name; for example, two Reward visits give
                // stages["Reward"] = 2. The final check needs Reward, Upgrade, Equipment and
                // RunEvent each above zero.
                stages[screen] = stages.GetValueOrDefault(screen) + 1;
                _androidJourneyTrace("screen", screen);
                switch (_mode)
                {
                    case UiMode.Battle:
                        // visited.Add returns false for a node number already seen, so entering a
                        // battle at the same node again fails this check instead of looping.
                        int node = _run!.CurrentNode.Number;
                        SmokeCheck(
                            visited.Add(node),
                            "A completed encounter must not silently restart during the journey.");
                        // The screenshot waits until dice and enemy presentation settle, so it
                        // captures a stable table.
                        await AndroidJourneySettleBattle();
                        string screenshot = $"node-{node:00}";
                        await AndroidJourneyCapture(directory, screenshot);
                        // The engine is held locally so the round count is read from this battle
                        // even after _battle changes. The frame and gesture counts at battle start
                        // let per-battle deltas be taken.
                        var battle = _battle;
                        var enemies = _enemies
                            .Select(enemy => enemy.Name).ToArray();
                        int firstFrame = frames.Count;
                        int firstGesture = _androidJourneyGestures;
                        long battleStart =
                            System.Diagnostics.Stopwatch.GetTimestamp();
                        GD.Print(
                            $"PIPSQUAD_ANDROID_JOURNEY_NODE: {node}/20 start {string.Join(", ", enemies)}");
                        await AndroidJourneyBattle(battle);
                        // frames.Skip(firstFrame) limits the statistics to frames drawn during
                        // this battle. outcome records the screen the battle left the UI on.
                        nodes.Add(new
                        {
                            node,
                            enemies,
                            rounds = battle.State.RoundNumber,
                            seconds = System.Diagnostics.Stopwatch.GetElapsedTime(
                                battleStart).TotalMilliseconds,
                            gestures = _androidJourneyGestures - firstGesture,
                            frames = AndroidJourneyFrameStatistics(
                                frames.Skip(firstFrame)),
                            memory = GC.GetTotalMemory(false),
                            screenshot = screenshot + ".png",
                            outcome = _mode.ToString()
                        });
                        GD.Print(
                            $"PIPSQUAD_ANDROID_JOURNEY_NODE: {node}/20 end {_mode}, rounds={battle.State.RoundNumber}");
                        break;
                    case UiMode.Reward:
                        await AndroidJourneyReward();
                        break;
                    case UiMode.Upgrade:
                        await AndroidJourneyUpgrade();
                        break;
                    case UiMode.RunEvent:
                        await AndroidJourneyCapture(directory,
                            $"event-{_run!.CurrentNode.Number:00}");
                        // Optional events are declined through their own skip control, matching
                        // the event policy stated in the report.
                        await AndroidJourneyTapControl("p_event_skip");
                        SmokeCheck(_mode != UiMode.RunEvent,
                            "Touch Decline resolves the current optional event.");
                        break;
                    case UiMode.Equipment:
                        await AndroidJourneyTapControl(
                            "adventure_equipment_continue");
                        SmokeCheck(_mode != UiMode.Equipment,
                            "Touch Continue leaves preparation for the next encounter.");
                        break;
                    // A defeat ends the journey as a failure. The exception reaches the catch
                    // block, which records it.
                    case UiMode.Defeat:
                        throw new InvalidOperationException(
                            $"The unmodified touch-driven party lost at node {_run!.CurrentNode.Number}; this is not a completed journey.");
                    default:
                        throw new InvalidOperationException(
                            "Unexpected full-journey screen: " + _mode);
                }
                await AndroidJourneyFrames(2);
                _androidJourneyTrace(screen + " exit", null);
            }
            // Completion needs the Complete screen, a completed run, and visited equal to exactly
            // nodes 1 through 20. A missing node number or any number outside that range fails the
            // check.
            SmokeCheck(
                _mode == UiMode.Complete
                    && _run!.IsComplete
                    && visited.SetEquals(Enumerable.Range(1, 20)),
                "All twenty original encounters must reach completion through real touch input.");
            SmokeCheck(
                stages.GetValueOrDefault("Reward") > 0
                    && stages.GetValueOrDefault("Upgrade") > 0
                    && stages.GetValueOrDefault("Equipment") > 0
                    && stages.GetValueOrDefault("RunEvent") > 0,
                "The full journey must exercise rewards, promotions, preparation and current optional events.");
            _androidJourneyTrace("complete", null);
            await AndroidJourneyCapture(directory, "21-complete");
            _androidJourneyTrace("completion capture", null);
            // passed is set only after the completion screenshot, so a failed capture leaves it
            // false in the report.
            passed = true;
            _androidJourneyTrace(
                "complete",
                new
                {
                    nodes = visited.Count,
                    gestures = _androidJourneyGestures
                });
        }
        catch (Exception exception)
        {
            // The full exception text goes to both the trace and the report. The failure
            // screenshot is best effort: its own error is only logged as a warning, so the
            // original exception is what gets rethrown.
            failure = exception.ToString();
            _androidJourneyTrace("failed", failure);
            try
            {
                await AndroidJourneyCapture(directory, "failure");
            }
            catch (Exception failureCapture)
            {
                GD.PushWarning(
                    "Journey failure screenshot: " + failureCapture.Message);
            }
            throw;
        }
        finally
        {
            // Unsubscribing first stops frame sampling while the report is built and serialized.
            RenderingServer.FramePostDraw -= FrameDrawn;
            double elapsed = System.Diagnostics.Stopwatch.GetElapsedTime(started)
                .TotalSeconds;
            // averageFps divides the recorded intervals by the total seconds; for example, 54000
            // intervals over 1800 s gives 30. memory.collections holds per-generation deltas from
            // the journey baseline.
            var report = new
            {
                suite,
                language,
                runLanguage = _language,
                runId,
                passed,
                failure,
                seed = SmokeSeed,
                difficulty = RunDifficulty.Normal.ToString(),
                mode = RunMode.Classic.ToString(),
                eventRulesVersion = 1,
                eventChoice = "TrailerChooseAction / SmokeForecastScore / SmokeBuildGain; optional events declined through their actual UI.",
                primaryInput = "ScreenTouch and ScreenDrag through the real viewport. Native controls are reached by the short Android suite's shared touch-swipe helper, with viewport and ancestor-scroll clipping checks before every tap.",
                acquisition = "OpenRunSetup injects only the deterministic seed; mode, difficulty and party confirmation use actual touch controls.",
                finalMode = _mode.ToString(),
                visitedNodes = visited.OrderBy(value => value).ToArray(),
                perBattle = nodes,
                screenVisits = stages,
                gestures = _androidJourneyGestures,
                scrollGestures = _androidJourneyScrollGestures,
                seconds = elapsed,
                averageFps = elapsed > 0 ? frames.Count / elapsed : 0.0,
                frames = AndroidJourneyFrameStatistics(frames),
                process = AndroidJourneyFrameStatistics(processFrames),
                initialization = initializationMemory,
                memory = new
                {
                    start = startMemory,
                    final = GC.GetTotalMemory(false),
                    peak = peakMemory,
                    collections = collections
                        .Select((before, generation) =>
                            GC.CollectionCount(generation) - before).ToArray(),
                    samples = memorySamples
                },
                window = windowSize.ToString(),
                viewport = GetViewport().GetVisibleRect().ToString(),
                caveat = "Observed frame timings include synchronous AI forecast evaluation, screenshots and action logging; they are not an isolated renderer benchmark. No fixed FPS or accelerated physics is enabled by this driver."
            };
            // The report is written to a .tmp file and then moved over report.json with overwrite,
            // so the final file is replaced in one move rather than rewritten in place.
            string reportPath = System.IO.Path.Combine(directory, "report.json");
            string temporaryReportPath = reportPath + ".tmp";
            System.IO.File.WriteAllText(
                temporaryReportPath,
                System.Text.Json.JsonSerializer.Serialize(
                    report,
                    new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = true
                    }));
            System.IO.File.Move(temporaryReportPath, reportPath, true);
            // The compact JSON is Base64-encoded and printed in 700-character chunks tagged with
            // the run id, chunk index and total. This lets the report be reassembled from the
            // device log.
            string encoded = Convert.ToBase64String(
                System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(report));
            // Ceiling division: 1401 characters give (1401 + 699) / 700 = 3 chunks of 700, 700 and
            // 1. An empty string gives 0 chunks.
            int reportChunks = (encoded.Length + 699) / 700;
            for (int chunk = 0; chunk < reportChunks; chunk++)
            {
                int start = chunk * 700;
                GD.Print(
                    $"PIPSQUAD_ANDROID_JOURNEY_REPORT:{runId}:{chunk}:{reportChunks}:"
                    + encoded.Substring(start, Math.Min(700, encoded.Length - start)));
            }
            GD.Print(
                "PIPSQUAD_ANDROID_JOURNEY_REPORT_END:" + runId);
            if (failure != null)
                GD.Print("PIPSQUAD_ANDROID_JOURNEY_FAILED:" + runId);
            // Clearing the delegate makes the helpers' ?.Invoke calls do nothing outside a
            // journey. The trace writer is disposed when the method's scope ends.
            _androidJourneyTrace = null;
            CancelPlatformGestures();
            _dicePhysicsSmoke = oldPhysicsSmoke;
            SetLanguage(oldLanguage, false);
        }
        // Reached only when no exception escaped, because a failure is rethrown before this point.
        GD.Print("PIPSQUAD_ANDROID_JOURNEY_OK");
    }

    /// <summary>
    /// Summarizes intervals in milliseconds using nearest-rank percentiles over a sorted copy.
    /// </summary>
    static object AndroidJourneyFrameStatistics(
        IEnumerable<double> samples)
    {
        double[] sorted = samples.Order().ToArray();
        double Percentile(double fraction)
        {
            if (sorted.Length == 0)
                return 0;
            // Nearest rank: the index is ceil(n × fraction) − 1, clamped to the array. For 20
            // samples, median is index ceil(10) − 1 = 9, p95 is ceil(19) − 1 = 18, and p99 is
            // ceil(19.8) − 1 = 19.
            int index = Math.Clamp(
                (int)Math.Ceiling(sorted.Length * fraction) - 1,
                0,
                sorted.Length - 1);
            return sorted[index];
        }
        // An empty input yields zeros throughout, including the maximum via LastOrDefault. over30
        // and over50 count intervals longer than 33.333 ms and 50 ms, meaning frames slower than
        // 30 and 20 per second.
        return new
        {
            count = sorted.Length,
            average = sorted.Length == 0 ? 0 : sorted.Average(),
            median = Percentile(.5),
            p95 = Percentile(.95),
            p99 = Percentile(.99),
            maximum = sorted.LastOrDefault(),
            over30 = sorted.Count(value => value > 33.333),
            over50 = sorted.Count(value => value > 50)
        };
    }

    /// <summary>
    /// Requests a redraw, then waits count process frames so that changes triggered by input take
    /// effect before the next check.
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneyFrames(int count)
    {
        QueueRedraw();
        for (int frame = 0; frame < count; frame++)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>
    /// A tap is a press, one frame, a release at the same point, then three frames. The point must
    /// be in viewport coordinates and visible, and each tap adds one gesture to the counter.
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneyTapPoint(
        Vector2 point,
        string label)
    {
        SmokeCheck(
            GetViewport().GetVisibleRect().HasPoint(point),
            "Journey touch point is visible: " + label);
        _androidJourneyTrace?.Invoke("tap", new { label, x = point.X, y = point.Y });
        _androidJourneyGestures++;
        AndroidSmokeTouch(point, true, 7, false);
        await AndroidJourneyFrames(1);
        AndroidSmokeTouch(point, false, 7, false);
        await AndroidJourneyFrames(3);
    }

    /// <summary>
    /// Converts a point from this node's canvas space into viewport space before tapping it.
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneyTapCanvas(
        Vector2 point,
        string label)
    {
        await AndroidJourneyTapPoint(
            GetGlobalTransformWithCanvas() * point,
            label);
    }

    /// <summary>
    /// Refreshes native controls and waits until a visible, enabled button with exactly this name
    /// exists. It then scrolls the button into view by touch and taps its center, but only after
    /// confirming that point is not clipped by any scroll viewport.
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneyTapControl(string id)
    {
        RequestNativeRefresh();
        await AndroidJourneyFrames(3);
        await AndroidSmokeWait(
            () => NativeSmokeDescendants(this).OfType<Button>()
                .Any(candidate => candidate.Name == id
                    && candidate.IsVisibleInTree()
                    && !candidate.Disabled),
            "Journey button becomes enabled: " + id,
            12);
        var button = (Button)await AndroidJourneyRevealByTouch(id);
        SmokeCheck(!button.Disabled, "Journey button is enabled: " + id);
        Vector2 press = AndroidSmokeControlPoint(button, new Vector2(.5f,.5f));
        SmokeCheck(
            SmokeArchiveVisibleRect(button).HasPoint(press),
            "Journey button is inside every scroll viewport: " + id);
        await AndroidJourneyTapPoint(press, id);
    }

    /// <summary>
    /// Wraps the shared reveal helper with journey scroll tracing.
    /// </summary>
    async System.Threading.Tasks.Task<Control> AndroidJourneyRevealByTouch(string id)
    {
        SceneTree tree = GetTree();
        bool active = false;
        bool dragged = false;
        ScrollContainer? scroll = null;
        int before = 0;
        void Finish()
        {
            if (!active || scroll == null || !GodotObject.IsInstanceValid(scroll))
                return;
            active = false;
            while (true)
            {
                var candidates = AndroidSmokeScrollVisit.Column(
                    NativeSmokeDescendants(scroll));
                var target = candidates
                    .Where(candidate => candidate.Item1.Name == id)
                    .OrderBy(candidate => candidate.Item2)
                    .FirstOrDefault().Item1 ?? candidates
                    .Where(candidate => candidate.Item1.Name.ToString()
                        .EndsWith("_" + id, StringComparison.Ordinal))
                    .OrderBy(candidate => candidate.Item2)
                    .FirstOrDefault().Item1;
                Vector2 point = target == null
                    ? default
                    : AndroidSmokeControlPoint(
                        target, new Vector2(.5f,.5f));
                if (!GodotObject.IsInstanceValid(scroll)
                    || !AndroidSmokeCanReachScrollContent(scroll))
                    break;
                float delta = scroll.ScrollVertical - before;
                if (Mathf.Abs(delta) > .5f)
                    AndroidSmokeDrag(
                        new Vector2(
                            scroll.GetGlobalRect().GetCenter().X,
                            scroll.GetGlobalRect().Position.Y
                                + scroll.GetGlobalRect().Size.Y * .72f),
                        new Vector2(
                            scroll.GetGlobalRect().GetCenter().X,
                            scroll.GetGlobalRect().Position.Y
                                + scroll.GetGlobalRect().Size.Y * .28f),
                        9,
                        true);
                if (target != null && SmokeArchiveVisibleRect(target)
                        .HasPoint(point))
                {
                    GD.Print(
                        "PIPSQUAD_ANDROID_JOURNEY_SCROLL:"
                        + scroll.GetPath()
                        + ":" + scroll.ScrollVertical.ToString(
                            System.Globalization.CultureInfo.InvariantCulture)
                        + ":" + id + ":" + point.ToString());
                }
                _androidJourneyTrace?.Invoke("scroll", new {
                    target = id,
                    container = scroll.GetPath(),
                    horizontal = false,
                    vertical = scroll.ScrollVertical
                });
                _androidJourneyScrollGestures++;
                _androidJourneyGestures += dragged ? 1 : 0;
                return;
            }
        }

        // Finish is hooked to every process frame while the helper runs, and is called once more
        // in finally before unhooking, so no handler outlives the reveal.
        tree.ProcessFrame += Finish;
        try
        {
            return await AndroidSmokeRevealByTouch(id);
        }
        finally
        {
            Finish();
            tree.ProcessFrame -= Finish;
            // A scroll_interrupted trace is written only if the active flag is still set after the
            // helper returns or throws.
            if (active)
                _androidJourneyTrace?.Invoke("scroll_interrupted", new {
                    target = id,
                    dragged
                });
        }
    }

    /// <summary>
    /// Looks up the button in _battleButtons by id, taps its center, and requires exactly one
    /// Pressed signal. This catches both missed and doubled touches.
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneyBattleButton(string id)
    {
        await AndroidJourneyFrames(2);
        SmokeCheck(
            _battleButtons.TryGetValue(id, out var button)
                && button.IsVisibleInTree() && !button.Disabled,
            "Journey battle button is available: " + id + "; " + _message);
        int presses = 0;
        void Count() => presses++;
        button.Pressed += Count;
        try
        {
            await AndroidJourneyTapPoint(
                button.GetGlobalTransformWithCanvas()
                    * (button.Size * .5f),
                id);
        }
        finally
        {
            // The counting handler is removed only if the button still exists, since the press may
            // have freed or rebuilt it.
            if (GodotObject.IsInstanceValid(button))
                button.Pressed -= Count;
        }
        SmokeCheck(presses == 1,
            "A journey touch emits exactly one native button press: " + id);
    }

    /// <summary>
    /// Drags from start to finish in canvas coordinates: a press, four equal interpolated moves one
    /// frame apart, then a release. For example, (0,0) to (100,40) moves through (25,10), (50,20),
    /// (75,30) and (100,40).
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneyDragCanvas(
        Vector2 start,
        Vector2 finish)
    {
        Transform2D transform = GetGlobalTransformWithCanvas();
        Vector2 from = transform * start;
        Vector2 to = transform * finish;
        SmokeCheck(
            GetViewport().GetVisibleRect().HasPoint(from)
                && GetViewport().GetVisibleRect().HasPoint(to),
            "Journey die and target both lie in the actual viewport.");
        _androidJourneyTrace?.Invoke(
            "drag",
            new
            {
                fromX = from.X,
                fromY = from.Y,
                toX = to.X,
                toY = to.Y
            });
        _androidJourneyGestures++;
        AndroidSmokeTouch(from, true, 7, false);
        await AndroidJourneyFrames(1);
        Vector2 previous = from;
        for (int step = 1; step <= 4; step++)
        {
            Vector2 current = from.Lerp(to, step / 4.0f);
            AndroidSmokeDrag(previous, current, 7);
            previous = current;
            await AndroidJourneyFrames(1);
        }
        // Checked before the release, while the drag should still be live on the table.
        SmokeCheck(_tableDragging,
            "The actual touch bridge must recognize the journey's die drag.");
        AndroidSmokeTouch(to, false, 7, false);
        await AndroidJourneyFrames(3);
    }

    /// <summary>
    /// Waits while the battle screen has a pending enemy presentation or animating dice, failing
    /// after 30 seconds. It returns at once if the screen is no longer Battle.
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneySettleBattle()
    {
        await AndroidJourneyFrames(2);
        long wait = System.Diagnostics.Stopwatch.GetTimestamp();
        while (_mode == UiMode.Battle
            && (_enemyTurnPresentationPending
                || _diceTray.IsAnimating))
        {
            SmokeCheck(
                System.Diagnostics.Stopwatch.GetElapsedTime(wait)
                    .TotalSeconds < 30,
                "A journey roll or enemy presentation did not settle.");
            await AndroidJourneyFrames(1);
        }
    }

    /// <summary>
    /// Presses EndTurn:0 while this same engine has pending cantrips, settling after each press,
    /// with 64 presses as the bound. ReferenceEquals stops the loop if another battle has replaced
    /// this one.
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneyResolveCantrips(
        CombatEngine battle)
    {
        int batch = 0;
        while (_mode == UiMode.Battle
               && ReferenceEquals(_battle, battle)
               && battle.HasPendingCantrips)
        {
            SmokeCheck(
                batch < 64,
                "The actual Continue button did not finish the automatic-effect chain.");
            await AndroidJourneyBattleButton("EndTurn:0");
            await AndroidJourneySettleBattle();
            batch++;
        }
    }

    /// <summary>
    /// Up to 12 times, while rerolls remain and the phase is PlayerRolling, it sets each usable die
    /// to kept or released based on forecast scores, then taps Reroll.
    /// </summary>
    async System.Threading.Tasks.Task AndroidJourneyChooseDice(
        CombatEngine battle)
    {
        for (int roll = 0;
             roll < 12 && _mode == UiMode.Battle
                 && ReferenceEquals(_battle, battle)
                 && battle.State.Phase == CombatPhase.PlayerRolling
                 && battle.State.RerollsRemaining > 0;
             roll++)
        {
            await AndroidJourneyResolveCantrips(battle);
            // Resolving cantrips can end the battle or change the phase, so both are rechecked
            // before any dice are judged.
            if (_mode != UiMode.Battle
                || battle.State.Phase != CombatPhase.PlayerRolling)
                return;
            // The baseline is the forecast score of the turn as it stands now. Each candidate
            // target is scored relative to it.
            double baseline = SmokeForecastScore(battle.PreviewTurn());
            for (int index = 0; index < _heroes.Count; index++)
            {
                var hero = _heroes[index];
                if (!hero.IsAlive || battle.IsDieUsed(hero.Id))
                    continue;
                // The best gain over all valid targets for this hero's current face. With no valid
                // targets, DefaultIfEmpty makes it 0.
                double best = battle.GetValidTargetIds(hero.Id)
                    .Select(target => SmokeForecastScore(
                        battle.PreviewTurnAfterFace(hero.Id, target)) - baseline)
                    .DefaultIfEmpty(0)
                    .Max();
                // A die is kept when its face is usable and either gains at least 5 or is a Pip
                // face worth 2 or more. For example, a gain of 3 on a Pip worth 4 is kept, but a
                // gain of 3 on any other face is not; && binds tighter than ||.
                bool keep = battle.GetFaceUnavailableReason(hero.Id) == null
                    && (best >= 5
                        || hero.Die.CurrentFace.Kind == FaceKind.Pip
                           && battle.GetFaceValue(hero.Id) >= 2);
                // A tap toggles the lock, so the die is tapped only when its current state differs
                // from the decision. The check then confirms the toggle landed on the intended
                // die.
                if (keep != hero.Die.IsLocked)
                {
                    Rect2 target = DieRect(index);
                    await AndroidJourneyTapCanvas(
                        target.GetCenter(),
                        (keep ? "lock " : "unlock ") + hero.Id);
                    SmokeCheck(
                        hero.Die.IsLocked == keep,
                        "Touch changes the intended die's keep state.");
                    await AndroidJourneySettleBattle();
                }
            }
            // Stops when every living, unused, unexerted die is already kept, since a reroll would
            // change nothing.
            if (_heroes.Where(hero => hero.IsAlive
                    && !battle.IsDieUsed(hero.Id)
                    && !battle.IsExerted(hero.Id))
                .All(hero => hero.Die.IsLocked))
                break;
            if (!CanTableReroll)
                break;
            // The remaining count and the ids expected to roll are captured before the tap, so the
            // press's effect can be measured.
            int rerolls = battle.State.RerollsRemaining;
            string[] rolling = _heroes
                .Where(hero => hero.IsAlive && !hero.Die.IsLocked
                    && !battle.IsDieUsed(hero.Id)
                    && !battle.IsExerted(hero.Id))
                .Select(hero => hero.Id).ToArray();
            await AndroidJourneyBattleButton("Reroll:0");
            // Rerolls gained from cantrips during the press are summed, so the expected remainder
            // is before − 1 + gained. For example, 2 remaining with one gain of 1 should leave 2.
            int gained = battle.LastEvents.OfType<RerollsGainedEvent>()
                .Sum(entry => entry.Amount);
            var rolledTargets = battle.LastEvents
                .OfType<DieRolledEvent>()
                .Where(entry => entry.IsReroll)
                .Select(entry => entry.OwnerId)
                .ToHashSet();
            _androidJourneyTrace?.Invoke(
                "reroll_result",
                new {
                    before = rerolls,
                    after = battle.State.RerollsRemaining,
                    gained,
                    rolling,
                    rolledTargets = rolledTargets.ToArray()
                });
            // Every hero that was expected to roll must appear among the owners of reroll
            // DieRolledEvents.
            SmokeCheck(
                rolling.All(rolledTargets.Contains)
                    && battle.State.RerollsRemaining == rerolls - 1 + gained,
                "The touched Reroll rolls each available die and spends one roll before any recorded cantrip gains.");
            await AndroidJourneySettleBattle();
        }
    }

}
