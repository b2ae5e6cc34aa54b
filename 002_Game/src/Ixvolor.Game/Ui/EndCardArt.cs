/*
 * Draws an animated closing card from a running timer: a dark backdrop fades in, a scalloped paper
 * disc grows to full size, and a title and subtitle appear, centred, once the disc is full. When
 * Won is set, slowly turning wedges fill the space behind the disc.
 */
using Godot;

namespace Ixvolor.Game.Ui;

/// <summary>The closing card: THE END, or after Old Chopper is stopped,
/// TIMBER! with rays turning behind the page.</summary>
public partial class EndCardArt : Control
{
    public bool Won;
    float _t;

    public override void _Process(double delta)
    {
        // _t counts seconds since the card began and drives every fade and size below.
        _t += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 c = Size / 2 + new Vector2(0, -80);
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.04f, 0.04f, 0.04f, Mathf.Min(1f, _t * 2f)));
        // The backdrop is opaque after 0.5 s and peel reaches 1 after about 0.67 s.
        float peel = Mathf.Min(1f, _t * 1.5f);                     // the page opens
        if (Won)                                                   // timber rays behind the page
            for (int i = 0; i < 28; i++)
            {
                // Each wedge spans half of its 1/28 slot, so rays and gaps alternate evenly while
                // the set turns at 0.3 rad/s.
                float a = _t * 0.3f + i * Mathf.Tau / 28;
                DrawColoredPolygon(new[]
                {
                    c, c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 1400,
                    c + new Vector2(Mathf.Cos(a + Mathf.Pi / 28), Mathf.Sin(a + Mathf.Pi / 28)) * 1400,
                }, new Color(0.18f, 0.18f, 0.18f));
            }
        float halfW = 230 * peel;
        DrawCircle(c, halfW, new Color(0.94f, 0.93f, 0.88f));
        DrawArc(c, halfW, 0, Mathf.Tau, 72, Kit.Ink, 10, false);
        DrawArc(c, halfW - 18, 0, Mathf.Tau, 72, Kit.Ink, 3, false);
        for (int i = 0; i < 36; i++)
        {
            float a = i * Mathf.Tau / 36;
            // At full peel, scallops of radius 12 sit on a ring of radius 240.
            DrawCircle(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (halfW + 10), 12 * peel, new Color(0.94f, 0.93f, 0.88f));
        }
        DrawArc(c, halfW + 22, 0, Mathf.Tau, 72, Kit.Ink, 3, false);
        // Text waits until the disc reaches full size.
        if (peel < 1f) return;
        string line = Won ? "TIMBER!" : "THE END";
        string sub = Won ? "Old Chopper is stopped... for now." : "...for now!";
        var fd = Kit.Display;
        // The measured width centres each string on c.
        Vector2 fs = fd.GetStringSize(line, HorizontalAlignment.Left, -1, 84);
        DrawString(fd, c + new Vector2(-fs.X / 2, 20), line, HorizontalAlignment.Left, -1, 84, Kit.Ink);
        Vector2 gs = Kit.Hand.GetStringSize(sub, HorizontalAlignment.Left, -1, 30);
        DrawString(Kit.Hand, c + new Vector2(-gs.X / 2, 80), sub, HorizontalAlignment.Left, -1, 30, Kit.InkSoft);
    }
}
