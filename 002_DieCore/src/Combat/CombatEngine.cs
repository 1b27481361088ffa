using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Random;
using Die.Core.State;

namespace Die.Core.Combat;

/// <summary>
/// One battle between the party and the enemies: rounds of rolling, player actions and the
/// enemies' turn. The engine changes the heroes and enemies it was given; every command leaves
/// its events in <see cref="LastEvents"/>, and a forecast runs the same rules on a copy.
/// </summary>
public sealed partial class CombatEngine
{
    /// <summary>The party's shared spell, cast with the mana pool.</summary>
    public static readonly SpellDefinition Burst = new("burst", "Burst", "Deal 2 damage to one enemy.", 2, FaceKind.Attack, 2);

    private readonly List<Hero> _heroes;
    private List<Enemy> _enemies;
    private readonly IRandomSource _random;
    private readonly int _rerollsPerRound;
    private ContentCatalog? _catalog;
    private BattleState _state = new();
    private List<GameEvent> _events = [];
    private readonly Stack<Memento> _undo = new();
    /// <summary>The hero side in use while a face resolves, for petrification.</summary>
    private (string Hero, int Side)? _actingFace;

    /// <param name="generation">The rerolls the party gets each round.</param>
    /// <param name="catalog">Where summoned monsters come from; the default content when null.</param>
    public CombatEngine(IEnumerable<Hero> heroes, IEnumerable<Enemy> enemies, IRandomSource random, int generation,
        ContentCatalog? catalog = null)
    {
        _heroes = heroes.ToList();
        _enemies = enemies.ToList();
        _random = random;
        _rerollsPerRound = generation;
        _catalog = catalog;
        foreach (var enemy in _enemies.ToList()) AddPhylactery(enemy);
    }

    /// <summary>A detached copy for forecasts: copied units and state, its own random numbers.</summary>
    private CombatEngine(CombatEngine source)
    {
        _heroes = source._heroes.Select(hero => (Hero)hero.Copy()).ToList();
        _enemies = source._enemies.Select(enemy => (Enemy)enemy.Copy()).ToList();
        _random = new SeededRandomSource(0);
        _rerollsPerRound = source._rerollsPerRound;
        _catalog = source._catalog;
        _state = source._state.Clone();
    }

    public IReadOnlyList<Hero> Heroes => _heroes;
    public IReadOnlyList<Enemy> Enemies => _enemies;
    public int AliveEnemies => _enemies.Count(enemy => enemy.IsAlive);
    /// <summary>The events of the last command; an undo brings back those before the undone action.</summary>
    public IReadOnlyList<GameEvent> LastEvents { get; private set; } = [];
    public int TotalMana => _state.Mana;
    public bool CanUndo => _undo.Count > 0;
    /// <summary>True while a rolled cantrip waits for Continue (an end-turn press) to resolve it.</summary>
    public bool HasPendingCantrips => PendingCantripHeroId != null;
    /// <summary>The hero whose rolled cantrip resolves next, or null.</summary>
    public string? PendingCantripHeroId => _state.Cantrips.FirstOrDefault().Hero;
    public bool CanEndTurn => _state.Phase != CombatPhase.EnemyTurn && GetMandatoryHeroIds().Count == 0;
    public CombatSequenceState State => new(_state.Round, _state.Phase, _state.Rerolls, _state.Mana, Snapshot(), Relay);

    public IEnumerable<TacticDefinition> AvailableTactics =>
        _heroes.Where(hero => hero.IsAlive && hero.Tactic != null).Select(hero => hero.Tactic!).DistinctBy(tactic => tactic.Id);

    /// <summary>
    /// The party's follow-up progress this round: heroes whose manual faces did something,
    /// whether one hurt an enemy, and the living hero whose equipment provides the follow-up.
    /// </summary>
    public RelayState Relay
    {
        get
        {
            var (provider, rule) = RelayProvider();
            return new RelayState(_state.RelayHeroes.ToList(), _state.RelayDamage,
                provider != null && _state.RelayHeroes.Count >= 2 && _state.RelayDamage, _state.RelayUsed, provider?.Id, rule?.InstanceId);
        }
    }

