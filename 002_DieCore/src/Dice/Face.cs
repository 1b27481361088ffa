using System.Text.Json.Serialization;
using Die.Core.Combat;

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
    Effect,
    KeywordAction,
    Pip,
    Run,
    Summon,
    Enrage,
    BossOmen,
    Invalid,
    // Another name for Mana: a face that adds its value to the shared mana pool.
    AddMana = Mana
}

/// <summary>
/// One side of a die: its kind, its value, the keywords that modify it, the shape of what it
/// targets, its ordered effects (which replace the action its kind gives) and, for summoning faces, the monster it summons.
/// </summary>
public sealed record Face
{
    [JsonConstructor]
    public Face(string id, FaceKind kind, int value, string[]? keywords = null,
        TargetShape targeting = TargetShape.Single, ActionEffect[]? effects = null,
        string? summonId = null, int summonCount = 0)
    {
        Id = id;
        Kind = kind;
        Value = value;
        Keywords = keywords ?? [];
        Targeting = targeting;
        Effects = effects ?? [];
        SummonId = summonId;
        SummonCount = summonCount;
    }

    public string Id { get; init; }
    public FaceKind Kind { get; init; }
    public int Value { get; init; }
    public string[] Keywords { get; init; }
    public TargetShape Targeting { get; init; }
    public ActionEffect[] Effects { get; init; }
    public string? SummonId { get; init; }
    public int SummonCount { get; init; }
    /// <summary>Pips added on top of the value, such as a run modifier's monster face bonus.</summary>
    public int Bonus { get; init; }
    /// <summary>What the face is worth once its bonus is added.</summary>
    [JsonIgnore]
    public int Strength => Value + Bonus;
}
