/*
 * Runs two scripted checks that drive the real run, battle, checkpoint and history-retry callbacks
 * and then confirm how archetype audio cues behave. The smoke routine builds a small authored mod
 * run, saves a checkpoint, loads it and retries it from history. It checks that feedback from the
 * discarded battle is never replayed and that new actions still play their own cues. The trailer
 * scene walks the same kind of run through several stages in order: pause, resume, undo, a stalled
 * frame, load, retry and cancel, the payout cues, and finally reuse of an ordinary voice. Each
 * stage is marked and checked while frames advance. Both routines share the `_battle`, `_heroes`,
 * `_sfxPlayers` and `_sfxVoiceVersions` state, and comparisons against saved voice-version arrays
 * prove whether any voice was restarted.
 */
using System.Collections.Generic;
using System.Linq;
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;

namespace Die.Game;

public partial class Main : Node2D
{
    /// <summary>
    /// Replaces the current run with an authored one, then exercises the checkpoint loader and the
    /// history retry route. The `finally` block puts the checkpoint files back as they were and
    /// returns the UI to the menu, even when a check fails part way.
    /// </summary>
    private void SmokeArchetypeCheckpointAudio()
    {
        // The document is turned into JSON text and passed through `TextMod.Parse`. These options
        // use camelCase for property names and enum strings, and they skip read-only properties in
        // that text.
        var options = new System.Text.Json.JsonSerializerOptions
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
            IgnoreReadOnlyProperties = true,
            Converters =
            {
                new System.Text.Json.Serialization.JsonStringEnumConverter(
                    System.Text.Json.JsonNamingPolicy.CamelCase)
            }
        };
        // Five heroes are built by index. Hero 0 gets Run faces with value 4. Heroes 1 to 4 get
        // Attack faces with value 3, and only hero 1's faces also carry "poison". The fixed seed
        // keeps the rolls the same from run to run.
        var document = new TextModDocument
        {
            Version = 2,
            Name = "Archetype audio lifecycle",
            Seed = 762047,
            UseBuiltIns = false,
            Heroes = Enumerable.Range(0, 5)
                .Select(index => new HeroDefinition
                {
                    Id = "audio_lifecycle_" + index,
                    Name = "Audio lifecycle " + index,
                    MaxHealth = 30,
                    Faces = TestFaces("lifecycle_side_" + index + "_",
                        index == 0 ? FaceKind.Run : FaceKind.Attack,
                        index == 0 ? 4 : 3,
                        index == 1 ? new[] { "poison" } : [])
                })
                .ToArray(),
            Monsters =
            [
                new()
                {
                    Id = "audio_lifecycle_target",
                    Name = "Lifecycle target",
                    MaxHealth = 100,
                    Faces = TestFaces("lifecycle_intent_", FaceKind.Attack, 2)
                }
            ],
            Items =
            [
                new()
                {
                    // The scenario puts the counterattack item on hero slot 0 and the relay item
                    // on slot 4. Later checks look for these two rule kinds on `_heroes[0]` and
                    // `_heroes[4]`.
                    Id = "audio_lifecycle_counter",
                    Name = "Lifecycle guard",
                    Tier = 2,
                    BattleRules = [new() { Id = "counter", Kind = CombatRuleKind.Counterattack }]
                },
                new()
                {
                    Id = "audio_lifecycle_relay",
                    Name = "Lifecycle relay",
                    Tier = 2,
                    BattleRules = [new() { Id = "relay", Kind = CombatRuleKind.SynergyRelay }]
                }
            ],
            Scenario = new TextModScenario
            {
                Party = Enumerable.Range(0, 5)
                    .Select(index => "audio_lifecycle_" + index)
                    .ToArray(),
                StartingItems =
                [
                    new() { ItemId = "audio_lifecycle_counter", HeroSlot = 0 },
                    new() { ItemId = "audio_lifecycle_relay", HeroSlot = 4 }
                ],
                Encounters =
                [
                    new()
                    {
                        // A single encounter with one target, so `_enemies[0]` is the only attack
                        // target used below.
                        Monsters = ["audio_lifecycle_target"]
                    }
                ]
            }
        };
        // Both the checkpoint and its ".bak" sibling are resolved to absolute paths, because this
        // method overwrites them through `SaveGame`.
        string actualPath = CheckpointPath;
        string[] paths =
        [
            ProjectSettings.GlobalizePath(actualPath),
            ProjectSettings.GlobalizePath(actualPath) + ".bak"
        ];
        // Records each file's bytes before the test. A null value marks a file that did not exist,
        // and the `finally` block deletes that file instead of rewriting it.
        Dictionary<string, byte[]?> originals = paths.ToDictionary(
            path => path,
            path => System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null);
        try
        {
            // The run comes from the parsed JSON. Setup, draft, resume mode and the hero list are
            // then reset, so nothing from an earlier run leaks into the UI state.
            _run = TextMod.Parse(System.Text.Json.JsonSerializer.Serialize(document, options)).CreateRun();
            _catalog = _run.Catalog;
            _setup = null;
            _partyDraft = null;
            _resumeMode = null;
            _heroes.Clear();
            _heroes.AddRange(_run.Heroes);
            ResetTacticalUi(false);
            OpenEquipment();
            // Saves while equipment preparation is still open, before the encounter starts. The
            // later load is checked to come back as a fresh round-one battle, not the one rolled
            // after this point.
            SaveGame(announce: false);
            _run.FinishPreparation();
            StartEncounter();
            SmokeFinishRolling();
            // This snapshot holds the battle object, its pending feedback and its active voice
            // from before the load. The clear-check needs these values to confirm that the loader
            // dropped them.
            var beforeLoad = ArchetypeAudioSmokeSnapshot();
            LoadGame();
            SmokeRequireArchetypeAudioCleared(beforeLoad, "The real checkpoint loader");
            // Reference inequality shows that the loader built a new battle. A zero counterattack
            // budget and a relay that is not ready show that no progress carried over. The rule
            // checks show that the equipped items survived the load.
            SmokeCheck(_mode == UiMode.Battle && !ReferenceEquals(_battle, beforeLoad.battle)
                && _battle!.State.RoundNumber == 1 && !_battle.Relay.Ready
                && _battle.GetCounterattackState(_heroes[0].Id).BudgetRemaining == 0
                && _heroes[0].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.Counterattack)
                && _heroes[4].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.SynergyRelay),
                "Reload recreates the opening battle with frozen equipment, zero stance budget and no prior relay progress.");

            // A copy of the voice versions taken before recapture. A delta of zero after the 0.13
            // tick means no player was restarted by the reloaded state.
            var versionsBeforeSnapshot = _sfxVoiceVersions.ToArray();
            CaptureCombatEvents();
            TickArchetypeFeedback(0.13f);
            SmokeCheck(AudioSmokeVersionDelta(versionsBeforeSnapshot) == 0,
                "Recapturing the loaded opening cannot replay cues from the previous battle.");

            // Destructive method boundary: cancelling the retry keeps the
            // battle and its pending feedback; confirming it discards both.
            SmokeFinishRolling();
            // Captures the rolled battle so the cancel and confirm steps can be compared against
            // the same objects.
            var oldRoute = ArchetypeAudioSmokeSnapshot();
            // A fresh history with one recorded entry for the current run. `Single` throws if
            // recording produced anything but exactly one entry.
            var history = new RunHistory();
            history.Record(_run, false);
            RunHistoryEntry entry = history.Entries.Single();
            string originalHistoryId = _run.HistoryRunId;
            // Puts the UI in the same state as opening history from the middle of a battle, so the
            // retry request sees an active run to replace.
            _mode = UiMode.History;
            _resumeMode = UiMode.Battle;
            _historySelectedId = null;
            RequestHistoryRetry(entry);
            SmokeCheck(_historyRetryConfirmOpen, "The real retry route requires replacement confirmation for this active run.");
            // Closing the dialog is the cancel path. The run id, the battle object, the queued
            // feedback and the playing voice must all be unchanged afterwards.
            CloseAdventureDialog();
            SmokeCheck(_run.HistoryRunId == originalHistoryId
                && ReferenceEquals(_battle, oldRoute.battle)
                && oldRoute.pending.All(_archetypeFeedback.Contains)
                && _sfxPlayers[oldRoute.active.player].Playing,
                "Canceling retry preserves the same battle, pending feedback and voice.");

            // Requesting the retry again and then calling `StartHistoryRetry` is the confirm path,
            // which must discard the old battle's audio state.
            RequestHistoryRetry(entry);
            StartHistoryRetry();
            SmokeRequireArchetypeAudioCleared(oldRoute, "The real history retry callback");
            SmokeCheck(_run.HistoryRunId != originalHistoryId
                && _mode == UiMode.Equipment && _run.AwaitingPreparation,
                "Retry creates a distinct authored attempt at its initial equipment preparation.");
            // Retry lands in equipment preparation, so preparation has to be finished and the
            // encounter started before there is a battle to test.
            _run.FinishPreparation();
            StartEncounter();
            SmokeFinishRolling();
            var retryVersions = _sfxVoiceVersions.ToArray();
            CaptureCombatEvents();
            TickArchetypeFeedback(0.13f);
            SmokeCheck(AudioSmokeVersionDelta(retryVersions) == 0 && !_battle!.Relay.Ready,
                "Opening the retried battle cannot replay the discarded ready or poison cues.");

            // Exercise the real battle callbacks after retry: committed stance
            // feedback, then the equipment provider builds relay progress and
            // its ready cue belongs to the new deterministic route.
            _battle!.UseFace(_heroes[0].Id, _heroes[0].Id);
            // Hero 0 used its face on itself. Capturing and ticking 0.04 should then start the
            // stance cue, measured against the versions saved after the retried battle opened.
            CaptureCombatEvents();
            TickArchetypeFeedback(0.04f);
            SmokeCheck(AudioSmokeCuePlaying(_archetypeCues["stance"], retryVersions),
                "A new committed shield action after retry still plays its own cue.");
            // A fresh baseline is taken here, so the relay-ready check cannot be satisfied by the
            // stance voice started just before.
            var versionsBeforeRelay = _sfxVoiceVersions.ToArray();
            // The second hero's poison attack is the action after which the check expects the
            // relay held by hero 4 to report ready.
            _battle.UseFace(_heroes[1].Id, _enemies[0].Id);
            CaptureCombatEvents();
            TickArchetypeFeedback(0.04f);
            SmokeCheck(_heroes[4].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.SynergyRelay)
                && _battle.Relay.Ready
                && AudioSmokeCuePlaying(_archetypeCues["relay-ready"], versionsBeforeRelay),
                "The retried equipment provider builds fresh relay progress and plays its new ready cue.");
        }
        finally
        {
            // Stops every combat effect voice, including retained ones, and returns to the menu
            // before the files are restored.
            ResetCombatFxPlayback(clearRetainedVoices: true);
            _mode = UiMode.Menu;
            _resumeMode = null;
            foreach (KeyValuePair<string, byte[]?> pair in originals)
            {
                // `File.Delete` does not throw when the file is already absent. This covers a
                // checkpoint that the test created where none existed before.
                if (pair.Value == null)
                    System.IO.File.Delete(pair.Key);
                else
                    System.IO.File.WriteAllBytes(pair.Key, pair.Value);
            }
            // The menu's idea of the checkpoint is refreshed after the files on disk have changed.
            InvalidateMenuCheckpoint();
        }
    }

    /// <summary>
    /// Trailer capture is a single ordered script, and later segments depend on state left by
    /// earlier ones. Each stage is marked, and then checked after real frames have advanced.
    /// </summary>
    private async System.Threading.Tasks.Task TrailerArchetypesScene()
    {
        // Requires capture mode to be running against the dedicated trailer checkpoint path, so
        // the loads below never touch a player's save.
        SmokeCheck(_trailerCapture && CheckpointPath == "user://trailer_checkpoint.json",
            "Archetype capture uses its own checkpoint without enabling smoke mode.");
        _trailerRecording = true;
        EnsureAudioReady();
        // Six cues with six distinct resource paths. This rules out two keys sharing one stream.
        SmokeCheck(_archetypeCues.Count == 6 && _archetypeCues.Values
                .Select(cue => cue.ResourcePath)
                .Distinct()
                .Count() == 6,
            "The capture loads all six distinct authored archetype cues.");

        // Every interactive event comes from real run data and real battle and
        // pause/load/retry callbacks.
        TrailerCreateArchetypeRun();
        // Waits three frames so the newly created run has rendered before the opening check.
        await TrailerFrames(3);
        TrailerArchetypeCheck("opening", _mode == UiMode.Battle && _battle!.State.RoundNumber == 1
            && _heroes[0].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.Counterattack)
            && _heroes[4].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.SynergyRelay),
            "Frozen starting equipment supplies both finite rules in the actual run.");

        // First proof: a real committed defensive action creates its delayed
        // event, the real menu freezes it while frames advance, and the real
        // Resume path lets the same event complete. No synthetic tick is used.
        _battle!.UseFace(_heroes[0].Id, _heroes[0].Id);
        CaptureCombatEvents();
        // `Single` requires exactly one stance feedback entry from this capture. That entry is
        // held so its age can be inspected while paused.
        var delayedStance = _archetypeFeedback.Single(feedback => feedback.Kind == "stance");
        var delayedVersions = _sfxVoiceVersions.ToArray();
        // Going to the menu must freeze the delayed entry. After six frames its age is still 0, it
        // has not played, and no voice version has moved.
        ReturnToMenu();
        TrailerArchetypeMark("delayed_pause_begin");
        await TrailerFrames(6);
        TrailerArchetypeCheck("delayed_pause_end", delayedStance.Age == 0 && !delayedStance.SoundPlayed
            && _sfxVoiceVersions.SequenceEqual(delayedVersions),
            "The real pause menu freezes a delayed stance impact without starting any voice.");
        ResumeOrCreateRun();
        TrailerArchetypeMark("delayed_resume");
        // Awaits the stance cue and keeps the player index and voice version it started with.
        // These are the identity checked through the pause and resume steps.
        var activeStance = await TrailerArchetypeCue("stance");

        // Second proof: an already-started voice pauses with the menu, keeps
        // the same stream/version while paused, and resumes without being replayed.
        ReturnToMenu();
        // Applies the audio pause state straight away, so the check on the next line sees the
        // stream paused without waiting for a frame.
        UpdateArchetypeAudioPause();
        TrailerArchetypeMark("active_pause_begin");
        TrailerArchetypeCheck("active_pause_started", _sfxPlayers[activeStance.player].StreamPaused,
            "The already-started stance voice pauses with the actual battle menu.");
        await TrailerFrames(6);
        TrailerArchetypeCheck("active_pause_end",
            _sfxVoiceVersions[activeStance.player] == activeStance.version
                && _sfxPlayers[activeStance.player].StreamPaused,
            "Paused frames retain the same stream and voice version.");
        // After resume the same version must still own the player and the stream must be unpaused.
        // A replay would have bumped the version.
        ResumeOrCreateRun();
        UpdateArchetypeAudioPause();
        TrailerArchetypeCheck("active_resume", !_sfxPlayers[activeStance.player].StreamPaused
            && _sfxVoiceVersions[activeStance.player] == activeStance.version,
            "Resuming continues the same voice rather than playing the cue again.");
        // A few normal frames keep the same voice, then undo stops it and
        // clears the delayed feedback.
        await TrailerFrames(2);
        // The voice must still be registered, unpaused, on the stance stream and at the same
        // version after two normal frames.
        TrailerArchetypeCheck("active_resumed_frames",
            _sfxVoiceVersions[activeStance.player] == activeStance.version
                && ReferenceEquals(_sfxPlayers[activeStance.player].Stream, _archetypeCues["stance"])
                && _archetypeVoices.Contains(activeStance) && !_sfxPlayers[activeStance.player].StreamPaused,
            "Normal frames retain the original capture voice before undo, leaving a real resumed segment even if wall-clock audio finishes.");
        // Undo must empty both the feedback queue and the voice registry, and leave the player
        // neither playing nor paused.
        SmokeUndoLastAction();
        TrailerArchetypeCheck("undo", _archetypeFeedback.Count == 0
            && _archetypeVoices.Count == 0
            && !_sfxPlayers[activeStance.player].Playing
            && !_sfxPlayers[activeStance.player].StreamPaused,
            "The actual undo callback stops its voice and clears delayed presentation.");

        // Slow frame proof appears before the later destructive load/retry
        // segments. A blocking delay creates a real wall-clock gap between two
        // frames; the finished voice stays registered until the fixed-frame
        // cleanup observes it.
        _battle.UseFace(_heroes[0].Id, _heroes[0].Id);
        // Captures the new self-targeted stance action, which the stalled-frame test then plays.
        CaptureCombatEvents();
        var stalledVoice = await TrailerArchetypeCue("stance");
        // Blocks the main thread for 350 ms. This creates a real wall-clock gap, so the voice can
        // finish while the registry still lists it.
        Godot.OS.DelayMsec(350);
        await TrailerFrames(1);
        // After the stalled frame the voice has stopped, but it must remain registered until
        // cleanup runs.
        UpdateArchetypeAudioPause();
        TrailerArchetypeCheck("slow_frame_ownership", !_sfxPlayers[stalledVoice.player].Playing
            && _archetypeVoices.Contains(stalledVoice),
            "A genuinely stalled render retains the finished wall-clock voice for fixed-frame cleanup.");
        SmokeUndoLastAction();
        TrailerArchetypeCheck("slow_frame_undo", _archetypeVoices.Count == 0
            && !_sfxPlayers[stalledVoice.player].Playing
            && !_sfxPlayers[stalledVoice.player].StreamPaused,
            "Undo explicitly stops the stalled capture voice instead of leaving its offline tail alive.");

        // Queues feedback and starts a voice in the current battle, returning the battle, the
        // voice and the queued items that the load must discard.
        var lifecycle = await TrailerArchetypeQueueLifecycle();
        TrailerArchetypeMark("load_begin");
        LoadGame();
        // Confirms that the voice and queued items from the lifecycle stage were all cleared by
        // the real loader.
        TrailerArchetypeCleared("load_cleared", lifecycle.voice, lifecycle.queued);
        TrailerArchetypeCheck("load_restored", _mode == UiMode.Battle
            && !ReferenceEquals(_battle, lifecycle.battle)
            && _battle!.State.RoundNumber == 1 && !_battle.Relay.Ready
            && _battle.GetCounterattackState(_heroes[0].Id).BudgetRemaining == 0
            && _heroes[0].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.Counterattack)
            && _heroes[4].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.SynergyRelay),
            "The real loader recreates opening progress and retains both equipped providers.");
        // Baseline for the no-replay check. Recapturing the reloaded state across four frames must
        // leave every voice version unchanged.
        var afterLoadVersions = _sfxVoiceVersions.ToArray();
        // Recapturing the same state while rolling must not create an audible
        // effect either. This is the snapshot-sensitive half of the no-replay rule.
        CaptureCombatEvents();
        await TrailerFrames(4);
        TrailerArchetypeCheck("load_no_replay", _sfxVoiceVersions.SequenceEqual(afterLoadVersions)
                && _archetypeVoices.Count == 0 && _archetypeFeedback.Count == 0,
            "Recapturing the loaded opening cannot replay the previous battle's queued cues.");
        // Rolling is finished here so the second lifecycle stage can queue real action feedback.
        SmokeFinishRolling();

        // A second battle with live feedback and a voice, used to show the difference between
        // cancelling and confirming a retry.
        var secondLifecycle = await TrailerArchetypeQueueLifecycle();
        var retryHistory = new RunHistory();
        retryHistory.Record(_run, false);
        RunHistoryEntry retryEntry = retryHistory.Entries.Single();
        string retryOriginalId = _run.HistoryRunId;
        _mode = UiMode.History;
        _resumeMode = UiMode.Battle;
        _historySelectedId = null;
        RequestHistoryRetry(retryEntry);
        TrailerArchetypeCheck("retry_requested", _historyRetryConfirmOpen,
            "The real history retry route requires confirmation when replacing this active run.");
        CloseAdventureDialog();
        // Because the voice may have been paused by the menu mode, either playing or paused counts
        // as preserved.
        TrailerArchetypeCheck("retry_cancelled", _run.HistoryRunId == retryOriginalId
            && ReferenceEquals(_battle, secondLifecycle.battle)
            && secondLifecycle.queued.All(_archetypeFeedback.Contains)
            && (_sfxPlayers[secondLifecycle.voice.player].Playing
                || _sfxPlayers[secondLifecycle.voice.player].StreamPaused),
            "Cancelling retry preserves its original battle, delayed cues and active voice.");

        RequestHistoryRetry(retryEntry);
        TrailerArchetypeMark("retry_begin");
        StartHistoryRetry();
        // Confirming the retry must clear the voice and queued feedback that the cancel step kept.
        TrailerArchetypeCleared("retry_cleared", secondLifecycle.voice, secondLifecycle.queued);
        TrailerArchetypeCheck("retry_preparation", _run.HistoryRunId != retryOriginalId
            && _mode == UiMode.Equipment && _run.AwaitingPreparation,
            "Confirmed retry creates a distinct attempt in its authored initial preparation.");
        _run.FinishPreparation();
        StartEncounter();
        SmokeFinishRolling();
        // Fresh baseline after the retried battle opens. No voice may start during four frames of
        // recapture.
        var postRetryVersions = _sfxVoiceVersions.ToArray();
        CaptureCombatEvents();
        await TrailerFrames(4);
        TrailerArchetypeCheck("retry_no_replay", _sfxVoiceVersions.SequenceEqual(postRetryVersions)
            && _archetypeVoices.Count == 0 && !_battle!.Relay.Ready
            && _heroes[0].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.Counterattack)
            && _heroes[4].CombatRules.Any(rule => rule.Rule.Kind == CombatRuleKind.SynergyRelay),
            "Opening the retried battle retains equipment without replaying discarded feedback.");

        // Hero 0's stance action starts the payout sequence. Fifteen frames let it be seen before
        // the next action.
        _battle!.UseFace(_heroes[0].Id, _heroes[0].Id);
        CaptureCombatEvents();
        await TrailerArchetypeCue("stance");
        TrailerArchetypeMark("stance_paid");
        await TrailerFrames(15);

        _battle.UseFace(_heroes[1].Id, _enemies[0].Id);
        CaptureCombatEvents();
        // Relay readiness and the poison application come from the same
        // committed attack, so both cues are awaited together.
        await TrailerArchetypeCue("relay-ready", "poison-applied");
        // Both the relay readiness and a positive poison count on the target come from the single
        // attack by hero 1.
        TrailerArchetypeCheck("relay_ready", _battle.Relay.Ready
            && _enemies[0].Statuses.TryGetValue("poison", out int poisonBeforeTick) && poisonBeforeTick > 0,
            "Different heroes' committed shield and poison attack create actual relay progress.");
        await TrailerFrames(18);

        // The follow-up by hero 1 on the same target is expected to produce the "follow-up" cue.
        _battle.UseFollowUp(_heroes[1].Id, _enemies[0].Id);
        CaptureCombatEvents();
        await TrailerArchetypeCue("follow-up");
        TrailerArchetypeMark("follow_up_paid");
        await TrailerFrames(15);

        // Ending the turn lets the enemy act and the round close. The last events must include a
        // counterattack, area damage that reached health, and poison damage.
        _battle.EndPlayerTurn();
        SmokeCheck(_battle.LastEvents.OfType<CounterattackTriggeredEvent>().Any()
            && _battle.LastEvents.OfType<DamageResolvedEvent>().Any(damage =>
                damage.Resolution.Context.Source == DamageSource.AreaAttack
                && damage.Resolution.HealthDamage > 0)
            && _battle.LastEvents.OfType<DamageResolvedEvent>().Any(damage =>
                damage.Resolution.Context.Source == DamageSource.Poison),
            "The real area attack and round-end poison produce both payout events.");
        CaptureCombatEvents();
        // Both payout cues are awaited together, since they come from the same end-of-turn
        // capture.
        await TrailerArchetypeCue("counter", "poison-tick");
        TrailerArchetypeMark("counter_poison_paid");

        // Ordinary SFX can safely reuse a player whose stream finished, but the
        // stale archetype registry/delay cleanup below must never stop that new
        // voice. Its captured version remains the proof of ownership.
        (int player, ulong version) replacement = _archetypeVoices[^1];
        // Forces the next ordinary sound onto the player owned by the last archetype voice.
        // `PlaySfx` then reuses that player and bumps its version.
        _nextSfxPlayer = replacement.player;
        PlaySfx(_attackCue);
        ulong currentVersion = _sfxVoiceVersions[replacement.player];
        TrailerArchetypeMark("ordinary_voice_replacement");
        // Clearing stale archetype state must compare versions. If it did not, the new attack
        // stream on the shared player would be cut off.
        ClearArchetypeFeedback();
        TrailerArchetypeCheck("stale_cleanup_preserves_replacement", currentVersion != replacement.version
            && _sfxVoiceVersions[replacement.player] == currentVersion
            && _sfxPlayers[replacement.player].Playing
            && ReferenceEquals(_sfxPlayers[replacement.player].Stream, _attackCue),
            "Clearing stale archetype ownership cannot truncate the ordinary replacement stream.");
        await TrailerFrames(18);
        _mode = UiMode.Menu;
        _resumeMode = null;
        // Leaves the menu mode set and stops all retained voices before the final mark, so capture
        // ends with no sound running.
        ResetCombatFxPlayback(clearRetainedVoices: true);
        TrailerArchetypeMark("capture_complete");
        // This console marker reports that every stage above passed its checks.
        GD.Print("PIPSQUAD_ARCHETYPE_CAPTURE_OK: actual six-cue playback, delayed/active pause, undo, checkpoint load, history retry/cancel and version-safe ordinary voice reuse; human listening pending");
    }
}
