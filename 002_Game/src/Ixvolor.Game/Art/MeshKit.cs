/*
 * Builds procedural Godot meshes (lathed solids, capped tubes, noise-displaced blobs, extruded
 * polygons, grass blades and leaves) and the 2D outlines that feed them. The methods ending in B
 * return an unbuilt MeshBuilder so a caller can keep adding geometry, while the matching wrappers
 * turn their parameters into a string key and build through Cached, so equal requests get back the
 * same ArrayMesh instance. SphereProfile, Circle, Star and Teeth produce point lists for Lathe and
 * Extrude. The icosahedron subdivision is cached per level and shared by every blob.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Ixvolor.Game.Art
{
    /// <summary>
    /// Procedural mesh generation. Every mesh is built with calculated normals.
    /// Results are cached because we reuse meshes heavily.
    /// </summary>
    public static class MeshKit
    {
        /// <summary>
        /// Keys carry a family prefix such as "lathe", "tube" or "blob" and round floats when
        /// formatted, so parameters that differ only past the rounding map to one shared mesh.
        /// </summary>
        static readonly Dictionary<string, ArrayMesh> Cache = new();
        static readonly Dictionary<string, SphereMesh> Spheres = new();

        /// <summary>
        /// Returns the mesh cached under key, building it with make on first use.
        /// </summary>
        public static ArrayMesh Cached(string key, Func<ArrayMesh> make)
        {
            // make runs only on a miss. Every later caller with this key gets the same object, so
            // editing a returned mesh changes it everywhere it is used.
            if (!Cache.TryGetValue(key, out ArrayMesh m)) Cache[key] = m = make();
            return m;
        }

        public static SphereMesh Sphere(float radius, float height, int radial = 32, int rings = 16)
        {
            // Radius 0.5 and height 1 with the default segments give the key "0.5/1/32/16".
            string key = $"{radius:0.###}/{height:0.###}/{radial}/{rings}";
            if (!Spheres.TryGetValue(key, out var m)) Spheres[key] = m = new SphereMesh
            {
                Radius = radius, Height = height, RadialSegments = radial, Rings = rings,
            };
            return m;
        }

        /// <summary>
        /// Solid of revolution around the Y axis (local space). The profile is a
        /// polyline of (radius, y) points from the bottom cap to the top cap.
        /// Profile points with radius ~0 are treated as poles (single point).
        /// </summary>
        public static MeshBuilder LatheB(IList<Vector2> profile, int sides = 24,
            float squashX = 1f, float squashZ = 1f)
        {
            var mb = new MeshBuilder();
            int n = profile.Count;
            // Per-profile-point outward normal in the (r,y) plane
            var pn = new Vector2[n];
            // Each normal comes from the chord between the neighbouring points; clamping the
            // indices gives one-sided differences at both ends. For prev (0,0) and next (1,1) the
            // chord is (1,1) and the rotated normal is (1,-1) normalized, halfway between a
            // downward cap and an outward wall.
            for (int i = 0; i < n; i++)
            {
                Vector2 prev = profile[Math.Max(0, i - 1)];
                Vector2 next = profile[Math.Min(n - 1, i + 1)];
                Vector2 t = next - prev;
                Vector2 nrm = new Vector2(t.Y, -t.X); // rotate -90: outward for radius-increasing, +y
                // prev and next coincide when the profile has one point or repeated neighbours,
                // leaving a zero chord, so the normal falls back to pointing straight out.
                if (nrm.LengthSquared() < 1e-10f) nrm = new Vector2(1f, 0f);
                pn[i] = nrm.Normalized();
                // poles on the axis point straight down (first point) or straight up
                if (profile[i].X < 0.0001f) pn[i] = new Vector2(0f, (i == 0) ? -1 : 1);
            }

            // V follows distance along the profile rather than point index. Points
            // (0,0),(1,0),(1,3) give arcAt 0,1,4 and V 0, 0.25, 1; a profile of identical points
            // has zero length and gets V 0 everywhere.
            float arc = 0f;
            var arcAt = new float[n];
            for (int i = 1; i < n; i++)
            {
                arc += (profile[i] - profile[i - 1]).Length();
                arcAt[i] = arc;
            }

            // Each row has sides+1 columns. Column sides lands where column 0 does (theta = Tau)
            // but carries U = 1, so the texture seam gets its own vertices.
            var idx = new int[n, sides + 1];
            for (int p = 0; p < n; p++)
            {
                for (int s = 0; s <= sides; s++)
                {
                    float theta = s / (float)sides * Mathf.Tau;
                    float c = Mathf.Cos(theta), sn = Mathf.Sin(theta);
                    var pos = new Vector3(profile[p].X * c * squashX, profile[p].Y, profile[p].X * sn * squashZ);
                    // Positions are scaled by squash but normals are divided by it (the
                    // inverse-transpose of a scale), which keeps them perpendicular on oval
                    // sections. With squashX 2 the normal's X part is halved before normalizing.
                    var nor = new Vector3(pn[p].X * c / squashX, pn[p].Y, pn[p].X * sn / squashZ).Normalized();
                    idx[p, s] = mb.Add(pos, nor, new Vector2(s / (float)sides, arc > 0 ? arcAt[p] / arc : 0));
                }
            }
            for (int p = 0; p < n - 1; p++)
            {
                for (int s = 0; s < sides; s++)
                {
                    int a = idx[p, s], b = idx[p, s + 1], c = idx[p + 1, s], d = idx[p + 1, s + 1];
                    // A ring of radius ~0 has all its vertices at one point, so the quad would
                    // collapse and one triangle is used instead. The bottom-pole check comes
                    // first.
                    if (profile[p].X < 0.0001f) { mb.Tri(a, d, c); continue; }        // bottom pole: single tri
                    if (profile[p + 1].X < 0.0001f) { mb.Tri(a, b, c); continue; }    // top pole
                    mb.Quad(a, b, d, c);
                }
            }
            return mb;
        }

        /// <summary>
        /// The whole profile goes into the key through Key, so the key grows with the point count.
        /// </summary>
        public static ArrayMesh Lathe(List<Vector2> profile, int sides = 24,
            float squashX = 1f, float squashZ = 1f)
            => Cached($"lathe{Key(profile)}/{sides}/{squashX:0.###}/{squashZ:0.###}",
                () => LatheB(profile, sides, squashX, squashZ).Build());

        /// <summary>
        /// Invariant formatting to three decimals makes the key independent of the current culture;
        /// the point (0.5, 1) becomes "0.5,1;".
        /// </summary>
        static string Key(IEnumerable<Vector2> pts)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var p in pts) sb.Append(FormattableString.Invariant($"{p.X:0.###},{p.Y:0.###};"));
            return sb.ToString();
        }

        /// <summary>
        /// Sphere profile from the bottom pole to the top pole, resting on y0.
        /// The radius can be widened with bulge. Convenience for Lathe.
        /// </summary>
        public static List<Vector2> SphereProfile(float r, int steps = 12, float y0 = 0f, float bulge = 1f)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i <= steps; i++)
            {
                // The angle sweeps from -pi/2 to pi/2, so i = 0 sits at (≈0, y0) and i = steps at
                // the top, y0 + 2r. The end radii come out tiny rather than exactly 0, which for
                // ordinary radii stays under LatheB's 0.0001 pole threshold. bulge widens only the
                // radius, not the height.
                float a = -Mathf.Pi / 2 + Mathf.Pi * i / steps;
                pts.Add(new Vector2(Mathf.Cos(a) * r * bulge, y0 + r + Mathf.Sin(a) * r));
            }
            return pts;
        }

        /// <summary>
        /// Unit cylinder with hemispherical caps, built from stacked rings.
        /// </summary>
        public static ArrayMesh Tube(int rings = 10, int sides = 10, int capRings = 3)
        {
            return Cached($"tube{rings}/{sides}/{capRings}", () =>
            {
                var mb = new MeshBuilder();
                // build stacked rings along y with per-ring radius and normal
                var ringY = new List<(float y, float r)>();
                // Bottom cap rings run from the pole upward. With capRings 3 they sit at y -1,
                // -0.866, -0.5 with radii 0, 0.5, 0.866. Then rings+1 body rings of radius 1 span
                // y 0..1, and the top cap mirrors the bottom above y 1, so the full shape spans y
                // -1..2.
                for (int i = capRings; i >= 1; i--)
                {
                    float a = i / (float)capRings * Mathf.Pi / 2;
                    ringY.Add((-Mathf.Sin(a), Mathf.Cos(a)));
                }
                for (int i = 0; i <= rings; i++) ringY.Add((i / (float)rings, 1f));
                for (int i = 1; i <= capRings; i++)
                {
                    float a = i / (float)capRings * Mathf.Pi / 2;
                    ringY.Add((1f + Mathf.Sin(a), Mathf.Cos(a)));
                }

                var idx = new int[ringY.Count, sides + 1];
                for (int i = 0; i < ringY.Count; i++)
                {
                    for (int s = 0; s <= sides; s++)
                    {
                        float theta = s / (float)sides * Mathf.Tau;
                        float cx = Mathf.Cos(theta), cz = Mathf.Sin(theta);
                        var pos = new Vector3(cx * ringY[i].r, ringY[i].y, cz * ringY[i].r);
                        // The Y part is 0 on the body, y on the bottom cap and y-1 on the top cap.
                        // That is the direction from the nearest cap centre, already unit length
                        // because r² + y² = 1 on the caps.
                        var nor = new Vector3(cx * ringY[i].r, Mathf.Min(ringY[i].y, 0) + Mathf.Max(ringY[i].y - 1, 0), cz * ringY[i].r);
                        // V is the raw ring height, so it runs from -1 to 2 rather than 0..1.
                        idx[i, s] = mb.Add(pos, nor, new Vector2(s / (float)sides, ringY[i].y));
                    }
                }
                // Pole rings are joined with ordinary quads too, so the quads touching the pole
                // have one collapsed edge.
                for (int i = 0; i < ringY.Count - 1; i++)
                    for (int s = 0; s < sides; s++)
                        mb.Quad(idx[i, s], idx[i, s + 1], idx[i + 1, s + 1], idx[i + 1, s]);
                return mb.Build();
            });
        }

        /// <summary>
        /// Lumpy blob. Stomach, back, puffed chest. A noise displaced icosphere
        /// reading as organic rather than a perfect orb.
        /// </summary>
        public static MeshBuilder BlobB(float radius, float lumpiness, int seed, int subdiv = 2,
            Vector3? squash = null)
        {
            // The icosphere lists come straight from IcoCache and are only read here.
            var (verts, tris) = Icosphere(subdiv);
            var noise = new FastNoiseLite { Seed = seed, Frequency = 1.6f, NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex };
            var scale = squash ?? Vector3.One;
            var displaced = new Vector3[verts.Count];
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 v = verts[i];
                // Noise is sampled on the unit sphere, before any squash, so the lumps depend only
                // on seed and direction. With noise in roughly -1..1, lumpiness 0.2 gives radii of
                // about 0.8 to 1.2 times radius.
                float n = noise.GetNoise3D(v.X * 1.7f, v.Y * 1.7f, v.Z * 1.7f);
                float r = 1 + n * lumpiness;
                displaced[i] = new Vector3(v.X * scale.X, v.Y * scale.Y, v.Z * scale.Z) * radius * r;
            }
            // Unnormalized cross products are summed, and their length is twice the face area, so
            // larger faces weigh more in each vertex normal.
            var acc = new Vector3[verts.Count];
            foreach (var (a, b, c) in tris)
            {
                Vector3 nrm = (displaced[b] - displaced[a]).Cross(displaced[c] - displaced[a]);
                acc[a] += nrm; acc[b] += nrm; acc[c] += nrm;
            }
            var mb = new MeshBuilder();
            for (int i = 0; i < verts.Count; i++)
            {
                // A zero sum falls back to the undisplaced unit direction. The flip then makes the
                // normal point away from the origin.
                Vector3 nrm = acc[i].LengthSquared() > 0 ? acc[i].Normalized() : verts[i];
                if (nrm.Dot(displaced[i]) < 0) nrm = -nrm;
                // UVs use a spherical mapping of the undisplaced direction, with U from the
                // azimuth and V from the height, both in 0..1.
                mb.Add(displaced[i], nrm, new Vector2(Mathf.Atan2(verts[i].Z, verts[i].X) / Mathf.Tau + 0.5f, verts[i].Y * .5f + 0.5f));
            }
            // The icosphere indices are passed through unchanged. They match only if Add numbers
            // vertices from zero in the order they were added, as in the loop above.
            foreach (var (a, b, c) in tris) mb.Tri(a, b, c);
            return mb;
        }

        public static ArrayMesh Blob(float radius, float lumpiness, int seed, int subdiv = 2,
            Vector3? squash = null)
            => Cached(FormattableString.Invariant($"blob{radius:0.###}/{lumpiness:0.###}/{seed}/{subdiv}/{squash ?? Vector3.One}"),
                () => BlobB(radius, lumpiness, seed, subdiv, squash).Build());

        /// <summary>
        /// Entries are handed out by reference, so callers must not change the lists.
        /// </summary>
        static readonly Dictionary<int, (List<Vector3> v, List<(int, int, int)> t)> IcoCache = new();

        /// <summary>
        /// Icosahedron with recursive midpoint subdivision. Returns unit vectors and triangle indices.
        /// </summary>
        public static (List<Vector3> v, List<(int, int, int)> t) Icosphere(int subdiv)
        {
            if (IcoCache.TryGetValue(subdiv, out var ic)) return ic;
            // Twelve vertices built on the golden ratio form an icosahedron, normalized onto the
            // unit sphere, with 20 faces. Each level splits every triangle into four, giving
            // 20·4^k triangles and 10·4^k+2 vertices; level 2 has 320 and 162.
            float t0 = (1 + Mathf.Sqrt(5)) / 2;
            var v = new List<Vector3>
            {
                new(-1, t0, 0), new(1, t0, 0), new(-1,-t0, 0), new(1,-t0, 0),
                new(0,-1, t0), new(0, 1, t0), new(0,-1,-t0), new(0, 1,-t0),
                new(t0, 0,-1), new(t0, 0, 1), new(-t0, 0,-1), new(-t0, 0, 1),
            };
            for (int i = 0; i < v.Count; i++) v[i] = v[i].Normalized();
            var tris = new List<(int, int, int)>
            {
                (0,11,5),(0,5,1),(0,1,7),(0,7,10),(0,10,11),
                (1,5,9),(5,11,4),(11,10,2),(10,7,6),(7,1,8),
                (3,9,4),(3,4,2),(3,2,6),(3,6,8),(3,8,9),
                (4,9,5),(2,4,11),(6,2,10),(8,6,7),(9,8,1),
            };
            for (int i = 0; i < subdiv; i++)
            {
                var mid = new Dictionary<long, int>();
                int Mid(int a, int b)
                {
                    // The pair is packed with the smaller index in the high 32 bits, so edge (a,b)
                    // and edge (b,a) share one key and one midpoint. The map is rebuilt for each
                    // level.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    if (mid.TryGetValue(key, out int m)) return m;
                    v.Add(((v[a] + v[b]) * .5f).Normalized());
                    mid[key] = v.Count - 1; return v.Count - 1;
                }
                var nt = new List<(int, int, int)>();
                foreach (var (a, b, c) in tris)
                {
                    int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                    nt.Add((a, ab, ca)); nt.Add((b, bc, ab)); nt.Add((c, ca, bc)); nt.Add((ab, bc, ca));
                }
                tris = nt;
            }
            IcoCache[subdiv] = (v, tris);
            return (v, tris);
        }

        /// <summary>
        /// A 2D polygon extruded along z and centered at 0.
        /// </summary>
        public static MeshBuilder ExtrudeB(Vector2[] poly, float depth)
        {
            var mb = new MeshBuilder();
            // Cap faces come from the triangle indices. If triangulation returns none, the caps
            // are left out but the sides are still built.
            var tris2 = Geometry2D.TriangulatePolygon(poly);
            float z = depth / 2;
            var front = new int[poly.Length];
            var back = new int[poly.Length];
            for (int i = 0; i < poly.Length; i++)
            {
                // Cap vertices keep the raw polygon coordinates as UV. Back is +Z in Godot, so the
                // front cap at +z faces outward.
                front[i] = mb.Add(new Vector3(poly[i].X, poly[i].Y, z), Vector3.Back, poly[i]);
                back[i] = mb.Add(new Vector3(poly[i].X, poly[i].Y, -z), Vector3.Forward, poly[i]);
            }
            for (int i = 0; i + 2 < tris2.Length; i += 3)
            {
                mb.Tri(front[tris2[i]], front[tris2[i + 1]], front[tris2[i + 2]]);
                mb.Tri(back[tris2[i]], back[tris2[i + 1]], back[tris2[i + 2]]);
            }
            // sides (quick quad strip)
            float area = 0;
            // Shoelace sum, twice the signed area, which is positive for counter-clockwise
            // outlines.
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 p = poly[i], q = poly[(i + 1) % poly.Length];
                area += p.X * q.Y - q.X * p.Y;
            }
            float sign = area > 0 ? 1 : -1;
            for (int i = 0; i < poly.Length; i++)
            {
                Vector2 a = poly[i], b = poly[(i + 1) % poly.Length];
                Vector2 e = b - a;
                // (e.Y, -e.X) is the edge's right-hand perpendicular, outward for a
                // counter-clockwise outline. For the edge (0,0)->(1,0) it is (0,-1). sign flips it
                // for clockwise input.
                var nrm = new Vector3(e.Y, -e.X, 0).Normalized() * sign;
                // Each side face gets its own four vertices, keeping the edges hard. Side UVs are
                // left at zero.
                int ta = mb.Add(new Vector3(a.X, a.Y, z), nrm, default);
                int tb = mb.Add(new Vector3(b.X, b.Y, z), nrm, default);
                int tc = mb.Add(new Vector3(b.X, b.Y, -z), nrm, default);
                int td = mb.Add(new Vector3(a.X, a.Y, -z), nrm, default);
                mb.Quad(ta, tb, tc, td);
            }
            return mb;
        }

        public static ArrayMesh Extrude(Vector2[] poly, float depth)
            => Cached($"extrude{Key(poly)}/{depth:0.###}", () => ExtrudeB(poly, depth).Build());

        /// <summary>
        /// Grass blade. Strip widening from the ground and arching with bend.
        /// One root is fixed to the ground.
        /// </summary>
        public static ArrayMesh GrassBlade(float height, float width, float bend, int segs = 7)
            => Cached($"blade{height:0.0}/{width:0.00}/{bend:0.0}/{segs}", () =>
            {
                var mb = new MeshBuilder();
                int prevL = -1, prevC = -1, prevR = -1;
                for (int i = 0; i <= segs; i++)
                {
                    float t = i / (float)segs;
                    float y = t * height;
                    // The blade base sits at the origin. The lean grows with t², so the tip is
                    // offset bend·height·0.35 along z.
                    float z = bend * t * t * height * 0.35f;
                    // The first factor tapers the width to 0 at the tip, and the sine term makes
                    // it swell. At t = 0 the factor is sin(pi/4), about 0.71, so w ≈ 0.88·width.
                    float w = width * (1 - Mathf.Pow(t, 1.6f)) * (0.6f + 0.4f * Mathf.Sin(Mathf.Pi * Mathf.Min(1, t * 1.3f + 0.25f)));
                    float edge = width * 0.18f * (1 - t);
                    // normal: tangent in yz direction along lean
                    Vector3 lean = new Vector3(0, 1, bend * t * 0.7f).Normalized();
                    Vector3 nrm = new Vector3(0, -lean.Z, lean.Y).Normalized();
                    // The middle column is pushed along the normal by up to 0.18·width at the
                    // base, fading to 0 at the tip, giving a shallow ridge in cross-section.
                    var center = new Vector3(0, y, z) + nrm * edge;
                    var left = new Vector3(-w / 2, y, z);
                    var right = new Vector3(w / 2, y, z);
                    Vector3 nl = (nrm + new Vector3(-0.5f, 0, 0)).Normalized();
                    Vector3 nr = (nrm + new Vector3(0.5f, 0, 0)).Normalized();
                    int il = mb.Add(left, nl, new Vector2(0, t));
                    int ic = mb.Add(center, nrm, new Vector2(0.5f, t));
                    int ir = mb.Add(right, nr, new Vector2(1, t));
                    // Each row after the first joins the previous row with two quads, left-centre
                    // and centre-right.
                    if (i > 0) { mb.Quad(prevL, prevC, ic, il); mb.Quad(prevC, prevR, ir, ic); }
                    prevL = il; prevC = ic; prevR = ir;
                }
                return mb.Build();
            });

        /// <summary>
        /// Tear shaped leaf mesh with a midrib and subtle cupping.
        /// </summary>
        public static ArrayMesh Leaf(float length, float width, float fold = .15f, int segs = 8)
            => Cached($"leaf{length:0.###}/{width:0.###}/{fold:0.00}/{segs}", () =>
            {
                var mb = new MeshBuilder();
                int prevAL = -1, prevC = -1, prevAR = -1;
                for (int i = 0; i <= segs; i++)
                {
                    float t = i / (float)segs;
                    float along = -t * length;
                    // sin(pi·t) makes the width zero at both base and tip, and (1 - 0.3t) narrows
                    // the tip half. The leaf runs from z 0 to -length.
                    float half = Mathf.Sin(Mathf.Pi * t) * width / 2 * (1 - 0.3f * t);
                    // The edges are raised in proportion to their half-width, so the cupping is
                    // deepest where the leaf is widest.
                    float cup = half * fold * 2;
                    var spine = new Vector3(0, 0, along);
                    var left = new Vector3(-half, cup, along);
                    var right = new Vector3(half, cup, along);
                    // cupped normal upward bias blended with outward
                    Vector3 nl = new Vector3(-fold, 1, 0).Normalized();
                    Vector3 nc = Vector3.Up;
                    Vector3 nr = new Vector3(fold, 1, 0).Normalized();
                    int il = mb.Add(left, nl, new Vector2(0, t));
                    int ic = mb.Add(spine, nc, new Vector2(0.5f, t));
                    int ir = mb.Add(right, nr, new Vector2(1, t));
                    if (i > 0) { mb.Quad(prevAL, prevC, ic, il); mb.Quad(prevC, prevAR, ir, ic); }
                    prevAL = il; prevC = ic; prevAR = ir;
                }
                return mb.Build();
            });

        public static Vector2[] Teeth(int n, float r0, float r1, float sharp = 0.5f)
        {
            var pts = new List<Vector2>();
            for (int i = 0; i < n; i++)
            {
                float a = i / (float)n * Mathf.Tau;
                // Each tooth adds three points: a base on r0, a tip on r1 a fraction sharp of the
                // way across, and an end just short of the next base. The 0.001 offset keeps
                // consecutive points from coinciding, and n teeth give 3n points.
                float b = (i + sharp) / n * Mathf.Tau;
                float c = (i + 1) / (float)n * Mathf.Tau;
                pts.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r0);
                pts.Add(new Vector2(Mathf.Cos(b), Mathf.Sin(b)) * r1);
                pts.Add(new Vector2(Mathf.Cos(c - 0.001f), Mathf.Sin(c - 0.001f)) * r0);
            }
            return pts.ToArray();
        }

        public static Vector2[] Circle(float r, int n = 24, float startAngle = 0f)
        {
            var pts = new List<Vector2>(n);
            for (int i = 0; i < n; i++)
            {
                // The first point is not repeated at the end, so the result is a closed outline of
                // n distinct points.
                float a = startAngle + i / (float)n * Mathf.Tau;
                pts.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
            }
            return pts.ToArray();
        }

        public static Vector2[] Star(int points, float r0, float r1)
        {
            var pts = new List<Vector2>(points * 2);
            for (int i = 0; i < points * 2; i++)
            {
                // The 2·points vertices start straight up and step pi/points apart, alternating r1
                // on even indices with r0. Five points give ten vertices 36° apart.
                float a = Mathf.Pi / 2 + i * Mathf.Pi / points;
                float rr = i % 2 == 0 ? r1 : r0;
                pts.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * rr);
            }
            return pts.ToArray();
        }
    }
}
