/*
 * Registers default keyboard, mouse and gamepad bindings in Godot's InputMap for the named actions
 * held as string constants. RegisterDefaults calls four small helpers. Each helper first makes
 * sure the action exists, then adds one input event to it. Nothing here removes existing events,
 * so each call adds new bindings to whatever the action already has. Actions are only created
 * inside these helpers, so RegisterDefaults must run before the constants are queried, unless the
 * project defines them elsewhere. UsingPad is a plain settable flag that nothing in this class
 * sets.
 */
using Godot;

namespace Ixvolor.Game;

/// <summary>
/// Canonical input map for Ixvolor characters.
///
/// Callers should query the hw_* action layer (Input.IsActionPressed(Controls.Fire))
/// rather than raw keys, so remapping is painless.
/// </summary>
public static class Controls
{
    // ===== movement =====
    public const string Forward = "hw_forward";
    public const string Back    = "hw_back";
    public const string Left    = "hw_left";
    public const string Right   = "hw_right";
    public const string Jump    = "hw_jump";
    public const string Dash    = "hw_dash";
    public const string Crouch  = "hw_crouch";

    // ===== weapons =====
    public const string Fire    = "hw_fire";
    public const string Alt     = "hw_alt";
    public const string Bonk    = "hw_bonk";
    public const string Knack   = "hw_knack";

    // ===== utility =====
    public const string Interact = "hw_interact";
    public const string Reload   = "hw_reload";
    public const string Pocket   = "hw_pocket";
    public const string Ping     = "hw_ping";

    public const string Pick1     = "hw_pick1";
    public const string Pick2     = "hw_pick2";
    public const string Pick3     = "hw_pick3";
    public const string WoodDecides = "hw_wood";
    public const string HoldDetail  = "hw_detail";
    public const string Menu        = "hw_menu";
    public const string Reroll      = "hw_reroll";

    // right stick look-aside
    public const string LookLeft  = "hw_look_left";
    public const string LookRight = "hw_look_right";
    public const string LookUp    = "hw_look_up";
    public const string LookDown  = "hw_look_down";

    /// <summary>
    /// Calling a helper several times with the same action gives that action several alternative
    /// inputs, and any one of them triggers it. For example, Crouch ends up on Ctrl, C and pad B.
    /// </summary>
    public static void RegisterDefaults()
    {
        // ---- keyboard ----
        Key(Forward, Godot.Key.W);
        Key(Back,    Godot.Key.S);
        Key(Left,    Godot.Key.A);
        Key(Right,   Godot.Key.D);
        Key(Jump,    Godot.Key.Space);
        Key(Dash,    Godot.Key.Shift);
        Key(Crouch,  Godot.Key.Ctrl);
        Key(Crouch,  Godot.Key.C);

        Mouse(Fire, MouseButton.Left);
        Mouse(Alt,  MouseButton.Right);
        Key  (Bonk, Godot.Key.V);
        // Bonk is also reachable from the mouse side button Xbutton1, alongside V.
        Mouse(Bonk, MouseButton.Xbutton1);
        Key  (Knack, Godot.Key.Q);

        Key  (Interact, Godot.Key.E);
        Key  (Reload,   Godot.Key.R);
        Key  (Pocket,   Godot.Key.Tab);
        Mouse(Ping,     MouseButton.Middle);
        Key  (Ping,     Godot.Key.Z);

        Key(Pick1, Godot.Key.Key1);
        Key(Pick2, Godot.Key.Key2);
        Key(Pick3, Godot.Key.Key3);
        Key(WoodDecides, Godot.Key.F);
        Key(Reroll, Godot.Key.X);
        Key(HoldDetail,  Godot.Key.Alt);
        Key(Menu,        Godot.Key.Escape);

        // ---- controller ----
        Axis(Forward, JoyAxis.LeftY, -1.0f);
        // The sign of the stick axis picks the action. Negative LeftY, with the stick pushed up,
        // is Forward and positive is Back. The same pattern holds for LeftX and for the right
        // stick's Look actions.
        Axis(Back,    JoyAxis.LeftY,  1.0f);
        Axis(Left,    JoyAxis.LeftX, -1.0f);
        Axis(Right,   JoyAxis.LeftX,  1.0f);
        Axis(LookLeft,  JoyAxis.RightX, -1.0f);
        Axis(LookRight, JoyAxis.RightX,  1.0f);
        Axis(LookUp,    JoyAxis.RightY, -1.0f);
        Axis(LookDown,  JoyAxis.RightY,  1.0f);

        // The triggers are bound on their positive direction. Combined with the 0.25 deadzone from
        // Ensure, a trigger must travel past that threshold before Fire or Alt counts as pressed.
        Axis(Fire, JoyAxis.TriggerRight, 1.0f);
        Axis(Alt,  JoyAxis.TriggerLeft,  1.0f);

        Pad(Jump,      JoyButton.A);
        Pad(Crouch,    JoyButton.B);
        Pad(Interact,  JoyButton.X);
        // Pad X is bound to both Interact and Reload, so one press triggers both actions. DpadUp
        // below is likewise shared by Pocket and Pick2.
        Pad(Reload,    JoyButton.X);
        Pad(Bonk,      JoyButton.RightStick);
        Pad(Knack,     JoyButton.RightShoulder);
        Pad(Dash,      JoyButton.LeftShoulder);
        Pad(Pocket,    JoyButton.DpadUp);
        Pad(Pick1,     JoyButton.DpadLeft);
        Pad(Pick2,     JoyButton.DpadUp);
        Pad(Pick3,     JoyButton.DpadRight);
        Pad(WoodDecides, JoyButton.DpadDown);
        Pad(Ping,      JoyButton.LeftStick);
        Pad(HoldDetail,JoyButton.Y);
        Pad(Menu,      JoyButton.Start);
        Pad(Reroll,    JoyButton.Back);
    }

    private static void Ensure(string action)
    {
        // The 0.25 deadzone applies only when the action is created here. An action that already
        // exists keeps its own deadzone and its earlier events.
        if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.25f);
    }
    private static void Key(string action, Key key)
    {
        Ensure(action);
        // Using PhysicalKeycode ties the binding to the key's position rather than its printed
        // letter, so W, A, S and D keep their place on other keyboard layouts.
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
    }
    private static void Mouse(string action, MouseButton b)
    {
        Ensure(action);
        InputMap.ActionAddEvent(action, new InputEventMouseButton { ButtonIndex = b });
    }
    private static void Pad(string action, JoyButton b)
    {
        Ensure(action);
        InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = b });
    }
    private static void Axis(string action, JoyAxis axis, float dir)
    {
        Ensure(action);
        // AxisValue here is just the direction, ±1.0, that the stick or trigger must move toward
        // to drive the action.
        InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = axis, AxisValue = dir });
    }

    /// <summary>
    /// Whether the player's most recent action came from a pad rather than the keyboard/mouse.
    /// </summary>
    public static bool UsingPad { get; set; }
}
