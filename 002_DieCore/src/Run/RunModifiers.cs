using Die.Core.Data;

namespace Die.Core.Run;

/// <summary>
/// The run modifiers of the default content.
/// </summary>
public static class RunModifierCatalog
{
    private static readonly Lazy<IReadOnlyList<RunModifierDefinition>> Default = new(() => ContentCatalog.LoadDefault().Modifiers);

    public static IReadOnlyList<RunModifierDefinition> All => Default.Value;
}

/// <summary>
/// A run's difficulty and modifiers, with the bonuses the modifiers give every monster together.
/// </summary>
public sealed class RunModifiers
{
    public RunModifiers(IEnumerable<RunModifierDefinition> entries, RunDifficulty difficulty = RunDifficulty.Normal)
    {
        Entries = entries.ToArray();
        Difficulty = difficulty;
    }

    public IReadOnlyList<RunModifierDefinition> Entries { get; }
    public RunDifficulty Difficulty { get; }
    public int MonsterMaxHealthBonus => Entries.Sum(entry => entry.MonsterMaxHealthBonus);
    public int MonsterFaceBonus => Entries.Sum(entry => entry.MonsterFaceBonus);
    /// <summary>The shield every monster gains at the start of each round.</summary>
    public int MonsterRoundStartShield => Entries.Sum(entry => entry.MonsterRoundStartShield);

    /// <summary>The monster as it fights in this run: more maximum health and stronger faces.</summary>
    public MonsterDefinition Apply(MonsterDefinition monster) =>
        MonsterMaxHealthBonus == 0 && MonsterFaceBonus == 0 ? monster : monster with
        {
            MaxHealth = monster.MaxHealth + MonsterMaxHealthBonus,
            Faces = monster.Faces.Select(face => face with { Value = face.Value + MonsterFaceBonus }).ToArray()
        };
}

/// <summary>
/// A difficulty as the setup shows it, and the monsters it adds to (or takes from) each battle.
/// </summary>
public sealed record RunDifficultyInfo(RunDifficulty Difficulty, string Name, string Description, int ExtraEnemies);

/// <summary>
/// The difficulties in the order the setup offers them.
/// </summary>
public static class RunDifficulties
{
    public static IReadOnlyList<RunDifficultyInfo> All { get; } =
    [
        new(RunDifficulty.Easy, "Easy", "One monster fewer in each battle.", -1),
        new(RunDifficulty.Normal, "Normal", "The standard adventure.", 0),
        new(RunDifficulty.Challenger, "Challenger", "One more monster in each battle.", 1),
        new(RunDifficulty.Insane, "Insane", "Two more monsters in each battle.", 2),
        new(RunDifficulty.Core, "Core", "The standard battles with the core rules only.", 0),
        new(RunDifficulty.Custom, "Custom", "The standard battles with the run modifiers you choose.", 0)
    ];

    public static RunDifficultyInfo Get(RunDifficulty difficulty) => All.First(info => info.Difficulty == difficulty);
}

/// <summary>
/// Named difficulty settings; the demo and the default setup play at Normal.
/// </summary>
public static class DifficultySettings
{
    public const RunDifficulty Normal = RunDifficulty.Normal;
}
