using Godot;

namespace Ixvolor.Game.Play
{
    public partial class World : Node3D
    {
    }
}
