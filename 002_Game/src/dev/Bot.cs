using Godot;

namespace Ixvolor.Game.Dev;

public partial class Bot : Node
{
}
