/*
 * Tests for run history: recording a RunState creates or replaces one entry per run id, with an
 * outcome taken from the run's flags and hero health, and the history must survive a JSON round
 * trip with each entry able to rebuild its run. Edited changes a run by patching its checkpoint
 * JSON and loading it back, which yields a new state and leaves the source run as it was.
 */
using System.Text.Json.Nodes;
using Die.Core.Data;
using Die.Core.Run;
using Xunit;

namespace Die.Core.Tests;

public class RunHistoryTests
{
    private static readonly ContentCatalog Catalog = ContentCatalog.LoadDefault();

    private static RunState NewRun() => new(7, Catalog.CreateStartingParty(), Catalog, 10);

    private static RunState Edited(RunState run, Action<JsonObject> edit)
    {
        var save = JsonNode.Parse(run.SaveCheckpointJson())!.AsObject();
        edit(save);
        return RunState.LoadCheckpointJson(save.ToJsonString(), Catalog);
    }

    [Fact]
    public void RecordedRunsGetTheirOutcome()
    {
        var history = new RunHistory();
        var run = NewRun();
        history.Record(run);
        Assert.Equal(RunHistoryOutcome.InProgress, history.Entries.Single().Outcome);
        // Recording a run with the same id replaces its entry, so Single holds throughout;
        // IsComplete gives Victory, IsDefeated with living heroes gives Ended, and Defeat needs
        // every hero at 0 health.
        history.Record(Edited(run, save => save["IsComplete"] = true));
        Assert.Equal(RunHistoryOutcome.Victory, history.Entries.Single().Outcome);
        var defeated = Edited(run, save => save["IsDefeated"] = true);
        history.Record(defeated);
        Assert.Equal(RunHistoryOutcome.Ended, history.Entries.Single().Outcome);
        history.Record(Edited(defeated, save =>
        {
            foreach (var hero in save["Heroes"]!.AsArray()) hero!["Health"] = 0;
        }));
        Assert.Equal(RunHistoryOutcome.Defeat, history.Entries.Single().Outcome);
        history.Record(NewRun());
        Assert.Equal(2, history.Entries.Count);
        // A new run adds a second entry, and since the older one is now Defeat, the InProgress
        // entry at index 0 shows that new entries go first.
        Assert.Equal(RunHistoryOutcome.InProgress, history.Entries[0].Outcome);
    }

    [Fact]
    public void ReRecordingAnUnchangedRunKeepsRevisionAndEndedOutcome()
    {
        var history = new RunHistory();
        var run = NewRun();
        history.Record(run, ended: true);
        var revision = history.Revision;
        // Recording the unchanged state again must neither bump Revision nor overwrite the Ended
        // outcome set by ended: true.
        history.Record(run);
        Assert.Equal(revision, history.Revision);
        Assert.Equal(RunHistoryOutcome.Ended, history.Entries.Single().Outcome);
    }

    [Fact]
    public void HistoryRoundTripsThroughJsonAndRestoresItsRun()
    {
        var history = new RunHistory();
        var run = NewRun();
        history.Record(run);
        var loaded = RunHistory.FromJson(history.ToJson());
        // Revision is not carried through JSON: a loaded history starts again at 0.
        Assert.Equal(0, loaded.Revision);
        Assert.Equal(history.ToJson(), loaded.ToJson());
        var restored = loaded.Entries.Single().RestoreRun();
        Assert.Equal(run.HistoryRunId, restored.HistoryRunId);
        Assert.Equal(run.SaveCheckpointJson(), restored.SaveCheckpointJson());
    }

    [Theory]
    [InlineData("{\"Version\":2,\"Entries\":[]}")]
    [InlineData("{\"Version\":1}")]
    [InlineData("null")]
    public void BadHistoryDocumentsAreRefused(string json) =>
        Assert.Throws<InvalidDataException>(() => RunHistory.FromJson(json));

    [Fact]
    public void HistoryEntryWhoseIdDiffersFromItsSnapshotIsRefused()
    {
        var history = new RunHistory();
        history.Record(NewRun());
        var document = JsonNode.Parse(history.ToJson())!;
        // A fresh Id no longer matches the run id inside the entry's stored snapshot, which
        // FromJson must reject.
        document["Entries"]![0]!["Id"] = Guid.NewGuid().ToString("N");
        Assert.Throws<InvalidDataException>(() => RunHistory.FromJson(document.ToJsonString()));
    }

    [Fact]
    public void CheckpointRoundTripsThroughRunState()
    {
        var run = Edited(NewRun(), save =>
        {
            save["CurrentNodeIndex"] = 3;
            save["Heroes"]![1]!["Health"] = 2;
            save["Items"] = new JsonArray("lantern");
            save["TextModJson"] = "{}";
        });
        var json = run.SaveCheckpointJson();
        var loaded = RunState.LoadCheckpointJson(json, Catalog);
        Assert.Equal(json, loaded.SaveCheckpointJson());
        Assert.Equal(3, loaded.CurrentNodeIndex);
        Assert.Equal(2, loaded.Heroes[1].Health);
    }
}
