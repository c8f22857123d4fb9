// Stand-in for Photon's RpcTarget (Photon can't be had here).
namespace Photon.Pun;

public enum RpcTarget
{
    All,
    Others,
    MasterClient,
    AllBuffered,
    OthersBuffered,
}
