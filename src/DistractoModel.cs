/*
 * Builds the gun's mesh and its two 256 px textures in code. BuildAtlas paints regions at fixed
 * pixel rectangles. The static UvRect fields compute UVs for those same rectangles from a separate
 * PixelAtlas of the same size, so each surface handed to MeshBuilder samples the area painted for
 * it. BuildEmission paints only the two glow swatch cells, so only parts using GlowCyan or
 * GlowMagenta light up. Build assembles boxes, panels, cylinders and a sphere in the gun's local
 * space, with Muzzle marking the front end.
 */
using UnityEngine;

namespace DistractionGrenade;

// ---- the Distracto Gun: model --------------------------------------------------------------
//
// A procedural gun: a boxy body with label panels, a grip with a cap, a trigger and guard,
// a striped barrel and a round head at the muzzle.

internal static class DistractoModel
{
    public const float HeadRadius = 0.048f;                     // the muzzle head's radius
    /// <summary>
    /// Atlas side in pixels. UvAtlas below is built with this size too, so its UV rects match the
    /// texture.
    /// </summary>
    private const int AtlasSize = 256;

    /// <summary>
    /// Each rectangle painted here must match a UvRect field below; moving one without the other
    /// makes those surfaces sample the wrong pixels. Later fills paint over earlier ones.
    /// </summary>
    public static Texture2D BuildAtlas()
    {
        var atlas = new PixelAtlas(AtlasSize, 1234);

        // Base coat for the whole texture; rows 224 to 256 receive nothing else and stay this
        // white.
        atlas.Fill(0, 0, AtlasSize, AtlasSize, ColWhite, 0);
        atlas.Fill(0, 0, 128, 128, ColWhite, 5);
        atlas.Scuffs(0, 0, 128, 128, 45, 22);

        atlas.DiagonalStripes(128, 0, AtlasSize, 32, ColMagenta, ColBlack, 8);

        atlas.Fill(128, 32, AtlasSize, 64, ColMagenta, 4);
        atlas.Text("DISTRACT-O", 192, 44, 2, ColWhite);
        // Two thin black lines along the label band's top and bottom, inset 2 px from its edges:
        // 130 to 254 across, at rows 34 to 36 and 60 to 62.
        atlas.Fill(130, 34, 254, 36, ColBlack, 0);
        atlas.Fill(130, 60, 254, 62, ColBlack, 0);

        atlas.Fill(128, 64, AtlasSize, 96, ColDark, 3);
        // Ten holes 6 px wide at a 12 px pitch starting at x 132; the last runs from 240 to 246,
        // inside the 128 to 256 vent band.
        for (int i = 0; i < 10; i++)
            atlas.Fill(132 + i * 12, 68, 138 + i * 12, 92, new Color32(14, 14, 16, 255), 0);   // vent holes

        atlas.Fill(128, 96, AtlasSize, 128, ColBlack, 2);
        atlas.Fill(128, 110, AtlasSize, 113, ColWhite, 0);

        // ---- the muzzle head's face ----
        atlas.Fill(0, 128, AtlasSize, 192, ColWhite, 3);
        atlas.Scuffs(0, 128, AtlasSize, 192, 25, 14);
        // Centre of the face region: x 128 is halfway across its 0 to 256 width and y 160 halfway
        // down its 128 to 192 height. The strokes below are placed relative to it.
        float cx = 128, cy = 160;
        atlas.Line(cx - 9, cy - 4, cx - 7, cy + 9, 4.5f, ColBlack);
        atlas.Line(cx + 7, cy - 4, cx + 9, cy + 9, 4.5f, ColBlack);
        atlas.Line(cx + 2, cy + 16, cx + 9, cy + 20, 3f, ColBlack);
        atlas.Line(cx + 9, cy + 20, cx + 17, cy + 16, 3f, ColBlack);

        // ---- swatches: one flat colour per 32 px cell ----
        atlas.Fill(0, 192, 32, 224, new Color32(28, 28, 30, 255), 3);
        atlas.Fill(32, 192, 64, 224, new Color32(150, 152, 156, 255), 6);
        atlas.Fill(64, 192, 96, 224, ColWhite, 3);
        atlas.Fill(96, 192, 128, 224, ColBlack, 2);
        atlas.Fill(128, 192, 160, 224, ColMagenta, 4);
        // BuildEmission repaints the cyan cell at 160 and the pink cell at 192 with the same
        // coordinates and colours. The pink literal is written out in both places, so the two must
        // stay equal.
        atlas.Fill(160, 192, 192, 224, ColCyan, 0);
        atlas.Fill(192, 192, 224, 224, new Color32(255, 90, 200, 255), 0);
        atlas.Fill(224, 192, AtlasSize, 224, ColDark, 3);

        return atlas.ToTexture("Distracto Atlas", false);
    }

