// Stand-in for Space Engineers (Sandbox.Game): factions, relations, stations and stores, economy, banking, procedural stations.
namespace VRage.Game.Components
{
	public abstract class MySessionComponentBase
	{
		public virtual void Init(MyObjectBuilder_SessionComponent sessionComponent) { }
		public virtual MyObjectBuilder_SessionComponent GetObjectBuilder() => null;
		public virtual void BeforeStart() { }
	}
}

namespace Sandbox.Game.Entities.Blocks
{
	public class MyStoreItem
	{
		public long Id;
		public SerializableDefinitionId? Item;
		public ItemTypes ItemType;
		public StoreItemTypes StoreItemType;
		public int Amount, RemovedAmount, PricePerUnit, UpdateCount, PrefabTotalPcu;
		public float PricePerUnitDiscount;
		public string PrefabName;

		public MyStoreItem(MyObjectBuilder_StoreItem builder) => MyGameLog.CopyFields(builder, this);
		public MyObjectBuilder_StoreItem GetObjectBuilder() => MyGameLog.CopyFields(this, new MyObjectBuilder_StoreItem());
	}
}

namespace Sandbox.Game.World
{
	public struct MyFactionMember
	{
		public long PlayerId;
		public bool IsLeader, IsFounder;
		public MyFactionMember(long playerId, bool isLeader, bool isFounder = false) { PlayerId = playerId; IsLeader = isLeader; IsFounder = isFounder; }
	}

	public class MyStation
	{
		public const double SAFEZONE_SIZE = 150;
		public long Id, FactionId, StationEntityId, SafeZoneEntityId;
		public Vector3D Position;
		public Vector3 Up, Forward;
		public MyStationTypeEnum Type;
		public string PrefabName;
		public bool IsDeepSpaceStation, IsOnPlanetWithAtmosphere;
		public List<MyStoreItem> StoreItems = new();

		public MyStation(long id, Vector3D position, MyStationTypeEnum type, MyFaction faction, string prefabName, long? stationEntityId,
			Vector3 up, Vector3 forward, bool isDeepSpaceStation)
		{
			Id = id; Position = position; Type = type; FactionId = faction.FactionId; PrefabName = prefabName;
			StationEntityId = stationEntityId ?? 0; Up = up; Forward = forward; IsDeepSpaceStation = isDeepSpaceStation;
		}

		public MyStation(MyObjectBuilder_Station ob, long factionId)
		{
			MyGameLog.CopyFields(ob, this);
			(FactionId, Position, Up, Forward, Type) = (factionId, ob.Position, ob.Up, ob.Forward, ob.StationType);
			StoreItems = ob.StoreItems.Select(i => new MyStoreItem(i)).ToList();
		}

		public MyObjectBuilder_Station GetObjectBuilder() => MyGameLog.CopyFields(this, new MyObjectBuilder_Station
			{ Position = Position, Up = Up, Forward = Forward, StationType = Type, StoreItems = StoreItems.Select(i => i.GetObjectBuilder()).ToList() });

		public void Update(MyFaction faction)
		{
			FactionId = faction.FactionId;
			if (!MyEntities.EntityExists(StationEntityId)) StationEntityId = 0;
			if (!MyEntities.EntityExists(SafeZoneEntityId)) SafeZoneEntityId = 0;
		}
	}

	public class MyFaction : IMyFaction
	{
		public long FactionId { get; set; }
		public string Tag { get; set; }
		public string Name { get; set; }
		public string Description, PrivateInfo, FactionIcon;
		public long FounderId;
		public MyFactionTypes FactionType;
		public bool AutoAcceptMember, AutoAcceptPeace, AcceptHumans = true, EnableFriendlyFire = true;
		public Vector3 CustomColor, IconColor;
		public SerializableDefinitionId? FactionIconGroupId;
		public WorkshopId? FactionIconWorkshopId;
		public int Score;
		public float ObjectivePercentageCompleted;
		public readonly Dictionary<long, MyFactionMember> Members = new(), JoinRequests = new();
		public readonly Dictionary<long, MyStation> m_stations = new();
		public IEnumerable<MyStation> Stations => m_stations.Values;

