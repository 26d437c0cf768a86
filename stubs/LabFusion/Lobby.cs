// Stand-in for a Fusion lobby between Game processes on this machine: the host listens on
// 127.0.0.1:PORT, players join it there. Each player has a small id (the host 0) and a platform
// id made from their name, so it stays with them from lobby to lobby; module messages go through the host to the other players and reach their handlers on the
// game's frame loop (Poll). When the host quits the lobby ends for everyone; when a player
// quits the others see them leave.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LabFusion.Player;
using LabFusion.SDK.Modules;

namespace LabFusion
{
    public static class Lobby
    {
        // Frames: [int length][byte type][payload]. Types:
        const byte Hello = 1, Roster = 2, Module = 3;

        sealed class Peer
        {
            public TcpClient Tcp; public BinaryWriter Out; public byte Small; public string Name;
            public readonly object Lock = new object();
        }

        public static bool Active { get; private set; }
        public static bool IsHost { get; private set; }
        public static byte LocalSmallId { get; private set; }
        public static ulong LocalPlatformId => PlatformOf(LocalName);
        public static string LocalName { get; set; } = "Player";
        internal static List<PlayerID> Players = new List<PlayerID>();

        static TcpListener _listener;
        static readonly List<Peer> _peers = new List<Peer>();
        static Peer _server;
        static readonly ConcurrentQueue<Action> _inbox = new ConcurrentQueue<Action>();
        static byte _nextSmall = 1;

        /// <summary>Opens a lobby on 127.0.0.1:port with this player as its host.</summary>
        public static void Host(int port)
        {
            Leave();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            IsHost = true; Active = true; LocalSmallId = 0; _nextSmall = 1;
            Players = new List<PlayerID> { Id(0, LocalName) };
            var listener = _listener;
            new Thread(() =>
            {
                try { while (true) Accept(listener.AcceptTcpClient()); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Joins the lobby hosted on 127.0.0.1:port; false when no lobby answers.</summary>
        public static bool Join(int port)
        {
            Leave();
            var tcp = new TcpClient { NoDelay = true };
            try { tcp.Connect(IPAddress.Loopback, port); }
            catch (SocketException) { return false; }
            _server = new Peer { Tcp = tcp, Out = new BinaryWriter(tcp.GetStream()) };
            Write(_server, Hello, w => w.Write(LocalName));
            // The host answers with the roster, which carries this player's small id.
            var r = new BinaryReader(tcp.GetStream());
            var (type, body) = ReadFrame(r);
            if (type != Roster) { tcp.Close(); _server = null; return false; }
            ApplyRoster(body);
            IsHost = false; Active = true;
            var server = _server;
            new Thread(() => Read(server, r)) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Leaves the lobby (a host's leaving ends it).</summary>
        public static void Leave()
        {
            Active = false; IsHost = false;
            try { _listener?.Stop(); } catch { }
            _listener = null;
            lock (_peers) { foreach (var p in _peers) p.Tcp.Close(); _peers.Clear(); }
            _server?.Tcp.Close();
            _server = null;
            Players = new List<PlayerID>();
            LocalSmallId = 0;
        }

        /// <summary>Hands what arrived to the game (called on its frame loop).</summary>
        public static void Poll()
        {
            while (_inbox.TryDequeue(out var a)) a();
        }

        internal static void Send(string handler, byte[] bytes, bool reliable)
        {
            if (!Active) return;
            if (IsHost) Broadcast(Module, w => { w.Write(LocalSmallId); w.Write(handler); w.Write(bytes.Length); w.Write(bytes); }, null);
            else if (_server != null) Write(_server, Module, w => { w.Write(LocalSmallId); w.Write(handler); w.Write(bytes.Length); w.Write(bytes); });
        }

        static PlayerID Id(byte small, string name) => new PlayerID
        {
            SmallID = small, PlatformID = PlatformOf(name),
            Metadata = new PlayerMetadata { Nickname = new MetadataVariable(name), Username = new MetadataVariable(name) },
        };

        static ulong PlatformOf(string name)
        {
            ulong h = 14695981039346656037UL; // FNV-1a: the same in every process
            foreach (char c in name) h = (h ^ c) * 1099511628211UL;
            return 76561190000000000UL + h % 10000000000UL;
        }

        static void Accept(TcpClient tcp)
        {
            tcp.NoDelay = true; // each message goes out whole at once
            var peer = new Peer { Tcp = tcp, Out = new BinaryWriter(tcp.GetStream()) };
            var r = new BinaryReader(tcp.GetStream());
            var (type, body) = ReadFrame(r);
            if (type != Hello) { tcp.Close(); return; }
            peer.Name = new BinaryReader(new MemoryStream(body)).ReadString();
            lock (_peers)
            {
                peer.Small = _nextSmall++;
                _peers.Add(peer);
                Players = Players.Append(Id(peer.Small, peer.Name)).ToList();
            }
            SendRoster();
            new Thread(() => Read(peer, r)) { IsBackground = true }.Start();
        }

        static void SendRoster()
        {
            List<PlayerID> players;
            lock (_peers) players = Players;
            foreach (var p in Snapshot())
                Write(p, Roster, w =>
                {
                    w.Write(p.Small);
                    w.Write((byte)players.Count);
                    foreach (var id in players) { w.Write(id.SmallID); w.Write(id.Metadata.Nickname.GetValue()); }
                });
        }

        static void ApplyRoster(byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body));
            LocalSmallId = r.ReadByte();
            int n = r.ReadByte();
            var list = new List<PlayerID>();
            for (int i = 0; i < n; i++) { byte s = r.ReadByte(); list.Add(Id(s, r.ReadString())); }
            Players = list;
        }

        static void Read(Peer from, BinaryReader r)
        {
            try
            {
                while (true)
                {
                    var (type, body) = ReadFrame(r);
                    if (type == Roster) _inbox.Enqueue(() => ApplyRoster(body));
                    else if (type == Module)
                    {
                        var br = new BinaryReader(new MemoryStream(body));
                        byte sender = br.ReadByte();
                        string handler = br.ReadString();
                        byte[] bytes = br.ReadBytes(br.ReadInt32());
                        // The host passes a player's message on to the others.
                        if (IsHost) Broadcast(Module, w => { w.Write(sender); w.Write(handler); w.Write(bytes.Length); w.Write(bytes); }, from);
                        _inbox.Enqueue(() => ModuleMessageManager.Dispatch(handler, sender, bytes));
                    }
                }
            }
            catch (Exception)
            {
                // The connection is gone: a player left, or the host ended the lobby.
                _inbox.Enqueue(() =>
                {
                    if (from == _server) { if (_server == from) Leave(); }
                    else if (IsHost)
                    {
                        lock (_peers) { _peers.Remove(from); Players = Players.Where(p => p.SmallID != from.Small).ToList(); }
                        SendRoster();
                    }
                });
            }
        }

        static List<Peer> Snapshot() { lock (_peers) return _peers.ToList(); }

        static void Broadcast(byte type, Action<BinaryWriter> body, Peer except)
        {
            foreach (var p in Snapshot()) if (p != except) Write(p, type, body);
        }

        static void Write(Peer p, byte type, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms)) body(w);
            byte[] b = ms.ToArray();
            try { lock (p.Lock) { p.Out.Write(b.Length + 1); p.Out.Write(type); p.Out.Write(b); p.Out.Flush(); } }
            catch (Exception) { } // the reader notices the closed connection
        }

        static (byte, byte[]) ReadFrame(BinaryReader r)
        {
            int len = r.ReadInt32();
            byte type = r.ReadByte();
            return (type, r.ReadBytes(len - 1));
        }
    }
}
