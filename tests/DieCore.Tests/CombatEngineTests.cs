/*
 * Plays whole battles through the combat engine's public calls and checks what they produce: wins
 * and losses, forecasts, the follow-up relay, counterattacks, status ticks, face keywords,
 * petrified faces, undo, cantrips and boss mechanics. Each test builds heroes and enemies, either
 * inline from one repeated face or from the shared content catalog. It passes a random source to
 * the engine and then drives it in the engine's own order: StartRound, optionally FinishRolling,
 * then UseFace, UseFollowUp, CastSpell or Undo, then EndPlayerTurn. The Describe snapshot string
 * is compared before and after previews and undos to show that nothing a player can see has
 * changed.
 */
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Random;
using Xunit;
using DieType = Die.Core.Dice.Die;

namespace Die.Core.Tests;

public class CombatEngineTests
{
    /// <summary>
    /// Loaded once and shared by every test. Engines built without it use the four-argument
    /// constructor, so only fights that need catalog heroes, monsters or summons pass it in.
    /// </summary>
    private static readonly ContentCatalog Catalog = ContentCatalog.LoadDefault();

    /// <summary>Always shows the same side, as the game's boss fixtures do.</summary>
    private sealed class FixedRandom(int side) : IRandomSource
    {
        /// <summary>
        /// The modulo keeps the index below the die size whatever side is asked for. For example,
        /// side 2 on a six-face die gives index 2, and every later roll gives index 2 again, so a
        /// test knows in advance which face each die and each enemy intent shows.
        /// </summary>
        public int Next(int exclusiveMax) => side % exclusiveMax;
    }

    /// <summary>
    /// All six faces share kind, value and keywords and differ only in id, such as "Attack_3_0" to
    /// "Attack_3_5". Whatever side is rolled, the hero's action is the same.
    /// </summary>
    private static Face[] Faces(FaceKind kind, int value, params string[] keywords) =>
        Enumerable.Range(0, 6).Select(side => new Face($"{kind}_{value}_{side}", kind, value, keywords)).ToArray();

    /// <summary>
    /// The hero's id equals its definition id, and health defaults to 10. Many worked numbers below
    /// start from that 10.
    /// </summary>
    private static Hero NewHero(string id, Face[] faces, int health = 10) =>
        new HeroDefinition { Id = id, Name = id, MaxHealth = health, Faces = faces }.CreateHero(id);

    /// <summary>
    /// Builds an enemy whose die uses the given faces, with optional rules and health thresholds at
    /// which it turns invulnerable.
    /// </summary>
    private static Enemy NewEnemy(string id, int health, Face[] faces, EnemyRules? rules = null, int[]? invulnerableAt = null) =>
        new(id, id, health, new DieType(new DieDefinition(id, faces)), new EnemyTraits(invulnerableAtHealth: invulnerableAt, rules: rules));

    /// <summary>Every value a player could see, to prove that a preview changed nothing.</summary>
    private static string Describe(CombatEngine battle) =>
        string.Join(";", battle.State.Combatants.Values.Select(unit => $"{unit.Id}:{unit.Health}/{unit.MaxHealth}/{unit.Shield}/"
            + string.Join(",", unit.Statuses.OrderBy(status => status.Key).Select(status => status.Key + status.Value))
            + $"/{unit.PetrifiedFaces.Count}/{unit.Counterattack?.BudgetRemaining}"))
        + $"|{battle.State.Phase}|{battle.State.RerollsRemaining}|{battle.TotalMana}|{battle.Relay.Ready}|{battle.Relay.Used}|"
        + string.Join(",", battle.Heroes.Select(hero => battle.IsDieUsed(hero.Id)));

