using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.State;
using DieType = Die.Core.Dice.Die;

namespace Die.Core.Combat;

public sealed partial class CombatEngine
{
    private static readonly string[] Harmful = ["poison", "weaken"];
    private static readonly string[] Applied = ["poison", "regeneration", "weaken"];

    /// <summary>What a face kind does; kinds with one meaning share it.</summary>
    private enum Does { Nothing, Harm, Shield, Heal, Cleanse, Keywords, Mana, Rerolls, Summon }

    private static Does Category(FaceKind kind) => kind switch
    {
        FaceKind.Attack or FaceKind.Damage or FaceKind.Hit or FaceKind.Single or FaceKind.ShieldAndDamage => Does.Harm,
        FaceKind.Block or FaceKind.Shield or FaceKind.Run => Does.Shield,
        FaceKind.Heal => Does.Heal,
        FaceKind.Cleanse => Does.Cleanse,
        FaceKind.KeywordAction or FaceKind.Effect => Does.Keywords,
        FaceKind.Mana => Does.Mana,
        FaceKind.Pip => Does.Rerolls,
        FaceKind.Summon or FaceKind.BossOmen => Does.Summon,
        _ => Does.Nothing
    };

    /// <summary>A face aimed at the other side: an attack kind, or one with ordered effects.</summary>
    private static bool IsHostile(Face face) => Category(face.Kind) == Does.Harm || face.Effects.Length > 0;

    private static int Stacks(Combatant unit, string status) => unit.Statuses.TryGetValue(status, out var stacks) ? stacks : 0;

    /// <summary>Why the hero cannot use its current face now, or null.</summary>
    private string? Unavailable(Hero hero, bool needTarget = true, bool usedAllowed = false)
    {
        var face = hero.Die.CurrentFace;
        var side = (hero.Id, hero.Die.CurrentFaceIndex ?? -1);
        return !hero.IsAlive ? "Fallen"
            : _state.Phase == CombatPhase.EnemyTurn ? "Enemy turn"
            : !usedAllowed && _state.Used.Contains(hero.Id) ? "Used"
            : _state.Exerted.Contains(hero.Id) ? "Exerted"
            : face == null ? "Not rolled"
            : _state.Petrified.Contains(side) ? "Petrified"
            : _state.Spent.Contains(side) ? "Spent"
            : face.Kind is FaceKind.Blank or FaceKind.Invalid ? "Blank"
            : needTarget && ValidTargets(hero, face).Count == 0 ? "No target"
            : null;
    }

    /// <summary>
    /// The value the hero's face acts with: pips, growth, Era, Steel, Bloodlust and aura bonuses,
    /// less Weaken; Pair doubles it when it matches the previous die action's value.
    /// </summary>
    private int FaceValue(Hero hero)
    {
        if (hero.Die.CurrentFace is not { } face) return 0;
        var keywords = face.Keywords;
        var value = face.Strength + _state.Growth.GetValueOrDefault((hero.Id, hero.Die.CurrentFaceIndex!.Value))
            + PipBonus(hero) - Stacks(hero, "weaken")
            + (keywords.Contains("era") ? Math.Max(0, _state.Round - 1) : 0)
            + (keywords.Contains("steel") ? hero.Shield : 0)
            + (keywords.Contains("bloodlust") ? _enemies.Count(enemy => enemy.IsAlive && enemy.Health < enemy.MaxHealth) : 0)
            + (IsHostile(face) ? AuraTotal(hero, AuraKind.SourceDamage) : 0);
        value = Math.Max(0, value);
        return keywords.Contains("pair") && value == _state.LastDieValue ? value * 2 : value;
    }

    /// <summary>The enemy's intent value; a Bounded Core boss's single-target attacks deal its authored damage.</summary>
    private int IntentValue(Enemy enemy)
    {
        if (enemy.Intent is not { } face) return 0;
        var boss = enemy.Traits.Rules.Boss;
        var value = boss?.Kind == BossMechanicKind.BoundedCore && IsHostile(face) && face.Targeting != TargetShape.All
            ? boss.Damage : face.Strength;
        return Math.Max(0, value + PipBonus(enemy) - Stacks(enemy, "weaken"));
    }

