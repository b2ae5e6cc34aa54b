/*
 * Handles two attack checks, the narrow swing cone and the wide wind gust, and the Hollow, the
 * home room between runs. The host builds a HollowInfo from its saved profile, serializes it, and
 * sends it to every peer, or to one late joiner, through H_EnterHollow. EnterHollowLocal takes
 * that JSON, clears the old level and builds the room from it. It then lays out four spawn points,
 * places the stations, respawns the local player with full health and resets the per-run state.
 * BuildStations reads named spots from the built room and puts down props and interactable
 * Stations that open HUD panels. The host's list of built renovations decides which shrines are
 * finished and whether the gauge and paint pots appear.
 */
using System.Linq;
using System.Text.Json;
using Godot;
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

/// <summary>
/// The shared cone and gust checks, and the Hollow, the home room the party
/// keeps coming back to between runs.
/// </summary>
public partial class World
{
    /// <summary>Hits every enemy whose aim point is inside <paramref name="angleDeg"/>
    /// of straight ahead and within <paramref name="range"/>. Reach forgives a
    /// little: the enemy's body radius is added to the range.</summary>
    public void ConeHit(Vector3 eye, Vector3 aim, float range, float angleDeg,
        float dmg, HitKind kind, bool heavy, float knock)
    {
        // Records whether anything was struck, so the sound, floating word and shake play once per
        // swing and only when at least one enemy was hit.
        var struck = false;
        // The loop walks a list copied before any hit lands, not the live query.
        foreach (var e in EnemiesNear(eye, range).ToList())
        {
            var to = e.AimPoint - eye;
            // The body radius is added to the reach. With range 3 and radius 0.8, an enemy whose
            // aim point is 3.8 away is still hit.
            if (to.Length() > range + e.BodyRadius) continue;
            // AngleTo gives the angle in radians between the aim and the enemy. angleDeg is
            // measured from straight ahead, so 45 gives a cone 90 degrees wide.
            if (Mathf.RadToDeg(aim.AngleTo(to)) > angleDeg) continue;
            var flat = to with { Y = 0 };
            // Knockback is pushed flat along the ground. When the enemy is almost straight above
            // or below (flat length under 0.1), the aim direction is used instead of normalizing a
            // near-zero vector.
            var dir = flat.LengthSquared() > 0.01f ? flat.Normalized() : aim;
            LocalHit(e, dmg, kind, heavy, e.AimPoint, dir, knock);
            struck = true;
            // Runs once for each elite struck, so a Goblin whose swing catches two elites
            // pickpockets twice.
            if (e.Elite && Local?.Kin == Kin.Goblin) Pickpocket();
        }
        if (!struck) return;
        Sfx.Play("bonk");
        Fx.Word(eye + aim * 2f, "BONK!");
        Local?.Shake(0.2f);
    }

    /// <summary>The flap: anything caught in the wind takes the hit and
    /// staggers, which is as much of "knocked back" as an enemy that walks
    /// where it decides to can give.</summary>
    public void Gust(Vector3 eye, Vector3 aim, float force, float dmg)
    {
        // The gust uses a fixed reach of 9 and a 35 degree half-angle. Unlike ConeHit, it does not
        // add the body radius.
        foreach (var e in EnemiesNear(eye, 9f).ToList())
        {
            var to = e.AimPoint - eye;
            if (Mathf.RadToDeg(aim.AngleTo(to)) > 35f) continue;
            // This direction keeps its vertical part, unlike the flattened push in ConeHit.
            var dir = to.Normalized();
            // Puffers take three times the damage, so a gust with dmg 10 deals them 30.
            var mult = e.Kind == EnemyKind.Puffer ? 3f : 1f;  // the wind is at their height, naturally
            // The hit is always heavy and always of the Alt kind. Knock scales with force, so
            // force 1 gives 13 and force 0.5 gives 6.5.
            LocalHit(e, dmg * mult, HitKind.Alt, true, e.AimPoint, dir, 13f * force, 3f);
        }
        // The magic behaves too: smog in front of you thins and lets you see.
        ClearSmogNear(eye + aim * 5f, 6f);
    }

    // ========== THE HOLLOW — home ==========

    /// <summary>Whether the slot is the local player.</summary>
    public bool IsMine(int slot) => slot == MySlot;

    /// <summary>The toad by the Looking Pond.</summary>
    public Critter? Granny { get; private set; }
    /// <summary>Gaffer, at the workbench.</summary>
    public Critter? Gaffer { get; private set; }

    /// <summary>What the host tells everyone about the Hollow: what's built,
    /// and what is put on show.</summary>
    public HollowInfo MyHollowInfo()
    {
        // Everything here comes from the local profile. Built keeps the Home.Renovations order and
        // lists only the ids the profile has. Decor keeps only items owned under the matching
        // "cos:" id. Color is on only when paint_pots is owned and ColorOn is set.
        var p = Main.Profile;
        return new HollowInfo
        {
            Built = Home.Renovations.Where(r => p.Has(r.Id)).Select(r => r.Id).ToList(),
            Decor = p.Decor.Where(d => p.Has($"cos:{d}")).ToList(),
            Color = p.Has("paint_pots") && p.ColorOn,
            Owner = p.Name,
        };
    }

    public void HostEnterHollow(bool afterRun, bool won)
    {
        // Only the host starts the Hollow. Other callers return without doing anything.
        if (!IsHost) return;
        // The smog level is reset from the host's vows, and the session leaves the run before the
        // room is sent.
        Session.I.SmogLevel = Main.Profile.Vows;
        Session.I.SetInRun(false);
        // A fresh KnockVote with 12f replaces any earlier vote, so votes from a previous visit do
        // not carry over.
        _hollowVote = new KnockVote(12f);
        // Every peer gets the same serialized HollowInfo, together with the afterRun and won
        // flags.
        All(nameof(H_EnterHollow), JsonSerializer.Serialize(MyHollowInfo(), Session.Json), afterRun, won);
    }

    /// <summary>A player joining a party already in the Hollow gets the
    /// room too, the same as anyone who's there.</summary>
    public void SendHollowTo(int peer)
    {
        // Skips the call when not the host, when the party is not in the Hollow, or when the peer
        // is this machine.
        if (!IsHost || !InHollow || peer == Session.MyId) return;
        // Both flags are false because the joiner did not finish a run here.
        RpcId(peer, nameof(H_EnterHollow), JsonSerializer.Serialize(MyHollowInfo(), Session.Json), false, false);
    }

    private void EnterHollowLocal(string json, bool afterRun, bool won)
    {
        // The old level is cleared before any Hollow state is set or built.
        ClearLevel();
        InHollow = true;
        InRun = false;
        RoomIndex = 0;
        // If the JSON deserializes to null, an empty HollowInfo is used, so the room is built with
        // no renovations.
        HollowInfo = JsonSerializer.Deserialize<HollowInfo>(json, Session.Json) ?? new HollowInfo();

        // After a run, LastRun records that a run ended, whether it was won, and what last hurt
        // the local player. The cause is an empty string when there is no local player or nothing
        // was recorded.
        if (afterRun) LastRun = (true, won, Local?.LastHurtBy ?? "");

        // The room must exist before BuildStations runs, because that method returns early when
        // _hollow is null.
        _hollow = HollowBuilder.Build(LevelRoot, HollowInfo);
        Layout = new RoomLayout
        {
            Root     = _hollow.Root,
            Entrance = _hollow.Spawn,
            Radius   = 12f,
        };
        // Four spawn points sit in a row 1.8 apart, centred on the spawn: X offsets of -2.7, -0.9,
        // 0.9 and 2.7.
        for (var i = 0; i < 4; i++)
            Layout.Spawns.Add(_hollow.Spawn + new Vector3((i - 1.5f) * 1.8f, 0, 0));

        BuildStations();
        // Any old avatar is freed and a new one is spawned at this slot's point, facing a half
        // turn. MySlot must be 0 to 3 to index Spawns.
        if (Local != null) { Local.QueueFree(); Local = null; }
        // The satchel and potluck are reset, so nothing gathered in the run carries into the
        // Hollow.
        Satchel = new Satchel();
        _potluck.Clear();
        SpawnLocal(Layout.Spawns[MySlot], Mathf.Pi);
        // The player always arrives at full health.
        Local!.Hp = Local.MaxHp;
        SyncAvatars();

        Main.I.Film.IrisSnap(false);
        Main.I.Film.IrisIn(null, 1f);
        Music.I?.Play("hollow", 96f);
        Music.I?.SetIntensity(0f);

        // This player's session record drops its patrons and boons.
        Session.I.UpdateMe(p =>
        {
            p.Patrons = [];
            p.Boons = 0;
        });

        Main.I.Hud?.EnterHollow(HollowInfo);
        Main.I.Hud?.Hint("hollow",
            "This is your Hollow, inside the Heartwood. Walk up to things and press E. When you're ready, knock on the big round door to set off.");

        // Keeps the largest party size ever seen, then saves the profile.
        Main.Profile.Max("party_max", Session.I.Count);
        Main.SaveProfile();
    }

