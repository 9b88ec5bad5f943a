/*
 * Checks how the dance chooses and moves a monster's bones. It covers picking the body root by its
 * share of meshes, and leaving containers, grabbers, shared parents and look-alike names undriven.
 * It also covers dancing front legs as arms, swinging a planted leg about its top, and rejecting a
 * rest pose that would fold the model. Finally it covers the optional per-bone log and taking the
 * rest pose from a loaded asset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DistractionGrenade;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class RigTests : Round
{
    // The largest turn away from its unrotated pose each bone takes in two seconds of a gun hit's dance.
    private static float[] Turns(Vector3 hit, params Transform[] bones)
    {
        // Fires from 3 units in front of the hit point along −z, then steps 60 frames of 1/30 s
        // (two seconds), keeping each bone's largest angle from identity.
        Level.Fire(hit + new Vector3(0f, 0f, -3f), hit);
        var turns = new float[bones.Length];
        for (int f = 0; f < 60; f++)
        {
            Engine.Frame(1f / 30f);
            for (int i = 0; i < bones.Length; i++)
                turns[i] = Mathf.Max(turns[i], Quaternion.Angle(Quaternion.identity, bones[i].localRotation));
        }
        return turns;
    }

    [Fact]
    public void Body_root_is_the_child_holding_three_quarters_of_the_meshes()
    {
        Enemy Crowd(float x, int shown, int outside)
        {
            Enemy m = Level.Monster("Crowd", new Vector3(x, 0f, 0f));
            MeshRenderer[] own = Bone(m, "Visuals").GetComponentsInChildren<MeshRenderer>();
            // Disabling renderers and adding outside crates sets the share. Six of eight meshes
            // (75%) keeps the driver on Visuals, while five of eight (62.5%) moves it to the root.
            for (int i = shown; i < own.Length; i++) own[i].enabled = false;
            for (int i = 0; i < outside; i++) Level.Limb("Crate", m.transform.root, Vector3.zero, Vector3.one);
            return m;
        }
        Enemy six = Crowd(-2f, 6, 2), five = Crowd(2f, 5, 3);

        Level.ThrowGrenade(Vector3.zero);
        Level.Run(3.2f);

        Assert.NotNull(Bone(six, "Visuals").GetComponent<DanceDriver>());
        Assert.NotNull(five.transform.root.GetComponent<DanceDriver>());
    }

    [Fact]
    public void Containers_grabbers_shared_parents_and_look_alike_names_are_not_driven()
    {
        Enemy m = Level.Monster("Odd", Vector3.zero);
        Transform spine = Bone(m, "Spine");
        Transform arms = Level.Limb("Arms", spine, new Vector3(0f, 0.25f, 0f), new Vector3(0f, 0.1f, 0f));
        Bone(m, "Arm_L").SetParent(arms);
        Bone(m, "Arm_R").SetParent(arms);
        Vector3 front = new Vector3(0f, 0.1f, 0.1f), reach = new Vector3(0f, 0f, 0.4f);

        // Arm_L must still dance, while its container Arms, a name that only begins with Arm, a
        // grabber, and names that merely contain paw or wing all stay at identity.
        float[] turns = Turns(new Vector3(0f, 1f, 0f), Bone(m, "Arm_L"), arms,
            Level.Limb("Armature", spine, front, reach), Level.Limb("Arm Grabber", spine, front, reach),
            Level.Limb("Pawn", spine, front, reach), Level.Limb("Swing", spine, front, reach));

        Assert.True(turns[0] > 20f);
        Assert.Equal(new float[5], turns[1..]);
    }

    [Fact]
    public void Front_legs_of_an_armless_monster_dance_as_arms()
    {
        Enemy biped = Level.Monster("Biped", new Vector3(-0.5f, 0f, 0f));
        Enemy beast = Level.Monster("Beast", new Vector3(0.5f, 0f, 0f));
        // Renaming the beast's arm chain as front legs leaves it otherwise identical to the
        // biped's arm chain.
        Bone(beast, "Arm_L").name = "FrontLeg_L";
        Bone(beast, "Forearm_L").name = "Foreleg_L";
        Bone(beast, "Hand_L").name = "Tip_L";
        Bone(beast, "Arm_R").name = "FrontLeg_R";
        Bone(beast, "Forearm_R").name = "Foreleg_R";
        Bone(beast, "Hand_R").name = "Tip_R";
        Transform hand = Bone(biped, "Hand_L"), tip = Bone(beast, "Tip_L");

        Level.Fire(new Vector3(0f, 1f, -3f), new Vector3(0f, 1f, 0f));
        float highest = 0f;
        for (int f = 0; f < 60; f++)
        {
            Engine.Frame(1f / 30f);
            // The two monsters stand 1 apart on x, so identical moves keep the tip exactly one
            // unit right of the hand on every frame.
            Assert.True(Vector3.Distance(hand.position + Vector3.right, tip.position) < 0.001f);
            highest = Mathf.Max(highest, tip.position.y);
        }
        // Rising above the head shows that the legs were lifted like arms.
        Assert.True(highest > Bone(beast, "Head").position.y);
    }

    [Fact]
    public void Planted_leg_swings_about_its_top_which_stays_on_the_body()
    {
        Enemy m = Level.Monster("Stalk", Vector3.zero);
        Transform hips = Bone(m, "Hips"), leg = Bone(m, "Leg_L"), top = Bone(m, "Foot_L");
        // Flipping the leg 180° about z and moving it down turns the chain upside down, so Foot_L
        // is the end at the top of the leg.
        leg.localPosition = new Vector3(-0.12f, -0.95f, 0f);
        leg.localRotation = Quaternion.Euler(0f, 0f, 180f);
        Vector3 atRest = hips.InverseTransformPoint(top.position);

        Level.Fire(new Vector3(0f, 1f, -3f), new Vector3(0f, 1f, 0f));
        float drift = 0f, swing = 0f;
        for (int f = 0; f < 60; f++)
        {
            Engine.Frame(1f / 30f);
            drift = Mathf.Max(drift, Vector3.Distance(atRest, hips.InverseTransformPoint(top.position)));
            swing = Mathf.Max(swing, Quaternion.Angle(Quaternion.Euler(0f, 0f, 180f), leg.localRotation));
        }

        Assert.True(swing > 5f);
        // The leg must turn by more than 5° while its top moves less than a millimetre relative to
        // the hips.
        Assert.True(drift < 0.001f, $"the leg's top left the body by {drift:F3} m");
    }

    [Fact]
    public void Rest_pose_that_shrinks_the_model_is_rejected_and_the_dance_goes_on()
    {
        Enemy m = Level.Monster("Folded", Vector3.zero);
        Transform hips = Bone(m, "Hips");
        Transform[] bound = { hips, Bone(m, "Spine"), Bone(m, "Head"), Bone(m, "Leg_L") };
        // folded turns the hips' world frame 80° about x in place, so bind poses built from it
        // describe a rest pose bent that far, with zero-size bounds.
        Matrix4x4 folded = Matrix4x4.TRS(hips.position, Quaternion.Euler(80f, 0f, 0f), Vector3.one) * hips.worldToLocalMatrix;
        var skin = Bone(m, "Visuals").gameObject.AddComponent<SkinnedMeshRenderer>();
        skin.bones = bound;
        skin.sharedMesh = new Mesh
        {
            bindposes = Array.ConvertAll(bound, b => (folded * b.localToWorldMatrix).inverse),
            bounds = new Bounds(hips.position, Vector3.zero),
        };

        float arm = Turns(hips.position, Bone(m, "Arm_L"))[0];

        Assert.Contains(Warnings, w => w.Contains("rest pose reset rejected"));
        Assert.True(arm > 20f);
        // The hips stay within 1° of upright, so the folded rest pose was not applied, while the
        // arm still turns more than 20°.
        Assert.True(Vector3.Angle(hips.up, Vector3.up) < 1f);
    }

    [Fact]
    public void Bone_log_lists_each_dancers_bones_and_key_only_when_turned_on()
    {
        var log = new List<string>();
        void Dance(string name)
        {
            Plugin.Log.LogEvent += (_, e) => log.Add(e.Data.ToString());
            Turns(Level.Monster(name, Vector3.zero).CenterTransform.position);
        }
        Dance("Quiet");
        Assert.DoesNotContain(log, l => l.Contains("[Dance]"));

        string cfg = Path.Combine(Folder, "BepInEx", "config", Plugin.Guid + ".cfg");
        // Turning DebugLogBones on in the file and reloading makes the next dancer log its root
        // and each driven bone with its key and scene path.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("DebugLogBones = false", "DebugLogBones = true"));
        Level.Load(Folder);
        Dance("Loud");
        Assert.Contains(log, l => l.StartsWith("[Dance] Loud [Loud] root="));
        Assert.Contains(log, l => l.Contains("ArmR d0  Enemy - Loud(Clone)/Visuals/Rig/Hips/Spine/Arm_R"));
    }

    [Fact]
    public void Monster_without_bind_poses_dances_from_the_loaded_assets_rest_pose_and_gets_its_own_back()
    {
        Plugin.Duration.Value = 2f;
        Enemy asset = Level.Monster("Twin", Vector3.zero);
        // Taking the monster off the spawned list and making it an asset named "Enemy - Twin"
        // makes it the loaded asset for Twin, captured while its spine is still unbent.
        EnemyDirector.instance.enemiesSpawned.Remove(asset.EnemyParent);
        asset.EnemyParent.name = "Enemy - Twin";
        Engine.MakeAsset(asset.EnemyParent.gameObject);
        Enemy twin = Level.Monster("Twin", new Vector3(-1f, 0f, 0f)), other = Level.Monster("Other", new Vector3(1f, 0f, 0f));
        Transform twinSpine = Bone(twin, "Spine"), otherSpine = Bone(other, "Spine");
        // Both spines are bent 50° only after the asset was made, so Twin's current pose differs
        // from its asset's rest pose.
        Quaternion bent = twinSpine.localRotation = otherSpine.localRotation = Quaternion.Euler(50f, 0f, 0f);

        Level.ThrowGrenade(Vector3.zero);
        Level.Run(3.5f);
        Assert.True(Dances(twin) && Dances(other));
        // During the dance Twin's spine takes the asset's identity rotation, while Other's spine
        // keeps its own bend.
        Assert.True(Quaternion.Angle(Quaternion.identity, twinSpine.localRotation) < 0.5f);
        Assert.True(Quaternion.Angle(bent, otherSpine.localRotation) < 0.5f);

        Level.Run(2f);
        Assert.False(Dances(twin));
        Assert.True(Quaternion.Angle(bent, twinSpine.localRotation) < 0.5f);
    }
}