    /// <summary>Starts the next round: resets the round's resources and rolls every die.</summary>
    public IReadOnlyList<GameEvent> StartRound()
    {
        Begin();
        _state.Round++;
        _state.Phase = CombatPhase.Rolling;
        _state.Rerolls = _rerollsPerRound;
        _state.Used.Clear();
        (_state.Exerted, _state.ExertNext) = (_state.ExertNext, []);
        _state.RelayHeroes.Clear();
        _state.RelayDamage = _state.RelayUsed = false;
        _state.Counters.Clear();
        _state.LastDieValue = null;
        Emit(new RoundStartedEvent(_state.Round));
        ReturnMinions();
        foreach (var enemy in _enemies.Where(enemy => enemy.IsAlive)) GainShield(enemy, enemy.Traits.RoundStartShield);
        foreach (var hero in _heroes)
        {
            hero.Die.IsLocked = false;
            if (hero.IsAlive && !_state.Exerted.Contains(hero.Id)) Roll(hero, false);
        }
        foreach (var enemy in _enemies.Where(enemy => enemy.IsAlive))
        {
            enemy.Die.Roll(_random);
            enemy.Resting = false;
            var targets = GetIntentTargetIds(enemy.Id);
            Emit(new IntentRevealedEvent(enemy.Id, enemy.Intent!.Id, IntentValue(enemy), targets.Count == 1 ? targets[0] : null));
        }
        return End();
    }

    /// <summary>
    /// Spends one reroll to roll every living hero's die that is not kept, used or exerted. A
    /// reroll cannot be undone, nor can anything before it.
    /// </summary>
    public bool Reroll()
    {
        if (_state.Phase == CombatPhase.EnemyTurn || _state.Rerolls <= 0) return false;
        Begin();
        _state.Rerolls--;
        foreach (var hero in _heroes.Where(hero => hero.IsAlive && !hero.Die.IsLocked && !_state.Used.Contains(hero.Id)
                     && !_state.Exerted.Contains(hero.Id)))
            Roll(hero, true);
        End();
        return true;
    }

    /// <summary>Ends rolling: the dice shown are the ones the party acts with.</summary>
    public void FinishRolling()
    {
        if (_state.Phase == CombatPhase.Rolling) _state.Phase = CombatPhase.Actions;
    }

    /// <summary>Uses the hero's current face on the target (null for faces that need none).</summary>
    public bool UseFace(string heroId, string? targetId)
    {
        if (FindHero(heroId) is not { } hero || Unavailable(hero) != null || !TargetFits(hero, hero.Die.CurrentFace!, targetId))
            return false;
        BeginAction();
        var face = hero.Die.CurrentFace!;
        var side = hero.Die.CurrentFaceIndex!.Value;
        var value = FaceValue(hero);
        var encore = face.Keywords.Contains("encore") && !_heroes.Any(other => other != hero && other.IsAlive
            && !_state.Used.Contains(other.Id) && !_state.Exerted.Contains(other.Id));
        _state.Used.Add(hero.Id);
        var start = _events.Count;
        for (var times = encore ? 2 : 1; times > 0; times--)
            ResolveFace(hero, face, side, value, targetId, ActionOrigin.ManualFace);
        if (face.Keywords.Contains("growth")) _state.Growth[(hero.Id, side)] = _state.Growth.GetValueOrDefault((hero.Id, side)) + 1;
        if (face.Keywords.Contains("exert")) _state.ExertNext.Add(hero.Id);
        if (face.Keywords.Contains("single_use")) _state.Spent.Add((hero.Id, side));
        _state.LastDieValue = value;
        Progress(hero, start);
        End();
        return true;
    }

    /// <summary>Casts a living hero's spell, or Burst, paying its cost from the mana pool.</summary>
    public bool CastSpell(string spellId, string targetId)
    {
        var caster = _heroes.FirstOrDefault(hero => hero.IsAlive && hero.Spell?.Id == spellId)
                     ?? (spellId == Burst.Id ? _heroes.FirstOrDefault(hero => hero.IsAlive) : null);
        var spell = caster?.Spell?.Id == spellId ? caster.Spell : Burst;
        if (caster == null || _state.Mana < spell.Cost || _state.Phase == CombatPhase.EnemyTurn) return false;
        var face = new Face(spell.Id, spell.Kind, spell.Value, null, spell.Targeting);
        if (!TargetFits(caster, face, targetId)) return false;
        BeginAction();
        _state.Mana -= spell.Cost;
        Apply(caster, face, spell.Value, Targets(caster, face, targetId), new DamageContext(DamageSource.Ability, caster.Id, ActionOrigin.Spell));
        End();
        return true;
    }

