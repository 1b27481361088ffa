/*
 * Loads the game's content from JSON and makes it available by id. LoadDefault reads the embedded
 * "content.json" resource into a string and hands it to Load. Load deserializes it, then runs
 * ContentValidation before returning, so any catalog it returns has passed every check. The Get
 * methods do a linear search by id and throw KeyNotFoundException when nothing matches.
 * CreateStartingParty turns the StartingParty class ids into Hero instances.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Die.Core.Combat;
using Die.Core.Run;

namespace Die.Core.Data;

/// <summary>
/// The game's content: keywords, hero classes, monsters, items, run modifiers and run events, read from the data file
/// shipped with the library and checked as it is loaded.
/// </summary>
public sealed class ContentCatalog
{
    public IReadOnlyList<KeywordDefinition> Keywords { get; init; } = [];
    public IReadOnlyList<HeroDefinition> Heroes { get; init; } = [];
    public IReadOnlyList<MonsterDefinition> Monsters { get; init; } = [];
    public IReadOnlyList<ItemDefinition> Items { get; init; } = [];
    public IReadOnlyList<string> StartingParty { get; init; } = [];
    public IReadOnlyList<RunModifierDefinition> Modifiers { get; init; } = [];
    public IReadOnlyList<RunEventDefinition> Events { get; init; } = [];

    /// <summary>
    /// Enums are read by name. This converter's defaults still accept plain numbers, so an
    /// out-of-range number can get through here; ContentValidation's Enum.IsDefined checks catch
    /// it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

    public static ContentCatalog LoadDefault()
    {
        using var stream = typeof(ContentCatalog).Assembly.GetManifestResourceStream("content.json")
                           ?? throw new InvalidDataException("The default content is missing.");
        using var reader = new StreamReader(stream);
        return Load(reader.ReadToEnd());
    }

    public static ContentCatalog CreateDefault() => LoadDefault();

    /// <summary>
    /// Reads content from its JSON form and checks it; invalid content throws an
    /// <see cref="InvalidDataException"/> that names what is wrong and where.
    /// </summary>
    public static ContentCatalog Load(string json)
    {
        ContentCatalog? catalog;
        try
        {
            // Malformed JSON or an unknown enum name raises JsonException. It is rewrapped so
            // every content problem reaches callers as InvalidDataException.
            catalog = JsonSerializer.Deserialize<ContentCatalog>(json, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The content is not readable: " + exception.Message, exception);
        }
        // Deserialize returns null when the whole text is the JSON literal null.
        if (catalog is null)
            throw new InvalidDataException("The content is empty.");
        ContentValidation.Validate(catalog);
        return catalog;
    }

    /// <summary>
    /// Validation makes ids unique within each section, so the first match is the only one.
    /// </summary>
    public HeroDefinition GetHero(string id) => Heroes.FirstOrDefault(hero => hero.Id == id)
        ?? throw new KeyNotFoundException("Unknown hero class: " + id);

    public MonsterDefinition GetMonster(string id) => Monsters.FirstOrDefault(monster => monster.Id == id)
        ?? throw new KeyNotFoundException("Unknown monster: " + id);

    public ItemDefinition GetItem(string id) => Items.FirstOrDefault(item => item.Id == id)
        ?? throw new KeyNotFoundException("Unknown item: " + id);

    public RunEventDefinition GetEvent(string id) => Events.FirstOrDefault(runEvent => runEvent.Id == id)
        ?? throw new KeyNotFoundException("Unknown run event: " + id);

    public KeywordDefinition GetKeyword(string id) => Keywords.FirstOrDefault(keyword => keyword.Id == id)
        ?? throw new KeyNotFoundException("Unknown keyword: " + id);

    /// <summary>
    /// The slot index makes the hero ids distinct: a party of two of the same class gets "hero_0"
    /// and "hero_1". Each id was checked against the hero classes, so GetHero does not throw for a
    /// loaded catalog.
    /// </summary>
    public List<Hero> CreateStartingParty() =>
        StartingParty.Select((id, slot) => new Hero("hero_" + slot, GetHero(id))).ToList();
}