    /// <summary>
    /// First half: the catalog party fights a catalog goblin on a seeded source, so the run is
    /// repeatable. Second half: a lone hero with only blank faces never acts against an ogre and
    /// must die exactly once within five rounds.
    /// </summary>
    [Fact]
    public void APartyWinsAndALoneHeroLosesThroughTheEnginesOwnCalls()
    {
        var party = Catalog.CreateStartingParty();
        var goblin = Enemy.FromDefinition(Catalog.GetMonster("monster_01"), "goblin");
        var won = new CombatEngine(party, [goblin], new SeededRandomSource(7), 2, Catalog);
        // The 20-round cap keeps a stalled fight from looping forever; the later assertion then
        // fails instead.
        for (var round = 0; round < 20 && won.AliveEnemies > 0; round++)
        {
            won.StartRound();
            won.FinishRolling();
            Assert.Equal(CombatPhase.PlayerTurn, won.State.Phase);
            foreach (var hero in party)
                if (won.GetValidTargetIds(hero.Id).FirstOrDefault() is { } target)
                    Assert.True(won.UseFace(hero.Id, target));
            Assert.True(won.CanEndTurn);
            won.EndPlayerTurn();
        }
        Assert.Equal(0, won.AliveEnemies);
        Assert.All(party, hero => Assert.True(hero.IsAlive));

        var lone = NewHero("lone", Faces(FaceKind.Blank, 0), 5);
        var ogre = Enemy.FromDefinition(Catalog.GetMonster("monster_09"), "ogre");
        var lost = new CombatEngine([lone], [ogre], new FixedRandom(0), 2, Catalog);
        var deaths = 0;
        for (var round = 1; round <= 5 && lone.IsAlive; round++)
        {
            // StartRound numbers rounds from 1 and reports exactly one RoundStartedEvent, matching
            // the loop counter.
            Assert.Equal(round, lost.StartRound().OfType<RoundStartedEvent>().Single().RoundNumber);
            Assert.Equal(TurnPhase.PlayerRoll, lost.State.Phase);
            // Every face is blank, so the engine reports "Blank" and the hero can do nothing.
            Assert.Equal("Blank", lost.GetFaceUnavailableReason(lone.Id));
            Assert.Equal([lone.Id], lost.GetIntentTargetIds(ogre.Id));
            // EndPlayerTurn is called straight from the roll phase without FinishRolling. Death
            // events are summed over all rounds, so a death reported twice would make the total 2.
            deaths += lost.EndPlayerTurn().OfType<HeroDiedEvent>().Count(died => died.HeroId == lone.Id);
        }
        Assert.False(lone.IsAlive);
        Assert.Equal(1, deaths);
        Assert.Equal(1, lost.AliveEnemies);
    }

    /// <summary>
    /// A face forecast and a turn forecast must produce the same events and health as the real
    /// calls, while leaving the engine untouched.
    /// </summary>
    [Fact]
    public void ForecastsEqualWhatHappensAndChangeNothing()
    {
        var poisoner = NewHero("poisoner", Faces(FaceKind.Attack, 3, "poison"));
        var guard = NewHero("guard", Faces(FaceKind.Block, 2));
        var target = NewEnemy("target", 20, Faces(FaceKind.Attack, 4), new EnemyRules { Armor = 1 });
        var battle = new CombatEngine([poisoner, guard], [target], new FixedRandom(0), 2);
        battle.StartRound();
        // The event list is held by reference so a preview that replaced LastEvents would fail the
        // Assert.Same check below.
        var events = battle.LastEvents;
        var before = Describe(battle);

        var preview = battle.PreviewFace(poisoner.Id, target.Id);
        Assert.Equal(before, Describe(battle));
        Assert.Same(events, battle.LastEvents);
        // Attack 3 less armor 1 leaves 2 damage, so 20 becomes 18; the poison keyword adds 3
        // stacks, the face value.
        Assert.Equal(18, preview.BeforeEnemyTurn[target.Id].Health);
        Assert.Contains(preview.ActionEvents, e => e is DamageResolvedEvent { Resolution.ArmorBlocked: 1 });
        Assert.Contains(preview.ActionEvents, e => e is StatusAppliedEvent { Status: "poison", Stacks: 3 });

        Assert.True(battle.UseFace(poisoner.Id, target.Id));
        Assert.Equal(CombatPhase.Actions, battle.State.Phase);
        Assert.Equal(preview.ActionEvents, battle.LastEvents);
        Assert.Equal(18, target.Health);

        // Nothing is left to do, so the turn forecast has no action events, only the enemy turn,
        // which must equal what EndPlayerTurn returns.
        var turn = battle.PreviewTurn();
        Assert.Empty(turn.ActionEvents);
        Assert.Equal(turn.EnemyEvents, battle.EndPlayerTurn());
        Assert.All(battle.State.Combatants.Values, unit => Assert.Equal(turn.AfterEnemyTurn[unit.Id].Health, unit.Health));
        var tick = battle.LastEvents.OfType<DamageResolvedEvent>().Single(hit => hit.Resolution.TargetId == target.Id).Resolution;
        // The poison tick asks for 3 damage; the target's armor of 1 also blocks this status
        // damage, so 2 reaches health.
        Assert.Equal((DamageSource.EnemyStatus, "status:poison", ActionOrigin.StatusTick, 3, 1, 2),
            (tick.Context.Source, tick.Context.SourceId, tick.Context.Origin, tick.Requested, tick.ArmorBlocked, tick.HealthDamage));
        // FixedRandom(0) makes the enemy hit for its 4-attack face, taking the poisoner from 10 to
        // 6; the guard never blocked.
        Assert.Equal(6, poisoner.Health);
        Assert.IsType<RoundEndedEvent>(battle.LastEvents[^1]);
        // After EndPlayerTurn the phase stays EnemyTurn until the next StartRound, and faces are
        // refused.
        Assert.False(battle.UseFace(guard.Id, guard.Id));
        Assert.Equal(CombatPhase.EnemyTurn, battle.State.Phase);
    }

