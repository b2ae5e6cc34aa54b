/*
 * Builds and animates a first-person held-weapon rig: a hold node carrying the weapon model, two
 * shader-drawn tube arms, two gloves, and a mallet that stays hidden until used. Setup must run
 * first, because it stores the player that _Process checks and creates _hold before SetWeapon
 * parents the weapon to it. The public event methods only set impulses, timers and the face mood.
 * Each frame, _Process decays those values and sums them into a target pose for _hold. It then
 * places the gloves from _hold's transform and feeds arm control points and face parameters to the
 * shaders.
 */
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Art;
using Ixvolor.Game.Audio;

namespace Ixvolor.Game.Play;

public partial class Viewmodel : Node3D
{
    PlayerController _p;
    Node3D _hold, _gloveR, _gloveL, _mallet, _malletPivot;
    MeshInstance3D _armR, _armL;
    public WeaponModel Weapon { get; private set; }
    /// <summary>
    /// Rest position of _hold; the sway spring and every animation offset are added to this each
    /// frame.
    /// </summary>
    static readonly Vector3 HoldPos = new(0.27f, -0.27f, -0.52f);
    Vector2 _sway, _swayVel;
    /// <summary>
    /// _bonkT and _knackT start at 9 so their 0.32 s and 0.35 s windows are already over; Bonk and
    /// Knack reset them to zero to play.
    /// </summary>
    float _kick, _kickRot, _reloadT, _reloadDur, _bonkT = 9, _knackT = 9, _charge, _faceT, _lookT, _bobT, _squash;
    int _faceMood;
    Vector2 _faceLook;
    readonly RandomNumberGenerator _rng = new();
    float _talkT;