    private List<ActiveAura> Auras(Combatant unit) => _enemies.Where(enemy => enemy.IsAlive)
        .SelectMany(enemy => enemy.Traits.Rules.Auras.Select(rule => new ActiveAura(enemy.Id, rule)))
        .Where(aura => aura.Rule.Faction == AuraFaction.All || unit is Hero).ToList();

    /// <summary>Technique and Specialization raise face values; the largest one applies, never a sum.</summary>
    private int PipBonus(Combatant unit) => Auras(unit)
        .Where(aura => aura.Rule.Kind is AuraKind.Technique or AuraKind.Specialization)
        .Select(aura => aura.Rule.Value).DefaultIfEmpty(0).Max();

    /// <summary>An aura kind's amount: added over sources, or the largest when one replaces.</summary>
    private int AuraTotal(Combatant unit, AuraKind kind)
    {
        var rules = Auras(unit).Select(aura => aura.Rule).Where(rule => rule.Kind == kind).ToList();
        return rules.Count == 0 ? 0
            : rules.Any(rule => rule.Stacking == AuraStacking.Replace) ? rules.Max(rule => rule.Value) : rules.Sum(rule => rule.Value);
    }

    /// <summary>Reverse Faction turns the first heroes (as many as its amount) not showing mana against their own side.</summary>
    private bool Reversed(Hero hero)
    {
        var count = AuraTotal(hero, AuraKind.ReverseFaction);
        return count > 0 && _heroes.Where(other => other.IsAlive && other.Die.CurrentFace is { } face
            && Category(face.Kind) != Does.Mana).Take(count).Contains(hero);
    }

    /// <summary>
    /// Whom a hero's face may be used on: itself for mana, reroll and self faces; the living
    /// heroes for a friendly face; the living enemies for a hostile one, where protected enemies
    /// need a ranged face while an unprotected one lives. Possessed and reversed faces swap sides.
    /// </summary>
    private List<string> ValidTargets(Hero hero, Face face)
    {
        if (Category(face.Kind) is Does.Mana or Does.Rerolls || face.Targeting == TargetShape.Self) return [hero.Id];
        var ownSide = face.Keywords.Contains("possessed") || Reversed(hero);
        if (IsHostile(face) == ownSide) return _heroes.Where(other => other.IsAlive).Select(other => other.Id).ToList();
        var living = _enemies.Where(enemy => enemy.IsAlive).ToList();
        var reach = face.Keywords.Contains("ranged") || living.All(enemy => enemy.Traits.IsProtected);
        return living.Where(enemy => reach || !enemy.Traits.IsProtected).Select(enemy => enemy.Id).ToList();
    }

    private bool TargetFits(Hero hero, Face face, string? targetId) =>
        Category(face.Kind) is Does.Mana or Does.Rerolls || ValidTargets(hero, face).Contains(targetId!);

    /// <summary>Who an action used on the target reaches, by its shape (Cleave reaches the target's neighbours).</summary>
    private List<Combatant> Targets(Combatant user, Face face, string? targetId)
    {
        if (Category(face.Kind) is Does.Mana or Does.Rerolls || face.Targeting == TargetShape.Self) return [user];
        if (Find(targetId) is not { } target) return [];
        IEnumerable<Combatant> units = target is Hero ? _heroes : _enemies;
        var side = units.Where(unit => unit.IsAlive).ToList();
        return face.Targeting == TargetShape.All ? side
            : Around(side, target, face.Targeting == TargetShape.Adjacent || face.Keywords.Contains("cleave"));
    }

    private static List<Combatant> Around(List<Combatant> side, Combatant target, bool adjacent)
    {
        var index = side.IndexOf(target);
        return !adjacent || index < 0 ? [target] : side.Where((_, at) => Math.Abs(at - index) <= 1).ToList();
    }

