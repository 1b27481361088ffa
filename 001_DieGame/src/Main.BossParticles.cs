/*
 * Draws two scripted boss effects (bog arms and silk cocoons) on a BossStudyCanvas as functions of
 * elapsed time, and runs a pooled set of clipped GPU particle emitters for boss effects.
 * TickBossParticleCues starts emitters once per effect and once more at its impact time.
 * EmitBossParticles reuses a slot whose Owner is null, or builds a clipped emitter under a layer
 * created on first use, up to BossParticleEmitterLimit. Slots return to the pool when their
 * one-shot emitter finishes, when their effect is cancelled, or when UpdateBossParticleVisibility
 * finds the game outside battle. Materials and textures are cached per kind and phase, so each
 * combination is built once.
 */
using System.Linq;
using Die.Core;
using Die.Core.Combat;
using Die.Core.Dice;
using Godot;

namespace Die.Game;

public partial class Main
{
    /// <summary>
    /// Stretches the "bog-arm" art between two points. It is centred on their midpoint and rotated
    /// to the segment's angle, with length equal to the distance (at least 1) plus 0.4 × width. For
    /// example, from (0,0) to (30,40) with width 20 it is drawn at (15,20) with length 58.
    /// </summary>
    private static void HtmlBogArmSegment(BossStudyCanvas h, Vector2 from, Vector2 to, float width, float thickness, Rect2 crop, float alpha)
    {
        Vector2 delta = to - from;
        Vector2 mid = (from + to) / 2f;
        h.Art("bog-arm", mid.X, mid.Y, System.Math.Max(1f, delta.Length()) + width * .4f, width * thickness, delta.Angle(), alpha, false, crop, true);
    }
    /// <summary>
    /// Times are in milliseconds. A fading arm links the boss to its source cluster. Targets are
    /// split into rows that share a Y value, and each row gets its own arm that sweeps from its
    /// leftmost to its rightmost target. Bursts and rings follow once the arm lands at 1060.
    /// </summary>
    private void DrawHtmlBog(BossStudyCanvas h, BossFx fx, Vector2 b, Vector2[] targets, float t)
    {
        // ready is one minus the HtmlStep value over the 1850–2170 window, and it scales the
        // source arm's alpha.
        float ready = 1f - HtmlStep(t, 1850f, 2170f);
        Vector2 sourceWild = WildPart(fx, BossPartKind.BogCluster);
        // Falls back to a fixed offset from the boss in the reference layout, or when WildPart
        // returns the zero vector. Otherwise the wild part's position is divided by h.Scale to put
        // it into canvas units.
        Vector2 source = h.ReferenceLayout || sourceWild == Vector2.Zero ? b + new Vector2(217f, 10f) : sourceWild / h.Scale;
        HtmlBogArm(h, b + new Vector2(47f, 4f), source + new Vector2(-42f, 18f), source, 26f, .68f * ready);
        float grow = HtmlStep(t, 510f, 1060f);
        float sinceLanding = t - 1060f;
        // Rows are drawn top to bottom. Targets with equal Y share one arm that spans the row.
        foreach (var row in targets.GroupBy(target => target.Y).OrderBy(row => row.Key))
        {
            float left = row.Min(target => target.X);
            float right = row.Max(target => target.X);
            float y = row.Key - 65f;
            // The arm's leading edge runs from 60 left of the leftmost target to 70 right of the
            // rightmost as grow eases. With left 100 and right 300 it moves from 40 to 370.
            float leading = HtmlLerp(left - 60f, right + 70f, HtmlEase(grow));
            // Before the arm lands, a reaching arm goes from the boss toward the start of the row.
            // Its bend point slides up to 55 left over 190–510, and it fades as grow rises.
            if (t > 190f && t < 1060f)
            {
                float swing = HtmlStep(t, 190f, 510f);
                HtmlBogArm(h, b + new Vector2(-34f, 37f), new Vector2(left + 177f - swing * 55f, row.Key - 156f), new Vector2(left - 54f, y), 30f, (1f - grow) * .8f);
            }
            // From 510 to 1350, an arm head rides the leading edge, dragging three speed streaks
            // that fade over 1110–1350.
            if (t >= 510f && t < 1350f)
            {
                float fade = 1f - HtmlStep(t, 1110f, 1350f);
                h.Art("bog-arm", leading - 65f, y, 214f, 68f, 0f, fade);
                // Each streak starts 27 further back and sits 11 lower, but never starts left of
                // left − 53. With leading 300 and left 100, streak 2 would start at 36, so it is
                // clamped to 47.
                for (int streak = 0; streak < 3; streak++)
                    h.Line([new Vector2(System.Math.Max(left - 53f, leading - 210f - streak * 27), row.Key - 73f + streak * 11), new Vector2(leading - 50f, row.Key - 73f + streak * 11)], "#8196aa", 3f, fade * .5f);
            }
            // After landing, a green line runs under the row and fades out between 40 and 340 ms
            // after landing.
            if (t >= 1060f)
                h.Line([new Vector2(left - 42f, row.Key - 54f), new Vector2(right + 82f, row.Key - 54f)], "#667e54", 12f, (1f - HtmlStep(sinceLanding, 40f, 340f)) * .8f);
        }
        // The per-target bursts and rings begin only at the 1060 ms landing, and sinceLanding counts
        // from that point.
        if (t < 1060f) return;
        foreach (var target in targets)
        {
            // The burst's age is passed in seconds, with 5 particles in reduced mode instead of 9.
            h.Burst(target.X, target.Y - 6f, sinceLanding / 1000f, "#667e54", h.Reduced ? 5 : 9, 32f);
            // The ring radius grows from 21 to 36 over 1060–1390, while it fades 80–430 ms after
            // landing.
            h.Ring(target.X, target.Y + 32f, 21f + HtmlStep(t, 1060f, 1390f) * 15f, "#79d7b4", (1f - HtmlStep(sinceLanding, 80f, 430f)) * .65f, 3f, .35f);
            // A one-frame-style flash appears behind each target during the first 40 ms after
            // landing. It is skipped in reduced mode.
            if (!h.Reduced && sinceLanding < 40f) h.Rect(target.X - 24f, target.Y - 39f, 48f, 53f, "#dedbcc", .12f);
        }
    }
    /// <summary>
    /// Draws the cocoon art at a base size of 64 × 110 scaled by size. The crop rectangle starts at
    /// 0.2 vertically with height 0.8, and reveal is passed straight through to Art.
    /// </summary>
    private static void HtmlClosedCocoon(BossStudyCanvas h, Vector2 at, float size, float alpha, float reveal = 1f) =>
        h.Art("silk-cocoon", at.X, at.Y, 64f * size, 110f * size, 0f, alpha, false, new Rect2(0f, .2f, 1f, .8f), true, reveal);
    /// <summary>
    /// A sign diamond appears over the target, and a thread arcs from the boss. Seven staggered
    /// threads then wrap the target while a growing cocoon is revealed. After 1180 a full-size
    /// cocoon remains until everything fades over 2040–2300.
    /// </summary>
    private static void DrawHtmlSilk(BossStudyCanvas h, Vector2 b, Vector2 s, float t)
    {
        float fade = 1f - HtmlStep(t, 2040f, 2300f);
        Vector2 cocoon = s + new Vector2(0f, -2f);
        // The sign fades in over 0–240 and out over 1180–1340.
        float sign = HtmlStep(t, 0f, 240f) * (1f - HtmlStep(t, 1180f, 1340f));
        h.Diamond(s.X, s.Y - 75f, 15f, "#9685b7", sign, false);
        h.Line([s + new Vector2(-10f, -75f), s + new Vector2(10f, -75f)], "#cdc9dc", 2f, sign);
        float wrap = HtmlStep(t, 420f, 1180f);
        if (t >= 200f && t < 1180f) h.Path(b + new Vector2(28f, 36f), s + new Vector2(0f, 44f), HtmlStep(t, 200f, 520f), "#cdc9dc", 2f, .65f, -45f);
        for (int i = 0; i < 7; i++)
        {
            // Thread i starts at 420 + 85i and completes 170 ms later. For example, i = 6 runs
            // from 930 to 1100.
            float thread = HtmlStep(t, 420 + i * 85, 420 + i * 85 + 170);
            if (thread <= 0f || t >= 1180f) continue;
            float threadY = s.Y + 35f - i * 13f;
            // Width peaks at 29 for the middle thread (i = 3) and drops by 2 per step to 23 at i =
            // 0 and i = 6, which rounds the wrap's outline.
            int width = 29 - System.Math.Abs(i - 3) * 2;
            h.Line([new Vector2(s.X - width, threadY - 4f), new Vector2(s.X - width * (1f - thread), threadY + 5f), new Vector2(s.X + width * thread, threadY - 3f)], "#cdc9dc", 3f, .85f);
            h.Line([new Vector2(s.X - width * thread, threadY + 5f), new Vector2(s.X + width, threadY - 3f)], "#9685b7", 5f, .45f);
        }
        // The cocoon appears once wrap passes 0.4, scaled from 0.8 up to 1 with wrap, and is
        // revealed over 690–1180.
        if (wrap > .4f && t < 1180f) HtmlClosedCocoon(h, cocoon, .8f + .2f * wrap, .93f * fade, HtmlStep(t, 690f, 1180f));
        // From 1180 on, the growing cocoon is replaced by a fixed full-size one.
        if (t >= 1180f) HtmlClosedCocoon(h, cocoon, 1f, fade * .86f, 1f);
    }
    /// <summary>
    /// Treats two effects as the same reaction when Beat and Detail match. CaptureBatch must also
    /// match, unless the next effect is a release or a Ready beat. SwellAndSplit effects with the
    /// three listed details additionally need identical target lists in the same order.
    /// </summary>
    private static bool SameBossReaction(BossFx previous, BossFx next)
    {
        if (previous.Beat != next.Beat || previous.Detail != next.Detail) return false;
        if (!next.IsRelease && next.Beat != BossFxBeat.Ready && previous.CaptureBatch != next.CaptureBatch) return false;
        if (next.Kind != BossMechanicKind.SwellAndSplit || (next.Detail != "Part appeared"
            && next.Detail != "Jelly absorbed" && next.Detail != "Source defeated")) return true;
        return previous.Targets.SequenceEqual(next.Targets);
    }
    /// <summary>
    /// Removes jelly-growth effects whose boss, or any of whose targets, is missing or dead, and
    /// releases their particle slots. The matches are copied with ToArray first, so _bossFx is not
    /// changed while the query over it is enumerated.
    /// </summary>
    private void CancelFinishedJellyGrowth()
    {
        foreach (var fx in _bossFx.Where(fx => fx.Kind == BossMechanicKind.SwellAndSplit
            && fx.Beat == BossFxBeat.Grow && fx.Detail == "Part appeared"
            && (!_enemies.Any(enemy => enemy.Id == fx.BossId && enemy.IsAlive)
                || fx.Targets.Any(id => !_enemies.Any(enemy => enemy.Id == id && enemy.IsAlive)))).ToArray())
        {
            CancelBossParticles(fx); _bossFx.Remove(fx);
        }
    }
    /// <summary>
    /// Skips effects outside their lifetime, effects while the dice canvas is inactive, and
    /// anchored HTML boss actions, which are drawn elsewhere. It also skips core-slam releases and
    /// the health-wither detail. The ParticlesStarted and ImpactParticlesStarted flags make each
    /// cue fire at most once per effect.
    /// </summary>
    private void TickBossParticleCues(BossFx fx)
    {
        if (fx.Age < 0 || fx.Age >= fx.Duration || !DiceCanvasActive) return;
        if (UsesHtmlBossAction(fx) && BossFxAnchor(fx.BossId) != Vector2.Zero) return;
        if (fx.IsRelease && fx.Detail == "boss_core_slam") return;
        if (fx.Detail == "Maximum health withered") return;
        if (!fx.ParticlesStarted)
        {
            fx.ParticlesStarted = true;
            // The beat picks the phase, with "boss_bow" overriding Ready to Cool and Cast to Bite.
            // Any beat not listed becomes Shatter.
            var cue = fx.Beat switch
            {
                BossFxBeat.Ready when fx.Detail == "boss_bow" => BossParticlePhase.Cool,
                BossFxBeat.Ready => BossParticlePhase.Gather,
                BossFxBeat.Cast when fx.Detail == "boss_bow" => BossParticlePhase.Bite,
                BossFxBeat.Cast => BossParticlePhase.Release,
                BossFxBeat.Grow => BossParticlePhase.Rebuild,
                BossFxBeat.Return or BossFxBeat.Delay => BossParticlePhase.Return,
                _ => BossParticlePhase.Shatter
            };
            EmitBossParticles(fx, fx.BossId, cue, 0f, 10);
            // Beats other than Ready and Cast also emit 8 particles at each distinct target that
            // is not the boss itself.
            if (fx.Beat is not (BossFxBeat.Ready or BossFxBeat.Cast))
                foreach (var target in fx.Targets.Where(id => id != fx.BossId).Distinct())
                    EmitBossParticles(fx, target, cue, 0f, 8);
            // Ready beats of Dim, DensityShell and Endure also emit a smaller gather at the
            // targets.
            if (fx.Beat == BossFxBeat.Ready && fx.Kind is BossMechanicKind.Dim or BossMechanicKind.DensityShell or BossMechanicKind.Endure)
                foreach (var target in fx.Targets.Where(id => id != fx.BossId).Distinct())
                    EmitBossParticles(fx, target, BossParticlePhase.Gather, 0f, 6);
        }
        // The impact emitters start with startAge set to ImpactTime, so seeking advances them only
        // by the time since impact. More than two targets caps each at 10 particles.
        if (fx.Beat == BossFxBeat.Cast && !fx.ImpactParticlesStarted && fx.Age >= fx.ImpactTime)
        {
            fx.ImpactParticlesStarted = true;
            foreach (var target in fx.Targets.Distinct())
                EmitBossParticles(fx, target, fx.Detail == "boss_bow" ? BossParticlePhase.Organ : BossParticlePhase.Impact,
                    fx.ImpactTime, fx.Targets.Length > 2 ? 10 : BossParticlesPerEmitter);
        }
    }
    /// <summary>
    /// For a hero, returns the resting die rect when the effect targets dice, and the artwork rect
    /// otherwise. For a visible enemy it returns the art rect. Anything else gets an empty default
    /// rect, which callers treat as "show nothing" through HasArea.
    /// </summary>
    private Rect2 BossParticleBounds(BossFx fx, string targetId)
    {
        int heroIndex = _heroes.FindIndex(h => h.Id == targetId);
        if (heroIndex >= 0)
            return BossFxTargetsDie(fx) ? TableRestingDieRect(heroIndex).Grow(3f) : TableHeroArtworkRect(heroIndex).GrowIndividual(4f, 9f, 2f, 6f);
        int enemyIndex = _enemies.FindIndex(e => e.Id == targetId);
        return enemyIndex >= 0 && IsEnemyVisible(enemyIndex) ? TableEnemyArtRect(EnemyRect(enemyIndex)).Grow(2f) : default;
    }
    private void EmitBossParticles(BossFx fx, string targetId, BossParticlePhase phase, float startAge, int count)
    {
        // Does nothing under reduced motion, before the combat FX layer exists, or when the target
        // has no on-screen area.
        if (_menuReducedMotion || _combatFxLayer == null) return;
        Rect2 bounds = BossParticleBounds(fx, targetId);
        if (!bounds.HasArea()) return;
        // Reuses the first free slot. Only when none is free is a new one built, and only below
        // BossParticleEmitterLimit.
        var slot = _bossParticlePool.FirstOrDefault(p => p.Owner == null);
        if (slot == null)
        {
            if (_bossParticlePool.Count >= BossParticleEmitterLimit) return;
            if (_bossParticleLayer == null)
            {
                _bossParticleLayer = new BossParticleLayer(this) { Name = "BossParticles", ShowBehindParent = true };
                _combatFxLayer.AddChild(_bossParticleLayer);
            }
            // The clip control crops particles to the target's bounds and ignores the mouse, so it
            // cannot block input.
            var clip = new Control { ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
            // A one-shot emitter with a fixed frame rate and fixed seed plays the same way each
            // time, which lets seeking reproduce it.
            var emitter = new GpuParticles2D
            {
                Emitting = false,
                OneShot = true,
                LocalCoords = true,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                FixedFps = 30,
                Interpolate = false,
                FractDelta = true,
                VisibilityRect = new Rect2(-36, -36, 72, 72),
                UseFixedSeed = true
            };
            _bossParticleLayer.AddChild(clip);
            clip.AddChild(emitter);
            slot = new BossParticleSlot { Clip = clip, Emitter = emitter };
            _bossParticlePool.Add(slot);
            // Finished returns this slot to the pool by clearing its owner.
            var captured = slot;
            emitter.Finished += () => ReleaseBossParticleSlot(captured);
        }
        slot.Owner = fx;
        slot.StartAge = startAge;
        slot.TargetId = targetId;
        slot.Clip.Position = bounds.Position;
        slot.Clip.Size = bounds.Size;
        slot.Clip.Visible = DiceCanvasActive;
        var gpu = slot.Emitter;
        // The emitter sits at the target point, expressed relative to the clip's origin.
        gpu.Position = BossFxTarget(fx, targetId) - bounds.Position;
        // Scale is the smaller side of the bounds divided by 43, kept between 0.5 and 1. A 30 px
        // side gives about 0.70, and 15 px gives 0.5.
        gpu.Scale = Vector2.One * System.Math.Clamp(System.Math.Min(bounds.Size.X, bounds.Size.Y) / 43f, .5f, 1f);
        gpu.Amount = System.Math.Clamp(count, 1, BossParticlesPerEmitter);
        gpu.Lifetime = phase switch
        {
            BossParticlePhase.Impact => .45,
            BossParticlePhase.Release => .42,
            _ => .62
        };
        // Gather spreads emission out (0.35), while other phases fire almost all at once (0.92).
        gpu.Explosiveness = phase == BossParticlePhase.Gather ? .35f : .92f;
        gpu.Texture = BossParticleTexture(phase == BossParticlePhase.Bite ? BossMechanicKind.SubstrateBarrage : fx.Kind);
        gpu.ProcessMaterial = BossParticleMaterial(fx.Kind, phase);
        // The seed combines kind, phase and slot index. Kind 2, phase 3 and slot 0 give 202 + 51 +
        // 1 = 254.
        gpu.Seed = (uint)((int)fx.Kind * 101 + (int)phase * 17 + _bossParticlePool.IndexOf(slot) + 1);
        // While seeking, the emitter is frozen and then processed forward by the effect's age past
        // startAge, so it shows the state at the sought time.
        gpu.SpeedScale = _bossParticlesSeeking ? 0 : 1;
        gpu.Restart();
        if (_bossParticlesSeeking) gpu.RequestParticlesProcess(System.Math.Max(0f, fx.Age - startAge));
    }
    /// <summary>
    /// Frees every slot when outside battle or under reduced motion. Otherwise it moves each clip
    /// and emitter to follow its target's current bounds, hides slots whose target has no area, and
    /// pauses emission while the canvas is inactive or seeking.
    /// </summary>
    private void UpdateBossParticleVisibility()
    {
        bool active = DiceCanvasActive && !_menuReducedMotion;
        foreach (var slot in _bossParticlePool.Where(s => s.Owner != null))
        {
            if (_mode != UiMode.Battle || _menuReducedMotion) { ReleaseBossParticleSlot(slot); continue; }
            Rect2 bounds = BossParticleBounds(slot.Owner, slot.TargetId);
            slot.Clip.Visible = active && bounds.HasArea();
            if (bounds.HasArea())
            {
                slot.Clip.Position = bounds.Position;
                slot.Clip.Size = bounds.Size;
                slot.Emitter.Position = BossFxTarget(slot.Owner, slot.TargetId) - bounds.Position;
                slot.Emitter.Scale = Vector2.One * System.Math.Clamp(System.Math.Min(bounds.Size.X, bounds.Size.Y) / 43f, .5f, 1f);
            }
            slot.Emitter.SpeedScale = active && !_bossParticlesSeeking ? 1 : 0;
        }
    }
    /// <summary>
    /// Clearing Owner is what makes the slot reusable. Hiding it and zeroing its speed stop any
    /// particles still in flight.
    /// </summary>
    private static void ReleaseBossParticleSlot(BossParticleSlot slot)
    {
        slot.Owner = null; slot.Clip.Hide(); slot.Emitter.Emitting = false; slot.Emitter.SpeedScale = 0;
    }
    private void CancelBossParticles(BossFx fx)
    {
        foreach (var slot in _bossParticlePool.Where(p => p.Owner == fx)) ReleaseBossParticleSlot(slot);
    }
    private void ClearBossParticles()
    {
        foreach (var slot in _bossParticlePool) ReleaseBossParticleSlot(slot);
    }
    /// <summary>
    /// Built once per (kind, phase) pair and cached. Speed, gravity and spin come from the kind,
    /// and Cool and Bite override them.
    /// </summary>
    private ParticleProcessMaterial BossParticleMaterial(BossMechanicKind kind, BossParticlePhase phase)
    {
        if (_bossParticleMaterials.TryGetValue((kind, phase), out var material)) return material;
        var (speed, gravity, spin) = kind switch
        {
            BossMechanicKind.SubstrateBarrage => (42f, 22f, 0f),
            BossMechanicKind.SwellAndSplit => (25f, 65f, 45f),
            BossMechanicKind.Constrict => (17f, -24f, 45f),
            BossMechanicKind.ResonantReply => (26f, 0f, 0f),
            BossMechanicKind.CaptureBeat => (30f, 85f, 135f),
            BossMechanicKind.Endure => (20f, 10f, 110f),
            BossMechanicKind.DensityShell => (12f, -32f, 60f),
            BossMechanicKind.Sharpen => (38f, 64f, 165f),
            BossMechanicKind.FuelAssault => (30f, -38f, 35f),
            BossMechanicKind.DepthPressure => (21f, 38f, 15f),
            BossMechanicKind.LashOut => (37f, 12f, 150f),
            BossMechanicKind.ZeroFill => (29f, 65f, 220f),
            BossMechanicKind.Dim => (15f, -16f, 25f),
            _ => (26f, 76f, 10f)
        };
        // Drift phases emit from a ring and pull inward with no gravity or damping. Impact and
        // Bite push outward from a ring, and the other phases use a small box.
        bool drift = phase is BossParticlePhase.Gather or BossParticlePhase.Rebuild or BossParticlePhase.Return;
        bool ring = phase is BossParticlePhase.Impact or BossParticlePhase.Bite;
        bool arrive = phase is BossParticlePhase.Organ or BossParticlePhase.Violet;
        // Organ and Violet use a fixed pale blue, FuelAssault uses orange, and other kinds use
        // BossFxColor.
        var color = arrive ? new Color("9fb7d0") : kind == BossMechanicKind.FuelAssault ? new Color("ff8439") : BossFxColor(kind);
        if (phase == BossParticlePhase.Cool) { speed = 8; gravity = -12; spin = 0; }
        if (phase == BossParticlePhase.Bite) { speed = 36; gravity = 20; spin = 0; }
        // Alpha fades in from 0.15 to full light colour by 18%, eases to the base colour at 0.8
        // alpha by 65%, and is transparent at the end.
        var gradient = new Gradient
        {
            Offsets = [0, .18f, .65f, 1],
            Colors = [new Color(FxLight(color), .15f), FxLight(color), new Color(color, .8f), new Color(color, 0)]
        };
        var curve = new Curve();
        // Particle size starts at 0.65, peaks at 18% of life, and shrinks to 0.2.
        curve.AddPoint(new Vector2(0, .65f)); curve.AddPoint(new Vector2(.18f, 1)); curve.AddPoint(new Vector2(1, .2f));
        // Return forces gravity negative whatever the kind's sign, and drift phases have no
        // gravity at all.
        material = new ParticleProcessMaterial
        {
            ParticleFlagDisableZ = true,
            EmissionShape = drift || ring ? ParticleProcessMaterial.EmissionShapeEnum.Ring : ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(6, 4, 0),
            EmissionRingAxis = Vector3.Back, EmissionRingHeight = 0,
            EmissionRingRadius = drift ? 13 : 10, EmissionRingInnerRadius = drift ? 10 : 8,
            Direction = kind == BossMechanicKind.SubstrateBarrage ? new Vector3(1, 1, 0) : Vector3.Up,
            Spread = drift ? 35 : kind == BossMechanicKind.ResonantReply ? 180 : 125,
            InitialVelocityMin = drift ? 0 : speed * .55f, InitialVelocityMax = drift ? 3 : speed,
            RadialVelocityMin = drift ? -16 : ring ? 12 : 0, RadialVelocityMax = drift ? -11 : ring ? 20 : 0,
            Gravity = new Vector3(0, drift ? 0 : phase == BossParticlePhase.Return ? -System.Math.Abs(gravity) : gravity, 0),
            AngularVelocityMin = -spin, AngularVelocityMax = spin,
            DampingMin = drift ? 0 : 10, DampingMax = drift ? 0 : 20,
            ScaleMin = .8f, ScaleMax = 1.35f,
            ScaleCurve = new CurveTexture { Curve = curve },
            ColorRamp = new GradientTexture1D { Gradient = gradient },
            TurbulenceEnabled = false
        };
        _bossParticleMaterials[(kind, phase)] = material;
        return material;
    }

    /// <summary>
    /// Builds a tiny pixel icon from the character grid and caches it per kind. The image is two
    /// pixels wider and taller than the grid, so a 5 × 5 pattern becomes 7 × 7.
    /// </summary>
    private Texture2D BossParticleTexture(BossMechanicKind kind)
    {
        if (_bossParticleTextures.TryGetValue(kind, out var cached)) return cached;
        string[] rows = kind switch
        {
            BossMechanicKind.SubstrateBarrage => ["#....",".#...",".##..","..##.","...##"],
            BossMechanicKind.SwellAndSplit => ["..#..",".###.","#####","#####",".###."],
            BossMechanicKind.Constrict => [".###.","#####",".###.","..##.","...#."],
            BossMechanicKind.ResonantReply => [".###.","#...#","#...#","#...#",".###."],
            BossMechanicKind.CaptureBeat => ["##.##",".###.","..#..",".###.","##.##"],
            BossMechanicKind.Endure => ["#....",".#...","..#..","...#.","....#"],
            BossMechanicKind.DensityShell => [".##..","####.",".####","..###","...#."],
            BossMechanicKind.Sharpen => ["..#..",".###.","#####","..##.","..#.."],
            BossMechanicKind.FuelAssault => ["..#..","..##.",".###.","#####",".###."],
            BossMechanicKind.DepthPressure => ["#####","#.#.#","#####",".###.",".#.#."],
            BossMechanicKind.LashOut => ["..#..","..#..","#####","..#..","..#.."],
            BossMechanicKind.ZeroFill => ["#####","##..#","#.#.#","#..##","#####"],
            BossMechanicKind.Dim => [".#.#.","..#..","#####","..#..",".#.#."],
            _ => ["###",".#.","###"]
        };
        // The image is disposed when the method returns, after the texture has been created from
        // it.
        using var image = Image.CreateEmpty(rows[0].Length + 2, rows.Length + 2, false, Image.Format.Rgba8);
        image.Fill(Colors.Transparent);
        var outline = new Color(.16f, .13f, .19f, .8f);
        // Each '#' cell first paints a dark outline on its four neighbours. The later fill pass
        // overwrites any outline that falls on a filled cell, leaving the border only at the
        // edges.
        for (int y = 0; y < rows.Length; y++) for (int x = 0; x < rows[y].Length; x++)
                if (rows[y][x] == '#')
                {
                    image.SetPixel(x, y + 1, outline); image.SetPixel(x + 2, y + 1, outline);
                    image.SetPixel(x + 1, y, outline); image.SetPixel(x + 1, y + 2, outline);
                }
        for (int y = 0; y < rows.Length; y++) for (int x = 0; x < rows[y].Length; x++)
                if (rows[y][x] == '#') image.SetPixel(x + 1, y + 1, Colors.White);
        var texture = ImageTexture.CreateFromImage(image);
        _bossParticleTextures[kind] = texture;
        return texture;
    }
    /// <summary>
    /// Returns false for the four listed details. For Enrage actions only Constrict qualifies.
    /// Otherwise it is true for non-release effects, SubstrateBarrage, and details starting with
    /// "boss_".
    /// </summary>
    private static bool UsesSelectedBossAnimation(BossFx fx) => fx.Detail is not ("boss_bow" or "boss_kick" or "boss_bite" or "Cocoon ruptured")
        && (fx.ActionKind == FaceKind.Enrage
            ? fx.Kind == BossMechanicKind.Constrict
            : !fx.IsRelease || fx.Kind == BossMechanicKind.SubstrateBarrage || fx.Detail.StartsWith("boss_", System.StringComparison.Ordinal));
}
