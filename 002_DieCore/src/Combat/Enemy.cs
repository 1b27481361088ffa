using Die.Core.Data;
using Die.Core.Dice;
using DieType = Die.Core.Dice.Die;

namespace Die.Core.Combat;

/// <summary>
/// What an enemy brings besides its die: a protected back-row place (only ranged faces reach it
/// while an unprotected enemy lives), a starting shield, health marks below which it becomes
/// invulnerable, a shield each round start, running away when it is the last enemy, starting
/// regeneration, and its structured rules.
/// </summary>
public sealed class EnemyTraits(bool isProtected = false, int shield = 0, int[]? invulnerableAtHealth = null,
    int roundStartShield = 0, bool fleesWhenAlone = false, int regeneration = 0, EnemyRules? rules = null)
{
    public bool IsProtected { get; } = isProtected;
    public int Shield { get; } = shield;
    public int[] InvulnerableAtHealth { get; } = invulnerableAtHealth ?? [];
    public int RoundStartShield { get; } = roundStartShield;
    public bool FleesWhenAlone { get; } = fleesWhenAlone;
    public int Regeneration { get; } = regeneration;
    public EnemyRules Rules { get; } = rules ?? new EnemyRules();
}

/// <summary>
/// An enemy in battle: a monster, a summon or a boss's part, with its intent for the round. It
/// starts with its traits' shield and regeneration and its rules' poison.
/// </summary>
public sealed class Enemy : Combatant
{
    public Enemy(string id, string name, int health, DieType die, EnemyTraits? traits = null,
        string? definitionId = null, string? bossOwnerId = null) : base(id, name, health, die)
    {
        DefinitionId = definitionId;
        Traits = traits ?? new EnemyTraits();
        BossOwnerId = bossOwnerId;
        Shield = Traits.Shield;
        AddStatus("poison", Traits.Rules.InitialPoison);
        AddStatus("regeneration", Traits.Regeneration);
    }

    public string? DefinitionId { get; }
    public EnemyTraits Traits { get; }
    /// <summary>The face its die shows, unless it already acted or was stunned this round.</summary>
    public Face? Intent => Resting ? null : Die.CurrentFace;
    public bool IsInvulnerable { get; internal set; }
    public bool HasFled { get; internal set; }
    public override bool IsAlive => base.IsAlive && !HasFled;
    /// <summary>The boss this unit belongs to: a part, or a minion it summoned.</summary>
    public string? BossOwnerId { get; internal set; }
    public BossPartKind? BossPart { get; init; }
    /// <summary>The hero a cocoon holds.</summary>
    public string? BoundHeroId { get; init; }
    /// <summary>The round at whose end the part resolves; 0 when it never does.</summary>
    public int PartExpiresRound { get; init; }
    internal bool Resting;
    internal int Hits;
    /// <summary>Health cells (bits 0-31) and boss thresholds (bits 32-63) already crossed.</summary>
    internal long Crossed;

    /// <summary>
    /// An enemy of a monster kind, with a run's bonuses: more maximum health, more pips on every
    /// face and a shield at each round start.
    /// </summary>
    public static Enemy FromDefinition(MonsterDefinition definition, string id, int maxHealthBonus = 0,
        int faceBonus = 0, int roundStartShield = 0) =>
        new(id, definition.Name, definition.MaxHealth + maxHealthBonus,
            new DieType(new DieDefinition(definition.Id, definition.Faces.Select(face => face with { Bonus = face.Bonus + faceBonus }))),
            new EnemyTraits(roundStartShield: roundStartShield, rules: definition.Rules), definition.Id);

    internal override void Restore(Combatant from)
    {
        base.Restore(from);
        var enemy = (Enemy)from;
        (Resting, IsInvulnerable, HasFled, Hits, Crossed) = (enemy.Resting, enemy.IsInvulnerable, enemy.HasFled, enemy.Hits, enemy.Crossed);
    }
}
