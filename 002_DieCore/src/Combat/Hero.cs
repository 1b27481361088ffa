using Die.Core.Data;

namespace Die.Core.Combat;

/// <summary>
/// A hero of the party: an instance of a hero class with its own health.
/// </summary>
public sealed class Hero
{
    public Hero(string id, HeroDefinition definition)
    {
        Id = id;
        Definition = definition;
        Health = definition.MaxHealth;
    }

    public string Id { get; }
    public HeroDefinition Definition { get; }
    public string ClassId => Definition.Id;
    public int MaxHealth => Definition.MaxHealth;
    public int Health { get; set; }
    public bool IsAlive => Health > 0;
}
