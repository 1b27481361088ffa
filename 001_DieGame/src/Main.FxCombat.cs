using System;
using System.Collections.Generic;
using System.Linq;
using Die.Core.Combat;
using Godot;

namespace Die.Game;

// Combat presentation: the engine's committed events (LastEvents) become boss effects, delayed
// vitals, archetype feedback and damage numbers, each event once.
public partial class Main
{
    /// <summary>Bosses whose KO is being shown, with the number that shows it.</summary>
    private readonly Dictionary<string, CombatFx> BossDeathPresentations = new(StringComparer.Ordinal);
    private readonly HashSet<GameEvent> _acknowledgedEvents = new(ReferenceEqualityComparer.Instance);
    private CombatEngine _acknowledgedBattle;
    private int _captureBatch;

    /// <summary>Creates the layer that draws effects over the table, once.</summary>
    internal void EnsureCombatFxLayer()
    {
        if (_combatFxLayer != null && IsInstanceValid(_combatFxLayer)) return;
        _combatFxLayer = new CombatFxLayer(this) { Name = "CombatFx" };
        AddChild(_combatFxLayer);
    }

    /// <summary>
    /// Presents the events of the battle's last command that were not presented yet. Previews
    /// never reach LastEvents, and a repeated capture finds nothing new.
    /// </summary>
    internal void CaptureCombatEvents()
    {
        EnsureCombatFxLayer();
        if (_battle == null) return;
        if (!ReferenceEquals(_acknowledgedBattle, _battle)) { _acknowledgedEvents.Clear(); _acknowledgedBattle = _battle; }
        var events = _battle.LastEvents.Where(gameEvent => _acknowledgedEvents.Add(gameEvent)).ToArray();
        if (events.Length == 0) return;
        _captureBatch++;
        SyncEnemies(true);
        var pairs = CombatDamageEventPairs(events);
        _bossDamageClocks.Clear();
        _bossDamageDelays.Clear();
        CaptureBossFx(events, pairs);
        CaptureBossVitals(events);
        CaptureArchetypeFeedback(events, pairs);
        CaptureCombatNumbers(events, pairs);
        SnapshotFxVitals();
        PlayDueBossCues();
        _combatFxLayer.QueueRedraw();
    }

