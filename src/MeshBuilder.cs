using System;
using System.Collections.Generic;
using UnityEngine;

namespace DistractionGrenade;

// ---- procedural mesh parts -------------------------------------------------------------------
//
// Collects vertices, UVs and triangles for the gun's simple shapes. Every triangle is wound
// clockwise seen from outside (Unity's front face): Cross(v1 - v0, v2 - v0) points out.

internal enum Face { Right, Left, Top, Bottom, Front, Back }

internal sealed class MeshBuilder
{
    private readonly List<Vector3> verts = new();
    private readonly List<Vector2> uvs = new();
    private readonly List<int> tris = new();

    // Each face's outward normal and its texture's left-to-right axis; the texture's up is then
    // Cross(u, n). The sides and top run u along the gun (+z), where the wide bands fit best.
    private static readonly (Face face, Vector3 n, Vector3 u)[] Faces =
    {
        (Face.Right, Vector3.right, Vector3.forward), (Face.Left, Vector3.left, Vector3.back),
        (Face.Top, Vector3.up, Vector3.forward), (Face.Bottom, Vector3.down, Vector3.forward),
        (Face.Front, Vector3.forward, Vector3.left), (Face.Back, Vector3.back, Vector3.right),
    };

    // ---- shapes ----

    /// <summary>
    /// A box whose edges and corners are rounded by radius in segments steps. Each face is a grid
    /// whose outer rows and columns bend halfway round the edge (the neighbour face bends the
    /// other half), and the face's rect covers the flat part plus its half of the bends.
    /// </summary>
    public void RoundedBox(Vector3 centre, Vector3 halfSize, float radius, int segments, Func<Face, UvRect> uv)
    {
        radius = Mathf.Min(radius, Mathf.Min(halfSize.x, Mathf.Min(halfSize.y, halfSize.z)));
        Vector3 inner = halfSize - Vector3.one * radius;
        foreach (var (face, n, u) in Faces)
        {
            Vector3 v = Vector3.Cross(u, n);
            float hn = Extent(n, halfSize), hu = Extent(u, halfSize), hv = Extent(v, halfSize);
            float[] su = Steps(hu, radius, segments), sv = Steps(hv, radius, segments);
            UvRect rect = uv(face);
            Grid(su.Length - 1, sv.Length - 1, (i, j) =>
            {
                // The point on the flat box face, pulled onto the rounded surface: the nearest
                // point of the shrunk inner box plus radius towards it.
                Vector3 p = n * hn + u * su[i] + v * sv[j];
                var q = new Vector3(Mathf.Clamp(p.x, -inner.x, inner.x), Mathf.Clamp(p.y, -inner.y, inner.y),
                    Mathf.Clamp(p.z, -inner.z, inner.z));
                return (centre + q + (p - q).normalized * radius, rect.Lerp((su[i] + hu) / (2 * hu), (sv[j] + hv) / (2 * hv)));
            });
        }
    }

    /// <summary>A flat quad facing normal, w long along u and h along v; the rect's left-right runs along u.</summary>
    public void Panel(Vector3 centre, Vector3 normal, Vector3 u, Vector3 v, float w, float h, UvRect uv)
    {
        // If u runs to the viewer's left it is turned round, so the quad faces normal and its
        // picture does not read mirrored.
        if (Vector3.Dot(Vector3.Cross(v, u), normal) < 0) u = -u;
        Grid(1, 1, (i, j) => (centre + u * (w * (i - 0.5f)) + v * (h * (j - 0.5f)), uv.Lerp(i, j)));
    }

    /// <summary>
    /// A tube along +z from start. The far end's radius is radius x taper; the far end is always
    /// closed, the start end only with backCap (parts whose start is buried need none).
    /// </summary>
    public void Cylinder(Vector3 start, float radius, float length, int sides, UvRect side, UvRect cap, float taper, bool backCap)
    {
        float far = radius * taper;
        Grid(sides, 1, (i, j) => (start + Ring(i, sides, j == 0 ? radius : far) + Vector3.forward * (j * length),
            side.Lerp((float)i / sides, j)));
        Disc(start + Vector3.forward * length, far, sides, cap, true);
        if (backCap) Disc(start, radius, sides, cap, false);
    }

