// Stand-in for the engine's netcode (not rebuilt): a host and its clients run in this process; spawns take ids on
// the host, and named messages are carried in-process to the NetworkManager whose LocalClientId is the target.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced = 2
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private static NetworkManager _listeningHost;
        private readonly List<ulong> _connectedClientsIds = new List<ulong>();
        private readonly List<NetworkManager> _clients = new List<NetworkManager>();
        private NetworkManager _host;
        private ulong _nextClientId = 1;

        // The game's own manager: the first one made in this process.
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _connectedClientsIds;
        public NetworkSpawnManager SpawnManager { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public event Action<ulong> OnClientConnectedCallback;

        private void Awake()
        {
            if (Singleton == null)
            {
                Singleton = this;
            }
            SpawnManager = new NetworkSpawnManager();
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void OnDestroy()
        {
            Shutdown();
            if (Singleton == this)
            {
                Singleton = null;
            }
        }

        public bool StartHost()
        {
            Listen(ServerClientId);
            IsServer = true;
            _host = this;
            _listeningHost = this;
            _connectedClientsIds.Add(ServerClientId);
            return true;
        }

        // Connects to the host that listens in this process; the host lists the new client and tells its callbacks.
        public bool StartClient()
        {
            NetworkManager host = _listeningHost;
            if (host == null)
            {
                return false;
            }

            Listen(host._nextClientId++);
            _host = host;
            host._clients.Add(this);
            host._connectedClientsIds.Add(LocalClientId);
            host.OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public void Shutdown()
        {
            if (!IsListening)
            {
                return;
            }

            IsListening = false;
            IsServer = false;
            if (_host != null && _host != this)
            {
                _host._clients.Remove(this);
                _host._connectedClientsIds.Remove(LocalClientId);
            }
            if (_listeningHost == this)
            {
                _listeningHost = null;
            }
            _clients.Clear();
            _connectedClientsIds.Clear();
            _host = null;
        }

        private void Listen(ulong localClientId)
        {
            LocalClientId = localClientId;
            IsListening = true;
        }

        internal NetworkManager FindInSession(ulong clientId)
        {
            if (_host == null)
            {
                return null;
            }

            return new[] { _host }.Concat(_host._clients).FirstOrDefault(manager => manager.LocalClientId == clientId);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        private NetworkSpawnManager _spawnManager;

        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        // On the host: takes the next id and spawns the object locally.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening || !manager.IsServer)
            {
                throw new InvalidOperationException("Only a listening server can spawn network objects.");
            }

            manager.SpawnManager.SpawnNetworkObjectLocally(this, manager.SpawnManager.NextNetworkObjectId++);
        }

        public void Despawn()
        {
            _spawnManager?.SpawnedObjects.Remove(NetworkObjectId);
            _spawnManager = null;
            IsSpawned = false;
        }

        internal void MarkSpawned(NetworkSpawnManager spawnManager, ulong networkId)
        {
            _spawnManager = spawnManager;
            NetworkObjectId = networkId;
            IsSpawned = true;
        }
    }

    public class NetworkSpawnManager
    {
        internal ulong NextNetworkObjectId = 1;

        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new Dictionary<ulong, NetworkObject>();

        // Also what a client calls when the host's spawn reaches it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnNetworkObjectLocally(NetworkObject networkObject, ulong networkId)
        {
            networkObject.MarkSpawned(this, networkId);
            SpawnedObjects[networkId] = networkObject;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers =
            new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner)
        {
            _owner = owner;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback)
        {
            _handlers[name] = callback;
        }

        public void UnregisterNamedMessageHandler(string name)
        {
            _handlers.Remove(name);
        }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            NetworkManager target = _owner.IsListening ? _owner.FindInSession(clientId) : null;
            if (target == null || !target.IsListening)
            {
                throw new InvalidOperationException("Client " + clientId + " is not connected.");
            }

            byte[] payload = messageStream.ToArray();
            Console.WriteLine(string.Format("[netcode] message '{0}' from {1} to {2} ({3} bytes)",
                messageName, _owner.LocalClientId, clientId, payload.Length));
            if (target.CustomMessagingManager._handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler))
            {
                handler(_owner.LocalClientId, new FastBufferReader(payload));
            }
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _buffer = new MemoryStream();
        private readonly int _maxSize;

        // The buffer cannot grow past size.
        public FastBufferWriter(int size, Allocator allocator)
        {
            _maxSize = size;
        }

        public void WriteValueSafe(ref ulong value) => Write(BitConverter.GetBytes(value));

        public void WriteValueSafe(ref bool value) => Write(new[] { value ? (byte)1 : (byte)0 });

        public void Dispose() => _buffer.Dispose();

        internal byte[] ToArray() => _buffer.ToArray();

        private void Write(byte[] bytes)
        {
            if (_buffer.Length + bytes.Length > _maxSize)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
            _buffer.Write(bytes, 0, bytes.Length);
        }
    }

    public struct FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;

        public FastBufferReader(byte[] data)
        {
            _data = data;
            _position = 0;
        }

        public void ReadValueSafe(out ulong value)
        {
            value = BitConverter.ToUInt64(Take(sizeof(ulong)), 0);
        }

        public void ReadValueSafe(out bool value)
        {
            value = Take(sizeof(bool))[0] != 0;
        }

        private byte[] Take(int count)
        {
            if (_data == null || _position + count > _data.Length)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
            byte[] bytes = new byte[count];
            Array.Copy(_data, _position, bytes, 0, count);
            _position += count;
            return bytes;
        }
    }
}
