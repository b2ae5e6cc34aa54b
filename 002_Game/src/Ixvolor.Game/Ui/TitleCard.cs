/*
 * Shows a timed headline overlay: each frame advances a timer, frees the node once Seconds has
 * passed, and requests a redraw. Top, Bottom, Seconds and Small are meant to be set before the
 * node runs, because _Draw reads them every frame. The fade comes from the timer alone. Full mode
 * paints spinning stripes and a ringed paper disc behind dark text, while Small mode skips the
 * backing and draws light, ink-outlined text higher on screen.
 */
using Godot;

namespace Ixvolor.Game.Ui;

/// <summary>
/// Big comic-book headline that pops on a theme: on for a few seconds, then gone.
/// Striped backing for big cards.
/// </summary>
public partial class TitleCard : Control
{
    public string Top = "", Bottom = "";
    public float Seconds = 3f;
    public bool Small = false;
    private float _t;

    /// <summary>
    /// Ignoring the mouse lets clicks pass through the overlay to the controls below it.
    /// </summary>
    public override void _Ready() => MouseFilter = MouseFilterEnum.Ignore;

    public override void _Process(double delta)
    {
        _t += (float)delta;
        if (_t > Seconds) QueueFree();
        QueueRedraw();
    }

    public override void _Draw()
    {
        var c = Size / 2f;
        // Opacity ramps up over the first 0.3 s and down over the last 0.5 s: with Seconds at 3, a
        // is 0.5 at t=0.15, 1 in the middle, and 0.5 at t=2.75.
        float a = Mathf.Clamp(Mathf.Min(_t / 0.3f, (Seconds - _t) / 0.5f), 0f, 1f);
        if (!Small)
        {
        // Stripe "explosion" backing, slowly spinning.
        float spin = _t * 0.2f;
        // Each of the 24 wedges fills half of its 15-degree slot, because Pi/24 is 7.5 degrees,
        // and the wedges alternate between two greys; the 1600-pixel arms reach well past the
        // central disc.
        for (int i = 0; i < 24; i++)
        {
            float a0 = spin + i * Mathf.Tau / 24f;
            float a1 = a0 + Mathf.Pi / 24f;
            DrawColoredPolygon(new[] { c, c + new Vector2(Mathf.Cos(a0), Mathf.Sin(a0)) * 1600f,
                c + new Vector2(Mathf.Cos(a1), Mathf.Sin(a1)) * 1600f },
                new Color(i % 2 == 0 ? 0.88f : 0.76f, i % 2 == 0 ? 0.88f : 0.76f, i % 2 == 0 ? 0.86f : 0.74f, a));
        }
        DrawCircle(c, 260f, new Color(0.95f, 0.94f, 0.9f, a));
        DrawArc(c, 260f, 0, Mathf.Tau, 64, new Color(0.05f, 0.05f, 0.05f, a), 8f);
        DrawArc(c, 244f, 0, Mathf.Tau, 64, new Color(0.05f, 0.05f, 0.05f, a), 3f);
        }
        var font = Kit.Display; int topPx = Small ? 44 : 64, bottomPx = Small ? 30 : 56;
        var tsz = font.GetStringSize(Top, fontSize: topPx);
        var bsz = font.GetStringSize(Bottom, fontSize: bottomPx);
        var ink = new Color(0.05f, 0.05f, 0.05f, a);
        var paper = new Color(0.97f, 0.97f, 0.97f, a);
        // Small cards sit at 30% of the height, while full cards start just above the center of
        // the disc.
        float yy = Small ? Size.Y * 0.3f : c.Y - 20;
        void txt(string s, Vector2 size, int fs, float y)
        {
            var p = new Vector2(c.X - size.X / 2, y);
            if (Small) DrawStringOutline(font, p, s, HorizontalAlignment.Left, -1f, fs, 14, ink);
            DrawString(font, p, s, HorizontalAlignment.Left, -1, fs, Small ? paper : ink);
        }
        // An empty Top is skipped, but Bottom is always drawn at a fixed offset below where Top
        // would be.
        if (Top != "") txt(Top, tsz, topPx, yy);
        txt(Bottom, bsz, bottomPx, yy + (Small ? 50 : 76));
    }
}
