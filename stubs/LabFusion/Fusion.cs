// Stand-in for LabFusion (the multiplayer mod): the lobby state, player ids, module messages and
// their serializer. A lobby is formed between Game processes by Lobby (see Lobby.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref byte[] value);
    }

    public interface INetSerializable
    {
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public sealed class NetWriter : INetSerializer
    {
        readonly BinaryWriter _w;
        public NetWriter(Stream s) { _w = new BinaryWriter(s); }
        public bool IsReader => false;
        public void SerializeValue(ref byte value) => _w.Write(value);
        public void SerializeValue(ref byte[] value) { var v = value ?? Array.Empty<byte>(); _w.Write(v.Length); _w.Write(v); }
    }

    public sealed class NetReader : INetSerializer
    {
        readonly BinaryReader _r;
        public NetReader(Stream s) { _r = new BinaryReader(s); }
        public bool IsReader => true;
        public void SerializeValue(ref byte value) => value = _r.ReadByte();
        public void SerializeValue(ref byte[] value) { int n = _r.ReadInt32(); value = _r.ReadBytes(n); }
    }
}

namespace LabFusion.Network
{
    using LabFusion.Network.Serialization;

    public static class NetworkInfo
    {
        public static bool HasServer => Lobby.Active;
        public static bool IsHost => Lobby.Active && Lobby.IsHost;
    }

    public enum MessageRoute { ReliableToOtherClients, UnreliableToOtherClients }

    public static class CommonMessageRoutes
    {
        public static MessageRoute ReliableToOtherClients => MessageRoute.ReliableToOtherClients;
        public static MessageRoute UnreliableToOtherClients => MessageRoute.UnreliableToOtherClients;
    }

    public sealed class ReceivedMessage
    {
        readonly byte[] _bytes;
        public byte? Sender { get; }
        internal ReceivedMessage(byte? sender, byte[] bytes) { Sender = sender; _bytes = bytes; }
        public T ReadData<T>() where T : INetSerializable, new()
        {
            var data = new T();
            data.Serialize(new NetReader(new MemoryStream(_bytes)));
            return data;
        }
    }

    public static class MessageRelay
    {
        /// <summary>Sends a module message to the other players of the lobby.</summary>
        public static void RelayModule<TMessage, TData>(TData data, MessageRoute route)
            where TMessage : SDK.Modules.ModuleMessageHandler where TData : INetSerializable
        {
            var ms = new MemoryStream();
            data.Serialize(new NetWriter(ms));
            Lobby.Send(typeof(TMessage).FullName, ms.ToArray(), route == MessageRoute.ReliableToOtherClients);
        }
    }
}

namespace LabFusion.SDK.Modules
{
    using LabFusion.Network;

    public abstract class ModuleMessageHandler
    {
        protected abstract void OnHandleMessage(ReceivedMessage received);
        internal void Handle(ReceivedMessage m) => OnHandleMessage(m);
    }

    public static class ModuleMessageManager
    {
        internal static readonly Dictionary<string, ModuleMessageHandler> Handlers = new Dictionary<string, ModuleMessageHandler>();
        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => Handlers[typeof(T).FullName] = new T();

        /// <summary>Hands a received module message to its handler (on the game's frame loop).</summary>
        internal static void Dispatch(string handler, byte sender, byte[] bytes)
        {
            if (Handlers.TryGetValue(handler, out var h)) h.Handle(new ReceivedMessage(sender, bytes));
        }
    }
}

namespace LabFusion.Player
{
    public sealed class MetadataVariable
    {
        readonly string _value;
        public MetadataVariable(string v) { _value = v; }
        public string GetValue() => _value;
    }

    public sealed class PlayerMetadata
    {
        public MetadataVariable Nickname { get; set; }
        public MetadataVariable Username { get; set; }
    }

    public sealed class PlayerID
    {
        public byte SmallID { get; set; }
        public ulong PlatformID { get; set; }
        /// <summary>
        /// In this stub, IsValid is always true, so a player id never becomes invalid. In
        /// LabFusion, an id reads false once it has been cleaned up after its player leaves.
        /// </summary>
        public bool IsValid => true;
        public PlayerMetadata Metadata { get; set; } = new PlayerMetadata();
    }

    public static class PlayerIDManager
    {
        public static byte LocalSmallID => Lobby.LocalSmallId;
        public static ulong LocalPlatformID => Lobby.LocalPlatformId;
        public static IEnumerable<PlayerID> PlayerIDs => Lobby.Players.ToList();
    }
}
