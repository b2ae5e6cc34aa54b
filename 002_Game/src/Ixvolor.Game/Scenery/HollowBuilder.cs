/*
 * Builds a round room under the given parent node: lighting, a floor with rings, a bowed wall with
 * colliders, a belled cap, hoses, a light column, named stations, a rug, shelves, lanterns and
 * optional decor pieces. Build creates the HollowLayout and hangs every visual on its Root.
 * Collision shapes go under a separate child. It then fills Spots and Spawn and finally calls
 * Decor, which places each piece that DecorPiece recognises from info.Decor. One
 * RandomNumberGenerator with a fixed seed feeds the hoses, then the shelf pieces, then Decor, so
 * the same info always gives the same room, and adding a draw early shifts every later random
 * value.
 */
using System;
using System.Collections.Generic;
using Godot;
using Ixvolor.Game.Art;

namespace Ixvolor.Game.Scenery;

public static class HollowBuilder
{
    /// <summary>
    /// Most sizes derive from R: floor disc radius 14, wall base 13.5, collider ring 13.8, lantern
    /// ring 11, spawn at z 6.5.
    /// </summary>
    public const float R = 12f;          // interior radius

    public static HollowLayout Build(Node3D parent, HollowInfo info)
    {
        // Root is attached to parent immediately, so everything added to Root below ends up under
        // parent.
        var L = new HollowLayout { Root = new Node3D { Name = "Hollow" } };
        parent.AddChild(L.Root);

        // warm hollow light
        var env = Stage.MakeEnvironment(0.34f, 0.004f, null, 0.0f, 0.3f, new Color(0.55f, 0.52f, 0.48f));
        env.Environment.BackgroundMode = Godot.Environment.BGMode.Color;
        env.Environment.BackgroundColor = new Color(0.12f, 0.11f, 0.1f);
        L.Root.AddChild(env);
        var sun = Stage.MakeSun(0.7f, -70f, 20f);
        // Sun shadows are limited to 50 units, which spans a room about 28 wide and 21 tall.
        sun.DirectionalShadowMaxDistance = 50;
        L.Root.AddChild(sun);

        // Collision shapes are collected under their own node, separate from the meshes;
        // RoomBuilder receives this node as its first argument.
        var colliders = new Node3D { Name = "Colliders" };
        L.Root.AddChild(colliders);

        // floor
        L.Root.AddChild(new MeshInstance3D { Mesh = MeshKit.Lathe(new List<Vector2> { new(0, 0), new(R + 2, 0), new(R + 2, 0.01f), new(0, 0.01f) }, 48),
            MaterialOverride = Mats.Custom("ground", ("albedo", new Color(0.68f, 0.64f, 0.58f)), ("tuft_density", 0.15f), ("stipple", 0.25f),
                ("true_color", new Color(0.72f, 0.55f, 0.35f)))});
        // The 30 by 1 by 30 box centred at y -0.5 puts its top face at y 0, level with the floor
        // disc. Being square, it reaches 15 from the centre, past the disc's radius of 14.
        RoomBuilder.Box(colliders, new Vector3(0, -0.5f, 0), new Vector3(30, 1, 30));
        // thin concentric rings on the floor
        for (int i = 1; i <= 6; i++)
        {
            // Ring i has radius i·2.6 (2.6, 5.2 … 15.6) and width 0.1. It sits at y 0.02 to 0.025,
            // just above the floor disc's top at 0.01.
            var ring = new MeshInstance3D { Mesh = MeshKit.Lathe(new List<Vector2>
                {
                    new(i * 2.6f - 0.05f, 0.02f), new(i * 2.6f + 0.05f, 0.02f),
                    new(i * 2.6f + 0.05f, 0.025f), new(i * 2.6f - 0.05f, 0.025f)
                }, 64),
                MaterialOverride = Mats.Toon(0f, false, 0f, 0f, 0f, 0.55f)};
            Paint.TrueColor(Paint.Grey(ring, 0.4f), new Color(0.5f, 0.35f, 0.22f));
            L.Root.AddChild(ring);
        }

        // wall boards: a lathed ring, bowed inward at mid-height
        var path = new List<Vector2>();
        // Eleven profile points with t from 0 to 1. The radius is 13.5 at the foot (t 0) and the
        // top (t 1, height 16) and shrinks to 12.5 at i 5, where sin(π/2) is 1.
        for (int i = 0; i <= 10; i++)
        {
            float t = i / 10f;
            path.Add(new Vector2(R + 1.5f - Mathf.Sin(t * Mathf.Pi) * 1f, t * 16f));
        }
        // A new material per call; pattern_scale lives on the material while the pattern index is
        // set per instance further down.
        var wallMat = new ShaderMaterial { Shader = Mats.Load("toon_pattern_double") };
        wallMat.SetShaderParameter("pattern_scale", 5f);
        var stripMesh = MeshKit.Lathe(path, 48);
        var wall = new MeshInstance3D();
        wall.Mesh = stripMesh;
        wall.MaterialOverride = wallMat;
        wall.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        Paint.TrueColor(Paint.Grey(wall, 0.5f), new Color(0.55f, 0.38f, 0.22f));
        wall.SetInstanceShaderParameter("pattern", 9f);
        L.Root.AddChild(wall);

        // outer wall colliders
        for (int i = 0; i < 24; i++)
        {
            // 24 cylinders on a ring of radius 13.8, centres about 3.6 apart (chord
            // 2·13.8·sin(π/24)), and 10 tall.
            float a = i * Mathf.Tau / 24f;
            RoomBuilder.Cylinder(colliders, new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (R + 1.8f), 1.6f, 10f);
        }

        // cap: belled upward, open in the middle
        var capMesh = MeshKit.Lathe(new List<Vector2> { new(R + 2, 16), new(R * 0.7f, 19), new(R * 0.25f, 21), new(R * 0.2f, 21.2f) }, 40);
        var cap = new MeshInstance3D { Mesh = capMesh, MaterialOverride = Mats.Toon(0f, false, 0f, 0f, 0f, 1f, 0f, true), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        Paint.Grey(cap, 0.3f);
        L.Root.AddChild(cap);

        // hoses curving from the foot of the wall up toward the cap
        var rng = new RandomNumberGenerator { Seed = 4242 };
        for (int i = 0; i < 10; i++)
        {
            float a = i * Mathf.Tau / 10f + rng.RandfRange(-0.15f, 0.15f);
            // CustomAabb replaces the mesh bounds used for culling with a 60-unit cube centred on
            // the node. That box encloses the p0–p2 points set below, which lie within about 13
            // horizontally and 19.5 up.
            var tube = new MeshInstance3D
            {
                Mesh = MeshKit.Tube(16, 10, 3), MaterialOverride = Mats.Hose(new Color(0.36f, 0.33f, 0.3f)),
                CustomAabb = new Aabb(-Vector3.One * 30, Vector3.One * 60), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            // The hose starts at radius 12.4, 0.4 up. It bends through radius 12.8 at height 12,
            // 0.3 rad further round, and ends at radius 6.6, height 19.5, 0.6 rad round, so it
            // climbs while turning inward under the cap.
            Vector3 p0 = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (R + 0.4f) + Vector3.Up * 0.4f;
            Vector3 p2 = new Vector3(Mathf.Cos(a + 0.6f), 0, Mathf.Sin(a + 0.6f)) * (R * 0.55f) + Vector3.Up * (R + 7.5f);
            Vector3 p1 = new Vector3(Mathf.Cos(a + 0.3f), 0, Mathf.Sin(a + 0.3f)) * (R + 0.8f) + Vector3.Up * R;
            tube.SetInstanceShaderParameter("p0", p0);
            tube.SetInstanceShaderParameter("p1", p1);
            tube.SetInstanceShaderParameter("p2", p2);
            tube.SetInstanceShaderParameter("radius", rng.RandfRange(0.28f, 0.5f));
            tube.SetInstanceShaderParameter("taper", 0.4f);
            L.Root.AddChild(tube);
        }

        // light column beneath the opening
        L.Root.AddChild(new MeshInstance3D { Mesh = MeshKit.Lathe(new List<Vector2>
        {
            new(R * 0.2f, R + 9), new(R * 0.3f, 0.1f)
        }, 24), MaterialOverride = Mats.Flat(new Color(1f, 1f, 0.95f, 0.05f), false, true), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });

        // stations around the wall
        Spot(L, "door", 0f, 11.7f);
        Spot(L, "pond", 58f, 7.8f);
        Spot(L, "garden", 112f, 8.8f);
        Spot(L, "kitchen", 165f, 9.2f);
        Spot(L, "wardrobe", 207f, 9.8f);
        Spot(L, "workbench", 252f, 9f);
        Spot(L, "codex", 298f, 9.6f);
        Spot(L, "gauge", 328f, 11.2f);
        Spot(L, "shrines", 28f, 9.4f);
        Spot(L, "paint", 140f, 10.4f);
        // The blanket station bypasses Spot: identity basis at (0, 0, 1.5), the same point where
        // the rug is centred below.
        L.Spots["blanket"] = new Transform3D(Basis.Identity, new Vector3(0, 0, 1.5f));
        // Spawn is at z 6.5 on the +Z side, opposite the door, which sits at (0, 0, -11.7).
        L.Spawn = new Vector3(0, 0.1f, R - 5.5f);

        // low round patterned mat near the middle
        var rug = new MeshInstance3D { Mesh = MeshKit.Lathe(new List<Vector2>
        {
            new(0, 0.015f), new(5.2f, 0.015f), new(5.3f, 0.04f), new(0, 0.04f)
        }, 40) };
        var rugMat = new ShaderMaterial { Shader = Mats.Load("toon_pattern") };
        rug.MaterialOverride = rugMat;
        // The outline is chained as a second render pass on the rug material.
        rugMat.NextPass = Mats.Outline(2f, false, 0f);
        Paint.TrueColor(Paint.Grey(rug, 0.62f), new Color(0.6f, 0.35f, 0.3f));
        rug.SetInstanceShaderParameter("pattern", 8f);
        rug.Position = new Vector3(0, 0, 1.5f);
        L.Root.AddChild(rug);

        // shelves along the wall, each with a row of small pieces
        for (int i = 0; i < 4; i++)
        {
            // Shelves sit at 80, 172, 264 and 356 degrees, radius 12.2, with the same sin/−cos
            // convention as Spot. Rotating by −deg turns the shelf's local -Z outward toward the
            // wall and keeps its long X axis tangent.
            float deg = Mathf.DegToRad(80 + i * 92f);
            Vector3 pos = new Vector3(Mathf.Sin(deg), 0f, -Mathf.Cos(deg)) * (R + 0.2f);
            var shelf = new Node3D { Position = pos, Rotation = new Vector3(0f, -deg, 0f) };
            L.Root.AddChild(shelf);
            for (int row = 0; row < 2; row++)
            {
                var beam = Props.Mesh(new BoxMesh { Size = new Vector3(2.6f, 0.12f, 0.6f) }, Mats.Toon(1.6f, false, 0f, 0f, 0f, 0.9f), 0.42f, shelf);
                // Beams at local y 2.4 and 3.8; each is 0.12 thick, so its top is at 2.46 (or
                // 3.86).
                beam.Position = new Vector3(0, 2.4f + row * 1.4f, 0);
                Paint.TrueColor(beam, new Color(0.5f, 0.33f, 0.2f));
                for (int k = 0; k < 4; k++)
                {
                    // Each piece uses five draws: jar-or-box, the third Props.Mesh argument, and
                    // three colour channels. 4 shelves × 2 rows × 4 pieces gives 160 draws.
                    var isJar = rng.Randf() < 0.5f;
                    Mesh shape = isJar
                        ? MeshKit.Lathe(new List<Vector2> { new(0, 0), new(0.2f, 0), new(0.22f, 0.4f), new(0.12f, 0.5f), new(0.13f, 0.6f), new(0, 0.6f) }, 12)
                        : new BoxMesh { Size = new Vector3(0.18f, 0.7f, 0.5f) };
                    var piece = Props.Mesh(shape, Mats.Toon(1.6f, false, 0f, 0f, 0f, 0.6f), rng.RandfRange(0.4f, 0.92f), shelf);
                    // x runs −0.9, −0.35, 0.2, 0.75. Jars' profiles start at y 0, so they stand on
                    // the beam top at 2.46. Boxes are centred on their origin, so they are raised
                    // by half their 0.7 height (0.35).
                    piece.Position = new Vector3(-0.9f + k * 0.55f, 2.46f + row * 1.4f + (isJar ? 0 : 0.35f), 0);
                    Paint.TrueColor(piece, new Color(rng.RandfRange(0.4f, 0.95f), rng.RandfRange(0.3f, 0.8f), rng.RandfRange(0.2f, 0.7f)));
                }
            }
        }

        // lanterns around the wall, warm omnis
        for (int i = 0; i < 6; i++)
        {
            // Six lanterns offset 0.3 rad from the X axis, at radius 11 and height 5; the light
            // and its mesh share the same position.
            float a = i * Mathf.Tau / 6f + 0.3f;
            Vector3 pos = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * (R - 1f) + Vector3.Up * 5f;
            var lanternLight = new OmniLight3D { LightEnergy = 1.4f, OmniRange = 9, LightColor = new Color(1f, 0.92f, 0.78f), ShadowEnabled = false, Position = pos };
            L.Root.AddChild(lanternLight);
            var lantern = new MeshInstance3D
            {
                Mesh = MeshKit.Lathe(new List<Vector2> { new(0, -0.4f), new(0.3f, -0.3f), new(0.35f, 0.2f), new(0.15f, 0.45f), new(0, 0.5f) }, 12),
                MaterialOverride = Mats.Toon(2f, false, 0f, 0.8f, 0f, 0.55f), Position = pos,
            };
            Paint.TrueColor(Paint.Grey(lantern, 0.95f), new Color(1f, 0.85f, 0.4f));
            L.Root.AddChild(lantern);
        }

        // Decor runs last, so its random draws come after those of the hoses and shelves.
        Decor(L, info, rng);
        return L;
    }

    /// <summary>
    /// Converts a degree bearing and distance to a floor point with x = sin·r and z = −cos·r, so 0°
    /// is -Z and 90° is +X. For pond (58°, 7.8) that gives about (6.61, 0, −4.13). The basis looks
    /// back along −pos, so each station's -Z faces the room centre. A zero r would give a zero
    /// direction to normalise.
    /// </summary>
    static void Spot(HollowLayout L, string name, float deg, float r)
    {
        float a = Mathf.DegToRad(deg);
        var pos = new Vector3(Mathf.Sin(a) * r, 0, -Mathf.Cos(a) * r);
        // station faces inward
        var basis = Basis.LookingAt(-pos.Normalized(), Vector3.Up);
        L.Spots[name] = new Transform3D(basis, pos);
    }

    static void Decor(HollowLayout L, HollowInfo info, RandomNumberGenerator rng)
    {
        // slot advances only when DecorPiece returns a node, so unrecognised ids leave no gap in
        // the spacing.
        int slot = 0;
        foreach (var item in info.Decor)
        {
            // Pieces step 37° from 80° at radius 10.6; slot 8 reaches 376°, i.e. 16°, so bearings
            // wrap after eight pieces.
            float deg = Mathf.DegToRad(80 + slot * 37f);
            var pos = new Vector3(Mathf.Sin(deg) * (R - 1.4f), 0, -Mathf.Cos(deg) * (R - 1.4f));
            var node = DecorPiece(item, rng);
            if (node != null)
            {
                L.Root.AddChild(node);
                node.Position = pos;
                // Rotating by π − deg about Y maps local -Z to (−sin deg, 0, cos deg), which
                // points from the piece toward the room centre.
                node.Rotation = new Vector3(0, -deg + Mathf.Pi, 0);
                slot++;
            }
        }
    }

    /// <summary>
    /// Builds a container node named after id and adds the parts for that id. An id not listed
    /// frees the container and returns null, which Decor treats as skip.
    /// </summary>
    public static Node3D DecorPiece(string id, RandomNumberGenerator rng)
    {
        var n = new Node3D { Name = id };
        switch (id)
        {
            case "quilt":
            {
                var quilt = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(3f, 0.1f, 2.4f) },
                    MaterialOverride = new ShaderMaterial { Shader = Mats.Load("toon_pattern") }
                };
                // The outline is chained onto the quilt's freshly created shader material as a
                // second pass.
                quilt.MaterialOverride.NextPass = Mats.Outline(2f, false, 0f);
                Paint.TrueColor(Paint.Grey(quilt, 0.75f), new Color(0.85f, 0.5f, 0.45f));
                quilt.SetInstanceShaderParameter("pattern", 5f);
                quilt.Position = Vector3.Up * 0.06f;
                n.AddChild(quilt);
                break;
            }
            case "teapot":
                Paint.TrueColor(Props.Mesh(MeshKit.Lathe(new List<Vector2>
                {
                    new(0, 0), new(0.7f, 0.05f), new(0.9f, 0.6f), new(0.6f, 1.2f), new(0.3f, 1.3f), new(0.35f, 1.5f), new(0, 1.55f)
                }, 24), Mats.Toon(2.2f, false), 0.9f, n), new Color(0.9f, 0.9f, 1f));
                var spout = Props.Mesh(MeshKit.Lathe(new List<Vector2>
                {
                    new(0.15f, 0), new(0.08f, 0.8f), new(0, 0.82f)
                }, 8), Mats.Toon(2f, false), 0.9f, n);
                // The spout base sits at x 0.75, y 0.6, inside the body, whose radius at that
                // height is 0.9. Tilting −50° about Z leans its tip outward along +X.
                spout.Position = new Vector3(0.75f, 0.6f, 0);
                spout.RotationDegrees = new Vector3(0, 0, -50);
                break;
            case "sunflowers":
                // Stems stand at x −0.7, 0, 0.7 with heights 3, 3.6 and 4.2; each bloom is placed
                // at its stem's tip height.
                for (int i = 0; i < 3; i++)
                {
                    Props.Mesh(MeshKit.Lathe(new List<Vector2>
                    {
                        new(0.08f, 0), new(0.06f, 3f + i * 0.6f), new(0, 3.05f + i * 0.6f)
                    }, 6), Mats.Toon(0f, false), 0.4f, n).Position = new Vector3(i * 0.7f - 0.7f, 0, 0);
                    var bloom = Props.Mesh(MeshKit.Extrude(MeshKit.Star(14, 0.5f, 0.9f), 0.1f), Mats.Toon(1.8f, false), 0.85f, n);
                    bloom.Position = new Vector3(i * 0.7f - 0.7f, 3.05f + i * 0.6f, 0.1f);
                    Paint.TrueColor(bloom, new Color(0.98f, 0.8f, 0.15f));
                    // The flower centre is given bloom rather than n as its last argument and is
                    // offset 0.08 along +Z.
                    Props.Mesh(new SphereMesh { Radius = 0.35f, Height = 0.3f }, Mats.Toon(1.6f, false, 0f, 0f, 0f, 1f), 0.2f, bloom).Position = Vector3.Back * 0.08f;
                }
                break;
            case "rag_rug":
            {
                var rug = Props.Mesh(MeshKit.Lathe(new List<Vector2>
                {
                    new(0, 0.02f), new(2.2f, 0.02f), new(2.2f, 0.06f), new(0, 0.06f)
                }, 32), Mats.Toon(0f, false, 0f, 0f, 0f, 0.8f), 0.55f, n);
                // Scaling x by 1.4 stretches the radius-2.2 disc into a 3.08 by 2.2 ellipse.
                rug.Scale = new Vector3(1.4f, 1f, 1f);
                Paint.TrueColor(rug, new Color(0.55f, 0.6f, 0.8f));
                break;
            }
            case "bunting":
                for (int i = 0; i < 7; i++)
                {
                    var flag = Props.Mesh(MeshKit.Extrude(new Vector2[] { new(-0.3f, 0), new(0.3f, 0), new(0, -0.6f) }, 0.03f),
                        Mats.Toon(1.4f, false), i % 2 == 0 ? 0.9f : 0.3f, n);
                    // Flags span x −2.1 to 2.1. y = 5 − sin(i/6·π)·0.6 keeps the ends at 5 and
                    // sags to 4.4 at i 3. Colours cycle red, blue, yellow by i % 3.
                    flag.Position = new Vector3(i * 0.7f - 2.1f, 5f - Mathf.Sin(i / 6f * Mathf.Pi) * 0.6f, 0);
                    Paint.TrueColor(flag, i % 3 == 0 ? new Color(0.9f, 0.3f, 0.3f) : i % 3 == 1 ? new Color(0.3f, 0.6f, 0.9f) : new Color(0.95f, 0.85f, 0.3f));
                }
                break;
            case "cobwebs":
                // Eight 3-long strands through (0, 6, 0), turned in 22.5° steps about Z, cover
                // 180°, so their two ends form 16 spokes.
                for (int i = 0; i < 8; i++)
                {
                    var strand = Props.Mesh(new BoxMesh { Size = new Vector3(0.03f, 3f, 0.03f) }, Mats.Toon(0f, false), 0.95f, n);
                    strand.Position = new Vector3(0, 6f, 0);
                    strand.RotationDegrees = new Vector3(0, 0, i * 22.5f);
                }
                for (int i = 1; i < 4; i++)
                {
                    // Rings of radius 0.45, 0.9 and 1.35 are lathed around Y; turning them 90°
                    // about X lays them in the XY plane of the spokes.
                    var ring = Props.Mesh(MeshKit.Lathe(new List<Vector2>
                    {
                        new(i * 0.45f, -0.01f), new(i * 0.45f + 0.03f, 0f), new(i * 0.45f, 0.01f)
                    }, 8), Mats.Toon(0f, false), 0.95f, n);
                    ring.Position = new Vector3(0, 6f, 0);
                    ring.RotationDegrees = new Vector3(90f, 0, 0);
                }
                break;
            case "bone_chimes":
                for (int i = 0; i < 5; i++)
                {
                    // Chimes sit at x −0.7 to 0.7 in 0.35 steps. i % 2 * 0.3 groups as (i %
                    // 2)·0.3, so heights alternate 4.2 and 3.9.
                    Props.Mesh(MeshKit.Lathe(new List<Vector2>
                    {
                        new(0, 0), new(0.1f, 0.02f), new(0.05f, 0.1f), new(0.05f, 0.7f), new(0.1f, 0.78f), new(0, 0.8f)
                    }, 8), Mats.Toon(1.6f, false), 0.92f, n).Position = new Vector3(i * 0.35f - 0.7f, 4.2f - i % 2 * 0.3f, 0f);
                }
                break;
            case "jack_o_lanterns":
                for (int i = 0; i < 2; i++)
                {
                    // The blob's fourth argument, 60 + i, differs per pumpkin, and the pumpkin is
                    // later given a Paint.Mood value of 5.
                    var blob = MeshKit.Blob(0.7f, 0.12f, 60 + i, 2, new Vector3(1.2f, 0.85f, 1.2f));
                    var pumpkinFace = FaceStyle.Smudge(1f);
                    pumpkinFace.Skin = new Color(0.75f, 0.75f, 0.75f);
                    pumpkinFace.SkinDanger = 0f;
                    var pumpkin = Props.Mesh(blob, Mats.Face(pumpkinFace, false, 2.6f), 0.7f, n);
                    pumpkin.Position = new Vector3(i * 1.6f - 0.8f, 0.6f, 0);
                    pumpkin.SetInstanceShaderParameter(Paint.Mood, 5f);
                    Paint.TrueColor(pumpkin, new Color(0.95f, 0.55f, 0.1f));
                }
                break;
            case "staring_portrait":
                var glass = Props.Mesh(new BoxMesh { Size = new Vector3(2f, 2.6f, 0.15f) }, Mats.Toon(0f, false, 0f, 0f, 0f, 1f), 0.25f, n);
                glass.Position = new Vector3(0, 3.5f, 0);
                var face = new SphereMesh { Radius = 0.7f, Height = 1.4f };
                var fs = FaceStyle.Hero(0.8f);
                fs.EyePos = new Vector2(0.22f, 0.1f);
                var pface = Props.Mesh(face, Mats.Face(fs, false, 2.6f), 0.8f, n);
                pface.Position = new Vector3(0, 3.5f, 0.1f);
                // The face sphere is stretched 1.2× tall and flattened to 0.2 depth (0.28 thick).
                // It sits 0.1 in front of the glass centre, at the same height of 3.5.
                pface.Scale = new Vector3(1f, 1.2f, 0.2f);
                pface.Name = "PortraitFace";
                break;
            case "candles":
                for (int i = 0; i < 3; i++)
                {
                    var candle = Props.Mesh(MeshKit.Lathe(new List<Vector2>
                    {
                        new(0, 0), new(0.18f, 0), new(0.16f, 0.8f + i * 0.3f), new(0, 0.82f + i * 0.3f)
                    }, 10), Mats.Toon(1.8f, false), 0.92f, n);
                    // z alternates 0, 0.3, 0. Candle tops are at 0.82 + i·0.3, and each flame
                    // starts 0.03 above its tip.
                    candle.Position = new Vector3(i * 0.5f - 0.5f, 0, i % 2 * 0.3f);
                    var flame = Props.Mesh(MeshKit.Lathe(new List<Vector2>
                    {
                        new(0, 0), new(0.08f, 0.1f), new(0, 0.3f)
                    }, 8), Mats.Toon(1.2f, false, 0f, 1f), 0.98f, n);
                    flame.Position = candle.Position + Vector3.Up * (0.85f + i * 0.3f);
                    Paint.TrueColor(flame, new Color(1f, 0.8f, 0.3f));
                }
                break;
            case "raven":
                var raven = Props.Mesh(MeshKit.Lathe(new List<Vector2>
                {
                    new(0, 0), new(0.35f, 0.1f), new(0.4f, 0.5f), new(0.25f, 0.9f), new(0, 1f)
                }, 24), Mats.Toon(2f, false), 0.06f, n);
                // The 1-tall body sits on the 2.42-tall perch; the head at 3.5 with radius 0.28
                // overlaps the body's top at 3.4.
                raven.Position = new Vector3(0, 2.4f, 0);
                var head = new SphereMesh { Radius = 0.28f, Height = 0.56f };
                var fs2 = FaceStyle.Smudge(0f);
                fs2.Skin = new Color(0.1f, 0.1f, 0.1f, 1f);
                fs2.SkinDanger = 0f;
                fs2.GlowEyes = 0f;
                var rhead = Props.Mesh(head, Mats.Face(fs2, false, 2.6f), 0.06f, n);
                rhead.Position = new Vector3(0, 3.5f, -0.1f);
                // perch
                Props.Mesh(MeshKit.Lathe(new List<Vector2>
                {
                    new(0, 0), new(0.12f, 0), new(0.1f, 2.4f), new(0, 2.42f)
                }, 8), Mats.Toon(1.6f, false), 0.4f, n);
                break;
            case "lanterns":
                for (int i = 0; i < 3; i++)
                {
                    var lantern = Props.Mesh(MeshKit.Lathe(new List<Vector2>
                    {
                        new(0, -0.3f), new(0.25f, -0.2f), new(0.3f, 0.2f), new(0, 0.35f)
                    }, 10), Mats.Toon(1.6f, false, 0f, 0.9f), 0.95f, n);
                    // Lanterns sit at x −1, 0, 1 with heights 4, 4.4, 4.
                    lantern.Position = new Vector3(i - 1, 4f + i % 2 * 0.4f, 0);
                    Paint.TrueColor(lantern, new Color(1f, 0.75f, 0.35f));
                }
                break;
            default:
                // n was never added to a tree, so freeing it here releases it before returning
                // null.
                n.Free();
                return null;
        }
        return n;
    }
}
