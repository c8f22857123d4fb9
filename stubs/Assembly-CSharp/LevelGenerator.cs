// Stand-in for the game's level generation (the game can't be had here): one small level, the same on
// every copy of the game, that the example and the tests both build from here.
using Photon.Pun;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    /// The view id of the level's scene object that networked proxies can anchor on.
    public const int AnchorViewID = 901;

    /// Builds the level: the host and a friend, the truck with its healer, an extraction point, a prop
    /// on a shelf in front of the host, the scene anchor and one enemy facing the host from 14 m.
    public static LevelGenerator Generate()
    {
        Instance = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        new GameObject("Game Director").AddComponent<GameDirector>();
        new GameObject("Enemy Director").AddComponent<EnemyDirector>();

        Box("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(60f, 1f, 60f), false);
        RoomVolume truck = Box("Truck", new Vector3(-10f, 1.5f, 0f), new Vector3(6f, 3f, 6f), true).AddComponent<RoomVolume>();
        truck.Truck = true;
        truck.gameObject.AddComponent<TruckHealer>();
        Box("Extraction Point", new Vector3(10f, 1.5f, 0f), new Vector3(4f, 3f, 4f), true).AddComponent<RoomVolume>().Extraction = true;

        SpawnPlayer("Host", new Vector3(0f, 0f, 0f), 1001, true);
        SpawnPlayer("Friend", new Vector3(-10f, 0f, 0f), 1002, false);

        GameObject prop = Box("Prop Vase", new Vector3(0f, 1.5f, 3f), new Vector3(0.4f, 0.4f, 0.4f), false);
        prop.layer = LayerMask.NameToLayer("PhysGrabObject");
        prop.AddComponent<Rigidbody>();
        prop.AddComponent<PhotonView>().ViewID = 902;
        prop.AddComponent<PhysGrabObject>();

        GameObject anchor = new("Level Anchor");
        anchor.transform.position = new Vector3(4f, 0f, 6f);
        anchor.AddComponent<PhotonView>().ViewID = AnchorViewID;
        Child(anchor, "Lamp", new Vector3(0f, 1.2f, 0f));

        SpawnEnemy(new Vector3(0f, 0f, 14f));
        Instance.Generated = true;
        return Instance;
    }

    private static GameObject Box(string name, Vector3 position, Vector3 size, bool trigger)
    {
        GameObject go = new(name);
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    private static void SpawnPlayer(string name, Vector3 position, int viewID, bool local)
    {
        GameObject go = new("Player - " + name) { tag = "Player", layer = LayerMask.NameToLayer("Player") };
        go.transform.position = position;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.radius = 0.3f;
        body.height = 1.8f;
        Rigidbody rb = go.AddComponent<Rigidbody>();
        rb.isKinematic = true;
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = viewID;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = name;
        avatar.steamID = "7656" + viewID;
        avatar.isLocal = local;
        avatar.isGrounded = true;
        avatar.photonView = view;

        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        avatar.playerHealth.photonView = view;
        avatar.tumble = go.AddComponent<PlayerTumble>();
        avatar.tumble.playerAvatar = avatar;
        avatar.tumble.photonView = view;
        avatar.tumble.rb = rb;
        avatar.tumble.colliders = new Collider[] { body };
        avatar.tumble.setup = true;
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        avatar.physGrabber.photonView = view;
        avatar.RoomVolumeCheck = go.AddComponent<RoomVolumeCheck>();
        avatar.RoomVolumeCheck.player = avatar;

        GameObject eyes = Child(go, "Camera", new Vector3(0f, 1.6f, 0f));
        avatar.localCamera = eyes.AddComponent<PlayerLocalCamera>();
        avatar.localCamera.playerAvatar = avatar;
        if (local)
        {
            eyes.tag = "MainCamera";
            eyes.AddComponent<Camera>();
        }
        avatar.PlayerVisionTarget = Child(go, "Vision Target", new Vector3(0f, 1.6f, 0f)).AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = avatar.PlayerVisionTarget.transform;
        avatar.PlayerVisionTarget.PlayerAvatar = avatar;
        avatar.PlayerVisionTarget.PhotonView = view;
        avatar.playerAvatarVisuals = Child(go, "Visuals", Vector3.zero).AddComponent<PlayerAvatarVisuals>();
        avatar.playerAvatarVisuals.playerAvatar = avatar;
        avatar.playerAvatarVisuals.headLookAtTransform = Child(avatar.playerAvatarVisuals.gameObject, "Head Look At", new Vector3(0f, 1.6f, 0.5f)).transform;

        GameObject trigger = Child(go, "Player Trigger", new Vector3(0f, 0.9f, 0f));
        trigger.layer = LayerMask.NameToLayer("Triggers");
        SphereCollider sphere = trigger.AddComponent<SphereCollider>();
        sphere.isTrigger = true;
        trigger.AddComponent<PlayerTrigger>().PlayerAvatar = avatar;
    }

    private static void SpawnEnemy(Vector3 position)
    {
        GameObject parent = new("Enemy - Hunter");
        parent.transform.position = position;
        EnemyDirector.instance.enemiesSpawned.Add(parent.AddComponent<EnemyParent>());

        GameObject go = Child(parent, "Enemy", Vector3.zero);
        go.tag = "Enemy";
        go.layer = LayerMask.NameToLayer("Enemy");
        go.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.center = new Vector3(0f, 1f, 0f);
        go.AddComponent<EnemyRigidbody>();

        Enemy enemy = go.AddComponent<Enemy>();
        enemy.VisionMask = LayerMask.GetMask("Default", "Player", "PhysGrabObject");
        enemy.Vision = go.AddComponent<EnemyVision>();
        enemy.Vision.Enemy = enemy;
        enemy.Vision.VisionTransform = Child(go, "Vision", new Vector3(0f, 1.5f, 0f)).transform;
        enemy.OnScreen = go.AddComponent<EnemyOnScreen>();
        go.AddComponent<EnemyHunter>().Enemy = enemy;
        Child(go, "Hurt Collider", new Vector3(0f, 1f, 1f)).AddComponent<HurtCollider>();
    }
}
