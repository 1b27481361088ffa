/*
 * Runs a boss visual smoke test and holds back boss-driven health changes on screen until the
 * matching effect lands. The async smoke method sets up one boss fixture at a time with
 * PrepareBossFxSmoke and drives the real battle with UseFace, EndPlayerTurn and StartRound. It
 * then captures the resulting events into _bossFx and checks which materials each selected draw
 * reports, or checks the claw offsets and sweep rows. CaptureBossVitals turns each batch of events
 * into BossVitalChange entries keyed to an effect clock. PresentedVitals and HasPendingBossVitals
 * undo those entries until each clock's Age reaches its At time.
 */
using Godot;
using System;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Die.Game
{
	public partial class Main : Node2D
	{
		private async Task SmokeBossVisualRegression()
		{
			// Frame processing stays off for the whole test so only these explicit calls advance
			// the effects, and the finally block turns it back on even if a check throws.
			SetProcess(false);
			try
			{
				MonsterDefinition lich = ContentCatalog.LoadDefault().GetMonster("boss_ossuary_lich");
				// The face's damage equals the boss part health, so one use is enough to destroy
				// the phylactery.
				PrepareBossFxSmoke(lich.Id, false, true, false, 2, new Face("break_phylactery", FaceKind.Attack, lich.Rules.Boss.PartHealth, new[] {"ranged"}));
				Enemy phylactery = _enemies.Single(e => e.BossPart == BossPartKind.Phylactery);
				_battle.UseFace(_heroes[0].Id, phylactery.Id);
				CaptureCombatEvents();
				SmokeCheck(!phylactery.IsAlive, "The fixture destroys the real phylactery.");
				ResetCombatFxPlayback(true);
				_battle.EndPlayerTurn();
				CaptureCombatEvents();
				BossFx summon = _bossFx.Single(fx => fx.IsRelease && fx.ActionKind == FaceKind.Summon);
				Vector2[] summonedTargets = summon.Targets.Select(id => BossFxTarget(summon, id)).ToArray();
				HashSet<string> summonedMaterials = await SmokeBossVisualDraw(c => DrawSelectedBossFx(c, summon, BossFxAnchor(summon.BossId), summonedTargets, 0.55f, Colors.White));
				SmokeCheck(!summonedMaterials.Contains("soul-reliquary") && summonedMaterials.Contains("bone-soldier"), "Ordinary summoning still gathers the actual soldier without restoring a destroyed phylactery.");
				ResetCombatFxPlayback(true);
				_battle.StartRound();
				CaptureCombatEvents();
				BossFx ready = _bossFx.First(fx => fx.Kind == BossMechanicKind.Soulbind && fx.Beat == BossFxBeat.Ready);
				SmokeCheck(!(await SmokeBossVisualDraw(c => DrawSelectedLich(c, ready, BossFxAnchor(ready.BossId), Array.Empty<Vector2>(), 0.5f, Colors.White))).Contains("soul-reliquary"), "The next round's real telegraph cannot draw a destroyed phylactery.");

				// A single hit worth the lich's full maximum health is expected to produce the
				// "Lich revived" event checked below.
				PrepareBossFxSmoke(lich.Id, false, true, false, 0, new Face("revive_lich", FaceKind.Attack, lich.MaxHealth, new[] {"ranged"}));
				_battle.UseFace(_heroes[0].Id, "fx_boss_0");
				CaptureCombatEvents();
				BossFx revival = _bossFx.Single(fx => fx.Detail == "Lich revived");
				await SmokeBossReturnArrival(revival, "soul-reliquary");

				MonsterDefinition queen = ContentCatalog.LoadDefault().GetMonster("boss_mire_queen");
				// Damage is the ceiling of a quarter of maximum health: with 30 health this gives
				// (30 + 3) / 4 = 8.
				PrepareBossFxSmoke(queen.Id, false, true, false, 0, new Face("split_queen", FaceKind.Attack, (queen.MaxHealth + 3) / 4));
				_battle.UseFace(_heroes[0].Id, "fx_boss_0");
				CaptureCombatEvents();
				// The absorb only fires after the boss's configured delay, so full rounds are
				// played out before the turn that is captured.
				for (int i = 0; i < queen.Rules.Boss.DelayRounds; i++)
				{
					_battle.EndPlayerTurn();
					_battle.StartRound();
				}
				ResetCombatFxPlayback(true);
				_battle.EndPlayerTurn();
				CaptureCombatEvents();
				BossFx absorbed = _bossFx.Single(fx => fx.Detail == "Jelly absorbed");
				await SmokeBossReturnArrival(absorbed, "royal-jelly");

				PrepareBossFxSmoke("boss_funeral_bell", false, true, false, 0);
				Enemy bell = _enemies.Single(e => e.Id == "fx_boss_0");
				Rect2 bellArt = TableEnemyArtRect(EnemyRect(_enemies.IndexOf(bell)));
				bool replaced = false;
				HashSet<string> bodyMaterials = await SmokeBossVisualDraw(c => replaced = DrawSelectedBossPortrait(c, bell, bellArt));
				// The draw must both report that it replaced the portrait and report exactly one
				// material, meaning the generic body was not drawn as well.
				SmokeCheck(replaced && bodyMaterials.SetEquals(new[] {"bronze-bell"}), "The selected bell handles the complete portrait instead of retaining the generic body.");
				ResetCombatFxPlayback(true);
				_battle.EndPlayerTurn();
				CaptureCombatEvents();
				BossFx toll = _bossFx.Single(fx => fx.IsRelease && fx.Detail == "boss_toll");
				Vector2[] bellTargets = toll.Targets.Select(id => BossFxTarget(toll, id)).ToArray();
				HashSet<string> tollMaterials = await SmokeBossVisualDraw(c => DrawSelectedBossFx(c, toll, BossFxAnchor(bell.Id), bellTargets, 0.55f, Colors.White));
				SmokeCheck(!tollMaterials.Contains("bronze-bell"), "The toll overlay does not draw a second bell body.");
				ResetCombatFxPlayback(true);
				HashSet<string> restoredMaterials = await SmokeBossVisualDraw(c => replaced = DrawSelectedBossPortrait(c, bell, bellArt));
				SmokeCheck(replaced && restoredMaterials.SetEquals(new[] {"bronze-bell"}), "The same opaque custom bell remains visible when the effect ends.");

				PrepareBossFxSmoke("boss_bog_king", true, true, false, 0);
				ResetCombatFxPlayback(true);
				_battle.EndPlayerTurn();
				CaptureCombatEvents();
				BossFx sweep = _bossFx.First(fx => fx.IsRelease && fx.Detail == "boss_sweep");
				Vector2[] sweepTargets = sweep.Targets.Select(id => BossFxTarget(sweep, id)).ToArray();
				var rows = WildArmSweepRows(sweepTargets);
				// Ten targets must each sit exactly 8 units below one of the two sweep rows and
				// lie within that row's left and right ends.
				SmokeCheck(sweepTargets.Length == 10 && rows.Length == 2 && sweepTargets.All(target => rows.Any(row => Math.Abs(row.Y + 8f - target.Y) < .01f && target.X >= row.Left && target.X <= row.Right)), "The real Raid sweep traverses both hero rows and spans every actual damage target.");
				// The frame argument is normalised progress, so this samples 0.75 seconds into the
				// sweep.
				await BossFxFrame("regression-bog-raid-sweep", .75f / sweep.Duration);
				// The following fixture starts with processing off again, the same as at the start
				// of the test.
				SetProcess(false);

				PrepareBossFxSmoke("boss_cairn_alpha", false, true, true, 0);
				ResetCombatFxPlayback(true);
				_battle.EndPlayerTurn();
				CaptureCombatEvents();
				BossFx hunt = _bossFx.Single(fx => fx.IsRelease && fx.Kind == BossMechanicKind.ShadowBolt);
				Vector2 initialClaw = WildHuntClawOffset(hunt, .635f);
				Vector2 heldClaw = WildHuntClawOffset(hunt, .779f);
				Vector2 descendingClaw = WildHuntClawOffset(hunt, .84f);
				Vector2 impactClaw = WildHuntClawOffset(hunt, hunt.ImpactTime);
				// The samples at 0.635 and 0.779 share Y = -36 while X shrinks, which is the
				// sideways hold. The 0.84 sample must lie between that height and the impact
				// offset (8, -5).
				SmokeCheck(initialClaw.Y == -36f && heldClaw.Y == -36f && heldClaw.X < initialClaw.X && descendingClaw.Y > heldClaw.Y && descendingClaw.Y < impactClaw.Y && impactClaw == new Vector2(8, -5), "The actual hunt approaches sideways, holds until 780 ms, then descends to its single impact.");
				GD.Print("PIPSQUAD_BOSS_VISUAL_REGRESSION_OK: destroyed phylactery absent from real draws, bone summon retained, returns arrive at healing impact, single bell body including idle, two Raid sweep paths, 780 ms claw hover");
			}
			finally { SetProcess(true); }
		}
		/// <summary>
		/// Checks that a returning part is still drawn 0.02 seconds before impact and is gone
		/// exactly at impact. Both times are divided by Duration to get the progress the draw
		/// expects.
		/// </summary>
		async Task SmokeBossReturnArrival(BossFx fx, string material)
		{
			Vector2 source = BossFxAnchor(fx.BossId);
			Vector2[] targets = fx.Targets.Select(id => BossFxTarget(fx, id)).ToArray();
			SmokeCheck(source != Vector2.Zero && targets.Length != 0 && targets.All(target => target != Vector2.Zero), "The real return event retains its source and consumed part anchors: " + fx.Detail);
			HashSet<string> before = await SmokeBossVisualDraw(c => DrawSelectedBossFx(c, fx, source, targets, (fx.ImpactTime - .02f) / fx.Duration, Colors.White));
			HashSet<string> at = await SmokeBossVisualDraw(c => DrawSelectedBossFx(c, fx, source, targets, fx.ImpactTime / fx.Duration, Colors.White));
			SmokeCheck(before.Contains(material) && !at.Contains(material) && fx.Duration > fx.ImpactTime, "The returning body reaches its owner at the healing/revival impact and leaves only the effect tail: " + fx.Detail);
		}
		/// <summary>
		/// Shows vitals as they stood before any boss change whose effect has not yet hit. Example:
		/// after a 4-point hit, health 10 is shown as 14 while that clock is still in _bossFx and
		/// younger than At.
		/// </summary>
		BattleVitals PresentedVitals(Combatant unit)
		{
			int health = unit.Health, shield = unit.Shield, maxHealth = unit.MaxHealth;
			foreach (BossVitalChange change in _bossVitalChanges)
				if (change.TargetId == unit.Id && _bossFx.Contains(change.Clock) && change.Clock.Age < change.At)
				{ health -= change.Health; shield -= change.Shield; maxHealth -= change.MaxHealth; }
			// Reverting a max-health loss can push health above the cap. This clamp keeps the
			// shown health between 0 and a maximum of at least 1.
			maxHealth = Math.Max(1, maxHealth);
			health = Math.Clamp(health, 0, maxHealth);
			return new BattleVitals(health, maxHealth, Math.Max(0, shield), health > 0 && unit is not Enemy { HasFled: true });
		}
		bool HasPendingBossVitals(string id) => _bossVitalChanges.Any(change => change.TargetId == id && _bossFx.Contains(change.Clock) && change.Clock.Age < change.At);
		/// <summary>
		/// Gives the seconds left until the event's visual time, floored at 0, or null when the
		/// event was never captured.
		/// </summary>
		float? BossVitalDelay(GameEvent gameEvent) => _bossVitalEventTimes.TryGetValue(gameEvent, out var visual) ? Math.Max(0, visual.Time - visual.Clock.Age) : null;
		void CaptureBossVitals(IReadOnlyList<GameEvent> events)
		{
			// Event times are rebuilt on every capture. Pending changes survive only while their
			// effect clock is still playing.
			_bossVitalEventTimes.Clear();
			_bossVitalChanges.RemoveAll(change => !_bossFx.Contains(change.Clock));
			foreach ((DamageDealtEvent gameEvent, BossFx clock) in _bossDamageClocks)
			{
				_bossVitalEventTimes[gameEvent] = (clock, clock.ImpactTime);
				// Damage is stored as a negative delta, so PresentedVitals adds the lost health
				// and shield back until impact.
				_bossVitalChanges.Add(new BossVitalChange(clock, gameEvent.TargetId, -gameEvent.Amount, -gameEvent.AbsorbedByShield, 0, clock.ImpactTime));
			}
			for (int i = 0; i < events.Count; i++) switch (events[i])
			{
				// A mechanic event is matched to the latest effect with the same boss and detail.
				// When the event names a target, that effect must also aim at it.
				case BossMechanicEvent reaction when _bossFx.LastOrDefault(fx => fx.BossId == reaction.BossId && fx.Detail == reaction.Message && (reaction.TargetId == null || fx.Targets.Contains(reaction.TargetId))) is { } clock:
					switch (reaction.Message)
					{
						// The heal that feeds the absorbed jelly into the boss is the event just
						// before this message. It is only deferred when it targets the boss
						// itself.
						case "Jelly absorbed" when i > 0 && events[i - 1] is HealedEvent healed && healed.TargetId == reaction.BossId:
							_bossVitalEventTimes[healed] = (clock, clock.ImpactTime);
							_bossVitalChanges.Add(new BossVitalChange(clock, healed.TargetId, healed.Amount, 0, 0, clock.ImpactTime));
							break;
						case "Lich revived":
							_bossVitalEventTimes[reaction] = (clock, clock.ImpactTime);
							_bossVitalChanges.Add(new BossVitalChange(clock, reaction.BossId, reaction.Amount, 0, 0, clock.ImpactTime));
							break;
						case "Maximum health withered" when reaction.TargetId is { } withered:
							// This finds the longest time still remaining before any boss hit on
							// the withered target lands, or 0 if none is pending.
							float latest = _bossDamageClocks.Where(pair => pair.Key.TargetId == withered).Select(pair => pair.Value.ImpactTime - pair.Value.Age).DefaultIfEmpty(0).Max();
							// Age can only go down here, which gives at least 0.2 seconds of extra
							// lead. Example: latest 0.5, ImpactTime 0.8 and Age 0.6 give Age 0.1,
							// so the wither lands 0.7 seconds out, after the hit.
							if (latest > 0) clock.Age = Math.Min(clock.Age, clock.ImpactTime - latest - .2f);
							_bossVitalEventTimes[reaction] = (clock, clock.ImpactTime);
							_bossVitalChanges.Add(new BossVitalChange(clock, withered, 0, 0, -reaction.Amount, clock.ImpactTime));
							break;
					}
					break;
			}
			// Poison, heals and shield settling are only deferred in batches that close a round.
			if (!events.OfType<RoundEndedEvent>().Any()) return;
			foreach (var group in _bossDamageClocks.GroupBy(pair => pair.Key.TargetId))
				if (_heroes.FirstOrDefault(hero => hero.Id == group.Key) is { } target)
				{
					// Each hero follows the boss clock that still has the longest wait to impact.
					// Its settle time is 0.2 seconds after that impact, capped at the effect's
					// Duration.
					BossFx clock = group.Select(pair => pair.Value).MaxBy(fx => fx.ImpactTime - fx.Age)!;
					float settle = Math.Min(clock.Duration, clock.ImpactTime + .2f);
					int lastOwnedHit = -1;
					for (int i = 0; i < events.Count; i++) if (events[i] is DamageDealtEvent owned && owned.TargetId == target.Id && _bossDamageClocks.ContainsKey(owned)) lastOwnedHit = i;
					// Only poison ticks and heals after the last boss-owned hit on this hero are
					// pushed back to settle. Earlier ones are already visible.
					for (int i = lastOwnedHit + 1; i < events.Count; i++) switch (events[i])
					{
						case DamageDealtEvent damage when damage.SourceId == "status:poison" && damage.TargetId == target.Id:
							_bossVitalEventTimes[damage] = (clock, settle);
							_bossVitalChanges.Add(new BossVitalChange(clock, target.Id, -damage.Amount, -damage.AbsorbedByShield, 0, settle));
							break;
						case HealedEvent healed when healed.TargetId == target.Id:
							_bossVitalEventTimes[healed] = (clock, settle);
							_bossVitalChanges.Add(new BossVitalChange(clock, target.Id, healed.Amount, 0, 0, settle));
							break;
					}
					if (_fxShieldSnapshot.TryGetValue(target.Id, out int before))
					{
						int gained = events.OfType<ShieldGainedEvent>().Where(e => e.TargetId == target.Id).Sum(e => e.Amount);
						int absorbed = events.OfType<DamageDealtEvent>().Where(e => e.TargetId == target.Id).Sum(e => e.AbsorbedByShield);
						// Shield loss that the events do not explain is put down to poison.
						// Example: before 5, gained 3, absorbed 4 and current 2 leave 2 shield to
						// restore until settle.
						int poisonAbsorbed = Math.Max(0, before + gained - absorbed - target.Shield);
						if (poisonAbsorbed != 0) _bossVitalChanges.Add(new BossVitalChange(clock, target.Id, 0, -poisonAbsorbed, 0, settle));
					}
				}
		}
	}
}
