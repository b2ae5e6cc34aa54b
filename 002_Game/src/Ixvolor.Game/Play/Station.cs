using Godot;

namespace Ixvolor.Game.Play;

/// A workstation. Runs a handler on interact.
public partial class Station : Interactable
{
    public string Text = "";
    public override string Prompt => Text;
    /// <summary>
    /// When OnUse is unset, interacting does nothing and throws nothing.
    /// </summary>
    public System.Action<PlayerController>? OnUse;
    public override void Interact(PlayerController p) { OnUse?.Invoke(p); }
}
