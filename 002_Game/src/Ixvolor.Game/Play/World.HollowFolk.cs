/*
 * Builds the hub side of the world and starts runs from it. RefreshBlanket lays out each player's
 * dishes in a grid from the session roster, and the static helpers supply dish and shrine shapes.
 * Toad and Tinker assemble the two hub critters, whose greetings come from key pools chosen by
 * profile stats and the last run. On the host, HollowHostTick drives the hollow vote into
 * HostStartReel, which broadcasts the reel seed and dishes and then calls HostStartRoom; that
 * resets per-room state and derives every room seed from ReelSeed.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Ixvolor.Core;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Net;
using Ixvolor.Game.Scenery;
using Ixvolor.Game.Ui;

namespace Ixvolor.Game.Play;

public partial class World : Node3D
{
    /// <summary>The roster changed: the door clock reads the tempo in force, the blanket holds everyone's dishes.</summary>
    public void RefreshBlanket()
    {
        // The clock is updated before the blanket check, so it still shows the tempo when the
        // blanket is missing or freed.
        if (_clock != null) _clock.Text = TempoWord();
        if (_blanket == null || !GodotObject.IsInstanceValid(_blanket)) return;
        // QueueFree is deferred, so the old plates stay until the frame ends while new ones are
        // added beside them.
        foreach (Node c in _blanket.GetChildren()) c.QueueFree();
        int i = 0;
        // Players are visited in slot order, so the same roster always gives each player the same
        // grid cells.
        foreach (PlayerInfo p in Session.I.Players.Values.OrderBy(p => p.Slot))
            foreach (string d in new[] { p.Dish, Session.I.Count == 1 ? p.Dish2 : "" })
            {
                // A player's second dish is only laid out when the session has one player;
                // otherwise the empty string is skipped here. A skipped entry does not advance i,
                // so the grid has no gaps.
                if (string.IsNullOrEmpty(d)) continue;
                var m = Props.Mesh(MeshKit.Lathe(new() { new(0, 0), new(0.55f, .02f), new(0.6f, .08f), new(0, .06f) }, 16),
                    Mats.Toon(1.6f), 0.95f, _blanket);
                // Three columns, rows going back: i=0 gives x=-1.4, z=-0.6; i=4 gives x=0, z=0.7.
                m.Position = new Vector3((i % 3 - 1) * 1.4f, 0.08f, i / 3 * 1.3f - 0.6f);
                var food = Props.Mesh(DishMesh(d),
                    Mats.Toon(1.8f, hatch: 0.8f), DishGrey(d), m);
                // The food and its label are parented to the plate, so their offsets are relative
                // to it.
                food.Position = Vector3.Up * 0.08f;
                Paint.TrueColor(food, DishColor(d));
                var lb = new Label3D { Text = Home.Dish(d).Name, Font = Kit.Hand, FontSize = 36, PixelSize = 0.006f, OutlineSize = 10,
                    OutlineModulate = Kit.Ink, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Position = new Vector3(0, 0.9f, 0) };
                m.AddChild(lb); i++;
            }
    }

    /// <summary>
    /// Any dish id not listed falls to the default shape. DishGrey and DishColor fall back the same
    /// way, with red as the default colour.
    /// </summary>
    private static Godot.Mesh DishMesh(string dish) => dish switch
    {
        "acorn_stew" => MeshKit.Lathe(new() { new(0,0), new(.4f,.02f), new(.45f,.35f), new(0,.32f) }, 14),
        "dandelion_tea" => MeshKit.Lathe(new() { new(0,0), new(.25f,0), new(.3f,.4f), new(0,.38f) }, 12),
        "honey_cakes" => MeshKit.Lathe(new() { new(0,0), new(.35f,0), new(.35f,.15f), new(.3f,.2f), new(0,.2f) }, 14),
        "mushroom_pie" => MeshKit.Lathe(new() { new(0,0), new(.45f,0), new(.4f,.15f), new(.2f,.25f), new(0,.26f) }, 16),
        _ => MeshKit.Lathe(new() { new(0,0), new(.2f,0), new(.25f,.3f), new(.15f,.42f), new(0,.44f) }, 12)};
    private static float DishGrey(string d) => d switch
    { "acorn_stew" => 0.4f, "dandelion_tea" => 0.6f, "honey_cakes" => 0.75f, "mushroom_pie" => 0.65f, _ => 0.3f };
    private static Color DishColor(string d) => d switch
    { "acorn_stew" => new(.55f, .35f, .2f), "dandelion_tea" => new(.95f, .85f, .3f), "honey_cakes" => new(.95f, .7f, .25f),
        "mushroom_pie" => new(.8f, .65f, .45f), _ => new(.85f, .15f, .12f) };

    /// Mini toy statues for the shrine (warden / swift / loud / potluck), same language as the big reels.
    private static Node3D ShrineStatue(Patron p)
    {
        // An empty root with every piece parented to it, so the caller can place the statue as one
        // node.
        Node3D n = new();
        switch (p)
        {
            case Patron.Thunder: // shield + stars
                Props.Mesh(MeshKit.Blob(0.8f, .25f, 5, 2, new Vector3(1.4f, .8f, 1f)), Mats.Toon(2), 0.45f, n).Position = Vector3.Up;
                var st = Props.Mesh(MeshKit.Extrude(new Vector2[] { new(.1f, .6f), new(-.25f, 0), new(0, 0), new(-.15f, -.6f), new(.3f, .1f), new(.05f, .1f) }, 0.1f),
                    Mats.Toon(1.6f, glow: 0.4f), 0.97f, n); st.Position = Vector3.Up * 0.35f; Paint.TrueColor(st, new(1, .9f, .3f));
                break;
            case Patron.Frost:  // wind swirl (three rings)
                // Three copies, each turned 2.1 radians about Y and tilted -0.4, 0 and +0.4 about
                // Z.
                for (int i = 0; i < 3; i++) { var r = Props.Mesh(MeshKit.Lathe(new() { new(0,0), new(0.18f,0.3f), new(0.15f,1f), new(0,1.3f) }, 6), Mats.Toon(1.8f, hatch: 0.2f), 0.95f, n);
                    r.Rotation = new Vector3(0, i * 2.1f, (i - 1) * 0.4f); Paint.TrueColor(r, new(0.75f, 0.9f, 1f)); }
                break;
            case Patron.Bramble: // megaphone + puff
                Props.Mesh(MeshKit.Lathe(new() { new(.08f, 0), new(.06f, 1.2f), new(0, 1.25f) }, 8), Mats.Toon(1.6f), 0.3f, n);
                var ph = Props.Mesh(MeshKit.Blob(0.35f, .3f, 9, 2), Mats.Toon(2, hatch: 1f), 0.25f, n); ph.Position = Vector3.Up * 1.3f; Paint.TrueColor(ph, new(.75f, .12f, .2f));
                break;
            // Every Patron value other than the three above gets the loaf.
            default:            // loaf
                Paint.TrueColor(Props.Mesh(MeshKit.Lathe(new() { new(0,0), new(0.7f,0), new(0.72f,0.4f), new(0.6f,0.8f), new(0.35f,1.1f), new(0,1.2f) }, 18), Mats.Toon(2, hatch: 1f), 0.7f, n), new(0.85f, 0.7f, 0.35f));
                break;
        }
        return n;
    }

    /// <summary>
    /// The station is added to the tree before GlobalPosition is set, because a global transform
    /// needs the node inside the tree.
    /// </summary>
    private Station Station(Node3D root, Vector3 at, string text, float radius, Action<PlayerController> use)
    { var s = new Station { Text = text, Radius = radius }; root.AddChild(s); s.GlobalPosition = at; s.OnUse = use; return s; }

    private Critter Toad(Node3D root, Vector3 at, Basis facing)
    {
        var t = new Critter { Name = "Granny", Who = "Granny Mulch", Voice = "granny" };
        // Same order as Station: parent first, then global position and basis.
        root.AddChild(t); t.GlobalPosition = at; t.GlobalBasis = facing;
        var body = new Node3D(); t.Body = body; t.AddChild(body);
        // Rounder toad: belly ball first (reads as under the glaze), then a head sphere with eyes on it.
        var belly = Props.Mesh(MeshKit.Blob(1.1f, 0.12f, 14, 2, new Vector3(1.2f,0.8f,1.1f)), Mats.Toon(2.4f, hatch: 1f), 0.45f, body);
        belly.Position = Vector3.Up * 0.9f; Paint.TrueColor(belly, new(0.45f, 0.55f, 0.3f));
        var head = new SphereMesh { Radius = 0.85f, Height = 1.3f };
        var style = FaceStyle.Hero(0.55f);
        // The hero face style is resized so the eyes and mouth fit the larger toad head.
        style.EyePos = new(0.32f, 0.35f); style.EyeSize = new(0.16f, 0.16f); style.MouthY = -0.2f; style.MouthW = 0.45f;
        var face = Props.Mesh(head, Mats.Face(style, false, 2.6f), 0.5f, body);
        face.Position = new Vector3(0, 1.9f, -0.35f); Paint.TrueColor(face, new(.5f, .6f, .35f));
        t.Face = face;
        // patterned cup on top, then two rings on the face
        var cup = MeshKit.Blob(0.95f, 0.1f, 15, 2, new Vector3(1.25f, 0.5f, 1.15f));
        // The outline is a next pass, drawn after the pattern shader on the same mesh.
        var cupM = new ShaderMaterial { Shader = Mats.Load("toon_pattern") }; cupM.NextPass = Mats.Outline(2.2f);
        var cupN = Props.Mesh(cup, cupM, 0.75f, body); cupN.Position = Vector3.Up*1.45f;
        // An instance parameter, so this cup's pattern choice does not change other meshes sharing
        // the shader.
        cupN.SetInstanceShaderParameter("pattern", 5f); Paint.TrueColor(cupN, new(0.75f,0.45f,0.6f));
        // Both rings hang from the face at mirrored x, so they follow the head.
        var ring = Props.Mesh(MeshKit.Lathe(new() { new(.18f,-.02f), new(.21f,0), new(.18f,.02f) }, 14), Mats.Toon(1.4f), 0.1f, face); ring.Position = new Vector3(0.28f, 0.22f, -0.72f); ring.RotationDegrees = new Vector3(90, 0, 0);
        var ring2 = Props.Mesh(MeshKit.Lathe(new() { new(.18f,-.02f), new(.21f,0), new(.18f,.02f) }, 14), Mats.Toon(1.4f), 0.1f, face); ring2.Position = new Vector3(-0.28f, 0.22f, -0.72f); ring2.RotationDegrees = new Vector3(90, 0, 0);
        // One greeting is picked when the critter is built, seeded from the microsecond clock.
        t.Greetings = new[] { Lines.PickHub(Lines.Granny, Main.Profile, "granny", GrannyKeys(), Rng.Of((long)Time.GetTicksUsec())) };
        return t;
    }

    private Critter Tinker(Node3D root, Vector3 at, Basis facing)
    {
        var g = new Critter { Name = "Gaffer", Who = "Gaffer Gearwhistle", Voice = "gaffer" };
        root.AddChild(g); g.GlobalPosition = at; g.GlobalBasis = facing;
        var rig = new Rig(); g.AddChild(rig); rig.Build(Kin.Gnome, "checks", "", false); rig.Armed = false;
        g.Body = rig;
        // visor and apron
        var visor = Props.Mesh(MeshKit.Lathe(new() { new(.12f,-.02f), new(.15f,0), new(.12f,.02f) }, 14), Mats.Toon(1.2f),0.1f, rig);
        visor.Position = new Vector3(0.1f, 1.33f, -0.33f); visor.RotationDegrees = new Vector3(90,0,0);
        Props.Mesh(new BoxMesh { Size = new Vector3(0.7f, 0.6f, 0.05f) }, Mats.Toon(1.6f), 0.7f, rig).Position = new Vector3(0f, 0.62f, -0.42f);
        g.Face = rig.HeadMesh;
        // The +9 offset keeps Gaffer's roll different from Granny's when both are built in the
        // same microsecond.
        g.Greetings = new[] { Lines.PickHub(Lines.Gaffer, Main.Profile, "gaffer", GafferKeys(), Rng.Of((long)Time.GetTicksUsec() + 9)) };
        return g;
    }

    private IEnumerable<string> GrannyKeys()
    {
        Profile p = Main.Profile;
        // Before any reel has been played, the only key is the first hello.
        if (p.Stat("reels") == 0) return new[] { "hello" };
        var keys = new List<string>();
        // Example: a wipe that hurt by Kettle with rooms below 6 gives after_wipe, died_kettle and
        // died_early. Resetting LastRun makes this recap play only once.
        if (LastRun.JustEnded) // the room that just ended speaks first (the hub exists to close the loop)
        { keys.Add(LastRun.Won ? "after_win" : "after_wipe");
            if (!LastRun.Won && LastRun.HurtBy.Contains("Kettle")) keys.Add("died_kettle");
            if (!LastRun.Won && LastRun.HurtBy.Contains("Chopper")) keys.Add("died_chopper");
            if (!LastRun.Won && p.Stat("rooms") < 6) keys.Add("died_early");
            if (p.Stat("reels") == 1) keys.Add("first_death");
            LastRun = default; return keys; }
        // With no fresh run, the key pool is general topics plus one weapon key and one kin key
        // built from the profile's enum names.
        keys.AddRange(new[] { "hello", "pond", "lore", "rich", "almanac", "many_downs", "gentle", "party", "idle" });
        keys.Add("weapon_" + p.Weapon.ToString().ToLowerInvariant());
        keys.Add("kin_" + p.Kin.ToString().ToLowerInvariant());
        return keys;
    }

    private IEnumerable<string> GafferKeys()
    {
        Profile p = Main.Profile;
        if (p.Stat("reels") == 0) return new[] { "hello" };
        var k = new[] { "hello", "broke", "rich", "shrine", "after_wipe", "after_win", "lore", "paint", "smog", "kitchen", "weapon", "party", "idle", "almanac", "seed", "thirsty" };
        // The kin key is appended bare, unlike Granny's "kin_" prefix.
        return k.Concat(new[] { p.Kin.ToString().ToLowerInvariant() });
    }

    /// Gaffer says a line picked for the given key.
    public void GafferSays(string key)
    {
        // Gaffer may not be built yet or may be freed, and then the line is dropped.
        if (Gaffer == null || !GodotObject.IsInstanceValid(Gaffer)) return;
        Gaffer.Say(Lines.PickHub(Lines.Gaffer, Main.Profile, "gaffer", new[] { key }, Rng.Of((long)Time.GetTicksUsec())));
    }

    private void HollowHostTick(float dt)
    {
        // The tick does nothing while no hub vote exists.
        if (_hollowVote == null) return;
        // Voters: this peer plus every avatar.
        var voters = new List<int> { Session.MyId };
        voters.AddRange(Avatars.Keys);
        int pick = _hollowVote.Tick(dt, voters, _hostRng);
        // Knocks are rebroadcast every tick while the vote runs.
        if (_hollowVote.Running) BroadcastKnocks();
        // A pick of 0 or more means the vote resolved. Clearing _hollowVote stops a second start,
        // and the reel begins 1.4 s after H_Go reaches everyone.
        if (pick >= 0)
        {
            _hollowVote = null;
            All(nameof(H_Go), 0, false);
            GetTree().CreateTimer(1.4).Timeout += HostStartReel;
        }
    }

    private void HostLobby(int peer, int what) { }

    /// <summary>
    /// Returns the position of a living player more than 2 units from `not`, or null when none
    /// qualifies.
    /// </summary>
    public Vector3? OtherTarget(Enemy e, Vector3 not)
    {
        var c = new List<Vector3>();
        if (Local != null && Local.Life == LifeState.Alive && Local.GlobalPosition.DistanceTo(not) > 2f) c.Add(Local.GlobalPosition);
        foreach (Avatar o in Avatars.Values) if (o.Life == LifeState.Alive && o.GlobalPosition.DistanceTo(not) > 2f) c.Add(o.GlobalPosition);
        // With 3 candidates at 7500 ms, 7 % 3 = 1 picks the second one, so the pick changes each
        // second.
        if (c.Count == 0) return null;
        // Rotate through the candidates once a second.
        return c[(int)(Time.GetTicksMsec() / 1000 % (ulong)c.Count)];
    }

    private void UpdateColorReturn(float dt)
    {
        // The target is full colour only inside the hollow when its Color flag is set, and none
        // otherwise.
        float want = InHollow && HollowInfo.Color ? 1f : 0f;
        // At 0.6 per second, a full fade either way takes about 1.7 s.
        _colorReturn = Mathf.MoveToward(_colorReturn, want, dt * 0.6f);
        // A global shader parameter, so every material reading hw_color_return fades together.
        RenderingServer.GlobalShaderParameterSet("hw_color_return", _colorReturn);
    }
    public Enemy Boss { get; private set; }

    public void HostStartReel()
    {
        // Only the host starts reels; peers follow the broadcasts.
        if (!IsHost) return;
        // The checkpoint is used only when ResumeNext is set, and clearing the flag makes it apply
        // to this reel alone.
        RunCheckpoint cp = ResumeNext ? Main.Profile.Checkpoint : null;
        ResumeNext = false;
        // A resumed reel keeps its saved seed, so its rooms regenerate the same. A fresh seed
        // mixes the clock with the reel count times 7919.
        ReelSeed = cp?.ReelSeed ?? Time.GetTicksUsec() ^ (ulong)(Main.Profile.Stat("reels") * 7919);
        _hostRng = Rng.Of((long)ReelSeed, 1);
        Session.I.SetInRun(true);
        // Dishes are gathered with the same slot order and solo second-dish rule as
        // RefreshBlanket.
        var dishes = new List<string>();
        foreach (PlayerInfo p in Session.I.Players.Values.OrderBy(p => p.Slot))
        {
            dishes.Add(p.Dish);
            if (Session.I.Count == 1 && !string.IsNullOrEmpty(p.Dish2)) dishes.Add(p.Dish2);
        }
        // The start is broadcast before any room is entered. The last argument tells peers whether
        // this is a resume.
        All(nameof(H_StartReel), (long)ReelSeed, JsonSerializer.Serialize(dishes, Session.Json), (int)Session.I.Tempo, cp != null);
        // A checkpoint past room 1 resumes through its saved door; otherwise room 1 opens as a
        // Clearing.
        if (cp != null && cp.Room > 1) { HostStartRoom(cp.Room, cp.Via); return; }
        HostStartRoom(1, new DoorOption { Next = RoomKind.Clearing, Sign = DoorSign.Clearing });
    }

    private void HostStartRoom(int index, DoorOption via)
    {
        RoomKind kind = via.Next;
        // Room 1 is always a Clearing, whatever door led in.
        if (index == 1) kind = RoomKind.Clearing;
        // Salts 7, 11 and 13 give the room seed, doors and waves separate streams, so the same
        // ReelSeed and index always rebuild the same room.
        ulong seed = Rng.Of((long)ReelSeed, index, 7).NextU64();
        // The last room has no outgoing doors.
        _doorsOut = index < Reel.RoomCount ? Reel.DoorsFrom(index, Rng.Of((long)ReelSeed, index, 11)) : new List<DoorOption>();
        // At least 1 player is used, so an empty count still sizes waves for one.
        int players = Math.Max(1, Session.I.Count);
        // All per-room timers and flags are reset before the new room is announced. -1 marks
        // timers and a door as not set.
        _roomT = 0; _wave = 0; _waveT = 0;
        _wavesStarted = false; _wavesDone = false; _clearedSent = false;
        _unlockT = -1; _goT = -1; _pendingDoor = -1;
        _shopsOpen.Clear(); _pendingSpawns.Clear();
        _ending = false; Boss = null;
        // When any exit leads to the boss, the door vote lasts 20 s; otherwise the session tempo
        // sets its length.
        _vote = new KnockVote(_doorsOut.Any(d => d.Sign == DoorSign.Boss) ? 20f : KnockVote.TempoSeconds(Session.I.Tempo));
        // Only combat rooms get waves; other kinds get an empty list.
        _waves = Reel.IsCombat(kind) ? Reel.Waves(index, kind == RoomKind.ThickSmog, players, Rng.Of((long)ReelSeed, index, 13)) : new List<List<Spawn>>();
        All(nameof(H_EnterRoom), index, (int)kind, (long)seed, JsonSerializer.Serialize(via, Session.Json), JsonSerializer.Serialize(_doorsOut, Session.Json), players);
        // Radio lines draw from _hostRng, so adding or reordering these draws shifts every later
        // host roll in the reel.
        if (index == 1) All(nameof(H_Radio), Lines.PickMurk(Main.Profile, "reel_start", _hostRng));
        if (kind == RoomKind.Boss) All(nameof(H_Radio), Lines.PickMurk(Main.Profile, "boss", _hostRng));
    }
}
