/*
 * Checks a deserialized catalog in a fixed order and stops at the first failure. Every check goes
 * through Require, which throws InvalidDataException with a "path: problem" message, for example
 * "Monsters[goblin].HealthCells[2]: ...". Ids of every section are gathered first into ordinal
 * sets. The later reference checks on faces, health cells, events and the starting party look
 * names up in those sets. Heroes and monsters share the Faces check.
 */
using Die.Core.Dice;
using Die.Core.Run;

namespace Die.Core.Data;

/// <summary>
/// The checks content passes before a catalog is made from it: ids unique, references known,
/// numbers in range, combat rules and archetype components valid.
/// </summary>
internal static class ContentValidation
{
    /// <summary>
    /// Sets both the exact face count of every die and the range of item side indices, 0 to 5.
    /// </summary>
    public const int DieSides = 6;

    public static void Validate(ContentCatalog catalog)
    {
        // A section given as null in the JSON overrides the empty-list default, so each one must
        // be checked here before it is enumerated.
        Require(catalog.Keywords is not null && catalog.Heroes is not null && catalog.Monsters is not null
                && catalog.Items is not null && catalog.StartingParty is not null && catalog.Modifiers is not null
                && catalog.Events is not null, "Content", "Expected every section.");
        // All ids are collected before any entry is checked. A face or health cell can therefore
        // name a monster that comes later in the list. Modifier and event ids are only checked for
        // duplicates.
        var keywords = Ids(catalog.Keywords!, keyword => keyword.Id, "Keywords");
        var monsters = Ids(catalog.Monsters!, monster => monster.Id, "Monsters");
        var heroes = Ids(catalog.Heroes!, hero => hero.Id, "Heroes");
        var items = Ids(catalog.Items!, item => item.Id, "Items");
        Ids(catalog.Modifiers!, modifier => modifier.Id, "Modifiers");
        Ids(catalog.Events!, runEvent => runEvent.Id, "Events");

        foreach (var keyword in catalog.Keywords!)
            Require(Named(keyword.Name) && Named(keyword.Description), $"Keywords[{keyword.Id}]", "Expected a name and a description.");

        foreach (var hero in catalog.Heroes!)
        {
            var path = $"Heroes[{hero.Id}]";
            Require(Named(hero.Name) && Enum.IsDefined(hero.Role) && hero.Tier >= 1 && hero.MaxHealth >= 1, path,
                "Expected a name, a known role, a tier and maximum health of at least 1.");
            Faces(hero.Faces, path, keywords, monsters);
            if (hero.Spell is { } spell)
                Require(Named(spell.Id) && Named(spell.Name) && Enum.IsDefined(spell.Kind) && Enum.IsDefined(spell.Targeting)
                        && spell.Cost >= 0 && spell.Value >= 0, path + ".Spell", "Expected an id, a name, known kinds and no negative numbers.");
            if (hero.Tactic is { } tactic)
                Require(Named(tactic.Id) && Named(tactic.Name) && Enum.IsDefined(tactic.CostKind) && Enum.IsDefined(tactic.Kind)
                        && Enum.IsDefined(tactic.Targeting) && tactic.Cost >= 0 && tactic.Value >= 0, path + ".Tactic",
                    "Expected an id, a name, known kinds and no negative numbers.");
            ArchetypeComponent.Validate(hero.Archetypes, path + ".Archetypes");
        }

        foreach (var monster in catalog.Monsters!)
        {
            var path = $"Monsters[{monster.Id}]";
            Require(Named(monster.Name) && monster.Description is not null && monster.MaxHealth >= 1 && monster.Tier >= 1
                    && monster.Rules is { HealthCells: not null, Auras: not null }, path,
                "Expected a name, a description, rules and a tier and maximum health of at least 1.");
            Faces(monster.Faces, path, keywords, monsters);
            // A cell's health must lie strictly inside the bar: with MaxHealth 20 the allowed
            // values are 1 to 19. A summon rule must name a known monster id.
            foreach (var (cell, index) in monster.Rules.HealthCells.Select((cell, index) => (cell, index)))
                Require(cell is not null && Enum.IsDefined(cell.Kind) && cell.Health >= 1 && cell.Health < monster.MaxHealth
                        && (cell.SummonRule is null || monsters.Contains(cell.SummonRule)), $"{path}.HealthCells[{index}]",
                    "Expected a known kind, a health inside the bar and a known summoned monster.");
            Require(monster.Rules.Auras.All(aura => aura is not null && Enum.IsDefined(aura.Kind) && Enum.IsDefined(aura.Faction)
                    && Enum.IsDefined(aura.Stacking)), path + ".Auras", "Expected known aura kinds.");
            // The percents are integers, so "> 0 and < 100" allows 1 to 99, as the message says.
            if (monster.Rules.Boss is { } boss)
                Require(Enum.IsDefined(boss.Kind) && Named(boss.Title) && boss.ThresholdPercents is not null
                        && boss.ThresholdPercents.All(percent => percent is > 0 and < 100), path + ".Boss",
                    "Expected a known mechanic, a title and thresholds between 1 and 99 percent.");
        }

        foreach (var item in catalog.Items!)
        {
            var path = $"Items[{item.Id}]";
            Require(Named(item.Name) && item.Description is not null && item.Tier >= 1 && item.Sides is not null, path,
                "Expected a name, a description and a tier of at least 1.");
            // The conditional binds looser than &&, so the whole && chain is the keyword branch.
            // An item with no keyword must list no sides. An item with a keyword needs a known
            // keyword and at least one side, each from 0 to 5, with no repeats. For example, Sides
            // [2, 2] fails the Distinct count.
            Require(item.Keyword is null ? item.Sides.Length == 0 : keywords.Contains(item.Keyword)
                    && item.Sides.Length > 0 && item.Sides.All(side => side is >= 0 and < DieSides)
                    && item.Sides.Distinct().Count() == item.Sides.Length, path,
                "Expected a known keyword on distinct sides 0 to 5.");
            // A missing BattleRules list counts as empty. A null rule is turned into an
            // ArgumentException. That exception and any ArgumentException from a rule's own
            // Validate are rewrapped with the rule's index in the path.
            foreach (var (rule, index) in (item.BattleRules ?? []).Select((rule, index) => (rule, index)))
            {
                try
                {
                    (rule ?? throw new ArgumentException("Missing equipment combat rule.")).Validate();
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException($"{path}.BattleRules[{index}]: {exception.Message}", exception);
                }
            }
            ArchetypeComponent.Validate(item.Archetypes, path + ".Archetypes");
        }

        foreach (var modifier in catalog.Modifiers!)
            Require(Named(modifier.Name) && modifier.Description is not null && modifier.MonsterMaxHealthBonus >= 0
                    && modifier.MonsterFaceBonus >= 0 && modifier.MonsterRoundStartShield >= 0, $"Modifiers[{modifier.Id}]",
                "Expected a name, a description and no negative bonus.");

        // Every listed item and monster must exist. A Challenge event also needs at least one
        // monster.
        foreach (var runEvent in catalog.Events!)
            Require(Named(runEvent.Name) && runEvent.Description is not null && Enum.IsDefined(runEvent.Kind)
                    && runEvent.ItemIds is not null && runEvent.ItemIds.All(items.Contains) && runEvent.MonsterIds is not null
                    && runEvent.MonsterIds.All(monsters.Contains) && (runEvent.Kind != RunEventKind.Challenge || runEvent.MonsterIds.Length > 0),
                $"Events[{runEvent.Id}]", "Expected a name, a known kind, known items and monsters, and monsters for a challenge.");

        // Checked last, against the hero ids gathered above. The same class may appear more than
        // once.
        foreach (var id in catalog.StartingParty!)
            Require(heroes.Contains(id), "StartingParty", $"Unknown hero class '{id}'.");
    }

