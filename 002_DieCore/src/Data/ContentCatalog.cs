using System.Text.Json;
using System.Text.Json.Serialization;
using Die.Core.Combat;

namespace Die.Core.Data;

/// <summary>
/// The game's content, read from the data file shipped with the library.
/// </summary>
public sealed class ContentCatalog
{
    public IReadOnlyList<HeroDefinition> Heroes { get; init; } = [];
    public IReadOnlyList<ItemDefinition> Items { get; init; } = [];
    public IReadOnlyList<string> StartingParty { get; init; } = [];

    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };

    public static ContentCatalog LoadDefault()
    {
        using var stream = typeof(ContentCatalog).Assembly.GetManifestResourceStream("content.json")
                           ?? throw new InvalidDataException("The default content is missing.");
        return JsonSerializer.Deserialize<ContentCatalog>(stream, JsonOptions)
               ?? throw new InvalidDataException("The default content is empty.");
    }

    public static ContentCatalog CreateDefault() => LoadDefault();

    public HeroDefinition GetHero(string id) => Heroes.FirstOrDefault(hero => hero.Id == id)
        ?? throw new KeyNotFoundException("Unknown hero class: " + id);

    public List<Hero> CreateStartingParty() =>
        StartingParty.Select((id, slot) => new Hero("hero_" + slot, GetHero(id))).ToList();
}
