/*
 * Drives the example's scene end to end through Program.Run and checks both object state and the
 * text that Program.Screen returns. xUnit makes a new instance for each test, so the field
 * initializer, the constructor and Dispose bracket each test with a fresh scene, one opening frame
 * and a full teardown. Static state such as Input.Held outlives a scene, so Dispose clears the
 * held keys before destroying it. Relay join codes and the RTT CSV are files, so they outlast a
 * scene and even the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// src/ keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds the example's scene, runs its first frame and drives it with the commands a user types.
public sealed class Gate0Tests : IDisposable
{
    /// <summary>
    /// This initializer runs before the constructor, so the scene exists when the opening frame
    /// runs.
    /// </summary>
    readonly GameObject _hud = Program.BuildScene();

    /// <summary>
    /// One frame lets every behaviour's Start run and the HUD draw before a test clicks.
    /// </summary>
    public Gate0Tests() => Program.Run("wait 1");

    public void Dispose()
    {
        // "keys" with no letters empties Input.Held; without this, keys held in one test would
        // still be held in the next.
        Program.Run("keys");
        PlayerLoop.DestroyScene();
    }

    static NetworkManager Nm => NetworkManager.Singleton;
    /// <summary>
    /// Valid only after StartHost, which creates client 0's entry.
    /// </summary>
    static Transform Player => Nm.ConnectedClients[NetworkManager.ServerClientId].PlayerObject.transform;

    static void Place(DummyEnemy dummy, float x, float y) => dummy.transform.position = new Vector3(x, y, 0f);

    [Fact]
    public void HostLocallySpawnsOwnedPlayerAndDummies()
    {
        Program.Run("click HOST");
        Program.Run("wait 1");

        Assert.True(Nm.IsHost);
        Assert.True(Nm.ConnectedClients[NetworkManager.ServerClientId].PlayerObject.IsOwner);
        Assert.Equal(_hud.GetComponent<NetHud>().EnemyCount, DummyEnemy.All.Count);
        Assert.Contains("Role: HOST   Ping: 0 ms", Program.Screen());
    }

    [Fact]
    public void JoinLocallyIsClientOnly()
    {
        Program.Run("click CLIENT");
        Program.Run("wait 1");

        Assert.True(Nm.IsClient);
        Assert.False(Nm.IsServer);
        Assert.Contains("Role: CLIENT", Program.Screen());
    }

    [Fact]
    public void LatencyToggleFlipsAndClientPingFollows()
    {
        Program.Run("click CLIENT");
        Program.Run("click Simulated");
        Program.Run("wait 1");
        // The stub transport reports twice the preset's one-way delay, so 70 ms means 35 ms each
        // way.
        Assert.Contains("[Simulated latency: ON (~70ms RTT)]", Program.Screen());
        Assert.Contains("Ping: 70 ms", Program.Screen());

        Program.Run("click Simulated");
        Program.Run("wait 1");
        Assert.Contains("[Simulated latency: OFF]", Program.Screen());
        Assert.Contains("Ping: 0 ms", Program.Screen());
    }

    [Fact]
    public void HeldKeysMoveOwnedPlayerAtSixUnitsASecond()
    {
        Program.Run("click HOST");
        Program.Run("keys D");
        Program.Run("wait 60");
        // Sixty frames at a fixed 1/60 s is one second, so 6 units means 6 units a second.
        Assert.Equal(6f, Player.position.x, 2);

        var start = Player.position;
        Program.Run("keys WD");
        Program.Run("wait 60");
        // Holding W and D still covers 6 units, not about 8.49 (6 × √2), so diagonal input is not
        // faster.
        Assert.Equal(6f, (Player.position - start).magnitude, 2);
    }

    [Fact]
    public void DashNeedsDirectionAndReportsInputDelay()
    {
        Program.Run("click HOST");
        Program.Run("space");
        Program.Run("wait 10");
        // Space with no key held leaves the player at x 0.
        Assert.Equal(0f, Player.position.x);

        Program.Run("keys D");
        // The space command runs a frame itself, which with the eight waited makes the nine frames
        // counted below.
        Program.Run("space");
        Program.Run("wait 8");
        // Nine frames at dash speed (0.14 s), against 0.9 units at walking speed.
        Assert.Equal(9 * 22f / 60f, Player.position.x, 2);
        Assert.Matches(@"Input->motion delay: \d+ frame\(s\)", Program.Screen());
    }

    [Fact]
    public void StrikeKnocksBackAndFlashesOnlyDummiesInRangeAndArc()
    {
        Program.Run("click HOST");
        var (hit, behind, far) = (DummyEnemy.All[0], DummyEnemy.All[1], DummyEnemy.All[2]);
        Place(hit, 1f, 0f);
        Place(behind, -1f, 0f);
        Place(far, 3f, 0.5f);

        // The player is at the origin, so a strike at (1, 0) points along +x; the command runs one
        // frame.
        Program.Run("strike 1 0");

        // The dummy at x 1 lands at 1.8, pushed 0.8 units along the strike direction.
        Assert.Equal(1.8f, hit.transform.position.x, 3);
        Assert.Equal(Color.white, hit.GetComponent<SpriteRenderer>().color);
        Assert.True(Vector3.Distance(behind.transform.position, new Vector3(-1f, 0f, 0f)) < 0.1f);
        Assert.True(Vector3.Distance(far.transform.position, new Vector3(3f, 0.5f, 0f)) < 0.1f);
        Assert.NotEqual(Color.white, behind.GetComponent<SpriteRenderer>().color);
        Assert.Matches(@"Hit->stagger: last \d+ ms \| avg\(\d+\) \d+ ms", Program.Screen());

        Program.Run("wait 10");
        // Ten frames (about 0.17 s of fixed time) later, the flash has ended.
        Assert.NotEqual(Color.white, hit.GetComponent<SpriteRenderer>().color);
    }

    [Fact]
    public void HitClampsKnockbackIgnoresNaNAndGivesStrikerAggro()
    {
        Program.Run("click HOST");
        var dummy = DummyEnemy.All[0];
        // The other two dummies are moved far off so they neither push nor distract this one.
        Place(DummyEnemy.All[1], 50f, 50f);
        Place(DummyEnemy.All[2], -50f, 50f);
        Place(dummy, 2f, 0f);

        dummy.HitRpc(new Vector2(float.NaN, 0f));
        Assert.Equal(new Vector3(2f, 0f, 0f), dummy.transform.position);

        // A second peer's player, farther away than the host's, strikes with a long knockback.
        var peer = new GameObject("Peer").AddComponent<NetworkObject>();
        peer.transform.position = new Vector3(2.8f, 6f, 0f);
        Nm.ConnectedClients[7] = new NetworkClient { PlayerObject = peer };
        // A knockback of 10 still ends at x 2.8, the same 0.8 units as the strike test, so the
        // push is capped.
        dummy.HitRpc(new Vector2(10f, 0f), new RpcParams { Receive = new RpcReceiveParams { SenderClientId = 7 } });
        Assert.Equal(2.8f, dummy.transform.position.x, 3);

        Program.Run("wait 60");
        Assert.Equal(2.8f, dummy.transform.position.x, 2);
        // The host is 2.8 units away and the peer 6, so moving up toward y 6 shows the dummy
        // chases its striker, not the nearest player.
        Assert.True(dummy.transform.position.y > 1f);
    }

    [Fact]
    public void DummiesCloseOnNearestPlayerAndStackedOnesPushApart()
    {
        Program.Run("click HOST");
        var (lone, a, b) = (DummyEnemy.All[0], DummyEnemy.All[1], DummyEnemy.All[2]);
        Place(lone, 4f, 0f);
        // Both dummies start on the same point.
        Place(a, -3f, -3f);
        Place(b, -3f, -3f);

        Program.Run("wait 240");

        // The last chase step stops at or just inside StopDistance.
        Assert.InRange(Vector3.Distance(lone.transform.position, Player.position), 1.07f, 1.1f);
        Assert.True(Vector3.Distance(a.transform.position, b.transform.position) > 0.5f);
    }

    static string HostViaRelay()
    {
        Program.Run("click HOST via");
        Program.Run("wait 1");
        // On the relay host, the field line shows the issued six-character join code.
        return Regex.Match(Program.Screen(), @"field: ([A-Z0-9]{6})\b").Groups[1].Value;
    }

    [Fact]
    public void RelayHostSignsInAndShowsJoinCode()
    {
        // Sign-in already happened during the constructor's opening frame, before any click.
        Assert.Contains("RELAY — signed in (player ", Program.Screen());

        string code = HostViaRelay();

        Assert.Equal(6, code.Length);
        Assert.True(Nm.IsHost);
        Assert.Equal(3, DummyEnemy.All.Count);
    }

    [Fact]
    public void RelayJoinRefusesShortAndUnknownCodesAndJoinsAnIssuedOne()
    {
        string code = HostViaRelay();
        // A new scene in the same process; the code's file in the temp folder survives, so the
        // last join below can find it.
        PlayerLoop.DestroyScene();
        Program.BuildScene();
        Program.Run("wait 1");

        Program.Run("type ABC");
        Program.Run("click JOIN");
        Program.Run("wait 1");
        Assert.Contains("RELAY — join code must be 6 characters", Program.Screen());

        // Six characters but never issued, so no file exists for it and the join fails.
        Program.Run("type ------");
        Program.Run("click JOIN");
        Program.Run("wait 1");
        Assert.Contains("RELAY — join failed: ", Program.Screen());

        Program.Run("type " + code.ToLowerInvariant());
        Program.Run("click JOIN");
        Program.Run("wait 1");
        Assert.True(Nm.IsClient);
        Assert.Contains("Role: CLIENT", Program.Screen());
    }

    [Fact]
    public void SelfTestRunGetsAllocationAndCodeThenQuits()
    {
        var run = Process.Start(new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "-gate0-selftest" })
        {
            RedirectStandardOutput = true,
            RedirectStandardInput = true,
        });
        // Closing input makes ReadLine return null, so the child's command loop ends without
        // waiting.
        run.StandardInput.Close();
        string output = run.StandardOutput.ReadToEnd();
        Assert.True(run.WaitForExit(60000));

        Assert.Equal(0, run.ExitCode);
        Assert.Matches(@"\[Gate0\] RELAY SELFTEST OK region=\S+ code=[A-Z0-9]{6}", output);
    }

    [Fact]
    public void CsvLogsHeaderThenRowsWhileConnected()
    {
        Program.Run("click CLIENT");
        Program.Run("click Simulated");
        Program.Run("wait 60");
        Program.Run("click Simulated");
        PlayerLoop.DestroyScene();

        var lines = File.ReadAllLines(Path.Combine(Application.persistentDataPath, "gate0-rtt.csv"));
        // The CSV keeps rows from earlier runs, so the last header marks where this run's rows
        // begin.
        int header = Array.LastIndexOf(lines, "unixSeconds,role,rttMs,latencyToggle,warpsSeen");
        var rows = lines.Skip(header + 1).ToArray();
        Assert.True(header >= 0);
        // The first row is logged before the toggle (0 ms, toggle 0), the second after it (70 ms,
        // toggle 1).
        Assert.Matches(@"^\d+,client,0,0,0$", rows[0]);
        Assert.Matches(@"^\d+,client,70,1,0$", rows[1]);
    }
}
