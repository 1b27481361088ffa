/*
 * Ten action origins, numbered zero to nine in declaration order.
 */
namespace Die.Core.Combat;

public enum ActionOrigin
{
    ManualFace,
    AutomaticFace,
    EnemyFace,
    Spell,
    Tactic,
    Counterattack,
    OngoingDamage,
    FollowUp,
    Reaction,
    StatusTick
}
