/*
 * Runs in a multiplayer round to check the dance event with code 173. A grenade thrown by the
 * master must reach its monster through exactly one received event, leaving one driver and one
 * music source. Events from another sender, or with a duration that is not a float, must be
 * dropped.
 */
using DistractionGrenade;
using Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace Tests;

public class NetworkTests : Round
{
    public NetworkTests() : base(multiplayer: true)
    {
    }

    [Fact]
    public void Master_grenade_dances_through_its_own_event_once()
    {
        DanceNet.Init();
        Enemy monster = Level.Monster("Gnome", Vector3.zero);
        int events = 0;
        void Count(EventData e) => events += e.Code == 173 ? 1 : 0;
        PhotonNetwork.NetworkingClient.EventReceived += Count;

        Level.ThrowGrenade(new Vector3(1f, 0f, 0f));
        Level.Run(3.2f);
        PhotonNetwork.NetworkingClient.EventReceived -= Count;

        Assert.Equal(1, events);
        DanceDriver driver = Assert.Single(monster.transform.root.GetComponentsInChildren<DanceDriver>());
        Assert.Single(driver.GetComponentsInChildren<AudioSource>());
        // The default Duration is 10 s, so a stun still above 9 s was set for the full dance.
        Assert.True(monster.StateStunned.stunTimer > 9f);
    }

    [Fact]
    public void Events_from_another_client_or_with_a_bad_payload_are_dropped()
    {
        DanceNet.Init();
        Enemy monster = Level.Monster("Gnome", Vector3.zero);
        void Send(int sender, object duration) => PhotonNetwork.NetworkingClient.Receive(new EventData
        {
            Code = 173,
            Sender = sender,
            CustomData = new object[] { duration, PhotonNetwork.Time, new[] { 0 }, new int[0] },
        });

        Send(2, 10f);
        Send(1, "10");
        Level.Run(0.5f);

        Assert.False(Dances(monster));
        Assert.Equal(0f, monster.StateStunned.stunTimer);
        // Two events are dropped, but exactly one warning of this kind appears.
        Assert.Single(Warnings, w => w.Contains("Bad dance event"));
    }
}
