namespace Die.Core.Dice;

/// <summary>
/// What one ordered effect of a face does to each of its targets.
/// </summary>
public enum EffectKind
{
    Damage,
    Weaken
}

/// <summary>
/// One effect of a face; a face with effects applies them in order to each target instead of
/// the action its kind gives.
/// </summary>
public sealed record ActionEffect(EffectKind Kind, int Value);
