using System.Text.Json.Serialization;
using Die.Core.Dice;

namespace Die.Core.Combat;

/// <summary>
/// A mark on an enemy's health bar that triggers when damage crosses it: at that health it does
/// what its kind says, with its value, effects, target, summon and damage source.
/// </summary>
public sealed record HealthCellRule
{
    [JsonConstructor]
    public HealthCellRule(int health, HealthCellKind kind = HealthCellKind.Damage, int value = 0,
        ActionEffect[]? effects = null, TriggerTarget target = TriggerTarget.Attacker, string? summonRule = null,
        DamageSource? source = null, int threshold = 0)
    {
        Health = health;
        Kind = kind;
        Value = value;
        Effects = effects ?? [];
        Target = target;
        SummonRule = summonRule;
        Source = source;
        Threshold = threshold;
    }

    public int Health { get; init; }
    public HealthCellKind Kind { get; init; }
    public int Value { get; init; }
    public ActionEffect[] Effects { get; init; }
    public TriggerTarget Target { get; init; }
    /// <summary>The id of the monster the cell summons, if any.</summary>
    public string? SummonRule { get; init; }
    public DamageSource? Source { get; init; }
    public int Threshold { get; init; }
}
