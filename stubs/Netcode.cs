// Stand-in for Unity Netcode, which can't run here. A host listens on 127.0.0.1:PORT and a client
// connects there over loopback TCP and gets its client id; named messages and spawns cross that link,
// and what arrives is handled on the main thread in Engine.Frame(). Messages to clients that don't
// exist go nowhere.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, Reliable, ReliableSequenced }

    public class NetworkManager
    {
        private const byte Hello = 0, Message = 1, SpawnObject = 2;
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        // The connection to each client on a host, to the server on a client.
        private readonly Dictionary<ulong, Link> links = new();
        private readonly ConcurrentQueue<Action> inbox = new();
        private ulong nextClientId = 1, nextObjectId = 1;

        public NetworkManager()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public int Port { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; }
        public NetworkSpawnManager SpawnManager { get; } = new();
        // The prefabs a spawn may name, found on a client by their name.
        public List<GameObject> Prefabs { get; } = new();
        public event Action<ulong> OnClientConnectedCallback;

        // Port 0 takes a free port, which Port then tells.
        public void StartHost(int port)
        {
            IsServer = true;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(ServerClientId));
            new Thread(() =>
            {
                while (true)
                {
                    var tcp = listener.AcceptTcpClient();
                    inbox.Enqueue(() => Accept(new Link(tcp)));
                }
            }) { IsBackground = true }.Start();
        }

        private void Accept(Link link)
        {
            var id = nextClientId++;
            links[id] = link;
            link.Send(Hello, id, "", Array.Empty<byte>());
            Listen(id, link);
            OnClientConnectedCallback?.Invoke(id);
        }

        // Returns once the host has given this client its id.
        public void StartClient(int port)
        {
            Port = port;
            var link = new Link(new TcpClient("127.0.0.1", port));
            LocalClientId = link.Read().id;
            links[ServerClientId] = link;
            Listen(ServerClientId, link);
            inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(LocalClientId));
        }

        private void Listen(ulong sender, Link link) => new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var f = link.Read();
                    inbox.Enqueue(() => Handle(sender, f));
                }
            }
            catch (Exception) { inbox.Enqueue(() => links.Remove(sender)); }
        }) { IsBackground = true }.Start();

        private void Handle(ulong sender, (byte kind, ulong id, string name, byte[] data) f)
        {
            if (f.kind == Message) CustomMessagingManager.Deliver(f.name, sender, f.data);
            if (f.kind != SpawnObject) return;
            var no = UnityEngine.Object.Instantiate(Prefabs.First(p => p.name == f.name), default, Quaternion.identity, null).GetComponent<NetworkObject>();
            no.NetworkObjectId = f.id;
            SpawnManager.SpawnedObjects[f.id] = no;
        }

        internal void Poll()
        {
            while (inbox.TryDequeue(out var a)) a();
        }

        internal IEnumerable<ulong> Remotes => links.Keys.ToList();

        internal void Send(ulong to, string name, byte[] data)
        {
            if (links.TryGetValue(to, out var link)) link.Send(Message, 0, name, data);
        }

        internal void Spawn(NetworkObject no)
        {
            no.NetworkObjectId = nextObjectId++;
            SpawnManager.SpawnedObjects[no.NetworkObjectId] = no;
            foreach (var link in links.Values) link.Send(SpawnObject, no.NetworkObjectId, no.gameObject.name, Array.Empty<byte>());
        }

        private sealed class Link
        {
            private readonly BinaryReader reader;
            private readonly BinaryWriter writer;

            public Link(TcpClient tcp)
            {
                reader = new BinaryReader(tcp.GetStream());
                writer = new BinaryWriter(tcp.GetStream());
            }

            public void Send(byte kind, ulong id, string name, byte[] data)
            {
                writer.Write(kind);
                writer.Write(id);
                writer.Write(name);
                writer.Write(data.Length);
                writer.Write(data);
                writer.Flush();
            }

            public (byte kind, ulong id, string name, byte[] data) Read() =>
                (reader.ReadByte(), reader.ReadUInt64(), reader.ReadString(), reader.ReadBytes(reader.ReadInt32()));
        }
    }

    public class NetworkSpawnManager
    {
        public Dictionary<ulong, NetworkObject> SpawnedObjects { get; } = new();
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// networkDelivery is ignored here, and every message travels the one TCP link in order,
        /// whereas Unity may drop or reorder Unreliable messages.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery) =>
            manager.Send(clientId, messageName, messageStream.ToArray());

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            foreach (var id in manager.Remotes) SendNamedMessage(messageName, id, messageStream, networkDelivery);
        }

        // A message nobody registered a handler for is dropped.
        internal void Deliver(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(data));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream;
        private readonly BinaryWriter writer;

        /// <summary>
        /// Only size is used, as the starting capacity, and allocator is ignored. The stream grows
        /// past maxSize, where Unity's writer throws an OverflowException.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize)
        {
            stream = new MemoryStream(size);
            writer = new BinaryWriter(stream);
        }

        public void WriteValueSafe(string s, bool oneByteChars)
        {
            writer.Write(s.Length);
            foreach (var c in s)
                if (oneByteChars) writer.Write((byte)c);
                else writer.Write((ushort)c);
        }

        public void WriteValueSafe(bool value) => writer.Write(value);
        public void WriteValueSafe(int value) => writer.Write(value);
        public void WriteValueSafe(ulong value) => writer.Write(value);
        internal byte[] ToArray() => stream.ToArray();
        public void Dispose() => writer.Dispose();
    }

    public sealed class FastBufferReader
    {
        private readonly BinaryReader reader;

        internal FastBufferReader(byte[] data) => reader = new BinaryReader(new MemoryStream(data));

        public void ReadValueSafe(out string s, bool oneByteChars = false)
        {
            var chars = new char[reader.ReadInt32()];
            for (var i = 0; i < chars.Length; i++) chars[i] = oneByteChars ? (char)reader.ReadByte() : (char)reader.ReadUInt16();
            s = new string(chars);
        }

        public void ReadValueSafe(out bool value) => value = reader.ReadBoolean();
        public void ReadValueSafe(out int value) => value = reader.ReadInt32();
        public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool AutoObjectParentSync = true;

        // On the host: a new id, into SpawnedObjects, and every client makes the same prefab under that id.
        public void Spawn(bool destroyWithScene) => NetworkManager.Singleton.Spawn(this);
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        /// <summary>
        /// Unity throws for a null or unspawned object, while here null throws
        /// NullReferenceException and an unspawned one gives id 0.
        /// </summary>
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new() { NetworkObjectId = networkObject.NetworkObjectId };
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }
}
