/*
 * Immutable record that overrides equality so the hero ID list is compared element by element, not
 * by list reference.
 */
using System.Collections.Generic;
using System.Linq;

namespace Die.Core.Combat;

public sealed record RelayState(
    IReadOnlyList<string> EffectiveHeroIds,
    bool HasDamage,
    bool Ready,
    bool Used,
    string ProviderId,
    string InstanceId)
{
    /// <summary>
    /// List order matters: ["a","b"] and ["b","a"] make records unequal.
    /// </summary>
    public bool Equals(RelayState? other) => other is not null && HasDamage == other.HasDamage && Ready == other.Ready && Used == other.Used && ProviderId == other.ProviderId && InstanceId == other.InstanceId && EffectiveHeroIds.SequenceEqual(other.EffectiveHeroIds);
    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        hash.Add(HasDamage);
        hash.Add(Ready);
        hash.Add(Used);
        hash.Add(ProviderId);
        hash.Add(InstanceId);
        // Hashes each ID in list order, so records that Equals treats as equal also get equal
        // hashes.
        foreach (var item in EffectiveHeroIds) hash.Add(item);
        return hash.ToHashCode();
    }
}
