/*
 * Builds one room's node subtree from a seeded random generator. The radius, fog, smog and prop
 * counts are chosen by room kind. Visual nodes go under L.Root, and matching static colliders go
 * under L.Nav on WorldLayer, which is the only layer the navigation mesh parses. Build fills the
 * layout's door slots first; HedgeRing then reads them to leave gaps, and Interior scatters props
 * around reserved circles through Place, which records each footprint so later props keep clear.
 * Every random value comes from the same generator in a fixed order, so the same seed reproduces a
 * room only while that order is unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Art;

namespace Ixvolor.Game.Scenery;

/// <summary>
/// Builds one meadow room: floor ringed by hedges, door slots spaced along the hedge line,
/// dressing props, and a NavigationRegion3D whose static colliders follow the hedges and props.
/// </summary>
public static class RoomBuilder
{
	/// <summary>
	/// Bit 0, used both as every static body's collision layer and as the nav mesh's geometry mask.
	/// </summary>
	const uint WorldLayer = 1;

	/// <summary>Room geometry: floor and hedges at radius R, doors seated in the hedge ring,
	/// entrance on the +Z side.</summary>
	public static RoomLayout Build(Node3D parent, RoomKind kind, int index, ulong seed, int doors)
	{
		// Inserting, removing or reordering any draw below shifts every later value for the same
		// seed.
		var rng = new RandomNumberGenerator { Seed = seed };
		var L = new RoomLayout { Root = new Node3D { Name = $"Room{index}" } };
		parent.AddChild(L.Root);
		// Only the default branch draws from rng, so fixed-size kinds consume no value here.
		L.Radius = kind switch
		{
			RoomKind.Clearing => 22f,
			RoomKind.Spring => 22f,
			RoomKind.Peddler => 22f,
			RoomKind.MiniBoss => 32f,
			RoomKind.Boss => 40f,
			_ => rng.RandfRange(28f, 33f)
		};
		float R = L.Radius;
		bool mill = kind == RoomKind.ThickSmog;
		float azimuth = rng.RandfRange(-0.5f, 0.5f);
		// Unit horizontal vector within ±0.5 rad of -Z; for example, azimuth 0 gives (0, 0, -1).
		// The backdrop also uses it to line up the smokestacks.
		L.MillDir = new Vector3(Mathf.Sin(azimuth), 0f, -Mathf.Cos(azimuth));
		float ambient = 0.26f, fog = mill ? 0.009f : 0.0035f;
		Color? fogCol = null;
		float smog = mill ? 0.8f : kind == RoomKind.Boss ? 0.7f : 0.35f;
		float cloud = rng.RandfRange(0.35f, 0.65f);
		if (mill) fogCol = new Color(0.62f, 0.66f, 0.5f);
		var env = Stage.MakeEnvironment(ambient, fog, L.MillDir, smog, cloud, fogCol);
		L.Root.AddChild(env);
		L.Root.AddChild(Stage.MakeSun(0.78f, rng.RandfRange(-60f, -42f), rng.RandfRange(0f, 360f)));
		L.Nav = new NavigationRegion3D { Name = "Nav" };
		// Bakes only from static colliders on WorldLayer. The bake box reaches 2 m past the radius
		// on each side; for R = 22 that is x and z from -24 to 24, and y from -2 to 6.
		L.Nav.NavigationMesh = new NavigationMesh
		{
			GeometryParsedGeometryType = NavigationMesh.ParsedGeometryType.StaticColliders,
			GeometryCollisionMask = WorldLayer,
			AgentRadius = 0.5f, AgentHeight = 1.5f, AgentMaxClimb = 0.5f, AgentMaxSlope = 40,
			CellSize = 0.25f, CellHeight = 0.25f,
			FilterBakingAabb = new Aabb(new Vector3(-R - 2f, -2f, -R - 2f), new Vector3(R * 2 + 4, 8, R * 2 + 4))
		};
		L.Root.AddChild(L.Nav);
		// Purely visual and far larger than any room; walkable ground comes from the separate
		// floor box below.
		var ground = new MeshInstance3D
		{
			Mesh = new PlaneMesh { Size = new Vector2(420f, 420f), SubdivideWidth = 4, SubdivideDepth = 4 }
		};
		ground.MaterialOverride = Mats.Custom("ground",
			("smog_stain", mill ? 0.9f : kind == RoomKind.Boss ? 0.6f : 0.25f),
			("albedo", new Color(0.62f, 0.62f, 0.6f)));
		L.Root.AddChild(ground);
		// Floor collider with its top at y = 0 (centre -0.5, height 1), sized 2R + 30 so it runs
		// under the hedge colliders; for R = 22 it is 74 m square.
		Box(L.Nav, new Vector3(0, -0.5f, 0), new Vector3(R * 2 + 30f, 1f, R * 2 + 30f));
		L.Entrance = new Vector3(0f, 0.1f, R - 4f);
		L.EntranceYaw = 0f;
		// Four spawns with x offsets -2.4, -0.8, 0.8 and 2.4, and z alternating 0 and 1.2 behind
		// the entrance.
		for (int i = 0; i < 4; i++) L.Spawns.Add(L.Entrance + new Vector3((i - 1.5f) * 1.6f, 0f, (i % 2) * 1.2f));
		var doorAngles = new List<float>();
		// Doors are spread evenly between -span and +span degrees: three doors give -28, 0 and 28,
		// and two give -22 and 22. When doors is 1, the single door sits at 0 and avoids the
		// division by doors - 1; zero doors add no slots.
		float span = doors switch { 1 => 0f, 2 => 22f, _ => 28f };
		for (int i = 0; i < doors; i++)
		{
			float deg = doors == 1 ? 0f : -span + 2 * span * i / (doors - 1);
			doorAngles.Add(Mathf.DegToRad(deg));
		}
		foreach (float a in doorAngles)
		{
			// Angle 0 points to -Z, opposite the entrance, and each slot sits 0.5 m outside the
			// radius.
			var outward = new Vector3(Mathf.Sin(a) * (R + 0.5f), 0f, -Mathf.Cos(a) * (R + 0.5f));
			var face = (-outward with { Y = 0 }).Normalized();
			// LookingAt aims -Z at the centre; the half turn about Up then makes the slot's -Z
			// point away from the room.
			var basis = Basis.LookingAt(face, Vector3.Up).Rotated(Vector3.Up, Mathf.Pi);
			L.DoorSlots.Add(new Transform3D(basis, outward));
		}
		// Must follow the door-slot loop, because HedgeRing reads L.DoorSlots to place the door
		// blocker boxes.
		HedgeRing(L, rng, doorAngles, kind);
		Backdrop(L, rng, kind);
		L.Feature = new Vector3(0f, 0f, -2f);
		// Reserved circles that Place will avoid: the entrance (7 m), the centre (3 m for Combat
		// and ThickSmog, otherwise 7 m) and each door (7.5 m). Place also appends each placed prop
		// to this list.
		var avoid = new List<(Vector2 pos, float r)>
		{
			(new Vector2(L.Entrance.X, L.Entrance.Z), 7f),
			(new Vector2(0f, 0f), kind == RoomKind.Combat || mill ? 3f : 7f)
		};
		foreach (var t in L.DoorSlots) avoid.Add((new Vector2(t.Origin.X, t.Origin.Z), 7.5f));
		// Kinds with no case here get no interior props.
		switch (kind)
		{
			case RoomKind.ThickSmog or RoomKind.Combat:
				Interior(L, rng, avoid, R, setPiece: true, density: 1f); break;
			case RoomKind.Clearing:
				Interior(L, rng, avoid, R, setPiece: false, density: 0.5f);
				Flowers(L, rng, R, 30);
				break;
			case RoomKind.Spring or RoomKind.Peddler:
				Interior(L, rng, avoid, R, setPiece: false, density: 0.4f);
				Flowers(L, rng, R, 18);
				break;
			case RoomKind.MiniBoss:
				Interior(L, rng, avoid, R, setPiece: false, density: 0.45f, keepCentre: 12f);
				break;
			case RoomKind.Boss:
				Interior(L, rng, avoid, R, setPiece: false, density: 0.35f, keepCentre: 16f);
				break;
		}
		int puffs = kind is RoomKind.Combat or RoomKind.ThickSmog ? 8
			: kind is RoomKind.MiniBoss or RoomKind.Boss ? 6 : 0;
		for (int i = 0; i < puffs; i++)
		{
			// Puffs are spread evenly by index across a fixed arc, with ±0.1 rad jitter. Max(1,
			// ...) keeps the divisor non-zero for a single puff.
			float ua = 0.47123894f + 4.3982296f * i / Mathf.Max(1, puffs - 1) + rng.RandfRange(-0.1f, 0.1f);
			float r = R * rng.RandfRange(0.55f, 0.82f);
			var at = new Vector3(Mathf.Sin(ua + 2.042035f) * r, 0f, -Mathf.Cos(ua + 2.042035f) * r);
			// A vent within 12 m of the entrance is pushed 10 m toward -Z; the new spot is not
			// checked again.
			if (at.DistanceTo(L.Entrance) < 12f) at.Z -= 10f;
			L.Vents.Add(at);
			var puff = new MeshInstance3D
			{
				Mesh = MeshKit.Cached("vent", () => MeshKit.Lathe(new List<Vector2>
				{ new(0, .02f), new(1.4f, 0), new(1.6f, .2f), new(1.2f, .35f), new(.9f, .1f), new(0, .08f) }, 18)),
				MaterialOverride = Mats.Toon(2f, false, 0, .35f, 0, .55f)
			};
			Paint.Dangerous(Paint.Grey(puff, .08f), .45f);
			puff.Position = at;
			L.Root.AddChild(puff);
		}
		return L;
	}

	/// <summary>StaticBody3D on the world layer, added to the parent at the given position.</summary>
	public static StaticBody3D Body(Node3D parent, Vector3 pos)
	{
		// A mask of 0 means the body itself detects nothing; other bodies still collide with it on
		// WorldLayer.
		var body = new StaticBody3D { CollisionLayer = WorldLayer, CollisionMask = 0 };
		body.Position = pos;
		parent.AddChild(body);
		return body;
	}

	public static void Box(Node3D parent, Vector3 pos, Vector3 size, Vector3 rot = default)
	{
		var body = Body(parent, pos);
		// The rotation is set on the body, so the box turns about its own centre at pos.
		body.Rotation = rot;
		body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = size } });
	}

	public static void Cylinder(Node3D parent, Vector3 pos, float radius, float height)
	{
		// Raised by half the height so the cylinder's base sits at pos.Y.
		var body = Body(parent, pos + Vector3.Up * height / 2);
		body.AddChild(new CollisionShape3D { Shape = new CylinderShape3D { Radius = radius, Height = height } });
	}

	/// <summary>Convex collider from a mesh.</summary>
	public static void Convex(Node3D parent, MeshInstance3D mi)
	{
		// The body takes the mesh's global origin and its local basis. The scale is then reset on
		// the body and moved onto the shape, so it is not applied twice. The cast throws
		// InvalidCastException for any mesh that is not an ArrayMesh.
		var body = Body(parent, mi.GlobalTransform.Origin);
		body.Basis = mi.Basis; body.Scale = Vector3.One;
		var shape = ((ArrayMesh)mi.Mesh).CreateConvexShape(clean: true, simplify: true);
		var col = new CollisionShape3D { Shape = shape };
		col.Scale = mi.Scale;
		body.AddChild(col);
	}

	/// <summary>Hedge bushes in a ring just outside the room radius, with gaps at the doors,
	/// each backed by a cylinder collider so the nav mesh stops at the hedge line.</summary>
	static void HedgeRing(RoomLayout L, RandomNumberGenerator rng, List<float> doorAngles, RoomKind kind)
	{
		// The ring sits 3.5 m outside the radius. For R = 22, ringR is 25.5 and the circumference
		// is about 160.2 m, so 160.2 / 7.5 ≈ 21.4 rounds up to 22 bush positions.
		float ringR = L.Radius + 3.5f;
		// One bush per ~7.5m of circumference.
		int n = Mathf.CeilToInt(Mathf.Tau * ringR / 7.5f);
		// Half-width of each door gap in radians, scaled inversely with the radius: R = 30 gives
		// 5.5° and R = 22 gives 7.5°.
		float gap = Mathf.DegToRad(5.5f) * 30f / L.Radius;
		for (int i = 0; i < n; i++)
		{
			float a = i / (float)n * Mathf.Tau;
			// Bush angles run from 0 to Tau; wrapping them to ±π matches the door angles, which
			// are measured the same way from -Z.
			float fromNorth = Mathf.Wrap(a, -Mathf.Pi, Mathf.Pi);
			if (doorAngles.Any(d => Mathf.Abs(Mathf.AngleDifference(fromNorth, d)) < gap)) continue;
			var p = new Vector3(Mathf.Sin(fromNorth) * ringR, rng.RandfRange(3.2f, 5.2f),
				-Mathf.Cos(fromNorth) * ringR);
			var bush = Props.Hedge(rng.RandfRange(5.2f, 6.6f), (int)(rng.Randi() % 1000), new Vector3(1.35f, rng.RandfRange(1.0f, 1.3f), 1f),
				rng.RandfRange(0.22f, 0.30f), 220);
			bush.Position = p;
			bush.Rotation = new Vector3(0f, -fromNorth + Mathf.Pi / 2f + rng.RandfRange(-0.2f, 0.2f), 0f);
			L.Root.AddChild(bush);
			// The collider sits at ground level even though the visual bush is raised 3.2–5.2 m.
			// Cylinder puts its base at y = 0 and makes it 16 m tall.
			Cylinder(L.Nav, p with { Y = 0 }, 5.4f, 16f);
		}
		var twig = SetPieces.Twig(rng, 9f);
		twig.Position = new Vector3(0, 0f, L.Radius + 2.6f);
		L.Root.AddChild(twig);
		// Closes the +Z side behind the entrance with a 14 × 6 × 3 box at the hedge radius.
		Box(L.Nav, new Vector3(0f, 3f, L.Radius + 3.5f), new Vector3(14f, 6f, 3f));
		foreach (var slot in L.DoorSlots)
		{
			var o = slot.Origin;
			// Each door gets a 9 × 8 × 2 box 3 m beyond its slot. The yaw from Atan2 turns its
			// thin side along the radius, so the wide face spans the gap.
			var d = (o with { Y = 0 }).Normalized() * 3f;
			Box(L.Nav, o + d + Vector3.Up * 4f, new Vector3(9f, 8f, 2f),
				new Vector3(0f, Mathf.Atan2(o.X + d.X, o.Z + d.Z), 0f));
		}
	}

	/// <summary>Giant dressing beyond the hedges: no simulation, nothing in nav.</summary>
	static void Backdrop(RoomLayout L, RandomNumberGenerator rng, RoomKind kind)
	{
		// Backdrop props get no colliders, so they never enter the nav bake.
		float ringR = L.Radius;
		for (int i = 0; i < 16; i++)
		{
			float a = i / 16f * Mathf.Tau + rng.RandfRange(-0.1f, 0.1f);
			var outside = ringR + 16f;
			var p = new Vector3(Mathf.Sin(a) * outside, rng.RandfRange(6f, 10f), -Mathf.Cos(a) * outside);
			var bush = Props.Hedge(rng.RandfRange(9f, 12f), 500 + i, new Vector3(1.6f, 1.2f, 1f),
				rng.RandfRange(0.18f, 0.24f), 180);
			bush.Position = p;
			bush.Rotation = new Vector3(0, -a + Mathf.Pi / 2f, 0f);
			L.Root.AddChild(bush);
		}
		for (int i = 0; i < 9; i++)
		{
			float a = rng.RandfRange(0f, Mathf.Tau);
			float outside = ringR + rng.RandfRange(38f, 80f);
			var trunk = SetPieces.Trunk(rng, rng.RandfRange(6f, 11f), rng.RandfRange(90f, 140f));
			trunk.Position = new Vector3(Mathf.Sin(a) * outside, 0f, -Mathf.Cos(a) * outside);
			L.Root.AddChild(trunk);
		}
		for (int i = 0; i < 5; i++)
		{
			var dand = Props.Dandelion(rng, rng.RandfRange(18f, 28f));
			float a = rng.RandfRange(0f, Mathf.Tau);
			float outside = ringR + rng.RandfRange(10f, 22f);
			dand.Position = new Vector3(Mathf.Sin(a) * outside, 0f, -Mathf.Cos(a) * outside);
			dand.Scale = Vector3.One * 1.4f;
			L.Root.AddChild(dand);
		}
		int towers = kind == RoomKind.Boss ? 5 : 3;
		for (int i = 0; i < towers; i++)
		{
			var perp = L.MillDir.Cross(Vector3.Up);
			float along = kind == RoomKind.Boss ? 150f : 230f;
			// Towers form a row across MillDir, 28 m apart and centred on the axis, each 12 m
			// farther out. With three non-boss towers, along is 230, 242 and 254, and the side
			// offsets are -28, 0 and 28.
			var pillar = L.MillDir * (along + i * 12f) + perp * (i - (towers - 1) / 2f) * 28f;
			float h = rng.RandfRange(70f, 110f);
			var sp = SetPieces.Smokestack(h);
			sp.Position = pillar;
			L.Root.AddChild(sp);
			for (int p = 0; p < 4; p++)
			{
				var puff = new MeshInstance3D
				{
					Mesh = MeshKit.Blob(rng.RandfRange(8f, 14f), 0.30f, 700 + i * 10 + p),
					MaterialOverride = Mats.Toon(3f, false, 0, 0.15f, 0, 0.5f)
				};
				Paint.Dangerous(Paint.Grey(puff, .20f), .35f);
				// Four smoke blobs step 9 m up and 9 m along +X, starting 8 m above the stack
				// height h.
				puff.Position = pillar + new Vector3(rng.RandfRange(-6f, 6f) + p * 9f, h + 8f + p * 9f, rng.RandfRange(-6f, 6f));
				L.Root.AddChild(puff);
			}
		}
	}

	/// <summary>
	/// Rejection sampling with up to 30 tries. sqrt(Randf()) spreads points evenly over the disc,
	/// and the maximum distance of R - 5 - radius keeps a prop's edge at least 5 m inside the
	/// radius. A candidate is rejected if it lies inside keepCentre or overlaps any circle in used.
	/// On success the footprint is recorded and true is returned; on failure at is default and
	/// callers skip the prop.
	/// </summary>
	static bool Place(RandomNumberGenerator rng, List<(Vector2 pos, float r)> used, float R, float radius, out Vector3 at, float keepCentre = 0)
	{
		for (int attempt = 0; attempt < 30; attempt++)
		{
			float a = rng.RandfRange(0f, Mathf.Tau), dist = Mathf.Sqrt(rng.Randf()) * (R - 5f - radius);
			var p = new Vector2(Mathf.Cos(a) * dist, Mathf.Sin(a) * dist);
			if (p.Length() < keepCentre) continue;
			if (used.Any(u => u.pos.DistanceTo(p) < u.r + radius)) continue;
			used.Add((p, radius)); at = new Vector3(p.X, 0, p.Y);
			return true;
		}
		at = default; return false;
	}

	/// <summary>Clumps, stones, stumps, toadstools, twigs and one set piece, scattered so they
	/// keep clear of each other and of the reserved spots. density scales the counts.</summary>
	static void Interior(RoomLayout L, RandomNumberGenerator rng, List<(Vector2 pos, float r)> used,
		float R, bool setPiece, float density, float keepCentre = 0)
	{
		// A 45% chance of a set piece that builds its own colliders in L.Nav; otherwise a six-way
		// pick in which the last choice has need 0 and places nothing.
		if (setPiece && rng.Randf() < 0.45f)
		{
			int which = rng.RandiRange(0, 2);
			float need = which switch { 0 => 7.2f, 1 => 8.4f, _ => 4.2f };
			if (Place(rng, used, R, need, out var at, keepCentre: 8f))
			{
				float a = rng.RandfRange(0f, Mathf.Tau);
				Node3D piece = which switch { 0 => SetPieces.PocketWatch(L.Nav, at, a), 1 => SetPieces.Spoon(L.Nav, at, a), _ => SetPieces.Eggshell(L.Nav, at, a) };
				L.Root.AddChild(piece);
			}
		}
		else if (setPiece)
		{
			int which = rng.RandiRange(0, 5);
			float need = which switch { 0 => 6.5f, 1 => 7f, 2 => 3f, 3 => 3f, 4 => 4f, _ => 0f };
			if (need > 0 && Place(rng, used, R, need, out var at, keepCentre: 8f))
			{
				Node3D node;
				switch (which)
				{
					case 0:
						node = SetPieces.Boot(1f);
						Box(L.Nav, at, new Vector3(13, 5.4f, 6));
						break;
					case 1:
						node = SetPieces.Teacup(1f);
						Cylinder(L.Nav, at + new Vector3(1.2f, 0, 0), 3f, 5.5f);
						break;
					case 2:
						node = SetPieces.Thimble(1f);
						Cylinder(L.Nav, at, 2.3f, 4.2f);
						break;
					case 3:
						node = SetPieces.Spool(1f);
						Cylinder(L.Nav, at, 2.45f, 4f);
						break;
					default:
						node = SetPieces.Matchbox(1f);
						Box(L.Nav, at + Vector3.Up, new Vector3(6, 2, 3.6f));
						break;
				}
				float a = rng.RandfRange(0f, Mathf.Tau);
				node.Position = at;
				node.Rotation = new Vector3(0f, a, 0f);
				L.Root.AddChild(node);
				// Box and Cylinder each append exactly one body to L.Nav, so the last child is the
				// collider just made. It is yawed to match the prop. For the boot and the teacup,
				// the position is then reset to an off-centre offset rotated by a, which replaces
				// the offset passed to Cylinder. For example, a = π/2 turns (-1.8, 0, 0) into (0,
				// 0, 1.8).
				var made = (Node3D)L.Nav.GetChild(L.Nav.GetChildCount() - 1);
				made.Rotation = new Vector3(0f, a, 0f);
				if (which == 0) made.Position = at + new Vector3(-1.8f, 0, 0).Rotated(Vector3.Up, a) + Vector3.Up * 2.7f;
				if (which == 1) made.Position = at + new Vector3(1.2f, 0, 0).Rotated(Vector3.Up, a) + Vector3.Up * 2.75f;
			}
		}
		// Counts scale by density and are then rounded; for example, 5 clumps at density 0.4 give
		// 2.
		int clumps = Mathf.RoundToInt(rng.RandiRange(5, 8) * density);
		for (int i = 0; i < clumps; i++)
			if (Place(rng, used, R, 2.2f, out var at, keepCentre))
			{
				var grass = Props.GrassClump(rng, 1f, null, 0.46f);
				grass.Position = at;
				L.Root.AddChild(grass);
				Cylinder(L.Nav, at, 1.7f, 6f);
			}
		int stones = Mathf.RoundToInt(rng.RandiRange(3, 6) * density);
		for (int i = 0; i < stones; i++)
		{
			float r = rng.RandfRange(1.0f, 2.4f);
			// The footprint pads the stone's radius by 0.5 m so neighbours keep that clearance.
			if (Place(rng, used, R, r + 0.5f, out var at, keepCentre))
			{
				var stone = Props.Pebble(rng, r);
				stone.Position = at + Vector3.Up * r * 0.2f;
				L.Root.AddChild(stone);
				Convex(L.Nav, stone);
			}
		}
		// Logs appear only when setPiece is true, which means ThickSmog and Combat rooms.
		int logs = setPiece ? rng.RandiRange(1, 2) : 0;
		for (int i = 0; i < logs; i++)
		{
			bool trunk = rng.Randf() < 0.6f;
			float r = trunk ? rng.RandfRange(1.6f, 2.4f) : 3.5f;
			if (Place(rng, used, R, r + 0.6f, out var at, keepCentre))
			{
				var log = trunk
					? SetPieces.Stump(L.Nav, at, r, rng.RandfRange(.9f, 1.12f), rng)
					: SetPieces.Button(L.Nav, at);
				L.Root.AddChild(log);
			}
		}
		int mushrooms = Mathf.RoundToInt(rng.RandiRange(1, 3) * density);
		for (int i = 0; i < mushrooms; i++)
		{
			float k = rng.RandfRange(0.32f, 0.55f);
			// The footprint scales with k; k = 0.5 gives 2.6 m.
			if (Place(rng, used, R, 4.2f * k + 0.5f, out var at, keepCentre))
			{
				var cap = Props.Toadstool(k, rng.RandfRange(0.12f, 0.3f), true, (int)(rng.Randi() % 100));
				cap.Position = at;
				L.Root.AddChild(cap);
				// Two colliders per toadstool: a stem of radius k and height 4.8k, plus a cap disc
				// of radius 3.8k whose base is 4.6k up.
				Cylinder(L.Nav, at, 1f * k, 4.8f * k);
				Cylinder(L.Nav, at + Vector3.Up * 4.6f * k, 3.8f * k, 1.6f * k);
			}
		}
		int twigs = Mathf.RoundToInt(rng.RandiRange(0, 2) * density);
		for (int i = 0; i < twigs; i++)
		{
			float len = rng.RandfRange(6f, 10f);
			if (Place(rng, used, R, len * 0.5f, out var at, keepCentre))
			{
				var twig = SetPieces.Twig(rng, len);
				float a = rng.RandfRange(0f, Mathf.Tau);
				twig.Position = at;
				twig.Rotation = new(0f, a, 0f);
				L.Root.AddChild(twig);
				var body = Body(L.Nav, at + Vector3.Up * 0.7f);
				body.Rotation = new(0f, a, 0f);
				// Turned 90° about Z so the capsule's length lies along local X; the body gets the
				// twig's yaw and is lifted 0.7 m.
				body.AddChild(new CollisionShape3D { Shape = new CapsuleShape3D { Radius = 0.75f, Height = len }, RotationDegrees = new(0, 0, 90) });
			}
		}
		// The bound is compared as a float: density 0.35 gives 4.9, so five bits are made. These
		// bits skip Place and get no colliders; only the 4 m entrance check applies.
		for (int i = 0; i < 14 * density; i++)
		{
			float a = rng.RandfRange(0f, Mathf.Tau), dist = rng.RandfRange(3f, R - 2f);
			var p = new Vector3(Mathf.Cos(a) * dist, 0, Mathf.Sin(a) * dist);
			if (p.DistanceTo(L.Entrance) < 4) continue;
			Node3D bit = rng.Randf() < 0.6f
				? SetPieces.Clover(rng, rng.RandfRange(0.8f, 1.6f))
				: SetPieces.FallenLeaf(rng, rng.RandfRange(1.5f, 3.2f));
			bit.Position = p;
			bit.Rotation = new(0f, rng.RandfRange(0f, Mathf.Tau), 0f);
			L.Root.AddChild(bit);
		}
	}

	/// <summary>
	/// Daisies skip Place and get no colliders, so they may overlap props and reserved spots.
	/// </summary>
	static void Flowers(RoomLayout L, RandomNumberGenerator rng, float R, int n)
	{
		for (int i = 0; i < n; i++)
		{
			float a = rng.RandfRange(0f, Mathf.Tau), dist = rng.RandfRange(5f, R - 3f);
			var p = new Vector3(Mathf.Cos(a) * dist, 0, Mathf.Sin(a) * dist);
			var daisy = Daisy(rng, rng.RandfRange(1.2f, 2.6f));
			daisy.Position = p;
			L.Root.AddChild(daisy);
		}
	}

	/// <summary>One daisy: a stem, ten petals and a yellow heart on a tilted head.</summary>
	public static Node3D Daisy(RandomNumberGenerator rng, float height)
	{
		var d = new Node3D { Name = "Daisy" };
		// The cache key carries the height to one decimal, so heights such as 1.16 and 1.24 both
		// map to "daisystem1.2".
		Props.Mesh(MeshKit.Cached($"daisystem{height:0.0}", () => MeshKit.Lathe(new List<Vector2>
		{ new(0.06f, 0f), new(0.05f, height), new(0f, height + 0.01f) }, 6)),
			Mats.Toon(0f, false, 0f, 0f, 0f, 0.55f), 0.4f, d);
		var head = new Node3D { Position = new(0, height, 0),
			Rotation = new(rng.RandfRange(-.4f, .4f), rng.RandfRange(0f, Mathf.Tau), 0) };
		d.AddChild(head);
		Props.Mesh(MeshKit.Cached("daisypetals", () => {
			var mb = new MeshBuilder();
			for (int i = 0; i < 10; i++)
				mb.Append(MeshKit.ExtrudeB(new Vector2[] { new(-0.07f, 0f), new(0.07f, 0f),
					new(0.06f, 0.42f), new(0f, 0.48f), new(-0.06f, 0.42f) }, 0.02f),
					new Transform3D(Basis.FromEuler(new Vector3(-1.4207964f, i * Mathf.Tau / 10f, 0f), EulerOrder.Yxz), Vector3.Zero));
			return mb.Build();
		}),
			Mats.Toon(1.6f, false, 0f, 0f, 0f, 0.2f), 0.97f, head);
		Paint.TrueColor(Props.Mesh(MeshKit.Cached("daisyheart", () => MeshKit.Blob(0.14f, 0.1f, 9, 1,
			new Vector3(1f, .5f, 1f))),
			Mats.Toon(1.6f, false, 0f, 0f, 0f, 0.55f), 0.45f, head), new Color(.95f, .8f, .2f));
		return d;
	}
}
