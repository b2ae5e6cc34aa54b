// Stands in for the Godot engine's source generator: the MethodName names of the game's RPC methods, which the
// real build generates for every method of World and Session.
using Godot;

namespace Ixvolor.Game.Net
{
    public partial class Session
    {
        public class MethodName
        {
            public static readonly StringName C_Hello = "C_Hello", H_Refuse = "H_Refuse", H_Roster = "H_Roster";
        }
    }
}

namespace Ixvolor.Game.Play
{
    public partial class World
    {
        public class MethodName
        {
            /// <summary>
            /// These are only the RPC names, unlike Godot's full generated list.
            /// </summary>
            public static readonly StringName
                A_Bounce = "A_Bounce", A_Fire = "A_Fire", A_Ping = "A_Ping", A_State = "A_State", C_Build = "C_Build",
                H_Attack = "H_Attack", H_Fx = "H_Fx", H_Grant = "H_Grant", H_Kill = "H_Kill", H_Snap = "H_Snap", H_Stats = "H_Stats";
        }
    }
}
