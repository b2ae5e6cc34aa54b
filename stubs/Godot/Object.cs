// Stands in for the Godot engine: the base object, resources, awaitable signals and the attributes the game uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Godot;

/// <summary>The base of every engine object.</summary>
public class GodotObject : IDisposable
{
    private static readonly Dictionary<(Type, string), MethodInfo[]> _methods = new();
    private Dictionary<string, List<SignalAwaiter>>? _awaiters;
    internal bool Freed;

    public static bool IsInstanceValid(GodotObject? instance) => instance != null && !instance.Freed;

    public virtual void _Notification(int what) { }

    /// <summary>Deletes the object at once (a node leaves the tree first).</summary>
    public void Free() => Release();
    /// <summary>
    /// The base here only sets the flag that IsInstanceValid reads. Godot's Free destroys the
    /// engine object.
    /// </summary>
    internal virtual void Release() => Freed = true;

    /// <summary>Calls a method of this object by name, private ones too, converting the Variant arguments.</summary>
    public Variant Call(StringName method, params Variant[] args)
    {
        var type = GetType();
        string name = method;
        if (!_methods.TryGetValue((type, name), out var found))
        {
            var all = new List<MethodInfo>();
            for (var t = type; t != null; t = t.BaseType)
                all.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == name));
            _methods[(type, name)] = found = all.ToArray();
        }
        var mi = found.FirstOrDefault(m => m.GetParameters().Length == args.Length)
              ?? found.FirstOrDefault(m => m.GetParameters().Count(p => !p.HasDefaultValue) <= args.Length && m.GetParameters().Length >= args.Length);
        if (mi == null) { GD.PushError($"Method not found: {type.Name}.{name} with {args.Length} arguments"); return default; }
        var ps = mi.GetParameters();
        var values = ps.Select((p, i) => i < args.Length ? args[i].To(p.ParameterType) : p.DefaultValue).ToArray();
        return Variant.From(mi.Invoke(mi.IsStatic ? null : this, BindingFlags.DoNotWrapExceptions, null, values, null));
    }

    /// <summary>An awaitable that completes when <paramref name="source"/> emits <paramref name="signal"/>.</summary>
    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var a = new SignalAwaiter();
        source._awaiters ??= new();
        string key = signal;
        if (!source._awaiters.TryGetValue(key, out var list)) source._awaiters[key] = list = new();
        list.Add(a);
        return a;
    }

    /// <summary>Completes the awaits on one of this object's signals.</summary>
    internal void EmitAwaited(string signal, params Variant[] args)
    {
        if (_awaiters == null || !_awaiters.Remove(signal, out var list)) return;
        foreach (var a in list) a.Complete(args);
    }

    public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    protected virtual void Dispose(bool disposing) { }
}

/// <summary>Data that can be loaded from a file.</summary>
public class Resource : GodotObject { }

/// <summary>Lets `await` wait for a signal.</summary>
public interface IAwaiter<out TResult> : INotifyCompletion
{
    bool IsCompleted { get; }
    TResult GetResult();
}

/// <summary>The awaiter of <see cref="GodotObject.ToSignal"/>; its continuation runs on the game loop when the signal fires.</summary>
public class SignalAwaiter : IAwaiter<Variant[]>
{
    private Action? _continuation;
    private Variant[] _result = System.Array.Empty<Variant>();
    public bool IsCompleted { get; private set; }
    public IAwaiter<Variant[]> GetAwaiter() => this;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) => _continuation += continuation;
    internal void Complete(Variant[] args)
    {
        _result = args;
        IsCompleted = true;
        var c = _continuation; _continuation = null;
        if (c != null) SceneTree.Safe(c);
    }
}

/// <summary>Marks a method callable over the network.</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class RpcAttribute : Attribute
{
    public MultiplayerApi.RpcMode Mode { get; }
    public MultiplayerPeer.TransferModeEnum TransferMode { get; set; } = MultiplayerPeer.TransferModeEnum.Reliable;
    public int TransferChannel { get; set; }
    public RpcAttribute(MultiplayerApi.RpcMode mode = MultiplayerApi.RpcMode.Authority) => Mode = mode;
}

/// <summary>Makes a script run in the editor (no meaning here).</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class ToolAttribute : Attribute { }

/// <summary>Registers a class with the editor (no meaning here).</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }
