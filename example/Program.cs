/*
 * Runs a scripted round through the stub engine and prints what each effect left behind. Level
 * builds the scene and advances the clock. Every reading is taken from live objects: bone
 * rotations, timers, active flags and the DanceDriver components found by Resources. The monsters,
 * the player and the bones' rest poses are captured before the grenade is thrown, so each later
 * figure is a difference from that starting state. The grenade goes off first, then the dance is
 * left to finish, and only after that is the gun fired. This order keeps the two effects' readings
 * apart.
 */
using System;
using System.IO;
using System.Linq;
using DistractionGrenade;
using UnityEngine;

namespace Example;

// ---- the example ----------------------------------------------------------------------------
//
// Plays one short round: a grenade goes off between a monster and the local player, then the gun
// hits a second monster that stood out of the grenade's reach. Prints what it sees.

public static class Program
{
    public static void Main(string[] args)
    {
        // The flag may appear anywhere among the arguments; without it Level.Load builds a
        // single-player scene.
        bool multiplayer = args.Contains("--multiplayer");
        Level.Load(Directory.GetCurrentDirectory(), multiplayer);
        Console.WriteLine(multiplayer ? "As the master client in a room." : "Single-player.");

        Enemy near = Level.Monster("Bopper", new Vector3(2f, 0f, 0f));
        Enemy far = Level.Monster("Stomper", new Vector3(12f, 0f, 0f), stunnable: false);
        PlayerAvatar player = Level.Player(new Vector3(-1f, 0f, 0f));
        Transform camera = Camera.main.transform;
        Transform arm = Bone(near, "Arm_R"), leg = Bone(near, "Leg_L"), hips = Bone(near, "Hips");
        // Rest rotations and the hip position are stored before anything runs. The later
        // Quaternion.Angle and distance figures then show how far the dance moved each bone and
        // how close it came back.
        Quaternion armRest = arm.localRotation, legRest = leg.localRotation, hipsRest = hips.localRotation;
        Vector3 hipsAt = hips.localPosition;

        ItemGrenade grenade = Level.ThrowGrenade(new Vector3(0f, 0.1f, 0f));
        Transform fuse = grenade.transform.Find("Fuse");
        Console.WriteLine($"Pin pulled; the fuse burns for {grenade.tickTime} s.");
        for (int second = 1; second <= 3; second++)
        {
            // Steps of 1, 1 and 0.9 s end the loop 2.9 s after the throw. With the stub's default
            // tickTime of 3 s, all three prints come before the bang. The 0.2 s run that follows
            // is the step that crosses the fuse time.
            Level.Run(second < 3 ? 1f : 0.9f);
            // Counts how many of the children Seg 0 to Seg 5 under Fuse are still active, so the
            // count falls as the fuse burns.
            int left = Enumerable.Range(0, 6).Count(i => fuse.Find("Seg " + i).gameObject.activeSelf);
            Console.WriteLine($"  {Time.time:F1} s: {left} of 6 fuse segments left, spark at {fuse.Find("Spark").localPosition.y * 1000f:F0} mm");
        }
        Level.Run(0.2f);
        // The camera's yaw is taken right after the bang. The mid-dance print can then show
        // whether the camera was held at that angle.
        float view = camera.eulerAngles.y;
        Console.WriteLine($"Bang: confetti {(Resources.FindObjectsOfTypeAll<ConfettiBurst>().Any(c => c.gameObject.activeInHierarchy) ? "flies" : "missing")}.");
        Dancers();

        // Four seconds into the dance, so the bone angles, the stun timer and the player's lock
        // timers should still read non-zero.
        Level.Run(4f);
        Console.WriteLine("Mid-dance:");
        Console.WriteLine($"  Bopper's right arm turned {Quaternion.Angle(armRest, arm.localRotation):F0} deg, left leg {Quaternion.Angle(legRest, leg.localRotation):F0} deg, hips {Quaternion.Angle(hipsRest, hips.localRotation):F0} deg");
        Console.WriteLine($"  Bopper held: stunned for {near.StateStunned.stunTimer:F1} s, body kinematic {near.Rigidbody.rb.isKinematic}, harms players {near.EnemyParent.GetComponentInChildren<HurtCollider>().playerLogic}");
        Console.WriteLine($"  Player locked: input {PlayerController.instance.InputDisableTimer:F1} s, speed x{PlayerController.instance.OverrideSpeedMultiplier} for {PlayerController.instance.OverrideSpeedTimer:F1} s, grabbing {player.physGrabber.GrabDisableTimer:F1} s, camera held at {camera.eulerAngles.y:F1} deg (was {view:F1}) while the mouse moves");

        // Seven more seconds, eleven after the bang, so the print shows what the end of the dance
        // restored: bone poses, HurtCollider.playerLogic, the rigidbody and the camera.
        Level.Run(7f);
        Console.WriteLine($"After the dance: arm back {Quaternion.Angle(armRest, arm.localRotation):F1} deg off, hips {Vector3.Distance(hipsAt, hips.localPosition) * 1000f:F1} mm off, harms players again {near.EnemyParent.GetComponentInChildren<HurtCollider>().playerLogic}, body kinematic {near.Rigidbody.rb.isKinematic}, camera free (now {camera.eulerAngles.y:F1} deg)");
        Dancers();

        Console.WriteLine("The Distracto Gun fires at Stomper:");
        // The shot starts at (8, 1, 0) and aims at Stomper's centre. It therefore hits the monster
        // that the grenade left alone, and the gun's effect can be seen on its own.
        Level.Fire(new Vector3(8f, 1f, 0f), far.CenterTransform.position);
        Level.Run(0.1f);
        Dancers();
        Console.WriteLine($"  Stomper frozen for {far.FreezeTimer:F1} s, navigation stopped {far.NavMeshAgent.StopTimer:F1} s");
        // Runs for exactly the configured gun duration, so the last Dancers call shows the state
        // once that time has passed.
        Level.Run(Plugin.GunDuration.Value);
        Dancers();
    }

    /// <summary>
    /// Inactive objects are searched too. First throws InvalidOperationException if the rig has no
    /// bone of that name.
    /// </summary>
    private static Transform Bone(Enemy enemy, string name) =>
        enemy.EnemyParent.GetComponentsInChildren<Transform>(true).First(t => t.name == name);

    private static void Dancers()
    {
        // FindObjectsOfTypeAll leaves out destroyed objects, so only drivers that still exist are
        // listed, each by its parent's name.
        var dancing = Resources.FindObjectsOfTypeAll<DanceDriver>().Select(d => d.transform.parent.name).ToArray();
        Console.WriteLine(dancing.Length == 0 ? "  Nobody dances." : "  Dancing: " + string.Join(", ", dancing));
    }
}
