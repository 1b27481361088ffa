using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Godot;

namespace Die.Game;

// Boss effects: each boss action (a release) and each mechanic reaction gets its own clock; the
// damage it owns is held back until its impact, and its sound plays at the start or, for
// selected animations other than a summon's spell, at the impact.
public partial class Main
{
    private const float BossFxImpactTime = .28f;
    /// <summary>A broken part's counter damage lands at its break's impact.</summary>
    private const float BossPartCounterFeedbackDelay = BossFxImpactTime;
    private const int BossFxLimit = 12;
    private const int BossParticleEmitterLimit = 32;
    private const int BossParticlesPerEmitter = 16;
    private const float HtmlBossScale = .5f;
    private BossParticleLayer _bossParticleLayer;
    private bool _bossParticlesSeeking;

    /// <summary>The HTML-ported actions: every selected boss but the golem, whose slam has its own drawer.</summary>
    private static bool IsHtmlBossKind(BossMechanicKind kind) => kind != BossMechanicKind.BoundedCore && SelectedBossAnimations.ContainsKey(kind);

    private static BossFxBeat ReactionBeat(string message) => message switch
    {
        "Part appeared" => BossFxBeat.Grow,
        "Jelly absorbed" or "Lich revived" or "Bell recoil" or "Mark turned back" => BossFxBeat.Return,
        "Collapse delayed" => BossFxBeat.Delay,
        "Jelly shattered" or "Source defeated" or "Part destroyed" or "Phylactery shattered" or "Pack weakened"
            or "Royal seal broken" or "Royal decree broken" or "Mark dispelled" => BossFxBeat.Impact,
        _ => BossFxBeat.Cast
    };

    /// <summary>The name of each boss's own attack, which picks its selected animation.</summary>
    private static string BossActionDetail(BossMechanicKind kind) => kind switch
    {
        BossMechanicKind.BoundedCore => "boss_core_slam",
        BossMechanicKind.TripleBell => "boss_toll",
        BossMechanicKind.BogArm => "boss_sweep",
        BossMechanicKind.EmberFlame => "boss_breath",
        BossMechanicKind.ClockGear => "boss_collapse",
        BossMechanicKind.WagerDie => "boss_judgment",
        BossMechanicKind.SilkCocoon => "boss_bite",
        BossMechanicKind.HuntPincer => "boss_hunt",
        BossMechanicKind.RoyalJelly => "boss_jelly",
        BossMechanicKind.SoulCage => "boss_soul",
        BossMechanicKind.IncenseMask => "boss_censer",
        BossMechanicKind.MirrorShard => "boss_echo",
        BossMechanicKind.RoyalSeal => "boss_seal",
        BossMechanicKind.PlagueCrown => "boss_plague",
        _ => "boss_action"
    };

    private static bool IsFxBoss(Enemy enemy) => enemy.Traits?.Rules?.Boss != null;

