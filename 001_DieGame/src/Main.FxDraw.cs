/*
 * Easing, colour and geometry helpers feed the boss effect drawers that follow, each of which
 * draws one boss action for every target position that is not the zero vector. A drawer derives an
 * age in seconds from the effect and its time t, measures it against the effect's WindupTime,
 * ImpactTime and Duration, and turns those spans into reach, travel and fade values between 0 and
 * 1. FxLine, FxShape and FxThread draw nothing for a fully transparent colour, and lines and
 * thread points snap to whole pixels. A zero source position means the source is unknown, so
 * tethers are skipped or the motion starts from a point above the target.
 */
using System;
using System.Linq;
using Die.Core.Combat;
using Godot;

namespace Die.Game;

// Drawing helpers shared by the boss effects, and the selected drawers of the bog king, silk
// matriarch, mad censer, hex mirror and golem.
public partial class Main
{
    /// <summary>
    /// Cubic ease-out over x clamped to 0..1: progress starts fast and slows, so x = .5 gives 1 -
    /// .125 = .875.
    /// </summary>
    private static float EaseOut(float x) { x = Math.Clamp(x, 0f, 1f); return 1f - (1f - x) * (1f - x) * (1f - x); }
    /// <summary>
    /// RGB stays as it is and alpha is scaled by opacity clamped to 0..1, so an opacity of 2 leaves
    /// alpha unchanged and a negative opacity makes the colour transparent.
    /// </summary>
    private static Color FxDim(Color color, float opacity) => new(color, color.A * Math.Clamp(opacity, 0f, 1f));
    /// <summary>
    /// Each channel moves 45% of the way to white and alpha is kept; a channel of .2 becomes .2 +
    /// .8 * .45 = .56.
    /// </summary>
    private static Color FxLight(Color color) => new(color.R + (1 - color.R) * .45f, color.G + (1 - color.G) * .45f, color.B + (1 - color.B) * .45f, color.A);
    /// <summary>
    /// Endpoints are rounded so thin lines land on whole pixels.
    /// </summary>
    private static void FxLine(CanvasItem c, Vector2 from, Vector2 to, Color color, float width = 1f)
    { if (color.A > 0f) c.DrawLine(from.Round(), to.Round(), color, width); }
    /// <summary>
    /// Returns segments points spaced evenly on the circle, starting at angle phase. The first
    /// point is not repeated at the end, so an outline must close itself, as FxShape does.
    /// </summary>
    private static Vector2[] FxRing(Vector2 center, float radius, int segments = 12, float phase = 0f) =>
        Enumerable.Range(0, segments).Select(i => center + Vector2.FromAngle(phase + i * Mathf.Tau / segments) * radius).ToArray();
    private static void FxShape(CanvasItem c, Vector2[] points, Color color, bool fill)
    {
        // Fewer than three points make no polygon, so such a shape is skipped.
        if (color.A <= 0f || points.Length < 3) return;
        // A filled shape is drawn as a polygon. An outline appends the first point again to close
        // the loop.
        if (fill) c.DrawColoredPolygon(points, color);
        else c.DrawPolyline(points.Append(points[0]).ToArray(), color, 1f);
    }
    /// <summary>A thread from one point towards another, bowed sideways by bend and drawn up to progress.</summary>
    private static void FxThread(CanvasItem c, Vector2 from, Vector2 to, float progress, Color color, float bend)
    {
        progress = Math.Clamp(progress, 0f, 1f);
        // Nothing is drawn at zero progress, for a transparent colour, or when both ends coincide.
        if (progress <= 0f || color.A <= 0f || from == to) return;
        // Thirteen samples cover fractions 0 to progress in twelfths, so a half-drawn thread still
        // has 13 points spread over the first half of its bent path.
        c.DrawPolyline(Enumerable.Range(0, 13).Select(i => WildPathPoint(from, to, i / 12f * progress, bend).Round()).ToArray(), color, 1f);
    }
    /// <summary>A reaction where a boss part breaks apart.</summary>
    private static bool FxBreaking(BossFx fx) => !fx.IsRelease && fx.Beat == BossFxBeat.Impact;

