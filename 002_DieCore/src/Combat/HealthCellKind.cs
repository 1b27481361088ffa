namespace Die.Core.Combat;

/// <summary>
/// What an enemy's health cell does when damage crosses it.
/// </summary>
public enum HealthCellKind
{
    Damage,
    Invulnerable,
    Shatter,
    SpawnCells
}
