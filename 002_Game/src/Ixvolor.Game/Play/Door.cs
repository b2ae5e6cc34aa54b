/*
 * Builds and animates a door prop. Build assembles an arched frame, a hinged door leaf, a signpost
 * and a hidden countdown clock as child nodes, and keeps the option and index the door stands for.
 * Interact sends a knock for this door's index to World.I. In the Hollow, on the host, when a
 * checkpoint past room 1 exists and has not been asked about yet, it first opens a resume prompt,
 * and that prompt's callback knocks. Outside code calls ShowKnocks, Open and SetUnlocked to drive
 * the door's state. _Process eases the swing, the knock wobble and the clock sway each frame, and
 * needs Build to have run first because _door is only assigned there.
 */
using System.Collections.Generic;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Run;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Scenery;
using Ixvolor.Game.Ui;

namespace Ixvolor.Game.Play;

/// <summary>A door in the Hollow's hall of thresholds…and the telling board by it.</summary>
public partial class Door : Interactable
{
    public DoorOption Option = new();
    public int Index;
    /// <summary>
    /// Set inside the resume prompt's callback, so a later knock on this door skips the prompt.
    /// </summary>
    bool _asked;                                  // host only: chosen yet?
    public bool Unlocked;
    Node3D _door;
    Label3D _clock, _knocks;
    /// <summary>
    /// _open eases toward _openTarget, and both run from 0 to 1. _wobble is set to 1 by a knock and
    /// decays back to 0.
    /// </summary>
    float _open, _openTarget, _wobble;
    MeshInstance3D _clockFace;
    /// <summary>
    /// A locked door shows no prompt. In the Hollow every door gives the same departure hint
    /// instead of its option label.
    /// </summary>
    public override string Prompt => Unlocked
        ? (World.I?.InHollow ?? false)
            ? "Knock to set off for the Hedgerow (everyone knocks, or the clock runs out)"
            : $"Knock: {Option.Label}"
        : "";

