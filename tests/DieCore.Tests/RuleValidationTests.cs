/*
 * Unit checks for the validators of combat rules and archetype components, and for value equality
 * of relay states; each test builds values in memory and expects either a silent return or a
 * thrown exception.
 */
using Die.Core.Combat;
using Die.Core.Data;
using Xunit;

namespace Die.Core.Tests;

public class RuleValidationTests
{
    [Fact]
    public void CombatRuleCapsAreValidated()
    {
        // A default rule passes, and caps of 3 and 3 are accepted, so RoundCap may equal ActionCap
        // but must not fall below it.
        new CombatRuleDefinition().Validate();
        new CombatRuleDefinition { RoundCap = 3, ActionCap = 3 }.Validate();
        Assert.Throws<ArgumentException>(() => new CombatRuleDefinition { RoundCap = 2, ActionCap = 3 }.Validate());
        Assert.Throws<ArgumentException>(() => new CombatRuleDefinition { Id = " " }.Validate());
        Assert.Throws<ArgumentException>(() => new CombatRuleDefinition { Kind = (CombatRuleKind)9 }.Validate());
        // A RoundCap of 101 must be refused even though it is above ActionCap.
        Assert.Throws<ArgumentException>(() => new CombatRuleDefinition { RoundCap = 101, ActionCap = 3 }.Validate());
    }

    [Fact]
    public void ArchetypeComponentsMustBeDistinctAndKnown()
    {
        // A null list passes; the second argument only prefixes the error message, as the "dup: "
        // text shows.
        ArchetypeComponent.Validate(null, "none");
        ArchetypeComponent.Validate([new() { Archetype = ArchetypeId.ManaCasting, Roles = [ArchetypeComponentRole.Payoff] }], "ok");
        var duplicate = new ArchetypeComponent { Roles = [ArchetypeComponentRole.Starter] };
        Assert.Equal("dup: Expected distinct known archetypes.",
            Assert.Throws<InvalidDataException>(() => ArchetypeComponent.Validate([duplicate, duplicate], "dup")).Message);
        Assert.Throws<InvalidDataException>(() => ArchetypeComponent.Validate([new() { Roles = [] }], "empty"));
        Assert.Throws<InvalidDataException>(() => ArchetypeComponent.Validate(
            [new() { Roles = [ArchetypeComponentRole.Bridge, ArchetypeComponentRole.Bridge] }], "roles"));
    }

    [Fact]
    public void RelayStatesCompareHeroIdsByContentAndOrder()
    {
        // Only the hero id list varies between relays built here, so equality and hash code follow
        // its contents and order; the with copy shows Ready also takes part.
        RelayState Relay(params string[] ids) => new(ids.ToList(), true, false, false, "provider", "instance");
        Assert.Equal(Relay("a", "b"), Relay("a", "b"));
        Assert.Equal(Relay("a", "b").GetHashCode(), Relay("a", "b").GetHashCode());
        Assert.NotEqual(Relay("a", "b"), Relay("b", "a"));
        Assert.NotEqual(Relay("a"), Relay("a") with { Ready = true });
    }
}