    private void CaptureBossFx(IReadOnlyList<GameEvent> events, IReadOnlyDictionary<DamageResolvedEvent, DamageDealtEvent> pairs)
    {
        var bosses = _battle.Enemies.Where(IsFxBoss).ToDictionary(enemy => enemy.Id, StringComparer.Ordinal);
        var heroIds = _heroes.Select(hero => hero.Id).ToHashSet(StringComparer.Ordinal);
        var owned = new HashSet<DamageResolvedEvent>(ReferenceEqualityComparer.Instance);
        // Reactions own the damage beside them that no hero dealt, to their target or back to their boss.
        for (int i = 0; i < events.Count; i++)
        {
            if (events[i] is not BossMechanicEvent reaction || !bosses.TryGetValue(reaction.BossId, out var boss)) continue;
            var beat = ReactionBeat(reaction.Message);
            var hits = Enumerable.Range(Math.Max(0, i - 3), Math.Min(events.Count, i + 4) - Math.Max(0, i - 3))
                .Select(j => events[j]).OfType<DamageResolvedEvent>()
                .Where(hit => !owned.Contains(hit) && !heroIds.Contains(hit.Resolution.Context.SourceId ?? "")
                    && (hit.Resolution.TargetId == reaction.TargetId || hit.Resolution.TargetId == reaction.BossId)).ToArray();
            var targets = reaction.TargetId != null ? new[] { reaction.TargetId }
                : _battle.Enemies.Where(part => part.BossOwnerId == reaction.BossId && part.BossPart.HasValue).Select(part => part.Id).DefaultIfEmpty(reaction.BossId).ToArray();
            var fx = AddBossFx(new BossFx
            {
                BossId = reaction.BossId, Kind = boss.Traits.Rules.Boss.Kind, Beat = beat, Detail = reaction.Message,
                Targets = targets, Strength = reaction.Amount,
                // A part broken by the party answers with the counter sound; the boss's own moves with its skill.
                Cue = beat == BossFxBeat.Impact ? _bossCounterCue : BossSkillCue(boss.Traits.Rules.Boss.Kind)
            });
            foreach (var hit in hits)
            {
                owned.Add(hit);
                if (!pairs.TryGetValue(hit, out var dealt)) continue;
                _bossDamageClocks[dealt] = fx;
                _bossDamageDelays[dealt] = beat == BossFxBeat.Impact && dealt.TargetId == reaction.BossId
                    ? BossPartCounterFeedbackDelay : Math.Max(0, fx.ImpactTime - fx.Age);
            }
        }
        foreach (var boss in bosses.Values)
        {
            var kind = boss.Traits.Rules.Boss.Kind;
            var hits = events.OfType<DamageResolvedEvent>().Where(hit => !owned.Contains(hit) && hit.Resolution.Context.SourceId == boss.Id).ToArray();
            if (hits.Length > 0)
            {
                var fx = AddBossFx(new BossFx
                {
                    BossId = boss.Id, Kind = kind, Beat = BossFxBeat.Impact, IsRelease = true, Detail = BossActionDetail(kind),
                    ActionKind = FaceKind.Attack, Targets = hits.Select(hit => hit.Resolution.TargetId).Distinct().ToArray(),
                    Strength = hits.Max(hit => hit.Resolution.Requested), Cue = BossSkillCue(kind)
                });
                foreach (var hit in hits)
                {
                    if (!pairs.TryGetValue(hit, out var dealt)) continue;
                    if (dealt.AbsorbedByShield > 0) fx.ShieldedTargets.Add(dealt.TargetId);
                    _bossDamageClocks[dealt] = fx;
                    _bossDamageDelays[dealt] = Math.Max(0, fx.ImpactTime - fx.Age);
                }
            }
            var summoned = events.OfType<EnemySummonedEvent>().Where(summon => summon.SummonerId == boss.Id).Select(summon => summon.EnemyId).ToArray();
            if (summoned.Length > 0)
                AddBossFx(new BossFx
                {
                    BossId = boss.Id, Kind = kind, Beat = BossFxBeat.Impact, IsRelease = true, Detail = "boss_summon",
                    ActionKind = FaceKind.Summon, Targets = summoned, Strength = summoned.Length, Cue = _spellCue
                });
            // A new round shows each living boss's telegraph on the heroes it means to hit.
            if (events.OfType<RoundStartedEvent>().Any() && boss.IsAlive)
                AddBossFx(new BossFx
                {
                    BossId = boss.Id, Kind = kind, Beat = BossFxBeat.Ready, Detail = "Intent",
                    ActionKind = boss.Intent?.Kind ?? FaceKind.Invalid, Strength = boss.Intent?.Value ?? 0,
                    Targets = _battle.GetIntentTargetIds(boss.Id).ToArray()
                });
        }
        CancelFinishedJellyGrowth();
    }

    private AudioStream BossSkillCue(BossMechanicKind kind) => _bossSkillCues.TryGetValue(kind, out var cue) ? cue : _attackCue;