    private static void Faces(Face[] faces, string path, HashSet<string> keywords, HashSet<string> monsters)
    {
        // The null check on every face runs first, so the loop below can read face members without
        // a null reference.
        Require(faces is { Length: DieSides } && faces.All(face => face is not null), path, "Expected six faces.");
        foreach (var (face, side) in faces.Select((face, side) => (face, side)))
        {
            var facePath = $"{path}.Faces[{side}]";
            Require(Named(face.Id) && Enum.IsDefined(face.Kind) && Enum.IsDefined(face.Targeting) && face.Value >= 0
                    && face.SummonCount >= 0, facePath, "Expected an id, known kinds and no negative numbers.");
            foreach (var keyword in face.Keywords)
                Require(keywords.Contains(keyword), facePath, $"Unknown keyword '{keyword}'.");
            Require(face.SummonId is null || monsters.Contains(face.SummonId), facePath, $"Unknown summoned monster '{face.SummonId}'.");
        }
    }

    /// <summary>
    /// Returns the section's ids for the later reference checks. The comparer is ordinal, so
    /// "Goblin" and "goblin" are different ids. The &amp;&amp; short-circuits, so a null entry
    /// fails before id(entry) is called on it.
    /// </summary>
    private static HashSet<string> Ids<T>(IEnumerable<T> entries, Func<T, string> id, string section)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            Require(entry is not null && Named(id(entry)), section, "Expected an id on every entry.");
            // HashSet.Add returns false for an id already present, which turns a repeat into a
            // "Duplicate id." failure.
            Require(ids.Add(id(entry)), $"{section}[{id(entry)}]", "Duplicate id.");
        }
        return ids;
    }

    /// <summary>
    /// Null, empty and whitespace-only text all count as missing.
    /// </summary>
    private static bool Named(string? text) => !string.IsNullOrWhiteSpace(text);

    private static void Require(bool condition, string path, string problem)
    {
        if (!condition) throw new InvalidDataException($"{path}: {problem}");
    }
}
