// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode) and Unity.Collections: the peers
// are managers in this one process; a named message goes at once to the manager whose
// LocalClientId is the target, which is the Singleton while its handler runs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
    }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery
    {
        ReliableSequenced = 3,
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        /// <summary>The managers that have started: the stand-in's network.</summary>
        static readonly List<NetworkManager> _running = new List<NetworkManager>();
        static ulong _nextClientId = 1;
        readonly HashSet<uint> _prefabs = new HashSet<uint>();

        public static NetworkManager Singleton { get; internal set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _running.Select(m => m.LocalClientId).ToList();

        void Awake() => SetSingleton();

        void OnDestroy() => _running.Remove(this);

        public void SetSingleton() => Singleton = this;

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (IsListening) throw new InvalidOperationException("Network prefabs must be added before the network starts.");
            _prefabs.Add(prefab.GetComponent<NetworkObject>().GlobalObjectIdHash);
        }

        internal bool HasPrefab(uint hash) => _prefabs.Contains(hash);

        public bool StartHost()
        {
            IsServer = true;
            return Begin(ServerClientId);
        }

        public bool StartClient() => Begin(_nextClientId++);

        bool Begin(ulong clientId)
        {
            LocalClientId = clientId;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            _running.Add(this);
            return true;
        }

        internal static NetworkManager Peer(ulong clientId) => _running.FirstOrDefault(m => m.LocalClientId == clientId);
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager _owner;
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager target = NetworkManager.Peer(clientId);
            if (target == null || !target.CustomMessagingManager._handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
                return;
            NetworkManager current = NetworkManager.Singleton;
            NetworkManager.Singleton = target;
            try
            {
                handler(_owner.LocalClientId, new FastBufferReader(messageStream.ToArray()));
            }
            finally
            {
                NetworkManager.Singleton = current;
            }
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] _buffer;
        int _length;

        /// <summary>
        /// allocator and maxSize are ignored, so the buffer stays at size bytes and writes beyond
        /// it throw even when maxSize is larger. Netcode's writer would grow up to maxSize.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buffer = new byte[size];
        }

        public unsafe void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            if (_length + sizeof(T) > _buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            T v = value;
            byte* p = (byte*)&v;
            for (int i = 0; i < sizeof(T); i++) _buffer[_length++] = p[i];
        }

        public byte[] ToArray() => _buffer.Take(_length).ToArray();

        /// <summary>
        /// Here the buffer is a managed array with nothing to free, whereas Netcode's writer
        /// releases its native memory on Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] _data;
        int _position;

        internal FastBufferReader(byte[] data)
        {
            _data = data;
        }

        public unsafe void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            if (_position + sizeof(T) > _data.Length) throw new OverflowException("Reading past the end of the buffer");
            T v = default;
            byte* p = (byte*)&v;
            for (int i = 0; i < sizeof(T); i++) p[i] = _data[_position++];
            value = v;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject _networkObject;

        public NetworkObject NetworkObject => _networkObject != null ? _networkObject : (_networkObject = GetComponentInParent<NetworkObject>());
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

        public virtual void OnNetworkSpawn()
        {
        }

        public virtual void OnDestroy()
        {
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        static ulong _nextId = 1;
        /// <summary>Matches a prefab across peers; 0 for an object that is not a prefab's.</summary>
        [SerializeField] internal uint GlobalObjectIdHash = 0;
        NetworkManager _manager;

        public ulong NetworkObjectId { get; private set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool IsOwner => IsSpawned && _manager.LocalClientId == OwnerClientId;

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || !m.IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            if (GlobalObjectIdHash != 0 && !m.HasPrefab(GlobalObjectIdHash))
                throw new InvalidOperationException(name + " is a clone of a prefab that is not a registered network prefab.");
            _manager = m;
            NetworkObjectId = _nextId++;
            OwnerClientId = m.LocalClientId;
            IsSpawned = true;
            m.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            _manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            if (destroy) Destroy(gameObject);
        }

        void OnDestroy() => Despawn(false);
    }

    public struct NetworkObjectReference
    {
        public NetworkObjectReference(NetworkObject networkObject)
        {
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public ulong NetworkObjectId { get; }
    }
}