    /// <summary>Adds an effect, or folds it into the same reaction of this capture (a cleave breaking two jellies is one burst).</summary>
    private BossFx AddBossFx(BossFx fx)
    {
        fx.CaptureBatch = _captureBatch;
        ConfigureBossAnimation(fx);
        var same = _bossFx.LastOrDefault(previous => previous.BossId == fx.BossId && previous.Kind == fx.Kind && previous.Age < previous.Duration
            && (previous.CaptureBatch == fx.CaptureBatch || fx.Beat == BossFxBeat.Ready) && SameBossReaction(previous, fx));
        if (same != null && fx.Beat == BossFxBeat.Ready) { CancelBossParticles(same); _bossFx.Remove(same); }
        else if (same != null)
        {
            same.Targets = same.Targets.Concat(fx.Targets).Distinct().ToArray();
            same.ShieldedTargets.UnionWith(fx.ShieldedTargets);
            return same;
        }
        // Past the limit the oldest effect gives way.
        if (_bossFx.Count >= BossFxLimit) { CancelBossParticles(_bossFx[0]); _bossFx.RemoveAt(0); }
        _bossFx.Add(fx);
        return fx;
    }

    private void PlayDueBossCues()
    {
        foreach (var fx in _bossFx.Where(fx => !fx.SoundPlayed && fx.Age >= (fx.SelectedAnimation && fx.ActionKind != FaceKind.Summon ? fx.ImpactTime : 0)))
        {
            fx.SoundPlayed = true;
            PlayBossCue(fx.Cue);
        }
    }

    internal void TickBossFx(float delta)
    {
        foreach (var fx in _bossFx.ToArray())
        {
            fx.Age += delta;
            TickBossParticleCues(fx);
            if (fx.Age >= fx.Duration) { CancelBossParticles(fx); _bossFx.Remove(fx); }
        }
        PlayDueBossCues();
        CancelFinishedJellyGrowth();
        UpdateBossAudioPause();
    }

    /// <summary>The boss effects still on their clocks.</summary>
    internal BossFx[] ActiveBossFx() => _bossFx.Where(fx => fx.Age < fx.Duration).ToArray();

    /// <summary>Plays an effect up to its impact, then lets one frame draw it.</summary>
    private async Task WaitBossFx(BossFx fx)
    {
        if (_bossFx.Contains(fx) && fx.Age < fx.ImpactTime) TickCombatFx(fx.ImpactTime - fx.Age + .001f);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
    }

    /// <summary>Uses a hero's face on a target as a tap would, and presents what it did.</summary>
    internal void SelectBossFx(int heroIndex, string targetId)
    {
        _battle.UseFace(_heroes[heroIndex].Id, targetId);
        CaptureCombatEvents();
    }

    /// <summary>Where a combatant stands for boss effects: the hero portrait or the visible enemy art; zero when it is not shown.</summary>
    private Vector2 BossFxAnchor(string id)
    {
        int hero = _heroes.FindIndex(h => h.Id == id);
        if (hero >= 0) return TableHeroArtworkRect(hero).GetCenter();
        int enemy = _enemies.FindIndex(e => e.Id == id);
        return enemy >= 0 && IsEnemyVisible(enemy) ? TableEnemyArtRect(EnemyRect(enemy)).GetCenter() : Vector2.Zero;
    }

    /// <summary>Where an effect lands on a target: on the hero's die for effects that play with dice, else its anchor.</summary>
    private Vector2 BossFxTarget(BossFx fx, string id)
    {
        int hero = _heroes.FindIndex(h => h.Id == id);
        return hero >= 0 && BossFxTargetsDie(fx) ? TableRestingDieRect(hero).GetCenter() : BossFxAnchor(id);
    }

    /// <summary>The wager plays with the heroes' dice.</summary>
    private static bool BossFxTargetsDie(BossFx fx) => fx.Kind == BossMechanicKind.WagerDie && !fx.IsRelease && fx.Detail == "Wager raised";

