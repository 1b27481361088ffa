/*
 * Small helper objects that Main's Android smoke run uses as predicates, callbacks and signal
 * handlers, most of them reading or writing Main's private fields through an owner reference. The
 * observers (scroll, upload and performance probes) are called repeatedly and build up counters,
 * timestamps and trace events across calls. SmokeRun times named stages into a shared stage list,
 * saves a screenshot when a stage fails and then rethrows. PerformanceProbe.Measure publishes a
 * capture through its active field, so SampleFrame calls made during the window fill that
 * capture's timestamp buffer until Measure clears it. The remaining matchers and scopes compare
 * ids or set Main's inspect and archive selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Godot;
using GCollections = Godot.Collections;

namespace Die.Game;

public partial class Main : Node2D
{
    private sealed partial class ScrollGestureProbe
    {
        /// <summary>
        /// Tracks one scroll gesture across repeated calls. It starts when Main's touch index is 7
        /// while idle, ORs in dragging on every call, and ends on the first call after the index
        /// leaves 7, emitting a begin trace event and an end trace event.
        /// </summary>
        internal void Observe() {
            if (!this.active && this.owner._touchIndex == 7) {
                this.active = true;
                this.dragged = false;
                this.scroll = this.owner._touchScroll;
                // The scroll container may already be freed, so the starting offset falls back to
                // 0 when the reference is invalid; the end event reports null in that case
                // instead.
                this.before = GodotObject.IsInstanceValid(this.scroll) ? this.scroll.ScrollVertical : 0;
                // Both gesture counters rise once per gesture start, not once per call.
                this.owner._androidJourneyGestures = this.owner._androidJourneyGestures + 1;
                this.owner._androidJourneyScrollGestures = this.owner._androidJourneyScrollGestures + 1;
                this.owner._androidJourneyTrace?.Invoke("scroll_begin", new {
                    id = this.id,
                    x = this.owner._touchStart.X,
                    y = this.owner._touchStart.Y,
                    target = GodotObject.IsInstanceValid(this.scroll) ? this.scroll.Name.ToString() : null,
                    before = this.before
                });
            }

            if (!this.active) {
                return;
            }

            // Using |= keeps dragged true once any call during the gesture saw dragging, even if
            // later calls do not.
            this.dragged |= this.owner._touchDragging;
            // The touch is still on index 7, so the gesture continues and no end event is sent
            // yet.
            if (this.owner._touchIndex == 7) {
                return;
            }

            this.owner._androidJourneyTrace?.Invoke("scroll_end", new {
                id = this.id,
                x = this.owner._touchPosition.X,
                y = this.owner._touchPosition.Y,
                dragged = this.dragged,
                before = this.before,
                after = GodotObject.IsInstanceValid(this.scroll) ? this.scroll.ScrollVertical : (int?)null
            });
            // Clearing active lets the next touch on index 7 begin a new gesture; id is not
            // changed here.
            this.active = false;
        }

    }

    private sealed class PressCounter
    {
        public int presses;

        internal void Press() {
            this.presses++;
        }

    }

    private sealed class HeroClassMatch
    {
        public Hero hero;

        /// <summary>
        /// Matches a definition to the stored hero's class id; hero must be set before this
        /// predicate is used.
        /// </summary>
        internal bool Matches(HeroDefinition definition) {
            return definition.Id == this.hero.ClassId;
        }

    }

    private sealed class UploadRequestProbe
    {
        public int created;
        public HttpRequest observed;
        public double timeout;
        public int maxRedirects;
        public long requestStarted;
        public int completed;
        public long resultCode;
        public long responseCode;
        public double completionMilliseconds;
        public AndroidNetworkResponder responder;
        public Main owner;

        internal void OnChildEntered(Node child) {
            // Other children, and HttpRequests that are not the upload request, are ignored.
            // Because this is a reference comparison, _teamUploadRequest must already be assigned
            // when the node enters the tree.
            if (!(child is HttpRequest request) || request != this.owner._teamUploadRequest) {
                return;
            }

            this.created++;
            this.observed = request;
            this.timeout = request.Timeout;
            this.maxRedirects = request.MaxRedirects;
            // The timestamp is taken when the node enters the tree, so completionMilliseconds
            // measures from tree entry to completion, not from the actual send.
            this.requestStarted = Stopwatch.GetTimestamp();
            // On each completion the handler overwrites the codes while completed keeps counting,
            // so after several completions only the last codes remain.
            request.RequestCompleted += (result, response, _, _) => {
                this.completed++;
                this.resultCode = result;
                this.responseCode = response;
                this.completionMilliseconds = Stopwatch.GetElapsedTime(this.requestStarted).TotalMilliseconds;
            };
        }

        /// <summary>
        /// Looks only at the responder side; an error recorded there counts as a response even
        /// though no request arrived.
        /// </summary>
        internal bool HasResponse() {
            return this.responder.Request != null || this.responder.Error != null;
        }

        internal bool IsFinished() {
            // A responder error also ends the wait, so a caller polling this does not hang when
            // RequestCompleted never fires.
            return this.completed > 0 || this.responder.Error != null;
        }

    }

    private sealed class PerformanceProbe
    {
        public AndroidPerformanceWindow active;
        public Main owner;
        public long started;
        public double? firstMeasurementStartedSeconds;
        public Vector2I windowSize;
        public int maxFps;
        public double timeScale;
        public int physicsRate;
        public List<AndroidSmokeStage> stages;

        internal void SampleFrame() {
            // Does nothing outside a measurement window, because active is null between Measure
            // calls.
            if (!(this.active is { } capture)) {
                return;
            }

            // The timestamp array has a fixed size. Once it is full, Overflow is set instead of
            // growing the array, and Measure later fails its check on that flag.
            if (capture.Count < capture.Timestamps.Length) {
                capture.Timestamps[capture.Count++] = Stopwatch.GetTimestamp();
            } else {
                capture.Overflow = true;
            }

            // For the reroll window this records whether the dice tray was rolling on any sampled
            // frame.
            if (capture.Name == "reroll" && this.owner._diceTray.IsRolling) {
                capture.SawRolling = true;
            }
        }

        internal async Task Measure(AndroidPerformanceWindow capture, Func<Task> input = null) {
            long rawStarted = Stopwatch.GetTimestamp();
            // StartedSeconds is relative to the probe's started timestamp, so all windows share
            // one time base; only the first window's start is remembered.
            capture.StartedSeconds = Stopwatch.GetElapsedTime(this.started, rawStarted).TotalSeconds;
            if (this.firstMeasurementStartedSeconds is null) {
                this.firstMeasurementStartedSeconds = capture.StartedSeconds;
            }
            ulong baselineFrames = Engine.GetPhysicsFrames();
            // Publishing the capture starts sampling. The finally block below clears it even if
            // input throws, so SampleFrame never writes into a finished window.
            this.active = capture;
            try {
                if (input != null) {
                    await input();
                }
                // The input's own duration counts toward the window. For example, with
                // RequestedSeconds 2.0 and an input taking 0.5 s, the delay is 1.5 s; if the input
                // ran past the request, no delay is added.
                double remaining = capture.RequestedSeconds - Stopwatch.GetElapsedTime(rawStarted).TotalSeconds;
                if (remaining > 0) {
                    await Task.Delay(TimeSpan.FromSeconds(remaining));
                }
            } finally {
                this.active = null;
            }
            capture.EndedSeconds = Stopwatch.GetElapsedTime(this.started).TotalSeconds;
            // This is the number of physics frames advanced during the window; 0 means physics
            // never ticked.
            capture.PhysicsFrames = Engine.GetPhysicsFrames() - baselineFrames;
            // The window needs at least three samples, because Count > 2.
            SmokeCheck(
                !capture.Overflow && capture.Count > 2 && capture.PhysicsFrames != 0,
                "The complete timing window has frame samples and normal physics, without overflowing its fixed buffer: " + capture.Name);
            // Compares the live window size, frame cap, time scale and physics rate against the
            // values stored in the probe's fields, so any change made during the run fails the
            // check.
            SmokeCheck(
                this.owner.GetWindow().Size == this.windowSize && Engine.MaxFps == this.maxFps &&
                Engine.TimeScale == this.timeScale && Engine.PhysicsTicksPerSecond == this.physicsRate &&
                this.owner._dicePhysicsSmoke,
                "Timing preserves the actual window, normal clock/physics and original frame-rate setting.");
            // The stage duration is the wall-clock window, which can exceed RequestedSeconds when
            // the input ran long.
            this.stages.Add(new AndroidSmokeStage(
                capture.Name, true, (capture.EndedSeconds - capture.StartedSeconds) * 1000.0, null));
        }

        internal bool DiceSettled() {
            return !this.owner._diceTray.IsAnimating;
        }

    }

    private sealed class TouchBattleProbe
    {
        public int presses;
        public CombatEngine battle;
        public Vector2 point;
        public PerformanceProbe probe;

        internal void Press() {
            this.presses++;
        }

        internal bool CanActivate(Hero hero) {
            // A hero can be activated only when it is alive, its die is not locked, and the battle
            // reports that hero's die as neither used nor exerted.
            return hero.IsAlive && !hero.Die.IsLocked && !this.battle.IsDieUsed(hero.Id) && !this.battle.IsExerted(hero.Id);
        }

        /// <summary>
        /// Waits for a drawn frame before pressing, then releases on the next process frame, so the
        /// press and the release land in separate frames at the same point.
        /// </summary>
        internal async Task Tap() {
            await this.probe.owner.ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            this.probe.owner.AndroidSmokeTouch(this.point, true, 7, false);
            await this.probe.owner.ToSignal(this.probe.owner.GetTree(), SceneTree.SignalName.ProcessFrame);
            this.probe.owner.AndroidSmokeTouch(this.point, false, 7, false);
        }

    }

    private sealed class SmokeRun
    {
        public List<AndroidSmokeStage> stages;
        public Main owner;
        public string directory;

        /// <summary>
        /// Records success with elapsed milliseconds, or failure with the exception text, into the
        /// shared stage list. On failure it also tries to save a viewport screenshot into directory
        /// before rethrowing.
        /// </summary>
        internal async Task RunStage(string name, Func<Task> action) {
            long started = Stopwatch.GetTimestamp();
            GD.Print("PIPSQUAD_ANDROID_SMOKE_STEP: " + name);
            try {
                await action();
                this.stages.Add(new AndroidSmokeStage(
                    name, true, Stopwatch.GetElapsedTime(started).TotalMilliseconds, null));
            } catch (Exception exception) {
                this.stages.Add(new AndroidSmokeStage(
                    name, false, Stopwatch.GetElapsedTime(started).TotalMilliseconds, exception.ToString()));
                try {
                    // The redraw is queued and a draw is forced so that the viewport texture read
                    // next reflects the state at the moment of failure.
                    this.owner.QueueRedraw();
                    RenderingServer.ForceDraw(false);
                    using Image frame = this.owner.GetViewport().GetTexture().GetImage();
                    // The stage name becomes part of the file name, so names must be valid
                    // file-name text.
                    string path = Path.Combine(this.directory, "failure-" + name + ".png");
                    GD.Print("PIPSQUAD_ANDROID_SMOKE_FAILURE_CAPTURE: " + name + ":" + frame.SavePng(path));
                } catch (Exception captureException) {
                    GD.Print("PIPSQUAD_ANDROID_SMOKE_CAPTURE_FAILED: " + captureException.Message);
                }
                // A bare throw keeps the original stack trace and passes the failure on after it
                // has been recorded.
                throw;
            }
        }

        internal async Task CheckPlatform() {
            this.owner.EnsureAudioReady();
            SmokeCheck(System.Environment.Version.Major == 10, "Android uses the packaged .NET 10 runtime.");
            // Passes only if the transport factory returns null, Main holds no achievement object,
            // and no loaded assembly is named Steamworks.NET.
            SmokeCheck(
                SteamAchievementTransport.TryCreate() == null && this.owner._steamAchievements == null &&
                !AppDomain.CurrentDomain.GetAssemblies().Any(
                    assembly => assembly.GetName().Name == "Steamworks.NET"),
                "Android cannot initialize or load the desktop Steam transport.");
            // Exactly four battle themes are required, not merely at least one.
            SmokeCheck(
                this.owner._menuTheme != null && this.owner._battleThemes.Count == 4 &&
                this.owner._diceCue != null && this.owner._attackCue != null,
                "Local music and sound-effect payloads load from the installed APK.");
            // Each listed image must load and have a nonzero width.
            foreach (string officialArtPath in new[] {
                         "res://art/pipsquad_logo.png",
                         "res://art/pipsquad_logo_zh.png",
                         "res://art/pipsquad_icon.png"
                     }) {
                Texture2D artwork = GD.Load<Texture2D>(officialArtPath);
                SmokeCheck(
                    artwork != null && artwork.GetWidth() > 0,
                    "Official image loads: " + officialArtPath);
            }
            await this.owner.AndroidSmokeSettle();
        }

        /// <summary>
        /// The two touch-battle variants differ only in the argument passed: 5 here, EnemyPageSize
        /// below.
        /// </summary>
        internal Task TouchBattleSmall() {
            return this.owner.SmokeAndroidTouchBattle(5);
        }

        internal Task TouchBattlePage() {
            return this.owner.SmokeAndroidTouchBattle(EnemyPageSize);
        }

    }

    private sealed class TurnProbe
    {
        public int actor;
        public int endSignals;
        public Button endButton;
        public int round;
        public Main owner;

        /// <summary>
        /// Matches every hero except the one at position actor; the hero argument itself is
        /// ignored.
        /// </summary>
        internal bool IsOtherHero(Hero hero, int index) {
            return index != this.actor;
        }

        internal void OnEndTurn() {
            this.endSignals++;
        }

        internal bool CanEndTurn() {
            // End turn counts as available only while the button is visible in the tree and
            // enabled.
            return this.endButton.IsVisibleInTree() && !this.endButton.Disabled;
        }

        internal bool RoundAdvanced() {
            // The comparison is strictly greater, so this stays false until the battle's round
            // number passes the value captured in round.
            return this.owner._battle.State.RoundNumber > this.round;
        }

    }

    private sealed class BossProbe
    {
        public Main owner;
        public Enemy boss;
        public Hero target;

        internal bool IsIntentTarget(Hero hero) {
            // Single() throws unless the boss's intent names exactly one target, so this predicate
            // also asserts a single-target intent.
            return hero.Id == this.owner._battle.GetIntentTargetIds(this.boss.Id).Single();
        }

        internal bool IsBossHit(DamageResolvedEvent damage) {
            // Counts only damage that the boss itself dealt to the target.
            return damage.Resolution.TargetId == this.target.Id &&
                   damage.Resolution.Context.SourceId == this.boss.Id;
        }

        internal bool IsAbilityHit(DamageResolvedEvent damage) {
            // Matches any ability-sourced damage to the target, whoever dealt it.
            return damage.Resolution.TargetId == this.target.Id &&
                   damage.Resolution.Context.Source == DamageSource.Ability;
        }

        internal bool IsTargetDeath(CombatFx fx) {
            return fx.IsDeath && fx.TargetId == this.target.Id;
        }

        /// <summary>
        /// Drives Main._Process by hand in slices of at most 0.05 s; for example, 0.12 becomes
        /// 0.05, 0.05 and then about 0.02. The small epsilon ends the loop when float subtraction
        /// leaves a tiny remainder.
        /// </summary>
        internal void Advance(float duration) {
            while (duration > 0.00001f) {
                float step = Math.Min(duration, 0.05f);
                this.owner._Process(step);
                duration -= step;
            }
        }

    }

    private sealed class InspectScope
    {
        public Main owner;
        public Combatant subject;
        public Hero equipmentHero;

        internal Face FaceAt(int index) {
            return this.owner.InspectedFace(this.subject, index);
        }

        /// <summary>
        /// All three select methods write the same _inspectFace field and differ only in name.
        /// </summary>
        internal void SelectFace(int side) {
            this.owner._inspectFace = side;
        }

        internal void SelectNetFace(int side) {
            this.owner._inspectFace = side;
        }

        internal void SelectFlatFace(int side) {
            this.owner._inspectFace = side;
        }

        internal bool IsEquipmentHero(Hero hero) {
            return hero.Id == this.equipmentHero.Id;
        }

        /// <summary>
        /// Resolves item ids through Main's catalog, not the compendium catalog used elsewhere.
        /// </summary>
        internal ItemDefinition LookupItem(string id) {
            return this.owner._catalog.GetItem(id);
        }

    }

    private sealed class RecoveryMatch
    {
        public Hero recoveryHero;

        internal bool Matches(Hero hero) {
            return hero.Id == this.recoveryHero.Id;
        }

    }

    private sealed class ArchiveDieScope
    {
        public Main owner;
        public Action<int> select;

        /// <summary>
        /// The two Show methods switch Main between the net layout and the flat layout of the
        /// archive die; select carries the face-selection callback that FaceButton invokes.
        /// </summary>
        internal void ShowNet() {
            this.owner._archiveFlatDie = false;
        }

        internal void ShowFlat() {
            this.owner._archiveFlatDie = true;
        }

    }

    private sealed class DiceBoardPainter
    {
        public PanelContainer panel;
        public ArchiveDieScope scope;

        /// <summary>
        /// Draws a dot grid at 17 px spacing starting at 8.5 and stopping 4 px short of the right
        /// and bottom edges. For example, a panel 60 wide gets dots at x 8.5, 25.5 and 42.5,
        /// because 59.5 exceeds 56.
        /// </summary>
        internal void Draw() {
            Color c = this.scope.owner.ArchiveTheme.GetColor("dice_board_dot", "ArchivePalette");
            for (float y = 8.5f; y < this.panel.Size.Y - 4f; y += 17f) {
                for (float x = 8.5f; x < this.panel.Size.X - 4f; x += 17f) {
                    this.panel.DrawCircle(new Vector2(x, y), 0.7f, c);
                }
            }
        }

    }

    private sealed class FaceButton
    {
        public int side;
        public ArchiveDieScope scope;

        internal void Pressed() {
            // Forwards this button's side to the scope's callback, which must be set before the
            // button is pressed.
            this.scope.select(this.side);
        }

    }

    private sealed class KeywordMatch
    {
        public string canonical;

        internal bool Matches(KeywordDefinition entry) {
            // The comparison is ordinal and ignores case, so "Stun" matches "stun".
            return entry.Id.Equals(canonical, StringComparison.OrdinalIgnoreCase);
        }

    }

    private sealed class ArchiveFocus
    {
        public PanelContainer root;
        public string prefix;
        public string name;

        internal void Apply() {
            // The panel may already have been freed when this runs, and then nothing happens.
            if (!GodotObject.IsInstanceValid(root)) {
                return;
            }

            // Links the first face and the flat-layout toggle so focus wraps between them in both
            // directions; nothing is linked unless both exist.
            Control first = root.FindChild(prefix + "_face_0_activate", recursive: true, owned: false) as Control;
            if (first != null) {
                Control last = root.FindChild(prefix + "_layout_flat", recursive: true, owned: false)
                    as Control;
                if (last != null) {
                    first.FocusPrevious = first.GetPathTo(last);
                    last.FocusNext = last.GetPathTo(first);
                }
            }
            // From the sixth face, focus continues to the first visible button under
            // p_archive_reference, else p_overlay_close, else p_compendium_back. Only the first
            // visible candidate is linked, in both directions.
            Control sixth = root.FindChild(prefix + "_face_5_activate", recursive: true, owned: false) as Control;
            if (sixth != null) {
                Button close = root.FindChild(
                        "p_archive_reference", recursive: true, owned: false)
                    ?.FindChildren("*", "Button")
                    .OfType<Button>()
                    .FirstOrDefault(button => button.IsVisibleInTree());
                foreach (string candidate in new[] { close?.Name.ToString() ?? "", "p_overlay_close",
                             "p_compendium_back" }) {
                    // A missing close button yields an empty name, which is skipped here.
                    if (candidate.Length == 0) {
                        continue;
                    }
                    Control continuation = root.FindChild(candidate, recursive: true, owned: false)
                        as Control;
                    if (continuation != null && continuation.IsVisibleInTree()) {
                        sixth.FocusNext = sixth.GetPathTo(continuation);
                        continuation.FocusPrevious = continuation.GetPathTo(sixth);
                        break;
                    }
                }
            }

            // Focus moves only when name is set and the control exists and is visible.
            if (name != null && root.FindChild(name, recursive: true, owned: false) is Control control
                && control.IsVisibleInTree()) {
                control.GrabFocus();
            }
        }

    }

    private sealed partial class KnightReferenceProbe
    {
        public HeroDefinition knight;
        public Control references;
        public Hero subject;
        public Control liveReferences;
        public Control states;
        public string[] keywords;
        public Label[] ruleLabels;
        public Main owner;

        /// <summary>
        /// This predicate and the next are identical: both compare ids with the stored knight
        /// definition.
        /// </summary>
        internal bool IsKnight(HeroDefinition hero) {
            return hero.Id == this.knight.Id;
        }

        internal bool IsKnightDefinition(HeroDefinition hero) {
            return hero.Id == this.knight.Id;
        }

        internal bool ShowsTactic(Label label) {
            // The tactic description goes through the same UiText transform as the label text, so
            // the check requires exact text equality.
            return label.IsVisibleInTree() && label.Text == UiText(TacticDescription(this.knight.Tactic));
        }

        internal bool ShowsKeyword(string keyword) {
            // Searches every descendant of references for a visible label whose text equals the
            // keyword's description.
            return NativeSmokeDescendants(this.references).OfType<Label>().Any(
                label => label.IsVisibleInTree() &&
                         label.Text == UiText(this.owner._compendiumCatalog.GetKeyword(keyword).Description));
        }

        internal IEnumerable<string> FaceKeywords(int side) {
            return this.owner.InspectedFace(this.subject, side).Keywords;
        }

        internal bool ShowsLiveKeyword(string keyword) {
            // Hands the per-label test to a LiveKeywordMatch that carries this probe and the
            // keyword, and searches liveReferences instead of references.
            LiveKeywordMatch match = new LiveKeywordMatch();
            match.probe = this;
            match.keyword = keyword;
            return NativeSmokeDescendants(this.liveReferences).OfType<Label>().Any(match.Matches);
        }

        internal bool ShowsLiveTactic(Label label) {
            return label.IsVisibleInTree() && label.Text == UiText(TacticDescription(this.knight.Tactic));
        }

        internal bool ShowsRule((string, string) rule) {
            // Only the second tuple item, the rule text, is compared; the first item is ignored.
            return NativeSmokeDescendants(this.states).OfType<Label>().Any(
                label => label.IsVisibleInTree() && label.Text == UiText(rule.Item2));
        }

        internal Face StressFace(int side) {
            // Builds a synthetic Hit face whose first argument is "stress_" plus the side (side 3
            // gives "stress_3"), with 2 and the probe's keywords array as the remaining arguments.
            return new Face(
                "stress_" + side,
                FaceKind.Hit,
                2,
                this.keywords);
        }

    }
}
