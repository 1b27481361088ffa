namespace Die.Core.Combat;

/// <summary>
/// The steps of a combat round: the player rolls, keeps dice, acts, then the enemies act.
/// </summary>
public enum CombatPhase
{
    Rolling,
    PlayerRolling,
    ChooseDice,
    Actions,
    PlayerTurn,
    EnemyTurn
}
