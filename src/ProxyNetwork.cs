using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace ScopePartitioningLibrary;

// Proxies on a multiplayer level.
//
// The host builds a networked proxy locally and raises a create event describing it relative to an
// anchor PhotonView that every client has. The event is kept in the room cache, so clients that join
// later receive it too. A client builds the same proxy as soon as the anchor view exists, retrying for a
// few seconds. A remove event drops the proxy on every client, and its create event leaves the cache.
internal static class ProxyNetwork
{
    internal const byte CreateCode = 0xA1; // 161
    internal const byte RemoveCode = 0xA2; // 162
    /// <summary>
    /// Every payload starts with this string, and OnEvent ignores events on these codes that lack
    /// it, so other senders using the same codes are dropped.
    /// </summary>
    internal const string Magic = "SPL1";
    private const float RetrySeconds = 5f;

    private static bool listening;

    internal static void Listen()
    {
        // Listen can run before the networking client exists, so it stays unset and Tick keeps
        // calling it until it succeeds.
        if (listening || PhotonNetwork.NetworkingClient == null) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        listening = true;
    }

    // Host only. Builds the proxy here and announces it to the other clients.
    internal static ProxyPlayer CreateOnAll(ProxySettings s, PhotonView anchorView, int slot)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            Plugin.Log.LogWarning("ProxyPlayer.CreateNetworked: only the host can create networked proxies.");
            return null;
        }
        if (s == null || anchorView == null)
        {
            Plugin.Log.LogError("ProxyPlayer.CreateNetworked: settings and anchorView are required.");
            return null;
        }

        // Defaulting the anchor to the view's own transform makes its path in the payload "".
        if (s.Anchor == null) s.Anchor = anchorView.transform;
        // Example: anchor ViewID 1234 and slot 2 give 16,000,000 + 12,340 + 2 = 16,012,342 on
        // every client.
        int id = ProxyIds.Networked(anchorView.ViewID, slot);
        s.ViewId = id;

        ProxyPlayer p = ProxyPlayer.Create(s);
        if (p == null) return null;
        p.Networked = true;

        // In single player nothing is raised and nothing goes into sent, so Forget has nothing to
        // clear later.
        if (!SemiFunc.IsMultiplayer()) return p; // a single-player host needs no cloning

        PhotonView pv = s.Body != null ? s.Body.GetComponent<PhotonView>() : null;
        if (s.Body != null && pv == null)
            Plugin.Log.LogWarning($"Proxy '{p.Name}': its body has no PhotonView; the other games build it without a body.");
        string visionPath = s.VisionPoint != null ? PathUnder(anchorView.transform, s.VisionPoint) : "";
        if (s.VisionPoint != null && visionPath == null)
        {
            Plugin.Log.LogWarning($"Proxy '{p.Name}': its VisionPoint isn't under the anchor; the other games use EyeHeight.");
            visionPath = "";
        }

        // TryBuild reads these by index (0 magic, 1 id, 2 anchor view, 3 body view or 0, 4 name, 5
        // scopes, 6 max health, 7 anchor path, 8 feet offset, 9 eye height, 10 vision path, 11
        // remove delay), so any change to the order must be made there too.
        object[] data = {
            Magic, id, anchorView.ViewID, pv != null ? pv.ViewID : 0, p.Name,
            (int)s.Scopes, s.MaxHealth,
            s.Anchor == anchorView.transform ? "" : PathUnder(anchorView.transform, s.Anchor) ?? "",
            s.FeetOffset, s.EyeHeight, visionPath, s.RemoveDelay,
        };
        // The payload is kept so Forget can cache it again after the room cache is cleared.
        sent[id] = data;
        Raise(CreateCode, data, cache: true);
        return p;
    }

    internal static void SendRemove(ProxyPlayer p)
    {
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.IsMasterClient) return;
        Raise(RemoveCode, new object[] { Magic, p.ViewId }, cache: false);
        Forget(p.ViewId);
    }

    internal static void Forget(int id)
    {
        // A second call for the same id returns here. Null data with RemoveFromRoomCache drops all
        // of this sender's cached create events, so the live ones must be re-raised. This also
        // resends them to clients that already have them, and TryBuild's id check absorbs those
        // copies.
        if (!sent.Remove(id) || !PhotonNetwork.IsMasterClient) return;
        // Clear every cached create event, then cache again the ones still alive.
        PhotonNetwork.RaiseEvent(CreateCode, null, new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache }, SendOptions.SendReliable);
        foreach (object[] data in sent.Values) Raise(CreateCode, data, cache: true);
    }

    private static readonly List<Pending> pending = new();
    private static readonly Dictionary<int, object[]> sent = new();

    private static void Raise(byte code, object[] data, bool cache)
    {
        // Only others receive it, because the host has already built the proxy locally.
        RaiseEventOptions options = new() { Receivers = ReceiverGroup.Others, CachingOption = cache ? EventCaching.AddToRoomCache : EventCaching.DoNotCache };
        PhotonNetwork.RaiseEvent(code, data, options, SendOptions.SendReliable);
    }

    private static void OnEvent(EventData ed)
    {
        if (ed.Code != CreateCode && ed.Code != RemoveCode) return;
        if (PhotonNetwork.MasterClient == null || ed.Sender != PhotonNetwork.MasterClient.ActorNumber) return; // only the host shares proxies
        if (ed.CustomData is not object[] d || d.Length < 2 || d[0] is not string m || m != Magic) return;

        try
        {
            if (ed.Code == RemoveCode)
            {
                ProxyPlayer.FindById((int)d[1])?.RemoveLocal();
                return;
            }
            // TryBuild fails only while the anchor view is missing, so only that case is retried.
            if (!TryBuild(d))
                pending.Add(new Pending { Data = d, Until = Time.time + RetrySeconds });
        }
        catch (Exception e) { Plugin.Log.LogError($"A proxy network event couldn't be read: {e}"); }
    }

    internal static void Tick()
    {
        if (!listening) Listen();
        // Walking backwards keeps indices valid while entries are removed.
        for (int i = pending.Count - 1; i >= 0; i--)
        {
            if (TryBuild(pending[i].Data)) pending.RemoveAt(i);
            else if (Time.time > pending[i].Until)
            {
                // Its level is gone again by the time it turned up: the normal case.
                Plugin.Info($"Proxy '{pending[i].Data[4]}' (ID {pending[i].Data[1]}) not built here: its anchor never appeared (normal for proxies of an earlier level).");
                pending.RemoveAt(i);
            }
        }
    }

    // --- the local build ---

    private static bool TryBuild(object[] d)
    {
        int id = (int)d[1];
        // Reporting success drops the entry from pending and ignores a create event that arrives
        // again.
        if (ProxyRegistry.FindById(id) != null) return true; // a resync re-sent it

        PhotonView anchor = PhotonView.Find((int)d[2]);
        if (anchor == null) return false;

        int bodyViewId = (int)d[3];
        PhotonView bodyView = bodyViewId != 0 ? PhotonView.Find(bodyViewId) : null;

        string anchorPath = (string)d[7];
        string visionPath = (string)d[10];
        ProxySettings s = new()
        {
            ViewId = id,
            Name = (string)d[4],
            Scopes = (PlayerScope)(int)d[5],
            MaxHealth = (int)d[6],
            Anchor = string.IsNullOrEmpty(anchorPath) ? anchor.transform : anchor.transform.Find(anchorPath) ?? anchor.transform,
            FeetOffset = (Vector3)d[8],
            EyeHeight = (float)d[9],
            VisionPoint = string.IsNullOrEmpty(visionPath) ? null : anchor.transform.Find(visionPath),
            RemoveDelay = (float)d[11],
            Body = bodyView != null ? bodyView.GetComponent<PhysGrabObject>() : null,
        };
        ProxyPlayer p = ProxyPlayer.Create(s);
        // True even if Create failed, so a payload that can't be built isn't retried.
        if (p != null) p.Networked = true;
        return true;
    }

    /// <summary>
    /// Returns "" for the root itself, a path such as "Head/Eyes" for a descendant, and null when t
    /// isn't under root.
    /// </summary>
    private static string PathUnder(Transform root, Transform t)
    {
        if (t == root) return "";
        List<string> parts = new();
        for (Transform x = t; x != null; x = x.parent)
        {
            // Names were collected from leaf to root, so they are reversed before joining.
            if (x == root) { parts.Reverse(); return string.Join("/", parts); }
            parts.Add(x.name);
        }
        return null;
    }

    private sealed class Pending { public object[] Data; public float Until; }
}