    /// <summary>A UV sphere; the middle of the rect faces +z, the rect's seam is at the back.</summary>
    public void Sphere(Vector3 centre, float radius, int sides, int rings, UvRect uv)
    {
        Grid(sides, rings, (i, j) =>
        {
            float s = (float)i / sides, t = (float)j / rings;
            float lon = (s - 0.5f) * 2 * Mathf.PI, lat = (t - 0.5f) * Mathf.PI;
            // Exact poles, so the collapsed triangles there are found and dropped by Tri.
            float c = j == 0 || j == rings ? 0 : Mathf.Cos(lat);
            var d = new Vector3(-Mathf.Sin(lon) * c, Mathf.Sin(lat), Mathf.Cos(lon) * c);
            return (centre + d * radius, uv.Lerp(s, t));
        });
    }

    /// <summary>Adds other's geometry, rotated about its origin and then moved by offset.</summary>
    public void Append(MeshBuilder other, Vector3 offset, Quaternion rotation)
    {
        int b = verts.Count;
        foreach (var p in other.verts) verts.Add(rotation * p + offset);
        uvs.AddRange(other.uvs);
        foreach (int t in other.tris) tris.Add(b + t);
    }

    public Mesh ToMesh(string name)
    {
        var mesh = new Mesh { name = name, vertices = verts.ToArray(), uv = uvs.ToArray(), triangles = tris.ToArray() };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // ---- helpers ----

    /// <summary>
    /// A (cols+1) x (rows+1) vertex grid, i along the surface's u and j along its v. Quads are
    /// wound so that Cross(v, u) is the front side.
    /// </summary>
    private void Grid(int cols, int rows, Func<int, int, (Vector3 p, Vector2 uv)> at)
    {
        int b = verts.Count;
        for (int j = 0; j <= rows; j++)
            for (int i = 0; i <= cols; i++)
            {
                var (p, uv) = at(i, j);
                verts.Add(p);
                uvs.Add(uv);
            }
        for (int j = 0; j < rows; j++)
            for (int i = 0; i < cols; i++)
            {
                int a = b + j * (cols + 1) + i, c = a + cols + 1;   // c is a's neighbour along v
                Tri(a, c, c + 1);
                Tri(a, c + 1, a + 1);
            }
    }

    /// <summary>A flat disc facing +z (front) or -z, its rim on the same angles as Ring.</summary>
    private void Disc(Vector3 centre, float radius, int sides, UvRect uv, bool front)
    {
        int c = verts.Count;
        verts.Add(centre);
        uvs.Add(uv.Lerp(0.5f, 0.5f));
        for (int k = 0; k < sides; k++)
        {
            Vector3 r = Ring(k, sides, 1);
            verts.Add(centre + r * radius);
            uvs.Add(uv.Lerp(0.5f + 0.5f * r.x, 0.5f + 0.5f * r.y));
        }
        for (int k = 0; k < sides; k++)
        {
            int a = c + 1 + k, b = c + 1 + (k + 1) % sides;
            if (front) Tri(c, b, a); else Tri(c, a, b);
        }
    }

    /// <summary>Point k of sides round the z axis, going clockwise seen from +z.</summary>
    private static Vector3 Ring(int k, int sides, float radius)
    {
        float a = -2 * Mathf.PI * k / sides;
        return new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0);
    }

    private void Tri(int a, int b, int c)
    {
        // Grids collapse to a point at sphere poles; those zero-area triangles are left out.
        if (Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]).sqrMagnitude == 0) return;
        tris.Add(a); tris.Add(b); tris.Add(c);
    }

    /// <summary>
    /// Grid coordinates across one face axis: the flat part is one step, each bend segments
    /// steps spaced by tangent, so they land at equal angles once pulled onto the radius.
    /// </summary>
    private static float[] Steps(float h, float r, int segments)
    {
        var s = new float[2 * segments + 2];
        for (int k = 0; k <= segments; k++)
        {
            // The last step is exactly h, so a face's edge row meets the neighbour face's exactly.
            float d = k == segments ? h : h - r + r * MathF.Tan(k * Mathf.PI / 4 / segments);
            s[segments - k] = -d;
            s[segments + 1 + k] = d;
        }
        return s;
    }

    private static float Extent(Vector3 axis, Vector3 halfSize) => Mathf.Abs(Vector3.Dot(axis, halfSize));
}