    public void Build(int index, DoorOption opt)
    {
        Index = index;
        Option = opt;
        Radius = 4.2f;
        var wood = Mats.Toon(2.6f, false, 0f, 0f, 0f, 1f);
        // Outer arch
        var path = new List<Vector2>();
        // Inner arch edge: 17 points on a half circle of radius 2.4 centred 4.2 up, running from
        // (2.4, 4.2) at a = 0 to (-2.4, 4.2) at a = π.
        for (int i = 0; i <= 16; i++)
        {
            float a = Mathf.Pi * i / 16f;
            path.Add(new Vector2(Mathf.Cos(a) * 2.4f, 4.2f + Mathf.Sin(a) * 2.4f));
        }
        // The rim outline runs from the right inner foot out to x 3.1, over the outer arc, and
        // down to the left feet. It then returns along the inner arc in reverse, so one closed
        // polygon traces a band 0.7 thick that is extruded.
        var rim = new List<Vector2> { new(2.4f, 0), new(3.1f, 0) };
        for (int i = 0; i <= 16; i++)
        {
            float a = Mathf.Pi * i / 16f;       // radius up to 3.1 for the rim
            rim.Add(new Vector2(Mathf.Cos(a) * 3.1f, 4.2f + Mathf.Sin(a) * 3.1f));
        }
        rim.Add(new Vector2(-3.1f, 0)); rim.Add(new Vector2(-2.4f, 0));
        for (int i = 16; i >= 0; i--) rim.Add(path[i]);
        Paint.TrueColor(Props.Mesh(MeshKit.Extrude(rim.ToArray(), 1.2f), wood, 0.32f, this),
            new Color(0.4f, 0.27f, 0.15f));
        // The leaf's pivot sits at x -2.3 and its shape spans x 0 to 4.6, so the rotation about Y
        // in _Process swings it on its left edge.
        var door = new Node3D { Position = new Vector3(-2.3f, 0, 0) };
        AddChild(door);
        _door = door;
        // The leaf outline is a 4.6 by 4.2 rectangle topped by a half circle of radius 2.3 centred
        // at x 2.3, giving a total height of 6.5.
        var board = new List<Vector2> { new(0, 0), new(4.6f, 0), new(4.6f, 4.2f) };
        for (int i = 0; i <= 12; i++)
        {
            float a = Mathf.Pi * i / 12f;
            board.Add(new Vector2(2.3f + Mathf.Cos(a) * 2.3f, 4.2f + Mathf.Sin(a) * 2.3f));
        }
        board.Add(new Vector2(0, 4.2f));
        Paint.TrueColor(Props.Mesh(MeshKit.Extrude(board.ToArray(), 0.35f),
            Mats.Toon(2.4f, false, 0f, 0f, 0f, 0.8f), 0.55f, door),
            new Color(0.55f, 0.4f, 0.25f));


        // Four thin strips at x 0.92, 1.84, 2.76 and 3.68 split the 4.6 width into five equal
        // planks.
        for (int i = 1; i < 5; i++)
            Props.Mesh(new BoxMesh { Size = new Vector3(0.05f, 6.2f, 0.4f) },
                    Mats.Toon(0f, hatch: 0f), 0.25f, door).Position =
                new Vector3(i * 0.92f, 3.1f, 0f);
        // bolts
        var bolt = Props.Mesh(MeshKit.Lathe(new List<Vector2>
            {
                new(0.25f, -0.05f), new(0.32f, 0), new(0.25f, 0.05f)
            }, 16), Mats.Toon(1.8f, hatch: 0f), 0.8f, door);
        bolt.Position = new Vector3(2.3f, 3.6f, 0.25f);
        bolt.RotationDegrees = new Vector3(90, 0, 0);
        var rivet = Props.Mesh(MeshKit.Lathe(new List<Vector2>
        {
            new(0f, 0f), new(0.45f, 0f), new(0.45f, 0.1f), new(0f, 0.1f)
        }, 18), Mats.Toon(1.6f, hatch: 0f), 0.08f, door);
        rivet.Position = new Vector3(2.3f, 5.1f, 0.2f);
        rivet.RotationDegrees = new Vector3(90, 0, 0);
        // The collision box is a child of the leaf, so it swings open with it. Centred 3.3 up and
        // 6.6 tall, it covers the leaf from the floor to just above its 6.5 peak.
        var body = new StaticBody3D { CollisionLayer = 1 };
        body.Position = new Vector3(2.3f, 3.3f, 0f);
        body.AddChild(new CollisionShape3D
        {
            Shape = new BoxShape3D { Size = new Vector3(4.6f, 6.6f, 0.6f) }
        });
        door.AddChild(body);

        BuildSign(opt);

        // The countdown sits 8.4 up, above the outer rim's top at 7.3, and stays hidden until
        // ShowKnocks reports a running clock.
        _clock = new Label3D
        {
            Font = Kit.Display, FontSize = 110, PixelSize = 0.01f, OutlineSize = 26,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Modulate = Colors.White,
            OutlineModulate = Kit.Ink, Position = new Vector3(0, 8.4f, 0.8f), NoDepthTest = true,
            Visible = false
        };
        AddChild(_clock);
        _knocks = new Label3D
        {
            Font = Kit.Body, FontSize = 48, PixelSize = 0.008f, OutlineSize = 14,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Modulate = Colors.White,
            OutlineModulate = Kit.Ink, Position = new Vector3(0, 7.2f, 0.8f), NoDepthTest = true
        };
        AddChild(_knocks);
        // The disc behind the countdown label. ShowKnocks shows and hides it together with _clock.
        _clockFace = Props.Mesh(MeshKit.Lathe(new List<Vector2>
        {
            new(0,0), new(0.9f,0), new(1f,0.15f), new(0.9f,0.3f), new(0,0.3f)
        }, 20), Mats.Toon(2.6f, hatch: 0f), 0.95f, this);
        _clockFace.Position = new Vector3(0, 8.4f, 0.4f);
        _clockFace.RotationDegrees = new Vector3(90, 0, 0);
        _clockFace.Visible = false;
        for (int s = -1; s <= 1; s += 2)
            Props.Mesh(new SphereMesh { Radius = 0.35f, Height = 0.5f },
                Mats.Toon(2f, hatch: 0f), 0.75f, _clockFace).Position =
                new Vector3(s * 0.7f, 0.1f, -0.85f);
    }

