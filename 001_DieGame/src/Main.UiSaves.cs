using System;
using System.IO;
using System.Linq;
using Die.Core.Data;
using Die.Core.Run;
using Godot;

namespace Die.Game;

// Saves (checkpoints with a backup), continue, the adventure history and its retry.
public partial class Main
{
	private const string RunHistoryPath = "user://run_history.json";
	private bool? _checkpointKnown;
	private RunHistoryEntry _historyRetryEntry;
	private RunState _historyDetailRun;
	private string _historySelectedId, _runHistoryError, _otherKindCheckpoint;
	private bool _historyRetryConfirmOpen, _runHistoryLoaded;
	private bool RunHistoryEnabled => !_trailerCapture;

	private string CheckpointPath => _trailerCapture ? "user://trailer_checkpoint.json" : "user://checkpoint.json";

	private static bool ValidateCheckpointJson(string json, ContentCatalog catalog)
	{
		return RunState.ValidateCheckpointJson(json, catalog);
	}

	/// <summary>Writes the run's checkpoint through the validating storage (which keeps a backup) and updates its history entry.</summary>
	private void SaveGame(bool announce = true)
	{
		_otherKindCheckpoint = null;
		if (_setup != null && (_run == null || _mode is UiMode.Setup or UiMode.GameMode or UiMode.PartyDraft or UiMode.PartyBuilder or UiMode.Party))
		{
			// During setup the checkpoint holds the setup and the screen's choices.
			File.WriteAllText(ProjectSettings.GlobalizePath(CheckpointPath), SaveRunSetupJson());
			return;
		}
		if (_run == null) return;
		string json = _run.SaveCheckpointJson();
		var catalog = _run.Catalog ?? _catalog;
		CheckpointStorage.Write(ProjectSettings.GlobalizePath(CheckpointPath), json, value => ValidateCheckpointJson(value, catalog));
		_checkpointKnown = true;
		_menuCheckpoint = default;
		RecordRunHistory();
		if (announce) { _message = "Adventure saved."; RequestNativeRefresh(); }
	}

	/// <summary>Reads the checkpoint (the backup when the primary is damaged). A battle in it restarts from its opening.</summary>
	private void LoadGame()
	{
		string path = ProjectSettings.GlobalizePath(CheckpointPath);
		string saved = File.Exists(path) ? File.ReadAllText(path) : "";
		if (saved.Contains("\"UiPartyChoice\"", StringComparison.Ordinal) && LoadRunSetupJson(saved)) { _run = null; _battle = null; return; }
		var run = ReadCheckpoint();
		if (run == null) return;
		_run = run;
		_battle = null;
		_heroes.Clear();
		_heroes.AddRange(run.Heroes);
		_enemies.Clear();
		_resumeMode = null;
		ResetTacticalUi(false);
		// Once the game has started, loading opens the checkpoint's screen (a battle restarts its opening).
		if (!IsNodeReady()) return;
		ResetCombatFxPlayback(true);
		ResumeOrCreateRun();
	}

	private RunState ReadCheckpoint()
	{
		string json = CheckpointStorage.Read(ProjectSettings.GlobalizePath(CheckpointPath), value => ValidateCheckpointJson(value, _catalog));
		var run = json == null ? null : RunState.LoadCheckpointJson(json, _catalog);
		// A checkpoint of the other kind (the demo's or the full game's) is not loaded; the menu says why.
		_otherKindCheckpoint = run == null || run.IsDemo == DemoBuildEnabled ? null : run.IsDemo
			? "This save belongs to the demo. Relaunch with --demo to continue it."
			: "This save belongs to the full game. Start a new demo adventure.";
		return _otherKindCheckpoint == null ? run : null;
	}

	private bool CheckpointExists() => _checkpointKnown ??= ReadCheckpoint() != null;

	private void DeleteCheckpoint()
	{
		string path = ProjectSettings.GlobalizePath(CheckpointPath);
		foreach (string candidate in new[] { path, path + ".bak" }) if (File.Exists(candidate)) File.Delete(candidate);
		_checkpointKnown = false;
		_menuCheckpoint = default;
		_otherKindCheckpoint = null;
	}

	/// <summary>Opens the screen the run waits for; a battle without a live engine (after loading) restarts its opening.</summary>
	private void ResumeOrCreateRun()
	{
		if (_run == null) { OpenRunSetup(); return; }
		_settingsOpen = _help = _compendiumOpen = false;
		_resumeMode = null;
		_battlePaused = false;
		if (_run.IsComplete)
		{
			_mode = UiMode.Complete;
			_message = "Run complete! All encounters cleared.";
			RecordRunHistory();
			DeleteCheckpoint();
			RebuildNativeUi();
			return;
		}
		if (_run.AwaitingUpgrade) _mode = UiMode.Upgrade;
		else if (_run.AwaitingReward) _mode = UiMode.Reward;
		else if (_run.AwaitingEvent) _mode = UiMode.RunEvent;
		else if (_run.AwaitingPreparation) _mode = UiMode.Equipment;
		else if (_battle != null && _battleResult == null) _mode = UiMode.Battle;
		else { StartEncounter(); return; }
		// Between battles the party shown is the run's own.
		if (_mode != UiMode.Battle) { _heroes.Clear(); _heroes.AddRange(_run.Heroes); }
		_diceTray?.SetActive(_mode == UiMode.Battle);
		RebuildNativeUi();
	}

