using Die.Core.Data;

namespace Die.Core.Run;

// The run's plan, drawn from its seed when it is created and then frozen in its checkpoint: the
// monsters of every node (the boss at the last) and the optional events between them.
public sealed partial class RunState
{
    /// <summary>
    /// Whether monsters can make a battle: one to <see cref="MaxEnemies"/> known monsters with
    /// at most one boss among them.
    /// </summary>
    public static EncounterLegality CheckEncounter(ContentCatalog catalog, IReadOnlyList<string> monsterIds)
    {
        if (monsterIds is null || monsterIds.Count is < 1 or > MaxEnemies)
            return new EncounterLegality(false, $"A battle holds 1 to {MaxEnemies} monsters.");
        var unknown = monsterIds.FirstOrDefault(id => catalog.Monsters.All(monster => monster.Id != id));
        if (unknown is not null) return new EncounterLegality(false, "Unknown monster: " + unknown);
        return monsterIds.Count(id => catalog.GetMonster(id).IsBoss) > 1
            ? new EncounterLegality(false, "A battle holds at most one boss.")
            : new EncounterLegality(true);
    }

    // Tiers 1 to 3 over the length of the run (the demo stays at tier 1).
    private int NodeTier(int index) =>
        Math.Min(IsDemo ? DemoRunRules.MonsterTier : 3, 1 + Math.Max(0, index) * 3 / NodeCount);

    // Two to three monsters of the node's tier, as many more as the difficulty adds and twice as
    // many for a party of more than five; the last node holds one boss of its tier. A text mod's
    // battles are its own.
    private EncounterPlanCheckpoint[] PlanEncounters()
    {
        if (_mod is not null)
            return _mod.Document.Scenario.Encounters.Select((encounter, index) => new EncounterPlanCheckpoint(index + 1,
                "text-mod", [.. encounter.Monsters], encounter.Monsters.Any(id => Catalog.GetMonster(id).IsBoss))).ToArray();
        var extra = RunDifficulties.Get(Modifiers.Difficulty).ExtraEnemies;
        var scale = _heroes.Count > 5 ? 2 : 1;
        return Enumerable.Range(0, NodeCount).Select(index =>
        {
            var random = new System.Random(Mix(Seed, index, 17));
            var boss = index == NodeCount - 1;
            var tier = NodeTier(index);
            var ranked = Catalog.Monsters.OrderBy(monster => monster.IsBoss != boss).ThenBy(monster => Math.Abs(monster.Tier - tier))
                .ThenBy(monster => monster.Id, StringComparer.Ordinal).ToArray();
            var pool = ranked.Where(monster => monster.IsBoss == ranked[0].IsBoss
                && Math.Abs(monster.Tier - tier) == Math.Abs(ranked[0].Tier - tier)).ToArray();
            var count = boss ? 1 : Math.Clamp((2 + index * 2 / NodeCount + extra) * scale, 1, MaxEnemies);
            var ids = Enumerable.Range(0, count).Select(_ => pool[random.Next(pool.Length)].Id).ToArray();
            return new EncounterPlanCheckpoint(index + 1, $"{Mode}/{Modifiers.Difficulty}/{tier}", ids, ranked[0].IsBoss);
        }).ToArray();
    }

    // An event at every fourth node from the third, never at the first or the boss node; none in
    // the demo, text mods, practice or trailer runs.
    private RunEventOffer[] PlanEvents()
    {
        if (IsDemo || _mod is not null || Mode is RunMode.Practice or RunMode.Scenario or RunMode.Trailer || Catalog.Events.Count == 0)
            return [];
        return Enumerable.Range(1, Math.Max(0, NodeCount - 2)).Where(index => index % 4 == 2)
            .Select(index => new RunEventOffer(Catalog.Events[new System.Random(Mix(Seed, index, 31)).Next(Catalog.Events.Count)].Id, index))
            .ToArray();
    }
}
