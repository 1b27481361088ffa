/*
 * Draws the animated effect studies for several selected boss mechanics onto a CanvasItem.
 * DrawSelectedWildFx sends each effect to a per-boss drawer by fx.Kind and returns false for kinds
 * it has no drawer for. Each drawer turns the normalized time t into seconds as t * fx.Duration.
 * It then picks a branch from fx.Beat and fx.Detail, and animates sprites, threads, ellipses and
 * shards between the source anchor s and each target. A source of Vector2.Zero means there is no
 * source anchor, so source-relative pieces are skipped. DrawSelectedBossPortrait draws the
 * BronzeCandidate portrait as a shaking bell.
 */
using System;
using System.Linq;
using Die.Core.Combat;
using Godot;

namespace Die.Game;

public partial class Main : Node2D
{
    private void DrawSelectedLockedCity(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        // t is a fraction of the effect, so age is in seconds; every later phase window is
        // measured against it.
        float age = t * fx.Duration;
        bool delayed = fx.Beat == BossFxBeat.Delay || fx.Detail == "Collapse delayed";
        bool collapse = fx.IsRelease && fx.Detail == "boss_collapse";
        // A delayed collapse fades over the last 35% of its duration. With a 2 s duration, the
        // phase runs from 1.3 s to 2 s.
        float fade = delayed ? 1f - FxPhase(age, fx.Duration * .65f, fx.Duration) : FinalStudyFade(fx, t);
        // The windup is measured against the study's .9 s impact, so the ring shrink finishes at
        // the study's .54 s as this effect's impact time scales it.
        float windup = FxPhase(age, 0, fx.ImpactTime * .54f / .9f);
        // The stacked rings need a source anchor, because they are positioned from s.
        if (s != Vector2.Zero)
        {
            // The three rings sit 21 px apart, starting 23 px above the source, with radii 23, 21
            // and 19. Outside the delayed case, windup shrinks each radius by up to 5. Only the
            // delayed case lights the top ring and adds a small marker ring 35 px to its right.
            for (int i = 0; i < 3; i++)
            {
                bool lit = delayed && i == 0;
                Vector2 o = s + new Vector2(0, -23 + i * 21);
                Color ringInk = lit ? FxLight(ink) : FxDim(new("e6b864"), ink.A * .75f);
                FinalStudyRing(c, o, 23f - i * 2 - (delayed ? 0 : windup * 5f), ringInk, .30f);
                if (lit) FxShape(c, FxRing(o + new Vector2(35, 0), 5f, 4, 0), FxLight(ink), true);
            }
        }
        // Falling gears appear only for a collapse release or a delayed collapse; any other effect
        // stops after the rings.
        if (!collapse && !delayed) return;
        Vector2[] ts = delayed ? FinalStudyPartyTargets(targets, s) : targets;
        // A delayed collapse raises the gears over the first 42% of its duration. Otherwise the
        // rise follows the study phase window.
        float rise = delayed ? EaseOut(FxPhase(age, 0, fx.Duration * .42f)) : EaseOut(FinalStudyPhase(fx, t, .24f, .60f, .9f));
        // impact stays 0 while delayed, so the gears hang at their fall positions instead of
        // landing.
        float impact = delayed ? 0 : EaseOut(FinalStudyPhase(fx, t, .67f, .9f, .9f));
        float after = age - fx.ImpactTime;
        // Gears show for the whole of a delayed collapse, but only until .75 s after impact
        // otherwise.
        if (delayed || after < .75f) for (int i = 0; i < ts.Length; i++)
        {
            var target = ts[i];
            float center = (ts.Length - 1) / 2f;
            // distance lowers each gear's starting height by its offset from the middle. In a
            // compact party, columns repeat every five: i=0 gives 3 and i=2 gives 0. With four
            // targets the center is 1.5, so i=0 gives 7.5.
            float distance = CompactParty ? Mathf.Abs(i % 5 - 2) * 1.5f : Mathf.Abs(i - center) * 5f;
            Vector2 fall = target + new Vector2(0, -FinalStudyFallHeight(85f) + distance);
            // Gears leave from 30 px below the source, or from their fall point when there is no
            // source.
            Vector2 raised = s == Vector2.Zero ? fall : s + new Vector2(0, 30);
            // Two chained lerps apply here: raised to fall by rise, then toward 2 px above the
            // target by impact.
            Vector2 o = raised.Lerp(fall, rise).Lerp(target + new Vector2(0, -2), impact);
            // From .55 to .95 s after impact, each gear is pulled back toward the source.
            if (!delayed && after > .55f && s != Vector2.Zero) o = o.Lerp(s + new Vector2(0, 30), EaseOut(FxPhase(after, .55f, .95f)));
            // The tilt fans out by index around the center and gains up to .11 rad on impact.
            // Reduced motion removes all rotation.
            FxStudySprite(c, "clock-gear", o, CompactParty ? new(33, 24) : new(44, 33), _menuReducedMotion ? 0 : (i - center) * .09f + impact * .11f, ink.A * fade);
            if (delayed)
            {
                // Only delayed gears get a tether line from the source and a surrounding ring,
                // both faded with fade.
                if (s != Vector2.Zero) FxLine(c, s + new Vector2(0, 27), o + new Vector2(0, -11), FxDim(ink, fade * .7f));
                FinalStudyRing(c, o, 25, FxDim(FxLight(ink), fade * .8f), .22f);
            }
        }
        if (!collapse) return;
        // The impact bursts use the original targets, not the party targets that a delayed
        // collapse substitutes.
        foreach (var target in targets) FinalStudyImpact(c, target, after, ink, 1.2f);
    }

