// Stand-in for Photon's PhotonNetwork (Photon can't be had here).
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun;

public static class PhotonNetwork
{
    private static PhotonHandler handler;

    public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

    public static bool InRoom => NetworkingClient.InRoom;

    // Offline (not in a room) this client counts as the master.
    public static bool IsMasterClient
    {
        get
        {
            // Out of a room this gives true, but PUN gives true there only in offline mode.
            if (!NetworkingClient.InRoom)
                return true;
            Player master = NetworkingClient.MasterClient;
            return master != null && master.IsLocal;
        }
    }

    public static Player MasterClient => NetworkingClient.InRoom ? NetworkingClient.MasterClient : null;

    public static Player LocalPlayer => NetworkingClient.LocalPlayer;

    public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
    {
        // PUN also refuses event codes of 200 and up; this stub does not.
        if (!NetworkingClient.InRoom)
            return false;
        return NetworkingClient.OpRaiseEvent(eventCode, eventContent, raiseEventOptions, sendOptions);
    }

    public static void JoinRoom(string roomName)
    {
        if (handler == null)
        {
            var go = new GameObject("PhotonMono");
            UnityEngine.Object.DontDestroyOnLoad(go);
            handler = go.AddComponent<PhotonHandler>();
        }
        NetworkingClient.JoinRoom(roomName);
    }

    public static void LeaveRoom()
    {
        NetworkingClient.LeaveRoom();
    }
}
