/*
 * Builds and animates a few characters and landmarks placed in a level. Critter is a Node3D that
 * squashes its Body to the music each frame. It also turns its Face's eyes toward the local
 * player, greets them when they come near, and moves the mouth shader while a line is being
 * spoken. Peddler and Whittler each build a Critter from meshes under the level root, set its Body
 * and Face, and add a Station whose use opens a HUD screen, plus a collision body. Spring builds a
 * plain node holding a pool surface, a ring of pebbles and a drink station.
 */
using System;
using Godot;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Scenery;

namespace Ixvolor.Game.Play;

/// A minor character who greets the player and can speak a line.
public partial class Critter : Node3D
{
    public string Voice = "hob";
    public string[] Greetings = Array.Empty<string>();
    public string Who = "";
    public MeshInstance3D? Face; public Node3D? Body;
    /// <summary>
    /// _talk counts down the seconds of mouth movement left. _greeted blocks another greeting until
    /// the player has moved away. _greetCd only blocks greeting while it is positive.
    /// </summary>
    float _talk, _greetCd; bool _greeted; readonly RandomNumberGenerator _rng = new();

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // Waddle in time with the music.
        float beat = (float)Math.Abs(Math.Sin(Music.Beat * Math.PI));
        // Body is dereferenced without a check, so the Place methods assign it right after adding
        // the node.
        Body!.Scale = new Vector3(1f + beat * .03f, 1f - beat * .03f + .02f, 1f + beat * .03f);

        // Eye tracking + greeting.
        var pl = World.I?.Local;
        if (pl != null && Face != null)
        {
            float d = pl.GlobalPosition.DistanceTo(GlobalPosition);
            // Greeting needs the player within 9 units, but re-arming needs them beyond 14.
            // Between 9 and 14 nothing changes, so a player standing at the edge is not greeted
            // over and over.
            if (d < 9 && !_greeted && _greetCd <= 0 && Greetings.Length > 0)
            {
                _greeted = true;
                // RandiRange includes both ends, so Length - 1 is the last valid index.
                string line = Greetings[_rng.RandiRange(0, Greetings.Length - 1)];
                Main.I.Hud?.Subtitle(Who, line, 2.6f); Audio.Voice.Speak(Voice, line);
                // Mouth time is 0.05 s per character, capped at 2.5 s. A 30-character line talks
                // for 1.5 s; anything over 50 characters hits the cap.
                _talk = Mathf.Min(2.5f, line.Length * .05f);
            }
            if (d > 14) _greeted = false;
            // The player's eye is moved into the face's local space. Its negated X and half its Y,
            // each clamped to [-1, 1], become the shader's look direction.
            Vector3 lp = Face.GlobalTransform.AffineInverse() * pl.Eye;
            Face.SetInstanceShaderParameter(Paint.Look,
                new Vector2(Mathf.Clamp(-lp.X, -1, 1), Mathf.Clamp(lp.Y * .5f, -1, 1)));
        }
        if (_greetCd > 0) _greetCd -= dt;
        if (_talk > 0)
        {
            _talk -= dt;
            // Ticks divided by 70 give a sine period of about 220 ms. Taking the absolute value
            // makes the mouth open twice per period, scaled to between 0 and 0.8.
            Face?.SetInstanceShaderParameter(Paint.MouthOpen, Mathf.Abs(Mathf.Sin(Time.GetTicksMsec() / 70f)) * .8f);
            // The mouth is closed explicitly once the timer runs out; otherwise it would stay at
            // its last open value.
            if (_talk <= 0) Face?.SetInstanceShaderParameter(Paint.MouthOpen, 0f);
        }
    }

    /// <summary>
    /// Speaks a line on demand without touching _greeted, so it does not use up or re-arm the
    /// proximity greeting.
    /// </summary>
    public void Say(string line)
    {
        Main.I.Hud?.Subtitle(Who, line, 2.6f); Audio.Voice.Speak(Voice, line);
        _talk = Mathf.Min(2.5f, line.Length * .05f);
    }
}

