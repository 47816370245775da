// Ersättning (stand-in) för Photon PUN 2: ExitGames.Client.Photon, Photon.Realtime och Photon.Pun,
// bara det som pluginet anropar. Inget nätverk: RaiseEvent skriver ut det som skickas, och värden
// lämnar mottagna event med LoadBalancingClient.OnEvent.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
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
    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;
        public int ActorNumber { get; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;
        // Värdens del: ett event från en annan klient kommer fram.
        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient;
        public static bool InRoom;
        public static bool IsMasterClient;

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            var content = eventContent is int[] values ? "{" + string.Join(", ", values) + "}" : eventContent;
            Debug.Log($"Photon skickar event {eventCode} {content} till {raiseEventOptions.Receivers}");
            return InRoom;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public static PhotonView Find(int viewID) => FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }
}