    /// <summary>
    /// The signpost stands to the right of the door and slightly in front of it, turned 15° back
    /// toward the door.
    /// </summary>
    void BuildSign(DoorOption opt)                // each sign reads at a glance
    {
        var board = new Node3D { Position = new Vector3(3.9f, 0, 1.6f), RotationDegrees = new Vector3(0, -15f, 0) };
        AddChild(board);
        var white = Mats.Toon(2.4f, false, 0f, 0f, 0f, 0.9f);
        Props.Mesh(MeshKit.Lathe(new List<Vector2>
        {
            new(0,0), new(0.16f,0), new(0.14f,3.6f), new(0,3.65f)
        }, 8), white, 0.4f, board);        // post
        // Haul signs get a 2.2 by 1.8 square frame with three slats and a diagonal bar. Every
        // other sign gets a round frame of radius 1.05.
        Vector2[] frame = opt.Sign == DoorSign.Haul
            ? [new(-1.1f, -0.9f), new(1.1f, -0.9f), new(1.1f, 0.9f), new(-1.1f, 0.9f)]
            : MeshKit.Circle(1.05f, 24);
        Props.Mesh(MeshKit.Extrude(frame, 0.18f), white, 0.85f, board)
            .Position = new Vector3(0, 3.6f, 0.15f);
        if (opt.Sign == DoorSign.Haul)
            for (int k = -1; k <= 1; k++)
                Props.Mesh(new BoxMesh { Size = new Vector3(2.2f, 0.06f, 0.22f) },
                    Mats.Toon(), 0.3f, board).Position = new Vector3(0, 3.6f + k * 0.6f, 0.15f);
        if (opt.Sign == DoorSign.Haul)
        {
            var bar = Props.Mesh(new BoxMesh { Size = new Vector3(2.7f, 0.12f, 0.22f) }, Mats.Toon(), 0.3f, board);
            bar.Position = new Vector3(0, 3.6f, 0.17f);
            bar.RotationDegrees = new Vector3(0, 0, 39f);
        }
        // glyph
        var glyph = opt.Sign switch
        {
            DoorSign.Power => MeshKit.Extrude(Flower(), 0.08f),
            DoorSign.Haul => MeshKit.Extrude(opt.Haul switch
            {
                HaulKind.Glimmer => MeshKit.Star(4, 0.18f, 0.7f),
                HaulKind.Scrap => MeshKit.Teeth(8, 0.42f, 0.62f, 0.45f),
                _ => Sprout()
            }, 0.08f),
            DoorSign.Shop => MeshKit.Extrude(MeshKit.Teeth(10, 0.45f, 0.62f, 0.2f), 0.08f),
            DoorSign.Spring => MeshKit.Extrude(Drop(), 0.08f),
            DoorSign.MiniBoss => MeshKit.Extrude(MeshKit.Star(9, 0.35f, 0.7f), 0.08f),
            _ => MeshKit.Extrude(MeshKit.Teeth(14, 0.5f, 0.75f, 0.5f), 0.08f)
        };
        // The five listed signs get 0.12. Boss and anything else get 0.05.
        float glyphWeight = opt.Sign is DoorSign.Power or DoorSign.Haul or DoorSign.Shop
            or DoorSign.Spring or DoorSign.MiniBoss ? 0.12f : 0.05f;
        var gm = Props.Mesh(glyph, Mats.Toon(), glyphWeight, board);
        gm.Position = new Vector3(0, 3.65f, 0.3f);
        if (opt.Sign == DoorSign.Spring) Paint.Helpful(gm, 0.8f);
        if (opt.Sign is DoorSign.MiniBoss or DoorSign.Boss) Paint.Dangerous(gm, 0.7f);
        // Haul captions come from the haul kind's name. The others are fixed text.
        var caption = new Label3D
        {
            Text = opt.Sign switch
            {
                DoorSign.Power => "POWER",
                DoorSign.Haul => Names.Of(opt.Haul).ToUpperInvariant(),
                DoorSign.Shop => "HOB'S CART",
                DoorSign.Spring => "THE SPRING",
                DoorSign.MiniBoss => "BOILING...",
                DoorSign.Boss => "OLD CHOPPER",
                _ => "ONWARD"
            },
            Font = Kit.Sign, FontSize = 64,
            PixelSize = 0.008f, OutlineSize = 12, Modulate = Colors.White,
            OutlineModulate = Kit.Ink, Position = new Vector3(0, 2.25f, 0.25f),
            Billboard = BaseMaterial3D.BillboardModeEnum.Disabled
        };
        board.AddChild(caption);
        // An extra blob sits above the frame at 4.85 and is painted dangerous whenever the option
        // has smog.
        if (opt.Smog)
        {
            var smog = Props.Mesh(MeshKit.Blob(0.9f, 0.3f, 13, 2, new Vector3(1.4f, 0.8f, 0.6f)),
                Mats.Toon(2.4f, hatch: 0.5f), 0.2f, board);
            smog.Position = new Vector3(0, 4.85f, 0.15f);
            Paint.Dangerous(smog, 0.9f);
        }
    }

    /// <summary>
    /// The radius is r = 0.42 + 0.22·|cos(2.5a)|. Over one turn 2.5a spans 5π, and |cos| peaks once
    /// per π, so the outline swells five times, from 0.42 up to 0.64.
    /// </summary>
    static Vector2[] Flower()                     // the five-petal blessing flower
    {
        var pts = new List<Vector2>();
        for (int i = 0; i < 40; i++)
        {
            float a = i / 40f * Mathf.Tau;
            float r = 0.42f + 0.22f * Mathf.Abs(Mathf.Cos(a * 2.5f));
            pts.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
        }
        return pts.ToArray();
    }

    static Vector2[] Sprout()                     // a leaf on a stalk
    {
        return
        [
            new(-0.05f, -0.6f), new(0.05f, -0.6f), new(0.05f, 0),
            new(0.5f, 0.35f), new(0.15f, 0.25f), new(0.05f, 0.15f),
            new(-0.05f, 0.15f), new(-0.15f, 0.3f), new(-0.55f, 0.25f), new(-0.05f, 0)
        ];
    }

