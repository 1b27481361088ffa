/*
 * Boss sound voices are tracked as (voice index, version) pairs so that entries for recycled
 * players can be told apart and dropped. Those voices are paused or resumed with the dice canvas
 * and platform suspension, and their longest remaining playback time can be read. A smoke audit
 * stages boss fixtures, drives the combat engine turn by turn, and checks effect targets and cue
 * playback against snapshots of the voice versions. ShowBossDetails captures a text snapshot that
 * BuildBossDetails later lays out as a modal. Small deterministic helpers compute pseudo-random
 * values, phases and outline shapes for slam drawing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Random;
using Die.Core.Run;
using Godot;
namespace Die.Game;

public partial class Main : Node2D
{
    private void UpdateBossAudioPause()
    {
        // The loop runs backwards so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (var i = _bossAudioVoices.Count - 1; i >= 0; i--)
        {
            var (voice, version) = _bossAudioVoices[i];
            // Because && binds tighter than ||, an entry is dropped when its index is out of
            // range, its player was freed, or its version changed because the slot was reused. It
            // is also dropped when the player is neither playing nor paused, but that last case
            // applies only outside trailer capture.
            if (voice < 0 || voice >= _sfxPlayers.Count || !GodotObject.IsInstanceValid(_sfxPlayers[voice]) ||
                _sfxVoiceVersions[voice] != version || !_trailerCapture && !_sfxPlayers[voice].Playing &&
                !_sfxPlayers[voice].StreamPaused) { _bossAudioVoices.RemoveAt(i); continue; }
            // Surviving voices are paused when the dice canvas is inactive or the platform is
            // suspended, and resumed otherwise.
            SetSfxVoicePaused(voice, !DiceCanvasActive || _platformSuspended);
        }
    }
    /// <summary>
    /// Only voices whose stored version still matches are stopped, so a slot already reused by
    /// another sound keeps playing. The list is emptied in every case.
    /// </summary>
    private void ClearBossAudio()
    {
        foreach (var (voice, version) in _bossAudioVoices)
            if (voice < _sfxPlayers.Count && _sfxVoiceVersions[voice] == version) StopSfxVoice(voice, version);
        _bossAudioVoices.Clear();
    }
    /// <summary>
    /// Takes the maximum of (stream length minus playback position) divided by pitch over the live,
    /// playing voices, or 0 when there are none. For example, a 3 s stream at 1 s with pitch 2
    /// leaves 1 s.
    /// </summary>
    private float BossAudioRemainingSeconds() => (float)(_bossAudioVoices.Where(voice =>
        voice.Voice < _sfxPlayers.Count && _sfxVoiceVersions[voice.Voice] == voice.Version)
        .Select(voice => _sfxPlayers[voice.Voice]).Where(player => player.Playing && player.Stream != null)
        .Select(player => Math.Max(0d, player.Stream.GetLength() - player.GetPlaybackPosition()) / player.PitchScale)
        .DefaultIfEmpty(0d).Max());
    private async Task SmokeBossPresentationAudit()
    {
        // The audit needs a display server other than headless, because it renders frames and
        // plays audio.
        SmokeCheck(DisplayServer.GetName() != "headless", "Boss presentation audit needs a renderer and audio players.");
        EnsureAudioReady();
        // Language and reduced-motion settings are saved here and restored in the finally block,
        // even when a check throws.
        var language = _language; var reducedMotion = _menuReducedMotion;
        var failures = new List<string>();
        // Check only records a message, so every expectation runs and all failures are reported
        // together at the end. SmokeCheck is used for fixture preconditions and for that final
        // report.
        void Check(bool passed, string message) { if (!passed) failures.Add(message); }
        try
        {
            SetLanguage("zh-CN", false); _menuReducedMotion = false;
            await NativeSmokeResize(new Vector2I(1280, 720));
            // Each boss with a BossOmen face is audited twice, once in the classic layout and once
            // in raid.
            foreach (var raid in new[] { false, true })
            {
                foreach (var boss in ContentCatalog.LoadDefault().Monsters.Where(m => m.IsBoss && m.Faces.Any(f => f.Kind == FaceKind.BossOmen)))
                {
                    PrepareBossFxSmoke(boss.Id, raid, false, false, Array.FindIndex(boss.Faces, f => f.Kind == FaceKind.BossOmen));
                    // Rounds are ended and restarted until the boss's displayed intent is the omen
                    // face, so the next EndPlayerTurn resolves the summon.
                    while (_battle.Enemies[0].Intent?.Kind != FaceKind.BossOmen) { _battle.EndPlayerTurn(); _battle.StartRound(); }
                    ResetCombatFxPlayback(true);
                    // This snapshot of voice versions is the baseline that AudioSmokeCuePlaying
                    // compares against after the turn.
                    var summonBefore = _sfxVoiceVersions.ToArray();
                    var events = _battle.EndPlayerTurn(); CaptureCombatEvents();
                    var summoned = events.OfType<EnemySummonedEvent>().Where(e => e.SummonerId == "fx_boss_0").Select(e => e.EnemyId).ToArray();
                    var effect = _bossFx.SingleOrDefault(fx => fx.BossId == "fx_boss_0" && fx.IsRelease);
                    Check(summoned.Length != 0 && effect != null && effect.Targets.SequenceEqual(summoned), "Summon FX must target the actual new units: " + boss.Id + " raid=" + raid);
                    // The animation is advanced just past its impact time before the sound check.
                    if (effect?.SelectedAnimation == true) TickBossFx(effect.ImpactTime + .001f);
                    Check(AudioSmokeCuePlaying(_spellCue, summonBefore), "Summoning must play its summon sound: " + boss.Id + " raid=" + raid);
                    // Only boss_void captures a frame for each layout.
                    if (boss.Id == "boss_void")
                        await BossFxFrame(raid ? "boss-audit-summon-raid" : "boss-audit-summon-classic", .45f);
                }
            }
            // Face index 1 on the silk matriarch is used, and one extra round passes so that a
            // cocoon holds a hero before expiry.
            PrepareBossFxSmoke("boss_silk_matriarch", false, true, false, 1);
            _battle.EndPlayerTurn(); _battle.StartRound();
            var boundHero = _battle.Enemies.Single(e => e.BossPart == BossPartKind.Cocoon && e.IsAlive).BoundHeroId!;
            var biteTarget = Enumerable.Single(_battle.GetIntentTargetIds("fx_boss_0"));
            // This guard keeps the test meaningful, since the bite and the rupture must aim at
            // different heroes.
            SmokeCheck(boundHero != biteTarget, "The expiry fixture separates the bite target from the trapped hero.");
            ResetCombatFxPlayback(true);
            var before = _sfxVoiceVersions.ToArray();
            _battle.EndPlayerTurn(); CaptureCombatEvents();
            var bite = _bossFx.SingleOrDefault(fx => fx.IsRelease && fx.BossId == "fx_boss_0");
            Check(bite != null && bite.Targets.SequenceEqual(new[] { biteTarget }), "The normal spider attack must not pick up cleanup damage to a different hero.");
            Check(bite != null && BossFxTarget(bite, biteTarget) == BossFxAnchor(biteTarget), "A normal spider hit must land on the hero portrait, not their die.");
            var release = _bossFx.SingleOrDefault(fx => fx.Detail == "Cocoon ruptured");
            Check(release != null && release.Targets.SequenceEqual(new[] { boundHero }), "Cocoon expiry must own its damage effect and target.");
            Check(release != null && BossFxTarget(release, boundHero) == BossFxAnchor(boundHero), "Cocoon damage must land on the hero portrait.");
            // A failed rescue, where the cocoon expires, must not sound like a counter.
            Check(!AudioSmokeCuePlaying(_bossCounterCue, before), "Failed rescue must not play a successful counter sound.");
            Check(AudioSmokeCuePlaying(_bossSkillCues[BossMechanicKind.MovePenalty], before), "Cocoon expiry must play a web effect sound.");
            await BossFxFrame("boss-audit-cocoon-expiry", .55f);
            // Face index 4 sets up a round in which a summon and a cocoon expiry resolve together.
            PrepareBossFxSmoke("boss_silk_matriarch", false, true, false, 4);
            _battle.EndPlayerTurn(); _battle.StartRound(); ResetCombatFxPlayback(true);
            before = _sfxVoiceVersions.ToArray();
            _battle.EndPlayerTurn(); CaptureCombatEvents();
            Check(AudioSmokeCuePlaying(_spellCue, before) &&
                AudioSmokeCuePlaying(_bossSkillCues[BossMechanicKind.MovePenalty], before),
                "Summoning and cocoon expiry in the same round must each retain their sound.");
            Check(!AudioSmokeCuePlaying(_bossCounterCue, before), "Summoning alongside expiry must not create a false counter sound.");
            // The hero receives a 20-damage ranged face so it can strike the phylactery, which is
            // the boss-owned enemy with no BossPart.
            PrepareBossFxSmoke("boss_ossuary_lich", false, true, true,
                0, new Face("audit_hit", FaceKind.Damage, 20, new[] { "ranged" }));
            var phylactery = _battle.Enemies.First(e => e.BossOwnerId == "fx_boss_0" && !e.BossPart.HasValue);
            // The phylactery is hit and the turn ends. The bone return then shows up in the events
            // returned by StartRound.
            _battle.UseFace(_heroes[0].Id, phylactery.Id); _battle.EndPlayerTurn(); ResetCombatFxPlayback(true);
            before = _sfxVoiceVersions.ToArray();
            var roundEvents = _battle.StartRound(); CaptureCombatEvents();
            var returned = roundEvents.OfType<EnemySummonedEvent>().Select(e => e.EnemyId).ToArray();
            Check(returned.Length == 1 && _bossFx.Any(fx => fx.IsRelease && fx.Targets.SequenceEqual(returned)),
                "A phylactery's returned bone must receive its actual materialization effect.");
            var boneEffect = _bossFx.SingleOrDefault(fx => fx.IsRelease && fx.Targets.SequenceEqual(returned));
            if (boneEffect?.SelectedAnimation == true) TickBossFx(boneEffect.ImpactTime + .001f);
            Check(AudioSmokeCuePlaying(_spellCue, before), "Bone return must play a sound when it actually appears.");
            PrepareBossFxSmoke("boss_hex_mirror", false, true, false, 0);
            // The only living hero is killed, so the mirrored echo has no target and must be
            // cancelled.
            var mirroredHero = _heroes.Single(hero => hero.IsAlive); mirroredHero.TakeDamage(mirroredHero.Health);
            ResetCombatFxPlayback(true); before = _sfxVoiceVersions.ToArray();
            _battle.EndPlayerTurn(); CaptureCombatEvents();
            Check(!_bossFx.Any(fx => fx.IsRelease) && !AudioSmokeCuePlaying(_bossSkillCues[BossMechanicKind.SummonMinion], before),
                "A cancelled echo must not animate or sound on a dead hero.");
            PrepareBossFxSmoke("boss_hex_mirror", false, true, false, 0);
            // The battle is rebuilt with EnemyPageSize filler enemies appended. Changing to page 1
            // then pushes the boss at index 0 off the visible page.
            _battle = new CombatEngine(_heroes, _battle.Enemies.Concat(Enumerable.Range(0, EnemyPageSize).Select(
                i => new Enemy("audit_filler_" + i, "Filler", 20, SmokeDie("audit_filler_die_" + i,
                    FaceKind.ShieldAndDamage, 0)))).ToArray(), new BossSmokeRandom(0), 2, null);
            _battle.StartRound(); SyncEnemies(false); ChangeEnemyPage(1);
            SmokeCheck(!IsEnemyVisible(0), "The paging fixture hides the attacking Boss.");
            before = _sfxVoiceVersions.ToArray(); _battle.EndPlayerTurn(); CaptureCombatEvents();
            var offPage = _bossFx.SingleOrDefault(fx => fx.IsRelease && fx.BossId == "fx_boss_0");
            if (offPage != null) TickBossFx(offPage.ImpactTime + .001f);
            Check(AudioSmokeCuePlaying(_bossSkillCues[BossMechanicKind.SummonMinion], before), "An off-page Boss must retain its skill sound.");
            Check(_bossParticlePool.Any(p => p.Owner?.BossId == "fx_boss_0" && p.TargetId.StartsWith("fx_hero_", StringComparison.Ordinal)),
                "An off-page Boss must retain impact particles on its visible victim.");
            SmokeCheck(failures.Count == 0, string.Join("\n", failures));
            // This marker line is printed only after the SmokeCheck on collected failures has
            // passed.
            GD.Print("PIPSQUAD_BOSS_AUDIT_OK: all 7 summoning bosses in Classic/Raid, actual spawn targets and audio, separate spider attack/expiry targets, summon/expiry sounds, phylactery bone return, cancelled echo silence, off-page boss sound and impact");
        }
        finally { ResetCombatFxPlayback(true); _menuReducedMotion = reducedMotion; SetLanguage(language, false); }
    }
    /// <summary>
    /// Nothing is shown for an enemy without boss rules. The target line says "First echo target"
    /// for SummonMinion mechanics and "Marked hero" otherwise.
    /// </summary>
    private void ShowBossDetails(Enemy boss)
    {
        var m = boss.Traits.Rules.Boss;
        if (m == null) return;
        var mechanic = DisplayBossMechanic(boss);
        var target = _heroes.FirstOrDefault(hero => hero.Id == mechanic?.TargetId);
        ShowNativeDetails(UiText(boss.Name), BossMechanicDetails(boss));
        // The snapshot stores already-translated strings, so BuildBossDetails can rebuild the
        // layout without repeating these lookups.
        _nativeBossDetails = new BossDetailsSnapshot(UiText(boss.Name), UiText(m.Title), UiText(mechanic?.Summary ?? ""),
            target == null ? "" : UiText(m.Kind == BossMechanicKind.SummonMinion ? "First echo target: " : "Marked hero: ") + UiText(target.Name),
            UiText(m.Counterplay), UiText(EnemyDefinition(boss)?.Description ?? ""), EnemyArtwork(boss), CompactParty);
    }
    /// <summary>
    /// Reads the snapshot set by ShowBossDetails. scrollPosition and focusName let a rebuild
    /// restore where the user was.
    /// </summary>
    private void BuildBossDetails(int scrollPosition, string focusName)
    {
        var d = _nativeBossDetails;
        var root = _nativeRoot; root.Theme = MenuTheme; root.ThemeTypeVariation = "MenuModalShade"; root.RemoveThemeStyleboxOverride("panel");
        // The root is scaled by ArchiveScale, so its size is divided by that factor to still cover
        // the background rect. For example, a 1280-wide rect at scale 2 gives a 640 width.
        root.Scale = Vector2.One * ArchiveScale;
        root.Position = CanvasBackgroundRect.Position;
        root.Size = CanvasBackgroundRect.Size / ArchiveScale;
        var center = new CenterContainer(); root.AddChild(center);
        // The dialog is at most 720 wide and leaves a 16-unit margin on each side of the root.
        var panel = new PanelContainer { Name = "p_boss_dialog", ThemeTypeVariation = "MenuJourney",
            CustomMinimumSize = new Vector2(Math.Min(720, root.Size.X - 32), 0) };
        center.AddChild(panel);
        var body = MenuColumn(panel, 18);
        var header = MenuRow(body, 16);
        var artwork = NativeArtwork(header, d.Artwork, 76); artwork.TextureFilter = TextureFilterEnum.Nearest; artwork.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        var titles = MenuColumn(header, 5);
        MenuLabel(titles, "Boss", 11, "gold");
        MenuLiteralLabel(titles, d.Name, 26, "ink").ThemeTypeVariation = "MenuTitle";
        MenuLiteralLabel(titles, d.Title, 16, "gold");
        var close = BattleStatusCloseButton(header, "p_boss_close", true); close.TooltipText = UiText("Close");
        MenuRule(body);
        // The scroll height is the root height minus 280, clamped to 100–420. For example, a
        // height of 600 gives 320 and a height of 300 gives 100.
        var scroll = new ScrollContainer { Name = "p_body_scroll", FollowFocus = true, CustomMinimumSize = new Vector2(0, Math.Min(420, Math.Max(100, root.Size.Y - 280))), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, VerticalScrollMode = ScrollContainer.ScrollMode.Auto };
        _nativeScroll = scroll;
        body.AddChild(scroll);
        var content = MenuColumn(scroll, 14);
        // The state panel appears only when there is a summary or a target line.
        if (d.Summary.Length > 0 || d.Target.Length > 0)
        {
            var state = AdventurePanel(content, "p_boss_state", true);
            MenuLabel(state, "Current state", 12, "gold");
            MenuLiteralLabel(state, d.Summary, 18, "ink");
            if (d.Target.Length > 0) MenuLiteralLabel(state, d.Target, 14, "gold");
        }
        var rules = AdventurePanel(content, "p_boss_rules");
        MenuLabel(rules, "Monster rules", 12, "gold");
        MenuLiteralLabel(rules, d.Counterplay, 16, "ink");
        if (d.Description.Length > 0) MenuLiteralLabel(content, d.Description, 14, "muted");
        if (d.Raid) MenuLabel(content, "Each boss keeps its own counters. Repeated bosses begin their cycles one round apart.", 13, "muted");
        var actions = MenuRow(body, 12);
        if (!HandheldUi) MenuLiteralLabel(actions, "Esc", 12, "muted"); var back = BattleStatusCloseButton(actions, "p_overlay_close"); back.CustomMinimumSize = new Vector2(160, 44); back.SizeFlagsHorizontal = HandheldUi ? Control.SizeFlags.ExpandFill : Control.SizeFlags.ShrinkEnd;
        // The close and back buttons point to each other in every direction, so focus cycles
        // between just the two.
        close.FocusNext = close.FocusNeighborBottom = close.GetPathTo(back);
        close.FocusPrevious = close.FocusNeighborTop = close.GetPathTo(back);
        back.FocusNext = back.FocusNeighborBottom = back.GetPathTo(close);
        back.FocusPrevious = back.FocusNeighborTop = back.GetPathTo(close);
        // Focus returns to the close button only when it was the named one, and falls back to back
        // otherwise.
        Control target = focusName == close.Name.ToString() ? close : back;
        // Scrolling and focus wait until the deferred call, after layout. The node checks cover
        // the case where the dialog was freed or hidden in the meantime.
        Callable.From(() =>
        {
            if (GodotObject.IsInstanceValid(scroll) && scroll.IsVisibleInTree()) { scroll.ScrollVertical = scrollPosition; if (GodotObject.IsInstanceValid(target) && target.IsVisibleInTree()) target.GrabFocus(); }
        }).CallDeferred();
    }
    private static float CoreSlamRandom(int index)
    {
        // The fractional part of a large-scaled sine gives a repeatable value in [0, 1) for each
        // index, with no random state.
        var value = Math.Sin(index * 127.1 + 311.7) * 43758.5453;
        return (float)(value - Math.Floor(value));
    }
    /// <summary>
    /// Maps age linearly from the from–until window to 0–1. The .001 floor avoids division by zero
    /// when from equals until. For example, age .5 with a window of .2 to .8 gives .5.
    /// </summary>
    private static float CoreSlamPhase(float age, float from, float until) => Math.Clamp((age - from) / Math.Max(.001f, until - from), 0, 1);
    private static Color CoreSlamColor(Color color, float opacity) => new(color, Math.Clamp(opacity, 0, 1));
    private static void CoreSlamPath(CanvasItem canvas, Vector2[] points, Color color, float width = 1)
    { for (var i = 1; i < points.Length; i++) FxLine(canvas, points[i - 1], points[i], color, width); }
    /// <summary>
    /// The ring's vertical axis is multiplied by squash to draw a flattened ellipse. Appending the
    /// first point closes the outline.
    /// </summary>
    private static void CoreSlamRing(CanvasItem canvas, Vector2 center, float radius, Color color, float width = 1, float squash = .3f)
    {
        var points = FxRing(Vector2.Zero, radius).Select(p => center + p * new Vector2(1, squash)).ToArray();
        CoreSlamPath(canvas, points.Append(points[0]).ToArray(), color, width);
    }
    /// <summary>
    /// The four points sit at radius up, right, down and left of the center, in that order.
    /// </summary>
    private static void CoreSlamDiamond(CanvasItem canvas, Vector2 center, float radius, Color color, bool fill = false)
    { FxShape(canvas, new[] { center + Vector2.Up * radius, center + Vector2.Right * radius, center + Vector2.Down * radius, center + Vector2.Left * radius }, color, fill); }
}