    /// <summary>
    /// Whom an enemy's intent reaches: itself for a friendly face; for an attack the first living
    /// hero no cocoon holds (and its neighbours when adjacent), or every living hero.
    /// </summary>
    private List<Combatant> IntentTargets(Enemy enemy, Face face)
    {
        if (!IsHostile(face)) return Category(face.Kind) is Does.Shield or Does.Heal or Does.Cleanse or Does.Keywords ? [enemy] : [];
        var living = _heroes.Where(hero => hero.IsAlive).ToList<Combatant>();
        var held = _enemies.Where(part => part.IsAlive && part.BoundHeroId != null).Select(part => part.BoundHeroId).ToHashSet();
        if ((living.FirstOrDefault(hero => !held.Contains(hero.Id)) ?? living.FirstOrDefault()) is not { } first) return [];
        return face.Targeting == TargetShape.All ? living
            : Around(living, first, face.Targeting == TargetShape.Adjacent || face.Keywords.Contains("cleave"));
    }

    private void Roll(Hero hero, bool reroll)
    {
        var face = hero.Die.Roll(_random);
        Emit(new DieRolledEvent(hero.Id, face.Id, reroll));
        if (face.Keywords.Contains("cantrip") && Unavailable(hero) == null) _state.Cantrips.Add((hero.Id, hero.Die.CurrentFaceIndex!.Value));
    }

    /// <summary>
    /// Resolves the next pending cantrip as an action on its first valid target. It acts with the
    /// side it was rolled on, even when the die was used or rolled again since, and leaves the die
    /// free; it fizzles when the hero or its targets are gone.
    /// </summary>
    private IReadOnlyList<GameEvent> ResolveCantrip()
    {
        BeginAction();
        var (hero, side) = (FindHero(_state.Cantrips[0].Hero)!, _state.Cantrips[0].Side);
        _state.Cantrips.RemoveAt(0);
        var shown = hero.Die.CurrentFaceIndex;
        hero.Die.CurrentFaceIndex = side;
        if (Unavailable(hero, true, true) == null)
            ResolveFace(hero, hero.Die.CurrentFace!, side, FaceValue(hero), ValidTargets(hero, hero.Die.CurrentFace!)[0], ActionOrigin.AutomaticFace);
        hero.Die.CurrentFaceIndex = shown;
        return End();
    }

    private void ResolveFace(Hero hero, Face face, int side, int value, string? targetId, ActionOrigin origin)
    {
        _actingFace = (hero.Id, side);
        Apply(hero, face, value, Targets(hero, face, targetId), new DamageContext(DamageSource.Face, hero.Id, origin));
        _actingFace = null;
    }

    /// <summary>
    /// One action: Self-shield first; then on each living target the face's effects, or what its
    /// kind does, and its keywords; then the user's own gains and costs (mana, rerolls, Drain,
    /// Self-heal, Pain once).
    /// </summary>
    private void Apply(Combatant user, Face face, int value, List<Combatant> targets, DamageContext context)
    {
        var keywords = face.Keywords;
        var does = Category(face.Kind);
        if (keywords.Contains("self_shield")) GainShield(user, value);
        var heavy = keywords.Contains("heavy");
        var eliminate = keywords.Contains("eliminate") ? value : 0;
        var dealt = 0;
        foreach (var target in targets.Where(target => target.IsAlive))
        {
            if (face.Effects.Length > 0)
                foreach (var effect in face.Effects)
                    if (effect.Kind == EffectKind.Damage) dealt += Hit(target, effect.Value, context, user, heavy, eliminate);
                    else AddStatus(target, "weaken", effect.Value);
            else if (does == Does.Harm) dealt += Hit(target, value, context, user, heavy, eliminate);
            else if (does == Does.Shield) GainShield(target, value);
            else if (does == Does.Heal) Heal(target, value);
            else if (does is Does.Cleanse or Does.Keywords && face.Kind != FaceKind.Effect) Cleanse(target);
            if (does == Does.Cleanse) Heal(target, value);
            if (keywords.Contains("cleanse")) Cleanse(target);
            if (!target.IsAlive) continue;
            foreach (var status in Applied.Where(keywords.Contains)) AddStatus(target, status, value);
            if (keywords.Contains("vitality") && value > 0)
            {
                target.MaxHealth += value;
                Emit(new MaxHealthIncreasedEvent(target.Id, value, target.MaxHealth));
            }
        }
        if (does == Does.Mana) _state.Mana += value;
        if (does == Does.Rerolls && value > 0)
        {
            _state.Rerolls += value;
            _state.Phase = CombatPhase.Rolling;
            Emit(new RerollsGainedEvent(user.Id, value));
        }
        if (face.Kind == FaceKind.ShieldAndDamage) GainShield(user, value);
        if (keywords.Contains("drain")) Heal(user, dealt);
        if (keywords.Contains("self_heal")) Heal(user, value);
        if (keywords.Contains("pain")) Hit(user, value, context);
    }

