using Godot;

namespace Ixvolor.Game.Ui;

public partial class PauseMenu : Control
{
}