    /// <summary>
    /// Position of value between from and to, clamped to 0..1; value 3 between 2 and 6 gives .25.
    /// The span has a floor of .001, so from == to becomes a sharp step and never divides by zero.
    /// </summary>
    private static float HtmlStep(float value, float from, float to) => Math.Clamp((value - from) / Math.Max(.001f, to - from), 0f, 1f);
    /// <summary>
    /// Unclamped, so a t outside 0..1 extrapolates past the ends.
    /// </summary>
    private static float HtmlLerp(float from, float to, float t) => from + (to - from) * t;
    /// <summary>
    /// Cubic ease-in-out over t clamped to 0..1: 4t³ below the midpoint and its mirror above it, so
    /// t = .25 gives .0625 and t = .75 gives .9375.
    /// </summary>
    private static float HtmlEase(float t) { t = Math.Clamp(t, 0f, 1f); return t < .5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f; }
    /// <summary>
    /// Takes the fractional part of a scaled sine of the index, so the result lies in [0, 1) and
    /// the same index gives the same value on every frame.
    /// </summary>
    private static float HtmlRand(int index) { double value = Math.Sin(index * 12.9898 + 78.233) * 43758.5453; return (float)(value - Math.Floor(value)); }
    private static float HtmlRound(float value) => MathF.Round(value);
    /// <summary>
    /// Snaps to the nearest multiple of 3, with halves going up: 4 becomes 3 and 4.5 becomes 6.
    /// </summary>
    private static float HtmlArcaneSnap(float value) => MathF.Floor(value / 3f + .5f) * 3f;
    /// <summary>The point a Path of the same bend has reached at progress.</summary>
    private static Vector2 HtmlArcanePathTip(Vector2 from, Vector2 to, float progress, float bend)
    {
        // The length has a small floor, so equal endpoints do not divide by zero.
        Vector2 delta = to - from; float length = Math.Max(.0001f, delta.Length());
        // The straight-line point is pushed along the unit perpendicular by sin(progress·π)·bend.
        // The bow is zero at both ends and full at halfway, so progress .5 with bend 10 lies 10
        // units off the midpoint.
        return from.Lerp(to, progress) + new Vector2(-delta.Y, delta.X) / length * MathF.Sin(progress * MathF.PI) * bend;
    }
    /// <summary>
    /// The shard art is 1.3 times as tall as it is wide and is rotated by tilt * .02.
    /// </summary>
    private static void HtmlArcaneShard(BossStudyCanvas h, float x, float y, float size, float alpha, float tilt) =>
        h.Art("mirror-shard", x, y, size, size * 1.3f, tilt * .02f, alpha);

    private void DrawSelectedBogArm(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        // after is the time since impact and stays negative until the impact.
        float age = WildAge(fx, t), after = age - fx.ImpactTime;
        // Reach grows from WindupTime to ImpactTime and is eased, so the sweep decelerates into
        // the impact.
        float reach = EaseOut(FxPhase(age, fx.WindupTime, fx.ImpactTime));
        var mud = WildInk("667e54", ink);
        // One arm is drawn for each row, using the row's left and right ends and its height.
        foreach (var (left, right, y) in WildArmSweepRows(targets))
        {
            // The arm rises beside the row, then sweeps from its left end past its right end.
            float x = HtmlLerp(left - 40f, right + 40f, reach);
            // The arm fades out between .2 and .6 seconds after the impact.
            float fade = 1f - FxPhase(after, .2f, .6f);
            // Without a source position there is no tether. Otherwise a thread runs from the boss
            // to the row's starting point and draws over the windup.
            if (s != Vector2.Zero) FxThread(c, s, new Vector2(left - 40f, y), FxPhase(age, 0, fx.WindupTime + .01f), FxDim(mud, .6f), -30f);
            // The sprite trails 30 units behind the sweep position, and the line below it marks
            // the ground already swept.
            FxStudySprite(c, "bog-arm", new Vector2(x - 30f, y), new Vector2(74f, 26f), 0f, ink.A * fade);
            FxLine(c, new Vector2(left - 30f, y + 4f), new Vector2(x, y + 4f), FxDim(mud, fade * .5f), 3f);
        }
        // Every target sprays mud shards during the half second after the impact.
        foreach (var target in targets.Where(target => target != Vector2.Zero)) WildShards(c, target, FxPhase(after, 0, .5f), mud, 18, 8);
    }

    private void DrawSelectedCocoon(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        float age = WildAge(fx, t);
        var silk = WildInk("cdc9dc", ink);
        foreach (var target in targets.Where(target => target != Vector2.Zero))
        {
            // A rupture detail or a breaking reaction replaces the wrap for that target with the
            // split animation. The split uses 80% of the duration, and continue skips the thread.
            if (fx.Detail == "Cocoon ruptured" || FxBreaking(fx))
            {
                // The cocoon splits and its threads fly off.
                float p = FxPhase(age, 0, fx.Duration * .8f);
                WildSplitSprite(c, "silk-cocoon", target, new Vector2(30f, 48f), p, ink);
                WildShards(c, target, p, silk, 22, 10);
                continue;
            }
            // Otherwise the silk thread travels out to the target. The cocoon appears only from
            // the impact on and fades over the last 30% of the duration.
            float wrap = FxSelectedTravel(fx, t);
            if (s != Vector2.Zero) FxThread(c, s, target, wrap, FxDim(silk, .7f), -24f);
            if (age >= fx.ImpactTime) FxStudySprite(c, "silk-cocoon", target, new Vector2(30f, 48f), 0f, ink.A * (1f - FxPhase(age, fx.Duration * .7f, fx.Duration)));
        }
    }

