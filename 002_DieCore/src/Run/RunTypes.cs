using Die.Core.Data;
using Die.Core.Dice;

namespace Die.Core.Run;

/// <summary>
/// A battle of the run: its place and its planned monsters; the last node holds the boss.
/// </summary>
public sealed record RunNode(int Index, bool IsBoss, IReadOnlyList<MonsterDefinition> Monsters)
{
    /// <summary>The battle's number, counted from 1.</summary>
    public int Number => Index + 1;
}

/// <summary>
/// A class offered to a hero at an upgrade; NewClass is set when the class was generated for the
/// run rather than taken from the catalog.
/// </summary>
public sealed record UpgradeOption(string Id, string OldHeroId, HeroDefinition Definition, HeroDefinition? NewClass)
{
    public string ClassId => Definition.Id;
    public int Tier => Definition.Tier;
    public Combat.TacticDefinition? Tactic => Definition.Tactic;
    public DieDefinition Die => new(Definition.Id, Definition.Faces);
}

/// <summary>
/// A hero before and after a change of equipment or class: its class with the items applied and
/// its equipment combat rules.
/// </summary>
public sealed record RewardPreview(HeroDefinition Before, HeroDefinition After,
    IReadOnlyList<EquippedCombatRule> BeforeCombatRules, IReadOnlyList<EquippedCombatRule> AfterCombatRules);

/// <summary>
/// What a run holds outside its steps: loot earned in battle still to be claimed, or null.
/// </summary>
public sealed record RunLootState(IReadOnlyList<string>? PendingLoot);

/// <summary>
/// How items change a hero: keywords on their sides, maximum health, copied faces, combat rules.
/// </summary>
public static class Loadout
{
    public const int SlotLimit = 2;

    /// <summary>
    /// The class with the items applied in slot order: each item's keyword joins its sides (blank
    /// sides stay blank) and its health bonus joins the maximum; then each face copy replaces a
    /// side with a copy of another.
    /// </summary>
    public static HeroDefinition Apply(HeroDefinition definition, IEnumerable<ItemDefinition> items,
        IEnumerable<EquipmentFaceCopyCheckpoint>? copies = null)
    {
        var faces = definition.Faces.ToArray();
        var health = definition.MaxHealth;
        foreach (var item in items)
        {
            health += item.MaxHealthBonus;
            if (item.Keyword is not { } keyword) continue;
            foreach (var side in item.Sides.Where(side => side < faces.Length))
                if (faces[side].Kind != FaceKind.Blank && !faces[side].Keywords.Contains(keyword))
                    faces[side] = faces[side] with { Keywords = [.. faces[side].Keywords, keyword] };
        }
        foreach (var copy in copies ?? [])
            if (copy.SourceSide < faces.Length && copy.DestinationSide < faces.Length)
                faces[copy.DestinationSide] = faces[copy.SourceSide] with { Id = faces[copy.DestinationSide].Id };
        return definition with { MaxHealth = health, Faces = faces };
    }

    /// <summary>The combat rules of items, with one instance id per item slot.</summary>
    public static IEnumerable<EquippedCombatRule> Rules(IEnumerable<(int Slot, ItemDefinition Item)> items) =>
        items.SelectMany(entry => (entry.Item.BattleRules ?? []).Select(rule =>
            new EquippedCombatRule($"{entry.Slot}:{rule.Id}", entry.Item.Id, rule)));
}