		public MyFaction(long id, string tag, string name, string desc, string privateInfo, long creatorId, MyFactionTypes factionType,
			Vector3 customColor, Vector3 iconColor, string factionIcon, SerializableDefinitionId? factionIconGroupId = null, int score = 0)
		{
			FactionId = id; Tag = tag; Name = name; Description = desc; PrivateInfo = privateInfo; FounderId = creatorId; FactionType = factionType;
			CustomColor = customColor; IconColor = iconColor; FactionIcon = factionIcon; FactionIconGroupId = factionIconGroupId; Score = score;
		}

		public MyFaction(MyObjectBuilder_Faction ob)
		{
			MyGameLog.CopyFields(ob, this);
			(CustomColor, IconColor) = (ob.CustomColor, ob.IconColor);
			foreach (var m in ob.Members) Members[m.PlayerId] = new MyFactionMember(m.PlayerId, m.IsLeader, m.IsFounder);
			foreach (var m in ob.JoinRequests) JoinRequests[m.PlayerId] = new MyFactionMember(m.PlayerId, m.IsLeader, m.IsFounder);
			foreach (var s in ob.Stations) m_stations[s.Id] = new MyStation(s, FactionId);
			FounderId = Members.Values.FirstOrDefault(m => m.IsFounder).PlayerId;
		}

		static List<MyObjectBuilder_FactionMember> Save(Dictionary<long, MyFactionMember> members) =>
			members.Values.Select(m => new MyObjectBuilder_FactionMember { PlayerId = m.PlayerId, IsLeader = m.IsLeader, IsFounder = m.IsFounder }).ToList();

		public MyObjectBuilder_Faction GetObjectBuilder() => MyGameLog.CopyFields(this, new MyObjectBuilder_Faction
		{
			CustomColor = CustomColor, IconColor = IconColor, Members = Save(Members), JoinRequests = Save(JoinRequests),
			Stations = Stations.Select(s => s.GetObjectBuilder()).ToList()
		});

		[MethodImpl(NoInlining)]
		public void AddStation(MyStation station) => m_stations[station.Id] = station;

		public MyStation GetStationById(long stationId) => m_stations.GetValueOrDefault(stationId);
	}
}

namespace Sandbox.Game.Multiplayer
{
	public enum MyFactionStateChange
	{
		RemoveFaction, SendPeaceRequest, CancelPeaceRequest, AcceptPeace, DeclareWar, FactionMemberSendJoin, FactionMemberCancelJoin,
		FactionMemberAcceptJoin, FactionMemberKick, FactionMemberPromote, FactionMemberLeave, FactionMemberDemote
	}

	public class MyFactionCollection : IEnumerable<KeyValuePair<long, MyFaction>>
	{
		public struct AddFactionMsg
		{
			public long FounderId, FactionId;
			public string FactionTag, FactionName, FactionDescription, FactionPrivateInfo;
			public bool CreateFromDefinition, isNPCFaction;
			public MyFactionTypes Type;
			public Vector3 FactionColor, FactionIconColor;
			public SerializableDefinitionId? FactionIconGroupId;
			public int FactionIconId, FactionScore;
			public float FactionObjectivePercentageCompleted;
		}

		public readonly Dictionary<long, MyFaction> m_factions = new();
		public readonly Dictionary<long, long> m_playerFaction = new();
		// (faction, faction) and (player, faction) -> relation and reputation
		public readonly Dictionary<(long, long), (MyRelationsBetweenFactions Relation, int Reputation)> m_relationsBetweenFactions = new(), m_relationsBetweenPlayersAndFactions = new();
		public readonly HashSet<(long, long)> m_peaceRequests = new();
		public readonly Dictionary<MyPlayer.PlayerId, List<long>> m_playerToFactionsVis = new();
		public event Action<long> FactionCreated;

