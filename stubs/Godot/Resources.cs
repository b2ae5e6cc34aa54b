// Stands in for the Godot engine's renderer, audio and resources: materials, meshes, shapes, environment, textures and
// images (a blank window image that saves as a real PNG), silent audio streams, and plain seeded noise and random numbers.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Godot.Collections;

namespace Godot;

public class Material : Resource
{
    public Material NextPass { get; set; } = null!;
}

public class BaseMaterial3D : Material
{
    public enum BillboardModeEnum : long { Disabled = 0, Enabled = 1 }
    public enum CullModeEnum : long { Back = 0, Disabled = 2 }
    public enum ShadingModeEnum : long { Unshaded = 0, PerPixel = 1 }
    public enum TransparencyEnum : long { Disabled = 0, Alpha = 1 }
    public Color AlbedoColor { get; set; } = Colors.White;
    public CullModeEnum CullMode { get; set; }
    public bool NoDepthTest { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public TransparencyEnum Transparency { get; set; }
}

public class StandardMaterial3D : BaseMaterial3D { }

public class Shader : Resource { }

public class ShaderMaterial : Material
{
    private readonly Dictionary<string, Variant> _params = new();
    public Shader Shader { get; set; } = null!;
    /// <summary>
    /// Parameters are only kept in a private dictionary here: no shader ever reads them, and there
    /// is no getter to read them back.
    /// </summary>
    public void SetShaderParameter(StringName param, Variant value) => _params[param] = value;
}

public class Mesh : Resource
{
    public enum ArrayType : long { Vertex = 0, Normal = 1, TexUV = 4, Index = 12, Max = 13 }
    public enum PrimitiveType : long { Triangles = 3, TriangleStrip = 4 }
    [Flags] public enum ArrayFormat : long { }
    /// <summary>
    /// Both shape builders return an empty shape, and the arguments and the mesh's own geometry are
    /// ignored. In Godot the shape is computed from the mesh's surfaces.
    /// </summary>
    public ConvexPolygonShape3D CreateConvexShape(bool clean = true, bool simplify = false) => new();
    public ConcavePolygonShape3D CreateTrimeshShape() => new();
}

public class ArrayMesh : Mesh
{
    private readonly List<Collections.Array> _surfaces = new();
    /// <summary>
    /// Only the arrays are kept, and no geometry is built from them. The primitive type, blend
    /// shapes, LODs and flags are ignored, where Godot would build a renderable surface from all of
    /// them.
    /// </summary>
    public void AddSurfaceFromArrays(PrimitiveType primitive, Collections.Array arrays, Array<Collections.Array> blendShapes = null!,
        Collections.Dictionary lods = null!, ArrayFormat flags = 0) => _surfaces.Add(arrays);
}

/// <summary>Geometry built by calls each frame; here the calls draw nothing.</summary>
public class ImmediateMesh : Mesh
{
    public void ClearSurfaces() { }
    public void SurfaceBegin(PrimitiveType primitive, Material material = null!) { }
    public void SurfaceSetColor(Color color) { }
    public void SurfaceAddVertex(Vector3 vertex) { }
    public void SurfaceEnd() { }
}

public class BoxMesh : Mesh { public Vector3 Size { get; set; } = Vector3.One; }

public class PlaneMesh : Mesh
{
    public Vector2 Size { get; set; } = new(2, 2);
    public int SubdivideWidth { get; set; }
    public int SubdivideDepth { get; set; }
}

public class QuadMesh : PlaneMesh
{
    public QuadMesh() => Size = Vector2.One;
}

public class SphereMesh : Mesh
{
    public float Radius { get; set; } = 0.5f;
    public float Height { get; set; } = 1;
    public int RadialSegments { get; set; } = 64;
    public int Rings { get; set; } = 32;
}

public class TorusMesh : Mesh
{
    public float InnerRadius { get; set; } = 0.5f;
    public float OuterRadius { get; set; } = 1;
    public int Rings { get; set; } = 64;
    public int RingSegments { get; set; } = 32;
}

public class MultiMesh : Resource
{
    public enum TransformFormatEnum : long { Transform3D = 1 }
    public Mesh Mesh { get; set; } = null!;
    public TransformFormatEnum TransformFormat { get; set; }
    public bool UseColors { get; set; }
    public int InstanceCount { get; set; }
    /// <summary>
    /// Both instance setters store nothing and check no index. Godot keeps per-instance transforms
    /// and colours and reports an error for an index outside InstanceCount.
    /// </summary>
    public void SetInstanceTransform(int instance, Transform3D transform) { }
    public void SetInstanceColor(int instance, Color color) { }
}

public class Shape3D : Resource { }
public class BoxShape3D : Shape3D { public Vector3 Size { get; set; } = Vector3.One; }
public class SphereShape3D : Shape3D { public float Radius { get; set; } = 0.5f; }
public class CapsuleShape3D : Shape3D { public float Radius { get; set; } = 0.5f; public float Height { get; set; } = 2; }
public class CylinderShape3D : Shape3D { public float Radius { get; set; } = 0.5f; public float Height { get; set; } = 2; }
public class ConvexPolygonShape3D : Shape3D { }
public class ConcavePolygonShape3D : Shape3D { }

public class NavigationMesh : Resource
{
    public enum ParsedGeometryType : long { StaticColliders = 1 }
    public float AgentHeight { get; set; } = 1.5f;
    public float AgentRadius { get; set; } = 0.5f;
    public float AgentMaxClimb { get; set; } = 0.25f;
    public float AgentMaxSlope { get; set; } = 45;
    public float CellSize { get; set; } = 0.25f;
    public float CellHeight { get; set; } = 0.25f;
    public Aabb FilterBakingAabb { get; set; }
    public uint GeometryCollisionMask { get; set; } = 4294967295;
    public ParsedGeometryType GeometryParsedGeometryType { get; set; }
}

public class Environment : Resource
{
    public enum BGMode : long { Color = 1, Sky = 2 }
    public enum AmbientSource : long { Color = 2 }
    public enum ReflectionSource : long { Disabled = 1 }
    public enum ToneMapper : long { Linear = 0 }
    public enum FogModeEnum : long { Exponential = 0 }
    public BGMode BackgroundMode { get; set; }
    public Color BackgroundColor { get; set; } = new(0, 0, 0);
    public Sky Sky { get; set; } = null!;
    public AmbientSource AmbientLightSource { get; set; }
    public Color AmbientLightColor { get; set; } = new(0, 0, 0);
    public float AmbientLightEnergy { get; set; } = 1;
    public ReflectionSource ReflectedLightSource { get; set; }
    public ToneMapper TonemapMode { get; set; }
    public bool FogEnabled { get; set; }
    public FogModeEnum FogMode { get; set; }
    public Color FogLightColor { get; set; } = new(0.518f, 0.553f, 0.608f);
    public float FogDensity { get; set; } = 0.01f;
    public float FogSkyAffect { get; set; } = 1;
    public float FogSunScatter { get; set; }
}

public class Sky : Resource
{
    public enum ProcessModeEnum : long { Quality = 1 }
    public enum RadianceSizeEnum : long { Size32 = 0 }
    public Material SkyMaterial { get; set; } = null!;
    public ProcessModeEnum ProcessMode { get; set; }
    /// <summary>
    /// The default here is Size32, the enum's zero value, whereas Godot's Sky defaults to a 256
    /// radiance size.
    /// </summary>
    public RadianceSizeEnum RadianceSize { get; set; }
}

/// <summary>A texture; its image is blank at the window's size (nothing is rendered).</summary>
public class Texture2D : Resource
{
    public Image GetImage() => new((int)Viewport.WindowSize.X, (int)Viewport.WindowSize.Y);
}

public class ViewportTexture : Texture2D { }

/// <summary>A blank (black) RGB image that saves as a real PNG.</summary>
public class Image : Resource
{
    private static uint[]? _crcTable;
    private readonly int _width, _height;
    internal Image(int width, int height) { _width = width; _height = height; }

