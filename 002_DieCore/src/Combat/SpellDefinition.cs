using Die.Core.Dice;

namespace Die.Core.Combat;

/// <summary>
/// An ability paid for with mana: spending Cost mana gives an action of Kind with Value on its
/// target.
/// </summary>
public sealed record SpellDefinition(
    string Id,
    string Name,
    string Description,
    int Cost,
    FaceKind Kind,
    int Value,
    TargetShape Targeting = TargetShape.Single);
