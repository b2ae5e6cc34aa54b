using System.Collections.Generic;
using Godot;
using static Ixvolor.Game.Art.Mats;
using static Ixvolor.Game.Art.MeshKit;

namespace Ixvolor.Game.Scenery;

/// <summary>
/// Big, memorable household objects for the hero-prop stratum. Each method
/// returns a Node3D that reads as a giant everyday object.
/// </summary>
public static partial class SetPieces
{
    /// <summary>
    /// Shorthand for Props.Mesh so each part below is built and given to its parent in one line.
    /// The grey value is passed straight through.
    /// </summary>
    private static MeshInstance3D M(Mesh mesh, Material mat, float grey, Node3D parent)
        => Props.Mesh(mesh, mat, grey, parent);

    /// <summary>A work boot lying on its side with laces across the top.</summary>
    public static Node3D Boot(float scale = 1f)
    {
        var root = new Node3D { Name = "Boot" };
        var mat = Toon(2.8f, false, 0, 0, 0, 0.9f);
        const float sg = 0.2f;

        // sole + shaft
        var shaft = M(Lathe(new List<Vector2>
        {
            new(2.6f, 0), new(2.8f, 0.4f), new(2.7f, 5.5f), new(2.9f, 6), new(2.4f, 6),
            new(2.3f, 5.5f), new(2.3f, 0.5f),
        }, 26), mat, sg, root);
        // The shaft is lathed along +Y. The -90° turn about Z lays that axis along +X, and the 2.7
        // lift is about the shaft radius (2.6–2.9), so it rests on its side at ground level.
        shaft.Position = new Vector3(-1f, 2.7f, 0);
        shaft.RotationDegrees = new Vector3(0, 0, -90);
        Art.Paint.TrueColor(shaft, new Color(0.35f, 0.22f, 0.12f));
        // toe cap
        var toe = M(Blob(3.2f, 0.06f, 77, 3, new Vector3(1.6f, 0.85f, 1)), mat, 0.22f, root);
        // The toe and heel sit near x=-3.5, the end of the shaft at x=-1.
        toe.Position = new Vector3(-3.5f, 2.5f, 0); Art.Paint.TrueColor(toe, new Color(0.35f, 0.22f, 0.12f));
        // heel cap
        var heel = M(Blob(3.3f, 0.03f, 78, 2, new Vector3(1.7f, 1.05f, 0.25f)),
            Toon(2.4f, false, 0, 0, 0, 0.55f), 0.08f, root);
        heel.Position = new Vector3(-3.6f, 2.4f, 0); heel.RotationDegrees = new Vector3(90, 0, 0);
        // laces
        for (int i = 0; i < 4; i++)
        {
            // Each lace is a thin rod, radius 0.12 and 2.5 long, lathed along Y.
            var l = M(Lathe(new List<Vector2> { new(0, -1.25f), new(0.12f, -1.2f), new(0.12f, 1.2f), new(0, 1.25f) }, 8), Toon(2f), 0.92f, root);
            // Laces are spaced 1.1 apart: x = -0.2, 0.9, 2.0, 3.1.
            l.Position = new Vector3(-0.2f + i * 1.1f, 5.3f, 0);
            // The 90° X turn lays each lace flat across the boot. The Y angle flips ±20° per lace
            // so neighbours criss-cross.
            l.RotationDegrees = new Vector3(90, 20 * (i % 2 == 0 ? 1 : -1), 0);
        }
        // Scale goes on the root last, so every offset above stays in unscaled units.
        root.Scale = Vector3.One * scale;
        return root;
    }