    /// <summary>
    /// The relay becomes ready only after two different heroes act by hand and at least one of them
    /// deals damage. After that, a single follow-up can be used; undo takes it back, and a dead
    /// provider or a new round clears the relay.
    /// </summary>
    [Fact]
    public void FollowUpNeedsTwoEffectiveManualHeroesWithDamageAndAProvider()
    {
        var striker = NewHero("striker", Faces(FaceKind.Damage, 3));
        var keeper = NewHero("keeper", Faces(FaceKind.Block, 2));
        var fresh = NewHero("fresh", Faces(FaceKind.Attack, 2));
        var provider = NewHero("provider", Faces(FaceKind.Attack, 1));
        provider.SetCombatRules([new EquippedCombatRule("relay-1", "relay_baton",
            new CombatRuleDefinition { Id = "relay", Kind = CombatRuleKind.FollowUpAfterManualHeroes })]);
        var dummy = NewEnemy("dummy", 30, Faces(FaceKind.Blank, 0));
        var battle = new CombatEngine([striker, keeper, fresh, provider], [dummy], new FixedRandom(0), 2);
        battle.StartRound();
        Assert.Equal(("provider", "relay-1", false), (battle.Relay.ProviderId, battle.Relay.InstanceId, battle.Relay.Ready));
        // The mana and the Burst spell hit the dummy, but a spell is not a hero's manual action,
        // so only keeper counts afterwards.
        battle.GainMana(2);
        Assert.True(battle.CastSpell(CombatEngine.Burst.Id, dummy.Id));
        Assert.True(battle.UseFace(keeper.Id, keeper.Id));
        // Keeper's block counts as one effective hero but deals no damage, so the relay is not yet
        // ready.
        Assert.Equal(["keeper"], battle.Relay.EffectiveHeroIds);
        Assert.False(battle.Relay.Ready);
        Assert.Empty(battle.GetFollowUpHeroIds());

        battle.UseFace(striker.Id, dummy.Id);
        Assert.Contains(battle.LastEvents, e => e is RelayProgressEvent { State: { Ready: true, ProviderId: "provider" } });
        // Striker's damage makes a second effective hero and completes the relay; keeper, the
        // block-only hero, is not among the offered heroes.
        Assert.Equal(["striker", "fresh", "provider"], battle.GetFollowUpHeroIds());
        var ready = Describe(battle);
        Assert.Equal(dummy.Health - 3, battle.PreviewFollowUp(striker.Id, dummy.Id).BeforeEnemyTurn[dummy.Id].Health);
        Assert.Equal(ready, Describe(battle));

        Assert.True(battle.UseFollowUp(striker.Id, dummy.Id));
        Assert.Equal(new FollowUpUsedEvent("provider", "relay-1", "striker", "dummy"), battle.LastEvents.OfType<FollowUpUsedEvent>().Single());
        Assert.True(battle.Relay.Used);
        // The relay allows one follow-up; once Used is set, another hero's follow-up is refused.
        Assert.False(battle.UseFollowUp(fresh.Id, dummy.Id));
        Assert.True(battle.Undo());
        Assert.Equal(ready, Describe(battle));

        Assert.True(battle.UseFollowUp(fresh.Id, dummy.Id));
        // A follow-up does not spend the hero's die, so fresh can still use its own face
        // afterwards.
        Assert.False(battle.IsDieUsed(fresh.Id));
        Assert.True(battle.UseFace(fresh.Id, dummy.Id));
        // Health is set directly with no engine call, yet the relay loses its provider at once, so
        // relay state follows the provider's current health.
        provider.Health = 0;
        Assert.Null(battle.Relay.ProviderId);
        Assert.False(battle.Relay.Ready);
        battle.EndPlayerTurn();
        battle.StartRound();
        Assert.Equal((0, false, false), (battle.Relay.EffectiveHeroIds.Count, battle.Relay.HasDamage, battle.Relay.Used));
    }

