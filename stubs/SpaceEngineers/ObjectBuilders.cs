// Stand-in for Space Engineers (VRage.Game / Sandbox.Common object builders): the saved form of worlds, players, factions, grids.
namespace VRage.ObjectBuilders
{
	public struct MyObjectBuilderType
	{
		/// <summary>
		/// Only the type's name is kept here as a string, whereas the game's MyObjectBuilderType
		/// wraps a System.Type; names that match no builder class are therefore carried along
		/// unchanged.
		/// </summary>
		readonly string m_name;
		public MyObjectBuilderType(string name) { m_name = name; }
		/// <summary>
		/// In this stub parsing only adds the "MyObjectBuilder_" prefix when it is missing, so
		/// "CubeGrid" becomes "MyObjectBuilder_CubeGrid" and null stays null; no registered builder
		/// type is looked up, unlike the game, which resolves the name to a type.
		/// </summary>
		public static MyObjectBuilderType ParseBackwardsCompatible(string value) =>
			new(value == null || value.StartsWith("MyObjectBuilder_") ? value : "MyObjectBuilder_" + value);
		public override string ToString() => m_name;
	}

	public struct SerializableDefinitionId
	{
		public string TypeIdString, SubtypeId;
		public SerializableDefinitionId(MyObjectBuilderType type, string subtypeName) { TypeIdString = type.ToString(); SubtypeId = subtypeName; }
		[XmlIgnore] public MyObjectBuilderType TypeId => new(TypeIdString);
	}

	[ProtoContract(IgnoreUnknownSubTypes = true), ProtoInclude(100, typeof(MyObjectBuilder_EntityBase)), ProtoInclude(101, typeof(MyObjectBuilder_CubeBlock))]
	public abstract class MyObjectBuilder_Base
	{
		[ProtoMember(1)] public string SubtypeName;
	}

	[ProtoContract(IgnoreUnknownSubTypes = true), ProtoInclude(100, typeof(MyObjectBuilder_CubeGrid)), ProtoInclude(101, typeof(MyObjectBuilder_Character))]
	[XmlInclude(typeof(MyObjectBuilder_CubeGrid)), XmlInclude(typeof(MyObjectBuilder_Character)), XmlInclude(typeof(MyObjectBuilder_Planet))]
	public abstract class MyObjectBuilder_EntityBase : MyObjectBuilder_Base
	{
		[ProtoMember(1)] public long EntityId;
		[ProtoMember(2)] public MyPositionAndOrientation? PositionAndOrientation;
		[ProtoMember(3)] public string Name;
	}
}

namespace VRage.Game
{
	public enum MyToolbarType { Character, Ship, Seat }
	public enum MyFactionTypes { None, PlayerMade, Miner, Trader, Builder, Pirate }
	public enum MyRelationsBetweenFactions { Neutral, Enemies, Friends }
	public enum MyStationTypeEnum { MiningStation, OrbitalStation, Outpost, SpaceStation }
	public static class MyDamageType { public const string Suicide = "Suicide"; }
	public class CameraControllerSettings { }

	public struct MyDefinitionId
	{
		/// <summary>
		/// The subtype is a plain string in this stub; the game's MyDefinitionId keeps it as a
		/// MyStringHash in SubtypeId and reads SubtypeName from that hash.
		/// </summary>
		public MyObjectBuilderType TypeId;
		public string SubtypeName;
		public MyDefinitionId(MyObjectBuilderType type, string subtypeName) { TypeId = type; SubtypeName = subtypeName; }
		public static implicit operator MyDefinitionId(SerializableDefinitionId id) => new(id.TypeId, id.SubtypeId);
		public static implicit operator SerializableDefinitionId(MyDefinitionId id) => new(id.TypeId, id.SubtypeName);
		public override string ToString() => $"{TypeId}/{SubtypeName}";
	}

	public struct DefinitionIdBlit
	{
		public MyObjectBuilderType TypeId;
		public string SubtypeId;
		public DefinitionIdBlit(MyObjectBuilderType type, string subtypeId) { TypeId = type; SubtypeId = subtypeId; }
		public static implicit operator MyDefinitionId(DefinitionIdBlit id) => new(id.TypeId, id.SubtypeId);
	}