    /// <summary>
    /// After a manual face: the hero joins the relay when the action did something (and marks
    /// damage when it hurt an enemy), and a counterattack wearer's manual shield grows.
    /// </summary>
    private void Progress(Hero hero, int start)
    {
        var events = _events.Skip(start).ToList();
        var damage = events.OfType<DamageResolvedEvent>().Any(hit => FindEnemy(hit.Resolution.TargetId) != null
            && hit.Resolution.HealthDamage + hit.Resolution.ExecutionHealthLost > 0);
        var effective = damage || events.Any(e => e is ShieldGainedEvent or HealedEvent or StatusAppliedEvent or MaxHealthIncreasedEvent);
        var changed = effective && !_state.RelayHeroes.Contains(hero.Id);
        if (changed) _state.RelayHeroes.Add(hero.Id);
        changed |= damage && !_state.RelayDamage;
        _state.RelayDamage |= damage;
        if (changed && RelayProvider().Item1 != null) Emit(new RelayProgressEvent(Relay));
        foreach (var gained in events.OfType<ShieldGainedEvent>().GroupBy(shield => shield.TargetId))
        {
            if (FindHero(gained.Key) is not { } wearer || CounterRule(wearer) is not { } rule) continue;
            var (manual, paid) = _state.Counters.GetValueOrDefault(wearer.Id);
            var amount = gained.Sum(shield => shield.Amount);
            _state.Counters[wearer.Id] = (manual + amount, paid);
            Emit(new CounterattackStanceEvent(wearer.Id, rule.InstanceId, amount, GetCounterattackState(wearer.Id).BudgetRemaining));
        }
    }

    private void AddStatus(Combatant target, string status, int stacks)
    {
        if (stacks <= 0 || !target.IsAlive) return;
        target.AddStatus(status, stacks);
        Emit(new StatusAppliedEvent(target.Id, status, stacks));
    }

    /// <summary>Removes poison and weaken, and turns the target's petrified sides back from stone.</summary>
    private void Cleanse(Combatant target)
    {
        foreach (var status in Harmful)
            if (target.Statuses.Remove(status, out var stacks)) Emit(new StatusCleansedEvent(target.Id, status, stacks));
        foreach (var stone in _state.Petrified.Where(stone => stone.Hero == target.Id).ToList())
        {
            _state.Petrified.Remove(stone);
            Emit(new FaceRestoredEvent(target.Id, stone.Side));
        }
    }

    private void GainShield(Combatant target, int amount)
    {
        if (amount <= 0 || !target.IsAlive) return;
        target.Shield += amount;
        Emit(new ShieldGainedEvent(target.Id, amount));
    }

    private void Heal(Combatant target, int amount)
    {
        var healed = target.IsAlive ? Math.Min(amount, target.MaxHealth - target.Health) : 0;
        if (healed <= 0) return;
        target.Health += healed;
        Emit(new HealedEvent(target.Id, healed));
    }