    /// <summary>
    /// The wearer carries a capped counterattack rule and a budget rule. The engine picks the
    /// "strong" one, and shield absorbed from the brute's hit is sent back as damage.
    /// </summary>
    [Fact]
    public void CounterattackReturnsAbsorbedShieldWithinItsCapsAndBudget()
    {
        var wearer = NewHero("wearer", Faces(FaceKind.Block, 4));
        wearer.SetCombatRules([
            new EquippedCombatRule("weak", "buckler", new CombatRuleDefinition { Kind = CombatRuleKind.Counterattack, RoundCap = 2, ActionCap = 1 }),
            new EquippedCombatRule("strong", "buckler", new CombatRuleDefinition { Kind = CombatRuleKind.CounterattackBudget })]);
        var brute = NewEnemy("brute", 20, Faces(FaceKind.Attack, 5));
        var battle = new CombatEngine([wearer], [brute], new FixedRandom(0), 2);
        battle.StartRound();
        Assert.Equal(new CounterattackState("wearer", "strong", 0, 0, 4, 3), battle.GetCounterattackState(wearer.Id));
        // An unknown combatant id yields a state with no instance rather than an exception.
        Assert.Null(battle.GetCounterattackState("nobody").InstanceId);

        battle.UseFace(wearer.Id, wearer.Id);
        Assert.Equal(new CounterattackStanceEvent("wearer", "strong", 4, 4), battle.LastEvents.OfType<CounterattackStanceEvent>().Single());
        var forecast = battle.PreviewTurn();
        Assert.Equal(4, forecast.BeforeEnemyTurn[wearer.Id].Counterattack!.BudgetRemaining);
        var events = battle.EndPlayerTurn();
        Assert.Equal(new CounterattackTriggeredEvent("wearer", "brute", "strong", 4, 3, 1), events.OfType<CounterattackTriggeredEvent>().Single());
        var returned = events.OfType<DamageResolvedEvent>().Single(hit => hit.Resolution.TargetId == brute.Id).Resolution;
        Assert.Equal((ActionOrigin.Counterattack, 3), (returned.Context.Origin, returned.HealthDamage));
        // Block 4 makes a 4 shield. The brute's 5 removes it and 1 health (10 to 9), and the
        // counterattack returns 3 to the brute (20 to 17).
        Assert.Equal((17, 0, 9), (brute.Health, wearer.Shield, wearer.Health));
        Assert.Equal(forecast.EnemyEvents, events);
    }

    [Fact]
    public void PoisonLessRegenerationTicksThroughShieldsAndEnemyDefenses()
    {
        // Returns heals minus damage events from one round's tick on a hero at 5 of 10 health with
        // 9 shield. It also reports the health and regeneration left, and checks that poison
        // stacks are not reduced by ticking.
        int Tick(int poison, int regeneration, out int health, out int regenerationLeft)
        {
            var hero = NewHero("patient", Faces(FaceKind.Blank, 0));
            hero.TakeDamage(5);
            hero.AddShield(9);
            hero.AddStatus("poison", poison);
            hero.AddStatus("regeneration", regeneration);
            var battle = new CombatEngine([hero], [NewEnemy("idle", 5, Faces(FaceKind.Blank, 0))], new FixedRandom(0), 2);
            battle.StartRound();
            var events = battle.EndPlayerTurn();
            (health, regenerationLeft) = (hero.Health, hero.Statuses.TryGetValue("regeneration", out var left) ? left : 0);
            Assert.Equal(poison, hero.Statuses.TryGetValue("poison", out var stays) ? stays : 0);
            return events.OfType<HealedEvent>().Sum(heal => heal.Amount) - events.OfType<DamageDealtEvent>().Sum(hit => hit.Amount);
        }
        // Poison 5 against regeneration 2 nets 3 damage: health 5 becomes 2 even though the 9
        // shield is there, and regeneration drops from 2 to 1.
        Assert.Equal(-3, Tick(5, 2, out var health, out var regeneration));
        Assert.Equal((2, 1), (health, regeneration));
        Assert.Equal(1, Tick(1, 2, out health, out _));
        // Equal poison and regeneration cancel: health stays 5, while regeneration still loses one
        // stack.
        Assert.Equal(0, Tick(2, 2, out health, out regeneration));
        Assert.Equal((5, 1), (health, regeneration));

        // Returns the health an 8-health enemy loses to poison in one enemy turn, counting
        // execution losses too. When a threshold is given, the hitter first strikes for 1 to bring
        // the enemy from 8 to 7.
        int EnemyLoss(EnemyRules rules, int poison, int[]? invulnerableAt = null)
        {
            var enemy = NewEnemy("sick", 8, Faces(FaceKind.Blank, 0), rules, invulnerableAt);
            var hitter = NewHero("hitter", Faces(FaceKind.Attack, 1));
            var battle = new CombatEngine([hitter], [enemy], new FixedRandom(0), 2);
            battle.StartRound();
            if (invulnerableAt != null) battle.UseFace(hitter.Id, enemy.Id);
            enemy.AddStatus("poison", poison);
            return battle.EndPlayerTurn().OfType<DamageResolvedEvent>().Where(hit => hit.Resolution.TargetId == enemy.Id)
                .Sum(hit => hit.Resolution.HealthDamage + hit.Resolution.ExecutionHealthLost);
        }
        // At 7 the enemy is invulnerable, so 4 poison takes nothing.
        Assert.Equal(0, EnemyLoss(new EnemyRules(), 4, [7]));
        // Armor 2 that covers status damage cuts 4 poison to 2.
        Assert.Equal(2, EnemyLoss(new EnemyRules { Armor = 2, ArmorSources = DamageSource.EnemyStatus }, 4));
        Assert.Equal(1, EnemyLoss(new EnemyRules { AllHealthTough = true }, 7));
        // No poison is added here; the enemy's own starting poison and its shatter cell at 7
        // together account for all 8 health.
        Assert.Equal(8, EnemyLoss(new EnemyRules { InitialPoison = 2, HealthCells = [new HealthCellRule(7, HealthCellKind.Shatter)] }, 0));
    }