	public class MyDefinitionBase { public MyDefinitionId Id; }

	public struct SerializableRange
	{
		public float Min, Max;
		public SerializableRange(float min, float max) { Min = min; Max = max; }
	}

	public struct WorkshopId
	{
		public ulong Id;
		public string ServiceName;
	}

	[XmlInclude(typeof(MyObjectBuilder_BankingSystem))]
	public class MyObjectBuilder_SessionComponent : MyObjectBuilder_Base { }

	public class MyObjectBuilder_SessionSettings
	{
		public short MaxPlayers = 16;
		public bool EnableFriendlyFire = true, EnableEconomy = true;
	}

	public class MyObjectBuilder_World
	{
		public MyObjectBuilder_Checkpoint Checkpoint;
		public MyObjectBuilder_Sector Sector;
		public List<MyObjectBuilder_Planet> Planets;
	}

	public class MyObjectBuilder_Sector : MyObjectBuilder_Base
	{
		public List<MyObjectBuilder_EntityBase> SectorObjects = new();
	}

	public class MyObjectBuilder_Checkpoint : MyObjectBuilder_Base
	{
		public struct PlayerId
		{
			public ulong ClientId;
			public int SerialId;
			public PlayerId(ulong steamId, int serialId = 0) { ClientId = steamId; SerialId = serialId; }
		}

		public string SessionName;
		public long ElapsedGameTime;
		public MyObjectBuilder_SessionSettings Settings = new();
		public List<MyObjectBuilder_Identity> Identities = new();
		public List<long> NonPlayerIdentities = new();
		public SerializableDictionary<PlayerId, MyObjectBuilder_Player> AllPlayersData = new();
		public List<MyObjectBuilder_Player> AllPlayers = new();
		public SerializableDictionary<PlayerId, List<SerializableVector3>> AllPlayersColors = new();
		public MyObjectBuilder_FactionCollection Factions = new();
		public SerializableDictionary<long, MyObjectBuilder_Gps> Gps = new();
		public SerializableDictionary<ulong, MyPromoteLevel> PromotedUsers = new();
		public SerializableDictionary<ulong, int> RemoteAdminSettings = new();
		public List<ulong> CreativeTools = new();
		public List<MyObjectBuilder_SessionComponent> SessionComponents = new();
		public List<MyObjectBuilder_Client> Clients = new();
	}

	public class MyObjectBuilder_Client
	{
		public ulong SteamId;
		public string Name, ClientService;
		public bool IsAdmin;
	}

	public class MyObjectBuilder_Identity : MyObjectBuilder_Base
	{
		public long IdentityId, PlayerId, CharacterEntityId;
		public string DisplayName, Model;
		public SerializableVector3? ColorMask;
		public int BlockLimitModifier, TransferedPCUDelta;
		public DateTime LastLoginTime, LastLogoutTime;
		public HashSet<long> SavedCharacters = new();
		public List<long> RespawnShips = new(), ActiveContracts = new();
		public Vector3D? LastDeathPosition;
	}

	public class MyObjectBuilder_Player : MyObjectBuilder_Base
	{
		public string DisplayName;
		public long IdentityId;
		public MyObjectBuilder_Toolbar Toolbar;
		public bool CreativeToolsEnabled;
		public int RemoteAdminSettings;
		public MyPromoteLevel PromoteLevel;
		public SerializableDictionary<long, CameraControllerSettings> CameraData = new();
		public List<CameraControllerSettings> EntityCameraData = new();
	}

	public class MyObjectBuilder_Toolbar : MyObjectBuilder_Base
	{
		public class Slot
		{
			public int Index;
			public MyObjectBuilder_ToolbarItem Data;
		}

		public MyToolbarType ToolbarType;
		public List<Slot> Slots = new();
	}

	public class MyObjectBuilder_FactionCollection : MyObjectBuilder_Base
	{
		public List<MyObjectBuilder_Faction> Factions = new();
		public SerializableDictionary<long, long> Players = new();
		public List<MyObjectBuilder_FactionRelation> Relations = new();
		public List<MyObjectBuilder_PlayerFactionRelation> RelationsWithPlayers = new();
		public List<MyObjectBuilder_FactionsVisEntry> PlayerToFactionsVis = new();
	}

