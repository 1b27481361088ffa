using System.Diagnostics.CodeAnalysis;

namespace Die.Core.Combat;

/// <summary>
/// An action taken in combat: a Face, a Spell, a Tactic or a Follow-Up Attack.
/// </summary>
[SuppressMessage("Design", "CA1034:Nested types should not be visible", Justification = "DiscriminatedUnion pattern: nested records under abstract base provide exhaustive switch over CombatAction union.")]
public abstract record CombatAction
{
    /// <summary>A Hero faces up, optionally at a target.</summary>
    public sealed record Face(string HeroId, string? TargetId = null) : CombatAction;

    /// <summary>A Spell cast on a target.</summary>
    public sealed record Spell(string SpellId, string TargetId) : CombatAction;

    /// <summary>A Tactic used on a target.</summary>
    public sealed record Tactic(string TacticId, string TargetId) : CombatAction;

    /// <summary>A Follow-Up Attack by a Hero on a target.</summary>
    public sealed record FollowUp(string HeroId, string TargetId) : CombatAction;
}