    /// <summary>
    /// Heal keywords change the face value and also raise max health. The smasher's adjacent face
    /// splits one hit over three enemies, each with different defenses. Undo restores health,
    /// invulnerability and weakened intents, and a second round ends with a hit-counter execution.
    /// </summary>
    [Fact]
    public void KeywordsShapeTheValueAndTheAction()
    {
        var healer = NewHero("healer", Faces(FaceKind.Heal, 3, "vitality", "self_shield", "bloodlust", "pain"));
        var smasher = NewHero("smasher", [.. Enumerable.Range(0, 6).Select(side => new Face("scope_" + side, FaceKind.Attack, 3,
            ["pain"], TargetShape.Adjacent, [new ActionEffect(EffectKind.Damage, 3), new ActionEffect(EffectKind.Weaken, 2)]))]);
        Enemy Wall(string id, EnemyRules rules) => NewEnemy(id, 10, Faces(FaceKind.Attack, 4), rules);
        var enemies = new[]
        {
            Wall("armor", new EnemyRules { Armor = 1 }), Wall("counter", new EnemyRules { ExecutionHitThreshold = 2 }),
            Wall("ghost", new EnemyRules { HealthCells = [new HealthCellRule(8, kind: HealthCellKind.Invulnerable)] })
        };
        var battle = new CombatEngine([healer, smasher], enemies, new FixedRandom(0), 2);
        battle.StartRound();
        enemies[0].TakeDamage(1);
        healer.TakeDamage(5);
        // Base value 3 reads as 4 once an enemy and the healer have both been hurt.
        Assert.Equal(4, battle.GetFaceValue(healer.Id));
        var projected = battle.PreviewFace(healer.Id, healer.Id).BeforeEnemyTurn[healer.Id];
        battle.UseFace(healer.Id, healer.Id);
        // Health 5 rises to 9 and max health from 10 to 14; the preview matches the real use
        // exactly.
        Assert.Equal((9, 14, 0), (projected.Health, projected.MaxHealth, projected.Shield));
        Assert.Equal((9, 14, 0), (healer.Health, healer.MaxHealth, healer.Shield));

        battle.UseFace(smasher.Id, enemies[1].Id);
        // Damage 3 hits all three: armor 1 takes the first from 9 to 7, the second goes from 10 to
        // 7, and the ghost stops at 7 and turns invulnerable. The pain keyword costs the smasher 3
        // of its 10.
        Assert.Equal([7, 7, 7], enemies.Select(enemy => enemy.Health));
        Assert.Equal(7, smasher.Health);
        // Weaken 2 lowers each enemy's 4-attack intent to 2.
        Assert.All(enemies, enemy => Assert.Equal(2, battle.GetIntentValue(enemy.Id)));
        Assert.True(enemies[2].IsInvulnerable);
        battle.Undo();
        Assert.Equal([9, 10, 10], enemies.Select(enemy => enemy.Health));
        Assert.False(enemies[2].IsInvulnerable);
        Assert.Equal(4, battle.GetIntentValue(enemies[0].Id));

        battle.UseFace(smasher.Id, enemies[1].Id);
        battle.EndPlayerTurn();
        battle.StartRound();
        battle.UseFace(smasher.Id, enemies[1].Id);
        // The armored enemy goes from 7 to 5. The second hit on "counter" meets its threshold of 2
        // and executes it, and the invulnerable ghost stays at 7.
        Assert.Equal((5, 0, 7), (enemies[0].Health, enemies[1].Health, enemies[2].Health));
        Assert.Contains(battle.LastEvents, e => e is EnemyExecutedEvent { EnemyId: "counter", Reason: "Hit counter" });
    }

