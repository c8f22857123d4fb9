/*
 * Drives the test proxy key end to end. Press holds the key, runs the engine and returns
 * everything logged, and each test checks that log and ProxyPlayer.All.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ScopePartitioningLibrary;
using UnityEngine;
using Xunit;

namespace ScopePartitioningLibrary.Tests;

/// The test proxy key (F8 in the test run's config), pressed through the engine stand-in.
public class DebugProxyTests
{
    /// <summary>
    /// The key is held for one Step, and the engine then runs for thenRun seconds; 0 leaves only
    /// the step of the press itself.
    /// </summary>
    private static string Press(float thenRun) => Host.LogOf(() =>
    {
        Input.Hold(KeyCode.F8);
        Engine.Step();
        Engine.Run(thenRun);
    });

    [Fact]
    public void Looking_at_the_prop_makes_it_the_body_of_a_proxy_that_enemies_hurt_and_that_goes_at_zero()
    {
        Host.NewLevel();
        string log = Press(20f);
        Assert.Matches(@"Test proxy made \(ID \d+\), 'Prop Vase' is its body: only enemies can see it\.", log);
        Assert.Matches(@"Test proxy hurt for (5|10) by Enemy - Hunter \(#0\); \d+/100 left\.", log);
        // Health must reach 0/100, and the removal line must come on the next log line.
        Assert.Matches(@"; 0/100 left\.\n.*Proxy 'Test Proxy' \(ID \d+\) removed", log);
        Assert.Contains("Probe: Enemy - Hunter 11.0 m away", log);
        Assert.DoesNotContain(ProxyPlayer.All, p => p.Alive);
    }

    [Fact]
    public void Looking_at_nothing_makes_a_pink_capsule_ahead_and_a_second_press_removes_it()
    {
        Host.NewLevel();
        PlayerAvatar.instance.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        string log = Press(6f);
        Assert.Contains("a pink capsule: only enemies can see it.", log);
        ProxyPlayer proxy = ProxyPlayer.All.Single(p => p.Alive);
        Assert.Equal(PlayerScope.Enemies, proxy.Scopes);
        // (1.5, 0, 2.6) is 3 × (0.5, 0, 0.866), the forward of a 30° yaw, so the capsule is
        // expected 3 m along the player's heading from the origin.
        Assert.True(Vector3.Distance(new Vector3(1.5f, 0f, 2.6f), proxy.Avatar.transform.position) < 0.01f);
        Assert.Equal(new Color(1f, 0.3f, 0.8f).ToString(), proxy.Anchor.Find("Look").GetComponent<Renderer>().material.color.ToString());
        Assert.Contains("Test proxy hurt for 5 by Enemy - Hunter (#0); 95/100 left.", log);
        Assert.Equal(2, Regex.Matches(log, "Probe: Enemy - Hunter").Count);

        Assert.Contains("Proxy 'Test Proxy'", Press(0f));
        Assert.False(proxy.Alive);
    }

    [Fact]
    public void Outside_a_level_the_key_only_says_so()
    {
        Engine.UnloadScene();
        Assert.Contains("Test proxy: only in a level, as the host or in single player.", Press(0f));
        Assert.Empty(ProxyPlayer.All);
        Host.NewLevel();
    }
}
