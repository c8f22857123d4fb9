// Stand-in for the game's player classes (the game can't be had here): the avatar and the parts that
// enemies, items and the network reach it through.
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;
    public PhysGrabber physGrabber;
    public PlayerLocalCamera localCamera;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public RoomVolumeCheck RoomVolumeCheck;
    public PlayerTumble tumble;
    public string playerName;
    public string steamID;
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool isTumbling;
    public bool isGrounded;
    public bool isMoving;
    public Vector3 rbVelocity;
    public Vector3 rbVelocityRaw;
    public Vector3 LastNavmeshPosition;
    public float LastNavMeshPositionTimer;
    public float startledAt = -1f;

    /// A player joins the level's list when it first runs.
    private void Start()
    {
        if (isLocal) instance = this;
        GameDirector.instance.PlayerList.Add(this);
    }

    /// Tells every copy of the game that this player was startled.
    public void Startle() => photonView.RPC(nameof(StartleRPC), RpcTarget.All);

    [PunRPC]
    private void StartleRPC() => startledAt = Time.time;
}

public class PlayerHealth : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public int maxHealth = 100;
    public int health = 100;

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        health = Mathf.Clamp(health - damage, savingGrace && health > 1 ? 1 : 0, maxHealth);
        if (health == 0) playerAvatar.isDisabled = playerAvatar.deadSet = true;
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false) =>
        Hurt(damage, savingGrace, enemyIndex, hurtByHeal);

    public void Heal(int healAmount, bool effect = true) => health = Mathf.Clamp(health + healAmount, 0, maxHealth);

    public void HealOther(int healAmount, bool effect) => Heal(healAmount, effect);
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
    public PlayerAvatar PlayerAvatar;
    public PhotonView PhotonView;
}

public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Collider[] colliders;
    public PhotonView photonView;
    public bool setup;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public bool isTumbling;
    public float overrideTime;
    public float stunTime;
    public bool impactHurt;
    public bool customGravity = true;
    public bool lookAtCamera = true;
    public bool tumbleUI = true;

    public void TumbleForce(Vector3 _force) => rb.AddForce(_force, ForceMode.Impulse);
    public void TumbleTorque(Vector3 _torque) => rb.AddTorque(_torque, ForceMode.Impulse);
    public void TumbleRequest(bool _isTumbling, bool _playerInput) => TumbleSet(_isTumbling, _playerInput);
    public void TumbleSet(bool _isTumbling, bool _playerInput) => isTumbling = playerAvatar.isTumbling = _isTumbling;
    public void TumbleOverride(bool _active) => overrideTime = _active ? 1f : 0f;
    public void TumbleOverrideTime(float _time) => overrideTime = _time;
    public void TumbleStunTime(float _time) => stunTime = _time;
    public void ImpactHurtSet(float _time, int _damage) => impactHurt = _damage > 0;
    public void DisableCustomGravity(float _time) => customGravity = false;
    public void OverrideEnemyHurt(float _time) => impactHurt = false;
    public void OverrideLookAtCamera(float _time) => lookAtCamera = true;
    public void OverrideDisableLookAtCamera(float _time) => lookAtCamera = false;
    public void OverrideTumbleUIDisable(float _time) => tumbleUI = false;
    public void TumbleImpact(Vector3 _force) => TumbleForce(_force);
    public void HitEnemy() => stunTime = 0.5f;
    public void BreakImpact() => isTumbling = false;
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
}

public class PlayerLocalCamera : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PlayerAvatarVisuals : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Transform headLookAtTransform;
    public Transform attachPointJawTop;
    public Transform attachPointJawBottom;
    public Transform attachPointTopHeadMiddle;
}

public class PlayerTrigger : MonoBehaviour
{
    public PlayerAvatar PlayerAvatar;
}