	public class MyObjectBuilder_Faction
	{
		public long FactionId;
		public string Tag, Name, Description, PrivateInfo, FactionIcon;
		public List<MyObjectBuilder_FactionMember> Members = new(), JoinRequests = new();
		public bool AutoAcceptMember, AutoAcceptPeace, AcceptHumans = true, EnableFriendlyFire = true;
		public MyFactionTypes FactionType;
		public List<MyObjectBuilder_Station> Stations = new();
		public SerializableVector3 CustomColor, IconColor;
		public WorkshopId? FactionIconWorkshopId;
		public int TransferedPCUDelta, Score;
		public float ObjectivePercentageCompleted;
	}

	public struct MyObjectBuilder_FactionMember
	{
		public long PlayerId;
		public bool IsLeader, IsFounder;
	}

	public struct MyObjectBuilder_FactionRelation
	{
		public long FactionId1, FactionId2;
		public MyRelationsBetweenFactions Relation;
		public int Reputation;
	}

	public struct MyObjectBuilder_PlayerFactionRelation
	{
		public long PlayerId, FactionId;
		public MyRelationsBetweenFactions Relation;
		public int Reputation;
	}

	public class MyObjectBuilder_FactionsVisEntry
	{
		public ulong PlayerId;
		public int SerialId;
		public long IdentityId;
		public List<long> DiscoveredFactions = new();
	}

	public class MyObjectBuilder_Station
	{
		public long Id, StationEntityId, SafeZoneEntityId;
		public SerializableVector3D Position;
		public SerializableVector3 Up, Forward;
		public MyStationTypeEnum StationType;
		public string PrefabName;
		public bool IsDeepSpaceStation, IsOnPlanetWithAtmosphere;
		public List<MyObjectBuilder_StoreItem> StoreItems = new();
	}

	public class MyObjectBuilder_Gps : MyObjectBuilder_Base
	{
		public class Entry
		{
			public string name, DisplayName, description;
			public Vector3D coords;
			public bool showOnHud, alwaysVisible, isObjective;
			public long contractId, entityId;
			public Color color;
		}

		public List<Entry> Entries = new();
	}

	[ProtoContract]
	public class MyObjectBuilder_CubeGrid : MyObjectBuilder_EntityBase
	{
		[ProtoMember(1)] public string DisplayName;
		[ProtoMember(2)] public List<MyObjectBuilder_CubeBlock> CubeBlocks = new();
		[ProtoMember(3)] public SerializableVector3 LinearVelocity;

		public BoundingSphereD CalculateBoundingSphere() => new(PositionAndOrientation?.Position ?? default,
			(CubeBlocks.Select(b => new Vector3D(b.Min.X, b.Min.Y, b.Min.Z).Length()).DefaultIfEmpty().Max() + 1) * MyObjectBuilder_CubeBlock.BlockSize);
	}

	[ProtoContract, ProtoInclude(100, typeof(MyObjectBuilder_Cockpit)), ProtoInclude(101, typeof(MyObjectBuilder_LandingGear)), ProtoInclude(102, typeof(MyObjectBuilder_MedicalRoom))]
	[XmlInclude(typeof(MyObjectBuilder_Cockpit)), XmlInclude(typeof(MyObjectBuilder_LandingGear)), XmlInclude(typeof(MyObjectBuilder_MedicalRoom))]
	public class MyObjectBuilder_CubeBlock : MyObjectBuilder_Base
	{
		public const double BlockSize = 2.5;
		[ProtoMember(1)] public long EntityId;
		[ProtoMember(2)] public SerializableVector3I Min;
		[ProtoMember(3)] public long Owner;
		[ProtoMember(4)] public string CustomName;
	}

	[ProtoContract]
	public class MyObjectBuilder_Character : MyObjectBuilder_EntityBase
	{
		[ProtoMember(1)] public string DisplayName;
		[ProtoMember(2)] public string CharacterModel;
		[ProtoMember(3)] public long? OwningPlayerIdentityId;
		[ProtoMember(4)] public SerializableVector3 LinearVelocity;
		[ProtoMember(5)] public bool IsDead;
	}

	public class MyObjectBuilder_Planet : MyObjectBuilder_EntityBase
	{
		public string StorageName, PlanetGenerator;
		public int Seed;
		public float Radius, MinimumSurfaceRadius, MaximumHillRadius, GravityFalloff, SurfaceGravity;
		public bool HasAtmosphere;
	}
}