    public Error SavePng(string path)
    {
        try
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[1 + _width * 3];
                for (int y = 0; y < _height; y++) z.Write(row);
            }
            var head = new byte[13];
            BigEndian(head, 0, (uint)_width);
            BigEndian(head, 4, (uint)_height);
            head[8] = 8; head[9] = 2;
            using var f = File.Create(ProjectSettings.GlobalizePath(path));
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(f, "IHDR", head);
            Chunk(f, "IDAT", raw.ToArray());
            Chunk(f, "IEND", System.Array.Empty<byte>());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return Error.FileCantOpen; }
    }

    private static void BigEndian(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var b = new byte[12 + data.Length];
        BigEndian(b, 0, (uint)data.Length);
        for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
        data.CopyTo(b, 8);
        BigEndian(b, 8 + data.Length, Crc(b, 4, 4 + data.Length));
        s.Write(b);
    }

    private static uint Crc(byte[] b, int from, int count)
    {
        if (_crcTable == null)
        {
            _crcTable = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                _crcTable[n] = c;
            }
        }
        uint crc = 0xFFFFFFFF;
        for (int i = from; i < from + count; i++) crc = _crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }
}

/// <summary>Sound data; nothing is heard, but its length is known.</summary>
public class AudioStream : Resource
{
    internal double Length;
    public double GetLength() => Length;