		public MyFaction this[long factionId] => m_factions.GetValueOrDefault(factionId);
		public IEnumerator<KeyValuePair<long, MyFaction>> GetEnumerator() => m_factions.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
		public IMyFaction TryGetFactionById(long factionId) => this[factionId];

		static (long, long) Pair(long a, long b) => a < b ? (a, b) : (b, a);
		static (MyRelationsBetweenFactions, int) Reputation(int rep) =>
			(rep <= -500 ? MyRelationsBetweenFactions.Enemies : rep >= 500 ? MyRelationsBetweenFactions.Friends : MyRelationsBetweenFactions.Neutral, rep);

		public void Init(MyObjectBuilder_FactionCollection ob)
		{
			foreach (var f in ob.Factions) m_factions[f.FactionId] = new MyFaction(f);
			foreach (var p in ob.Players.Dictionary) m_playerFaction[p.Key] = p.Value;
			foreach (var r in ob.Relations) m_relationsBetweenFactions[Pair(r.FactionId1, r.FactionId2)] = (r.Relation, r.Reputation);
			foreach (var r in ob.RelationsWithPlayers) m_relationsBetweenPlayersAndFactions[(r.PlayerId, r.FactionId)] = (r.Relation, r.Reputation);
			foreach (var v in ob.PlayerToFactionsVis) m_playerToFactionsVis[new(v.PlayerId, v.SerialId)] = v.DiscoveredFactions.ToList();
		}

		public MyObjectBuilder_FactionCollection GetObjectBuilder() => new()
		{
			Factions = m_factions.Values.Select(f => f.GetObjectBuilder()).ToList(),
			Players = new(new(m_playerFaction)),
			Relations = m_relationsBetweenFactions.Select(r => new MyObjectBuilder_FactionRelation
				{ FactionId1 = r.Key.Item1, FactionId2 = r.Key.Item2, Relation = r.Value.Relation, Reputation = r.Value.Reputation }).ToList(),
			RelationsWithPlayers = m_relationsBetweenPlayersAndFactions.Select(r => new MyObjectBuilder_PlayerFactionRelation
				{ PlayerId = r.Key.Item1, FactionId = r.Key.Item2, Relation = r.Value.Relation, Reputation = r.Value.Reputation }).ToList(),
			PlayerToFactionsVis = m_playerToFactionsVis.Select(v => new MyObjectBuilder_FactionsVisEntry
			{
				PlayerId = v.Key.SteamId, SerialId = v.Key.SerialId, DiscoveredFactions = v.Value.ToList(),
				IdentityId = Sync.Players?.TryGetPlayerIdentity(v.Key)?.IdentityId ?? (long)v.Key.SteamId
			}).ToList()
		};

		public void Add(MyFaction faction) => m_factions[faction.FactionId] = faction;

		public static void AfterFactionCreated(long founderId, long factionId) => MySession.Static.Factions.FactionCreated?.Invoke(factionId);

		public void AddPlayerToFaction(long playerId, long factionId)
		{
			if (this[factionId] is not { } faction) return;
			KickPlayerFromFaction(playerId);
			bool first = faction.Members.Count == 0;
			faction.Members[playerId] = new MyFactionMember(playerId, first, first);
			faction.JoinRequests.Remove(playerId);
			m_playerFaction[playerId] = factionId;
		}

		public void KickPlayerFromFaction(long playerId)
		{
			if (m_playerFaction.Remove(playerId, out var old)) this[old]?.Members.Remove(playerId);
		}

		[MethodImpl(NoInlining)]
		public void CreateDefaultFactions()
		{
			if (!m_factions.Values.Any(f => f.Tag == "SPRT"))
				Add(new MyFaction(MyEntities.NewEntityId(), "SPRT", "Space Pirates", "", "", 0, MyFactionTypes.Pirate, default, default, null));
		}