    /// <summary>
    /// One hit: armor (for its sources), then shield (poison goes through, Heavy counts double
    /// against it), invulnerability and Tough (one health per hit); then the enemy's health
    /// cells, hit counter and thresholds, which may execute it. Returns the health lost.
    /// </summary>
    private int Hit(Combatant target, int amount, DamageContext context, Combatant? attacker = null, bool heavy = false, int eliminate = 0)
    {
        if (!target.IsAlive || amount <= 0) return 0;
        var enemy = target as Enemy;
        var rules = enemy?.Traits.Rules;
        var armor = rules != null && (rules.ArmorSources == null || rules.ArmorSources == context.Source) ? Math.Min(rules.Armor, amount) : 0;
        var left = amount - armor;
        var absorbed = 0;
        if (context.Source != DamageSource.Poison && left > 0 && target.Shield > 0)
        {
            absorbed = Math.Min(target.Shield, heavy ? left * 2 : left);
            target.Shield -= absorbed;
            left -= heavy ? (absorbed + 1) / 2 : absorbed;
        }
        if (enemy?.IsInvulnerable == true) left = 0;
        if (rules?.AllHealthTough == true) left = Math.Min(left, 1);
        var before = target.Health;
        var lost = Math.Min(left, before);
        target.Health -= lost;
        var after = new List<Action>();
        var executed = enemy == null ? 0 : Marks(enemy, before, context, attacker, eliminate, after);
        Emit(new DamageResolvedEvent(new DamageResolution(target.Id, context, amount, absorbed, armor, lost, executed)));
        Emit(new DamageDealtEvent(context.SourceId, target.Id, lost + executed, absorbed));
        after.ForEach(action => action());
        if (target.Health <= 0) Died(target);
        return lost + executed;
    }

    /// <summary>
    /// What a hit that took an enemy from the health before to its health now sets off: crossed
    /// health cells and invulnerability marks, the hit counter, Eliminate, a boss's thresholds
    /// and petrification of the attacking side. Returns the health an execution took.
    /// </summary>
    private int Marks(Enemy enemy, int before, DamageContext context, Combatant? attacker, int eliminate, List<Action> after)
    {
        var rules = enemy.Traits.Rules;
        bool Crossed(int mark) => before > mark && enemy.Health <= mark;
        if (context.Origin != ActionOrigin.StatusTick) enemy.Hits++;
        string? execution = null;
        var threshold = 0;
        for (var index = 0; index < rules.HealthCells.Length; index++)
        {
            var cell = rules.HealthCells[index];
            if ((enemy.Crossed >> index & 1) != 0 || !Crossed(cell.Health)) continue;
            enemy.Crossed |= 1L << index;
            var at = index;
            after.Add(() => Emit(new HealthCellTriggeredEvent(enemy.Id, at, cell.Kind)));
            if (cell.Kind == HealthCellKind.Shatter) (execution, threshold) = ("Shatter", cell.Health);
            else if (cell.Kind == HealthCellKind.Invulnerable) enemy.IsInvulnerable = true;
            else after.Add(() => CellEffect(enemy, cell, attacker));
        }
        if (enemy.Traits.InvulnerableAtHealth.Any(Crossed)) enemy.IsInvulnerable = true;
        if (execution == null && rules.ExecutionHitThreshold > 0 && enemy.Hits >= rules.ExecutionHitThreshold)
            (execution, threshold) = ("Hit counter", rules.ExecutionHitThreshold);
        if (execution == null && eliminate > 0 && enemy.Health <= eliminate) (execution, threshold) = ("Eliminate", eliminate);
        var executed = 0;
        if (execution != null && enemy.Health > 0)
        {
            (executed, enemy.Health) = (enemy.Health, 0);
            after.Insert(0, () => Emit(new EnemyExecutedEvent(enemy.Id, execution, threshold)));
        }
        if (rules.Boss is { Kind: BossMechanicKind.RoyalJelly } boss && enemy.Health > 0)
            for (var index = 0; index < boss.ThresholdPercents.Length; index++)
                if ((enemy.Crossed >> (32 + index) & 1) == 0 && Crossed(enemy.MaxHealth * boss.ThresholdPercents[index] / 100))
                {
                    enemy.Crossed |= 1L << (32 + index);
                    after.Add(() => Part(enemy, BossPartKind.Jelly, null));
                }
        if (rules.PetrifyAttackingFace && attacker is Hero && _actingFace is { } acting && acting.Hero == attacker.Id)
            after.Add(() =>
            {
                if (_state.Petrified.Add(acting)) Emit(new FacePetrifiedEvent(new PetrifiedFaceState(acting.Hero, acting.Side)));
                _state.Spent.Add(acting);
            });
        return executed;
    }

