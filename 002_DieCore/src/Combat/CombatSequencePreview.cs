namespace Die.Core.Combat;

/// <summary>
/// A future combat prefix plus the forecast and next-decision boundary after that prefix.
/// </summary>
public sealed record CombatSequencePreview(
    CombatSequencePrefix Prefix,
    CombatForecast Forecast,
    CombatSequenceBoundary Boundary);
