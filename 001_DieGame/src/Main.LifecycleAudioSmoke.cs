/*
 * Runs three on-device smoke scenarios against the live Main node. Each one drives the game
 * through its own entry points (touch bridge, platform Back, suspend and resume, menu taps, Core
 * battle calls) and then checks the resulting fields with SmokeCheck. The lifecycle scenario
 * exercises touch, the back stack, suspension and checkpoint recovery. The local-progress scenario
 * expects a current run, because it reads _run.HistoryRunId before going through history, retry
 * and achievements. The audio scenario expects SmokeArchetypeBattle to supply at least three
 * heroes and one enemy, and it tracks cues through _archetypeFeedback, _archetypeVoices and the
 * per-player _sfxVoiceVersions counters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Die.Core.Achievements;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Random;
using Die.Core.Run;
using Godot;
using CoreDice = Die.Core.Dice;
using GodotFileAccess = Godot.FileAccess;

namespace Die.Game;

public partial class Main : Node2D {
	/// <summary>
	/// Starts a fresh run, commits one real touch action, walks the Back stack, and shows that
	/// suspending between press and release cancels the action. It then corrupts the primary
	/// checkpoint and checks that a cold load recovers the same run at the same node.
	/// </summary>
	private async Task SmokeAndroidLifecycle() {
		CreateRun(184);
		await AndroidSmokeSettle();
		// The die and enemy rectangles used for the drag are only meaningful once the opening roll
		// animation has finished.
		await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Lifecycle fixture finishes its opening roll.");
		SmokeCheckpointStorage();
		// The original battle and run objects are kept so that later ReferenceEquals checks can
		// tell whether the battle was kept or rebuilt.
		var battle = _battle;
		var run = _run;
		// Pairs each hero's list index with the list index of every enemy among its valid targets,
		// then takes the first pair. For example, if hero 0 has no enemy targets and hero 1 can
		// target the enemy at index 2, the pair is (1, 2). First throws if no hero has an enemy
		// target.
		var first = _heroes.SelectMany((hero, index) => battle.GetValidTargetIds(hero.Id).Where(target => _enemies.Any(enemy => enemy.Id == target)).Select(target => (index, _enemies.FindIndex(enemy => enemy.Id == target)))).First();
		Vector2 from = AndroidSmokeCanvasPoint(DieRect(first.index).GetCenter());
		Vector2 to = AndroidSmokeCanvasPoint(EnemyRect(first.Item2).GetCenter());
		// Press, drag and release together form one gesture. The CanUndo check afterwards proves
		// that the release committed a Core action.
		AndroidSmokeTouch(from, true, 7);
		AndroidSmokeDrag(from, to, 7);
		AndroidSmokeTouch(to, false, 7);
		SmokeCheck(battle.CanUndo, "Lifecycle fixture commits an actual touch action with an undo entry.");
		// This snapshot is the baseline for the whole scenario. Any later equal snapshot means no
		// further action was committed.
		string live = VisualBattleSnapshot();
		// Each Back request is expected to peel one layer: first the help overlay, then the die
		// selection, and only then the pause menu.
		_selectedHero = 0; _help = true; RequestPlatformBack("internal");
		SmokeCheck(!_help && _selectedHero == 0 && _mode == UiMode.Battle, "Back closes the top overlay before canceling selection.");
		RequestPlatformBack("internal");
		SmokeCheck(_selectedHero < 0 && _mode == UiMode.Battle, "Back next cancels selection without entering pause.");
		RequestPlatformBack("internal");
		await AndroidSmokeSettle();
		// _resumeMode must still be Battle, so that Resume goes back to the same fight.
		SmokeCheck(_mode == UiMode.Menu && _resumeMode == UiMode.Battle, "Back then opens the existing pause menu.");
		await AndroidSmokeTapControl("menu_primary");
		SmokeCheck(ReferenceEquals(_battle, battle) && VisualBattleSnapshot() == live && battle.CanUndo, "Touch Resume preserves the live battle and undo stack.");
		// Picks the first hero whose die is still unused, so the press below grabs a die that
		// could actually act.
		int held = _heroes.FindIndex(hero => !battle.IsDieUsed(hero.Id));
		var heldRect = DieRect(held);
		Vector2 heldPoint = AndroidSmokeCanvasPoint(heldRect.GetCenter());
		AndroidSmokeTouch(heldPoint, true, 7);
		SmokeCheck(_touchIndex.HasValue && _tablePressed, "The real finger bridge holds a die before suspension.");
		// Calling suspend twice checks that a repeated suspension only clears touch and preview
		// state and leaves the tree paused, rather than toggling it.
		SuspendPlatform(); SuspendPlatform();
		SmokeCheck(_platformSuspended && GetTree().Paused && !_touchIndex.HasValue && !_tablePressed && !_previewingAction, "Repeated suspension cancels the held touch and pauses presentation once.");
		SmokeCheck(_musicPlayer?.StreamPaused == true, "Background suspension pauses the local music stream.");
		ResumePlatform();
		AndroidSmokeTouch(heldPoint, false, 7);
		// The release arrives after resume for a touch that suspension already cancelled, so the
		// snapshot must still match the baseline.
		SmokeCheck(!_platformSuspended && !GetTree().Paused && ReferenceEquals(_battle, battle) && VisualBattleSnapshot() == live, "A delayed release after resume cannot execute the canceled action.");
		await AndroidSmokeSettle();
		Button endTurn = _battleButtons["EndTurn:0"];
		// Waits until the End Turn button is visible and enabled, so the press below is a real
		// press on the button.
		await AndroidSmokeWait(() => endTurn.IsVisibleInTree() && !endTurn.Disabled, "The native End Turn target is ready before testing a suspended press.");
		Vector2 endPoint = AndroidSmokeControlPoint(endTurn, new Vector2(.5f, .5f));
		AndroidSmokeTouch(endPoint, true, 7);
		SmokeCheck(_battleGuiPressed, "The native End Turn button holds a real touch press.");
		// A suspend and resume between press and release must drop the button's pressed state, so
		// the late release does nothing.
		SuspendPlatform(); ResumePlatform();
		AndroidSmokeTouch(endPoint, false, 7);
		SmokeCheck(VisualBattleSnapshot() == live && !_battleGuiPressed, "Suspending a native button cannot commit its delayed release.");
		// GlobalizePath turns the Godot-relative checkpoint path into an absolute file system path
		// that System.IO can read and overwrite.
		string absolute = ProjectSettings.GlobalizePath(CheckpointPath);
		// The file must parse with the default content catalog and carry the live run's seed.
		SmokeCheck(RunState.LoadCheckpointJson(File.ReadAllText(absolute), ContentCatalog.LoadDefault()).Seed == run.Seed, "The paused APK writes a complete checkpoint to private storage.");
		// Overwrites the primary file with an empty JSON object and drops all in-memory run state.
		// The menu checkpoint is invalidated so that MenuCanContinue has to look at storage again
		// rather than a cached answer.
		File.WriteAllText(absolute, "{}"); _run = null; _battle = null; _resumeMode = null; _mode = UiMode.Menu; InvalidateMenuCheckpoint();
		SmokeCheck(MenuCanContinue, "A cold UI discovers the valid backup behind a corrupt primary.");
		LoadGame();
		// A recovered game must build a new battle object with an empty undo stack on the same
		// node number as the run that was saved.
		SmokeCheck(_mode == UiMode.Battle && _run?.Seed == run.Seed && _run.CurrentNode.Number == run.CurrentNode.Number
			&& !ReferenceEquals(_battle, battle) && !_battle.CanUndo, "Cold continuation recovers the backup and restarts exactly the current battle node.");
		await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Recovered checkpoint dice settle.");
		await AndroidSmokeCapture("checkpoint-recovered");
	}
	/// <summary>
	/// Checks that run history and the achievement profile persist to local storage and can be
	/// reached by touch.
	/// </summary>
	private async Task SmokeAndroidLocalProgress() {
		SmokeCheck(RunHistoryEnabled, "Android suite must enable its isolated smoke history store.");
		string identity = _run.HistoryRunId;
		// Records the current run twice, then drops the in-memory history and reloads it. Exactly
		// one entry with this run's id must survive the reload.
		RecordRunHistory(); RecordRunHistory(); _runHistoryLoaded = false; _runHistory = new RunHistory(); InitializeRunHistory();
		SmokeCheck(_runHistoryError == null && _runHistory.Entries.Count(entry => entry.Id == identity) == 1, "The actual history file reloads and repeated saves never duplicate the current adventure.");
		ReturnToMenu();
		await AndroidSmokeTapControl("menu_history");
		SmokeCheck(_mode == UiMode.History, "Touch opens the locally persisted history.");
		await AndroidSmokeTapControl("history_entry_" + identity);
		// The detail view must be built as its own run object, so inspecting it cannot change the
		// live adventure.
		SmokeCheck(_historyDetailRun != null && !ReferenceEquals(_historyDetailRun, _run), "History restores an independent inspection model.");
		await AndroidSmokeTapControl("history_retry");
		SmokeCheck(_historyRetryConfirmOpen, "Retry over a live adventure requires its existing confirmation.");
		await AndroidSmokeTapControl("history_retry_cancel");
		SmokeCheck(!_historyRetryConfirmOpen && _run.HistoryRunId == identity, "Touching Keep playing preserves the existing adventure.");
		// After confirmation, Retry must produce a new history id and start at node index 0.
		await AndroidSmokeTapControl("history_retry"); await AndroidSmokeTapControl("history_retry_confirm");
		SmokeCheck(_mode == UiMode.Battle && _run.HistoryRunId != identity && _run.CurrentNodeIndex == 0, "Touch-confirmed Retry starts a separate attempt at the first node.");
		await AndroidSmokeWait(() => !_diceTray.IsAnimating, "Retried adventure dice settle.");
		// A fresh profile under a fixed id is paired with reset save-tracking fields before the
		// first persist.
		_achievementProfile = new AchievementProfile("android-validation");
		_achievementSavedRevision = -1; _achievementSaveRetryAt = 0;
		_achievementProfile.Unlock("ACH_FIRST_VICTORY");
		// Each unlock is persisted separately, and the profile is then reloaded from disk. Both
		// unlocks must be present, with no Steam achievement object involved.
		PersistAchievementProfile(); _achievementProfile.Unlock("ACH_BOSS_5"); PersistAchievementProfile();
		LoadAchievementProfile("android-validation");
		SmokeCheck(_achievementProfile.IsUnlocked("ACH_FIRST_VICTORY") && _achievementProfile.IsUnlocked("ACH_BOSS_5") && _steamAchievements == null, "The Android achievement store persists local progress without a Steam account.");
		ReturnToMenu();
		await AndroidSmokeTapControl("menu_achievements");
		SmokeCheck(_nativeDetailTitle == "Achievements", "Touch opens the local achievement catalog.");
		// Counts the HBoxContainer rows whose name starts with "achievement_", using an ordinal
		// comparison, and expects one row per catalog entry.
		int achievementRows = NativeSmokeDescendants(_nativeRoot).OfType<HBoxContainer>().Count(row => row.Name.ToString().StartsWith("achievement_", StringComparison.Ordinal));
		SmokeCheck(achievementRows == AchievementCatalog.All.Count, "The installed achievement page has every catalog entry.");
		await AndroidSmokeCapture("local-achievements");
		RequestPlatformBack("internal"); await AndroidSmokeSettle();
		SmokeCheck(_nativeDetailTitle is null, "Platform Back dismisses local achievements.");
	}
	/// <summary>
	/// Checks that archetype cues fire only for committed Core events, at most once each, and that
	/// they freeze and release across pause, details and suspension. It also covers undo, redo,
	/// payout mixing and voice cleanup.
	/// </summary>
	private async Task SmokeArchetypeAudio() {
		if (DisplayServer.GetName() == "headless") { GD.Print("PIPSQUAD_ARCHETYPE_AUDIO_SKIPPED: desktop audio output required"); return; }
		EnsureAudioReady();
		// Requires six cue entries and six distinct resource paths, so no two events share one
		// sound file.
		SmokeCheck(_archetypeCues.Count == 6 && _archetypeCues.Values.Select(stream => stream.ResourcePath).Distinct().Count() == 6, "Each archetype event loads its own authored short cue.");
		SmokeArchetypeBattle();
		// Hero 1 gets a die of poison-keyword attack faces. It is rolled with a fixed seed and
		// settled before the checks, and effect playback is reset.
		_heroes[1].Die.ReplaceDefinition(new CoreDice.DieDefinition("audio-poison-side", KeywordFaces(CoreDice.FaceKind.Attack, 3, "poison")));
		_heroes[1].Die.Roll(new SeededRandomSource(762047)); SmokeFinishRolling(); ResetCombatFxPlayback(true);
		// The version array is a snapshot of per-player counters. AudioSmokeVersionDelta and
		// AudioSmokeCuePlaying compare against it to detect sounds started after this point.
		var battle = _battle; var versions = _sfxVoiceVersions.ToArray();
		// Preview never records, sounds or animates an action before Core has applied it.
		battle.PreviewFace(_heroes[0].Id, _heroes[0].Id); CaptureCombatEvents();
		SmokeCheck(AudioSmokeVersionDelta(versions) == 0 && _archetypeFeedback.Count == 0, "A Core action preview never creates an archetype effect or sound.");
		battle.UseFace(_heroes[0].Id, _heroes[0].Id); CaptureCombatEvents();
		// Single requires exactly one stance feedback after one committed UseFace.
		var brace = _archetypeFeedback.Single(feedback => feedback.Kind == "stance");
		var versionsBeforeCapture = _sfxVoiceVersions.ToArray(); CaptureCombatEvents();
		SmokeCheck(_archetypeFeedback.Count(feedback => feedback.Kind == "stance") == 1 && AudioSmokeVersionDelta(versionsBeforeCapture) == 0, "Capturing the same committed action twice does not duplicate the cue.");
		ReturnToMenu(); CaptureCombatEvents();
		SmokeCheck(_archetypeFeedback.Count(feedback => feedback.Kind == "stance") == 1, "The real pause menu preserves event acknowledgement and the queued effect.");
		// While in the menu, a tick of 0.30 seconds must leave the stance feedback's age at 0 with
		// its sound unplayed.
		TickArchetypeFeedback(.30f); SmokeCheck(brace.Age == 0 && !brace.SoundPlayed, "Pause freezes an unplayed stance cue and its matching visual.");
		ResumeOrCreateRun(); _nativeDetailTitle = "Audio test"; TickArchetypeFeedback(.30f); SmokeCheck(brace.Age == 0 && !brace.SoundPlayed, "Native details freeze the same delayed cue.");
		_nativeDetailTitle = null; SuspendPlatform(); TickArchetypeFeedback(.30f); SmokeCheck(brace.Age == 0 && !brace.SoundPlayed, "Background suspension cannot release a queued archetype cue.");
		// After resume, a short tick of 0.04 seconds is enough to release the queued stance cue.
		ResumePlatform(); versions = _sfxVoiceVersions.ToArray(); TickArchetypeFeedback(.04f);
		SmokeCheck(AudioSmokeCuePlaying(_archetypeCues["stance"], versions), "Resume releases the distinct brace cue at its visible impact.");
		// Setting a detail title and calling UpdateArchetypeAudioPause must pause the voice's
		// player. Clearing the title must unpause that same player.
		var braceVoice = _archetypeVoices.Last(); _nativeDetailTitle = "Audio test"; UpdateArchetypeAudioPause();
		SmokeCheck(_sfxPlayers[braceVoice.Player].StreamPaused, "An already playing archetype voice pauses in details.");
		_nativeDetailTitle = null; UpdateArchetypeAudioPause();
		SmokeCheck(!_sfxPlayers[braceVoice.Player].StreamPaused, "Closing details resumes the same audio voice.");
		// Undo is honest and cannot release the already-started voice after its event disappeared.
		battle.Undo(); ResetCombatFxPlayback(true);
		SmokeCheck(_archetypeFeedback.Count == 0 && _archetypeVoices.Count == 0 && !_sfxPlayers[braceVoice.Player].Playing, "Undo clears both delayed feedback and still-valid active archetype voices.");
		battle.UseFace(_heroes[0].Id, _heroes[0].Id); CaptureCombatEvents(); versions = _sfxVoiceVersions.ToArray(); TickArchetypeFeedback(.04f);
		SmokeCheck(AudioSmokeCuePlaying(_archetypeCues["stance"], versions), "Actually repeating an undone action plays its cue again.");
		// Relay progress and a poison side effect are distinguishable; follow-up owns its choreography.
		battle.UseFace(_heroes[1].Id, _enemies[0].Id); CaptureCombatEvents(); versions = _sfxVoiceVersions.ToArray(); TickArchetypeFeedback(.04f);
		SmokeCheck(AudioSmokeCuePlaying(_archetypeCues["relay-ready"], versions), "Effective manual relay progress plays the ready cue.");
		SmokeCheck(AudioSmokeCuePlaying(_archetypeCues["poison-applied"], versions), "Actual poison application plays a drop distinct from turn-end poison.");
		// Hero 2's action comes after a reset. Relay-ready must not appear again for a state that
		// was already acknowledged.
		ResetCombatFxPlayback(true); battle.UseFace(_heroes[2].Id, _enemies[0].Id); CaptureCombatEvents();
		SmokeCheck(_archetypeFeedback.All(feedback => feedback.Kind != "relay-ready"), "Acknowledging an already-ready state cannot replay its ready cue on the next manual action.");
		// The follow-up is the committed Core action; no injected timer is required for the cue.
		battle.UseFollowUp(_heroes[1].Id, _enemies[0].Id); CaptureCombatEvents(); versions = _sfxVoiceVersions.ToArray(); TickArchetypeFeedback(.13f);
		SmokeCheck(AudioSmokeCuePlaying(_archetypeCues["follow-up"], versions), "The committed follow-up plays its own attack cue at impact.");
		// A real counter payout and delayed poison both use their committed Core observations.
		_enemies[0].Die.ReplaceDefinition(new CoreDice.DieDefinition("audio-counter-all", _enemies[0].Die.Definition.Faces.Select(face => new CoreDice.Face(face.Id, face.Kind, face.Value, face.Keywords, TargetShape.All, face.Effects, face.SummonId, 0)))); _enemies[0].Die.Roll(new SeededRandomSource(762047));
		// Two poison stacks on enemy 0 plus EndPlayerTurn provide the counterattack and round-end
		// poison events checked next.
		_enemies[0].AddStatus("poison", 2); battle.EndPlayerTurn();
		SmokeCheck(battle.LastEvents.OfType<CounterattackTriggeredEvent>().Any() && battle.LastEvents.OfType<DamageResolvedEvent>().Any(damage => damage.Resolution.Context.Source == DamageSource.DualTurnPoison), "Real enemy action and round-end poison emit both authoritative payout events.");
		CaptureCombatEvents(); versions = _sfxVoiceVersions.ToArray(); TickArchetypeFeedback(.13f);
		SmokeCheck(AudioSmokeCuePlaying(_archetypeCues["counter"], versions) && AudioSmokeCuePlaying(_archetypeCues["poison-tick"], versions), "Counter payout and delayed poison use distinguishable, bounded voices.");
		// A second capture of the same enemy-turn events, with a 0.02 second tick, must start no
		// new voices.
		versions = _sfxVoiceVersions.ToArray(); CaptureCombatEvents(); TickArchetypeFeedback(.02f); SmokeCheck(AudioSmokeVersionDelta(versions) == 0, "Repeated enemy-turn capture does not layer duplicate payout sounds.");
		// Ordinary table sound must steal the replaceable archetype voice rather than mute the oldest one.
		var activeArchetypeVoice = _archetypeVoices.Last(); _nextSfxPlayer = activeArchetypeVoice.Player; PlaySfx(_attackCue);
		var replacedVersion = _sfxVoiceVersions[activeArchetypeVoice.Player]; ClearArchetypeFeedback();
		SmokeCheck(_sfxVoiceVersions[activeArchetypeVoice.Player] == replacedVersion && _sfxPlayers[activeArchetypeVoice.Player].Playing, "Cleanup cannot cut off an unrelated replacement voice.");
		// Leaving combat also clears delayed feedback so it cannot leak into another battle/root.
		_mode = UiMode.Menu; _resumeMode = null; TickArchetypeFeedback(.10f); SmokeCheck(_archetypeFeedback.Count == 0 && _archetypeVoices.Count == 0, "Leaving combat clears its feedback lifecycle.");
		// The Godot timer arguments are 0.35 seconds, processing while paused, idle rather than
		// physics frames, and honouring time scale. This gives the checkpoint audio check time to
		// play before the success marker.
		SmokeArchetypeCheckpointAudio(); await ToSignal(GetTree().CreateTimer(.35, true, false, false), SceneTreeTimer.SignalName.Timeout);
		GD.Print("PIPSQUAD_ARCHETYPE_AUDIO_OK: real stance/relay/follow-up/counter/poison events, preview and capture deduplication, pause/details/background, undo/reexecution, checkpoint load, retry/cancel, payout mixing and voice-safe cleanup; human listening pending");
	}
}
