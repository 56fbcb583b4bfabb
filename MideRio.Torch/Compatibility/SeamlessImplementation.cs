/*
 * Detects clients that run Seamless and sends them transfer orders. A probe goes out on the
 * channel, clients that answer with ProbeResponse are recorded in SeamlessUsers, and SendTransfer
 * later sends such a client the destination sector's connection string and server Steam id.
 * Messages use the game's binary serializer on the protobuf contract below.
 */
using ProtoBuf;
using Sandbox.ModAPI;

namespace MideRio.Torch.Compatability;

// Players whose client runs Seamless answer a probe on its channel and are then moved without a reconnect.
public static class SeamlessImplementation
{
    internal const ushort Channel = 2936;

    public static readonly HashSet<ulong> SeamlessUsers = [];

    public static void ProbeUserForSeamless(ulong steamId)
    {
        Send(new SeamlessMessage { Type = SeamlessMessageType.Probe }, steamId);
    }

    public static void HandleSeamlessMessage(ushort channel, byte[] data, ulong sender, bool fromServer)
    {
        // Only messages from clients count.
        if (fromServer)
            return;
        var message = MyAPIGateway.Utilities.SerializeFromBinary<SeamlessMessage>(data);
        // Add returns false for an already known sender, so each user is logged once.
        if (message.Type == SeamlessMessageType.ProbeResponse && SeamlessUsers.Add(sender))
            Plugin.Log.Info($"{sender} uses Seamless");
    }

    public static void SendTransfer(ulong clientId, int destSectorId)
    {
        // An unknown sector id makes the dictionary indexer throw KeyNotFoundException.
        var sector = Plugin.KnownSectors[destSectorId];
        Send(new SeamlessMessage
        {
            Type = SeamlessMessageType.Transfer,
            ConnectionString = sector.ConnectionString,
            ServerSteamId = sector.SteamId
        }, clientId);
    }

    private static void Send(SeamlessMessage message, ulong steamId)
    {
        // The last argument requests reliable delivery.
        MyAPIGateway.Multiplayer.SendMessageTo(Channel, MyAPIGateway.Utilities.SerializeToBinary(message), steamId, true);
    }
}

public enum SeamlessMessageType
{
    Probe,
    ProbeResponse,
    Transfer,
}

/// <summary>
/// The tags 1–3 fix the wire layout that clients must read the same way.
/// </summary>
[ProtoContract]
public class SeamlessMessage
{
    [ProtoMember(1)] public SeamlessMessageType Type { get; set; }
    [ProtoMember(2)] public string? ConnectionString { get; set; }
    [ProtoMember(3)] public ulong ServerSteamId { get; set; }
}
