namespace Die.Core.Combat;

/// <summary>
/// The kinds of boss mechanic: first the mechanics the bosses are built on, then the beats and
/// effects those mechanics play out as.
/// </summary>
public enum BossMechanicKind
{
    HuntPincer,
    RoyalJelly,
    SoulCage,
    TripleBell,
    BogArm,
    SilkCocoon,
    IncenseMask,
    MirrorShard,
    EmberFlame,
    RoyalSeal,
    WagerDie,
    PlagueCrown,
    ClockGear,
    BoundedCore,

    AllInFate,
    Axiom,
    BloodVeil,
    BogEmbrace,
    BrokenSeal,
    CaptureBeat,
    CitadelOath,
    Constrict,
    CoreEruption,
    CursedWager,
    Decree,
    DensityShell,
    DepthPressure,
    Dim,
    DissolvingBody,
    DoomEscape,
    EmberCaravan,
    Endure,
    FinalPart,
    FuelAssault,
    HaunterRetreat,
    JellyPanic,
    Judgment,
    LashOut,
    MaddeningTick,
    Marivale,
    Nyvrrc,
    PenanceTremor,
    Predation,
    PreyRelease,
    RellicksHunt,
    ResonantReply,
    Sharpen,
    SiegeBell,
    SilkBindings,
    SpentPlague,
    SubstrateBarrage,
    SurfaceFear,
    WebMother,
    ZeroFill,

    // Other names the effects code gives a boss's own mechanic: the same kind.
    BellToll = TripleBell,
    BronzeCandidate = TripleBell,
    MarshAngels = RoyalJelly,
    SwellAndSplit = RoyalJelly,
    // The silk cocoon's web, which holds its hero in place.
    MovePenalty = SilkCocoon,
    // The mirror's echo: the boss details name its first echo target.
    SummonMinion = MirrorShard,
    Skorn = SoulCage,
    Soulbind = SoulCage,
    ShadowBolt = HuntPincer
}
