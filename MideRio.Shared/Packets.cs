/*
 * Wire types for sector traffic over LiteNetLib. A NetworkPacket pairs an operation tag with
 * opaque payload bytes, and each payload class below describes what one operation carries.
 * PacketProcessing keeps one handler per operation and routes each received packet to the matching
 * handler. Init must run before packets arrive, or they find no handler and are dropped.
 */
using System.Text.Json.Serialization;
using LiteNetLib;
using MideRio.DatabaseEntities;

namespace MideRio.PacketHandlers;

/// <summary>
/// No string converter is applied, so System.Text.Json writes these as numbers. Reordering or
/// inserting members changes what both ends read.
/// </summary>
public enum PacketOperation
{
    Sector,
    AllSectors,
    AddSector,
    InitialSync,
    UpdateSector,
    GridTransfer,
    SpawnGrid,
    RPC,
}

public class NetworkPacket
{
    public PacketOperation Operation { get; set; }
    /// <summary>
    /// System.Text.Json writes this array as a base64 string. The payload is itself serialized JSON
    /// of the operation's payload type.
    /// </summary>
    public byte[] Payload { get; set; } = [];
}

public interface IPacketHandler
{
    PacketOperation Operation { get; }
    void Process(NetPeer peer, NetworkPacket packet);
}

public static class PacketProcessing
{
    /// <summary>
    /// Static and shared by every caller, with at most one handler per operation.
    /// </summary>
    private static readonly Dictionary<PacketOperation, IPacketHandler> Handlers = new();

    public static void Init(IEnumerable<IPacketHandler> handlers)
    {
        // A later handler with the same Operation replaces the earlier one. Calling Init again
        // adds or replaces handlers but never removes any.
        foreach (var handler in handlers)
            Handlers[handler.Operation] = handler;
    }

    public static void CallPacketProcessor(NetPeer peer, NetworkPacket packet)
    {
        // A packet whose operation has no handler is ignored without an error.
        if (Handlers.TryGetValue(packet.Operation, out var handler))
            handler.Process(peer, packet);
    }
}

public class SerializedSector
{
    public int SectorId { get; set; }
    public string? Nickname { get; set; }
    public string? ConnectionString { get; set; }
    public SerializedVector3D SectorCenter { get; set; } = new();
    public float SectorRadius { get; set; }
    public string? SectorGroup { get; set; }
    public bool Online { get; set; }
    public ulong SteamId { get; set; }
    public float SimSpeed { get; set; }
    /// <summary>
    /// Parent and Children are left out of the JSON, which also avoids the parent-child cycle.
    /// Receivers rebuild the links from the flat list.
    /// </summary>
    [JsonIgnore] public SerializedSector? Parent { get; set; }
    [JsonIgnore] public List<SerializedSector>? Children { get; set; }
}

/// <summary>
/// Each list may be null when that kind of data is not included.
/// </summary>
public class SyncData
{
    public List<Player>? Players { get; set; }
    public List<Identity>? Identities { get; set; }
    public List<Faction>? Factions { get; set; }
    public List<BankAccount>? BankAccounts { get; set; }
    public List<GpsEntry>? GpsEntries { get; set; }
    public List<Ban>? Bans { get; set; }
    public List<Planet>? Planets { get; set; }
    public DateTime StartupTime { get; set; }
}

public class InitSyncPacket
{
    public SyncData? Data { get; set; }
}

/// <summary>
/// Pairs a marker with its player, because Gps has no owner field.
/// </summary>
public record GpsEntry(long PlayerId, Gps Gps);

public class GridPacket
{
    /// <summary>
    /// Each entry holds one grid object builder in the game's binary serialization, which
    /// SpawnGridEvent reads back.
    /// </summary>
    public List<byte[]> Grids { get; set; } = [];
    public List<long> ContainingPlayers { get; set; } = [];
    public int SourceSectorId { get; set; }
    public int TargetSectorId { get; set; }
    public SerializedVector3D Velocity { get; set; } = new();
    public SerializedVector3D Position { get; set; } = new();
}

/// <summary>
/// Carries only the sector id and its simulation speed, and receivers update their stored sector in
/// place.
/// </summary>
public class SectorUpdatePacket
{
    public int SectorId { get; set; }
    public float SimSpeed { get; set; }
}

public record NewPlayerMessage(ulong ClientSteamId, int PlayerSerialId, string DisplayName, string CharacterModel,
    bool RealPlayer, bool InitialPlayer, bool IsWildlifeEntity);

public record IdentityPacket(long IdentityId, string DisplayName, long CharacterEntityId, string? Model, uint? ColorMask,
    int BlockLimitModifier, DateTime LastLoginTime, DateTime LastLogoutTime, IEnumerable<long>? SavedCharacters,
    SerializedVector3D? LastDeathPosition, IEnumerable<long> ActiveContracts, int TransferredPcuDelta);

public record RespawnPointInfo(long MedicalRoomId, long MedicalRoomGridId, string? MedicalRoomName, float OxygenLevel,
    long OwnerId, SerializedVector3D PreferredCameraPosition, SerializedVector3D MedicalRoomPosition,
    SerializedVector3D MedicalRoomUp, SerializedVector3D MedicalRoomVelocity);

public enum SectorCommandArgumentType
{
    Unknown,
    String,
    Integer,
    Decimal,
    Boolean,
}

public record SectorCommandArgument(string Name, SectorCommandArgumentType Type, bool Optional);

public record SectorCommand(string Path, List<SectorCommandArgument> Arguments, string Plugin);

public class RespawnMessage
{
    public bool JoinGame { get; set; }
    public bool NewIdentity { get; set; }
    public long RespawnEntityId { get; set; }
    public string? RespawnShipId { get; set; }
    public int PlayerSerialId { get; set; }
    public string? ModelName { get; set; }
    public uint Color { get; set; }
}
