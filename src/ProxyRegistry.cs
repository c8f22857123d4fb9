using System.Collections.Generic;
using UnityEngine;

namespace ScopePartitioningLibrary;

// The one lookup: PlayerAvatar <-> ProxyPlayer (nulls count as gone).
internal static class ProxyRegistry
{
    private static readonly List<ProxyPlayer> proxies = new();
    private static PlayerScope union;

    internal static int Version { get; private set; } // bumped on add/remove/scope change
    internal static int Count => proxies.Count;
    internal static IReadOnlyList<ProxyPlayer> All => proxies;

    private static readonly Dictionary<GameObject, ProxyPlayer> byObject = new();

    // Is any proxy visible to this scope?
    internal static bool AnyVisibleTo(PlayerScope scope) => (union & scope) != 0;

    // Register a proxy together with the objects its hit colliders and body sit on.
    internal static void Add(ProxyPlayer proxy)
    {
        // A proxy added twice is registered only once.
        if (proxy == null || proxies.Contains(proxy)) return;
        proxies.Add(proxy);
        foreach (Collider c in proxy.hitColliders)
        {
            if (c == null) continue;
            byObject[c.gameObject] = proxy;
            // The rigidbody's object is mapped as well, because a hit can report it rather than
            // the collider.
            if (c.attachedRigidbody != null) byObject[c.attachedRigidbody.gameObject] = proxy;
        }
        if (proxy.Body != null) byObject[proxy.Body.gameObject] = proxy; // a hit on a body grab counts too
        Changed();
    }

    internal static void Remove(ProxyPlayer proxy)
    {
        List<GameObject> gone = new();
        foreach (KeyValuePair<GameObject, ProxyPlayer> kv in byObject)
            if (kv.Value == proxy || kv.Key == null) gone.Add(kv.Key);
        foreach (GameObject g in gone) byObject.Remove(g);
        if (proxies.Remove(proxy)) Changed();
    }

    // The live proxy that owns a hit object, looking up to five levels up the parents, so a child of a
    // registered object still resolves. Null for anything that isn't one of a proxy's objects.
    internal static ProxyPlayer ByObject(GameObject go)
    {
        if (go == null || byObject.Count == 0) return null;
        Transform t = go.transform;
        // Checks the object and at most four of its parents.
        for (int d = 0; d < 5 && t != null; d++, t = t.parent)
        {
            if (byObject.TryGetValue(t.gameObject, out ProxyPlayer p) && p != null && p.Alive && p.Avatar != null)
                return p;
        }
        return null;
    }

    internal static void Changed()
    {
        // Proxies whose avatar was destroyed are pruned before the union is rebuilt.
        proxies.RemoveAll(p => p == null || p.Avatar == null);
        union = PlayerScope.None;
        foreach (ProxyPlayer p in proxies) union |= p.Scopes;
        Version++;
    }

    internal static ProxyPlayer Find(PlayerAvatar avatar)
    {
        if (avatar == null || proxies.Count == 0) return null;
        foreach (ProxyPlayer p in proxies) if (p.Avatar == avatar) return p;
        return null;
    }

    internal static ProxyPlayer FindById(int viewId)
    {
        // Dead proxies still match until Destroy unregisters them, so their id stays taken.
        foreach (ProxyPlayer p in proxies) if (p.ViewId == viewId) return p;
        return null;
    }
}