    /// <summary>A ceramic teacup tipped on its side with a blue band, and a flat
    /// tea stain spreading beside it.</summary>
    public static Node3D Teacup(float scale = 1f)
    {
        var root = new Node3D { Name = "Teacup" };
        var mat = Toon(2.6f, false, 0, 0, 0, 0.6f);
        // a spun-lathe cup: foot ring, belly, flared bowl, thin rim
        var cup = M(Lathe(new List<Vector2>
        {
            new(0, 0), new(1.4f, 0), new(1.6f, 0.2f),
            new(2.6f, 2.4f), new(3.0f, 4.2f), new(2.85f, 4.2f), new(2.45f, 2.5f),
            new(1.4f, 0.45f), new(0, 0.45f),
        }, 28), mat, 0.9f, root);
        cup.Position = new Vector3(0, 3f, 0);
        // A 100° Z turn tips the cup just past horizontal, so its mouth faces -X and slightly
        // down.
        cup.RotationDegrees = new Vector3(0, 0, 100);
        Art.Paint.TrueColor(cup, new Color(0.95f, 0.95f, 1f));
        // blue band — a lathed ring so the blue silhouettes
        var band = M(Lathe(new List<Vector2> { new(2.62f, 3.4f), new(2.74f, 3.6f), new(2.8f, 3.8f) }, 28), Toon(0), 0.35f, root);
        // The band profile is given in the cup's own heights, so it has to share the cup's exact
        // position and rotation to stay on it.
        band.Position = cup.Position; band.Rotation = cup.Rotation;
        Art.Paint.TrueColor(band, new Color(0.2f, 0.35f, 0.75f));
        // tea stain
        var stain = M(Blob(5.5f, 0.08f, 91, 2, new Vector3(1.4f, 0.01f, 1f)), Toon(0, false, 0, 0, 0, 0), 0.32f, root);
        // -X is the side the cup's mouth faces after the tip, so the stain spreads there.
        stain.Position = new Vector3(-6.5f, 0.04f, 0.5f);
        Art.Paint.TrueColor(stain, new Color(0.55f, 0.35f, 0.18f));
        root.Scale = Vector3.One * scale;
        return root;
    }

    /// <summary>A metal thimble: open dome with dimples pressed in.
    /// Dimples are small spheres sunk just beneath the surface — the normal break reads as a dent.</summary>
    public static Node3D Thimble(float scale = 1f)
    {
        var root = new Node3D { Name = "Thimble" };
        var mat = Toon(2.6f, false, 0, 0, 0, 1f);
        const float sg = 0.7f;
        var dome = M(Lathe(new List<Vector2>
        {
            new(0, 4.2f), new(1.6f, 4f), new(2f, 3.6f),
            new(2.2f, 0.4f), new(2.35f, 0.2f), new(2.35f, 0), new(2f, 0),
        }, 28), mat, sg, root);
        Art.Paint.TrueColor(dome, new Color(0.75f, 0.75f, 0.8f));
        // dimples scattered over the side
        var rng = new RandomNumberGenerator { Seed = 5 };
        for (int i = 0; i < 40; i++)
        {
            // t is a height along the side, from 0.8 to 3.5.
            float a = rng.RandfRange(0, Mathf.Tau), t = rng.RandfRange(0.8f, 3.5f);
            // The radius narrows with height to follow the dome's taper. For example, t=1.8 gives
            // 2.25 - 0.2·0.5 = 2.15.
            float rr = Mathf.Lerp(2.25f, 2.05f, t / 3.6f);
            var pit = M(new SphereMesh { Radius = 0.14f, Height = 0.28f }, Toon(0), 0.35f, root);
            pit.Position = new Vector3(Mathf.Cos(a) * rr, t, Mathf.Sin(a) * rr);
        }
        root.Scale = Vector3.One * scale;
        return root;
    }