    private void BuildStations()
    {
        // Without a built room there are no spots to place things on.
        if (_hollow == null) return;
        var spot = _hollow.Spots;
        var info = HollowInfo;

        // The front door: fixed, always the Hedgerow, never locked.
        var door = new Door();
        _hollow.Root.AddChild(door);
        // The door is turned a half turn about the up axis from the spot's basis and placed at the
        // spot's origin.
        door.GlobalTransform = new Transform3D(spot["door"].Basis.Rotated(Vector3.Up, Mathf.Pi),
            spot["door"].Origin);
        // The front door always leads to a Clearing and is unlocked at once.
        door.Build(0, new DoorOption { Sign = DoorSign.Clearing, Next = RoomKind.Clearing });
        door.SetUnlocked(true);
        Doors.Add(door);
        var doorSign = new Label3D
        {
            Text = "TO THE HEDGEROW", Font = Kit.Sign, FontSize = 80, PixelSize = 0.012f,
            OutlineSize = 16, Modulate = Colors.White, OutlineModulate = Kit.Ink,
            Position = new Vector3(0, 9.6f, 0.6f),
        };
        door.AddChild(doorSign);

        // A seat and a lamp beside the door.
        var grannySeat = door.GlobalPosition + door.GlobalBasis * new Vector3(-4.2f, 0, 1.6f);
        var chair = Props.Mesh(MeshKit.Lathe([
            new(0, 0), new(.6f, 0), new(.65f, .12f), new(.6f, .22f), new(0, .22f)], 20, 1, 1),
            Mats.Toon(2.4f), .95f, _hollow.Root);
        chair.GlobalPosition = grannySeat + Vector3.Up * 1.6f;
        chair.GlobalBasis = door.GlobalBasis * Basis.FromEuler(new Vector3(Mathf.Pi / 2, 0, 0));
        var lampStem = Props.Mesh(MeshKit.Lathe([
            new(0, 0), new(.12f, 0), new(.1f, 1.5f), new(0, 1.52f)], 8, 1, 1),
            Mats.Toon(1.8f), .35f, _hollow.Root);
        lampStem.GlobalPosition = grannySeat;

        // The door clock: only the host may change the tempo.
        Station? clock = null;
        // clock is declared before it is assigned, so the callback can rewrite the label of the
        // station it belongs to.
        _clock = clock = Station(_hollow.Root, grannySeat, TempoWord(), 2.6f, p =>
        {
            if (!IsHost) { Main.I.Hud?.Toast("Only the host sets the door clock."); return; }
            // Cycles Relaxed, Standard, HotJazz, then back to Relaxed. Any other value also resets
            // to Relaxed.
            Session.I.Tempo = Session.I.Tempo switch
            {
                Tempo.Relaxed   => Tempo.Standard,
                Tempo.Standard  => Tempo.HotJazz,
                _               => Tempo.Relaxed,
            };
            // After the tempo changes, the roster is broadcast and the clock label is refreshed.
            Session.I.BroadcastRoster();
            clock!.Text = TempoWord();
            Sfx.Play("tick");
        });

        // The Looking Pond, ringed with stones.
        var pond = spot["pond"];
        var water = Props.Mesh(MeshKit.Blob(3.0f, .1f, 81, 2, new Vector3(1.2f, .03f, 1f)),
            Mats.Toon(1.6f, false, 0, .2f, 0, 0), .55f, _hollow.Root);
        water.GlobalPosition = pond.Origin + Vector3.Up * .05f;
        water.Helpful().TrueColor(new Color(.35f, .55f, .75f));
        // The fixed seed gives the same pebble sizes on every build.
        var stoneRng = new RandomNumberGenerator { Seed = 3 };
        for (var i = 0; i < 12; i++)
        {
            // Twelve pebbles are placed 30 degrees apart on an ellipse 3.8 wide by 3.2 deep.
            var a = i * Mathf.Tau / 12f;
            var pebble = Props.Pebble(stoneRng, stoneRng.RandfRange(.4f, .7f));
            _hollow.Root.AddChild(pebble);
            pebble.GlobalPosition = pond.Origin + new Vector3(Mathf.Cos(a) * 3.8f, .1f, Mathf.Sin(a) * 3.2f);
        }
        Station(_hollow.Root, pond.Origin, "Gaze into the Looking Pond",
            4.8f, _ => Main.I.Hud?.OpenPond());
        Granny = Toad(_hollow.Root, pond.Origin + pond.Basis * new Vector3(3.4f, 0, -1.2f), pond.Basis);

        // The garden: three plots, each showing its weapon once it's owned.
        var garden = spot["garden"];
        for (var i = 0; i < 3; i++)
        {
            // Plot i shows the weapon whose id has the value i, for values 0 to 2.
            var weapon = (WeaponId)i;
            // The plots sit at -2.4, 0 and 2.4 along the garden's X axis.
            var pl = garden.Origin + garden.Basis * new Vector3((i - 1f) * 2.4f, 0, 0);
            var mound = Props.Mesh(new BoxMesh { Size = new Vector3(2, .5f, 2) },
                Mats.Toon(0f, false, 0, 0, 0, 1f), .35f, _hollow.Root);
            mound.GlobalPosition = pl + Vector3.Up * .25f;
            mound.TrueColor(new Color(.45f, .3f, .18f));
            if (Main.Profile.HasWeapon(weapon))
            {
                var model = WeaponModels.Build(weapon, Main.Profile.VarietyOf(weapon), false);
                _hollow.Root.AddChild(model.Root);
                model.Root.GlobalPosition = pl + Vector3.Up * 1.6f;
                model.Root.Rotation = new Vector3(-Mathf.Pi / 2, 0, 0);
                model.Root.Scale = Vector3.One * 2.2f;
            }
            else
            {
                // A plot whose weapon is not owned shows a grass tuft instead of the weapon.
                var grass = Props.Mesh(MeshKit.Blob(.6f, .2f, 70 + i, 1, new Vector3(1, .4f, 1)),
                    Mats.Toon(1.6f), .25f, _hollow.Root);
                grass.GlobalPosition = pl + Vector3.Up * .55f;
            }
        }
        Station(_hollow.Root, garden.Origin, "Tend the Garden (weapons)",
            4.5f, _ => Main.I.Hud?.OpenGarden());

        var kitchen = spot["kitchen"];
        var stove = Props.Mesh(new BoxMesh { Size = new Vector3(2.4f, 1.8f, 1.6f) },
            Mats.Toon(0f, false, 0, 0, 0, 1f), .2f, _hollow.Root);
        stove.GlobalPosition = kitchen.Origin + Vector3.Up * .9f;
        var pot = Props.Mesh(MeshKit.Lathe([
            new(0, 0), new(.7f, 0.05f), new(.75f, .8f), new(.8f, .85f), new(0, .85f)], 16, 1, 1),
            Mats.Toon(2f), .5f, _hollow.Root);
        pot.GlobalPosition = kitchen.Origin + Vector3.Up * 1.8f;
        Station(_hollow.Root, kitchen.Origin, "Cook for the Potluck",
            4.0f, _ => Main.I.Hud?.OpenKitchen());

        // The blanket.
        var blanket = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(5, .06f, 4) } };
        blanket.MaterialOverride = new ShaderMaterial
        {
            Shader = Mats.Load("toon_pattern"),
            NextPass = Mats.Outline(2f),
        };
        blanket.Grey(.8f).TrueColor(new Color(.85f, .25f, .2f));
        blanket.SetInstanceShaderParameter("pattern", 5f);
        _hollow.Root.AddChild(blanket);
        blanket.GlobalPosition = spot["blanket"].Origin + Vector3.Up * .04f;
        _blanket = new Node3D();
        _hollow.Root.AddChild(_blanket);
        _blanket.GlobalPosition = spot["blanket"].Origin;
        // RefreshBlanket has to run after _blanket is created and placed.
        RefreshBlanket();

        // The wardrobe.
        var wardrobe = spot["wardrobe"];
        var body = Props.Mesh(new BoxMesh { Size = new Vector3(2.4f, 4f, 1.2f) },
            Mats.Toon(0f, false, 0, 0, 0, 1f), .45f, _hollow.Root);
        body.GlobalPosition = wardrobe.Origin + Vector3.Up * 2f;
        body.GlobalBasis = wardrobe.Basis;
        body.TrueColor(new Color(.55f, .38f, .25f));
        var mirror = Props.Mesh(MeshKit.Lathe([
            new(0, 0), new(.7f, 0), new(.7f, .06f), new(0, .06f)], 24, 1, 1),
            Mats.Toon(1.6f, false, 0, .2f, 0, 0), .9f, _hollow.Root);
        mirror.GlobalPosition = wardrobe.Origin + wardrobe.Basis * new Vector3(0, 2.3f, -.62f);
        mirror.GlobalBasis = wardrobe.Basis * Basis.FromEuler(new Vector3(Mathf.Pi / 2, 0, 0));
        Station(_hollow.Root, wardrobe.Origin, "Open the Wardrobe (kin and looks)",
            3.8f, _ => Main.I.Hud?.OpenWardrobe());

        var bench = spot["workbench"];
        var frame = Props.Mesh(new BoxMesh { Size = new Vector3(3.6f, 1.1f, 1.6f) },
            Mats.Toon(0f, false, 0, 0, 0, 1f), .5f, _hollow.Root);
        frame.GlobalPosition = bench.Origin + Vector3.Up * .55f;
        frame.GlobalBasis = bench.Basis;
        // Four gears are spread along the bench at -1.2, -0.4, 0.4 and 1.2, and each is turned i
        // radians about Z.
        for (var i = 0; i < 4; i++)
        {
            var gear = Props.Mesh(MeshKit.Extrude(MeshKit.Teeth(8, .25f, .35f, .45f), .08f),
                Mats.Toon(1.4f), .7f, _hollow.Root);
            gear.GlobalPosition = bench.Origin + bench.Basis * new Vector3(-1.2f + i * .8f, 1.15f, 0);
            gear.Rotation = new Vector3(Mathf.Pi / 2, 0, i);
        }
        Station(_hollow.Root, bench.Origin, "Talk to Gaffer (renovations)",
            4.2f, _ => Main.I.Hud?.OpenWorkbench());
        Gaffer = Tinker(_hollow.Root, bench.Origin + bench.Basis * new Vector3(-2.4f, 0, -1.6f), bench.Basis);

        // The codex lectern.
        var codex = spot["codex"];
        var lectern = Props.Mesh(MeshKit.Lathe([
            new(0, 0), new(.5f, 0), new(.18f, .2f), new(.15f, 1.3f), new(0, 1.32f)], 10, 1, 1),
            Mats.Toon(1.8f, false, 0, 0, 0, 1f), .4f, _hollow.Root);
        lectern.GlobalPosition = codex.Origin;
        var book = Props.Mesh(new BoxMesh { Size = new Vector3(1.0f, .12f, .75f) },
            Mats.Toon(1.6f), .15f, _hollow.Root);
        book.GlobalPosition = codex.Origin + Vector3.Up * 1.4f;
        book.TrueColor(new Color(.45f, .15f, .12f));
        Station(_hollow.Root, codex.Origin, "Read the Codex and Almanac",
            3.5f, _ => Main.I.Hud?.OpenCodex());

        // The catalogue, from the side.
        var hobSpot = codex.Origin + codex.Basis * new Vector3(2.6f, 0, 0);
        var catalogue = Props.Mesh(new BoxMesh { Size = new Vector3(.9f, 1.2f, .12f) },
            Mats.Toon(1.6f), .85f, _hollow.Root);
        catalogue.GlobalPosition = hobSpot + Vector3.Up * 1.0f;
        Station(_hollow.Root, hobSpot, "Browse Hob's catalogue (Scrap)",
            3.0f, _ => Main.I.Hud?.OpenCatalogue());

        // The shrines.
        var shrines = spot["shrines"];
        // This order sets the plinth positions: offsets -3.3, -1.1, 1.1 and 3.3.
        var patrons = new[] { Patron.Thunder, Patron.Frost, Patron.Bramble, Patron.Hive };
        for (var i = 0; i < 4; i++)
        {
            var at = shrines.Origin + shrines.Basis * new Vector3((i - 1.5f) * 2.2f, 0, 0);
            var plinth = Props.Mesh(MeshKit.Lathe([
                new(0, 0), new(.8f, 0), new(.6f, .3f), new(.5f, 1.2f), new(.7f, 1.4f), new(0, 1.42f)], 12, 1, 1),
                Mats.Toon(2f, false, 0, 0, 0, .8f), .6f, _hollow.Root);
            plinth.GlobalPosition = at;
            // Thunder and Frost shrines are always built. Bramble needs "bramble_shrine" and Hive
            // needs "hive_shrine" in the host's list.
            var built = patrons[i] is Patron.Thunder or Patron.Frost
                || info.Built.Contains(patrons[i] == Patron.Bramble ? "bramble_shrine" : "hive_shrine");
            // The gild key is the lowercased patron name, for example "gild_thunder".
            var gilded = info.Built.Contains($"gild_{patrons[i].ToString().ToLowerInvariant()}");
            if (built)
            {
                var statue = ShrineStatue(patrons[i]);
                _hollow.Root.AddChild(statue);
                statue.GlobalPosition = at + Vector3.Up * 1.45f;
                // Gilding only shows on a built shrine.
                if (gilded) plinth.TrueColor(new Color(.95f, .78f, .3f)).Grey(.85f);
            }
            var label = new Label3D
            {
                Text = Names.Short(patrons[i]) + (built ? "" : " (unbuilt)"),
                Font = Kit.Hand, FontSize = 44, PixelSize = .008f, OutlineSize = 10,
                OutlineModulate = Kit.Ink, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
                Position = new Vector3(0, 3.2f, 0),
            };
            plinth.AddChild(label);
        }
        Station(_hollow.Root, shrines.Origin, "Consider the Patrons (favoured Patron)",
            5.0f, _ => Main.I.Hud?.OpenShrines());

        // The Smog Gauge, once it's been built.
        if (info.Built.Contains("smog_gauge"))
        {
            var gt = spot["gauge"];
            var dial = Props.Mesh(MeshKit.Lathe([
                new(0, 0), new(1.2f, 0), new(1.3f, .2f), new(0, .25f)], 24, 1, 1),
                Mats.Toon(2f), .85f, _hollow.Root);
            dial.GlobalPosition = gt.Origin + Vector3.Up * 4f;
            dial.GlobalBasis = gt.Basis * Basis.FromEuler(new Vector3(Mathf.Pi / 2, 0, 0));
            Station(_hollow.Root, gt.Origin, "Set the Smog Gauge (vows)",
                3.5f, _ => Main.I.Hud?.OpenGauge());
        }

        // The paint pots.
        if (info.Built.Contains("paint_pots"))
        {
            var pt = spot["paint"];
            for (var i = 0; i < 3; i++)
            {
                var pot2 = Props.Mesh(MeshKit.Lathe([
                    new(0, 0), new(.4f, 0), new(.4f, .6f), new(0, .6f)], 14, 1, 1),
                    Mats.Toon(1.6f), .7f, _hollow.Root);
                pot2.GlobalPosition = pt.Origin + pt.Basis * new Vector3(i * .9f - .9f, 0, 0);
                pot2.TrueColor(i == 0 ? new Color(.9f, .2f, .2f) : i == 1 ? new Color(.2f, .4f, .9f)
                    : new Color(.95f, .85f, .2f));
            }
            // The station label is chosen from ColorOn when the room is built.
            Station(_hollow.Root, pt.Origin, Main.Profile.ColorOn ? "Wash the colour out (moody)"
                : "Splash the colour back (Technicolor)", 3.0f, _ =>
            {
                // The toggle is saved to the local profile at once.
                Main.Profile.ColorOn = !Main.Profile.ColorOn;
                Main.SaveProfile();
                Main.I.Hud?.Toast(Main.Profile.ColorOn ? "Colour comes flooding back!" : "Back to black and white. Very moody.");
                // The host sends the Hollow again, so every peer rebuilds the room with the new
                // Color flag from the host's profile.
                if (IsHost) HostEnterHollow(false, false);
            });
        }
    }
}
