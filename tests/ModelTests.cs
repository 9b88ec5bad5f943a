/*
 * Checks the gun model built in code and the template the plugin assembles from it. The mesh must
 * reach from a grip bottom near y −0.19 to the muzzle's z and keep every UV inside the unit
 * square. The atlas holds eight 32-pixel swatches in one row, and only two of them glow in the
 * emission map. The template must reuse that exact mesh, both textures and the muzzle point, with
 * a bullet that carries both bullet components.
 */
using System.Linq;
using DistractionGrenade;
using UnityEngine;
using Xunit;

namespace Tests;

public class ModelTests : Round
{
    [Fact]
    public void The_gun_reaches_from_grip_to_muzzle_and_paints_only_inside_its_atlas()
    {
        Mesh mesh = DistractoModel.Build();
        Vector3[] v = mesh.vertices;
        Vector2[] uv = mesh.uv;
        // The lowest vertex is the bottom of the grip, and its UV is checked later to land on
        // swatch 4.
        int low = Enumerable.Range(0, v.Length).OrderBy(i => v[i].y).First();
        Assert.InRange(v[low].y, -0.19f, -0.182f);
        Assert.InRange(v.Max(p => p.z), DistractoModel.Muzzle.z - 0.001f, DistractoModel.Muzzle.z + 0.001f);
        Assert.All(mesh.triangles, i => Assert.True(uv[i].x >= 0f && uv[i].x <= 1f && uv[i].y >= 0f && uv[i].y <= 1f));

        Texture2D atlas = DistractoModel.BuildAtlas(), glow = DistractoModel.BuildEmission();
        var swatches = new Color32[]
        {
            new(28, 28, 30, 255), new(150, 152, 156, 255), new(238, 236, 232, 255), new(22, 22, 24, 255),
            new(232, 48, 170, 255), new(110, 240, 255, 255), new(255, 90, 200, 255), new(46, 46, 50, 255),
        };
        for (int i = 0; i < 8; i++)
        {
            // Swatch i is sampled at its centre, x = i × 32 + 16, on row 256 − 208 = 48, since
            // GetPixel counts rows from the bottom.
            Near(swatches[i], atlas.GetPixel(i * 32 + 16, 256 - 208));
            Assert.Equal(i == 5 || i == 6 ? swatches[i] : new Color32(0, 0, 0, 255), (Color32)glow.GetPixel(i * 32 + 16, 256 - 208));
        }
        // A point off the swatch row must also be black in the emission map.
        Assert.Equal(new Color32(0, 0, 0, 255), (Color32)glow.GetPixel(16, 200));
        Near(swatches[4], atlas.GetPixel((int)(uv[low].x * 256), (int)(uv[low].y * 256)));
    }

    [Fact]
    public void The_plugin_gun_joins_model_textures_muzzle_and_bullet()
    {
        GameObject gun = Plugin.GunTemplate;
        Material material = gun.GetComponent<MeshRenderer>().sharedMaterial;
        Texture2D atlas = (Texture2D)material.mainTexture, glow = (Texture2D)material.GetTexture("_EmissionMap");
        ItemGun item = gun.GetComponent<ItemGun>();

        Assert.Equal(DistractoModel.Build().vertices, gun.GetComponent<MeshFilter>().sharedMesh.vertices);
        Assert.Equal(DistractoModel.BuildAtlas().GetPixels32(), atlas.GetPixels32());
        Assert.Equal(DistractoModel.BuildEmission().GetPixels32(), glow.GetPixels32());
        Assert.True(item.gunMuzzle.localPosition == DistractoModel.Muzzle);
        Assert.Same(gun.transform, item.gunMuzzle.parent);
        Assert.NotNull(item.bulletPrefab.GetComponent<ItemGunBullet>());
        Assert.NotNull(item.bulletPrefab.GetComponent<DistractoBullet>());
    }

    // Fills add the same noise, at most 6, to every channel.
    private static void Near(Color32 want, Color32 got)
    {
        Assert.InRange(got.r - want.r, -6, 6);
        Assert.InRange(got.g - want.g, -6, 6);
        Assert.InRange(got.b - want.b, -6, 6);
    }
}