    /// <summary>A wooden spool of red thread: two disc ends joined by a wound barrel.</summary>
    public static Node3D Spool(float scale = 1f)
    {
        var root = new Node3D { Name = "Spool" };
        var mat = Toon(2.6f, false, 0, 0, 0, 0.8f);
        const float sg = 0.6f;
        // One profile serves both ends: 0.5 thick, 2.4 in radius.
        var flange = new List<Vector2> { new(0, 0), new(2.4f, 0), new(2.5f, 0.15f), new(2.4f, 0.5f), new(0, 0.5f) };
        Art.Paint.TrueColor(M(Lathe(flange, 24), mat, sg, root), new Color(0.75f, 0.6f, 0.4f));
        var end = M(Lathe(flange, 24), mat, sg, root);
        // The top flange starts at 3.5, so the barrel below runs exactly between the two inner
        // faces (0.5 to 3.5).
        end.Position = new Vector3(0, 3.5f, 0);
        Art.Paint.TrueColor(end, new Color(0.75f, 0.6f, 0.4f));
        // red wound barrel
        Art.Paint.TrueColor(M(Lathe(new List<Vector2>
            {
                new(1.8f, 0.5f), new(1.95f, 1.2f), new(1.95f, 2.8f), new(1.8f, 3.5f),
            }, 24), Toon(2.4f, false, 0, 0, 0, 1f), 0.4f, root),
            new Color(0.75f, 0.15f, 0.15f));
        root.Scale = Vector3.One * scale;
        return root;
    }

    /// <summary>A matchbox: pale body, red panel on top, three loose matches with red heads.</summary>
    public static Node3D Matchbox(float scale = 1f)
    {
        var root = new Node3D { Name = "Matchbox" };
        var body = M(new BoxMesh { Size = new Vector3(6, 2, 3.6f) }, Toon(0, false, 0, 0, 0, 0.8f), 0.82f, root);
        // The box is 2 tall, so a centre at y=1 puts its bottom on the ground.
        body.Position = new Vector3(0, 1, 0);
        Art.Paint.TrueColor(body, new Color(0.85f, 0.75f, 0.45f));
        var cover = M(new BoxMesh { Size = new Vector3(3, 0.05f, 2.4f) }, Toon(0), 0.3f, root);
        // The top face is at y=2, so 2.02 lifts the panel just clear of it.
        cover.Position = new Vector3(0, 2.02f, 0);
        Art.Paint.TrueColor(cover, new Color(0.75f, 0.15f, 0.1f));
        // loose matches beside the box
        for (int i = 0; i < 3; i++)
        {
            var m = M(new BoxMesh { Size = new Vector3(5.2f, 0.25f, 0.25f) }, Toon(0), 0.75f, root);
            // Each stick rises 0.26, just over its 0.25 thickness, so the three stack instead of
            // intersecting.
            m.Position = new Vector3(4.2f + i * 0.2f, 0.12f + i * 0.26f, -1 + i * 0.7f);
            m.RotationDegrees = new Vector3(0, 15 * i, 0);
            // match head at the stick's end
            var h = M(Blob(0.28f, 0.1f, 300 + i, 1), Toon(2), 0.12f, root);
            // This reads m.Basis, so it must come after the rotation is set. 2.65 is half the 5.2
            // stick plus a little, which puts the head just past the end.
            h.Position = m.Position + m.Basis.X * 2.65f;
            Art.Paint.TrueColor(h, new Color(0.7f, 0.1f, 0.1f));
        }
        root.Scale = Vector3.One * scale;
        return root;
    }

    /// <summary>A twig: a stick lying on the ground with a single leaflet.</summary>
    public static Node3D Twig(RandomNumberGenerator rng, float length)
    {
        var root = new Node3D { Name = "Twig" };
        var mat = Toon(2.6f, false, 0, 0, 0, 1f);
        var stick = M(Lathe(new List<Vector2>
        {
            new(0, 0), new(0.75f, 0.02f), new(0.8f, length * 0.5f), new(0.7f, length - 0.02f), new(0, length),
        }, 14), mat, 0.42f, root);
        // Same trick as the boot: the lathe axis is turned onto +X. Shifting by -length/2 centres
        // the stick, and 0.7 is about its radius.
        stick.RotationDegrees = new Vector3(0, 0, -90);
        stick.Position = new Vector3(-length / 2, 0.7f, 0);
        Art.Paint.TrueColor(stick, new Color(0.45f, 0.32f, 0.2f));
        var l = M(Lathe(new List<Vector2> { new(0, 0), new(0.3f, 0.02f), new(0.2f, 2.5f), new(0, 2.6f) }, 8), mat, 0.42f, root);
        // The leaflet stays within the middle 60% of the stick.
        l.Position = new Vector3(rng.RandfRange(-length * 0.3f, length * 0.3f), 1, 0.3f);
        l.RotationDegrees = new Vector3(-50, rng.RandfRange(-40, 40), 0);
        return root;
    }

