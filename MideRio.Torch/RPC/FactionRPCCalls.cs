/*
 * Applies faction events that arrive as RPC packets to the local session's faction collection.
 * Each RPCCallee handler takes one packet kind and logs it. It then either calls a public
 * MyFactionCollection or MyFaction member, or reaches private game members through the static
 * delegate, getter and MethodInfo fields declared next to it. Those fields start as null! and must
 * be filled through their Reflected attributes before any handler runs; otherwise calling one
 * throws NullReferenceException. The station handlers share the store-refresh handler, so adding a
 * station also loads its store items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using NLog;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Torch.Utils;
using Torch.Managers;
using Torch.Utils;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.Game.ObjectBuilders.Definitions;
using VRage.Network;
using VRageMath;

namespace MideRio.Torch.RPC;

internal class FactionRPCCalls
{
	/// <summary>
	/// Instance method delegate, so the collection to act on is passed as its first argument.
	/// </summary>
	[ReflectedMethod(Type = typeof(MyFactionCollection))]
	private static readonly Action<MyFactionCollection, MyFaction> Add = null!;
	
	[ReflectedStaticMethod(Type = typeof(MyFactionCollection))]
	private static readonly Action<long, long> AfterFactionCreated = null!;

	/// <summary>
	/// Rebuilds a faction from the packet in a fixed order. The faction object is added to the
	/// collection first, then AfterFactionCreated and AddPlayerToFaction act on the founder and new
	/// id, and FactionCreationFinished runs last with the same tag, name, icon and score. Both
	/// colors are converted through Color to Vector3 the same way on each call.
	/// </summary>
	[RPCCallee((ushort)PacketId.FactionCreate)]
	public static void OnFactionCreation(AddFactionMessage msg)
	{
		Plugin.Log.Info($"new faction creation detected named {msg.FactionName} ({msg.FactionTag})");
		var icon = "";
		Add(MySession.Static.Factions,
			new MyFaction(msg.FactionId, msg.FactionTag, msg.FactionName, msg.FactionDescription,
			              msg.FactionPrivateInfo, msg.FounderId, msg.Type, (Vector3)new Color(msg.FactionColor),
			              (Vector3)new Color(msg.FactionIconColor), icon, msg.FactionIconGroupId?.ToId(),
			              msg.FactionScore));
		AfterFactionCreated.Invoke(msg.FounderId, msg.FactionId);
		MySession.Static.Factions.AddPlayerToFaction(msg.FounderId, msg.FactionId);
		MyFactionCollection.FactionCreationFinished(
			msg.FactionId, msg.FounderId, msg.FactionTag, msg.FactionName,
			msg.FactionDescription, msg.FactionPrivateInfo, msg.CreateFromDefinition,
			msg.Type, msg.FactionIconGroupId?.ToId(), msg.FactionIconId, (Vector3)new Color(msg.FactionColor),
			(Vector3)new Color(msg.FactionIconColor), msg.FactionScore);
	}

	/// <summary>
	/// Static delegate that OnEditFaction calls directly with a filled AddFactionMsg.
	/// </summary>
	[ReflectedStaticMethod(Type = typeof(MyFactionCollection))]
	private static readonly Action<MyFactionCollection.AddFactionMsg> EditFactionRequest = null!;

	/// <summary>
	/// Only the MethodInfo is kept, because it is passed to NetworkManager.RaiseStaticEvent rather
	/// than called as a delegate.
	/// </summary>
	[ReflectedMethodInfo(typeof(MyFactionCollection), "FactionStateChangeSuccess")]
	private static readonly MethodInfo FactionStateChangeSuccessMethod = null!;
	
	/// <summary>
	/// Raises the reflected FactionStateChangeSuccess event through the game's network layer with
	/// the packet's action, faction ids and player id.
	/// </summary>
	[RPCCallee((ushort)PacketId.FactionStateChangeSuccess)]
	public static void OnFactionStateChangeRequest(MyFactionStateChange action, long fromFactionId,
	                                               long toFactionId, long playerId)
	{
		Plugin.Log.Info($"FactionStateChangeRequest: {action}, {fromFactionId}, {toFactionId}, {playerId}");
		NetworkManager.RaiseStaticEvent(FactionStateChangeSuccessMethod, action, fromFactionId, toFactionId,
		                                playerId, playerId);
	}

	[RPCCallee((ushort)PacketId.FactionDiscovered)]
	public static void OnFactionDiscovered(MyPlayer.PlayerId playerId, long factionId, bool triggerEvent)
	{
		Plugin.Log.Info($"{playerId} discovered faction {factionId}");
		MySession.Static.Factions.AddDiscoveredFaction(playerId, factionId, triggerEvent);
	}
	
	/// <summary>
	/// Resolved with Harmony's AccessTools when the class is initialized, not through a Reflected
	/// attribute like the other fields.
	/// </summary>
	private static readonly MethodInfo ChangeAutoAcceptMethod =
		AccessTools.Method(typeof(MyFactionCollection), "ChangeAutoAcceptRequest");

	[RPCCallee((ushort)PacketId.FactionChangeAutoAccept)]
	public static void OnChangeFactionAutoAccept(long factionId, bool autoAcceptMember, bool autoAcceptPeace)
	{
		Plugin.Log.Info($"Faction auto accept changed: id: {factionId}, acceptMembers: {autoAcceptMember}, acceptPeace: {autoAcceptPeace}");
		// The target is static, so the instance argument is null, and the arguments are boxed into
		// an object array in the target's parameter order.
		ChangeAutoAcceptMethod.Invoke(null, new object[] { factionId, autoAcceptMember, autoAcceptPeace });
	}

	[RPCCallee((ushort)PacketId.FactionEdit)]
	public static void OnEditFaction(AddFactionMessage msgEdit)
	{
		Plugin.Log.Info($"Faction edited: {msgEdit.FactionName}, {msgEdit}");
		// The founder id is cast to ulong and used as an endpoint id, so the edit request runs
		// under that event context, which lasts only for the using block.
		using (MyEventContext.Set(new EndpointId((ulong)msgEdit.FounderId)))
		{
			// Copies the packet into the game's AddFactionMsg; when the nullable fields are
			// absent, objective progress defaults to 0 and the faction is marked as not NPC.
			EditFactionRequest(new MyFactionCollection.AddFactionMsg
			{
				FactionId = msgEdit.FactionId,
				FactionTag = msgEdit.FactionTag,
				FactionName = msgEdit.FactionName,
				FactionDescription = msgEdit.FactionDescription,
				FactionPrivateInfo = msgEdit.FactionPrivateInfo,
				CreateFromDefinition = msgEdit.CreateFromDefinition,
				FactionColor = new Color(msgEdit.FactionColor).ToVector3(),
				FactionIconColor = new Color(msgEdit.FactionIconColor).ToVector3(),
				Type = msgEdit.Type,
				FounderId = msgEdit.FounderId,
				FactionIconId = msgEdit.FactionIconId,
				FactionIconGroupId = msgEdit.FactionIconGroupId?.ToId(),
				FactionObjectivePercentageCompleted = msgEdit.FactionObjectivePercentageCompleted ?? 0.0f,
				isNPCFaction = msgEdit.IsNpcFaction ?? false,
				FactionScore = msgEdit.FactionScore
			});
		}
	}

	[ReflectedMethod]
	private static readonly Action<MyFactionCollection, long, long, int> ChangeReputationBetweenFactions =
		null!;
	[RPCCallee((ushort)PacketId.FactionChangeReputation)]
	public static void OnRepBetweenFactionsChanged(long fromFactionId, long toFactionId, int reputation)
	{
		Plugin.Log.Info($"Rep changed between factions {fromFactionId} and {toFactionId}, {reputation}");
		ChangeReputationBetweenFactions(MySession.Static.Factions, fromFactionId, toFactionId, reputation);
	}

	/// <summary>
	/// Forwards all five packet values unchanged to the public AddFactionPlayerReputation.
	/// </summary>
	[RPCCallee((ushort)PacketId.FactionPlayerReputation)]
	public static void OnAddFactionPlayerReputation(long playerIdentityId, long factionId, int delta,
	                                                bool propagate, bool adminChange)
	{
		Plugin.Log.Info($"Added faction player rep {playerIdentityId}, {factionId}, {delta}");
		MySession.Static.Factions.AddFactionPlayerReputation(playerIdentityId, factionId, delta, propagate,
		                                                     adminChange);
	}
	
	[ReflectedMethod]
	private static readonly Action<MyFactionCollection, long, long, MyRelationsBetweenFactions>
		ChangeRelationWithPlayer = null!;
	
	[RPCCallee((ushort)PacketId.FactionPlayerChangeRelation)]
	public static void OnPlayerRelationChanged(long fromPlayerId, long toFactionId,
	                                           MyRelationsBetweenFactions relation)
	{
		Plugin.Log.Info($"Player {fromPlayerId} rel with {toFactionId} changed: {relation}");
		ChangeRelationWithPlayer(MySession.Static.Factions, fromPlayerId, toFactionId, relation);
	}

	[ReflectedMethod]
	private static readonly Action<MyFactionCollection, long, long, int> ChangeReputationWithPlayer = null!;
	[RPCCallee((ushort)PacketId.FactionPlayerChangeReputation)]
	public static void OnPlayerReputationChanged(long fromPlayerId, long toFactionId, int reputation)
	{
		Plugin.Log.Info($"Player {fromPlayerId} rep with {toFactionId} changed: {reputation}");
		ChangeReputationWithPlayer.Invoke(MySession.Static.Factions, fromPlayerId, toFactionId, reputation);
	}

	/// <summary>
	/// Looks the faction up by id and hands it to ForceRelationToPlayers cast to the concrete
	/// MyFaction.
	/// </summary>
	[RPCCallee((ushort)PacketId.FactionForceRelationToPlayer)]
	public static void OnForceRelationToPlayer(long factionId, long playerId)
	{
		Plugin.Log.Info($"Force relation to player: {factionId}, {playerId}");
		IMyFaction faction = MySession.Static.Factions.TryGetFactionById(factionId);
		MySession.Static.Factions.ForceRelationToPlayers((MyFaction)faction, playerId);
	}
	
	/// <summary>
	/// Builds a MyStation owned by the faction from the packet's position, up and forward vectors
	/// and registers it with AddStation. The store load on the last line looks the station up by
	/// id, so it must run after the station is added.
	/// </summary>
	[RPCCallee((ushort)PacketId.FactionAddStation)]
	public static void OnStationAdded(long factionId, Station station)
	{
		MyFaction faction = MySession.Static.Factions[factionId];
		faction.AddStation(new MyStation(station.Id, station.Position.ToVec(), (MyStationTypeEnum)station.Type, faction,
		                       station.PrefabName, null, (Vector3)station.Up.ToVec(), (Vector3)station.Forward.ToVec(), station.IsDeepSpace));
		OnStationStoreItemsChanged(factionId, station.Id, station.StoreItems);
	}

	/// <summary>
	/// Exposes the faction's private station dictionary so that removal can drop an entry directly.
	/// </summary>
	[ReflectedGetter(Name = "m_stations")]
	private static readonly Func<MyFaction, Dictionary<long, MyStation>> Stations = null!;

	[ReflectedGetter]
	private static readonly Func<MyStation, long> SafeZoneEntityId = null!;

	/// <summary>
	/// An unknown station id throws KeyNotFoundException at the dictionary indexer before anything
	/// is removed. Otherwise the entry is removed first. The station's entity is closed if it still
	/// exists, and a safe zone found under the station's safe-zone id is unregistered from the
	/// safe-zone component before it is closed.
	/// </summary>
	[RPCCallee((ushort)PacketId.FactionRemoveStation)]
	public static void OnStationRemoved(long factionId, long id)
	{
		var stations = Stations(MySession.Static.Factions[factionId]);
		MyStation station = stations[id];
		stations.Remove(id);
		if (MyEntities.TryGetEntityById(station.StationEntityId, out MyEntity? entity))
			entity.Close();
		if (MyEntities.TryGetEntityById(SafeZoneEntityId(station), out MySafeZone? safeZone))
		{
			MySessionComponentSafeZones.RemoveSafeZone(safeZone);
			safeZone.Close();
		}
	}

	/// <summary>
	/// Replaces the station's store contents outright: the list is cleared and refilled, so items
	/// missing from the packet disappear and an empty packet list leaves the store empty. Each
	/// StoreItem becomes an object builder whose enum fields are cast from the packet's numbers and
	/// whose item id goes through ToId only when present.
	/// </summary>
	[RPCCallee((ushort)PacketId.FactionStoreChanged)]
	public static void OnStationStoreItemsChanged(long factionId, long id, List<StoreItem> items)
	{
		var list = MySession.Static.Factions[factionId].GetStationById(id).StoreItems;
		list.Clear();
		list.AddRange(items.Select(b => new MyStoreItem(new MyObjectBuilder_StoreItem
		{
			Id = b.Id,
			Amount = b.Amount,
			RemovedAmount = b.RemovedAmount,
			Item = b.ItemId?.ToId(),
			ItemType = (ItemTypes)b.ItemType,
			StoreItemType = (StoreItemTypes)b.StoreItemType,
			UpdateCount = b.UpdateCount,
			PrefabName = b.Prefab,
			PrefabTotalPcu = b.PrefabTotalPcu,
			PricePerUnit = b.PricePerUnit,
			PricePerUnitDiscount = b.PricePerUnitDiscount
		})));
	}
}
