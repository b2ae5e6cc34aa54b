/*
 * Builds the hand-held weapon rigs out of procedural lathe, leaf, blob and sphere meshes. Build
 * creates a root and a muzzle socket, then one switch case per weapon adds parts through Part,
 * which also registers each mesh instance in the rig's Meshes list. Shared shapes such as rods,
 * acorns and seeds go through MeshKit.Cached under string keys. The viewmodel flag picks outline
 * width, shadow casting and leaf sidedness.
 */
using System.Collections.Generic;
using Godot;
using Ixvolor.Core;
using Ixvolor.Game.Art;
using static Godot.Mathf;
using static Ixvolor.Game.Art.Mats;

namespace Ixvolor.Game.Play
{
    /// <summary>The held-weapon mesh rig: a root node, the face, the muzzle socket, and per-weapon extras.</summary>
    public sealed class WeaponModel
    {
        /// <summary>
        /// Scene root named after the weapon id; every part and socket hangs below it.
        /// </summary>
        public Node3D Root;
        /// <summary>
        /// The face sphere; each case assigns it, and on the Blunderbuss it also parents the fan of
        /// spikes.
        /// </summary>
        public MeshInstance3D Face;
        public Node3D Muzzle;
        /// <summary>
        /// Per-weapon anchor: a petal-bud node on the Thornspitter, the seed-tuft nock on the
        /// Blunderbuss, and the tube mesh itself on the Acornon.
        /// </summary>
        public Node3D Bud;
        /// <summary>
        /// Only the Acornon case fills this, with three acorns: one in the tube and two on the
        /// drum.
        /// </summary>
        public readonly List<Node3D> Ammo = new List<Node3D>();
        /// <summary>
        /// Gets every mesh made by Part, plus the Blunderbuss seed multimesh; the meshes built
        /// inside Acorn are not added.
        /// </summary>
        public readonly List<GeometryInstance3D> Meshes = new List<GeometryInstance3D>();
    }

    /// <summary>Everything you hold, as grey toon meshes so the variant palettes stay free.</summary>
    public static class WeaponModels
    {
        /// <summary>
        /// Makes one mesh instance with shadows off and a grey level, then parents it and records
        /// it in w.Meshes. Callers apply any TrueColor to the returned instance afterwards.
        /// </summary>
        private static MeshInstance3D Part(WeaponModel w, Mesh mesh, Material mat, float grey, Node3D parent,
                                           Vector3 pos, Vector3 rotDeg = default, Vector3? scale = null)
        {
            var mi = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Position = pos, RotationDegrees = rotDeg };
            if (scale.HasValue) { mi.Scale = scale.Value; }
            Paint.Grey(mi, grey);
            parent.AddChild(mi);
            w.Meshes.Add(mi);
            return mi;
        }

        /// <summary>
        /// The cache key rounds the radii to three decimals and the length to two, so Rod(0.05f,
        /// 0.038f, 0.95f, 12) keys as rod0.050/0.038/0.95/12. The profile starts and ends on the
        /// axis at x = 0, closing both ends; the 0.001 insets keep the caps nearly flat.
        /// </summary>
        private static ArrayMesh Rod(float r0, float r1, float len, int sides = 12)
            => MeshKit.Cached("rod" + r0.ToString("0.000") + "/" + r1.ToString("0.000") + "/" + len.ToString("0.00") + "/" + sides,
                              () => MeshKit.Lathe(new List<Vector2> {
                                  new Vector2(0f, 0f), new Vector2(r0, 0.001f), new Vector2(r1, len - 0.001f), new Vector2(0f, len) }, sides));

        public static ArrayMesh AcornMesh()
            => MeshKit.Cached("acorn", () => MeshKit.LatheB(new List<Vector2> {
                new Vector2(0f, -0.17f), new Vector2(0.05f, -0.15f), new Vector2(0.1f, -0.08f), new Vector2(0.12f, 0f),
                new Vector2(0.11f, 0.05f), new Vector2(0f, 0.06f) }, 16).Build());

        public static ArrayMesh AcornCapMesh()
            => MeshKit.Cached("acorncap", () => MeshKit.Lathe(new List<Vector2> {
                new Vector2(0f, 0.02f), new Vector2(0.13f, 0.03f), new Vector2(0.135f, 0.07f), new Vector2(0.1f, 0.11f),
                new Vector2(0.03f, 0.13f), new Vector2(0.02f, 0.18f), new Vector2(0f, 0.19f) }, 16));

