using Die.Core.Dice;

namespace Die.Core.Data;

/// <summary>
/// Hero classes made for tiers and parties that the catalog does not hold.
/// </summary>
public static class GeneratedHeroes
{
    /// <summary>
    /// Makes a class of the role at the tier: a copy, picked by the seed, of one of the role's
    /// promotable catalog classes of the highest tier up to the requested one, with one more pip
    /// on every non-blank face and two more maximum health for each tier above it.
    /// </summary>
    public static HeroDefinition Create(ContentCatalog catalog, HeroRole role, int tier, int seed, string id)
    {
        var ofRole = catalog.Heroes.Where(hero => hero.Role == role && !hero.CannotLevelUp).ToList();
        if (ofRole.Count == 0)
            throw new InvalidOperationException($"The catalog has no promotable {role} class to generate from.");
        var baseTier = ofRole.Where(hero => hero.Tier <= tier).Select(hero => hero.Tier)
            .DefaultIfEmpty(ofRole.Min(hero => hero.Tier)).Max();
        var candidates = ofRole.Where(hero => hero.Tier == baseTier).OrderBy(hero => hero.Id, StringComparer.Ordinal).ToList();
        var source = candidates[new System.Random(seed).Next(candidates.Count)];
        var growth = Math.Max(0, tier - source.Tier);
        return source with
        {
            Id = id,
            Tier = tier,
            MaxHealth = source.MaxHealth + 2 * growth,
            Faces = source.Faces.Select((face, side) => face with
            {
                Id = $"{id}_{side}",
                Value = face.Kind == FaceKind.Blank ? face.Value : face.Value + growth
            }).ToArray()
        };
    }
}