		[MethodImpl(NoInlining)]
		public static void FactionCreationFinished(long factionId, long founderId, string factionTag, string factionName, string description,
			string privateInfo, bool createFromDef = false, MyFactionTypes type = MyFactionTypes.None, SerializableDefinitionId? factionIconGroupId = null,
			int factionIconId = 0, Vector3 factionColor = default, Vector3 factionIconColor = default, int score = 0)
		{
			var factions = MySession.Static.Factions;
			if (factions[factionId] == null)
			{
				factions.Add(new MyFaction(factionId, factionTag, factionName, description, privateInfo, founderId, type, factionColor, factionIconColor, null, factionIconGroupId, score));
				factions.AddPlayerToFaction(founderId, factionId);
			}
			MyGameLog.Write($"faction created: [{factionTag}] {factionName} ({factionId}), founder {founderId}");
		}

		[MethodImpl(NoInlining)]
		public static void FactionStateChangeSuccess(MyFactionStateChange action, long fromFactionId, long toFactionId, long playerId, long senderId)
		{
			var c = MySession.Static.Factions;
			var from = c[fromFactionId];
			var pair = Pair(fromFactionId, toFactionId);
			switch (action)
			{
				case MyFactionStateChange.RemoveFaction:
					c.m_factions.Remove(fromFactionId);
					foreach (var member in from?.Members.Keys ?? Enumerable.Empty<long>()) c.m_playerFaction.Remove(member);
					break;
				case MyFactionStateChange.SendPeaceRequest: c.m_peaceRequests.Add((fromFactionId, toFactionId)); break;
				case MyFactionStateChange.CancelPeaceRequest: c.m_peaceRequests.Remove((fromFactionId, toFactionId)); break;
				case MyFactionStateChange.AcceptPeace or MyFactionStateChange.DeclareWar:
					c.m_peaceRequests.Remove((toFactionId, fromFactionId));
					var relation = action == MyFactionStateChange.DeclareWar ? MyRelationsBetweenFactions.Enemies : MyRelationsBetweenFactions.Neutral;
					c.m_relationsBetweenFactions[pair] = (relation, c.m_relationsBetweenFactions.GetValueOrDefault(pair).Reputation);
					break;
				case MyFactionStateChange.FactionMemberSendJoin when from != null:
					from.JoinRequests[playerId] = new MyFactionMember(playerId, false);
					if (from.AutoAcceptMember) c.AddPlayerToFaction(playerId, fromFactionId);
					break;
				case MyFactionStateChange.FactionMemberCancelJoin: from?.JoinRequests.Remove(playerId); break;
				case MyFactionStateChange.FactionMemberAcceptJoin: c.AddPlayerToFaction(playerId, fromFactionId); break;
				case MyFactionStateChange.FactionMemberKick or MyFactionStateChange.FactionMemberLeave: c.KickPlayerFromFaction(playerId); break;
				case MyFactionStateChange.FactionMemberPromote or MyFactionStateChange.FactionMemberDemote when from?.Members.ContainsKey(playerId) == true:
					from.Members[playerId] = new MyFactionMember(playerId, action == MyFactionStateChange.FactionMemberPromote, from.Members[playerId].IsFounder);
					break;
			}
			MyGameLog.Write($"faction state change: {action} {fromFactionId} -> {toFactionId}, player {playerId}");
		}

		public void AddDiscoveredFaction(MyPlayer.PlayerId playerId, long factionId, bool triggerEvent = true) => AddDiscoveredFaction_Internal(playerId, factionId, triggerEvent);

		[MethodImpl(NoInlining)]
		public void AddDiscoveredFaction_Internal(MyPlayer.PlayerId playerId, long factionId, bool triggerEvent = true)
		{
			if (!m_playerToFactionsVis.TryGetValue(playerId, out var list)) m_playerToFactionsVis[playerId] = list = new();
			if (!list.Contains(factionId)) list.Add(factionId);
		}

		// Requests from a client are accepted from a leader of the faction only; a call made outside any client's event (no sender) is the server's own.
		static bool IsLeaderRequest(long factionId)
		{
			var context = MyEventContext.Current;
			if (context.IsLocallyInvoked || context.Sender.Value == 0 || MySession.Static.Factions[factionId]?.Members.GetValueOrDefault((long)context.Sender.Value).IsLeader == true) return true;
			MyEventContext.ValidationFailed();
			return false;
		}

