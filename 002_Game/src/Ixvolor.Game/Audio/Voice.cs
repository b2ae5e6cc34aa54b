using Godot;

namespace Ixvolor.Game.Audio;

/// <summary>
/// Speech babble on the Voices bus: each voice (murk, gaffer, granny, hob, whittler, rose, dandy,
/// acorn) is one res://assets/voice/&lt;voice&gt;.ogg, looped for as long as the line takes to say.
/// The callers show the subtitle themselves; a missing file is plain silence.
/// </summary>
public partial class Voice : Node
{
    public static Voice? I { get; private set; }

    private AudioStreamPlayer _player = null!;
    /// <summary>Seconds of the current line still to babble.</summary>
    private float _left;

    public override void _Ready()
    {
        I = this;
        _player = new AudioStreamPlayer { Bus = "Voices" };
        AddChild(_player);
    }

    /// <summary>Say a line in a voice; a new line cuts the last one off.</summary>
    public static void Speak(string voice, string text)
    {
        var path = $"res://assets/voice/{voice}.ogg";
        if (I == null) return;
        // Stopped before the file check, so a voice with no file still cuts off the last line.
        I._player.Stop();
        if (!ResourceLoader.Exists(path)) return;
        var s = GD.Load<AudioStream>(path);
        // Looped so the babble lasts the timer below, not the file's length.
        if (s is AudioStreamOggVorbis o) o.Loop = true;
        I._player.Stream = s; I._player.Play();
        // 0.05 s per character, capped at 3 s: 20 characters give 1 s, 60 or more give 3 s.
        I._left = Mathf.Min(3f, text.Length * 0.05f);
    }

    public override void _Process(double delta)
    {
        if (_left <= 0) return;
        _left -= (float)delta;
        if (_left <= 0) _player.Stop();
    }
}