    /// <summary>Green clover tuft (rarely a four-leaf one).</summary>
    public static Node3D Clover(RandomNumberGenerator rng, float size)
    {
        var root = new Node3D { Name = "Clover" };
        // About one tuft in twenty gets four leaves.
        int leaves = rng.Randf() < 0.05f ? 4 : 3;
        M(Lathe(new List<Vector2> { new(0.12f, 0), new(0.1f, size * 0.6f), new(0, size * 0.62f) }, 6),
            Toon(0), 0.4f, root);
        for (int i = 0; i < leaves; i++)
        {
            var leaf = M(Leaf(size * 0.55f, size * 0.6f, 0.1f, 8), Toon(0, false, 0, 0, 0, 0.6f, 0, true), 0.5f, root);
            leaf.Position = new Vector3(0, size * 0.6f, 0);
            // Leaves are spread evenly around the stem (120° for three, 90° for four) and tilted
            // 0.25 rad.
            leaf.Rotation = new Vector3(0.25f, i * Mathf.Tau / leaves, 0);
            Art.Paint.TrueColor(leaf, new Color(0.3f, 0.6f, 0.25f));
        }
        return root;
    }

    /// <summary>A fallen tree leaf. Node origin at the stem end, so the blade sits
    /// at (0, 0.05, size*0.5).</summary>
    public static Node3D FallenLeaf(RandomNumberGenerator rng, float size)
    {
        var root = new Node3D { Name = "Leaf" };
        var leaf = M(Leaf(size, size * 0.6f, 0.08f, 8), Toon(1.8f, false, 0, 0, 0, 0.9f, 0, true), rng.RandfRange(0.35f, 0.6f), root);
        leaf.Position = new Vector3(0f, 0.05f, size * 0.5f);
        Art.Paint.TrueColor(leaf, new Color(0.75f, 0.45f, 0.15f));
        return root;
    }

    /// <summary>A standing tree trunk: tapered cylinder with root flare, dark bark.</summary>
    public static Node3D Trunk(RandomNumberGenerator rng, float radius, float height)
    {
        var root = new Node3D { Name = "Trunk" };
        // The profile opens at 1.5× radius for the root flare.
        var pts = new List<Vector2> { new(0, 0), new(radius * 1.5f, 0.01f) };
        for (int i = 1; i <= 8; i++)
        {
            float t = i / 8f;
            pts.Add(new Vector2(
                radius * (1 + 0.5f * Mathf.Pow(1 - t, 4)) * (.95f + rng.Randf() * .1f),
                t * height));
        }
        pts.Add(new Vector2(0, height + 0.01f));
        // Randomness is drawn in a fixed order (radii, then grey), so the same RNG state gives the
        // same trunk.
        M(Lathe(pts, 20), Toon(3f, false, 0, 0, 0, 1f), rng.RandfRange(0.22f, 0.32f), root);
        return root;
    }

    /// <summary>A smokestack in the distance: tapered stack with a flared lip, dark grey.</summary>
    public static Node3D Smokestack(float height)
    {
        var root = new Node3D { Name = "Smokestack" };
        // The last point drops back to the axis at 0.98·height, below the 3.2 lip, so the top dips
        // in like an open mouth.
        M(Lathe(new List<Vector2>
        {
            new(0, 0), new(3, 0.01f), new(2.6f, height * 0.9f),
            new(3.2f, height), new(2.5f, height + 0.01f), new(0, height * 0.98f),
        }, 16), Toon(3f, false, 0, 0, 0, 1f), 0.15f, root);
        return root;
    }
}
