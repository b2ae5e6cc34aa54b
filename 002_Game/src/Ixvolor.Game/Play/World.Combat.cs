/*
 * Runs the host's per-frame combat simulation and this client's own combat physics for the World
 * partial class. HostPhysics ticks enemies, statuses, effects and bees, flushes stats and sends
 * snapshots. It then drives room flow: timed spawns from queued waves, clear detection, boss
 * spawning, the end-of-reel countdown, door unlock, the door vote and the party-wipe check.
 * QueueWave turns a wave into timed pending spawns at vents, and HostSpawn scales hp and
 * broadcasts each spawn before attaching host combat state. LocalPhysics applies strikes, oil
 * puddles, contact damage, floating effects, ghost resprouts and revives on this client, and
 * LocalHit shows feedback before forwarding hits to the host through C_Hit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Combat;
using Ixvolor.Core.Content;
using Ixvolor.Core.Run;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Net;

namespace Ixvolor.Game.Play;

public partial class World {
  // ---- host simulation -----------------------------------------------------
  private void HostPhysics(float dt) {
    // enemies
    foreach (var e in Enemies.Values.ToList()) {
      // Dead enemies stay in the dictionary and are skipped. Iterating a ToList copy keeps the
      // loop valid if Enemies changes during it.
      if (e.Dead) continue;
      e.HostTick(dt);
      if (Layout != null && !e.Dormant) {
        // pit safety net
        var flat = new Vector2(e.GlobalPosition.X, e.GlobalPosition.Z);
        // Enemies more than 2.5 units past the arena edge, or below -3, are put back inside with
        // velocity zeroed. For example, radius 20 and flat distance 25 moves the enemy to flat
        // distance 16 at height 0.6.
        if (flat.Length() > ArenaRadius + 2.5f || e.GlobalPosition.Y < -3f) {
          var safe = flat.LimitLength(ArenaRadius - 4);
          e.GlobalPosition = new Vector3(safe.X, 0.6f, safe.Y); e.Velocity = Vector3.Zero;
        }
      }
      // Only enemies with host combat state get status ticks; HostSpawn sets S after broadcasting
      // the spawn.
      if (e.S != null) HostStatusTick(e, dt);
    }
    HostEffectsTick(dt);
    HostBeesTick(dt);

    // periodic summaries
    FlushStats(dt);

    // snapshot
    SendSnapshot(dt);

    // run flow
    _secondT += dt;
    // The accumulator resets to zero instead of subtracting 1, so time past one second is dropped.
    if (_secondT >= 1f) { _secondT = 0; Rules.SecondTick(); }

    // Outside a run, in the Hollow, or with no layout, room flow stops here; the Hollow runs its
    // own tick instead.
    if (!InRun || InHollow || Layout == null) {
      if (InHollow) HollowHostTick(dt);
      return;
    }
    _roomT += dt;

    // pending spawns
    for (int i = _pendingSpawns.Count - 1; i >= 0; i--) {
      // The list is walked backwards so RemoveAt skips nothing. Each entry spawns once room time
      // reaches its scheduled time.
      var ps = _pendingSpawns[i];
      if (_roomT >= ps.t) { _pendingSpawns.RemoveAt(i); HostSpawn(ps.kind, ps.pos, ps.elite); }
    }

    if (Reel.IsCombat(RoomKind) && !_clearedSent) {
      // The first wave of a combat room is queued 2.2 seconds in.
      if (!_wavesStarted && _roomT > 2.2f) { _wavesStarted = true; QueueWave(); }
      else if (_wavesStarted && !_wavesDone && _pendingSpawns.Count == 0) {
        int alive = Enemies.Values.Count(x => !x.Dead);
        // QueueWave has already advanced _wave, so _wave - 1 is the wave on the field.
        // ElementAtOrDefault gives 0 when that index is out of range.
        int want = _waves.ElementAtOrDefault(_wave - 1)?.Count ?? 0;
        _waveT += dt;
        // The next wave comes when alive enemies drop to a quarter of the current wave (minimum
        // 1), or after 40 seconds. A wave of 10 advances at 2 alive; a wave of 3 (3/4 = 0)
        // advances at 1.
        if (alive <= Math.Max(1, want / 4) || _waveT > 40f) {
          if (_wave >= _waves.Count) _wavesDone = true; else QueueWave();
        }
      }
      // The room clears only with no pending spawns and every tracked enemy dead.
      if (_wavesDone && _pendingSpawns.Count == 0 && Enemies.Values.All(x => x.Dead))
        HostClear();
    } else if (!_clearedSent && RoomKind is RoomKind.Clearing or RoomKind.Peddler or RoomKind.Spring && _roomT > 1.5f) {
      // Clearing, Peddler and Spring rooms clear automatically 1.5 seconds in.
      HostClear();
    } else if (!_clearedSent && RoomKind is RoomKind.MiniBoss or RoomKind.Boss) {
      // The boss appears 3.5 seconds in. The room resolves once the boss is dead or freed and
      // every other enemy is dead too.
      if (Boss == null && _roomT > 3.5f) SpawnBoss();
      else if (Boss != null && (Boss.Dead || !GodotObject.IsInstanceValid(Boss))) {
        if (Enemies.Values.All(x => x.Dead)) {
          if (RoomKind == RoomKind.Boss) {
            // The final boss room does not clear directly. It sends a radio line and starts a
            // 4.5-second countdown that later sets _clearedSent and sends H_ReelEnd with true.
            if (!_ending) { _ending = true; _endT = 4.5f;
              All(nameof(H_Radio), Lines.PickMurk(Main.Profile, "boss_down", _hostRng)); }
          } else HostClear();
        }
      }
    }

    if (_ending) {
      _endT -= dt;
      if (_endT <= 0) { _ending = false; _clearedSent = true; All(nameof(H_ReelEnd), true); }
    }

    // Counts down HostClear's 3 seconds and then sends H_Unlock; the -1 set for the last room
    // never fires.
    if (_unlockT > 0) { _unlockT -= dt; if (_unlockT <= 0) All(nameof(H_Unlock)); }

    // vote
    if (_vote != null && _unlockT <= 0 && _clearedSent && _goT < 0) {
      // Voting runs only after the clear and the unlock, and while no door is chosen (_goT
      // negative). It is held while any shop is open.
      _vote.Held = _shopsOpen.Count > 0;
      int pick = _vote.Tick(dt, LivingPeers(), _hostRng);
      if (_vote.Running) BroadcastKnocks();
      // The chosen door is stored and a 1.3-second delay starts. The extra H_Go flag is true when
      // the vote ended by hook and the knocking peers differ from the living peers.
      if (pick >= 0) { _pendingDoor = pick; _goT = 1.3f; All(nameof(H_Go), pick, _vote.ByHook && !_vote.Knocks.Keys.ToHashSet().SetEquals(LivingPeers())); }
    }
    // When the delay ends, the next room starts through the chosen outgoing door.
    if (_goT > 0) { _goT -= dt; if (_goT <= 0 && _pendingDoor >= 0) HostStartRoom(RoomIndex + 1, _doorsOut[_pendingDoor]); }

    // wipe
    if (!_ending && PartyWiped()) {
      // After 1.5 seconds of a wipe, _wipeT jumps to -999, so the wipe line and H_ReelEnd false
      // are sent only once. That negative value is also outside the reset branch below.
      _wipeT += dt;
      if (_wipeT > 1.5f) { _wipeT = -999; All(nameof(H_Radio), Lines.PickMurk(Main.Profile, "wipe", _hostRng)); All(nameof(H_ReelEnd), false); }
    } else if (_wipeT > 0) _wipeT = 0;
  }

  /// <summary>
  /// Down and ghost players both count as not alive. With no local player this never reports a
  /// wipe.
  /// </summary>
  private bool PartyWiped() {
    if (Local == null) return false;
    bool any = Local.Life == LifeState.Alive;
    foreach (var a in Avatars.Values) any |= a.Life == LifeState.Alive;
    return !any;
  }
  /// <summary>
  /// Down players are not ghosts, so they still count as living voters.
  /// </summary>
  private List<int> LivingPeers() {
    var l = new List<int>();
    if (Local != null && Local.Life != LifeState.Ghost) l.Add(Session.MyId);
    foreach (var a in Avatars.Values) if (a.Life != LifeState.Ghost) l.Add(a.Peer);
    return l;
  }

  // ---- wave spawning -------------------------------------------------------
  private void QueueWave() {
    if (Layout == null || _wave >= _waves.Count) return;
    var spawns = _waves[_wave]; _wave++; _waveT = 0;
    // With no vents, a single vent at the origin is used.
    var vents = Layout.Vents.Count > 0 ? Layout.Vents : new List<Vector3> { Vector3.Zero };
    var center = Local?.GlobalPosition ?? Vector3.Zero;
    // Vents are sorted farthest-first from the local player, with up to 10 units of random extra
    // distance, so spawns lean toward the far side.
    var used = vents.OrderByDescending(v => v.DistanceTo(center) + _hostRng.Range(0, 10f)).ToList();
    int vi = 0; float t = _roomT + 1.1f;
    // Enemies split into a Sootling group and an everything-else group, and each group claims a
    // vent. Sootlings share that vent, while each other enemy claims a further vent with its own
    // puff.
    foreach (var grp in spawns.GroupBy(s => s.Kind == EnemyKind.Sootling)) {
      var vent = used[vi++ % used.Count];
      All(nameof(H_Fx), (int)FxEvent.VentPuff, vent, Vector3.Zero, 1.1f);
      int k = 0;
      foreach (var s in grp) {
        var jit = new Vector3(_hostRng.Range(-1.6f, 1.6f), 0, _hostRng.Range(-1.6f, 1.6f));
        if (s.Kind != EnemyKind.Sootling) { vent = used[vi++ % used.Count]; All(nameof(H_Fx), (int)FxEvent.VentPuff, vent, Vector3.Zero, 1.1f); }
        // Each spawn lands within 1.6 units of its vent, with Puffers 2.5 up and others 0.4.
        // Spawns are staggered 0.12 s apart from 1.1 s after queueing, so the third in a group
        // lands at _roomT + 1.34. k restarts per group.
        _pendingSpawns.Add((vent + jit + Vector3.Up * (s.Kind == EnemyKind.Puffer ? 2.5f : 0.4f), s.Kind, s.Elite, t + k * 0.12f));
        k++;
      }
    }
  }

  public Enemy HostSpawn(EnemyKind kind, Vector3 pos, bool elite) {
    int id = _nextId++;
    var def = Ixvolor.Core.Content.Enemies.Get(kind);
    bool boss = kind is EnemyKind.Kettle or EnemyKind.Chopper;
    int peers = Math.Max(1, Session.I.Count);
    // Example: base hp 50, elite, smog level 2 gives 50 × scaling × 2.4 × 1.3 = 156 × the peer
    // scaling.
    float hp = def.Hp * (boss ? Scaling.BossHp(peers) : Scaling.Hp(peers)) * (elite ? 2.4f : 1f) * VowHpMult;
    // The Enemies[id] lookup below expects H_Spawn's local handling to have added the enemy under
    // this id.
    All(nameof(H_Spawn), id, (int)kind, pos, elite, hp, Mathf.Atan2(pos.X, pos.Z));
    var e = Enemies[id];
    e.S = CombatRules.NewEnemy(id, kind, hp, elite, boss);
    return e;
  }

  /// <summary>
  /// Each smog level adds 15% enemy hp.
  /// </summary>
  private float VowHpMult => 1f + Session.I.SmogLevel * 0.15f;

  private void SpawnBoss() {
    if (Layout == null) return;
    // Boss rooms get a Chopper; the only other caller, the MiniBoss branch, gets a Kettle.
    var kind = RoomKind == RoomKind.Boss ? EnemyKind.Chopper : EnemyKind.Kettle;
    All(nameof(H_Fx), (int)FxEvent.BossEntrance, new Vector3(0, 0, -8), Vector3.Zero, 0);
    // The boss stands at 45% of the layout radius along -Z.
    Boss = HostSpawn(kind, new Vector3(0, 0.2f, -Layout.Radius * 0.45f), false);
  }

  private void HostClear() {
    // The guard makes the clear message send once per room.
    if (_clearedSent) return; _clearedSent = true;
    All(nameof(H_Cleared), RoomIndex);
    // From the last room onward, -1 suppresses the unlock and therefore the vote.
    _unlockT = RoomIndex >= Reel.RoomCount ? -1 : 3f;
  }

  private void HostKnock(int peer, int door) {
    if (InHollow) {
      // In the Hollow, the door is ignored, the knock counts as 0, and the next broadcast is
      // forced.
      if (_hollowVote == null) return; _hollowVote.Knock(peer, 0); _forceKnockSend = true;
      BroadcastKnocks(); return;
    }
    // Knocks are rejected before the clear, during the unlock delay, and for door indices outside
    // _doorsOut.
    if (_vote == null || !_clearedSent || _unlockT > 0 || door < 0 || door >= _doorsOut.Count) return;
    _vote.Knock(peer, door); BroadcastKnocks();
  }
  private void BroadcastKnocks() {
    var v = InHollow ? _hollowVote : _vote;
    if (v == null) return;
    // Each call subtracts a 1/60 s step. While a vote runs with knocks, sends happen at most every
    // 0.25 s unless forced; otherwise they go out immediately.
    _knockSendT -= 1f / 60f;
    if (_knockSendT > 0 && v.Running && v.Knocks.Count > 0 && !_forceKnockSend) return;
    _knockSendT = 0.25f; _forceKnockSend = false;
    All(nameof(H_Knocks), JsonSerializer.Serialize(v.Knocks, Session.Json), v.Clock, v.Running);
  }

  public void BossPhase(int phase, string title) {
    All(nameof(H_Boss), phase, title);
    All(nameof(H_Resprout));
  }

  // ---- local physics -------------------------------------------------------
  public IReadOnlyCollection<string> Potluck => _potluck;
  /// <summary>
  /// True once any bloom has been taken from the satchel.
  /// </summary>
  public bool FirstBloomTaken => Satchel.BloomsTaken > 0;
  public float ReviveProgress => _reviveT;
  public bool WhittlerUsed { get; private set; }
  public bool SpringUsed { get; private set; }

  /// <summary>
  /// Frees the nodes of puddles, local effects, bees and pickups and empties their collections.
  /// </summary>
  private void ClearHazards() {
    foreach (var p in _puddles) p.Mesh.QueueFree();
    _puddles.Clear();
    foreach (var fx in _localFx.Values) fx.Node.QueueFree();
    _localFx.Clear();
    foreach (var n in _beeNodes.Values) n.QueueFree();
    _beeNodes.Clear();
    foreach (var p in _pickups) p.QueueFree();
    _pickups.Clear();
  }

  /// <summary>
  /// Queued strikes land later in LocalPhysics once their delay runs out.
  /// </summary>
  public void ScheduleStrike(Vector3 pos, float radius, float dmg, float delay, string by, bool iron)
    => _strikes.Add((pos, radius, dmg, delay, by, iron));

  public void AddOilPuddle(int owner, Vector3 pos, float radius) {
    var mi = new MeshInstance3D {
      Mesh = MeshKit.Cached("puddle", () => MeshKit.Blob(1, 0.25f, 33, 2, new Vector3(1, 0.04f, 1))),
      MaterialOverride = Mats.Toon(1.6f)
    };
    mi.Grey(0.04f).Dangerous(0.1f);
    LevelRoot.AddChild(mi);
    mi.GlobalPosition = pos;
    mi.Scale = Vector3.One * radius;
    mi.Rotation = new Vector3(0, _localRng.Range(0, 6.28f), 0);
    _puddles.Add(new() { Owner = owner, Pos = pos, Radius = radius, Life = 9f, Mesh = mi });
    // At most 120 puddles are kept; the oldest is freed first.
    if (_puddles.Count > 120) { _puddles[0].Mesh.QueueFree(); _puddles.RemoveAt(0); }
  }
  public void IgniteOil(int owner, float seconds) {
    // Only this owner's puddles ignite. Danger shading goes up to 0.9 here and back to 0.1 in
    // LocalPhysics when burning ends.
    foreach (var p in _puddles)
      if (p.Owner == owner) { p.Burn = seconds;
        p.Mesh.SetInstanceShaderParameter(Paint.Danger, 0.9f); }
  }

  private void LocalPhysics(float dt) {
    var p = Local;
    // scheduled strikes
    for (int i = _strikes.Count - 1; i >= 0; i--) { var s = _strikes[i]; s.delay -= dt;
      // A strike hurts only the local player, within its radius plus 0.45. Each pending strike's
      // reduced delay is written back because the list holds tuples.
      if (s.delay <= 0) { _strikes.RemoveAt(i);
        if (p != null && p.Center.DistanceTo(s.pos) < s.r + 0.45f) p.Hurt(s.dmg, s.pos, s.by, s.iron);
      } else _strikes[i] = s;
    }
    // puddles
    for (int i = _puddles.Count - 1; i >= 0; i--) {
      var pu = _puddles[i]; pu.Life -= dt;
      if (pu.Burn > 0) { pu.Burn -= dt; pu.FlameT -= dt;
        // Flames puff every 0.18 s at a random offset scaled by the puddle radius.
        if (pu.FlameT <= 0) { pu.FlameT = 0.18f; Fx.Puff(pu.Pos + new Vector3(_localRng.Range(-0.6f, 0.6f), 0.4f, _localRng.Range(-0.6f, 0.6f)) * pu.Radius, 0.8f, 0, 1, 0.5f, Vector3.Up * 3f); }
        // Burning oil hurts the local player for 7 only while grounded and inside the radius,
        // measured on the flat plane.
        if (p != null && p.IsOnFloor() && new Vector2(p.GlobalPosition.X - pu.Pos.X, p.GlobalPosition.Z - pu.Pos.Z).Length() < pu.Radius)
          p.Hurt(7f, pu.Pos, "burning oil", false);
        if (pu.Burn <= 0) pu.Mesh.SetInstanceShaderParameter(Paint.Danger, 0.1f);
      }
      // In its final second a puddle shrinks with its remaining life; 0.5 s left means half
      // radius.
      if (pu.Life <= 0) { pu.Mesh.QueueFree(); _puddles.RemoveAt(i); } else if (pu.Life < 1f) pu.Mesh.Scale = Vector3.One * pu.Radius * pu.Life;
    }
    // local contact
    if (p != null && p.Life == LifeState.Alive) {
      foreach (var e in Enemies.Values) {
        // Only enemies flagged Contact hurt on touch, within BodyRadius + 0.6 of the player's
        // center.
        if (e.Dead || !e.Contact) continue;
        if (e.AimPoint.DistanceTo(p.Center) < e.BodyRadius + 0.6f) p.Hurt(e.Dmg, e.GlobalPosition, Names.Of(e.Kind), e.Iron);
      }
    }
    // floating ball effect
    foreach (var fx in _localFx.Values) {
      fx.Age += dt;
      // A spore heals a living player within 5 units at 6 hp per second.
      if (fx.Kind == EffectKind.Spore && p != null && p.Life == LifeState.Alive
          && p.GlobalPosition.DistanceTo(fx.Pos) < 5f) p.Heal(6 * dt, false);
      // A ball drifts 2.2 units per second along Dir from its start point.
      if (fx.Kind == EffectKind.Ball) fx.Node.GlobalPosition = fx.Pos + fx.Dir * 2.2f * fx.Age;
    }
    // shield decay
    if (_shieldT > 0) { if ((_shieldT -= dt) <= 0 && p != null) p.Shield = 0; }
    // ghost presence & early sprout
    if (p != null && p.Life == LifeState.Ghost && InRun && !InHollow) {
      _ghostT += dt;
      float early = Main.Profile.Talent("early_riser");
      // The early_riser talent value is the number of seconds a ghost waits before resprouting at
      // its spawn slot; 0 disables it.
      if (early > 0 && _ghostT >= early && Layout != null) {
        _ghostT = 0; p.Resprout(Layout.Spawns.ElementAtOrDefault(MySlot), p.Yaw);
        Main.I.Hud?.Toast("Early Riser: you sprout back up!");
      }
    } else _ghostT = 0;
    IdleBark(dt); LocalPickups(dt); LocalRevive(dt);
    if (_snagAccum > 0) _snagAccum = 0;
  }

  private void LocalRevive(float dt) {
    var p = Local;
    // These reset every frame, so no revive is shown unless a target is found.
    _reviveTarget = -1; ReviveName = "";
    if (p == null || p.Life != LifeState.Alive || InputBlocked) { _reviveT = 0; return; }
    Avatar target = null;
    // If several downed avatars are within 2.6, the last one iterated wins.
    foreach (var av in Avatars.Values) if (av.Life == LifeState.Down && av.GlobalPosition.DistanceTo(p.GlobalPosition) < 2.6f) target = av;
    if (target == null) { _reviveT = 0; return; }
    ReviveName = target.PlayerName;
    // Releasing interact drains progress at 1 per second.
    if (!Input.IsActionPressed("hw_interact")) { _reviveT = Mathf.MoveToward(_reviveT, 0, dt); return; }
    float fan = 1f;
    if (_potluck.Contains("dandelion_tea")) fan *= 1.3f;
    fan *= 1f + Main.Profile.Talent("stubborn_sprout") / 100f;
    if (p.Kin == Kin.Capkin) fan *= 2f;
    // A base revive takes 3 seconds. Tea multiplies speed by 1.3, stubborn_sprout adds its value
    // as a percent, and Capkin doubles it; Capkin with tea needs about 1.15 s.
    _reviveT += dt * fan / 3.0f;
    _reviveTarget = target.Peer;
    if (_reviveT >= 1f) {
      _reviveT = 0;
      // The revived player returns at 60% with stubborn_sprout on, otherwise 40%.
      float hp = Main.Profile.TalentOn("stubborn_sprout") ? 0.6f : 0.4f;
      ToAll(nameof(A_Revive), false, target.Peer, hp, Session.I.Me?.Name ?? "");
      Fx.Burst(target.Center, 2f, Fx.Star, 2, 0.4f);
      Main.Profile.Bump("revives", 1);
    }
  }

  /// <summary>
  /// A living Capkin ally within 12 units halves the bleed rate.
  /// </summary>
  public float BleedRate(PlayerController p) {
    foreach (var a in Avatars.Values)
      if (a.Kin == Kin.Capkin && a.Life == LifeState.Alive && a.GlobalPosition.DistanceTo(p.GlobalPosition) < 12f) return 0.5f;
    return 1f;
  }

  public void LocalHit(Enemy e, float dmg, HitKind kind, bool heavy, Vector3 point, Vector3 dir, float knock, float knockUp = 0, bool quiet = false) {
    if (e.Dead || Local == null) return;
    bool air = !Local.IsOnFloor();
    float roll = _localRng.Float();
    // A Fairy crits 25% of the time on airborne Primary or Alt hits. The same roll is sent to the
    // host.
    bool crit = Local.Kin == Kin.Fairy && (kind == HitKind.Primary || kind == HitKind.Alt) && air && roll < 0.25f;
    if (!quiet && dmg > 0) {
      e.ShowHurt();
      Fx.Burst(point, crit ? 1.1f : 0.6f, Fx.Star, 0, 0.16f);
      var rp = point + Vector3.Up * 0.3f;
      float shown = dmg * (crit ? 2 : 1);
      var beetle = e as Beetle;
      // The displayed number includes the beetle's armour multiplier for the hit direction; the
      // host still gets the raw dmg.
      Fx.Damage(rp, shown * (beetle != null ? beetle.ArmourMult(dir) : 1), crit, true);
      if (beetle != null && beetle.ArmourMult(dir) < 1f && _localRng.Float() < 0.3f) {
        Fx.Word(point + Vector3.Up * 0.5f, "PING!", 0.5f, null, 0.7f);
        Sfx.At("ping_metal", point, -6, 1, 0.06f);
      } else Sfx.Play(kind == HitKind.Bonk ? "bonk" : "hit", -10, 1, 0.1f);
      Main.I.Hud?.HitMarker(crit);
    }
    if (kind == HitKind.Ghost) Main.Profile.Bump("ghost_damage", (long)dmg);
    // Bit 0 marks a heavy hit and bit 1 an airborne one, so a heavy air hit sends 3.
    int flags = (heavy ? 1 : 0) | (air ? 2 : 0);
    ToHost(nameof(C_Hit), e.Id, dmg, (int)kind, flags, roll, dir * knock + Vector3.Up * knockUp);
  }
  public void FireGhostBolt(Vector3 at, Vector3 dir) {
    // Ghost bolt damage is 6 times the ghost_story talent, with the talent treated as at least 1.
    var spec = new ShotSpec { Kind = ShotKind.Ghost, Damage = 6 * Mathf.Max(1, Main.Profile.Talent("ghost_story")), Speed = 28, HitKind = HitKind.Ghost };
    Projectiles.Fire(spec, at, dir, at, ghost: true);
    Sfx.Play("boo", -6, 1f, 0.05f);
  }

  /// <summary>
  /// Plays visuals and sounds for an avatar's shot from its right hand. Mode 0 is the primary fire,
  /// and other modes only affect Thornspitter and Blunderbuss.
  /// </summary>
  private void CosmeticFire(Avatar av, WeaponId w, int mode, Vector3 origin, Vector3 dir) {
    var a = Weapons.Get(w); var o = av.Rig.HandR;
    switch (w) {
      case WeaponId.Thornspitter:
        if (mode == 0) { Projectiles.FireCosmetic(new ShotSpec { Kind = ShotKind.Thorn, Speed = a.Speed }, o, dir); Sfx.At("thorn_fire", o, -10, minDist: 25); }
        else { for (int i = 0; i < 5; i++) Projectiles.FireCosmetic(new ShotSpec { Kind = ShotKind.Thorn, Speed = a.Speed, Big = true }, o, (dir + new Vector3(_localRng.Range(-0.06f, 0.06f), _localRng.Range(-0.06f, 0.06f), _localRng.Range(-0.06f, 0.06f))).Normalized()); Sfx.At("volley", o, -4, minDist: 25); }
        break;
      case WeaponId.Blunderbuss:
        if (mode == 0) { for (int i = 0; i < 6; i++) Projectiles.FireCosmetic(new ShotSpec { Kind = ShotKind.Seed, Speed = a.Speed }, o, (dir + new Vector3(_localRng.Range(-0.1f, 0.1f), _localRng.Range(-0.1f, 0.1f), _localRng.Range(-0.1f, 0.1f))).Normalized()); Sfx.At("blunder_fire", o, -3, minDist: 25); }
        else { for (int i = 0; i < 5; i++) Fx.Puff(o + dir * (0.5f + i * 1.2f), 0.8f + i * 0.25f, 1, 0, 0.5f, dir * 10); Sfx.At("wish", o, -3, minDist: 25); }
        break;
      default:
        if (mode == 0) { Projectiles.FireCosmetic(new ShotSpec { Kind = ShotKind.Acorn, Speed = a.Speed, Gravity = 16, Bounces = 2, Fuse = 1.6f }, o, dir); Sfx.At("lob", o, -6, minDist: 25); }
        break;
    }
    // A small squash on the rig as recoil.
    av.Rig.Squash(-0.05f);
  }

  // ---- pickpocket ----------------------------------------------------------
  private void Pickpocket() {
    if (Local == null || _pickpocketT > 0) return;
    // The 8-second value gates further calls while it stays positive.
    _pickpocketT = 8f;
    // 0, 1 and 2 match the three messages; the result is kept in _pickpocketKind.
    int kind = _localRng.Next(3);
    string what = kind == 0 ? "a wad of fury: +30% damage" : kind == 1 ? "a pair of quick boots: +30% speed" : "a pocket of moss: steady healing";
    Main.I.Hud?.Toast($"Nicked {what}!");
    Fx.Word(Local.Center + Local.Aim * 2f + Vector3.Up, "SWIPED!", 0.8f, null, 0.7f);
    Sfx.Play("pickpocket");
    _pickpocketKind = kind;
  }

  public void OnLocalHurt(float dmg, Vector3 from) {
    if (dmg > 0) _hurtThisRoom = true;
    Main.I.Hud?.HurtFrom(from);
    // Hits over 12 damage have a 30% chance to trigger a hurt bark.
    if (dmg > 12 && _localRng.Float() < 0.3f) Bark("hurt", 1f);
  }
  public void OnClover() { Main.I.Hud?.Toast("A Four-Leaf Clover pops! Back on your feet."); }
  public void OnLocalDown() {
    Main.I.Hud?.Toast(Avatars.Count > 0 ? "Seeing stars! Crawl to a friend. They can fan you back up." : "Seeing stars...");
    Main.Profile.Bump("downs");
    Metrics.Downs++;
    if (GentleReel) Main.Profile.Bump("gentle_deaths");
  }
  public void OnLocalRevived() { }
  public void OnLocalGhost() { Main.I.Hud?.Toast(Avatars.Count > 0 ? "You're a ghost! Flick boo-bolts until the next room." : "You popped..."); }
}
