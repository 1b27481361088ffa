/*
 * Checks the default content for the heroes, roles, keywords, bosses and items the game relies on.
 * It also checks that generated heroes are stronger than their tier-3 source, repeat for the same
 * seed and survive a JSON round trip. Content edited in one way is refused, each time with a
 * message that starts with the path of the bad entry.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Die.Core.Data;
using Die.Core.Dice;
using Xunit;

namespace Die.Core.Tests;

public class ContentCatalogTests
{
    /// <summary>
    /// Green and Reroller are asserted to equal members of this array, so they name roles already
    /// in it.
    /// </summary>
    private static readonly HeroRole[] PartyRoles =
        [HeroRole.Tank, HeroRole.Warrior, HeroRole.Wizard, HeroRole.Healer, HeroRole.Assassin, HeroRole.Artificer];

    [Fact]
    public void DefaultCatalogHoldsWhatTheGameAsksFor()
    {
        var catalog = ContentCatalog.LoadDefault();
        foreach (var id in new[] { "mage", "mage_alt", "rogue", "warrior", "cleric", "ranger", "warrior_t2a" })
            Assert.Equal(6, catalog.GetHero(id).Faces.Length);
        Assert.NotNull(catalog.GetHero("knight").Tactic);
        Assert.True(catalog.GetHero("housecat").CannotLevelUp);
        Assert.Equal(["ranged"], catalog.GetHero("rogue").Faces.SelectMany(face => face.Keywords).Distinct());
        Assert.True(catalog.Heroes.Where(hero => hero.Spell != null).Select(hero => hero.Spell!.Id).Distinct().Count() >= 5);
        Assert.Contains(HeroRole.Green, PartyRoles);
        Assert.Contains(HeroRole.Reroller, PartyRoles);
        foreach (var role in PartyRoles)
            Assert.Equal([1, 2, 3], catalog.Heroes.Where(hero => hero.Role == role).Select(hero => hero.Tier).Distinct().Order());
        Assert.StartsWith("Doubles this face value", catalog.GetKeyword("pair").Description);

        string[] bosses = ["boss_cairn_alpha", "boss_mire_queen", "boss_ossuary_lich", "boss_funeral_bell", "boss_bog_king",
            "boss_silk_matriarch", "boss_mad_censer", "boss_hex_mirror", "boss_wyrm", "boss_void", "boss_last_hand",
            "boss_rotting_regent", "boss_inevitable_spire", "boss_golem"];
        // Fourteen boss ids must map to fourteen different boss kinds.
        Assert.Equal(bosses.Length, bosses.Select(id => catalog.GetMonster(id).Rules.Boss!.Kind).Distinct().Count());
        var queen = catalog.GetMonster("boss_mire_queen").Rules.Boss!;
        Assert.True(queen.PartHealth > 0 && queen.DelayRounds > 0 && queen.ThresholdPercents.Length == 2);
        Assert.True(catalog.GetMonster("boss_ossuary_lich").Rules.Boss!.PartHealth > 0);
        Assert.Equal(FaceKind.BossOmen, catalog.GetMonster("boss_silk_matriarch").Faces[4].Kind);
        Assert.False(catalog.GetMonster("monster_04").IsBoss);
        Assert.Contains(catalog.Items, item => item.BattleRules?.Length > 0);
        Assert.Equal(5, catalog.CreateStartingParty().Count);
    }

    [Fact]
    public void GeneratedHeroesAreStrongerRepeatableAndSurviveCheckpoints()
    {
        var catalog = ContentCatalog.LoadDefault();
        var generated = GeneratedHeroes.Create(catalog, HeroRole.Green, 4, 1522327041, "gen_green");
        Assert.Equal(("gen_green", HeroRole.Artificer, 4, false), (generated.Id, generated.Role, generated.Tier, generated.CannotLevelUp));
        // The generated tier-4 hero is matched to the tier-3 hero with the same name.
        var source = catalog.GetHero(catalog.Heroes.Single(hero => hero.Name == generated.Name && hero.Tier == 3).Id);
        Assert.Equal(source.MaxHealth + 2, generated.MaxHealth);
        // Each non-blank face gains 1. For example, five non-blank faces summing to 10 become 15;
        // blank faces stay 0.
        Assert.Equal(source.Faces.Sum(face => face.Value) + source.Faces.Count(face => face.Kind != FaceKind.Blank),
            generated.Faces.Sum(face => face.Value));
        var json = JsonSerializer.Serialize(generated);
        // Same catalog, role, tier, seed and id must give byte-equal JSON.
        Assert.Equal(json, JsonSerializer.Serialize(GeneratedHeroes.Create(catalog, HeroRole.Green, 4, 1522327041, "gen_green")));
        Assert.Equal(json, JsonSerializer.Serialize(JsonSerializer.Deserialize<HeroDefinition>(json)));
        var boss = catalog.GetMonster("boss_mire_queen");
        var monsterJson = JsonSerializer.Serialize(boss);
        Assert.Equal(monsterJson, JsonSerializer.Serialize(JsonSerializer.Deserialize<MonsterDefinition>(monsterJson)));
    }

    /// <summary>
    /// Each case breaks one rule in a fresh copy of the content and expects the exact message.
    /// </summary>
    [Theory]
    [InlineData("duplicate", "Heroes[mage]: Duplicate id.")]
    [InlineData("rule", "Items[spiked_buckler].BattleRules[0]: Invalid finite equipment combat rule.")]
    [InlineData("archetypes", "Heroes[knight].Archetypes: Expected distinct known archetypes.")]
    [InlineData("keyword", "Heroes[rogue].Faces[0]: Unknown keyword 'sparkle'.")]
    [InlineData("summon", "Monsters[boss_void].Faces[2]: Unknown summoned monster 'monster_99'.")]
    [InlineData("party", "StartingParty: Unknown hero class 'bard'.")]
    [InlineData("faces", "Heroes[warrior]: Expected six faces.")]
    public void InvalidContentIsRefusedWithItsReason(string edit, string message)
    {
        var content = DefaultContent();
        // Finds the entry in a section by its Id; Single fails if the id is missing or duplicated.
        JsonObject Entry(string section, string id) =>
            content[section]!.AsArray().Single(entry => (string?)entry!["Id"] == id)!.AsObject();
        switch (edit)
        {
            case "duplicate": content["Heroes"]!.AsArray().Add(Entry("Heroes", "mage").DeepClone()); break;
            // A round cap of 0 makes the finite shield rule invalid.
            case "rule": Entry("Items", "spiked_buckler")["BattleRules"]![0]!["RoundCap"] = 0; break;
            // Repeating the first archetype breaks the distinctness rule.
            case "archetypes": Entry("Heroes", "knight")["Archetypes"]!.AsArray().Add(Entry("Heroes", "knight")["Archetypes"]![0]!.DeepClone()); break;
            case "keyword": Entry("Heroes", "rogue")["Faces"]![0]!["Keywords"] = new JsonArray("sparkle"); break;
            case "summon": Entry("Monsters", "boss_void")["Faces"]![2]!["SummonId"] = "monster_99"; break;
            case "party": content["StartingParty"]!.AsArray().Add("bard"); break;
            // Removing the sixth face leaves five, which is refused.
            case "faces": Entry("Heroes", "warrior")["Faces"]!.AsArray().RemoveAt(5); break;
        }
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => ContentCatalog.Load(content.ToJsonString())).Message);
    }

    [Fact]
    public void UnreadableContentIsRefused() =>
        Assert.StartsWith("The content is not readable:",
            Assert.Throws<InvalidDataException>(() => ContentCatalog.Load("{\"Heroes\": [{\"Role\": \"Bard\"}]}")).Message);

    /// <summary>
    /// Parses the embedded content.json into a new tree each call, so edits in one case never reach
    /// another.
    /// </summary>
    private static JsonObject DefaultContent()
    {
        using var stream = typeof(ContentCatalog).Assembly.GetManifestResourceStream("content.json")!;
        return JsonNode.Parse(stream)!.AsObject();
    }
}
