using Godot;
using System.Collections.Generic;

namespace Ixvolor.Game.Scenery;

/// <summary>One session's record of the hollow: who owns it, what was
/// built, and what decorates it.</summary>
public sealed class HollowInfo
{
    public string Owner { get; set; } = "";
    public List<string> Built { get; set; } = new();
    public List<string> Decor { get; set; } = new();
    public bool Color { get; set; }
}

/// <summary>The hollow's root node, spawn point and named spots.</summary>
public sealed class HollowLayout
{
    public Node3D Root;
    public Vector3 Spawn;
    /// <summary>
    /// Readonly, so the map is filled in place and never replaced.
    /// </summary>
    public readonly Dictionary<string, Transform3D> Spots = new();
}
