using System.Text.Json;
using Die.Core.Combat;
using Die.Core.Data;

namespace Die.Core.Run;

/// <summary>
/// One adventure: its party, its progress through the nodes and its outcome. Saved and loaded
/// whole as a <see cref="RunCheckpoint"/>.
/// </summary>
public sealed class RunState
{
    private readonly List<Hero> _heroes;
    private RunCheckpoint _checkpoint;
    private RunHistoryCheckpoint _history;

    public RunState(int seed, IReadOnlyList<Hero> heroes, ContentCatalog catalog, int nodeCount)
    {
        Catalog = catalog;
        Seed = seed;
        NodeCount = nodeCount;
        _heroes = heroes.ToList();
        _checkpoint = new RunCheckpoint(seed, nodeCount, 0, [], [], [], false, false, false, false, []);
        _history = new RunHistoryCheckpoint(1, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow,
            ToCheckpoint(), new RunStatistics());
    }

    private RunState(RunCheckpoint checkpoint, ContentCatalog catalog)
    {
        Catalog = catalog;
        _checkpoint = checkpoint;
        _history = checkpoint.History;
        Seed = checkpoint.Seed;
        NodeCount = checkpoint.NodeCount;
        CurrentNodeIndex = checkpoint.CurrentNodeIndex;
        IsComplete = checkpoint.IsComplete;
        IsDefeated = checkpoint.IsDefeated;
        var classes = (checkpoint.GeneratedClasses ?? []).Concat(checkpoint.FrozenRoster?.Heroes ?? []).ToList();
        _heroes = checkpoint.Heroes.Select(saved => new Hero(saved.Id,
            classes.FirstOrDefault(definition => definition.Id == saved.ClassId) ?? catalog.GetHero(saved.ClassId))
        {
            Health = saved.Health
        }).ToList();
    }

    public ContentCatalog Catalog { get; }
    public int Seed { get; }
    public int NodeCount { get; }
    public int CurrentNodeIndex { get; private set; }
    public bool IsComplete { get; private set; }
    public bool IsDefeated { get; private set; }
    public IReadOnlyList<Hero> Heroes => _heroes;
    public string HistoryRunId => _history?.RunId;

    public string SaveCheckpointJson() => JsonSerializer.Serialize(ToCheckpoint());

    public static RunState LoadCheckpointJson(string json, ContentCatalog catalog)
    {
        var checkpoint = JsonSerializer.Deserialize<RunCheckpoint>(json)
                         ?? throw new InvalidDataException("The checkpoint is empty.");
        if (checkpoint.Heroes is null || checkpoint.NodeCount < 1
            || checkpoint.CurrentNodeIndex < 0 || checkpoint.CurrentNodeIndex > checkpoint.NodeCount)
            throw new InvalidDataException("Invalid checkpoint.");
        return new RunState(checkpoint, catalog);
    }

    private RunCheckpoint ToCheckpoint() => _checkpoint with
    {
        Seed = Seed,
        NodeCount = NodeCount,
        CurrentNodeIndex = CurrentNodeIndex,
        IsComplete = IsComplete,
        IsDefeated = IsDefeated,
        Heroes = _heroes.Select(hero => new HeroCheckpoint(hero.Id, hero.ClassId, hero.Health)).ToArray(),
        History = _history
    };
}
