/*
 * Adds Godot-facing prototype helpers to the main scene. A command-line option loads an archetype
 * draft file into the mod editor. A two-stage follow-up selection picks a hero first and then a
 * target. Text builders describe relay progress, equipment combat rules and reward-preview rule
 * changes. Battle status lists for poison, regeneration, counterattack budget and relay progress
 * are extended from the live battle and, when one exists, the current combat forecast.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using DieCore = Die.Core;

namespace Die.Game;

public partial class Main : Node2D
{
    /// <summary>
    /// Accepted either as its own token followed by the file path, or joined to the path with "=".
    /// </summary>
    const string ArchetypePrototypeArgument = "--archetype-prototype";
    const string FollowUpName = "Follow-up";
    const string FollowUpCost = "1 / ROUND";
    const string FollowUpDescription = "Equipment ability. Two different heroes must make effective manual attack, shield, heal or boost actions this round, including actual enemy health damage. Then choose a living hero's current attack face and a legal target for one extra action. The hero may have acted already; an unused normal action stays available. Face costs and keywords still apply, except Encore. Automatic effects, spells, tactics and follow-ups do not build relay progress. One follow-up per party per round; a living equipment provider is required.";
    const string ChooseFollowUpTarget = "Follow-up · {0}: choose a highlighted target. Esc cancels.";
    const string FollowUpNotReady = "Needs two different heroes' effective manual actions, including enemy health damage.";
    const string FollowUpAlreadyUsed = "The party has used its follow-up this round.";
    const string FollowUpNoAttack = "No living hero has a usable current attack face with a legal target.";
    const string RelayProgressFormat = "Relay {0}/2 heroes · Damage {1} · {2}";
    const string RelayReady = "Ready";
    const string RelayBuilding = "Building";
    const string RelayUsed = "Used";
    const string CounterName = "Counterattack";
    const string CounterDescriptionFormat = "Equipment passive. Manual face effects must add shield to this wearer. Actual shield absorption from the complete enemy face action, including that enemy's additional attacks, then returns damage to that attacker: at most {0} per enemy action and {1} per round, limited by manual shield gained and shield actually absorbed. Multiple hits share the action cap. Automatic shield, spells, tactics and ongoing damage do not establish this budget. The wearer and attacker must survive the enemy action; a dead attacker is never replaced by another target. Only the strongest equipped counter rule applies. The return strike reaches a protected back row and obeys the attacker's armor, invulnerability and health-cell rules for retaliation damage. It bypasses contact retaliation, reflection and petrification, cannot trigger another counterattack, and grants no mana, rerolls or relay progress.";
    const string CounterBudgetFormat = "Manual shield {0} · Return damage remaining {1}/{2} · Per enemy action {3}";
    const string EquipmentAbilitiesFormat = "Equipment abilities: {0}";
    const string EquipmentAbilitiesChangedFormat = "Equipment abilities: {0} → {1}";
    const string NoEquipmentAbilities = "None";
    const string RoundEndDamageFormat = "Known poison {0} − regeneration {1} = {2} net poison before defenses at this round's end.";
    const string RoundEndForecastDamageFormat = "Current forecast: {0} health lost to poison after defenses and health-cell rules. Earlier actions may prevent this tick.";
    const string RoundEndHealFormat = "Known regeneration {0} − poison {1} = {2} healing at this round's end, up to missing health. This is the current net amount.";
    const string RoundEndOffsetFormat = "Known poison {0} and regeneration {1} offset fully at this round's end.";
    const string FollowUpEffectFormat = "{0} · {1} → {2}: {3}";

    /// <summary>
    /// Follow-up mode flag. While the hero id is null the player is picking a hero; once it is set,
    /// the player is picking that hero's target.
    /// </summary>
    bool _followUp;
    string _followUpHeroId;
    const string CounterSummaryFormat = "Counterattack: {0}/enemy action · {1}/round";
    const string RepeatedCounterSummaryFormat = "Uses {0}; repeated cores do not stack.";

    bool _compendiumOpen;
    DieCore.Data.ContentCatalog _compendiumCatalog;

    DieCore.Data.ContentCatalog _catalog;
    DieCore.Combat.CombatForecast _forecast;

    /// <summary>
    /// Returns false only when the option is absent. Once the option is present it returns true
    /// even if no path is given or the file cannot be read, and the problem is shown as editor
    /// status instead. For example, ["--archetype-prototype", "a.json"] and
    /// ["--archetype-prototype=a.json"] both yield the path "a.json".
    /// </summary>
    private bool OpenArchetypePrototypeFromArguments(IReadOnlyList<string> arguments)
    {
        var argument = arguments
            .Select((value, index) => (value, index))
            .FirstOrDefault(entry => entry.value == ArchetypePrototypeArgument
                || entry.value.StartsWith(ArchetypePrototypeArgument + "=", StringComparison.Ordinal));
        // FirstOrDefault on the tuple returns a default entry whose value is null when no argument
        // matches.
        if (argument.value == null)
            return false;

        // The editor is opened before the path is validated, so any error status that follows
        // appears inside it.
        OpenModEditor();
        string path = argument.value == ArchetypePrototypeArgument
            ? argument.index + 1 < arguments.Count ? arguments[argument.index + 1] : ""
            : argument.value[(ArchetypePrototypeArgument.Length + 1)..];
        // A missing next token, or a next token that begins with "--" (another option), is
        // reported as an unreadable draft rather than treated as a path.
        if (string.IsNullOrWhiteSpace(path) || path.StartsWith("--", StringComparison.Ordinal))
        {
            ModTextChanged();
            SetModStatus(UiText("Could not read the draft file.") + "\n" + ArchetypePrototypeArgument + " FILE", true);
            return true;
        }

        try
        {
            string absolutePath = System.IO.Path.GetFullPath(path);
            if (!System.IO.Path.IsPathRooted(path) && !System.IO.File.Exists(absolutePath))
                absolutePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", path));
            SetModText(
                System.IO.File.ReadAllText(absolutePath),
                "Draft loaded. Validate it before previewing or playing.");
            GD.Print("PIPSQUAD_ARCHETYPE_PROTOTYPE_LOADED: " + absolutePath + " (editor only)");
        }
        catch (Exception exception) when (
            exception is System.IO.IOException
            || exception is UnauthorizedAccessException
            || exception is ArgumentException
            || exception is NotSupportedException)
        {
            // Only the listed I/O, access, argument and unsupported-path exceptions are caught
            // here; any other exception propagates to the caller.
            ModTextChanged();
            SetModStatus(UiText("Could not read the draft file.") + "\n" + path + "\n" + exception.Message, true);
        }

        return true;
    }

    bool IsChoosingFollowUpHero => _followUp && _followUpHeroId == null;

    void ClearFollowUpSelection()
    {
        _followUp = false;
        _followUpHeroId = null;
    }

    /// <summary>
    /// Returns null when a follow-up can be used. The used check comes first, so a relay that is
    /// both ready and used reports that it was already used.
    /// </summary>
    string FollowUpUnavailableReason()
    {
        if (_battle.Relay.Used)
            return FollowUpAlreadyUsed;
        if (!_battle.Relay.Ready)
            return FollowUpNotReady;
        return _battle.GetFollowUpHeroIds().Count > 0 ? null : FollowUpNoAttack;
    }

    string FollowUpEffectText(string targetId)
    {
        // Requires _followUpHeroId to name a hero and targetId to name a hero or enemy; First
        // throws if either lookup finds nothing.
        var hero = _heroes.First(member => member.Id == _followUpHeroId);
        var target = _heroes.Cast<DieCore.Combat.Combatant>().Concat(_enemies).First(unit => unit.Id == targetId);
        return UiFormat(FollowUpEffectFormat,
            UiText(FollowUpName),
            HeroSlotName(hero),
            target.Name,
            UiText(FaceRuleDescription(_battle.GetEffectiveFace(hero.Id), _battle.GetFaceValue(hero.Id))));
    }

    /// <summary>
    /// Hero progress is capped at 2 for display, so three effective heroes still shows "Relay 2/2".
    /// </summary>
    string RelayProgressText(DieCore.Combat.RelayState relay) => UiFormat(
        RelayProgressFormat,
        Math.Min(2, relay.EffectiveHeroIds.Count),
        UiText(relay.HasDamage ? "Yes" : "No"),
        UiText(relay.Used ? RelayUsed : relay.Ready ? RelayReady : RelayBuilding));

    /// <summary>
    /// Any kind other than FollowUp is labelled as a counterattack.
    /// </summary>
    static string CombatRuleName(DieCore.Data.CombatRuleDefinition rule) => rule.Kind == DieCore.Data.CombatRuleKind.FollowUp ? FollowUpName : CounterName;

    string CombatRuleDescription(DieCore.Data.CombatRuleDefinition rule) => rule.Kind == DieCore.Data.CombatRuleKind.FollowUp
        ? UiText(FollowUpDescription)
        : UiFormat(CounterDescriptionFormat, rule.ActionCap, rule.RoundCap);

    string CombatRulesSummary(IEnumerable<DieCore.Data.EquippedCombatRule> rules)
    {
        var all = rules.ToArray();
        if (all.Length == 0)
            return UiText(NoEquipmentAbilities);
        // Item names come from the compendium catalog when the compendium is open and has one,
        // otherwise from the run's catalog, and otherwise from _catalog.
        var ruleCatalog = _compendiumOpen && _compendiumCatalog != null ? _compendiumCatalog : _run?.Catalog ?? _catalog;
        var parts = new List<string>();
        // Orders counters strongest first: higher round cap, then higher action cap, with the
        // instance id breaking ties. So caps of 5/round beat 4/round regardless of per-action cap,
        // and counters[0] is the one named as the rule in use.
        var counters = all
            .Where(rule => rule.Rule.Kind == DieCore.Data.CombatRuleKind.Counterattack)
            .OrderByDescending(rule => rule.Rule.RoundCap)
            .ThenByDescending(rule => rule.Rule.ActionCap)
            .ThenBy(rule => rule.InstanceId, StringComparer.Ordinal)
            .ToArray();
        // Copies of the same item, rule and caps collapse into one line with a ×n count; different
        // caps stay separate lines.
        foreach (var group in counters.GroupBy(rule => (rule.ItemId, rule.Rule.Id, rule.Rule.ActionCap, rule.Rule.RoundCap)))
        {
            var rule = group.First();
            int duplicates = group.Count();
            parts.Add(UiFormat(CounterSummaryFormat, rule.Rule.ActionCap, rule.Rule.RoundCap) + "\n" + UiText("Source") + ": " +
                ItemName(ruleCatalog, rule) + (duplicates > 1 ? " ×" + duplicates : ""));
        }
        // Added whenever more than one counter is equipped, including identical copies, because
        // only the strongest applies.
        if (counters.Length > 1)
            parts.Add(UiFormat(RepeatedCounterSummaryFormat, ItemName(ruleCatalog, counters[0])));
        // Follow-ups are grouped by item alone, so one line appears per source item with its copy
        // count.
        foreach (var group in all.Where(rule => rule.Rule.Kind == DieCore.Data.CombatRuleKind.FollowUp).GroupBy(rule => rule.ItemId))
            parts.Add(UiText(FollowUpName) + " · " + UiText(FollowUpCost) + "\n" + UiText("Source") + ": " +
                ItemName(ruleCatalog, group.First()) + (group.Count() > 1 ? " ×" + group.Count() : ""));
        return string.Join("\n", parts);
    }

    string CombatRulePreviewText(DieCore.Run.RewardPreview preview)
    {
        // A null rule list is treated as empty and summarizes as "None".
        var before = preview.BeforeCombatRules ?? Array.Empty<DieCore.Data.EquippedCombatRule>();
        var after = preview.AfterCombatRules ?? Array.Empty<DieCore.Data.EquippedCombatRule>();
        string oldSummary = CombatRulesSummary(before);
        string newSummary = CombatRulesSummary(after);
        // Equal summary text can hide changed instances or order, because duplicates collapse. The
        // per-rule keys are therefore also compared in order before the preview is reported as
        // unchanged.
        return oldSummary == newSummary && before.Select(RuleKey).SequenceEqual(after.Select(RuleKey))
            ? UiFormat(EquipmentAbilitiesFormat, newSummary)
            : UiFormat(EquipmentAbilitiesChangedFormat, oldSummary, newSummary);

        static (string, string, string, DieCore.Data.CombatRuleKind, int, int) RuleKey(DieCore.Data.EquippedCombatRule rule) =>
            (rule.InstanceId, rule.ItemId, rule.Rule.Id, rule.Rule.Kind, rule.Rule.ActionCap, rule.Rule.RoundCap);
    }

    /// <summary>
    /// Returns false outside the hero-choosing stage, when no battle exists (treated as an empty
    /// eligible list), or when the hero cannot follow up. On success it moves to target selection
    /// and refreshes the forecast.
    /// </summary>
    bool SelectFollowUpHero(string heroId)
    {
        if (!IsChoosingFollowUpHero || !(_battle?.GetFollowUpHeroIds() ?? new List<string>()).Contains(heroId))
            return false;
        _followUpHeroId = heroId;
        _message = UiFormat(ChooseFollowUpTarget, HeroSlotName(_heroes.First(hero => hero.Id == heroId)));
        RefreshForecast();
        return true;
    }

    void AddArchetypeStatuses(
        DieCore.Combat.Combatant unit,
        IReadOnlyDictionary<string, int> values,
        List<BattleStatusValue> result)
    {
        // Missing or negative stacks count as zero.
        int poison = Math.Max(0, values.GetValueOrDefault("poison"));
        int regeneration = Math.Max(0, values.GetValueOrDefault("regeneration"));
        // The unit counts as alive when it is alive now and the forecast does not show it dead
        // before the enemy turn. A missing forecast or missing entry yields null, which passes the
        // != false check.
        bool livesAtCommittedTimings = unit.IsAlive && _forecast?.BeforeEnemyTurn.GetValueOrDefault(unit.Id)?.IsAlive != false;
        if (livesAtCommittedTimings && poison > 0)
        {
            int net = poison - regeneration;
            // A forecast damage figure is only computed when poison outweighs regeneration and the
            // battle is rolling, in the player turn or in the enemy turn.
            bool offensiveStep = net > 0
                && _forecast != null
                && _battle != null
                && _battle.State.Phase is DieCore.Combat.CombatPhase.Rolling or DieCore.Combat.CombatPhase.PlayerTurn
                    or DieCore.Combat.CombatPhase.EnemyTurn;
            // Totals the forecast's status-sourced damage to this unit, counting health damage
            // plus health lost to execution. It is skipped while the unit has pending boss vitals.
            int? poisonDamage = offensiveStep && !HasPendingBossVitals(unit.Id)
                ? _forecast.EnemyEvents.OfType<DieCore.Combat.DamageResolvedEvent>()
                    .Where(damage => damage.Resolution.TargetId == unit.Id
                        && damage.Resolution.Context.Source == DieCore.Combat.DamageSource.Status)
                    .Sum(damage => damage.Resolution.HealthDamage + damage.Resolution.ExecutionHealthLost)
                : null;
            var events = new List<string>();
            // The net line appears only when regeneration is present. Poison 5 with regeneration 2
            // gives 3 damage; poison 2 with regeneration 5 gives 3 healing; equal values offset.
            if (regeneration > 0)
            {
                events.Add(net > 0 ? UiFormat(RoundEndDamageFormat, poison, regeneration, net)
                    : net < 0 ? UiFormat(RoundEndHealFormat, regeneration, poison, -net)
                    : UiFormat(RoundEndOffsetFormat, poison, regeneration));
            }
            if (poisonDamage is int damage)
                events.Add(UiFormat(RoundEndForecastDamageFormat, damage));
            // Notes are appended to the regeneration entry when healing wins and to the poison
            // entry otherwise. Nothing is added if that entry is missing from the list.
            int statusIndex = result.FindIndex(status => status.Key == (net < 0 ? "regeneration" : "poison"));
            if (statusIndex >= 0 && events.Count > 0)
                result[statusIndex] = result[statusIndex] with { Description = result[statusIndex].Description + "\n" + string.Join("\n", events) };
        }

        // Counterattack and relay rows apply only to heroes that are part of the current battle.
        if (unit is not DieCore.Combat.Hero hero
            || _battle == null
            || !_battle.Heroes.Any(member => member.Id == hero.Id))
            return;
        // Prefers the forecast's counterattack state before the enemy turn and falls back to the
        // live battle state.
        var counter = (_forecast?.BeforeEnemyTurn.GetValueOrDefault(hero.Id)?.Counterattack)
            ?? _battle.GetCounterattackState(hero.Id);
        if (livesAtCommittedTimings && counter.InstanceId != null)
        {
            // Shows the forecast budget beside the live budget. The description requires the hero
            // to hold a rule with the counter's instance id, since First throws otherwise.
            result.Insert(0, new BattleStatusValue(
                "counterattack",
                "shield",
                UiText(CounterName),
                counter.BudgetRemaining,
                _battle.GetCounterattackState(hero.Id).BudgetRemaining,
                UiFormat(CounterBudgetFormat, counter.ManualShield, counter.BudgetRemaining, counter.RoundCap, counter.ActionCap)
                    + "\n" + CombatRuleDescription(hero.CombatRules.First(rule => rule.InstanceId == counter.InstanceId).Rule),
                UiText("This round")));
        }
        // Inserted at index 0 after the counterattack row, so the relay row ends up listed first.
        var relay = _forecast?.BeforeRelay ?? _battle.Relay;
        if (relay.ProviderId == hero.Id)
        {
            result.Insert(0, new BattleStatusValue(
                "relay",
                "damage",
                UiText(FollowUpName),
                Math.Min(2, relay.EffectiveHeroIds.Count),
                Math.Min(2, _battle.Relay.EffectiveHeroIds.Count),
                RelayProgressText(relay),
                UiText("This round")));
        }
    }
}
