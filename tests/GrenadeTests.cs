/*
 * Checks who a grenade or a gun bullet affects. A grenade at the origin holds monsters inside its
 * radius (default 6, so 2 is in and 8 is out) with a stun, a dance, a disabled hurt collider and a
 * kinematic body. A monster without stun state is frozen and its navigation stopped. A gun hit
 * dances for GunDuration, falling back to Duration, and a miss does nothing.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using DistractionGrenade;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

public class GrenadeTests : Round
{
    [Fact]
    public void Grenade_holds_and_disarms_a_monster_in_range_and_leaves_one_outside()
    {
        Enemy near = Level.Monster("Near", new Vector3(2f, 0f, 0f));
        Enemy far = Level.Monster("Far", new Vector3(8f, 0f, 0f));
        Level.ThrowGrenade(Vector3.zero);
        Level.Run(3.5f);

        Assert.True(Dances(near));
        Assert.True(near.StateStunned.stunTimer > 0f);
        Assert.False(Bone(near, "Hurt Collider").GetComponent<HurtCollider>().playerLogic);
        Assert.True(near.Rigidbody.rb.isKinematic);
        Assert.False(Dances(far));
        Assert.Equal(0f, far.StateStunned.stunTimer);
    }

    [Fact]
    public void Grenade_freezes_a_monster_without_stun_state_and_stops_its_navigation()
    {
        Enemy monster = Level.Monster("Frozen", new Vector3(2f, 0f, 0f), stunnable: false);
        Level.ThrowGrenade(Vector3.zero);
        while (!Dances(monster) && Time.time < 4f) Engine.Frame(1f / 30f);
        Assert.True(monster.NavMeshAgent.StopTimer > 0f);
        // Sixty frames at 1/30 s span two seconds, and the freeze timer must stay positive through
        // all of them.
        for (int i = 0; i < 60; i++)
        {
            Engine.Frame(1f / 30f);
            Assert.True(monster.FreezeTimer > 0f, "thawed at " + Time.time);
        }
    }

    [Fact]
    public void Grenade_with_nobody_in_range_broadcasts_nothing()
    {
        var debug = new List<string>();
        Plugin.Log.LogEvent += (_, e) => { if (e.Level == LogLevel.Debug) debug.Add(e.Data.ToString()); };
        Enemy far = Level.Monster("Far", new Vector3(8f, 0f, 0f));
        Level.ThrowGrenade(Vector3.zero);
        Level.Run(3.5f);

        // FindObjectsOfTypeAll also finds inactive objects, so no driver was made anywhere.
        Assert.Empty(Resources.FindObjectsOfTypeAll<DanceDriver>());
        Assert.Equal(0f, far.StateStunned.stunTimer);
        Assert.Contains(debug, m => m.Contains("nobody in range"));
    }

    [Fact]
    public void Gun_hit_dances_for_GunDuration_or_for_Duration_when_that_is_not_positive()
    {
        Enemy monster = Level.Monster("Shot", new Vector3(0f, 0f, 5f));
        void DancesFor(float seconds)
        {
            Level.Fire(Vector3.zero, new Vector3(0f, 1f, 5f));
            // Checks 0.1 s before the expected end of the dance and again 0.1 s after it.
            Level.Run(seconds - 0.1f);
            Assert.True(Dances(monster));
            Level.Run(0.2f);
            Assert.False(Dances(monster));
        }
        Plugin.GunDuration.Value = 2f;
        DancesFor(2f);
        // A GunDuration of zero makes the hit fall back to Duration, here 3 s.
        Plugin.GunDuration.Value = 0f;
        Plugin.Duration.Value = 3f;
        DancesFor(3f);
    }

    [Fact]
    public void Gun_miss_does_nothing()
    {
        Enemy monster = Level.Monster("Missed", new Vector3(0f, 0f, 5f));
        Level.Fire(Vector3.zero, new Vector3(0f, 1f, 5f), bulletHit: false);
        Level.Run(0.5f);
        Assert.False(Dances(monster));
        Assert.Equal(0f, monster.StateStunned.stunTimer);
    }
}