    /// <summary>The boss's own action (and the jelly's growth) draws through the HTML port.</summary>
    private static bool UsesHtmlBossAction(BossFx fx) => fx.SelectedAnimation && IsHtmlBossKind(fx.Kind)
        && (fx.Detail == "Part appeared" ? fx.Beat == BossFxBeat.Grow || fx.IsRelease
            : fx.IsRelease ? fx.ActionKind != FaceKind.Summon : fx.Beat == BossFxBeat.Windup);

    private bool DrawHtmlBossAction(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t)
    {
        if (!UsesHtmlBossAction(fx)) return false;
        var h = new BossStudyCanvas(this, c, HtmlBossScale, _menuReducedMotion);
        DrawHtmlStudy(h, fx, s / HtmlBossScale, targets.Select(target => target / HtmlBossScale).ToArray(), t * fx.Duration * 1000f);
        _bossHtmlDrawnKinds.Add(fx.Kind);
        return true;
    }

    private void DrawHtmlStudy(BossStudyCanvas h, BossFx fx, Vector2 b, Vector2[] targets, float clock)
    {
        if (DrawHtmlWild(h, fx, b, targets, clock) || DrawHtmlFinal(h, fx, b, targets, clock)) return;
        switch (fx.Kind)
        {
            case BossMechanicKind.HuntPincer: foreach (var target in targets) DrawHtmlHunt(h, target, clock); break;
            case BossMechanicKind.RoyalJelly: foreach (var target in targets) DrawHtmlJelly(h, b, target, clock); break;
            case BossMechanicKind.SoulCage: DrawHtmlLich(h, b, targets, clock); break;
            case BossMechanicKind.TripleBell: DrawHtmlBell(h, b, targets, clock); break;
            case BossMechanicKind.BogArm: DrawHtmlBog(h, fx, b, targets, clock); break;
            case BossMechanicKind.SilkCocoon: foreach (var target in targets) DrawHtmlSilk(h, b, target, clock); break;
            case BossMechanicKind.IncenseMask: DrawHtmlCenser(h, b, targets, clock); break;
            case BossMechanicKind.MirrorShard: DrawHtmlMirror(h, fx, b, targets, clock); break;
            case BossMechanicKind.EmberFlame: DrawHtmlEmberFan(h, fx, b, targets, clock); break;
            case BossMechanicKind.RoyalSeal: DrawHtmlSealGuillotine(h, fx, b, targets, clock); break;
            case BossMechanicKind.WagerDie: DrawHtmlFateFan(h, fx, b, targets, clock); break;
            case BossMechanicKind.PlagueCrown: DrawHtmlPlagueShroud(h, b, targets, clock); break;
            case BossMechanicKind.ClockGear: DrawHtmlLockedCity(h, b, targets, clock); break;
        }
    }

    /// <summary>The lich lifts its reliquary, binds each target and raises bone where it lands.</summary>
    private static void DrawHtmlLich(BossStudyCanvas h, Vector2 b, Vector2[] targets, float clock)
    {
        float fade = 1f - HtmlStep(clock, 1500f, 1820f);
        float lift = HtmlStep(clock, 60f, 590f);
        h.Art("soul-reliquary", b.X, b.Y - 20f * lift, 48f, 66f, 0f, fade * Math.Max(.3f, lift));
        float bind = HtmlStep(clock, 300f, 910f);
        foreach (var target in targets)
        {
            h.Path(b + new Vector2(0f, -20f * lift), target + new Vector2(0f, -30f), bind, "#86d9ce", 3f, fade * .7f, -40f);
            float rise = HtmlStep(clock, 910f, 1260f);
            if (clock < 910f) continue;
            h.Art("bone-soldier", target.X, target.Y, 62f, 62f, 0f, fade, false, null, false, rise, .5f, 1f);
            h.Burst(target.X, target.Y - 6f, (clock - 910f) / 1000f, "#d7c8a5", h.Reduced ? 6 : 12, 34f);
        }
    }