    /// <summary>
    /// Uses a living hero's tactic: the unused dice showing faces of the cost's kind pay for it in
    /// party order until their pips reach the cost (the excess is lost), then its action happens.
    /// A mana cost is paid from the shared mana pool. A Self tactic may be dropped on any living
    /// hero and acts on its owner.
    /// </summary>
    public bool UseTactic(string tacticId, string targetId)
    {
        var owner = _heroes.FirstOrDefault(hero => hero.IsAlive && hero.Tactic?.Id == tacticId);
        if (owner?.Tactic is not { } tactic) return false;
        var face = new Face(tactic.Id, tactic.Kind, tactic.Value, tactic.Ranged ? ["ranged"] : null, tactic.Targeting);
        var fromPool = Category(tactic.CostKind) == Does.Mana;
        var payers = new List<Hero>();
        var pips = fromPool ? _state.Mana : 0;
        foreach (var hero in _heroes.Where(hero => !fromPool && Unavailable(hero, false) == null
                     && Category(hero.Die.CurrentFace!.Kind) == Category(tactic.CostKind)))
        {
            if (pips >= tactic.Cost) break;
            payers.Add(hero);
            pips += FaceValue(hero);
        }
        var fits = tactic.Targeting == TargetShape.Self ? FindHero(targetId) is { IsAlive: true } : TargetFits(owner, face, targetId);
        if (pips < tactic.Cost || _state.Phase == CombatPhase.EnemyTurn || !fits) return false;
        BeginAction();
        if (fromPool) _state.Mana -= tactic.Cost;
        payers.ForEach(hero => _state.Used.Add(hero.Id));
        Apply(owner, face, tactic.Value, Targets(owner, face, targetId), new DamageContext(DamageSource.Ability, owner.Id, ActionOrigin.Tactic));
        End();
        return true;
    }

    /// <summary>
    /// The heroes who can make the round's follow-up: it is ready and unused, and they show a
    /// usable attack face with a legal target, used or not.
    /// </summary>
    public IReadOnlyList<string> GetFollowUpHeroIds()
    {
        var relay = Relay;
        if (!relay.Ready || relay.Used) return [];
        return _heroes.Where(hero => Unavailable(hero, true, true) == null && IsHostile(hero.Die.CurrentFace!))
            .Select(hero => hero.Id).ToList();
    }

    /// <summary>
    /// The follow-up: the hero's current face acts once more on the target (Encore aside),
    /// without spending its die. Once per party per round.
    /// </summary>
    public bool UseFollowUp(string heroId, string targetId)
    {
        if (!GetFollowUpHeroIds().Contains(heroId) || FindHero(heroId) is not { } hero
            || !TargetFits(hero, hero.Die.CurrentFace!, targetId))
            return false;
        BeginAction();
        var (provider, rule) = RelayProvider();
        _state.RelayUsed = true;
        Emit(new FollowUpUsedEvent(provider!.Id, rule!.InstanceId, heroId, targetId));
        ResolveFace(hero, hero.Die.CurrentFace!, hero.Die.CurrentFaceIndex!.Value, FaceValue(hero), targetId, ActionOrigin.FollowUp);
        End();
        return true;
    }

    public void GainMana(int amount) => _state.Mana += Math.Max(0, amount);

    /// <summary>
    /// Ends the party's turn: the enemies act on their intents, then the round ends. The next
    /// round starts with <see cref="StartRound"/>. While cantrips are pending it resolves the
    /// next one instead and the turn goes on.
    /// </summary>
    public IReadOnlyList<GameEvent> EndPlayerTurn()
    {
        if (_state.Phase == CombatPhase.EnemyTurn) return LastEvents = [];
        if (HasPendingCantrips) return ResolveCantrip();
        Begin();
        _state.Phase = CombatPhase.EnemyTurn;
        foreach (var hero in _heroes) hero.Statuses.Remove("weaken");
        foreach (var enemy in _enemies.Where(enemy => enemy.IsAlive)) enemy.Shield = 0;
        foreach (var enemy in _enemies.ToList().Where(enemy => enemy.IsAlive && enemy.Intent != null)) EnemyAct(enemy);
        EndRound();
        return End();
    }

    /// <summary>Takes back the last action since the last roll or turn end, with its events.</summary>
    public bool Undo()
    {
        if (!_undo.TryPop(out var memento)) return false;
        _state = memento.State;
        _enemies = memento.Enemies.ToList();
        var units = All().ToList();
        for (var index = 0; index < units.Count; index++) units[index].Restore(memento.Copies[index]);
        LastEvents = memento.Events;
        return true;
    }

