/*
 * Builds the look of knack and boon effects and of bees out of greyed toon meshes, returning an
 * unparented root for the caller to add to the scene. Make places the root at pos, turns it toward
 * the horizontal part of dir and adds kind-specific parts through Part, with Paint calls
 * recolouring some of them. End takes such a root down again, and Bee builds a bee whose whole
 * body scales up for a queen.
 */
using System.Collections.Generic;
using Godot;
using Ixvolor.Game.Art;

namespace Ixvolor.Game.Play;

/// <summary>
/// What every peer shows of a knack or boon effect, and of a bee: plain grey toon meshes, built
/// here and handed to World, which adds them to the room.
/// </summary>
public static class EffectVisuals
{
    /// <summary>The look of one effect at pos; dir is its throw or its line (ice, thorns).</summary>
    public static Node3D Make(EffectKind kind, Vector3 pos, Vector3 dir, float duration)
    {
        var root = new Node3D { Name = kind.ToString(), Position = pos };
        // Only the horizontal part of dir counts, and its length, len, also sizes the ice ribbon
        // and the thorn line below. Example: dir (3, 5, 4) gives flat (3, 0, 4) and len 5, and
        // LookingAt turns the root's -Z toward (0.6, 0, 0.8). Below 0.01 the root keeps its
        // default basis.
        var flat = new Vector3(dir.X, 0f, dir.Z);
        float len = flat.Length();
        if (len > 0.01f) root.Basis = Basis.LookingAt(flat / len, Vector3.Up);
        // A fixed seed makes every call draw the same numbers, so a given kind with the same len
        // comes out with the same spore and thorn layout each time it is built.
        var rng = new RandomNumberGenerator { Seed = 7 };
        switch (kind)
        {
            case EffectKind.Decoy:        // a ceramic gnome double
            {
                var glaze = Mats.Toon(2.6f, false, 0f, 0f, 0.6f, 0.3f);
                Part(root, MeshKit.Lathe(new List<Vector2> { new(0f, 0f), new(0.38f, 0f), new(0.34f, 0.5f), new(0.2f, 0.78f), new(0f, 0.8f) }, 16), glaze, 0.45f);
                Part(root, MeshKit.Sphere(0.2f, 0.4f, 16, 8), glaze, 0.85f, new Vector3(0f, 0.92f, 0f));
                Part(root, MeshKit.Sphere(0.16f, 0.3f, 12, 6), glaze, 0.97f, new Vector3(0f, 0.8f, -0.14f));
                Paint.TrueColor(Part(root, MeshKit.Lathe(new List<Vector2> { new(0f, 0f), new(0.21f, 0f), new(0.03f, 0.5f), new(0f, 0.52f) }, 16), glaze, 0.3f, new Vector3(0f, 1f, 0f)), new Color(0.75f, 0.2f, 0.15f));
                break;
            }
            case EffectKind.Trap:         // a jack-in-the-box on its spring
                Part(root, new BoxMesh { Size = new Vector3(0.6f, 0.6f, 0.6f) }, Mats.Toon(2.4f), 0.4f, new Vector3(0f, 0.3f, 0f));
                for (int i = 0; i < 4; i++)
                    Part(root, new TorusMesh { InnerRadius = 0.08f, OuterRadius = 0.14f, Rings = 12, RingSegments = 6 }, Mats.Toon(1.6f), 0.7f, new Vector3(0f, 0.66f + i * 0.1f, 0f));
                Paint.Helpful(Part(root, MeshKit.Sphere(0.2f, 0.4f, 16, 8), Mats.Toon(2.4f), 0.9f, new Vector3(0f, 1.22f, 0f)), 0.3f);
                break;
            case EffectKind.Spore:        // a cloud that hangs where it burst
                for (int i = 0; i < 7; i++)
                {
                    // Seven blobs sit evenly spaced round a circle, each at its own random
                    // distance of 0.6 to 3 and height of 0.8 to 1.6.
                    float a = i * Mathf.Tau / 7, r = rng.RandfRange(0.6f, 3f);
                    Paint.TrueColor(Part(root, MeshKit.Blob(rng.RandfRange(0.8f, 1.3f), 0.3f, i), Mats.Toon(0f), 0.75f,
                        new Vector3(Mathf.Cos(a) * r, rng.RandfRange(0.8f, 1.6f), Mathf.Sin(a) * r)), new Color(0.7f, 0.8f, 0.55f));
                }
                break;
            case EffectKind.IceSlick:     // a glassy ribbon along the dash
                // The ribbon is 3.2 wide and len deep, centred at -len/2 so that it runs from the
                // root back along dir. With no direction, it is a 0.5-deep patch centred on the
                // root.
                Paint.TrueColor(Part(root, new BoxMesh { Size = new Vector3(3.2f, 0.04f, Mathf.Max(len, 0.5f)) }, Mats.Toon(0f, false, 0f, 0f, 0.8f, 0.1f), 0.92f,
                    new Vector3(0f, 0.03f, -len / 2f)), new Color(0.7f, 0.85f, 1f));
                break;
            case EffectKind.Thorns:       // thorns sprung up along the dash
                // One thorn per 0.4 of length, with at least four: len 10 gives 25. Each thorn
                // sits within 1 to either side and between 0 and len along the line, tilted by up
                // to 0.3 on two axes.
                for (int i = 0; i < Mathf.Max(4, (int)(len / 0.4f)); i++)
                    Part(root, ThornMesh(), Mats.Toon(2f), 0.2f, new Vector3(rng.RandfRange(-1f, 1f), 0f, -len * rng.Randf()))
                        .Rotation = new Vector3(rng.RandfRange(-0.3f, 0.3f), 0f, rng.RandfRange(-0.3f, 0.3f));
                break;
            case EffectKind.HedgeRing:    // a ring of hedge round the knack
                for (int i = 0; i < 20; i++)
                {
                    float a = i * Mathf.Tau / 20;
                    Part(root, MeshKit.Blob(0.55f, 0.3f, i % 4), Mats.Toon(2.2f), 0.26f, new Vector3(Mathf.Cos(a) * 5f, 0.35f, Mathf.Sin(a) * 5f));
                }
                break;
            case EffectKind.SnowPatch:    // a patch of snow on the ground
                Part(root, MeshKit.Blob(1f, 0.2f, 21, 2, new Vector3(1f, 0.05f, 1f)), Mats.Toon(1.6f), 0.96f, new Vector3(0f, 0.02f, 0f)).Scale = Vector3.One * 4.5f;
                break;
            case EffectKind.Ball:         // ball lightning
                Paint.Helpful(Part(root, MeshKit.Sphere(0.5f, 1f, 16, 8), Mats.Toon(0f, false, 0f, 2.5f), 1f, new Vector3(0f, 1f, 0f)), 0.6f);
                break;
            // Every kind without its own case, Oil included, gets this flattened dark puddle,
            // scaled by 2.
            default:                      // Oil: a dark puddle
                Paint.Dangerous(Part(root, MeshKit.Blob(1f, 0.25f, 33, 2, new Vector3(1f, 0.04f, 1f)), Mats.Toon(1.6f), 0.04f, new Vector3(0f, 0.02f, 0f)), 0.1f)
                    .Scale = Vector3.One * 2f;
                break;
        }
        return root;
    }