    private void DrawSelectedCenser(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        float age = WildAge(fx, t);
        var smoke = WildInk("ac90d1", ink);
        foreach (var target in targets.Where(target => target != Vector2.Zero))
        {
            // The mask drifts from the censer to settle over the target's face.
            float p = FxSelectedTravel(fx, t);
            // Without a source the mask starts 30 units above the target. In every case it comes
            // to rest 12 units above the target.
            var at = (s == Vector2.Zero ? target + new Vector2(0, -30f) : s).Lerp(target + new Vector2(0, -12f), p);
            FxStudySprite(c, "incense-mask", at, new Vector2(22f, 32f), 0f, ink.A * (1f - FxPhase(age, fx.Duration * .75f, fx.Duration)));
            // After the impact a smoke ellipse under the target widens and fades.
            if (age >= fx.ImpactTime) WildEllipse(c, target + Vector2.Down * 14, 12 + WildAfter(fx, t) * 20, .4f, FxDim(smoke, WildRetreat(fx, t, 0, .5f)));
        }
    }

    private void DrawSelectedMirror(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        var glass = WildInk("aab9cc", ink);
        foreach (var target in targets.Where(target => target != Vector2.Zero))
        {
            // A shard leaves the mirror along a bent path and shatters on the target.
            float p = FxSelectedTravel(fx, t);
            // Without a source the shard falls from 40 units above the target.
            var from = s == Vector2.Zero ? target + new Vector2(0, -40f) : s;
            // The shard uses the same bend of -20 as the thread below it, so it rides on the
            // thread's tip. It spins with travel and is hidden once travel reaches 1.
            if (p < 1f) FxStudySprite(c, "mirror-shard", WildPathPoint(from, target, p, -20f), new Vector2(12f, 16f), p * 3f, ink.A);
            FxThread(c, from, target, p, FxDim(glass, .5f), -20f);
            WildShards(c, target, FxPhase(WildAfter(fx, t), 0, .5f), glass, 20, 10);
        }
    }

    /// <summary>The golem's core slam: the fist drops on the marked hero, chips fly and a cyan ring spreads.</summary>
    private void DrawSelectedCoreSlamFx(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        // Here the age is t times Duration directly, and after stays negative until the impact.
        float age = t * fx.Duration, after = age - fx.ImpactTime;
        float charge = CoreSlamPhase(age, 0f, fx.ImpactTime);
        // The charge ring under the source shows only before the impact and grows from a radius of
        // 14 to 22 as it charges.
        if (s != Vector2.Zero && after < 0f) CoreSlamRing(c, s + new Vector2(0, 20), 14f + charge * 8f, CoreSlamColor(CoreSlamCyan, ink.A * charge));
        foreach (var target in targets.Where(target => target != Vector2.Zero))
        {
            var top = target + new Vector2(0, -70f);
            // The fist falls from 70 units above the target to 10 above it, between windup and
            // impact.
            var fist = top.Lerp(target + new Vector2(0, -10f), EaseOut(CoreSlamPhase(age, fx.WindupTime, fx.ImpactTime)));
            // The fist stays visible until .3 seconds after the impact.
            if (after < .3f) CoreSlamDiamond(c, fist, 12f, CoreSlamColor(CoreSlamStone, ink.A), true);
            if (after < 0f) continue;
            // The shock ring starts at a radius of 12, grows by 70 units per second and fades over
            // .6 seconds.
            CoreSlamRing(c, target + new Vector2(0, 14), 12f + after * 70f, CoreSlamColor(CoreSlamPale, ink.A * (1f - CoreSlamPhase(after, 0f, .6f))), 2f);
            // Reduced motion skips both the flying chips and the crack line.
            if (_menuReducedMotion) continue;
            foreach (var chip in CoreSlamChips)
            {
                // Each chip's own Start sets how long its flight lasts. A phase of 1 ends the
                // flight and hides the chip.
                float p = CoreSlamPhase(after, 0f, chip.Start);
                if (p >= 1f) continue;
                // The sideways and vertical offsets scale with phase, and the p² term pulls the
                // chip down the screen like gravity.
                var at = target + new Vector2(chip.X * p * .5f, chip.Y * p * .4f + p * p * 60f);
                // A chip is light for the first half of its flight and dark for the second, and it
                // fades as it goes.
                CoreSlamDiamond(c, at, chip.Size * .5f, CoreSlamColor(p < .5f ? CoreSlamLight : CoreSlamDark, ink.A * (1f - p)), true);
            }
            // The crack under the target fades out between .2 and .8 seconds after the impact.
            CoreSlamPath(c, new[] { target + new Vector2(-16, 18), target + new Vector2(-4, 12), target + new Vector2(6, 20), target + new Vector2(18, 14) },
                CoreSlamColor(CoreSlamInk, ink.A * (1f - CoreSlamPhase(after, .2f, .8f))), 2f);
        }
    }
}
