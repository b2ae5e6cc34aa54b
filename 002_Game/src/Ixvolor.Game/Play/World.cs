/*
 * Runs host-side combat for a shared session. Hits reported by peers enter through HostHit, which
 * clamps them and applies position and armour modifiers. ApplyHit then resolves each hit through
 * CombatRules and runs the follow-up effects it returns (chains, bolts, bursts, bees, shields),
 * recursing up to a fixed depth. HostKill marks the enemy dead and broadcasts the kill with a
 * credit bitmask. Stats raised along the way go straight to the local profile or are queued per
 * slot and flushed every two seconds. Targeting, bee flight and the fighter roster all read the
 * shared Avatars, Enemies and _effects collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Ixvolor.Core;
using Ixvolor.Core.Boons;
using Ixvolor.Core.Combat;
using Ixvolor.Core.Content;
using Ixvolor.Core.Meta;
using Ixvolor.Core.Run;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Net;
using Ixvolor.Game.Scenery;

namespace Ixvolor.Game.Play;

/// <summary>
/// The Hollow itself. The host simulates the enemies and has the final say in combat:
/// peers report their hits, the host clamps and resolves them. Kills are broadcast
/// EXPLICITLY (who, where, how much) rather than inferred from HP.
/// </summary>
public partial class World : Node3D
{
	const MultiplayerPeer.TransferModeEnum Reliable = MultiplayerPeer.TransferModeEnum.Reliable;
	const MultiplayerPeer.TransferModeEnum Unreliable = MultiplayerPeer.TransferModeEnum.Unreliable;

	float _lightningRodT, _snagAccum;
	double _snapT, _stateSendT;

	KnockVote _hollowVote;
	HollowLayout _hollow;
	float _colorReturn;
	/// <summary>
	/// Static, so the result of the last run outlives this node.
	/// </summary>
	public static (bool JustEnded, bool Won, string HurtBy) LastRun;
	Node3D _blanket;
	Station? _clock;
	KnockVote _vote;
	int _wave;
	float _roomT, _waveT, _wipeT;
	bool _wavesStarted, _wavesDone, _clearedSent, _ending;
	public bool ResumeNext;
	float _secondT, _endT, _knockSendT;
	bool _forceKnockSend;
	float _glimmerBonus, _shieldT, _reviveT, _ghostT, _idleT;
	bool _hurtThisRoom;
	float _clockSeen, _pickpocketT;
	int _pickpocketKind;
	double _barkT, _reelStartT;
	float _quietT;
	int _aliveWas;

	float _statSendT;

	/// <summary>
	/// Only the other players' avatars; the local player is Local, and Players() yields both.
	/// </summary>
	public readonly Dictionary<int, Avatar> Avatars = new();
	/// <summary>
	/// Keyed by enemy id, which is how HostHit and the bees look targets up.
	/// </summary>
	public readonly Dictionary<int, Enemy> Enemies = new();
	public readonly List<Interactable> Interactables = new();
	public readonly List<Door> Doors = new();
	public readonly CombatRules Rules = new();
	public ReelMetrics Metrics = new();
	public Satchel Satchel = new();
	public HollowInfo HollowInfo = new();
	public List<string> Shop = new();
	public List<string> WhittlerNotches = new();
	public DoorOption Via = new();
	public int PartySize = 1;
	public string ReviveName = "";

	/// <summary>
	/// Both start from seed 1; _hostRng drives host-only randomness such as bee launch velocity and
	/// RandomFlat.
	/// </summary>
	Rng _localRng = new(1), _hostRng = new(1);
	readonly List<Puddle> _puddles = new();
	readonly HashSet<string> _potluck = new();
	readonly List<Bee> _bees = new();
	readonly Dictionary<int, Node3D> _beeNodes = new();
	readonly List<Pickup> _pickups = new();
	readonly List<(Vector3 pos, EnemyKind kind, bool elite, float t)> _pendingSpawns = new();
	readonly List<HostEffect> _effects = new();
	readonly List<(Vector3 pos, float r, float dmg, float delay, string by, bool iron)> _strikes = new();
	readonly Dictionary<Offer, double> _offerBorn = new();
	List<List<Spawn>> _waves = new();
	/// <summary>
	/// Per-slot stat counters waiting for FlushStats; only slots 0 to 3 are ever queued.
	/// </summary>
	readonly Dictionary<int, Dictionary<string, long>> _statQueue = new();
	readonly Dictionary<int, LocalEffect> _localFx = new();
	List<DoorOption> _doorsOut = new();
	readonly Dictionary<int, Label3D> _stragglerTags = new();
	readonly HashSet<int> _shopsOpen = new();
	readonly SphereShape3D _spotShape = new();
	float _unlockT, _goT;
	int _pendingDoor, _reviveTarget, _nextFx, _nextId;
	double _clearedAt, _saveAt;

	/// <summary>The door clock's label.</summary>
	public string TempoWord() => $"Door clock: {Session.I.Tempo} ({KnockVote.TempoSeconds(Session.I.Tempo):0} s)";

	/// <summary>Called whenever a player connects, leaves, or re-kits. Keeps the CombatRules
	/// roster in step with the players in the session.</summary>
	public void RefreshFighters()
	{
		if (!IsHost) return;
		var people = Session.I.Players.Values.ToList();
		bool pepper = _potluck.Contains("pepper_jam");
		// Exactly four slots; a slot with no player clears its fighter.
		for (int s = 0; s < 4; s++)
		{
			var p = people.FirstOrDefault(x => x.Slot == s);
			if (p == null) { Rules.Fighters[s] = null; continue; }
			// ??= reuses an existing Fighter, so a Build already received for that slot survives a
			// refresh.
			var f = Rules.Fighters[s] ??= new Fighter { Slot = s };
			f.Name = p.Name; f.Kin = p.Kin; f.Weapon = p.Weapon;
			// The shared pepper_jam potluck raises every fighter's elite and boss multiplier to
			// 1.15.
			f.EliteBossMult = pepper ? 1.15f : 1f;
		}
		// The host's own build never arrives through C_Build, so it is copied from the local
		// satchel here.
		if (Local != null && Rules.Fighters[MySlot] is { } mine) mine.Build = Satchel.Build;
	}

	void HostSetBuild(int slot, string json)
	{
		var b = JsonSerializer.Deserialize<Build>(json, Session.Json);
		// A payload that deserializes to null is ignored and leaves the previous build in place.
		if (b == null) return;
		(Rules.Fighters[slot] ??= new Fighter { Slot = slot }).Build = b;
	}

	/// <summary>Publishes your own build to the host and to the player list.</summary>
	public void PublishBuild()
	{
		// The host writes its build straight into Rules; a client sends it as JSON through
		// C_Build.
		if (IsHost) (Rules.Fighters[MySlot] ??= new Fighter { Slot = MySlot }).Build = Satchel.Build;
		else ToHost(MethodName.C_Build, JsonSerializer.Serialize(Satchel.Build, Session.Json));
		Session.I.UpdateMe(p => { p.Patrons = Satchel.Build.Patrons().ToList(); p.Boons = Satchel.Build.Boons.Count; });
	}

	Vector3 PosOf(int slot)
	{
		if (slot == MySlot && Local != null) return Local.Center;
		foreach (var kv in Avatars) if (kv.Value.Slot == slot) return kv.Value.Center;
		// An unknown slot yields the origin, so distance checks built on it measure from there.
		return Vector3.Zero;
	}

	IEnumerable<(int Slot, Vector3 Pos, LifeState Life)> Players()
	{
		if (Local != null) yield return (MySlot, Local.Center, Local.Life);
		foreach (var kv in Avatars) yield return (kv.Value.Slot, kv.Value.Center, kv.Value.Life);
	}

	/// <summary>A trap or a decoy close by pulls the enemy in. Otherwise it goes for the nearest living
	/// hedge, weighted mildly by peer id, or for the entrance when nobody is alive.</summary>
	public (Vector3 Point, int Peer, bool Trap) TargetFor(Enemy e)
	{
		// Any trap or decoy within 16 units overrides players and returns peer -1 with Trap set.
		foreach (var fx in _effects) if (fx.Kind is EffectKind.Trap or EffectKind.Decoy && fx.Pos.DistanceTo(e.GlobalPosition) < 16) return (fx.Pos, -1, true);
		// A swarm comes at whichever hedge is CLOSEST, weighted mildly by who they are.
		Vector3 p = default; int who = -1; float bestD = float.MaxValue;
		if (Local != null && Local.Life == LifeState.Alive)
		{ var c = Local.GlobalPosition; bestD = c.DistanceSquaredTo(e.GlobalPosition); p = c; who = Session.MyId; }
		foreach (var kv in Avatars)
		{
			if (kv.Value.Life != LifeState.Alive) continue;
			// Squared distance is scaled by 1 + (peer % 3) × 0.05, so peer 7 turns a squared
			// distance of 100 into 105; the local player is never weighted.
			var d = kv.Value.GlobalPosition.DistanceSquaredTo(e.GlobalPosition) * (1f + (kv.Value.Peer % 3) * 0.05f);
			if (d < bestD) { bestD = d; p = kv.Value.GlobalPosition; who = kv.Value.Peer; }
		}
		// With nobody alive the target is the layout entrance, or the origin when there is no
		// layout.
		if (who == -1) p = Layout?.Entrance ?? Vector3.Zero;
		return (p, who, false);
	}

	/// <summary>The flat velocity of whichever hedge stands at the given point, or zero.</summary>
	public Vector3 VelocityNear(Vector3 at)
	{
		// A hedge counts as standing at the point within 1.5 units; vertical velocity is zeroed.
		if (Local != null) { var c = Local.GlobalPosition; if (c.DistanceTo(at) < 1.5f) { var v = Local.Velocity; v.Y = 0; return v; } }
		foreach (var kv in Avatars) { var c = kv.Value.GlobalPosition; if (c.DistanceTo(at) < 1.5f) { var v = kv.Value.Vel; v.Y = 0; return v; } }
		return Vector3.Zero;
	}

	public void BroadcastAttack(Enemy e, byte attack, Vector3 a, Vector3 b, float f)
	{
		if (!IsHost) return;
		All(MethodName.H_Attack, e.Id, (int)attack, a, b, f);
		// f acts as the attack's reach, and only reaches between 0 and 6 can trigger Hedge Kin.
		if (f > 0f && f < 6f)
		{
			// Hedge Kin: an attack landing on a living hedge near a kin holder snags the attacker.
			foreach (var h in Rules.Fighters)
			{
				if (h == null || !h.Has("hedge_kin")) continue;
				var holderPos = PosOf(h.Slot);
				// Needs a living player within f + 1.2 of the attack point who is also within 12
				// units of the holder; each holder fires its own snag.
				if (Players().Any(p => p.Life == LifeState.Alive && p.Pos.DistanceTo(a) < f + 1.2f && p.Pos.DistanceTo(holderPos) < 12f) && e.S != null)
				{
					var k = HitIn.Of(HitKind.Snag, h.V("hedge_kin"), false);
					k.SnagStacks = (int)h.V2("hedge_kin");
					ApplyHit(h.Slot, e, k, Vector3.Zero, 0);
				}
			}
		}
		// Traps and decoys caught in the attack soak its damage.
		foreach (var fx in _effects)
			if (fx.Kind is EffectKind.Trap or EffectKind.Decoy && fx.Pos.DistanceTo(a) < f + 1f) fx.Amount -= e.Dmg;
	}

	/// <summary>A hit reported by a player: the host clamps the damage, applies the positional
	/// bonuses and the armour, then resolves it.</summary>
	void HostHit(int slot, int enemyId, float dmg, HitKind kind, int flags, float roll, Vector3 knock)
	{
		// Reports against unknown, dead or statless enemies are dropped.
		if (!Enemies.TryGetValue(enemyId, out var e) || e.Dead || e.S == null) return;
		dmg = Mathf.Clamp(dmg, 0, 600);

		// Bit 0 of flags is passed into HitIn.Of and bit 1 sets Airborne, so flags 3 sets both.
		var h = HitIn.Of(kind, dmg, (flags & 1) != 0);
		h.Airborne = (flags & 2) != 0; h.Roll = roll;

		// Close Company scales off who is adjacent, The Lone Warden scales off who is NOT.
		var me = PosOf(slot);
		if (Session.I.BySlot(slot) is { } p)
		{
			bool crowded = Players().Any(o => o.Slot != slot && o.Life == LifeState.Alive && o.Pos.DistanceTo(me) < 10f);
			bool alone = !Players().Any(o => o.Slot != slot && o.Life == LifeState.Alive && o.Pos.DistanceTo(me) < 15f);
			// CloseCompany 20 gives ×1.2. Crowded means someone within 10 units, alone means
			// nobody within 15, so a nearest ally between 10 and 15 triggers neither.
			if (crowded) h.Damage *= 1f + p.CloseCompany / 100f;
			if (alone) h.Damage *= 1f + p.LoneWarden / 100f;
		}

		// A BEETLE's armour depends on where it was hit; stings and snag bite through it.
		if (e is Beetle bt && kind != HitKind.Bee && kind != HitKind.Snag)
			h.Damage *= bt.ArmourMult((e.AimPoint - me).Normalized());

		// A nearby Pollen Cloud holder marks the target.
		foreach (var f in Rules.Fighters)
		{
			if (f == null || f.Slot == slot || !f.Has("pollen_cloud")) continue;
			if (PosOf(f.Slot).DistanceTo(me) <= f.V2("pollen_cloud"))
			{ h.Mark = true; h.MarkOwner = f.Slot; }
		}

		ApplyHit(slot, e, h, knock, 0);
	}

	/// <summary>Your own slot uses the Ghost Story rank of your local profile; every other
	/// slot gets a fixed 1.5.</summary>
	float GhostMultFor(int slot) => slot == MySlot ? Mathf.Max(1f, Main.Profile!.Talent("ghost_story")) : 1.5f;

	/// <summary>The common spine for every hit: the hit itself, then whatever it triggered.</summary>
	void ApplyHit(int slot, Enemy e, HitIn h, Vector3 knock, int depth)
	{
		if (e.S == null || e.Dead) return;
		var o = Rules.Hit(slot, e.S, h);
		// Floating numbers are shown only for your own indirect hits (effects, bees, chains) of at
		// least 1 damage.
		if (o.Damage > 0) { e.HurtCount++; if (slot == MySlot && h.Kind is not (HitKind.Primary or HitKind.Alt or HitKind.Bonk or HitKind.Pound) && o.Damage >= 1f)
					{ Fx.Damage(e.AimPoint + Vector3.Up * 0.4f, o.Damage, o.Crit, true); } }
		if (knock.LengthSquared() > .01f) e.ApplyKnock(knock);
		if (o.Froze) Stat(slot, "freezes");
		if (o.Discharged) Stat(slot, "discharges");
		if (h.Kind == HitKind.Snag) Stat(slot, "snag_damage", (long)o.Damage);
		// RunFx passes depth + 1 and its hits reuse that depth. A direct hit starts at 0, so
		// follow-ups can nest four levels before the chain stops.
		if (depth < 4) foreach (var f in o.Fx) RunFx(f, e, depth + 1);
		// The kill is resolved after the follow-ups, so the killing hit still fires its effects.
		if (o.Killed) HostKill(e, slot, o.KillCredit);
	}

	void HostKill(Enemy e, int killer, List<int> credit)
	{
		// Guards against a second kill broadcast when several hits finish the same enemy.
		if (e.Dead) return;
		var def = Ixvolor.Core.Content.Enemies.Get(e.Kind);
		int mask = 0;
		// Credit slots 0 and 2 give mask 0b101 = 5.
		foreach (var s in credit) mask |= 1 << s;
		// Elites drop 4 extra dew on top of the kind's base.
		int dew = def.Dew + (e.Elite ? 4 : 0);
		var at = e.GlobalPosition;
		// Dead is set before broadcasting, so any later hit this frame returns early.
		e.Dead = true;
		All(MethodName.H_Kill, e.Id, killer, at, dew, e.Elite, mask);
	}

	void HostStatusTick(Enemy e, float dt)
	{
		var o = Rules.Tick(e.S, dt, e.Moved, e.Knocked);
		// Knockback is consumed once per tick.
		e.Knocked = 0f;
		// Ticks of 0.5 damage or less are not counted as hurts or stats.
		if (o.Damage > 0.5f)
		{
			e.HurtCount++;
			if (e.S.SnagOwner == MySlot) _snagAccum += o.Damage;
			Stat(e.S.SnagOwner, "snag_damage", (long)o.Damage);
		}
		foreach (var f in o.Fx) RunFx(f, e, 1);
		// Status kills are credited to the current snag owner.
		if (o.Killed) HostKill(e, e.S.SnagOwner, o.KillCredit);
	}

	/// <summary>Your own stats go straight to your profile; those of the other slots are
	/// queued and sent out by FlushStats.</summary>
	void Stat(int slot, string key, long by = 1)
	{
		// Your own slot is handled first, so it bypasses the range check below.
		if (slot == MySlot) { Main.Profile!.Bump(key, by); return; }
		if (slot < 0 || slot > 3) return;
		if (!_statQueue.TryGetValue(slot, out var d)) _statQueue[slot] = d = new();
		// Repeated keys add up until the next flush.
		d[key] = d.GetValueOrDefault(key) + by;
	}

	/// <summary>Every 2 seconds the host broadcasts the stats queued for each slot
	/// since the last tick. Then resets.</summary>
	void FlushStats(float dt)
	{
		_statSendT += dt;
		// The timer keeps running while the queue is empty, so the first stat after a quiet spell
		// goes out on the next call.
		if (_statSendT < 2f || _statQueue.Count == 0) return;
		_statSendT = 0f;
		foreach (var (slot, d) in _statQueue)
			if (d.Count > 0) All(MethodName.H_Stats, slot, JsonSerializer.Serialize(d, Session.Json));
		_statQueue.Clear();
	}

	/// <summary>
	/// Skips the dead and the excluded enemy (null excludes none) and sorts by aim-point distance.
	/// </summary>
	List<Enemy> Nearest(Vector3 from, float radius, int count, Enemy except) =>
		Enemies.Values.Where(x => !x.Dead && x != except && x.AimPoint.DistanceTo(from) <= radius)
					  .OrderBy(x => x.AimPoint.DistanceTo(from)).Take(count).ToList();

	void RunFx(Followup fx, Enemy from, int depth)
	{
		var at = from.AimPoint;
		// Null when the owner has no fighter; only FreezeArea reads it, falling back to 2 seconds.
		var att = Rules.F(fx.Owner);
		switch (fx.Kind)
		{
		case FxKind.Chain:
		{
			All(MethodName.H_Fx, Fx.Zap, at + Vector3.Up * 14f, at, 1f);
			// The origin takes the full amount and each neighbour 0.6 of it, so 50 becomes 30.
			var first = HitIn.Of(HitKind.Chain, fx.Amount, false); first.JoltPips = fx.Pips;
			ApplyHit(fx.Owner, from, first, Vector3.Zero, depth);
			foreach (var n in Nearest(at, fx.Radius, fx.Count, from))
			{
				All(MethodName.H_Fx, Fx.Zap, at, n.AimPoint, 0f);
				var h = HitIn.Of(HitKind.Chain, fx.Amount * 0.6f, false); h.JoltPips = fx.Pips;
				ApplyHit(fx.Owner, n, h, Vector3.Zero, depth);
			}
			Sfx.At("thunder", at, 0f, 1f, .06f, 40f, 25); break;
		}
		case FxKind.Bolt or FxKind.Discharge:
		{
			var hit = new HashSet<Enemy> { from };
			var pos = at;
			for (int i = 0; i < fx.Count; i++)
			{
				// Asking for hit.Count + 1 nearest guarantees one unhit candidate when enough
				// enemies are in range; after two hops hit holds 3, so 4 are fetched.
				var n = Nearest(pos, fx.Radius, hit.Count + 1, null).FirstOrDefault(x => !hit.Contains(x));
				// The chain ends early when no fresh enemy lies within reach of the last hop.
				if (n == null) break;
				hit.Add(n);
				All(MethodName.H_Fx, Fx.Zap, pos, n.AimPoint, 0f);
				var h = HitIn.Of(HitKind.Bolt, fx.Amount, false); h.JoltPips = fx.Pips;
				ApplyHit(fx.Owner, n, h, Vector3.Zero, depth);
				// Each hop searches from the enemy just struck, not from the origin.
				pos = n.AimPoint;
			}
			if (fx.Kind == FxKind.Discharge) All(MethodName.H_Fx, Fx.Sparkle, at, Vector3.Zero, 0f);
			break;
		}
		case FxKind.ChillArea:
			All(MethodName.H_Fx, Fx.Shockwave, at, Vector3.Zero, fx.Radius);
			foreach (var n in Nearest(at, fx.Radius, 30, null))
			{
				// The origin enemy takes no damage but still gets the chill stacks.
				var h = HitIn.Of(HitKind.Burst, n == from ? 0 : fx.Amount, false); h.ChillStacks = fx.Count;
				ApplyHit(fx.Owner, n, h, Vector3.Zero, depth);
			}
			break;
		case FxKind.FreezeArea:
			All(MethodName.H_Fx, Fx.Shockwave, at, Vector3.Zero, fx.Radius);
			foreach (var n in Nearest(at, fx.Radius, 30, except: from))
				if (n.S != null) Rules.Freeze(fx.Owner, n.S, att?.FreezeSeconds() ?? 2.0f, new HitOut());
			break;
		case FxKind.Pull:
		{
			var d = PosOf(fx.Owner) - from.GlobalPosition; d.Y = 0;
			// Pulls horizontally toward the owner with strength Amount × 4.5 plus an upward lift
			// of 2; skipped within about 0.7 units.
			if (d.LengthSquared() > .5f) from.ApplyKnock(d.Normalized() * fx.Amount * 4.5f + Vector3.Up * 2f);
			All(MethodName.H_Fx, Fx.Bonk, at, PosOf(fx.Owner), 0f); break;
		}
		case FxKind.SpreadSnag:
			All(MethodName.H_Fx, Fx.DustBurst, at, Vector3.Zero, fx.Radius);
			foreach (var n in Nearest(at, fx.Radius, fx.Count, except: from))
			{
				// At least one snag stack, even when Amount truncates to 0.
				var h = HitIn.Of(HitKind.Snag, 0f, false); h.SnagStacks = Math.Max(1, (int)fx.Amount);
				ApplyHit(fx.Owner, n, h, Vector3.Zero, depth);
			}
			break;
		case FxKind.Burst:
		{
			var burst = HitIn.Of(HitKind.Burst, fx.Amount, false);
			All(MethodName.H_Fx, Fx.DustBurst, at, Vector3.Zero, fx.Radius);
			ApplyHit(fx.Owner, from, burst, Vector3.Zero, depth);
			// Up to 6 neighbours get snag stacks but no damage.
			foreach (var n in Nearest(at, fx.Radius, 6, from))
			{
				var h = HitIn.Of(HitKind.Snag, 0f, false); h.SnagStacks = fx.Count;
				ApplyHit(fx.Owner, n, h, Vector3.Zero, depth);
			}
			break;
		}
		case FxKind.Bees:
			for (int i = 0; i < fx.Count; i++) SpawnBee(fx.Owner, at + Vector3.Up * 0.3f, fx.Amount, fx.Flag);
			break;
		case FxKind.Shrapnel:
			foreach (var n in Nearest(at, fx.Radius, fx.Count, except: from))
			{
				All(MethodName.H_Fx, Fx.Zap, at, n.AimPoint, 2f);
				// Shrapnel always adds 2 chill stacks.
				var h = HitIn.Of(HitKind.Burst, fx.Amount, false); h.ChillStacks = 2;
				ApplyHit(fx.Owner, n, h, Vector3.Zero, depth);
			}
			break;
		case FxKind.Ball:
		{
			var pos = from.GlobalPosition; pos.Y += 0.6f;
			AddEffect(EffectKind.Ball, fx.Owner, pos, RandomFlat(), 5f, 2f, fx.Amount);
			break;
		}
		case FxKind.ShieldAllies:
		{
			var me = PosOf(fx.Owner);
			foreach (var pl in Players())
				if (pl.Life == LifeState.Alive && pl.Pos.DistanceTo(me) <= fx.Radius)
					All(MethodName.H_Grant, pl.Slot, (int)Fighter.Fx.Shield, fx.Amount);
			break;
		}
		case FxKind.Heal:
			All(MethodName.H_Grant, fx.Owner, (int)Fighter.Fx.Heal, fx.Amount);
			break;
		case FxKind.Shatter:
			All(MethodName.H_Fx, Fx.Reveal, at, Vector3.Zero, from.BodyRadius);
			break;
		case FxKind.Crush:
			All(MethodName.H_Fx, Fx.Splat, at, Vector3.Zero, from.BodyRadius);
			break;
		}
	}

	Vector3 RandomFlat()
	{
		// A uniform angle in [0, Tau) on the horizontal plane.
		var a = _hostRng.Range(0, Mathf.Tau);
		return new(Mathf.Cos(a), 0, Mathf.Sin(a));
	}

	void SpawnBee(int owner, Vector3 at, float dmg, bool allySnag)
	{
		var att = Rules.F(owner);
		bool queen = Rules.NextBeeIsQueen(owner);
		// drone_army adds its value as a percentage, so 50 gives 6 × 1.5 = 9 seconds.
		float life = 6f * (1f + (att?.Has("drone_army") == true ? att.V("drone_army") / 100f : 0f));
		// Ids wrap at 16 bits. A queen deals queens_guard damage (30 without it) and stings three
		// times.
		_bees.Add(new Bee { Id = _nextFx++ & 0xffff, Owner = owner, Pos = at,
			Vel = new(_hostRng.Range(-3f, 3f), 4f, _hostRng.Range(-3f, 3f)), Life = life,
			Damage = queen ? (att?.V("queens_guard") ?? 30) : dmg, Queen = queen, AllySnag = allySnag,
			Stings = queen ? 3 : 1 });
		Stat(owner, "bees");
	}

	void HostBeesTick(float dt)
	{
		// Walks backwards so RemoveAt never skips a bee.
		for (int i = _bees.Count - 1; i >= 0; i--)
		{
			var b = _bees[i]; b.Life -= dt;
			if (b.Life <= 0) { _bees.RemoveAt(i); continue; }

			Enemy t = null;
			// A missing or dead target forces a new pick, as does the -1 set after a sting.
			if (!Enemies.TryGetValue(b.Target, out t) || t.Dead)
			{
				// With Honey Trap, bees prefer enemies that are already snagged.
				var att = Rules.F(b.Owner); bool honey = att?.Has("honey_trap") == true;
				// Honey Trap subtracts 20 from a snagged enemy's distance, so a snagged enemy at
				// 25 units (score 5) beats a clean one at 10.
				t = Enemies.Values.Where(e => !e.Dead).OrderBy(e => e.AimPoint.DistanceTo(b.Pos) - (honey && e.S?.Snag > 0 ? 20f : 0f)).FirstOrDefault();
				b.Target = t?.Id ?? -1;
			}
			// With no target the bee heads for a point 1.5 units above its owner; queens fly at
			// 16, others at 13.
			var want = ((t?.AimPoint ?? PosOf(b.Owner) + Vector3.Up * 1.5f) - b.Pos).Normalized() * (b.Queen ? 16f : 13f);
			b.Vel = b.Vel.MoveToward(want, 40f * dt);
			// Seeding the wobble with Id keeps bees in a swarm from moving in lockstep.
			b.Vel += new Vector3(Mathf.Sin(b.Life * 13f + b.Id), Mathf.Cos(b.Life * 11f), Mathf.Sin(b.Life * 9f)) * .5f;
			b.Pos += b.Vel * dt;

			// A sting lands within the target's body radius plus 0.3.
			if (t != null && b.Pos.DistanceTo(t.AimPoint) < t.BodyRadius + .3f)
			{
				var h = HitIn.Of(HitKind.Bee, b.Damage, false); h.CarriesAllySnag = b.AllySnag;
				ApplyHit(b.Owner, t, h, Vector3.Zero, 1);
				Sfx.At("sting", b.Pos, -10, 1, .06f, 40f, 25);
				// The bee bounces back at half speed with an upward kick and must pick a new
				// target.
				b.Stings--; b.Target = -1; b.Vel = -b.Vel * .5f + Vector3.Up * 4;
				// The reverse loop keeps index i valid for this removal.
				if (b.Stings <= 0) _bees.RemoveAt(i);
			}
		}
		// Offline there are no clients, so bees are drawn here.
		if (!Session.Online) RenderBeesLocally();
	}
}
