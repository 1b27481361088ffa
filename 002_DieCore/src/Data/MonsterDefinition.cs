using Die.Core.Combat;
using Die.Core.Dice;

namespace Die.Core.Data;

/// <summary>
/// A kind of monster: its health, tier, die faces and structured rules. A boss is a monster
/// whose rules have a boss mechanic.
/// </summary>
public sealed record MonsterDefinition
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public int MaxHealth { get; init; }
    public int Tier { get; init; } = 1;
    public Face[] Faces { get; init; } = [];
    public EnemyRules Rules { get; init; } = new();
    public bool IsBoss => Rules?.Boss is not null;
}
