using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Die.Core.Achievements;
using Die.Core.Run;
using Godot;

namespace Die.Game;

// Achievements kept in a local profile (and on Steam when it runs), and publishing the team after
// a victory.
public partial class Main
{
    const string TeamNotPublished = "Victory complete. The team could not be published.";
    const string TeamPublished = "Victory complete. The team is published.";
    const string TeamUploadCouldNotStart = "Team upload could not start ({0}).";
    /// <summary>The user setting that points team publishing at a server; ProjectSettings key as the fallback.</summary>
    const string TeamServerSettingsPath = "user://team_server.cfg";
    const string TeamServerProjectSetting = "die_game/team_server_url";

    internal AchievementProfile _achievementProfile = new("local");
    SteamAchievementTransport _steamAchievements;
    double _achievementSaveRetryAt;
    string _achievementOwner = "local";
    HttpRequest _teamUploadRequest;
    AndroidNetworkResponder _teamUploadLoopback;
    /// <summary>What the victory screen says about publishing (null until a victory publishes).</summary>
    string _teamUploadStatus;
    /// <summary>The published team's page, when the server answered with one.</summary>
    internal string _teamWebsite;
    /// <summary>Told of each team upload request as it starts (the network self-check watches it).</summary>
    Action<HttpRequest> _teamUploadCreated;

    internal string TeamUploadStatus => _teamUploadStatus;

    static string AchievementProfilePath(string owner) =>
        ProjectSettings.GlobalizePath("user://achievements-" + string.Concat(owner.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_')) + ".json");

    /// <summary>Starts the Steam transport when Steam runs; without it the profile stays local.</summary>
    void InitializeAchievements()
    {
        _steamAchievements = SteamAchievementTransport.TryCreate();
        if (_steamAchievements != null) _steamAchievements.StatsStored += OnSteamStatsStored;
    }

    /// <summary>Once a frame: drives Steam and exchanges unlocks with it, and retries a failed save.</summary>
    void TickAchievements(double now)
    {
        if (_steamAchievements != null)
        {
            _steamAchievements.Tick(now);
            _achievementProfile.Sync(_steamAchievements);
        }
        PersistAchievementProfile(now);
    }

    void OnSteamStatsStored(string owner, bool stored)
    {
        if (!stored) GD.PushWarning("Steam did not store the achievements; they stay in the local profile.");
    }

    internal void LoadAchievementProfile(string owner)
    {
        _achievementOwner = owner;
        _achievementProfile = new AchievementProfile(owner);
        string path = AchievementProfilePath(owner);
        try
        {
            if (File.Exists(path)) _achievementProfile = AchievementProfile.FromJson(File.ReadAllText(path));
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            GD.PushWarning("Achievements could not be read: " + exception.Message);
        }
        _achievementSavedRevision = _achievementProfile.Revision;
    }

    /// <summary>Writes the profile when it changed since the last write; a failed write is retried a few seconds later.</summary>
    void PersistAchievementProfile() => PersistAchievementProfile(System.Environment.TickCount64 / 1000.0);

    void PersistAchievementProfile(double now)
    {
        if (_achievementProfile.Revision == _achievementSavedRevision || now < _achievementSaveRetryAt) return;
        // The profile is written under its own owner, whoever it was loaded or made for.
        string path = AchievementProfilePath(_achievementProfile.Owner ?? _achievementOwner);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path + ".tmp", _achievementProfile.ToJson());
            File.Move(path + ".tmp", path, true);
            _achievementSavedRevision = _achievementProfile.Revision;
            _achievementSaveRetryAt = 0;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning("Achievements could not be saved: " + exception.Message);
            _achievementSaveRetryAt = now + 5;
        }
    }

    /// <summary>Takes in a won or lost run: the profile unlocks what the run's tracker earned, and is kept.</summary>
    void UnlockRunAchievements(RunState run)
    {
        _achievementProfile.Record(run);
        PersistAchievementProfile();
    }

    /// <summary>The end of a run (call from the victory and defeat transitions): achievements, then the team upload for a victory.</summary>
    internal void OnRunFinished(RunState run, bool won)
    {
        UnlockRunAchievements(run);
        if (won) PublishTeam(run);
    }

    // ---- team publishing --------------------------------------------------------------------

    /// <summary>The server address from the user's setting, else the project setting; null when none is set.</summary>
    string TeamServerUrl()
    {
        if (_teamUploadLoopback != null) return _teamUploadLoopback.Url;
        var config = new ConfigFile();
        string url = config.Load(TeamServerSettingsPath) == Error.Ok ? config.GetValue("team", "url", "").AsString() : "";
        if (string.IsNullOrWhiteSpace(url)) url = ProjectSettings.GetSetting(TeamServerProjectSetting, "").AsString();
        return string.IsNullOrWhiteSpace(url) ? null : url.Trim();
    }

    /// <summary>Sends the winning team to the team server; the victory screen shows the outcome.</summary>
    internal void PublishTeam(RunState run)
    {
        _teamUploadStatus = null;
        string url = TeamServerUrl();
        if (url == null) return;
        if (GodotObject.IsInstanceValid(_teamUploadRequest)) _teamUploadRequest.QueueFree();
        var request = _teamUploadRequest = new HttpRequest { Name = "team_upload", Timeout = 10, MaxRedirects = 0 };
        AddChild(request);
        _teamUploadCreated?.Invoke(request);
        request.RequestCompleted += (result, code, _, body) => OnTeamUploadCompleted(request, result, code, body);
        string team = JsonSerializer.Serialize(new
        {
            runId = run.HistoryRunId,
            mode = run.Mode.ToString(),
            seed = run.Seed,
            heroes = run.Heroes.Select(hero => hero.ClassId).ToArray()
        });
        var error = request.Request(url, new[] { "Content-Type: application/json" }, Godot.HttpClient.Method.Post, team);
        if (error == Error.Ok) return;
        _teamUploadStatus = UiFormat(TeamUploadCouldNotStart, error.ToString());
        request.QueueFree();
        _teamUploadRequest = null;
        RequestNativeRefresh();
    }

    void OnTeamUploadCompleted(HttpRequest request, long result, long code, byte[] body)
    {
        if (request != _teamUploadRequest) return;
        _teamWebsite = null;
        if (result == (long)HttpRequest.Result.Success && code is >= 200 and < 300)
        {
            try
            {
                using var answer = JsonDocument.Parse(Encoding.UTF8.GetString(body));
                if (answer.RootElement.TryGetProperty("url", out var url)) _teamWebsite = url.GetString();
            }
            catch (JsonException) { }
        }
        _teamUploadStatus = UiText(_teamWebsite != null ? TeamPublished : TeamNotPublished);
        request.QueueFree();
        _teamUploadRequest = null;
        RequestNativeRefresh();
    }
}
