namespace Die.Core.Data;

/// <summary>
/// A keyword that faces can carry, with the rule it adds.
/// </summary>
public sealed record KeywordDefinition(string Id, string Name, string Description);
