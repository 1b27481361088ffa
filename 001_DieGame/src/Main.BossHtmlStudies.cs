/*
 * Draws boss attack animations on a BossStudyCanvas, each one a function of a single elapsed clock
 * value. Each drawer takes the boss or source position, the target positions and the clock, and
 * turns fixed time breakpoints into progress values through HtmlStep and HtmlEase. It then issues
 * rings, lines, paths, sprites and bursts scaled by those values. DrawHtmlFinal and DrawHtmlWild
 * pick a drawer by fx.Kind and return false for kinds they do not handle, so the caller can draw
 * something else. The drawers that lay out the party read CompactParty, h.Scale and
 * h.ReferenceLayout to shrink offsets.
 */
using System;
using System.Linq;
using Die.Core.Combat;
using Godot;

namespace Die.Game;

public partial class Main
{
    /// <summary>
    /// Bell strike. Rings travel from the source toward each row of targets. Strokes then drop onto
    /// each target, and after clock 860 a ring spreads at each target's feet.
    /// </summary>
    private static void DrawHtmlBell(
        BossStudyCanvas h,
        Vector2 source,
        Vector2[] targets,
        float clock)
    {
        // Every alpha below is multiplied by fade, which falls from 1 to 0 across the 1425–1775
        // window, so nothing of the bell shows after that.
        float fade = 1f - HtmlStep(clock, 1425f, 1775f);
        float windup = HtmlStep(clock, 80f, 650f);
        float struck = HtmlStep(clock, 510f, 860f);
        // Release happens at 860, the end of the struck window. Age counts thousandths of clock
        // past it, so clock 1193 gives an age of 0.333.
        bool released = clock >= 860f;
        float age = Math.Max(0f, clock - 860f) / 1000f;
        // With no targets nothing is drawn.
        if (targets.Length == 0)
        {
            return;
        }
        // A source of exactly Vector2.Zero skips the travelling rings, but the strokes and impact
        // rings on the targets are still drawn.
        if (source != Vector2.Zero)
        {
            // Targets are grouped by exact Y, so each row gets its own set of three rings. Targets
            // whose Y differs by any amount fall into separate rows.
            foreach (var band in targets.GroupBy(target => target.Y))
            {
                // The rings aim 134 above the row. The radius they grow by is half the row's width
                // plus 27, and their centre is the row midpoint shifted right by 34. For targets
                // at X 100 and 300 that gives a spread of 127 and a centre of 234.
                float targetY = band.Key - 134f;
                float spread = (band.Max(target => target.X)
                    - band.Min(target => target.X)) / 2f + 27f;
                float targetCenter = (band.Min(target => target.X)
                    + band.Max(target => target.X)) / 2f + 34f;
                // Ring i starts moving at 400 + 68·i (400, 468 or 536), and all three arrive at
                // 860, so the later rings cover the same path in less time. The middle ring uses
                // the paler colour.
                for (int i = 0; i < 3; i++)
                {
                    float local = HtmlStep(clock, 400f + i * 68, 860f);
                    float strikeY = HtmlLerp(
                        source.Y + 30f,
                        targetY,
                        local);
                    // The radius grows from 26 to 26 + spread as the ring travels. Before release
                    // the alpha is held at 0.65 of fade·windup. After release it drops to zero by
                    // age 0.333, because age is tripled and clamped.
                    h.Ring(
                        HtmlLerp(source.X, targetCenter, local),
                        strikeY,
                        26f + local * spread,
                        i == 1 ? "#fff0cd" : "#d5a55f",
                        fade * windup
                            * (released
                                ? 1f - Math.Clamp(age * 3f, 0f, 1f)
                                : 0.65f),
                        3f,
                        0.11f);
                }
            }
        }
        foreach (var target in targets)
        {
            // The stroke starts 80 above the target and extends down 71 as struck completes,
            // ending 9 above the target. After release it dims from 0.7 to 0.25 of its alpha.
            h.Line(new[]
            {
                new Vector2(target.X, target.Y - 80f),
                new Vector2(
                    target.X,
                    target.Y - 80f + struck * 71f)
            }, "#d5a55f", 4f, fade * struck
                * (released ? 0.25f : 0.7f));
            // The impact ring starts at radius 18 and grows 50 per unit of age. It is gone by age
            // 0.5, where 1 − 2·age reaches zero.
            if (released)
            {
                h.Ring(
                    target.X,
                    target.Y + 21f,
                    18f + age * 50f,
                    "#d5a55f",
                    fade * (1f - Math.Clamp(age * 2f, 0f, 1f)),
                    3f,
                    0.5f);
            }
        }
    }

