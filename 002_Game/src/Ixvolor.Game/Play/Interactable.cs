using Godot;
using System.Collections.Generic;

namespace Ixvolor.Game.Play;

/// Base for anything the player can interact with. Auto-registers
/// with the current World so the player knows what's in interact range.
public abstract partial class Interactable : Node3D
{
    public bool Enabled = true;
    public float Radius = 3f;
    public abstract string Prompt { get; }

    public abstract void Interact(PlayerController p);

    /// <summary>
    /// Registration is skipped when World.I is null on entering the tree, and a later World never
    /// picks this node up.
    /// </summary>
    public override void _EnterTree() { World.I?.Interactables.Add(this); }
    public override void _ExitTree() { World.I?.Interactables.Remove(this); }
}
