using Godot;

namespace Ixvolor.Game.Play;

public partial class Projectiles : Node3D
{
}
