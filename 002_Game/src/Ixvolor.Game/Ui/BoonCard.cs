/** Boon offer card — paper and ink, printline stack by rarity,
 *  patron glyph (+ partner seal when a Duet), leaf mark when suggested, tag line.
 *  Heroic cards are drawn inverted; special cards carry corner motifs.
 *  Keyboard selects. */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Ixvolor.Core;
using Ixvolor.Core.Boons;

namespace Ixvolor.Game.Ui;

public partial class BoonCard : Control
{
    public OfferCard Card;
    public int Key, Level = 1;
    public bool Suggested, ShowDetail;

    Label _name, _slot, _line, _tags, _key;

    public const float W = 300f, H = 178f;
    public void Setup(OfferCard card, int key, bool suggested, bool isSap, int currentLevel)
    {
        Card = card; Key = key; Suggested = suggested; Level = currentLevel;
        // Size is set to the same scaled minimum so that the Rect2(Vector2.Zero, Size) used in
        // _Draw covers exactly the card's area.
        CustomMinimumSize = new Vector2(W, H) * Kit.TextScale; Size = CustomMinimumSize;
        // With Ignore, mouse events pass through the card and are not handled here.
        MouseFilter = MouseFilterEnum.Ignore;
        var def = card.Def;
        // Heroic cards that are not special swap paper and ink. _Draw repeats this same test, so
        // the two must stay in step or the text colour will match the background.
        bool inverted = card.Rarity == Rarity.Heroic && !def.Special;

        _name = Kit.Label(def.Name, 22, Kit.Display, inverted ? Kit.Paper : Kit.Ink);
        _name.Position = new Vector2(64, 12) * Kit.TextScale; AddChild(_name);
        // Special cards show only the slot. Otherwise, when isSap is true, the card shows a level
        // step, e.g. currentLevel 2 gives "Level 2 > 3". In all other cases it shows the rarity
        // followed by the slot.
        string slotTxt = def.Special ? Names.Of(def.Slot) : isSap ? $"Level {currentLevel} > {currentLevel + 1}" : Names.Of(card.Rarity) + " " + Names.Of(def.Slot);
        _slot = Kit.Label(slotTxt + "  ·  " + Names.Short(def.Patron) + (def.Partner != Patron.None ? " + " + Names.Short(def.Partner) : ""),
            13, Kit.Body, inverted ? Kit.PaperDark : Kit.InkSoft);
        _slot.Position = new Vector2(64, 42) * Kit.TextScale; AddChild(_slot);
        // The wrap width W - 28 leaves a margin of 14 units on each side, which matches the x
        // offset of 14.
        _line = Kit.Wrapped(def.Line, 15, (W - 28) * Kit.TextScale, Kit.Body, inverted ? Kit.Paper : Kit.Ink);
        _line.Position = new Vector2(14, 76) * Kit.TextScale; AddChild(_line);
        _tags = Kit.Label(OfferCard.TagText(card.Tags, card.DuetAlly), 12, Kit.Display, inverted ? Kit.Paper : Kit.Ink);
        _tags.Position = new Vector2(14, H - 28) * Kit.TextScale; AddChild(_tags);
        // The key number sits partly above the top edge (y -14). Because it is a child node, it
        // renders on top of the dark circle that _Draw paints at the top-right corner.
        _key = Kit.Outlined(key.ToString(), 22, Kit.Display, null, 6);
        _key.Position = new Vector2(W - 30, -14) * Kit.TextScale; AddChild(_key);
    }

    public void SetDetail(bool on)
    {
        // Returning early when nothing changes stops the text from being reassigned every call.
        if (on == ShowDetail) return;
        ShowDetail = on;
        var d = Card.Def;
        // In detail mode the text comes from BoonMath.Detail at the level the card would reach.
        // With the LevelsUp tag and Level 2 it asks for level 3; otherwise it uses Level, and
        // never a value below 1. Turning detail off restores def.Line.
        _line.Text = on ? BoonMath.Detail(d, Card.Rarity, System.Math.Max(1, Card.Tags.HasFlag(CardTags.LevelsUp) ? Level + 1 : Level)) : d.Line;
    }

    float _slideIn, _baseY;
    /// <summary>
    /// _slideIn starts at minus the delay, so the card stays fully transparent until the counter
    /// climbs past 0. _baseY records the resting height.
    /// </summary>
    public void SlideFrom(float delay) { _slideIn = -delay; _baseY = Position.Y; Modulate = new Color(1, 1, 1, 0); }
    public override void _Process(double delta)
    {
        if (_slideIn < 1f)
        {
            // The counter rises 4 per second, so after the delay the motion lasts 0.25 s. For
            // example, with a delay of 0.5 the card stays hidden for 0.5 s and then fades in over
            // 0.25 s.
            _slideIn = Mathf.Min(1f, _slideIn + (float)delta * 4f);
            // This is a cubic ease-out: at t = 0.5, ease = 1 - 0.125 = 0.875, so the card is
            // already within 7.5 units of rest.
            float t = Mathf.Clamp(_slideIn, 0, 1); float ease = 1 - Mathf.Pow(1 - t, 3);
            Modulate = new Color(1, 1, 1, t);
            // The card starts 60 units below _baseY and rises to it.
            Position = new Vector2(Position.X, _baseY + Mathf.Lerp(60f, 0f, ease));
        }
        // The card redraws every frame, including after the slide has finished.
        QueueRedraw();
    }

