/*
 * Small self-drawn HUD widgets in Kit's ink and paper: a health bar, a crosshair hit marker, a
 * boon slot badge, directional damage marks and the door-hook burst. HudBar and Crosshair ease
 * their own state in _Process; DirInk fades only when its owner calls Tick, and HookArt draws
 * whatever time T its owner sets.
 */
using Godot; using Ixvolor.Core.Boons; using Ixvolor.Game.Play; namespace Ixvolor.Game.Ui;
/// <summary>Health bar with delayed trailing damage and a shield strip.</summary>
public partial class HudBar : Control
{
    public float Value = 1, Shield = 0; public bool Danger; float _trail = 1, _shown = 1;
    /// <summary>
    /// _shown catches up at 3 per second either way, but _trail falls at only 0.5 per second: a hit
    /// from 1 to 0.6 moves the bar in about 0.13 s and leaves the grey trail behind for 0.8 s.
    /// </summary>
    public override void _Process(double delta) { _shown = Mathf.MoveToward(_shown, Value, (float)delta * 3f); _trail = Mathf.MoveToward(_trail, Value, (float)delta * (_trail > Value ? 0.5f : 3f)); QueueRedraw(); }
    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        DrawRect(new Rect2(r.Position + new Vector2(3, 4), r.Size), new Color(0, 0, 0, .5f));
        DrawRect(r, new Color(.15f, .15f, .15f));
        var i = r.Grow(-3);
        DrawRect(new Rect2(i.Position, new Vector2(i.Size.X * Mathf.Clamp(_trail, 0, 1), i.Size.Y)), new Color(.55f, .55f, .55f));
        var c = Danger ? Main.Settings.Danger : new Color(.96f, .96f, .96f);
        // Low health without Danger blinks: whole milliseconds over 250 change parity every 250
        // ms, one full blink each half second.
        if (!Danger && Value < .3f) c = Time.GetTicksMsec() / 250 % 2 == 0 ? new Color(.96f, .96f, .96f) : new Color(.75f, .75f, .75f);
        DrawRect(new Rect2(i.Position, new Vector2(i.Size.X * Mathf.Clamp(_shown, 0, 1), i.Size.Y)), c);
        if (Shield > 0) DrawRect(new Rect2(i.Position, new Vector2(i.Size.X * Mathf.Clamp(Shield, 0, 1), i.Size.Y * .35f)), Main.Settings.Help);
        // Hatching covers the emptied part, from the current edge to the right end, one slash
        // every 7 pixels.
        for (float x = i.Position.X + i.Size.X * _shown; x < i.End.X; x += 7) DrawLine(new Vector2(x, i.End.Y), new Vector2(x + 6, i.Position.Y), new Color(.3f, .3f, .3f), 1.5f);
        DrawRect(r, Kit.Ink, false, 3);
    }
}
/// <summary>Crosshair with a hit marker that flashes on hits.</summary>
public partial class Crosshair : Control
{
    float _hit; bool _crit;
    public void Hit(bool crit) { _hit = 1; _crit = crit; }
    public override void _Process(double delta) { _hit = Mathf.MoveToward(_hit, 0, (float)delta * 6); QueueRedraw(); }
    public override void _Draw()
    {
        // Drawn around the control's origin, so the control's position is the crosshair centre.
        DrawCircle(Vector2.Zero, 3.5f, Kit.Ink);
        DrawCircle(Vector2.Zero, 2, Colors.White);
        DrawArc(Vector2.Zero, 13, 0, Mathf.Tau, 24, new Color(0, 0, 0, .5f), 2); DrawArc(Vector2.Zero, 13, 0, Mathf.Tau, 24, new Color(1, 1, 1, .6f), 1);
        if (_hit > 0)
        {
            // The four diagonal ticks start 9 pixels out and slide to 17 as _hit decays at 6 per
            // second, so a marker lasts about a sixth of a second.
            float d = 9 + (1 - _hit) * 8; var col = _crit ? Main.Settings.Help : Colors.White;
            for (int i = 0; i < 4; i++)
            {
                var dir = new Vector2(Mathf.Cos(i * Mathf.Tau / 4 + Mathf.Pi / 4), Mathf.Sin(i * Mathf.Tau / 4 + Mathf.Pi / 4));
                DrawLine(dir * d, dir * (d + 8), Kit.Ink, 5); DrawLine(dir * d, dir * (d + 8), col, 2.5f);
            }
        }
    }
}
/// <summary>Boon slot with tooltip and level dots.</summary>
public partial class SlotBadge : Control
{
    public string SlotName = "";
    public HeldBoon Held;
    public override void _Draw()
    {
        var r = new Rect2(Vector2.Zero, Size);
        DrawRect(r, Held == null ? new Color(0, 0, 0, .35f) : Kit.Paper); DrawRect(r, Kit.Ink, false, Held != null && Held.Rarity >= Ixvolor.Core.Rarity.Heroic ? 4 : 2.5f);
        // Dots run from i = 1 to below min(Level, 6): level 1 shows none, level 3 shows two, level
        // 6 and above show five.
        if (Held != null) { var d = Held.Def; Glyphs.Draw(this, d.Patron, r.GetCenter() + new Vector2(0, -3), r.Size.X * .26f, Kit.Ink, Kit.PaperDark); for (int i = 1; i < System.Math.Min(Held.Level, 6); i++) DrawCircle(new Vector2(6 + i * 7, r.Size.Y - 6), 2.5f, Kit.Ink); }
        if (SlotName != "") DrawString(Kit.Body, new Vector2(4, r.Size.Y + 14), SlotName, HorizontalAlignment.Left, -1, 12, Colors.White);
    }
    /// <summary>
    /// The tooltip is set once, on entering the tree, so Held and SlotName must be set before the
    /// badge is added.
    /// </summary>
    public override void _Ready() => TooltipText = Held == null ? SlotName + ": empty" : $"{Held.Def.Name} ({Ixvolor.Core.Names.Of(Held.Rarity)}, level {Held.Level}): {Held.Def.Line}";
}
/// <summary>Which way did it come from (directional damage ink).</summary>
public partial class DirInk : Control
{
    readonly System.Collections.Generic.List<(float ang, float life)> _marks = new();
    public void Add(Vector3 from)
    {
        var me = World.I?.Local; if (me == null) return;
        // Rotating the offset into camera space makes the angle relative to the view: 0 ahead,
        // positive to the right, ±π behind.
        var d = from - me.GlobalPosition; var local = me.Cam.GlobalBasis.Inverse() * d;
        _marks.Add((Mathf.Atan2(local.X, -local.Z), 1));
    }
    public void Tick(float dt, PlayerController me)
    {
        // Marks fade over about 0.83 s, but only as often as Tick is called; the tuple is a copy,
        // so it is written back.
        for (int i = _marks.Count - 1; i >= 0; i--) { var m = _marks[i]; m.life -= dt * 1.2f; if (m.life <= 0) _marks.RemoveAt(i); else _marks[i] = m; }
        QueueRedraw();
    }
    public override void _Draw()
    {
        var c = Size / 2; float rr = Mathf.Min(Size.X, Size.Y) * .36f;
        foreach (var (ang, life) in _marks)
        {
            // Angle 0 maps to straight up on screen, so a hit from ahead marks the top edge.
            var dir = new Vector2(Mathf.Sin(ang), -Mathf.Cos(ang));
            var p = c + dir * rr;
            var tri = new[] { p + dir * 40, p - new Vector2(-dir.Y, dir.X) * 34, p + new Vector2(-dir.Y, dir.X) * 34 };
            DrawColoredPolygon(tri, new Color(.03f, .03f, .03f, life * .85f));
            DrawCircle(p + dir * 10, 12 * life, new Color(.03f, .03f, .03f, life * .6f));
        }
    }
}
/// <summary>The door-hook burst: a crook swings in from the wings, a burst, and the party is yanked off.</summary>
public partial class HookArt : Control
{
    public float T;
    public override void _Process(double delta) => QueueRedraw();
    public override void _Draw()
    {
        // swing eases out cubically over the first 0.35 s; yank runs from 1 s to 1.6 s, fading
        // both colours and sliding the tip a full width left.
        float swing = 1 - Mathf.Pow(1 - Mathf.Clamp(T / .35f, 0, 1), 3), yank = Mathf.Clamp((T - 1f) / .6f, 0, 1);
        var ink = new Color(Kit.Ink, 1 - yank); var paper = new Color(Kit.Paper, 1 - yank);
        var tip = new Vector2(Mathf.Lerp(-60, Size.X * .5f, swing) - yank * Size.X, Size.Y * .5f + Mathf.Sin(T * 12) * 14 * (1 - swing));
        // The burst grows and shrinks as a half sine between 0.3 s and 1 s, largest at 0.65 s.
        float b = Mathf.Sin(Mathf.Clamp((T - .3f) / .7f, 0, 1) * Mathf.Pi);
        if (b > 0)
        {
            var star = new Vector2[17];
            for (int i = 0; i < 16; i++) star[i] = tip + Vector2.Right.Rotated(i * Mathf.Tau / 16 + T) * (i % 2 == 0 ? 150 : 80) * b;
            // Repeating the first point closes the outline; the fill takes only the first 16.
            star[16] = star[0];
            DrawColoredPolygon(star[..16], paper); DrawPolyline(star, ink, 5);
        }
        var hook = tip + new Vector2(0, -26);
        // Each stroke goes down thick in ink, then thinner in paper on top, leaving an inked
        // outline.
        DrawLine(tip - new Vector2(Size.X, 0), tip, ink, 12); DrawArc(hook, 26, Mathf.Pi / 2, -Mathf.Pi, 16, ink, 12);
        DrawLine(tip - new Vector2(Size.X, 0), tip, paper, 5); DrawArc(hook, 26, Mathf.Pi / 2, -Mathf.Pi, 16, paper, 5);
    }
}
