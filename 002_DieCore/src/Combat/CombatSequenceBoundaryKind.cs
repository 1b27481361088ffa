/*
 * Three boundary kinds, valued zero to two in declaration order.
 */
namespace Die.Core.Combat;

public enum CombatSequenceBoundaryKind
{
    UnknownRandomDraw,

    MandatoryActionRequired,

    PlayerRollOpportunity
}
