/*
 * Plain data types for world state that sectors share: factions and their members and relations,
 * players with toolbars, identities, GPS markers, stations with store items, bank accounts, bans
 * and planets. They are settable properties with defaults, so serializers can fill them and a
 * fresh object starts in a usable state. In this file only SerializedVector3D carries a protobuf
 * contract. Two members compute values rather than hold them: the squared distance between vectors
 * and the id derived from an identity name.
 */
using System.Security.Cryptography;
using System.Text;
using ProtoBuf;

namespace MideRio.DatabaseEntities;

/// <summary>
/// protobuf-net numbers the public members implicitly rather than by explicit tags, so adding,
/// removing or renaming members can change how stored or sent data is read back.
/// </summary>
[ProtoContract(ImplicitFields = ImplicitFields.AllPublic)]
public class SerializedVector3D
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }

    /// <summary>
    /// Returns the squared length of a − b and skips the square root, so callers compare it against
    /// a squared radius. For example, (0,0,0) and (3,4,0) give 9 + 16 + 0 = 25. Neither argument is
    /// null-checked.
    /// </summary>
    public static double DistanceSquared(SerializedVector3D a, SerializedVector3D b)
    {
        double x = a.X - b.X, y = a.Y - b.Y, z = a.Z - b.Z;
        return x * x + y * y + z * z;
    }
}

/// <summary>
/// Holds three float components, not integers.
/// </summary>
public class SerializedVector3I
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
}

/// <summary>
/// The member lists and both relation maps may be null. The relation maps are keyed by faction id
/// or player id, and the two colours start as zero vectors.
/// </summary>
public class Faction
{
    public long FactionId { get; set; }
    public string Tag { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public string? PrivateInfo { get; set; }
    public List<FactionMember>? Members { get; set; }
    public List<FactionMember>? JoinRequests { get; set; }
    public bool AutoAcceptMember { get; set; }
    public bool AutoAcceptPeace { get; set; }
    public bool AcceptHumans { get; set; }
    public int FactionType { get; set; }
    /// <summary>
    /// Starts as its own zero vector, so it is not null after construction.
    /// </summary>
    public SerializedVector3I CustomColor { get; set; } = new();
    public SerializedVector3I IconColor { get; set; } = new();
    public string? Icon { get; set; }
    public ulong WorkshopId { get; set; }
    public string? WorkshopName { get; set; }
    public Dictionary<long, Relation>? FactionRelations { get; set; }
    public Dictionary<long, Relation>? PlayerRelations { get; set; }
}

public class FactionMember
{
    public long MemberId { get; set; }
    public bool IsLeader { get; set; }
    public bool IsFounder { get; set; }
}

public class Relation
{
    public int RelationType { get; set; }
    public int Reputation { get; set; }
}

/// <summary>
/// Position and Color share the double vector type. The nullable ids and DiscardTime use null for
/// "not set".
/// </summary>
public class Gps
{
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public SerializedVector3D Position { get; set; } = new();
    public SerializedVector3D Color { get; set; } = new();
    public bool ShowOnHud { get; set; }
    public bool AlwaysVisible { get; set; }
    public long? ContractId { get; set; }
    public long? EntityId { get; set; }
    public int Hash { get; set; }
    public DateTime? DiscardTime { get; set; }
    public bool IsObjective { get; set; }
    public bool IsContainerGps { get; set; }
}

/// <summary>
/// ColorMask and Toolbar may be null when no value is stored for the player.
/// </summary>
public class Player
{
    public long PlayerId { get; set; }
    public string? Name { get; set; }
    public long? CharacterEntityId { get; set; }
    public string? Model { get; set; }
    public SerializedVector3I? ColorMask { get; set; }
    public int BlockLimitModifier { get; set; }
    public DateTime LastLoginTime { get; set; }
    public DateTime LastLogoutTime { get; set; }
    public int TransferredPCUDelta { get; set; }
    public Toolbar? Toolbar { get; set; }
    public bool CreativeTools { get; set; }
    public int ActiveAdminSettings { get; set; }
    public int CurrentRank { get; set; }
    public List<long>? DiscoveredFactions { get; set; }
}

/// <summary>
/// Identities carry a numeric id and a name, and GetId derives such an id from a name.
/// </summary>
public class Identity
{
    public long IdentityId { get; set; }
    public string? Name { get; set; }

    // The same name gives the same id in every process (string.GetHashCode is randomized per process).
    public static long GetId(string name)
    {
        // A null name makes Encoding.GetBytes throw. Two different names could in principle hash
        // to the same id.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name));
        // Reads the first 8 hash bytes in the machine's byte order and clears the sign bit, so the
        // id always lies between 0 and long.MaxValue.
        return BitConverter.ToInt64(hash, 0) & long.MaxValue;
    }
}

public class Toolbar
{
    /// <summary>
    /// Starts empty, not null.
    /// </summary>
    public List<Slot> Slots { get; set; } = [];
}

public enum SlotType
{
    None,
    CubeBlock,
    Weapon,
    Consumable,
    Emote,
    VoxelHand,
    Usable,
}

public class Slot
{
    public SlotType Type { get; set; }
    /// <summary>
    /// May be null, for example when a slot has no definition.
    /// </summary>
    public DefinitionId? Definition { get; set; }
}

public class DefinitionId
{
    public string TypeId { get; set; } = "";
    public string SubtypeId { get; set; } = "";
}

public class StoreItem
{
    public long Id { get; set; }
    public int Amount { get; set; }
    public int RemovedAmount { get; set; }
    public DefinitionId? ItemId { get; set; }
    public int ItemType { get; set; }
    public int StoreItemType { get; set; }
    public int UpdateCount { get; set; }
    public string? Prefab { get; set; }
    public int PrefabTotalPcu { get; set; }
    public int PricePerUnit { get; set; }
    public float PricePerUnitDiscount { get; set; }
}

/// <summary>
/// Position, Up and Forward each start as zero vectors until they are set.
/// </summary>
public class Station
{
    public long Id { get; set; }
    public int Type { get; set; }
    public SerializedVector3D Position { get; set; } = new();
    public SerializedVector3D Up { get; set; } = new();
    public SerializedVector3D Forward { get; set; } = new();
    public string? PrefabName { get; set; }
    public bool IsDeepSpace { get; set; }
    public bool IsOnPlanetWithAtmosphere { get; set; }
    public List<StoreItem> StoreItems { get; set; } = [];
}

public class BankAccount
{
    public long Id { get; set; }
    public long Amount { get; set; }
}

public class Ban
{
    public string? Reason { get; set; }
    /// <summary>
    /// Holds the whole Player object, not just an id.
    /// </summary>
    public Player? Target { get; set; }
}

public class Planet
{
    public long PlanetId { get; set; }
    public string? Name { get; set; }
    public SerializedVector3D Center { get; set; } = new();
    public float Radius { get; set; }
    public float Gravity { get; set; }
    public float OxygenLevel { get; set; }
    public string? SubtypeName { get; set; }
    public int Seed { get; set; }
}
