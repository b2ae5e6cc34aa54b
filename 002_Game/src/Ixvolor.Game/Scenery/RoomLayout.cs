/*
 * Holds the results of building a procedural room as public mutable fields; Root and Nav use null!
 * and must be assigned before use, the lists are filled in place, and MillDir defaults to -Z.
 */
using System.Collections.Generic;
using Godot;

namespace Ixvolor.Game.Scenery;

/// <summary>Layout data of a procedural room.</summary>
public sealed class RoomLayout
{
    public Node3D Root = null!;
    public NavigationRegion3D Nav = null!;
    public readonly List<Vector3> Spawns = new();
    public readonly List<Vector3> Vents = new();
    public readonly List<Transform3D> DoorSlots = new();
    public Vector3 Entrance;
    public float EntranceYaw;
    public float Radius;
    public Vector3 Feature;
    public Vector3 MillDir = new(0f, 0f, -1f);
}
