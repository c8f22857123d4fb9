// Stand-in for Photon's SendOptions (Photon can't be had here).
namespace ExitGames.Client.Photon;

public struct SendOptions
{
    public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

    public bool Reliability;
}
