/*
 * Covers a monster's dance from start to end, and the player's lock while dancing. The end of a
 * dance must restore each visual bone's local pose, the hurt collider, the rigidbody and the
 * music. A second hit restarts the timing without adding a music source, the music is seeked by
 * the shared clock, and on the player only ANIM bones may move.
 */
using System.Linq;
using DistractionGrenade;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

public class DanceTests : Round
{
    [Fact]
    public void Dance_ends_with_the_pose_colliders_body_and_music_as_before()
    {
        Plugin.Duration.Value = 2f;
        Enemy monster = Level.Monster("Dancer", new Vector3(2f, 0f, 0f));
        Transform visuals = Bone(monster, "Visuals");
        Transform[] bones = visuals.GetComponentsInChildren<Transform>();
        var before = bones.Select(b => (b.localRotation, b.localPosition)).ToArray();
        Level.ThrowGrenade(Vector3.zero);
        // With Duration 2 the dance ends about two seconds after the roughly three-second fuse, so
        // it is still running at 4 s and over at 5.5 s.
        Level.Run(4f);
        AudioSource music = visuals.GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        Assert.NotEqual(before, bones.Select(b => (b.localRotation, b.localPosition)).ToArray());

        Level.Run(1.5f);
        Assert.Equal(before, bones.Select(b => (b.localRotation, b.localPosition)).ToArray());
        Assert.True(Bone(monster, "Hurt Collider").GetComponent<HurtCollider>().playerLogic);
        Assert.False(monster.Rigidbody.rb.isKinematic);
        // The music source may be destroyed by now, and Unity's overloaded null check lets a
        // destroyed source pass as well.
        Assert.False(music != null && music.isPlaying);
        Assert.Null(visuals.GetComponent<DanceEarlyReset>());
        Assert.False(Dances(monster));
    }

    [Fact]
    public void Repeat_throw_while_dancing_restarts_the_timing_with_one_music_source()
    {
        Plugin.Duration.Value = 4f;
        Enemy monster = Level.Monster("Dancer", new Vector3(2f, 0f, 0f));
        Level.ThrowGrenade(Vector3.zero);
        Level.Run(1.5f);
        Level.ThrowGrenade(Vector3.zero);
        // The first grenade's dance would end near 7 s. The second grenade goes off about 1.5 s
        // later and pushes the end to near 8.5 s, so the monster still dances at 7.5 s and has
        // stopped by 9 s.
        Level.Run(6f);
        Assert.True(Dances(monster));
        Assert.Single(Bone(monster, "Visuals").GetComponentsInChildren<AudioSource>());
        Level.Run(1.5f);
        Assert.False(Dances(monster));

        // A gun hit late in a new grenade dance restarts it for the shorter GunDuration; the hold
        // is renewed at once and still outlasts the dance.
        Plugin.GunDuration.Value = 2f;
        Level.ThrowGrenade(Vector3.zero);
        // Thrown at about 9 s, this grenade dances from about 12 s to 16 s. The hit at 15.3 s
        // restarts a 2 s dance, so it still runs at 17.2 s and is over at 17.4 s.
        Level.Run(6.3f);
        Level.Fire(new Vector3(2f, 1f, -5f), new Vector3(2f, 1f, 0f));
        Level.Run(1.9f);
        Assert.True(Dances(monster));
        Level.Run(0.2f);
        Assert.False(Dances(monster));
        Assert.True(monster.StateStunned.stunTimer > 0f);
    }

    [Fact]
    public void Music_starts_where_the_shared_clock_says()
    {
        PhotonNetwork.JoinRoom(1, 1, 1000.0);
        Enemy monster = Level.Monster("Dancer", new Vector3(2f, 0f, 0f));
        double start = DanceNet.Now - 5.0;
        DanceDriver.Begin(Bone(monster, "Visuals").gameObject, 10f, start, monster, null);
        AudioSource music = Bone(monster, "Visuals").GetComponent<AudioSource>();
        Assert.True(music.isPlaying);
        // Five seconds after the start, with a 3.713 s clip, the source must sit at 5 % 3.713 =
        // 1.287 s, to three decimals.
        Assert.Equal((float)((DanceNet.Now - start) % Plugin.DanceClip.length), music.time, 3);
    }

    [Fact]
    public void Local_player_is_locked_and_only_its_ANIM_bones_move()
    {
        Plugin.Duration.Value = 2f;
        PlayerAvatar player = Level.Player(Vector3.zero);
        Transform eye = Bone(player, "Eye Glow"), arm = Bone(player, "ANIM ARM L");
        Transform sleeve = Level.Limb("Sleeve Arm L", Bone(player, "ANIM BODY"), new Vector3(-0.2f, 0.35f, 0f), new Vector3(0f, -0.3f, 0f));
        var (eyeRot, eyePos, armRot) = (eye.localRotation, eye.localPosition, arm.localRotation);
        Level.ThrowGrenade(new Vector3(1f, 0f, 0f));
        // At 4.8 s the grenade 1 unit away has gone off and its 2 s dance is still running.
        Level.Run(4.8f);

        PlayerController controller = PlayerController.instance;
        Assert.True(controller.InputDisableTimer > 0f);
        Assert.Equal(0f, controller.OverrideSpeedMultiplier);
        Assert.True(controller.OverrideSpeedTimer > 0f);
        Assert.True(player.physGrabber.GrabDisableTimer > 0f);
        Assert.NotNull(Camera.main.GetComponent<DanceCamera>());
        Assert.Equal((eyeRot, eyePos), (eye.localRotation, eye.localPosition));
        // Sleeve Arm L hangs under ANIM BODY and has an arm-like name, yet it must stay unturned
        // while ANIM ARM L turns.
        Assert.Equal(Quaternion.identity, sleeve.localRotation);
        Assert.NotEqual(armRot, arm.localRotation);
    }
}