		public static void ChangeAutoAcceptRequest(long factionId, bool autoAcceptMember, bool autoAcceptPeace)
		{
			if (IsLeaderRequest(factionId)) ChangeAutoAcceptSuccess(factionId, autoAcceptMember, autoAcceptPeace);
		}

		[MethodImpl(NoInlining)]
		public static void ChangeAutoAcceptSuccess(long factionId, bool autoAcceptMember, bool autoAcceptPeace)
		{
			if (MySession.Static.Factions[factionId] is not { } faction) return;
			(faction.AutoAcceptMember, faction.AutoAcceptPeace) = (autoAcceptMember, autoAcceptPeace);
			MyGameLog.Write($"faction {factionId} auto accept: members {autoAcceptMember}, peace {autoAcceptPeace}");
		}

		public static void EditFactionRequest(AddFactionMsg msgEdit)
		{
			if (IsLeaderRequest(msgEdit.FactionId)) EditFactionSuccess(msgEdit);
		}

		[MethodImpl(NoInlining)]
		public static void EditFactionSuccess(AddFactionMsg msgEdit)
		{
			if (MySession.Static.Factions[msgEdit.FactionId] is not { } f) return;
			(f.Tag, f.Name, f.Description, f.PrivateInfo) = (msgEdit.FactionTag, msgEdit.FactionName, msgEdit.FactionDescription, msgEdit.FactionPrivateInfo);
			(f.CustomColor, f.IconColor, f.FactionIconGroupId) = (msgEdit.FactionColor, msgEdit.FactionIconColor, msgEdit.FactionIconGroupId);
			(f.Score, f.ObjectivePercentageCompleted) = (msgEdit.FactionScore, msgEdit.FactionObjectivePercentageCompleted);
			MyGameLog.Write($"faction edited: [{f.Tag}] {f.Name} ({f.FactionId})");
		}

		[MethodImpl(NoInlining)]
		public void ChangeReputationBetweenFactions(long fromFactionId, long toFactionId, int reputation) =>
			m_relationsBetweenFactions[Pair(fromFactionId, toFactionId)] = Reputation(reputation);

		[MethodImpl(NoInlining)]
		public void AddFactionPlayerReputation(long playerIdentityId, long factionId, int delta, bool propagate = true, bool adminChange = false) =>
			m_relationsBetweenPlayersAndFactions[(playerIdentityId, factionId)] =
				Reputation(m_relationsBetweenPlayersAndFactions.GetValueOrDefault((playerIdentityId, factionId)).Reputation + delta);

		[MethodImpl(NoInlining)]
		public void ChangeRelationWithPlayer(long fromPlayerId, long toFactionId, MyRelationsBetweenFactions relation) =>
			m_relationsBetweenPlayersAndFactions[(fromPlayerId, toFactionId)] = (relation, m_relationsBetweenPlayersAndFactions.GetValueOrDefault((fromPlayerId, toFactionId)).Reputation);

		[MethodImpl(NoInlining)]
		public void ChangeReputationWithPlayer(long fromPlayerId, long toFactionId, int reputation) =>
			m_relationsBetweenPlayersAndFactions[(fromPlayerId, toFactionId)] = Reputation(reputation);

		// NPC factions get their default relation to a player the first time they meet.
		[MethodImpl(NoInlining)]
		public bool ForceRelationToPlayers(MyFaction faction, long playerId) =>
			faction != null && faction.FactionType != MyFactionTypes.PlayerMade &&
			m_relationsBetweenPlayersAndFactions.TryAdd((playerId, faction.FactionId), Reputation(faction.FactionType == MyFactionTypes.Pirate ? -1500 : 0));
	}
}

namespace Sandbox.Game.GameSystems.BankingAndCurrency
{
	public class MyAccount { public long OwnerIdentifier, Balance; }