    private Texture2D HtmlBossTexture(string key)
    {
        if (!_bossHtmlTextures.TryGetValue(key, out var texture)) _bossHtmlTextures[key] = texture = BossStudyTexture(key);
        return texture;
    }

    /// <summary>Records one study frame without a canvas: the art and primitive calls at a clock time in ms.</summary>
    private (List<HtmlArtCall> Calls, List<HtmlPrimitiveCall> Primitives) CaptureBossStudy(Vector2 source, Vector2[] targets, BossFx fx, bool reduced, float sampleMs)
    {
        var calls = new List<HtmlArtCall>();
        var primitives = new List<HtmlPrimitiveCall>();
        DrawHtmlStudy(new BossStudyCanvas(this, null, 1f, reduced, true, calls, primitives), fx, source, targets, sampleMs);
        return (calls, primitives);
    }

    /// <summary>An HTML action keeps its authored timing and emits no particle bursts of its own.</summary>
    private bool ValidBossStudyEnvelope(BossFx fx) =>
        SelectedBossAnimations.TryGetValue(fx.Kind, out var spec) && fx.Duration == spec.Duration && fx.WindupTime == spec.Windup
        && fx.ImpactTime == spec.Impact && fx.HoldTime == spec.Hold && !_bossParticlePool.Any(slot => slot.Owner == fx);

    private void VerifyBossAnimationCancelled(BossFx fx, string message) =>
        SmokeCheck(!_bossFx.Contains(fx) && !_bossParticlePool.Any(slot => slot.Owner == fx), message);

    /// <summary>Seeks every boss effect to a fraction of its length and writes the rendered frame.</summary>
    private async Task BossFxFrame(string name, float t)
    {
        _bossParticlesSeeking = true;
        foreach (var fx in _bossFx) { fx.Age = t * fx.Duration; TickBossParticleCues(fx); }
        _bossParticlesSeeking = false;
        SetProcess(true);
        _combatFxLayer?.QueueRedraw();
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await SmokeScreenshot(name);
    }

    /// <summary>
    /// A boss fixture: "fx_boss_0" against five heroes (ten in a raid; outside a raid the echoing
    /// mirror faces the one hero it mirrors), every die landing on the given face index; faces[i]
    /// becomes hero i's only face.
    /// </summary>
    internal void PrepareBossFxSmoke(string bossId, bool includeMinion, bool includeShield, bool includeSoul, int damage, params Face[] faces)
    {
        var catalog = ContentCatalog.LoadDefault();
        var definition = catalog.GetMonster(bossId);
        var echo = definition.Rules.Boss?.Kind == BossMechanicKind.SummonMinion;
        var heroes = Enumerable.Range(0, includeMinion ? 10 : echo ? 1 : 5).Select(i =>
        {
            var hero = catalog.Heroes[i % catalog.Heroes.Count].CreateHero($"fx_hero_{i}");
            if (i < faces.Length) hero.Die.ReplaceDefinition(new DieDefinition($"fx_hero_die_{i}", Enumerable.Repeat(faces[i], 6)));
            return hero;
        }).ToList();
        var enemies = new List<Enemy> { new("fx_boss_0", definition.Name, definition.MaxHealth, new Die.Core.Dice.Die(new DieDefinition(definition.Id, definition.Faces)), new EnemyTraits(rules: definition.Rules)) };
        if (includeSoul && definition.Faces.FirstOrDefault(face => face.SummonId != null)?.SummonId is { } soulId && catalog.GetMonster(soulId) is { } soul)
            enemies.Add(new Enemy("fx_soul_0", soul.Name, soul.MaxHealth, new Die.Core.Dice.Die(new DieDefinition(soul.Id, soul.Faces)), new EnemyTraits(rules: soul.Rules), soul.Id, "fx_boss_0"));
        _heroes.Clear();
        _heroes.AddRange(heroes);
        _battle = new CombatEngine(_heroes, enemies, new BossSmokeRandom(damage), 2, null);
        _mode = UiMode.Battle;
        _battle.StartRound();
        SyncEnemies(false);
        ResetCombatFxPlayback(true);
    }

