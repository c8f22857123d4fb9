/*
 * Checks networked proxies with this game and extra peers sharing a Photon room. The game acts
 * first as host, where creates are cached for late joiners and removes are sent out. It then acts
 * as a client that rebuilds a proxy from the same create payload. Last, it acts as a client that
 * waits for a missing anchor and drops creates it should not accept. Whoever joins a room first is
 * its master client, so the order of joining picks the game's role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using ScopePartitioningLibrary;
using UnityEngine;
using Xunit;

namespace ScopePartitioningLibrary.Tests;

/// Networked proxies, through the Photon stand-in's room; other copies of the game are played by
/// plain room peers.
public class NetworkTests
{
    /// <summary>
    /// Creates are raised into the room cache, so a peer that joins later still receives them.
    /// </summary>
    private static readonly RaiseEventOptions Cached = new() { CachingOption = EventCaching.AddToRoomCache };

    private static LoadBalancingClient Peer(string room, List<EventData> received)
    {
        LoadBalancingClient peer = new();
        // The tests call Service before reading this list, because Photon dispatches received
        // events there.
        peer.EventReceived += received.Add;
        peer.JoinRoom(room);
        return peer;
    }

    private static string Room(string name) => $"spl-tests-{name}-{Environment.ProcessId}";

    private static List<object[]> Creates(List<EventData> events) =>
        events.Where(e => e.Code == ProxyNetwork.CreateCode).Select(e => (object[])e.CustomData).ToList();

    [Fact]
    public void A_hosts_networked_proxies_reach_clients_and_later_joiners_and_its_Remove_follows()
    {
        Host.NewLevel();
        PhotonView anchor = PhotonView.Find(LevelGenerator.AnchorViewID);
        List<EventData> early = new(), late = new();
        object[] sent;
        // The game joins before the peer, so it is the master client and acts as host.
        PhotonNetwork.JoinRoom(Room("host"));
        LoadBalancingClient client = Peer(Room("host"), early), joiner = null;
        try
        {
            ProxyPlayer a = ProxyPlayer.CreateNetworked(new ProxySettings
            {
                Name = "A", Scopes = PlayerScope.Enemies | PlayerScope.Items, FeetOffset = Vector3.up, EyeHeight = 1.1f, RemoveDelay = 2f,
                VisionPoint = anchor.transform.Find("Lamp"), Body = PhotonView.Find(902).GetComponent<PhysGrabObject>(),
            }, anchor, 0)!;
            ProxyPlayer b = ProxyPlayer.CreateNetworked(new ProxySettings { Name = "B" }, anchor, 1)!;
            client.Service();
            sent = Creates(early).Single(d => (int)d[1] == a.ViewId);
            // The payload order the asserts show is: mark, proxy ID, anchor view, body view, name,
            // scopes as a number, then 100 and an empty string, feet offset, eye height, the
            // vision point's child name and the remove delay.
            Assert.Equal(new object[] { "SPL1", 16_009_010, 901, 902, "A", 17, 100, "", Vector3.up, 1.1f, "Lamp", 2f }, sent);
            Assert.Equal(2, Creates(early).Count);

            early.Clear();
            b.Remove();
            client.Service();
            Assert.Contains(early, e => e.Code == ProxyNetwork.RemoveCode && (int)((object[])e.CustomData)[1] == b.ViewId);
            // This peer joins after b was removed, so it receives only a's cached create.
            joiner = Peer(Room("host"), late);
            joiner.Service();
            Assert.Equal(new[] { a.ViewId }, Creates(late).Select(d => (int)d[1]));
        }
        finally
        {
            joiner?.LeaveRoom();
            client.LeaveRoom();
            PhotonNetwork.LeaveRoom();
        }

        // The same create, raised by a host, makes the same proxy on a client.
        Host.NewLevel();
        // Here the peer joins first and becomes host, so the game is a client and builds the proxy
        // from the saved payload.
        LoadBalancingClient host = Peer(Room("client"), new());
        PhotonNetwork.JoinRoom(Room("client"));
        try
        {
            host.OpRaiseEvent(ProxyNetwork.CreateCode, sent, Cached, SendOptions.SendReliable);
            Engine.Step();
            ProxyPlayer built = ProxyPlayer.FindById(16_009_010)!;
            Assert.True(built.Networked);
            Assert.Equal(("A", PlayerScope.Enemies | PlayerScope.Items, "Prop Vase"), (built.Name, built.Scopes, built.Body.name));
            Assert.Equal(new Vector3(4f, 1f, 6f), built.Avatar.transform.position);
            Assert.Equal(new Vector3(4f, 1.2f, 6f), built.VisionPoint.position);

            // A client's own CreateNetworked call returns null and logs the refusal.
            string log = Host.LogOf(() => Assert.Null(ProxyPlayer.CreateNetworked(new ProxySettings(), PhotonView.Find(LevelGenerator.AnchorViewID))));
            Assert.Contains("only the host can create networked proxies", log);

            host.OpRaiseEvent(ProxyNetwork.RemoveCode, new object[] { "SPL1", 16_009_010 }, new RaiseEventOptions(), SendOptions.SendReliable);
            Engine.Step();
            Assert.False(built.Alive);
            // a was created with a RemoveDelay of 2 s, so 2.1 s later its avatar is gone.
            Engine.Run(2.1f);
            Assert.Null(built.Avatar);
        }
        finally
        {
            PhotonNetwork.LeaveRoom();
            host.LeaveRoom();
        }
    }

    [Fact]
    public void A_client_waits_5_s_for_a_missing_anchor_and_ignores_events_not_from_the_host_or_unmarked()
    {
        Host.NewLevel();
        // Builds a payload shaped like the host's, with no body (0), an eye height of 1.4 and a
        // remove delay of 3 s; the ID comes from ProxyIds.Networked with index 0.
        object[] Create(int anchorView, string mark) =>
            new object[] { mark, ProxyIds.Networked(anchorView, 0), anchorView, 0, "P" + anchorView, 1, 100, "", Vector3.zero, 1.4f, "", 3f };
        LoadBalancingClient host = Peer(Room("retry"), new());
        PhotonNetwork.JoinRoom(Room("retry"));
        // This peer joins after the game, so it is not the host, and its create must be ignored.
        LoadBalancingClient other = Peer(Room("retry"), new());
        try
        {
            host.OpRaiseEvent(ProxyNetwork.CreateCode, Create(950, "SPL1"), Cached, SendOptions.SendReliable);
            host.OpRaiseEvent(ProxyNetwork.CreateCode, Create(960, "SPL1"), Cached, SendOptions.SendReliable);
            host.OpRaiseEvent(ProxyNetwork.CreateCode, Create(901, "XXXX"), Cached, SendOptions.SendReliable);
            other.OpRaiseEvent(ProxyNetwork.CreateCode, Create(902, "SPL1"), new RaiseEventOptions(), SendOptions.SendReliable);
            // After 1 s, the create without the SPL1 mark (901) and the one from a non-host peer
            // (902) have made nothing, although both views exist in a new level, as the first test
            // shows.
            Engine.Run(1f);
            Assert.Null(ProxyPlayer.FindById(ProxyIds.Networked(901, 0)));
            Assert.Null(ProxyPlayer.FindById(ProxyIds.Networked(902, 0)));

            Host.Thing("Late Anchor", new Vector3(1f, 0f, -5f)).AddComponent<PhotonView>().ViewID = 950;
            Engine.Step();
            Assert.Equal(new Vector3(1f, 0f, -5f), ProxyPlayer.FindById(ProxyIds.Networked(950, 0))!.Avatar.transform.position);
            // 1 s plus 4.2 s puts the pending create for 960 past the 5 s wait, so its anchor
            // appearing now makes no proxy.
            Engine.Run(4.2f);
            Host.Thing("Too Late", Vector3.zero).AddComponent<PhotonView>().ViewID = 960;
            Engine.Step();
            Assert.Null(ProxyPlayer.FindById(ProxyIds.Networked(960, 0)));
        }
        finally
        {
            other.LeaveRoom();
            PhotonNetwork.LeaveRoom();
            host.LeaveRoom();
        }
    }
}
