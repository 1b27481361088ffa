using Die.Core.Dice;

namespace Die.Core.Data;

/// <summary>
/// The party roles a hero class belongs to.
/// </summary>
public enum HeroRole
{
    Tank,
    Warrior,
    Wizard,
    Healer,
    Assassin,
    Artificer,
    Green,
    Reroller
}

/// <summary>
/// A hero class: its role and tier, its health and the six faces of its die.
/// </summary>
public sealed record HeroDefinition(string Id, string Name, HeroRole Role, int Tier, int MaxHealth, Face[] Faces);
