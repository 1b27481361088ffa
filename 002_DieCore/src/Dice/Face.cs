namespace Die.Core.Dice;

/// <summary>
/// What a die face does when it is used.
/// </summary>
public enum FaceKind
{
    Blank,
    Attack,
    Damage,
    Hit,
    Single,
    Block,
    Shield,
    ShieldAndDamage,
    Heal,
    Cleanse,
    Mana,
    AddMana,
    Effect,
    KeywordAction,
    Pip,
    Run,
    Summon,
    Enrage,
    BossOmen,
    Invalid
}

/// <summary>
/// One side of a die: its kind, its value and the keywords that modify it.
/// </summary>
public sealed record Face(string Id, FaceKind Kind, int Value, string[] Keywords = null);
