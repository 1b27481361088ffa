/*
 * A touch bridge lets a finger scroll Godot ScrollContainer pages, and the Android smoke stages
 * drive the app through simulated touches and checks. A press claims a page only when no finger
 * already holds the table or a page, and only when no slider, scroll bar or text field sits under
 * it. Later drags from that finger move the page from the offset it had at the press. A release
 * after real movement is swallowed, so it presses nothing. The stages cover the archive and help
 * with platform Back, die hit targets, growth cards after a touch victory, the Back gate, and a
 * team upload that fails against a loopback responder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Die.Core.Combat;
using Godot;

namespace Die.Game;

// The Android probes: the finger bridge for scrolled pages and the stages the Android suites name.
public partial class Main
{
    // _touchIndex (the finger that holds the table or a page) is the battle table's, declared with it.
    ScrollContainer _touchScroll;
    /// <summary>
    /// Start and latest position of the tracking finger; their vertical difference drives the
    /// scroll.
    /// </summary>
    Vector2 _touchStart, _touchPosition;
    /// <summary>
    /// Latches true once the finger strays more than 8 units from its start, and stays true until
    /// CancelTouch.
    /// </summary>
    bool _touchDragging;
    /// <summary>
    /// The page's ScrollVertical at the press; each drag adds its offset to this value rather than
    /// to the current one.
    /// </summary>
    int _touchScrollFrom;

    /// <summary>
    /// The finger bridge for scrolled pages (call from _Input): a finger on a ScrollContainer drags
    /// its content; once it has moved past the drag threshold its release presses nothing.
    /// </summary>
    bool PlatformTouchInput(InputEvent @event)
    {
        switch (@event)
        {
            // The last visible matching container in NativeSmokeDescendants order is taken, and
            // the press is ignored while _touchIndex already holds a finger.
            case InputEventScreenTouch { Pressed: true } touch when _touchIndex == null:
                _touchScroll = NativeSmokeDescendants(this).OfType<ScrollContainer>()
                    .LastOrDefault(scroll => scroll.IsVisibleInTree() && SmokeArchiveVisibleRect(scroll).HasPoint(touch.Position));
                // Sliders, scroll bars and text fields keep their own drags.
                if (_touchScroll == null || NativeSmokeDescendants(_touchScroll).OfType<Control>().Any(control => control is Slider or ScrollBar or LineEdit or TextEdit
                        && control.IsVisibleInTree() && SmokeArchiveVisibleRect(control).HasPoint(touch.Position)))
                {
                    _touchScroll = null;
                    return false;
                }
                _touchIndex = touch.Index;
                _touchStart = _touchPosition = touch.Position;
                _touchScrollFrom = _touchScroll.ScrollVertical;
                _touchDragging = false;
                // The press is not consumed, so a tap that never drags still reaches the control
                // beneath it.
                return false;
            case InputEventScreenDrag drag when drag.Index == _touchIndex:
                _touchPosition = drag.Position;
                // For example, a start y of 500 and a finger at 495 give a length of 5, which is
                // not a drag; at 490 the length is 10, and dragging turns on.
                _touchDragging |= (_touchPosition - _touchStart).Length() > 8;
                if (_touchDragging && GodotObject.IsInstanceValid(_touchScroll))
                {
                    var content = _touchScroll.GetChildren().OfType<Control>().FirstOrDefault();
                    // The furthest offset is the content's minimum height less the page height,
                    // floored at 0; for example, 1200 − 800 = 400.
                    int limit = content == null ? 0 : (int)Math.Max(0, content.GetCombinedMinimumSize().Y - _touchScroll.Size.Y);
                    // The content follows the finger from where it went down, so a move that
                    // first overshoots the end and comes back leaves it where the finger is.
                    _touchScroll.ScrollVertical = Math.Clamp(_touchScrollFrom + (int)Math.Round(_touchStart.Y - _touchPosition.Y), 0, limit);
                    GetViewport().SetInputAsHandled();
                    return true;
                }
                return false;
            // A release by a table finger has no _touchScroll, so it falls through to the table's
            // own handling.
            case InputEventScreenTouch { Pressed: false } release when release.Index == _touchIndex && _touchScroll != null:
                // If the page was freed during the drag, the release is passed on unconsumed.
                bool scrolled = _touchDragging && GodotObject.IsInstanceValid(_touchScroll);
                // Clearing _touchIndex also frees the slot the battle table shares for its finger.
                CancelTouch();
                if (scrolled) GetViewport().SetInputAsHandled();
                return scrolled;
        }
        return false;
    }

    void CancelTouch()
    {
        _touchIndex = null;
        _touchScroll = null;
        _touchDragging = false;
    }

    /// <summary>Forgets every finger and pending table press, as a platform interruption does.</summary>
    void CancelPlatformGestures()
    {
        CancelTouch();
        _tablePressed = _tableDragging = _previewingAction = false;
        _battleGuiPressed = false;
        // Resetting the gate lets the next Back notification pass.
        _androidBackNotifications.Reset();
    }

    /// <summary>
    /// Drags with one finger index and, when asked, lifts that finger at the destination.
    /// </summary>
    private void AndroidSmokeDrag(Vector2 from, Vector2 to, int index, bool release)
    {
        AndroidSmokeDrag(from, to, index);
        if (release) AndroidSmokeTouch(to, false, index);
    }

    /// <summary>
    /// Checks the condition before the deadline, so one that is already true returns at once;
    /// otherwise it polls once per process frame and fails with "Timed out" after seconds.
    /// </summary>
    async Task AndroidJourneyWait(Func<bool> ready, string message, double seconds)
    {
        var started = Stopwatch.GetTimestamp();
        while (!ready())
        {
            SmokeCheck(Stopwatch.GetElapsedTime(started).TotalSeconds < seconds, "Timed out: " + message);
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        }
    }

    // ---- stages of the Android suite --------------------------------------------------------

    async Task SmokeAndroidArchive()
    {
        // Starts from the menu so that the menu buttons the stage taps exist.
        ReturnToMenu();
        await AndroidSmokeTapControl("menu_compendium");
        SmokeCheck(_compendiumOpen, "Touch opens the archive.");
        await AndroidSmokeCapture("archive");
        RequestPlatformBack("internal");
        await AndroidSmokeSettle();
        SmokeCheck(!_compendiumOpen, "Platform Back closes the archive.");
        await AndroidSmokeTapControl("menu_help");
        await SmokeCapturePhoneArchivePresentations("touch-help");
        RequestPlatformBack("internal");
        await AndroidSmokeSettle();
        // Help counts as closed only when its flag is off and no native detail title remains.
        SmokeCheck(!_help && _nativeDetailTitle == null, "Platform Back closes the touch help.");
    }

    async Task SmokeAndroidHitTargets()
    {
        SetupTableSmoke(5);
        await AndroidSmokeSettle();
        await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Hit-target dice settle.");
        for (int hero = 0; hero < _heroes.Count; hero++)
        {
            var point = DieRect(hero).GetCenter();
            // Each die's centre must hit the die itself and no native battle button covering it.
            SmokeCheck(BattleButtonAt(point) == null && TableDieAt(point) == hero, "Native buttons leave each die's canvas target free: " + hero);
        }
    }

    Task SmokeAndroidTouchBattle(int count) => AndroidSmokeTouchRoute(count);

    async Task SmokeAndroidCardTouch()
    {
        SetupTableSmoke(5);
        await AndroidSmokeSettle();
        // 9999 damage kills every enemy, so the end-of-battle button leads to victory.
        foreach (var enemy in _enemies) enemy.TakeDamage(9999);
        SmokeFinishRolling();
        await AndroidSmokeTapControl("p_battle_end");
        SmokeCheck(_mode is UiMode.Upgrade or UiMode.Reward, "A touch victory opens the growth cards.");
        if (_mode == UiMode.Upgrade)
        {
            int promoted = _run.UpgradeHistory.Count;
            await AndroidSmokeTapControl("adventure_upgrade_select_0");
            await AndroidSmokeTapControl("adventure_upgrade_confirm");
            SmokeCheck(_run.UpgradeHistory.Count == promoted + 1, "Touching a promotion card applies it once.");
        }
        // Read again after the upgrade step, so a victory that offers a promotion and then a
        // reward tests both.
        if (_mode == UiMode.Reward)
        {
            int rewards = _run.RewardHistory.Count;
            await AndroidSmokeTapControl("adventure_reward_select_0");
            await AndroidSmokeTapControl("adventure_reward_stash");
            await AndroidSmokeTapControl("adventure_reward_confirm");
            SmokeCheck(_run.RewardHistory.Count == rewards + 1, "Touching a reward card grants it once.");
        }
        await AndroidSmokeCapture("card-touch");
    }

    void SmokeAndroidBackNotificationGate()
    {
        var gate = new AndroidBackNotificationGate();
        // The same number twice passes once; a new number passes again.
        SmokeCheck(gate.Accept(7) && !gate.Accept(7) && gate.Accept(8), "One Back press passes once per frame, whichever way Android reports it.");
    }

    /// <summary>
    /// One network case: a seeded one-battle adventure is won through touch and its ordinary victory
    /// publishes the team to a loopback responder that fails the way the case says.
    /// </summary>
    async Task AndroidNetworkCase(AndroidNetworkFailure kind, List<object> cases)
    {
        // Any responder from an earlier case is disposed before a new one takes its place.
        _teamUploadLoopback?.Dispose();
        var responder = _teamUploadLoopback = new AndroidNetworkResponder(kind);
        var probe = new UploadRequestProbe { owner = this, responder = responder };
        // While the hook is set, the probe sees each upload request created; the finally block
        // clears it so later code is not counted.
        _teamUploadCreated = probe.OnChildEntered;
        try
        {
            // A one-battle adventure, so winning its battle is the whole run's victory.
            _catalog = Die.Core.Data.ContentCatalog.LoadDefault();
            _heroes.Clear();
            for (int index = 0; index < SmokeHeroClasses.Length; index++)
                _heroes.Add(_catalog.GetHero(SmokeHeroClasses[index]).CreateHero("network_" + index));
            _run = new Die.Core.Run.RunState(SmokeSeed, _heroes, _catalog, 1);
            _setup = null;
            _partyDraft = null;
            _resumeMode = null;
            ResetTacticalUi(false);
            StartEncounter();
            await AndroidSmokeSettle();
            foreach (var enemy in _enemies) enemy.TakeDamage(9999);
            SmokeFinishRolling();
            await AndroidSmokeTapControl("p_battle_end");
            SmokeCheck(_mode == UiMode.Complete, "The one-battle adventure ends in victory: " + kind);
            // Waits up to 20 seconds for the probe to report that the upload has finished.
            await AndroidJourneyWait(probe.IsFinished, "The team upload finishes: " + kind, 20);
            await AndroidSmokeSettle();
            // Exactly one request must be created, with redirects disabled and a positive timeout.
            SmokeCheck(probe.created == 1 && probe.maxRedirects == 0 && probe.timeout > 0, "The victory creates one bounded team upload: " + kind);
            // A refused connection must leave the responder without a request; every other kind
            // must receive a POST.
            SmokeCheck(kind == AndroidNetworkFailure.ConnectionRefused ? responder.Request == null : responder.Request?.StartsWith("POST ") == true,
                "The upload reaches the loopback responder only when it listens: " + kind);
            SmokeCheck(_teamUploadStatus == UiText(TeamNotPublished), "A failed upload reports the unpublished victory: " + kind);
            // Each case appends its codes, timing and status to the caller's list.
            cases.Add(new { kind = kind.ToString(), probe.resultCode, probe.responseCode, probe.completionMilliseconds, status = _teamUploadStatus });
        }
        finally
        {
            _teamUploadCreated = null;
        }
    }

    // ---- the scroll gesture probe's state and the live keyword match ------------------------

    private sealed partial class ScrollGestureProbe
    {
        public Main owner;
        public string id;
        public bool active, dragged;
        public ScrollContainer scroll;
        public int before;
    }

    private sealed class LiveKeywordMatch
    {
        public KnightReferenceProbe probe;
        public string keyword;

        /// <summary>
        /// A visible label matches when its text equals the localized description of the keyword in
        /// the owner's compendium catalog.
        /// </summary>
        internal bool Matches(Label label) => label.IsVisibleInTree()
            && label.Text == UiText(probe.owner._compendiumCatalog.GetKeyword(keyword).Description);
    }
}