	public class MyBankingSystem : MySessionComponentBase
	{
		public static MyBankingSystem Static;
		public readonly Dictionary<long, MyAccount> m_accounts = new();
		public MyBankingSystem() { Static = this; }

		public override void Init(MyObjectBuilder_SessionComponent sessionComponent)
		{
			foreach (var e in ((MyObjectBuilder_BankingSystem)sessionComponent).Accounts)
				m_accounts[e.OwnerIdentifier] = new MyAccount { OwnerIdentifier = e.OwnerIdentifier, Balance = e.Account.Balance };
		}

		public override MyObjectBuilder_SessionComponent GetObjectBuilder() => new MyObjectBuilder_BankingSystem
		{
			Accounts = m_accounts.Values.Select(a => new MyObjectBuilder_BankingSystem.MyObjectBuilder_AccountEntry
				{ OwnerIdentifier = a.OwnerIdentifier, Account = new MyObjectBuilder_Account { OwnerIdentifier = a.OwnerIdentifier, Balance = a.Balance } }).ToList()
		};

		[MethodImpl(NoInlining)]
		public bool CreateAccount(long ownerIdentifier, long startingBalance) =>
			m_accounts.TryAdd(ownerIdentifier, new MyAccount { OwnerIdentifier = ownerIdentifier, Balance = startingBalance });

		[MethodImpl(NoInlining)]
		public bool RemoveAccount(long ownerIdentifier) => m_accounts.Remove(ownerIdentifier);

		public static bool ChangeBalance(long identifierId, long amount)
		{
			if (!Static.ChangeBalanceInternal(identifierId, amount)) return false;
			MyGameLog.Write($"balance of {identifierId}: {Static.m_accounts[identifierId].Balance}");
			return true;
		}

		[MethodImpl(NoInlining)]
		public bool ChangeBalanceInternal(long identifierId, long amount)
		{
			if (!m_accounts.TryGetValue(identifierId, out var account) || account.Balance + amount < 0) return false;
			account.Balance += amount;
			return true;
		}

		public void Transfer_Server(long fromIdentifier, long toIdentifier, long amount)
		{
			if (Transfer_Internal(fromIdentifier, toIdentifier, amount)) MyGameLog.Write($"transfer of {amount} from {fromIdentifier} to {toIdentifier}");
		}

		[MethodImpl(NoInlining)]
		public bool Transfer_Internal(long fromIdentifier, long toIdentifier, long amount)
		{
			if (!m_accounts.TryGetValue(fromIdentifier, out var from) || !m_accounts.TryGetValue(toIdentifier, out var to) || amount < 0 || from.Balance < amount)
				return false;
			from.Balance -= amount;
			to.Balance += amount;
			return true;
		}
	}
}

namespace Sandbox.Game.SessionComponents
{
	public class MySessionComponentEconomy : MySessionComponentBase
	{
		public bool GenerateFactionsOnStart { get; set; }
		public readonly MyFactionTypeBaseStrategy m_baseStrategy = new(), m_buildersStrategy = new MyBuildersFactionTypeStrategy();
		MyFactionTypeBaseStrategy Strategy(MyFactionTypes type) => type == MyFactionTypes.Builder ? m_buildersStrategy : m_baseStrategy;

		// A new world gets one NPC faction of each economy type, each with a station and its store.
		[MethodImpl(NoInlining)]
		public override void BeforeStart()
		{
			if (!GenerateFactionsOnStart) return;
			foreach (var type in new[] { MyFactionTypes.Miner, MyFactionTypes.Trader, MyFactionTypes.Builder })
			{
				string tag = type.ToString()[..3].ToUpperInvariant() + Random.Shared.Next(10, 99);
				var founder = Sync.Players.CreateNewIdentity(tag + " CEO", MyEntities.NewEntityId(), null, null);
				Sync.Players.AfterCreateIdentity(founder, true, true);
				var faction = new MyFaction(MyEntities.NewEntityId(), tag, $"{type} Corp {tag}", "", "", founder.IdentityId, type, default, default, null);
				MySession.Static.Factions.Add(faction);
				MySession.Static.Factions.AddPlayerToFaction(founder.IdentityId, faction.FactionId);
				var position = new Vector3D(Random.Shared.NextDouble() - 0.5, Random.Shared.NextDouble() - 0.5, Random.Shared.NextDouble() - 0.5) * 4e6;
				var station = new MyStation(MyEntities.NewEntityId(), position, MyStationTypeEnum.SpaceStation, faction, "Economy_Station", null, new(0, 1, 0), new(0, 0, -1), true);
				Strategy(type).GenerateNewStoreItems(station);
				faction.AddStation(station);
			}
		}

