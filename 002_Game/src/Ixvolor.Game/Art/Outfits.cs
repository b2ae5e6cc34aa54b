/*
 * Dresses a character by building a named cosmetic from procedural meshes and attaching it to the
 * rig. The caller passes the body and head nodes, the kin, the outfit id and headY. Headwear is
 * parented to the head and placed with a per-kin cap height. Body pieces go under a new "Outfit"
 * node on the body, and some are placed relative to headY. Each call adds its own Outfit node, and
 * this code removes no earlier one.
 */
using System.Collections.Generic;
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Scenery;

namespace Ixvolor.Game.Art;

/// Wearable cosmetics.
public static class Outfits
{
    public static void Dress(Node3D body, Node3D head, Kin kin, string outfit, float headY)
    {
        // A null or empty outfit adds nothing, not even the Outfit node.
        if (string.IsNullOrEmpty(outfit)) return;
        Node3D o = new Node3D { Name = "Outfit" };
        // An outfit id that matches no case below still leaves this empty node on the body.
        body.AddChild(o);
        // Head-relative height of the top of the head for each kin, used only by knit_cap and
        // stovepipe. For example, a Gnome's pom sits at 1.15 + 0.05 = 1.2.
        float cap = kin switch { Kin.Gnome => 1.15f, Kin.Capkin => 0.82f, Kin.Fairy => 0.50f, _ => 0.62f };
        switch (outfit)
        {
            case "knit_cap":
                MeshInstance3D pom = Props.Mesh(MeshKit.Blob(0.13f, 0.25f, 21), Mats.Toon(2f), 0.9f, head);
                pom.Position = new Vector3(0f, cap + 0.05f, 0f);
                Paint.TrueColor(pom, new Color(0.9f, 0.3f, 0.3f));
                // Runs for side = -1 and 1, giving two flaps at x = ±0.33. The third Blob argument
                // becomes 21 and 23.
                for (int side = -1; side <= 1; side += 2)
                {
                    Props.Mesh(MeshKit.Blob(0.12f, 0.1f, 22 + side, 1, new Vector3(0.5f, 1.2f, 0.8f)), Mats.Toon(2f), 0.75f, head).Position = new Vector3(side * 0.33f, -0.05f, 0.05f);
                }
                break;
            case "flower_crown":
                for (int i = 0; i < 7; i++)
                {
                    // Seven stars are spaced Tau/7 apart on a ring of radius 0.34.
                    float a = i * Mathf.Tau / 7f;
                    MeshInstance3D f = Props.Mesh(MeshKit.Extrude(MeshKit.Star(5, 0.04f, 0.09f), 0.03f), Mats.Toon(1.4f, hatch: 0.55f), i % 2 == 0 ? 0.97f : 0.7f, head);
                    f.Position = new Vector3(Mathf.Cos(a) * 0.34f, 0.22f, Mathf.Sin(a) * 0.34f);
                    // The π/2 pitch lays each extruded star flat. The roll by its own angle turns
                    // it to follow the ring.
                    f.Rotation = new Vector3(Mathf.Pi / 2f, 0f, a);
                    // Colours cycle with i % 3: stars 0, 3 and 6 are pink, 1 and 4 yellow, 2 and 5
                    // blue.
                    Paint.TrueColor(f, i % 3 == 0 ? new Color(0.95f, 0.5f, 0.6f) : i % 3 == 1 ? new Color(0.95f, 0.85f, 0.3f) : new Color(0.6f, 0.6f, 0.95f));
                }
                break;
            case "stovepipe":
                // Lathe profile with a brim of radius 0.22 and a crown narrowing to 0.13–0.14,
                // rising to 0.39.
                var hat = Props.Mesh(MeshKit.Lathe(new List<Vector2>
                {
                    new Vector2(0f, 0f), new Vector2(0.22f, 0f), new Vector2(0.22f, 0.03f),
                    new Vector2(0.13f, 0.04f), new Vector2(0.14f, 0.38f), new Vector2(0f, 0.39f),
                }), Mats.Toon(2f, hatch: 0.8f), 0.08f, head);
                // Sits 0.05 below the cap height so the brim meets the head, tilted 12° about Z.
                hat.Position = new Vector3(0.05f, cap - 0.05f, 0f);
                hat.RotationDegrees = new Vector3(0f, 0f, -12f);
                break;
            case "apron":
                BoxMesh ab = new BoxMesh { Size = new Vector3(0.5f, 0.55f, 0.04f) };
                MeshInstance3D ap = Props.Mesh(ab, new ShaderMaterial { Shader = Mats.Load("toon_pattern"), NextPass = Mats.Outline(2f) }, 0.9f, o);
                ap.Position = new Vector3(0f, 0.66f, -0.38f);
                ap.RotationDegrees = new Vector3(-8f, 0f, 0f);
                // The pattern index is set per instance, so every piece can share the same shader.
                ap.SetInstanceShaderParameter("pattern", 5f);
                Paint.TrueColor(ap, new Color(0.95f, 0.9f, 0.8f)); break;
            case "scarf":
                ArrayMesh band = MeshKit.Lathe(new List<Vector2>
                {
                    new Vector2(0.22f, -0.07f), new Vector2(0.30f, 0f), new Vector2(0.22f, 0.07f),
                });
                MeshInstance3D sc = Props.Mesh(band, new ShaderMaterial { Shader = Mats.Load("toon_pattern"), NextPass = Mats.Outline(2f) }, 0.6f, o);
                // Both scarf parts hang from headY, so they follow each kin's head height: the
                // band is 0.33 below it and the tail 0.6 below.
                sc.Position = new Vector3(0f, headY - 0.33f, 0f);
                sc.SetInstanceShaderParameter("pattern", 1f);
                Paint.TrueColor(sc, new Color(0.8f, 0.2f, 0.2f));
                BoxMesh tail = new BoxMesh { Size = new Vector3(0.14f, 0.5f, 0.04f) };
                MeshInstance3D st = Props.Mesh(tail, new ShaderMaterial { Shader = Mats.Load("toon_pattern"), NextPass = Mats.Outline(2f) }, 0.6f, o);
                st.Position = new Vector3(0.15f, headY - 0.6f, 0.25f);
                st.RotationDegrees = new Vector3(20f, 0f, -15f);
                st.SetInstanceShaderParameter("pattern", 1f);
                break;
            case "tattered_cape":
                // Outline of the cape: a straight 0.7-wide top edge and a jagged bottom edge,
                // extruded 0.03 deep.
                MeshInstance3D cape = Props.Mesh(MeshKit.Extrude(new[]
                {
                    new Vector2(-0.35f, 0f), new Vector2(0.35f, 0f), new Vector2(0.45f, -0.75f),
                    new Vector2(0.30f, -0.62f), new Vector2(0.18f, -0.80f), new Vector2(0.02f, -0.66f),
                    new Vector2(-0.12f, -0.82f), new Vector2(-0.28f, -0.64f), new Vector2(-0.45f, -0.78f),
                }, 0.03f), Mats.Toon(2f, false, 0f, 0f, 0f, 1f, 0f, true), 0.12f, o);
                cape.Position = new Vector3(0f, headY - 0.3f, 0.3f);
                cape.RotationDegrees = new Vector3(-10f, 0f, 0f);
                break;
            case "skull_buttons":
                for (int i = 0; i < 3; i++)
                {
                    SphereMesh skull = new SphereMesh { Radius = 0.055f, Height = 0.09f };
                    MeshInstance3D s = Props.Mesh(skull, Mats.Face(FaceStyle.Hero(0.95f) with
                    {
                        EyePos = new Vector2(0.25f, 0.1f), EyeSize = new Vector2(0.2f, 0.2f), MouthY = -2f, PupilScale = 0.95f,
                    }, outlinePx: 1.4f), 0.95f, o);
                    // Three buttons step down 0.17 each, at y 0.85, 0.68 and 0.51, and move 0.02
                    // forward each, from z −0.4 to −0.36.
                    s.Position = new Vector3(0f, 0.85f - i * 0.17f, -0.4f + i * 0.02f);
                }
                break;
            case "moth_wings":
                // Both wings hang from one holder, so a single position places the pair.
                Node3D hold = new Node3D { Position = new Vector3(0f, 0.95f, 0.25f) };
                o.AddChild(hold);
                for (int side = -1; side <= 1; side += 2)
                {
                    MeshInstance3D wing = Props.Mesh(MeshKit.Leaf(0.55f, 0.5f, 0.05f, 8), Mats.Toon(2f, false, 0f, 0f, 0f, 1f, 0f, true), 0.35f, hold);
                    // Each wing yaws by ±(π/2 + 0.4) and rolls by ∓0.3, which mirrors the two.
                    wing.Rotation = new Vector3(0f, side * (Mathf.Pi / 2f + 0.4f), side * -0.3f);
                    // The eye spot is a child of the wing, so it follows the wing's rotation.
                    MeshInstance3D eye = Props.Mesh(new SphereMesh { Radius = 0.07f, Height = 0.02f }, Mats.Toon(1.2f, hatch: 0.55f), 0.9f, wing);
                    eye.Position = new Vector3(0f, 0.02f, -0.3f);
                }
                break;
        }
    }
}
