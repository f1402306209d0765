// Stand-in for the engine's networking layer (UnityEngine.Networking) and the networking helper
// (R2API.Networking). One process holds one world, so the network is a loopback: a sent message is
// written to real bytes, read back into a fresh instance and handled on the receiving side.
// A plain replacement; the real engine and helper are not rebuilt here.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
        public static NetworkInstanceId Invalid => new NetworkInstanceId(uint.MaxValue);
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && Equals(o);
        public override int GetHashCode() => (int)Value;
        public override string ToString() => Value.ToString();
    }

    /// <summary>Gets a fresh network id when it wakes; Util.FindNetworkObject looks it up.</summary>
    public class NetworkIdentity : MonoBehaviour
    {
        private static uint nextId = 1;
        internal static readonly Dictionary<NetworkInstanceId, NetworkIdentity> spawned = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        public NetworkInstanceId netId { get; private set; }

        private void Awake()
        {
            netId = new NetworkInstanceId(nextId++);
            spawned[netId] = this;
        }

        private void OnDestroy() => spawned.Remove(netId);

        internal static void Reset() { spawned.Clear(); nextId = 1; }
    }

    public static class NetworkServer
    {
        public static bool active { get; internal set; } = true;
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
    }

    public static class NetworkClient
    {
        public static bool active { get; internal set; } = true;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public void Write(int value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(NetworkInstanceId value) => w.Write(value.Value);
        public void Write(Vector3 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }
        public void Write(Quaternion value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); w.Write(value.w); }
    }

    public class NetworkReader
    {
        private readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
        public int ReadInt32() => r.ReadInt32();
        public float ReadSingle() => r.ReadSingle();
        public bool ReadBoolean() => r.ReadBoolean();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(r.ReadUInt32());
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}

namespace R2API.Networking.Interfaces
{
    public interface INetMessage
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        /// <summary>
        /// Writes the message, reads it back into a fresh instance and runs OnReceived on the
        /// receiving side. On a host both sides are this process. On a pure client, a message to
        /// the server is handled as the server (server active) and what the server sends to the
        /// clients meanwhile is handled as the client again.
        /// </summary>
        public static void Send(this INetMessage message, R2API.Networking.NetworkDestination destination)
        {
            Type type = message.GetType();
            if (!R2API.Networking.NetworkingAPI.IsRegistered(type))
                throw new InvalidOperationException($"Message type {type.FullName} was sent but never registered with NetworkingAPI.");
            var writer = new NetworkWriter();
            message.Serialize(writer);
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            StandIn.Driver.Sent.Add((received, destination));

            bool server = NetworkServer.active;
            bool toServer = (destination & R2API.Networking.NetworkDestination.Server) != 0;
            bool toClients = (destination & R2API.Networking.NetworkDestination.Clients) != 0;
            if (StandIn.Driver.IsPureClient)
            {
                // Only the side that is not this one receives it.
                if (toServer && !server) RunAs(true, received);
                else if (toClients && server) RunAs(false, received);
            }
            else if (toServer || toClients) received.OnReceived();
        }

        private static void RunAs(bool serverActive, INetMessage message)
        {
            bool before = NetworkServer.active;
            NetworkServer.active = serverActive;
            try { message.OnReceived(); }
            finally { NetworkServer.active = before; }
        }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();
        public static void RegisterMessageType<TMessage>() where TMessage : R2API.Networking.Interfaces.INetMessage, new()
            => registered.Add(typeof(TMessage));

        public static bool IsRegistered(Type type) => registered.Contains(type);

        internal static void Reset() => registered.Clear();
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility;
            VersionStrictness = versionStrictness;
        }
    }
}