    /// <summary>
    /// An enemy petrifies the face that attacked it. A cleanse turns the face back, undo
    /// re-petrifies it, and the face stays spent into the next round. The same test shows aura
    /// bonuses vanish once their enemy dies.
    /// </summary>
    [Fact]
    public void PetrifiedSidesTurnBackOnCleanseButStaySpent()
    {
        var hero = NewHero("hero", Faces(FaceKind.Attack, 2));
        var cleanser = NewHero("cleanser", Faces(FaceKind.Cleanse, 1));
        var stone = NewEnemy("stone", 20, Faces(FaceKind.Blank, 0), new EnemyRules { PetrifyAttackingFace = true });
        var auras = new EnemyRules { Auras = [new AuraRule(AuraKind.Technique, AuraFaction.All, 1), new AuraRule(AuraKind.Specialization, AuraFaction.All, 1)] };
        var ensign = NewEnemy("ensign", 2, Faces(FaceKind.Blank, 0), auras);
        var battle = new CombatEngine([hero, cleanser], [stone, ensign], new FixedRandom(0), 2);
        battle.StartRound();
        // The ensign's two auras raise the attack face from 2 to 3.
        Assert.Equal((3, 2), (battle.GetFaceValue(hero.Id), battle.GetActiveAuras(hero.Id).Count));

        // The forecast already shows face 0 petrified while the real die is still untouched.
        var forecast = battle.PreviewFace(hero.Id, stone.Id);
        Assert.Equal(0, forecast.BeforeEnemyTurn[hero.Id].PetrifiedFaces.Single().FaceIndex);
        Assert.False(battle.IsFacePetrified(hero.Id, 0));
        battle.UseFace(hero.Id, stone.Id);
        Assert.True(battle.IsFacePetrified(hero.Id, 0));
        Assert.Contains(0, battle.GetSpentFaceIndices(hero.Id));

        battle.UseFace(cleanser.Id, hero.Id);
        Assert.Contains(battle.LastEvents, e => e is FaceRestoredEvent { CombatantId: "hero", FaceIndex: 0 });
        Assert.False(battle.IsFacePetrified(hero.Id, 0));
        battle.Undo();
        Assert.True(battle.IsFacePetrified(hero.Id, 0));
        battle.UseFace(cleanser.Id, hero.Id);

        // Health is set to 0 directly to remove the aura source without spending an action.
        ensign.Health = 0;
        battle.EndPlayerTurn();
        battle.StartRound();
        Assert.Equal((2, 0), (battle.GetFaceValue(hero.Id), battle.GetActiveAuras(hero.Id).Count));
        // FixedRandom(0) brings back face 0, which is still spent from the earlier round, so the
        // face is unavailable.
        Assert.Equal("Spent", battle.GetFaceUnavailableReason(hero.Id));
        Assert.Contains(0, battle.GetSpentFaceIndices(hero.Id));
    }

