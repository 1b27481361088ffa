using System;

namespace Die.Core.Achievements;

/// <summary>
/// A platform store for achievements and stats (Steam on desktop). Calls answer false until the
/// transport is Ready; Tick drives its connection with the game's clock in seconds.
/// </summary>
public interface IAchievementTransport
{
    bool Ready { get; }
    /// <summary>The signed-in account ("steam-…"), or null when none is known.</summary>
    string Owner { get; }
    /// <summary>"local", "connecting", "ready", "unavailable", "wrong-app" or "account-changed".</summary>
    string Status { get; }
    /// <summary>Raised with the owner and whether the store succeeded.</summary>
    event Action<string, bool> StatsStored;
    void Tick(double now);
    bool GetAchievement(string id, out bool unlocked);
    bool SetAchievement(string id);
    bool GetStat(string id, out int value);
    bool SetStat(string id, int value);
    bool StoreStats();
}