    /// <summary>
    /// A circle of radius 0.45 is lowered by 0.15. Each point above y = 0 has its x scaled by 1 −
    /// y/0.75, so at the circle's top, y 0.3, the width shrinks by 40%.
    /// </summary>
    static Vector2[] Drop()                       // a water droplet
    {
        var pts = new List<Vector2>();
        for (int i = 0; i < 24; i++)
        {
            float a = i / 24f * Mathf.Tau;
            float r = 0.45f;
            var p = new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r - 0.15f);
            if (p.Y > 0) p.X *= 1f - p.Y / 0.75f;           // taper to a point
            pts.Add(p);
        }
        // Index 6 is the point at a = π/2, the top of the circle, so the tip at (0, 0.7) goes in
        // just before it.
        pts.Insert(6, new Vector2(0, 0.7f));
        return pts.ToArray();
    }

    /// <summary>
    /// A locked door ignores interaction entirely.
    /// </summary>
    public override void Interact(PlayerController p)
    {
        if (!Unlocked) return;
        var w = World.I;
        if (w is { InHollow: true } && World.IsHost)
        {
            var cp = Main.Profile.Checkpoint;
            // When the prompt path is taken, the method returns with no wobble or knock sound. The
            // callback later records the choice in World.ResumeNext and knocks by index.
            if (cp is { Room: > 1 } && !_asked)
            {
                Main.I.Hud?.OpenResume(cp.Room, resume =>
                {
                    _asked = true;
                    w.ResumeNext = resume;
                    // Declining the resume discards the saved checkpoint.
                    if (!resume) Main.Profile.Checkpoint = null;
                    w.Knock(Index);
                });
                return;
            }
        }
        // Without a world the knock call is skipped, but the wobble and sound still play.
        w?.Knock(Index);
        _wobble = 1f;
        Sfx.At("knock", GlobalPosition + Vector3.Up * 3f, volume: 1f);
    }

    /// <summary>
    /// Unlocked gates both Prompt and Interact. The puff plays only when unlocking, not when
    /// locking.
    /// </summary>
    public void SetUnlocked(bool on)
    {
        Unlocked = on;
        Enabled = on;
        if (on) Fx.Puff(GlobalPosition + Vector3.Up * 3f + GlobalBasis.Z, 2f, 1);
    }

    public void ShowKnocks(IEnumerable<string> who, float clock, bool running)
    {
        // The sequence is copied once so that the count and the join both see the same items.
        var names = new List<string>(who);
        _knocks.Text = names.Count == 0 ? "" :
            string.Join("  ", System.Linq.Enumerable.Select(names, n => $"knock! {n}"));
        // The clock shows only while it runs and at least one name has knocked. The ceiling means
        // 2.1 reads "3", 0.4 reads "1" and 0 reads "0".
        _clock.Visible = running && names.Count > 0;
        _clockFace.Visible = _clock.Visible;
        _clock.Text = Mathf.CeilToInt(clock).ToString();
    }

    public void Open()
    {
        // This only sets the target, and _Process swings the leaf. Nothing here sets the target
        // back to 0.
        _openTarget = 1f;
        Sfx.At("door_creak", GlobalPosition + Vector3.Up * 3f, volume: 1f);
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // At 2.2 per second, a full open takes about 0.45 s and ends at −1.9 rad. The knock term
        // sin(20w)·0.05·w shakes the leaf with shrinking amplitude as w falls from 1 to 0 over
        // 0.25 s.
        _open = Mathf.MoveToward(_open, _openTarget, dt * 2.2f);
        _wobble = Mathf.MoveToward(_wobble, 0f, dt * 4f);
        _door.Rotation = new Vector3(0, -_open * 1.9f + Mathf.Sin(_wobble * 20f) * 0.05f * _wobble, 0);
        if (_clockFace is { Visible: true })
        {
            // Ticks divided by 30 give a period of about 188 ms. The ±0.08 swing times 60 tilts
            // the face ±4.8° about Z.
            float wave = Mathf.Sin(Time.GetTicksMsec() / 30f) * 0.08f;
            _clockFace.RotationDegrees = new Vector3(90, 0, wave * 60f);
        }
        // The leaf's height pulses between 1 and 1.015, since |sin(beat·π)| is 0 on whole beats
        // and 1 halfway between them. Once Open sets the target, the pulse stops and the last
        // scale stays.
        if (Unlocked && _openTarget == 0f)
        {
            float beat = 1f + (float)System.Math.Abs(System.Math.Sin(Music.Beat * System.Math.PI)) * 0.015f;
            _door.Scale = new Vector3(1f, beat, 1f);
        }
    }
}
