// Stands in for the Godot engine's input devices: held keys and buttons resolved through the InputMap into actions,
// and input events. The host feeds it from its typed commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public enum Key : long
{
    Space = 32, Key1 = 49, Key2 = 50, Key3 = 51,
    A = 65, C = 67, D = 68, E = 69, F = 70, Q = 81, R = 82, S = 83, V = 86, W = 87, X = 88, Z = 90,
    Escape = 4194305, Tab = 4194306, Shift = 4194325, Ctrl = 4194326, Alt = 4194328,
}

public enum MouseButton : long { Left = 1, Right = 2, Middle = 3, Xbutton1 = 8 }
public enum JoyAxis : long { LeftX = 0, LeftY = 1, RightX = 2, RightY = 3, TriggerLeft = 4, TriggerRight = 5 }
public enum JoyButton : long
{
    A = 0, B = 1, X = 2, Y = 3, Back = 4, Start = 6, LeftStick = 7, RightStick = 8, LeftShoulder = 9, RightShoulder = 10,
    DpadUp = 11, DpadDown = 12, DpadLeft = 13, DpadRight = 14,
}

/// <summary>Something the player did.</summary>
public class InputEvent : Resource
{
    internal virtual bool Down => false;

    /// <summary>Pressed, and one of the events mapped to <paramref name="action"/>.</summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        Down && InputMap.Actions.TryGetValue(action, out var a) && a.Events.Any(Same);

    /// <summary>The same key, button or axis direction.</summary>
    internal bool Same(InputEvent other) => (this, other) switch
    {
        (InputEventKey a, InputEventKey b) => a.PhysicalKeycode == b.PhysicalKeycode,
        (InputEventMouseButton a, InputEventMouseButton b) => a.ButtonIndex == b.ButtonIndex,
        (InputEventJoypadButton a, InputEventJoypadButton b) => a.ButtonIndex == b.ButtonIndex,
        (InputEventJoypadMotion a, InputEventJoypadMotion b) => a.Axis == b.Axis && Math.Sign(a.AxisValue) == Math.Sign(b.AxisValue),
        _ => false,
    };
}

public class InputEventKey : InputEvent
{
    public Key PhysicalKeycode { get; set; }
    public bool Pressed { get; set; }
    internal override bool Down => Pressed;
}

public class InputEventMouseButton : InputEvent
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    internal override bool Down => Pressed;
}

public class InputEventMouseMotion : InputEvent
{
    public Vector2 Relative { get; set; }
}

public class InputEventJoypadButton : InputEvent
{
    public JoyButton ButtonIndex { get; set; }
}

public class InputEventJoypadMotion : InputEvent
{
    public JoyAxis Axis { get; set; }
    public float AxisValue { get; set; }
}

/// <summary>The named actions and the events that trigger them.</summary>
public static class InputMap
{
    internal sealed class Entry
    {
        public float Deadzone;
        public readonly List<InputEvent> Events = new();
    }
    internal static readonly Dictionary<string, Entry> Actions = new();

    public static bool HasAction(StringName action) => Actions.ContainsKey(action);
    /// <summary>
    /// An existing action is replaced with an empty one here; Godot reports an error and keeps the
    /// old action.
    /// </summary>
    public static void AddAction(StringName action, float deadzone = 0.2f) => Actions[action] = new Entry { Deadzone = deadzone };
    public static void ActionAddEvent(StringName action, InputEvent @event)
    {
        if (Actions.TryGetValue(action, out var a)) a.Events.Add(@event);
        else GD.PushError($"InputMap: no action '{action}'.");
    }
    public static Array<InputEvent> ActionGetEvents(StringName action) => new(Actions.TryGetValue(action, out var a) ? a.Events : new());
}

/// <summary>The state of keys, buttons and actions. "Just pressed" holds for the first physics step and the first
/// process step after the press, as in Godot.</summary>
public static class Input
{
    public enum MouseModeEnum : long { Visible = 0, Captured = 2 }

    private sealed class State
    {
        public bool Held, Forced;
        public float Strength = 1;
        public ulong PhysicsFrame, ProcessFrame;
        public bool On => Held || Forced;
    }

    private static readonly Dictionary<string, State> _actions = new();
    private static readonly List<InputEvent> _down = new();

    public static MouseModeEnum MouseMode { get; set; }

    /// <summary>
    /// exactMatch is ignored, so held modifier keys never stop a match as they can in Godot.
    /// </summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false) => _actions.TryGetValue(action, out var s) && s.On;

    public static bool IsActionJustPressed(StringName action, bool exactMatch = false)
    {
        if (!_actions.TryGetValue(action, out var s) || !s.On || SceneTree.Me is not { } tree) return false;
        return tree.InPhysics ? s.PhysicsFrame == tree.PhysicsFrames : s.ProcessFrame == tree.ProcessFrames;
    }

    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1)
    {
        var v = new Vector2(Strength(positiveX) - Strength(negativeX), Strength(positiveY) - Strength(negativeY));
        if (deadzone < 0)
            deadzone = new[] { negativeX, positiveX, negativeY, positiveY }.Average(a => InputMap.Actions.TryGetValue(a, out var m) ? m.Deadzone : 0.5f);
        float length = v.Length();
        if (length <= deadzone) return Vector2.Zero;
        if (length > 1) return v / length;
        return v * ((length - deadzone) / (1 - deadzone) / length);
    }

    private static float Strength(string action) => _actions.TryGetValue(action, out var s) && s.On ? s.Strength : 0;

    public static void ActionPress(StringName action, float strength = 1)
    {
        var s = Get(action);
        s.Strength = strength;
        Set(s, () => s.Forced = true);
    }

    public static void ActionRelease(StringName action) => Get(action).Forced = false;

    /// <summary>A device event from the host: updates the held keys, buttons and actions, then goes to the tree.</summary>
    internal static void Feed(InputEvent e)
    {
        // Only keys and mouse buttons move actions; in Godot joypad buttons and axes press actions
        // too, but here they only reach the tree.
        if (e is InputEventKey or InputEventMouseButton)
        {
            _down.RemoveAll(d => d.Same(e));
            if (e.Down) _down.Add(e);
            foreach (var (name, entry) in InputMap.Actions)
            {
                var s = Get(name);
                bool held = _down.Any(d => entry.Events.Any(d.Same));
                if (held) s.Strength = 1;
                Set(s, () => s.Held = held);
            }
        }
        SceneTree.Me?.PushInput(e);
    }

    private static State Get(string action) => _actions.TryGetValue(action, out var s) ? s : _actions[action] = new State();

    /// <summary>Applies a change and stamps the frames in which a fresh press counts as "just pressed".</summary>
    private static void Set(State s, Action change)
    {
        bool was = s.On;
        change();
        if (was || !s.On || SceneTree.Me is not { } tree) return;
        s.PhysicsFrame = tree.PhysicsFrames + (tree.InPhysics ? 0UL : 1UL);
        s.ProcessFrame = tree.ProcessFrames + (tree.InProcess ? 0UL : 1UL);
    }
}
