namespace Die.Core.Run;

/// <summary>
/// The kinds of adventure a run can be.
/// </summary>
public enum RunMode
{
    Classic,
    Roguelite,
    Raid,
    Custom,
    Generate,
    RandomGeneration,
    Artificer,
    Apprentice,
    Battleship,
    Practice,
    Scenario,
    Trailer
}

/// <summary>
/// How hard a run's monsters are.
/// </summary>
public enum RunDifficulty
{
    Easy,
    Normal,
    Challenger,
    Insane,
    Core,
    Custom
}