    /// <summary>
    /// Returns true once a drawer has handled the effect. For any other kind it returns false,
    /// leaving the caller to draw it.
    /// </summary>
    private bool DrawSelectedWildFx(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        switch (fx.Kind)
        {
            case BossMechanicKind.RellicksHunt: DrawSelectedHunt(c, fx, s, targets, t, ink); break;
            case BossMechanicKind.RoyalJelly: DrawSelectedJelly(c, fx, s, targets, t, ink); break;
            case BossMechanicKind.Skorn: DrawSelectedLich(c, fx, s, targets, t, ink); break;
            case BossMechanicKind.BronzeCandidate: DrawSelectedBell(c, fx, s, targets, t, ink); break;
            case BossMechanicKind.Nyvrrc: DrawSelectedBogArm(c, fx, s, targets, t, ink); break;
            case BossMechanicKind.WebMother: DrawSelectedCocoon(c, fx, s, targets, t, ink); break;
            case BossMechanicKind.Marivale: DrawSelectedCenser(c, fx, s, targets, t, ink); break;
            case BossMechanicKind.Axiom: DrawSelectedMirror(c, fx, s, targets, t, ink); break;
            default: return false;
        }
        return true;
    }

    /// <summary>
    /// Combines the hex color with ink's alpha, scaled by the opacity clamped to 0..1.
    /// </summary>
    private static Color WildInk(string hex, Color ink, float opacity = 1) => new(new Color(hex), ink.A * Math.Clamp(opacity, 0, 1));
    private static float WildAge(BossFx fx, float t) => t * fx.Duration;
    /// <summary>
    /// Gives the seconds since impact, clamped to 0, so any time before impact reads as 0.
    /// </summary>
    private static float WildAfter(BossFx fx, float t) => Math.Max(0, WildAge(fx, t) - fx.ImpactTime);
    /// <summary>
    /// Gives a fade multiplier: one minus the phase of the post-impact time between hold and end
    /// seconds.
    /// </summary>
    private static float WildRetreat(BossFx fx, float t, float hold, float end) => 1 - FxPhase(WildAfter(fx, t), hold, end);
    /// <summary>
    /// Points are rounded to whole pixels before drawing.
    /// </summary>
    private static void WildPolyline(CanvasItem c, Vector2[] points, Color ink, float width = 1) => c.DrawPolyline(points.Select(p => p.Round()).ToArray(), ink, width);
    private static void WildEllipse(CanvasItem c, Vector2 center, float radius, float squash, Color ink, float width = 1)
    {
        // Builds a 20-point ring and scales its vertical offsets by squash. The first point is
        // appended again so the polyline closes.
        var ring = FxRing(center, radius, 20, 0).Select(p => center + (p - center) * new Vector2(1, squash)).ToArray();
        WildPolyline(c, ring.Append(ring[0]).ToArray(), ink, width);
    }
    private static Vector2 WildPathPoint(Vector2 from, Vector2 to, float p, float bend)
    {
        var line = from.Lerp(to, p); var dir = (to - from).Normalized();
        // The sideways offset is sin(p·π)·bend, which is zero at both ends. At p=.5 with bend -13,
        // the point sits 13 px to the opposite side of the path.
        return line + dir.Orthogonal() * MathF.Sin(p * MathF.PI) * bend;
    }
    private static void WildShards(CanvasItem c, Vector2 center, float p, Color ink, float radius = 27, int count = 10)
    {
        // Shards draw only while p is strictly between 0 and 1.
        if (p <= 0 || p >= 1) return;
        for (int i = 0; i < count; i++)
        {
            // The angles are evenly spaced and offset by .25 rad.
            var dir = Vector2.FromAngle(i * Mathf.Tau / count + .25f);
            // This is a cubic ease-out; at p=.5 the shards have covered .875 of their radius.
            float distance = 1 - MathF.Pow(1 - p, 3);
            // The spread is flattened to .65 vertically, and i%4 varies the reach from .65 to .98
            // of radius. The shards also sink by p²·12 px, and their alpha falls to 1-p.
            var o = center + dir * new Vector2(1, .65f) * (radius * distance * (.65f + i % 4 * .11f)) + Vector2.Down * p * p * 12;
            FxShape(c, new[] { o + new Vector2(-3, -1), o + new Vector2(1, -3), o + new Vector2(3, 1), o + new Vector2(-1, 3) }, FxDim(ink, 1 - p), true);
        }
    }
    private static void WildCross(CanvasItem c, Vector2 at, float r, Color ink)
    {
        FxLine(c, at + new Vector2(-r, -r), at + new Vector2(r, r), ink, 2);
        FxLine(c, at + new Vector2(r, -r), at + new Vector2(-r, r), ink, 2);
    }
    private Vector2 WildPart(BossFx fx, BossPartKind kind)
    {
        // Takes the last living enemy owned by this boss with the given part. It returns Zero when
        // there is none, which callers treat as absent.
        var match = _enemies.LastOrDefault(e => e.BossOwnerId == fx.BossId && e.BossPart == kind && e.IsAlive);
        return match == null ? Vector2.Zero : BossFxAnchor(match.Id);
    }
    private void WildSplitSprite(CanvasItem c, string key, Vector2 at, Vector2 size, float p, Color ink, Rect2? crop = null)
    {
        // The crop is in normalized texture units, so the default rectangle covers the whole
        // sprite.
        var source = crop ?? new Rect2(0, 0, 1, 1);
        foreach (int side in new[] { -1, 1 })
        {
            // Each side draws its own half of the crop. As p grows, the halves drift apart by p·11
            // px, sink p·5 px, turn ±p·.25 rad and fade out.
            var half = new Rect2(source.Position.X + (side < 0 ? 0 : source.Size.X / 2), source.Position.Y, source.Size.X / 2, source.Size.Y);
            FxStudySprite(c, key, at + new Vector2(side * (size.X / 4 + p * 11), p * 5), new(size.X / 2, size.Y), side * p * .25f, ink.A * (1 - p), false, half);
        }
    }
    private static void WildHuntMark(CanvasItem c, Vector2 at, Color ink)
    {
        WildPolyline(c, new[] { at + new Vector2(-14f, -23), at + new Vector2(-19, -17), at + new Vector2(-14, -11) }, ink, 2);
        WildPolyline(c, new[] { at + new Vector2(14, -23), at + new Vector2(19, -17), at + new Vector2(14, -11) }, ink, 2);
        FxLine(c, at + new Vector2(-4f, -19), at + new Vector2(4f, -19), ink, 2);
    }
    /// <summary>
    /// During windup, the horizontal reach eases from 52 px down to 8 px. The last 35% of windup
    /// lowers the claw from -36 to -5.
    /// </summary>
    private static Vector2 WildHuntClawOffset(BossFx fx, float age, int side = 1)
    {
        float windup = FxPhase(age, fx.WindupTime, fx.ImpactTime);
        float reach = 44 * (1 - EaseOut(windup)) + 8;
        float descent = EaseOut(FxPhase(windup, .65f, 1f));
        return new Vector2(side * reach, -36 + descent * 31);
    }

