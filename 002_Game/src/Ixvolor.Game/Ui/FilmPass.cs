using Godot;
using Ixvolor.Game.Art;

namespace Ixvolor.Game.Ui;

// The film-stock pass. Fullscreen ColorRect on its own CanvasLayer above
// everything, shader reads SCREEN_TEXTURE and gives the whole frame grain,
// scratches and dust, the projector's iris gate, vignette, fade, hurt and
// held-star washes.
public partial class FilmPass : CanvasLayer
{
    /// <summary>
    /// Set in _Ready; null until this node enters the tree.
    /// </summary>
    public static FilmPass I { get; private set; }

    private ShaderMaterial _mat;
    private ColorRect _rect;

    // iris state: open is 0 (closed)..3 (wide open).
    private float _iris = 3f;
    private float _irisTarget = 3f;
    private float _irisSpeed = 2.5f;
    private System.Action _irisDone;

    public override void _Ready()
    {
        I = this;
        // Layer 10 draws above any canvas layer with a lower number.
        Layer = 10;
        _mat = Mats.Custom("film");
        _rect = new ColorRect { Material = _mat, MouseFilter = Control.MouseFilterEnum.Ignore };
        _rect.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_rect);
    }

    // the settings sliders land here
    public void Apply(Settings s)
    {
        _mat.SetShaderParameter("grain", s.Grain);
        _mat.SetShaderParameter("flicker", s.Flicker);
        _mat.SetShaderParameter("weave", s.Weave);
        _mat.SetShaderParameter("scratches", s.Scratches);
        _mat.SetShaderParameter("dust", s.Dust);
        _mat.SetShaderParameter("vignette", s.Vignette);
        _mat.SetShaderParameter("gate_round", s.GateRound);
        _mat.SetShaderParameter("contrast", s.Contrast);
        _mat.SetShaderParameter("sepia", s.Sepia);
    }

    public void SetHurt(float v) => _mat.SetShaderParameter("hurt", v);
    public void SetStars(float v) => _mat.SetShaderParameter("stars", v);

    public bool IrisBusy => !Mathf.IsEqualApprox(_iris, _irisTarget);

    // the iris closing: to the reel's end for a stage, to the point for a
    // trapdoor. done fires once it's fully shut.
    public void IrisOut(System.Action done = null, float speed = 2.2f, Vector2? center = null)
    {
        _irisTarget = 0f;
        _irisSpeed = speed;
        _irisDone = done;
        _mat.SetShaderParameter("iris_center", center ?? new Vector2(0.5f, 0.5f));
        // Snapping a wide-open iris down to 1.2 makes the closing visible straight away.
        if (_iris > 1.2f) _iris = 1.2f;  // so a closing reads
    }

    public void IrisIn(System.Action done = null, float speed = 1.6f)
    {
        _irisTarget = 3f;
        _irisSpeed = speed;
        _irisDone = done;
        _mat.SetShaderParameter("iris_center", new Vector2(0.5f, 0.5f));
    }

    public void IrisSnap(bool open)
    {
        // Setting both values stops _Process, so no done callback fires from this.
        _iris = _irisTarget = open ? 3f : 0f;
        _mat.SetShaderParameter("iris", _iris);
    }

    public override void _Process(double delta)
    {
        if (Mathf.IsEqualApprox(_iris, _irisTarget)) return;
        // The rate scales with (0.35 + _iris): quick while wide, slow near shut. At speed 2.2 that
        // is 7.37/s at 3 and 0.77/s at 0.
        _iris = Mathf.MoveToward(_iris, _irisTarget, (float)delta * _irisSpeed * (0.35f + _iris));
        _mat.SetShaderParameter("iris", _iris);
        if (Mathf.IsEqualApprox(_iris, _irisTarget))
        {
            // The callback is cleared before it is invoked, so it can start another iris without
            // its new callback being wiped.
            var d = _irisDone;
            _irisDone = null;
            d?.Invoke();
        }
    }
}
