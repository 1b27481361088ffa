/*
 * Draws the selected boss action effects on a canvas and sets the timing they share.
 * ConfigureBossAnimation fixes each BossFx's windup, impact and hold times. DrawSelectedBossFx
 * then sends drawing to the HTML path, the core slam or one of the per-mechanic painters, which
 * turn the normalized time t into seconds and phases through FxPhase and FinalStudyPhase. Sprites
 * come from a lazily filled atlas cache, and each drawn key is recorded. Vector2.Zero marks a
 * missing anchor and is skipped wherever it is checked, and reduced motion replaces travel and
 * particles with static or smaller forms. HeroBossImpactOffset reads the same effects to shake a
 * hit hero's image.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Die.Core.Combat;
using Die.Core.Dice;
using Godot;

namespace Die.Game;

// Action-phase presentation never changes combat contracts. Its geometry flows
// over seconds, while the 0.28s impact pause gets explicit weight/damage cues.
public partial class Main
{
    /// <summary>
    /// Only selected animations get timings here. Release beats other than Cast, and a MarshAngels
    /// "Part appeared" event, take the full spec timings, and so does a targeted non-release Cast
    /// of BloodVeil or SpentPlague. Every other selected effect keeps its Duration but gets a 0.1s
    /// windup and an impact at BossFxImpactTime, capped at half the duration; a 0.4s effect, for
    /// example, impacts no later than 0.2s.
    /// </summary>
    private static void ConfigureBossAnimation(BossFx fx)
    {
        fx.SelectedAnimation = UsesSelectedBossAnimation(fx);
        if (!fx.SelectedAnimation) return;
        var spec = SelectedBossAnimations[fx.Kind];
        // && binds tighter than ||, so this reads as (release and not Cast) or the MarshAngels
        // part event.
        bool isRelease = fx.IsRelease && fx.Beat != BossFxBeat.Cast
            || fx.Detail == "Part appeared" && fx.Kind == BossMechanicKind.MarshAngels;
        if (isRelease || fx.Beat == BossFxBeat.Cast && !fx.IsRelease && fx.Targets.Length > 0
            && fx.Kind is BossMechanicKind.BloodVeil or BossMechanicKind.SpentPlague)
        {
            (fx.Duration, fx.WindupTime, fx.ImpactTime, fx.HoldTime) =
                (spec.Duration, spec.Windup, spec.Impact, spec.Hold);
            return;
        }
        fx.WindupTime = .1f;
        fx.ImpactTime = Math.Min(BossFxImpactTime, fx.Duration * .5f);
    }

    /// <summary>
    /// Normalized progress of age through [start, end], clamped to 0..1. The span is floored at
    /// 0.001s so equal bounds do not divide by zero; age 0.3 in [0.2, 0.6] gives 0.25.
    /// </summary>
    private static float FxPhase(float age, float start, float end) =>
        Math.Clamp((age - start) / Math.Max(.001f, end - start), 0f, 1f);

    /// <summary>
    /// Freezes geometry at the impact point for HoldTime seconds, then resumes. With ImpactTime 0.5
    /// and HoldTime 0.28, age 0.6 gives 0.5 and age 0.9 gives 0.62.
    /// </summary>
    private static float BossGeometryAge(BossFx fx) =>
        fx.Age < fx.ImpactTime ? fx.Age : Math.Max(fx.ImpactTime, fx.Age - fx.HoldTime);

    // Preserve the HTML attack's windup followed by its eased travel sequence.
    private static float FxSelectedTravel(BossFx fx, float t) =>
        EaseOut(FxPhase(t * fx.Duration, fx.WindupTime, fx.ImpactTime));

    private Texture2D BossStudyTexture(string key)
    {
        if (_bossStudyTextures.TryGetValue(key, out var existing)) return existing;
        var (asset, crop) = BossStudyAssets[key];
        var atlas = LoadArtAtlas(asset.StartsWith("res://", StringComparison.Ordinal)
            ? asset : "res://art/animations/boss-selected/" + asset);
        if (key == "bone-soldier")
        {
            // The crop is given for 1254x1254 frames; scale it to the loaded atlas.
            var scale = atlas.GetSize() / 1254f;
            crop = new Rect2(crop.Position * scale, crop.Size * scale);
        }
        // FilterClip keeps sampling inside the crop region, so neighbouring atlas frames do not
        // bleed into the sprite.
        var texture = new AtlasTexture { Atlas = atlas, Region = crop, FilterClip = true };
        _bossStudyTextures.Add(key, texture);
        return texture;
    }

    // Sprites are drawn centered on a rounded point with opacity only; every
    // drawn asset is recorded.
    private void FxStudySprite(CanvasItem c, string key, Vector2 center, Vector2 size,
        float rotation = 0f, float alpha = 1f, bool flipX = false, Rect2? crop = null)
    {
        // Invisible or degenerate sprites are skipped before any texture load or transform change.
        if (alpha <= 0f || size.X <= 0f || size.Y <= 0f) return;
        var texture = BossStudyTexture(key);
        // A negative X scale mirrors the sprite around its center. The transform is reset after
        // the draw so later canvas calls are unaffected.
        c.DrawSetTransform(center.Round(), rotation, new Vector2(flipX ? -1f : 1f, 1f));
        // A crop is given as fractions of the texture size; (0.5, 0, 0.5, 0.5) is the top-right
        // quarter.
        Rect2 sprite = crop is { } region
            ? new(region.Position * texture.GetSize(), region.Size * texture.GetSize())
            : new(Vector2.Zero, texture.GetSize());
        c.DrawTextureRectRegion(texture, new Rect2(-size / 2f, size), sprite,
            new Color(1f, 1f, 1f, Math.Clamp(alpha, 0f, 1f)));
        c.DrawSetTransform(Vector2.Zero);
        _bossStudyDrawnAssets.Add(key);
    }

    /// <summary>
    /// Returns true when the effect was drawn here and false when the caller must draw it another
    /// way. The HTML action path is tried first, CoreEruption always draws, and other kinds go to
    /// the wild painters and then the final ones.
    /// </summary>
    private bool DrawSelectedBossFx(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets,
        float t, Color ink)
    {
        if (!fx.SelectedAnimation) return false;
        if (DrawHtmlBossAction(c, fx, s, targets, t)) return true;
        if (fx.Kind == BossMechanicKind.CoreEruption)
        {
            DrawSelectedCoreSlamFx(c, fx, s, targets, t, ink);
            return true;
        }
        return DrawSelectedWildFx(c, fx, s, targets, t, ink) || DrawSelectedFinalFx(c, fx, s, targets, t, ink);
    }

    // Shield impacts shake only the victim's drawn image.
    private Vector2 HeroBossImpactOffset(string id)
    {
        // Returns no offset under reduced motion or when the dice canvas is not active.
        if (_menuReducedMotion || !DiceCanvasActive) return Vector2.Zero;
        var offset = Vector2.Zero;
        foreach (var fx in _bossFx.Where(fx => fx.IsRelease && fx.Beat == BossFxBeat.Cast
            && fx.Targets.Contains(id)))
        {
            // Geometry age pauses at impact during the hold, so hitAge stays 0 and the sine shake
            // stays at rest until the hold ends.
            float hitAge = BossGeometryAge(fx) - fx.ImpactTime;
            if (UsesHtmlBossAction(fx))
            {
                // Preserve HTML's 0.32s whole-image presentation shake. Its
                // shield scale is a mechanical 65%, not a motion amplitude.
                if (hitAge is >= 0f and <= .32f)
                    offset.X += MathF.Sin(hitAge / .32f * MathF.PI) * 6f
                        * HtmlBossScale * (fx.ShieldedTargets.Contains(id) ? .65f : 1f);
                continue;
            }
            // Other effects shake for 0.3s: one full horizontal cycle decaying to zero, plus a
            // vertical bob at half amplitude. With amount 2 at hitAge 0.075 the phase is 0.25,
            // which gives roughly (1.5, 0.71).
            if (hitAge is < 0f or > .3f) continue;
            float phase = hitAge / .3f;
            float amount = fx.Detail == "boss_core_slam" ? 4f : 2f;
            if (fx.ShieldedTargets.Contains(id)) amount *= .65f;
            offset += new Vector2(MathF.Sin(phase * MathF.Tau) * amount * (1f - phase),
                MathF.Sin(phase * MathF.PI) * amount * .5f);
        }
        // Overlapping hits add up, but the total is capped at 5 pixels.
        return offset.LimitLength(5f);
    }

    /// <summary>
    /// Handles five final mechanics and returns false for any other kind, so the dispatcher can
    /// fall through.
    /// </summary>
    private bool DrawSelectedFinalFx(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets,
        float t, Color ink)
    {
        switch (fx.Kind)
        {
            case BossMechanicKind.EmberCaravan: DrawSelectedEmberFan(c, fx, s, targets, t, ink); return true;
            case BossMechanicKind.BrokenSeal: DrawSelectedSealGuillotine(c, fx, s, targets, t, ink); return true;
            case BossMechanicKind.CursedWager: DrawSelectedFateFan(c, fx, s, targets, t, ink); return true;
            case BossMechanicKind.SpentPlague: DrawSelectedPlagueShroud(c, fx, s, targets, t, ink); return true;
            case BossMechanicKind.SiegeBell: DrawSelectedLockedCity(c, fx, s, targets, t, ink); return true;
            default: return false;
        }
    }

    // Maps a phase of the study timeline onto this effect's own impact time.
    private static float FinalStudyPhase(BossFx fx, float t, float start, float end, float studyImpact) =>
        FxPhase(t * fx.Duration, start * fx.ImpactTime / studyImpact,
            end * fx.ImpactTime / studyImpact);

    /// <summary>
    /// The fade stays at 1 until 0.22s after impact and reaches 0 at 0.82s after it.
    /// </summary>
    private static float FinalStudyFade(BossFx fx, float t) =>
        1f - FxPhase(t * fx.Duration - fx.ImpactTime, .22f, .82f);

    /// <summary>
    /// With TableRowHeight 70, a 52 px fall becomes 34 px; the 6 px floor keeps a very short row
    /// from removing the fall entirely.
    /// </summary>
    private float FinalStudyFallHeight(float height) =>
        // Compact rows clamp the fall to the available row height.
        CompactParty ? Math.Min(height, Math.Max(6f, TableRowHeight - 36f)) : height;

    /// <summary>
    /// Draws a 20-point ring around center, flattened vertically by squash into an ellipse. Nothing
    /// is drawn for zero alpha or zero radius.
    /// </summary>
    private static void FinalStudyRing(CanvasItem c, Vector2 center, float radius,
        Color ink, float squash = .35f)
    {
        if (ink.A <= 0f || radius <= 0f) return;
        FxShape(c, FxRing(Vector2.Zero, radius, 20).Select(v => center + v * new Vector2(1f, squash)).ToArray(), ink, false);
    }

    private void FinalStudyImpact(CanvasItem c, Vector2 target, float age, Color ink, float intensity = 1f)
    {
        // Draws nothing outside the 0.8s after a hit or for a missing target; a negative age means
        // the hit has not landed yet.
        if (age is < 0f or > .8f || target == Vector2.Zero) return;
        float fade = 1f - FxPhase(age, 0f, .8f);
        // The ground ring widens from 12 px by 60 px per second while it fades.
        FinalStudyRing(c, target + new Vector2(0f, 14f), 12f + age * 60f,
            FxDim(ink, fade * .75f));
        if (_menuReducedMotion) return;
        // Twelve sparks are spread by the golden angle so they fan out evenly. Each bursts out
        // over 0.65s to 14, 19, 24 or 29 px times intensity, squashed vertically, and then drops
        // as age squared pulls it down.
        for (int p = 0; p < 12; p++)
        {
            var dir = Vector2.FromAngle(p * 2.399963f);
            float force = EaseOut(FxPhase(age, 0f, .65f)) * (14 + p % 4 * 5) * intensity;
            var pos = target + new Vector2(dir.X * force, dir.Y * force * .65f + age * age * 23f - 6f);
            c.DrawRect(new Rect2(pos.Round(), new Vector2(p % 3 == 0 ? 3f : 2f, 2f)),
                FxDim(ink, fade * fade), true);
        }
        // A four-point flash appears only in the first 0.06s.
        if (age < .06f)
            FxShape(c, FxRing(target + new Vector2(0, -6), 9f * intensity, 4),
                FxDim(FxLight(ink), (1f - age / .06f) * .45f), true);
    }

    private void FinalStudyReturn(CanvasItem c, string key, Vector2 from, Vector2 to,
        float p, Vector2 size, Color ink, float bend = -32f, Rect2? crop = null)
    {
        // Moves the sprite from from to to, bowed sideways by bend at the midpoint; a missing
        // endpoint draws nothing.
        if (from == Vector2.Zero || to == Vector2.Zero) return;
        float k = EaseOut(Math.Clamp(p, 0f, 1f));
        var d = (to - from).Normalized(); var n = d.Orthogonal();
        // Sin(k·π) is zero at both ends, so the bow never shifts the start or end point.
        var pos = from.Lerp(to, k) + n * MathF.Sin(k * MathF.PI) * bend;
        FxThread(c, from, to, k, FxDim(ink, .65f), bend);
        // The sprite turns up to 0.5 rad over the trip unless reduced motion is on, and takes its
        // alpha from ink.
        FxStudySprite(c, key, pos, size, _menuReducedMotion ? 0f : k * .5f, ink.A, false, crop);
    }

    private void FinalStudyBrokenSeal(CanvasItem c, Vector2 at, float size, float p, Color ink)
    {
        p = Math.Clamp(p, 0f, 1f);
        // Each quarter of the seal flies outward from the centre and fades.
        for (int q = 0; q < 4; q++)
        {
            // Quarters 0 and 1 go left and 2 and 3 go right; even quarters go down and odd ones
            // up. This matches the crop below, which picks the left or right half and the bottom
            // or top half.
            int x = q < 2 ? -1 : 1, y = q % 2 == 0 ? 1 : -1;
            // Reduced motion holds the pieces 4 px apart instead of flying them up to 20 px.
            float offset = _menuReducedMotion ? 4f : p * 20f;
            FxStudySprite(c, "royal-seal",
                at + new Vector2(x, y) * (size * .28f + offset), Vector2.One * size * .7f,
                _menuReducedMotion ? 0f : x * y * p * .8f, ink.A * (1f - p), false,
                new(q < 2 ? 0f : .5f, q % 2 == 0 ? .5f : 0f, .5f, .5f));
        }
    }

    /// <summary>
    /// Keeps the targets that are neither the source nor missing anchors. If none remain, it falls
    /// back to the anchors of every living hero.
    /// </summary>
    private Vector2[] FinalStudyPartyTargets(Vector2[] targets, Vector2 source)
    {
        var party = targets.Where(v => v != source && v != Vector2.Zero).ToArray();
        return party.Length > 0 ? party
            : _heroes.Where(h => h.IsAlive).Select(h => BossFxAnchor(h.Id))
                .Where(v => v != Vector2.Zero).ToArray();
    }

    private void DrawSelectedEmberFan(CanvasItem c, BossFx fx, Vector2 s,
        Vector2[] targets, float t, Color ink)
    {
        // age and hit are seconds since start and since impact; hit is negative before impact.
        float age = t * fx.Duration; float hit = age - fx.ImpactTime;
        float p = FxSelectedTravel(fx, t); float fade = FinalStudyFade(fx, t);
        // The breath release counts its progress as stacks; otherwise progress
        // counts in tens. Either way the stacks are capped at three.
        int stacks = Math.Clamp(fx.IsRelease && fx.Detail == "boss_breath"
            ? fx.Progress : fx.Progress / 10, 0, 3);
        // More stacks make the flames smaller: three stacks give 1 - 0.36 = 0.64.
        float growth = 1f - stacks * .12f;
        bool beam = fx.IsRelease && fx.Detail == "boss_breath";
        // The flame origin sits 8 px below the boss anchor, or is missing when the boss has no
        // anchor.
        var o = s == Vector2.Zero ? Vector2.Zero : s + new Vector2(0f, 8f);
        // The brazier at the boss shows for non-breath effects and, for the breath, only until
        // impact.
        if (o != Vector2.Zero && (!beam || hit < 0f))
        {
            // lit eases from 0 to 1 up to impact; the 0.01s floor stops a zero impact time from
            // collapsing the phase.
            float lit = EaseOut(FxPhase(age, 0f, Math.Max(.01f, fx.ImpactTime)));
            FinalStudyRing(c, o + new Vector2(0f, 17f), 16f + lit * 9f, FxDim(ink, .65f), .45f);
            FxStudySprite(c, "ember-flame", o + new Vector2(0f, -4f),
                new Vector2(18f + lit * 10f, 20f + lit * 19f), _menuReducedMotion ? 0 : MathF.Sin(lit * 8f) * .024f, ink.A * .95f);
            // Three stack markers, lit up to the current stack count.
            for (int m = 0; m < 3; m++)
            {
                bool on = m < stacks;
                c.DrawRect(new Rect2(o + new Vector2(-19 + m * 14, 34f), new Vector2(10f, 3f)),
                    on ? FxDim(new("101729"), ink.A) : FxLight(ink), true);
                if (on) FxLine(c, o + new Vector2(-17 + m * 14, 34f), o + new Vector2(-11 + m * 14, 36f), FxDim(ink, .65f), 1f);
            }
        }
        // Only the breath release aims flames at each target.
        if (!beam) return;
        for (int i = 0; i < targets.Length; i++)
        {
            var target = targets[i]; if (target == Vector2.Zero || target == o) continue;
            // Each later target ignites 0.024s after the previous one.
            float release = hit - i * .024f;
            // The stretched stream shows from the windup until 0.38s after impact. Centering it at
            // half its current length makes it span from the origin to its tip, and the quarter
            // turn lines the sprite's height up with the stream direction.
            if (age >= fx.WindupTime && hit < .38f && o != Vector2.Zero && !_menuReducedMotion)
            {
                var toTarget = target + new Vector2(0f, -4f) - o;
                var d = toTarget.Normalized(); float len = toTarget.Length() * p;
                FxStudySprite(c, "ember-flame", o + d * len * .5f,
                    new Vector2((19f + p * 17f) * growth, len),
                    d.Angle() + MathF.PI / 2f, ink.A * fade * .75f);
            }
            // A ground flame burns for 0.6s at each target, shrinking from 35 px by 24 px per
            // second, times growth.
            if (release is >= 0f and < .6f)
            {
                float h = (35f - release * 24f) * growth;
                FxStudySprite(c, "ember-flame", target + new Vector2(0f, 10f - h * .36f),
                    new Vector2(25f * growth, h * 1.35f), 0f, ink.A * fade);
            }
            FinalStudyImpact(c, target, release, ink, growth);
        }
    }

    private void DrawSelectedSealGuillotine(CanvasItem c, BossFx fx, Vector2 s,
        Vector2[] targets, float t, Color ink)
    {
        float age = t * fx.Duration; float fade = FinalStudyFade(fx, t);
        bool decree = fx.Detail == "Royal decree broken";
        bool rearm = fx.Detail == "Royal seal broken";
        var broken = new Color("66538d", ink.A);
        // A decree uses all three seals. A rearm takes its count from Strength and other events
        // take it from Progress, clamped to 0..3.
        int used = decree ? 3 : Math.Clamp(rearm ? fx.Strength : fx.Progress, 0, 3);
        // Stored seals sit below the boss; used ones break apart one after another.
        if (s != Vector2.Zero)
            for (int n = 0; n < 3; n++)
            {
                var station = s + new Vector2((n - 1) * 28f, 20f);
                // Used seals break apart only for decree or rearm events, each starting 0.035s
                // after the previous one; for other events, used seals are not drawn.
                if ((decree || rearm) && n < used)
                    FinalStudyBrokenSeal(c, station, 20f, FxPhase(age, n * .035f,
                        .55f + n * .035f), ink);
                else if (n >= used) FxStudySprite(c, "royal-seal", station, new(25, 28), 0, ink.A * .95f);
            }
        // Decree: a seal above each party member is pulled back to the boss, and its split lines
        // close as it goes.
        if (decree)
        {
            float p = EaseOut(FxPhase(age, 0f, fx.ImpactTime));
            foreach (var target in FinalStudyPartyTargets(targets, s))
            {
                var from = target + new Vector2(0f, -FinalStudyFallHeight(52f));
                var at = s == Vector2.Zero ? from : from.Lerp(s, p);
                float pull = 1f - p;
                FxLine(c, at + new Vector2(-14f * pull, -17f), at + new Vector2(-14f * pull, 10f),
                    FxDim(broken, pull * .65f)); // Split before convergence.
                FxLine(c, at + new Vector2(14f * pull, -17f), at + new Vector2(14f * pull, 10f),
                    FxDim(broken, pull * .65f));
                FinalStudyBrokenSeal(c, at, 31f, p, ink);
            }
            // Fragments also return to the boss from a point 54 px above the highest party member,
            // centered over the party. They fade in the 0.25s after impact, when the boss takes
            // the hit.
            if (s != Vector2.Zero && FinalStudyPartyTargets(targets, s) is { Length: > 0 } party)
            {
                var origin = new Vector2(party.Average(v => v.X), party.Min(v => v.Y) - 54f);
                var fragments = FxDim(FxLight(ink),
                    1f - FxPhase(age, fx.ImpactTime, fx.ImpactTime + .25f));
                FinalStudyReturn(c, "royal-seal", origin, s,
                    FxPhase(age, .03f, fx.ImpactTime), new(21, 23), fragments, -40);
                FinalStudyImpact(c, s, age - fx.ImpactTime, FxLight(ink));
            }
            return;
        }
        // The guillotine plays only on a Cast release; rearm events end after the seal row.
        if (rearm || fx.Beat != BossFxBeat.Cast || !fx.IsRelease) return;
        // Phases use a study timeline with impact at 0.82, scaled to this effect: the rail fills
        // from 0.37 to 0.62, and the seals fall from 0.65 to impact.
        float fill = EaseOut(FinalStudyPhase(fx, t, .37f, .62f, .82f));
        float falling = EaseOut(FinalStudyPhase(fx, t, .65f, .82f, .82f));
        float studyAge = age - fx.ImpactTime;
        float height = FinalStudyFallHeight(65f);
        var seal = CompactParty ? new Vector2(30f, 30f) : new Vector2(37f, -18f);
        // Rails and falling seals show from the start of the fill until 0.45s after impact.
        if (fill > 0f && studyAge < .45f)
        {
            // Targets whose Y values round to the same 12 px bucket share one rail, spanning their
            // X range plus 25 px on each side.
            foreach (var row in targets.GroupBy(v => MathF.Round(v.Y / 12f)))
            {
                float rail = row.Min(v => v.Y) - height - (CompactParty ? 18 : 11);
                FxLine(c, new Vector2(row.Min(v => v.X) - 25f, rail),
                    new Vector2(row.Max(v => v.X) + 25f, rail), FxDim(broken, fade * fill), 2f);
            }
            foreach (var target in targets)
            {
                // at is the seal's current Y: height above the target when falling is 0, and the
                // target's own Y when falling is 1.
                var at = target.Y - height + falling * height;
                FxStudySprite(c, "royal-seal", new Vector2(target.X, at - (CompactParty ? 5f : 8f)),
                    seal, _menuReducedMotion ? 0f : (1f - falling) * MathF.PI * .15f, ink.A * fade);
                foreach (var sx in new[] {-1, 1}) FxLine(c, target + new Vector2(sx * 14,
                    -height - (CompactParty ? 17f : 10f)), new Vector2(target.X + sx * 14, at - (CompactParty ? 18f : 23)),
                    FxDim(broken, fade * .7f));
            }
        }
        // Impacts run for every target whether or not the rails are still drawn.
        foreach (var target in targets)
            FinalStudyImpact(c, target, studyAge, ink);
    }

    private void DrawSelectedFateFan(CanvasItem c, BossFx fx, Vector2 s,
        Vector2[] targets, float t, Color ink)
    {
        float age = t * fx.Duration; float fade = FinalStudyFade(fx, t);
        // Up to two wager dice show as lit; a "Wager raised" event takes the count from Strength
        // instead of Progress.
        int display = Math.Clamp(fx.Progress, 0, 2);
        if (fx.Detail == "Wager raised") display = Math.Clamp(fx.Strength, 0, 2);
        // The boss ring and its dice stay through non-Cast beats and, on Cast, only until impact.
        if (s != Vector2.Zero && (fx.Beat != BossFxBeat.Cast || age < fx.ImpactTime))
        {
            FinalStudyRing(c, s + new Vector2(0f, 14f), 20f, FxDim(ink, .85f), .5f);
            for (int m = 0; m < 2; m++) FxStudySprite(c, "wager-die",
                s + new Vector2(-13 + m * 26, 40f), new(16f, 16f), (m == 0 ? -1 : 1) * .12f,
                ink.A * (m < display ? 1f : .23f));
        }
        // Only the judgment release launches dice at targets.
        if (!fx.IsRelease || fx.Detail != "boss_judgment") return;
        // On a study timeline with impact at 0.92, dice launch from 0.2 to 0.62, fly down from
        // 0.73 to impact, and flip from 0.65 to 0.81.
        float launch = EaseOut(FinalStudyPhase(fx, t, .2f, .62f, .92f));
        float flight = EaseOut(FinalStudyPhase(fx, t, .73f, .92f, .92f));
        float travel = FinalStudyPhase(fx, t, .65f, .81f, .92f) * MathF.PI;
        float turn = CompactParty ? 25f : 31f;
        // The die's width follows |cos| of the flip angle to fake a turn and never drops below 7
        // px; reduced motion keeps the full width.
        float depth = _menuReducedMotion ? turn : Math.Max(7f, turn * MathF.Abs(MathF.Cos(travel)));
        float hitAge = age - fx.ImpactTime;
        for (int i = 0; i < targets.Length; i++)
        {
            var target = targets[i];
            float centered = (targets.Length - 1) / 2f;
            // Rails sit lower the further a target is from the middle; with five targets the end
            // ones drop 14 px. Compact rows use a small repeating offset from i mod 5.
            float fan = CompactParty ? Math.Abs(i % 5 - 2) * 1.5f
                : Math.Abs(i - centered) * 7f;
            var rail = target + new Vector2(0f, -FinalStudyFallHeight(88f) + fan);
            // Dice rise from the boss to a rail above each target, then fall onto it.
            var origin = s == Vector2.Zero ? rail : s + new Vector2(0f, 25f);
            // The nested Lerp first raises the die to the rail, then drops it from there onto the
            // target.
            var d = origin.Lerp(rail, launch).Lerp(target, flight);
            if (hitAge < .55f)
            {
                // Ghost dice, one per lit wager die, trail beside the main die until 0.55s after
                // impact.
                for (int ghost = 0; ghost < display; ghost++)
                    FxStudySprite(c, "wager-die", d + new Vector2((ghost == 0 ? -1 : 1) * (CompactParty ? 16f : 8f),
                        CompactParty ? -4f - ghost * 4f
                            : -18f - ghost * 4f), Vector2.One * (CompactParty ? 10f
                            : 15f), (ghost == 0 ? -1 : 1) * .24f, ink.A * fade * .78f);
                float slowFlip = _menuReducedMotion ? 0f : (i - centered) * .19f * (1f - flight)
                    + flight * (i % 2 == 0 ? .3f : -.3f);
                FxStudySprite(c, "wager-die", d + new Vector2(0f, -6f),
                    new Vector2(depth, CompactParty ? 25f : 33f), slowFlip, ink.A * fade);
            }
            // With no lit dice, the impact bursts at 70% strength.
            FinalStudyImpact(c, target, hitAge, ink, display == 0 ? .7f : 1f);
        }
    }

    private void DrawSelectedPlagueShroud(CanvasItem c, BossFx fx, Vector2 s,
        Vector2[] targets, float t, Color ink)
    {
        float age = t * fx.Duration;
        bool withering = fx.Detail == "Maximum health withered";
        bool mark = fx.Detail == "Mark turned back" || fx.Beat == BossFxBeat.Return;
        bool allClear = fx.Detail == "Mark dispelled" || mark;
        // Withering fades out over the last 45% of the whole duration; other events use the usual
        // post-impact fade.
        float fade = withering ? 1f - FxPhase(age, fx.Duration * .55f, fx.Duration) : FinalStudyFade(fx, t);
        // The station where returning fragments land is 32 px below the boss anchor.
        var station = s == Vector2.Zero ? Vector2.Zero : s + new Vector2(0f, 32f);
        foreach (var target in targets.Where(v => v != Vector2.Zero && v != s))
        {
            var affected = target + new Vector2(0f, -32f);
            if (allClear)
            {
                // A cleansing column fades at the target; a turned-back mark
                // flies its fragments back to the boss.
                float p = FxPhase(age, 0f, fx.ImpactTime);
                // The column and ring fade as p runs from 0 to 1 up to impact.
                var column = FxDim(new("e6eee1"), ink.A * (1f - p) * .9f);
                c.DrawRect(new Rect2(target + new Vector2(-2f, -47f), new Vector2(4f, 58f)), column, true);
                for (int bit = 0; bit < 5; bit++)
                {
                    // Bits start 0.006s apart.
                    float bitProgress = FxPhase(age, bit * .006f, fx.ImpactTime);
                    var from = target + new Vector2((bit - 2) * 7, -28 - bit * 5);
                    // Fragments fly only when a turned-back mark has a boss station; otherwise
                    // they drift outward and down and fade in place.
                    if (mark && station != Vector2.Zero)
                        FinalStudyReturn(c, "plague-crown", from, station, bitProgress,
                            new(15f, 15f), FxDim(ink, 1f - FxPhase(age, fx.ImpactTime, fx.ImpactTime + .25f)),
                            -36 - bit * 5, new(.15f, .45f, .7f, .55f));
                    else FxStudySprite(c, "plague-crown", from + new Vector2((bit - 2) * bitProgress * 7, bitProgress * 20),
                        new(15F, 15F), 0, ink.A * (1f - bitProgress), false, new(.15f, .45f, .7f, .55f));
                }
                FinalStudyRing(c, target + new Vector2(0f, 10f), 15f + p * 28f,
                    FxDim(ink, 1f - p), .4f);
                // A turned-back mark ends with an impact on the boss.
                if (mark && s != Vector2.Zero) FinalStudyImpact(c, s, age - fx.ImpactTime, ink);
                continue;
            }
            // The crown arcs from the boss down onto the target.
            float p2 = withering ? 1f : EaseOut(FinalStudyPhase(fx, t, .18f, .6f, .9f));
            var from2 = s == Vector2.Zero ? affected + new Vector2(0f, -18f)
                : s + new Vector2(0f, 27f);
            // The crown moves along p2. Withering sets p2 to 1, so the crown starts on the target;
            // other events arc it over 0.18 to 0.6 of a study timeline with impact at 0.9.
            var at = from2.Lerp(affected + new Vector2(0f, 12f), p2);
            // The arc lifts the crown by up to 29 px at mid-flight.
            if (!_menuReducedMotion) at.Y -= MathF.Sin(p2 * MathF.PI) * 29f;
            // Withering shrinks the crown over the first 45% of the duration, down to 52% of its
            // 44 px width.
            float shrink = withering ? FxPhase(age, 0f, fx.Duration * .45f) : 0f;
            float w = 44f * (1f - shrink * .48f);
            FxStudySprite(c, "plague-crown", at + new Vector2(0, -17f), new(w, 31), _menuReducedMotion ? 0f : (1f - p2) * .24f, ink.A * fade);
            FxStudySprite(c, "plague-crown", at + new Vector2(0, 9), new(w * .75f, 48), 0, ink.A * fade * .9f,
                false, new(.12f, .46f, .76f, .54f));
            if (!withering) continue;
            // Up to four health chips darken one by one, with lost = shrink·2 − 0.15·i. At shrink
            // 0.5 the first chip is fully lost and the fourth is at 0.55.
            for (int i = 0; i < Math.Clamp(fx.Strength, 0, 4); i++)
            {
                float lost = Math.Clamp(shrink * 2f - i * .15f, 0f, 1f);
                var p = target + new Vector2(-16 + i * 10, 24);
                c.DrawRect(new Rect2(p, new(7, 5)), FxDim(new("536348"), ink.A * lost), true);
                FxLine(c, p, p + new Vector2(7, 5), FxDim(ink, lost));
            }
            // Eight motes rise 27 px as the crown shrinks and fade; the modulo steps scatter their
            // start points across a 32 by 25 px box.
            if (!_menuReducedMotion) for (int i = 0; i < 8; i++)
                {
                    var p = target + new Vector2(-16 + i * 7 % 32, -17 + i * 11 % 25 - shrink * 27f);
                    c.DrawRect(new Rect2(p.Round(), new(2, 4)), FxDim(ink, (1f - shrink) * .7f), true);
                }
        }
    }
}
