/*
 * Runs two smoke tests for boss visual effects on the Main node. SmokeBossHtmlParity builds a
 * hand-made BossFx for each of thirteen boss definitions and checks that BossGeometryAge freezes
 * through the impact hold. It captures each study sample twice to confirm seeking is
 * deterministic, then writes every frame to one JSON trace. SmokeBossJellyLifecycle plays scripted
 * faces against the mire queen through SelectBossFx and inspects _bossFx, _combatFx and
 * _bossDamageDelays, checking when jelly growth, shatter, absorb and defeat animations start,
 * cancel, and reveal delayed damage. Each scenario starts with PrepareBossFxSmoke.
 */
using System.Text.Json;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Godot;

namespace Die.Game;

public partial class Main : Node2D
{
    private async Task SmokeBossHtmlParity()
    {
        // Turns off per-frame processing so nothing runs between the manual Age seeks below; the
        // finally block restores the earlier state even if a check or the file write throws.
        var wasProcessing = IsProcessing();
        SetProcess(false);
        try
        {
            var frames = new List<HtmlParityFrame>();
            foreach (var assetId in BossStudyAssets.Keys)
            {
                // The hard cast requires every study texture to be an AtlasTexture; any other type
                // throws here. The check then requires the crop rectangle to lie inside the atlas
                // bounds.
                var texture = (AtlasTexture)BossStudyTexture(assetId);
                SmokeCheck(texture.Region.Position.X >= 0 && texture.Region.Position.Y >= 0 && texture.Region.End.X <= texture.Atlas!.GetWidth() && texture.Region.End.Y <= texture.Atlas!.GetHeight(), $"The study crop fits the imported texture, including resized monster art: {assetId}");
            }
            var catalog = ContentCatalog.LoadDefault();
            string[] bosses = ["boss_cairn_alpha", "boss_mire_queen", "boss_ossuary_lich", "boss_funeral_bell", "boss_bog_king", "boss_silk_matriarch", "boss_mad_censer", "boss_hex_mirror", "boss_wyrm", "boss_void", "boss_last_hand", "boss_rotting_regent", "boss_inevitable_spire"];
            // The boss source point and five hero points on one row: x = 78 + 184 * i gives 78,
            // 262, 446, 630 and 814 at y 430.
            var source = new Vector2(480, 162);
            var heroes = Enumerable.Range(0, 5).Select(i => new Vector2(78 + 184 * i, 430)).ToArray();
            foreach (var definitionId in bosses)
            {
                // Sets up the boss with shield and soul, no minion, zero damage and no faces, so
                // the fx below is the only animation studied.
                PrepareBossFxSmoke(definitionId, includeMinion: false, includeShield: true, includeSoul: true, damage: 0, faces: []);
                var kind = catalog.GetMonster(definitionId).Rules.Boss!.Kind;
                var animation = SelectedBossAnimations[kind];
                // These two kinds are studied at their windup beat and are not marked as a
                // release; every other kind is studied at impact.
                bool windupStudy = kind is BossMechanicKind.DissolvingBody or BossMechanicKind.FinalPart;
                // Jelly and prey kinds aim at a fixed point right of the boss: x 704 and 743 at y
                // 194. The five listed single-target kinds use the first hero, and all other kinds
                // use all five heroes.
                var targets = kind switch
                {
                    BossMechanicKind.JellyPanic => new[] { new Vector2(280 + 424, 194) },
                    BossMechanicKind.PreyRelease => new[] { new Vector2(280 + 463, 194) },
                    BossMechanicKind.HaunterRetreat or BossMechanicKind.SurfaceFear or BossMechanicKind.DissolvingBody or BossMechanicKind.DoomEscape or BossMechanicKind.FinalPart => new[] { heroes[0] },
                    _ => heroes
                };
                // Targets gets one "fx_hero_i" id per entry in targets, so the id count always
                // matches the point count passed to CaptureBossStudy.
                var fx = new BossFx
                {
                    BossId = "fx_boss_0", Kind = kind, Beat = windupStudy ? BossFxBeat.Windup : BossFxBeat.Impact,
                    Detail = kind is BossMechanicKind.JellyPanic ? "Part appeared" : "boss_html_parity", IsRelease = !windupStudy,
                    SelectedAnimation = true, ActionKind = kind is BossMechanicKind.PreyRelease ? FaceKind.Attack : FaceKind.Invalid,
                    Targets = Enumerable.Range(0, targets.Length).Select(i => $"fx_hero_{i}").ToArray(), Strength = kind is BossMechanicKind.DoomEscape ? 8 : 0,
                    Progress = kind is BossMechanicKind.MaddeningTick ? 2 : 0, Duration = animation.Duration, WindupTime = animation.Windup, ImpactTime = animation.Impact,
                    HoldTime = animation.Hold
                };
                SmokeCheck(UsesHtmlBossAction(fx), $"The selected action dispatches to the HTML port: {definitionId}");
                // Clip times are converted from seconds to whole milliseconds so the sample list
                // and the trace share one unit.
                var durationMs = MathF.Round(animation.Duration * 1000); var impactMs = MathF.Round(animation.Impact * 1000);
                var holdMs = MathF.Round(animation.Hold * 1000);
                // Any age from Impact through Impact + Hold, sampled at the start, middle and end,
                // must map back to exactly Impact.
                foreach (float holdPosition in new[] { 0f, .5f, 1f })
                {
                    fx.Age = animation.Impact + animation.Hold * holdPosition;
                    SmokeCheck(Math.Abs(BossGeometryAge(fx) - animation.Impact) < .000001f, $"The entire selected impact hold freezes the geometry clock: {definitionId}");
                }
                // Just past the hold, the geometry clock must have skipped the hold exactly once.
                // For example, Impact .4 and Hold .2 give Age .73, which should yield .53.
                fx.Age = animation.Impact + animation.Hold + .13f;
                SmokeCheck(Math.Abs(BossGeometryAge(fx) - animation.Impact - .13f) < .000001f, $"The study resumes after exactly one impact hold: {definitionId}");
                // Six requested times covering start, early, just before impact, impact, just
                // after the hold and near the end. For example, Duration 1 s, Impact .4 s and Hold
                // .2 s give 0, 200, 300, 400, 730 and 800.
                float[] samples = [0, durationMs * .2f, impactMs - 100, impactMs, impactMs + holdMs + 130, durationMs - 200];
                int captured = 0;
                // The normal pass uses all six samples and the reduced pass only the post-hold
                // one, which gives seven frames per boss, the count checked after the loop.
                foreach (bool reduced in new[] { false, true })
                foreach (float requestedSampleMs in reduced ? [impactMs + holdMs + 130] : samples)
                {
                    // The frame is drawn at the mapped geometry time. Requests inside the hold
                    // therefore draw the impact pose, while the frame records the requested time.
                    fx.Age = requestedSampleMs / 1000; float sampleMs = BossGeometryAge(fx) * 1000;
                    var (first, firstPrimitives) = CaptureBossStudy(source, targets, fx, reduced, sampleMs);
                    captured += first.Count;
                    var (second, secondPrimitives) = CaptureBossStudy(source, targets, fx, reduced, sampleMs);
                    // Determinism is judged by comparing the JSON text of two captures at the same
                    // time, both draw calls and primitives.
                    SmokeCheck(JsonSerializer.Serialize(first) == JsonSerializer.Serialize(second) && JsonSerializer.Serialize(firstPrimitives) == JsonSerializer.Serialize(secondPrimitives), $"Seeking the same study time is deterministic: {definitionId} at {requestedSampleMs}");
                    // Every numeric field of each draw call, crop included, must be finite, and
                    // Alpha and Reveal must stay within 0 to 1.
                    SmokeCheck(first.All(call => (new[] { call.X, call.Y, call.W, call.H, call.Rotation, call.Alpha, call.Reveal, call.AnchorX, call.AnchorY }.Concat(call.Crop)).All(float.IsFinite) && call.Alpha is >= 0 and <= 1 && call.Reveal is >= 0 and <= 1), $"Study drawing remains finite at phase boundaries: {definitionId} at {requestedSampleMs}");
                    SmokeCheck(kind != BossMechanicKind.BellToll || firstPrimitives.Count >= 8, "The bell draws three sound rings and one ray per actual target.");
                    frames.Add(new HtmlParityFrame(definitionId, requestedSampleMs, reduced, first, firstPrimitives));
                }
                // BellToll is exempt because its check above counts primitives rather than draw
                // calls.
                SmokeCheck(kind == BossMechanicKind.BellToll || captured > 0, $"The selected clip submits its painted material: {definitionId}");
            }
            // The PIPSQUAD_SMOKE_DIR environment variable picks the output folder; a blank or
            // missing value falls back to a folder under the Godot user data directory.
            var smokeDirectory = OS.GetEnvironment("PIPSQUAD_SMOKE_DIR"); if (string.IsNullOrWhiteSpace(smokeDirectory)) smokeDirectory = Path.Combine(OS.GetUserDataDir(), "boss-html-parity");
            Directory.CreateDirectory(smokeDirectory); var path = Path.Combine(smokeDirectory, "html-parity.json");
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(frames, new JsonSerializerOptions { WriteIndented = true }));
            // 13 bosses times 7 frames means 91 frames are expected.
            SmokeCheck(frames.Count == bosses.Length * 7 && File.Exists(path), "All 13 selected casts export normal/reduced canonical trace fixtures.");
            GD.Print($"Boss HTML parity trace: {path}");
        }
        finally { SetProcess(wasProcessing); }
    }

    async Task SmokeBossJellyLifecycle()
    {
        // firstDamage crosses only the highest threshold, and bothDamage crosses the lowest and
        // therefore all of them. For example, MaxHealth 100 with thresholds 75 and 50 gives 25 and
        // 50.
        var queen = ContentCatalog.LoadDefault().GetMonster("boss_mire_queen"); var rule = queen.Rules.Boss!;
        var firstDamage = queen.MaxHealth - queen.MaxHealth * rule.ThresholdPercents.Max() / 100;
        var bothDamage = queen.MaxHealth - queen.MaxHealth * rule.ThresholdPercents.Min() / 100;
        // Face 0 hits the queen for bothDamage in one hit, and face 1 deals exactly one jelly's
        // part health.
        PrepareBossFxSmoke(queen.Id, includeMinion: false, includeShield: true, includeSoul: false, damage: 0,
            [BossFace(bothDamage), BossFace(rule.PartHealth)]);
        SelectBossFx(0, "fx_boss_0");
        // Collects the ids of jellies spawned by the threshold hit, read from the battle's last
        // events.
        var appeared = _battle!.LastEvents.OfType<BossMechanicEvent>().Where(e => e.Message == "Part appeared").Select(e => e.TargetId).ToArray();
        var simultaneous = ActiveBossFx();
        SmokeCheck(appeared.Length == 2 && simultaneous.Length == 2 && simultaneous.SelectMany(fx => fx.Targets).Order().SequenceEqual(appeared.Order()),
            "A single hit crossing both queen thresholds retains both real jelly growth animations.");
        SmokeCheck(simultaneous.All(UsesHtmlBossAction) && simultaneous.All(ValidBossStudyEnvelope),
            "Both simultaneous growth animations use their authored geometry without additional GPU bursts.");
        // Both growths must finish before face 1 is played, so this step destroys a formed jelly;
        // the formation-cancel case is checked through VerifyBossAnimationCancelled.
        foreach (var fx in simultaneous) await WaitBossFx(fx);
        SelectBossFx(1, appeared[0]);
        var destroyed = simultaneous.Single(fx => fx.Targets.Contains(appeared[0]));
        var remaining = simultaneous.Single(fx => fx.Targets.Contains(appeared[1]));
        VerifyBossAnimationCancelled(destroyed, "Destroying a jelly during formation cancels its growth and all its particles.");
        SmokeCheck(_bossFx.Contains(remaining) && _bossFx.Single(fx => fx.Detail == "Jelly shattered").Targets.SequenceEqual([appeared[0]]),
            "Breaking one jelly preserves the other jelly's independent formation.");
        await WaitBossFx(remaining);

        // A later HP threshold may arrive before its bubbling-in animation finishes: the original animation and
        // its elapsed lifetime are authoritative, and a new independent jelly is added beside them.
        PrepareBossFxSmoke(queen.Id, includeMinion: false, includeShield: true, includeSoul: false, damage: 0,
            [BossFace(firstDamage), BossFace(bothDamage - firstDamage)]);
        // The first face crosses only one threshold, so exactly one growth animation exists.
        SelectBossFx(0, "fx_boss_0");
        var original = ActiveBossFx().Single();
        // Advances the growth by 0.12 s so the second threshold arrives mid-formation with a
        // nonzero clock that must survive.
        TickBossFx(0.12f);
        var elapsed = original.Age;
        SelectBossFx(1, "fx_boss_0");
        SmokeCheck(ActiveBossFx().Length == 2 && _bossFx.Contains(original) && original.Age == elapsed,
            "A rapid later threshold preserves the first formation and its already elapsed clock.");

        // Absorbing still-forming jellies cancels their growth and retains each return animation.
        var forming = ActiveBossFx();
        // The latest PartExpiresRound among jellies decides how many rounds to play.
        // CaptureCombatEvents after each battle call hands that call's events to the fx layer.
        int lastTurn = _battle!.Enemies.Where(enemy => enemy.BossPart == BossPartKind.Jelly).Max(enemy => enemy.PartExpiresRound);
        while (_battle.State.RoundNumber < lastTurn) { _battle.EndPlayerTurn(); CaptureCombatEvents(); _battle.StartRound(); CaptureCombatEvents(); }
        // One more EndPlayerTurn, without a following StartRound, ends the expiry round.
        _battle.EndPlayerTurn(); CaptureCombatEvents();
        foreach (var fx in forming) VerifyBossAnimationCancelled(fx, "Absorbing a still-forming jelly cancels its old growth and particles.");
        SmokeCheck(_bossFx.Where(fx => fx.Detail == "Jelly absorbed").SelectMany(fx => fx.Targets).Order().SequenceEqual(forming.SelectMany(fx => fx.Targets).Order()),
            "Absorbing two jellies retains both actual return animations.");

        // Killing the queen replaces every remaining growth with a disappearance.
        PrepareBossFxSmoke(queen.Id, includeMinion: false, includeShield: true, includeSoul: false, damage: 0, [BossFace(bothDamage), BossFace(queen.MaxHealth)]);
        SelectBossFx(0, "fx_boss_0");
        var alive = ActiveBossFx(); SelectBossFx(1, "fx_boss_0");
        foreach (var fx in alive) VerifyBossAnimationCancelled(fx, "Defeating the queen cancels every remaining growth and its particles.");
        SmokeCheck(_bossFx.Where(fx => fx.Detail == "Source defeated").SelectMany(fx => fx.Targets).Order().SequenceEqual(alive.SelectMany(fx => fx.Targets).Order()),
            "Source defeat retains the disappearance of every affected jelly.");

        // A single Cleave destroys every growing jelly with one aggregate shatter burst and delays both
        // feedback hits to its impact.
        PrepareBossFxSmoke(queen.Id, includeMinion: false, includeShield: true, includeSoul: false, damage: 0,
            [BossFace(bothDamage), BossFace(rule.PartHealth, "cleave")]);
        SelectBossFx(0, "fx_boss_0");
        var jellies = ActiveBossFx();
        // Cleave is aimed at the last living jelly, so any shatter of the other jelly comes from
        // cleave spreading to it.
        SelectBossFx(1, _battle.Enemies.Last(enemy => enemy.IsAlive && enemy.BossPart == BossPartKind.Jelly).Id);
        var coalesced = _bossFx.Single(fx => fx.Detail == "Jelly shattered");
        // Both destroyed jellies must produce a single shatter fx, with exactly two damage delays
        // at the counter feedback delay.
        SmokeCheck(coalesced.Targets.Order().SequenceEqual(jellies.SelectMany(fx => fx.Targets).Order()) && _bossDamageDelays.Count(item => item.Value == BossPartCounterFeedbackDelay) == 2,
            "One cleave keeps the aggregate shatter burst and delays both authoritative feedback hits to its impact.");
        foreach (var fx in jellies) VerifyBossAnimationCancelled(fx, "A cleave cancels every destroyed jelly's growth and particle emitters.");

        // Two rapid counters each keep their own clock, feedback hit and label delay. Destroyed parts keep their
        // anchors until their animations finish, while the surviving boss remains.
        PrepareBossFxSmoke(queen.Id, includeMinion: false, includeShield: true, includeSoul: false, damage: 0,
            [BossFace(bothDamage), BossFace(rule.PartHealth), BossFace(rule.PartHealth)]);
        SelectBossFx(0, "fx_boss_0");
        var counterJellies = _battle!.Enemies.Where(enemy => enemy.IsAlive && enemy.BossPart == BossPartKind.Jelly).ToArray();
        // Holds the queen's presented health after the threshold hit; later checks compare the
        // presented value against it while feedback damage is pending.
        var rapidQueen = _enemies.Single(enemy => enemy.Id == "fx_boss_0"); var aggregatedQueenHealth = rapidQueen.Health;
        SelectBossFx(1, counterJellies[0].Id);
        var firstJelly = _bossFx.Single(fx => fx.Detail == "Jelly shattered"); var firstLabel = _combatFx.Single(IsFeedbackLabel);
        // Staggers the two counters by 0.1 s so their impacts, labels and delays differ.
        TickCombatFx(.1f);
        SelectBossFx(2, counterJellies[1].Id);
        var secondJelly = _bossFx.Last(fx => fx.Detail == "Jelly shattered"); var secondLabel = _combatFx.Last(IsFeedbackLabel);
        SmokeCheck(_bossFx.Contains(firstJelly) && firstJelly != secondJelly && firstJelly.CaptureBatch != secondJelly.CaptureBatch && PresentedVitals(rapidQueen).Health == aggregatedQueenHealth,
            "A rapid second counter preserves the first clock and cannot reveal either pending feedback hit early.");
        // A pending label's Age is negative by the time left until its counter's impact, so Age +
        // ImpactTime must equal the shatter's Age.
        SmokeCheck(Math.Abs(firstLabel.Age + firstJelly.ImpactTime - firstJelly.Age) < .001f && Math.Abs(secondLabel.Age + secondJelly.ImpactTime - secondJelly.Age) < .001f,
            "Each feedback label retains its own counter's remaining impact delay.");
        // Steps 1 ms past the first impact, which is still before the second impact.
        TickCombatFx(firstJelly.ImpactTime - firstJelly.Age + .001f);
        SmokeCheck(PresentedVitals(rapidQueen).Health == aggregatedQueenHealth - rule.FeedbackDamage && firstLabel.Age >= 0 && secondLabel.Age < 0,
            "Only the first feedback hit and label become visible at the first counter impact.");
        TickCombatFx(secondJelly.ImpactTime - secondJelly.Age + .001f);
        SmokeCheck(PresentedVitals(rapidQueen).Health == rapidQueen.Health && secondLabel.Age >= 0,
            "The second counter reveals its remaining feedback HP and label at its own impact.");
        SmokeCheck(counterJellies.All(HasBossAnchor), "Destroyed parts retain their anchors until both shatter animations finish.");
        // Eight seconds outlasts both shatter animations. SyncEnemies then rebuilds the formation
        // without animating, so the destroyed jellies' anchors are removed.
        TickCombatFx(8); SyncEnemies(animate: false);
        SmokeCheck(counterJellies.All(enemy => !HasBossAnchor(enemy)) && IsEnemyVisible(_enemies.IndexOf(rapidQueen)),
            "Destroyed parts leave the formation after their animations, while their surviving boss remains.");
        GD.Print("PIPSQUAD_BOSS_JELLY_LIFECYCLE_OK: same-hit and rapid thresholds, actual-target growth artwork, targeted destruction, two returns, source death, aggregate and consecutive counter HP/label timing");
    }
}
