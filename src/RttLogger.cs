using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

// Gate-0 instrumentation: appends RTT samples (host: 0; client: current RTT to the
// server) AND net-hud readings (latency-toggle state, warp count) to one CSV,
// flushed every line.
public class RttLogger : MonoBehaviour
{
    public float IntervalSeconds = 1f;

    string _path;
    StreamWriter _w;
    float _next;

    readonly Dictionary<ulong, Vector3> _lastPos = new Dictionary<ulong, Vector3>();

    // Warp-detection instrument: a networked object not owned locally that jumps
    // more than WarpMinDistance in a single frame while moving faster than
    // WarpSpeed counts as one "warp". That covers the enemies and the peer's
    // player, seen from this side.
    const float WarpSpeed = 30f;         // world units / second, over a whole client frame
    const float WarpMinDistance = 0.35f; // ignores ordinary chase/knockback steps

    public static float LargestWarp { get; private set; }
    public static int WarpsSeen { get; private set; }

    void Start()
    {
        _path = Path.Combine(Application.persistentDataPath, "gate0-rtt.csv");
        // Appending keeps earlier sessions, so a header line starts each session's block.
        _w = new StreamWriter(_path, append: true);
        _w.AutoFlush = true;
        _w.WriteLine("unixSeconds,role,rttMs,latencyToggle,warpsSeen");
        Debug.Log("[Gate0] RTT log → " + _path);
    }

    void Update()
    {
        var nm = NetworkManager.Singleton;
        if (nm == null || (!nm.IsServer && !nm.IsClient)) return;

        CountWarps(nm);

        // Uses unscaled time so sampling continues even if timeScale is changed.
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + IntervalSeconds;

        ulong rtt = 0;
        // The host logs 0 because it is the server. Only clients have a transport RTT to it.
        if (!nm.IsServer && nm.NetworkConfig.NetworkTransport is UnityTransport t)
            rtt = t.GetCurrentRtt(NetworkManager.ServerClientId);   // ms, last measured

        _w.WriteLine($"{DateTimeOffset.UtcNow.ToUnixTimeSeconds()},{(nm.IsHost ? "host" : "client")},{rtt},{(NetHud.LatencyToggleOn ? 1 : 0)},{WarpsSeen}");
        _w.Flush();
    }

    void CountWarps(NetworkManager nm)
    {
        // Entries of despawned objects are dropped, so an ID reused later starts afresh.
        foreach (var id in new List<ulong>(_lastPos.Keys))
            if (!nm.SpawnManager.SpawnedObjects.ContainsKey(id)) _lastPos.Remove(id);
        foreach (var kvp in nm.SpawnManager.SpawnedObjects)
        {
            var netObj = kvp.Value;
            // Locally owned objects move under local input, so they are excluded from warp
            // detection.
            if (netObj == null || netObj.IsOwner) continue;

            Vector3 pos = netObj.transform.position;
            if (_lastPos.TryGetValue(kvp.Key, out Vector3 prev))
            {
                float dist = (pos - prev).magnitude;
                // Both thresholds must pass. For example, 0.4 u in 10 ms is 40 u/s and counts,
                // while 0.4 u in 20 ms is 20 u/s and does not.
                float speed = dist / Mathf.Max(Time.deltaTime, 0.001f);
                if (dist > WarpMinDistance && speed > WarpSpeed)
                {
                    WarpsSeen++;
                    if (dist > LargestWarp) LargestWarp = dist;
                    Debug.Log($"[Gate0] warp #{WarpsSeen}: {netObj.name} jumped {dist:F2} u in {Time.deltaTime * 1000f:F0} ms");
                }
            }
            _lastPos[kvp.Key] = pos;
        }
    }

    void OnDestroy() { _w?.Flush(); _w?.Dispose(); }
}