        /// <summary>
        /// Used both in the held rig and standalone. Viewmodel acorns get a 2 px outline and no
        /// shadow, the others 2.2 px and shadows. The cap copies the body's shadow setting.
        /// </summary>
        public static Node3D Acorn(bool viewmodel, float scale = 1f)
        {
            var root = new Node3D { Scale = Vector3.One * scale };
            var wood = new MeshInstance3D { Mesh = AcornMesh(), MaterialOverride = Toon(viewmodel ? 2f : 2.2f, viewmodel), CastShadow = viewmodel ? GeometryInstance3D.ShadowCastingSetting.Off : GeometryInstance3D.ShadowCastingSetting.On };
            Paint.TrueColor(Paint.Grey(wood, 0.62f), new Color(0.65f, 0.45f, 0.2f, 1f));
            var cap = new MeshInstance3D { Mesh = AcornCapMesh(), MaterialOverride = Toon(viewmodel ? 2f : 2.2f, viewmodel, 0f, 0f, 0f, 1f), CastShadow = wood.CastShadow };
            Paint.TrueColor(Paint.Grey(cap, 0.3f), new Color(0.4f, 0.28f, 0.15f, 1f));
            root.AddChild(wood); root.AddChild(cap);
            return root;
        }

        // ---- per-weapon builds ----

