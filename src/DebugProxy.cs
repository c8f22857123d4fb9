/*
 * Tick runs Probe first and then handles the configured key: a press removes the live test proxy,
 * or else builds one through ProxyPlayer.Create. The body is the nearest PhysGrabObject hit within
 * 6 m along the camera ray, or, if there is none, a capsule 3 m ahead of the avatar. The static
 * fields proxy, made and health carry the single proxy's state between calls, and Cleanup destroys
 * the helper object in made. While a proxy is alive, Probe logs each active spawned enemy within
 * 25 m and the first non-enemy thing its sight ray to the proxy hits.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ScopePartitioningLibrary;

/// <summary>
/// A debugging aid, switched on by the "Test Proxy Key" config setting: makes a test proxy (seen only by
/// enemies) out of whatever the host is looking at, or a pink capsule, then makes it go away again on the next press.
/// </summary>
internal static class DebugProxy
{
    internal static ConfigEntry<KeyboardShortcut> Key = null!;

    /// <summary>
    /// Read each enemy's Vision and VisionMask fields by name, so Probe can cast from that enemy's
    /// vision transform using its vision mask.
    /// </summary>
    private static readonly AccessTools.FieldRef<Enemy, EnemyVision> VisionOf = AccessTools.FieldRefAccess<Enemy, EnemyVision>("Vision");
    private static readonly AccessTools.FieldRef<Enemy, LayerMask> MaskOf = AccessTools.FieldRefAccess<Enemy, LayerMask>("VisionMask");

    private static ProxyPlayer? proxy;
    private static GameObject? made;
    /// <summary>
    /// Hit points are kept here, not in the proxy: reset to 100 on creation, lowered by each Hurt,
    /// and pushed to the proxy with SetHealth.
    /// </summary>
    private static int health;

    internal static void Bind(ConfigFile c)
    {
        Key = c.Bind("Debug", "TestProxyKey", KeyboardShortcut.Empty,
            "A key that makes a test proxy (seen only by enemies): the item or valuable you're looking at becomes its body, or a pink capsule appears 3 m ahead; press again to remove it. Single player / host only. Empty = off.");
    }

    /// <summary>
    /// Time.time before which Probe does nothing; it starts at 0, so the first probe runs as soon
    /// as a proxy exists.
    /// </summary>
    private static float nextProbe;

    /// <summary>The key press, and the probe below.</summary>
    internal static void Tick()
    {
        // Probe runs before the key check, so it keeps logging on calls where no key is pressed.
        Probe();
        if (Key == null || Key.Value.MainKey == KeyCode.None || !Key.Value.IsDown())
            return;

        // A press while the proxy is alive removes it; once it has died, the next press makes a
        // new one instead.
        if (proxy != null && proxy.Avatar != null && proxy.Alive)
        {
            proxy.Remove();
            Cleanup();
            return;
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel())
        {
            Plugin.Log.LogInfo("Test proxy: only in a level, as the host or in single player.");
            return;
        }

        PlayerAvatar? avatar = PlayerAvatar.instance;
        Camera? cam = Camera.main;
        if (avatar == null || cam == null)
            return;

        ProxySettings settings = new ProxySettings
        {
            Name = "Test Proxy",
            Scopes = PlayerScope.Enemies,
            MaxHealth = 100
        };

        // What is the host looking at? Then that is the proxy: a "player" with the thing as its body.
        PhysGrabObject? prop = null;
        float nearest = float.MaxValue;
        // RaycastAll returns hits in no set order, so the loop keeps the nearest one by distance.
        // Colliders under any PlayerAvatar are skipped, so the host's own body can't be picked.
        RaycastHit[] hits = Physics.RaycastAll(cam.transform.position, cam.transform.forward, 6f, ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.GetComponentInParent<PlayerAvatar>() != null)
                continue;
            PhysGrabObject? grab = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (grab != null && hit.distance < nearest)
            {
                prop = grab;
                nearest = hit.distance;
            }
        }

        string what;
        if (prop != null)
        {
            // The eye is a child of the prop, so it moves with the prop from its centerPoint and
            // serves as both anchor and vision point. Cleanup destroys only this child, never the
            // prop.
            made = new GameObject("Test Proxy Eye");
            made.transform.SetParent(prop.transform, false);
            made.transform.position = prop.centerPoint;
            settings.Anchor = made.transform;
            settings.VisionPoint = made.transform;
            settings.FeetOffset = Vector3.down * 0.2f;
            settings.Body = prop;
            what = "'" + prop.name + "' is its body";
        }
        else
        {
            // A pink capsule 3 m ahead, on roughly the same level.
            Vector3 flat = avatar.transform.forward;
            flat.y = 0f;
            // Forward is flattened to the horizontal, falling back to world forward when it is
            // nearly vertical (sqrMagnitude ≤ 0.0001). Example: an avatar at the origin facing +x
            // gives (3, 0, 0).
            Vector3 ahead = avatar.transform.position + (flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.forward) * 3f;
            // The ray starts 1.5 m up and runs 4 m down, so a floor up to 2.5 m below is found; if
            // nothing is hit, the flat point stays.
            if (Physics.Raycast(ahead + Vector3.up * 1.5f, Vector3.down, out RaycastHit ground, 4f, ~0, QueryTriggerInteraction.Ignore))
                ahead = ground.point;

            made = new GameObject("ScopePartitioningLibrary Test Proxy");
            // 0.9 m puts the centre at half the 1.8 m collider height, matching FeetOffset of 0.9
            // m down.
            made.transform.position = ahead + Vector3.up * 0.9f;

            GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = "Look";
            // The primitive's own collider is removed, so only the "Player"-tagged Hit Collider
            // child is passed as the proxy's collider.
            Object.Destroy(body.GetComponent<Collider>());
            body.transform.SetParent(made.transform, false);
            body.transform.localScale = new Vector3(0.50f, 0.9f, 0.50f);
            Renderer? r = body.GetComponent<Renderer>();
            if (r != null) r.material.color = new Color(1f, 0.3f, 0.8f);

            GameObject col = new GameObject("Hit Collider") { tag = "Player" };
            int layer = LayerMask.NameToLayer("Player");
            // NameToLayer gives -1 when no "Player" layer exists; the object then keeps the
            // default layer.
            if (layer >= 0) col.layer = layer;
            col.transform.SetParent(made.transform, false);
            CapsuleCollider capsule = col.AddComponent<CapsuleCollider>();
            capsule.radius = 0.25f;
            capsule.height = 1.8f;

            settings.Anchor = made.transform;
            settings.FeetOffset = Vector3.down * 0.9f;
            settings.EyeHeight = 1.5f;
            settings.HitColliders = new Collider[] { capsule };
            what = "a pink capsule";
        }

        health = 100;
        proxy = ProxyPlayer.Create(settings);
        // When Create returns null, proxy is null as well, so Cleanup destroys the helper at once.
        if (proxy == null) { Cleanup(); return; }

        // Health can go negative, and the log clamps it to 0. Example: hits of 60 and then 50
        // leave 40 and then -10; the second is logged as 0/100, and the proxy is removed.
        proxy.Hurt += (p, hit) =>
        {
            health -= hit.Amount;
            p.SetHealth(health, 100);
            Plugin.Log.LogInfo($"Test proxy hurt for {hit.Amount} by {EnemyName(hit.EnemyIndex)}; {Mathf.Max(0, health)}/100 left.");
            if (health <= 0) { p.Remove(); Cleanup(); }
        };
        proxy.Healed += (p, amount) => Plugin.Log.LogInfo($"Test proxy healed for {amount}.");

        Plugin.Log.LogInfo($"Test proxy made (ID {proxy.ViewId}), {what}: only enemies can see it.");
    }

    /// <summary>Every few seconds, while there's a proxy alive: which enemies actually see it right now?</summary>
    private static void Probe()
    {
        // This check limits probing to once every 3 s, and only while the proxy is alive and has a
        // vision point.
        if (proxy == null || !proxy.Alive || proxy.VisionPoint == null || Time.time < nextProbe) return;
        nextProbe = Time.time + 3f;

        EnemyDirector director = EnemyDirector.instance!;
        if (director == null || director.enemiesSpawned == null) return;

        Vector3 target = proxy.VisionPoint.position;
        foreach (EnemyParent spawn in director.enemiesSpawned)
        {
            if (spawn == null || !spawn.gameObject.activeInHierarchy) continue;
            Enemy? enemy = spawn.GetComponentInChildren<Enemy>();
            if (enemy == null) continue;
            EnemyVision vision = VisionOf(enemy);
            string name = spawn.name.Replace("(Clone)", "").Trim();
            if (vision == null || vision.VisionTransform == null)
            {
                Plugin.Log.LogInfo($"Probe: {name} has no sight.");
                continue;
            }
            Vector3 eye = vision.VisionTransform.position;
            float dist = Vector3.Distance(eye, target);
            if (dist > 25f) continue;
            LayerMask mask = MaskOf(enemy);
            string blocker = "nothing";
            float best = float.MaxValue;
            // The ray runs 0.5 m past the target, skips enemy colliders and keeps the closest
            // remaining hit. A hit tagged "Player", or one registered in ProxyRegistry, is
            // reported as the proxy; anything else is reported as a wall.
            foreach (RaycastHit hit in Physics.RaycastAll(eye, (target - eye).normalized, dist + 0.5f, mask, QueryTriggerInteraction.Ignore))
            {
                if (hit.transform.CompareTag("Enemy") || hit.transform.GetComponentInParent<EnemyRigidbody>() != null) continue;
                if (hit.distance >= best) continue;
                best = hit.distance;
                bool ours = hit.transform.CompareTag("Player") || ProxyRegistry.ByObject(hit.transform.gameObject) != null;
                blocker = $"'{hit.transform.name}' (layer {LayerMask.LayerToName(hit.transform.gameObject.layer)}, tag {hit.transform.tag}) at {hit.distance:0.0} m: {(ours ? "counts as the proxy" : "a wall")}";
            }
            // This is the cosine between the enemy's forward and the direction to the target: 1
            // straight ahead, 0 to the side, -1 behind.
            float facing = Vector3.Dot(vision.VisionTransform.forward, (target - eye).normalized);
            Plugin.Log.LogInfo($"Probe: {name} {dist:0.0} m away (sight range {vision.VisionDistance:0.#} m, facing {facing:0.00}, state {enemy.CurrentState}); first hit {blocker}.");
        }
    }

    /// <summary>The spawned enemy's name with its index, rather than a bare number.</summary>
    private static string EnemyName(int index)
    {
        List<EnemyParent>? spawned = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned : null;
        // A negative index means the damage came from no enemy. An index outside the list, or one
        // pointing at a null entry, falls back to its bare number.
        if (index < 0 || spawned == null || index >= spawned.Count || spawned[index] == null)
            return index >= 0 ? $"enemy #{index}" : "no enemy (an explosion, a fall...)";
        return spawned[index].name.Replace("(Clone)", "").Trim() + $" (#{index})";
    }

    private static void Cleanup()
    {
        // When a proxy object exists, destruction waits RemoveDelayOf() plus 0.5 s, so the helper
        // outlives the proxy's removal.
        if (made != null) Object.Destroy(made, proxy != null ? proxy.RemoveDelayOf() + 0.5f : 0f);
        made = null;
    }
}
