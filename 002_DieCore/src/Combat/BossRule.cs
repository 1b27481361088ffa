namespace Die.Core.Combat;

/// <summary>
/// A boss's mechanic: its kind, how it reads, the damage it deals and the numbers it uses
/// (the round ends a part lasts, part health, the damage a broken part deals back to the boss,
/// health thresholds in percent of the boss's maximum health).
/// </summary>
public sealed record BossRule
{
    public BossMechanicKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Counterplay { get; init; } = "";
    public int Damage { get; init; }
    public int DelayRounds { get; init; }
    public int PartHealth { get; init; }
    public int FeedbackDamage { get; init; }
    public int[] ThresholdPercents { get; init; } = [];
}

/// <summary>
/// The separate parts a boss mechanic puts on the battlefield.
/// </summary>
public enum BossPartKind
{
    Jelly,
    Cocoon,
    BogCluster,
    Phylactery
}
