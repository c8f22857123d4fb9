using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ScopePartitioningLibrary;

// The interception layer. Every patch is a no-op while the registry is empty, so with no proxies in the
// level the game runs exactly as it always has. A patch only skips the original when its target belongs
// to a proxy.

[HarmonyPatch]
internal static class ProxyPatches
{
    private static readonly HashSet<string> sawLogged = new();

    // --- helpers ---

    private static ProxyPlayer ByHealth(PlayerHealth h)
    {
        // Linear scan on every call; with no proxies it returns at once.
        if (ProxyRegistry.Count == 0 || h == null) return null;
        foreach (ProxyPlayer p in ProxyRegistry.All)
            if (p.Parts != null && p.Parts.Health == h) return p;
        return null;
    }

    private static ProxyPlayer ByTumble(PlayerTumble t)
    {
        if (ProxyRegistry.Count == 0 || t == null) return null;
        foreach (ProxyPlayer p in ProxyRegistry.All)
            if (p.Parts != null && p.Parts.Tumble == t) return p;
        return null;
    }

    // --- PlayerHealth: on a proxy, hurting and healing raise the proxy's events on the host instead ---

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    private static bool Hurt(PlayerHealth __instance, int damage, int enemyIndex, bool hurtByHeal)
    {
        ProxyPlayer p = ByHealth(__instance);
        if (p == null) return true;
        // Clients skip the original too, so the game never changes a proxy's health. Zero or
        // negative damage raises nothing.
        if (SemiFunc.IsMasterClientOrSingleplayer() && damage > 0)
            p.RaiseHurt(new ProxyDamage { Amount = damage, Position = p.Avatar.transform.position, EnemyIndex = enemyIndex, ByHeal = hurtByHeal });
        return false;
    }

