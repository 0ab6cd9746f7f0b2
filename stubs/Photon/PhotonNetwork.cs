// Stand-in for Photon's networking client: single player until the host opens a room; in a room this
// process is one client among actor numbers 1..N. RaiseEvent hands an event straight to this client's
// EventReceived handlers when this client is among its receivers, and to nobody else.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
        public static readonly SendOptions SendUnreliable = new SendOptions();
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        public int ActorNumber;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        internal void Deliver(EventData e) => EventReceived?.Invoke(e);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static bool InRoom { get; private set; }
        public static bool IsMasterClient => InRoom && LocalPlayer.ActorNumber == masterActor;
        public static Player LocalPlayer { get; private set; } = new Player { ActorNumber = 1 };
        static int masterActor = 1;

        // The host's own call (not Photon's): opens a room of playerCount players, this client actor 1.
        public static void HostOpenRoom(int playerCount, bool isMaster = true)
        {
            InRoom = true;
            LocalPlayer = new Player { ActorNumber = 1 };
            masterActor = isMaster ? 1 : 2;
        }

        // The host's own call: back to single player.
        public static void HostLeaveRoom() => InRoom = false;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            int me = LocalPlayer.ActorNumber;
            bool toMe = options.TargetActors != null ? options.TargetActors.Contains(me)
                : options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (toMe) NetworkingClient.Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = me });
            return true;
        }
    }

    // Stand-in for Photon's network identity of an object.
    public class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID;
    }
}

namespace Photon.Voice.Unity
{
    // Stand-in for Photon Voice's speaker component; HuskVisual imports the namespace, nothing calls it.
    public class Speaker : UnityEngine.MonoBehaviour
    {
    }
}
