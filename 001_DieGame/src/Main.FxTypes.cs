using System;
using System.Collections.Generic;
using Die.Core.Combat;
using Die.Core.Dice;
using Godot;

namespace Die.Game;

/// <summary>A damage number, zero-result pulse, heal or KO drawn over a combatant; negative Age waits for its delayed vitals.</summary>
internal sealed class CombatFx
{
    public string SourceId = "", TargetId = "", Label = "";
    public bool IsDamage, IsDeath, BossImpact, Feedback;
    public float Age, Duration = .9f;
}

/// <summary>The beats a boss effect can show.</summary>
internal enum BossFxBeat { Ready, Charge, Windup, Cast, Impact, Grow, Return, Delay }

/// <summary>The particle cues a boss effect emits.</summary>
internal enum BossParticlePhase { Gather, Cool, Release, Bite, Impact, Organ, Violet, Rebuild, Return, Shatter }

/// <summary>One boss action or mechanic reaction on its own clock: windup, impact, hold and tail.</summary>
internal sealed class BossFx
{
    public string BossId = "", Detail = "";
    public BossMechanicKind Kind;
    public BossFxBeat Beat;
    public FaceKind ActionKind = FaceKind.Invalid;
    public bool IsRelease, SelectedAnimation, ParticlesStarted, ImpactParticlesStarted, SoundPlayed;
    public string[] Targets = [];
    public HashSet<string> ShieldedTargets = new(StringComparer.Ordinal);
    public int Strength, Progress, CaptureBatch;
    public float Age, Duration = 1.1f, WindupTime = .1f, ImpactTime = .28f, HoldTime;
    /// <summary>The sound played when the effect starts (not selected) or lands (selected).</summary>
    public AudioStream Cue;
}

/// <summary>A signed change of a combatant's shown vitals that waits until its clock effect reaches At.</summary>
internal sealed record BossVitalChange(BossFx Clock, string TargetId, int Health, int Shield, int MaxHealth, float At);

/// <summary>An archetype event's local feedback: a drawn cue and its short sound at Impact.</summary>
internal sealed class ArchetypeFeedback
{
    public string Kind = "", SourceId = "", TargetId = "", Label = "";
    public DamageResolution Damage;
    public float Age, Impact, Duration = 1.2f;
    public bool SoundPlayed;
}

/// <summary>One stone chip of the core slam: start phase, sideways and upward flight, size and spin.</summary>
internal readonly record struct CoreSlamChip(float Start, float X, float Y, float Size, float Spin);

/// <summary>What the boss details dialog shows, kept so the dialog can be rebuilt without the live enemy.</summary>
internal sealed record BossDetailsSnapshot(string Name, string Title, string Summary, string Target, string Counterplay, string Description, Texture2D Artwork, bool Raid);

/// <summary>A boss's current state for its details: a summary and the hero it marks.</summary>
internal sealed record BossMechanicDisplay(string Summary, string TargetId);

/// <summary>The node whose _Draw paints boss effects, combat numbers and archetype feedback over the table.</summary>
internal sealed partial class CombatFxLayer(Main owner) : Node2D
{
    public override void _Draw() => owner.DrawCombatFxLayer(this);
}

/// <summary>What the presentation knows of an enemy beyond the battle's own state.</summary>
internal static class EnemyPresentation
{
    extension(Enemy enemy)
    {
        /// <summary>Defeated in the battle, so the presentation shows its defeat (a flight is no defeat).</summary>
        public bool IsPresentationDefeated => !enemy.IsAlive && !enemy.HasFled;
    }
}