    internal static Face BossFace(int damage, params string[] keywords) => new($"fx_boss_face_{damage}", FaceKind.Attack, damage, keywords);

    /// <summary>The boss's state for its details: what it does next and the hero it marks.</summary>
    private BossMechanicDisplay DisplayBossMechanic(Enemy boss)
    {
        if (boss.Traits?.Rules?.Boss == null) return null;
        var target = _battle?.GetIntentTargetIds(boss.Id).FirstOrDefault(id => _heroes.Any(hero => hero.Id == id));
        return new BossMechanicDisplay(boss.Intent is { } intent ? $"{intent.Kind} {intent.Value}" : "", target);
    }

    private string BossMechanicDetails(Enemy boss) =>
        boss.Traits?.Rules?.Boss is { } rule ? UiText(rule.Title) + "\n" + UiText(rule.Counterplay) : "";

    /// <summary>One sweep row per hero row: its span and the height the arm travels at, just above the portraits.</summary>
    private static (float Left, float Right, float Y)[] WildArmSweepRows(Vector2[] targets) =>
        targets.Where(target => target != Vector2.Zero).GroupBy(target => MathF.Round(target.Y / 12f)).OrderBy(row => row.Key)
            .Select(row => (row.Min(target => target.X), row.Max(target => target.X), row.Min(target => target.Y) - 8f)).ToArray();

    private static Color BossFxColor(BossMechanicKind kind) => new(kind switch
    {
        BossMechanicKind.HuntPincer => "dfb365",
        BossMechanicKind.RoyalJelly => "79d7b4",
        BossMechanicKind.SoulCage => "86d9ce",
        BossMechanicKind.TripleBell => "d5a55f",
        BossMechanicKind.BogArm => "667e54",
        BossMechanicKind.SilkCocoon => "cdc9dc",
        BossMechanicKind.IncenseMask => "ac90d1",
        BossMechanicKind.MirrorShard => "aab9cc",
        BossMechanicKind.EmberFlame => "dd8249",
        BossMechanicKind.RoyalSeal => "66538d",
        BossMechanicKind.WagerDie => "e6b864",
        BossMechanicKind.PlagueCrown => "9cad65",
        BossMechanicKind.ClockGear => "7186a2",
        _ => "78e3de"
    });

    private void DrawBossFx(CanvasItem c)
    {
        foreach (var fx in _bossFx)
        {
            if (fx.Age < 0 || fx.Age >= fx.Duration) continue;
            var s = BossFxAnchor(fx.BossId);
            var targets = fx.Targets.Select(id => BossFxTarget(fx, id)).ToArray();
            float t = BossGeometryAge(fx) / fx.Duration;
            if (DrawSelectedBossFx(c, fx, s, targets, t, Colors.White)) continue;
            // Other effects: a thread from the boss that lands as a ring on each target.
            var ink = FxDim(BossFxColor(fx.Kind), 1f - FxPhase(fx.Age, fx.Duration * .7f, fx.Duration));
            float travel = EaseOut(FxPhase(fx.Age, fx.WindupTime, fx.ImpactTime));
            foreach (var target in targets.Where(target => target != Vector2.Zero))
            {
                if (s != Vector2.Zero && s != target) FxThread(c, s, target, travel, FxDim(ink, .7f), -18f);
                if (fx.Age >= fx.ImpactTime) FinalStudyRing(c, target + new Vector2(0, 12), 10f + (fx.Age - fx.ImpactTime) * 40f, ink);
            }
            if (s != Vector2.Zero && fx.Beat is BossFxBeat.Ready or BossFxBeat.Charge) FinalStudyRing(c, s + new Vector2(0, 16), 18f, ink, .3f);
        }
    }
}