    // The hurt path that carries its own position.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther))]
    private static bool HurtOther(PlayerHealth __instance, int damage, Vector3 hurtPosition, int enemyIndex, bool hurtByHeal)
    {
        ProxyPlayer p = ByHealth(__instance);
        if (p == null) return true;
        if (SemiFunc.IsMasterClientOrSingleplayer() && damage > 0)
            p.RaiseHurt(new ProxyDamage { Amount = damage, Position = hurtPosition, EnemyIndex = enemyIndex, ByHeal = hurtByHeal });
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Heal))]
    private static bool Heal(PlayerHealth __instance, int healAmount)
    {
        ProxyPlayer p = ByHealth(__instance);
        if (p == null) return true;
        // Only the host raises Healed; healing of zero or less is dropped but still skips the
        // original.
        if (SemiFunc.IsMasterClientOrSingleplayer() && healAmount > 0) p.RaiseHealed(healAmount);
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.HealOther))]
    private static bool HealOther(PlayerHealth __instance, int healAmount)
    {
        ProxyPlayer p = ByHealth(__instance);
        if (p == null) return true;
        if (SemiFunc.IsMasterClientOrSingleplayer() && healAmount > 0) p.RaiseHealed(healAmount);
        return false;
    }

    // --- name and eyes ---

    [HarmonyPrefix]
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerGetName))]
    private static bool PlayerGetName(PlayerAvatar player, ref string __result)
    {
        ProxyPlayer p = ProxyRegistry.Find(player);
        if (p == null) return true;
        __result = p.Name;
        return false;
    }

    // The eyes override is skipped for a proxy. With no proxies this is one count check.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerEyesOverride))]
    private static bool PlayerEyesOverride(PlayerAvatar _player)
        => ProxyRegistry.Count == 0 || ProxyRegistry.Find(_player) == null;

    // Logs which enemy saw a proxy.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyVision), nameof(EnemyVision.VisionTrigger))]
    private static void VisionTrigger(EnemyVision __instance, PlayerAvatar player)
    {
        ProxyPlayer p = ProxyRegistry.Find(player);
        if (p == null || __instance == null) return;
        EnemyParent parent = __instance.GetComponentInParent<EnemyParent>();
        // Stripping "(Clone)" lets every instance of one enemy share a key. sawLogged is never
        // cleared, so each pair logs only once per session.
        string who = parent != null ? parent.name.Replace("(Clone)", "").Trim() : __instance.name;
        if (sawLogged.Add(who + "/" + p.ViewId)) // once per enemy and proxy
            Plugin.Info($"{who} saw proxy '{p.Name}' (ID {p.ViewId}).");
    }

    // --- PlayerTumble: forces and torques on a living proxy go to its body's rigidbody, on the host ---

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleForce))]
    private static bool TumbleForce(PlayerTumble __instance, Vector3 _force)
    {
        ProxyPlayer p = ByTumble(__instance);
        if (p == null) return true;
        Rigidbody rb = p.Body != null ? p.Body.rb : null;
        // The force is dropped, and the original still skipped, on clients, on dead proxies, and
        // when the body has no rigidbody.
        if (rb != null && SemiFunc.IsMasterClientOrSingleplayer() && p.Alive) rb.AddForce(_force, ForceMode.Impulse);
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleTorque))]
    private static bool TumbleTorque(PlayerTumble __instance, Vector3 _torque)
    {
        ProxyPlayer p = ByTumble(__instance);
        if (p == null) return true;
        Rigidbody rb = p.Body != null ? p.Body.rb : null;
        if (rb != null && SemiFunc.IsMasterClientOrSingleplayer() && p.Alive) rb.AddTorque(_torque, ForceMode.Impulse);
        return false;
    }

    // --- RPC guard: an RPC sent on a view whose id belongs to a live proxy is dropped ---

    private static readonly HashSet<string> blocked = new();

    private static bool Guard(PhotonView view, string methodName)
    {
        // The cheap range check runs before the registry scan; ids outside the range, or with no
        // live proxy, go through untouched.
        if (view == null || !ProxyIds.IsProxyRange(view.ViewID) || ProxyRegistry.FindById(view.ViewID) == null)
            return true;
        // blocked is never cleared, so each method name is logged only once.
        if (blocked.Add(methodName))
            Plugin.Info($"Network call '{methodName}' on a proxy dropped (proxies aren't on the network; shown once per call name).");
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.RPC), typeof(string), typeof(RpcTarget), typeof(object[]))]
    private static bool RpcToTarget(PhotonView __instance, string methodName) => Guard(__instance, methodName);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhotonView), nameof(PhotonView.RPC), typeof(string), typeof(Photon.Realtime.Player), typeof(object[]))]
    private static bool RpcToPlayer(PhotonView __instance, string methodName) => Guard(__instance, methodName);
}

// These PlayerTumble methods are skipped when they run on a proxy's tumble component. A method missing
// from the game version is logged and left alone.
[HarmonyPatch]
internal static class ProxyTumbleIgnore
{
    private static readonly string[] Names =
    {
        "TumbleRequest", "TumbleSet", "TumbleOverride", "TumbleOverrideTime", "TumbleStunTime",
        "ImpactHurtSet", "DisableCustomGravity", "OverrideEnemyHurt",
        "OverrideLookAtCamera", "OverrideDisableLookAtCamera", "OverrideTumbleUIDisable",
        "TumbleImpact", "HitEnemy", "BreakImpact",
    };

    /// <summary>
    /// Missing methods are left out rather than yielded as null, so the other names still get
    /// patched.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
    {
        foreach (string name in Names)
        {
            MethodInfo m = AccessTools.Method(typeof(PlayerTumble), name);
            if (m != null) yield return m;
            else Plugin.Log.LogWarning($"PlayerTumble.{name} not found in this game version; not ignored on proxies.");
        }
    }

    private static bool Prefix(PlayerTumble __instance)
    {
        // Unlike the other tumble patches, this skips on every client, not just the host.
        if (ProxyRegistry.Count == 0 || __instance == null) return true;
        foreach (ProxyPlayer p in ProxyRegistry.All)
            if (p.Parts != null && p.Parts.Tumble == __instance) return false;
        return true;
    }
}
