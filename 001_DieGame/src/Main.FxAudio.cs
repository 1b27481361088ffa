using System;
using System.Collections.Generic;
using System.Linq;
using Die.Core.Combat;
using Godot;

namespace Die.Game;

// Sound: a small pool of effect voices whose versions tell a voice's owner whether it still holds
// it, the music player, the cue streams and the archetype feedback queue.
public partial class Main
{
    private AudioStreamPlayer _musicPlayer;
    private int _nextSfxPlayer;
    private AudioStream _menuTheme, _diceCue, _attackCue, _spellCue, _bossCounterCue;
    private bool _feedbackRelayWasReady;
    private int _raidOverlayMotionToken;

    internal float MusicVolume
    {
        get => _musicVolume;
        set { _musicVolume = Math.Clamp(value, 0f, 1f); ApplyAudioVolumes(); }
    }

    /// <summary>Creates the players and loads every cue once; later calls only reapply volumes.</summary>
    internal void EnsureAudioReady()
    {
        if (_sfxPlayers.Count == 0)
        {
            for (int i = 0; i < _sfxVoiceVersions.Length; i++)
            {
                var player = new AudioStreamPlayer { Name = "Sfx" + i };
                AddChild(player);
                _sfxPlayers.Add(player);
            }
            _musicPlayer = new AudioStreamPlayer { Name = "Music" };
            AddChild(_musicPlayer);
            _menuTheme = GD.Load<AudioStream>("res://audio/music/menu-theme.ogg");
            for (int i = 1; i <= 4; i++) _battleThemes.Add(GD.Load<AudioStream>($"res://audio/music/battle-theme-{i}.ogg"));
            _diceCue = GD.Load<AudioStream>("res://audio/sfx/dice.wav");
            _attackCue = GD.Load<AudioStream>("res://audio/sfx/attack.wav");
            _spellCue = GD.Load<AudioStream>("res://audio/sfx/spell.wav");
            _bossCounterCue = GD.Load<AudioStream>("res://audio/sfx/boss-counter.wav");
            // One skill cue per boss mechanic; names that share a value share the cue.
            foreach (var kind in Enum.GetValues<BossMechanicKind>().Distinct())
                _bossSkillCues.TryAdd(kind, GD.Load<AudioStream>($"res://audio/generated/boss-{kind.ToString().ToLowerInvariant()}.wav"));
            LoadArchetypeAudio();
        }
        ApplyAudioVolumes();
    }

    private void ApplyAudioVolumes()
    {
        foreach (var player in _sfxPlayers) player.VolumeDb = 20f * MathF.Log10(Math.Max(.0001f, _masterVolume * _sfxVolume));
        if (_musicPlayer != null) _musicPlayer.VolumeDb = 20f * MathF.Log10(Math.Max(.0001f, _masterVolume * _musicVolume));
    }

    /// <summary>Plays the menu theme, or the next battle theme, unless that theme already plays.</summary>
    internal void PlayMusic(string theme)
    {
        EnsureAudioReady();
        if (theme == _audioTheme && _musicPlayer.Playing) return;
        if (theme == "battle") _battleThemeIndex = (_battleThemeIndex + 1) % Math.Max(1, _battleThemes.Count);
        var stream = theme == "battle" && _battleThemes.Count > 0 ? _battleThemes[_battleThemeIndex] : _menuTheme;
        _audioTheme = theme;
        _musicPlayer.Stream = stream;
        _musicPlayer.Play();
    }

    /// <summary>Starts a cue on the voice _nextSfxPlayer names, taking it over whatever it played; the voice's version moves on.</summary>
    internal void PlaySfx(AudioStream stream, float pitch = 1f)
    {
        if (stream == null || _sfxPlayers.Count == 0) return;
        int index = _nextSfxPlayer % _sfxPlayers.Count;
        _nextSfxPlayer = (index + 1) % _sfxPlayers.Count;
        var player = _sfxPlayers[index];
        player.Stop();
        player.Stream = stream;
        player.PitchScale = pitch;
        _sfxVoiceVersions[index]++;
        player.Play();
    }

    /// <summary>Stops a voice only while it still has the version its owner recorded.</summary>
    internal void StopSfxVoice(int player, ulong version)
    {
        if (player < 0 || player >= _sfxPlayers.Count || _sfxVoiceVersions[player] != version) return;
        _sfxPlayers[player].Stop();
        _sfxPlayers[player].StreamPaused = false;
    }

    internal void SetSfxVoicePaused(int player, bool paused)
    {
        if (player >= 0 && player < _sfxPlayers.Count && _sfxPlayers[player].StreamPaused != paused) _sfxPlayers[player].StreamPaused = paused;
    }

    /// <summary>Plays a boss cue and keeps its voice so boss audio can pause and stop with the battle.</summary>
    private void PlayBossCue(AudioStream stream)
    {
        if (stream == null || _sfxPlayers.Count == 0) return;
        int player = _nextSfxPlayer % _sfxPlayers.Count;
        PlaySfx(stream);
        _bossAudioVoices.Add((player, _sfxVoiceVersions[player]));
    }

    /// <summary>Queues one archetype feedback; a delay holds it (and its sound) until delayed boss vitals show.</summary>
    private void Feedback(string kind, string sourceId, string targetId, string label, DamageResolution damage = null, float delay = 0f)
    {
        _archetypeFeedback.Add(new ArchetypeFeedback
        {
            Kind = kind, SourceId = sourceId, TargetId = targetId, Label = label, Damage = damage, Age = -delay,
            // Lines travel to their target; marks land at once.
            Impact = kind is "counter" or "follow-up" ? .12f : kind == "poison-tick" ? .1f : .03f
        });
    }

    /// <summary>True when a voice started since the versions in before holds this stream and still sounds.</summary>
    internal bool AudioSmokeCuePlaying(AudioStream stream, ulong[] before) =>
        stream != null && Enumerable.Range(0, _sfxPlayers.Count).Any(i => _sfxVoiceVersions[i] != before[i] &&
            ReferenceEquals(_sfxPlayers[i].Stream, stream) && (_sfxPlayers[i].Playing || _sfxPlayers[i].StreamPaused));

    /// <summary>How many voices started since the versions in before.</summary>
    internal ulong AudioSmokeVersionDelta(ulong[] before) =>
        _sfxVoiceVersions.Select((version, i) => version - before[i]).Aggregate(0UL, (sum, delta) => sum + delta);

    /// <summary>The battle, its pending feedback and its latest archetype voice, for checks that a transition keeps or clears them.</summary>
    internal (CombatEngine battle, ArchetypeFeedback[] pending, (int player, ulong version) active) ArchetypeAudioSmokeSnapshot() =>
        (_battle, _archetypeFeedback.ToArray(), _archetypeVoices.Count > 0 ? _archetypeVoices[^1] : (0, 0UL));
}
