/*
 * Checks the override file that changes how a named monster dances. A [Name] section sets the
 * driven root, skips a limb together with its children, forces an unnamed bone to dance as a given
 * part, and pins one bone to another. A bad root or an unknown key is logged, and the section's
 * other lines still apply.
 */
using System.IO;
using DistractionGrenade;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class OverridesTests : Round
{
    [Fact]
    public void An_entry_names_the_root_skips_forces_and_attaches_bones()
    {
        Enemy enemy = Level.Monster("Robo", Vector3.zero);
        Transform spine = Bone(enemy, "Spine"), head = Bone(enemy, "Head");
        Transform forced = Level.Node("Bone.003", spine, new Vector3(0f, 0.2f, 0.1f));
        Level.Node("Bone.004", forced, new Vector3(0f, 0f, 0.5f));
        Transform claw = Level.Node("Claw_R", spine, new Vector3(0.2f, 0.2f, 0f));
        Level.Node("Bone.005", claw, new Vector3(0.4f, 0f, 0f));
        Transform antenna = Level.Node("Antenna", Bone(enemy, "Rig"), new Vector3(0f, 2f, 0f));
        Vector3 offset = head.InverseTransformPoint(antenna.position);

        Dance(enemy, "[Robo]", "root = Rig", "skip = Arm_L", "force = Bone.003: ArmR", "attach = Antenna -> Head");

        Assert.NotNull(Bone(enemy, "Rig").GetComponent<DanceDriver>());
        Assert.Null(Bone(enemy, "Visuals").GetComponent<DanceDriver>());
        Assert.True(Bone(enemy, "Arm_L").localRotation == Quaternion.identity);
        Assert.True(Bone(enemy, "Forearm_L").localRotation == Quaternion.identity);
        Assert.False(Bone(enemy, "Arm_R").localRotation == Quaternion.identity);
        Vector3 aimed = Bone(enemy, "Bone.004").position - forced.position;
        // Bone.003's child lies along +z and Claw_R's child along +x, so pointing within half a
        // degree of each other means both were turned to the same aim.
        Assert.True(Vector3.Angle(aimed, Bone(enemy, "Bone.005").position - claw.position) < 0.5f);
        Assert.True(Vector3.Distance(antenna.localPosition, new Vector3(0f, 2f, 0f)) > 0.01f);
        // The antenna left its place yet kept its offset from Head to within 0.1 mm, so it moved
        // with Head.
        Assert.True(Vector3.Distance(head.InverseTransformPoint(antenna.position), offset) < 1e-4f);
    }

    [Fact]
    public void An_unknown_root_and_an_unreadable_line_are_logged_and_the_other_lines_still_count()
    {
        Enemy enemy = Level.Monster("Robo", Vector3.zero);

        Dance(enemy, "# the robot", "[Robo]", "root = Nowhere", "wobble = 3", "skip = Arm_L");

        Assert.Contains(Warnings, w => w.Contains("line 4") && w.Contains("wobble"));
        Assert.Contains(Warnings, w => w.Contains("\"Nowhere\" not found"));
        Assert.NotNull(Bone(enemy, "Visuals").GetComponent<DanceDriver>());
        Assert.True(Bone(enemy, "Arm_L").localRotation == Quaternion.identity);
        Assert.False(Bone(enemy, "Arm_R").localRotation == Quaternion.identity);
    }

    private void Dance(Enemy enemy, params string[] lines)
    {
        // Each call rewrites and reloads the file, then fires from (0, 1, −3) at the monster's
        // centre and runs one second of dance.
        string path = Path.Combine(Folder, "EnemyOverrides.txt");
        File.WriteAllLines(path, lines);
        EnemyOverrides.Load(path);
        Level.Fire(new Vector3(0f, 1f, -3f), enemy.CenterTransform.position);
        Level.Run(1f);
    }
}
