/*
 * Runs the local player's side of each room in the wood. EnterRoom builds the room, places
 * everyone, reseeds the local RNG and saves a checkpoint. Clearing a room plants daisies, bumps
 * stats and drops rewards chosen by room kind and by the sign on the door taken. Every spawned
 * pickup goes into _pickups, which LocalPickups scans each tick to pull in magnets and collect
 * whatever is beside the player; Collect then credits the Satchel or the profile. Blooms and sap
 * become offers in a pocket of at most two, and a third one pushes the oldest out through
 * TakeCard. StartReelLocal resets metrics and potluck, then builds a fresh Satchel from talents or
 * restores the checkpointed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Boons;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Net;
using Ixvolor.Game.Scenery;
using Ixvolor.Game.Ui;

namespace Ixvolor.Game.Play;

/// <summary>Your time in the wood. Rooms, pickups, shrines, cards and the boons that shape the build.</summary>
public partial class World
{
    /// <summary>
    /// Counts calm seconds while the local player is alive, with no enemies, in the hollow or a
    /// cleared room. Any other frame resets the count to zero.
    /// </summary>
    private void IdleBark(float dt)
    {
        bool idle = Local is { Life: LifeState.Alive } && (InHollow || RoomClear) && Enemies.Count == 0;
        _idleT = idle ? _idleT + dt : 0f;
        // After 24 calm seconds the count restarts and a bark is rolled at 0.6, still subject to
        // Bark's own cooldown.
        if (_idleT > 24f) { _idleT = 0; Bark("idle", 0.6f); }   // the grass quiets between rooms; say something
    }

    // ---------------------------------------------------------------------------------------
    // Barks, money, body
    // ---------------------------------------------------------------------------------------

    /// <summary>A line from your weapon on a chance. They're flavour; they don't get in the way.</summary>
    public void Bark(string moment, float chance)
    {
        if (Local is null) return;
        double now = Time.GetTicksMsec() / 1000d;
        // At most one bark every 6 seconds. _barkT is set before the lines are looked up, so a
        // moment with no lines still starts the cooldown.
        if (now - _barkT < 6 || _localRng.Float() > chance) return;
        _barkT = now;
        var barks = Weapons.Get(Local.Gun.Id).Barks.GetValueOrDefault(moment);
        if (barks is null || barks.Length == 0) return;
        string text = barks[_localRng.Next(barks.Length)];
        Main.I.Hud?.Subtitle(Weapons.Get(Local.Gun.Id).Name, text, 2.2f);
        // Mouth movement lasts 0.05 s per character, capped at 2 s: a 30-character line talks for
        // 1.5 s.
        Local.View.Talk(Mathf.Min(2f, text.Length * 0.05f));
        string voice = Local.Gun.Id switch { WeaponId.Thornspitter => "rose", WeaponId.Blunderbuss => "dandy", _ => "acorn" };
        Voice.Speak(voice, text);
    }



    /// <summary>
    /// The order matters here. BuildRoom must come first because Layout.Spawns and EntranceYaw come
    /// from the new layout. If a slot has no spawn point, ElementAtOrDefault yields Vector3.Zero.
    /// </summary>
    private void EnterRoom(int index, RoomKind kind, ulong seed, DoorOption via, List<DoorOption> doors, int party)
    {
        InRun = true;
        Via = via;
        PartySize = party;
        _hurtThisRoom = false; _clockSeen = 0f; WhittlerUsed = false; SpringUsed = false;  // "Wrong" and "Speech", per room
        BuildRoom(index, kind, seed, doors);
        SyncAvatars();
        Vector3 spawn = Layout.Spawns.ElementAtOrDefault(MySlot);
        SpawnLocal(spawn, Layout.EntranceYaw);
        foreach (var av in Avatars.Values) av.Snap(Layout.Spawns.ElementAtOrDefault(av.Slot), 0f);
        var me = Local!;
        // A player who was down or a ghost comes back at the entrance in every new room.
        if (me.Life != LifeState.Alive) me.Resprout(spawn, Layout.EntranceYaw);
        me.ResetRoomState();

        // The iris snaps shut, then opens, so each room starts from a closed iris whatever the
        // previous transition left.
        Main.I.Film.IrisSnap(false);
        Main.I.Film.IrisIn(null);
        Main.I.Hud?.RoomTitle(index, kind, via);
        // Track and tempo go together: boss at 150, miniboss "kettle" at 138, peddler at 100, and
        // everything else "hedgerow" at 132.
        Music.I?.Play(kind == RoomKind.Boss ? "boss" : kind == RoomKind.MiniBoss ? "kettle" : kind == RoomKind.Peddler ? "peddler" : "hedgerow", kind == RoomKind.Boss ? 150 : kind == RoomKind.MiniBoss ? 138 : kind == RoomKind.Peddler ? 100 : 132);
        Music.I?.SetIntensity(Reel.IsCombat(kind) || kind is RoomKind.MiniBoss or RoomKind.Boss ? 1f : 0f);

        // The local RNG is reseeded from the room seed and the slot, offset by 100. Each player's
        // local rolls differ, but they repeat for the same room and slot.
        _localRng = Rng.Of((long)seed, MySlot + 100);
        SaveCheckpoint(index);
        if (kind == RoomKind.Clearing) SpawnBloom(Layout.Feature, opening: true);
        if (kind == RoomKind.Peddler) { BuildShop(); Peddler.Place(this, Layout.Feature); }
        if (kind == RoomKind.Spring) Spring.Place(this, Layout.Feature);
        // Hints are keyed, so the text shown depends on the Hud's handling of each key rather than
        // on the room index alone.
        if (index == 1) { Main.I.Hud?.ReelCard("REEL ONE", "The Hedgerow"); Main.I.Hud?.Hint("bloom", "A free bloom! Walk into the flower, then pick a boon card with 1, 2 or 3 (or F to let the Wood decide). The game never pauses for it."); }
        if (index == 2) Main.I.Hud?.Hint("moves", "Shift to Skedaddle (two charges), Q for your Knack, V to Bonk with your mallet, right mouse for alt fire. The Smudge pops into soot.");
        if (kind == RoomKind.Peddler) Main.I.Hud?.Hint("peddler", "Hob's cart. His stock is yours alone, so spend your Dew. Doors wait while anyone's shopping.");
        if (kind == RoomKind.Spring) Main.I.Hud?.Hint("spring", "The Spring: drink to heal right up. Ghosts sprout back in every new room.");
        if (kind == RoomKind.MiniBoss) Main.I.Hud?.Hint("kettle", "When the Kettle whistles, it vents rings of steam along the ground. Jump them! Its lid pops off afterwards: hit what's inside.");

    }

    private void OnRoomClearedLocal()
    {
        // RoomClear is set before the Layout check, so the room counts as cleared even with no
        // layout. Setting it also lifts the magnet range in LocalPickups.
        RoomClear = true;
        _clearedAt = Now;
        Music.I?.SetIntensity(0f);
        if (Layout is null) return;

        // The seed depends only on RoomIndex (room 2 gives 69), so a given room index always grows
        // the same daisy pattern.
        var rng = new RandomNumberGenerator { Seed = (ulong)(RoomIndex * 31 + 7) };
        for (int i = 0; i < 24; i++)
        {
            float a = rng.RandfRange(0, Mathf.Tau);
            // Each daisy lands between 3 units from the centre and 3 units inside the edge, at a
            // random angle.
            float d = rng.RandfRange(3, Layout.Radius - 3);
            var daisy = RoomBuilder.Daisy(rng, rng.RandfRange(0.8f, 1.8f));
            LevelRoot!.AddChild(daisy);
            daisy.GlobalPosition = new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
            // Daisies start at 1% scale and pop to full size with a Back overshoot after a random
            // delay of up to 0.8 s.
            daisy.Scale = Vector3.One * 0.01f;
            var t = daisy.CreateTween();
            t.TweenInterval(rng.RandfRange(0, 0.8f));
            t.TweenProperty(daisy, "scale", Vector3.One, 0.35f).SetTrans(Tween.TransitionType.Back).SetEase(Tween.EaseType.Out);
        }
        // Only combat rooms count toward "rooms", and "clean_rooms" needs the room finished
        // without _hurtThisRoom being set.
        if (Reel.IsCombat(RoomKind)) { Main.Profile.Bump("rooms"); if (!_hurtThisRoom) Main.Profile.Bump("clean_rooms"); Main.I.Hud?.Toast(_hurtThisRoom ? "Room clear!" : "Room clear, and not a scratch!"); Sfx.Play("room_clear", -2, 1f, 0.05f); }
        GiveRoomReward();

        if (RoomKind == RoomKind.MiniBoss)
        {
            // The Whittler appears only after the miniboss, 6 units along +Z from the room
            // feature.
            Whittler.Place(this, Layout.Feature + new Vector3(0, 0, 6));
            Main.I.Hud?.Hint("whittler", "The Whittler will carve one Notch into your weapon for the rest of the reel. He takes payment in compliments.");
        }
        if (Doors.Count > 1) Main.I.Hud?.Hint("doors", "Knock on a door (E) to vote. Round signs promise power for this reel, crate signs a haul for home, a smog cloud a harder room. When the clock runs out, the hook takes everyone.");
    }

    /// <summary>
    /// Rewards drop near Layout.Feature with a small random offset. Room kinds other than Combat,
    /// ThickSmog and MiniBoss give nothing here.
    /// </summary>
    private void GiveRoomReward()
    {
        if (Layout is null || Local is null) return;
        Vector3 p = Layout.Feature + new Vector3(_localRng.Range(-2, 2), 0, _localRng.Range(-2, 2));
        bool smog = Via.Smog;
        switch (RoomKind)
        {
            case RoomKind.Combat:
            case RoomKind.ThickSmog:
                if (Via.Sign == DoorSign.Power)
                {
                    // On a power door a full build gets Sap instead of a bloom. A smog door gives
                    // both, and its bloom has one step of rarity bump.
                    bool packFull = Satchel.Build.EmptySlots() == 0; // no room for that notch? no free bloom, then
                    if (!packFull || smog) SpawnBloom(p, false, smog ? 1 : 0);
                    if (packFull || smog) SpawnPickup(PickupKind.Sap, p + new Vector3(2.5f, 0, 0), 1);
                    // A berry is added below half health, for example under 50 HP on a 100 HP
                    // maximum.
                    if (Local.Hp < Local.MaxHp * 0.5f) SpawnPickup(PickupKind.Berry, p + new Vector3(-2.5f, 0, 0), 1);
                }
                else if (Via.Sign == DoorSign.Haul)
                {
                    // Smog doubles the haul: 44 Glimmer, 36 Scrap or 2 Sprouts instead of 22, 18
                    // or 1.
                    int m = smog ? 2 : 1;
                    switch (Via.Haul)
                    {
                        case HaulKind.Glimmer: SpawnPickup(PickupKind.Glimmer, p, 22 * m); break;
                        case HaulKind.Scrap: SpawnPickup(PickupKind.Scrap, p, 18 * m); break;
                        default: SpawnPickup(PickupKind.Sprout, p, m); break;
                    }
                }
                // The five magnet Glimmer are given on every combat room, whatever the door sign.
                for (int i = 0; i < 5; i++)  // the change is scattered around the room, not in a heap at one door
                    SpawnPickup(PickupKind.Glimmer, Layout.Feature + new Vector3(_localRng.Range(-8, 8), 0, _localRng.Range(-8, 8)), 1).Magnet = true;
                break;

            case RoomKind.MiniBoss:
                SpawnPickup(PickupKind.Sprout, p, 2);
                SpawnPickup(PickupKind.Scrap, p + Vector3.Right * 2, 20);
                // The kettle kill is credited when the miniboss room is cleared, not when the
                // enemy dies.
                Main.Profile.Bump("kettle_kills");
                break;
        }
    }

    public void SpawnBloom(Vector3 at, bool opening = false, int rarityBump = 0)
    {
        var b = SpawnPickup(PickupKind.Bloom, at, 1);
        b.Opening = opening;
        b.RarityBump = rarityBump;
    }

    /// <summary>
    /// The pickup is added to the tree before GlobalPosition is set, because Godot needs a node in
    /// the tree to resolve a global transform. FreeSpot may shift the requested spot. Registering
    /// in _pickups is what makes LocalPickups consider the pickup at all.
    /// </summary>
    public Pickup SpawnPickup(PickupKind kind, Vector3 at, int amount)
    {
        Pickup p = new();
        LevelRoot!.AddChild(p);
        p.GlobalPosition = FreeSpot(at);
        p.Setup(kind, amount);
        _pickups.Add(p);
        return p;
    }

    private void LocalPickups(float dt)
    {
        PlayerController? me = Local;
        if (me is null) return;
        // Iterating backwards lets RemoveAt drop entries without skipping the next one.
        for (int i = _pickups.Count - 1; i >= 0; i--)
        {
            Pickup p = _pickups[i];
            if (!GodotObject.IsInstanceValid(p)) { _pickups.RemoveAt(i); continue; }
            // Freed pickups are pruned even while the player is not alive, but only a living
            // player pulls or collects.
            if (me.Life != LifeState.Alive) continue;
            float d = p.GlobalPosition.DistanceTo(me.GlobalPosition);
            // Magnets reach 9 units during a fight and the whole room once it is clear.
            float range = p.Magnet && RoomClear ? 999 : 9f;
            if (p.Magnet && d < range)
                p.GlobalPosition = p.GlobalPosition.MoveToward(me.Center, dt * (6 + Mathf.Max(0, 9 - d) * 3));
            var o = p.GlobalPosition - me.GlobalPosition;
            // only what's beside you, not what floats overhead in the same patch of grass
            if (new Vector2(o.X, o.Z).Length() < (p.Magnet ? 1.2f : 1.6f) && o.Y > -1.4f && o.Y < 2.2f)
            {
                // Collect runs before removal and Collected() last, so the pickup's fields are
                // still intact while it is credited.
                Collect(p);
                _pickups.RemoveAt(i);
                p.Collected();
            }
        }
    }

    private void Collect(Pickup p)
    {
        var prof = Main.Profile;
        var me = Local!;
        switch (p.Kind)
        {
            case PickupKind.Dew:
                Satchel.Dew += p.Amount;
                Sfx.Play("dew", -12, 1f + _localRng.Range(-0.05f, 0.15f), 0f, 40);
                break;

            case PickupKind.Glimmer:
                // Glimmer is scaled by the potluck bonus plus 0.2 for a thirsty weapon. For
                // example, 22 × (1 + 0.1 + 0.2) = 28.6 rounds to 29.
                int g = Mathf.RoundToInt(p.Amount * (1f + _glimmerBonus + (prof.IsThirsty(me.Gun.Id) ? 0.2f : 0f)));
                g = Math.Max(g, p.Amount);   // never worth less in company than alone
                prof.Glimmer += g; Satchel.GlimmerHauled += g;
                Sfx.Play("glimmer", -6, 1f, 0.05f);
                // Single Glimmer, such as the five scattered after a room, are collected without a
                // toast.
                if (p.Amount > 1) Main.I.Hud?.Toast($"+{g} Glimmer");
                break;

            case PickupKind.Scrap:
                prof.Scrap += p.Amount; Satchel.ScrapHauled += p.Amount;
                Sfx.Play("scrap"); Main.I.Hud?.Toast($"+{p.Amount} Scrap");
                break;

            case PickupKind.Sprout:
                // Seeds are compared before and after, because AddSprouts can turn sprouts into a
                // Seed, and the toast reports that.
                int before = prof.Seeds;
                prof.AddSprouts(p.Amount);
                Satchel.SproutsHauled += p.Amount;
                Sfx.Play("sprout");
                Main.I.Hud?.Toast(prof.Seeds > before ? "Three sprouts make a Seed!" : $"+{p.Amount} Seed Sprout{(p.Amount > 1 ? "s" : "")}");
                break;

            case PickupKind.Seed:
                prof.Seeds += p.Amount; Satchel.SeedsHauled += p.Amount;
                Sfx.Play("sprout");
                Main.I.Hud?.Toast("A Seed!");
                break;

            case PickupKind.Berry:
                Satchel.Berries += p.Amount;
                Sfx.Play("berry");
                Main.I.Hud?.Toast("A berry! It heals you by itself when you're low.");
                // The berry is banked first, then EatBerry eats it at once only if health is at or
                // below 80%. Otherwise it waits in the Satchel.
                EatBerry();
                break;

            case PickupKind.Sap:
                Satchel.Sap += p.Amount;
                Sfx.Play("sap"); OfferSap();
                break;

            case PickupKind.Bloom:
                OfferBloom(p.Opening, p.RarityBump);
                break;
        }
        // Every kind schedules a profile save, including Dew and Sap, which only touch the
        // Satchel.
        SaveProfileSoon();
    }

    public void EatBerry()
    {
        if (Local is null || Satchel.Berries <= 0) return;
        // Berries are kept above 80% health.
        if (Local.Hp > Local.MaxHp * 0.8f) return;
        Satchel.Berries--;
        // Heals 40% of max health scaled by the hardy talent: with 100 max and hardy at 25, that
        // is 50.
        float heal = Local.MaxHp * 0.4f * (1f + Main.Profile.Talent("hardy") / 100f);
        Local.Heal(heal, true);
        Sfx.Play("eat");
    }

    private void OnEnemyKilledLocal(Vector3 pos, int dew, bool elite, bool credited, bool mine, int id)
    {
        if (Local is null) return;
        float dewMult = (1f + Main.Profile.Talent("deep_pockets") / 100f) * (_potluck.Contains("mushroom_pie") ? 1.15f : 1f);
        int total = Mathf.RoundToInt(dew * dewMult);
        // Dew is split into one to five drops of about 3 each. For 14 Dew, n = 4 and 14 / 4 = 3
        // with remainder 2, so the drops are 4, 4, 3 and 3.
        int n = Math.Clamp(total / 3, 1, 5);
        for (int i = 0; i < n; i++)
        {
            int share = total / n + (i < total % n ? 1 : 0);
            var p = SpawnPickup(PickupKind.Dew, pos + new Vector3(_localRng.Range(-0.8f, 0.8f), 0.5f, _localRng.Range(-0.8f, 0.8f)), share);
            p.Magnet = true;
            p.Toss(new Vector3(_localRng.Range(-3, 3), 5, _localRng.Range(-3, 3)));
        }
        if (elite && credited) SpawnPickup(PickupKind.Scrap, pos, 4).Magnet = true;
        // Kill stats and the weapon's OnKill need a credited kill. The kill bark also needs the
        // kill to be this player's own.
        if (credited) { Main.Profile.Bump("kills"); Local.Gun.OnKill(); if(mine)Bark("kill",0.18f);}
    }

    private OfferContext MakeContext(bool opening, int rarityBump)
    {
        var prof = Main.Profile;
        // Allies are every other session player, with their patrons passed into the offer.
        var allies = Session.I.Players.Values
            .Where(p => p.Peer != Session.MyId)
            .Select(p => new AllyInfo { Name = p.Name, Patrons = p.Patrons }).ToList();
        var min = Rarity.Common;
        // Honey cakes raise the floor to Rare only for the reel's first bloom, since BloomsTaken
        // counts only non-sap picks in TakeCard.
        if (_potluck.Contains("honey_cakes") && Satchel.BloomsTaken == 0) min = Rarity.Rare;
        Patron forced = Patron.None;
        // Old Friend applies only to the opening bloom: it forces the favoured patron and, from
        // rank 3, also a Rare floor.
        if (opening && prof.TalentOn("old_friend"))
        {
            forced = prof.FavoredPatron;
            if (prof.TalentRankOf("old_friend") >= 3) min = Rarity.Rare;
        }
        int mine = Satchel.Build.Boons.Count;
        // A player is behind only in multiplayer when every other player holds more boons, and
        // that adds one step of rarity bump.
        bool behind = Session.I.Count > 1 && Session.I.Players.Values.Where(p => p.Peer != Session.MyId).All(p => p.Boons > mine);
        // For example, patrons_favor at 10 and three gilded give 0.10 + 0.06 = 0.16 rare bonus.
        float rare = prof.Talent("patrons_favor") / 100f + prof.Gilded().Count * 0.02f;
        return new OfferContext
        {
            Build = Satchel.Build, Shrines = prof.Shrines(), Gilded = prof.Gilded(), Allies = allies,
            RareBonus = rare,
            MinRarity = min, RarityBump = rarityBump + (behind ? 1 : 0), Forced = forced
        };
    }

    public void OfferBloom(bool opening = false, int rarityBump = 0)
    {
        var offer = Offers.Bloom(MakeContext(opening, rarityBump), _localRng);
        // An empty bloom turns into one Sap and goes straight to a sap offer instead.
        if (offer.Cards.Count == 0) { Satchel.Sap++; OfferSap(); return; }   // nothing left to find: it's sap
        AddToPocket(offer);
        Sfx.Play("bloom", -2);
    }

    private void OfferSap()
    {
        Main.I.Hud?.Hint("sap", "Sap levels up one of the boons you hold. Each level gives a little less than the last.");

        // With no boons yet, the Sap stays in the Satchel. TakeCard offers it later, after the
        // first boon is applied.
        if (Satchel.Build.Boons.Count == 0)
        {
            Main.I.Hud?.Toast("Sap! Hold onto it until you have a boon to feed.");
            return;
        }
        if (Satchel.Sap <= 0) return;
        // No Sap is spent here; TakeCard deducts it when a sap card is applied.
        var offer = Offers.Sap(Satchel.Build, _localRng);
        AddToPocket(offer);
    }

    private static double Now => Time.GetTicksMsec() / 1000d;

    private void MetricsTick(float dt)
    {
        // Down and ghost time count only during a run and outside the hollow.
        if (!InRun || InHollow || Local is null) return;
        if (Local.Life == LifeState.Down) Metrics.DownSeconds += dt;
        else if (Local.Life == LifeState.Ghost) Metrics.GhostSeconds += dt;
    }

    private void LogMetrics()
    {
        try
        {
            var entry = new
            {
                date = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
                player = Session.I.Me?.Name ?? "",
                pickMedian = ReelMetrics.Median(Metrics.PickSeconds),
                doorWaitMedian = ReelMetrics.Median(Metrics.DoorWaits),
                m = Metrics,
            };
            System.IO.File.AppendAllText(
                Godot.ProjectSettings.GlobalizePath("user://playtest.jsonl"),
                System.Text.Json.JsonSerializer.Serialize(entry) + System.Environment.NewLine);
        }
        catch (System.Exception e) { Godot.GD.PushWarning("Couldn't write the playtest log: " + e.Message); }
    }

    private void AddToPocket(Offer offer)
    {
        var pocket = Satchel.Pocket;
        // The pocket holds at most two offers before the new one is added. Extras are taken with
        // their suggested card, oldest first. That TakeCard can queue a sap offer through
        // OfferSap, which re-enters this method, so the loop checks the count again.
        while (pocket.Count >= 2)   // pushing one out can bring the waiting Sap in
        {
            var pushed = pocket[0];
            TakeCard(pushed, pushed.Suggested, auto: true);
        }
        pocket.Add(offer);
        // The birth time feeds the pick-time metric in TakeCard.
        _offerBorn[offer] = Now;
        Main.I.Hud?.PocketChanged(true);
    }

    public void TakeCard(Offer offer, int index, bool auto = false, bool wood = false)
    {
        // Stale offers and out-of-range indices are ignored, so a late or repeated pick does
        // nothing.
        if (!Satchel.Pocket.Contains(offer) || index < 0 || index >= offer.Cards.Count) return;
        OfferCard card = offer.Cards[index];
        int stacks = 1;
        if (offer.IsSap)
        {
            Satchel.Sap = Math.Max(0, Satchel.Sap - 1);
            // Quick Study makes the next sap card apply two stacks instead of one, until the
            // charges run out.
            if (Satchel.QuickStudy > 0) { Satchel.QuickStudy--; stacks = 2; }
        }
        Offers.Apply(Satchel.Build, card, stacks);
        Satchel.Pocket.Remove(offer);
        // Pushed-out offers count as PushedOut, not as pick time.
        if (auto) Metrics.PushedOut++;
        else if (_offerBorn.TryGetValue(offer, out double born)) Metrics.PickSeconds.Add((float)(Now - born));
        if (wood) Metrics.WoodPicks++;
        _offerBorn.Remove(offer);
        if (!offer.IsSap) Satchel.BloomsTaken++;

        var def = card.Def;
        Main.I.Hud?.Toast(auto ? "The Wood picked " + def.Name + " for you." : def.Name + "!");
        Main.I.Hud?.Codex("boon:" + def.Id);
        if (def.Slot == Slot.Duo) Main.Profile.Bump("duos");
        if (def.Slot == Slot.Duet) Main.Profile.Bump("duets");
        Main.Profile.Bump(wood ? "wood_picks" : "picks");
        Sfx.Play("card_pick", -2);
        if (Local is not null)
        {
            Vector3 where = Local.Center + Local.Aim * 1.5f;
            // The burst colour index follows the card's patron: Thunder 2, Frost 3, Bramble 4, all
            // others 5.
            Fx.Burst(where, 1.4f, card.Def.Patron switch { Patron.Thunder => 2, Patron.Frost => 3, Patron.Bramble => 4, _ => 5 });
        }
        PublishBuild();

        Main.I.Hud?.PocketChanged(Satchel.Pocket.Count > 0);
        // Sap still held with no sap offer waiting gets the next one queued, so several Sap are
        // fed one card at a time.
        if (Satchel.Sap > 0 && Satchel.Pocket.All(o => !o.IsSap)) OfferSap();
    }

    public void Reroll(Offer offer)
    {
        // Sap offers cannot be rerolled.
        if (Satchel.Rerolls <= 0 || offer.IsSap) return;
        Satchel.Rerolls--;
        int i = Satchel.Pocket.IndexOf(offer);
        if (i < 0) return;
        Satchel.Pocket[i] = Offers.Bloom(MakeContext(false, 0), _localRng);
        // The replacement keeps the original birth time, so pick time covers the whole wait
        // including rerolls.
        if (_offerBorn.Remove(offer, out double born)) _offerBorn[Satchel.Pocket[i]] = born;
        Sfx.Play("reroll");
        Main.I.Hud?.PocketChanged(true);
    }

    // ---------------------------------------------------------------------------------------
    // Starting a reel
    // ---------------------------------------------------------------------------------------

    private void StartReelLocal(ulong seed, List<string> dishes, bool resume = false)
    {
        ReelSeed = seed;
        InRun = true;
        var prof = Main.Profile;
        // Metrics start fresh for each reel, with the party size, kin and weapon taken at the
        // start.
        Metrics = new ReelMetrics { Party = Session.I.Count, Kin = prof.Kin.ToString(), Weapon = prof.Weapon.ToString() };
        _reelStartT = Now; _clearedAt = -1;
        _offerBorn.Clear();
        // Dishes are paired with their slot index, and the Glimmer bonus is read back for this
        // player's slot, or 0 if there is none.
        var (dishSet, bonus) = Ixvolor.Core.Meta.Potluck.Resolve(dishes.Select((d, i) => (i, d)).ToList());
        _potluck.Clear();
        foreach (var d in dishSet) _potluck.Add(d);
        _glimmerBonus = bonus.TryGetValue(MySlot, out float gb) ? gb : 0f;

        // Starting clovers are 1 plus second_wind, plus 1 more when playing alone.
        Satchel = new Satchel
        {
            Clovers = 1 + (int)prof.Talent("second_wind") + (Session.I.Count == 1 ? 1 : 0),
            Sap = (int)prof.Talent("green_thumb"),
            Rerolls = (int)prof.Talent("second_look"),
            QuickStudy = (int)prof.Talent("quick_study"),
            Berries = prof.Has("berry_bush") ? 1 : 0,   // a quiet one: it's food and nothing else, and it waits for you in your pocket.
        };

        // Did we lose this same reel?
        var cp = prof.Checkpoint;
        // The checkpoint Satchel is used only when resuming the same reel seed. Otherwise a
        // joining player keeps the fresh Satchel.
        bool carriedOn = resume && cp is not null && cp.ReelSeed == seed;
        if (carriedOn) Satchel = cp!.Satchel;

        ApplyLocalStats();
        if (Local is not null)
        {
            // Saved health is restored but capped at the current max. A saved value of 0 or less
            // means full health.
            Local.Hp = carriedOn && Satchel.Health > 0 ? Mathf.Min(Satchel.Health, Local.MaxHp) : Local.MaxHp;
            Local.Clovers = Satchel.Clovers;
        }
        if (resume)
            Main.I.Hud?.Toast(carriedOn
                ? "Picking up the reel where you left it."
                : "Joining the reel partway: you start fresh, so stay close to your friends.");
        prof.Bump("reels_started");
        prof.Bump("kin_" + prof.Kin.ToString().ToLowerInvariant());
        // kin_played records how many distinct kin have a nonzero play count, and only ever rises.
        prof.Max("kin_played", Enum.GetValues<Kin>().Count(k => prof.Stat("kin_" + k.ToString().ToLowerInvariant()) > 0));

        prof.Max("best_potluck", dishSet.Count);
        PublishBuild();
        // With no dishes the toast text is empty.
        Main.I.Hud?.Toast(_potluck.Count > 0 ? "On the blanket: " + string.Join(", ", _potluck.Select(d => Home.Dish(d).Name)) : "");
    }

}
