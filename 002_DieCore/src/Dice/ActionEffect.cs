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
/// One effect of a face, applied in order after the face's own action.
/// </summary>
public sealed record ActionEffect(EffectKind Kind, int Value);