	private void InitializeRunHistory()
	{
		if (_runHistoryLoaded || !RunHistoryEnabled) return;
		_runHistoryLoaded = true;
		_runHistoryError = null;
		string path = ProjectSettings.GlobalizePath(RunHistoryPath);
		try { _runHistory = File.Exists(path) ? RunHistory.FromJson(File.ReadAllText(path)) : new RunHistory(); }
		catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException)
		{
			_runHistory = new RunHistory();
			_runHistoryError = exception.Message;
			_runHistoryWritable = false;
		}
		_runHistorySavedRevision = _runHistory.Revision;
	}

	/// <summary>Records the run; ended marks a run left unfinished (a lost run is recorded without it and comes out Defeat).</summary>
	private void RecordRunHistory(bool ended = false)
	{
		if (!RunHistoryEnabled || _run == null) return;
		InitializeRunHistory();
		_runHistory.Record(_run, ended);
		if (!_runHistoryWritable || _runHistory.Revision == _runHistorySavedRevision) return;
		try
		{
			string path = ProjectSettings.GlobalizePath(RunHistoryPath);
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			File.WriteAllText(path + ".tmp", _runHistory.ToJson());
			File.Move(path + ".tmp", path, true);
			_runHistorySavedRevision = _runHistory.Revision;
		}
		catch (IOException exception) { _runHistoryError = exception.Message; }
	}

	/// <summary>The live adventure that a new adventure or a retry replaces is recorded Ended.</summary>
	private void EndReplacedAdventure()
	{
		if (_run is { IsComplete: false, IsDefeated: false }) RecordRunHistory(true);
	}

	private void OpenHistory()
	{
		InitializeRunHistory();
		if (_mode != UiMode.History && _mode != UiMode.Menu && _mode != UiMode.Pause && _run != null) _resumeMode ??= _mode;
		_mode = UiMode.History;
		_historySelectedId = null;
		_historyDetailRun = null;
		RebuildNativeUi();
	}

	private void BuildHistory()
	{
		var page = NativePage("History", "history_page");
		if (_runHistoryError != null) MenuLiteralLabel(page, _runHistoryError, 12, "muted");
		if (_runHistory.Entries.Count == 0) MenuLabel(page, "No adventures yet.", 14, "muted");
		foreach (var entry in _runHistory.Entries.OrderByDescending(entry => entry.UpdatedAtUtc))
		{
			var row = MenuRow(page, 8);
			NativeButton(row, "history_entry_" + entry.Id, entry.Snapshot.Mode + " · " + entry.UpdatedAtUtc.ToString("yyyy-MM-dd HH:mm"), () =>
			{
				_historySelectedId = entry.Id;
				_historyDetailRun = entry.RestoreRun();
			});
			MenuLabel(row, entry.Outcome == RunHistoryOutcome.InProgress ? "In progress" : entry.Outcome.ToString(), 12, "gold");
		}
		if (_historySelectedId != null && _runHistory.Entries.FirstOrDefault(entry => entry.Id == _historySelectedId) is { } selected)
		{
			var detail = AdventurePanel(page, "history_detail", true);
			if (_historyDetailRun != null)
				foreach (var hero in _historyDetailRun.Heroes) MenuLiteralLabel(detail, UiText(hero.Name) + " " + hero.Health + "/" + hero.MaxHealth, 12, "ink");
			NativeButton(detail, "history_retry", "Retry", () => RequestHistoryRetry(selected));
		}
		if (_historyRetryConfirmOpen)
		{
			var confirm = AdventurePanel(page, "history_retry_dialog", true);
			MenuLabel(confirm, "Replace adventure", 14, "ink");
			NativeButton(confirm, "history_retry_confirm", "Replace adventure", StartHistoryRetry);
			NativeButton(confirm, "history_retry_cancel", "Keep playing", () => { _historyRetryConfirmOpen = false; _historyRetryEntry = null; });
		}
		NativeButton(page, "p_overlay_close", "Back", () => { if (_resumeMode is { } mode && _run != null) { _resumeMode = null; _mode = mode; } else ReturnToMenu(); });
	}

	/// <summary>Retrying over a live adventure asks first; otherwise the retry starts at once.</summary>
	private void RequestHistoryRetry(RunHistoryEntry entry)
	{
		_historyRetryEntry = entry;
		if (_run != null && !_run.IsComplete && _mode != UiMode.Defeat) { _historyRetryConfirmOpen = true; RequestNativeRefresh(); }
		else StartHistoryRetry();
	}

	/// <summary>A new attempt (a new history id) from the entry's start: node 0, or the authored preparation of a text mod.</summary>
	private void StartHistoryRetry()
	{
		if (_historyRetryEntry == null) return;
		_historyRetryConfirmOpen = false;
		ClearArchetypeFeedback();
		var run = _historyRetryEntry.RestoreRun().Retry();
		_historyRetryEntry = null;
		EndReplacedAdventure();
		_battle = null;
		_run = run;
		ResetTacticalUi(false);
		RecordRunHistory();
		SaveGame(false);
		ResumeOrCreateRun();
	}
}