		[MethodImpl(NoInlining)]
		public void UpdateStations()
		{
			foreach (var faction in MySession.Static.Factions.m_factions.Values.ToList())
				foreach (var station in faction.Stations.ToList())
				{
					Strategy(faction.FactionType).UpdateStationsStoreItems(station, 2, 2);
					station.Update(faction);
				}
		}
	}

	public class MyPirateAntennas : MySessionComponentBase
	{
		public long m_piratesIdentityId;

		[MethodImpl(NoInlining)]
		public override void BeforeStart()
		{
			var players = Sync.Players;
			var identity = players.m_allIdentities.Values.FirstOrDefault(i => i.DisplayName == "Space Pirates" && players.m_npcIdentities.Contains(i.IdentityId));
			if (identity == null) players.AfterCreateIdentity(identity = players.CreateNewIdentity("Space Pirates", MyEntities.NewEntityId(), null, null), true, true);
			m_piratesIdentityId = identity.IdentityId;
			if (MySession.Static.Factions.m_factions.Values.FirstOrDefault(f => f.Tag == "SPRT") is { } pirates)
				MySession.Static.Factions.AddPlayerToFaction(identity.IdentityId, pirates.FactionId);
		}
	}
}

namespace Sandbox.Game.World.Generator
{
	public class MyFactionTypeBaseStrategy
	{
		protected static MyStoreItem Item(StoreItemTypes type, ItemTypes itemType, string item, int amount, int price, string prefab = null) => new(new()
		{
			Id = MyEntities.NewEntityId(), StoreItemType = type, ItemType = itemType, Amount = amount, PricePerUnit = price, PrefabName = prefab,
			Item = item == null ? null : new SerializableDefinitionId(new("MyObjectBuilder_" + item.Split('/')[0]), item.Split('/')[1])
		});

		// Sold out items leave the store, each update counts, and the store is restocked below its size.
		[MethodImpl(NoInlining)]
		public virtual void UpdateStationsStoreItems(MyStation station, int maxOffers, int maxOrders)
		{
			station.StoreItems.RemoveAll(i => i.Amount <= 0);
			station.StoreItems.ForEach(i => i.UpdateCount++);
			if (station.StoreItems.Count(i => i.StoreItemType == StoreItemTypes.Offer) < maxOffers || station.StoreItems.Count(i => i.StoreItemType == StoreItemTypes.Order) < maxOrders)
				GenerateNewStoreItems(station);
		}

		[MethodImpl(NoInlining)]
		public void GenerateNewStoreItems(MyStation station)
		{
			station.StoreItems.Add(Item(StoreItemTypes.Offer, ItemTypes.PhysicalItem, "Ore/Iron", 1000, 10));
			station.StoreItems.Add(Item(StoreItemTypes.Order, ItemTypes.PhysicalItem, "Ingot/Iron", 500, 30));
		}
	}

	public class MyBuildersFactionTypeStrategy : MyFactionTypeBaseStrategy
	{
		public override void UpdateStationsStoreItems(MyStation station, int maxOffers, int maxOrders)
		{
			base.UpdateStationsStoreItems(station, maxOffers, maxOrders);
			GenerateGridOffers(station);
		}