    /// <summary>A crossed Damage cell hits the attacker or every hero; a Spawn cell stuns the enemy and summons.</summary>
    private void CellEffect(Enemy enemy, HealthCellRule cell, Combatant? attacker)
    {
        if (cell.Kind == HealthCellKind.SpawnCells)
        {
            enemy.Resting = true;
            Summon(enemy, cell.SummonRule, 1);
            return;
        }
        var targets = cell.Target == TriggerTarget.AllHeroes ? _heroes.Where(hero => hero.IsAlive).ToList<Combatant>()
            : attacker is Hero ? [attacker] : [];
        var context = new DamageContext(cell.Source ?? DamageSource.Enemy, enemy.Id, ActionOrigin.Reaction);
        foreach (var target in targets)
        {
            Hit(target, cell.Value, context);
            foreach (var effect in cell.Effects)
                if (effect.Kind == EffectKind.Damage) Hit(target, effect.Value, context);
                else AddStatus(target, "weaken", effect.Value);
        }
    }

    /// <summary>
    /// A unit fell: a hero's death is recorded; a lich with a living phylactery revives; a broken
    /// jelly hurts its queen; a fallen boss takes its parts with it.
    /// </summary>
    private void Died(Combatant unit)
    {
        if (unit is Hero hero)
        {
            Emit(new HeroDiedEvent(hero.Id));
            return;
        }
        var enemy = (Enemy)unit;
        var boss = enemy.Traits.Rules.Boss;
        if (boss?.Kind == BossMechanicKind.SoulCage && PartsOf(enemy, BossPartKind.Phylactery).Any())
        {
            enemy.Health = enemy.MaxHealth;
            Emit(new BossMechanicEvent(enemy.Id, "Lich revived", enemy.Id, enemy.MaxHealth));
            return;
        }
        if (enemy.BossPart == BossPartKind.Jelly && FindEnemy(enemy.BossOwnerId) is { IsAlive: true } queen)
        {
            var feedback = queen.Traits.Rules.Boss?.FeedbackDamage ?? 0;
            Emit(new BossMechanicEvent(queen.Id, "Jelly shattered", enemy.Id, feedback));
            Hit(queen, feedback, new DamageContext(DamageSource.Ability, enemy.Id, ActionOrigin.Reaction));
        }
        if (boss != null)
            foreach (var part in PartsOf(enemy, null).ToList())
            {
                part.Health = 0;
                Emit(new BossMechanicEvent(enemy.Id, "Source defeated", part.Id, 0));
            }
    }

    private IEnumerable<Enemy> PartsOf(Enemy boss, BossPartKind? kind) => _enemies.Where(part => part.IsAlive
        && part.BossOwnerId == boss.Id && part.BossPart != null && (kind == null || part.BossPart == kind));

    /// <summary>A lich joins the battle with its phylactery.</summary>
    private void AddPhylactery(Enemy enemy)
    {
        if (enemy.Traits.Rules.Boss?.Kind == BossMechanicKind.SoulCage && !PartsOf(enemy, BossPartKind.Phylactery).Any())
            Part(enemy, BossPartKind.Phylactery, null);
    }

