using Die.Core.Data;
using Die.Core.Dice;
using DieType = Die.Core.Dice.Die;

namespace Die.Core.Combat;

/// <summary>
/// Anyone in a battle: a hero or an enemy, with health, shield, statuses and a die.
/// </summary>
public abstract class Combatant
{
    protected Combatant(string id, string name, int health, DieType die)
    {
        Id = id;
        Name = name;
        Health = MaxHealth = health;
        Die = die;
    }

    public string Id { get; }
    public string Name { get; }
    public int Health { get; set; }
    public int MaxHealth { get; set; }
    public int Shield { get; internal set; }
    public virtual bool IsAlive => Health > 0;
    public DieType Die { get; private set; }
    /// <summary>Stacks by status name; a status with no stacks has no entry.</summary>
    public IDictionary<string, int> Statuses { get; private set; } = new Dictionary<string, int>();

    public void AddStatus(string status, int stacks)
    {
        if (stacks > 0) Statuses[status] = (Statuses.TryGetValue(status, out var had) ? had : 0) + stacks;
    }

    public void AddShield(int amount) => Shield += Math.Max(0, amount);

    /// <summary>Takes damage, shield first; returns the health lost.</summary>
    public int TakeDamage(int amount)
    {
        var absorbed = Math.Min(Shield, Math.Max(0, amount));
        Shield -= absorbed;
        var lost = Math.Min(Health, Math.Max(0, amount - absorbed));
        Health -= lost;
        return lost;
    }

    internal virtual Combatant Copy()
    {
        var copy = (Combatant)MemberwiseClone();
        copy.Statuses = new Dictionary<string, int>(Statuses);
        copy.Die = new DieType(Die.Definition);
        copy.Die.CopyFrom(Die);
        return copy;
    }

    /// <summary>Puts back the battle state a copy kept, keeping this unit's die and status map.</summary>
    internal virtual void Restore(Combatant from)
    {
        (Health, MaxHealth, Shield) = (from.Health, from.MaxHealth, from.Shield);
        Statuses.Clear();
        foreach (var (status, stacks) in from.Statuses) Statuses[status] = stacks;
        Die.CopyFrom(from.Die);
    }
}

/// <summary>
/// A hero of the party: an instance of a hero class with its own health, die, tactic, spell and
/// the combat rules its equipment gives.
/// </summary>
public sealed class Hero : Combatant
{
    public Hero(string id, HeroDefinition definition)
        : base(id, definition.Name, definition.MaxHealth, new DieType(new DieDefinition(definition.Id, definition.Faces)))
    {
        Definition = definition;
        Tactic = definition.Tactic;
        Spell = definition.Spell;
    }

    public HeroDefinition Definition { get; }
    public string ClassId => Definition.Id;
    public int Tier => Definition.Tier;
    public bool CannotLevelUp => Definition.CannotLevelUp;
    public IReadOnlyList<EquippedCombatRule> CombatRules { get; private set; } = [];
    public TacticDefinition? Tactic { get; private set; }
    public SpellDefinition? Spell { get; private set; }

    public void SetCombatRules(EquippedCombatRule[] rules) => CombatRules = rules.ToArray();
    public void SetTactic(TacticDefinition? tactic) => Tactic = tactic;
    public void SetSpell(SpellDefinition? spell) => Spell = spell;
}