namespace VRage.Game.ObjectBuilders
{
	[XmlInclude(typeof(MyObjectBuilder_ToolbarItemCubeBlock)), XmlInclude(typeof(MyObjectBuilder_ToolbarItemWeapon)), XmlInclude(typeof(MyObjectBuilder_ToolbarItemConsumable))]
	[XmlInclude(typeof(MyObjectBuilder_ToolbarItemEmote)), XmlInclude(typeof(MyObjectBuilder_ToolbarItemVoxelHand)), XmlInclude(typeof(MyObjectBuilder_ToolbarItemUsable))]
	public abstract class MyObjectBuilder_ToolbarItem : MyObjectBuilder_Base { }
	public abstract class MyObjectBuilder_ToolbarItemDefinition : MyObjectBuilder_ToolbarItem { public SerializableDefinitionId DefinitionId; }
	public class MyObjectBuilder_ToolbarItemCubeBlock : MyObjectBuilder_ToolbarItemDefinition { }
	public class MyObjectBuilder_ToolbarItemWeapon : MyObjectBuilder_ToolbarItemDefinition { }
	public class MyObjectBuilder_ToolbarItemConsumable : MyObjectBuilder_ToolbarItemDefinition { }
	public class MyObjectBuilder_ToolbarItemEmote : MyObjectBuilder_ToolbarItemDefinition { }
	public class MyObjectBuilder_ToolbarItemVoxelHand : MyObjectBuilder_ToolbarItemDefinition { }
	public class MyObjectBuilder_ToolbarItemUsable : MyObjectBuilder_ToolbarItemDefinition { }
}

namespace VRage.Game.ObjectBuilders.Definitions
{
	public enum ItemTypes { PhysicalItem, Oxygen, Hydrogen, Grid, Repair }
	public enum StoreItemTypes { Offer, Order }

	public class MyObjectBuilder_StoreItem
	{
		public long Id;
		public SerializableDefinitionId? Item;
		public ItemTypes ItemType;
		public StoreItemTypes StoreItemType;
		public int Amount, RemovedAmount, PricePerUnit, UpdateCount, PrefabTotalPcu;
		public float PricePerUnitDiscount;
		public string PrefabName;
	}
}

namespace VRage.Game.ObjectBuilders.Components.BankingAndCurrency
{
	public class MyObjectBuilder_BankingSystem : MyObjectBuilder_SessionComponent
	{
		public class MyObjectBuilder_AccountEntry
		{
			public long OwnerIdentifier;
			public MyObjectBuilder_Account Account;
		}

		public List<MyObjectBuilder_AccountEntry> Accounts = new();
	}

	public class MyObjectBuilder_Account : MyObjectBuilder_Base
	{
		public long OwnerIdentifier, Balance;
		public List<MyObjectBuilder_AccountLogEntry> Log = new();
	}

	public class MyObjectBuilder_AccountLogEntry
	{
		public long ChangeIdentifier, Amount;
	}
}

namespace Sandbox.Common.ObjectBuilders
{
	[ProtoContract]
	public class MyObjectBuilder_Cockpit : MyObjectBuilder_CubeBlock
	{
		[ProtoMember(1)] public MyObjectBuilder_Character Pilot;
	}

	[ProtoContract]
	public class MyObjectBuilder_LandingGear : MyObjectBuilder_CubeBlock
	{
		[ProtoMember(1)] public bool AutoLock;
		[ProtoMember(2)] public bool IsLocked;
		[ProtoMember(3)] public float? MasterToSlave;
		[ProtoMember(4)] public SerializableVector3? GearPivotPosition;
		[ProtoMember(5)] public MyPositionAndOrientation? OtherPivot;
		[ProtoMember(6)] public long? AttachedEntityId;
		[ProtoMember(7)] public LandingGearMode LockMode;
	}

	[ProtoContract]
	public class MyObjectBuilder_MedicalRoom : MyObjectBuilder_CubeBlock { }
}

namespace SpaceEngineers.Game.ModAPI.Ingame
{
	public enum LandingGearMode { Unlocked, ReadyToLock, Locked }
}