    /// <summary>
    /// Censer. Three incense strips rise from just below the source to 38 above each target during
    /// the 270–1020 window. Once released, four fixed polylines frame the target.
    /// </summary>
    private static void DrawHtmlCenser(
        BossStudyCanvas h,
        Vector2 source,
        Vector2[] targets,
        float clock)
    {
        float fade = 1f - HtmlStep(clock, 1625f, 1975f);
        float lit = HtmlStep(clock, 100f, 820f);
        float rise = HtmlStep(clock, 270f, 1020f);
        bool released = clock >= 1020f;
        foreach (var target in targets)
        {
            float x = HtmlLerp(source.X, target.X, rise);
            float y = HtmlLerp(source.Y + 18f, target.Y - 38f, rise);
            // The 0.2 floor keeps the strips visible and narrow at clock 0, where lit is still
            // zero.
            float scale = Math.Max(0.2f, lit);
            float alpha = fade * .9f;
            // The lanes sit at −20, 0 and +20 times scale. Each lane samples its own third of the
            // mask: the width 0.25333 is 0.76/3, so the regions start at 0.012, 0.265 and 0.519.
            for (int lane = 0; lane < 3; lane++)
            {
                h.Art(
                    "incense-mask",
                    x + (lane - 1) * 20f * scale,
                    y,
                    20f * scale,
                    78f,
                    0f,
                    alpha,
                    false,
                    new Rect2(
                        0.012f + lane * 0.76f / 3f,
                        0.005f,
                        0.25333333f,
                        0.765f),
                    true);
            }
            // The first two polylines use the 0.9·fade alpha and the last two use plain fade, so
            // they are slightly brighter.
            if (released)
            {
                h.Line(new[]
                {
                    target + new Vector2(-19f, -25f),
                    target + new Vector2(-24f, 10f),
                    target + new Vector2(-9f, 19f)
                }, "#ac90d1", 2f, alpha);
                h.Line(new[]
                {
                    target + new Vector2(19f, -25f),
                    target + new Vector2(24f, 10f),
                    target + new Vector2(9f, 19f)
                }, "#ac90d1", 2f, alpha);
                h.Line(new[]
                {
                    target + new Vector2(-24f, 34f),
                    target + new Vector2(-24f, -18f),
                    target + new Vector2(25f, -18f)
                }, "#ac90d1", 2f, fade);
                h.Line(new[]
                {
                    target + new Vector2(-16f, 27f),
                    target + new Vector2(-24f, 34f),
                    target + new Vector2(-32f, 27f)
                }, "#ac90d1", 2f, fade);
            }
        }
    }

    /// <summary>
    /// Mirror. A gold path links each target's focus to a point beside the source. Then one or
    /// three shards launch along their own paths to that focus and shatter there after clock 1230.
    /// </summary>
    private static void DrawHtmlMirror(
        BossStudyCanvas h,
        BossFx fx,
        Vector2 source,
        Vector2[] targets,
        float clock)
    {
        float fade = 1f - HtmlStep(clock, 1815f, 2165f);
        // The brace variant applies to a release with strength at most 2. It switches to teal,
        // draws a single copy, shrinks the shards and burst, and adds a ground ring.
        bool brace = fx.IsRelease && fx.Strength <= 2;
        float shine = HtmlStep(clock, 120f, 800f);
        float launch = HtmlStep(clock, 970f, 1230f);
        float swirl = HtmlStep(clock, 810f, 950f);
        float hover = fade * HtmlStep(clock, 800f, 870f);
        bool released = clock >= 1230f;
        float age = Math.Max(0f, clock - 1230f) / 1000f;
        // The colour is chosen once per call and used for every launch path.
        string color = brace ? "#86d9ce" : "#ac90d1";
        foreach (var target in targets)
        {
            var focus = target + new Vector2(0f, -31f);
            h.Path(
                focus,
                source + new Vector2(-33f, 10f),
                shine,
                "#d5a55f",
                brace ? 2 : 4,
                fade,
                -47f);
            // Three copies use lanes −1, 0 and 1. The brace variant uses lane 0 only, so its
            // single mirror stays centred.
            int copies = brace ? 1 : 3;
            for (int i = 0; i < copies; i++)
            {
                int lane = brace ? 0 : i - 1;
                // Swirl fans the mirrors out sideways by 35 per lane and down by 20 plus 15 per
                // unit of |lane|. Lane −1 at full swirl sits at (−35, 35) from the source.
                var mirror = source + new Vector2(
                    lane * 35f * swirl,
                    20f + Math.Abs(lane) * 15f * swirl);
                // The hovering shard dims to 40% of hover as launch completes, leaving a faint
                // copy at the mirror.
                HtmlArcaneShard(
                    h,
                    mirror.X,
                    mirror.Y,
                    15f + swirl * 4f,
                    hover * (1f - launch * 0.6f),
                    lane * 5);
                // The same phase (−43, 0 or 43) goes to both h.Path and HtmlArcanePathTip. This
                // keeps the travelling shard on the drawn path; with different phases the two
                // would not line up.
                int phase = lane * 43;
                h.Path(
                    mirror,
                    focus,
                    launch,
                    color,
                    3f,
                    fade * (released
                        ? 1f
                            - Math.Clamp(age * 2.2f, 0f, 1f)
                        : 0.72f),
                    phase);
                // The travelling shard is drawn only while launch is strictly between 0 and 1, so
                // it is absent before launch and after arrival.
                if (launch > 0f && launch < 1f)
                {
                    var tip = HtmlArcanePathTip(
                        mirror,
                        focus,
                        launch,
                        phase);
                    HtmlArcaneShard(
                        h,
                        HtmlArcaneSnap(tip.X),
                        HtmlArcaneSnap(tip.Y),
                        brace ? 7 : 11,
                        fade,
                        lane * 3);
                }
                // After release each copy leaves a shard beside the target, 9 per lane apart. It
                // fades out by age 1/2.2, about 0.455.
                if (released)
                {
                    HtmlArcaneShard(
                        h,
                        target.X + lane * 9f,
                        target.Y - 17f,
                        brace ? 8 : 13,
                        fade * (1f - Math.Clamp(age * 2.2f, 0f, 1f)),
                        lane * 7);
                }
            }
            if (released)
            {
                // The burst is skipped in Reduced mode. The brace ring below is still drawn.
                if (!h.Reduced)
                {
                    h.Burst(target.X, target.Y - 5f, age,
                        brace ? "#86d9ce" : "#aab9cc",
                        brace ? 6 : 14,
                        brace ? 23f : 37f);
                }
                if (brace)
                {
                    h.Ring(target.X, target.Y + 22f, 20f,
                        "#86d9ce", fade * 0.7f, 2f, 0.4f);
                }
            }
        }
    }

