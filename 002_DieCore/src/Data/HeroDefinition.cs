using Die.Core.Combat;
using Die.Core.Dice;

namespace Die.Core.Data;

/// <summary>
/// The party roles a hero class belongs to; each role is one colour of the party. Green and
/// Reroller are other names of the green role, Artificer.
/// </summary>
public enum HeroRole
{
    Tank,
    Warrior,
    Wizard,
    Healer,
    Assassin,
    Artificer,
    Green = Artificer,
    Reroller = Artificer
}

/// <summary>
/// A hero class: its role and tier, its health, the six faces of its die, its spell or tactic,
/// whether it can be promoted and the archetypes it takes part in.
/// </summary>
public sealed record HeroDefinition
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public HeroRole Role { get; init; }
    public int Tier { get; init; } = 1;
    public int MaxHealth { get; init; }
    public Face[] Faces { get; init; } = [];
    public SpellDefinition? Spell { get; init; }
    public TacticDefinition? Tactic { get; init; }
    public bool CannotLevelUp { get; init; }
    public ArchetypeComponent[]? Archetypes { get; init; }

    /// <summary>Creates a hero of this class with the given id, at full health.</summary>
    public Hero CreateHero(string id) => new(id, this);
}