    /// <summary>Black except the two glowing swatches.</summary>
    public static Texture2D BuildEmission()
    {
        // Uses its own atlas of the same size, so the emission pixels line up with the colour
        // atlas and the same UVs apply.
        var atlas = new PixelAtlas(AtlasSize, 1);
        atlas.Fill(0, 0, AtlasSize, AtlasSize, new Color32(0, 0, 0, 255), 0);
        // These are the cells of the GlowCyan and GlowMagenta swatches; everything else stays
        // black and gives no emission.
        atlas.Fill(160, 192, 192, 224, ColCyan, 0);
        atlas.Fill(192, 192, 224, 224, new Color32(255, 90, 200, 255), 0);
        return atlas.ToTexture("Distracto Glow", false);
    }

    /// <summary>
    /// Parts are added in order to one MeshBuilder. The grip and cap are built in builders of their
    /// own and appended with a transform. +z points toward the muzzle.
    /// </summary>
    public static Mesh Build()
    {
        var builder = new MeshBuilder();

        // -- body
        builder.RoundedBox(new Vector3(0, 0, 0.10f), new Vector3(0.045f, 0.052f, 0.16f), 0.016f, 3,
            f => f == Face.Top ? Vents : f == Face.Back ? Hazard : Paint);
        builder.RoundedBox(new Vector3(0, -0.032f, 0.10f), new Vector3(0.0465f, 0.012f, 0.155f), 0.006f, 2, _ => Trim);
        // The label panels at x ±0.0458 stand just beyond the body's 0.045 x extent, so they are
        // not buried inside it.
        builder.Panel(new Vector3(0.0458f, 0.012f, 0.10f), Vector3.right, Vector3.forward, Vector3.up, 0.105f, 0.024f, Label);
        builder.Panel(new Vector3(-0.0458f, 0.012f, 0.10f), Vector3.left, Vector3.back, Vector3.up, 0.105f, 0.024f, Label);

        // -- top rail with three LEDs
        builder.RoundedBox(new Vector3(0, 0.064f, 0.05f), new Vector3(0.026f, 0.012f, 0.085f), 0.008f, 2, _ => Dark);
        for (int i = 0; i < 3; i++)
        {
            // The first LED uses the magenta glow and the other two use cyan. led is declared
            // inside the loop, so each lambda captures its own iteration's value. The LEDs sit at
            // z -0.015, 0.015 and 0.045.
            UvRect led = i == 0 ? GlowMagenta : GlowCyan;
            builder.RoundedBox(new Vector3(0, 0.078f, -0.015f + i * 0.03f), new Vector3(0.011f, 0.0025f, 0.009f), 0.002f, 1,
                _ => led);
        }
        builder.RoundedBox(new Vector3(0, 0.084f, -0.035f), new Vector3(0.018f, 0.009f, 0.006f), 0.003f, 1, _ => Black);
        builder.RoundedBox(new Vector3(0, 0.080f, 0.125f), new Vector3(0.004f, 0.006f, 0.004f), 0.0035f, 2, _ => GlowMagenta);
        builder.RoundedBox(new Vector3(0, 0, 0.265f), new Vector3(0.047f, 0.054f, 0.012f), 0.01f, 2, _ => Hazard);
        builder.RoundedBox(new Vector3(0, 0.004f, -0.065f), new Vector3(0.036f, 0.044f, 0.010f), 0.008f, 2, _ => Trim);

        // ---- grip, tilted back
        var grip = new MeshBuilder();
        grip.RoundedBox(new Vector3(0, -0.07f, 0), new Vector3(0.024f, 0.07f, 0.033f), 0.012f, 3, _ => Rubber);
        for (int i = 0; i < 3; i++)
            grip.RoundedBox(new Vector3(0, -0.045f - i * 0.028f, 0.03f), new Vector3(0.025f, 0.004f, 0.006f), 0.0035f, 1, _ => Magenta);
        // The grip and the cap share this offset and 15 degree tilt about x, so the cap stays on
        // the grip's end. Changing one without the other separates them.
        builder.Append(grip, new Vector3(0, -0.035f, -0.02f), Quaternion.Euler(15f, 0f, 0f));

        // butt cap
        builder.Append(Cap(), new Vector3(0, -0.035f, -0.02f), Quaternion.Euler(15f, 0f, 0f));

        // ---- trigger and guard
        builder.RoundedBox(new Vector3(0, -0.1f, 0.055f), new Vector3(0.012f, 0.004f, 0.045f), 0.003f, 1, _ => Black);
        builder.RoundedBox(new Vector3(0, -0.08f, 0.098f), new Vector3(0.012f, 0.024f, 0.004f), 0.003f, 1, _ => Black);

        // ---- under-barrel block with glowing side strips
        builder.RoundedBox(new Vector3(0, -0.06f, 0.19f), new Vector3(0.03f, 0.018f, 0.055f), 0.007f, 2, _ => Magenta);
        builder.RoundedBox(new Vector3(0.031f, -0.06f, 0.19f), new Vector3(0.001f, 0.007f, 0.04f), 0.0009f, 1, _ => GlowCyan);
        builder.RoundedBox(new Vector3(-0.031f, -0.06f, 0.19f), new Vector3(0.001f, 0.007f, 0.04f), 0.0009f, 1, _ => GlowCyan);

        // ---- barrel: steel tube, striped rings, hazard collar, round head with a dark muzzle
        builder.Cylinder(new Vector3(0, 0, 0.27f), 0.020f, 0.165f, 18, Steel, Steel, 1f, false);
        for (int i = 0; i < 4; i++)
        {
            UvRect ring = i % 2 == 0 ? Black : White;
            builder.Cylinder(new Vector3(0, 0, 0.285f + i * 0.03f), 0.03f, 0.016f, 22, ring, ring, 1f, true);
        }
        builder.Cylinder(new Vector3(0, 0, 0.425f), 0.032f, 0.02f, 22, Hazard, Dark, 1f, true);
        // The centre sits at 0.50 - 0.048 = 0.452, so the head's front reaches Muzzle.z exactly.
        builder.Sphere(new Vector3(0, 0, Muzzle.z - HeadRadius), HeadRadius, 32, 20, FaceUv);
        builder.Cylinder(new Vector3(0, 0, Muzzle.z - 0.006f), 0.0075f, 0.007f, 12, Dark, Black, 1f, false);

        return builder.ToMesh("Distracto Model");
    }

