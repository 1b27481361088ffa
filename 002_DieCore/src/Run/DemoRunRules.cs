using Die.Core.Data;

namespace Die.Core.Run;

/// <summary>
/// The rules of the demo: a fixed seed, party and promotion path, ten tier-1 battles, two
/// relics per reward, no events or modifiers, and a catalog cut down to what that route uses.
/// </summary>
public static class DemoRunRules
{
    public const int Seed = 20261008;
    public const int NodeCount = 10;
    public const int RewardCount = 2;
    public const int MonsterTier = 1;
    public const int RulesVersion = 1;

    public static IReadOnlyList<string> StartingClassIds { get; } = ["knight", "warrior", "mage", "cleric", "rogue"];

    /// <summary>The single class each starting class is promoted to.</summary>
    public static IReadOnlyDictionary<string, string> Promotions { get; } = new Dictionary<string, string>
    {
        ["knight"] = "knight_t2a", ["warrior"] = "warrior_t2a", ["mage"] = "mage_t2a",
        ["cleric"] = "cleric_t2a", ["rogue"] = "rogue_t2a"
    };

    public static IReadOnlyList<string> ItemIds { get; } =
        ["spiked_buckler", "relay_baton", "iron_ring", "healing_charm", "steel_gauntlet"];

    public static IReadOnlyList<string> KeywordIds { get; } = ["ranged", "steel", "self_heal"];

    /// <summary>
    /// The demo's catalog: its ten classes, five relics and three keywords, every face keeping
    /// only those keywords; the monsters stay. Applying it to a demo catalog changes nothing.
    /// </summary>
    public static ContentCatalog CreateCatalog(ContentCatalog full)
    {
        Dice.Face[] Strip(Dice.Face[] faces) =>
            faces.Select(face => face with { Keywords = face.Keywords.Where(KeywordIds.Contains).ToArray() }).ToArray();
        return new ContentCatalog
        {
            Keywords = full.Keywords.Where(keyword => KeywordIds.Contains(keyword.Id)).ToArray(),
            Heroes = StartingClassIds.Concat(Promotions.Values).Select(full.GetHero)
                .Select(hero => hero with { Faces = Strip(hero.Faces) }).ToArray(),
            Monsters = full.Monsters.Select(monster => monster with { Faces = Strip(monster.Faces) }).ToArray(),
            Items = ItemIds.Select(full.GetItem).ToArray(),
            StartingParty = StartingClassIds,
            Modifiers = full.Modifiers
        };
    }
}
