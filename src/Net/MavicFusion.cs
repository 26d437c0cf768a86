/*
 * Registers one Fusion module message handler and wraps Fusion's server, host and player-ID
 * queries for the rest of the mod. Send packs a kind byte and a payload into MavicPacketData and
 * relays it to the other clients, on a reliable or an unreliable route. On arrival,
 * MavicPacketMessage reads the packet back and passes the sender's small ID, the kind and the
 * payload to MavicNet.OnReceive. HasServer stays false until Register has run.
 */
using System;
using System.Collections.Generic;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using LabFusion.Player;

namespace MavicDrone.Net;

/// <summary>
/// The bridge to Fusion, in its own file because everything here names a Fusion type, and a type
/// that is not there stops the whole mod loading.
/// </summary>
internal static class MavicFusion
{
    /// <summary>
    /// Set by Register; HasServer reads it, so HasServer reports no server before registration.
    /// </summary>
    private static bool _registered;

    public static void Register()
    {
        // Later calls return early, so the handler is registered only once.
        if (_registered) return;
        ModuleMessageManager.RegisterHandler<MavicPacketMessage>();
        _registered = true;
    }

    public static bool HasServer() => _registered && NetworkInfo.HasServer;
    public static bool IsHost() => NetworkInfo.IsHost;
    public static ulong LocalPlatformId() => PlayerIDManager.LocalPlatformID;
    public static byte LocalSmallId() => PlayerIDManager.LocalSmallID;

    public static void Send(byte kind, byte[] payload, bool reliable)
    {
        if (!NetworkInfo.HasServer) return;
        // A null payload becomes an empty array, so the serializer always gets an array.
        var data = new MavicPacketData { kind = kind, payload = payload ?? new byte[0] };
        MessageRelay.RelayModule<MavicPacketMessage, MavicPacketData>(data,
            reliable ? CommonMessageRoutes.ReliableToOtherClients : CommonMessageRoutes.UnreliableToOtherClients);
    }

    /// <summary>Everyone in the room, for the nametags and the name badges.</summary>
    public static void Players(List<(byte small, ulong platform, string name)> list)
    {
        foreach (var id in PlayerIDManager.PlayerIDs)
        {
            if (id == null || !id.IsValid) continue;
            string name = null;
            var meta = id.Metadata;
            if (meta != null)
            {
                // The nickname first, then the username.
                if (meta.Nickname != null) name = meta.Nickname.GetValue();
                if (string.IsNullOrWhiteSpace(name) && meta.Username != null) name = meta.Username.GetValue();
            }
            // When both names are missing or blank, player 3 is shown as "Player 3".
            if (string.IsNullOrWhiteSpace(name)) name = "Player " + id.SmallID;
            list.Add((id.SmallID, id.PlatformID, name));
        }
    }
}

public class MavicPacketData : INetSerializable
{
    public byte kind;
    public byte[] payload;

    public int? GetSize() => 5 + (payload != null ? payload.Length : 0);
    public void Serialize(INetSerializer s)
    {
        s.SerializeValue(ref kind);
        s.SerializeValue(ref payload);
    }
}

public class MavicPacketMessage : ModuleMessageHandler
{
    protected override void OnHandleMessage(ReceivedMessage received)
    {
        // Packets with no sender, or echoed back from the local player, are dropped before they
        // are read.
        if (!received.Sender.HasValue || received.Sender.Value == PlayerIDManager.LocalSmallID) return;
        var data = received.ReadData<MavicPacketData>();
        MavicNet.OnReceive(received.Sender.Value, data.kind, data.payload);
    }
}
