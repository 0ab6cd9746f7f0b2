/*
 * Routes the director's network events, whose codes lie in a fixed byte range, either through
 * Photon room events or, outside a room, straight back into the director as if the local actor had
 * sent them. TryHook subscribes once to incoming events, and OnEvent drops other codes before
 * handing code, payload and sender actor number to NeradaDirector.OnNet. All, ToMaster and ToActor
 * differ only in receiver options, and the last two always send reliably.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace VashtaNerada
{
    // The director's link to the other players: events 171 to 183 over Photon, or straight back in single player.
    internal static class Net
    {
        const byte FirstCode = 171, LastCode = 183;
        static bool hooked;

        /// <summary>
        /// Outside a room this is true, so the single player acts as host.
        /// </summary>
        public static bool IsHost => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

        public static void TryHook()
        {
            // The flag is set before subscribing, so later calls add no second handler, which
            // would deliver every event twice.
            if (hooked) return;
            hooked = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        static void OnEvent(EventData e)
        {
            // Events without a live director are dropped, not queued.
            if (e.Code < FirstCode || e.Code > LastCode || !NeradaDirector.Instance) return;
            NeradaDirector.Instance.OnNet(e.Code, e.CustomData, e.Sender);
        }

        public static void All(byte code, object data, bool reliable)
            => Send(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.All }, reliable);

        public static void ToMaster(byte code, object data)
            => Send(code, data, new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, true);

        public static void ToActor(int actor, byte code, object data)
            => Send(code, data, new RaiseEventOptions { TargetActors = new[] { actor } }, true);

        static void Send(byte code, object data, RaiseEventOptions options, bool reliable)
        {
            // Here the target group and the reliable flag are ignored, and delivery happens
            // synchronously inside the send call.
            if (!PhotonNetwork.InRoom)
            {
                // single player: this client is every receiver
                if (NeradaDirector.Instance) NeradaDirector.Instance.OnNet(code, data, PhotonNetwork.LocalPlayer.ActorNumber);
                return;
            }
            PhotonNetwork.RaiseEvent(code, data, options, reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
        }
    }
}
