/*
 * Stand-in for the game: network channels on both sides. A packet is serialised with protobuf-net
 * and delivered to the other side's handler when the game next syncs; the server's handler is told
 * which player sent it.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.StandIn
{
    /// <summary>
    /// Channel serves as both the server and the client end of one named channel. SendPacket
    /// refuses types not registered on it, then hands the serialised bytes to the send callback,
    /// which queues them in the game instead of sending them over a network. When the game later
    /// calls Deliver, the handler for that type deserialises the bytes. Registering a name that
    /// already exists returns the existing channel.
    /// </summary>
    public class Channel : IServerNetworkChannel, IClientNetworkChannel
    {
        public string ChannelName { get; }
        readonly Dictionary<Type, Action<byte[], IServerPlayer>> handlers = new();
        public readonly HashSet<Type> Types = new();
        readonly Action<Channel, Type, byte[], IServerPlayer[]> send;

        public Channel(string name, Action<Channel, Type, byte[], IServerPlayer[]> send) { ChannelName = name; this.send = send; }

        INetworkChannel INetworkChannel.RegisterMessageType<T>() { Types.Add(typeof(T)); return this; }
        IServerNetworkChannel IServerNetworkChannel.RegisterMessageType<T>() { Types.Add(typeof(T)); return this; }
        IClientNetworkChannel IClientNetworkChannel.RegisterMessageType<T>() { Types.Add(typeof(T)); return this; }

        public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (data, _) => handler(SerializerUtil.Deserialize<T>(data));
            return this;
        }

        public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> handler)
        {
            handlers[typeof(T)] = (data, from) => handler(from, SerializerUtil.Deserialize<T>(data));
            return this;
        }

        public void SendPacket<T>(T message, params IServerPlayer[] players)
        {
            if (!Types.Contains(typeof(T))) throw new InvalidOperationException($"Message type {typeof(T)} not registered on channel {ChannelName}");
            send(this, typeof(T), SerializerUtil.Serialize(message), players);
        }

        public void SendPacket<T>(T message) => SendPacket(message, Array.Empty<IServerPlayer>());

        public void Deliver(Type t, byte[] data, IServerPlayer from = null) { if (handlers.TryGetValue(t, out var h)) h(data, from); }
    }

    public class NetworkBase
    {
        public readonly Dictionary<string, Channel> Channels = new();
        protected readonly StandInGame game;
        readonly bool server;
        public NetworkBase(StandInGame game, bool server) { this.game = game; this.server = server; }

        protected Channel Register(string name)
        {
            if (!Channels.TryGetValue(name, out var c))
                Channels[name] = c = new Channel(name, (ch, t, data, to) => game.QueuePacket(server, ch.ChannelName, t, data, to));
            return c;
        }
    }

    public class ServerNetwork : NetworkBase, IServerNetworkAPI
    {
        public ServerNetwork(ServerSide s) : base(s.Game, true) { }
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => Register(channelName);
        public IServerNetworkChannel RegisterChannel(string channelName) => Register(channelName);
        public IServerNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;
        public void BroadcastEntityPacket(long entityid, int packetid, byte[] data = null) => game.QueueEntityPacket(entityid, packetid, data);
    }

    public class ClientNetwork : NetworkBase, IClientNetworkAPI
    {
        public ClientNetwork(ClientSide s) : base(s.Game, false) { }
        INetworkChannel INetworkAPI.RegisterChannel(string channelName) => Register(channelName);
        public IClientNetworkChannel RegisterChannel(string channelName) => Register(channelName);
        public IClientNetworkChannel GetChannel(string channelName) => Channels.TryGetValue(channelName, out var c) ? c : null;
    }
}
