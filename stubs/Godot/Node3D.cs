// Stand-in for the Godot engine's C# API (no renderer, no physics solver, no sound): 3D nodes, the
// camera's projection, and rigid bodies that fall, bounce on boxes and call _IntegrateForces.
namespace Godot;

public partial class Node3D : Node
{
    Transform3D _transform = Transform3D.Identity;
    public Transform3D Transform { get => _transform; set => _transform = value; }
    public Vector3 Position { get => _transform.Origin; set => _transform.Origin = value; }
    public Basis Basis { get => _transform.Basis; set => _transform.Basis = value; }
    public Quaternion Quaternion { get => _transform.Basis.GetRotationQuaternion(); set => _transform.Basis = new Basis(value); }
    public bool Visible { get; set; } = true;

    /// <summary>The transform up through the Node3D parents.</summary>
    internal Transform3D GlobalTransform
    {
        get => GetParent() is Node3D parent ? parent.GlobalTransform * _transform : _transform;
        set => _transform = GetParent() is Node3D parent ? parent.GlobalTransform.AffineInverse() * value : value;
    }

    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var global = GlobalTransform;
        var direction = target - global.Origin;
        global.Basis = Basis.LookingAt(useModelFront ? -direction : direction, up ?? Vector3.Up);
        GlobalTransform = global;
    }
}

/// <summary>Projects through the viewport it renders to (75° vertical field of view in perspective).</summary>
public partial class Camera3D : Node3D
{
    public enum ProjectionType : long { Perspective, Orthogonal, Frustum }
    public enum KeepAspectEnum : long { Width, Height }
    /// <summary>
    /// The field of view is fixed here, whereas Godot's Camera3D exposes it as the Fov property,
    /// which defaults to 75 degrees.
    /// </summary>
    const float Fov = 75;
    public ProjectionType Projection { get; set; }
    public KeepAspectEnum KeepAspect { get; set; } = KeepAspectEnum.Height;
    public float Size { get; set; } = 1;
    public float Near { get; set; } = .05f;
    public float Far { get; set; } = 4000;
    public bool Current { get; set; }

    Vector2 ViewportSize() { Vector2 size = GetViewport()?.ViewSize ?? default; return new(Math.Max(1, size.X), Math.Max(1, size.Y)); }
    /// <summary>
    /// Frustum is projected as perspective here, whereas Godot builds it from Size and a frustum
    /// offset.
    /// </summary>
    bool Orthogonal => Projection == ProjectionType.Orthogonal;

    // Half the view's extent: of the view volume when orthogonal, at unit depth in perspective.
    Vector2 HalfExtents()
    {
        Vector2 size = ViewportSize();
        float aspect = size.X / size.Y, half = Orthogonal ? Size / 2 : MathF.Tan(Fov * MathF.PI / 360);
        return KeepAspect == KeepAspectEnum.Height ? new(half * aspect, half) : new(half, half / aspect);
    }

    Vector3 ViewPoint(Vector2 screenPoint)
    {
        Vector2 size = ViewportSize(), half = HalfExtents();
        return new((screenPoint.X / size.X * 2 - 1) * half.X, (1 - screenPoint.Y / size.Y * 2) * half.Y, Orthogonal ? -Near : -1);
    }

    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        Vector3 local = GlobalTransform.AffineInverse() * worldPoint;
        Vector2 half = HalfExtents(), size = ViewportSize();
        float depth = Orthogonal ? 1 : -local.Z;
        return new((local.X / depth / half.X + 1) / 2 * size.X, (1 - local.Y / depth / half.Y) / 2 * size.Y);
    }

    public Vector3 ProjectRayOrigin(Vector2 screenPoint) => Orthogonal ? GlobalTransform * ViewPoint(screenPoint) : GlobalTransform.Origin;
    public Vector3 ProjectRayNormal(Vector2 screenPoint) => (GlobalTransform.Basis * (Orthogonal ? new Vector3(0, 0, -1) : ViewPoint(screenPoint))).Normalized();
}

public partial class CollisionObject3D : Node3D
{
    public uint CollisionLayer { get; set; } = 1;
    internal uint CollisionMask = 1;

    /// <summary>World-space box around its box shapes; null without one.</summary>
    internal (Vector3 Min, Vector3 Max)? Bounds()
    {
        (Vector3 Min, Vector3 Max)? bounds = null;
        foreach (var shape in GetChildren().OfType<CollisionShape3D>())
        {
            // Shapes other than BoxShape3D are skipped, so a body without a box never collides
            // here, whereas Godot collides every shape type.
            if (shape.Shape is not BoxShape3D box) continue;
            var transform = GlobalTransform * shape.Transform;
            Vector3 half = box.Size * .5f, extent = default;
            for (int axis = 0; axis < 3; axis++)
                extent[axis] = MathF.Abs(transform.Basis.X[axis]) * half.X + MathF.Abs(transform.Basis.Y[axis]) * half.Y + MathF.Abs(transform.Basis.Z[axis]) * half.Z;
            Vector3 min = transform.Origin - extent, max = transform.Origin + extent;
            if (bounds is (var oldMin, var oldMax))
                for (int axis = 0; axis < 3; axis++) { min[axis] = Math.Min(min[axis], oldMin[axis]); max[axis] = Math.Max(max[axis], oldMax[axis]); }
            bounds = (min, max);
        }
        return bounds;
    }
}

public partial class PhysicsBody3D : CollisionObject3D { }
public partial class StaticBody3D : PhysicsBody3D { }

