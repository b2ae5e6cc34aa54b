/*
 * Runs the level side of a run: clearing and rebuilding rooms, placing doors, keeping the local
 * player and one avatar per remote peer, and answering spatial questions such as ground points,
 * free spots and nearby enemies. On the host it also carries out knacks, dash perks and lingering
 * effects. _PhysicsProcess drives each frame: host work only when hosting, then local physics,
 * then a state send at most every 0.05 s while online. Effects are made by AddEffect, announced to
 * everyone through All, aged in HostEffectsTick, and announced ended once their age reaches their
 * life.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Combat;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;
using Ixvolor.Game.Art;
using Ixvolor.Game.Net;
using Ixvolor.Game.Scenery;
using Ixvolor.Game.Ui;

namespace Ixvolor.Game.Play
{
    /// <summary>
    /// The world while a run is in progress. Builds rooms (shared seed → identical everywhere) and owns
    /// local + remote avatars.
    /// </summary>
    public partial class World : Node3D
    {
        /// <summary>
        /// Static handle set in _Ready and cleared in _ExitTree, but only while it still points at
        /// this instance.
        /// </summary>
        public static World I { get; private set; }
        public Node3D LevelRoot { get; private set; }
        public Node3D Entities { get; private set; }
        public Projectiles Projectiles { get; private set; }
        public PlayerController Local { get; private set; }
        public RoomLayout Layout { get; private set; }
        /// <summary>
        /// Stays -1 until BuildRoom runs for the first time.
        /// </summary>
        public int RoomIndex { get; private set; } = -1;
        public RoomKind RoomKind { get; private set; }
        /// <summary>Between rooms you're actually inside the Mothergrove, not at the gate looking in.</summary>
        public bool InHollow { get; private set; }
        public bool InRun { get; private set; } = true;
        public ulong ReelSeed { get; private set; }
        public bool RoomClear { get; private set; }

        /// <summary>
        /// Falls back to 40 while no layout is built, for example right after ClearLevel.
        /// </summary>
        public float ArenaRadius => Layout?.Radius ?? 40f;
        public bool InputBlocked => Main.I.UiBlocking;
        public bool GentleReel => Main.Settings.GentleReel;
        /// <summary>0.8, shrunk by 0.02 per gentle death, never below 0.2.</summary>
        public float GentleMult => Mathf.Max(0.2f, 0.8f - 0.02f * Main.Profile.Stat("gentle_deaths"));
        /// <summary>
        /// Slot 0 is used when the session has no entry for this machine.
        /// </summary>
        public int MySlot => Session.I.Me?.Slot ?? 0;
        public static bool IsHost => Session.IsHost;

        public override void _Ready()
        {
            // RosterChanged keeps the avatars matched to the session roster; _ExitTree removes the
            // handler again.
            I = this;
            LevelRoot = new Node3D { Name = "Level" }; AddChild(LevelRoot);
            Entities = new Node3D { Name = "Entities" }; AddChild(Entities);
            Projectiles = new Projectiles { Name = "Projectiles" }; AddChild(Projectiles);
            Session.I.RosterChanged += SyncAvatars;
        }
        public override void _ExitTree()
        {
            // Session.I is checked because it may already be null at this point.
            if (Session.I != null) Session.I.RosterChanged -= SyncAvatars;
            if (I == this) I = null;
        }

        void ClearLevel()
        {
            // Avatars and the local controller are spared below, so players carry over from room
            // to room while everything else in the room is freed.
            foreach (var c in LevelRoot.GetChildren()) c.QueueFree();
            foreach (var e in Enemies.Values) e.QueueFree();
            Enemies.Clear();
            foreach (var c in Entities.GetChildren()) if (c is not Avatar && c is not PlayerController) c.QueueFree();
            Projectiles.Clear();
            Fx.I?.Clear();
            // Setting Layout to null also sends ArenaRadius, Respawn and SyncAvatars onto their
            // no-layout fallbacks.
            Doors.Clear(); ClearHazards(); ClearHostEffects(); Layout = null; RoomClear = false; _strikes.Clear();
        }

        void BuildRoom(int index, RoomKind kind, ulong seed, List<DoorOption> doors)
        {
            ClearLevel(); InHollow = false; RoomIndex = index; RoomKind = kind;
            // The builder is asked for at least one door slot, even when no doors are offered.
            Layout = RoomBuilder.Build(LevelRoot, kind, index, seed, Math.Max(1, doors.Count));
            for (int i = 0; i < doors.Count; i++)
            {
                var d = new Door(); LevelRoot.AddChild(d);
                // Door i takes DoorSlots[i], so the layout needs one slot per offered door. Doors
                // start locked.
                d.GlobalTransform = Layout.DoorSlots[i]; d.Build(i, doors[i]); d.SetUnlocked(false); Doors.Add(d);
            }
            // Only the host bakes navigation for the enemies.
            if (IsHost) BakeNav();
        }

        /// <summary>Bakes the room's navigation for the enemies, deferred until the room is in place.</summary>
        void BakeNav()
        {
            if (Layout == null) return;
            var nav = Layout.Nav;
            // The nav node is captured now and checked when the deferred call runs, because a
            // ClearLevel in between can free it. The true argument asks Godot to bake on a thread.
            Callable.From(() => { if (GodotObject.IsInstanceValid(nav)) nav.BakeNavigationMesh(true); }).CallDeferred();
        }

        // ---------------- avatars ----------------
        public void SpawnLocal(Vector3 at, float yaw)
        {
            var me = Session.I.Me;
            var prof = Main.Profile;
            // The controller is built only once. Later calls just move it, so RespawnLocal must
            // null it first to force a rebuild.
            if (Local == null)
            {
                Local = new PlayerController { Name = "Me" };
                Entities.AddChild(Local);
                // A pattern the session shows for this player wins over the profile's own.
                Local.Setup(prof.Kin, prof.Weapon, prof.VarietyOf(prof.Weapon), me?.ShownPattern ?? prof.Pattern, prof.Outfit);
                ApplyLocalStats();
            }
            Local.Teleport(at, yaw);
        }
        public void RespawnLocal()
        {
            if (Local == null) return;
            var pos = Local.GlobalPosition; float yaw = Local.Yaw;
            // Freeing and nulling the controller makes SpawnLocal rebuild it from the current
            // profile, at the old position and yaw.
            Local.QueueFree(); Local = null;
            SpawnLocal(pos, yaw);
        }

        /// <summary>Put a player back at the room's entrance, at the cost of a little health.</summary>
        public void Respawn(PlayerController p)
        {
            // Without a layout the player goes back to just above the origin instead.
            var to = Layout != null ? Layout.Entrance : new Vector3(0, 1, 0);
            p.Teleport(to + Vector3.Up, 0f);
            // The 10 damage is dealt as if from the entrance point, with "a long fall" as its
            // cause.
            p.Hurt(10, to, "a long fall");
        }

        public void SyncAvatars()
        {
            // Every session player except this machine's own peer, keyed by peer id.
            var want = Session.I.Players.Values.Where(p => p.Peer != Session.MyId).ToDictionary(p => p.Peer);
            foreach (var gone in Avatars.Keys.ToList())
                if (!want.ContainsKey(gone)) { Avatars[gone].QueueFree(); Avatars.Remove(gone); }
            foreach (var (peer, pi) in want)
            {
                // An avatar is rebuilt only when its kin or name changes. Other fields stay as
                // they were when it was first set up.
                if (Avatars.TryGetValue(peer, out var existing) && existing.Kin == pi.Kin && existing.PlayerName == pi.Name) continue;
                existing?.QueueFree();
                var a = new Avatar { Name = $"Avatar{peer}" };
                Entities.AddChild(a);
                a.Setup(peer, pi.Slot, pi.Name, pi.Kin, pi.ShownPattern, pi.Outfit, pi.Weapon, pi.Variety);
                // A slot beyond the layout's spawn list gives the zero vector. Without a layout,
                // slots are spaced 2 units along X, so slot 3 lands at x = 6.
                a.Snap(Layout != null ? Layout.Spawns.ElementAtOrDefault(pi.Slot) : new Vector3(pi.Slot * 2, 0, 0), 0f);
                Avatars[peer] = a;
            }
            // Session.I.Count counts this machine's player too.
            PartySize = Session.I.Count;
            RefreshFighters();
        }

        public override void _PhysicsProcess(double delta)
        {
            float dt = (float)delta;
            if (IsHost) HostPhysics(dt);
            LocalPhysics(dt);
            _stateSendT += dt;
            // The timer resets to zero rather than carrying over, so sends happen at intervals of
            // 0.05 s or a little more.
            if (_stateSendT >= 0.05 && Local != null && Session.Online) { _stateSendT = 0; SendState(); }
        }

        // ---------------- life / world queries ----------------
        public Vector3 GroundPoint(Vector3 eye, Vector3 aim, float maxDist)
        {
            var space = GetWorld3D().DirectSpaceState;
            // The ray follows the aim for at most maxDist against collision layer 1 only.
            var hit = space.IntersectRay(PhysicsRayQueryParameters3D.Create(eye, eye + aim * maxDist, 1));
            // Backing 0.4 off a hit keeps the downward ray out of the wall that was struck.
            Vector3 from = hit.Count > 0 ? (Vector3)hit["position"] - aim * 0.4f : eye + aim * maxDist;
            // The drop starts 0.5 above and reaches 20 below. If it finds nothing, the point is
            // flattened to y = 0.
            var down = space.IntersectRay(PhysicsRayQueryParameters3D.Create(from + Vector3.Up * 0.5f, from + Vector3.Down * 20f, 1));
            return down.Count > 0 ? (Vector3)down["position"] : new Vector3(from.X, 0, from.Z);
        }
        /// <summary>A nearby spot clear of collision: scan outward on a spiral and keep the first clear point
        /// on the floor.</summary>
        public Vector3 FreeSpot(Vector3 at, float radius = 0.55f)
        {
            var space = GetWorld3D().DirectSpaceState;
            _spotShape.Radius = radius;
            var q = new PhysicsShapeQueryParameters3D { Shape = _spotShape, CollisionMask = 1 };
            for (int i = 0; i < 28; i++)
            {
                // Each probe turns by about the golden angle, spreading points evenly. The radius
                // is 0 at i = 0, then 0.6 + 0.4i, so i = 1 gives 1.0 and i = 27 gives 11.4.
                float a = i * 2.39996f, rad = i == 0 ? 0f : 0.6f + i * 0.4f;
                var p = at + new Vector3(Mathf.Cos(a) * rad, 0, Mathf.Sin(a) * rad);
                float gy = FloorHeight(p, 8f);
                // A floor more than 1.2 high is skipped.
                if (gy > 1.2f) continue;                                             // a cliff, not a step
                // Points within 2 units of the arena edge are rejected.
                if (new Vector2(p.X, p.Z).Length() > ArenaRadius - 2f) continue;     // past the rim
                // The probe sphere sits radius + 0.08 above the floor so it does not touch the
                // floor itself.
                q.Transform = new Transform3D(Basis.Identity, p with { Y = gy + radius + 0.08f });
                if (space.IntersectShape(q, 1).Count == 0) return p with { Y = gy };
            }
            // If all 28 probes fail, the original point is dropped onto the floor found from 2
            // above.
            return at with { Y = FloorHeight(at, 2f) };
        }

        public float FloorHeight(Vector3 p, float from = 2f)
        {
            var hit = GetWorld3D().DirectSpaceState.IntersectRay(
                PhysicsRayQueryParameters3D.Create(p + Vector3.Up * from, p + Vector3.Down * 30f, 1));
            // Returns 0 when nothing on layer 1 lies between from above and 30 below.
            return hit.Count > 0 ? ((Vector3)hit["position"]).Y : 0f;
        }

        public Enemy NearestEnemy(Vector3 p, float within, Enemy except = null)
        {
            // Starting the best distance at within ignores anything farther. The strict < keeps
            // the earlier enemy on a tie.
            Enemy best = null; float bd = within;
            foreach (var e in Enemies.Values)
            {
                if (e.Dead || e == except) continue;
                float d = e.AimPoint.DistanceTo(p);
                if (d < bd) { bd = d; best = e; }
            }
            return best;
        }
        public IEnumerable<Enemy> EnemiesNear(Vector3 p, float r) =>
            Enemies.Values.Where(e => !e.Dead && e.AimPoint.DistanceTo(p) <= r + e.BodyRadius);

        public void AreaHit(Vector3 center, float radius, float dmg, HitKind kind, bool heavy, float knock, float knockUp)
        {
            // The loop runs over a snapshot of the enemies taken before any hit lands.
            foreach (var e in EnemiesNear(center, radius).ToList())
            {
                float d = e.AimPoint.DistanceTo(center);
                // Damage falls from full at the centre to 0.55 at the rim. With radius 4 and
                // distance 2, t = 0.5 and mult = 0.775. The 0.1 floor avoids dividing by zero.
                float mult = Mathf.Lerp(1f, 0.55f, Mathf.Clamp(d / Mathf.Max(radius, 0.1f), 0f, 1f));
                // Knockback is horizontal only. An enemy almost exactly at the centre is pushed
                // along Vector3.Forward.
                var dir = e.AimPoint - center; dir.Y = 0; if (dir.LengthSquared() <= 0.01f) dir = Vector3.Forward; else dir = dir.Normalized();
                LocalHit(e, dmg * mult, kind, heavy, e.AimPoint, dir, knock, knockUp, false);
            }
        }

        // ---------------- bees ----------------
        void WriteBees(System.IO.BinaryWriter w)
        {
            // Layout: a ushort count, then per bee a ushort id, a byte queen flag and three Half
            // coordinates, 9 bytes each. The writer also draws the bees here.
            w.Write((ushort)_bees.Count);
            foreach (var b in _bees)
            {
                w.Write((ushort)b.Id); w.Write((byte)(b.Queen ? 1 : 0));
                w.Write((Half)b.Pos.X); w.Write((Half)b.Pos.Y); w.Write((Half)b.Pos.Z);
            }
            RenderBeesLocally();
        }
        void RenderBeesLocally()
        {
            // Bees whose ids are missing from this pass are pruned from view.
            var alive = new HashSet<int>();
            foreach (var b in _bees) { alive.Add(b.Id); ShowBee(b.Id, (byte)(b.Queen ? 1 : 0), b.Pos); }
            PruneBees(alive);
        }

        /// <summary>
        /// Knacks only ask the host. HostKnack does the work there.
        /// </summary>
        public void UseKnack(Vector3 pos, Vector3 dir) => ToHost(nameof(C_Knack), pos, dir);

        // A dash is reported to the host as the line it covers.
        public void OnDash(Vector3 pos, Vector3 dir) => ToHost(nameof(C_Dash), pos, pos + dir * 3.9f, true);
        public void DashTick(Vector3 a, Vector3 b) { }

        // ---------------- the knack effects ----------------
        void HostKnack(int slot, Vector3 pos, Vector3 dir)
        {
            var pi = Session.I.BySlot(slot);
            var fighter = Rules.F(slot);
            // An unknown slot does nothing. A missing fighter still gets the basic knack but skips
            // every perk below.
            if (pi == null) return;
            Vector3 center = pos;
            switch (pi.Kin)
            {
                case Kin.Gnome:           // a decoy
                    // AddEffect arguments after dir are life, radius and amount. The decoy also
                    // ends early once its Amount reaches zero.
                    AddEffect(EffectKind.Decoy, slot, pos, dir, 5f, 3.5f, 80f); break;
                case Kin.Capkin:          // sleeping gas
                    AddEffect(EffectKind.Spore, slot, pos, dir, 5f, 5f, 6f);
                    // Enemies already nearby get 3 s of drowsiness at once, on top of what the gas
                    // does while it lasts.
                    foreach (var e in EnemiesNear(pos, 5f)) if (e.S != null) e.S.Drowsy = 3f;
                    break;
                case Kin.Fairy:           // dusts whatever lies along the throw
                    // The landing point is pos + dir, so dir's length sets the reach. Enemies
                    // within 2.2 of that line are dusted for 6.
                    var lpos = pos + dir;
                    center = lpos;
                    foreach (var e in Enemies.Values.Where(e => !e.Dead))
                        if (SegDist(pos, lpos, e.GlobalPosition) < 2.2f && e.S != null)
                        { e.S.Dusted = 6f; All(nameof(H_Fx), (int)FxEvent.Burst, e.AimPoint, Vector3.Zero, 5f); }
                    break;
                default:                  // Gloom: a snare. Laid down with a reach; set off from where it landed.
                    // 20 s life, radius 1.7, 30 damage, three snares.
                    var trap = AddEffect(EffectKind.Trap, slot, pos, dir, 20f, 1.7f, 30f);
                    trap.Uses = 3;
                    break;
            }

            if (fighter == null) return;
            // Dress
            if (fighter.Has("static") && pi.Kin != Kin.Gnome) StaticRing(slot, center, fighter.V("static"));
            if (fighter.Has("snow_angel")) AddEffect(EffectKind.SnowPatch, slot, center, Vector3.Zero, fighter.V2("snow_angel"), 4.5f, fighter.V("snow_angel"));
            if (fighter.Has("hedge_ring")) AddEffect(EffectKind.HedgeRing, slot, center, Vector3.Zero, fighter.V2("hedge_ring"), 5f, fighter.V("hedge_ring"));
            if (fighter.Has("hive_mind"))
                for (int i = 0; i < (int)fighter.V2("hive_mind") + (fighter.Has("drone_army") ? (int)fighter.V2("drone_army") : 0); i++)
                    SpawnBee(slot, center + Vector3.Up, fighter.V("hive_mind"), false);
        }

        /// <summary>A ring of static: shocks everything within reach of where it goes off.</summary>
        void StaticRing(int slot, Vector3 at, float dmg)
        {
            All(nameof(H_Fx), (int)FxEvent.Discharge, at + Vector3.Up * 0.5f, Vector3.Zero, 6f);
            // Reach 6, the same as the discharge effect's size. Each hit carries 2 jolt pips.
            foreach (var e in EnemiesNear(at, 6f).ToList())
            {
                All(nameof(H_Fx), (int)FxEvent.Arc, at + Vector3.Up, e.AimPoint, 0f);
                var h = HitIn.Of(HitKind.Knack, dmg); h.JoltPips = 2;
                ApplyHit(slot, e, h, Vector3.Zero, depth: 1);
            }
        }

        /// <summary>
        /// Runs on the host for a reported dash segment. Every perk held stacks on the same dash.
        /// </summary>
        void HostDash(int slot, Vector3 from, Vector3 to, bool start)
        {
            var fighter = Rules.F(slot);
            if (fighter == null) return;
            if (fighter.Has("storm_zip"))
                foreach (var e in Enemies.Values.Where(e => !e.Dead && SegDist(from, to, e.GlobalPosition) < e.BodyRadius + 1.2f).ToList())
                {
                    All(nameof(H_Fx), (int)FxEvent.Arc, from + Vector3.Up, e.AimPoint, 0f);
                    var h = HitIn.Of(HitKind.Dash, fighter.V("storm_zip")); h.JoltPips = 2;
                    ApplyHit(slot, e, h, Vector3.Zero, depth: 1);
                }
            if (fighter.Has("black_ice"))
                AddEffect(EffectKind.IceSlick, slot, from, to - from, fighter.V2("black_ice"), 1.6f, 0f);
            if (fighter.Has("bramble_dash"))
                AddEffect(EffectKind.Thorns, slot, from, to - from, fighter.V2("bramble_dash"), 1.4f, fighter.V("bramble_dash"));
            if (fighter.Has("buzz_off"))
                SpawnBee(slot, from + Vector3.Up, fighter.V("buzz_off"), false);
        }

        HostEffect AddEffect(EffectKind kind, int owner, Vector3 pos, Vector3 dir, float life, float radius, float amount)
        {
            // Ids only increase, so clients can match later end messages to this effect.
            var fx = new HostEffect { Id = _nextFx++, Kind = kind, Owner = owner, Pos = pos, Dir = dir,
                Life = life, Radius = radius, Amount = amount };
            _effects.Add(fx);
            All(nameof(H_Effect), fx.Id, (int)kind, pos, dir, life, owner);
            return fx;
        }
        /// <summary>
        /// An empty set makes PruneBees drop every bee still shown.
        /// </summary>
        void ClearHostEffects() { _effects.Clear(); _bees.Clear(); PruneBees(new HashSet<int>()); }

        void HostEffectsTick(float dt)
        {
            // Walking backwards lets RemoveAt run without skipping the next effect.
            for (int i = _effects.Count - 1; i >= 0; i--)
            {
                var fx = _effects[i];
                fx.Age += dt; fx.Tick -= dt;
                foreach (var k in fx.Cooldowns.Keys.ToList()) fx.Cooldowns[k] -= dt;
                // beat fires when the tick timer runs out, then rearms it for half a second.
                bool beat = fx.Tick <= 0;
                if (beat) fx.Tick = 0.5f;
                var owner = Rules.F(fx.Owner);

                switch (fx.Kind)
                {
                    // A decoy hangs around, screens, and draws at the end.
                    case EffectKind.Decoy:
                        if (fx.Age >= fx.Life || fx.Amount <= 0)
                        {
                            // At the end it bursts and flings everything close.
                            All(nameof(H_Fx), (int)FxEvent.Burst, fx.Pos + Vector3.Up, Vector3.Zero, 1.2f);
                            foreach (var e in EnemiesNear(fx.Pos, 3.5f).ToList())
                            {
                                var at = e.GlobalPosition - fx.Pos; at.Y = 0;
                                ApplyHit(fx.Owner, e, HitIn.Of(HitKind.Decoy, 40f, true), at.Normalized() * 8 + Vector3.Up * 4, depth: 1);
                            }
                            if (owner != null && owner.Has("static")) StaticRing(fx.Owner, fx.Pos, owner.V("static"));
                            // Zero life makes the removal check at the end of this pass drop the
                            // decoy.
                            fx.Life = 0;
                        }
                        break;
                    // A trap waits for the first thing close, snares it, and hurts it.
                    case EffectKind.Trap:
                        // The first grounded enemy in reach that this trap has not already caught.
                        // The 99 s cooldown means each enemy is caught at most once.
                        var tgt = EnemiesNear(fx.Pos, fx.Radius).FirstOrDefault(x => !x.Flying
                            && (!fx.Cooldowns.TryGetValue(x.Id, out float cooldown) || cooldown <= 0));
                        if (tgt != null)
                        {
                            fx.Cooldowns[tgt.Id] = 99;                                          // this one's done with it
                            All(nameof(H_Fx), (int)FxEvent.Word, fx.Pos + Vector3.Up * 2, Vector3.Zero, 1f);
                            if (tgt.S != null) tgt.S.Stun = 2f;
                            ApplyHit(fx.Owner, tgt, HitIn.Of(HitKind.Trap, fx.Amount, true), Vector3.Up * 11f, depth: 1);
                            // Each catch uses one snare, and the trap ends when none are left.
                            if (--fx.Uses <= 0) fx.Life = 0;
                        }
                        break;
                    // Gas drowses whatever stands in it.
                    case EffectKind.Spore:
                        if (beat) foreach (var e in EnemiesNear(fx.Pos, fx.Radius))
                            if (e.S != null) e.S.Drowsy = Mathf.Max(e.S.Drowsy, 1f);
                        break;
                    // A patch of cold snow: one splash, then a chill each half-second it is under you.
                    case EffectKind.SnowPatch:
                        // The splash lands only in the first 0.05 s, and zeroing Amount stops it
                        // from landing twice.
                        if (fx.Age < 0.05f && fx.Amount > 0)
                        { foreach (var e in EnemiesNear(fx.Pos, fx.Radius).ToList()) ApplyHit(fx.Owner, e, HitIn.Of(HitKind.Knack, fx.Amount), Vector3.Zero, depth: 1); fx.Amount = 0; }
                        if (beat) foreach (var e in EnemiesNear(fx.Pos, fx.Radius).ToList())
                        { var h = HitIn.Of(HitKind.Knack, 0); h.ChillStacks = 1; ApplyHit(fx.Owner, e, h, Vector3.Zero, depth: 1); }
                        break;
                    // Black ice, where you went: a long ribbon, and it burns off.
                    case EffectKind.IceSlick:
                        // The ribbon runs from Pos to Pos + Dir. It chills grounded enemies within
                        // its width and nudges them in a random flat direction.
                        if (beat) foreach (var e in Enemies.Values.Where(e => !e.Dead && !e.Flying && SegDist(fx.Pos, fx.Pos + fx.Dir, e.GlobalPosition) < fx.Radius).ToList())
                        { var h = HitIn.Of(HitKind.Dash, 0); h.ChillStacks = 1; ApplyHit(fx.Owner, e, h, RandomFlat() * 2.5f, depth: 1); }
                        break;
                    // Thorns along a dash or a hedge ring: whatever crosses them takes them, each
                    // thing at most once a second.
                    case EffectKind.Thorns:
                    case EffectKind.HedgeRing:
                        foreach (var e in Enemies.Values.Where(e => !e.Dead && !e.Flying).ToList())
                        {
                            bool hit = fx.Kind == EffectKind.Thorns
                                ? SegDist(fx.Pos, fx.Pos + fx.Dir, e.GlobalPosition) < fx.Radius
                                : Mathf.Abs(new Vector2(e.GlobalPosition.X - fx.Pos.X, e.GlobalPosition.Z - fx.Pos.Z).Length() - fx.Radius) < 0.9f;
                            if (!hit || (fx.Cooldowns.TryGetValue(e.Id, out float cooldown) && cooldown > 0)) continue;
                            fx.Cooldowns[e.Id] = 1f;
                            var h = HitIn.Of(HitKind.Snag, fx.Amount); h.SnagStacks = 2;
                            ApplyHit(fx.Owner, e, h, Vector3.Zero, depth: 1);
                        }
                        break;
                    // A flung ball of hedge rolls on out and jolts what's near it every half-second.
                    case EffectKind.Ball:
                        // The ball rolls 2.2 × Dir per second. Its life is set by whoever created
                        // it.
                        fx.Pos += fx.Dir * 2.2f * dt;
                        if (beat) foreach (var e in EnemiesNear(fx.Pos, 2.4f).ToList())
                        { All(nameof(H_Fx), (int)FxEvent.Arc, fx.Pos, e.AimPoint, 0f);
                          var h = HitIn.Of(HitKind.Ball, fx.Amount); h.JoltPips = 1;
                          ApplyHit(fx.Owner, e, h, Vector3.Zero, depth: 2); }
                        break;
                }
                // Removal and the end message happen together, so clients drop the visual when the
                // host drops the effect.
                if (fx.Age >= fx.Life) { _effects.RemoveAt(i); All(nameof(H_EffectEnd), fx.Id); }
            }

            // Lightning Rod: an arc to every standing teammate within reach, striking what lies between.
            _lightningRodT -= dt;
            // Rod arcs fire every 0.4 s, on a timer separate from each effect's half-second beat.
            if (_lightningRodT <= 0)
            {
                _lightningRodT = 0.4f;
                foreach (var f in Rules.Fighters) if (f != null && f.Has("lightning_rod"))
                {
                    var me = PosOf(f.Slot);
                    foreach (var (slot, place, state) in Players())
                    {
                        // Skips the rod holder itself, anyone not alive, and anyone farther than
                        // 10.
                        if (slot == f.Slot || state != LifeState.Alive || place.DistanceTo(me) > 10f) continue;
                        All(nameof(H_Fx), (int)FxEvent.RodArc, me, place, 0.4f);
                        foreach (var e in Enemies.Values.Where(e => !e.Dead && SegDist(me, place, e.AimPoint) < e.BodyRadius + 0.6f).ToList())
                        { var h = HitIn.Of(HitKind.Bolt, f.V("lightning_rod")); h.JoltPips = 1;
                          ApplyHit(f.Slot, e, h, Vector3.Zero, depth: 2); }
                    }
                }
            }
        }

        /// <summary>
        /// Distance in the XZ plane from p to the segment ab. The projection is clamped to the
        /// ends, and a zero-length segment measures from a. Example: a = (0,0,0), b = (4,0,0), p =
        /// (2,5,3) gives t = 0.5 and a distance of 3.
        /// </summary>
        static float SegDist(Vector3 a, Vector3 b, Vector3 p)
        {
            a.Y = b.Y = p.Y = 0; var ab = b - a;
            float t = ab.LengthSquared() > 1e-6f ? Mathf.Clamp((p - a).Dot(ab) / ab.LengthSquared(), 0f, 1f) : 0f;
            return (a + ab * t).DistanceTo(p);
        }
    }
}
