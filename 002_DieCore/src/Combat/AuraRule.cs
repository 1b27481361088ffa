namespace Die.Core.Combat;

/// <summary>
/// What an enemy's aura changes while its source lives.
/// </summary>
public enum AuraKind
{
    ReverseFaction,
    SourceDamage,
    Specialization,
    Technique
}

/// <summary>
/// Whose actions an aura affects.
/// </summary>
public enum AuraFaction
{
    All,
    Heroes
}

/// <summary>
/// How auras of one kind from several sources combine.
/// </summary>
public enum AuraStacking
{
    Add,
    Replace
}

/// <summary>
/// An aura that an enemy projects on the battle.
/// </summary>
public sealed record AuraRule(AuraKind Kind, AuraFaction Faction, int Value, AuraStacking Stacking = AuraStacking.Add);
