/*
 * Runs the self-check harness: a runner chooses routines by platform and command-line flags, runs
 * them in order, counts passes and failures, and quits with an exit code. A check throws
 * SmokeCheckException, which ends its routine. The runner prints that exception's message only,
 * and the full text for any other exception. Simulated keys, clicks and touches are pushed into
 * the viewport, so the real UI handlers receive them. The async helpers mostly end with a settle
 * step that requests a native refresh and a redraw and then waits three process frames. Control
 * lookups walk the node tree depth first and match a visible control by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Dice;
using Godot;
using CoreDie = Die.Core.Dice.Die;

namespace Die.Game;

/// <summary>A failed self-check: it ends the routine that made it.</summary>
public sealed class SmokeCheckException(string message) : Exception(message);

// The self-check harness: checks, simulated input through the viewport, settling and evidence, and
// the --smoke-test runner.
public partial class Main
{
    bool _dicePhysicsSmoke;
    bool _trailerRecording;
    int _androidJourneyGestures, _androidJourneyScrollGestures;
    Action<string, object> _androidJourneyTrace;
    /// <summary>
    /// Saved by SmokePressTarget so that SmokeReleasePreview can commit by releasing on the same
    /// point.
    /// </summary>
    Vector2 _smokePressPoint;
    /// <summary>The step a running self-check last reported; saved with the evidence.</summary>
    string CurrentSmokeStep { get; set; }

    internal static void SmokeCheck(bool condition, string message)
    {
        // The message states the expected condition, so a failure reports what did not hold.
        if (!condition) throw new SmokeCheckException(message);
    }

    // ---- the runner ------------------------------------------------------------------------

    /// <summary>
    /// Runs every self-check routine that applies to this platform, one after another, prints each
    /// routine's result and the totals, and quits with 0 only when all passed.
    /// </summary>
    public async Task RunSmokeTests()
    {
        // Only the user arguments are read, not the engine's own.
        var args = OS.GetCmdlineUserArgs();
        var routines = new List<(string Name, Func<Task> Run)>();
        if (IsAndroidPlatform)
        {
            // On Android a network or performance flag narrows the run to one routine, and the
            // network flag wins if both are given.
            if (args.Contains("--android-network-only")) routines.Add((nameof(SmokeAndroidNetwork), SmokeAndroidNetwork));
            else if (args.Contains("--android-performance-only")) routines.Add((nameof(SmokeAndroidPerformance), SmokeAndroidPerformance));
            else
            {
                routines.Add((nameof(SmokeAndroid), SmokeAndroid));
                // The full Android run repeats the journey in two locales after the base routine.
                routines.Add((nameof(SmokeAndroidJourney) + ":en", () => SmokeAndroidJourney("en")));
                routines.Add((nameof(SmokeAndroidJourney) + ":zh-CN", () => SmokeAndroidJourney("zh-CN")));
            }
        }
        else
        {
            // In demo builds the demo routine runs first, ahead of the fixed list.
            if (DemoBuildEnabled) routines.Add((nameof(DemoSmokeAsync), DemoSmokeAsync));
            routines.AddRange(new (string, Func<Task>)[]
            {
                (nameof(SmokeLocalization), SmokeLocalization),
                (nameof(SmokeDicePhysics), SmokeDicePhysics),
                (nameof(RunPartyDraftSmoke), RunPartyDraftSmoke),
                (nameof(AdventureSmokeAsync), AdventureSmokeAsync),
                (nameof(SmokeHousecatFullRun), SmokeHousecatFullRun),
                (nameof(SmokeForcedSourceUndo), SmokeForcedSourceUndo),
                (nameof(SmokeExpandedRulePresentation), SmokeExpandedRulePresentation),
                (nameof(SmokeKeywordRules), SmokeKeywordRules),
                (nameof(SmokeAuraPetrifyRules), SmokeAuraPetrifyRules),
                (nameof(SmokeCombatArchetypes), SmokeCombatArchetypes),
                (nameof(SmokeArchetypeFeedback), SmokeArchetypeFeedback),
                (nameof(SmokeArchetypeForecast), SmokeArchetypeForecast),
                (nameof(SmokeArchetypeAudio), SmokeArchetypeAudio),
                (nameof(SmokeBossPresentationAudit), SmokeBossPresentationAudit),
                (nameof(SmokeBossHtmlParity), SmokeBossHtmlParity),
                (nameof(SmokeBossJellyLifecycle), SmokeBossJellyLifecycle),
                (nameof(SmokeBossVisualRegression), SmokeBossVisualRegression),
            });
        }
        int passed = 0, failed = 0;
        foreach (var (name, run) in routines)
        {
            // The step name is recorded first, so any evidence saved during the routine names it.
            CurrentSmokeStep = name;
            // Full-game checks are off only while the demo routine runs.
            _fullGameChecks = name != nameof(DemoSmokeAsync);
            try
            {
                await run();
                passed++;
                GD.Print($"{name}: passed");
            }
            catch (Exception exception)
            {
                failed++;
                // A failed check prints just its message. Any other exception prints in full,
                // including its stack trace.
                GD.Print($"{name}: FAILED: {(exception is SmokeCheckException ? exception.Message : exception.ToString())}");
            }
            // Each routine starts from a quiet screen, whatever the previous one left open.
            try { CancelPlatformGestures(); CloseNativeOverlay(); await NativeSmokeSettle(); }
            catch (Exception exception) { GD.Print("Smoke cleanup: " + exception.Message); }
        }
        GD.Print($"{passed} passed, {failed} failed");
        // The exit code is 1 if any routine failed and 0 when all passed.
        GetTree().Quit(failed == 0 ? 0 : 1);
    }

    /// <summary>Writes the current step, screen and a frame so a stopped journey shows where it was.</summary>
    void SaveSmokeEvidence()
    {
        // A fixed directory is used, so each save overwrites the previous step and frame.
        string directory = ProjectSettings.GlobalizePath("user://smoke-evidence");
        Directory.CreateDirectory(directory);
        // The node number is 0 when there is no run.
        File.WriteAllText(Path.Combine(directory, "step.json"), System.Text.Json.JsonSerializer.Serialize(new
        {
            step = CurrentSmokeStep,
            mode = _mode.ToString(),
            node = _run?.CurrentNode.Number ?? 0,
            language = _language
        }));
        using var image = GetViewport().GetTexture().GetImage();
        image.SavePng(Path.Combine(directory, "frame.png"));
    }

    async Task SmokeScreenshot(string name)
    {
        // A redraw, one process frame and a forced draw come first, so the captured image reflects
        // the latest state.
        QueueRedraw();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        RenderingServer.ForceDraw(false);
        // An environment variable can redirect screenshots, otherwise they go to a user directory.
        // A failed save counts as a failed check.
        string directory = OS.GetEnvironment("PIPSQUAD_SMOKE_DIR");
        if (string.IsNullOrWhiteSpace(directory)) directory = ProjectSettings.GlobalizePath("user://smoke");
        Directory.CreateDirectory(directory);
        using var image = GetViewport().GetTexture().GetImage();
        SmokeCheck(image.SavePng(Path.Combine(directory, name + ".png")) == Error.Ok, "Screenshot is saved: " + name);
    }

    // ---- simulated input (all of it through the viewport, so the real UI handles it) ----------

    void SmokePush(InputEvent @event) => GetViewport().PushInput(@event, true);

    void SmokeKey(Key key)
    {
        // Press and release go in immediately, with no settle.
        SmokePush(new InputEventKey { Keycode = key, Pressed = true });
        SmokePush(new InputEventKey { Keycode = key, Pressed = false });
    }

    async Task SmokeNativeKey(Key key)
    {
        SmokeKey(key);
        await NativeSmokeSettle();
    }

    async Task MenuSmokeKey(Key key, bool echo = false, bool settle = true)
    {
        // The echo flag marks both the press and the release.
        SmokePush(new InputEventKey { Keycode = key, Pressed = true, Echo = echo });
        SmokePush(new InputEventKey { Keycode = key, Pressed = false, Echo = echo });
        if (settle) await NativeSmokeSettle();
    }

    /// <summary>Clicks a canvas point: motion, press and release of the button.</summary>
    void SmokeClick(Vector2 point, MouseButton button = MouseButton.Left)
    {
        // Canvas coordinates are converted to viewport coordinates first, and the motion event
        // comes before the button so hover state is current.
        var at = CanvasToViewport(point);
        SmokePush(new InputEventMouseMotion { Position = at });
        SmokePush(new InputEventMouseButton { Position = at, ButtonIndex = button, Pressed = true });
        SmokePush(new InputEventMouseButton { Position = at, ButtonIndex = button, Pressed = false });
    }

    async Task SmokeCanvasClick(Vector2 point)
    {
        SmokeClick(point);
        await NativeSmokeSettle();
    }

    void SmokeMove(Vector2 point) => SmokePush(new InputEventMouseMotion { Position = CanvasToViewport(point) });

    /// <summary>
    /// Press and release are separate calls, so a test can hold a press on a target and inspect the
    /// preview before releasing.
    /// </summary>
    void TableSmokePress(Vector2 point)
    {
        var at = CanvasToViewport(point);
        SmokePush(new InputEventMouseMotion { Position = at });
        SmokePush(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = true });
    }

    void TableSmokeRelease(Vector2 point)
    {
        var at = CanvasToViewport(point);
        SmokePush(new InputEventMouseMotion { Position = at });
        SmokePush(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = false });
    }

    /// <summary>A finger tap on the battle table at a canvas point.</summary>
    void SmokeTapTable(Vector2 point)
    {
        var at = CanvasToViewport(point);
        // Both touch events use finger index 0.
        SmokePush(new InputEventScreenTouch { Position = at, Index = 0, Pressed = true });
        SmokePush(new InputEventScreenTouch { Position = at, Index = 0, Pressed = false });
    }

    /// <summary>Holds a press on a target, which previews the selected action.</summary>
    void SmokePressTarget(Vector2 point)
    {
        _smokePressPoint = point;
        TableSmokePress(point);
    }

    /// <summary>Ends a held preview: resume releases outside every target (cancel), otherwise on the target (commit).</summary>
    void SmokeReleasePreview(bool resume) => TableSmokeRelease(resume ? new Vector2(-100, -100) : _smokePressPoint);

    /// <summary>
    /// Sends a press and release of the Z key.
    /// </summary>
    void SmokeUndoLastAction() => SmokeKey(Key.Z);

    /// <summary>A touch at a viewport point; a release with outside set is sent as canceled.</summary>
    void NativeSmokeTouch(Vector2 point, bool pressed, int index, bool outside = false) =>
        SmokePush(new InputEventScreenTouch { Position = point, Pressed = pressed, Index = index, Canceled = outside });

    async Task NativeSmokeTap(string id)
    {
        // The settle comes first so a freshly rebuilt control tree is in place before the lookup
        // by name.
        await NativeSmokeSettle();
        await NativeSmokeTap(AdventureSmokeControl<Control>(id));
    }

    async Task NativeSmokeTap(Control control)
    {
        // A hidden control or a disabled button fails the check instead of swallowing the tap.
        SmokeCheck(control.IsVisibleInTree() && control is not BaseButton { Disabled: true }, "Native control is visible and enabled: " + control.Name);
        // The tap lands on the control's centre, transformed into canvas-global coordinates.
        var at = control.GetGlobalTransformWithCanvas() * (control.Size * .5f);
        SmokePush(new InputEventMouseMotion { Position = at });
        SmokePush(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = true });
        SmokePush(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = false });
        await NativeSmokeSettle();
    }

    async Task AdventureSmokeTap(string id) => await NativeSmokeTap(id);

    Button MenuSmokeButton(string id) => AdventureSmokeControl<Button>(id);

    /// <summary>
    /// Returns the first visible control of type T with that name in tree order. If none exists, a
    /// SmokeCheckException fails the routine.
    /// </summary>
    T AdventureSmokeControl<T>(string id) where T : Control =>
        NativeSmokeDescendants(this).OfType<T>().FirstOrDefault(control => control.Name == id && control.IsVisibleInTree())
        ?? throw new SmokeCheckException("Missing visible control: " + id);

    /// <summary>Every node below the root, depth first, in tree order.</summary>
    internal static IEnumerable<Node> NativeSmokeDescendants(Node root)
    {
        // A null or freed root yields nothing.
        if (root == null || !GodotObject.IsInstanceValid(root)) yield break;
        foreach (var child in root.GetChildren())
        {
            // Pre-order: each child comes before its own descendants.
            yield return child;
            foreach (var below in NativeSmokeDescendants(child)) yield return below;
        }
    }

    async Task NativeSmokeSettle()
    {
        RequestNativeRefresh();
        QueueRedraw();
        // Three process frames give deferred UI work time to run before the next step.
        for (int frame = 0; frame < 3; frame++) await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    async Task NativeSmokeResize(Vector2 size)
    {
        // The requested size is truncated to whole pixels.
        GetWindow().Size = (Vector2I)size;
        await NativeSmokeSettle();
    }

    /// <summary>Taps the menu's language control, as a player does, until the language is <paramref name="code"/>.</summary>
    async Task MenuSmokeSelectLanguage(string code, string id, bool _)
    {
        // Any other mode returns to the menu first.
        if (_mode != UiMode.Menu) ReturnToMenu();
        await NativeSmokeSettle();
        SmokeCheck(NativeSmokeDescendants(this).OfType<Control>().Any(control => control.Name == id && control.IsVisibleInTree()),
            "The menu offers its language control: " + id);
        // Taps at most as many times as there are locales and stops once the language matches. If
        // no tap reaches the code, the next check fails.
        for (int tap = 0; tap < Languages.Locales.Count && _language != code; tap++) await NativeSmokeTap(id);
        SmokeCheck(_language == code, "The menu switches the language to " + code);
    }

    /// <summary>Lets every presentation finish: rolls land, pauses resume, a won battle ends.</summary>
    void SmokeAdvance()
    {
        // A paused game, or a menu with a run to resume, is resumed and returns without stepping
        // frames.
        if (_mode == UiMode.Pause || _mode == UiMode.Menu && _resumeMode != null)
        {
            ResumeOrCreateRun();
            return;
        }
        // Thirty steps of 1/30 s simulate one second of presentation.
        for (int step = 0; step < 30; step++) _Process(1 / 30.0);
        if (_mode != UiMode.Battle) return;
        SmokeFinishRolling();
        // When every enemy is down, the UI is rebuilt and the visible end-of-battle button, if
        // any, is pressed and released at its centre.
        if (_enemies.All(enemy => !enemy.IsAlive))
        {
            RebuildNativeUi();
            var end = NativeSmokeDescendants(this).OfType<Button>().FirstOrDefault(button => button.Name == "p_battle_end" && button.IsVisibleInTree());
            if (end != null)
            {
                var at = end.GetGlobalTransformWithCanvas() * (end.Size * .5f);
                SmokePush(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = true });
                SmokePush(new InputEventMouseButton { Position = at, ButtonIndex = MouseButton.Left, Pressed = false });
            }
        }
    }

    /// <summary>Lands the tray's dice on their rolled faces at once.</summary>
    void SmokeFinishRolling()
    {
        // Does nothing to the dice when there is no tray, but still queues a redraw.
        _diceTray?.SnapToResults();
        QueueRedraw();
    }

    // ---- rectangles of the native UI --------------------------------------------------------

    /// <summary>A control's rectangle in viewport coordinates.</summary>
    static Rect2 SmokeArchiveCanvasRect(Control control) => control.GetGlobalRect();

    /// <summary>The part of a control that is visible: its rectangle clipped by every clipping ancestor and the viewport.</summary>
    Rect2 SmokeArchiveVisibleRect(Control control)
    {
        // The rectangle is clipped to the viewport first, then by each ancestor that clips its
        // contents.
        Rect2 visible = SmokeClip(control.GetGlobalRect(), GetViewport().GetVisibleRect());
        for (Node parent = control.GetParent(); parent != null; parent = parent.GetParent())
            if (parent is Control { ClipContents: true } clip)
                visible = SmokeClip(visible, clip.GetGlobalRect());
        return visible;
    }

    static Rect2 SmokeClip(Rect2 a, Rect2 b)
    {
        // Intersection of two rectangles: (0,0,10,10) with (5,5,10,10) gives (5,5,5,5). Disjoint
        // rectangles give a zero size.
        var start = new Vector2(Math.Max(a.Position.X, b.Position.X), Math.Max(a.Position.Y, b.Position.Y));
        var end = new Vector2(Math.Min(a.End.X, b.End.X), Math.Min(a.End.Y, b.End.Y));
        return new Rect2(start, new Vector2(Math.Max(0, end.X - start.X), Math.Max(0, end.Y - start.Y)));
    }

    static float SmokeScrollRevealDistance(Rect2 rect, Vector2 point, Rect2 visible) => ScrollDeltaToReveal(rect, point, visible);

    static List<ScrollContainer> AndroidSmokeScrollChain(Control control) => EnclosingScrollContainers(control);

    bool AndroidSmokeCanReachScrollContent(ScrollContainer scroll)
    {
        var visible = SmokeArchiveVisibleRect(scroll);
        // A scroll container is reachable only when it is visible and has a visible area greater
        // than zero.
        return scroll.IsVisibleInTree() && visible.Size.X > 0 && visible.Size.Y > 0;
    }

    async Task SmokeArchiveScrollToEnd(ScrollContainer scroll)
    {
        SmokeCheck(scroll != null && GodotObject.IsInstanceValid(scroll), "The scrolled page exists.");
        // A very large offset, which the container limits to the end of its content.
        scroll.ScrollVertical = int.MaxValue / 2;
        await NativeSmokeSettle();
    }

    /// <summary>Every visible native control of the adventure screens fits the viewport.</summary>
    void AdventureSmokeBounds()
    {
        // Growing the viewport by 1 tolerates sub-pixel rounding at the edges.
        var viewport = GetViewport().GetVisibleRect().Grow(1);
        // Only visible buttons and labels outside every scroll container are checked; scrolled
        // content is left out.
        foreach (var control in NativeSmokeDescendants(_adventureRoot).OfType<Control>()
                     .Where(control => control.IsVisibleInTree() && control is Button or Label)
                     .Where(control => !AndroidSmokeScrollChain(control).Any()))
            SmokeCheck(viewport.Encloses(control.GetGlobalRect()), $"Adventure control stays on screen: {control.Name} {control.GetGlobalRect()}");
    }

    // ---- fixtures ---------------------------------------------------------------------------

    static Face[] TestFaces(string prefix, FaceKind kind, int value, string[] keywords = null) =>
        Enumerable.Range(0, 6).Select(side => new Face(prefix + side, kind, value, keywords ?? [])).ToArray();

    static CoreDie SmokeDie(string id, FaceKind kind, int value = 1) => new(new DieDefinition(id, KeywordFaces(kind, value)));
}
