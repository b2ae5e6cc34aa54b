using System.Collections.Generic;
using Godot;
using G = Godot.Collections;

namespace Ixvolor.Game.Art;

/// <summary>
/// Tiny indexed-mesh builder. Everything in the game is built from these flat-shaded
/// faces, which is what gives the toon look its instant legibility.
/// </summary>
public sealed class MeshBuilder
{
    public readonly List<Vector3> V = [], N = [];
    public readonly List<Vector2> UV = [];
    public readonly List<int> I = [];

    public int Add(Vector3 v, Vector3 n, Vector2 uv = default)
    {
        V.Add(v); N.Add(n); UV.Add(uv);
        return V.Count - 1;
    }

    /// <summary>Adds a triangle, forcing the winding to agree with the supplied normals so
    /// we never author an inside-out face by accident.</summary>
    public void Tri(int a, int b, int c)
    {
        Vector3 geo = (V[b] - V[a]).Cross(V[c] - V[a]);
        Vector3 want = N[a] + N[b] + N[c];
        // Swap when the triangle runs counter-clockwise seen from the normals' side, so it is
        // stored clockwise, Godot's front-face winding. A zero dot product, as with degenerate
        // triangles, keeps the given order.
        if (geo.Dot(want) > 0f) (b, c) = (c, b);
        I.Add(a); I.Add(b); I.Add(c);
    }

    public void Quad(int a, int b, int c, int d) { Tri(a, b, c); Tri(a, c, d); }

    /// <summary>Reuse one mesh several times with different transforms.</summary>
    public void Append(MeshBuilder o, Transform3D xf)
    {
        // Taken before adding so o's indices shift past the existing vertices.
        int at = V.Count;
        // The inverse transpose keeps normals perpendicular under non-uniform scale. Each result
        // is renormalized because scaling changes its length.
        Basis normalXf = xf.Basis.Inverse().Transposed();
        for (int i = 0; i < o.V.Count; i++)
            Add(xf * o.V[i], (normalXf * o.N[i]).Normalized(), o.UV[i]);
        foreach (int i in o.I) I.Add(at + i);
    }

    public ArrayMesh Build(ArrayMesh into = null)
    {
        into ??= new ArrayMesh();
        var arrays = new G.Array();
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = V.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = N.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = UV.ToArray();
        arrays[(int)Mesh.ArrayType.Index] = I.ToArray();
        into.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        return into;
    }
}
