using Die.Core.Data;

namespace Die.Core.Run;

/// <summary>
/// What accepting a run event does: a challenge gives its items now and adds its monsters to the
/// next battle; a treasure only gives its items.
/// </summary>
public enum RunEventKind
{
    Challenge,
    Treasure
}

/// <summary>
/// An optional event of the content, offered between battles.
/// </summary>
public sealed record RunEventDefinition
{
    public string Id { get; init; } = "";
    public RunEventKind Kind { get; init; }
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public string[] ItemIds { get; init; } = [];
    public string[] MonsterIds { get; init; } = [];
}

/// <summary>
/// The event a run offers before the battle of a node, with its items and the monsters it adds
/// (as the content defines them, without the run's modifiers).
/// </summary>
public sealed record RunEvent(string Id, RunEventKind Kind, string Name, string Description, int NodeIndex,
    ItemDefinition[] Items, MonsterDefinition[] AdditionalEnemies);
