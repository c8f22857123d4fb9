using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace ScopePartitioningLibrary;

// ---- public types ----------------------------------------------------------------------------------

public sealed class ProxySettings
{
    // Required: the transform the proxy stands at.
    public Transform Anchor;

    public PlayerScope Scopes = PlayerScope.Enemies;

    // Offset from the anchor's position to the proxy's feet.
    public Vector3 FeetOffset = Vector3.zero;

    // Height of the eyes above the feet. Ignored if VisionPoint is set.
    public float EyeHeight = 1.4f;

    public int MaxHealth = 100;

    public string Name = "Proxy";

    // An optional physical body. A networked proxy sends the body's PhotonView id, so the other clients
    // use the same body; without a PhotonView they build the proxy without one.
    public PhysGrabObject Body;

    public Collider[] HitColliders;

    // An optional transform at the proxy's eyes. For a networked proxy it must lie under the anchor view;
    // otherwise the other clients use EyeHeight.
    public Transform VisionPoint;

    // Set for networked proxies; 0 picks a local id.
    public int ViewId;

    // Seconds from removal until the proxy is gone.
    public float RemoveDelay = 3f;
}

// ---- the proxy -------------------------------------------------------------------------------------

public sealed class ProxyPlayer
{
    // The PlayerAvatar the game sees for this proxy.
    public PlayerAvatar Avatar { get; internal set; }

    // The proxy's id; a networked proxy's id is derived from its anchor's view id.
    public int ViewId { get; internal set; }

    public string Name { get; internal set; }
    public Transform Anchor { get; internal set; }
    public PhysGrabObject Body { get; internal set; }

    public PlayerScope Scopes
    {
        get => scopes;
        // Recomputes the registry's scope union and bumps Version; SetScopesSilently bypasses
        // both, leaving the union stale until the next Changed.
        set { scopes = value; ProxyRegistry.Changed(); }
    }

    public Transform VisionPoint { get; internal set; }
    public IReadOnlyList<Collider> HitColliders => hitColliders;

    public int Health { get; private set; }
    public int MaxHealth { get; private set; }

    public bool Alive { get; internal set; } = true;
    public bool Networked { get; internal set; } // created by the host and shared (ProxyNetwork)
    internal float CreatedAt = Time.time;
    /// <summary>
    /// -1 means the proxy hasn't been removed yet.
    /// </summary>
    internal float RemoveAt = -1f;  // set by RemoveLocal()
    internal float RemoveDelay;     // seconds from removal to gone

    public event Action<ProxyPlayer, ProxyDamage> Hurt;
    public event Action<ProxyPlayer, int> Healed;

    internal ProxyPlayer() { }

    internal bool OwnVisionPoint;
    internal Vector3 FeetOffset;
    internal float EyeHeight;
    internal bool RecognisedLogged;
    internal ProxyBuilder.Parts Parts;
    internal Collider[] hitColliders = Array.Empty<Collider>();

    // Standard entry points ------------------------------------------------------------------------

    // Creates a local proxy at settings.Anchor.
    public static ProxyPlayer Create(ProxySettings settings)
    {
        if (!Plugin.Active)
        {
            Plugin.Log.LogWarning("ProxyPlayer.Create: the library is switched off (or failed to start), so no proxy was made.");
            return null;
        }
        if (settings == null || settings.Anchor == null)
        {
            Plugin.Log.LogError("ProxyPlayer.Create: settings.Anchor is required.");
            return null;
        }

        // A networked proxy arrives with its id already derived; 0 takes the next local id.
        int id = settings.ViewId != 0 ? settings.ViewId : ProxyIds.NextLocal();
        // Rejects a second build of the same proxy on one client, even one that is dead but not
        // yet destroyed.
        if (ProxyRegistry.FindById(id) != null)
        {
            Plugin.Log.LogError($"ProxyPlayer.Create: a proxy with ID {id} already exists.");
            return null;
        }

        ProxyPlayer p = ProxyBuilder.Build(settings, id);
        if (p == null) return null;

        // Registration comes before the driver and enemy sync, so both see the new proxy.
        ProxyRegistry.Add(p);
        ProxyDriver.Ensure();
        ProxyEnemies.Sync();
        Plugin.Info($"Proxy '{p.Name}' (ID {id}) created; seen by {p.Scopes}.");
        return p;
    }

