// Stand-in for the Multiplayer Tools network simulator, which can't be had here: no packets cross
// in one process, so a preset only says how much delay the transport reports (see UnityTransport).
using UnityEngine;

namespace Unity.Multiplayer.Tools.NetworkSimulator.Runtime
{
    public class NetworkSimulatorPreset
    {
        public int PacketDelayMs { get; private set; }

        // Jitter and loss are taken and not simulated.
        public static NetworkSimulatorPreset Create(string name, string description, int packetDelayMs, int packetJitterMs, int packetLossInterval, int packetLossPercent) =>
            new NetworkSimulatorPreset { PacketDelayMs = packetDelayMs };
    }

    public static class NetworkSimulatorPresets
    {
        public static readonly NetworkSimulatorPreset None = NetworkSimulatorPreset.Create("None", "", 0, 0, 0, 0);
    }

    public class NetworkSimulator : MonoBehaviour
    {
        public NetworkSimulatorPreset ConnectionPreset = NetworkSimulatorPresets.None;
    }
}
