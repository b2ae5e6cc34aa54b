using System.Collections.Generic;
using Godot;
using MeshKit = Ixvolor.Game.Art.MeshKit;

namespace Ixvolor.Game.Scenery;

public static partial class SetPieces
{
	// a giant pocket watch lying face up: brass case under a glass lid, twelve
	// hour marks (longer at the quarters), crown, bow and a trailing chain; the
	// hands turn with the beat
	public static Node3D PocketWatch(Node3D colliders, Vector3 at, float yaw)
	{
		var watch = new Node3D { Name = "Watch", Position = at, Rotation = new Vector3(0, yaw, 0) };
		var brassShader = Ixvolor.Game.Art.Mats.Toon(2.6f, false, 0, 0, 0, 0.6f);
		var watchCase = M(
			MeshKit.Lathe(new() { new Vector2(0, 0), new Vector2(4.6f, 0), new Vector2(5, .3f), new Vector2(5, .8f), new Vector2(4.7f, 1.05f), new Vector2(0, 1.05f) }),
			brassShader, .72f, watch);
		Ixvolor.Game.Art.Paint.TrueColor(watchCase, new Color(0.85f, 0.7f, 0.35f));
		// glass lid just above the rim
		M(MeshKit.Lathe(new() { new Vector2(0, 1.05f), new Vector2(4.4f, 1.05f), new Vector2(4.4f, 1.09f), new Vector2(0, 1.09f) }),
			Ixvolor.Game.Art.Mats.Toon(0, false, 0, 0, 0, 0.2f), .96f, watch);
		for (int i = 0; i < 12; i++)
		{
			float a = i * Mathf.Tau / 12;
			// Marks 0, 3, 6 and 9 are the long quarter marks.
			var mark = M(new BoxMesh { Size = new Vector3(0.18f, .04f, i % 3 == 0 ? .9f : .5f) },
				Ixvolor.Game.Art.Mats.Toon(0, false, 0, 0, 0, 0.55f), .08f, watch);
			mark.Position = new Vector3(Mathf.Sin(a) * 3.7f, 1.11f, -Mathf.Cos(a) * 3.7f);
			mark.Rotation = new Vector3(0, -a, 0);
		}
		// crown stem sticking out of the case
		var rod = M(MeshKit.Lathe(new() { new Vector2(0, 0), new Vector2(.5f, 0), new Vector2(.55f, .8f), new Vector2(0, .85f) }, sides: 12),
			brassShader, .72f, watch);
		rod.Position = new Vector3(0, .55f, -5.3f);
		rod.RotationDegrees = new Vector3(-90, 0, 0);
		// the bow ring on the crown, then a chain of links trailing round the case
		var brass = Ixvolor.Game.Art.Mats.Toon(2, false, 0, 0, .2f, .5f);
		M(new TorusMesh { InnerRadius = .42f, OuterRadius = .62f, Rings = 16, RingSegments = 8 }, brass, .7f, watch)
			.Position = new Vector3(0, .55f, -6.55f);
		var linkMesh = new TorusMesh { InnerRadius = .2f, OuterRadius = .32f, Rings = 12, RingSegments = 6 };
		for (int i = 0; i < 11; i++) // links alternate flat and upright
		{
			// The chain runs from 0.14 rad to 1.22 rad.
			float a = .14f + i * .108f;
			float r = 6.6f + Mathf.Sin(i * .9f) * .25f;
			var link = M(linkMesh, brass, .7f, watch);
			bool edge = i % 2 == 1;
			link.Position = new Vector3(Mathf.Sin(a) * r, edge ? .3f : .1f, -Mathf.Cos(a) * r);
			link.Rotation = new Vector3(0, Mathf.Pi / 2 - a, edge ? Mathf.Pi / 2 : 0);
			link.Scale = new Vector3(1, 1, 1.7f);
		}
		var hands = new WatchHands(); hands.Position = new Vector3(0, 1.13f, 0);
		watch.AddChild(hands);
		// Radius 5 covers the case out to its widest point, and height 1.08 reaches just above the
		// rim at 1.05.
		RoomBuilder.Cylinder(colliders, at, 5f, 1.08f);
		return watch;
	}

