/*
 * Builds small scenery props as Godot node trees from MeshKit meshes and Mats.Toon materials, each
 * tinted through Grey. Toadstool and Dandelion attach their parts to a root through the Mesh
 * helper. Hedge and Dandelion scatter many copies of one mesh through a MultiMesh instead of
 * separate nodes. Randomness comes from a caller's RandomNumberGenerator, whose state each call
 * advances, or from a generator seeded from an int, so an equal seed gives equal leaves or spots.
 */
using System.Linq;
using System.Collections.Generic;
using Godot;
using Ixvolor.Game.Art;
using static Ixvolor.Game.Art.Paint;

namespace Ixvolor.Game.Scenery;

/// <summary>Procedural prop builders: hedge, grass clump, toadstool, pebble, dandelion.</summary>
public static class Props
{
    /// <summary>
    /// Sets mesh, material and grey, adds the instance to parent only when one is given, and
    /// returns it either way so callers can still set its transform.
    /// </summary>
    public static MeshInstance3D Mesh(Mesh mesh, Material mat, float grey, Node3D? parent = null)
    {
        var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat };
        mi.Grey(grey);
        parent?.AddChild(mi);
        return mi;
    }

    /// <summary>Squashed blob + instanced leaf tufts on its upper surface.</summary>
    public static Node3D Hedge(float radius, int seed, Vector3 squash, float grey = 0.26f, int leaves = 260)
    {
        var root = new Node3D { Name = "Hedge" };
        // The blob builder is kept, not only its built mesh, because its V and N lists are sampled
        // below to place leaves.
        var blob = MeshKit.BlobB(radius, 0.22f, seed, 3, squash);
        var mi = new MeshInstance3D { Mesh = blob.Build(), MaterialOverride = Mats.Toon(0f) };
        // The body is darker than the leaves, e.g. grey 0.26 gives 0.143.
        mi.Grey(grey * 0.55f);
        root.AddChild(mi);

        // leaf tufts — many instances on the surface
        var rng = new RandomNumberGenerator { Seed = (ulong)(seed * 7919 + 13) };
        var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, UseColors = true,
            Mesh = MeshKit.Leaf(radius * 0.32f, radius * 0.2f, 0.25f), InstanceCount = leaves };
        for (int i = 0; i < leaves; i++)
        {
            // Any vertex may be drawn, and the same vertex can be drawn more than once.
            int vi = rng.RandiRange(0, blob.V.Count - 1);
            var pos = blob.V[vi];
            var nrm = blob.N[vi];
            // Vertices below -radius·squash.Y·0.6 (radius 10, squash.Y 0.5: below -3) are
            // rejected, and i-- retries the same slot, so every instance index gets a transform.
            if (pos.Y < -radius * squash.Y * 0.6f) { i--; continue; }
            var w1 = nrm.Cross(Vector3.Up);
            // When the normal is nearly parallel to Up (squared cross length ≤ 0.01), Right is
            // used as the tangent.
            var t = w1.LengthSquared() > 0.01f ? w1.Normalized() : Vector3.Right;
            // Turning the tangent about the normal by a random angle gives a random direction
            // within the surface plane.
            var dir = (new Basis(nrm, rng.RandfRange(0f, Mathf.Tau)) * t).Normalized();
            var n = nrm; var o = -dir;
            // Y follows the normal and Z points against dir; orthonormalizing removes drift from
            // the unnormalized normal.
            var basis = new Basis(n.Cross(o).Normalized(), n, o).Orthonormalized();
            // Tilts each leaf about its own X axis by -0.5 to 0.3 radians.
            basis = basis.Rotated(basis.X, rng.RandfRange(-0.5f, 0.3f));
            float s = rng.RandfRange(0.7f, 1.25f);
            // Lifts the leaf 2% of radius along the normal so it sits just above the blob.
            mm.SetInstanceTransform(i, new Transform3D(basis.Scaled(Vector3.One * s), pos + nrm * (radius * 0.02f)));
            // Per-leaf brightness 0.8–1.3 goes through instance colours, which UseColors enables.
            float v = rng.RandfRange(0.8f, 1.3f);
            mm.SetInstanceColor(i, new Color(v, v, v));
        }
        var leafInst = new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = Mats.Toon(0f, false, 0f, 0f, 0f, 0.8f, 0f, true, 1.5f) };
        leafInst.Grey(grey);
        root.AddChild(leafInst);
        return root;
    }

    /// <summary>Blades arranged around a point (3-7 blades unless a count is given).</summary>
    public static Node3D GrassClump(RandomNumberGenerator rng, float scale = 1f, int? count = null, float grey = 0.46f)
    {
        var root = new Node3D { Name = "Grass" };
        // With no count, 3 to 7 blades are drawn; a count of 0 returns an empty root.
        int n = count ?? rng.RandiRange(3, 7);
        var toon = Mats.Toon(0f, false, 0.5f, 0f, 0f, 0.7f, 0f, true, 2.2f);
        for (int i = 0; i < n; i++)
        {
            // The three blade parameters are snapped to steps of 0.5, 0.1 and 0.1, and only the
            // first two follow scale.
            var blade = MeshKit.GrassBlade(Mathf.Snapped(rng.RandfRange(5f, 12f) * scale, 0.5f),
                                           Mathf.Snapped(rng.RandfRange(0.9f, 1.7f) * scale, 0.1f),
                                           Mathf.Snapped(rng.RandfRange(0.4f, 1.9f), 0.1f));
            var mi = new MeshInstance3D { Mesh = blade, MaterialOverride = toon };
            mi.Grey(grey * rng.RandfRange(0.8f, 1.15f));
            // Each blade sits at angle a within a disc of radius up to 1.6·scale, and its yaw runs
            // roughly along the circle (a + π/2 ± 0.6).
            float a = rng.RandfRange(0f, Mathf.Tau);
            var rr = rng.RandfRange(0f, 1.6f) * scale;
            mi.Position = new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr);
            mi.Rotation = new Vector3(rng.RandfRange(-0.08f, 0.08f), a + Mathf.Pi * 0.5f + rng.RandfRange(-0.6f, 0.6f),
                                      rng.RandfRange(-0.12f, 0.12f));
            root.AddChild(mi);
        }
        return root;
    }

    /// <summary>Classic mushroom: tapered stalk + big domed cap with a few spots hugging the dome.</summary>
    public static Node3D Toadstool(float scale, float capGrey = 0.16f, bool spots = true, int seed = 0)
    {
        var root = new Node3D { Name = "Toadstool" };
        // stalk
        var stalkProf = new List<Vector2> { new(0, 0), new(1.15f, 0), new(1.25f, 0.25f), new(0.9f, 1.8f), new(0.8f, 3.8f), new(0.95f, 4.8f), new(0, 4.9f) };
        var stalk = MeshKit.Lathe(stalkProf, 24);
        // Scale goes on the node, so both profiles stay in unscaled units.
        Mesh(stalk, Mats.Toon(2.6f), 0.86f, root).Scale = Vector3.One * scale;
        // cap — dome built from lathe
        var capProf = new List<Vector2> { new(0, 4.5f), new(2.6f, 4.45f), new(3.7f, 4.6f), new(4.05f, 5f), new(3.4f, 6.3f), new(1.9f, 7.25f), new(0, 7.5f) };
        var cap = MeshKit.Lathe(capProf, 28);
        Mesh(cap, Mats.Toon(2.6f), capGrey, root).Scale = Vector3.One * scale;
        if (spots)
        {
            // Seeded from seed + 5, so the spots repeat for the same seed.
            var rng = new RandomNumberGenerator { Seed = (ulong)(seed + 5) };
            for (int i = 0; i < 9; i++)
            {
                float ang = rng.RandfRange(0f, Mathf.Tau);
                float t = rng.RandfRange(0.15f, 0.9f); // profile param
                // walk the cap's upper profile from the crown toward the rim
                var profPts = new Vector2[] { new(0, 7.5f), new(1.9f, 7.25f), new(3.4f, 6.3f), new(4.05f, 5f) };
                // t maps onto three segments: t = 0.5 gives f = 1.5, seg 1 and frac 0.5, so p is
                // (2.65, 6.775), midway between (1.9, 7.25) and (3.4, 6.3).
                float f = t * 3f;
                int seg = Mathf.Min(2, (int)f);
                float frac = f - seg;
                Vector2 p = profPts[seg].Lerp(profPts[seg + 1], frac);
                var tang = profPts[seg + 1] - profPts[seg];
                // The perpendicular of the tangent is flipped to point upward, so each spot faces
                // out of the dome.
                var nrm = new Vector2(-tang.Y, tang.X).Normalized();
                if (nrm.Y < 0) nrm = -nrm;
                // Turns the 2D profile point and normal about Y by ang.
                var spotPos = new Vector3(p.X * Mathf.Cos(ang), p.Y, p.X * Mathf.Sin(ang));
                var nv = new Vector3(nrm.X * Mathf.Cos(ang), nrm.Y, nrm.X * Mathf.Sin(ang)).Normalized();
                // Seeding each spot with i + seed gives every spot its own shape, flattened to 0.3
                // in Y.
                var mk = MeshKit.Blob(rng.RandfRange(0.4f, 0.7f), 0.15f, i + seed, 1, new Vector3(1f, 0.3f, 1f));
                var spot = Mesh(mk, Mats.Toon(1.6f), 0.92f, root);
                spot.Position = (spotPos + nv * 0.02f) * scale;
                var up = nv;
                var side = (up.Cross(Vector3.Forward).LengthSquared() > 0.01f ? up.Cross(Vector3.Forward) : Vector3.Right).Normalized();
                // The Y axis follows the surface normal so the flat blob lies on the cap; Scale is
                // set afterwards because assigning Basis replaces the scale.
                spot.Basis = new Basis(side, up, side.Cross(up)).Orthonormalized();
                spot.Scale = Vector3.One * scale;
            }
        }
        return root;
    }

    public static MeshInstance3D Pebble(RandomNumberGenerator rng, float size, float? grey = null)
    {
        var mi = new MeshInstance3D
        {
            Mesh = MeshKit.Blob(size, 0.28f, rng.RandiRange(0, 9999), 2, new Vector3(1f, rng.RandfRange(0.45f, 0.75f), rng.RandfRange(0.8f, 1.2f))),
            MaterialOverride = Mats.Toon(2.6f),
        };
        // With no grey given, a random value from 0.55 to 0.82 is used.
        mi.Grey(grey ?? rng.RandfRange(0.55f, 0.82f));
        mi.RotationDegrees = new Vector3(0f, rng.RandfRange(0f, 360f), 0f);
        return mi;
    }

    /// <summary>Dandelion: stem with a pale seed head and 90 radial parachutes.</summary>
    public static Node3D Dandelion(RandomNumberGenerator rng, float height)
    {
        var root = new Node3D { Name = "Dandelion" };
        // The stem narrows from 0.32 to 0.22, then flares to 0.5 at height + 0.3 and closes at
        // height + 0.5, forming the base under the head.
        var stemProf = new List<Vector2> { new(0.32f, 0), new(0.26f, height * 0.5f), new(0.22f, height), new(0.5f, height + 0.3f) , new(0f, height + 0.5f)}; // head dome
        Mesh(MeshKit.Lathe(stemProf, 10), Mats.Toon(1.8f), 0.55f, root);
        // parachute mesh
        var parachute = ParachuteMesh();
        var head = new Node3D { Position = new Vector3(0, height + 0.4f, 0) };
        root.AddChild(head);
        var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = parachute, InstanceCount = 90 };
        // The i·7 stride spreads the 90 instances over the icosphere's vertices; whether
        // directions repeat depends on how many vertices it returns.
        var pts = MeshKit.Icosphere(2).v;
        for (int i = 0; i < mm.InstanceCount; i++)
        {
            var dir = pts[(i * 7) % pts.Count];
            var up = dir;
            var side = (up.Cross(Vector3.Forward).LengthSquared() > 0.01f ? up.Cross(Vector3.Forward) : Vector3.Right).Normalized();
            var b = new Basis(side, up, side.Cross(up)).Orthonormalized();
            // Each parachute's direction is used both as its up axis and, times 0.3, as its offset
            // from the head centre.
            mm.SetInstanceTransform(i, new Transform3D(b.Scaled(Vector3.One * rng.RandfRange(0.9f, 1.1f)), dir * 0.3f));
        }
        var pmi = new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = Mats.Toon(0f, false, 0f, 0f, 0f, 0.3f, 0f, true, 0f) };
        pmi.Grey(0.95f);
        head.AddChild(pmi);
        // The 0.45-radius sphere at the head centre covers the parachute bases set 0.3 out along
        // their directions.
        Mesh(new SphereMesh { Radius = 0.45f, Height = 0.9f }, Mats.Toon(1.6f), 0.40f, head);
        return root;
    }

    /// <summary>Cached parachute: thin stalk with a star-shaped tuft on top (built once).</summary>
    static ArrayMesh ParachuteMesh() => MeshKit.Cached("parachute", () =>
    {
        var all = new MeshBuilder();
        // A 1.6-tall strip tapering from 0.05 to 0.04 wide, extruded 0.04.
        var stem = MeshKit.ExtrudeB(new[] { new Vector2(-0.025f, 0), new Vector2(0.025f, 0), new Vector2(0.02f, 1.6f), new Vector2(-0.02f, 1.6f) }, 0.04f);
        all.Append(stem, Transform3D.Identity);
        var star = MeshKit.ExtrudeB(MeshKit.Star(8, 0.12f, 0.7f), 0.03f);
        // The star is turned a quarter turn about X and placed at the stem top, y = 1.6.
        all.Append(star, new Transform3D(Basis.FromEuler(new Vector3(Mathf.Pi / 2f, 0, 0), EulerOrder.Yxz), new Vector3(0, 1.6f, 0)));
        return all.Build();
    });
}