    /// <summary>Lets an effect go: the decoy shatters, the rest shrink away.</summary>
    public static void End(EffectKind kind, Node3D node)
    {
        // Calling End on a node that has already been freed does nothing.
        if (!GodotObject.IsInstanceValid(node)) return;
        if (kind == EffectKind.Decoy)
        {
            Fx.Burst(node.GlobalPosition + Vector3.Up * 0.6f, 1.4f, 0, 0, 0.3f);
            Fx.Puff(node.GlobalPosition + Vector3.Up * 0.5f, 1.2f, 1, 0, 0.5f);
            node.QueueFree();
            return;
        }
        // The tween belongs to the node; it shrinks the node to 0.01 over 0.4 seconds and only
        // then frees it.
        var tw = node.CreateTween();
        tw.TweenProperty(node, "scale", Vector3.One * 0.01f, 0.4f);
        tw.TweenCallback(Callable.From(node.QueueFree));
    }

    /// <summary>One bee, facing -Z; a queen is bigger.</summary>
    public static Node3D Bee(bool queen)
    {
        var root = new Node3D { Name = queen ? "Queen" : "Bee" };
        // Every part hangs off body, so a queen's 1.6 scale enlarges the whole bee while root
        // stays unscaled for the caller to move and turn.
        var body = new Node3D { Scale = Vector3.One * (queen ? 1.6f : 1f) };
        root.AddChild(body);
        Paint.TrueColor(Part(body, MeshKit.Sphere(0.12f, 0.24f, 12, 6), Mats.Toon(1.6f), 0.8f), new Color(0.95f, 0.75f, 0.2f)).Scale = new Vector3(1f, 1f, 1.4f);
        Part(body, MeshKit.Sphere(0.08f, 0.16f, 10, 5), Mats.Toon(1.6f), 0.1f, new Vector3(0f, 0.02f, -0.18f));
        for (int k = -1; k <= 1; k += 2)
            Part(body, MeshKit.Sphere(0.1f, 0.2f, 10, 5), Mats.Toon(1f), 0.97f, new Vector3(0.1f * k, 0.12f, 0.02f)).Scale = new Vector3(1f, 0.15f, 0.6f);
        return root;
    }

    private static ArrayMesh ThornMesh() => MeshKit.Lathe(new List<Vector2> {
        new(0f, 0f), new(0.09f, 0.02f), new(0.04f, 0.25f), new(0f, 0.45f) }, 8);

    private static MeshInstance3D Part(Node3D parent, Mesh mesh, Material mat, float grey, Vector3 pos = default)
    {
        var m = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, Position = pos };
        // Each part is greyed as it is made. Callers chain further Paint calls or set Scale and
        // Rotation on the returned instance.
        Paint.Grey(m, grey);
        parent.AddChild(m);
        return m;
    }
}
