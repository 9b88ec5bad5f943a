// Stand-in for the Unity engine (UnityEngine): meshes, renderers, textures, materials, lights, cameras, physics and audio. Not the engine itself.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine;

// ---- meshes ----------------------------------------------------------------------------------

public class Mesh : Object
{
    private Vector3[] verts = new Vector3[0];
    private Vector2[] uvs = new Vector2[0];
    private int[] tris = new int[0];
    private Matrix4x4[] binds = new Matrix4x4[0];

    // Like Unity's, the array properties hand out and take copies.
    public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = Copy(value); }
    public Vector2[] uv { get => (Vector2[])uvs.Clone(); set => uvs = Copy(value); }
    public Matrix4x4[] bindposes { get => (Matrix4x4[])binds.Clone(); set => binds = Copy(value); }
    public Bounds bounds { get; set; }

    public int[] triangles
    {
        get => (int[])tris.Clone();
        set
        {
            int[] t = Copy(value);
            foreach (int i in t)
                if (i < 0 || i >= verts.Length)
                {
                    Console.Error.WriteLine($"Mesh.triangles: index {i} is out of bounds for {verts.Length} vertices in {name}.");
                    return;
                }
            tris = t;
            RecalculateBounds();   // Unity recomputes the bounds when triangles are assigned
        }
    }

    private static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();

    public void RecalculateBounds()
    {
        if (verts.Length == 0) { bounds = default; return; }
        var b = new Bounds(verts[0], Vector3.zero);
        foreach (Vector3 v in verts) b.Encapsulate(v);
        bounds = b;
    }

    // Normals only light the mesh, and this stand-in draws nothing, so there is nothing to keep.
    public void RecalculateNormals() { }
}

public class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}

// ---- renderers -------------------------------------------------------------------------------

public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    public Material sharedMaterial { get; set; }

    // The world AABB of the mesh bounds through the transform; with no mesh, a point at the position.
    public Bounds bounds
    {
        get
        {
            Mesh m = BoundsMesh;
            return m != null ? transform.WorldBounds(m.bounds.center, m.bounds.size) : new Bounds(transform.position, Vector3.zero);
        }
    }

    internal virtual Mesh BoundsMesh => null;
}

public class MeshRenderer : Renderer
{
    internal override Mesh BoundsMesh => GetComponent<MeshFilter>()?.sharedMesh;
}

public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = new Transform[0];
    /// <summary>
    /// The bones are not used here. The bounds are the rest mesh taken through this transform,
    /// while Unity's bounds follow the skinned pose.
    /// </summary>
    internal override Mesh BoundsMesh => sharedMesh;
}

public class ParticleSystemRenderer : Renderer { }
public class TrailRenderer : Renderer { }
public class LineRenderer : Renderer { }

// ---- textures, shaders, materials ------------------------------------------------------------

public enum TextureFormat { RGBA32 = 4 }
public enum TextureWrapMode { Repeat, Clamp }

public class Texture : Object
{
    public int width { get; internal set; }
    public int height { get; internal set; }
    public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
}

// Pixels are stored row by row from the bottom row up, as in Unity.
public class Texture2D : Texture
{
    private readonly Color32[] pixels;

    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
    {
        // The format, mipChain and linear arguments are ignored here. Unity uses them to lay out
        // the texture's storage and its mip levels.
        this.width = width;
        this.height = height;
        pixels = new Color32[width * height];
    }

    public void SetPixels32(Color32[] colors)
    {
        if (colors == null || colors.Length != pixels.Length)
            throw new ArgumentException($"SetPixels32 needs {pixels.Length} pixels, got {colors?.Length ?? 0}.");
        Array.Copy(colors, pixels, pixels.Length);
    }

    public Color32[] GetPixels32() => (Color32[])pixels.Clone();

    public Color GetPixel(int x, int y)
    {
        if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
        else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
        return pixels[y * width + x];
    }

    public void Apply() { }   // nothing to upload
}

public sealed class Shader : Object
{
    private static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();

    private Shader() { }