    /// <summary>
    /// A boss's part with the rule's part health. A jelly or cocoon resolves at the end of the
    /// round its rule's delay reaches, counting the current round when it appears in the enemy
    /// turn; a phylactery stands in the protected back row until broken.
    /// </summary>
    private void Part(Enemy boss, BossPartKind kind, string? boundHeroId)
    {
        var rule = boss.Traits.Rules.Boss!;
        var part = new Enemy(NewId(boss.Id + "_" + kind.ToString().ToLowerInvariant()), kind.ToString(), Math.Max(1, rule.PartHealth),
            new DieType(new DieDefinition("part", [new Face("part_blank", FaceKind.Blank, 0)])),
            new EnemyTraits(isProtected: kind == BossPartKind.Phylactery), null, boss.Id)
        {
            BossPart = kind,
            BoundHeroId = boundHeroId,
            PartExpiresRound = kind == BossPartKind.Phylactery ? 0
                : _state.Round + rule.DelayRounds - (_state.Phase == CombatPhase.EnemyTurn ? 1 : 0)
        };
        _enemies.Add(part);
        Emit(new BossMechanicEvent(boss.Id, "Part appeared", part.Id, part.Health));
    }

    private void Summon(Enemy summoner, string? monsterId, int count)
    {
        if (monsterId == null) return;
        var definition = (_catalog ??= ContentCatalog.LoadDefault()).GetMonster(monsterId);
        for (var made = 0; made < count; made++)
        {
            var enemy = Enemy.FromDefinition(definition, NewId(monsterId));
            enemy.BossOwnerId = summoner.Traits.Rules.Boss != null ? summoner.Id : summoner.BossOwnerId;
            _enemies.Add(enemy);
            AddPhylactery(enemy);
            Emit(new EnemySummonedEvent(summoner.Id, enemy.Id));
        }
    }

    private string NewId(string prefix)
    {
        string id;
        do id = $"{prefix}_{++_state.Spawned}";
        while (Find(id) != null);
        return id;
    }

    /// <summary>At round start, a lich whose phylactery stands raises its fallen minions again.</summary>
    private void ReturnMinions()
    {
        foreach (var minion in _enemies.Where(minion => minion is { IsAlive: false, HasFled: false, BossPart: null }
                     && FindEnemy(minion.BossOwnerId) is { IsAlive: true } lich && PartsOf(lich, BossPartKind.Phylactery).Any()).ToList())
        {
            (minion.Health, minion.Shield) = (minion.MaxHealth, 0);
            minion.Statuses.Clear();
            Emit(new EnemySummonedEvent(minion.BossOwnerId!, minion.Id));
        }
    }

    /// <summary>
    /// An enemy acts on its intent: attacks, defends, summons or runs away. A silk boss then wraps
    /// a hero in a cocoon if none holds one, and wearers it hit through shield strike back.
    /// </summary>
    private void EnemyAct(Enemy enemy)
    {
        var face = enemy.Intent!;
        var value = IntentValue(enemy);
        var targets = IntentTargets(enemy, face);
        enemy.Resting = true;
        var start = _events.Count;
        if (face.Kind == FaceKind.Run) enemy.HasFled = true;
        else if (Category(face.Kind) == Does.Summon) Summon(enemy, face.SummonId, Math.Max(1, face.SummonCount));
        else Apply(enemy, face, value, targets, new DamageContext(
            face.Targeting == TargetShape.All ? DamageSource.AreaAttack : DamageSource.Enemy, enemy.Id, ActionOrigin.EnemyFace));
        if (enemy.Traits.Rules.Boss?.Kind == BossMechanicKind.SilkCocoon && enemy.IsAlive
            && !PartsOf(enemy, BossPartKind.Cocoon).Any() && _heroes.FirstOrDefault(hero => hero.IsAlive) is { } prey)
            Part(enemy, BossPartKind.Cocoon, prey.Id);
        Counterattacks(enemy, start);
    }