    private static MeshBuilder Cap()
    {
        var cap = new MeshBuilder();
        cap.RoundedBox(new Vector3(0, -0.142f, 0), new Vector3(0.027f, 0.006f, 0.036f), 0.004f, 1, _ => Magenta);
        return cap;
    }

    public static readonly Vector3 Muzzle = new(0, 0, 0.50f);   // where the shots leave

    /// <summary>
    /// Only used to compute UV rects. Static initializers run in textual order, so UvAtlas must
    /// stay declared above the rects that use it.
    /// </summary>
    private static readonly PixelAtlas UvAtlas = new(AtlasSize, 1234);

    /// <summary>
    /// Each rect repeats a rectangle painted in BuildAtlas. Paint is the 128 px square at the
    /// origin, and the right-hand column splits into four 32 px bands.
    /// </summary>
    private static readonly UvRect Paint = UvAtlas.Rect(0, 0, 128, 128);
    private static readonly UvRect Hazard = UvAtlas.Rect(128, 0, AtlasSize, 32);    // hazard stripes
    private static readonly UvRect Label = UvAtlas.Rect(128, 32, AtlasSize, 64);    // logo band
    private static readonly UvRect Vents = UvAtlas.Rect(128, 64, AtlasSize, 96);
    private static readonly UvRect Trim = UvAtlas.Rect(128, 96, AtlasSize, 128);
    private static readonly UvRect FaceUv = UvAtlas.Rect(0, 128, AtlasSize, 192);   // the muzzle head
    /// <summary>
    /// Swatches are the eight 32 px cells on row 192, in the same order BuildAtlas fills them.
    /// </summary>
    private static readonly UvRect Rubber = UvAtlas.Swatch(0, 192);
    private static readonly UvRect Steel = UvAtlas.Swatch(32, 192);
    private static readonly UvRect White = UvAtlas.Swatch(64, 192);
    private static readonly UvRect Black = UvAtlas.Swatch(96, 192);
    private static readonly UvRect Magenta = UvAtlas.Swatch(128, 192);
    private static readonly UvRect GlowCyan = UvAtlas.Swatch(160, 192);
    private static readonly UvRect GlowMagenta = UvAtlas.Swatch(192, 192);
    private static readonly UvRect Dark = UvAtlas.Swatch(224, 192);

    /// <summary>
    /// Shared by both texture builders. ColCyan feeds both the colour atlas and the emission map,
    /// so the cyan glow matches its base colour.
    /// </summary>
    private static readonly Color32
        ColWhite = new(238, 236, 232, 255), ColBlack = new(22, 22, 24, 255),
        ColMagenta = new(232, 48, 170, 255), ColCyan = new(110, 240, 255, 255),
        ColDark = new(46, 46, 50, 255);
}