    /// <summary>What using the face on the target, then ending the turn, would do; changes nothing.</summary>
    public CombatForecast PreviewFace(string heroId, string? targetId) => Preview(fork => fork.UseFace(heroId, targetId));
    public CombatForecast PreviewTurnAfterFace(string heroId, string targetId) => PreviewFace(heroId, targetId);
    /// <summary>What ending the turn now would do; changes nothing.</summary>
    public CombatForecast PreviewTurn() => Preview(null);
    public CombatForecast PreviewSpell(string spellId, string targetId) => Preview(fork => fork.CastSpell(spellId, targetId));
    public CombatForecast PreviewTactic(string tacticId, string targetId) => Preview(fork => fork.UseTactic(tacticId, targetId));
    public CombatForecast PreviewFollowUp(string heroId, string targetId) => Preview(fork => fork.UseFollowUp(heroId, targetId));

    public bool IsDieUsed(string heroId) => _state.Used.Contains(heroId);
    /// <summary>True when the hero's die sits this round out after an Exert face.</summary>
    public bool IsExerted(string heroId) => _state.Exerted.Contains(heroId);
    public bool IsFacePetrified(string heroId, int faceIndex) => _state.Petrified.Contains((heroId, faceIndex));
    /// <summary>The hero's sides used up for the battle (single use or petrified).</summary>
    public IReadOnlyCollection<int> GetSpentFaceIndices(string heroId) =>
        _state.Spent.Where(spent => spent.Hero == heroId).Select(spent => spent.Side).ToHashSet();
    public int GetFaceValue(string heroId) => FindHero(heroId) is { } hero ? FaceValue(hero) : 0;
    /// <summary>The hero's current face with the value it would act with now.</summary>
    public Face? GetEffectiveFace(string heroId) =>
        FindHero(heroId) is { Die.CurrentFace: { } face } hero ? face with { Value = FaceValue(hero), Bonus = 0 } : null;
    /// <summary>Why the hero's current face cannot be used now, or null when it can.</summary>
    public string? GetFaceUnavailableReason(string heroId) => FindHero(heroId) is { } hero ? Unavailable(hero) : "Unknown hero";
    public IEnumerable<string> GetValidTargetIds(string heroId) =>
        FindHero(heroId) is { } hero && Unavailable(hero, false) == null ? ValidTargets(hero, hero.Die.CurrentFace!) : [];
    /// <summary>Whom the hero's current face reaches when used on the target (its shape's full scope).</summary>
    public IReadOnlyList<string> GetActionTargetIds(string heroId, string? targetId) =>
        FindHero(heroId) is { Die.CurrentFace: { } face } hero && TargetFits(hero, face, targetId) ? Targets(hero, face, targetId).Select(unit => unit.Id).ToList() : [];
    public int GetIntentValue(string enemyId) => FindEnemy(enemyId) is { } enemy ? IntentValue(enemy) : 0;
    /// <summary>The heroes the enemy's intent reaches (none for an intent it uses on itself).</summary>
    public IReadOnlyList<string> GetIntentTargetIds(string enemyId) =>
        FindEnemy(enemyId) is { IsAlive: true, Intent: { } face } enemy ? IntentTargets(enemy, face).OfType<Hero>().Select(unit => unit.Id).ToList() : [];
    public IReadOnlyList<ActiveAura> GetActiveAuras(string combatantId) => Find(combatantId) is { } unit ? Auras(unit) : [];

    /// <summary>Heroes whose face must be used before the turn can end: Mandatory or turned by an aura.</summary>
    public IReadOnlyList<string> GetMandatoryHeroIds() => _heroes
        .Where(hero => Unavailable(hero) == null && (hero.Die.CurrentFace!.Keywords.Contains("mandatory") || Reversed(hero)))
        .Select(hero => hero.Id).ToList();

    /// <summary>The hero's strongest counterattack rule and its budget this round.</summary>
    public CounterattackState GetCounterattackState(string heroId)
    {
        if (FindHero(heroId) is not { } hero || CounterRule(hero) is not { } rule) return new(heroId, null, 0, 0, 0, 0);
        var (manual, paid) = _state.Counters.GetValueOrDefault(heroId);
        return new(heroId, rule.InstanceId, manual, Math.Max(0, Math.Min(rule.Rule.RoundCap, manual) - paid),
            rule.Rule.RoundCap, rule.Rule.ActionCap);
    }

