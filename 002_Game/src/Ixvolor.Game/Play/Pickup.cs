using System;
using System.Collections.Generic;
using Godot;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;
using Ixvolor.Game.Ui;

namespace Ixvolor.Game.Play;

public partial class Pickup : Node3D
{
    /// <summary>
    /// Chooses which branch of Setup builds the visual, and Collected checks it for the Bloom and
    /// Scrap burst variants.
    /// </summary>
    public PickupKind Kind;
    public int Amount;
    public bool Magnet;
    public bool Opening;
    public int RarityBump;

    private Node3D _vis;
    /// <summary>
    /// Velocity used only while _flying is set; Toss fills it and the bounce code in _Process damps
    /// it.
    /// </summary>
    private Vector3 _vel;
    private bool _flying;
    /// <summary>
    /// Seconds accumulated in _Process, driving the constant spin of the visual.
    /// </summary>
    private float _t;
    /// <summary>
    /// Current petal openness from 0 (closed) to 1 (open), eased toward its target each frame for a
    /// Bloom.
    /// </summary>
    private float _open;
    /// <summary>
    /// Each entry is a ring node turned to its slot around the bloom centre; SetOpen tilts the
    /// ring's first child, which is the petal mesh.
    /// </summary>
    private readonly List<Node3D> _petals = new();

    /// <summary>
    /// Must run before the first _Process, because _Process writes to _vis, which only exists once
    /// this creates it.
    /// </summary>
    public void Setup(PickupKind kind, int amount)
    {
        Kind = kind; Amount = amount;
        // Every part hangs off this node, so the bobbing, spinning and scaling in _Process move
        // the whole pickup as one.
        _vis = new Node3D { Position = new Vector3(0, 0.6f, 0) };
        AddChild(_vis);
        switch (kind)
        {
            case PickupKind.Dew:
                Part(MeshKit.Cached("dew", () => MeshKit.Lathe(new() { new(0, 0), new(0.16f, 0.1f), new(0.18f, 0.22f), new(0.07f, 0.4f), new(0, 0.48f) }, 24)), 0.9f, 0.8f, 0.4f);
                // Grows with the amount but caps at 6: an amount of 3 gives 0.8 + 3 × 0.08 = 1.04,
                // and 6 or more gives 1.28.
                _vis.Scale = Vector3.One * (0.8f + Mathf.Min(Amount, 6) * 0.08f);
                break;
            case PickupKind.Glimmer:
                Part(MeshKit.Cached("glim", () => MeshKit.Extrude(MeshKit.Star(4, 0.12f, 0.42f), 0.12f)), 0.98f, 0.35f, 0.8f);
                if (amount > 1) _vis.Scale = Vector3.One * 1.8f;
                break;
            case PickupKind.Scrap:
                Part(MeshKit.Cached("gear", () => MeshKit.Extrude(MeshKit.Teeth(8, 0.30f, 0.42f, 0.45f), 0.14f)), 0.6f);
                // The floating label appears only when the value reached through World.I and Local
                // has a Kin of Gnome; with no such value there is no label.
                if (World.I?.Local?.Kin == Core.Kin.Gnome)
                {
                    AddChild(new Label3D { Text = "scrap", Font = Kit.Body, FontSize = 32, PixelSize = 0.0008f, FixedSize = true,
                        NoDepthTest = true, OutlineSize = 10, OutlineModulate = Kit.Ink,
                        Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, Position = new Vector3(0, 1.4f, 0) });
                }
                // a bolt set beside the gear so it reads as a single pickup from every angle
                var bolt = Part(MeshKit.Cached("bolt", () => MeshKit.Lathe(new() {
                    new(0,-.30f), new(.07f,-.30f), new(.07f,.15f), new(.15f,.15f), new(.15f,.25f), new(0,.25f) }, 6)), 0.75f);
                bolt.Position = new Vector3(0.35f, 0.1f, 0f);
                bolt.RotationDegrees = new Vector3(0, 0, 50);
                if (Amount > 5) _vis.Scale = Vector3.One * 1.5f;
                break;
            case PickupKind.Sprout:
            case PickupKind.Seed:
                // a single shiny item: the GLOSSY acorn (big for a seed, small for a sprout) with its leaves
                var acorn = Part(WeaponModels.AcornMesh(), 0.7f, 0.3f, 0.3f);
                acorn.Scale = Vector3.One * (kind == PickupKind.Seed ? 2.4f : 1.6f);
                // Runs for s = -1 and s = 1, giving two leaves mirrored by a yaw of ±1.4 radians.
                for (int s = -1; s <= 1; s += 2)
                {
                    var lf = Part(MeshKit.Leaf(0.40f, 0.25f, 0.2f, 8), 0.85f, 0.5f, 0.0f, true);
                    lf.Position = new(0, 0.15f, 0); lf.Rotation = new(0.6f, s * 1.4f, 0);
                }
                break;
            case PickupKind.Berry:
                // Angles of 0, 2.1 and 4.2 radians spread the three spheres roughly a third of a
                // turn apart, and the first one sits 0.12 higher.
                for (int i = 0; i < 3; i++)
                    Part(MeshKit.Sphere(0.18f, 0.36f), 0.85f, 0.85f, 0.3f).Position =
                        new(Mathf.Cos(i * 2.1f) * 0.15f, i == 0 ? 0.12f : 0f, Mathf.Sin(i * 2.1f) * 0.15f);
                break;
            case PickupKind.Sap:
                Paint.TrueColor(Part(
                    MeshKit.Cached("sapdrop", () => MeshKit.Lathe(new() { new(0, 0), new(0.22f, 0.12f), new(0.25f, 0.30f), new(0.1f, 0.55f), new(0, 0.62f) }, 24)),
                    0.7f, 0.6f, 0.5f),
                    new Color(0.9f, 0.6f, 0.1f));
                _vis.Scale = Vector3.One * 1.4f;
                break;
            case PickupKind.Bloom:
                // a bud ON the ground: a stem with two leaves, a glowing centre on top and six petals
                // around it that rotate open as the Marrenwain gets near
                _vis.Position = Vector3.Zero;
                Part(MeshKit.Cached("bloomstem", () => MeshKit.Lathe(new() { new(0.08f, 0), new(0.06f, 1.4f), new(0, 1.42f) }, 8)), 0.4f);
                for (int s = -1; s <= 1; s += 2)
                {
                    var pet = Part(MeshKit.Leaf(0.6f, 0.35f, 0.2f, 8), 0.45f, 0f, 0f, true);
                    pet.Position = new(0, 0.4f, 0); pet.Rotation = new(0.7f, s * 1.6f, 0);
                }
                var center = new Node3D { Position = new(0, 1.45f, 0) };
                _vis.AddChild(center);
                Paint.Helpful(Scenery.Props.Mesh(MeshKit.Sphere(0.22f, 0.44f, 32, 16), Mats.Toon(2f, false, 0f, 0.9f), 0.95f, center), 0.75f);
                // six petals around the centre
                for (int i = 0; i < 6; i++)
                {
                    var ring = new Node3D { Rotation = new(0, i * Mathf.Tau / 6f, 0) };
                    center.AddChild(ring);
                    var sw = Scenery.Props.Mesh(MeshKit.Leaf(0.75f, 0.5f, 0.35f, 8), Mats.Toon(1.8f, false, 0f, 0, 0, 0.3f, 0, true), 0.97f, ring);
                    sw.Position = new(0, 0f, -0.05f);
                    _petals.Add(ring);
                }
                // Starts with the petals closed and keeps _open in step with their pose.
                SetOpen(0f);
                break;
        }
    }