    /// <summary>
    /// Undo restores the exact start-of-round state and event list. A reroll forms a barrier that
    /// undo cannot cross. A pip face that sends the battle back to rolling can itself be undone.
    /// </summary>
    [Fact]
    public void UndoTakesBackWholeActionsUpToTheLastRoll()
    {
        // Sides 0 to 2 attack for 2 and sides 3 to 5 are pips worth 1.
        var faces = Enumerable.Range(0, 6).Select(side => new Face("side_" + side, side < 3 ? FaceKind.Attack : FaceKind.Pip, side < 3 ? 2 : 1)).ToArray();
        var heroes = Enumerable.Range(0, 3).Select(index => NewHero("hero_" + index, faces)).ToList();
        var mender = NewHero("mender", Faces(FaceKind.Heal, 2, "regeneration"));
        var target = NewEnemy("target", 50, Faces(FaceKind.Blank, 0));
        var battle = new CombatEngine([.. heroes, mender], [target], new SeededRandomSource(11), 2);
        battle.StartRound();
        mender.TakeDamage(4);
        var start = Describe(battle);
        var startEvents = battle.LastEvents;

        battle.UseFace(mender.Id, mender.Id);
        Assert.True(battle.CanUndo);
        Assert.True(battle.Undo());
        Assert.Equal(start, Describe(battle));
        Assert.Same(startEvents, battle.LastEvents);
        Assert.False(battle.CanUndo);

        // Locking the die keeps hero_0 out of the reroll, and mender's die is already used, so
        // only hero_1 and hero_2 roll again.
        heroes[0].Die.IsLocked = true;
        var kept = heroes[0].Die.CurrentFaceIndex;
        battle.UseFace(mender.Id, mender.Id);
        Assert.True(battle.Reroll());
        var rolled = battle.LastEvents.OfType<DieRolledEvent>().ToList();
        Assert.True(rolled.All(roll => roll.IsReroll));
        Assert.Equal(["hero_1", "hero_2"], rolled.Select(roll => roll.OwnerId));
        // After one reroll, the count left is one plus any rerolls gained by the new faces.
        Assert.Equal(1 + battle.LastEvents.OfType<RerollsGainedEvent>().Sum(gain => gain.Amount), battle.State.RerollsRemaining);
        Assert.Equal(kept, heroes[0].Die.CurrentFaceIndex);
        Assert.False(battle.CanUndo);
        Assert.False(battle.Undo());
        Assert.True(battle.IsDieUsed(mender.Id));

        var piper = heroes[1];
        // Face 3 is a pip. Using it with no target returns the battle to Rolling and grants one
        // extra reroll.
        piper.Die.CurrentFaceIndex = 3;
        var rerolls = battle.State.RerollsRemaining;
        battle.FinishRolling();
        battle.UseFace(piper.Id, null);
        Assert.Equal((CombatPhase.Rolling, rerolls + 1), (battle.State.Phase, battle.State.RerollsRemaining));
        battle.Undo();
        Assert.Equal((CombatPhase.Actions, rerolls), (battle.State.Phase, battle.State.RerollsRemaining));
    }

    /// <summary>
    /// Side 2 of this catalog hero's die yields a cantrip that waits after StartRound. The first
    /// EndPlayerTurn only resolves it (2 damage, 10 to 8) without ending the round, and the second
    /// ends the round.
    /// </summary>
    [Fact]
    public void ARolledCantripWaitsForContinueThenTheTurnEnds()
    {
        var arcanist = Catalog.GetHero("mage_t2b").CreateHero("arcanist");
        var target = NewEnemy("target", 10, Faces(FaceKind.Blank, 0));
        var battle = new CombatEngine([arcanist], [target], new FixedRandom(2), 2);
        battle.StartRound();
        Assert.True(battle.HasPendingCantrips);
        Assert.Equal(10, target.Health);

        Assert.DoesNotContain(battle.EndPlayerTurn(), e => e is RoundEndedEvent);
        Assert.Equal(8, target.Health);
        Assert.False(battle.HasPendingCantrips);

        Assert.Contains(battle.EndPlayerTurn(), e => e is RoundEndedEvent);
        Assert.Equal((8, CombatPhase.EnemyTurn), (target.Health, battle.State.Phase));
    }

