using System;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace DistractionGrenade;

// ---- the plug-in ----------------------------------------------------------------------------
//
// The loader creates this component once. Awake binds the settings, loads the sounds and the
// enemy overrides shipped beside the plug-in, hooks the dance event, and builds the grenade and
// the gun as inactive templates: the host spawns clones of them and sets those active.

[BepInPlugin(Guid, "Distraction Grenade", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "distraction.grenade";

    internal static ManualLogSource Log;

    internal static ConfigEntry<float> Radius, Duration, HissVolume, GunDuration, GunHitRadius;
    internal static ConfigEntry<float> Volume, Intensity, ClipOffsetBeats;
    internal static ConfigEntry<bool> AffectEnemies, AffectPlayers, FreezePhysics, ResetEnemyPose, RigidRestPose;
    internal static ConfigEntry<bool> DebugLogBones;

    /// <summary>Null when the sound file is missing or unreadable; the code plays without it.</summary>
    internal static AudioClip DanceClip, HissClip, PopClip;

    internal static GameObject GrenadeTemplate, GunTemplate;

    private void Awake()
    {
        Log = Logger;

        Radius = Config.Bind("Grenade", "Radius", 6f, "How far from the blast monsters and players start dancing, in metres.");
        Duration = Config.Bind("Grenade", "Duration", 10f, "How long a dance lasts, in seconds.");
        HissVolume = Config.Bind("Grenade", "HissVolume", 0.6f, "Volume of the fuse hiss and of the pop.");
        GunDuration = Config.Bind("Gun", "GunDuration", 5f, "How long a Distracto Gun hit makes its target dance, in seconds; 0 or less uses Duration.");
        GunHitRadius = Config.Bind("Gun", "GunHitRadius", 1f, "How far around the bullet's hit point dancers are taken, in metres.");
        Volume = Config.Bind("Dance", "Volume", 0.5f, "Volume of the dance music, 0 to 1.");
        Intensity = Config.Bind("Dance", "Intensity", 1f, "How wild the dance is, 0 to 2; above 1 only the torso and head move more.");
        ClipOffsetBeats = Config.Bind("Dance", "ClipOffsetBeats", 0f, "Shifts the moves against the music, in quarters of half a music loop.");
        AffectEnemies = Config.Bind("Dance", "AffectEnemies", true, "Monsters dance.");
        AffectPlayers = Config.Bind("Dance", "AffectPlayers", true, "Players dance, and the local player's controls are locked meanwhile.");
        FreezePhysics = Config.Bind("Dance", "FreezePhysics", true, "A dancing monster's body is held still.");
        ResetEnemyPose = Config.Bind("Dance", "ResetEnemyPose", true, "A monster dances from its rest pose instead of its current animation.");
        RigidRestPose = Config.Bind("Dance", "RigidRestPose", true, "Monsters without a skinned rest pose take theirs from the loaded monster asset.");
        DebugLogBones = Config.Bind("Debug", "DebugLogBones", false, "Logs the bones found on each dancer and which of them moved.");

        // The sounds and the overrides file sit beside the plug-in.
        string folder = Path.GetDirectoryName(Info.Location);
        DanceClip = LoadClip(folder, "dance.wav");
        HissClip = LoadClip(folder, "hiss.wav");
        PopClip = LoadClip(folder, "pop.wav");
        EnemyOverrides.Load(Path.Combine(folder, "EnemyOverrides.txt"));

        DanceNet.Init();

        GrenadeTemplate = BuildGrenade();
        GunTemplate = BuildGun();
        Log.LogInfo("Distraction Grenade and Distracto Gun ready.");
    }

    // ---- the two items ------------------------------------------------------------------------

    // A template is made inactive before its components are added, so none of them wakes up:
    // only the clones the host spawns run.
    private static GameObject Template(string name)
    {
        var item = new GameObject(name);
        item.SetActive(false);
        DontDestroyOnLoad(item);
        return item;
    }

    private static GameObject BuildGrenade()
    {
        GameObject item = Template("Distraction Grenade");
        var grenade = item.AddComponent<ItemGrenade>();
        grenade.tickTime = 3f;
        grenade.soundTick = new Sound();          // DistractionGrenadeItem puts the hiss in it
        item.AddComponent<DistractionGrenadeItem>();
        GrenadeLook.Build(item.transform);
        return item;
    }

    private static GameObject BuildGun()
    {
        GameObject item = Template("Distracto Gun");
        item.AddComponent<MeshFilter>().sharedMesh = DistractoModel.Build();
        var material = new Material(Shader.Find("Standard")) { mainTexture = DistractoModel.BuildAtlas() };
        material.EnableKeyword("_EMISSION");
        material.SetTexture("_EmissionMap", DistractoModel.BuildEmission());
        material.SetColor("_EmissionColor", Color.white);
        item.AddComponent<MeshRenderer>().sharedMaterial = material;

        var muzzle = new GameObject("Muzzle").transform;
        muzzle.SetParent(item.transform, false);
        muzzle.localPosition = DistractoModel.Muzzle;

        // The gun spawns a clone of this for every shot; DistractoBullet reads where it hit.
        GameObject bullet = Template("Distracto Bullet");
        bullet.AddComponent<ItemGunBullet>();
        bullet.AddComponent<DistractoBullet>();

        var gun = item.AddComponent<ItemGun>();
        gun.gunMuzzle = muzzle;
        gun.bulletPrefab = bullet;
        return item;
    }

    // ---- sounds -------------------------------------------------------------------------------

    // Plain 16-bit PCM WAV is all the shipped sounds need.
    private static AudioClip LoadClip(string folder, string file)
    {
        try
        {
            byte[] b = File.ReadAllBytes(Path.Combine(folder, file));
            if (Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file");
            int format = 0, channels = 0, rate = 0, bits = 0;
            // Chunks follow the 12-byte header; each is padded to an even length.
            for (int at = 12; at + 8 <= b.Length; at += 8 + BitConverter.ToInt32(b, at + 4) + (b[at + 4] & 1))
            {
                string id = Encoding.ASCII.GetString(b, at, 4);
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(b, at + 8);
                    channels = BitConverter.ToInt16(b, at + 10);
                    rate = BitConverter.ToInt32(b, at + 12);
                    bits = BitConverter.ToInt16(b, at + 22);
                }
                else if (id == "data")
                {
                    if (format != 1 || bits != 16 || channels < 1 || rate < 1) throw new InvalidDataException("not 16-bit PCM");
                    int count = Math.Min(BitConverter.ToInt32(b, at + 4), b.Length - at - 8) / 2 / channels * channels;
                    var samples = new float[count];
                    for (int i = 0; i < count; i++) samples[i] = BitConverter.ToInt16(b, at + 8 + i * 2) / 32768f;
                    AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(file), count / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
            }
            throw new InvalidDataException("no sound data");
        }
        catch (Exception e)
        {
            Log.LogWarning($"Sound {file} not loaded ({e.Message}); going on without it.");
            return null;
        }
    }
}
