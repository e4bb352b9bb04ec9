using System.Collections.Generic;
using Unity.Multiplayer.Tools.NetworkSimulator.Runtime;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

public class NetHud : MonoBehaviour
{
    public GameObject PlayerPrefab;
    public GameObject EnemyPrefab;
    public int EnemyCount = 3;

    NetworkSimulator _sim;
    bool _latencyOn;

    static readonly List<float> HitLatencies = new List<float>();
    static float _lastInputFrameDelay = -1f;

    public static bool LatencyToggleOn { get; private set; }

    // Called by RelaySession before it points the transport at a Relay
    // allocation and starts the host or client.
    public void RegisterForRelay(NetworkManager nm)
    {
        Register(nm);
    }

    // Called by RelaySession once StartHost has succeeded, as the HOST button does.
    public void SpawnEnemiesForRelay()
    {
        SpawnEnemies();
    }

    void Register(NetworkManager nm)
    {
        nm.NetworkConfig.PlayerPrefab = PlayerPrefab;
        // Reuses a simulator already on the NetworkManager, so registering again does not add a
        // second one. The test is the engine's == null, which ?? would skip.
        _sim = nm.gameObject.GetComponent<NetworkSimulator>();
        if (_sim == null) _sim = nm.gameObject.AddComponent<NetworkSimulator>();
        _sim.ConnectionPreset = NetworkSimulatorPresets.None;
    }

    void ToggleLatency()
    {
        _latencyOn = !_latencyOn;
        LatencyToggleOn = _latencyOn;
        // The preset adds 35 ms of delay with 10 ms jitter each way, which gives the "~70ms RTT"
        // shown on the button.
        _sim.ConnectionPreset = _latencyOn
            ? NetworkSimulatorPreset.Create("Proto60", "", 35, 10, 0, 0)
            : NetworkSimulatorPresets.None;
    }

    void OnGUI()
    {
        var nm = NetworkManager.Singleton;
        GUILayout.BeginArea(new Rect(10, 10, 420, 400));

        // Connect buttons show only while idle. Once hosting or joined, the stats panel replaces
        // them.
        if (nm != null && !nm.IsServer && !nm.IsClient)
        {
            if (GUILayout.Button("HOST", GUILayout.Height(40)))
            {
                Register(nm);
                // Enemies are spawned after StartHost, because Spawn needs a running server.
                if (nm.StartHost()) SpawnEnemies();
            }
            if (GUILayout.Button("CLIENT (join 127.0.0.1 — solo smoke only; Gate 0 uses RELAY below)", GUILayout.Height(40)))
            {
                Register(nm);
                nm.StartClient();
            }
        }
        else if (nm != null)
        {
            GUILayout.Label($"Role: {(nm.IsHost ? "HOST" : "CLIENT")}   Ping: {GetRttMs()} ms");
            GUILayout.Label("Input->motion delay: " + (_lastInputFrameDelay < 0f ? "n/a" : _lastInputFrameDelay + " frame(s)"));
            if (HitLatencies.Count > 0)
            {
                float mean = 0f;
                foreach (var h in HitLatencies) mean += h;
                // The average covers only the retained samples, at most 20.
                GUILayout.Label($"Hit->stagger: last {HitLatencies[HitLatencies.Count - 1]:F0} ms | avg({HitLatencies.Count}) {mean / HitLatencies.Count:F0} ms");
            }
            else
            {
                GUILayout.Label("Hit->stagger: no hits yet");
            }
            GUILayout.Label($"Warps seen (remote object >30 u/s in a frame): {RttLogger.WarpsSeen}   largest {RttLogger.LargestWarp:F2} u");
            GUILayout.Label("WASD move | SPACE dash | LEFT-CLICK strike (aim with mouse)");
            if (_sim != null && GUILayout.Button("Simulated latency: " + (_latencyOn ? "ON (~70ms RTT)" : "OFF"), GUILayout.Height(30)))
                ToggleLatency();
        }
        GUILayout.EndArea();
    }

    // Host reports 0; clients report the RTT to the server - same value the RttLogger CSV uses.
    ulong GetRttMs()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.IsServer) return 0;
        // The cast assumes the transport is UnityTransport. A different transport would throw
        // here.
        return ((UnityTransport)nm.NetworkConfig.NetworkTransport).GetCurrentRtt(NetworkManager.ServerClientId);
    }

    void SpawnEnemies()
    {
        for (int i = 0; i < EnemyCount; i++)
        {
            var pos = new Vector3(Random.Range(-5f, 5f), Random.Range(2f, 5f), 0f);
            var go = Instantiate(EnemyPrefab, pos, Quaternion.identity);
            // This must run on the server, so only the host paths call it.
            go.GetComponent<NetworkObject>().Spawn();
        }
    }

    // Called by DummyEnemy with the time from click to landed stagger; keeps the last 20, in ms.
    public static void ReportHitLatency(float seconds)
    {
        HitLatencies.Add(seconds * 1000f);
        // Oldest samples are dropped first, so the list holds the 20 most recent.
        if (HitLatencies.Count > 20) HitLatencies.RemoveAt(0);
    }

    public static void ReportInputFrameDelay(float frames)
    {
        _lastInputFrameDelay = frames;
    }
}