    /// <summary>
    /// Builds one toon-lit mesh under _vis and returns it so the caller can place it. The material
    /// gets a 0.8 setting only when help is positive, and Paint.Helpful is likewise applied only
    /// then.
    /// </summary>
    MeshInstance3D Part(Mesh mesh, float grey, float help = 0, float glow = 0, bool doubleSided = false)
    {
        var m = new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = Mats.Toon(2f, false, 0,
                    glow,
                    help > 0 ? 0.8f : 0,
                    0.55f,
                    0, doubleSided),
        };
        Paint.Grey(m, grey); if (help > 0) Paint.Helpful(m, help);
        _vis.AddChild(m);
        return m;
    }

    void SetOpen(float t)
    {
        _open = t;
        // Interpolates each petal's X tilt from -1.35 radians when closed to -0.25 when open; t =
        // 0.5 gives -0.8.
        foreach (var p in _petals) p.GetChild<Node3D>(0).Rotation = new(Mathf.Lerp(-1.35f, -0.25f, t), 0, 0);
    }

    public void Toss(Vector3 v) { _vel = v; _flying = true; }

    public void Collected()
    {
        // The burst sits 0.8 above the pickup and is larger for a Bloom, and the node is then
        // queued for removal.
        Fx.Burst(GlobalPosition + Vector3.Up * 0.8f, Kind == PickupKind.Bloom ? 2.4f : 0.9f, Kind == PickupKind.Bloom ? 0 : 5, Kind == PickupKind.Scrap ? 0 : 2, 0.3f);
        QueueFree();
    }

    public override void _Process(double delta)
    {
        var dt = (float)delta;
        _t += dt;

        if (_flying)
        {
            // Applies a gravity of 18 units/s² while in flight.
            _vel += Vector3.Down * 18f * dt;
            GlobalPosition += _vel * dt;
            // Rests 0.05 above the floor height, falling back to 0 when World.I yields nothing.
            var ground = (World.I?.FloorHeight(GlobalPosition, 0.3f) ?? 0) + 0.05f;
            if (GlobalPosition.Y < ground)
            {
                GlobalPosition = new Vector3(GlobalPosition.X, ground, GlobalPosition.Z);
                // Each landing halves the horizontal speed and reflects the vertical speed at 35%.
                // A landing at -6 rebounds at 2.1, the next at -2.1 gives 0.735, and since that is
                // under 1 the flight ends.
                _vel = new(_vel.X * 0.5f, -_vel.Y * 0.35f, _vel.Z * 0.5f);
                if (Mathf.Abs(_vel.Y) < 1f) _flying = false;
            }
        }

        // Because the sine argument is π × Music.Beat, the value rises from 0 to 1 and back once
        // per whole unit of Music.Beat.
        float beat = (float)Math.Abs(Math.Sin(Music.Beat * Mathf.Tau * 0.5));

        if (Kind == PickupKind.Bloom)
        {
            // petals open when the Marrenwain is near
            float d = World.I?.Local?.GlobalPosition.DistanceTo(GlobalPosition) ?? 99f;
            // Eases toward open within 7 units and closed beyond; at a rate of 2 per second a full
            // swing takes half a second.
            SetOpen(Mathf.MoveToward(_open, d < 7f ? 1f : 0f, dt * 2f));
            _vis.Scale = new(1, 1 + beat * 0.06f, 1);
            _vis.Rotation = new(0, _t * 0.4f, 0);
        }
        else
        {
            // Replaces the 0.6 lift set in Setup with a bob between 0.55 and 0.73.
            _vis.Position = new Vector3(0, 0.55f + beat * 0.18f, 0);
            _vis.Rotation = new(0, _t * 2f, 0);
        }
    }
}
