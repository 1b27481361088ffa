namespace Die.Core.Data;

/// <summary>
/// A piece of equipment that a hero can carry.
/// </summary>
public sealed record ItemDefinition(string Id, string Name, string Description);