    private void DrawSelectedHunt(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        float age = WildAge(fx, t);
        var warn = WildInk("dfb365", ink);
        if (fx.Detail == "Pack weakened" || FxBreaking(fx))
        {
            if (s == Vector2.Zero) return;
            // The claw count is (Strength+1)/2 clamped to 1..2, so Strength 1 gives one claw and 3
            // or more gives two.
            float p = FxPhase(age, 0, fx.Duration * .8f); int shards = Math.Clamp((fx.Strength + 1) / 2, 1, 2);
            for (int i = 0; i < shards; i++)
            {
                var o = s + new Vector2(i == 0 ? -20f : 20f, -18);
                WildSplitSprite(c, "hunt-claw", o, new(19f, 18f), p, ink);
                WildCross(c, o, 8, WildInk("9be5c9", ink, 1 - p));
            }
            return;
        }
        foreach (var target in targets)
        {
            WildHuntMark(c, target, warn);
            // A Charge beat shows only the hunt marks.
            if (fx.Beat == BossFxBeat.Charge) continue;
            float travel = FxSelectedTravel(fx, t);
            if (age >= fx.WindupTime)
            {
                // The side claws fade between .07 and .41 s after impact.
                float r = WildRetreat(fx, t, .07f, .41f);
                foreach (int side in new[] { -1, 1 })
                {
                    var claw = target + WildHuntClawOffset(fx, age, side);
                    FxStudySprite(c, "hunt-claw", claw, new(25, 27), 0, ink.A * r, side > 0);
                    // The guide line fades as travel approaches 1 and disappears at 1.
                    if (travel < 1) FxLine(c, target + new Vector2(side * 53, -28), claw + new Vector2(side * 6, 7), FxDim(warn, (1 - travel) * .55f));
                }
            }
            if (age < fx.ImpactTime) continue;
            float after = WildAfter(fx, t);
            // The large claw on the target fades between .17 and .64 s after impact.
            FxStudySprite(c, "hunt-claw", target + new Vector2(0, -3), new(37, 36), 0, ink.A * WildRetreat(fx, t, .17f, .64f), true);
            WildShards(c, target + Vector2.Up * 4, FxPhase(after, 0, .54f), warn, 19, 10);
        }
    }
    private void DrawSelectedJelly(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        float age = WildAge(fx, t);
        var jellyInk = WildInk("79d7b4", ink);
        if (fx.Beat == BossFxBeat.Charge)
        {
            if (s != Vector2.Zero) WildEllipse(c, s + Vector2.Down * 17, 19, .25f, FxDim(jellyInk, .5f));
            return;
        }
        foreach (var target in targets)
        {
            if (FxBreaking(fx) || fx.Detail == "Jelly shattered")
            {
                // The crack windup lasts at most .07 s, or a quarter of the impact time if that is
                // shorter.
                float windup = Math.Min(.07f, fx.ImpactTime * .25f);
                float p = FxPhase(age, 0, windup), after = FxPhase(age, windup, fx.Duration * .84f);
                // Until the split starts, the whole jelly shows with side lines closing in as p
                // rises.
                if (after == 0)
                {
                    FxStudySprite(c, "royal-jelly", target, new(42, 37), 0, ink.A);
                    foreach (int side in new[] { -1, 1 }) FxLine(c, target + new Vector2(side * 26, -14), target + new Vector2(side * (15 - p * 13), 5), WildInk("9be5c9", ink), 2);
                }
                else
                {
                    for (int i = 0; i < 4; i++)
                    {
                        int side = i % 2 == 0 ? -1 : 1;
                        var o = target + new Vector2(side * (8 + after * 23), (i < 2 ? -1 : 1) * 10 + after * after * 15);
                        // Each piece uses a quarter of the sprite: i%2 picks the column and i/2
                        // the row.
                        FxStudySprite(c, "royal-jelly", o, new(21, 19), side * after * .65f, ink.A * (1 - after), false, new Rect2(i % 2 * .5f, i / 2 * .5f, .5f, .5f));
                    }
                    WildShards(c, target, after, jellyInk, 25, 12);
                }
                float flight = FxPhase(age, windup, fx.ImpactTime);
                // No thread is drawn back to a source that has been defeated.
                if (s != Vector2.Zero && flight > 0 && fx.Detail != "Source defeated")
                {
                    FxThread(c, target, s, flight, FxDim(jellyInk, .6f), 13);
                    for (int i = 0; i < 3; i++)
                    {
                        // Three blobs start .025 s apart and arc toward the source at peak heights
                        // of 9, 15 and 21 px.
                        float localFlight = FxPhase(age, windup + i * .025f, fx.ImpactTime);
                        if (localFlight <= 0 || localFlight >= 1) continue;
                        var o = target.Lerp(s, localFlight) + Vector2.Up * MathF.Sin(localFlight * MathF.PI) * (9 + i * 6);
                        FxStudySprite(c, "royal-jelly", o, new(12, 11), localFlight * .6f, ink.A, false, new Rect2(i % 2 * .5f, .5f, .5f, .5f));
                    }
                }
            }
            else if (fx.Beat == BossFxBeat.Return || fx.Detail == "Jelly absorbed")
            {
                // Absorption needs a source to fly toward, so targets are skipped without one.
                if (s == Vector2.Zero) continue;
                float p = FxPhase(age, 0, fx.ImpactTime);
                var o = target.Lerp(s, p) + Vector2.Up * MathF.Sin(p * MathF.PI) * 15;
                FxStudySprite(c, "royal-jelly", o, new Vector2(42, 37) * (1 - p * .7f), 0, ink.A * (1 - p));
                FxThread(c, target, s, p, FxDim(jellyInk, .65f), -15);
            }
            else
            {
                float travel = FxSelectedTravel(fx, t);
                // Without a source, the jelly starts 46 px left of and 12 px above the target.
                var start = s == Vector2.Zero ? target + new Vector2(-46, -12) : s + new Vector2(27, 10);
                var jelly = start.Lerp(target, travel);
                if (age >= fx.ImpactTime)
                {
                    // settle drops from 1 to 0 over .32 s after impact. The jelly starts 26%
                    // wider, 20% flatter and 5 px right, then eases to its normal size.
                    float settle = 1 - FxPhase(WildAfter(fx, t), 0, .32f);
                    FxStudySprite(c, "royal-jelly", target + Vector2.Right * settle * 5, new Vector2(42 * (1 + settle * .26f), 37 * (1 - settle * .2f)), 0, ink.A);
                    WildShards(c, (start + target) / 2 + Vector2.Down * 5, FxPhase(WildAfter(fx, t), 0, .55f), jellyInk, 16, 8);
                    continue;
                }
                if (s != Vector2.Zero)
                {
                    // The sag point sits 44% of the way across and 6 px below the start, so the
                    // strands droop.
                    var sag = start + new Vector2((target.X - start.X) * .44f, 6);
                    // The strands thin as travel grows; the outer one narrows from 15 px to 4 px.
                    WildPolyline(c, new[] { start, sag, jelly + Vector2.Down * 5 }, WildInk("278c91", ink, .85f), 4 + (1 - travel) * 11);
                    WildPolyline(c, new[] { start + Vector2.Up * 2, sag + Vector2.Up * 4, jelly }, FxDim(jellyInk, .8f), 1 + (1 - travel) * 6);
                }
                // The jelly widens from 42% to its full width as it arrives.
                FxStudySprite(c, "royal-jelly", jelly, new Vector2(42 * (.42f + .58f * travel), 37), 0, ink.A);
            }
        }
    }
    private void DrawSelectedLich(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        float age = WildAge(fx, t);
        var soulInk = WildInk("86d9ce", ink);
        var bone = WildInk("d7c8a5", ink);
        var phylactery = WildPart(fx, BossPartKind.Phylactery);
        if (fx.Detail is "Part destroyed" or "Phylactery shattered" || FxBreaking(fx))
        {
            foreach (var target in targets)
            {
                float p = FxPhase(age, .05f, fx.Duration * .78f);
                // Before .05 s the reliquary draws whole; after that it splits apart.
                if (p == 0) FxStudySprite(c, "soul-reliquary", target, new(32, 44), 0, ink.A);
                else WildSplitSprite(c, "soul-reliquary", target, new(32, 44), p, ink);
                FxStudySprite(c, "soul-reliquary", target + Vector2.Down * 16, new(27, 10), 0, ink.A * .55f, false, new Rect2(.08f, .71f, .84f, .29f));
                WildShards(c, target, p, bone, 20, 12);
                float flight = FxPhase(age, .05f, fx.ImpactTime);
                if (s == Vector2.Zero || flight <= 0 || fx.Detail == "Source defeated") continue;
                FxThread(c, target, s, flight, FxDim(soulInk, .65f), 0);
                // A small cropped core of the reliquary flies toward the source until it arrives.
                if (flight < 1) FxStudySprite(c, "soul-reliquary", target.Lerp(s, flight), new(11, 15), 0, ink.A, false, new Rect2(.31f, .2f, .38f, .56f));
            }
            return;
        }
        if (fx.Beat == BossFxBeat.Return || fx.Detail == "Lich revived")
        {
            if (s == Vector2.Zero) return;
            foreach (var target in targets)
            {
                float p = FxPhase(age, 0, fx.ImpactTime);
                FxThread(c, target, s, p, soulInk, -13);
                // The same bend as the thread keeps the sprite on the thread's curve.
                if (p < 1) FxStudySprite(c, "soul-reliquary", WildPathPoint(target, s, p, -13), new Vector2(32, 44) * (1 - p * .6f), 0, ink.A * (1 - p));
                // The ring's alpha is p(1-p), which peaks at .25 when p is .5.
                WildEllipse(c, s, 10 + p * 10, .7f, FxDim(soulInk, p * (1 - p)));
            }
            return;
        }
        // Outside the breaking and revival branches, a living phylactery is drawn whatever the
        // beat.
        if (phylactery != Vector2.Zero)
        {
            FxStudySprite(c, "soul-reliquary", phylactery, new Vector2(32, 44), 0, ink.A);
            WildEllipse(c, phylactery + Vector2.Down * 20, 12, .3f, WildInk("655380", ink, .5f));
        }
        if (fx.Beat == BossFxBeat.Ready || fx.Detail is "Part appeared" or "Bone return prepared")
        {
            // The thread is drawn only when the source and phylactery are separate points.
            if (s != Vector2.Zero && phylactery != Vector2.Zero && phylactery != s) FxThread(c, s, phylactery, .65f, FxDim(soulInk, .5f), -12);
            return;
        }
        // The source-to-phylactery thread grows from .10 s until .14 s before impact.
        if (s != Vector2.Zero && phylactery != Vector2.Zero) FxThread(c, s, phylactery, FxPhase(age, .10f, fx.ImpactTime - .14f), WildInk("655380", ink), -13);
        // grave runs from .30 s to impact. It pulls the bones inward and fades the bone soldier
        // in.
        float grave = FxPhase(age, .30f, fx.ImpactTime);
        foreach (var target in targets)
        {
            if (phylactery != Vector2.Zero && phylactery != target) FxThread(c, phylactery, target, grave, FxDim(soulInk, .55f), -13);
            WildEllipse(c, target + Vector2.Down * 19, 20 + (1 - grave) * 9, .28f, FxDim(ink, .65f));
            for (int i = 0; i < 12; i++)
            {
                // There are 12 bones spaced 2.4 rad apart and spinning with age. Their orbit
                // radius shrinks to 0 as grave reaches 1.
                float angle = i * 2.4f + age / .21f, radius = (1 - grave) * (15 + i % 5 * 5);
                var o = target + new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius * .62f);
                int count = 5 + i % 3;
                // The bones alternate between vertical and horizontal. Each is 5 to 7 px long,
                // with short end caps 4 px across.
                var across = (i % 2 == 0 ? Vector2.Down : Vector2.Right) * count / 2f;
                var step = (i % 2 == 0 ? Vector2.Down : Vector2.Right).Orthogonal() * 2;
                // The bones fade in from .10 s to .4 s and fade out as grave nears 1.
                var boneClr = FxDim(bone, (1 - grave) * FxPhase(age, .10f, .4f));
                FxLine(c, o - across, o + across, boneClr, 2);
                FxLine(c, o - across - step, o - across + step, boneClr, 2);
                FxLine(c, o + across - step, o + across + step, boneClr, 2);
            }
            FxStudySprite(c, "bone-soldier", target + Vector2.Up * 2, new Vector2(42, 42), 0, ink.A * grave);
            if (age >= fx.ImpactTime) WildShards(c, target + Vector2.Down * 8, FxPhase(WildAfter(fx, t), 0, .46f), soulInk, 18, 10);
        }
    }
    private bool DrawSelectedBossPortrait(CanvasItem c, Enemy enemy, Rect2 art)
    {
        // Only BronzeCandidate bosses are handled. Returning false leaves other portraits to the
        // caller.
        if (enemy.Traits.Rules.Boss?.Kind != BossMechanicKind.BronzeCandidate) return false;
        // Takes the latest started, selected Ready or Charge effect for this enemy, ignoring bell
        // recoil.
        var fx = _bossFx.LastOrDefault(e => e.BossId == enemy.Id && e.SelectedAnimation && e.Age >= 0 && (e.Beat == BossFxBeat.Ready || e.Beat == BossFxBeat.Charge) && e.Detail != "Bell recoil");
        float shake = 0;
        if (fx != null && !_menuReducedMotion)
        {
            float age = BossGeometryAge(fx), windup = FxPhase(age, .08f, Math.Max(.09f, fx.ImpactTime - .21f));
            float after = Math.Max(0, age - fx.ImpactTime);
            // Before impact, the shake is a single sine swell peaking at .035. After impact, it
            // oscillates at 16 rad/s with amplitude .065 decaying as exp(-4t); at .25 s the
            // envelope is about .024.
            shake = age < fx.ImpactTime ? MathF.Sin(windup * MathF.PI) * .035f : MathF.Sin(after * 16) * .065f * MathF.Exp(-after * 4);
        }
        // The study scale shrinks with art height relative to TableEnemyTop and is capped at full
        // scale.
        float area = HtmlBossScale * Math.Min(1f, art.Size.Y / TableEnemyTop);
        var study = new BossStudyCanvas(this, c, area, _menuReducedMotion);
        // The art center is divided by area to put it in study units.
        var origin = art.GetCenter() / area;
        // A defeated enemy's bell is drawn at .25 opacity.
        study.Art("bronze-bell", origin.X, origin.Y - 14, 116, 126, shake, PresentedVitals(enemy).IsAlive ? 1 : .25f);
        return true;
    }
    private void DrawSelectedBell(CanvasItem c, BossFx fx, Vector2 s, Vector2[] targets, float t, Color ink)
    {
        float age = WildAge(fx, t);
        var bellInk = WildInk("d5a55f", ink);
        var wave = WildInk("86d9ce", ink);
        if (fx.Detail == "Bell recoil" || fx.Beat == BossFxBeat.Return)
        {
            foreach (var target in targets)
            {
                float p = FxPhase(age, 0, fx.ImpactTime);
                WildEllipse(c, target + Vector2.Down * 10, 12 + p * 8, .5f, FxDim(wave, 1 - p), 2);
                if (s == Vector2.Zero) continue;
                // The bend is 7% of the horizontal offset, so a target 100 px right of the source
                // bends by 7.
                FxThread(c, target, s, p, FxDim(wave, .8f), (target.X - s.X) * .07f);
                // A cropped piece of the bell travels back along the thread, rotated by π.
                if (p < 1) FxStudySprite(c, "bronze-bell", WildPathPoint(target, s, p, (target.X - s.X) * .07f), new(8, 12), MathF.PI, ink.A, false, new Rect2(.43f, .735f, .15f, .25f));
            }
            return;
        }
        // windup runs from .08 s to .21 s before impact; its end is held at .09 s or later.
        float windup = FxPhase(age, .08f, Math.Max(.09f, fx.ImpactTime - .21f));
        if (s != Vector2.Zero) WildEllipse(c, s + Vector2.Down * 16, 13 + windup * 6, .2f, FxDim(bellInk, .65f));
        if (fx.Beat == BossFxBeat.Charge) return;
        // Average, Min and Max throw on an empty sequence, so there must be at least one target.
        if (targets.Length == 0) return;
        // The bell point is centered over the targets and 24 px above the highest one.
        var bell = new Vector2(targets.Average(p => p.X), targets.Min(p => p.Y) - 24);
        // The ring half-width is at least 38. For targets at x 100 and 220, it is 60 + 22 = 82.
        float half = Math.Max(38, (targets.Max(p => p.X) - targets.Min(p => p.X)) / 2 + 22);
        float fade = WildRetreat(fx, t, 0, .34f);
        if (s != Vector2.Zero) for (int i = 0; i < 3; i++)
            {
                // Three rings start .068 s apart, beginning .46 s before impact, and travel from
                // the source to the bell point. The middle ring is drawn lighter.
                float progress = FxPhase(age, fx.ImpactTime - .46f + i * .068f, fx.ImpactTime);
                if (progress <= 0) continue;
                var o = (s + Vector2.Down * 14).Lerp(bell, progress);
                WildEllipse(c, o, 13 + progress * half, .11f, i == 1 ? FxDim(FxLight(bellInk), fade * .65f) : FxDim(bellInk, fade * .65f), 2);
            }
        foreach (var target in targets)
        {
            float travel = FxSelectedTravel(fx, t);
            var source = new Vector2(target.X, bell.Y);
            FxLine(c, source, source.Lerp(target + Vector2.Down * 5, travel), FxDim(bellInk, travel * fade), 2);
            // After impact, each target's ring grows 25 px per second and fades over .5 s.
            if (age >= fx.ImpactTime) WildEllipse(c, target + Vector2.Down * 12, 9 + WildAfter(fx, t) * 25, .5f, FxDim(bellInk, WildRetreat(fx, t, 0, .5f)), 2);
        }
    }
}