    /// <summary>
    /// Each living wearer whose shield this enemy's action hit returns the shield absorbed, up to
    /// the rule's cap per enemy action and the budget left this round, while the enemy lives.
    /// </summary>
    private void Counterattacks(Enemy enemy, int start)
    {
        var absorbed = _events.Skip(start).OfType<DamageResolvedEvent>().Select(hit => hit.Resolution)
            .Where(hit => hit.Context.SourceId == enemy.Id && hit.ShieldAbsorbed > 0).GroupBy(hit => hit.TargetId).ToList();
        foreach (var hits in absorbed)
        {
            if (FindHero(hits.Key) is not { IsAlive: true } wearer || CounterRule(wearer) is not { } rule || !enemy.IsAlive) continue;
            var shield = hits.Sum(hit => hit.ShieldAbsorbed);
            var damage = Math.Min(Math.Min(shield, rule.Rule.ActionCap), GetCounterattackState(wearer.Id).BudgetRemaining);
            if (damage <= 0) continue;
            var (manual, paid) = _state.Counters[wearer.Id];
            _state.Counters[wearer.Id] = (manual, paid + damage);
            Emit(new CounterattackTriggeredEvent(wearer.Id, enemy.Id, rule.InstanceId, shield, damage,
                GetCounterattackState(wearer.Id).BudgetRemaining));
            Hit(enemy, damage, new DamageContext(DamageSource.Ability, wearer.Id, ActionOrigin.Counterattack), wearer);
        }
    }

    /// <summary>
    /// The round's end: boss parts due resolve (a jelly heals its queen, a cocoon ruptures on its
    /// hero), poison less regeneration ticks and regeneration wanes, empty maximum health
    /// withers, a lone enemy that flees does, and shields, enemy weaken and mana run out.
    /// </summary>
    private void EndRound()
    {
        foreach (var part in _enemies.Where(part => part.IsAlive && part.PartExpiresRound > 0 && part.PartExpiresRound <= _state.Round).ToList())
        {
            var owner = FindEnemy(part.BossOwnerId);
            var amount = part.Health;
            part.Health = 0;
            if (part.BossPart == BossPartKind.Jelly && owner is { IsAlive: true })
            {
                Heal(owner, amount);
                Emit(new BossMechanicEvent(owner.Id, "Jelly absorbed", part.Id, amount));
            }
            else if (part.BossPart == BossPartKind.Cocoon && owner != null && FindHero(part.BoundHeroId) is { IsAlive: true } prey)
            {
                var damage = owner.Traits.Rules.Boss?.Damage ?? 0;
                Emit(new BossMechanicEvent(owner.Id, "Cocoon ruptured", prey.Id, damage));
                Hit(prey, damage, new DamageContext(DamageSource.Enemy, owner.Id, ActionOrigin.Reaction));
            }
        }
        foreach (var unit in All().ToList().Where(unit => unit.IsAlive))
        {
            var net = Stacks(unit, "poison") - Stacks(unit, "regeneration");
            if (net > 0) Hit(unit, net, new DamageContext(DamageSource.Poison, "status:poison", ActionOrigin.StatusTick));
            else Heal(unit, -net);
            if (unit.IsAlive && Stacks(unit, "regeneration") is > 0 and var regeneration)
                if (regeneration > 1) unit.Statuses["regeneration"] = regeneration - 1;
                else unit.Statuses.Remove("regeneration");
        }
        foreach (var enemy in _enemies.Where(enemy => enemy.IsAlive && enemy.Traits.Rules.EmptyMaxHealthDecay > 0).ToList())
            foreach (var hero in _heroes.Where(hero => hero.IsAlive))
            {
                var withered = Math.Min(enemy.Traits.Rules.EmptyMaxHealthDecay, hero.MaxHealth - hero.Health);
                if (withered <= 0) continue;
                hero.MaxHealth -= withered;
                Emit(new BossMechanicEvent(enemy.Id, "Maximum health withered", hero.Id, withered));
            }
        if (_enemies.Where(enemy => enemy.IsAlive).ToList() is [{ Traits.FleesWhenAlone: true } last]) last.HasFled = true;
        foreach (var hero in _heroes) hero.Shield = 0;
        foreach (var enemy in _enemies) enemy.Statuses.Remove("weaken");
        _state.Mana = 0;
        Emit(new RoundEndedEvent(_state.Round));
    }
}
