using Die.Core.Random;

namespace Die.Core.Dice;

/// <summary>
/// A die in play: its faces, the side it shows once rolled, and whether the player keeps it out
/// of rerolls.
/// </summary>
public sealed class Die(DieDefinition definition)
{
    public DieDefinition Definition { get; private set; } = definition;
    public Face[] Faces => Definition.Faces;
    /// <summary>The side showing, or null before the first roll.</summary>
    public int? CurrentFaceIndex { get; set; }
    public Face? CurrentFace => CurrentFaceIndex is int side && side < Faces.Length ? Faces[side] : null;
    public bool IsLocked { get; set; }

    public Face Roll(IRandomSource random)
    {
        CurrentFaceIndex = random.Next(Faces.Length);
        return CurrentFace!;
    }

    /// <summary>Changes the faces; the side showing stays when the new die has it.</summary>
    public void ReplaceDefinition(DieDefinition definition)
    {
        Definition = definition;
        if (CurrentFaceIndex >= Faces.Length) CurrentFaceIndex = null;
    }

    internal void CopyFrom(Die other) =>
        (Definition, CurrentFaceIndex, IsLocked) = (other.Definition, other.CurrentFaceIndex, other.IsLocked);
}
