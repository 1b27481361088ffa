using System.Text.Json;
using Die.Core.Run;

namespace Die.Core.Achievements;

/// <summary>
/// An achievement as the game lists it.
/// </summary>
public sealed record AchievementDefinition(string Id, string Name, string Description);

/// <summary>
/// Every achievement, in the order the game lists them.
/// </summary>
public static class AchievementCatalog
{
    public const string FirstVictory = "ACH_FIRST_VICTORY";
    public const string Bosses = "ACH_BOSS_5";
    public const string Flawless = "ACH_FLAWLESS";
    public const string Rainbow = "ACH_RAINBOW";
    public const string UnscathedBoss = "ACH_UNSCATHED_BOSS";
    /// <summary>The bosses to defeat, over all adventures, for <see cref="Bosses"/>.</summary>
    public const int BossCount = 5;

    public static IReadOnlyList<AchievementDefinition> All { get; } =
    [
        new(FirstVictory, "First Victory", "Complete an adventure."),
        new(Bosses, "Boss Hunter", "Defeat five bosses."),
        new(Flawless, "Flawless", "Complete an adventure without a hero falling."),
        new(Rainbow, "Full Spectrum", "Complete an adventure with heroes of five colours."),
        new(UnscathedBoss, "Unscathed", "Defeat a boss without a hero losing health.")
    ];
}

/// <summary>
/// The achievements one player has unlocked, kept locally (as JSON) whether or not a platform
/// store such as Steam is present; <see cref="Sync"/> exchanges them with one when it is ready.
/// Revision counts the changes since the profile was made or loaded.
/// </summary>
public sealed class AchievementProfile
{
    private readonly SortedSet<string> _unlocked = new(StringComparer.Ordinal);
    // Bosses defeated in each adventure (by history id), so recording a run again counts it once.
    private readonly SortedDictionary<string, int> _bossWins = new(StringComparer.Ordinal);

    public AchievementProfile(string owner) => Owner = owner;

    public string Owner { get; }
    public int Revision { get; private set; }
    public IReadOnlyCollection<string> Unlocked => _unlocked;
    public int BossesDefeated => _bossWins.Values.Sum();

    public bool IsUnlocked(string id) => _unlocked.Contains(id);

    /// <summary>Unlocks the achievement; false when it was already unlocked.</summary>
    public bool Unlock(string id)
    {
        if (!_unlocked.Add(id)) return false;
        Revision++;
        return true;
    }

    /// <summary>
    /// Takes in a run as it is won or lost: unlocks what it earned and counts its bosses. A run
    /// with achievements disabled, or tracked for another owner, counts for nothing.
    /// </summary>
    public IReadOnlyList<string> Record(RunState run)
    {
        var tracked = run.Achievements;
        if (tracked.Disabled || tracked.Owner is not null && tracked.Owner != Owner) return [];
        if (run.Statistics.BossesWon > 0 && _bossWins.GetValueOrDefault(tracked.RunId) != run.Statistics.BossesWon)
        {
            _bossWins[tracked.RunId] = run.Statistics.BossesWon;
            Revision++;
        }
        var earned = tracked.Earned.Concat(BossesDefeated >= AchievementCatalog.BossCount ? [AchievementCatalog.Bosses] : []);
        return earned.Where(Unlock).ToArray();
    }

    /// <summary>Takes in the store's unlocks and sends it the local ones, once the store is ready.</summary>
    public void Sync(IAchievementTransport transport)
    {
        if (!transport.Ready) return;
        var sent = false;
        foreach (var achievement in AchievementCatalog.All)
        {
            if (!transport.GetAchievement(achievement.Id, out var unlocked)) continue;
            if (unlocked) Unlock(achievement.Id);
            else if (IsUnlocked(achievement.Id)) sent |= transport.SetAchievement(achievement.Id);
        }
        if (sent) transport.StoreStats();
    }

    public string ToJson() => JsonSerializer.Serialize(new ProfileDocument(1, Owner, [.. _unlocked], new(_bossWins)));

    public static AchievementProfile FromJson(string json)
    {
        ProfileDocument? document;
        try
        {
            document = JsonSerializer.Deserialize<ProfileDocument>(json);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The achievement profile is not readable.", exception);
        }
        if (document is not { Version: 1, Owner: not null, Unlocked: not null })
            throw new InvalidDataException("Invalid achievement profile.");
        var profile = new AchievementProfile(document.Owner);
        profile._unlocked.UnionWith(document.Unlocked);
        foreach (var (runId, count) in document.BossWins ?? []) profile._bossWins[runId] = count;
        return profile;
    }

    private sealed record ProfileDocument(int Version, string Owner, string[] Unlocked, Dictionary<string, int>? BossWins);
}