    public void Setup(PlayerController p, WeaponId weapon, string variety)
    {
        _p = p;
        _hold = new Node3D { Position = HoldPos };
        AddChild(_hold);
        SetWeapon(weapon, variety);

        var skinMat = Mats.Hose(new Color(0.07f, 0.07f, 0.07f));
        // The arm shape comes from the p0/p1/p2 shader parameters, not the tube mesh, so a fixed
        // 6-unit box replaces the mesh bounds to keep the arms from being culled.
        _armR = new MeshInstance3D { Mesh = MeshKit.Tube(12, 10, 3), MaterialOverride = skinMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = new Aabb(-Vector3.One * 3, Vector3.One * 6) };
        _armL = new MeshInstance3D { Mesh = MeshKit.Tube(12, 10, 3), MaterialOverride = skinMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = new Aabb(-Vector3.One * 3, Vector3.One * 6) };
        foreach (var a in new[] { _armR, _armL })
        {
            a.SetInstanceShaderParameter("radius", 0.045f);
            a.SetInstanceShaderParameter("taper", 0.9f);
            AddChild(a);
        }

        _gloveR = Glove(true);
        _gloveL = Glove(false);
        AddChild(_gloveR);
        AddChild(_gloveL);

        _malletPivot = new Node3D { Position = new Vector3(0.55f, 0.1f, -0.2f) };
        AddChild(_malletPivot);
        _mallet = new Node3D { Visible = false };
        _malletPivot.AddChild(_mallet);
        var mm = Mats.Toon(2.4f, true, rim: 0.9f);
        // The handle profile rises from 0 to 0.56; the head sits at 0.56 and is turned 90° about Z
        // so its axis crosses the handle.
        var h = new MeshInstance3D { Mesh = MeshKit.Lathe(new() { new(0,0), new(0.025f,0.01f), new(0.022f,0.55f), new(0,0.56f) }, 10), MaterialOverride = mm, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        Paint.Grey(h, 0.6f);
        _mallet.AddChild(h);
        var head = new MeshInstance3D { Mesh = MeshKit.Lathe(new() { new(0,-0.16f), new(0.1f,-0.155f), new(0.11f,-0.12f), new(0.105f,0.12f), new(0.11f,0.15f), new(0,0.16f) }, 18), MaterialOverride = mm, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        Paint.Grey(head, 0.75f);
        head.Position = new Vector3(0, 0.56f, 0); head.RotationDegrees = new Vector3(0, 0, 90);
        _mallet.AddChild(head);
    }

    public void SetWeapon(WeaponId weapon, string variety)
    {
        // On the first call Weapon is still null, so nothing is freed; later calls drop the
        // previous model before building the new one.
        Weapon?.Root.QueueFree();
        Weapon = WeaponModels.Build(weapon, variety, true);
        _hold.AddChild(Weapon.Root);
        Weapon.Root.RotationDegrees = new Vector3(2, 4, 0);
        Weapon.Root.Scale = Vector3.One * 0.85f;
    }

    Node3D Glove(bool right)
    {
        var n = new Node3D();
        var m = Mats.Toon(2.2f, true, hatch: 0, rim: 0.4f);
        // s mirrors the finger, thumb and rotation offsets for the left glove.
        float s = right ? 1 : -1;
        var palm = new MeshInstance3D { Mesh = MeshKit.Blob(0.07f, 0.06f, right ? 21 : 22, 2, new(1.1f, 0.8f, 1.15f)), MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        Paint.Grey(palm, 0.96f);
        n.AddChild(palm);
        // One cached finger mesh is shared by all fingers and thumbs of both gloves.
        var fingerMesh = MeshKit.Cached("vmfinger", () => MeshKit.Lathe(new() { new(0, -0.002f), new(0.022f, 0.004f), new(0.024f, 0.05f), new(0.02f, 0.075f), new(0f, 0.085f) }, 10));
        for (int i = 0; i < 4; i++)
        {
            var f = new MeshInstance3D { Mesh = fingerMesh, MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            Paint.Grey(f, 0.96f);
            // The four fingers step 0.03 along Z, from -0.045 to 0.045.
            f.Position = new Vector3(-s * 0.04f, -0.02f, -0.045f + i * 0.03f);
            f.RotationDegrees = new Vector3(0, 0, s * (110 + i * 4));
            n.AddChild(f);
        }
        var thumb = new MeshInstance3D { Mesh = fingerMesh, MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        Paint.Grey(thumb, 0.92f);
        thumb.Position = new Vector3(s * 0.03f, 0.04f, -0.05f);
        thumb.RotationDegrees = new Vector3(-60, 0, -s * 30);
        n.AddChild(thumb);
        for (int i = 0; i < 3; i++)
        {
            var seam = new MeshInstance3D { Mesh = MeshKit.Extrude(new Vector2[] { new(-0.003f, 0), new(0.003f, 0), new(0.003f, 0.05f), new(-0.003f, 0.05f) }, 0.004f),
                MaterialOverride = Mats.Toon(0, rim: 0.55f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            Paint.Grey(seam, 0.05f);
            // Three seams at x = -0.022, 0 and 0.022 across the back of the glove.
            seam.Position = new((i - 1) * 0.022f, 0.056f, 0);
            seam.RotationDegrees = new Vector3(-90, 0, 0);
            n.AddChild(seam);
        }
        var cuff = new MeshInstance3D { Mesh = MeshKit.Lathe(new() { new(0.05f, -0.01f), new(0.085f, 0), new(0.08f, 0.05f), new(0.05f, 0.055f) }, 16), MaterialOverride = m, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
        Paint.Grey(cuff, 0.93f); cuff.Position = new(0, 0, 0.08f); cuff.RotationDegrees = new Vector3(90, 0, 0);
        n.AddChild(cuff);
        return n;
    }

    /// <summary>
    /// Only velocity is nudged; the spring in _Process turns it into an offset.
    /// </summary>
    public void Sway(Vector2 rel) { _swayVel += rel * 0.00025f; }
    public void Kick(float amount)
    {
        // Each value is capped. Kick(1) adds 0.06, 6° and 0.25, so two calls already clamp squash
        // to 0.35 and three clamp kick to 0.14 and kickRot to 18°.
        _kick = Mathf.Min(_kick + amount * 0.06f, 0.14f); _kickRot = Mathf.Min(_kickRot + amount * 6, 18); _squash = Mathf.Min(_squash + amount * 0.25f, 0.35f);
        // The bud jumps in size here and is eased back to 1 by _Process.
        if (Weapon.Bud != null) Weapon.Bud.Scale = Vector3.One * (1f + amount * 0.5f);
        FaceMood(1, 0.4f);
    }
    /// <summary>
    /// Mood 2 is held for half the reload time, after which _Process resets it.
    /// </summary>
    public void Reload(float duration) { _reloadT = duration; _reloadDur = duration; FaceMood(2, duration * 0.5f); }
    public void Bonk() { _bonkT = 0; _mallet.Visible = true; FaceMood(1, 0.3f); }
    public void Knack() { _knackT = 0; }
    public void Charge(float t) { _charge = t; }
    public void FaceMood(int mood, float seconds)
    {
        _faceMood = mood; _faceT = seconds;
        Weapon.Face?.SetInstanceShaderParameter(Paint.Mood, (float)mood);
    }
    public void Talk(float seconds) { _talkT = seconds; }

    public override void _Process(double delta)
    {
        // Until Setup has run, nothing is animated.
        if (_p == null) return;
        float dt = (float)delta;
        // Damped spring: pull of -90 × sway, and velocity divided by 1 + 10·dt each frame (about
        // 1.17 at 60 fps).
        _swayVel += -_sway * 90f * dt; _swayVel *= 1f / (1f + 10f * dt);
        _sway += _swayVel * dt * 60f;
        _sway = _sway.Clamp(new Vector2(-0.06f, -0.06f), new Vector2(0.06f, 0.06f));
        // Linear decay: a full 0.14 kick returns in about 0.23 s, 18° in 0.2 s, and 0.35 squash in
        // about 0.16 s.
        _kick = Mathf.MoveToward(_kick, 0, dt * 0.6f);
        _kickRot = Mathf.MoveToward(_kickRot, 0, dt * 90);
        _squash = Mathf.MoveToward(_squash, 0, dt * 2.2f);
        if (Weapon.Bud != null) Weapon.Bud.Scale = Weapon.Bud.Scale.Lerp(Vector3.One, dt * 12f);
        var vel = _p.Velocity;
        float hspd = new Vector2(vel.X, vel.Z).Length();
        // Bob phase advances with horizontal speed only while grounded; amplitude reaches full at
        // 7 units/s, scaled by the HeadBob setting.
        if (_p.IsOnFloor()) _bobT += dt * hspd * 1.1f;
        float bobAmt = Mathf.Clamp(hspd / 7f, 0, 1) * Main.Settings.HeadBob;
        // |cos| gives two vertical dips per horizontal sine cycle.
        var bob = new Vector3(Mathf.Sin(_bobT) * 0.012f, -Mathf.Abs(Mathf.Cos(_bobT)) * 0.014f, 0) * bobAmt;
        // Beat sway.
        float beat = (float)System.Math.Sin(Music.Beat * System.Math.PI) * 0.004f;
        // Falling at vel.Y = -10 gives 0.04, clamped to 0.03, so the weapon lifts while falling
        // and drops while rising.
        float airTilt = _p.IsOnFloor() ? 0f : Mathf.Clamp(vel.Y * -0.004f, -0.03f, 0.03f);
        var targetPos = HoldPos + bob + new Vector3(-_sway.X, _sway.Y, _kick) + new Vector3(0, beat + airTilt, 0);
        var targetRot = new Vector3(_kickRot - _sway.Y * 40, -_sway.X * 30, _sway.X * 25);
        // Reload animation
        if (_reloadT > 0)
        {
            _reloadT -= dt;
            // Progress runs 0 to 1 over the reload, so f peaks at the halfway point; the Max
            // guards a zero duration.
            float f = Mathf.Sin((1f - _reloadT / Mathf.Max(0.01f, _reloadDur)) * Mathf.Pi);
            targetPos += new Vector3(-0.05f, -0.12f, 0.05f) * f;
            targetRot += new Vector3(-25, 15, 40) * f;
        }
        // Charge tremble
        if (_charge > 0)
        {
            // Charging pulls the weapon back and jitters it by up to 0.004 × charge. Forcing
            // squash negative stretches it along Z and thins it in X and Y.
            targetPos += new Vector3(0, -0.01f, 0.06f) * _charge + new Vector3(_rng.RandfRange(-1, 1), _rng.RandfRange(-1, 1), 0) * 0.004f * _charge;
            _squash = Mathf.Min(_squash, -0.15f * _charge);
        }
        // Bonk
        _bonkT += dt;
        if (_bonkT < 0.32f)
        {
            // Over 0.32 s the hold dips and rolls on a half-sine. The swing eases to its end pose
            // by t = 0.625 (about 0.2 s), and the mallet's Y scale peaks at 1.3 at t = 0.5.
            float t = _bonkT / 0.32f;
            float f = Mathf.Sin(t * Mathf.Pi);
            targetPos += new Vector3(-0.12f, -0.08f, 0) * f;
            targetRot += new Vector3(0, 0, 25) * f;
            float swing = Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t * 1.6f));
            _malletPivot.Rotation = new Vector3(Mathf.Lerp(1.4f, -1.2f, swing), Mathf.Lerp(0.2f, 0.6f, swing), Mathf.Lerp(-0.6f, 0.4f, swing));
            _mallet.Scale = new Vector3(1, 1 + (1 - Mathf.Abs(t * 2 - 1)) * 0.3f, 1);
        }
        else _mallet.Visible = false;
        _knackT += dt;
        // Half-sine over 0.35 s that later pushes the left glove forward and up.
        float kStrike = _knackT < 0.35f ? Mathf.Sin(_knackT / 0.35f * Mathf.Pi) : 0f;
        // Position eases toward the target at rate 30/s; rotation is applied directly.
        _hold.Position = _hold.Position.Lerp(targetPos, Mathf.Min(1f, dt * 30f));
        _hold.RotationDegrees = targetRot;
        // Arms: shoulders at body-relative points, gloves on the weapon.
        float sq = _squash;
        // Rewritten every frame around the 0.85 base scale also set in SetWeapon; positive squash
        // flattens Z and widens X and Y.
        Weapon.Root.Scale = new Vector3(1f + sq * 0.35f, 1f + sq * 0.35f, 1f - sq) * 0.85f;
        // Grip points are given in _hold space and transformed into this node's space, so the
        // gloves follow every hold offset.
        var gR = _hold.Transform * new Vector3(0, -0.05f, 0.1f);
        var gL = _hold.Transform * new Vector3(-0.02f, -0.06f, -0.28f);
        gL += new Vector3(-0.2f, 0.15f, -0.15f) * kStrike;
        _gloveR.Position = gR;
        _gloveR.Rotation = _hold.Rotation + new Vector3(0.2f, 0, -0.3f);
        _gloveL.Position = gL;
        _gloveL.Rotation = _hold.Rotation + new Vector3(0.3f, 0, 0.5f);
        // Shoulders stay fixed. p1 is the shoulder–glove midpoint pushed outward to bend an elbow,
        // and p2 ends 0.07 behind the glove along Z.
        var shR = new Vector3(0.42f, -0.75f, 0.15f); var shL = new Vector3(-0.3f, -0.8f, 0.1f);
        _armR.SetInstanceShaderParameter("p0", shR);
        _armR.SetInstanceShaderParameter("p1", (shR + gR) * 0.5f + new Vector3(0.12f, -0.05f, 0.05f));
        _armR.SetInstanceShaderParameter("p2", gR + new Vector3(0, 0, 0.07f));
        _armL.SetInstanceShaderParameter("p0", shL);
        _armL.SetInstanceShaderParameter("p1", (shL + gL) * 0.5f + new Vector3(-0.1f, -0.08f, 0.05f));
        _armL.SetInstanceShaderParameter("p2", gL + new Vector3(0, 0, 0.07f));
        // Face
        if (Weapon.Face != null)
        {
            // Counts down only while positive; on crossing zero it resets to mood 0, and the 0
            // seconds stops further countdown.
            if (_faceT > 0 && (_faceT -= dt) <= 0) FaceMood(0, 0);
            _lookT -= dt;
            // Every 0.8–2.5 s the eyes pick a new target, with a half chance of looking straight
            // ahead.
            if (_lookT <= 0) { _lookT = _rng.RandfRange(0.8f, 2.5f); _faceLook = _rng.Randf() < 0.5f ? Vector2.Zero : new(_rng.RandfRange(-1, 1), _rng.RandfRange(-0.5f, 0.6f)); }
            Weapon.Face.SetInstanceShaderParameter(Paint.Look, _faceLook);
            // Blink is driven by the engine clock: closed for 110 ms of every 3100 ms.
            float blinkP = Time.GetTicksMsec() % 3100 < 110 ? 1f : 0f;
            Weapon.Face.SetInstanceShaderParameter(Paint.Blink, blinkP);
            if (_talkT > 0)
            {
                _talkT -= dt;
                // |sin(ms/65)| repeats about every 204 ms, flapping the mouth while talk time
                // remains.
                Weapon.Face.SetInstanceShaderParameter(Paint.MouthOpen, Mathf.Abs(Mathf.Sin(Time.GetTicksMsec() / 65f)) * 0.9f);
            }
            else Weapon.Face.SetInstanceShaderParameter(Paint.MouthOpen, 0f);
        }
    }
}
