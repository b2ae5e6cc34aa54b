// Stands in for the Godot engine: Variant, names, paths, callables, error codes and the Godot.Collections types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Godot
{
    /// <summary>Godot's error codes (the ones the stand-in returns).</summary>
    public enum Error : long { Ok = 0, Failed = 1, FileNotFound = 7, FileCantOpen = 12, CantCreate = 20 }

    /// <summary>Any value Godot can hold; ints are kept as long and floats as double, as Godot does.</summary>
    public readonly struct Variant
    {
        /// <summary>
        /// Imitates Godot's Variant, StringName, NodePath, Callable and Godot.Collections with
        /// plain .NET objects: a Variant holds a boxed value, widened to long or double, and To
        /// converts it to the type a reflected parameter or property needs. Callable.CallDeferred
        /// drops its arguments and only queues the stored Action, where Godot passes the arguments
        /// to the callable.
        /// </summary>
        public enum Type : long
        {
            Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Rect2 = 7, Vector3 = 9, Basis = 17, Transform3D = 18,
            Color = 20, StringName = 21, NodePath = 22, Object = 24, Callable = 25, Dictionary = 27, Array = 28,
            PackedByteArray = 29, PackedInt32Array = 30, PackedVector2Array = 35, PackedVector3Array = 36,
        }

        internal readonly object? Obj;
        private Variant(object? obj) => Obj = obj;

        public Type VariantType => Obj switch
        {
            null => Type.Nil, bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String,
            Vector2 => Type.Vector2, Rect2 => Type.Rect2, Vector3 => Type.Vector3, Basis => Type.Basis, Transform3D => Type.Transform3D,
            Color => Type.Color, StringName => Type.StringName, NodePath => Type.NodePath, GodotObject => Type.Object,
            Callable => Type.Callable, Collections.Dictionary => Type.Dictionary, Collections.Array => Type.Array,
            byte[] => Type.PackedByteArray, int[] => Type.PackedInt32Array, Vector2[] => Type.PackedVector2Array, Vector3[] => Type.PackedVector3Array,
            _ => Type.Object,
        };

        /// <summary>Wraps any C# value, widening ints to long and floats to double.</summary>
        internal static Variant From(object? o) => o switch
        {
            Variant v => v,
            int or short or sbyte or byte or ushort or uint or ulong or char => new Variant(Convert.ToInt64(o)),
            Enum e => new Variant(Convert.ToInt64(e)),
            float f => new Variant((double)f),
            _ => new Variant(o),
        };

        /// <summary>The value converted to a C# type, as a method argument or property takes it.</summary>
        internal object? To(System.Type t)
        {
            if (t == typeof(Variant)) return this;
            if (Obj == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(Obj)) return Obj;
            if (t.IsEnum) return Enum.ToObject(t, Convert.ToInt64(Obj, CultureInfo.InvariantCulture));
            if (t == typeof(string)) return AsString();
            if (t == typeof(StringName)) return new StringName(AsString());
            if (t == typeof(NodePath)) return new NodePath(AsString());
            return Convert.ChangeType(Obj, t, CultureInfo.InvariantCulture);
        }

        public bool AsBool() => Obj switch { bool b => b, long l => l != 0, double d => d != 0, null => false, _ => true };
        public double AsDouble() => Obj switch { double d => d, long l => l, bool b => b ? 1 : 0, string s => double.Parse(s, CultureInfo.InvariantCulture), _ => 0 };
        public Color AsColor() => Obj is Color c ? c : default;
        public string AsString() => Obj switch
        {
            null => "<null>", bool b => b ? "true" : "false",
            double d => Num(d), _ => Obj.ToString() ?? "",
        };

        /// <summary>A number as short as reads back the same; a float's own digits when it came from a float.</summary>
        internal static string Num(double d) => (double)(float)d == d ? ((float)d).ToString("R", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);
        public override string ToString() => AsString();

        public static implicit operator Variant(bool from) => new(from);
        public static implicit operator Variant(int from) => new((long)from);
        public static implicit operator Variant(long from) => new(from);
        public static implicit operator Variant(float from) => new((double)from);
        public static implicit operator Variant(string from) => new(from);
        public static implicit operator Variant(Vector2 from) => new(from);
        public static implicit operator Variant(Vector3 from) => new(from);
        public static implicit operator Variant(Color from) => new(from);
        public static implicit operator Variant(byte[] from) => new(from);
        public static implicit operator Variant(int[] from) => new(from);
        public static implicit operator Variant(Vector2[] from) => new(from);
        public static implicit operator Variant(Vector3[] from) => new(from);

        public static explicit operator bool(Variant from) => from.AsBool();
        public static explicit operator int(Variant from) => (int)(long)from.To(typeof(long))!;
        public static explicit operator long(Variant from) => (long)from.To(typeof(long))!;
        public static explicit operator float(Variant from) => (float)from.AsDouble();
        public static explicit operator double(Variant from) => from.AsDouble();
        public static explicit operator string(Variant from) => from.AsString();
        public static explicit operator Vector2(Variant from) => (Vector2)from.Obj!;
        public static explicit operator Vector3(Variant from) => (Vector3)from.Obj!;
        public static explicit operator Color(Variant from) => from.AsColor();
        public static explicit operator byte[](Variant from) => (byte[])from.Obj!;
        public static explicit operator GodotObject(Variant from) => (GodotObject)from.Obj!;
    }

    /// <summary>An interned name; here a plain string holder.</summary>
    public sealed class StringName
    {
        private readonly string _name;
        public StringName(string name) => _name = name;
        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from._name;
        public override string ToString() => _name;
        public override bool Equals(object? obj) => obj is StringName s && s._name == _name;
        public override int GetHashCode() => _name.GetHashCode();
    }

    /// <summary>A path to a node ("Child/Grandchild", "..", "/root/Main").</summary>
    public sealed class NodePath
    {
        private readonly string _path;
        public NodePath(string path) => _path = path;
        public static implicit operator NodePath(string from) => new(from);
        public static implicit operator string(NodePath from) => from._path;
        public override string ToString() => _path;
    }

    /// <summary>A C# delegate that Godot can call later.</summary>
    public readonly struct Callable
    {
        internal readonly Action? Action;
        private Callable(Action action) => Action = action;
        public static Callable From(Action action) => new(action);

        /// <summary>Runs the delegate at the end of the current frame.</summary>
        public void CallDeferred(params Variant[] args) { if (Action != null) SceneTree.Defer(Action); }
    }
}

namespace Godot.Collections
{
    /// <summary>A list of Variants.</summary>
    public sealed class Array
    {
        private readonly List<Variant> _items = new();
        public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
        public Error Resize(int newSize)
        {
            if (newSize < _items.Count) _items.RemoveRange(newSize, _items.Count - newSize);
            while (_items.Count < newSize) _items.Add(default);
            return Error.Ok;
        }
    }

    /// <summary>A typed list, as node queries return.</summary>
    public sealed class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items;
        public Array() => _items = new();
        internal Array(IEnumerable<T> items) => _items = items.ToList();
        public int Count => _items.Count;
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A Variant-keyed map.</summary>
    public sealed class Dictionary
    {
        private readonly Dictionary<object, Variant> _items = new();
        public int Count => _items.Count;
        public Variant this[Variant key]
        {
            get => _items.TryGetValue(key.Obj ?? "", out var v) ? v : throw new KeyNotFoundException(key.AsString());
            set => _items[key.Obj ?? ""] = value;
        }
    }
}
