namespace Die.Core.Combat;

/// <summary>
/// Combat event: the card instance of a hero took damage while in a
/// counterattack stance and raised up to `Budget` shield on itself. Lets a
/// listener (tests, UI) observe the actual shield credit per damage hit.
/// </summary>
public sealed record CounterattackStanceEvent(
    string HeroId,
    string InstanceId,
    int ShieldGained,
    int Budget) : GameEvent;
