// Stands in for the Godot engine: 3D nodes (transforms, camera, visuals that draw nothing), a physics world that is
// one flat floor at y = 0, and navigation without a map.
using System;
using System.Collections.Generic;
using Godot.Collections;

namespace Godot;

/// <summary>A node with a 3D transform, kept as position, Euler rotation (YXZ) and scale.</summary>
public class Node3D : Node
{
    private Vector3 _rotation, _scale = Vector3.One;
    private Basis? _basis;
    public Vector3 Position { get; set; }
    public Vector3 Rotation { get => _rotation; set { _rotation = value; _basis = null; } }
    public Vector3 RotationDegrees { get => Rotation * (180 / Mathf.Pi); set => Rotation = value * (Mathf.Pi / 180); }
    public Vector3 Scale { get => _scale; set { _scale = value; _basis = null; } }
    public bool Visible { get; set; } = true;

    /// <summary>Rotation times scale, cached until either changes.</summary>
    public Basis Basis
    {
        get => _basis ??= Scaled(Basis.FromEuler(_rotation), _scale);
        set { Scale = value.GetScale(); Rotation = value.Orthonormalized().GetEuler(); }
    }
    private static Basis Scaled(Basis r, Vector3 s) => new(r.X * s.X, r.Y * s.Y, r.Z * s.Z);
    public Transform3D Transform
    {
        get => new(Basis, Position);
        set { Basis = value.Basis; Position = value.Origin; }
    }

    private Node3D? Parent3D => GetParent() as Node3D;
    public Transform3D GlobalTransform
    {
        get => Parent3D is { } p ? p.GlobalTransform * Transform : Transform;
        set => Transform = Parent3D is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }
    public Vector3 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => Position = Parent3D is { } p ? p.GlobalTransform.AffineInverse() * value : value;
    }
    public Basis GlobalBasis
    {
        get => GlobalTransform.Basis;
        set { var g = GlobalTransform; g.Basis = value; GlobalTransform = g; }
    }

    /// <summary>Turns -Z toward <paramref name="target"/>, keeping the scale.</summary>
    public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
    {
        var origin = GlobalPosition;
        var scale = Scale;
        GlobalTransform = new Transform3D(Basis.LookingAt(target - origin, up, useModelFront), origin);
        Scale = scale;
    }

    public World3D GetWorld3D() => GetViewport().World;

    /// <summary>Visible itself and through every Node3D ancestor.</summary>
    internal bool IsShown()
    {
        for (Node? n = this; n is Node3D n3; n = n.GetParent()) if (!n3.Visible) return false;
        return true;
    }
}

/// <summary>A perspective camera; the viewport's current one is what the host's `screen` and `where` look through.</summary>
public class Camera3D : Node3D
{
    private bool _current;
    public uint CullMask { get; set; } = 1048575;
    public float Fov { get; set; } = 75;
    public float Near { get; set; } = 0.05f;
    public float Far { get; set; } = 4000;
    public bool Current
    {
        get => IsInsideTree() ? GetViewport().IsCurrent(this) : _current;
        set { _current = value; if (IsInsideTree()) GetViewport().MakeCurrent(this, value); }
    }
    internal override void OnTreeEnter() => GetViewport().AddCamera(this, _current);
    internal override void OnTreeExit() => GetViewport().RemoveCamera(this);

    /// <summary>Where a world point falls on the window, by a perspective projection with a vertical field of view.</summary>
    public Vector2 UnprojectPosition(Vector3 worldPoint)
    {
        var p = GlobalTransform.AffineInverse() * worldPoint;
        var size = Viewport.WindowSize;
        float f = 1 / MathF.Tan(Mathf.DegToRad(Fov) / 2), depth = -p.Z;
        return new((p.X * f * size.Y / size.X / depth + 1) / 2 * size.X, (1 - p.Y * f / depth) / 2 * size.Y);
    }
}

/// <summary>Anything drawn in 3D.</summary>
public class VisualInstance3D : Node3D
{
    public uint Layers { get; set; } = 1;
}

/// <summary>Drawn geometry with its material and shadow settings.</summary>
public class GeometryInstance3D : VisualInstance3D
{
    public enum ShadowCastingSetting : long { Off = 0, On = 1, ShadowsOnly = 3 }
    private readonly System.Collections.Generic.Dictionary<string, Variant> _params = new();
    public ShadowCastingSetting CastShadow { get; set; } = ShadowCastingSetting.On;
    public Aabb CustomAabb { get; set; }
    public float ExtraCullMargin { get; set; }
    public Material MaterialOverride { get; set; } = null!;
    public float Transparency { get; set; }
    public void SetInstanceShaderParameter(StringName name, Variant value) => _params[name] = value;
}

public class MeshInstance3D : GeometryInstance3D
{
    public Mesh Mesh { get; set; } = null!;
}

public class MultiMeshInstance3D : GeometryInstance3D
{
    public MultiMesh Multimesh { get; set; } = null!;
}