    // Every name is found here; the same name gives the same shader until Engine.Reset.
    public static Shader Find(string name)
    {
        // Unity's Shader.Find gives null for a name it does not know, but here a shader is made
        // for any name.
        if (!known.TryGetValue(name, out Shader s) || s == null) known[name] = s = new Shader { name = name };
        return s;
    }
}

public class Material : Object
{
    private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
    private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

    public Material(Shader shader)
    {
        this.shader = shader;
        colors["_Color"] = Color.white;   // the usual shader default
    }

    public Shader shader { get; set; }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

    public void SetColor(string name, Color value) => colors[name] = value;
    public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : default;
    public void SetTexture(string name, Texture value) => textures[name] = value;
    public Texture GetTexture(string name) => textures.TryGetValue(name, out Texture t) ? t : null;
    // Keywords only choose a shader variant, and this stand-in draws nothing, so none is kept.
    public void EnableKeyword(string keyword) { }
}

// ---- lights, cameras, animation --------------------------------------------------------------

public class Light : Behaviour
{
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public Color color { get; set; } = Color.white;
}

public class Camera : Behaviour
{
    // The first active, enabled camera in the scene.
    public static Camera main
    {
        get
        {
            // No tag is checked here, while Unity's Camera.main only returns a camera tagged
            // MainCamera.
            foreach (Object o in Engine.all)
                if (o is Camera c && !c.dead && c.enabled && c.gameObject.activeInHierarchy && !c.gameObject.IsAsset) return c;
            return null;
        }
    }
}

public class Animator : Behaviour { }
public class Animation : Behaviour { }

// ---- physics ---------------------------------------------------------------------------------

public class Rigidbody : Component
{
    public bool isKinematic { get; set; }
    /// <summary>
    /// The velocities are only stored, and nothing here moves the body as Unity's physics step
    /// would.
    /// </summary>
    public Vector3 linearVelocity { get; set; }
    public Vector3 angularVelocity { get; set; }
}

public class Joint : Component { }

public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
}

public class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public override Bounds bounds => transform.WorldBounds(center, size);
}

public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

/// <summary>
/// This LayerMask holds nothing, unlike Unity's, which wraps an int layer bitmask.
/// </summary>
public struct LayerMask
{
}

public static class Physics
{
    // Layers are not modelled: the mask is accepted and every layer matches.
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
        QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    {
        var hits = new List<Collider>();
        foreach (Object o in Engine.all)
        {
            if (!(o is Collider c) || c.dead || !c.enabled || !c.gameObject.activeInHierarchy || c.gameObject.IsAsset) continue;
            if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
            // Each collider is tested by its axis-aligned bounds, not by its shape as in Unity.
            // UseGlobal always counts triggers here instead of following
            // Physics.queriesHitTriggers.
            if (c.bounds.SqrDistance(position) <= radius * radius) hits.Add(c);
        }
        return hits.ToArray();
    }
}

// ---- audio -----------------------------------------------------------------------------------

public enum AudioRolloffMode { Logarithmic, Linear }

public class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public bool loop { get; set; }
    public float spatialBlend { get; set; }
    public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public float dopplerLevel { get; set; } = 1f;
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool playOnAwake { get; set; } = true;
    public AudioMixerGroup outputAudioMixerGroup { get; set; }

    // Playback state is not copied by Instantiate.
    [NonSerialized] private float playhead;
    [NonSerialized] private bool playing;

    public float time { get => playhead; set => playhead = clip == null ? 0f : Mathf.Clamp(value, 0f, clip.length); }
    /// <summary>
    /// Here time never advances and isPlaying stays true until Stop. In Unity a playing clip moves
    /// time forward, and a source that does not loop stops at the clip's end.
    /// </summary>
    public bool isPlaying => playing;
    public void Play() => playing = true;   // keeps time, so a seek before Play holds
    public void Stop() => playing = false;
}

public sealed class AudioClip : Object
{
    private AudioClip() { }

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };

    // Offsets count sample frames. Nothing plays here, so the samples are checked, not kept.
    public bool SetData(float[] values, int offsetSamples) => values != null && offsetSamples >= 0 && offsetSamples <= samples;
}
