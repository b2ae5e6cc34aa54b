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
            public static readonly StringName
                A_Bounce = "A_Bounce", A_Fire = "A_Fire", A_Ping = "A_Ping", A_Revive = "A_Revive", A_State = "A_State",
                C_Build = "C_Build", C_Dash = "C_Dash", C_Hit = "C_Hit", C_Knack = "C_Knack", C_Knock = "C_Knock",
                C_Lobby = "C_Lobby", C_Shop = "C_Shop",
                H_Attack = "H_Attack", H_Boss = "H_Boss", H_Cleared = "H_Cleared", H_Effect = "H_Effect", H_EffectEnd = "H_EffectEnd",
                H_EnterHollow = "H_EnterHollow", H_EnterRoom = "H_EnterRoom", H_Fx = "H_Fx", H_Go = "H_Go", H_Grant = "H_Grant",
                H_Kill = "H_Kill", H_Knocks = "H_Knocks", H_Radio = "H_Radio", H_ReelEnd = "H_ReelEnd", H_Resprout = "H_Resprout",
                H_Snap = "H_Snap", H_Spawn = "H_Spawn", H_StartReel = "H_StartReel", H_Stats = "H_Stats", H_Unlock = "H_Unlock";
        }
    }
}
