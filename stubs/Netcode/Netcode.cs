// Stand-in for Unity's Netcode for GameObjects (Unity.Netcode, Unity.Collections), a small working
// replacement: a machine hosts on a port and others join at an address and port over TCP; named
// messages go between them and reach their handlers on the main thread, in NetworkManager's Update;
// the host spawns each machine's player object, owned by that machine, on every machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream = new();
        private readonly int _capacity;

        /// <summary>
        /// The allocator is ignored and bytes go to a managed stream capped at size, whereas
        /// Netcode allocates the buffer with the given allocator.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator) => _capacity = size;

        private void Write(byte[] bytes)
        {
            if (_stream.Length + bytes.Length > _capacity) throw new OverflowException("Writing past the end of the buffer");
            _stream.Write(bytes, 0, bytes.Length);
        }

        public void WriteValueSafe(int value) => Write(BitConverter.GetBytes(value));
        public void WriteBytesSafe(byte[] value) => Write(value);
        public byte[] ToArray() => _stream.ToArray();
        /// <summary>
        /// Dispose does nothing in this stub, while Netcode's frees the writer's buffer.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;

        public FastBufferReader(byte[] data) => _data = data;

        private void Need(int size)
        {
            if (size < 0 || _position + size > _data.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public void ReadValueSafe(out int value)
        {
            Need(4);
            value = BitConverter.ToInt32(_data, _position);
            _position += 4;
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Need(size);
            Array.Copy(_data, _position, value, offset, size);
            _position += size;
        }
    }

    public sealed class CustomMessagingManager
    {
        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => _manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>
        /// networkDelivery is ignored, and every message goes in order over the single TCP stream,
        /// whereas Netcode passes the delivery mode to its transport.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter messageStream,
            NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced) =>
            _manager.Send(clientId, w =>
            {
                var payload = messageStream.ToArray();
                w.Write((byte)Kind.Named);
                w.Write(name);
                w.Write(payload.Length);
                w.Write(payload);
            });

        internal void Receive(ulong sender, string name, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    public sealed class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    internal enum Kind : byte { Welcome, Spawn, Named }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public ulong OwnerClientId => NetworkObject.OwnerClientId;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public bool IsOwner => IsSpawned && OwnerClientId == NetworkObject.NetworkManager.LocalClientId;
        public virtual void OnNetworkSpawn() { }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public NetworkManager NetworkManager { get; internal set; }
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        // The game's player object, which the host spawns for each machine that joins.
        public Func<GameObject> PlayerPrefab;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; } = new();
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients.Keys.Prepend(ServerClientId).ToList();

        private readonly Dictionary<ulong, BinaryWriter> _clients = new();
        private readonly ConcurrentQueue<(ulong, byte[], BinaryWriter)> _inbox = new();
        private BinaryWriter _server;
        private TcpListener _listener;
        private ulong _nextClientId = 1, _nextObjectId = 1;

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        public void SetSingleton() => Singleton = this;

        // Hosts alone, or on a port (0 takes a free one) that others join; gives the port.
        public int StartHost(int? port = null)
        {
            Begin(true, ServerClientId);
            SpawnPlayer(ServerClientId);
            if (port == null) return 0;
            _listener = new TcpListener(IPAddress.Loopback, port.Value);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// This connects synchronously and throws if the host cannot be reached, while Netcode's
        /// StartClient takes no arguments, reads the address from the transport and returns a bool.
        /// </summary>
        public void StartClient(string address, int port)
        {
            var client = new TcpClient();
            client.Connect(address, port);
            Begin(false, ulong.MaxValue);
            _server = new BinaryWriter(client.GetStream());
            Listen(client, ServerClientId);
        }

        public void Shutdown()
        {
            IsListening = false;
            CustomMessagingManager = null;
            _listener?.Stop();
            _listener = null;
            foreach (var w in _clients.Values.Append(_server).Where(w => w != null)) w.BaseStream.Close();
            _clients.Clear();
            _server = null;
            foreach (var o in SpawnManager.SpawnedObjects.Values) Destroy(o.gameObject);
            SpawnManager = new NetworkSpawnManager();
        }

        private void Begin(bool server, ulong localId)
        {
            IsServer = server;
            IsListening = true;
            LocalClientId = localId;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        private void Accept()
        {
            var listener = _listener;
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    var id = _nextClientId++;
                    _inbox.Enqueue((id, null, new BinaryWriter(client.GetStream())));
                    Listen(client, id);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Listen(TcpClient client, ulong from) => new Thread(() =>
        {
            try
            {
                var reader = new BinaryReader(client.GetStream());
                while (true) _inbox.Enqueue((from, reader.ReadBytes(reader.ReadInt32()), null));
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            _inbox.Enqueue((from, Array.Empty<byte>(), null));
        }) { IsBackground = true }.Start();

        internal void Send(ulong to, Action<BinaryWriter> write)
        {
            var m = new MemoryStream();
            write(new BinaryWriter(m));
            var w = IsServer ? _clients.GetValueOrDefault(to) : to == ServerClientId ? _server : null;
            if (w == null) return;
            try
            {
                w.Write((int)m.Length);
                w.Write(m.ToArray());
                w.Flush();
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        private void SpawnPlayer(ulong owner)
        {
            var id = _nextObjectId++;
            Spawn(id, owner);
            foreach (var client in _clients.Keys) SendSpawn(client, id, owner);
        }

        private void SendSpawn(ulong to, ulong id, ulong owner) =>
            Send(to, w => { w.Write((byte)Kind.Spawn); w.Write(id); w.Write(owner); });

        private void Spawn(ulong id, ulong owner)
        {
            var o = PlayerPrefab().GetComponent<NetworkObject>();
            o.NetworkObjectId = id;
            o.OwnerClientId = owner;
            o.IsSpawned = true;
            o.NetworkManager = this;
            SpawnManager.SpawnedObjects[id] = o;
            foreach (var b in o.GetComponentsInChildren<NetworkBehaviour>()) b.OnNetworkSpawn();
        }

        // Messages reach their handlers here, on the main thread.
        private void Update()
        {
            while (IsListening && _inbox.TryDequeue(out var message))
            {
                var (from, bytes, joined) = message;
                if (joined != null)
                {
                    _clients[from] = joined;
                    // A machine joined: it is told its id and every racer, then its own racer is spawned.
                    Send(from, w => { w.Write((byte)Kind.Welcome); w.Write(from); });
                    foreach (var o in SpawnManager.SpawnedObjects.Values) SendSpawn(from, o.NetworkObjectId, o.OwnerClientId);
                    SpawnPlayer(from);
                    continue;
                }
                if (bytes.Length == 0)
                {
                    // A machine left: the host forgets it and its racer.
                    _clients.Remove(from);
                    foreach (var o in SpawnManager.SpawnedObjects.Values.Where(o => IsServer && o.OwnerClientId == from).ToList())
                    {
                        SpawnManager.SpawnedObjects.Remove(o.NetworkObjectId);
                        Destroy(o.gameObject);
                    }
                    continue;
                }
                var r = new BinaryReader(new MemoryStream(bytes));
                switch ((Kind)r.ReadByte())
                {
                    case Kind.Welcome: LocalClientId = r.ReadUInt64(); break;
                    case Kind.Spawn: Spawn(r.ReadUInt64(), r.ReadUInt64()); break;
                    case Kind.Named: CustomMessagingManager.Receive(from, r.ReadString(), r.ReadBytes(r.ReadInt32())); break;
                }
            }
        }
    }
}
