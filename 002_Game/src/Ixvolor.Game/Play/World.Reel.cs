/*
 * Handles the run side of the shared World: setting up local stats, saving checkpoints, walking
 * through doors, ending a reel, the shop, the whittler and the spring, and drawing effects, bees
 * and one-shot fx. Gameplay authority sits with the host. Clients send requests through ToHost,
 * and the host pushes results back through the H_ RPC handlers, which call the local methods here.
 * H_Snap reads a packed binary frame of enemy and bee state each tick. Profile writes are
 * debounced: SaveProfileSoon only sets a deadline, and _Process writes the profile once that
 * deadline passes. Satchel, Local, Shop and the _localFx, _beeNodes and _stragglerTags maps are
 * shared across these methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Net;
using Ixvolor.Game.Ui;
using System.Text.Json;

namespace Ixvolor.Game.Play;

public partial class World : Node3D
{
    // Applies profile upgrades, potluck, clovers and notches to the local player.
    public void ApplyLocalStats()
    {
        if (Local == null) return;
        Profile prof = Main.Profile;
        // Max HP is the kin's base value plus the thick_bark talent, scaled by 1.1 when acorn_stew
        // is in the potluck. For example, base 100 with talent 20 gives 120, and the stew raises
        // it to 132.
        float hp = Local.KinDef.MaxHp + prof.Talent("thick_bark");
        if (_potluck.Contains("acorn_stew")) hp *= 1.1f;
        Local.MaxHp = hp;
        // A player at zero or below is treated as a fresh spawn and gets the full new maximum.
        // Anyone else keeps their current HP, capped at the new maximum.
        Local.Hp = Mathf.Min(Local.Hp <= 0f ? hp : Local.Hp, hp);
        Local.Clovers = Satchel.Clovers;
        // Every notch carried in the satchel is re-applied to the gun, so the notches survive a
        // rebuilt player.
        foreach (string n in Satchel.Notches) Local.Gun.AddNotch(n);
        // Party-wide upgrades ride in the owner's own entry so every peer's scaling
        // calls agree.
        Session.I.UpdateMe(p =>
        {
            p.CloseCompany = prof.Talent("close_company");
            p.LoneWarden = prof.Talent("lone_warden");
        });
    }

    private void SaveCheckpoint(int index)
    {
        Profile prof = Main.Profile;
        // The live HP is copied into the satchel before the snapshot, so resuming restores the
        // health the player had at this door.
        if (Local != null) Satchel.Health = Local.Hp;
        // The satchel is deep-copied so that later changes during the room do not leak into the
        // stored checkpoint.
        prof.Checkpoint = new RunCheckpoint { ReelSeed = ReelSeed, Room = index, Via = Via, Satchel = Copy(Satchel) };
        SaveProfileSoon();
    }

    /// <summary>A satchel of its own, so a checkpoint keeps what was carried at its door.</summary>
    private static Satchel Copy(Satchel s) => JsonSerializer.Deserialize<Satchel>(JsonSerializer.Serialize(s, Session.Json), Session.Json)!;

    private void GoThroughDoor(int door, bool hook)
    {
        // All doors are relocked before the chosen one opens, so no second knock can land while
        // the transition plays.
        foreach (Door d in Doors) d.SetUnlocked(false);
        if (door >= 0 && door < Doors.Count) Doors[door].Open();
        Main.I.Hud?.SetKnockClock(-1f, false);
        Main.I.Hud?.CloseShops();
        if (InRun)
        {
            Metrics.Rooms++;
            // A positive _clearedAt means the room had been cleared. The wait is the time from
            // that clear until someone went through a door.
            if (_clearedAt > 0) Metrics.DoorWaits.Add((float)(Now - _clearedAt));
            if (hook) Metrics.Hooks++;
        }
        // -1 is the "not cleared" sentinel that the check above relies on.
        _clearedAt = -1;
        if (hook) { Main.I.Hud?.Hook(); Main.Profile.Bump("hooked"); Sfx.Play("hook"); }
        // The iris closes on the door itself.
        Vector2 focus = door >= 0 && door < Doors.Count && Local != null
            ? Local.Cam.UnprojectPosition(Doors[door].GlobalPosition + Vector3.Up * 3f) / GetViewport().GetVisibleRect().Size
            : new Vector2(0.5f, 0.5f);
        // The iris center is kept inside the middle 80% of the screen. A door that projects
        // off-screen at (1.4, 0.5) becomes (0.9, 0.5).
        focus = focus.Clamp(new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.9f));
        // A hooked passage uses a shorter iris of 1.6 seconds instead of 2.2.
        Main.I.Film.IrisOut(null, hook ? 1.6f : 2.2f, focus);
        Sfx.Play("iris", -4f, 1f, 0.05f, 30);
        if (Local != null) Satchel.Health = Local.Hp;
    }

    private void ReelEndLocal(bool won)
    {
        InRun = false;
        Profile prof = Main.Profile;
        prof.Bump("reels");
        if (won)
        {
            // The per-weapon win stat is keyed by the lowercased gun id, or "x" when there is no
            // local player.
            prof.Bump("chopper_kills"); prof.Bump("wins"); prof.Bump("won_" + (Local?.Gun.Id.ToString().ToLowerInvariant() ?? "x"));
            // This runs after the bump above, so the weapon just used already counts. It records
            // how many weapons have at least one win, and Max keeps the stat from ever going down.
            prof.Max("weapons_finished", Weapons.All.Count(w => prof.Stat("won_" + w.Id.ToString().ToLowerInvariant()) > 0));
            prof.Seeds += 1; Satchel.SeedsHauled += 1;
            prof.Glimmer += 40; Satchel.GlimmerHauled += 40;
            prof.Scrap += 30; Satchel.ScrapHauled += 30;
        }
        else prof.Bump("wipes");
        // Gun id 0 is passed when there is no local player.
        prof.PickThirsty(Local?.Gun.Id ?? 0, _localRng);
        // The checkpoint is dropped, so a finished or wiped reel cannot be resumed.
        prof.Checkpoint = null;
        var goals = prof.CheckAlmanac();
        SaveProfileSoon();

        Metrics.Seconds = (float)(Now - _reelStartT);
        // Rooms counted at doors can lag behind the current room index, so the larger of the two
        // is kept.
        Metrics.Rooms = Math.Max(Metrics.Rooms, RoomIndex);
        Metrics.Outcome = won ? "won" : "wiped";
        LogMetrics();

        // The killer name is empty when nothing hurt the player. The metrics summary appears only
        // when the playtest-numbers setting is on.
        Main.I.Hud?.EndCard(won, Satchel, goals, Local?.LastHurtBy ?? "", Main.Settings.PlaytestNumbers ? Metrics.Summary() : "");
        Music.I?.Stop();
        Music.I?.Sting(won ? "victory" : "the_end", 0f);
        Main.I.Hud?.CloseShops();
    }

    // "Go home": forfeit the reel and head back to the Hollow.
    public void ReturnHome()
    {
        // Only the host can send everyone home. On a client this call does nothing.
        if (!IsHost) return;
        Main.Profile.Checkpoint = null;
        SaveProfileSoon();
        // The won flag is taken from the recorded metrics outcome, not passed in.
        HostEnterHollow(true, Metrics.Outcome == "won");
    }

    // In the Hollow every knock is on the one door.
    public void Knock(int index)
    {
        // In the Hollow, whatever index was pressed, the knock goes to door 0.
        if (InHollow) { ToHost(nameof(C_Knock), 0); return; }
        ToHost(nameof(C_Knock), index);
    }
    public void SetShopOpen(bool open) { ToHost(nameof(C_Shop), open); }

    private void BuildShop()
    {
        // A fixed stock, plus a bloom or a clover with the peddler's permit.
        Profile prof = Main.Profile;
        // The base stock has four slots, and berry fills two of them.
        Shop = new List<string> { "bloom", "sap", "berry", "berry" };
        if (prof.Has("peddler_permit")) Shop.Add(_localRng.Chance(0.5f) ? "bloom" : "clover");
        // Slot 1 is the sap slot, and it becomes a second bloom while no boons are owned.
        if (Satchel.Build.Boons.Count == 0) Shop[1] = "bloom"; // nothing to spend Sap on yet
        // Reroll is always the last slot.
        Shop.Add("reroll");
    }
    public int Price(string item)
    {
        int basePrice = item switch { "bloom" => 110, "sap" => 85, "berry" => 30, "clover" => 160, "reroll" => 40, _ => 50 };
        // Haggler and party size both scale the price.
        float scale = Scaling.Prices(PartySize) * (1f - Main.Profile.Talent("haggler") / 100f);
        return Mathf.RoundToInt(basePrice * scale);
    }
    public bool Buy(int index)
    {
        // An index out of range or a missing player rejects the purchase before any dew is
        // touched.
        if (index < 0 || index >= Shop.Count || Local == null) return false;
        string item = Shop[index];
        // An empty string marks a slot already sold.
        if (item == "") return false;
        int cost = Price(item);
        // A player who cannot pay the full price gets nothing, and no dew is deducted.
        if (Satchel.Dew < cost) return false;
        Satchel.Dew -= cost;
        // The slot is blanked so the same item cannot be bought twice.
        Shop[index] = "";
        Main.Profile.Bump("purchases");
        switch (item)
        {
            case "bloom": OfferBloom(false); break;
            case "sap": Satchel.Sap++; OfferSap(); break;
            // A berry heals 40% of max HP, raised by the hardy talent's percentage. With MaxHp 100
            // and hardy 25, it heals 50.
            case "berry": Local.Heal(Local.MaxHp * 0.4f * (1f + Main.Profile.Talent("hardy") / 100f), true); break;
            case "clover": Satchel.Clovers++; Local.Clovers++; break;
            case "reroll": Satchel.Rerolls++; break;
        }
        Sfx.Play("buy"); SaveProfileSoon();
        return true;
    }

    public void PrepareWhittler()
    {
        if (Local == null) return;
        // The candidates are the current gun's notches that the satchel does not already hold.
        List<string> pool = Weapons.Get(Local.Gun.Id).Notches.Where(n => !Satchel.Notches.Contains(n.Id)).Select(n => n.Id).ToList();
        _localRng.Shuffle(pool);
        // At most three notches are offered. If the pool is smaller, fewer appear, and none when
        // the gun has no notches left.
        WhittlerNotches = pool.Take(3).ToList();
    }
    public void TakeNotch(string id)
    {
        // WhittlerUsed limits carving to one notch until something resets the flag.
        if (WhittlerUsed || Local == null) return;
        WhittlerUsed = true;
        Satchel.Notches.Add(id);
        Local.Gun.AddNotch(id);
        Main.Profile.Bump("notches");
        Sfx.Play("whittle");
        Main.I.Hud?.Toast("Notch carved: " + Weapons.Notch(id)?.Name);
    }
    public void DrinkSpring()
    {
        // SpringUsed works the same way, so the spring heals only once until it is reset.
        if (SpringUsed || Local == null) return;
        SpringUsed = true;
        Local.Heal(Local.MaxHp, true);
        Satchel.Berries++;
        Sfx.Play("spring");
        Main.I.Hud?.Toast("The Spring fills you right up. (And there's a berry floating in it.)");
    }

    private void ShowEffect(int id, EffectKind kind, Vector3 pos, Vector3 dir, float duration, int owner)
    {
        Node3D node = EffectVisuals.Make(kind, pos, dir, duration);
        LevelRoot.AddChild(node);
        // The effect is stored under its id, which is how EndEffect later finds and removes the
        // visual.
        _localFx[id] = new LocalEffect { Id = id, Kind = kind, Node = node, Pos = pos, Dir = dir, Life = duration, Owner = owner };
        switch (kind)
        {
            case EffectKind.Decoy: Sfx.At("decoy_place", pos); break;
            case EffectKind.Spore: Sfx.At("spore_puff", pos); break;
            case EffectKind.Trap: Sfx.At("trap_set", pos, -4f); break;
            case EffectKind.Thorns: case EffectKind.HedgeRing:
                Sfx.At("thorns", pos, -4f); break;
            case EffectKind.IceSlick: case EffectKind.SnowPatch:
                Sfx.At("frost", pos, -4f); break;
        }
    }
    private void EndEffect(int id)
    {
        // An unknown or already ended id returns without doing anything.
        if (!_localFx.Remove(id, out LocalEffect fx)) return;
        EffectVisuals.End(fx.Kind, fx.Node);
    }

    // One bee: a tiny node that eases toward the host's position; a new id builds
    // it, a gone id retires it.
    private void ShowBee(int id, byte kind, Vector3 pos)
    {
        // A bee seen for the first time is created right at the reported position, so the easing
        // below does not move it that frame.
        if (!_beeNodes.TryGetValue(id, out Node3D n))
        {
            n = EffectVisuals.Bee(kind == 1);
            Entities.AddChild(n);
            n.GlobalPosition = pos;
            _beeNodes[id] = n;
        }
        Vector3 from = n.GlobalPosition;
        // Each snapshot moves the bee 60% of the way to its target. A bee 1 m away moves 0.6 m.
        n.GlobalPosition = from.Lerp(pos, 0.6f);
        Vector3 d = pos - from;
        // The bee only turns when it moved more than 0.02 m, which keeps LookAt away from a
        // near-zero direction.
        if (d.LengthSquared() > 0.0004f) n.LookAt(n.GlobalPosition + d, Vector3.Up);
    }
    private void PruneBees(HashSet<int> seen)
    {
        // The keys are copied first because bees are removed from the map inside the loop.
        foreach (int id in _beeNodes.Keys.ToList())
            if (!seen.Contains(id))
            {
                Fx.Puff(_beeNodes[id].GlobalPosition, 0.4f, size: 0.3f);
                _beeNodes[id].QueueFree();
                _beeNodes.Remove(id);
            }
    }

    private void PlayFx(FxEvent kind, Vector3 a, Vector3 b, float f)
    {
        switch (kind)
        {
            case FxEvent.Arc:
                // f selects the arc style. Above 1.5 gives values 0.15 and 0.06 and a three-shape
                // burst. From 0.5 to 1.5 gives 0.22 and 0.2. Anything lower gives 0.22 and 0.1.
                Fx.Arc(a, b, f > 1.5f ? 0.15f : 0.22f, f > 1.5f ? 0.06f : f > 0.5f ? 0.2f : 0.1f);
                if (f > 1.5f) Fx.Burst(b, 0.8f, 3, size: 0.25f); else Fx.Burst(b, 0.9f, 2, size: 0.2f);
                Sfx.At("zap", b, -8f);
                break;
            case FxEvent.RodArc:
                Fx.Arc(a, b, f, 0.06f);
                break;
            case FxEvent.Discharge:
                // A positive f scales both bursts. Zero or less falls back to the fixed sizes 2.5
                // and 3.
                Fx.Burst(a, f > 0 ? f * 1.6f : 2.5f, 2, size: 0.35f);
                Fx.Burst(a, f > 0 ? f * 2f : 3f, 1, size: 0.3f);
                Fx.Word(a + Vector3.Up, "ZAP!", 0.8f);
                Sfx.At("discharge", a, -2f);
                break;
            case FxEvent.Shatter:
                Fx.Burst(a, 2.4f + f, 3, size: 0.4f); Fx.Burst(a, 2.8f + f, Fx.Star, size: 0.25f);
                Fx.Word(a + Vector3.Up, "SHATTER!", 0.9f);
                Sfx.At("shatter", a);
                break;
            case FxEvent.Crush:
                Fx.Burst(a, 2.6f + f, 4, size: 0.45f);
                Fx.Word(a + Vector3.Up, "CRUSH!", 0.9f);
                Sfx.At("crush", a);
                break;
            case FxEvent.ChillBurst:
                Fx.Burst(a, f * 2f, 3, size: 0.4f); Fx.Puff(a, f, size: 0.5f);
                Sfx.At("frost", a, -4f);
                break;
            case FxEvent.SnagBurst:
                Fx.Burst(a, Mathf.Max(2f, f * 1.5f), 4, size: 0.4f);
                Sfx.At("thorns", a, -6f);
                break;
            case FxEvent.VentPuff:
                // Four puffs are stacked upward, starting 0.4 above the vent and spaced 0.6 apart,
                // each with random horizontal jitter of up to 1 unit and growing slightly in size.
                for (int i = 0; i < 4; i++) Fx.Puff(a + new Vector3(_localRng.Range(-1f, 1f), 0.4f + i * 0.6f, _localRng.Range(-1f, 1f)), 1.6f + i * 0.3f, 0, 1, 1.1f, Vector3.Up * 2.5f, 0f);
                Sfx.At("vent", a, -4f);
                break;
            case FxEvent.BossEntrance: Local?.Shake(0.5f); break;
            case FxEvent.Word: Fx.Word(a, "BOING!"); Fx.Puff(a + Vector3.Down * 1.5f, 1.5f); Sfx.At("boing", a); break;
            // For this event, f carries the burst shape as a number and is cast to int.
            case FxEvent.Burst: Fx.Burst(a, 1.6f, shape: (int)f, size: 0.35f); break;
            case FxEvent.Pull: Fx.Arc(a, b, 0.2f, 0.08f); Fx.Burst(a, 1.2f, 4, size: 0.3f); break;
        }
    }
    private void ClearSmogNear(Vector3 at, float r)
    {
        // Only puddles that are burning and strictly within r have their burn set to zero. The
        // list is copied before the loop.
        foreach (Puddle p in _puddles.ToList())
            if (p.Pos.DistanceTo(at) < r && p.Burn > 0f) p.Burn = 0f;
    }

    // Debounced profile write.
    public void SaveProfileSoon() { _saveAt = Time.GetTicksMsec() / 1000d + 1; }

    public override void _Process(double delta)
    {
        UpdateColorReturn((float)delta);
        // Repeated SaveProfileSoon calls keep pushing the deadline back, so a burst of changes
        // leads to a single write about one second after the last call. -1 means no write is
        // pending.
        if (_saveAt > 0 && Time.GetTicksMsec() / 1000d > _saveAt) { _saveAt = -1; Main.SaveProfile(); }
        if (_pickpocketT > 0)
        {
            _pickpocketT -= (float)delta;
            if (Local != null)
            {
                // The pickpocket kind picks the buff: 0 gives 1.3× damage, 1 gives 1.3× speed, 2
                // heals 4 HP per second. The multipliers are reassigned every frame while the buff
                // is active.
                Local.Gun.DamageMult = _pickpocketKind == 0 ? 1.3f : 1f;
                Local.SpeedMult = _pickpocketKind == 1 ? 1.3f : 1f;
                if (_pickpocketKind == 2) Local.Heal(4 * (float)delta, false);
                // When the timer runs out, both multipliers go back to 1.
                if (_pickpocketT <= 0) { Local.Gun.DamageMult = 1f; Local.SpeedMult = 1f; }
            }
        }
        // Auto-eat: berry drink at low HP keeps the reel moving.
        if (Local != null && Local.Life == LifeState.Alive && Satchel.Berries > 0 && Local.Hp < Local.MaxHp * 0.3f)
            EatBerry();
        // Both ticks run every frame, after the buff and auto-eat handling.
        StragglerTick((float)delta);
        MetricsTick((float)delta);
    }
    // With at most three bouncers standing and none falling for nine quiet seconds,
    // every bouncer gets a hovering "!" — the run never waits on somebody who walked
    // away. Clears when the count changes.
    private void StragglerTick(float dt)
    {
        int alive = 0;
        foreach (Enemy e in Enemies.Values) if (!e.Dead) alive++;
        // The quiet timer resets whenever the enemy count changes, reaches zero or goes above
        // three, or the game is not in a run or is in the Hollow.
        if (alive != _aliveWas || alive == 0 || alive > 3 || !InRun || InHollow) _quietT = 0f;
        else _quietT += dt;
        _aliveWas = alive;

        // For example, two enemies left and unchanged for more than nine seconds makes the timer
        // quiet.
        bool quiet = _quietT > 9f;
        // The list is copied because tags are removed inside the loop. A tag goes when the quiet
        // ends, its enemy is gone or dead, or the label itself was already freed.
        foreach (var (id, tag) in _stragglerTags.ToList())
            if (!quiet || !Enemies.TryGetValue(id, out Enemy e) || e.Dead || !GodotObject.IsInstanceValid(tag))
            {
                if (GodotObject.IsInstanceValid(tag)) tag.QueueFree();
                _stragglerTags.Remove(id);
            }
        if (!quiet) return;
        foreach (Enemy e in Enemies.Values)
            if (!e.Dead && !_stragglerTags.ContainsKey(e.Id))
            {
                // The "!" is drawn without a depth test and at a fixed size, so it shows through
                // walls at any distance. It sits at twice the enemy's aim height plus 0.6.
                var tag = new Label3D { Text = "!", Font = Kit.Display, FontSize = 64, PixelSize = 0.0012f,
                    OutlineSize = 14, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = true,
                    FixedSize = true, Modulate = Kit.Danger, OutlineModulate = Kit.Ink, Position = Vector3.Up * (e.AimHeight * 2f + 0.6f) };
                e.AddChild(tag);
                _stragglerTags[e.Id] = tag;
            }
    }

    // Host-authority RPC helpers.
    private void All(StringName method, params Variant[] args)
    {
        // Rpc sends only to remote peers, so the local Call makes the caller run the method as
        // well.
        if (Session.Online) Rpc(method, args);
        Call(method, args);
    }
    private void ToHost(StringName method, params Variant[] args)
    {
        // The host runs the request directly. Clients send it to peer 1, which is the server id in
        // Godot's multiplayer API.
        if (IsHost) Call(method, args);
        else RpcId(1, method, args);
    }
    private void ToAll(StringName method, bool self, params Variant[] args)
    {
        if (Session.Online) Rpc(method, args);
        // self decides whether the sender also runs the method locally.
        if (self) Call(method, args);
    }
    /// <summary>
    /// GetRemoteSenderId returns 0 for a local call, so that case maps to this player's own id.
    /// </summary>
    private int Sender { get { int s = Multiplayer.GetRemoteSenderId(); return s == 0 ? Session.MyId : s; } }
    /// <summary>
    /// A peer not in the player list is treated as slot 0.
    /// </summary>
    private int SlotOf(int peer) => Session.I.Players.TryGetValue(peer, out PlayerInfo p) ? p.Slot : 0;

    // ---- RPCs ----

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_EnterRoom(int index, int kind, long seed, string viaJson, string doorsJson, int party)
    {
        // A payload that deserializes to null falls back to an empty DoorOption or an empty list.
        DoorOption via = JsonSerializer.Deserialize<DoorOption>(viaJson, Session.Json) ?? new DoorOption();
        List<DoorOption> doors = JsonSerializer.Deserialize<List<DoorOption>>(doorsJson, Session.Json) ?? new();
        EnterRoom(index, (RoomKind)kind, (ulong)seed, via, doors, party);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_StartReel(long seed, string potluckJson, int tempo, bool resume)
    {
        List<string> potluck = JsonSerializer.Deserialize<List<string>>(potluckJson, Session.Json) ?? new();
        // tempo is sent but unused here.
        StartReelLocal((ulong)seed, potluck, resume);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_EnterHollow(string hollowJson, bool afterRun, bool won) => EnterHollowLocal(hollowJson, afterRun, won);

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_Spawn(int id, int kind, Vector3 pos, bool elite, float hp, float yaw)
    {
        // The host already spawned its own copy.
        if (IsHost && Enemies.ContainsKey(id)) return;
        // The timestamps split the spawn cost into make, enter-tree and init phases for the bot
        // log below.
        long t0 = Stopwatch.GetTimestamp();
        var e = Enemy.Make((EnemyKind)kind);
        e.Name = $"E{id}";
        long t1 = Stopwatch.GetTimestamp();
        Entities.AddChild(e);
        long t2 = Stopwatch.GetTimestamp();
        e.GlobalPosition = pos;
        e.Rotation = new Vector3(0f, yaw, 0f);
        // Clients build puppets driven by snapshots. The reel seed is reduced modulo 100000 so it
        // fits in an int.
        e.Init(id, (EnemyKind)kind, elite, hp, puppet: !IsHost, seed: (int)(ReelSeed % 100000));
        long t3 = Stopwatch.GetTimestamp();
        if (Main.Args.ContainsKey("bot"))
        {
            double Ms(long a, long b) => (b - a) * 1000.0 / Stopwatch.Frequency;
            // Only spawns slower than 4 ms are logged, and only when the bot argument is present.
            if (Ms(t0, t3) > 4.0) GD.Print($"[spawn] {(EnemyKind)kind} {Ms(t0, t3):0.0}ms (make {Ms(t0, t1):0.0}, enter tree {Ms(t1, t2):0.0}, init {Ms(t2, t3):0.0})");
        }
        // An initial snapshot seeds the enemy's state before the first H_Snap arrives.
        e.OnSnapshot(pos, yaw, 0, false, 0, 1f, 0);
        Enemies[id] = e;
        Fx.Puff(pos + Vector3.Up * 0.5f, 2f, 0, 1, 0.7f, Vector3.Up * 2f, 0f);
        Sfx.At("spawn", pos, -6f);
        Main.I.Hud?.Codex($"enemy:{(EnemyKind)kind}".ToLowerInvariant());
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void H_Snap(byte[] data)
    {
        // The host simulates enemies itself, so it ignores its own snapshots.
        if (IsHost) return;
        using var ms = new MemoryStream(data); using var br = new BinaryReader(ms);
        // The frame layout is a UInt16 enemy count, then 12 bytes per enemy: UInt16 id, three
        // half-floats for position, and one byte each for yaw, life, flags, flash and prime.
        int count = br.ReadUInt16();
        for (int i = 0; i < count; i++)
        {
            int id = br.ReadUInt16();
            var pos = new Vector3((float)br.ReadHalf(), (float)br.ReadHalf(), (float)br.ReadHalf());
            // The yaw byte maps to the range -π to π. A byte of 0 gives -π and 128 gives 0.
            float yaw = br.ReadByte() / 256f * Mathf.Tau - Mathf.Pi;
            byte life = br.ReadByte();
            // Bit 0 of flags is a boolean, and the remaining seven bits are passed on shifted
            // down.
            byte flags = br.ReadByte();
            float flash = br.ReadByte() / 255f;
            byte prime = br.ReadByte();
            // Every field is read before this check, so skipping an unknown or dead enemy keeps
            // the stream aligned.
            if (Enemies.TryGetValue(id, out Enemy e) && !e.Dead)
                e.OnSnapshot(pos, yaw, life, (flags & 1) != 0, (byte)(flags >> 1), flash, prime);
        }
        // Bees share the unreliable stream — each is tiny and self-healing
        int bees = br.ReadUInt16();
        // After the enemies comes a UInt16 bee count, then per bee a UInt16 id, a kind byte and
        // three half-floats.
        var seen = new HashSet<int>();
        for (int i = 0; i < bees; i++)
        {
            int id = br.ReadUInt16();
            byte kind = br.ReadByte();
            var pos = new Vector3((float)br.ReadHalf(), (float)br.ReadHalf(), (float)br.ReadHalf());
            seen.Add(id);
            ShowBee(id, kind, pos);
        }
        // Any bee missing from this frame is puffed away and removed.
        PruneBees(seen);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_Kill(int id, int killer, Vector3 pos, int dew, bool elite, int creditMask)
    {
        if (Enemies.TryGetValue(id, out Enemy e))
        {
            // The enemy is taken out of the map first. Die then runs only if the node is still
            // valid and has not already popped.
            Enemies.Remove(id);
            if (GodotObject.IsInstanceValid(e) && !e.Popped) e.Die(pos);
        }
        // creditMask holds one bit per slot. For slot 2 that is bit value 4.
        bool credited = (creditMask & (1 << MySlot)) != 0;
        OnEnemyKilledLocal(pos, dew, elite, credited, killer == MySlot, id);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_Attack(int id, int attack, Vector3 a, Vector3 b, float f)
    {
        // Attacks for enemies this peer does not know are ignored.
        if (Enemies.TryGetValue(id, out Enemy e)) e.Attack((byte)attack, a, b, f);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_Fx(int kind, Vector3 a, Vector3 b, float f) => PlayFx((FxEvent)kind, a, b, f);

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_Effect(int id, int kind, Vector3 pos, Vector3 dir, float duration, int owner) => ShowEffect(id, (EffectKind)kind, pos, dir, duration, owner);

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_EffectEnd(int id) => EndEffect(id);

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_Cleared(int index)
    {
        if (index != RoomIndex) return; // stale
        OnRoomClearedLocal();
    }
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void H_Unlock()
    {
        // All doors unlock together. The sound plays only when at least one door exists.
        foreach (Door d in Doors) d.SetUnlocked(true);
        if (Doors.Count > 0) Sfx.Play("doors_unlock", -2f);
        // No toast text is given in the Hollow. With more than one door the text asks players to
        // vote.
        Main.I.Hud?.Toast(InHollow ? "" : Doors.Count > 1 ? "The doors are open. Knock on one to vote!" : "The way on is open. Knock to go!");
    }
}