	// a teaspoon lying bowl up with its handle raised at a slight tilt. The bowl
	// gets a trimesh collider so the player can stand at the rim.
	public static Node3D Spoon(Node3D colliders, Vector3 at, float yaw)
	{
		var spoon = new Node3D { Name = "Spoon", Position = at, Rotation = new Vector3(0, yaw, 0) };
		var silver = Ixvolor.Game.Art.Mats.Toon(2.4f, false, 0, 0, 0.3f, 0.4f);
		// the bowl: a shallow dish stretched along z, its rim raised to 1.5
		var bowl = MeshKit.Lathe(new()
		{
			new Vector2(0, .1f), new Vector2(2.4f, .4f), new Vector2(3.1f, 1.2f), new Vector2(3.2f, 1.5f), new Vector2(2.9f, 1.45f), new Vector2(2.2f, .95f), new Vector2(0, .7f),
		}, sides: 28, squashX: 1, squashZ: 1.4f);
		var bowlPos = new Vector3(0, 0, -3f);
		M(bowl, silver, .85f, spoon).Position = bowlPos;
		// the handle: a half outline mirrored and extruded, tilted up from the bowl
		float handleTilt = Mathf.Atan2(1.7f, 7.6f);
		float half = 3.8f;
		var outline = new[]
		{
			new Vector2(0, -half - .15f), new Vector2(.42f, -half - .05f), new Vector2(.7f, -half + .3f), new Vector2(.78f, -half + .9f),
			new Vector2(.62f, -half + 2.8f), new Vector2(.36f, half - 1.3f), new Vector2(.3f, half - .5f), new Vector2(.45f, half),
		};
		var handleOutline = new List<Vector2>(outline);
		// Mirroring stops before index 0, which lies on x=0, so that point is not doubled.
		for (int i = outline.Length - 1; i >= 1; i--)
			handleOutline.Add(new Vector2(-outline[i].X, outline[i].Y));
		var handle = M(MeshKit.Extrude(handleOutline.ToArray(), 0.24f), silver, .8f, spoon);
		var handlePos = new Vector3(0, 0.85f, 1.75f + half * Mathf.Cos(handleTilt));
		handle.Position = handlePos;
		handle.Rotation = new Vector3(handleTilt - Mathf.Pi / 2, 0, 0);
		// colliders: an angled box along the tilted handle and a trimesh of the bowl,
		// both in local coordinates and spun into place with the whole thing
		var spoonBasis = new Basis(Vector3.Up, yaw);
		var handleCol = RoomBuilder.Body(colliders, at + spoonBasis * handlePos);
		handleCol.Basis = spoonBasis * new Basis(Vector3.Right, handleTilt);
		handleCol.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(1.2f, .24f, 7.6f) } });
		var bowlCol = RoomBuilder.Body(colliders, at + spoonBasis * bowlPos);
		bowlCol.Basis = spoonBasis;
		// The trimesh keeps the bowl's hollow, and the squash along z is baked into the mesh.
		bowlCol.AddChild(new CollisionShape3D { Shape = bowl.CreateTrimeshShape() });
		return spoon;
	}

	// cracked eggshell standing open: a jagged-rimmed wall with a gap facing
	// local +z, placed at its center; the player walks in through the gap.
	public static Node3D Eggshell(Node3D colliders, Vector3 at, float yaw)
	{
		var shell = new Node3D { Name = "Eggshell", Position = at, Rotation = new Vector3(0, yaw, 0) };
		Ixvolor.Game.Art.Paint.TrueColor(
			M(MeshKit.Cached("eggshell", EggshellMesh), Ixvolor.Game.Art.Mats.Toon(2.6f, false, 0, 0, 0, 0.5f), .93f, shell),
			new Color(0.96f, 0.92f, 0.82f));
		// shards stuck on the outer wall, clear of the gap
		var shardRng = new RandomNumberGenerator { Seed = 11 };
		for (int i = 0; i < 14; i++)
		{
			// Shards stay 0.2 rad clear of each gap edge. The gap is centred on local +Z.
			float a = shardRng.RandfRange(EggGap / 2 + .2f, Mathf.Tau - EggGap / 2 - .2f);
			float y = shardRng.RandfRange(0.3f, 1.4f);
			float r = EggR(y) + 0.01f;
			var shard = M(new SphereMesh { Radius = shardRng.RandfRange(0.06f, 0.14f), Height = 0.04f, RadialSegments = 8, Rings = 2 },
				Ixvolor.Game.Art.Mats.Toon(0, false, 0, 0, 0, 0.55f), .35f, shell);
			shard.Position = new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r);
			shard.Rotation = new Vector3(Mathf.Pi / 2, a, 0);
		}
		// colliders: wall boxes around the shell, one per segment
		var basis = new Basis(Vector3.Up, yaw);
		int segs = 9;
		float sweep = Mathf.Tau - EggGap;
		float start = EggGap / 2;
		for (int i = 0; i < segs; i++)
		{
			float a0 = start + sweep * i / segs, a1 = start + sweep * (i + 1) / segs;
			// The lowest of three rim samples keeps each box from poking above the jagged rim.
			float h = Mathf.Min(EggTop(a0), Mathf.Min(EggTop(a1), EggTop((a0 + a1) / 2)));
			float r = EggR(h * 0.5f);
			float mid = (a0 + a1) / 2;
			var body = RoomBuilder.Body(colliders, at + basis * new Vector3(Mathf.Sin(mid) * r, h / 2, Mathf.Cos(mid) * r));
			body.Basis = basis * new Basis(Vector3.Up, mid);
			// Chord width plus 0.3 of overlap, so neighbouring boxes close the wall. A sweep of
			// about 5.33 rad gives about 0.59 rad per segment; at r≈3.12 the width is about 2.1.
			float width = 2 * r * Mathf.Sin((a1 - a0) / 2) + 0.3f;
			body.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(width, h, 0.35f) } });
		}
		return shell;
	}

	// horizontal radius of the unbroken outline at height y
	private static float EggR(float y) => EggRad * Mathf.Sqrt(Mathf.Max(0.05f, 1 - Mathf.Pow((y - EggC) / EggA, 2)));

	private const float EggGap = 0.95f, EggRad = 3.4f, EggC = 2.2f, EggA = 3f;

	// the shell's jagged rim height at angle a, lower towards the gap
	private static float EggTop(float a)
	{
		// t runs 0..1 from one gap edge around to the other.
		float t = (a - EggGap / 2) / (Mathf.Tau - EggGap);
		// A triangle wave with 11 teeth across the wall, in 0..1.
		float ridge = Mathf.Abs(Mathf.PosMod(t * 11, 1) - 0.5f) * 2f;
		// The rim ramps from 1.15 at the gap edges up to 2.05 over the first and last sixth of the
		// wall. The teeth add up to 0.75, so the top is at most 2.8.
		float dome = Mathf.Min(t, 1 - t) * 6f;
		return Mathf.Lerp(1.15f, 2.05f, Mathf.Clamp(dome, 0, 1)) + ridge * 0.75f;
	}

	private static ArrayMesh EggshellMesh()
	{
		var b = new Art.MeshBuilder();
		int nA = 66, nH = 9;
		var outer = new int[nA + 1, nH + 1]; var inner = new int[nA + 1, nH + 1];
		// The gradient of the ellipsoid, so the shading follows the curved wall.
		Vector3 Normal(float a, float y) => new Vector3(Mathf.Sin(a) * EggR(y) / (EggRad * EggRad), (y - EggC) / (EggA * EggA), Mathf.Cos(a) * EggR(y) / (EggRad * EggRad)).Normalized();
		for (int i = 0; i <= nA; i++)
		{
			float a = EggGap / 2 + (Mathf.Tau - EggGap) * i / nA;
			float top = EggTop(a);
			for (int j = 0; j <= nH; j++)
			{
				float y = top * j / nH;
				var n = Normal(a, y);
				float r = EggR(y);
				outer[i, j] = b.Add(new Vector3(Mathf.Sin(a) * r, y, Mathf.Cos(a) * r), n);
				// The inner wall is 0.11 inside the outer one, with flipped normals.
				inner[i, j] = b.Add(new Vector3(Mathf.Sin(a) * (r - 0.11f), y, Mathf.Cos(a) * (r - 0.11f)), -n);
			}
		}
		for (int i = 0; i < nA; i++)
			for (int j = 0; j < nH; j++)
			{
				b.Quad(outer[i, j], outer[i + 1, j], outer[i + 1, j + 1], outer[i, j + 1]);
				b.Quad(inner[i, j], inner[i + 1, j], inner[i + 1, j + 1], inner[i, j + 1]);
			}
		for (int i = 0; i < nA; i++) // rim band
		{
			// The rim corners are duplicated with an upward normal. The flat top then does not
			// share the side normals.
			int o0 = b.Add(b.V[outer[i, nH]], Vector3.Up), o1 = b.Add(b.V[outer[i + 1, nH]], Vector3.Up);
			int i0 = b.Add(b.V[inner[i, nH]], Vector3.Up), i1 = b.Add(b.V[inner[i + 1, nH]], Vector3.Up);
			b.Quad(o0, o1, i1, i0);
		}
		foreach (int edge in new[] { 0, nA })
		{
			float a = EggGap / 2 + (Mathf.Tau - EggGap) * edge / nA;
			// The tangent at each gap edge, negated at the first edge so both end caps face into
			// the gap.
			var n = new Vector3(Mathf.Cos(a), 0, -Mathf.Sin(a)) * (edge == 0 ? -1 : 1);
			for (int j = 0; j < nH; j++)
			{
				int o0 = b.Add(b.V[outer[edge, j]], n), o1 = b.Add(b.V[outer[edge, j + 1]], n);
				int i0 = b.Add(b.V[inner[edge, j]], n), i1 = b.Add(b.V[inner[edge, j + 1]], n);
				b.Quad(o0, o1, i1, i0);
			}
		}
		return b.Build();
	}

	// a big brass button with four pips inlaid on its top
	public static Node3D Button(Node3D colliders, Vector3 at)
	{
		var button = new Node3D { Name = "Button", Position = at };
		var brass = Ixvolor.Game.Art.Mats.Toon(2.6f, false, 0, 0, 0, 0.8f);
		var body = M(
			MeshKit.Lathe(new() { new Vector2(0, 0), new Vector2(3.3f, 0), new Vector2(3.5f, .4f), new Vector2(3.3f, .9f), new Vector2(2.9f, 1f), new Vector2(2.6f, .85f), new Vector2(0, .85f) }, sides: 32),
			brass, .3f, button);
		Ixvolor.Game.Art.Paint.TrueColor(body, new Color(0.55f, 0.35f, 0.25f));
		// pips set round the middle of the top
		for (int i = 0; i < 4; i++)
		{
			// Pips sit at 45° steps offset from the axes, one unit from the centre.
			float a = i * Mathf.Pi / 2 + Mathf.Pi / 4;
			var pip = M(MeshKit.Lathe(new() { new Vector2(0, 0), new Vector2(0.4f, 0), new Vector2(0.4f, .03f), new Vector2(0, .03f) }, sides: 14),
				Ixvolor.Game.Art.Mats.Toon(0, false, 0, 0, 0, 0.55f), .05f, button);
			pip.Position = new Vector3(Mathf.Cos(a) * 1.0f, .86f, Mathf.Sin(a) * 1.0f);
		}
		RoomBuilder.Cylinder(colliders, at, 3.4f, .9f);
		return button;
	}

	// a stump you can stand on: flared roots, growth rings on the cut top.
	public static Node3D Stump(Node3D colliders, Vector3 at, float r, float h, RandomNumberGenerator rng)
	{
		var stump = new Node3D { Name = "Stump", Position = at };
		// buttress base (exposed roots) + graded upper body + flat top for the rings
		var trunk = M(
			MeshKit.Lathe(new() { new Vector2(0, 0), new Vector2(r * 1.35f, .01f), new Vector2(r * 1.1f, h * .25f), new Vector2(r, h * .7f), new Vector2(r * 1.02f, h), new Vector2(0, h + .01f) }, sides: 18),
			Ixvolor.Game.Art.Mats.Toon(2.6f, false, 0, 0, 0, 1f), .42f, stump);
		Ixvolor.Game.Art.Paint.TrueColor(trunk, new Color(0.45f, 0.3f, 0.18f));
		for (int ring = 1; ring <= 4; ring++)
			M(MeshKit.Lathe(new() { new Vector2(r * ring / 5f - .04f, h + .02f), new Vector2(r * ring / 5f + .04f, h + .02f),
				new Vector2(r * ring / 5f + .04f, h + .03f), new Vector2(r * ring / 5f - .04f, h + .03f) }, sides: 24),
				Ixvolor.Game.Art.Mats.Toon(0, false, 0, 0, 0, 0.55f), .2f, stump);
		// The collider uses radius r and ignores the root flare out to 1.35r.
		RoomBuilder.Cylinder(colliders, at, r, h);
		return stump;
	}
}

