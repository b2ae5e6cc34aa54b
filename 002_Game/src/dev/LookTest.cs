using Godot;

namespace Ixvolor.Game.Dev;

public partial class LookTest : Node
{
}
