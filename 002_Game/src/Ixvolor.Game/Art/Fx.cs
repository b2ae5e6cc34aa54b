using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Ixvolor.Game.Ui;

namespace Ixvolor.Game.Art;

// Single autoload-ish effect system: a pooled set of shared-shader quads and
// transient word sprites. Puffs/bursts are write-only fire-and-forget; damage
// numbers and prompts are cheap transient Label3Ds.
public partial class Fx : Node3D {
    /// <summary>
    /// Holds every quad ever created, both in use and pooled, plus the live labels. Expired labels
    /// leave this list, but quads never do.
    /// </summary>
    private readonly List<Bit> _bits = new();
    /// <summary>
    /// Each free stack holds only entries with InUse false and a hidden node, so a pool grows to
    /// the peak number of its quads alive at once.
    /// </summary>
    private readonly Stack<Bit> _freePuffs = new();
    private readonly Stack<Bit> _freeBursts = new();
    private readonly RandomNumberGenerator _rng = new();
    private readonly List<ArcBit> _arcs = new();
    /// <summary>
    /// The materials and the quad mesh are shared by every quad, so per-effect values are set as
    /// instance shader parameters rather than on the material.
    /// </summary>
    private ShaderMaterial _puffMat, _burstMat;
    private QuadMesh _quad;

    public static Fx I { get; private set; }

    /// <summary>H_Fx ids that World's RunFx sends, on FxEvent's numbering (H_Fx casts to it).</summary>
    public const int Zap = (int)Play.FxEvent.Arc, Sparkle = (int)Play.FxEvent.Burst, Shockwave = (int)Play.FxEvent.ChillBurst,
        Bonk = (int)Play.FxEvent.Pull, DustBurst = (int)Play.FxEvent.SnagBurst, Reveal = (int)Play.FxEvent.Shatter, Splat = (int)Play.FxEvent.Crush;
    /// <summary>Burst shape: the plain star pop.</summary>
    public const int Star = 0;

    public override void _Ready() {
        I = this;
        _puffMat = new ShaderMaterial { Shader = Mats.Load("puff") };
        _burstMat = new ShaderMaterial { Shader = Mats.Load("burst") };
        _quad = new QuadMesh { Size = Vector2.One };
    }