        public static WeaponModel Build(WeaponId id, string variety, bool vm)
        {
            // The muzzle socket is created before the switch so every case only needs to set its
            // position.
            var w = new WeaponModel { Root = new Node3D { Name = id.ToString() } };
            float outlinePx = vm ? 2.2f : 1.8f;
            var wood = Toon(outlinePx, vm);
            var green = Toon(outlinePx, vm, 0f, 0f, 0f, 0.9f);
            // Leaves are double-sided only outside the viewmodel.
            var leaf = Toon(0f, vm, doubleSided: !vm);
            var face = FaceStyle.Hero(0.93f);
            face.EyePos = new Vector2(0.22f, 0.12f); face.EyeSize = new Vector2(0.15f, 0.22f); face.MouthY = -0.28f;
            w.Muzzle = new Node3D(); w.Root.AddChild(w.Muzzle);

            // Each case lays its parts out along -Z. Rotating a lathe or rod by -90° about X turns
            // its +Y length toward -Z.
            switch (id)
            {
                case WeaponId.Thornspitter:
                {
                    bool briar = variety == "briar";
                    // Starting at z 0.25, the 0.95-long barrel runs to z -0.70, just short of the
                    // bud at -0.72 and the muzzle at -0.82.
                    var barrel = Part(w, Rod(0.05f, 0.038f, 0.95f, 12), green, briar ? 0.22f : 0.34f, w.Root, new Vector3(0f, 0.02f, 0.25f), new Vector3(-90f, 0f, 0f));
                    Paint.TrueColor(barrel, new Color(0.30f, 0.50f, 0.20f, 1f));
                    // A fixed seed gives the same thorn jitter on every build and in every
                    // variety.
                    var r = new RandomNumberGenerator { Seed = 3 };
                    for (int i = 0; i < (briar ? 12 : 8); i++)
                    {
                        // Thorns step back 0.1 per index, so 8 thorns end at z -0.5 and the 12
                        // briar thorns end at -0.9.
                        float z = 0.2f - i * 0.1f;
                        // Even indices lean to +55°, odd ones to -55°, each jittered by up to 15°.
                        float ang = (i % 2 == 0 ? 1 : -1) * 55f + r.RandfRange(-15f, 15f);
                        // Thorns sit on a 0.04 circle around the barrel axis at y 0.02. At 55°
                        // that gives x ≈ 0.033 and y ≈ 0.043. The Z rotation of -ang tips each
                        // thorn outward.
                        Part(w, Rod(0.022f, 0f, 0.09f, 6), wood, 0.18f, w.Root, new Vector3(Sin(DegToRad(ang)) * 0.04f, 0.02f + Cos(DegToRad(ang)) * 0.04f, z), new Vector3(10f, 0f, -ang));
                    }
                    // s takes only -1 and 1, giving a mirrored pair of leaves.
                    for (int s = -1; s <= 1; s += 2)
                        Paint.TrueColor(Part(w, MeshKit.Leaf(0.22f, 0.13f, 0.25f, 8), leaf, 0.42f, w.Root, new Vector3(s * 0.05f, 0.03f, -0.05f), new Vector3(-10f, s * 70f, s * 30f)), new Color(0.35f, 0.6f, 0.25f, 1f));
                    var bud = new Node3D { Position = new Vector3(0f, 0.02f, -0.72f) };
                    w.Root.AddChild(bud); w.Bud = bud;
                    // Five petals 72° apart close a full turn around the bud.
                    for (int i = 0; i < 5; i++)
                        Paint.TrueColor(Part(w, MeshKit.Leaf(0.12f, 0.09f, 0.5f, 8), leaf, briar ? 0.12f : 0.20f, bud, Vector3.Zero, new Vector3(-80f + i * 3f, i * 72f, 0f)), new Color(0.75f, 0.12f, 0.2f, 1f));
                    Paint.TrueColor(Part(w, new SphereMesh { Radius = 0.055f, Height = 0.11f }, wood, briar ? 0.10f : 0.16f, bud, new Vector3(0f, 0f, 0.02f)), new Color(0.7f, 0.1f, 0.15f, 1f));
                    w.Muzzle.Position = new Vector3(0f, 0.02f, -0.82f);
                    var rose = new Node3D { Position = new Vector3(0f, 0.06f, 0.2f), Scale = Vector3.One * 0.6f };
                    w.Root.AddChild(rose);
                    // Two rings of six petals at 60° steps; the outer ring is offset 30° so its
                    // petals fall between the inner ones, and it tilts 25° further open.
                    for (int ring = 0; ring < 2; ring++)
                        for (int i = 0; i < 6; i++)
                            Paint.TrueColor(Part(w, MeshKit.Leaf(0.13f + ring * 0.03f, 0.12f, 0.6f, 8), leaf, ring == 0 ? 0.25f : 0.15f, rose, Vector3.Zero, new Vector3(-30f - ring * 25f, i * 60f + ring * 30f, 0f)), new Color(0.8f, 0.15f, 0.25f, 1f));
                    for (int i = 0; i < 5; i++)
                        Paint.TrueColor(Part(w, MeshKit.Leaf(0.07f, 0.06f, 0.5f, 8), leaf, 0.2f, w.Root, new Vector3(0f, 0.1f, -0.22f), new Vector3(-60f, i * 72f, 0f)), new Color(0.8f, 0.15f, 0.25f, 1f));
                    w.Face = Part(w, new SphereMesh { Radius = 0.048f, Height = 0.096f }, Face(face, vm, 2.6f), 0.93f, w.Root, new Vector3(0f, 0.11f, -0.22f), new Vector3(25f, 180f, 0f));
                    Part(w, MeshKit.Blob(0.05f, 0.1f, 5, 1, new Vector3(0.8f, 1.6f, 1f)), green, 0.3f, w.Root, new Vector3(0f, -0.08f, 0.12f), new Vector3(-20f, 0f, 0f));
                    break;
                }
                case WeaponId.Blunderbuss:
                {
                    bool thistledown = variety == "thistledown";
                    // Stock tipped back 75° rather than 90°; the last two Lathe arguments shape
                    // this profile and are the same for each Lathe call here except this one.
                    Paint.TrueColor(Part(w, MeshKit.Lathe(new List<Vector2> { new Vector2(0, 0), new Vector2(0.06f, 0.01f), new Vector2(0.075f, 0.12f), new Vector2(0.05f, 0.3f), new Vector2(0.045f, 0.32f), new Vector2(0, 0.33f) }, 12, 1f, 1.5f), green, 0.45f, w.Root, new Vector3(0, -0.04f, 0.42f), new Vector3(-75f, 0, 0)), new Color(0.5f, 0.32f, 0.18f, 1f));
                    Paint.TrueColor(Part(w, Rod(0.05f, 0.05f, 0.55f, 12), wood, 0.55f, w.Root, new Vector3(0, 0.02f, 0.1f), new Vector3(-90f, 0, 0)), new Color(0.75f, 0.6f, 0.3f, 1f));
                    // The bell's profile never returns to the axis, which leaves its mouth open.
                    // Starting at z -0.42, it flares to about -0.74 past the nock at -0.66.
                    Paint.TrueColor(Part(w, MeshKit.Lathe(new List<Vector2> { new Vector2(0.05f, 0f), new Vector2(0.06f, 0.12f), new Vector2(0.1f, 0.22f), new Vector2(0.19f, 0.3f), new Vector2(0.21f, 0.32f), new Vector2(0.17f, 0.31f), new Vector2(0.08f, 0.24f), new Vector2(0.05f, 0.18f) }, 22, 1f, 1f), wood, 0.78f, w.Root, new Vector3(0f, 0.02f, -0.42f), new Vector3(-90f, 0, 0)), new Color(0.85f, 0.7f, 0.3f, 1f));
                    var nock = new Node3D { Position = new Vector3(0f, 0.02f, -0.66f) };
                    w.Root.AddChild(nock); w.Bud = nock;
                    var mm = new MultiMesh { TransformFormat = MultiMesh.TransformFormatEnum.Transform3D, Mesh = Seed(), InstanceCount = 40 };
                    // Directions come from the icosphere points; i % Count repeats them if there
                    // are fewer than 40.
                    var pts = MeshKit.Icosphere(1).Item1;
                    for (int i = 0; i < 40; i++)
                    {
                        var dir = pts[i % pts.Count];
                        var seedAxis = dir.Cross(Vector3.Forward);
                        // When dir is nearly parallel to Forward the cross product is near zero. A
                        // squared length of 0.01 or less falls back to Right instead of
                        // normalizing that near-zero vector.
                        var up = seedAxis.LengthSquared() > 0.01f ? seedAxis.Normalized() : Vector3.Right;
                        // Basis columns (up, dir, up×dir) aim each seed's stalk, which is built
                        // along +Y, along dir. The basis is orthonormalized and then scaled to
                        // 0.11. The origin at dir·0.04 spreads the seeds into a ball around the
                        // nock.
                        mm.SetInstanceTransform(i, new Transform3D(new Basis(up, dir, up.Cross(dir)).Orthonormalized().Scaled(Vector3.One * 0.11f), dir * 0.04f));
                    }
                    var mmi = new MultiMeshInstance3D { Multimesh = mm, MaterialOverride = Toon(0f, vm), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
                    Paint.Grey(mmi, thistledown ? 0.55f : 0.96f);
                    nock.AddChild(mmi); w.Meshes.Add(mmi);
                    w.Muzzle.Position = new Vector3(0f, 0.02f, -0.75f);
                    var head = Part(w, new SphereMesh { Radius = 0.06f, Height = 0.12f }, Face(face, vm, 2.6f), 0.93f, w.Root, new Vector3(0f, 0.1f, -0.2f), new Vector3(25f, 180f, 0f));
                    w.Face = head;
                    // Angles -75, -45, -15, 15, 45 and 75 fan six spikes across 150° on the head,
                    // stretched 1.6 along Y.
                    for (int i = 0; i < 6; i++)
                        Part(w, Rod(0.012f, 0.004f, 0.08f, 5), wood, 0.9f, head, Vector3.Zero, new Vector3(0f, 0f, i * 30 - 75), new Vector3(1f, 1.6f, 1f));
                    break;
                }
                // Any id besides the two above builds the Acornon.
                default: // Acornon
                {
                    bool buckeye = variety == "buckeye";
                    // The tube is 0.47 long from z 0.1 and so ends near -0.37. The acorn at -0.36
                    // sits at its mouth, and the muzzle at -0.42 lies beyond it.
                    var tube = Part(w, MeshKit.Lathe(new List<Vector2> { new Vector2(0, 0), new Vector2(0.07f, 0.005f), new Vector2(0.075f, 0.1f), new Vector2(0.065f, 0.36f), new Vector2(0.085f, 0.42f), new Vector2(0.088f, 0.46f), new Vector2(0.06f, 0.47f), new Vector2(0.05f, 0.44f), new Vector2(0, 0.44f) }, 14, 1f, 1f), green, 0.40f, w.Root, new Vector3(0f, 0f, 0.1f), new Vector3(-90f, 0, 0));
                    Paint.TrueColor(tube, new Color(0.45f, 0.3f, 0.15f, 1f));
                    w.Bud = tube;
                    // Three rings 0.11 apart, at z 0.02, -0.09 and -0.20, on a radius just over
                    // the tube's.
                    for (int i = 0; i < 3; i++)
                        Part(w, MeshKit.Lathe(new List<Vector2> { new Vector2(0.074f, 0f), new Vector2(0.082f, 0.012f), new Vector2(0.074f, 0.024f) }, 14, 1f, 1f), Toon(0f, vm), 0.22f, w.Root, new Vector3(0f, 0f, 0.02f - i * 0.11f), new Vector3(-90f, 0, 0));
                    var inTube = Acorn(vm, buckeye ? 0.42f : 0.48f);
                    inTube.Position = new Vector3(0f, 0f, -0.36f); inTube.RotationDegrees = new Vector3(90f, 0, 0);
                    w.Root.AddChild(inTube); w.Ammo.Add(inTube);
                    Part(w, Rod(0.035f, 0.03f, 0.17f, 12), green, 0.32f, w.Root, new Vector3(0f, -0.04f, 0.1f), new Vector3(160f, 0, 0));
                    Paint.TrueColor(Part(w, MeshKit.Leaf(0.12f, 0.08f, 0.25f, 8), leaf, 0.45f, w.Root, new Vector3(0.06f, 0.04f, -0.05f), new Vector3(-20f, 60f, -30f)), new Color(0.35f, 0.6f, 0.25f, 1f));
                    var drum = new Node3D { Position = new Vector3(0f, 0.085f, -0.04f) };
                    w.Root.AddChild(drum);
                    Part(w, MeshKit.Lathe(new List<Vector2> { new Vector2(0.030f, -0.03f), new Vector2(0.08f, 0), new Vector2(0.09f, 0.05f), new Vector2(0.085f, 0.06f) }, 14, 1f, 1f), green, 0.30f, drum, Vector3.Zero);
                    // Two loose acorns offset left and right; the second is turned 30° and 50° so
                    // they don't look identical.
                    for (int i = 0; i < 2; i++)
                    {
                        var ball = Acorn(vm, buckeye ? 0.32f : 0.36f);
                        ball.Position = new Vector3(i == 0 ? -0.03f : 0.035f, 0.05f, -0.03f);
                        ball.RotationDegrees = new Vector3(i * 30f, i * 50f, 15f);
                        drum.AddChild(ball); w.Ammo.Add(ball);
                    }
                    // Copies the hero face style with a grey skin for the drum's head.
                    var crown = face; crown.Skin = new Color(0.75f, 0.75f, 0.75f, 1f);
                    var head = Part(w, new SphereMesh { Radius = 0.042f, Height = 0.084f }, Face(crown, vm, 2.6f), 0.75f, drum, new Vector3(0, 0.07f, 0.03f), new Vector3(20f, 180f, 0f));
                    w.Face = head;
                    Part(w, AcornCapMesh(), green, 0.28f, head, new Vector3(0f, 0.02f, 0f), Vector3.Zero, new Vector3(0.36f, 0.36f, 0.36f));
                    w.Muzzle.Position = new Vector3(0f, 0f, -0.42f);
                    break;
                }
            }
            return w;
        }

        /// <summary>
        /// Thistle seed: a tapered stalk one unit tall with a seven-point star turned flat by 90°
        /// about X and placed at the stalk tip. After the 0.11 instance scale, the seed is 0.11
        /// tall.
        /// </summary>
        private static ArrayMesh Seed() => MeshKit.Cached("bbseed", () =>
        {
            var b = new MeshBuilder();
            b.Append(MeshKit.ExtrudeB(new Vector2[] { new Vector2(-0.04f, 0), new Vector2(0.04f, 0), new Vector2(0.03f, 1), new Vector2(-0.03f, 1) }, 0.05f), Transform3D.Identity);
            b.Append(MeshKit.ExtrudeB(MeshKit.Star(7, 0.12f, 0.55f), 0.04f), new Transform3D(Basis.FromEuler(new Vector3(Pi / 2f, 0f, 0f)), new Vector3(0f, 1f, 0f)));
            return b.Build();
        });
    }
}
