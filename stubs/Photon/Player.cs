// Stand-in for Photon's Player (Photon can't be had here).
namespace Photon.Realtime;

public class Player
{
    internal Player(int actorNumber, bool isLocal)
    {
        ActorNumber = actorNumber;
        IsLocal = isLocal;
    }

    public int ActorNumber { get; }
    public bool IsLocal { get; }
}