    /// <summary>A silent playback: its position runs with the game clock, and a stream that does not loop ends on time.</summary>
    internal sealed class Playback(Action finished)
    {
        private int _session;
        private double _from, _startedAt;
        public AudioStream? Stream;
        public float Pitch = 1;
        public bool Playing;
        private static double Clock => SceneTree.Me?.Clock ?? 0;
        private bool Loops => Stream is AudioStreamOggVorbis { Loop: true };

        public void Play(double from)
        {
            if (Stream == null) return;
            Playing = true; _from = from; _startedAt = Clock;
            int session = ++_session;
            if (!Loops && SceneTree.Me is { } tree)
                tree.CreateTimer(Math.Max(0, Stream.GetLength() - from) / Math.Max(Pitch, 0.01)).Timeout += () =>
                {
                    if (session != _session || !Playing) return;
                    Playing = false;
                    finished();
                };
        }
        public void Stop() { Playing = false; _session++; }
        public double Position()
        {
            if (!Playing) return 0;
            double p = _from + (Clock - _startedAt) * Pitch, len = Stream?.GetLength() ?? 0;
            return len <= 0 ? p : Loops ? p % len : Math.Min(p, len);
        }
    }
}

public class AudioStreamOggVorbis : AudioStream
{
    public bool Loop { get; set; }

    /// <summary>The length in seconds: the last page's granule position over the sample rate.</summary>
    internal static double LengthOf(byte[] b)
    {
        int head = b.AsSpan().IndexOf("\u0001vorbis"u8), last = b.AsSpan().LastIndexOf("OggS"u8);
        if (head < 0 || last < 0 || head + 16 > b.Length || last + 14 > b.Length) return 0;
        int rate = BitConverter.ToInt32(b, head + 12);
        return rate > 0 ? BitConverter.ToInt64(b, last + 6) / (double)rate : 0;
    }
}

/// <summary>Plays a stream silently.</summary>
public class AudioStreamPlayer : Node
{
    private readonly AudioStream.Playback _play;
    public AudioStreamPlayer() => _play = new(() => Finished?.Invoke());
    public event Action? Finished;
    public AudioStream Stream { get => _play.Stream!; set => _play.Stream = value; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get => _play.Pitch; set => _play.Pitch = value; }
    public bool Playing { get => _play.Playing; set { if (value) Play(); else Stop(); } }
    public void Play(float fromPosition = 0) => _play.Play(fromPosition);
    public void Seek(float toPosition) { if (_play.Playing) _play.Play(toPosition); }
    public void Stop() => _play.Stop();
    public float GetPlaybackPosition() => (float)_play.Position();
}

