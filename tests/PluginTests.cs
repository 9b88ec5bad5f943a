/*
 * Checks settings and sound loading. Loading writes every setting to the plugin's config file. A
 * second load reads values edited in that file while untouched ones keep their defaults. A sound
 * file that cannot be read is left null with a warning, and the other sounds still load.
 */
using System.IO;
using DistractionGrenade;
using Example;
using Xunit;

namespace Tests;

public class PluginTests : Round
{
    [Fact]
    public void Loading_writes_every_setting_and_the_next_load_reads_what_the_user_changed()
    {
        string cfg = Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg");
        string text = File.ReadAllText(cfg);
        foreach (string key in new[] { "Radius", "Duration", "GunDuration", "GunHitRadius", "Volume", "HissVolume", "Intensity",
            "ClipOffsetBeats", "AffectEnemies", "AffectPlayers", "FreezePhysics", "ResetEnemyPose", "RigidRestPose", "DebugLogBones" })
            Assert.Contains("\n" + key + " = ", text);

        // Each replacement is matched with its newlines so that only the whole Radius and
        // AffectPlayers lines change, from their defaults of 6 and true.
        File.WriteAllText(cfg, text.Replace("\nRadius = 6\n", "\nRadius = 2.5\n").Replace("\nAffectPlayers = true\n", "\nAffectPlayers = false\n"));
        Level.Load(Folder);

        Assert.Equal(2.5f, Plugin.Radius.Value);
        Assert.False(Plugin.AffectPlayers.Value);
        // Duration was not edited, so it keeps its default of 10.
        Assert.Equal(10f, Plugin.Duration.Value);
        Assert.NotNull(Plugin.DanceClip);
        Assert.Equal(3.713f, Plugin.DanceClip.length, 3);
    }

    [Fact]
    public void An_unreadable_sound_is_left_out_with_a_warning()
    {
        string pop = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "pop.wav");
        byte[] sound = File.ReadAllBytes(pop);
        var log = new StringWriter();
        TextWriter console = System.Console.Out;
        // The finally block restores the console and the real sound bytes even if loading throws.
        try
        {
            File.WriteAllText(pop, "not a sound");
            System.Console.SetOut(log);
            Level.Load(Folder);
        }
        finally
        {
            System.Console.SetOut(console);
            File.WriteAllBytes(pop, sound);
        }
        Assert.Null(Plugin.PopClip);
        Assert.NotNull(Plugin.HissClip);
        Assert.Contains("[Warning:Distraction Grenade] Sound pop.wav not loaded", log.ToString());
    }
}