    public override void _Draw()
    {
        var def = Card.Def;
        var r = new Rect2(Vector2.Zero, Size);
        bool inverted = Card.Rarity == Rarity.Heroic && !def.Special;
        var bg = inverted ? Kit.Ink : Kit.Paper;
        // The shadow is offset by (5, 6) and painted before the background, so only the offset
        // strip shows.
        DrawRect(new Rect2(r.Position + new Vector2(5, 6), r.Size), new Color(0, 0, 0, 0.45f));
        DrawRect(r, bg);
        var ink = inverted ? Kit.Paper : Kit.Ink;
        // printline stack
        int lines = def.Special ? 2 : (int)Card.Rarity + 1;
        // One frame per rarity step, from (int)Rarity + 1, with special cards fixed at 2 and the
        // total capped at 3. Each frame is inset 3, 8 and 13 units; the first is 3 wide and the
        // rest are 1.5.
        for (int i = 0; i < Mathf.Min(lines, 3); i++)
        {
            float inset = 3 + i * 5f;
            DrawRect(new Rect2(r.Position + Vector2.One * inset, r.Size - Vector2.One * inset * 2), ink, false, i == 0 ? 3f : 1.5f);
        }
        // corner motif
        if (def.Special)
        {
            Vector2[] corners = { new Vector2(14, 14), new Vector2(Size.X - 14, 14), new Vector2(14, Size.Y - 14), new Vector2(Size.X - 14, Size.Y - 14) };
            for (int i = 0; i < corners.Length; i++)
            {
                Vector2 corner = corners[i];
                if (def.Slot == Slot.Duo) // a tiny aged key
                {
                    DrawCircle(corner + new Vector2(-3, 4), 5f, ink);
                    DrawLine(corner + new Vector2(1, 4), corner + new Vector2(1, -10), ink, 2f);
                    DrawLine(corner + new Vector2(1, -10), corner + new Vector2(8, -6), ink, 2f);
                }
                else
                {
                    // Ten vertices are placed at π/5 steps starting straight up. Their radius
                    // alternates between 8 and 3.5, which gives a five-pointed star.
                    var star = Enumerable.Range(0, 10).Select(k => corner + new Vector2(Mathf.Cos(k * Mathf.Pi / 5f - Mathf.Pi / 2), Mathf.Sin(k * Mathf.Pi / 5f - Mathf.Pi / 2)) * (k % 2 == 0 ? 8f : 3.5f)).ToArray();
                    DrawColoredPolygon(star, ink);
                }
            }
        }
        // patron glyph medallion + partner seal
        var g = new Vector2(34, 36) * Kit.TextScale;
        DrawCircle(g, 24 * Kit.TextScale, inverted ? Kit.Paper : Kit.Ink);
        Glyphs.Draw(this, def.Patron, g, 15 * Kit.TextScale, inverted ? Kit.Ink : Kit.Paper, inverted ? Kit.PaperDark : new Color(0.97f, 0.97f, 0.97f));
        if (def.Partner != Patron.None)
        {
            // The partner seal sits below and to the right of the medallion. It is always paper
            // with an ink rim, whether or not the card is inverted.
            var p2 = g + new Vector2(20, 18) * Kit.TextScale;
            DrawCircle(p2, 13 * Kit.TextScale, Kit.Paper); DrawArc(p2, 13 * Kit.TextScale, 0, Mathf.Tau, 24, Kit.Ink, 2);
            Glyphs.Draw(this, def.Partner, p2, 8 * Kit.TextScale, Kit.Ink, Kit.PaperDark);
        }
        // Suggested: a leaf mark in the bottom-right corner
        if (Suggested)
        {
            var s = new Vector2(Size.X - 34, Size.Y - 30);
            var pts = new List<Vector2>();
            // The first loop runs down the left edge from y -14 to +14, bulging up to 9 units at
            // the middle. The second loop returns up the right edge, so the two form one outline.
            for (int i = 0; i <= 10; i++) { float t = i / 10f; pts.Add(s + new Vector2(-Mathf.Sin(t * Mathf.Pi) * 9f, -14f + t * 28)); }
            for (int i = 10; i >= 0; i--) { float t = i / 10f; pts.Add(s + new Vector2(Mathf.Sin(t * Mathf.Pi) * 9f, -14f + t * 28)); }
            DrawColoredPolygon(pts.ToArray(), Kit.Help);
            // The first point is appended again so the outline closes.
            DrawPolyline(pts.Append(pts[0]).ToArray(), Kit.Ink, 2f, true);
            DrawLine(s + new Vector2(0, -12), s + new Vector2(0, 18), Kit.Ink, 1.5f);
        }
        // selection key
        var key = new Vector2(Size.X - 18, 0);
        // The circle's position comes from Size, while its radius is scaled.
        DrawCircle(key, 16 * Kit.TextScale, Kit.Ink);
    }
}
