/** Patron Glyphs — minimalist geometric marks drawn in code. */
using Godot;
using System.Linq;
using Ixvolor.Core;

namespace Ixvolor.Game.Ui;

public static class Glyphs
{
    /// <summary>
    /// Draws each patron's mark from unit-space coordinates (about -1 to 1) multiplied by size and
    /// centred on center. Patrons not in the switch draw nothing. Every width has a Mathf.Max floor
    /// so small marks stay visible; e.g. a size of 8 gives 8 × 0.12 = 0.96, which is raised to 2.
    /// </summary>
    public static void Draw(CanvasItem c, Patron p, Vector2 center, float size, Color ink, Color fill)
    {
        float s = size;
        switch (p)
        {
            case Patron.Thunder: // lightning bolt
                // Seven vertices zigzag between y -1 and y 1.
                var bolt = new[] { new Vector2(0.15f, -1f), new Vector2(-0.45f, 0.1f), new Vector2(-0.05f, 0.1f),
                                   new Vector2(-0.25f, 1f), new Vector2(0.5f, -0.2f), new Vector2(0.08f, -0.2f),
                                   new Vector2(0.35f, -1f) }.Select(v => center + v * s).ToArray();
                c.DrawColoredPolygon(bolt, fill); c.DrawPolyline(bolt.Append(bolt[0]).ToArray(), ink, Mathf.Max(2f, s * 0.12f), true);
                break;
            case Patron.Frost: // asterisk spokes
                for (int i = 0; i < 3; i++)
                {
                    // The angles are 0, 60 and 120 degrees. Each bar passes through the centre, so
                    // the three bars make six spokes.
                    float a = i * Mathf.Pi / 3f;
                    Vector2 d = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * s;
                    // The same segment is drawn thick in ink and then thin in fill, which gives a
                    // fill-coloured bar outlined in ink.
                    c.DrawLine(center - d, center + d, ink, Mathf.Max(3f, s * 0.2f), true);
                    c.DrawLine(center - d, center + d, fill, Mathf.Max(1f, s * 0.08f), true);
                    foreach (var tip in new[] { center + d, center - d })
                    {
                        // Despite its name, this vector points from the tip toward the centre and
                        // is 0.35 × size long, so the barbs start inset from each tip.
                        Vector2 outward = (center - tip).Normalized() * s * 0.35f;
                        // Rotating by ±2.4 rad turns the two barbs back toward the tip side,
                        // forming a V.
                        c.DrawLine(tip + outward, tip + outward + outward.Rotated(2.4f), ink, Mathf.Max(2f, s * 0.12f), true);
                        c.DrawLine(tip + outward, tip + outward + outward.Rotated(-2.4f), ink, Mathf.Max(2f, s * 0.12f), true);
                    }
                }
                break;
            case Patron.Bramble: // crescent
                var outer = new System.Collections.Generic.List<Vector2>();
                for (int i = 0; i <= 10; i++)
                {
                    // The first edge is traced from bottom (y = 1) to top (y = -1), with x
                    // following a parabola in t.
                    float t = i / 10f; Vector2 vOuter = new Vector2(-0.35f + t * 0.1f + t * t * 0.6f, 1f - t * 2f);
                    outer.Add(center + vOuter * s);
                }
                for (int i = 10; i >= 0; i--)
                {
                    // The second edge retraces the same curve from top to bottom, shifted right by
                    // back. Back is 0 at the top and 0.45 at the bottom, so the two edges meet
                    // only at the top point.
                    float t = i / 10f; float back = (1f - t) * 0.45f;
                    Vector2 vInner = new Vector2(-0.35f + t * 0.1f + t * t * 0.6f + back, 1f - t * 2f);
                    outer.Add(center + vInner * s);
                }
                // The list named outer holds both edges as one polygon.
                var crescent = outer.ToArray();
                c.DrawColoredPolygon(crescent, fill); c.DrawPolyline(crescent.Append(crescent[0]).ToArray(), ink, Mathf.Max(2f, s * 0.1f), true);
                break;
            case Patron.Hive: // hexagon cluster
                for (int r = 0; r < 7; r++)
                {
                    // r = 0 is the centre hexagon. r = 1 to 6 are placed at 60° steps, 0.62 × size
                    // out from the centre.
                    Vector2 off = r == 0 ? Vector2.Zero : new Vector2(Mathf.Cos(r * Mathf.Pi / 3f), Mathf.Sin(r * Mathf.Pi / 3f)) * s * 0.62f;
                    // The vertices are offset by π/6 at a radius of 0.32 × size.
                    var hex = Enumerable.Range(0, 6).Select(k =>
                        center + off + new Vector2(Mathf.Cos(k * Mathf.Pi / 3f + Mathf.Pi / 6f), Mathf.Sin(k * Mathf.Pi / 3f + Mathf.Pi / 6f)) * s * 0.32f).ToArray();
                    // The centre hexagon is filled with ink and the surrounding ring with fill.
                    c.DrawColoredPolygon(hex, r == 0 ? ink : fill); c.DrawPolyline(hex.Append(hex[0]).ToArray(), ink, Mathf.Max(1.5f, s * 0.07f), true);
                }
                break;
        }
    }
}
