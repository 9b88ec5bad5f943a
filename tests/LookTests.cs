/*
 * Checks the grenade's looks. Six fuse segments burn from the top down while a spark rides the
 * burning tip, and all of them return once the grenade has gone off. The player's camera holds its
 * direction through a dance and turns again after it.
 */
using DistractionGrenade;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class LookTests : Round
{
    [Fact]
    public void Fuse_burns_down_from_its_tip_and_is_whole_again_once_the_grenade_went_off()
    {
        Transform fuse = Level.ThrowGrenade(Vector3.zero).transform.Find("Fuse");
        Transform Seg(int i) => fuse.Find("Seg " + i);

        Level.Run(1.2f);
        // Seg 3 is half burnt: its base stays put and the spark sits at its tip.
        Assert.Equal(0.0036f, Seg(3).localScale.y, 4);
        Assert.Equal(0.0396f, Seg(3).localPosition.y, 4);
        Assert.Equal(0.0432f, fuse.Find("Spark").localPosition.y, 4);

        Level.Run(0.3f);
        for (int i = 0; i < 6; i++)
        {
            Assert.Equal(i < 3, Seg(i).gameObject.activeSelf);
            // Segment i is centred at 0.006 + i × 0.012, so seg 2 ends at 0.036, which is where
            // the spark now sits.
            if (i < 3) Assert.Equal(0.006f + i * 0.012f, Seg(i).localPosition.y, 4);
        }
        Assert.Equal(0.036f, fuse.Find("Spark").localPosition.y, 4);

        Level.Run(1.6f);
        for (int i = 0; i < 6; i++)
        {
            Assert.True(Seg(i).gameObject.activeSelf);
            Assert.Equal(0.006f, Seg(i).localScale.y, 5);
            Assert.Equal(0.006f + i * 0.012f, Seg(i).localPosition.y, 5);
        }
        Assert.False(fuse.Find("Spark").gameObject.activeSelf);
    }

    [Fact]
    public void Camera_stays_where_it_looked_through_the_dance_and_turns_again_after()
    {
        Plugin.Duration.Value = 2f;
        Level.Player(Vector3.zero);
        Transform camera = Camera.main.transform;
        Level.ThrowGrenade(new Vector3(1f, 0f, 0f));

        Level.Run(3.1f);
        Quaternion held = camera.rotation;
        // Duration 2 keeps the dance running from about 3 s to about 5 s, so at 4.6 s the camera
        // must not have turned, and by 5.6 s it is free again.
        Level.Run(1.5f);
        Assert.Equal(0f, Quaternion.Angle(held, camera.rotation), 2);

        Level.Run(1f);
        Assert.True(Quaternion.Angle(held, camera.rotation) > 10f);
    }
}