    /// <summary>Pairs each resolved damage with the dealt-damage event for the same target that follows it (or, failing that, precedes it).</summary>
    internal static IReadOnlyDictionary<DamageResolvedEvent, DamageDealtEvent> CombatDamageEventPairs(IReadOnlyList<GameEvent> events)
    {
        var pairs = new Dictionary<DamageResolvedEvent, DamageDealtEvent>(ReferenceEqualityComparer.Instance);
        var used = new HashSet<DamageDealtEvent>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < events.Count; i++)
        {
            if (events[i] is not DamageResolvedEvent resolved) continue;
            var dealt = events.Skip(i + 1).Concat(events.Take(i).Reverse()).OfType<DamageDealtEvent>()
                .FirstOrDefault(candidate => candidate.TargetId == resolved.Resolution.TargetId && !used.Contains(candidate));
            if (dealt == null) continue;
            used.Add(dealt);
            pairs[resolved] = dealt;
        }
        return pairs;
    }

    private static bool IsStatusDamage(DamageResolution resolution, DamageDealtEvent dealt) =>
        (resolution.Context.SourceId ?? dealt?.SourceId ?? "").StartsWith("status:", StringComparison.Ordinal);

    private void CaptureCombatNumbers(IReadOnlyList<GameEvent> events, IReadOnlyDictionary<DamageResolvedEvent, DamageDealtEvent> pairs)
    {
        var paired = new HashSet<DamageDealtEvent>(pairs.Values, ReferenceEqualityComparer.Instance);
        var added = new List<CombatFx>();
        for (int i = 0; i < events.Count; i++)
        {
            switch (events[i])
            {
                case DamageResolvedEvent resolved:
                {
                    var resolution = resolved.Resolution;
                    pairs.TryGetValue(resolved, out var dealt);
                    int lost = resolution.HealthDamage + resolution.ExecutionHealthLost;
                    float delay = (dealt == null ? null : BossVitalDelay(dealt)) ?? BossVitalDelay(resolved) ?? 0f;
                    // Status ticks own their feedback; a fully blocked tick keeps a zero pulse.
                    if (IsStatusDamage(resolution, dealt))
                    {
                        if (lost == 0) added.Add(new CombatFx { TargetId = resolution.TargetId, Label = "-0", Age = -delay });
                        continue;
                    }
                    added.Add(DamageNumber(resolution.Context.SourceId ?? dealt?.SourceId ?? "", resolution.TargetId, lost, delay, dealt));
                    break;
                }
                case DamageDealtEvent dealt when !paired.Contains(dealt) && !dealt.SourceId.StartsWith("status:", StringComparison.Ordinal):
                    added.Add(DamageNumber(dealt.SourceId, dealt.TargetId, dealt.Amount, BossVitalDelay(dealt) ?? 0f, dealt));
                    break;
                case HealedEvent healed when healed.Amount > 0:
                    added.Add(new CombatFx { TargetId = healed.TargetId, Label = "+" + healed.Amount, Age = -(BossVitalDelay(healed) ?? 0f) });
                    break;
                case HeroDiedEvent died:
                {
                    // The KO shows when the blow that caused it shows, which may be a later status tick.
                    var blow = events.Take(i).OfType<DamageDealtEvent>().LastOrDefault(damage => damage.TargetId == died.HeroId);
                    float delay = blow == null ? 0f : BossVitalDelay(blow) ?? 0f;
                    var number = added.LastOrDefault(fx => fx.IsDamage && fx.TargetId == died.HeroId);
                    if (number == null) added.Add(number = new CombatFx { TargetId = died.HeroId, Age = -delay });
                    number.IsDeath = true;
                    number.Age = Math.Min(number.Age, -delay);
                    break;
                }
            }
        }
        // A boss that fell in this command keeps its KO number until it has been shown.
        foreach (var enemy in _battle.Enemies.Where(enemy => !enemy.IsAlive && enemy.Traits?.Rules?.Boss != null))
            if (added.LastOrDefault(fx => fx.IsDamage && fx.TargetId == enemy.Id) is { } number)
            {
                number.IsDeath = true;
                BossDeathPresentations[enemy.Id] = number;
            }
        _combatFx.AddRange(added);
    }

    private CombatFx DamageNumber(string sourceId, string targetId, int lost, float delay, DamageDealtEvent dealt)
    {
        var clock = dealt != null && _bossDamageClocks.TryGetValue(dealt, out var owner) ? owner : null;
        return new CombatFx
        {
            IsDamage = true, SourceId = sourceId ?? "", TargetId = targetId, Label = "-" + lost, Age = -delay,
            BossImpact = clock != null, Feedback = clock is { IsRelease: false } && targetId == clock.BossId
        };
    }

    /// <summary>A boss part's counter damage to its own boss, shown at that counter's impact.</summary>
    private static bool IsFeedbackLabel(CombatFx fx) => fx.Feedback;

    private void SnapshotFxVitals()
    {
        _fxHealthSnapshot.Clear();
        _fxShieldSnapshot.Clear();
        if (_battle == null) return;
        foreach (var unit in _heroes.Cast<Combatant>().Concat(_battle.Enemies))
        {
            _fxHealthSnapshot[unit.Id] = unit.Health;
            _fxShieldSnapshot[unit.Id] = unit.Shield;
        }
    }

    /// <summary>Advances every presentation clock: boss effects, numbers and archetype feedback.</summary>
    internal void TickCombatFx(float delta)
    {
        TickBossFx(delta);
        foreach (var fx in _combatFx) fx.Age += delta;
        _combatFx.RemoveAll(fx => fx.Age >= fx.Duration);
        foreach (var id in BossDeathPresentations.Where(pair => !_combatFx.Contains(pair.Value)).Select(pair => pair.Key).ToArray())
            BossDeathPresentations.Remove(id);
        TickArchetypeFeedback(delta);
        _combatFxLayer?.QueueRedraw();
    }

    /// <summary>
    /// Drops every effect, delayed vital and queued cue, and takes the battle's current events as
    /// presented, so nothing replays. Retained voices (boss and archetype sounds already playing)
    /// stop only when asked.
    /// </summary>
    internal void ResetCombatFxPlayback(bool clearRetainedVoices = false)
    {
        _combatFx.Clear();
        BossDeathPresentations.Clear();
        ClearBossParticles();
        _bossFx.Clear();
        _bossVitalChanges.Clear();
        _bossVitalEventTimes.Clear();
        _bossDamageClocks.Clear();
        _bossDamageDelays.Clear();
        if (clearRetainedVoices) { ClearArchetypeFeedback(); ClearBossAudio(); }
        else _archetypeFeedback.Clear();
        // A relay that is already ready has been announced.
        _feedbackRelayWasReady = _battle?.Relay.Ready == true;
        _acknowledgedEvents.Clear();
        _acknowledgedBattle = _battle;
        if (_battle != null) foreach (var gameEvent in _battle.LastEvents) _acknowledgedEvents.Add(gameEvent);
        SnapshotFxVitals();
        _combatFxLayer?.QueueRedraw();
    }

    internal void DrawCombatFxLayer(CanvasItem canvas)
    {
        DrawBossFx(canvas);
        DrawCombatNumbers(canvas);
        DrawArchetypeFeedback(canvas);
    }

    private void DrawCombatNumbers(CanvasItem canvas)
    {
        var font = _font ?? ThemeDB.FallbackFont;
        foreach (var fx in _combatFx)
        {
            if (fx.Age < 0) continue;
            var target = CombatantCenter(fx.TargetId);
            float progress = Mathf.Clamp(fx.Age / fx.Duration, 0, 1);
            var color = new Color(fx.IsDamage ? "f07a6a" : fx.Label.StartsWith('+') ? "7bd88f" : "c9ced6", 1 - progress * progress);
            // A plain hit throws a short projectile from its source over the first third.
            if (fx.IsDamage && !fx.BossImpact && fx.SourceId.Length > 0 && progress < .35f)
            {
                var source = CombatantCenter(fx.SourceId);
                if (source != target) canvas.DrawLine(source.Lerp(target, progress / .35f * .8f), source.Lerp(target, progress / .35f), color, 3f);
            }
            else if (!fx.IsDamage) canvas.DrawArc(target, 10 + progress * 12, 0, Mathf.Tau, 20, color, 1.5f);
            if (fx.IsDeath) canvas.DrawArc(target, 18 + progress * 20, 0, Mathf.Tau, 24, new Color(1, 1, 1, color.A), 2f);
            if (fx.Label.Length > 0)
                canvas.DrawString(font, target + new Vector2(-30, -14 - progress * 16), fx.Label, HorizontalAlignment.Center, 60, 12, color);
        }
    }
}
