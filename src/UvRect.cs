using UnityEngine;

namespace DistractionGrenade;

// ---- a region of the atlas in texture space ------------------------------------------------
//
// (uMin, vMin) is the bottom-left corner as the GPU sees it; PixelAtlas does the flip from its
// top-down pixel rows.

internal readonly struct UvRect
{
    public readonly float uMin, vMin, uMax, vMax;

    public UvRect(float uMin, float vMin, float uMax, float vMax)
    {
        this.uMin = uMin; this.vMin = vMin; this.uMax = uMax; this.vMax = vMax;
    }

    /// <summary>Maps (0,0)..(1,1) onto the rect: s runs left to right, t bottom to top.</summary>
    public Vector2 Lerp(float s, float t) => new(uMin + (uMax - uMin) * s, vMin + (vMax - vMin) * t);
}
