// Stand-in for the game's enemy classes (the game can't be had here): one enemy that watches the player
// list, goes for the nearest player it saw, bites it and knocks it about with its hurt collider.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();

    private void Awake() => instance = this;
}

public class EnemyParent : MonoBehaviour { }

public class EnemyRigidbody : MonoBehaviour { }

public enum EnemyState { Idle, Chase, Attack }

public class Enemy : MonoBehaviour
{
    public EnemyVision Vision;
    public LayerMask VisionMask;
    public EnemyOnScreen OnScreen;
    public EnemyState CurrentState;

    public void PlayerAdded(int photonID)
    {
        Vision.PlayerAdded(photonID);
        OnScreen.PlayerAdded(photonID);
    }

    public void PlayerRemoved(int photonID)
    {
        Vision.VisionsTriggered.Remove(photonID);
        OnScreen.OnScreenPlayer.Remove(photonID);
    }
}

public class EnemyVision : MonoBehaviour
{
    public Enemy Enemy;
    public Transform VisionTransform;
    public float VisionDistance = 12f;
    public Dictionary<int, bool> VisionsTriggered = new();
    /// The nearest player seen in the last look around.
    public PlayerAvatar TriggeredPlayer;

    private void Start() => StartCoroutine(Vision());

    public void PlayerAdded(int photonID) => VisionsTriggered.TryAdd(photonID, false);

    private IEnumerator Vision()
    {
        while (true)
        {
            TriggeredPlayer = null;
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                // A player the enemy was never told about has no entry, and the look around fails.
                bool seen = !player.isDisabled && Sees(player);
                VisionsTriggered[player.photonView.ViewID] = seen;
                if (seen) VisionTrigger(player.photonView.ViewID, player, false, false);
            }
            yield return new WaitForSeconds(0.2f);
        }
    }

    private float Distance(PlayerAvatar player) => Vector3.Distance(VisionTransform.position, player.transform.position);

    private bool Sees(PlayerAvatar player)
    {
        Vector3 eye = VisionTransform.position, target = player.PlayerVisionTarget.VisionTransform.position;
        float distance = Vector3.Distance(eye, target);
        if (distance > VisionDistance || Vector3.Dot(VisionTransform.forward, (target - eye).normalized) < 0.3f) return false;
        // Seen unless the first thing the sight line meets is something other than that player.
        if (!Physics.Raycast(eye, target - eye, out RaycastHit hit, distance, Enemy.VisionMask, QueryTriggerInteraction.Ignore)) return true;
        return hit.collider.GetComponentInParent<PlayerAvatar>() == player;
    }

    public void VisionTrigger(int playerID, PlayerAvatar player, bool culled, bool playerNear)
    {
        if (TriggeredPlayer == null || Distance(player) < Distance(TriggeredPlayer)) TriggeredPlayer = player;
    }
}

public class EnemyOnScreen : MonoBehaviour
{
    public Dictionary<int, bool> OnScreenPlayer = new();

    private void Start() => StartCoroutine(Logic());

    public void PlayerAdded(int photonID) => OnScreenPlayer.TryAdd(photonID, false);

    private IEnumerator Logic()
    {
        while (true)
        {
            foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
            {
                Transform view = player.localCamera.transform;
                OnScreenPlayer[player.photonView.ViewID] = Vector3.Dot(view.forward, (transform.position - view.position).normalized) > 0.5f;
            }
            yield return new WaitForSeconds(0.25f);
        }
    }
}

/// The enemy's brain: goes for the nearest player it saw (or heard close by) and bites it.
public class EnemyHunter : MonoBehaviour
{
    public Enemy Enemy;
    public float Speed = 3f;
    public int BiteDamage = 10;
    public PlayerAvatar Target;
    private float nextBite;

    private void Update()
    {
        PlayerAvatar heard = SemiFunc.PlayerGetNearestPlayerAvatarWithinRange(2f, transform.position);
        PlayerAvatar seen = Enemy.Vision.TriggeredPlayer != null ? Enemy.Vision.TriggeredPlayer : heard;
        if (seen != null && seen != Target)
        {
            Target = seen;
            Target.Startle();
            SemiFunc.PlayerEyesOverride(Target, Enemy.Vision.VisionTransform.position, 1f, gameObject);
        }
        if (Target == null || Target.isDisabled)
        {
            Target = null;
            Enemy.CurrentState = EnemyState.Idle;
            return;
        }
        Vector3 to = Target.transform.position - transform.position;
        to.y = 0f;
        if (to.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(to.normalized, Vector3.up);
        if (to.magnitude > 1.2f)
        {
            Enemy.CurrentState = EnemyState.Chase;
            transform.position = Vector3.MoveTowards(transform.position, transform.position + to, Mathf.Min(Speed * Time.deltaTime, to.magnitude - 1.1f));
            return;
        }
        Enemy.CurrentState = EnemyState.Attack;
        if (Time.time < nextBite) return;
        nextBite = Time.time + 1.5f;
        Target.playerHealth.HurtOther(BiteDamage, Target.transform.position, false, EnemyIndex());
    }

    private int EnemyIndex() => EnemyDirector.instance.enemiesSpawned.IndexOf(GetComponentInParent<EnemyParent>());
}

/// Hurts and pushes every player it touches, at most once a second each.
public class HurtCollider : MonoBehaviour
{
    public float Radius = 0.7f;
    public int Damage = 5;
    public float Push = 4f;
    public int EnemyIndex;
    private readonly Dictionary<PlayerAvatar, float> hitAt = new();

    private void Update()
    {
        foreach (Collider touched in Physics.OverlapSphere(transform.position, Radius, ~0, QueryTriggerInteraction.Ignore))
        {
            PlayerAvatar player = touched.GetComponentInParent<PlayerAvatar>();
            if (player == null || player.isDisabled || (hitAt.TryGetValue(player, out float at) && Time.time < at + 1f)) continue;
            hitAt[player] = Time.time;
            player.playerHealth.Hurt(Damage, false, EnemyIndex);
            PlayerTumble tumble = touched.GetComponentInParent<PlayerTumble>();
            if (tumble != null)
            {
                tumble.TumbleRequest(true, false);
                tumble.TumbleForce(transform.forward * Push);
            }
        }
    }
}
