/*
 * Checks the motion of a monster a grenade is holding. Across half a clip loop, sampled in twelve
 * equal frames, each hand stays more than 0.1 on its own side of the hips, and the motion repeats
 * every half loop.
 */
using DistractionGrenade;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class DanceDataTests : Round
{
    [Fact]
    public void Hands_dance_on_their_own_side_and_the_moves_repeat_every_half_loop()
    {
        Enemy monster = Level.Monster("Bopper", new Vector3(0f, 0f, 1f));
        Transform right = Bone(monster, "Hand_R"), left = Bone(monster, "Hand_L"), hips = Bone(monster, "Hips");
        Level.ThrowGrenade(Vector3.zero);
        Level.Run(3.1f);
        Assert.True(Dances(monster));

        float half = Plugin.DanceClip.length / 2f;
        var seen = new Vector3[12];
        for (int i = 0; i < seen.Length; i++)
        {
            Engine.Frame(half / seen.Length);
            seen[i] = right.position;
            Assert.True(right.position.x > hips.position.x + 0.1f, $"right hand crossed over at step {i}");
            Assert.True(left.position.x < hips.position.x - 0.1f, $"left hand crossed over at step {i}");
        }
        // Samples 0 and 3 are a quarter of the half loop apart, so a hand that stands still fails
        // here.
        Assert.True(Vector3.Distance(seen[0], seen[3]) > 0.2f);

        // seen[^1] was taken at the end of the half loop, so one more half loop must bring the
        // right hand back to that same spot.
        Engine.Frame(half);
        Assert.True(Vector3.Distance(seen[^1], right.position) < 0.001f);
    }
}
