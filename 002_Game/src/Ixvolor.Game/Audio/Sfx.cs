using System.Collections.Generic;
using Godot;

namespace Ixvolor.Game.Audio;

/// <summary>
/// One-shot sound effects on the Effects bus, flat or placed in the world. Like the music, the
/// files are optional: res://assets/sfx/&lt;name&gt;.ogg plays where it exists, else nothing does.
/// </summary>
public partial class Sfx : Node
{
    /// <summary>
    /// Set in _Ready, so it stays null until this node is in the tree; Play and At do nothing
    /// before then.
    /// </summary>
    public static Sfx? I { get; private set; }

    /// <summary>Streams by name; null for a file that isn't there, so it's looked up once.</summary>
    private static readonly Dictionary<string, AudioStream?> _streams = new();
    /// <summary>When each sound last played, for the gap between repeats.</summary>
    private static readonly Dictionary<string, ulong> _lastMs = new();
    private static readonly RandomNumberGenerator _rng = new();

    public override void _Ready() => I = this;

    /// <summary>The Music, Effects and Voices buses, each sending to Master.</summary>
    public static void EnsureBuses()
    {
        foreach (var name in new[] { "Music", "Effects", "Voices" })
        {
            // Buses that already exist are skipped, so calling this twice adds no duplicates.
            if (AudioServer.GetBusIndex(name) >= 0) continue;
            // The index before AddBus is where the new bus lands, at the end of the list.
            int i = AudioServer.BusCount;
            AudioServer.AddBus(i);
            AudioServer.SetBusName(i, name);
            AudioServer.SetBusSend(i, "Master");
        }
    }

    /// <summary>The settings' linear volumes (0..1) onto the buses.</summary>
    public static void SetVolumes(float master, float music, float effects, float voices)
    {
        Volume("Master", master); Volume("Music", music); Volume("Effects", effects); Volume("Voices", voices);
    }

    private static void Volume(string bus, float linear)
    {
        int i = AudioServer.GetBusIndex(bus);
        // LinearToDb(0) is negative infinity, so volume is floored at 0.0001, which is -80 dB.
        if (i >= 0) AudioServer.SetBusVolumeDb(i, Mathf.LinearToDb(Mathf.Max(0.0001f, linear)));
    }

    /// <summary>Load res://assets/sfx/&lt;name&gt;.ogg, if present.</summary>
    private static AudioStream? Load(string name)
    {
        // A cached null counts as a hit, so a missing file is checked on disk only once.
        if (_streams.TryGetValue(name, out var s)) return s;
        var path = $"res://assets/sfx/{name}.ogg";
        return _streams[name] = ResourceLoader.Exists(path) ? GD.Load<AudioStream>(path) : null;
    }

    /// <summary>
    /// Jitter is a fraction of the pitch: pitch 1 with jitter 0.1 gives 0.9 to 1.1.
    /// </summary>
    private static float Pitch(float pitch, float jitter) => pitch * (1f + _rng.RandfRange(-jitter, jitter));

    /// <summary>A flat sound. <paramref name="gapMs"/>: not again within that many ms.</summary>
    public static void Play(string name, float db = 0f, float pitch = 1f, float jitter = 0f, int gapMs = 0)
    {
        var s = Load(name);
        if (I == null || s == null) return;
        ulong now = Time.GetTicksMsec();
        // The gap is per sound name. The time is stored only when a sound plays, and gapMs 0
        // always plays.
        if (gapMs > 0 && _lastMs.TryGetValue(name, out var last) && now - last < (ulong)gapMs) return;
        _lastMs[name] = now;
        var p = new AudioStreamPlayer { Stream = s, Bus = "Effects", VolumeDb = db, PitchScale = Pitch(pitch, jitter) };
        // Each player frees itself when it finishes.
        I.AddChild(p); p.Finished += p.QueueFree; p.Play();
    }

    /// <summary>A sound at a place: full volume within <paramref name="minDist"/>, silent past
    /// <paramref name="maxDist"/> (0 = heard everywhere).</summary>
    public static void At(string name, Vector3 pos, float volume = 0f, float pitch = 1f, float jitter = 0f, float maxDist = 0f, float minDist = 10f)
    {
        var s = Load(name);
        if (I == null || s == null) return;
        var p = new AudioStreamPlayer3D { Stream = s, Bus = "Effects", VolumeDb = volume, PitchScale = Pitch(pitch, jitter),
            MaxDistance = maxDist, UnitSize = minDist, Position = pos };
        I.AddChild(p); p.Finished += p.QueueFree; p.Play();
    }
}
