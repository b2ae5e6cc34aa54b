/*
 * Builds the in-play overlay once in _Ready and then, every frame in _Process, redraws it from
 * World.I and its local avatar: health, dash and knack readouts, the gun, stores, teammates, boon
 * slot badges, the boon pocket, the boss bar, prompts and the knock clock. Other code drives the
 * rest through public calls: toasts, one-time hints, subtitles, radio lines, title cards, hit
 * markers and the hook burst. OpenModal and CloseModal keep at most one panel open in a top layer,
 * and Blocking reports that panel or a pause. All of these use controls built in _Ready, so _Ready
 * has to run first.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Boons;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Play;
using Ixvolor.Game.Scenery;

namespace Ixvolor.Game.Ui;

/// <summary>Everything painted on top of the box.</summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// True while a modal panel is open or the game is paused, which are the same two cases in
    /// which InputAllowed refuses pocket input.
    /// </summary>
    public bool Blocking => _modal != null || Main.I.Paused;

    private Control _root;
    private Control _hudLayer;
    private Control _modalLayer;
    private Label _hp;
    private Label _ammo;
    private Label _dew;
    private Label _haul;
    private Label _prompt;
    private Label _clock;
    private Label _knack;
    private Label _weapon;
    private Label _pocketHint;
    private HudBar _hpBar;
    private HudBar _bossBar;
    private Label _bossName;
    private VBoxContainer _toasts;
    private VBoxContainer _team;
    private PanelContainer _subPlate;
    private PanelContainer _radioPlate;
    private Label _subText;
    private Label _radioText;
    private HBoxContainer _slots;
    private Control _pocket;
    private Crosshair _cross;
    /// <summary>
    /// Seconds left on the subtitle plate and the radio plate. _Process counts them down only while
    /// they are above zero and hides the plate on the frame a timer crosses zero.
    /// </summary>
    private float _subT;
    private float _radioT;

    /// <summary>Below zero when the knocking timer is not on.</summary>
    private float _knockClock = -1f;
    /// <summary>
    /// Picks the wording of the clock: a countdown to leaving when true, the doors-closing warning
    /// when false.
    /// </summary>
    private bool _knocked;
    /// <summary>Time into the hook burst; below zero when it is not showing.</summary>
    private float _hookT = -1f;

    /// <summary>
    /// The offer whose cards are on screen, compared by reference with the pocket's first offer to
    /// decide when to rebuild the cards.
    /// </summary>
    private Offer _shownOffer;
    /// <summary>
    /// Whether the card fan is expanded; UpdatePocket forces it off whenever the pocket is empty.
    /// </summary>
    private bool _pocketOpen;
    /// <summary>
    /// Parent of the current cards and their heading, so a rebuild can free them all in one call.
    /// </summary>
    private Control _cardHolder;

    public override void _Ready()
    {
        // A CanvasLayer with a higher layer number draws over lower ones, so the overlay sits
        // above canvases on lower layers.
        Layer = 20;

        // One theme for the whole fauna, and one root anchored to the screen
        // so the stat lines below can sit bottom-right without chasing it.
        _root = new Control { Theme = Kit.BuildTheme(), MouseFilter = Control.MouseFilterEnum.Ignore };
        _root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(_root);

        // Holds every in-play readout so _Process can hide them in one step. The hook art, title
        // cards and modals hang off _root instead, so they stay visible when this layer is hidden.
        _hudLayer = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _hudLayer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_hudLayer);

        // The threat arcs draw the whole screen; added first so every bar and
        // line below paints above them.
        _dirInk = new DirInk();
        _dirInk.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _hudLayer.AddChild(_dirInk);

        // The plus sign, dead centre.
        _cross = new Crosshair();
        _cross.SetAnchorsPreset(Control.LayoutPreset.Center);
        _hudLayer.AddChild(_cross);

        // Left: hp and the knack.
        var left = new VBoxContainer { Position = new Vector2(24, -150), MouseFilter = Control.MouseFilterEnum.Ignore };
        // Anchored to the bottom-left corner and set to grow upward, so added lines push the stack
        // up from a corner 24 px in rather than off the bottom edge.
        left.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        left.Position = new Vector2(24, -24);
        left.GrowVertical = Control.GrowDirection.Begin;
        _hudLayer.AddChild(left);

        _knack = Kit.Outlined("", 18);
        left.AddChild(_knack);
        _hpBar = new HudBar { CustomMinimumSize = new Vector2(300, 30) };
        left.AddChild(_hpBar);
        _hp = Kit.Outlined("", 18);
        left.AddChild(_hp);

        // Right: the gun, with the ammo in big type.
        var right = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        // Anchored bottom-right and grown leftward and upward, so the gun name and ammo share a
        // right edge 24 px in from the corner.
        right.Alignment = BoxContainer.AlignmentMode.End;
        right.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        right.Position = new Vector2(-24, -24);
        right.GrowHorizontal = Control.GrowDirection.Begin;
        right.GrowVertical = Control.GrowDirection.Begin;
        _hudLayer.AddChild(right);

        _weapon = Kit.Outlined("", 16);
        _weapon.HorizontalAlignment = HorizontalAlignment.Right;
        right.AddChild(_weapon);
        _ammo = Kit.Outlined("", 40, Kit.Display, null, 9);
        _ammo.HorizontalAlignment = HorizontalAlignment.Right;
        right.AddChild(_ammo);

        // Top right: what is in hand, and what has been hauled.
        var tallies = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        tallies.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        tallies.Position = new Vector2(-24, 20);
        tallies.GrowHorizontal = Control.GrowDirection.Begin;
        _hudLayer.AddChild(tallies);
        _dew = Kit.Outlined("", 22, Kit.Display);
        _dew.HorizontalAlignment = HorizontalAlignment.Right;
        tallies.AddChild(_dew);
        _haul = Kit.Outlined("", 14);
        _haul.HorizontalAlignment = HorizontalAlignment.Right;
        tallies.AddChild(_haul);

        // The group, top left.
        _team = new VBoxContainer { Position = new Vector2(20, 18), MouseFilter = Control.MouseFilterEnum.Ignore };
        _hudLayer.AddChild(_team);

        _slots = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _slots.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        // The badges and the hint above them share the same x offset from bottom centre, with the
        // hint 32 px higher.
        _slots.Position = new Vector2(-170, -64);
        _hudLayer.AddChild(_slots);
        _pocketHint = Kit.Outlined("", 15);
        _pocketHint.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        _pocketHint.Position = new Vector2(-170, -96);
        _hudLayer.AddChild(_pocketHint);

        // Boon cards fan out here.
        _pocket = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _pocket.SetAnchorsPreset(Control.LayoutPreset.CenterRight);
        // The cards stack downward from here, 340 px in from the right edge and 310 px above its
        // middle.
        _pocket.Position = new Vector2(-340, -310);
        _hudLayer.AddChild(_pocket);

        // Centre top: the boss.
        _bossBar = new HudBar { CustomMinimumSize = new Vector2(520, 22), Visible = false, Danger = true };
        _bossBar.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _bossBar.Position = new Vector2(-260, 60);
        _hudLayer.AddChild(_bossBar);
        _bossName = Kit.Outlined("", 20, Kit.Display);
        _bossName.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _bossName.Position = new Vector2(-260, 30);
        _bossName.Visible = false;
        _hudLayer.AddChild(_bossName);

        // Clock near the top, prompts just under centre.
        _clock = Kit.Outlined("", 30, Kit.Display, null, 10);
        _clock.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _clock.Position = new Vector2(-200, 92);
        _clock.CustomMinimumSize = new Vector2(400, 0);
        _clock.HorizontalAlignment = HorizontalAlignment.Center;
        _hudLayer.AddChild(_clock);
        _prompt = Kit.Outlined("", 20);
        _prompt.SetAnchorsPreset(Control.LayoutPreset.Center);
        _prompt.Position = new Vector2(-300, 70);
        _prompt.CustomMinimumSize = new Vector2(600, 0);
        _prompt.HorizontalAlignment = HorizontalAlignment.Center;
        _hudLayer.AddChild(_prompt);

        _toasts = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _toasts.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _toasts.Position = new Vector2(-320, 140);
        _toasts.CustomMinimumSize = new Vector2(640, 0);
        _hudLayer.AddChild(_toasts);

        // Subtitles along the bottom edge.
        _subPlate = new PanelContainer();
        _subPlate.Visible = false;
        _subPlate.MouseFilter = Control.MouseFilterEnum.Ignore;
        _subPlate.AddThemeStyleboxOverride("panel", Kit.Plate(0.82f));
        _subPlate.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        _subPlate.Position = new Vector2(-330, -170);
        _subPlate.CustomMinimumSize = new Vector2(660, 0);
        _subText = Kit.Wrapped("", 18, 630f, Kit.Body, new Color(0.97f, 0.97f, 0.97f, 1f));
        _subText.HorizontalAlignment = HorizontalAlignment.Center;
        _subPlate.AddChild(_subText);
        _hudLayer.AddChild(_subPlate);

        // Radio plate: the Murk butting in. Red, because someone is listening.
        _radioPlate = new PanelContainer();
        _radioPlate.Visible = false;
        _radioPlate.MouseFilter = Control.MouseFilterEnum.Ignore;
        var rp = Kit.Plate(0.90f);
        rp.BorderColor = Main.Settings.Danger;
        rp.BorderWidthLeft = rp.BorderWidthTop = rp.BorderWidthRight = rp.BorderWidthBottom = 3;
        _radioPlate.AddThemeStyleboxOverride("panel", rp);
        _radioPlate.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _radioPlate.Position = new Vector2(-340, 200);
        _radioPlate.CustomMinimumSize = new Vector2(680, 0);
        var rv = new VBoxContainer();
        _radioPlate.AddChild(rv);
        rv.AddChild(Kit.Label("~ THE MURK HOUR ~", 16, Kit.Spooky, Main.Settings.Danger, HorizontalAlignment.Center));
        _radioText = Kit.Wrapped("", 19, 650f, Kit.Body, new Color(0.95f, 0.95f, 0.95f, 1f));
        _radioText.HorizontalAlignment = HorizontalAlignment.Center;
        rv.AddChild(_radioText);
        _hudLayer.AddChild(_radioPlate);

        // The hook burst, drawn over the hud.
        _hook = new HookArt { Visible = false };
        _hook.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_hook);

        // Modals sit above everything else.
        _modalLayer = new Control { MouseFilter = Control.MouseFilterEnum.Ignore };
        _modalLayer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_modalLayer);
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        var w = World.I;
        var l = w?.Local;
        // Visibility is set before the early return, so on the title screen or without a local
        // avatar the hud hides, and nothing below runs, including the plate timers.
        _hudLayer.Visible = l != null && !Main.I.OnTitle;
        if (l == null || w == null) return;

        // --- bars ---
        _hpBar.Value = l.Hp / Mathf.Max(1f, l.MaxHp);
        _hpBar.Shield = l.Shield / Mathf.Max(1f, l.MaxHp);

        // Downed shows the timer rounded up (4.2 becomes "5s") and a crawl hint when any avatars
        // exist. Alive shows "45 / 60", then one star per clover with negative counts clamped to
        // none, then berries when held.
        _hp.Text = l.Life switch
        {
            LifeState.Down => $"SEEING STARS!  {Mathf.CeilToInt(l.DownTimer)}s" + (w.Avatars.Count > 0 ? $"  (crawl to a friend)" : ""),
            LifeState.Ghost => $"A GHOST  (boo-bolts until the next room)",
            _ => $"{Mathf.CeilToInt(l.Hp)} / {Mathf.CeilToInt(l.MaxHp)}   " + new string('*', System.Math.Max(0, l.Clovers)) + (l.Clovers > 0 ? $" clover{(l.Clovers > 1 ? "s" : "")}" : "") + (w.Satchel.Berries > 0 ? $"   berries {w.Satchel.Berries}" : ""),
        };
        // One '>' per charge in hand, then a '.' for each missing one. Two of three charges reads
        // ">>.".
        string pips = new string('>', l.DashCharges) + new string('.', System.Math.Max(0, l.DashMax - l.DashCharges));
        // The cooldown is rounded up while it is above zero; at zero or below the knack reads
        // READY.
        _knack.Text = $"[{KeyName("hw_dash")}] Skedaddle {pips}    [{KeyName("hw_knack")}] {l.KinDef.KnackName}" + (l.KnackCooldown > 0 ? $" {Mathf.CeilToInt(l.KnackCooldown)}" : " READY");

        var gun = l.Gun;
        // "notch" gains "es" past one. Only the Blunderbuss appends its alt charges, one 'o' each.
        _weapon.Text = gun.Def.Name + (gun.Notches.Count > 0 ? $"  ({gun.Notches.Count} notch{(gun.Notches.Count > 1 ? "es" : "")})" : "")
            + (gun.Id == WeaponId.Blunderbuss ? $"   Wish " + new string('o', gun.AltCharges) : "");
        // Shows "..." during a reload instead of the magazine count.
        _ammo.Text = gun.Reloading ? "..." : $"{gun.Ammo}/{gun.MagSize}";

        // --- airy numbers ---
        if (w.InHollow)
        {
            // At home, show the profile's stores instead of the run's.
            var pr = Main.Profile;
            // In the hollow the profile's stores replace the run's. Sprouts read "n/3" and show
            // only when there is at least one.
            _dew.Text = $"Glimmer {pr.Glimmer}   Scrap {pr.Scrap}   Seeds {pr.Seeds}";
            _haul.Text = pr.Sprouts > 0 ? $"Sprouts {pr.Sprouts}/3" : "";
        }
        else
        {
            _dew.Text = $"Dew {w.Satchel.Dew}";
            _haul.Text = $"hauled: Glimmer {w.Satchel.GlimmerHauled}  Scrap {w.Satchel.ScrapHauled}  Sprouts {w.Satchel.SproutsHauled}" + (w.Satchel.Sap > 0 ? $"   Sap {w.Satchel.Sap}" : "");
        }

        // --- the group ---
        UpdateTeam(w);
        UpdateSlots(w);
        UpdatePocket(w);

        // --- boss ---
        UpdateBoss(w);

        // --- prompt ---
        string p = "";
        // An empty ReviveName means no revive is in reach. A revive prompt outranks the focused
        // object's prompt, and progress 0.37 reads "37%".
        if (w.ReviveName != "")
        {
            p = w.ReviveProgress > 0 ? $"Fanning {w.ReviveName}... {Mathf.RoundToInt(w.ReviveProgress * 100f)}%"
                                     : $"Hold [{KeyName("hw_interact")}] to fan {w.ReviveName} back up";
        }
        else if (l.Focus != null && l.Focus.Prompt != "")
        {
            p = $"[{KeyName("hw_interact")}] {l.Focus.Prompt}";
        }
        _prompt.Text = p;
        // Nothing here counts the knock clock down; SetKnockClock supplies each value, and a
        // negative value hides the label.
        if (_knockClock >= 0f)
        {
            _clock.Text = _knocked ? $"Off in {Mathf.CeilToInt(_knockClock)}..." : $"Knock knock! Doors close in {Mathf.CeilToInt(_knockClock)}";
            _clock.Visible = true;
        }
        else _clock.Visible = false;

        // --- plates fade ---
        if (_subT > 0f && (_subT -= dt) <= 0f) _subPlate.Visible = false;
        if (_radioT > 0f && (_radioT -= dt) <= 0f) _radioPlate.Visible = false;
        // Hook() starts this at zero. It counts up, feeding elapsed time to HookArt for its
        // redraw, and after 1.6 s it returns to -1 and hides the art.
        if (_hookT >= 0f)
        {
            _hookT += dt;
            _hook.T = _hookT;
            _hook.QueueRedraw();
            if (_hookT > 1.6f) { _hookT = -1f; _hook.Visible = false; }
        }
        // The crosshair hides while the local avatar is down or a panel is open.
        _cross.Visible = l.Life != LifeState.Down && _modal == null;
        _dirInk.Tick(dt, l);
    }

    /// <summary>The first binding of an action as short text for prompts;
    /// pad buttons while a pad is in use, keys and mouse buttons otherwise.</summary>
    private static string KeyName(string action)
    {
        // With a pad in use, this returns the first pad button's index name, or "Pad" if the
        // action has none. Otherwise the first key or mouse button found wins, keys named by
        // physical keycode, and "?" means neither is bound.
        if (Controls.UsingPad)
        {
            foreach (var e in InputMap.ActionGetEvents(action))
                if (e is InputEventJoypadButton jb) return jb.ButtonIndex.ToString();
            return "Pad";
        }
        foreach (var e in InputMap.ActionGetEvents(action))
        {
            if (e is InputEventKey k) return OS.GetKeycodeString(k.PhysicalKeycode);
            if (e is InputEventMouseButton m) return m.ButtonIndex switch
            {
                MouseButton.Left => "LMB",
                MouseButton.Right => "RMB",
                MouseButton.Middle => "MMB",
                _ => "Mouse",
            };
        }
        return "?";
    }

    // --- teammates ---

    private void UpdateTeam(World w)
    {
        // Sorting by Slot keeps rows in a stable order. Labels are reused: the loops add or remove
        // rows from the end, and Free takes effect at once, so the child count already matches the
        // list when rows are filled.
        var list = w.Avatars.Values.OrderBy(a => a.Slot).ToList();
        while (_team.GetChildCount() < list.Count) _team.AddChild(Kit.Outlined("", 16));
        while (_team.GetChildCount() > list.Count) _team.GetChild(_team.GetChildCount() - 1).Free();
        for (int i = 0; i < list.Count; i++)
        {
            var a = list[i];
            var lb = (Label)_team.GetChild(i);
            // A 12-character bar: HpFrac 0.5 gives six '|' and six '.'.
            string hpBar = new string('|', Mathf.RoundToInt(a.HpFrac * 12f)) + new string('.', 12 - Mathf.RoundToInt(a.HpFrac * 12f));
            lb.Text = $"{a.PlayerName} ({Names.Of(a.Kin)})  "
                + (a.Life == LifeState.Down ? "SEEING STARS" : a.Life == LifeState.Ghost ? "ghost" : hpBar);
            // Downed teammates are tinted in the help colour; everyone else is near-white.
            lb.AddThemeColorOverride("font_color", a.Life == LifeState.Down ? Kit.Help : new Color(0.97f, 0.97f, 0.97f, 1f));
        }
    }

    /// <summary>
    /// Signature of the build at the last rebuild. It starts null, so the first frame always
    /// builds.
    /// </summary>
    private string? _slotKey;

    private void UpdateSlots(World w)
    {
        var build = w.Satchel.Build;
        // Joins each boon's id, level and rarity in build order. Any gain, loss, level-up or
        // rarity change alters the key, and an unchanged key skips the rebuild, so badges are not
        // recreated every frame.
        string key = string.Join(",", build.Boons.Select(x => x.Id + x.Level.ToString() + x.Rarity.ToString()));
        if (key == _slotKey) return;
        _slotKey = key;
        // Old badges are only queued for freeing and leave at the end of the frame while the new
        // ones are added now.
        foreach (var c in _slots.GetChildren()) c.QueueFree();
        // One 64 px badge for each of the four slots in this fixed order, whatever InSlot returns
        // for it.
        foreach (var s in new[] { Slot.Shot, Slot.Alt, Slot.Knack, Slot.Skedaddle })
        {
            var held = build.InSlot(s);
            var badge = new SlotBadge { Held = held, SlotName = Names.Of(s), CustomMinimumSize = new Vector2(64, 64) };
            _slots.AddChild(badge);
        }
        // Unslotted boons follow as smaller badges.
        foreach (var x in build.Boons.Where(x => !x.Def.IsSlotted))
            _slots.AddChild(new SlotBadge { Held = x, SlotName = "", CustomMinimumSize = new Vector2(40, 40) });
    }

    /// <summary>
    /// Cards built for _shownOffer, kept for detail toggling and teardown.
    /// </summary>
    private readonly List<BoonCard> _cards = new();

    private void UpdatePocket(World w)
    {
        // Only the first offer in the pocket is ever shown or answered.
        var offers = w.Satchel.Pocket;

        // Three forms: empty with no offers, the key list while open, or a count while closed ("2
        // blooms in your pocket"). Reroll is listed only with rerolls left and a first offer that
        // is not Sap.
        _pocketHint.Text = offers.Count == 0 ? ""
            : _pocketOpen ? $"[1][2][3] pick   [{KeyName("hw_wood")}] let the Wood decide   hold [{KeyName("hw_detail")}] for numbers"
                        + (w.Satchel.Rerolls > 0 && !(offers.FirstOrDefault()?.IsSap ?? true) ? $"   [{KeyName("hw_reroll")}] reroll ({w.Satchel.Rerolls})" : "")
                        + $"   [{KeyName("hw_pocket")}] hide"
            : $"[{KeyName("hw_pocket")}] {offers.Count} bloom{(offers.Count > 1 ? "s" : "")} in your pocket";

        var shown = offers.FirstOrDefault();
        // Rebuild when the first offer changes by reference (PocketChanged forces this by nulling
        // _shownOffer), when the pocket has closed but cards remain, or when it is open with an
        // offer but no cards yet.
        if (shown != _shownOffer || (!_pocketOpen && _cards.Count > 0) || (_pocketOpen && shown != null && _cards.Count == 0))
        {
            foreach (var c in _cards) c.QueueFree();
            _cards.Clear();
            _shownOffer = shown;
            if (shown != null && _pocketOpen)
            {
                var head = Kit.Outlined(shown.IsSap ? "Sap: level up a boon" : "A bloom from " + Names.Of(shown.Patron), 20, Kit.Display);
                head.Position = new Vector2(0, -40);
                head.Name = "Head";
                // The cards stack 192 px apart, scaled by TextScale, and slide in 0.12 s after one
                // another. The heading is added last so it draws over them, and the old holder is
                // freed only once the new one is in place.
                var host = new Control(); _pocket.AddChild(host);
                for (int i = 0; i < shown.Cards.Count; i++)
                {
                    var c = new BoonCard();
                    // A boon not yet held counts as level 1.
                    int heldLv = w.Satchel.Build.Get(shown.Cards[i].BoonId)?.Level ?? 1;
                    // i + 1 is the number shown on the card and matches hw_pick1 to hw_pick3.
                    c.Setup(shown.Cards[i], i + 1, i == shown.Suggested, shown.IsSap, heldLv);
                    c.Position = new Vector2(0, i * 192f * Kit.TextScale);
                    host.AddChild(c);
                    c.SlideFrom(i * 0.12f);
                    _cards.Add(c);
                }
                host.AddChild(head);
                _cardHolder?.QueueFree();
                _cardHolder = host;
            }
            else
            {
                // Closed or empty: drop the cards' parent too.
                _cardHolder?.QueueFree();
                _cardHolder = null;
            }
        }

        // Input: open card needs one of picks/wood/reroll, pocket toggles.
        if (InputAllowed(w))
        {
            // The toggle works only while there is something in the pocket.
            if (Input.IsActionJustPressed("hw_pocket") && offers.Count > 0)
            {
                _pocketOpen = !_pocketOpen;
                Sfx.Play(_pocketOpen ? "card_slide" : "click", -6f, 1f, 0.05f);
            }
            if (_pocketOpen && shown != null)
            {
                // A pick number beyond the card count falls through to the Wood and reroll checks.
                // The Wood takes the offer's suggested card.
                int pick = Input.IsActionJustPressed("hw_pick1") ? 0 : Input.IsActionJustPressed("hw_pick2") ? 1 : Input.IsActionJustPressed("hw_pick3") ? 2 : -1;
                if (pick >= 0 && pick < shown.Cards.Count) w.TakeCard(shown, pick, false, false);
                else if (Input.IsActionJustPressed("hw_wood")) w.TakeCard(shown, shown.Suggested, false, true);
                else if (Input.IsActionJustPressed("hw_reroll")) w.Reroll(shown);
            }
        }

        // Detail follows the held key every frame, even while input is otherwise refused.
        bool detail = Input.IsActionPressed("hw_detail");
        foreach (var c in _cards) c.SetDetail(detail);
        // Closing once the pocket empties means the next offer arrives folded unless PocketChanged
        // opens it.
        if (offers.Count == 0) _pocketOpen = false;
    }

    private bool InputAllowed(World w) => _modal == null && !Main.I.Paused && w.Local != null;

    /// <summary>The world opens the card as patrons drop boons in.</summary>
    public void PocketChanged(bool open)
    {
        // Clearing the shown offer forces UpdatePocket to rebuild the cards next frame, even if
        // the first offer is the same object.
        if (open) _pocketOpen = true;
        _shownOffer = null;
    }

    private void UpdateBoss(World w)
    {
        // The first living boss in the enemy collection's enumeration order drives both the bar
        // and the name.
        var boss = w.Enemies.Values.FirstOrDefault(e => e is BossEnemy && !e.Dead);
        _bossBar.Visible = _bossName.Visible = boss != null;
        if (boss == null) return;
        _bossBar.Value = boss.Hp / boss.MaxHp;
        _bossName.Text = Names.Of(boss.Kind)
            + ((boss as BossEnemy).WeakOpen ? "   - WEAK SPOT OPEN!" : "");
    }

    // --- toasts ---

    public void Toast(string text)
    {
        // Empty text is dropped. Only the newest four stay: the oldest is freed at once. Each
        // toast holds for 3.2 s, fades over 0.6 s and frees itself.
        if (string.IsNullOrEmpty(text)) return;
        var l = Kit.Outlined(text, 18);
        l.HorizontalAlignment = HorizontalAlignment.Center;
        l.CustomMinimumSize = new Vector2(640, 0);
        l.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _toasts.AddChild(l);
        while (_toasts.GetChildCount() > 4) _toasts.GetChild(0).Free();
        var tw = l.CreateTween();
        tw.TweenInterval(3.2f);
        tw.TweenProperty(l, "modulate:a", 0f, 0.6f);
        tw.TweenCallback(Callable.From(l.QueueFree));
    }

    /// <summary>A hint that teaches once, then goes quiet. Shown on its own
    /// plate so a toast cannot push it off before anyone has read it.</summary>
    public void Hint(string key, string text)
    {
        var pr = Main.Profile;
        // The hint is marked seen and a save is requested before it is shown, so it appears once
        // per profile under the key "hint:" plus key.
        if (pr.LinesSeen.ContainsKey("hint:" + key)) return;
        pr.LinesSeen["hint:" + key] = 1;
        World.I?.SaveProfileSoon();

        var plate = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var sb = Kit.Plate(0.88f); sb.BorderColor = Kit.Help;
        sb.BorderWidthLeft = sb.BorderWidthTop = sb.BorderWidthRight = sb.BorderWidthBottom = 2;
        plate.AddThemeStyleboxOverride("panel", sb);
        var l = Kit.Wrapped(text, 18, 560f, Kit.Body, new Color(0.97f, 0.97f, 0.97f, 1f));
        l.HorizontalAlignment = HorizontalAlignment.Center;
        plate.AddChild(l);
        plate.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        plate.Position = new Vector2(-300, -250);
        plate.CustomMinimumSize = new Vector2(600, 0);
        _hudLayer.AddChild(plate);
        var tw = plate.CreateTween();
        // It holds at least 6 s, or 0.07 s per character (120 characters hold 8.4 s), then fades
        // over 0.8 s and frees itself.
        tw.TweenInterval(Mathf.Max(6f, text.Length * 0.07f));
        tw.TweenProperty(plate, "modulate:a", 0f, 0.8f);
        tw.TweenCallback(Callable.From(plate.QueueFree));
    }

    public void Subtitle(string who, string text, float seconds)
    {
        // With subtitles off this does nothing. A new line replaces the old one and restarts the
        // timer.
        if (!Main.Settings.Subtitles) return;
        _subText.Text = who + ": " + text;
        _subPlate.Visible = true;
        _subT = seconds;
    }

    public void Radio(int line)
    {
        // Out-of-range indices are ignored.
        if (line < 0 || line >= Lines.Murk.Count) return;
        string t = Lines.Murk[line].Text;
        _radioText.Text = t;
        _radioPlate.Visible = true;
        // The plate lasts at least 4 s, or 0.07 s per character: 100 characters last 7 s.
        _radioT = Mathf.Max(4f, t.Length * 0.07f);
        Sfx.Play("radio_on", -4f);
        Voice.Speak("murk", t);
    }

    /// <summary>
    /// Called by the clock's owner with each new value; a negative clock hides the label.
    /// </summary>
    public void SetKnockClock(float clock, bool iKnocked)
    {
        _knockClock = clock;
        _knocked = iKnocked;
    }

    public void HitMarker(bool crit) => _cross.Hit(crit);

    public void HurtFrom(Vector3 from) => _dirInk.Add(from);

    /// <summary>Walking up to something fills its page.</summary>
    public void Codex(string key)
    {
        // A profile save is requested only when Add reports a new entry.
        if (Main.Profile.Codex.Add(key)) World.I?.SaveProfileSoon();
    }

    /// <summary>
    /// Calling again mid-burst restarts it from zero.
    /// </summary>
    public void Hook() { _hookT = 0f; _hook.Visible = true; }

    public void BossPhase(int phase, string title)
    {
        // Phases 2 and 3 get a heading; any other phase passes an empty heading. Boss titles use
        // the small card.
        ShowTitle(phase == 3 ? "PHASE THREE" : phase == 2 ? "PHASE TWO" : "", title, 2.2f, true);
        Sfx.Play("phase");
    }

    public void RoomTitle(int index, RoomKind kind, DoorOption via)
    {
        // Index 0 and 1 get no toast. Special room kinds have fixed names, and other kinds take
        // the label of the door chosen.
        if (index <= 1) return;
        string name = kind switch
        {
            RoomKind.Peddler => "Hob's Cart",
            RoomKind.Spring => "The Spring",
            RoomKind.MiniBoss => "The Whistling Kettle",
            RoomKind.Boss => "Old Chopper",
            RoomKind.ThickSmog => "Thick Smog!",
            _ => via.Label,
        };
        Toast($"Room {index} of {Reel.RoomCount}:  {name}");
    }

    // --- cards ---

    public void ReelCard(string title, string subtitle)
    {
        // A full-size card held for 3.2 s, with a sting played quietly under it.
        ShowTitle(title, subtitle, 3.2f, false);
        Music.I?.Sting("reel_card", -6f);
    }

    private void ShowTitle(string a, string b, float seconds, bool small)
    {
        // At most one title card: a previous one still alive is freed before the new one is added.
        if (_title != null && GodotObject.IsInstanceValid(_title)) _title.QueueFree();
        _title = new TitleCard { Top = a, Bottom = b, Seconds = seconds, Small = small };
        _title.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(_title);
        // Index 1 under _root puts the card right after _hudLayer, above the hud but below the
        // hook art and the modal layer.
        _root.MoveChild(_title, 1);
    }

    // --- modals ---

    public void EnterHollow(HollowInfo info)
    {
        // Arriving home closes any panel and folds the pocket.
        CloseModal();
        _pocketOpen = false;
        Toast(info.Owner == Main.Profile.Name ? "Home. The Heartwood hums." : info.Owner + "'s Hollow. Mind your feet.");
    }

    /// <summary>
    /// The single open panel; while set, pocket input is refused and the crosshair hides.
    /// </summary>
    private Control _modal;
    TitleCard _title;
    HookArt _hook;
    DirInk _dirInk;

    public void OpenModal(Control panel, bool shop = false)
    {
        // Opening always replaces the current panel. The mouse is released so the panel can be
        // clicked, and the world is told when a shop opens.
        CloseModal();
        _modal = panel;
        _modalShop = shop;
        _modalLayer.AddChild(panel);
        Input.MouseMode = Input.MouseModeEnum.Visible;
        if (shop) World.I?.SetShopOpen(true);
        Sfx.Play("paper", -4f);
    }

    public void CloseModal()
    {
        // A no-op without a panel. The mouse is recaptured only off the title screen and outside a
        // pause, so those keep their cursor.
        if (_modal == null) return;
        _modal.QueueFree();
        _modal = null;
        if (_modalShop) World.I?.SetShopOpen(false);
        _modalShop = false;
        if (!Main.I.OnTitle && !Main.I.Paused)
            Input.MouseMode = Input.MouseModeEnum.Captured;
    }

    /// <summary>
    /// Whether the open panel is a shop, so closing it can tell the world and CloseShops can close
    /// only shops.
    /// </summary>
    private bool _modalShop;

    public void CloseShops() { if (_modalShop) CloseModal(); }

    public override void _UnhandledInput(InputEvent e)
    {
        // The menu action closes an open panel and marks the event handled, so the press goes no
        // further as unhandled input.
        if (_modal != null && e.IsActionPressed("hw_menu"))
        {
            CloseModal();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Each opener builds its panel with Panels and passes it to OpenModal; only Shop and Whittler
    /// are flagged as shops.
    /// </summary>
    public void OpenResume(int room, System.Action<bool> choose) => OpenModal(Panels.Resume(this, room, choose));
    public void OpenShop(Critter hob) => OpenModal(Panels.Shop(this, hob), shop: true);
    public void OpenWhittler(Critter bird) => OpenModal(Panels.Whittler(this, bird), shop: true);
    public void OpenPond() => OpenModal(Panels.Pond(this));
    public void OpenGarden() => OpenModal(Panels.Garden(this));
    public void OpenWorkbench() => OpenModal(Panels.Workbench(this));
    public void OpenKitchen() => OpenModal(Panels.Kitchen(this));
    public void OpenWardrobe() => OpenModal(Panels.Wardrobe(this));
    public void OpenCodex() => OpenModal(Panels.CodexPanel(this));
    public void OpenCatalogue() => OpenModal(Panels.Catalogue(this));
    public void OpenShrines() => OpenModal(Panels.Shrines(this));
    public void OpenGauge() => OpenModal(Panels.Gauge(this));
    /// <summary>
    /// The end-of-run card is an ordinary panel, so the menu action can close it like any other.
    /// </summary>
    public void EndCard(bool won, Satchel s, List<AlmanacGoal> done, string killer, string numbers = "") => OpenModal(Panels.End(this, won, s, done, killer, numbers));
}
