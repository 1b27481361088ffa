namespace Die.Core.Data;

/// <summary>
/// A piece of equipment (a relic) that a hero can carry: its tier, the maximum health it adds,
/// the keyword it adds to some sides of the carrier's die, its combat rules and its archetypes.
/// </summary>
public sealed record ItemDefinition
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public int Tier { get; init; } = 1;
    public int MaxHealthBonus { get; init; }
    public string? Keyword { get; init; }
    /// <summary>The sides (0 to 5) that get <see cref="Keyword"/>.</summary>
    public int[] Sides { get; init; } = [];
    public CombatRuleDefinition[]? BattleRules { get; init; }
    public ArchetypeComponent[]? Archetypes { get; init; }
}