public static class Peddler
{
    public static Critter Place(World w, Vector3 at)
    {
        var root = new Critter { Name = "Hob", Who = "Hob", Voice = "hob",
            Greetings = Core.Content.Lines.HobGreetings };
        w.LevelRoot.AddChild(root); root.GlobalPosition = at;
        // Every visible part hangs under this node, so the beat squash in Critter scales the whole
        // figure and cart together.
        var wag = new Node3D(); root.Body = wag; root.AddChild(wag);

        // The cart.
        var cart = new Node3D { Position = new Vector3(2.4f, 0, 0) };
        wag.AddChild(cart);
        var wood = Mats.Toon(2.4f, false, 0, 0, 0, 1f);
        Props.Mesh(new BoxMesh { Size = new Vector3(3.2f, 1.4f, 2.2f) }, wood, .55f, cart)
            .Position = new Vector3(0, 1.3f, 0);
        // sx and sz each take -1 and 1, giving one wheel at each of the four corners.
        for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
        {
            var wh = Props.Mesh(MeshKit.Cached("wheel", () => MeshKit.Extrude(MeshKit.Teeth(10, .55f, .62f, .7f), .15f)),
                    wood, .3f, cart);
            wh.Position = new Vector3(sz * 1.1f, .62f, sx * 1.15f);
            Props.Mesh(new SphereMesh { Radius = .15f, Height = .3f }, Mats.Toon(1.6f), .8f, wh); // hub
        }
        // Wares heaped on it.
        var wr = new RandomNumberGenerator { Seed = 99 };
        for (int i = 0; i < 9; i++)
        {
            // i % 3 cycles sphere, box and toothed extrusion, so the 9 wares are three of each.
            Mesh m = (i % 3) switch
            {
                0 => (Mesh)new SphereMesh { Radius = wr.RandfRange(.2f, .4f), Height = wr.RandfRange(.4f, .8f) },
                1 => new BoxMesh { Size = new Vector3(wr.RandfRange(.3f, .6f), wr.RandfRange(.3f, .6f), wr.RandfRange(.3f, .6f)) },
                _ => MeshKit.Extrude(MeshKit.Teeth(6, .18f, .28f, .5f), .1f),
            };
            var it = Props.Mesh(m, Mats.Toon(2f), wr.RandfRange(.3f, .95f), cart);
            it.Position = new Vector3(wr.RandfRange(-1.2f, 1.2f), 2.2f + wr.RandfRange(0, .5f), wr.RandfRange(-.8f, .8f));
            it.Rotation = new Vector3(wr.Randf(), wr.Randf(), wr.Randf());
        }
        // The blanket + awning.
        var blanket = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(3.6f, .08f, 2.6f) },
            MaterialOverride = new ShaderMaterial { Shader = Mats.Load("toon_pattern"), NextPass = Mats.Outline(2f) }
        };
        Paint.Grey(blanket, .3f); blanket.SetInstanceShaderParameter("pattern", 1f);
        // Raised to 3.6, above the wares, which sit at 2.2 to 2.7, and tipped 6 degrees about Z so
        // it hangs like an awning.
        blanket.Position = new Vector3(0, 3.6f, 0); blanket.RotationDegrees = new Vector3(0, 90, 6);
        cart.AddChild(blanket);

        // The peddler himself.
        var hob = Props.Mesh(MeshKit.Lathe(new() { new(0,0), new(.9f,.05f), new(1,.5f), new(.75f,1.2f), new(0,1.4f) }, 20, 1, 1.2f),
            Mats.Toon(2.6f, false, 0, 0, 0, .8f), .25f, wag);
        hob.Position = new Vector3(0, .5f, .3f); Paint.TrueColor(hob, new Color(.2f, .45f, .3f));
        var face = Props.Mesh(new SphereMesh { Radius = .55f, Height = 1.1f }, Mats.Face(Art.FaceStyle.Hero(.9f) with { EyePos = new(.22f, .15f), Nose = .12f }, false), .9f, wag);
        face.Position = new Vector3(0, 1.5f, -.55f);
        // Setting Face makes this sphere the one Critter aims the eyes at and animates for
        // talking.
        root.Face = face;
        Props.Mesh(MeshKit.Lathe(new() { new(0,0), new(.7f,0), new(.7f,.06f), new(.42f,.08f), new(.4f,.45f), new(0,.5f) }, 24),
            Mats.Toon(2f), .12f, face).Position = new Vector3(0, .42f, 0);
        for (int ss = -1; ss <= 1; ss += 2)
        {
            var horn = Props.Mesh(MeshKit.Lathe(new() { new(.03f,0), new(.02f,.6f), new(.08f,.65f), new(0,.72f) }, 6),
                Mats.Toon(1.6f), .1f, face);
            horn.Position = new Vector3(ss * .25f, .4f, -.1f);
            horn.Rotation = new Vector3(-.4f, 0, -ss * .5f);
        }

        // Browse his wares.
        var st = new Station { Text = "Browse Hob's cart", Radius = 4.5f };
        root.AddChild(st);
        // The user argument is ignored; the shop is opened for this critter.
        st.OnUse = p => Main.I.Hud?.OpenShop(root);

        // Around the cart.
        var sp = RoomBuilder.Body(w.LevelRoot, at + new Vector3(1.2f, 1.2f, 0));
        sp.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(5.5f, 2.4f, 2.6f) } });
        return root;
    }
}

