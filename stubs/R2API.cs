// Stand-in for the R2API mod library: the language table and the networking API. In one process,
// this process is the server when NetworkServer.active and a client when NetworkClient.active.
// Not the real library.
using System;
using System.Collections.Generic;
using R2API.Networking.Interfaces;
using UnityEngine.Networking;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => RoR2.Language.strings[key] = value;
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte
    {
        Clients = 1,
        Server = 2
    }

    public static class NetworkingAPI
    {
        internal static readonly List<Type> registered = new List<Type>();

        // Bytes bound for a peer that this process is not, for the host to hand on with Receive.
        public static List<(NetworkDestination to, byte[] bytes)> Outbox { get; } = new List<(NetworkDestination, byte[])>();

        public static void RegisterMessageType<T>() where T : INetMessage, new()
        {
            if (!registered.Contains(typeof(T))) registered.Add(typeof(T));
        }

        // Creates the registered type by reflection, fills it and runs it, as a received message.
        public static void Receive(byte[] bytes)
        {
            NetworkReader reader = new NetworkReader(bytes);
            INetMessage message = (INetMessage)Activator.CreateInstance(registered[reader.ReadInt32()]);
            message.Deserialize(reader);
            message.OnReceived();
        }

        internal static void Reset() => Outbox.Clear();
    }
}

namespace R2API.Networking.Interfaces
{
    public interface ISerializableObject
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
    }

    public interface INetMessage : ISerializableObject
    {
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            NetworkWriter writer = new NetworkWriter();
            writer.Write(NetworkingAPI.registered.IndexOf(message.GetType()));
            message.Serialize(writer);
            byte[] bytes = writer.ToArray();
            // Bytes for the clients are kept even on a host: remote clients may be listening.
            if (destination.HasFlag(NetworkDestination.Clients))
            {
                NetworkingAPI.Outbox.Add((NetworkDestination.Clients, bytes));
            }
            if (destination.HasFlag(NetworkDestination.Server) && !NetworkServer.active)
            {
                NetworkingAPI.Outbox.Add((NetworkDestination.Server, bytes));
            }
            if ((destination.HasFlag(NetworkDestination.Clients) && NetworkClient.active) ||
                (destination.HasFlag(NetworkDestination.Server) && NetworkServer.active))
            {
                NetworkingAPI.Receive(bytes);
            }
        }
    }
}
