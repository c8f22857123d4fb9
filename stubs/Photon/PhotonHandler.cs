// Stand-in for Photon's PhotonHandler (Photon can't be had here).
using UnityEngine;

namespace Photon.Pun;

public class PhotonHandler : MonoBehaviour
{
    // The engine calls this by name each frame, so events arrive during the frame step.
    private void Update()
    {
        PhotonNetwork.NetworkingClient.Service();
    }
}