    /// <summary>
    /// Each catalog boss is fought on a fixed side with 30-health attackers, and the test checks
    /// the boss-specific events, parts, summons and target rules the engine produces.
    /// </summary>
    [Fact]
    public void BossMechanicsPlayOutThroughTheEngine()
    {
        Hero Hitter(string id, int value, params string[] keywords) => NewHero(id, Faces(FaceKind.Attack, value, keywords), 30);
        CombatEngine Fight(string bossId, int side, out Enemy boss, params Hero[] heroes)
        {
            boss = Enemy.FromDefinition(Catalog.GetMonster(bossId), "boss");
            var battle = new CombatEngine(heroes, [boss], new FixedRandom(side), 2, Catalog);
            battle.StartRound();
            return battle;
        }

        var queenFight = Fight("boss_mire_queen", 3, out var queen, Hitter("big", 24), Hitter("small", 4));
        // The 24 hit makes two jelly parts appear; both expire in round 3.
        queenFight.UseFace("big", queen.Id);
        var jellies = queenFight.LastEvents.OfType<BossMechanicEvent>().Where(e => e.Message == "Part appeared").Select(e => e.TargetId).ToList();
        Assert.Equal(2, jellies.Count);
        Assert.All(queenFight.Enemies.Where(e => e.BossPart == BossPartKind.Jelly), jelly => Assert.Equal(3, jelly.PartExpiresRound));
        queenFight.UseFace("small", jellies[0]!);
        Assert.Contains(new BossMechanicEvent(queen.Id, "Jelly shattered", jellies[0], 2), queenFight.LastEvents);
        Assert.Equal(14, queen.Health);
        // Rounds advance until the surviving jelly expires, and its absorb event must come right
        // after the queen's 4-point heal.
        while (queenFight.State.RoundNumber < 3) { queenFight.EndPlayerTurn(); queenFight.StartRound(); }
        var absorbed = queenFight.EndPlayerTurn().ToList();
        var at = absorbed.IndexOf(new BossMechanicEvent(queen.Id, "Jelly absorbed", jellies[1], 4));
        Assert.Equal(new HealedEvent(queen.Id, 4), absorbed[at - 1]);

        var lichFight = Fight("boss_ossuary_lich", 2, out var lich, Hitter("archer", 36, "ranged"), Hitter("melee", 1));
        var phylactery = lichFight.Enemies.Single(e => e.BossPart == BossPartKind.Phylactery);
        // The phylactery can be targeted only by the hero whose faces carry "ranged".
        Assert.DoesNotContain(phylactery.Id, lichFight.GetValidTargetIds("melee"));
        Assert.Contains(phylactery.Id, lichFight.GetValidTargetIds("archer"));
        lichFight.UseFace("archer", lich.Id);
        Assert.Contains(new BossMechanicEvent(lich.Id, "Lich revived", lich.Id, 36), lichFight.LastEvents);
        var summoned = lichFight.EndPlayerTurn().OfType<EnemySummonedEvent>().Single();
        var bone = lichFight.Enemies.Single(e => e.Id == summoned.EnemyId);
        Assert.Equal(("boss", "monster_06", "boss"), (summoned.SummonerId, bone.DefinitionId, bone.BossOwnerId));
        bone.Health = 0;
        // Killing the summoned bone makes StartRound summon an equal one, until the phylactery has
        // been hit.
        Assert.Equal(summoned, lichFight.StartRound().OfType<EnemySummonedEvent>().Single());
        lichFight.UseFace("archer", phylactery.Id);
        lichFight.EndPlayerTurn();
        bone.Health = 0;
        Assert.Empty(lichFight.StartRound().OfType<EnemySummonedEvent>());

        var silkFight = Fight("boss_silk_matriarch", 1, out var spider, Hitter("first", 1), Hitter("second", 1));
        silkFight.EndPlayerTurn();
        silkFight.StartRound();
        var cocoon = silkFight.Enemies.Single(e => e.BossPart == BossPartKind.Cocoon);
        Assert.Equal("first", cocoon.BoundHeroId);
        // Once the cocoon binds "first", the spider's intent targets only "second".
        Assert.Equal(["second"], silkFight.GetIntentTargetIds(spider.Id));
        var ruptured = silkFight.EndPlayerTurn();
        Assert.Contains(new BossMechanicEvent(spider.Id, "Cocoon ruptured", "first", 4), ruptured);
        Assert.Equal((22, 26), (silkFight.Heroes[0].Health, silkFight.Heroes[1].Health));

        var golemFight = Fight("boss_golem", 0, out var golem, Hitter("marked", 1));
        var hit = golemFight.EndPlayerTurn().OfType<DamageResolvedEvent>().Single().Resolution;
        Assert.Equal((DamageSource.Enemy, golem.Id, 5), (hit.Context.Source, hit.Context.SourceId, hit.HealthDamage));

        // Side 2 shows an omen intent; ending the turn makes the mirror summon, leaving two
        // enemies alive.
        var omen = Fight("boss_hex_mirror", 2, out var mirror, Hitter("victim", 1));
        Assert.Equal(FaceKind.BossOmen, mirror.Intent!.Kind);
        Assert.Equal(mirror.Id, omen.EndPlayerTurn().OfType<EnemySummonedEvent>().Single().SummonerId);
        Assert.Equal(2, omen.AliveEnemies);
    }
}
