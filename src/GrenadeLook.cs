using UnityEngine;

namespace DistractionGrenade;

// ---- the grenade's look ---------------------------------------------------------------------
//
// Plain shapes and colours: a magenta ball, a fuse of six 12 mm segments that DistractionGrenadeItem
// burns down from the tip, a spark with a light at the burning end, and the confetti burst that
// every detonation spawns.

internal static class GrenadeLook
{
    private const float BodyRadius = 0.035f;

    /// <summary>A burst of confetti, inactive under its holder; Explosion spawns a clone at each detonation.</summary>
    public static GameObject ConfettiTemplate;

    // Untextured: every colour comes from the material, so the UVs do not matter.
    private static readonly UvRect Plain = default;

    private static readonly Color[] ConfettiColours =
    {
        new(0.91f, 0.19f, 0.67f), new(0.43f, 0.94f, 1f), new(1f, 0.86f, 0.2f),
        new(0.5f, 1f, 0.4f), new(1f, 0.45f, 0.2f), new(0.6f, 0.45f, 1f),
    };

    public static void Build(Transform item)
    {
        var ball = new MeshBuilder();
        ball.Sphere(Vector3.zero, 1f, 16, 10, Plain);
        Mesh sphere = ball.ToMesh("Grenade Ball");

        Piece("Body", item, sphere, Vector3.zero, Vector3.one * BodyRadius, Paint(new Color(0.91f, 0.19f, 0.67f)));

        var fuse = new GameObject("Fuse").transform;
        fuse.SetParent(item, false);
        fuse.localPosition = new Vector3(0f, BodyRadius, 0f);

        // The burn code sets a segment's y scale to half its length, so the mesh is 2 units long
        // along y and centred: a cylinder along +z from -1, turned to stand along y.
        var tube = new MeshBuilder();
        tube.Cylinder(new Vector3(0f, 0f, -1f), 1f, 2f, 8, Plain, Plain, 1f, true);
        var upright = new MeshBuilder();
        upright.Append(tube, Vector3.zero, Quaternion.Euler(-90f, 0f, 0f));
        Mesh segment = upright.ToMesh("Fuse Segment");
        Material cord = Paint(new Color(0.85f, 0.8f, 0.65f));
        // In burn order: Seg 0 at the base, each 12 mm further along the fuse's up.
        for (int i = 0; i < 6; i++)
            Piece("Seg " + i, fuse, segment, new Vector3(0f, 0.006f + i * 0.012f, 0f), new Vector3(0.002f, 0.006f, 0.002f), cord);

        Transform spark = Piece("Spark", fuse, sphere, new Vector3(0f, 0.072f, 0f), Vector3.one * 0.016f, Paint(new Color(1f, 0.8f, 0.3f)));
        var light = spark.gameObject.AddComponent<Light>();
        light.color = new Color(1f, 0.6f, 0.2f);
        light.range = 1.5f;
        spark.gameObject.SetActive(false);   // lit while the grenade burns

        ConfettiTemplate = BuildConfetti();
    }

    private static GameObject BuildConfetti()
    {
        // Explosion spawns clones without activating them, so the template itself stays active
        // and is kept from running by an inactive holder; a clone has no parent and so wakes.
        var holder = new GameObject("Distraction Templates");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        var burst = new GameObject("Confetti");
        burst.transform.SetParent(holder.transform, false);
        var card = new MeshBuilder();
        card.Panel(Vector3.zero, Vector3.back, Vector3.right, Vector3.up, 1f, 1f, Plain);
        Mesh square = card.ToMesh("Confetti Piece");
        var paints = System.Array.ConvertAll(ConfettiColours, Paint);
        for (int i = 0; i < 40; i++)
            Piece("Piece", burst.transform, square, Vector3.zero, Vector3.one * 0.02f, paints[i % paints.Length]);
        burst.AddComponent<ConfettiBurst>();
        return burst;
    }

    private static Transform Piece(string name, Transform parent, Mesh mesh, Vector3 at, Vector3 size, Material material)
    {
        var piece = new GameObject(name).transform;
        piece.SetParent(parent, false);
        piece.localPosition = at;
        piece.localScale = size;
        piece.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        piece.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return piece;
    }

    private static Material Paint(Color colour) => new(Shader.Find("Standard")) { color = colour };
}

/// <summary>
/// One shot of confetti: every piece is flung up and out, then flutters down to the height the
/// burst started at. Explosion destroys the burst after a few seconds.
/// </summary>
public class ConfettiBurst : MonoBehaviour
{
    private Vector3[] velocity;
    private float floor;

    private void Start()
    {
        floor = transform.position.y;
        velocity = new Vector3[transform.childCount];
        for (int i = 0; i < velocity.Length; i++)
            velocity[i] = new Vector3(Random.Range(-2f, 2f), Random.Range(2.5f, 5f), Random.Range(-2f, 2f));
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        for (int i = 0; i < velocity.Length; i++)
        {
            Transform piece = transform.GetChild(i);
            if (piece.position.y < floor) continue;   // landed
            // Paper falls slowly: the air's drag soon outweighs the throw.
            velocity[i] += (Vector3.down * 9.81f - velocity[i] * 4f) * dt;
            piece.position += velocity[i] * dt;
            piece.rotation = Quaternion.AngleAxis(540f * dt, velocity[i]) * piece.rotation;
        }
    }
}