public partial class RigidBody3D : PhysicsBody3D
{
    public delegate void BodyEnteredEventHandler(Node body);
    public bool ContactMonitor { get; set; }
    public bool ContinuousCd { get; set; }
    public bool Freeze { get; set; }
    public bool LockRotation { get; set; }
    public bool Sleeping { get; set; }
    public float AngularDamp { get; set; }
    public float GravityScale { get; set; } = 1;
    public float LinearDamp { get; set; }
    public float Mass { get; set; } = 1;
    public int MaxContactsReported { get; set; }
    public PhysicsMaterial PhysicsMaterialOverride { get; set; }
    public Vector3 AngularVelocity { get; set; }
    public Vector3 LinearVelocity { get; set; }
    public event BodyEnteredEventHandler BodyEntered;
    public virtual void _IntegrateForces(PhysicsDirectBodyState3D state) { }
    internal HashSet<CollisionObject3D> Contacts = new();
    internal void RaiseBodyEntered(Node body) { if (BodyEntered != null) Loop.Guard(() => BodyEntered(body)); EmitSignal("body_entered"); }
}

public partial class CollisionShape3D : Node3D
{
    public Shape3D Shape { get; set; }
}

public partial class Shape3D : Resource
{
    public float Margin { get; set; } = .04f;
}

public partial class BoxShape3D : Shape3D
{
    public Vector3 Size { get; set; } = new(1, 1, 1);
}

public partial class PhysicsMaterial : Resource
{
    public float Bounce { get; set; }
    public float Friction { get; set; } = 1;
}

public partial class PhysicsDirectBodyState3D : GodotObject
{
    public float Step { get; internal set; }
    public Transform3D Transform { get; set; }
    public Vector3 LinearVelocity { get; set; }
    public Vector3 AngularVelocity { get; set; }
}

/// <summary>
/// Not a solver: each awake, unfrozen rigid body gets gravity and damping, its _IntegrateForces, then moves;
/// an overlap with another body's boxes pushes it out along the shallowest axis and bounces that velocity.
/// </summary>
internal static class PhysicsWorld
{
    const float Gravity = 9.8f, DefaultDamp = .1f, RestSpeed = .5f;

    internal static void Step(List<Node> nodes, float delta)
    {
        var bodies = nodes.OfType<CollisionObject3D>().Where(body => body.IsInsideTree() && body.CanProcess()).ToList();
        foreach (var body in bodies.OfType<RigidBody3D>())
        {
            if (body.Freeze || body.Sleeping) { body.Contacts.Clear(); continue; }
            var state = new PhysicsDirectBodyState3D
            {
                Step = delta, Transform = body.GlobalTransform,
                LinearVelocity = (body.LinearVelocity + new Vector3(0, -Gravity * body.GravityScale * delta, 0)) * Math.Max(0, 1 - (DefaultDamp + body.LinearDamp) * delta),
                AngularVelocity = body.AngularVelocity * Math.Max(0, 1 - (DefaultDamp + body.AngularDamp) * delta),
            };
            if (body.Overrides(nameof(RigidBody3D._IntegrateForces))) Loop.Guard(() => body._IntegrateForces(state));
            var transform = state.Transform;
            float spin = state.AngularVelocity.Length();
            if (!body.LockRotation && spin > 0) transform.Basis = new Basis(state.AngularVelocity, spin * delta) * transform.Basis;
            transform.Origin += state.LinearVelocity * delta;
            body.GlobalTransform = transform;
            body.LinearVelocity = state.LinearVelocity;
            body.AngularVelocity = state.AngularVelocity;
            Collide(body, bodies);
        }
    }

    static void Collide(RigidBody3D body, List<CollisionObject3D> bodies)
    {
        var touching = new HashSet<CollisionObject3D>();
        var viewport = body.GetViewport();
        foreach (var other in bodies)
        {
            if (other == body || (body.CollisionMask & other.CollisionLayer) == 0 && (other.CollisionMask & body.CollisionLayer) == 0 || other.GetViewport() != viewport) continue;
            if (body.Bounds() is not (var min, var max) || other.Bounds() is not (var otherMin, var otherMax)) continue;
            int axis = -1;
            float depth = float.MaxValue;
            for (int index = 0; index < 3; index++)
            {
                float overlap = Math.Min(max[index], otherMax[index]) - Math.Max(min[index], otherMin[index]);
                if (overlap <= 0) { axis = -1; break; }
                if (overlap < depth) { depth = overlap; axis = index; }
            }
            if (axis < 0) continue;
            touching.Add(other);
            float side = min[axis] + max[axis] < otherMin[axis] + otherMax[axis] ? -1 : 1;
            var transform = body.GlobalTransform;
            var push = Vector3.Zero;
            push[axis] = side * depth * (other is RigidBody3D { Freeze: false } ? .5f : 1);
            transform.Origin += push;
            body.GlobalTransform = transform;
            var velocity = body.LinearVelocity;
            if (velocity[axis] * side < 0)
            {
                // Only this body's own material sets bounce and friction, whereas Godot also takes
                // the other body's material into account.
                velocity[axis] *= -(body.PhysicsMaterialOverride?.Bounce ?? 0);
                if (Math.Abs(velocity[axis]) < RestSpeed) velocity[axis] = 0;
                float keep = Math.Max(0, 1 - (body.PhysicsMaterialOverride?.Friction ?? 1) * .1f);
                for (int index = 0; index < 3; index++) if (index != axis) velocity[index] *= keep;
            }
            body.LinearVelocity = velocity;
        }
        if (body.ContactMonitor && body.MaxContactsReported > 0)
            foreach (var other in touching) if (!body.Contacts.Contains(other)) body.RaiseBodyEntered(other);
        body.Contacts = touching;
    }
}
