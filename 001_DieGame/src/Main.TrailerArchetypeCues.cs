/*
 * Builds a scripted five-hero archetype run for trailer capture, checks that archetype combat cues
 * start real audio voices, and runs the live feedback layer behind those cues.
 * CaptureArchetypeFeedback turns combat events into entries in _archetypeFeedback.
 * TickArchetypeFeedback ages those entries, plays each entry's sound once its age reaches Impact,
 * records the (player, version) pair in _archetypeVoices, and drops entries past Duration.
 * UpdateArchetypeAudioPause and ClearArchetypeFeedback keep _archetypeVoices in step with
 * _sfxVoiceVersions, so only voices whose version still matches are paused or stopped.
 * DrawArchetypeFeedback renders the surviving entries each redraw.
 */
using Die.Core.Combat;
using Die.Core.Data;
using Die.Core.Dice;
using Die.Core.Run;
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Die.Game;

public partial class Main
{
    void TrailerCreateArchetypeRun()
    {
        // The run is written as a text-mod document and sent through TextMod.Parse, so it is
        // loaded the same way as authored content. Hero 0 gets shield faces of 4, hero 1 gets
        // poison attacks, and the other heroes get plain attacks of 3. The counter item goes to
        // slot 0 and the relay item to slot 4.
        var document = new TextModDocument
        {
            Version = 2,
            Name = "Archetype playback capture",
            Seed = 762047,
            UseBuiltIns = false,
            Heroes = Enumerable.Range(0, 5).Select(index => new HeroDefinition
            {
                Id = $"capture_archetype_{index}",
                Name = $"Capture {index}",
                MaxHealth = 30,
                Faces = CaptureFaces($"capture_side_{index}_", index == 0 ? FaceKind.Shield : FaceKind.Attack, index == 0 ? 4 : 3,
                    index == 1 ? new[] { "poison" } : Array.Empty<string>(), TargetShape.Single)
            }).ToArray(),
            Monsters = new[]
            {
                new MonsterDefinition
                {
                    // A single target with 100 health and weak all-target attacks of 2.
                    Id = "capture_archetype_target",
                    Name = "Capture target",
                    MaxHealth = 100,
                    Faces = CaptureFaces("capture_intent_", FaceKind.Attack, 2, null, TargetShape.All)
                }
            },
            Items = new[]
            {
                new ItemDefinition
                {
                    Id = "capture_archetype_counter",
                    Name = "Capture guard",
                    Tier = 2,
                    BattleRules = new[] { new CombatRuleDefinition { Id = "counter", Kind = CombatRuleKind.Counterattack } }
                },
                new ItemDefinition
                {
                    Id = "capture_archetype_relay",
                    Name = "Capture relay",
                    Tier = 2,
                    BattleRules = new[] { new CombatRuleDefinition { Id = "relay", Kind = CombatRuleKind.Relay } }
                }
            },
            Scenario = new TextModScenario
            {
                Party = Enumerable.Range(0, 5).Select(index => $"capture_archetype_{index}").ToArray(),
                StartingItems = new[]
                {
                    new TextModStartingItem { ItemId = "capture_archetype_counter", HeroSlot = 0 },
                    new TextModStartingItem { ItemId = "capture_archetype_relay", HeroSlot = 4 }
                },
                Encounters = new[] { new TextModEncounter { Monsters = new[] { "capture_archetype_target" } } }
            }
        };
        // Names are camelCase and enums are written as camelCase strings, with integer enum values
        // also allowed on read, so the output is in the shape TextMod.Parse reads.
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            IgnoreReadOnlyProperties = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) }
        };
        // The parsed run replaces the current run and catalog, and any setup, draft or resume
        // state is cleared so no earlier screen can take over.
        _run = TextMod.Parse(JsonSerializer.Serialize(document, options)).CreateRun();
        _catalog = _run.Catalog;
        _setup = null;
        _partyDraft = null;
        _resumeMode = null;
        _heroes.Clear();
        _heroes.AddRange(_run.Heroes);
        ResetTacticalUi(false);
        // Equipment is opened and the game saved before FinishPreparation is called, and only then
        // does the encounter start and rolling finish.
        OpenEquipment();
        SaveGame(false);
        _run.FinishPreparation();
        StartEncounter();
        SmokeFinishRolling();
    }

    /// <summary>
    /// Waits up to TrailerFps frames for each requested kind's newest unplayed entry to play, and
    /// returns a voice taken from the observed ones. Enumerable.Last throws if no unplayed entry of
    /// a kind exists yet.
    /// </summary>
    async Task<(int player, ulong version)> TrailerArchetypeCue(params string[] kinds)
    {
        var pending = kinds.Select(kind => _archetypeFeedback.Last(feedback => feedback.Kind == kind && !feedback.SoundPlayed)).ToArray();
        var observed = new Dictionary<string, (int Player, ulong Version)>(StringComparer.Ordinal);
        for (var frame = 0; frame < TrailerFps && observed.Count < kinds.Length; frame++)
        {
            await TrailerFrames(1);
            foreach (var feedback in pending.Where(feedback => feedback.SoundPlayed && !observed.ContainsKey(feedback.Kind)))
            {
                // A matching voice must still hold the current version for its player, and that
                // player must hold the exact stream loaded for this kind. If none matches,
                // LastOrDefault yields (0, 0), which the Version != 0 check rejects.
                var voice = _archetypeVoices.LastOrDefault(voice =>
                    _sfxVoiceVersions[voice.Player] == voice.Version &&
                    ReferenceEquals(_sfxPlayers[voice.Player].Stream, _archetypeCues[feedback.Kind]));
                SmokeCheck(voice.Version != 0 && (_sfxPlayers[voice.Player].Playing || _sfxPlayers[voice.Player].StreamPaused), "Every impact starts a real audio voice for its authored resource.");
                observed.Add(feedback.Kind, voice);
            }
        }
        SmokeCheck(pending.All(feedback => feedback.SoundPlayed), "Normal rendered frames play each requested committed cue at its impact.");
        SmokeCheck(observed.Count == kinds.Length, "The probe observed every requested authored voice when its impact began.");
        return observed.Values.Last();
    }

    /// <summary>
    /// Hero 0 uses a face on itself to raise a counter stance, and that cue is awaited first. Hero
    /// 1's attack on the enemy then queues relay-ready and poison-applied cues, which must still be
    /// unplayed when checked.
    /// </summary>
    async Task<(CombatEngine battle, (int player, ulong version) voice, ArchetypeFeedback[] queued)> TrailerArchetypeQueueLifecycle()
    {
        _battle.UseFace(_heroes[0].Id, _heroes[0].Id);
        CaptureCombatEvents();
        var stanceVoice = await TrailerArchetypeCue("stance");
        _battle.UseFace(_heroes[1].Id, _enemies[0].Id);
        CaptureCombatEvents();
        var delayedCue = _archetypeFeedback.Where(feedback => !feedback.SoundPlayed).ToArray();
        SmokeCheck(_sfxPlayers[stanceVoice.player].Playing && delayedCue.Any(feedback => feedback.Kind == "relay-ready") && delayedCue.Any(feedback => feedback.Kind == "poison-applied"),
            "Lifecycle transitions start with one live stance and actual delayed relay and poison cues.");
        return (_battle, stanceVoice, delayedCue);
    }

    /// <summary>
    /// Passes only if both lists are empty, the given voice is neither playing nor paused, and none
    /// of the entries queued earlier was ever marked as played.
    /// </summary>
    void TrailerArchetypeCleared(string label, (int Player, ulong Version) voice, ArchetypeFeedback[] pending)
    {
        TrailerArchetypeCheck(label,
            _archetypeFeedback.Count == 0 && _archetypeVoices.Count == 0 &&
            !_sfxPlayers[voice.Player].Playing && !_sfxPlayers[voice.Player].StreamPaused &&
            pending.All(feedback => !feedback.SoundPlayed),
            "The real lifecycle transition stops the valid voice and discards delayed cues without playing them.");
    }

    void TrailerArchetypeCheck(string label, bool condition, string explanation)
    {
        SmokeCheck(condition, explanation);
        TrailerArchetypeMark(label, explanation);
    }

    /// <summary>
    /// Records a checkpoint holding every pending entry, every tracked voice with its live play and
    /// pause state, and the full version table.
    /// </summary>
    void TrailerArchetypeMark(string label, string explanation = "") => TrailerMark("archetype_checkpoint", label, new Dictionary<string, object>
    {
        ["explanation"] = explanation,
        ["pending"] = _archetypeFeedback.Select(feedback => new { feedback.Kind, feedback.SourceId, feedback.TargetId, feedback.Age, feedback.SoundPlayed }).ToArray(),
        ["voices"] = _archetypeVoices.Select(voice => new { voice.Player, voice.Version, Playing = _sfxPlayers[voice.Player].Playing, Paused = _sfxPlayers[voice.Player].StreamPaused, Resource = _sfxPlayers[voice.Player].Stream?.ResourcePath }).ToArray(),
        ["voice_versions"] = _sfxVoiceVersions.ToArray()
    });

    /// <summary>
    /// A missing wav leaves its kind out of _archetypeCues. That kind still shows its visuals and
    /// is marked played at impact, but no sound plays.
    /// </summary>
    void LoadArchetypeAudio()
    {
        foreach (var kind in new[] { "stance", "counter", "relay-ready", "follow-up", "poison-tick", "poison-applied" })
        {
            var stream = GD.Load<AudioStream>($"res://audio/generated/archetype-{kind}.wav");
            if (stream != null) _archetypeCues[kind] = stream;
        }
    }

    void CaptureArchetypeFeedback(IReadOnlyList<GameEvent> events, IReadOnlyDictionary<DamageResolvedEvent, DamageDealtEvent> damagePairs)
    {
        foreach (var gameEvent in events)
        {
            switch (gameEvent)
            {
                // A new round resets the relay edge flag, so relay-ready can fire again that
                // round.
                case RoundStartedEvent:
                    _feedbackRelayWasReady = false;
                    break;
                case CounterattackStanceEvent stance:
                    Feedback("stance", stance.HeroId, stance.HeroId, "Counter stance");
                    break;
                case CounterattackTriggeredEvent counter:
                    Feedback("counter", counter.HeroId, counter.EnemyId, CounterName);
                    break;
                // relay-ready fires only when the relay goes from not ready to ready and a
                // provider is known. Later ready updates in the same state are absorbed by the
                // flag, and a not-ready update re-arms it.
                case RelayProgressEvent relay when relay.State is { Ready: true }:
                    if (!_feedbackRelayWasReady && relay.State.ProviderId is { } provider)
                        Feedback("relay-ready", provider, provider, "Relay ready");
                    _feedbackRelayWasReady = true;
                    break;
                case RelayProgressEvent:
                    _feedbackRelayWasReady = false;
                    break;
                case FollowUpUsedEvent followUp:
                    Feedback("follow-up", followUp.HeroId, followUp.TargetId, FollowUpName);
                    break;
                case StatusAppliedEvent { Status: "poison", Stacks: > 0 } status:
                    Feedback("poison-applied", status.TargetId, status.TargetId, "Poison");
                    break;
                // Poison ticks that remove no health and cause no execution loss give no feedback.
                // Otherwise the delay comes from BossVitalDelay on the paired damage-dealt event,
                // or 0 when the event has no pair.
                case DamageResolvedEvent
                {
                    Resolution: { Context.Source: DamageSource.Poison } resolution
                } poisonEvent when resolution.HealthDamage + resolution.ExecutionHealthLost > 0:
                    var poisonVital = damagePairs.TryGetValue(poisonEvent, out var vitalDamage) ? BossVitalDelay(vitalDamage) : null;
                    Feedback("poison-tick", resolution.TargetId, resolution.TargetId, "Poison at turn end", resolution, poisonVital ?? 0f);
                    break;
            }
        }
    }

    /// <summary>
    /// Called with the frame delta. Outside battle, unless battle is the resume target, all
    /// feedback is cleared. While the dice canvas is inactive or the platform is suspended, ages
    /// freeze and no new sound starts.
    /// </summary>
    void TickArchetypeFeedback(float delta)
    {
        UpdateArchetypeAudioPause();
        if (_mode is not UiMode.Battle && _resumeMode != UiMode.Battle)
        {
            ClearArchetypeFeedback();
            return;
        }
        if (!DiceCanvasActive || _platformSuspended) return;
        foreach (var feedback in _archetypeFeedback)
        {
            feedback.Age += delta;
            // SoundPlayed is set before the lookup, so each entry tries its sound at most once,
            // even when no cue or player exists.
            if (!feedback.SoundPlayed && feedback.Age >= feedback.Impact)
            {
                feedback.SoundPlayed = true;
                if (_archetypeCues.TryGetValue(feedback.Kind, out var stream) && _sfxPlayers.Count > 0)
                {
                    // The player index is read before PlaySfx and the version after it. The stored
                    // pair is only acted on later while _sfxVoiceVersions still holds that
                    // version.
                    var player = _nextSfxPlayer % _sfxPlayers.Count;
                    PlaySfx(stream);
                    _archetypeVoices.Add((player, _sfxVoiceVersions[player]));
                }
            }
        }
        // Entries are removed only after the sound pass, so an entry whose Impact equals its
        // Duration still plays once.
        _archetypeFeedback.RemoveAll(feedback => feedback.Age >= feedback.Duration);
        _combatFxLayer?.QueueRedraw();
    }

    void UpdateArchetypeAudioPause()
    {
        // The loop runs backward so RemoveAt does not skip the next voice.
        for (var index = _archetypeVoices.Count - 1; index >= 0; index--)
        {
            var (player, version) = _archetypeVoices[index];
            // Drops voices whose player index is out of range, whose player object is freed, or
            // whose slot now holds a newer version. Outside trailer capture it also drops voices
            // that have finished. During capture, finished voices are kept so checks can still
            // inspect them.
            if (player < 0 || player >= _sfxPlayers.Count || !GodotObject.IsInstanceValid(_sfxPlayers[player]) ||
                _sfxVoiceVersions[player] != version || (!_trailerCapture && !_sfxPlayers[player].Playing && !_sfxPlayers[player].StreamPaused))
            {
                _archetypeVoices.RemoveAt(index);
                continue;
            }
            SetSfxVoicePaused(player, !DiceCanvasActive || _platformSuspended);
        }
    }

    void ClearArchetypeFeedback()
    {
        _archetypeFeedback.Clear();
        _feedbackRelayWasReady = false;
        // Only voices whose version still matches are stopped, so a player slot reused by another
        // sound is left alone.
        foreach (var (player, version) in _archetypeVoices)
            if (player < _sfxPlayers.Count && _sfxVoiceVersions[player] == version) StopSfxVoice(player, version);
        _archetypeVoices.Clear();
    }

    void DrawArchetypeFeedback(CanvasItem canvas)
    {
        foreach (var feedback in _archetypeFeedback)
        {
            // Entries with negative age are not drawn yet.
            if (feedback.Age < 0) continue;
            var source = CombatantCenter(feedback.SourceId);
            var target = CombatantCenter(feedback.TargetId);
            var progress = Mathf.Clamp(feedback.Age / feedback.Duration, 0, 1);
            // The entry fades in over the first ninth of its life, then fades out linearly. For
            // example, progress 0.05 gives 0.45 × 0.95 ≈ 0.43, and progress 0.5 gives 1 × 0.5 =
            // 0.5.
            var alpha = Mathf.Min(1, progress * 9) * (1 - progress);
            var color = new Color(feedback.Kind == "counter" || feedback.Kind == "stance"
                ? "87caf0"
                : feedback.Kind == "poison-tick" || feedback.Kind == "poison-applied"
                    ? "a3d666"
                    : "ffd17b", alpha);
            // Counter and follow-up entries draw a line from the source that reaches the target at
            // Impact, with an arc that grows at its tip. Poison entries draw three shrinking,
            // rising dots. All other kinds draw an arc around the target.
            if (feedback.Kind is "counter" or "follow-up")
            {
                var travel = Mathf.Clamp(feedback.Age / feedback.Impact, 0, 1);
                var lancet = source.Lerp(target, travel);
                canvas.DrawLine(source, lancet, color, feedback.Kind == "counter" ? 2f : 3f);
                canvas.DrawArc(lancet, 5 + 10 * progress, -0.8f, 2.5f, 12, color, 1.5f);
            }
            else if (feedback.Kind is "poison-tick" or "poison-applied")
            {
                for (var i = 0; i < 3; i++)
                    canvas.DrawCircle(target + new Vector2((i - 1) * 7, -12 * progress - i * 3), 2.5f * (1 - progress), color);
            }
            else
            {
                canvas.DrawArc(target, 9 + progress * 9, -Mathf.Pi * 0.8f, Mathf.Pi * 0.8f, 18, color, 1.5f);
            }
            var font = _font ?? ThemeDB.FallbackFont;
            var label = ArchetypeFeedbackLabel(feedback);
            // The measured width is capped at 130 to match the draw width, so long labels stay
            // centred over the target.
            var width = font.GetStringSize(label, HorizontalAlignment.Left, -1, 8).X;
            canvas.DrawString(font, target + new Vector2(-Mathf.Min(width, 130) / 2, -18 - progress * 7), label,
                HorizontalAlignment.Left, 130, 8, color);
        }
    }

    /// <summary>
    /// When damage is attached, the label adds health damage plus execution loss. For example, 4
    /// and 2 give " -6".
    /// </summary>
    string ArchetypeFeedbackLabel(ArchetypeFeedback feedback) =>
        UiText(feedback.Label) + (feedback.Damage is { } damage ? $" -{damage.HealthDamage + damage.ExecutionHealthLost}" : "");
}