    /// <summary>
    /// Pops a pooled entry if one exists; otherwise it builds a new child node and registers it in
    /// _bits.
    /// </summary>
    private Bit Take(bool puff) {
        var pool = puff ? _freePuffs : _freeBursts;
        if (pool.Count > 0) {
            var b = pool.Pop();
            b.Node.Visible = true;
            b.InUse = true;
            return b;
        }
        var mi = new MeshInstance3D {
            Mesh = _quad,
            MaterialOverride = puff ? _puffMat : _burstMat,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
        AddChild(mi);
        var nb = new Bit { Node = mi, InUse = true, Puff = puff };
        _bits.Add(nb);
        return nb;
    }

    // Puffs and bursts: radius is how far the quad reaches, size how big its bits are within it.
    public static void Puff(Vector3 pos, float radius = 1f, int kind = 0, int tint = 0,
        float life = 0.6f, Vector3 vel = default, float grav = 0f, float size = 0.3f) {
        if (I == null) return;
        var b = I.Take(true);
        // Puffs always use drag 2 and grow 0.6, so a radius of 1 ends at scale 1.6 (see _Process).
        b.Age = 0; b.Life = life; b.Vel = vel; b.Grav = grav; b.Drag = 2f; b.Grow = 0.6f;
        b.BaseScale = radius; b.Label = false;
        b.Node.Position = pos;
        b.Node.Scale = Vector3.One * radius;
        // A reused node keeps its old instance parameters, so age and every other value are reset
        // on each spawn.
        b.Node.SetInstanceShaderParameter("age", 0f);
        b.Node.SetInstanceShaderParameter("size", size);
        b.Node.SetInstanceShaderParameter("seed", I._rng.Randf() * 100f);
        b.Node.SetInstanceShaderParameter("kind", (float)kind);
        b.Node.SetInstanceShaderParameter("tinted", (float)tint);
    }

    public static void Burst(Vector3 pos, float radius = 1f, int shape = 0, int tint = 0, float life = 0.25f, float size = 0.3f) {
        if (I == null) return;
        var b = I.Take(false);
        // Bursts have no motion or growth and stay at radius for their whole life.
        b.Age = 0; b.Life = life; b.Vel = Vector3.Zero; b.Grav = 0f; b.Drag = 0f; b.Grow = 0f;
        b.BaseScale = radius; b.Label = false;
        b.Node.Position = pos;
        b.Node.Scale = Vector3.One * radius;
        b.Node.SetInstanceShaderParameter("age", 0f);
        b.Node.SetInstanceShaderParameter("size", size);
        b.Node.SetInstanceShaderParameter("seed", I._rng.Randf() * 10f);
        b.Node.SetInstanceShaderParameter("shape", (float)shape);
        b.Node.SetInstanceShaderParameter("tinted", (float)tint);
    }

    // Cute battle text: chunky outlined display font, quick squash-in, slow drift up.
    public static void Word(Vector3 pos, string text, float size = 1f, Color? color = null, float life = 0.7f) {
        if (I == null) return;
        // PixelSize scales with size, and FixedSize false lets the word shrink with distance.
        // NoDepthTest draws it over scene geometry.
        var l = new Label3D {
            Text = text, Font = Kit.Display, FontSize = 96,
            PixelSize = 0.006f * size, OutlineSize = 22,
            Modulate = color ?? new Color(0.98f, 0.98f, 0.98f),
            OutlineModulate = Kit.Ink, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, FixedSize = false, RenderPriority = 10, OutlineRenderPriority = 9
        };
        I.AddChild(l);
        l.Position = pos;
        // A random tilt of up to 14 degrees either way.
        l.RotationDegrees = new Vector3(0, 0, I._rng.RandfRange(-14f, 14f));
        // Rises at 1.4 with drag 1.5 and no gravity, so the drift slows and never reverses.
        I._bits.Add(new Bit {
            Node = l, Life = life, Vel = new Vector3(0, 1.4f, 0), Drag = 1.5f,
            Label = true, BaseScale = 1f, InUse = true
        });
    }

    public static void Damage(Vector3 pos, float amount, bool crit = false, bool mine = true) {
        // Nothing is shown when the DamageNumbers setting is off.
        if (I == null || !Main.Settings.DamageNumbers) return;
        // For example, 12.4 as a crit gives "12!". Crits are larger, opaque white, and ignore mine
        // for alpha; other people's non-crit hits get alpha 0.7, and anyone else's hit is drawn at
        // 0.7 scale.
        var l = new Label3D {
            Text = Mathf.RoundToInt(amount).ToString() + (crit ? "!" : ""),
            Font = Kit.Display, FontSize = 64, PixelSize = (crit ? 0.0014f : 0.001f) * (mine ? 1f : 0.7f),
            OutlineSize = 16,
            Modulate = crit ? new Color(1f, 1f, 1f) : new Color(0.92f, 0.92f, 0.92f, mine ? 1f : 0.7f),
            OutlineModulate = Kit.Ink, Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            NoDepthTest = true, FixedSize = true, RenderPriority = 10, OutlineRenderPriority = 9
        };
        I.AddChild(l);
        // Jitters up to 0.3 sideways and lifts by 0.2 so numbers from repeated hits do not stack
        // exactly.
        l.Position = pos + new Vector3(I._rng.RandfRange(-0.3f, 0.3f), 0.2f, I._rng.RandfRange(-0.3f, 0.3f));
        // With upward speed 3.2 and gravity 7, the number peaks after about 0.46 s and starts
        // falling before its 0.6 s life ends.
        I._bits.Add(new Bit {
            Node = l, Life = 0.6f, Vel = new Vector3(I._rng.RandfRange(-0.8f, 0.8f), 3.2f, 0),
            Grav = 7f, Label = true, BaseScale = 1f, InUse = true
        });
    }

    // Chain-lightning style arc with jagged billboard ribbon. Pass followA/B to
    // re-anchor the endpoints every frame.
    public static void Arc(Vector3 a, Vector3 b, float life = 0.2f, float width = 0.12f, bool danger = false,
        Func<Vector3> followA = null, Func<Vector3> followB = null) {
        if (I == null) return;
        var im = new ImmediateMesh();
        var mi = new MeshInstance3D {
            Mesh = im, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, ExtraCullMargin = 50f,
            MaterialOverride = Mats.Flat(Colors.White)
        };
        I.AddChild(mi);
        // NextJag starts at 0, so the first _Process builds the mesh.
        I._arcs.Add(new ArcBit {
            Mi = mi, Mesh = im, A = a, B = b, Life = life, Width = width, Danger = danger,
            Seed = (int)I._rng.Randi(), FollowA = followA, FollowB = followB
        });
    }

    /// <summary>
    /// Label chooses freeing over pooling at expiry, and Puff chooses which stack a quad returns
    /// to.
    /// </summary>
    private sealed class Bit {
        public GeometryInstance3D Node;
        public float Age, Life, Grav, Drag, Grow;
        public Vector3 Vel;
        public bool Label, InUse, Puff;
        public float BaseScale;
    }

    private sealed class ArcBit {
        public MeshInstance3D Mi;
        public ImmediateMesh Mesh;
        public Vector3 A, B;
        public float Age, Life, Width, NextJag;
        public bool Danger;
        public int Seed;
        public Func<Vector3> FollowA, FollowB;
    }

    public override void _Process(double delta) {
        float dt = (float)delta;
        // The loop runs backwards because expired labels are removed in place.
        for (int i = _bits.Count - 1; i >= 0; i--) {
            var b = _bits[i];
            if (!b.InUse) continue;
            b.Age += dt;
            // Normalised age runs from 0 to 1. A Life of 0 gives infinity, which expires the entry
            // on its first frame.
            float t = b.Age / b.Life;
            if (t >= 1f) {
                if (b.Label) { b.Node.QueueFree(); _bits.RemoveAt(i); }
                else { b.InUse = false; b.Node.Visible = false; (b.Puff ? _freePuffs : _freeBursts).Push(b); }
                continue;
            }
            // Gravity first, then drag as a 1/(1+drag·dt) damping. For drag 2 at 60 fps, that is
            // about 0.968 per frame.
            b.Vel += Vector3.Down * b.Grav * dt;
            b.Vel *= 1f / (1f + b.Drag * dt);
            b.Node.Position += b.Vel * dt;
            if (b.Label) {
                var l = (Label3D)b.Node;
                var c = l.Modulate;
                // Fades alpha out over t from 0.6 to 1. Min keeps a lower starting alpha, such as
                // 0.7, from being raised.
                c.A = Mathf.Min(c.A, 1f - Mathf.SmoothStep(0.6f, 1f, t));
                l.Modulate = c;
                var oc = l.OutlineModulate;
                // The outline fades with the text.
                oc.A = c.A;
                l.OutlineModulate = oc;
                // pop: quick squash-in (0s spawn → peak punch), hold, settle.
                float pop = t < 0.12f ? Mathf.Lerp(0.40f, 1.15f, t / 0.12f)
                    : Mathf.Lerp(1.15f, 1.0f, Mathf.Min(1f, (t - 0.12f) / 0.15f));
                // For example, t=0.06 gives 0.775, t=0.12 gives 1.15, and from t=0.27 on the scale
                // stays at 1.
                l.Scale = Vector3.One * pop;
            } else {
                b.Node.SetInstanceShaderParameter("age", t);
                // Growth is linear; the shader receives normalised age.
                b.Node.Scale = Vector3.One * b.BaseScale * (1f + b.Grow * t);
            }
        }
        // With no camera, every arc is freed in the loop below.
        var cam = GetViewport().GetCamera3D();
        for (int i = _arcs.Count - 1; i >= 0; i--) {
            var a = _arcs[i];
            a.Age += dt;
            if (a.Age >= a.Life || cam == null) { a.Mi.QueueFree(); _arcs.RemoveAt(i); continue; }
            if (a.FollowA != null) a.A = a.FollowA();
            if (a.FollowB != null) a.B = a.FollowB();
            a.NextJag -= dt;
            // Jags change 12 times a second through a new seed. Followed arcs are rebuilt every
            // frame with the same seed, so their shape holds while the endpoints move.
            if (a.NextJag <= 0 || a.FollowA != null || a.FollowB != null) {
                if (a.NextJag <= 0) { a.NextJag = 1f / 12f; a.Seed++; }
                BuildArc(a, cam);
            }
        }
    }

    private void BuildArc(ArcBit a, Camera3D cam) {
        // A seeded generator repeats the same offsets for the same seed, which keeps the shape
        // steady between jag ticks.
        var rng = new RandomNumberGenerator { Seed = (ulong)a.Seed };
        var pts = new List<Vector3>();
        // About one segment per 0.7 units, clamped. A distance of 7 gives 10, a distance of 1
        // gives 3, and a distance of 20 gives 18.
        int segs = Mathf.Clamp((int)(a.A.DistanceTo(a.B) / 0.7f), 3, 18);
        var axis = a.B - a.A;
        // Side is perpendicular to the arc and the view direction, so the jitter shows across the
        // screen; up completes the frame.
        var side = axis.Cross(cam.GlobalPosition - a.A).Normalized();
        var up = side.Cross(axis).Normalized();
        for (int i = 0; i <= segs; i++) {
            float t = (float)i / segs;
            var p = a.A.Lerp(a.B, t);
            // Endpoints are never offset, so the arc meets A and B exactly.
            if (i > 0 && i < segs) p += side * rng.RandfRange(-0.45f, 0.45f) + up * rng.RandfRange(-0.25f, 0.25f);
            pts.Add(p);
        }
        var im = a.Mesh;
        // Without clearing, each rebuild would add surfaces on top of the old ones.
        im.ClearSurfaces();
        // The core shrinks linearly to zero width while the underlay keeps its full width.
        float fade = 1f - a.Age / a.Life;
        // Ink underlay first (wider), then the bright core on top.
        Ribbon(im, pts, cam, a.Width * 2.4f, a.Danger ? new Color(0.1f, 0.12f, 0.02f) : Kit.Ink);
        Ribbon(im, pts, cam, a.Width * fade, a.Danger ? Main.Settings.Danger : new Color(1f, 1f, 1f));
    }

    private static void Ribbon(ImmediateMesh m, List<Vector3> pts, Camera3D cam, float w, Color c) {
        m.SurfaceBegin(Mesh.PrimitiveType.TriangleStrip);
        for (int i = 0; i < pts.Count; i++) {
            // The last point reuses the previous segment's direction. There are always at least
            // four points, so pts[i-1] exists.
            var tangent = i < pts.Count - 1 ? pts[i + 1] - pts[i] : pts[i] - pts[i - 1];
            var toCam = cam.GlobalPosition - pts[i];
            // The offset lies across both the path and the view, so the strip faces the camera. It
            // spreads w to each side, 2w in total.
            var off = tangent.Cross(toCam).Normalized() * w;
            m.SurfaceSetColor(c);
            m.SurfaceAddVertex(pts[i] - off);
            m.SurfaceSetColor(c);
            m.SurfaceAddVertex(pts[i] + off);
        }
        m.SurfaceEnd();
    }

    // Scene teardown: drop everything pooled/transient.
    public void Clear() {
        foreach (var b in _bits) {
            // Labels are queued for freeing, while in-use quads are hidden and returned to their
            // pools for reuse.
            if (b.Label) b.Node.QueueFree();
            else if (b.InUse) { b.InUse = false; b.Node.Visible = false; (b.Puff ? _freePuffs : _freeBursts).Push(b); }
        }
        // Labels are removed after the loop because a list cannot change during foreach.
        _bits.RemoveAll(b => b.Label);
        foreach (var a in _arcs) a.Mi.QueueFree();
        _arcs.Clear();
    }
}
