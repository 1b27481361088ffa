/*
 * Holds a combat rule's settings with defaults, a copy and range checks, while an equipped rule
 * pairs one rule with an instance id and an item id.
 */
using System;

namespace Die.Core.Data;

public sealed class CombatRuleDefinition
{
    public string Id { get; init; } = "rule";
    public CombatRuleKind Kind { get; init; }
    public int RoundCap { get; init; } = 4;
    public int ActionCap { get; init; } = 3;

    internal CombatRuleDefinition Copy() => new()
    {
        Id = Id,
        Kind = Kind,
        RoundCap = RoundCap,
        ActionCap = ActionCap
    };

    public void Validate()
    {
        // Throws for a blank or over-80-character id, an undefined kind, caps outside 1 to 100, or
        // ActionCap above RoundCap; the defaults 4 and 3 pass.
        if (string.IsNullOrWhiteSpace(Id) || Id.Length > 80 || !Enum.IsDefined(Kind) ||
            RoundCap is < 1 or > 100 || ActionCap is < 1 or > 100 || ActionCap > RoundCap)
            throw new ArgumentException("Invalid finite equipment combat rule.");
    }
}

public sealed record EquippedCombatRule(string InstanceId, string ItemId, CombatRuleDefinition Rule);
