// Stand-in for the Photon networking library (PUN): a room, its players and events, all inside this
// one process. Nothing leaves the machine; tests and the example play the other clients by handing
// events to LoadBalancingClient.Receive. Not Photon itself.
using System;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability;
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class Player
    {
        public int ActorNumber { get; }

        public Player(int actorNumber) => ActorNumber = actorNumber;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // Stub-only: an event arriving from the network (or from RaiseEvent to this client).
        public void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        // Plain fields so Instantiate copies them with the rest of a prefab.
        public int ViewID;
    }

    public static class PhotonNetwork
    {
        private static double timeOffset;

        // One client for the whole process; it outlives Disconnect so handlers stay subscribed.
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static bool IsConnected { get; private set; }
        public static bool InRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(-1);
        public static Player MasterClient { get; private set; }
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;

        // The room clock: the same engine time, shifted by what the host gave JoinRoom.
        public static double Time => UnityEngine.Time.timeAsDouble + (IsConnected ? timeOffset : 0);

        // ---- host controls (stub-only) ----

        public static void JoinRoom(int localActor, int masterActor, double timeOffset = 0)
        {
            IsConnected = InRoom = true;
            LocalPlayer = new Player(localActor);
            MasterClient = masterActor == localActor ? LocalPlayer : new Player(masterActor);
            PhotonNetwork.timeOffset = timeOffset;
        }

        public static void Disconnect()
        {
            IsConnected = InRoom = false;
            LocalPlayer = new Player(-1);
            MasterClient = null;
            timeOffset = 0;
        }

        // ---- events ----

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            // There are no remote clients here, so only a copy meant for this client is delivered.
            var to = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            if (to == ReceiverGroup.All || (to == ReceiverGroup.MasterClient && IsMasterClient))
                NetworkingClient.Receive(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
            return true;
        }
    }
}