/// <summary>Plays a stream silently at a place.</summary>
public class AudioStreamPlayer3D : Node3D
{
    private readonly AudioStream.Playback _play;
    public AudioStreamPlayer3D() => _play = new(() => Finished?.Invoke());
    public event Action? Finished;
    public AudioStream Stream { get => _play.Stream!; set => _play.Stream = value; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }
    public float PitchScale { get => _play.Pitch; set => _play.Pitch = value; }
    public float MaxDistance { get; set; }
    public float UnitSize { get; set; } = 10;
    public bool Playing { get => _play.Playing; set { if (value) Play(); else Stop(); } }
    public void Play(float fromPosition = 0) => _play.Play(fromPosition);
    public void Stop() => _play.Stop();
}

public class AudioEffect : Resource { }
public class AudioEffectFilter : AudioEffect { public float CutoffHz { get; set; } = 2000; }
public class AudioEffectLowPassFilter : AudioEffectFilter { }

/// <summary>A noise source.</summary>
public abstract class Noise : Resource
{
    public float GetNoise3D(float x, float y, float z) => Sample(x, y, z);
    internal abstract float Sample(float x, float y, float z);
}

/// <summary>Smooth value noise in -1..1, the same for the same seed and frequency (not Godot's exact values).</summary>
public class FastNoiseLite : Noise
{
    public enum NoiseTypeEnum : long { Simplex = 0, SimplexSmooth = 1 }
    public int Seed { get; set; }
    public float Frequency { get; set; } = 0.01f;
    public NoiseTypeEnum NoiseType { get; set; } = NoiseTypeEnum.SimplexSmooth;

    /// <summary>
    /// NoiseType is never read, so every type gives the same trilinear value noise, shaped only by
    /// Seed and Frequency. In Godot the type selects a different algorithm.
    /// </summary>
    internal override float Sample(float x, float y, float z)
    {
        x *= Frequency; y *= Frequency; z *= Frequency;
        int xi = (int)MathF.Floor(x), yi = (int)MathF.Floor(y), zi = (int)MathF.Floor(z);
        float u = Fade(x - xi), v = Fade(y - yi), w = Fade(z - zi);
        float L(float a, float b, float t) => a + (b - a) * t;
        float H(int dx, int dy, int dz) => Hash(xi + dx, yi + dy, zi + dz);
        return L(L(L(H(0, 0, 0), H(1, 0, 0), u), L(H(0, 1, 0), H(1, 1, 0), u), v),
                 L(L(H(0, 0, 1), H(1, 0, 1), u), L(H(0, 1, 1), H(1, 1, 1), u), v), w);
    }

    private static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);

    private float Hash(int x, int y, int z)
    {
        uint h = (uint)Seed * 0x27d4eb2du ^ (uint)x * 73856093u ^ (uint)y * 19349663u ^ (uint)z * 83492791u;
        h ^= h >> 15; h *= 0x2c1b3c6du; h ^= h >> 12; h *= 0x297a2d39u; h ^= h >> 15;
        return h / (float)uint.MaxValue * 2 - 1;
    }
}

/// <summary>Seeded random numbers (SplitMix64): the same seed gives the same numbers on every machine.</summary>
public class RandomNumberGenerator : GodotObject
{
    private ulong _seed, _state;
    public ulong Seed { get => _seed; set { _seed = value; _state = value; } }
    public RandomNumberGenerator() => Seed = (ulong)Random.Shared.NextInt64();

    private ulong Next()
    {
        ulong z = _state += 0x9E3779B97F4A7C15;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
        return z ^ (z >> 31);
    }

    public uint Randi() => (uint)(Next() >> 32);
    public float Randf() => (Next() >> 40) / 16777216f;
    public float RandfRange(float from, float to) => from + Randf() * (to - from);
    public int RandiRange(int from, int to)
    {
        if (to < from) (from, to) = (to, from);
        return (int)(from + (long)(Next() % (ulong)((long)to - from + 1)));
    }
}
