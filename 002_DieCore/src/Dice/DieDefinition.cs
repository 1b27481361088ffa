namespace Die.Core.Dice;

/// <summary>
/// The faces a die is made of, in side order.
/// </summary>
public sealed record DieDefinition
{
    public DieDefinition(string id, IEnumerable<Face> faces)
    {
        Id = id;
        Faces = faces.ToArray();
    }

    public string Id { get; }
    public Face[] Faces { get; }
}
