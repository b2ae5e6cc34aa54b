using System;
using Godot;

namespace Ixvolor.Game.Audio;

/// <summary>
/// Beat-synced music: a calm loop + an identical-length combat loop playing in lock-step, crossed
/// by threat. Track duration defines the bar grid, so the one stem file can be swapped for
/// composed audio without new code — loop seams, start at bar 1. <see cref="Beat"/> is the global
/// song clock (float, seconds-based): every animation phase and tell in the game lives on it.
/// </summary>
public partial class Music : Node
{
    public static Music I { get; private set; }
    /// <summary>Beats per minute of the current song.</summary>
    public static float Bpm { get; private set; } = 120f;
    /// <summary>Song time in beats. Integer part = bar*4+beat. Float so tableau cycles can be fractional.</summary>
    public static double Beat { get; private set; }
    /// <summary>0..1 sawtooth over the beat — for anything that pulses to the actual pulse.</summary>
    public static float BeatPhase => (float)(Beat - Math.Floor(Beat));

    private AudioStreamPlayer _calm, _combat, _sting, _crackle;
    /// <summary>Which track is loaded, so re-asking for the same one is free.</summary>
    private string _track = "";
    /// <summary>0 = pure calm, 1 = pure combat; eased so threat escalations crossfade.</summary>
    private float _intensity, _intensityTarget;
    private double _fallbackBeat;    // clock when no stream plays (tests, missing assets)
    private int _loops;              // completed track loops, for a monotonic beat
    private double _lastPos;          // GetPlaybackPosition, tracked across the loop point
    private float _duck;

    public override void _Ready()
    {
        I = this;
        _calm    = new AudioStreamPlayer { Bus = "Music" };                // muted while no track is
        _combat  = new AudioStreamPlayer { Bus = "Music", VolumeDb = -80f }; // loaded — never a full-
        _sting   = new AudioStreamPlayer { Bus = "Music" };                  // volume rogue combat loop
        _crackle = new AudioStreamPlayer { Bus = "Music", VolumeDb = -14f };
        AddChild(_calm); AddChild(_combat); AddChild(_sting); AddChild(_crackle);
    }

    /// <summary>Load res://assets/music/&lt;name&gt;.ogg as a looping stream, if present.</summary>
    private static AudioStream Load(string name)
    {
        var path = $"res://assets/music/{name}.ogg";
        if (!ResourceLoader.Exists(path)) return null;
        var s = GD.Load<AudioStream>(path);
        if (s is AudioStreamOggVorbis o) o.Loop = true;
        return s;
    }

    /// <summary>Start (or switch to) a track. Missing combat stem or file is fine — silence and
    /// the fallback clock keep everything beat-timed.</summary>
    public void Play(string name, float bpm, bool restart = false)
    {
        // The early return needs calm actually playing, so a track with a missing file reloads on
        // every call.
        if (_track == name && !restart && _calm.Playing) return;
        _track = name; Bpm = bpm; _loops = 0; _lastPos = 0;
        _calm.Stream = Load(name);
        _combat.Stream = Load(name + "_combat");
        if (_calm.Stream != null) _calm.Play();
        if (_combat.Stream != null) _combat.Play();   // in lock-step from bar 1
        // A new track starts at the target mix without fading.
        _intensity = _intensityTarget;
        ApplyVolumes();
    }

    public void Stop() { _track = ""; _calm.Stop(); _combat.Stop(); }

    /// <summary>0 = calm, 1 = full combat. Threat composes this from ward corruption.</summary>
    public void SetIntensity(float t) => _intensityTarget = Mathf.Clamp(t, 0f, 1f);

    /// <summary>Play a one-shot sting, ducking the loops under it (Wagnerian leitmotif).</summary>
    public void Sting(string name, float duckDb = -12f)
    {
        var path = $"res://assets/music/{name}.ogg";
        if (!ResourceLoader.Exists(path)) return;
        var s = GD.Load<AudioStream>(path);
        if (s is AudioStreamOggVorbis o) o.Loop = false;
        _sting.Stream = s; _sting.Play(); _duck = duckDb;
    }

    /// <summary>Burning/Fading crackle under everything — the game's central sound motif.</summary>
    public void SetCrackle(float amount)
    {
        var s = Load("crackle");
        if (s == null) return;
        if (_crackle.Stream == null) _crackle.Stream = s;
        // Full crackle is 0.35 linear, about -9 dB. At 0.01 or below it is muted and stopped.
        _crackle.VolumeDb = amount <= 0.01f ? -80f : Mathf.LinearToDb(amount * 0.35f);
        if (amount > 0.01f && !_crackle.Playing) _crackle.Play();
        if (amount <= 0.01f) _crackle.Stop();
    }

    private void ApplyVolumes()
    {
        // The duck lasts only while the sting plays. Loops return to full volume the frame after
        // it ends.
        float sting = _sting.Playing ? _duck : 0f;
        bool hasCombat = _combat.Stream != null;
        // With a combat stem, calm only dips to 0.65 linear (about -3.7 dB) at full intensity. The
        // 0.0001 floor avoids taking the dB of zero.
        _calm.VolumeDb   = sting + (hasCombat ? Mathf.LinearToDb(Mathf.Max(0.0001f, 1 - _intensity * 0.35f)) : 0f);
        _combat.VolumeDb = hasCombat ? sting + Mathf.LinearToDb(Mathf.Max(0.0001f, _intensity)) : -80f;
    }

    public override void _Process(double delta)
    {
        // Moves 0.6 per second, so a full calm-to-combat crossfade takes about 1.7 s.
        _intensity = Mathf.MoveToward(_intensity, _intensityTarget, (float)delta * 0.6f);
        ApplyVolumes();
        if (_calm.Playing && _calm.Stream != null)
        {
            // Playback position, but corrected for the audio latency we hear it late — so the
            // game's beat events (drumfall impact) land when the listener hears the downbeat.
            double pos = _calm.GetPlaybackPosition() + AudioServer.GetTimeSinceLastMix() - AudioServer.GetOutputLatency();
            // A backward jump of more than a second means the ogg wrapped around. Smaller dips
            // come from latency jitter and are not counted as loops.
            if (pos < _lastPos - 1.0) _loops++;     // looped: the ogg restarted
            _lastPos = pos;
            double len = _calm.Stream.GetLength();
            // Completed loops keep the beat monotonic. Example: 2 s into the second pass of an 8 s
            // track at 120 BPM gives (2 + 8) * 120 / 60 = 20 beats.
            Beat = (pos + _loops * len) * Bpm / 60.0;
            // If playback stops, the fallback clock continues from here instead of jumping back.
            _fallbackBeat = Beat;
            // Compares raw positions with no latency correction. Drift beyond 80 ms snaps the
            // combat stem to the calm one.
            if (_combat.Playing && Math.Abs(_combat.GetPlaybackPosition() - _calm.GetPlaybackPosition()) > 0.08)
                _combat.Seek(_calm.GetPlaybackPosition());   // keep the stems locked
        }
        else { _fallbackBeat += delta * Bpm / 60.0; Beat = _fallbackBeat; }
        // Wrapping at 4096 beats keeps the float shader value precise. Since 4096 is a multiple of
        // 4, bar phase survives the wrap.
        RenderingServer.GlobalShaderParameterSet("hw_beat", (float)(Beat % 4096));
    }
}
