namespace Die.Core.Combat;

/// <summary>
/// The steps of a combat round: the player rolls and keeps dice, acts, then the enemies act.
/// The other names are the same steps as older callers call them.
/// </summary>
public enum CombatPhase
{
    Rolling,
    Actions,
    EnemyTurn,
    PlayerRolling = Rolling,
    ChooseDice = Rolling,
    PlayerTurn = Actions
}

/// <summary>
/// Names of combat phases as the turn screens call them.
/// </summary>
public static class TurnPhase
{
    public const CombatPhase PlayerRoll = CombatPhase.Rolling;
}
