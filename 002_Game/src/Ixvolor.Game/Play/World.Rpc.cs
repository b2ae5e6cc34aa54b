/*
 * Networked play for this World goes through Godot RPCs, grouped by their H_, C_ and A_ prefixes.
 * H_ handlers accept calls only from the multiplayer authority and apply its decisions locally. C_
 * handlers can be called by any peer, but their bodies run only on the host, which passes the
 * sender or the sender's slot to the matching Host methods. A_ handlers are peer-to-peer
 * broadcasts of avatar state, shots, pings, revives and bounces. Avatar state and the host's enemy
 * snapshot are packed by hand into byte arrays with BinaryWriter, so each reader must consume
 * fields in exactly the order and sizes that its writer used.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Ixvolor.Core;
using Ixvolor.Core.Combat;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Net;
using Ixvolor.Game.Scenery;

// World owns the current level, the avatars, enemies, doors. Multiplayer
// crosswires live here: door knocks, danger reel consensus, KO/revive, player
// state/fire.

namespace Ixvolor.Game.Play
{
    public partial class World : Node3D
    {
        // --- door knock consensus ---
        [Rpc(MultiplayerApi.RpcMode.Authority,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Knocks(string json, float clock, bool running)
        {
            // The payload maps peer id to the index of the door that peer knocked on. If it
            // deserializes to null, an empty map is used, so every door shows no knocks.
            var map = JsonSerializer.Deserialize<Dictionary<int, int>>(json, Session.Json) ?? new Dictionary<int, int>();
            // Each door gets the names of the peers whose value equals its index. Peers missing
            // from Session.I.Players are shown as "?".
            foreach (var d in Doors)
                d.ShowKnocks(map.Where(k => k.Value == d.Index).Select(k =>
                    Session.I.Players.TryGetValue(k.Key, out var pi) ? pi.Name : "?"), clock, running);
            // While the countdown is not running, -1 is passed instead of the clock. The flag
            // tells the HUD whether the local peer's id is among the knockers.
            Main.I.Hud?.SetKnockClock(running ? clock : -1, map.ContainsKey(Session.MyId));
            // The tick sounds once per message, and only in the final stretch. For example, a
            // clock of 3.2 ticks, while 4.0 or 0 stays silent.
            if (running && clock <= 3.5f && clock > 0) Sfx.Play("tick", -6, 1f, 0, 900);
        }

        /// <summary>
        /// The authority tells every peer to pass through a door, and the hook flag is forwarded
        /// unchanged.
        /// </summary>
        [Rpc(MultiplayerApi.RpcMode.Authority,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Go(int door, bool hook) => GoThroughDoor(door, hook);

        // --- danger reel results --------------------------------------
        [Rpc(MultiplayerApi.RpcMode.Authority,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_ReelEnd(bool won) => ReelEndLocal(won);

        // Respawn the local player at their slot's spawn point.
        [Rpc(MultiplayerApi.RpcMode.Authority,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Resprout()
        {
            // Only a player who is not alive is respawned, at the spawn indexed by their slot. If
            // Layout is null, the player respawns where they stand.
            if (Local != null && Local.Life != LifeState.Alive)
                Local.Resprout(Layout?.Spawns.ElementAtOrDefault(MySlot) ?? Local.GlobalPosition, Local.Yaw);
        }

        [Rpc(MultiplayerApi.RpcMode.Authority,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Grant(int slot, int kind, float amount) // 0 shield, 1 heal
        {
            // Grants reach every peer tagged with a slot, and each peer ignores grants that are
            // not for its own slot.
            if (slot != MySlot || Local == null) return;
            // Kinds other than the Shield and Heal values do nothing.
            switch (kind)
            {
                // The shield never drops. An existing 40 with a grant of 25 stays at 40, but
                // _shieldT still restarts at 6.
                case (int)Fighter.Fx.Shield: Local.Shield = Mathf.Max(Local.Shield, amount); _shieldT = 6; Fx.Burst(Local.Center, 1.6f, 3, 0, 0.4f); Sfx.Play("frost_shield", -4, 1f, 0.05f, 30); break;
                case (int)Fighter.Fx.Heal: Local.Heal(amount); break;
            }
        }

        // Host forwards stat bumps to the client that owns the slot.
        [Rpc(MultiplayerApi.RpcMode.Authority,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Stats(int slot, string json)
        {
            // The host returns early, so only the client owning the slot applies the bumps.
            if (slot != MySlot || IsHost) return;
            var d = JsonSerializer.Deserialize<Dictionary<string, long>>(json, Session.Json);
            if (d == null) return;
            // Each key is a profile counter bumped by its value, and saving is then scheduled
            // rather than done immediately.
            foreach (var (k, v) in d) Main.Profile.Bump(k, v);
            SaveProfileSoon();
        }

        [Rpc(MultiplayerApi.RpcMode.Authority,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Radio(int line) => Main.I.Hud?.Radio(line);

        [Rpc(MultiplayerApi.RpcMode.Authority,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void H_Boss(int phase, string title) => Main.I.Hud?.BossPhase(phase, title);

        // --- authoritative host handlers ---
        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void C_Hit(int enemyId, float dmg, int kind, int flags, float roll, Vector3 knock)
        { if (IsHost) HostHit(SlotOf(Sender), enemyId, dmg, (HitKind)kind, flags, roll, knock); }

        /// <summary>
        /// Any peer may call the C_ handlers, but only the host acts, identifying the caller
        /// through Sender.
        /// </summary>
        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void C_Knock(int door) { if (IsHost) HostKnock(Sender, door); }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void C_Knack(Vector3 pos, Vector3 dir) { if (IsHost) HostKnack(SlotOf(Sender), pos, dir); }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void C_Dash(Vector3 from, Vector3 to, bool start) { if (IsHost) HostDash(SlotOf(Sender), from, to, start); }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void C_Build(string json) { if (IsHost) HostSetBuild(SlotOf(Sender), json); }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void C_Shop(bool open)
        {
            if (!IsHost) return;
            // The host records which peers currently have a shop open.
            if (open) _shopsOpen.Add(Sender); else _shopsOpen.Remove(Sender);
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void C_Lobby(int what) { if (IsHost) HostLobby(Sender, what); }

        // --- local player state on the unreliable channel ---
        private void SendState()
        {
            // Local is dereferenced straight away, so this must only be called while a local
            // player exists.
            var p = Local;
            using var ms = new MemoryStream(32);
            using var w = new BinaryWriter(ms);
            // The packet is 25 bytes: position as three floats (12), yaw and pitch as halves (4),
            // velocity as three halves (6), then one byte each for life, HP and flags.
            var v = p.GlobalPosition;
            w.Write(v.X); w.Write(v.Y); w.Write(v.Z);
            w.Write((Half)p.Yaw); w.Write((Half)p.Pitch);
            w.Write((Half)p.Velocity.X); w.Write((Half)p.Velocity.Y); w.Write((Half)p.Velocity.Z);
            w.Write((byte)p.Life);
            // HP is quantized to a byte. For example, 50 of 200 gives 63.75, which is stored as
            // 63.
            w.Write((byte)Mathf.Clamp(p.Hp / p.MaxHp * 255f, 0, 255));
            byte flags = 0;
            // Bit 0 means fire is held and bit 1 means gliding, and A_State decodes these same
            // bits.
            if (Input.IsActionPressed("hw_fire")) flags |= 1;
            if (p.Gliding) flags |= 2;
            w.Write(flags);
            Rpc(MethodName.A_State, ms.ToArray());
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable, TransferChannel = 1)]
        private void A_State(byte[] data)
        {
            // The sender's peer id picks the avatar, and packets from peers without one are
            // dropped.
            int peer = Multiplayer.GetRemoteSenderId();
            if (!Avatars.TryGetValue(peer, out var a)) return;
            using var ms = new MemoryStream(data);
            using var r = new BinaryReader(ms);
            // Reads must mirror SendState's order and widths exactly, or every later field is
            // misread.
            var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            float yaw = (float)r.ReadHalf(), pitch = (float)r.ReadHalf();
            var vel = new Vector3((float)r.ReadHalf(), (float)r.ReadHalf(), (float)r.ReadHalf());
            var life = (LifeState)r.ReadByte();
            // HP comes back as a fraction, so 63 becomes about 0.247.
            float hpFrac = r.ReadByte() / 255f;
            byte flags = r.ReadByte();
            a.Push(pos, yaw, pitch, vel, life, hpFrac, (flags & 1) != 0, (flags & 2) != 0);
        }

        // A client says what they fired; everyone else plays the visual. The
        // hit itself rides the reliable channel separately.
        public void SendFire(WeaponId w, int mode, Vector3 origin, Vector3 dir)
        {
            // Offline, nothing is sent. This message only drives visuals on other peers.
            if (Session.Online)
                Rpc(MethodName.A_Fire, (int)w, mode, origin, dir);
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable, TransferChannel = 1)]
        private void A_Fire(int weapon, int mode, Vector3 origin, Vector3 dir)
        {
            int peer = Multiplayer.GetRemoteSenderId();
            if (!Avatars.TryGetValue(peer, out var a)) return;
            // The shot is replayed on the sender's avatar purely as a cosmetic.
            CosmeticFire(a, (WeaponId)weapon, mode, origin, dir);
        }

        // Ping: word bubble at the spot + a chime for everyone. Rides
        // the reliable channel so it can't be lost.
        public void Ping(Vector3 at, string text) =>
            ToAll(MethodName.A_Ping, true, at, text, Session.I.Me?.Name ?? "");

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void A_Ping(Vector3 at, string text, string who)
        {
            // Every peer shows the burst, the floating text, the chime and a toast naming who
            // pinged.
            Fx.Burst(at, 1.5f, 1, 2, 0.6f);
            Fx.Word(at + Vector3.Up, text, 0.8f, Main.Settings.Help, 2f);
            Sfx.Play("ping", -4, 1f, 0.05f, 30);
            Main.I.Hud?.Toast($"{who}: {text}");
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void A_Revive(int target, float hpFrac, string by)
        {
            // Only the targeted player, and only while Down, is revived. Every other peer just
            // sees the burst on the target's avatar.
            if (target == Session.MyId && Local != null && Local.Life == LifeState.Down)
            {
                Local.Revive(hpFrac);
                Main.I.Hud?.Toast($"{by} fanned you back up!");
            }
            if (Avatars.TryGetValue(target, out var a)) Fx.Burst(a.Center, 2, Fx.Star, 2, 0.4f);
        }

        // Squash the given peer's rig for everyone.
        public void Bounce(int peer) => ToAll(MethodName.A_Bounce, false, peer);

        [Rpc(MultiplayerApi.RpcMode.AnyPeer,
            TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
        private void A_Bounce(int peer)
        {
            // Remote peers have avatars with a Rig. The local player has no avatar entry, so it
            // falls through to Local.Body.
            if (Avatars.TryGetValue(peer, out var a)) a.Rig.Squash(0.3f);
            else if (peer == Session.MyId) Local?.Body.Squash(0.3f);
        }

        // --- host snapshot of enemies (20 Hz) ---
        private void SendSnapshot(float dt)
        {
            // The timer accumulates dt and sends once it reaches 0.05 s, which is at most 20 times
            // a second.
            if (!Session.Online) return;
            _snapT += dt;
            if (_snapT < 0.05) return;
            // The timer resets to zero, discarding overshoot. For example, 0.03 plus 0.03 sends,
            // and the next count starts from 0.
            _snapT = 0;
            // Dead enemies are left out of the snapshot.
            var list = Enemies.Values.Where(e => !e.Dead).ToList();
            using var ms = new MemoryStream(512);
            using var w = new BinaryWriter(ms);
            w.Write((ushort)list.Count);
            foreach (var e in list)
            {
                w.Write((ushort)e.Id);
                var v = e.GlobalPosition;
                // Position is stored as halves, which take less space than floats but are less
                // precise.
                w.Write((Half)v.X); w.Write((Half)v.Y); w.Write((Half)v.Z);
                // Yaw is wrapped into [-π, π) and mapped to 0–255. For example, 0 becomes 128 and
                // -π becomes 0, while +π wraps to -π and also becomes 0.
                w.Write((byte)((Mathf.Wrap(e.Rotation.Y, -Mathf.Pi, Mathf.Pi) + Mathf.Pi)
                               / Mathf.Tau * 256));
                w.Write(e.State);
                // Bit 0 is contact and HurtCount sits in the higher bits. The byte cast keeps only
                // the low 8 bits.
                w.Write((byte)((e.Contact ? 1 : 0) | (e.HurtCount << 1)));
                // HP comes from the sim state S when present, otherwise from the enemy itself.
                w.Write((byte)Mathf.Clamp((e.S?.Hp ?? e.Hp) / e.MaxHp * 255f, 0, 255));
                w.Write(e.S?.StatusBits() ?? e.Status); // sim-side bits, else local status
            }
            // Bee data follows the enemy list in the same packet, which goes to every peer through
            // H_Snap.
            WriteBees(w);
            Rpc(MethodName.H_Snap, ms.ToArray());
        }
    }
}