    /// <summary>
    /// Dispatches the five final-boss mechanics to their drawers and returns true. Any other kind
    /// returns false and draws nothing.
    /// </summary>
    private bool DrawHtmlFinal(
        BossStudyCanvas h,
        BossFx fx,
        Vector2 b,
        Vector2[] targets,
        float t)
    {
        switch (fx.Kind)
        {
            case BossMechanicKind.Judgment:
                DrawHtmlEmberFan(h, fx, b, targets, t);
                return true;
            case BossMechanicKind.Decree:
                DrawHtmlSealGuillotine(h, fx, b, targets, t);
                return true;
            case BossMechanicKind.AllInFate:
                DrawHtmlFateFan(h, fx, b, targets, t);
                return true;
            case BossMechanicKind.PenanceTremor:
                DrawHtmlPlagueShroud(h, b, targets, t);
                return true;
            case BossMechanicKind.CitadelOath:
                DrawHtmlLockedCity(h, b, targets, t);
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Fade stays at 1 until 220 after impact and reaches zero 820 after it. An impact at 720
    /// therefore fades over 940–1540.
    /// </summary>
    private static float HtmlFinalFade(float t, float impact)
    {
        return 1f - HtmlStep(t, impact + 220f, impact + 820f);
    }

    /// <summary>
    /// The height is returned unchanged unless CompactParty is set and the layout is not the
    /// reference one. In that case it is converted to canvas scale, passed through
    /// FinalStudyFallHeight, and converted back. With Scale 2 and height 98, the result is
    /// FinalStudyFallHeight(196) / 2.
    /// </summary>
    private float HtmlFinalFallHeight(BossStudyCanvas h, float height)
    {
        if (!CompactParty || h.ReferenceLayout)
        {
            return height;
        }
        return FinalStudyFallHeight(height * h.Scale) / h.Scale;
    }

    private static void HtmlFinalFlame(
        BossStudyCanvas h,
        float x,
        float y,
        float size,
        float alpha = 1f,
        float tilt = 0f,
        float widthScale = 1f)
    {
        // A size of zero or less draws no flame.
        if (size <= 0f)
        {
            return;
        }

        // The sprite is shifted down by 0.28 of size and drawn 1.2·widthScale wide and 1.35 tall.
        // The tilt is scaled by 0.008 before use as rotation.
        h.Art("ember-flame", x, y + size * .28f,
            size * 1.2f * widthScale, size * 1.35f, tilt * 0.008f,
            alpha, false, null, true, 1f, 0.5f, 1f);
    }

    /// <summary>
    /// Shared impact effect: an expanding ring, a shard burst and a short flash. It draws only for
    /// an age between 0 and 0.8, so callers can pass a negative age before impact.
    /// </summary>
    private static void HtmlFinalImpact(
        BossStudyCanvas h,
        Vector2 target,
        float age,
        string color,
        float intensity = 1f)
    {
        if (age < 0f || age > 0.8f)
        {
            return;
        }
        float small = 1f - HtmlStep(age, 0f, 0.8f);
        h.Ring(
            target.X,
            target.Y + 22f,
            18f + age * 92f,
            color,
            small * 0.75f,
            3f,
            0.35f);
        // The shard count rounds 14·intensity to the nearest integer. Intensity 0.7 gives 10 and
        // 1.2 gives 17. Reduced mode caps the count at 6 and halves the burst radius.
        int shards = (int)MathF.Floor(14f * intensity + 0.5f);
        h.Burst(
            target.X,
            target.Y - 8f,
            age,
            color,
            h.Reduced ? Math.Min(shards, 6) : shards,
            48f * intensity * (h.Reduced ? 0.5f : 1f));
        // The flash diamond shows only for age below 0.09, with alpha falling from 0.5 to 0, and
        // never in Reduced mode.
        if (!h.Reduced && age < 0.09f)
        {
            h.Diamond(
                target.X,
                target.Y - 8f,
                14f * intensity,
                "#f5e5b7",
                (1f - age / 0.09f) * 0.5f,
                true);
        }
    }

    /// <summary>
    /// Ember fan. A brazier beside the boss charges until 720 with progress meters. Flame beams
    /// then reach out to every target and each target is set alight.
    /// </summary>
    private void DrawHtmlEmberFan(
        BossStudyCanvas h,
        BossFx fx,
        Vector2 b,
        Vector2[] targets,
        float t)
    {
        var brazier = b + new Vector2(35f, -36f);
        float charge = HtmlStep(t, 0f, 720f);
        float elapsed = (t - 720f) / 1000f;
        float fade = HtmlFinalFade(t, 720f);
        // Progress is clamped to 0–3, and each step cuts strength by 12%. At Progress 3 the
        // strength is 0.64, which shrinks the beams, flames and impact shards.
        int measure = Math.Clamp(fx.Progress, 0, 3);
        float strength = 1f - measure * 0.12f;

        // The charge visuals exist only before impact at 720.
        if (t < 720f)
        {
            h.Ring(
                brazier.X,
                brazier.Y + 30f,
                24f + 14f * charge,
                "#a94d45",
                0.65f,
                3f,
                0.45f);
            HtmlFinalFlame(
                h,
                brazier.X,
                brazier.Y + 14f,
                12f + 20f * charge,
                0.85f,
                MathF.Sin(charge * 8f) * 3f);
            for (int meter = 0; meter < 3; meter++)
            {
                // Meter m lights only if it is below measure and t has passed 170 + 150·m (170,
                // 320 or 470). A lit meter turns dark, and the square beneath it fades over the
                // 200 that follow.
                bool lit = meter < measure && t > 170f + meter * 150f;
                h.Rect(
                    brazier.X - 30f + meter * 22f,
                    brazier.Y + 61f,
                    16f,
                    4f,
                    lit ? "#101729" : "#e6b864",
                    0.8f);
                if (lit)
                {
                    h.Rect(
                        brazier.X - 25f + meter * 22f,
                        brazier.Y + 69f,
                        4f,
                        4f,
                        "#dd8249",
                        1f - HtmlStep(
                            t,
                            170f + meter * 150f,
                            370f + meter * 150f));
                }
            }
        }
        // The easing argument is 0 at t 430 and 1 at t 720, so the beams reach full length as
        // impact begins.
        const float travel = 430f;
        const float span = 290f;
        float eased = HtmlEase((t - travel) / span);
        // Beams draw from 430 until elapsed 0.38, which is t 1100.
        if (t > travel && elapsed < 0.38f)
        {
            for (int i = 0; i < targets.Length; i++)
            {
                var target = targets[i];
                // Each later target's impact starts 0.024 age after the previous one, giving a
                // staggered hit down the list.
                float local = elapsed - i * 0.024f;
                float tipY = target.Y - 101f;
                var dx = target.X - brazier.X;
                var dy = tipY - brazier.Y;
                // The beam is anchored at the brazier. Its length is the brazier-to-tip distance
                // times eased, and it is rotated by the vector angle plus π/2 so it points at the
                // tip 101 above the target.
                h.Art(
                    "ember-flame",
                    brazier.X,
                    brazier.Y,
                    (29f + eased * 26f) * strength,
                    new Vector2(dx, dy).Length() * eased,
                    new Vector2(dx, dy).Angle() + MathF.PI / 2f,
                    fade * 0.68f,
                    false,
                    null,
                    true,
                    1f,
                    0.5f,
                    1f);
                // Past 55% of the easing, a second flame drops from the tip to the target,
                // lengthening across the 0.55–1 window.
                if (eased > 0.55f)
                {
                    h.Art(
                        "ember-flame",
                        target.X,
                        tipY,
                        31f * strength,
                        (target.Y - tipY)
                            * HtmlStep(eased, 0.55f, 1f),
                        MathF.PI,
                        fade * 0.9f,
                        false,
                        null,
                        true,
                        1f,
                        0.5f,
                        1f);
                }
                if (local >= 0f)
                {
                    HtmlFinalFlame(
                        h,
                        target.X,
                        target.Y + 12f,
                        (52f - local * 36f) * strength,
                        fade,
                        0f);
                }
                // The impact is called for every target, since HtmlFinalImpact itself ignores
                // negative local.
                HtmlFinalImpact(h, target, local,
                    "#dd8249", strength);
            }
        }
        // After elapsed 0.3 (t 1020) a polyline is drawn at the boss with a fixed 0.7 alpha that
        // does not use fade.
        if (elapsed > 0.3f)
        {
            h.Line(new[]
            {
                b + new Vector2(-30f, 32f),
                b + new Vector2(-18f, 40f),
                b + new Vector2(0f, -18f),
                b + new Vector2(18f, 40f),
                b + new Vector2(30f, 32f)
            }, "#dd8249", 2f, 0.7f);
        }
    }

    /// <summary>
    /// Seal guillotine. Unspent seals sit under the boss during the windup. A bar then hangs above
    /// each row of targets, and a seal falls onto each target at 820.
    /// </summary>
    private void DrawHtmlSealGuillotine(
        BossStudyCanvas h,
        BossFx fx,
        Vector2 b,
        Vector2[] targets,
        float t)
    {
        const float windup = 820f;
        float charge = HtmlStep(t, 0f, windup);
        float elapsed = (t - windup) / 1000f;
        float fade = HtmlFinalFade(t, windup);
        int measure = Math.Clamp(fx.Progress, 0, 3);

        for (int meter = 0; meter < 3; meter++)
        {
            // Only meters at or above measure show a seal, at −50, 0 and +50. Progress 3 shows
            // none and Progress 0 shows all three.
            if (meter >= measure)
            {
                var seat = b + new Vector2((meter - 1) * 50f, 28f);
                // The size pulses from 14 to 17 and back, since sin(charge·π) peaks at charge 0.5.
                float size =
                    14f + MathF.Sin(charge * MathF.PI) * 3f;
                h.Art("royal-seal", seat.X, seat.Y,
                    size * 2.7f, size * 2.7f, 0f, 0.95f);
                if (t < windup)
                {
                    h.Path(
                        seat,
                        b,
                        HtmlStep(t, 150f, 450f),
                        "#66538d",
                        2f,
                        0.6f,
                        -16f);
                }
            }
        }

        // Eased runs over 370–620 and raises the bars. Strike runs over 650–820 and drops the
        // seals.
        const float descent = 370f;
        const float span = 250f;
        float eased = HtmlEase((t - descent) / span);
        float strike = HtmlEase((t - 650f) / 170f);
        float fall = HtmlFinalFallHeight(h, 98f);

        // The drop is drawn from t 370 until elapsed 0.45, which is t 1270.
        if (t > descent && elapsed < 0.45f)
        {
            // Rows are keyed by Y·Scale/12 rounded, so targets a few screen pixels apart share a
            // bar. At Scale 1, Y 100 and 104 both round to 8.
            foreach (var band in targets.GroupBy(
                v => MathF.Round(v.Y * h.Scale / 12f)))
            {
                // The bar sits fall + 27 above the row's highest target. It runs from 36 left of
                // the leftmost target to 100 right of the rightmost.
                float topY = band.Min(v => v.Y) - fall - 27f;
                h.Line(new[]
                {
                    new Vector2(band.Min(v => v.X) - 36f, topY),
                    new Vector2(band.Max(v => v.X) + 100f, topY)
                }, "#66538d", 4f, fade * eased);
            }
            foreach (var target in targets)
            {
                // The seal moves from fall above its resting spot at strike 0 down to target.Y −
                // 12 at strike 1. Its spin eases from 0.15π to 0 over the same window.
                float y = target.Y - 12f - fall + strike * fall;
                float spin = (1f - strike) * MathF.PI * 0.15f;
                h.Art("royal-seal", target.X, y - 12f,
                    55f, 65f, spin, fade, false, null,
                    true);
                // Two cords, 20 either side of the seal, run from bar height down to the seal's
                // top, so they shorten as it falls.
                h.Line(new[]
                {
                    new Vector2(target.X - 20f, target.Y - fall - 26f),
                    new Vector2(target.X - 20f, y - 34f)
                }, "#66538d", 2f, fade * 0.7f);
                h.Line(new[]
                {
                    new Vector2(target.X + 20f, target.Y - fall - 26f),
                    new Vector2(target.X + 20f, y - 34f)
                }, "#66538d", 2f, fade * 0.7f);
            }
        }
        // Impacts are requested for all targets, outside the drop window, and HtmlFinalImpact
        // gates them by elapsed.
        foreach (var target in targets)
        {
            HtmlFinalImpact(h, target,
                elapsed,
                "#66538d");
        }
    }

    /// <summary>
    /// Fate fan. Two wager dice show progress under the boss. A large die per target then fans out,
    /// tumbles and falls onto it at 920.
    /// </summary>
    private void DrawHtmlFateFan(
        BossStudyCanvas h,
        BossFx fx,
        Vector2 b,
        Vector2[] targets,
        float t)
    {
        const float windup = 920f;
        float elapsed = (t - windup) / 1000f;
        float fade = HtmlFinalFade(t, windup);
        // Total is Progress clamped to 0–2. Shown reveals trailing dice at t 280 and 470 but never
        // more than total.
        int total = Math.Clamp(fx.Progress, 0, 2);
        int shown = Math.Min(
            total,
            (t > 280f ? 1 : 0) + (t > 470f ? 1 : 0));

        if (t < windup)
        {
            h.Ring(
                b.X,
                b.Y + 22f,
                30f,
                "#e6b864",
                0.85f,
                3f,
                0.5f);
            // Under-boss die i is bright only if i < total and t has passed 260 + 190·i; otherwise
            // it is drawn at 0.23 alpha.
            for (int i = 0; i < 2; i++)
            {
                h.Art(
                    "wager-die",
                    b.X + (i - 0.5f) * 40f,
                    b.Y + 65f,
                    24f,
                    24f,
                    (i == 0 ? -1f : 1f) * 0.12f,
                    i < total && t > 260f + i * 190f
                        ? 1f
                        : 0.23f);
            }
        }

        // Fan spreads the dice over 200–620 and scatter drops them over 730–920. Tumble turns 0 to
        // π over 650–810.
        float fan = HtmlEase((t - 200f) / 420f);
        float scatter = HtmlEase((t - 730f) / 190f);
        float tumble = HtmlStep(t, 650f, 810f) * MathF.PI;
        // The width follows |cos(tumble)|: 46 at either end of the tumble and clamped to 10 at the
        // midpoint, where the cosine is 0, so the die looks flipped edge-on.
        float flatten = Math.Max(
            10f,
            46f * MathF.Abs(MathF.Cos(tumble)));
        float descend = HtmlFinalFallHeight(h, 132f);
        foreach (var band in targets.GroupBy(
            v => MathF.Round(v.Y * h.Scale / 12f)))
        {
            var ordered = band.ToArray();
            // With three targets in a row the centre is 1, so the outer dice get one unit of
            // separation and the middle none.
            float center = (ordered.Length - 1) / 2f;
            for (int i = 0; i < ordered.Length; i++)
            {
                var target = ordered[i];
                // Compact layouts use 1.5/Scale per step instead of 10, keeping the stagger small
                // in screen terms.
                float separate = Math.Abs(i - center)
                    * (CompactParty && !h.ReferenceLayout
                        ? 1.5f / h.Scale
                        : 10f);
                float startX = HtmlLerp(b.X, target.X, fan);
                // The die starts descend + 10 above the target, lowered by separate. Scatter then
                // moves it down by descend − separate, so it always lands at target.Y − 10
                // whatever separate is.
                float targetY = target.Y - 10f - descend;
                float startY = targetY + separate;
                float finalY = startY + scatter * (descend - separate);
                // Dice draw until elapsed 0.55 (t 1470), while the impact below continues on its
                // own age.
                if (elapsed < 0.55f)
                {
                    for (int trail = 0; trail < shown; trail++)
                    {
                        h.Art(
                            "wager-die",
                            startX + (trail == 0 ? -12f : 12f),
                            finalY - 26f - trail * 5,
                            22f,
                            22f,
                            (trail == 0 ? -1f : 1f) * 0.24f,
                            fade * 0.78f);
                    }
                    // The rotation fades from a fan tilt of 0.19 per step away from centre to an
                    // alternating ±0.3 as scatter completes.
                    h.Art(
                        "wager-die",
                        startX,
                        finalY - 9f,
                        flatten,
                        49f,
                        (i - center) * 0.19f
                            * (1f - scatter)
                            + scatter * (i % 2 == 0 ? 0.3f : -0.3f),
                        fade,
                        false,
                        null,
                        true);
                }
                // With no progress the impact is weakened to 0.7, giving 10 shards instead of 14.
                HtmlFinalImpact(
                    h,
                    target,
                    elapsed,
                    "#e6b864",
                    total == 0 ? 0.7f : 1f);
            }
        }
    }

    /// <summary>
    /// Plague shroud. A crown arcs from below the boss to above each target, then settles there at
    /// 900 and sheds rising drops.
    /// </summary>
    private static void DrawHtmlPlagueShroud(
        BossStudyCanvas h,
        Vector2 b,
        Vector2[] targets,
        float t)
    {
        const float cast = 900f;
        float age = (t - cast) / 1000f;
        float fade = HtmlFinalFade(t, cast);
        float lift = HtmlEase((t - 180f) / 420f);
        foreach (var target in targets)
        {
            var mass = target + new Vector2(0f, -48f);
            float x = HtmlLerp(b.X, mass.X, lift);
            // Subtracting sin(lift·π)·44 lifts the mid-flight position by up to 44, so the crown
            // travels in an arc rather than a straight line.
            float y = HtmlLerp(b.Y + 64f, mass.Y + 18f,
                lift) - MathF.Sin(lift * MathF.PI) * 44f;
            // The flying crown is drawn from t 180 until age 0.7 (t 1600).
            if (t > 180f && age < 0.7f)
            {
                // After the cast, width shrinks by up to 48% over the first 0.4 of age, from 66 to
                // about 34.
                float burst = age > 0f
                    ? HtmlStep(age, 0f, 0.4f)
                    : 0f;
                float width = 66f * (1f - burst * 0.48f);
                h.Art(
                    "plague-crown",
                    x,
                    y - 25f,
                    width,
                    46f,
                    (1f - lift) * 0.24f,
                    fade);
                // The second sprite uses only the lower 54% of the texture, stretched taller, as a
                // trailing body.
                h.Art(
                    "plague-crown",
                    x,
                    y + 13f,
                    width * 0.75f,
                    72f,
                    0f,
                    fade * 0.9f,
                    false,
                    new Rect2(0.12f, 0.46f, 0.76f, 0.54f),
                    true);
            }
            // Before the cast the resting crown and drops are skipped.
            if (age < 0f)
            {
                continue;
            }
            h.Art("plague-crown", mass.X, mass.Y - 6.65f,
                47.5f, 39.9f, 0f, fade);
            if (age < 0.6f)
            {
                // Eight drops are placed with HtmlRand inside a 48 by 38 box around the target.
                // They rise 40 per unit of age and are gone by age 0.6.
                for (int drop = 0; drop < 8; drop++)
                {
                    h.Rect(
                        target.X - 24f + HtmlRand(drop + 21) * 48f,
                        target.Y - 25f
                            + HtmlRand(drop + 13) * 38f
                            - age * 40f,
                        4f,
                        6f,
                        "#9cad65",
                        (1f - age / 0.6f) * 0.7f);
                }
            }
        }
    }

    /// <summary>
    /// Locked city. Three rings tighten on the boss. A gear per target then descends from the boss,
    /// is struck down at 850, and each target takes a heavier impact.
    /// </summary>
    private void DrawHtmlLockedCity(
        BossStudyCanvas h,
        Vector2 b,
        Vector2[] targets,
        float t)
    {
        float age = (t - 850f) / 1000f;
        float fade = HtmlFinalFade(t, 850f);
        float gather = HtmlStep(t, 0f, 540f);
        // The rings are stacked 31 apart with radii 34, 31 and 28, and each contracts by 8 as
        // gather completes at 540.
        for (int i = 0; i < 3; i++)
        {
            h.Ring(
                b.X,
                b.Y - 34f + i * 31,
                34 - i * 3 - gather * 8f,
                "#e6b864",
                0.75f,
                3f,
                0.3f);
        }

        // Descent carries the gears sideways from the boss over 240–600. Strike drops them over
        // 670–850.
        float descent = HtmlEase((t - 240f) / 360f);
        float strike = HtmlEase((t - 670f) / 180f);
        float fall = HtmlFinalFallHeight(h, 126f);
        // Gears draw until age 0.75 (t 1600).
        if (age < 0.75f)
        {
            foreach (var band in targets.GroupBy(
                v => MathF.Round(v.Y * h.Scale / 12f)))
            {
                var ordered = band.ToArray();
                float center = (ordered.Length - 1) / 2f;
                for (int i = 0; i < ordered.Length; i++)
                {
                    var target = ordered[i];
                    float separate = Math.Abs(i - center)
                        * (CompactParty && !h.ReferenceLayout
                            ? 1.5f / h.Scale
                            : 7f);
                    float x = HtmlLerp(b.X, target.X, descent);
                    // Before the strike each gear sits fall + 23 above its target, lowered by
                    // separate. After the strike it sits at target.Y − 23 regardless of separate.
                    float y = target.Y - 23f - fall + separate
                        + strike * (fall - separate);
                    h.Art(
                        "clock-gear",
                        x,
                        y,
                        66f,
                        49f,
                        (i - center) * 0.09f + strike * 0.11f,
                        fade,
                        false,
                        null,
                        true);
                }
            }
        }
        foreach (var target in targets)
        {
            // Intensity 1.2 makes the impact larger, with 17 shards instead of 14.
            HtmlFinalImpact(
                h,
                target,
                age,
                "#7186a2",
                1.2f);
        }
    }

    /// <summary>
    /// Dispatches the wild mechanics. Three of them are drawn per target, while the bog drawer
    /// receives the whole array. Unhandled kinds return false.
    /// </summary>
    private bool DrawHtmlWild(
        BossStudyCanvas h,
        BossFx fx,
        Vector2 b,
        Vector2[] targets,
        float t)
    {
        switch (fx.Kind)
        {
            case BossMechanicKind.Predation:
                foreach (var target in targets)
                {
                    DrawHtmlHunt(h, target, t);
                }
                break;
            case BossMechanicKind.RoyalJelly:
                foreach (var target in targets)
                {
                    DrawHtmlJelly(h, b, target, t);
                }
                break;
            case BossMechanicKind.BogEmbrace:
                DrawHtmlBog(h, fx, b, targets, t);
                break;
            case BossMechanicKind.SilkBindings:
                foreach (var target in targets)
                {
                    DrawHtmlSilk(h, b, target, t);
                }
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// Hunt. Warning brackets appear at once. Claws then close in from both sides and drop onto the
    /// target, and a slash lands at 990.
    /// </summary>
    private static void DrawHtmlHunt(
        BossStudyCanvas h,
        Vector2 target,
        float clock)
    {
        float fade = 1f - HtmlStep(clock, 1780f, 2100f);
        // The warning reaches its 0.9 alpha by 220 and fades with the rest from 1780.
        float warn = HtmlStep(clock, 0f, 220f) * fade * .9f;
        h.Line(new[]
        {
            target + new Vector2(-31f, -52f),
            target + new Vector2(-42f, -40f),
            target + new Vector2(-31f, -26f)
        }, "#dfb365", 4f, warn);
        h.Line(new[]
        {
            target + new Vector2(31f, -52f),
            target + new Vector2(42f, -40f),
            target + new Vector2(31f, -26f)
        }, "#dfb365", 4f, warn);
        h.Rect(target.X - 9f,
            target.Y + 18f,
            18f,
            5f,
            "#dfb365",
            warn);

        const float windup = 390f;
        const float slashAt = 990f;
        // As s goes from 0 at 390 to 1 at 990, the claws close from 110 out (93 + 17) to 17 either
        // side.
        float s = HtmlStep(clock, windup, slashAt);
        float distance = (1f - HtmlEase(s)) * 93f + 17f;
        float impactY = target.Y - 15f;
        float impactWidth = -18f;
        foreach (int side in new[] { -1, 1 })
        {
            float x = target.X + side * distance;
            // The claws hold 113 above the target until s reaches 0.65, then fall to impactY over
            // the remaining 35%. At s 0.825 the eased argument is 0.5.
            float y = HtmlLerp(
                target.Y - 113f,
                impactY,
                HtmlEase(Math.Clamp((s - 0.65f) / 0.35f, 0f, 1f)));
            // Claws and their guide lines appear only from the windup on. The claw fades out
            // across 1060–1400, and side 1 passes true so that claw is drawn with the opposite
            // setting.
            if (clock >= windup)
            {
                h.Art("hunt-claw", x, y, impactWidth, 77f, 0f,
                    (1f - HtmlStep(clock, 1060f, 1400f)) * 0.96f,
                    side == 1);
                h.Line(new[]
                {
                    target + new Vector2(side * 110f, -92f),
                    new Vector2(x + side * 15f, y + 22f)
                }, "#dfb365", 3f, (1f - s) * 0.55f);
            }
        }
        // Everything after this line belongs to the slash, so it is skipped before 990.
        if (clock < slashAt)
        {
            return;
        }

        // Age here is in clock units. It is divided by 1000 for Burst, and the flash shows only
        // for its first 45 units.
        float age = clock - slashAt;
        h.Art("hunt-claw", target.X, target.Y - 6f,
            48.96f,
            66.64f,
            0f,
            1f - HtmlStep(age, 170f, 640f), true);
        h.Burst(target.X, target.Y - 8f, age / 1000f,
            "#dfb365", h.Reduced ? 7 : 14, 36f);
        if (!h.Reduced && age < 45f)
        {
            h.Diamond(target.X, target.Y - 10f, 30f,
                "#dedbcc", 0.35f, true);
        }
    }

    /// <summary>
    /// Draws the jelly sprite 9·sy above the given point, so vertical squashing keeps the body
    /// sitting on the same base.
    /// </summary>
    private static void HtmlJellyBody(
        BossStudyCanvas h,
        float x,
        float y,
        float sx = 1f,
        float sy = 1f,
        float alpha = 1f)
    {
        h.Art("royal-jelly", x, y - 9f * sy,
            76f * sx, 72f * sy, 0f, alpha, false, null, true);
    }

    /// <summary>
    /// Draws a ring of shards flying out and falling. Age is in clock units and the whole effect
    /// lasts 760, with alpha falling to zero as life reaches 1.
    /// </summary>
    private static void HtmlWildShards(
        BossStudyCanvas h,
        float x,
        float y,
        float age,
        string color,
        int count = 12,
        float radius = 62f,
        float alpha = 1f)
    {
        if (age < 0f)
        {
            return;
        }
        float life = Math.Clamp(age / 760f, 0f, 1f);
        for (int i = 0; i < count; i++)
        {
            // Angles are evenly spaced from 0.25 rad, so a count of 8 places a shard every π/4.
            // HtmlRand then varies each distance between 65% and 100% of the radius.
            float angle = (float)i / count * MathF.PI * 2f + 0.25f;
            float dist = radius * HtmlEase(life)
                * (0.65f + HtmlRand(i + 37) * 0.35f);
            // Positions are rounded to the nearest multiple of 3 (100 becomes 99 and 101 becomes
            // 102). Vertical travel is squashed to 65%, and a life²·32 drop is added.
            float px = MathF.Floor((x + MathF.Cos(angle) * dist) / 3f + 0.5f) * 3f;
            float py = MathF.Floor((y + MathF.Sin(angle) * dist * 0.65f + life * life * 32f) / 3f + 0.5f) * 3f;
            h.Poly(new[]
            {
                new Vector2(px - 6, py - 4),
                new Vector2(px + 3, py - 7),
                new Vector2(px + 7, py + 4),
                new Vector2(px - 3, py + 6)
            }, color, alpha * (1f - life), false, 2f);
        }
    }

    /// <summary>
    /// Royal jelly. A blob stretches from beside the source to the target along a tether during
    /// 410–1190, then wobbles in place and sheds shards.
    /// </summary>
    private static void DrawHtmlJelly(
        BossStudyCanvas h,
        Vector2 source,
        Vector2 target,
        float clock)
    {
        float fade = 1f - HtmlStep(clock, 2130f, 2380f);
        float reach = HtmlStep(clock, 410f, 1190f);
        // Only x is eased, while y follows reach linearly, so the blob curves on its way.
        float x = HtmlLerp(source.X + 64f, target.X, HtmlEase(reach));
        float y = HtmlLerp(source.Y + 24f, target.Y, reach);
        if (clock < 1190f)
        {
            float tether = 22f * (1f - reach) + 3f;
            h.Line(new[]
            {
                source + new Vector2(58f, 26f),
                source + new Vector2(123f, 38f),
                new Vector2(x, y + 10f)
            }, "#278c91", tether + 8f, .9f);
            h.Line(new[]
            {
                source + new Vector2(60f, 22f),
                source + new Vector2(122f, 30f),
                new Vector2(x, y + 3f)
            }, "#79d7b4", tether * 0.65f, 0.8f);
            // The body starts at 42% width and widens to full size on arrival.
            HtmlJellyBody(h, x, y,
                0.42f + 0.58f * reach, 1f, 0.9f);
        }
        else
        {
            // On arrival the body is pushed 11 right, widened 26% and squashed 20%, and settles
            // back by 1510 while fading with the rest from 2130.
            float burst = 1f - HtmlStep(clock, 1190f, 1510f);
            HtmlJellyBody(h, target.X + burst * 11f,
                target.Y, 1f + burst * 0.26f,
                1f - burst * 0.2f, fade);
            // The shards start counting at 1190, so their 760-long life ends near 1950.
            HtmlWildShards(h, target.X,
                target.Y + 12f,
                clock - 1190f, "#79d7b4", 8, 34f);
        }
    }

    /// <summary>
    /// Draws a jointed arm as two segments, from→elbow and elbow→tip. The first uses the left 64%
    /// of the texture and the second the right 58%, so the two regions overlap between 0.42 and
    /// 0.64.
    /// </summary>
    private static void HtmlBogArm(
        BossStudyCanvas h,
        Vector2 from,
        Vector2 elbow,
        Vector2 tip,
        float width = 30f,
        float alpha = 1f)
    {
        HtmlBogArmSegment(h, from, elbow, width, 1.55f,
            new Rect2(0f, 0f, 0.64f, 1f), alpha);
        HtmlBogArmSegment(h, elbow, tip, width, 2.1f,
            new Rect2(0.42f, 0f, 0.58f, 1f), alpha);
    }
}
