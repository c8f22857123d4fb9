// Stand-in for Photon's RaiseEventOptions, ReceiverGroup and EventCaching (Photon can't be had here).
namespace Photon.Realtime;

public class RaiseEventOptions
{
    public ReceiverGroup Receivers { get; set; }
    public EventCaching CachingOption { get; set; }
}

public enum ReceiverGroup
{
    Others,
    All,
    MasterClient,
}

public enum EventCaching
{
    DoNotCache,
    AddToRoomCache,
    RemoveFromRoomCache,
}
