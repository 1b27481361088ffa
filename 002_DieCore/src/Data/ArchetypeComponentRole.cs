/*
 * Six component roles, valued zero to five; an unset field reads as Starter.
 */
namespace Die.Core.Data;

public enum ArchetypeComponentRole
{
    Starter,
    Supply,
    Payoff,
    Protection,
    Finisher,
    Bridge
}
