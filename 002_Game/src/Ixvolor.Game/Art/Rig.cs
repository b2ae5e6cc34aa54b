/*
 * Builds a cartoon character from procedural meshes and animates it from a handful of public state
 * fields. Build clears any previous parts, sets per-kin proportions, and creates the body, head,
 * kin-specific headwear, the outfit, four limb tubes, two feet and two hand pivots, then poses
 * once. _Process runs every frame: it steps a squash spring, advances a walk phase from horizontal
 * speed, runs the blink, mood and talk timers, flaps wings and spins birds, and calls Pose about
 * twelve times a second. Pose picks a ghost, downed or normal stance and passes joint points to
 * SetLeg and SetArm, which write them into the limb tube shader. Build must run before the first
 * frame, because _body and _head are null until then.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ixvolor.Core;

namespace Ixvolor.Game.Art;

/// Procedural cartoon body. Local -Z is its forward.
public partial class Rig : Node3D
{
    public Kin Kin { get; private set; }
    /// <summary>
    /// World-space velocity. Pose turns it into the rig's local frame, while _Process only uses its
    /// X and Z length to advance the walk phase.
    /// </summary>
    public Vector3 Velocity;
    /// <summary>
    /// When false, the walk phase advances at 0.3 of its normal rate, the body rises 0.08 and the
    /// feet tuck into a fixed airborne pose.
    /// </summary>
    public bool Grounded = true;
    /// <summary>
    /// Radians, clamped to ±1.2 in Pose. The head tilts by half of it, armed hands rise with it,
    /// and a holding right hand turns by the full angle.
    /// </summary>
    public float AimPitch;
    /// <summary>
    /// Chooses between the two-handed forward aim and arms that swing opposite the legs.
    /// </summary>
    public bool Armed = true;
    public bool Downed;
    /// <summary>
    /// Checked before Downed in Pose, so a downed ghost still floats. When a mood times out, these
    /// fields pick the fallback mood: 3 if downed, 4 if ghost, else 0.
    /// </summary>
    public bool GhostMode;
    /// <summary>
    /// Any positive value switches the wings to the fast, wide flap. It is only read here, never
    /// counted down.
    /// </summary>
    public float Gliding;
    /// <summary>
    /// Seconds of mouth movement left. _Process counts it down and shuts the mouth when it reaches
    /// zero.
    /// </summary>
    public float Talk;
    public Vector3 HeadTop => _headPivot.GlobalPosition + Vector3.Up * 0.75f;
    public MeshInstance3D HeadMesh => _head;
    /// <summary>
    /// _ends[3] is the right hand (side +1), and held weapons are parented to it.
    /// </summary>
    public Vector3 HandR => _ends[3].GlobalPosition;

    private Node3D _body, _headPivot;
    private MeshInstance3D _head;
    /// <summary>
    /// Indices 0 and 1 are the left and right legs, 2 and 3 the left and right arms. _ends uses the
    /// same order for the feet and the hand pivots.
    /// </summary>
    private readonly MeshInstance3D[] _limbs = new MeshInstance3D[4];
    private readonly Node3D[] _ends = new Node3D[4];
    private Node3D _wings, _birds, _ghostTail, _weapon;
    /// <summary>
    /// Meshes that Flash reaches: the torso, the head and the four limb tubes. Headwear, hands and
    /// feet are not included.
    /// </summary>
    private readonly List<MeshInstance3D> _bodyMeshes = [];
    /// <summary>
    /// _phase counts half-steps, since legs use _phase·π. _accum is the time since the last Pose.
    /// _squash and _squashVel hold the spring state. The first blink comes after 2 s.
    /// </summary>
    private float _phase, _accum, _squash, _squashVel, _blinkT = 2f, _moodT;
    private bool _blinking;
    private int _mood;
    private readonly RandomNumberGenerator _rng = new();
    /// <summary>
    /// A 6 m cube used as the custom bounds of every limb tube. The shader places tube vertices
    /// from p0 to p2 at runtime, so the mesh's own bounds would not match where the limb is drawn.
    /// </summary>
    private static readonly Aabb Big = new(new Vector3(-3, -3, -3), new Vector3(6, 6, 6));

    // per-kin proportions (meters)
    private float _hipY, _shoulderY, _shoulderX, _hipX, _stride, _headY;

    private Vector3 _lookTarget;

    /// <summary>
    /// Unknown or empty names map to 0. The Capkin cap swaps 0 for 2.
    /// </summary>
    public static int PatternIndex(string pattern) => pattern switch
    {
        "stripes" => 1, "polka" => 2, "stars" => 3, "checks" => 4,
        "gingham" => 5, "hearts" => 6, "cracks" => 7, "spirals" => 8,
        _ => 0,
    };

    /// <summary>
    /// Safe to call again to rebuild. Old children are queued for freeing, and every cached node
    /// reference is reset, so later lazy creation starts fresh.
    /// </summary>
    public void Build(Core.Kin kin, string pattern, string outfit = "", bool castShadowOnly = false)
    {
        foreach (var c in GetChildren()) c.QueueFree();
        _bodyMeshes.Clear();
        _wings = null; _weapon = null;
        Kin = kin;
        _body = new Node3D { Name = "Body" };
        AddChild(_body);
        float bodyGrey = 0.08f;
        float patIdx = PatternIndex(pattern);
        // Sets hip and shoulder height and spacing, stride, and head height for each kin. The
        // default branch covers any kin not listed. The Capkin torso uses grey 0.82 instead of
        // bodyGrey.
        switch (kin)
        {
            case Kin.Gnome: _hipY = 0.42f; _shoulderY = 0.98f; _shoulderX = 0.34f; _hipX = 0.17f; _stride = 0.22f; _headY = 1.30f;
                AddBody(MeshKit.Lathe([new(0, .30f), new(.34f, .36f), new(.45f, .62f), new(.40f, .92f), new(.24f, 1.10f), new(0, 1.14f)]), bodyGrey); break;
            case Kin.Capkin: _hipY = 0.48f; _shoulderY = 0.98f; _shoulderX = 0.26f; _hipX = 0.13f; _stride = 0.24f; _headY = 1.32f;
                AddBody(MeshKit.Lathe([new(0, .38f), new(.26f, .42f), new(.32f, .70f), new(.27f, 1.05f), new(.22f, 1.18f), new(0, 1.20f)]), 0.82f); break;
            case Kin.Fairy: _hipY = 0.55f; _shoulderY = 1.05f; _shoulderX = 0.24f; _hipX = 0.10f; _stride = 0.26f; _headY = 1.38f;
                AddBody(MeshKit.Lathe([new(0, .46f), new(.24f, .52f), new(.30f, .62f), new(.18f, .88f), new(.20f, 1.08f), new(0, 1.13f)]), bodyGrey); break;
            default: _hipY = 0.44f; _shoulderY = 0.90f; _shoulderX = 0.28f; _hipX = 0.14f; _stride = 0.26f; _headY = 1.20f;
                AddBody(MeshKit.Lathe([new(0, .34f), new(.28f, .38f), new(.36f, .60f), new(.30f, .86f), new(.20f, 1.00f), new(0, 1.02f)]), bodyGrey); break;
        }

        _headPivot = new Node3D { Position = new Vector3(0, _headY, 0) };
        _body.AddChild(_headPivot);
        var face = kin switch
        {
            Kin.Gnome => FaceStyle.Hero(0.95f) with { EyePos = new(0.19f, 0.02f), EyeSize = new(0.12f, 0.17f), MouthY = -0.30f },
            Kin.Capkin => FaceStyle.Hero(0.90f) with { EyePos = new(0.22f, 0.08f), EyeSize = new(0.13f, 0.20f) },
            Kin.Fairy => FaceStyle.Hero(0.95f) with { EyePos = new(0.22f, 0.10f), EyeSize = new(0.14f, 0.22f), MouthY = -0.28f },
            _ => FaceStyle.Hero(0.88f) with { EyePos = new(0.22f, 0.02f), EyeSize = new(0.12f, 0.15f), MouthY = -0.32f, MouthW = 0.30f },
        };
        // The Fairy and Gnome heads have a 0.36 radius; every other kin uses 0.34.
        float headR = kin == Kin.Fairy ? 0.36f : kin == Kin.Gnome ? 0.36f : 0.34f;
        _head = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = headR, Height = headR * 2, RadialSegments = 24, Rings = 12 },
            MaterialOverride = Mats.Face(face, false, 2.6f),
        };
        _headPivot.AddChild(_head); _bodyMeshes.Add(_head);
        // One pattern material with an outline pass is shared by the headwear. Each part gets its
        // own pattern and colour through instance shader parameters.
        var mat = new ShaderMaterial { Shader = Mats.Load("toon_pattern") };
        mat.NextPass = Mats.Outline(2.4f, false, 0);

        switch (kin)
        {
            case Kin.Gnome:
                {
                    var hat = Part(MeshKit.Lathe([new(0, -.02f), new(.40f, 0), new(.38f, .12f), new(.28f, .45f), new(.13f, .85f), new(.03f, 1.05f), new(0, 1.07f)]), mat, 0.30f, _headPivot);
                    hat.Position = new(0, .20f, .04f); hat.RotationDegrees = new(-3, 0, 8);
                    hat.SetInstanceShaderParameter("pattern", patIdx);
                    hat.TrueColor(new Color(.8f, .15f, .12f));
                    Part(MeshKit.Blob(.30f, .12f, 3, 2, new Vector3(1.05f, 1.15f, 0.7f)), Mats.Toon(2.4f, false), 0.95f, _headPivot).Position = new Vector3(0, -0.34f, -0.16f);
                    Part(new SphereMesh { Radius = .09f, Height = .18f }, Mats.Toon(2f, false), 0.85f, _headPivot).Position = new Vector3(0, -0.10f, -0.35f);
                    break;
                }
            case Kin.Capkin:
                {
                    var cap = Part(MeshKit.Lathe([new(0, .05f), new(.42f, .04f), new(.62f, .12f), new(.66f, .24f), new(.55f, .48f), new(.32f, .64f), new(0, .70f)], 28), mat, 0.22f, _headPivot);
                    cap.Position = new(0, .12f, 0);
                    cap.SetInstanceShaderParameter("pattern", patIdx == 0 ? 2f : patIdx);
                    cap.TrueColor(new Color(.75f, .35f, .20f));
                    break;
                }
            case Kin.Fairy: // leafy sprout
                {
                    var hat = Part(MeshKit.Lathe([new(0, .00f), new(.30f, .02f), new(.34f, .12f), new(.20f, .22f), new(0, .26f)]), mat, 0.30f, _headPivot);
                    hat.Position = new(0, .22f, 0);
                    hat.SetInstanceShaderParameter("pattern", patIdx);
                    hat.TrueColor(new Color(.85f, .55f, .75f));
                    // Six leaves spaced Tau/6 apart around the sprout, each tipped -0.6 rad about
                    // X.
                    for (int a = 0; a < 6; a++)
                    {
                        var l = Part(MeshKit.Leaf(.28f, .16f, .30f), Mats.Toon(0, false, 0, 0, 0, 0.55f, 0, true), 0.9f, _headPivot);
                        l.Position = new(0, .36f, 0); l.Rotation = new(-.6f, a * Mathf.Tau / 6, 0);
                    }
                    // Only the Fairy gets wings. A non-null _wings is what turns on flapping in
                    // _Process.
                    _wings = new Node3D { Position = new Vector3(0, 0.90f, 0.20f) };
                    _body.AddChild(_wings);
                    // The names come out as "Wing-10", "Wing-11", "Wing10" and "Wing11". _Process
                    // finds left wings by looking for "-1" in the name, so changing this format
                    // breaks the mirrored flap.
                    for (int side = -1; side <= 1; side += 2)
                        for (int strip = 0; strip < 2; strip++)
                        {
                            var w = Part(MeshKit.Leaf(strip == 0 ? .75f : .50f, strip == 0 ? .45f : .32f, .05f), Mats.Toon(0, false, 0, 0, 0, 0.2f, 0, true), 0.97f, _wings);
                            // The base yaw of side·(π/2+0.5) matches the value _Process adds its
                            // flap to, so the first frame does not jump.
                            w.Rotation = new Vector3(0, side * (Mathf.Pi / 2 + 0.5f), (strip == 0 ? -0.4f : 0.5f) * side);
                            w.Name = $"Wing{side}{strip}";
                            w.TrueColor(new Color(.75f, .90f, 1.0f));
                        }
                    break;
                }
            default: // spiky crest
                {
                    var hair = Part(MeshKit.Lathe([new(0, -.05f), new(.37f, 0), new(.38f, .14f), new(.25f, .34f), new(.08f, .50f), new(0, .52f)]), mat, 0.28f, _headPivot);
                    hair.Position = new(0, .19f, .05f); hair.RotationDegrees = new(-6, 0, 0);
                    hair.SetInstanceShaderParameter("pattern", patIdx);
                    hair.TrueColor(new Color(.3f, .5f, .25f));
                    // Mirrored ears: s is -1 then +1, and each ear leans outward by -s·1.25 rad
                    // about Z.
                    for (int s = -1; s <= 1; s += 2)
                    {
                        var ear = Part(MeshKit.Lathe([new(0, 0), new(.11f, .02f), new(.08f, .25f), new(0, .5f)], 12, 1, 0.45f), Mats.Toon(2.2f, false), 0.85f, _headPivot);
                        ear.Position = new(s * .3f, .02f, .04f); ear.Rotation = new(.2f, 0, -s * 1.25f);
                    }
                    var nose = Part(MeshKit.Lathe([new(0, 0), new(.07f, .02f), new(.04f, .2f), new(0, .26f)], 10), Mats.Toon(2.0f, false), 0.82f, _headPivot);
                    nose.Position = new(0, -0.12f, -0.30f); nose.Rotation = new(-Mathf.Pi / 2 - 0.25f, 0, 0);
                    break;
                }
        }

        // Runs after the headwear is made, with the head height so the outfit can line up with the
        // head pivot.
        Outfits.Dress(_body, _headPivot, kin, outfit, _headY);

        // limbs: cylinders stretched between joint points
        var hose = Mats.Hose(new Color(0.07f, 0.07f, 0.07f), false, 0, 2.4f);
        // The tubes are children of the rig, not _body, so squash scale and body lean do not warp
        // them. Instead, SetLeg and SetArm add _body.Position.Y to the hip and shoulder points.
        // Legs (i < 2) get radius 0.065 and arms 0.052.
        for (int i = 0; i < 4; i++)
        {
            var l = new MeshInstance3D { Mesh = MeshKit.Tube(10, 10, 3), MaterialOverride = hose, CustomAabb = Big };
            l.SetInstanceShaderParameter("radius", i < 2 ? 0.065f : 0.052f);
            l.SetInstanceShaderParameter("taper", 0.85f);
            AddChild(l); _limbs[i] = l; _bodyMeshes.Add(l);
        }
        // feet
        for (int i = 0; i < 2; i++)
        {
            var m = Part(MeshKit.Blob(0.16f, 0.06f, 7 + i, 2, new Vector3(0.85f, 0.6f, 1.45f)), Mats.Toon(2.2f, false), 0.10f, this);
            _ends[i] = m;
        }
        // hands
        for (int i = 2; i < 4; i++)
        {
            // A pivot holding a blob and a thumb, so both turn together when SetArm sets its
            // Basis. With those two children, Pose treats a count above 2 as holding something.
            var h = new Node3D(); AddChild(h);
            Part(MeshKit.Blob(0.12f, 0.08f, 11 + i, 2, new Vector3(1, 0.85f, 1.1f)), Mats.Toon(2.2f, false), 0.96f, h);
            var thumb = Part(MeshKit.Lathe([new(.07f, -.02f), new(.13f, 0), new(.12f, .07f), new(.07f, .08f)], 14), Mats.Toon(2f, false), 0.92f, h);
            thumb.Position = new(0, 0.08f, 0.06f); thumb.RotationDegrees = new(70, 0, 0);
            _ends[i] = h;
        }
        // Applied after every part, including the outfit, exists, because SetShadowOnly walks the
        // whole subtree.
        if (castShadowOnly) SetShadowOnly(true);
        _birds = null; _ghostTail = null; _lookTarget = Vector3.Zero;
        // Poses at once so the limbs are in place before the first 12 Hz tick.
        Pose(true);
    }

    private void AddBody(Mesh mesh, float grey) => _bodyMeshes.Add(Part(mesh, Mats.Toon(2.6f, false), grey, _body));
    /// <summary>
    /// Applies the material and grey value, then parents the mesh. Every static part is made
    /// through this helper.
    /// </summary>
    private static MeshInstance3D Part(Mesh mesh, Material mat, float grey, Node3D parent)
    {
        var m = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat };
        m.Grey(grey); parent.AddChild(m); return m;
    }

    /// <summary>
    /// Queues the previous weapon for freeing. Passing null only empties the hand.
    /// </summary>
    public void Hold(Node3D weapon)
    {
        _weapon?.QueueFree(); _weapon = weapon;
        if (weapon != null) _ends[3].AddChild(weapon);
    }

    /// <summary>
    /// With seconds above 0, _Process reverts to the state's fallback mood when the timer ends.
    /// With 0, the mood stays until set again. Moods of 2 or higher stop blinks from closing the
    /// eyes.
    /// </summary>
    public void SetMood(int mood, float seconds = 0.6f)
    {
        _mood = mood; _moodT = seconds;
        _head.SetInstanceShaderParameter(Paint.Mood, (float)mood);
    }

    /// <summary>
    /// An impulse on the spring. amount 1 gives a velocity of -6, so the body first gets shorter
    /// and wider.
    /// </summary>
    public void Squash(float amount) => _squashVel -= amount * 6f;
    /// <summary>
    /// The value is never faded out here, so the caller must set it back.
    /// </summary>
    public void Flash(float a) { foreach (var m in _bodyMeshes) m.SetInstanceShaderParameter(Paint.Flash, a); }
    public void LookAt3(Vector3 worldTarget) => _lookTarget = worldTarget;

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        // A damped spring with stiffness 120 and damping 12, which is underdamped (ratio about
        // 0.55), so it wobbles a little as it settles. Volume roughly holds: a squash of -0.2
        // gives Y scale 0.8 and X/Z scale 1.1.
        _squashVel += (-_squash * 120f - _squashVel * 12f) * dt;
        _squash += _squashVel * dt;
        _body.Scale = new Vector3(1f - _squash * 0.5f, 1f + _squash, 1f - _squash * 0.5f);

        var flat = new Vector3(Velocity.X, 0, Velocity.Z);
        // One phase unit is one half-step. For a Gnome (stride 0.22) moving at 6 m/s on the
        // ground, it grows by 6/0.704 ≈ 8.5 per second, about 4.3 full leg cycles.
        _phase += flat.Length() * dt / (_stride * 3.2f) * (Grounded ? 1 : 0.3f);

        _blinkT -= dt;
        // Toggles between closed eyes for 0.11 s and open eyes for a random 1.8–4.5 s.
        if (_blinkT <= 0) { _blinking = !_blinking; _blinkT = _blinking ? 0.11f : _rng.RandfRange(1.8f, 4.5f); _head.SetInstanceShaderParameter(Paint.Blink, _blinking && _mood < 2 ? 1f : 0f); }
        // The fallback mood is set with seconds 0, so no new timer starts.
        if (_moodT > 0 && (_moodT -= dt) <= 0) SetMood(Downed ? 3 : GhostMode ? 4 : 0, 0);
        if (Talk > 0)
        {
            Talk -= dt;
            // |sin(ms/70)| repeats every π·70 ≈ 220 ms, opening the mouth up to 0.8.
            _head.SetInstanceShaderParameter(Paint.MouthOpen, Mathf.Abs(Mathf.Sin(Time.GetTicksMsec() / 70f)) * 0.8f);
            if (Talk <= 0) _head.SetInstanceShaderParameter(Paint.MouthOpen, 0f);
        }
        _accum += dt;
        // Posing runs at a stepped 12 Hz, and the leftover time is thrown away. Squash, wings and
        // birds still update every frame.
        if (_accum >= 1f / 12f) { _accum = 0; Pose(false); }
        if (_wings != null)
        {
            // Gliding gives a 0.5 rad flap with a period of about 251 ms. Otherwise the flap is
            // 0.15 rad with a period of about 754 ms.
            float flap = Gliding > 0 ? Mathf.Sin(Time.GetTicksMsec() / 40f) * 0.5f : Mathf.Sin(Time.GetTicksMsec() / 120f) * 0.15f;
            foreach (var n in _wings.GetChildren().Cast<Node3D>())
            {
                float s = n.Name.ToString().Contains("-1") ? -1 : 1;
                var r = n.Rotation; n.Rotation = new(r.X, s * (Mathf.Pi / 2 + 0.5f + flap), r.Z);
            }
        }
        // Spins at 4 rad/s even while the birds are hidden.
        if (_birds != null) _birds.Rotation = new(0, _birds.Rotation.Y + dt * 4f, 0);
    }

    private void Pose(bool force)
    {
        var vLocal = GlobalBasis.Inverse() * Velocity;
        var vFlat = new Vector2(vLocal.X, vLocal.Z);
        float spd = vFlat.Length();
        // Speed scaled so 6 m/s gives 1; 3 m/s gives 0.5, and anything above 7.2 m/s is capped at
        // 1.2.
        float amt = Mathf.Clamp(spd / 6f, 0, 1.2f);
        // Zero whenever Beat is a whole number and 0.035 halfway between whole beats.
        float beat = (float)System.Math.Abs(System.Math.Sin(Audio.Music.Beat * System.Math.PI)) * 0.035f;

        // Legs and feet are hidden, the body bobs 0.12 up and down around 0.35, and both arms are
        // raised. The early return skips the downed and walking code.
        if (GhostMode)
        {
            EnsureGhost();
            _body.Position = new Vector3(0, 0.35f + Mathf.Sin(Time.GetTicksMsec() / 300f) * 0.12f, 0);
            _body.Rotation = Vector3.Zero;
            for (int i = 0; i < 2; i++) { _limbs[i].Visible = false; _ends[i].Visible = false; }
            SetArm(2, -1, new Vector3(-_shoulderX - 0.25f, _shoulderY + 0.50f + beat, -0.10f));
            SetArm(3, 1, new Vector3(_shoulderX + 0.25f, _shoulderY + 0.50f - beat, -0.10f));
            return;
        }
        // Brings back the legs and tail visibility left over from ghost mode.
        for (int i = 0; i < 2; i++) { _limbs[i].Visible = true; _ends[i].Visible = true; }
        if (_ghostTail != null) _ghostTail.Visible = false;

        // Sits with the legs stretched forward (-Z), the body tilted back and swaying, and birds
        // circling the head.
        if (Downed)
        {
            EnsureBirds(true);
            _body.Position = new Vector3(0, -0.2f, 0.1f); _body.Rotation = new Vector3(-0.35f, 0, Mathf.Sin(Time.GetTicksMsec() / 400f) * 0.15f);
            SetLeg(0, -1, new Vector3(-_hipX - 0.1f, 0.05f, -0.75f), true);
            SetLeg(1, 1, new Vector3(_hipX + 0.1f, 0.05f, -0.7f), true);
            SetArm(2, -1, new Vector3(-_shoulderX - 0.35f, 0.2f, -0.2f));
            SetArm(3, 1, new Vector3(_shoulderX + 0.35f, 0.2f, -0.25f));
            return;
        }
        EnsureBirds(false);

        _body.Rotation = new Vector3(-amt * 0.12f, 0, 0);
        float airExt = Grounded ? 0 : 0.08f;
        // The beat bob fades out as amt nears 1 while the stride bounce grows, so idle rigs bob to
        // the music and running rigs bounce with their steps.
        _body.Position = new Vector3(0, beat * (1 - amt) + Mathf.Abs(Mathf.Sin(_phase * Mathf.Pi)) * 0.06f * amt + airExt, 0);
        // Below 0.1 m/s the direction falls back to local forward (0,-1), which avoids dividing by
        // a near-zero speed.
        var dir = spd > 0.1f ? vFlat / spd : new Vector2(0, -1);
        for (int i = 0; i < 2; i++)
        {
            float side = i == 0 ? -1 : 1;
            // The two legs are half a cycle apart. A foot lifts only during the half of its cycle
            // where cos is positive.
            float phase = _phase * Mathf.Pi + (i == 0 ? 0 : Mathf.Pi);
            float fwd = Mathf.Sin(phase) * _stride * 1.4f * amt;
            float lift = Mathf.Max(0, Mathf.Cos(phase)) * 0.22f * amt;
            var foot = new Vector3(side * (_hipX + 0.06f) + dir.X * fwd, 0.07f + lift, dir.Y * fwd);
            if (!Grounded) foot = new Vector3(side * (_hipX + 0.08f), 0.18f + (i == 0 ? 0.12f : 0f), i == 0 ? -0.15f : 0.12f);
            SetLeg(i, side, foot, false);
        }

        float pitch = Mathf.Clamp(AimPitch, -1.2f, 1.2f);
        if (Armed)
        {
            // At pitch 0 the right hand sits at height _shoulderY-0.08 and -0.5 forward. The left
            // hand reaches further forward and inward to steady the weapon.
            var rest = new Vector3(0.12f, _shoulderY - 0.08f + Mathf.Sin(pitch) * 0.35f, -0.42f * Mathf.Cos(pitch) - 0.08f);
            SetArm(3, 1, rest + new Vector3(0.06f, 0, 0));
            SetArm(2, -1, rest + new Vector3(-0.14f, -0.04f, -0.22f * Mathf.Cos(pitch)));
        }
        else for (int i = 2; i < 4; i++)
        {
            // Each arm is π out of phase with the leg on the same side, so the left arm swings
            // with the right leg.
            float side = i == 2 ? -1 : 1, phase = _phase * Mathf.Pi + (i == 2 ? Mathf.Pi : 0);
            float sway = Mathf.Sin(phase) * 0.25f * amt;
            SetArm(i, side, new Vector3(side * (_shoulderX + 0.12f), _shoulderY - 0.42f + Mathf.Abs(sway) * 0.3f, sway));
        }
        _headPivot.Rotation = new Vector3(pitch * 0.5f, 0, 0);
        // The right hand turns with the full pitch only when it holds a weapon or any extra child
        // beyond its blob and thumb.
        if (_ends[3].GetChildCount() > 2 || _weapon != null) _ends[3].Rotation = new Vector3(pitch, 0, 0);
    }

    private void SetLeg(int i, float side, Vector3 foot, bool sitting)
    {
        // Sitting moves the hip back 0.1 along +Z. The body's height offset is added because the
        // limbs sit outside _body.
        var hip = new Vector3(side * _hipX, _hipY + _body.Position.Y, sitting ? 0.1f : 0f);
        // The knee starts at the midpoint of hip and foot, then bends outward 0.07, up 0.04 and
        // forward 0.14 (-Z).
        var knee = (hip + foot) * 0.5f + new Vector3(side * 0.07f, 0.04f, -0.14f);
        _limbs[i].SetInstanceShaderParameter("p0", hip);
        _limbs[i].SetInstanceShaderParameter("p1", knee);
        _limbs[i].SetInstanceShaderParameter("p2", foot);
        _ends[i].Position = foot + new Vector3(0, -0.02f, -0.05f);
    }

    private void SetArm(int i, float side, Vector3 hand)
    {
        var sh = new Vector3(side * _shoulderX, _shoulderY + _body.Position.Y, 0.02f);
        // The elbow starts at the midpoint of shoulder and hand, then moves outward 0.12, down
        // 0.10 and back 0.05.
        var el = (sh + hand) * 0.5f + new Vector3(side * 0.12f, -0.10f, 0.05f);
        _limbs[i].SetInstanceShaderParameter("p0", sh);
        _limbs[i].SetInstanceShaderParameter("p1", el);
        _limbs[i].SetInstanceShaderParameter("p2", hand);
        _ends[i].Position = hand;
        var aim = (hand - el).Normalized();
        // The hand faces along the forearm. When the forearm is nearly vertical, Forward is used
        // as the up vector, since Up would be almost parallel to it. A near-zero forearm length
        // skips the update.
        if (aim.LengthSquared() > 0.01f) _ends[i].Basis = Basis.LookingAt(aim, Mathf.Abs(aim.Y) > 0.95f ? Vector3.Forward : Vector3.Up);
    }

    /// <summary>
    /// Created on first use as three birds 120° apart on a 0.45 ring, 0.6 above the head pivot.
    /// Later calls only show or hide them.
    /// </summary>
    private void EnsureBirds(bool on)
    {
        if (!on) { if (_birds != null) _birds.Visible = false; return; }
        if (_birds == null)
        {
            _birds = new Node3D { Position = new Vector3(0, 0.6f, 0) };
            _headPivot.AddChild(_birds);
            for (int i = 0; i < 3; i++)
            {
                float a = i * Mathf.Tau / 3;
                var b = Part(MeshKit.Extrude([new(-0.18f, 0.05f), new(-0.05f, 0.10f), new(0, 0.02f), new(0.05f, 0.10f), new(0.18f, 0.05f), new(0, -0.03f)], 0.03f), Mats.Toon(0, false), 0.97f, _birds);
                b.Position = new(Mathf.Cos(a) * 0.45f, 0, Mathf.Sin(a) * 0.45f);
            }
        }
        _birds.Visible = true;
    }

    /// <summary>
    /// Created once under _body so it follows the float. Pose hides it again in any stance other
    /// than ghost.
    /// </summary>
    private void EnsureGhost()
    {
        if (_ghostTail == null)
        {
            _ghostTail = new Node3D(); _body.AddChild(_ghostTail);
            var m = new MeshInstance3D
            {
                Mesh = MeshKit.Lathe([new(0, -.5f), new(.08f, -.35f), new(.25f, 0), new(.38f, .4f), new(0, .5f)]),
                MaterialOverride = Mats.Toon(2f, false, 0, 0, 0, 0),
            };
            m.Grey(0.98f).Helpful(0.25f); _ghostTail.AddChild(m);
        }
        _ghostTail.Visible = true;
    }

    public void SetShadowOnly(bool on)
    {
        // Walks the whole subtree, so outfit pieces and a held weapon are switched too. Passing
        // false restores normal shadow casting.
        foreach (var m in FindChildren("*", "GeometryInstance3D", true, false).Cast<GeometryInstance3D>())
            m.CastShadow = on ? GeometryInstance3D.ShadowCastingSetting.ShadowsOnly : GeometryInstance3D.ShadowCastingSetting.On;
    }
}
