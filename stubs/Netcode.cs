// Stand-in for Netcode for GameObjects (Unity.Netcode, .Components, .Transports.UTP), which can't
// be had here: one process and no remote peer, so the host is the only server and nothing is sent.
// With no code generation, an RPC method runs at once when called, which is right on the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Multiplayer.Tools.NetworkSimulator.Runtime;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public GameObject PlayerPrefab;
        public NetworkTransport NetworkTransport;
    }

    public class NetworkClient
    {
        public NetworkObject PlayerObject;
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public readonly NetworkConfig NetworkConfig = new NetworkConfig();
        public readonly NetworkSpawnManager SpawnManager = new NetworkSpawnManager();
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;

        public NetworkManager() { Singleton = this; }

        // Server and local client 0 at once; client 0's player object is spawned from PlayerPrefab.
        public bool StartHost()
        {
            IsServer = IsClient = true;
            var client = ConnectedClients[ServerClientId] = new NetworkClient();
            if (NetworkConfig.PlayerPrefab != null)
            {
                client.PlayerObject = Instantiate(NetworkConfig.PlayerPrefab, Vector3.zero, Quaternion.identity).GetComponent<NetworkObject>();
                client.PlayerObject.Spawn();
            }
            return true;
        }

        // No server answers in this process, so nothing is spawned on a client.
        public bool StartClient()
        {
            IsClient = true;
            return true;
        }

        void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong _lastId;
        NetworkManager _manager;

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned => _manager != null;
        // Only the server spawns here, and it owns what it spawns.
        public bool IsOwner => IsSpawned && _manager.IsServer;

        public void Spawn()
        {
            _manager = NetworkManager.Singleton;
            NetworkObjectId = ++_lastId;
            _manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (var b in Behaviours()) b.OnNetworkSpawn();
        }

        // Destroying a spawned object despawns it.
        void OnDestroy()
        {
            if (!IsSpawned) return;
            _manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            _manager = null;
            foreach (var b in Behaviours()) b.OnNetworkDespawn();
        }

        NetworkBehaviour[] Behaviours() => gameObject.Components.OfType<NetworkBehaviour>().ToArray();
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public bool IsServer => NetworkObject.IsSpawned && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject.IsOwner;
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public class NetworkVariable<T>
    {
        T _value;
        public Action<T, T> OnValueChanged;

        // Only a different value counts as a change; its handlers run at once.
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                var previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public enum SendTo { Server }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcAttribute(SendTo target) { }
    }

    public struct RpcReceiveParams
    {
        public ulong SenderClientId;
    }

    // The default is a call from client 0, the host itself.
    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }

    public abstract class NetworkTransport : MonoBehaviour { }
}

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        protected virtual bool OnIsServerAuthoritative() => true;
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class RelayServerData
    {
        public Guid AllocationId;
        public string ConnectionType;
    }

    public class UnityTransport : NetworkTransport
    {
        public RelayServerData RelayServerData { get; private set; }

        public void SetRelayServerData(RelayServerData data) => RelayServerData = data;

        // The only delay between peers here is what the simulator beside this transport adds, each way.
        public ulong GetCurrentRtt(ulong clientId)
        {
            var sim = GetComponent<NetworkSimulator>();
            return sim == null ? 0 : (ulong)(2 * sim.ConnectionPreset.PacketDelayMs);
        }
    }
}