/// <summary>Text in the 3D world; the host's `screen` lists those in front of the camera.</summary>
public class Label3D : GeometryInstance3D
{
    public string Text { get; set; } = "";
    public BaseMaterial3D.BillboardModeEnum Billboard { get; set; }
    public bool FixedSize { get; set; }
    public Font Font { get; set; } = null!;
    public int FontSize { get; set; } = 32;
    public Color Modulate { get; set; } = Colors.White;
    public bool NoDepthTest { get; set; }
    public Color OutlineModulate { get; set; } = new(0, 0, 0);
    public int OutlineRenderPriority { get; set; } = -1;
    public int OutlineSize { get; set; } = 12;
    public float PixelSize { get; set; } = 0.005f;
    public int RenderPriority { get; set; }
}

public class Light3D : VisualInstance3D
{
    public float LightAngularDistance { get; set; }
    public Color LightColor { get; set; } = Colors.White;
    public float LightEnergy { get; set; } = 1;
    public float ShadowBlur { get; set; } = 1;
    public bool ShadowEnabled { get; set; }
}

public class DirectionalLight3D : Light3D
{
    public enum ShadowMode : long { Parallel2Splits = 1 }
    public float DirectionalShadowMaxDistance { get; set; } = 100;
    public ShadowMode DirectionalShadowMode { get; set; }
}

public class OmniLight3D : Light3D
{
    public float OmniRange { get; set; } = 5;
}

public class WorldEnvironment : Node
{
    public Environment Environment { get; set; } = null!;
}

/// <summary>A physics object with its layers.</summary>
public class CollisionObject3D : Node3D
{
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;
}

public class StaticBody3D : CollisionObject3D { }

public class CollisionShape3D : Node3D
{
    public Shape3D Shape { get; set; } = null!;
}

/// <summary>A body moved by code: it moves by Velocity and stops on the floor at y = 0; there are no walls.</summary>
public class CharacterBody3D : CollisionObject3D
{
    private bool _onFloor;
    public Vector3 Velocity { get; set; }
    public float FloorMaxAngle { get; set; } = 0.785398f;
    public float FloorSnapLength { get; set; } = 0.1f;

    public bool MoveAndSlide()
    {
        var tree = GetTree();
        double dt = tree == null || tree.InPhysics ? SceneTree.PhysicsStep : tree.ProcessDelta;
        var p = GlobalPosition + Velocity * (float)dt;
        _onFloor = p.Y <= 0 && Velocity.Y <= 0;
        if (_onFloor) { p.Y = 0; Velocity = Velocity with { Y = 0 }; }
        GlobalPosition = p;
        return _onFloor;
    }

    public bool IsOnFloor() => _onFloor;
    public bool IsOnWall() => false;
    public int GetSlideCollisionCount() => _onFloor ? 1 : 0;
    public KinematicCollision3D GetSlideCollision(int slideIdx) => new();
}

/// <summary>A contact from MoveAndSlide: always the floor.</summary>
public class KinematicCollision3D : GodotObject
{
    public GodotObject GetCollider(int collisionIndex = 0) => PhysicsDirectSpaceState3D.Floor;
    public Vector3 GetNormal(int collisionIndex = 0) => Vector3.Up;
}

/// <summary>The 3D world of a viewport.</summary>
public class World3D : Resource
{
    public PhysicsDirectSpaceState3D DirectSpaceState { get; } = new();
}

/// <summary>Queries against the physics world: only the floor plane y = 0 (on layer 1) can be hit.</summary>
public class PhysicsDirectSpaceState3D : GodotObject
{
    internal static readonly StaticBody3D Floor = new() { Name = "Floor" };

    public Collections.Dictionary IntersectRay(PhysicsRayQueryParameters3D parameters)
    {
        var hit = new Collections.Dictionary();
        var (from, to) = (parameters.From, parameters.To);
        if ((parameters.CollisionMask & 1) == 0 || (from.Y >= 0) == (to.Y >= 0)) return hit;
        hit["position"] = from + (to - from) * (from.Y / (from.Y - to.Y));
        hit["normal"] = from.Y >= 0 ? Vector3.Up : Vector3.Down;
        hit["collider"] = Variant.From(Floor);
        return hit;
    }

    public Array<Collections.Dictionary> IntersectShape(PhysicsShapeQueryParameters3D parameters, int maxResults = 32) => new();
}

public class PhysicsRayQueryParameters3D : GodotObject
{
    internal Vector3 From, To;
    internal uint CollisionMask;
    public static PhysicsRayQueryParameters3D Create(Vector3 from, Vector3 to, uint collisionMask = 4294967295, Array<Rid> exclude = null!) =>
        new() { From = from, To = to, CollisionMask = collisionMask };
}

public class PhysicsShapeQueryParameters3D : GodotObject
{
    public uint CollisionMask { get; set; } = 4294967295;
    public Resource Shape { get; set; } = null!;
    public Transform3D Transform { get; set; } = Transform3D.Identity;
}

/// <summary>Pathfinding helper; with no navigation map it leads straight to the target.</summary>
public class NavigationAgent3D : Node
{
    public bool AvoidanceEnabled { get; set; }
    public float Height { get; set; } = 1;
    public float PathDesiredDistance { get; set; } = 1;
    public float Radius { get; set; } = 0.5f;
    public float TargetDesiredDistance { get; set; } = 1;
    public Vector3 TargetPosition { get; set; }
    public Rid GetNavigationMap() => default;
    public Vector3 GetNextPathPosition() => TargetPosition;
}

public class NavigationRegion3D : Node3D
{
    public NavigationMesh NavigationMesh { get; set; } = null!;
    public void BakeNavigationMesh(bool onThread = true) { }
}
