// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Collections), which no registry serves.
// The network has one machine, the host: it owns everything, and the messages it sends to all reach its
// own handlers, as they do on a real host. Buffers throw past their ends, as the real ones do.
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }

        public bool StartHost()
        {
            Singleton = this;
            IsServer = true;
            CustomMessagingManager = new CustomMessagingManager();
            SpawnManager = new NetworkSpawnManager();
            return true;
        }
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>The host is the only connected client: its handler gets a copy of the bytes, sent by the server.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            if (handlers.TryGetValue(messageName, out var handler))
                handler(NetworkManager.ServerClientId, new FastBufferReader(messageStream, Allocator.Temp));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        readonly byte[] buffer;
        int position;

        /// <summary>Holds size bytes, or maxSize when that is larger.</summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => buffer = new byte[Math.Max(size, maxSize)];

        void Put(ReadOnlySpan<byte> bytes)
        {
            if (position + bytes.Length > buffer.Length) throw new OverflowException("Writing past the end of the buffer");
            bytes.CopyTo(buffer.AsSpan(position));
            position += bytes.Length;
        }

        public void WriteValueSafe(ulong value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(int value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(float value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(bool value) => Put(BitConverter.GetBytes(value));
        public void WriteValueSafe(Vector3 value) { WriteValueSafe(value.x); WriteValueSafe(value.y); WriteValueSafe(value.z); }
        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0) => Put(value.AsSpan(offset, size < 0 ? value.Length - offset : size));
        public byte[] ToArray() => buffer.AsSpan(0, position).ToArray();
        /// <summary>
        /// Frees nothing in this stub; Netcode's writer releases its native memory on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public class FastBufferReader : IDisposable
    {
        readonly byte[] data;
        int position;

        public FastBufferReader(FastBufferWriter writer, Allocator allocator) => data = writer.ToArray();

        ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || position + count > data.Length) throw new OverflowException("Reading past the end of the buffer");
            position += count;
            return data.AsSpan(position - count, count);
        }

        public void ReadValueSafe(out ulong value) => value = BitConverter.ToUInt64(Take(8));
        public void ReadValueSafe(out int value) => value = BitConverter.ToInt32(Take(4));
        public void ReadValueSafe(out float value) => value = BitConverter.ToSingle(Take(4));
        public void ReadValueSafe(out bool value) => value = Take(1)[0] != 0;
        public void ReadValueSafe(out Vector3 value)
        {
            ReadValueSafe(out float x);
            ReadValueSafe(out float y);
            ReadValueSafe(out float z);
            value = new Vector3(x, y, z);
        }
        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0) => Take(size).CopyTo(value.AsSpan(offset));
        public void Dispose() { }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        internal ulong lastId;
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            var spawner = NetworkManager.Singleton.SpawnManager;
            NetworkObjectId = ++spawner.lastId;
            IsSpawned = true;
            spawner.SpawnedObjects[NetworkObjectId] = this;
        }

        /// <summary>Leaves SpawnedObjects; its object is destroyed.</summary>
        public void Despawn(bool destroy = true)
        {
            NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;
        /// <summary>
        /// This stub accepts an object that is not spawned, and throws NullReferenceException for
        /// null; Netcode's constructor throws ArgumentException and ArgumentNullException for those
        /// cases.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { NetworkObjectId = networkObject.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);
        public bool TryGet(out NetworkObject networkObject)
            => NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        /// <summary>The host owns everything.</summary>
        public bool IsOwner => IsServer;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
        public virtual void OnDestroy() { }
    }
}