    // Networked creation, HOST ONLY. The anchor view must exist on every client; slot tells apart
    // several proxies on the same anchor.
    public static ProxyPlayer CreateNetworked(ProxySettings settings, PhotonView anchorView, int slot = 0)
        => ProxyNetwork.CreateOnAll(settings, anchorView, slot);

    public static ProxyPlayer Find(PlayerAvatar avatar) => ProxyRegistry.Find(avatar);
    public static ProxyPlayer FindById(int viewId) => ProxyRegistry.FindById(viewId);

    public static bool IsProxy(PlayerAvatar avatar) => ProxyRegistry.Count > 0 && ProxyRegistry.Find(avatar) != null;

    public static IReadOnlyList<ProxyPlayer> All => ProxyRegistry.All;

    // API ------------------------------------------------------------------------------------------

    public void SetHealth(int health, int maxHealth)
    {
        // Example: SetHealth(150, 0) gives MaxHealth 1 and Health 1; negative health becomes 0.
        MaxHealth = Mathf.Max(1, maxHealth);
        Health = Mathf.Clamp(health, 0, MaxHealth);
        ProxyBuilder.WriteHealth(this);
    }

    // Marks the proxy dead; it is gone RemoveDelay seconds later. The host also removes a networked
    // proxy on the other clients.
    public void Remove()
    {
        if (!Alive) return;
        // A client calling Remove on a networked proxy removes it only on its own game.
        if (Networked && SemiFunc.IsMasterClientOrSingleplayer()) ProxyNetwork.SendRemove(this);
        RemoveLocal();
    }

    internal void RemoveLocal()
    {
        // Repeated calls, or a remove event after a local Remove, do nothing.
        if (!Alive) return;
        Alive = false;
        ProxyBuilder.MarkDead(this);
        RemoveAt = Time.time + RemoveDelay;
        Plugin.Info($"Proxy '{Name}' (ID {ViewId}) removed after {Time.time - CreatedAt:0.0} s; gone in {RemoveDelay:0.#} s.");
    }

    internal void Destroy()
    {
        Alive = false;
        // Dropping the cached create event stops clients that join later from rebuilding a
        // destroyed proxy.
        if (Networked && SemiFunc.IsMasterClientOrSingleplayer()) ProxyNetwork.Forget(ViewId);
        ProxyRegistry.Remove(this);
        ProxyEnemies.Removed(ViewId);
        ProxyBuilder.Destroy(this);
        Avatar = null;
    }

    internal void RaiseHurt(ProxyDamage hit)
    {
        if (!Alive) return;
        // A throwing handler is logged instead of escaping into the game's hurt call, but handlers
        // after it in the invocation list don't run.
        try { Hurt?.Invoke(this, hit); }
        catch (Exception e) { Plugin.Log.LogError($"Proxy '{Name}': a Hurt handler failed: {e}"); }
    }

    internal void RaiseHealed(int amount)
    {
        if (!Alive) return;
        try { Healed?.Invoke(this, amount); }
        catch (Exception e) { Plugin.Log.LogError($"Proxy '{Name}': a Healed handler failed: {e}"); }
    }

    internal float RemoveDelayOf() => RemoveDelay;

    internal void InitHealth(int max) { MaxHealth = Mathf.Max(1, max); Health = MaxHealth; }
    internal void SetScopesSilently(PlayerScope s) => scopes = s;

    private PlayerScope scopes;
}

// Id ranges for proxies. Networked ids are derived from the anchor's view id, so every client picks the
// same id for the same proxy without communicating.
internal static class ProxyIds
{
    /// <summary>
    /// Networked ids stay below LocalBase only while the anchor ViewID is under 60,000. Slots above
    /// 9 clamp to 9 and share an id.
    /// </summary>
    internal const int NetworkedBase = 16_000_000; // + anchor.ViewID*10 + slot
    internal const int LocalBase = 16_600_000;     // next local proxy; < 16,700,000

    private static int next;

    internal static int Networked(int anchorViewId, int slot) => NetworkedBase + anchorViewId * 10 + Mathf.Clamp(slot, 0, 9);
    internal static int NextLocal()
    {
        // next is never 0 at first use, so the first id is 16,600,001. The range is 16,600,000 to
        // 16,699,998, and after 99,999 ids it wraps, where Create rejects any id still in use.
        return LocalBase + ((next = next + 1) % 99999);
    }
    /// <summary>
    /// Covers both networked and local ids.
    /// </summary>
    internal static bool IsProxyRange(int id) => id >= NetworkedBase && id < LocalBase + 100_000;
}
