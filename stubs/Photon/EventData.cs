// Stand-in for Photon's EventData (Photon can't be had here).
namespace ExitGames.Client.Photon;

public class EventData
{
    public byte Code { get; set; }
    public int Sender { get; set; }
    public object CustomData { get; set; }
}