		[MethodImpl(NoInlining)]
		public void GenerateGridOffers(MyStation station)
		{
			if (!station.StoreItems.Any(i => i.ItemType == ItemTypes.Grid))
				station.StoreItems.Add(Item(StoreItemTypes.Offer, ItemTypes.Grid, null, 1, 500_000, "Economy_SmallMiner"));
		}
	}

	public enum MyObjectSeedType { Empty, Asteroid, Planet, Station }

	public class MyObjectSeedParams { public MyObjectSeedType Type; public bool Generated; }

	public class MyObjectSeed
	{
		public MyProceduralCell Cell;
		public BoundingBoxD BoundingVolume;
		public object UserData;
		public MyObjectSeedParams Params = new();
		public MyObjectSeed(MyProceduralCell cell, Vector3D position, double size) => (Cell, BoundingVolume) = (cell, new(position - size / 2, position + size / 2));
	}

	public class MyProceduralCell
	{
		public Vector3I CellId;
		public BoundingBoxD BoundingVolume;
		public readonly List<MyObjectSeed> m_objects = new();
		public MyProceduralCell(Vector3I cellId, double cellSize)
		{
			var min = new Vector3D(cellId.X, cellId.Y, cellId.Z) * cellSize;
			(CellId, BoundingVolume) = (cellId, new(min, min + cellSize));
		}
		public void AddObject(MyObjectSeed objectSeed) => m_objects.Add(objectSeed);
	}

	public class MyStationCellGenerator
	{
		public double CELL_SIZE = 20_000;
		public readonly Dictionary<Vector3I, MyProceduralCell> m_cells = new();

		[MethodImpl(NoInlining)]
		public MyProceduralCell GenerateProceduralCell(Vector3I cellId)
		{
			var cell = new MyProceduralCell(cellId, CELL_SIZE);
			foreach (var station in MySession.Static.Factions.m_factions.Values.SelectMany(f => f.Stations))
				if (cell.BoundingVolume.Contains(station.Position) == ContainmentType.Contains)
					cell.AddObject(new(cell, station.Position, GetStationSpawnDistance(station.Type)) { UserData = station, Params = { Type = MyObjectSeedType.Station, Generated = station.StationEntityId != 0 } });
			return cell.m_objects.Count == 0 ? null : cell;
		}

		public double GetStationSpawnDistance(MyStationTypeEnum stationType) => stationType == MyStationTypeEnum.Outpost ? 5000 : 10000;
	}

	public class MyProceduralWorldGenerator
	{
		public static MyProceduralWorldGenerator Static;
		public readonly MyStationCellGenerator StationGenerator = new();
		public MyProceduralWorldGenerator() { Static = this; }

		// Generates the station cells the online players are in.
		public void Update()
		{
			var g = StationGenerator;
			foreach (var p in Sync.Players.GetOnlinePlayers().Select(p => p.GetPosition() / g.CELL_SIZE))
			{
				var id = new Vector3I((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z));
				if (!g.m_cells.ContainsKey(id)) g.m_cells[id] = g.GenerateProceduralCell(id);
			}
		}

		public void OverlapAllPlanetSeedsInSphere(BoundingSphereD area, List<MyObjectSeed> list)
		{
			foreach (var planet in MyPlanets.GetPlanets().Where(p => p.PositionComp.WorldAABB.Intersects(area.GetBoundingBox())))
				list.Add(new(null, planet.PositionComp.GetPosition(), planet.PositionComp.LocalRadius * 2) { UserData = planet, Params = { Type = MyObjectSeedType.Planet, Generated = true } });
		}

		// The stand-in generates no asteroid fields: there are no asteroid seeds to overlap.
		public void OverlapAllAsteroidSeedsInSphere(BoundingSphereD area, List<MyObjectSeed> list) { }

		public void GetAllInSphere<T>(BoundingSphereD area, List<MyObjectSeed> list) where T : class
		{
			if (StationGenerator is T)
				list.AddRange(StationGenerator.m_cells.Values.Where(c => c != null).SelectMany(c => c.m_objects).Where(o => o.BoundingVolume.Intersects(area.GetBoundingBox())));
		}
	}
}