    private CombatForecast Preview(Action<CombatEngine>? action)
    {
        var fork = new CombatEngine(this);
        action?.Invoke(fork);
        var actionEvents = fork.LastEvents;
        var before = fork.Snapshot();
        var relay = fork.Relay;
        var turn = new List<GameEvent>();
        while (fork.HasPendingCantrips) turn.AddRange(fork.EndPlayerTurn());
        turn.AddRange(fork.EndPlayerTurn());
        return new CombatForecast(before, fork.Snapshot(), actionEvents, turn, relay);
    }

    private Dictionary<string, CombatantForecast> Snapshot()
    {
        var units = new Dictionary<string, CombatantForecast>();
        foreach (var unit in All())
            units[unit.Id] = new CombatantForecast(unit.Id, unit.Health, unit.MaxHealth, unit.Shield, unit.IsAlive,
                new Dictionary<string, int>(unit.Statuses),
                _state.Petrified.Where(stone => stone.Hero == unit.Id).Select(stone => new PetrifiedFaceState(unit.Id, stone.Side)).ToList(),
                unit is Hero ? GetCounterattackState(unit.Id) : null);
        return units;
    }

    /// <summary>Starts a command that ends the undo history (a roll or a turn end).</summary>
    private void Begin()
    {
        _undo.Clear();
        _events = [];
    }

    /// <summary>Starts an undoable action; the first action of the round ends rolling.</summary>
    private void BeginAction()
    {
        _undo.Push(new Memento(_state.Clone(), _enemies.ToArray(), All().Select(unit => unit.Copy()).ToArray(), LastEvents));
        _events = [];
        FinishRolling();
    }

    private IReadOnlyList<GameEvent> End() => LastEvents = _events;
    private void Emit(GameEvent gameEvent) => _events.Add(gameEvent);
    private IEnumerable<Combatant> All() => _heroes.Concat<Combatant>(_enemies);
    private Combatant? Find(string? id) => All().FirstOrDefault(unit => unit.Id == id);
    private Hero? FindHero(string? id) => _heroes.FirstOrDefault(hero => hero.Id == id);
    private Enemy? FindEnemy(string? id) => _enemies.FirstOrDefault(enemy => enemy.Id == id);

    private (Hero?, EquippedCombatRule?) RelayProvider()
    {
        foreach (var hero in _heroes.Where(hero => hero.IsAlive))
            if (hero.CombatRules.FirstOrDefault(rule => rule.Rule.Kind == CombatRuleKind.ManualRelay) is { } rule)
                return (hero, rule);
        return (null, null);
    }

    /// <summary>Only the strongest counterattack rule a hero wears applies.</summary>
    private static EquippedCombatRule? CounterRule(Hero hero) => hero.CombatRules
        .Where(rule => rule.Rule.Kind == CombatRuleKind.Counterattack)
        .OrderByDescending(rule => rule.Rule.RoundCap).ThenByDescending(rule => rule.Rule.ActionCap)
        .ThenBy(rule => rule.InstanceId, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>The engine's own battle state, copied whole for undo and forecasts.</summary>
    private sealed class BattleState
    {
        public int Round, Rerolls, Mana, Spawned;
        public int? LastDieValue;
        public CombatPhase Phase;
        public bool RelayDamage, RelayUsed;
        public HashSet<string> Used = [], Exerted = [], ExertNext = [];
        public HashSet<(string Hero, int Side)> Spent = [], Petrified = [];
        public Dictionary<(string Hero, int Side), int> Growth = [];
        public List<string> RelayHeroes = [];
        /// <summary>Rolled cantrips waiting to resolve, in the order they were rolled.</summary>
        public List<(string Hero, int Side)> Cantrips = [];
        /// <summary>Per wearer: manual shield gained and damage returned this round.</summary>
        public Dictionary<string, (int Manual, int Paid)> Counters = [];

        public BattleState Clone()
        {
            var copy = (BattleState)MemberwiseClone();
            (copy.Used, copy.Exerted, copy.ExertNext) = ([.. Used], [.. Exerted], [.. ExertNext]);
            (copy.Spent, copy.Petrified, copy.Growth) = ([.. Spent], [.. Petrified], new(Growth));
            (copy.RelayHeroes, copy.Counters, copy.Cantrips) = ([.. RelayHeroes], new(Counters), [.. Cantrips]);
            return copy;
        }
    }

    /// <summary>Everything an action may change, kept to take it back.</summary>
    private sealed record Memento(BattleState State, Enemy[] Enemies, Combatant[] Copies, IReadOnlyList<GameEvent> Events);
}
