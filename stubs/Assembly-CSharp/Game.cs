// Stand-in for the game's own code (the game can't be had here): the director that holds the player
// list, the SemiFunc helpers that read it, and the rooms. Built as Assembly-CSharp.dll, which the
// plug-in reads with Cecil.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    /// How many players the game itself counts, through its own helper call.
    public int PlayerCount;

    private void Awake() => instance = this;
    private void Update() => PlayerCount = SemiFunc.PlayerGetAll().Count;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;

    public static List<PlayerAvatar> PlayerGetAll() => GameDirector.instance.PlayerList;

    public static PlayerAvatar PlayerGetNearestPlayerAvatarWithinRange(float range, Vector3 position)
    {
        PlayerAvatar nearest = null;
        foreach (PlayerAvatar player in PlayerGetAll())
        {
            float distance = Vector3.Distance(player.transform.position, position);
            if (!player.isDisabled && distance <= range)
            {
                nearest = player;
                range = distance;
            }
        }
        return nearest;
    }

    /// Null unless that player is in the level.
    public static PlayerAvatar PlayerAvatarGetFromSteamID(string steamID) =>
        GameDirector.instance.PlayerList.Find(player => player.steamID == steamID);

    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    /// Turns a player's head towards a point for a while.
    public static void PlayerEyesOverride(PlayerAvatar _player, Vector3 position, float time, GameObject obj) =>
        _player.playerAvatarVisuals.headLookAtTransform.position = position;
}

public class RoomVolume : MonoBehaviour
{
    public bool Truck;
    public bool Extraction;
}

public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new();
    public PlayerAvatar player;
    public bool inTruck;
    public bool inExtractionPoint;

    private void Update()
    {
        CurrentRooms.Clear();
        foreach (Collider c in Physics.OverlapSphere(transform.position + Vector3.up * 0.5f, 0.25f, ~0, QueryTriggerInteraction.Collide))
        {
            RoomVolume room = c.GetComponentInParent<RoomVolume>();
            if (room != null && !CurrentRooms.Contains(room)) CurrentRooms.Add(room);
        }
        inTruck = CurrentRooms.Exists(r => r.Truck);
        inExtractionPoint = CurrentRooms.Exists(r => r.Extraction);
    }
}

/// Heals every player standing in the truck, once a second.
public class TruckHealer : MonoBehaviour
{
    public int HealAmount = 10;
    private float next;

    private void Update()
    {
        if (Time.time < next) return;
        next = Time.time + 1f;
        foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            if (!player.isDisabled && player.RoomVolumeCheck != null && player.RoomVolumeCheck.inTruck)
                player.playerHealth.HealOther(HealAmount, true);
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public Vector3 centerPoint;

    private void Awake()
    {
        rb = GetComponent<Rigidbody>();
        centerPoint = transform.position;
    }

    private void Update() => centerPoint = transform.position;
}