public static class Whittler
{
    public static Critter Place(World w, Vector3 at)
    {
        var root = new Critter { Name = "Whittler", Who = "The Whittler", Voice = "whittler",
            Greetings = Core.Content.Lines.WhittlerGreetings };
        w.LevelRoot.AddChild(root); root.GlobalPosition = at;
        var wag = new Node3D(); root.Body = wag; root.AddChild(wag);
        var wood = Mats.Toon(2.4f, false, 0, 0, 0, 1f);
        // A stump and a block of wood.
        Paint.TrueColor(Props.Mesh(MeshKit.Lathe(new() { new(0,0), new(1.5f,0), new(1.2f,.4f), new(1.1f,1.6f), new(0,1.62f) }, 18),
            wood, .45f, wag), new Color(.5f, .35f, .2f));
        Props.Mesh(new BoxMesh { Size = new Vector3(2.6f, .2f, 1.2f) }, wood, .6f, wag)
            .Position = new Vector3(2f, 1.1f, 0);
        Props.Mesh(MeshKit.Extrude(MeshKit.Star(3, .1f, .3f), .05f), Mats.Toon(1.6f), .8f, wag).Position = new Vector3(2.2f, 1.25f, .2f);

        // The Whittler in their robe.
        var robe = new Node3D { Position = new Vector3(0, 1.62f, 0) };
        wag.AddChild(robe);
        Props.Mesh(MeshKit.Lathe(new() { new(0,0), new(.45f,.1f), new(.5f,.6f), new(.3f,1.1f), new(0,1.2f) }, 24),
            Mats.Toon(2.4f), .15f, robe);
        Props.Mesh(MeshKit.Blob(.38f, .05f, 2, 2, new(.9f, 1.2f, .6f)), Mats.Toon(1.8f), .92f, robe).Position = new Vector3(0, .55f, -.22f);
        var face = Props.Mesh(new SphereMesh { Radius = .42f, Height = .84f },
            Mats.Face(Art.FaceStyle.Hero(.9f) with { EyePos = new(.24f, .18f), MouthY = -2f }, false), .9f, robe);
        face.Position = new Vector3(0, 1.45f, 0);
        root.Face = face;
        // A red hood and a beak.
        var hood = Props.Mesh(MeshKit.Blob(.32f, .2f, 6, 2, new(.6f, 1.2f, 1.4f)), Mats.Toon(2f), .25f, face);
        hood.Position = new Vector3(0, .3f, .1f); Paint.TrueColor(hood, new Color(.85f, .1f, .1f));
        var chip = Props.Mesh(MeshKit.Lathe(new() { new(0,0), new(.12f,.01f), new(0,.75f) }, 8), Mats.Toon(1.8f), .82f, face);
        chip.Position = new Vector3(0, -.05f, -.35f); chip.RotationDegrees = new Vector3(-90, 0, 0);

        var st = new Station { Text = "Visit the Whittler", Radius = 4f };
        root.AddChild(st);
        // The Whittler can be used once. After WhittlerUsed is set it only replies with a line;
        // otherwise PrepareWhittler runs before the HUD screen opens.
        st.OnUse = p =>
        {
            if (World.I.WhittlerUsed) root.Say("One notch per reel, chum. I'm a woodpecker, not a sawmill.");
            else { World.I.PrepareWhittler(); Main.I.Hud?.OpenWhittler(root); }
        };
        // A 1.6-tall cylinder centred 0.8 up spans from the ground to about the stump's top at
        // 1.62.
        var sp = RoomBuilder.Body(w.LevelRoot, at + Vector3.Up * .8f);
        sp.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = 1.3f, Height = 1.6f } });
        // Placement itself plays a puff of particles and a peck sound at the spot.
        Fx.Puff(at + Vector3.Up, 3);
        Sfx.At("peck", at, 0, 1, .06f);
        return root;
    }
}

public static class Spring
{
    public static void Place(World w, Vector3 at)
    {
        var root = new Node3D { Name = "Spring" };
        w.LevelRoot.AddChild(root); root.GlobalPosition = at;
        var surface = Props.Mesh(MeshKit.Blob(4.5f, .12f, 70, 2, new(1.2f, .03f, 1)), Mats.Toon(1.6f, false, 0, .25f, 0, 0),
            .7f, root);
        Paint.Helpful(surface, .6f);
        surface.Position = Vector3.Up * .06f;
        // A fixed seed keeps the pebble shapes and sizes the same on every placement.
        var r = new RandomNumberGenerator { Seed = 12 };
        for (int i = 0; i < 14; i++)
        {
            // Fourteen pebbles are spaced evenly in angle on an ellipse 5.6 across in X and 4.8 in
            // Z, around the flattened pool surface.
            float a = i * Mathf.Tau / 14f;
            var pb = Props.Pebble(r, r.RandfRange(.6f, 1.1f));
            pb.Position = new Vector3(Mathf.Cos(a) * 5.6f, .2f, Mathf.Sin(a) * 4.8f);
            root.AddChild(pb);
        }
        var st = new Station { Text = "Drink from the Spring", Radius = 6f };
        root.AddChild(st);
        // The null-conditional call means using the spring does nothing when no World instance
        // exists.
        st.OnUse = p => World.I?.DrinkSpring();
    }
}
