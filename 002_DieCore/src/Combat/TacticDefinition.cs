using Die.Core.Dice;

namespace Die.Core.Combat;

/// <summary>
/// An ability paid for with dice: spending Cost pips of CostKind faces gives an action of Kind
/// with Value on its target.
/// </summary>
public sealed record TacticDefinition(
    string Id,
    string Name,
    string Description,
    FaceKind CostKind,
    int Cost,
    FaceKind Kind,
    int Value,
    bool Ranged = false,
    TargetShape Targeting = TargetShape.Single);