public partial class WatchHands : Node3D
{
	// hour and minute hands on pivots at the watch's center, turned by the music's beat
	private Node3D _minute, _hour;

	public override void _Ready()
	{
		_hour = new Node3D(); AddChild(_hour);
		Ixvolor.Game.Scenery.Props.Mesh(new BoxMesh { Size = new Vector3(0.28f, 0.06f, 2.2f) }, Ixvolor.Game.Art.Mats.Toon(1.4f, false, 0, 0, 0, 0.55f), .08f, _hour).Position = new Vector3(0, 0, -1.1f);
		_minute = new Node3D(); AddChild(_minute);
		Ixvolor.Game.Scenery.Props.Mesh(new BoxMesh { Size = new Vector3(0.18f, 0.06f, 3.3f) }, Ixvolor.Game.Art.Mats.Toon(1.4f, false, 0, 0, 0, 0.55f), .08f, _minute).Position = new Vector3(0, 0.05f, -1.65f);
		Ixvolor.Game.Scenery.Props.Mesh(new SphereMesh { Radius = 0.3f, Height = 0.2f }, Ixvolor.Game.Art.Mats.Toon(1.4f, false, 0, 0, 0, 0.55f), .75f, this);
	}

	public override void _Process(double delta)
	{
		// the minute hand ticks a sixtieth of the dial per whole beat; the hour
		// hand glides continuously
		double beat = Ixvolor.Game.Audio.Music.Beat;
		// Floor makes the minute hand jump π/30 (6°) per whole beat, a full turn every 60 beats.
		// Negative yaw turns it clockwise seen from above.
		_minute.Rotation = new Vector3(0, -(float)(System.Math.Floor(beat) * System.Math.PI / 30.0), 0);
		// The hour hand turns π/360 per beat, one turn every 720 beats, which is 12 minute-hand
		// turns.
		_hour.Rotation = new Vector3(0, -(float)(beat * System.Math.PI / 360.0), 0);
	}
}
