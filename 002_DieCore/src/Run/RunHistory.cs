/*
 * Keeps a most-recent-first list of run snapshots, one per run id, each tagged with an outcome.
 * Record turns a live run into a checkpoint copy and replaces that run's older entry, and Revision
 * rises only when the list really changes. ToJson and FromJson save and load the list as a
 * version-1 document, and RestoreRun rebuilds a run from one entry.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Die.Core.Data;

namespace Die.Core.Run;

public sealed record RunHistoryEntry(string Id, DateTimeOffset UpdatedAtUtc, RunHistoryOutcome Outcome, RunCheckpoint Snapshot)
{
    /// <summary>
    /// Turns the stored checkpoint back into JSON and loads it against the default content catalog.
    /// </summary>
    public RunState RestoreRun() => RunState.LoadCheckpointJson(JsonSerializer.Serialize(Snapshot), ContentCatalog.CreateDefault());
}

public sealed class RunHistory
{
    private readonly List<RunHistoryEntry> _entries = [];
    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };
    public int Revision { get; private set; }
    public IReadOnlyList<RunHistoryEntry> Entries => _entries.AsReadOnly();

    public void Record(RunState run, bool ended = false)
    {
        ArgumentNullException.ThrowIfNull(run);
        // A save-and-reload round trip gives a snapshot that later changes to the run do not
        // affect.
        var snapshot = JsonSerializer.Deserialize<RunCheckpoint>(run.SaveCheckpointJson())!;
        // A defeated run that still has a living hero, or any call with ended set, counts as Ended
        // rather than Defeat.
        var outcome = run.IsComplete ? RunHistoryOutcome.Victory
            : !ended && (!run.IsDefeated || !run.Heroes.Any(hero => hero.IsAlive))
                ? (run.IsDefeated ? RunHistoryOutcome.Defeat : RunHistoryOutcome.InProgress)
            : RunHistoryOutcome.Ended;
        var entry = new RunHistoryEntry(run.HistoryRunId, DateTimeOffset.UtcNow, outcome, snapshot);
        var index = _entries.FindIndex(previous => previous.Id == entry.Id);
        if (index >= 0)
        {
            var previous = _entries[index];
            var sameSnapshot = JsonSerializer.Serialize(previous.Snapshot) == JsonSerializer.Serialize(snapshot);
            // A plain save after an explicit end, with no change to the run, keeps the Ended
            // outcome.
            if (!ended && sameSnapshot && previous.Outcome == RunHistoryOutcome.Ended && !run.IsDefeated && !run.IsComplete)
                entry = entry with { Outcome = RunHistoryOutcome.Ended };
            // Nothing changed, so the entry stays where it is and Revision is not bumped.
            if (previous.Outcome == entry.Outcome && sameSnapshot)
                return;
            _entries.RemoveAt(index);
        }
        // Moves the updated run to the front, so the newest entry comes first.
        _entries.Insert(0, entry);
        Revision++;
    }

    public string ToJson() => JsonSerializer.Serialize(new HistoryDocument(1, _entries.ToArray()), JsonOptions);
    public static RunHistory FromJson(string json)
    {
        var document = JsonSerializer.Deserialize<HistoryDocument>(json, JsonOptions)
                       ?? throw new InvalidDataException("Adventure history is empty.");
        // Rejects the whole file if any entry is null, has a bad outcome, has an id that is not a
        // 32-digit "N" GUID, has an id that differs from its snapshot's run id, or repeats another
        // entry's id.
        if (document.Version != 1 || document.Entries is null
            || document.Entries.Any(entry => entry is null || entry.Snapshot is null || !Enum.IsDefined(entry.Outcome)
                || !Guid.TryParseExact(entry.Id, "N", out _) || entry.Snapshot.History?.RunId != entry.Id)
            || document.Entries.Select(entry => entry.Id).Distinct(StringComparer.Ordinal).Count() != document.Entries.Length)
            throw new InvalidDataException("Invalid adventure history.");
        var history = new RunHistory();
        history._entries.AddRange(document.Entries);
        return history;
    }

    private sealed record HistoryDocument(int Version, RunHistoryEntry[]? Entries);
}
