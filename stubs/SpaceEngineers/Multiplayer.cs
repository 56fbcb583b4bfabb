// Stand-in for Space Engineers (Sandbox.Engine.Multiplayer / VRage.Network): the dedicated server's members, replication and game services.

namespace Sandbox.Engine.Multiplayer
{
	public struct MyControlDisconnectedMsg { public ulong Client; }

	public struct ScriptedChatMsg
	{
		public string Text, Author, Font;
		public long Target;
		public Color Color;
	}

	public static class MyMultiplayer
	{
		public static MyDedicatedServerBase Static;
		public static MyReplicationServer ReplicationLayer => Static?.ReplicationLayer;

		/// <summary>
		/// Runs the handler at once in this process and ignores position; the game serializes the
		/// call and sends it over the network to the target endpoint instead.
		/// </summary>
		public static void RaiseStaticEvent<T1, T2, T3, T4>(Func<IMyEventOwner, Action<T1, T2, T3, T4>> action, T1 arg1, T2 arg2, T3 arg3, T4 arg4,
			EndpointId targetEndpoint = default, Vector3D? position = null)
		{
			var handler = action(null);
			MyGameLog.Write($"event {handler.Method.Name}({arg1}, {arg2}, {arg3}, {arg4}) to {targetEndpoint}");
			handler(arg1, arg2, arg3, arg4);
		}
	}

	public abstract class MyMultiplayerBase
	{
		public readonly List<ulong> m_members = new();
		public readonly Dictionary<ulong, string> m_memberData = new();
		public readonly MyClientCollection Clients = new();
		public readonly MyReplicationServer ReplicationLayer = new();
		public event Action<ulong, string> ClientJoined;
		public event Action<ulong, MyChatMemberStateChangeEnum> ClientLeft;

		public IEnumerable<ulong> Members => m_members;
		public string GetMemberServiceName(ulong steamUserId) => m_memberData.ContainsKey(steamUserId) ? ModItemUtils.GetDefaultServiceName() : null;
		public string GetMemberName(ulong steamUserId) => m_memberData.GetValueOrDefault(steamUserId);

		[MethodImpl(NoInlining)]
		public void RaiseClientJoined(ulong changedUser, string userName)
		{
			MyGameLog.Write($"client joined: {userName} ({changedUser})");
			ClientJoined?.Invoke(changedUser, userName);
		}

		[MethodImpl(NoInlining)]
		public void RaiseClientLeft(ulong changedUser, MyChatMemberStateChangeEnum stateChange)
		{
			MyGameLog.Write($"client left: {changedUser} ({stateChange})");
			ClientLeft?.Invoke(changedUser, stateChange);
		}

		/// <summary>
		/// Only logs a JSON copy for each member; the game sends the control message to each member
		/// except exceptUserId.
		/// </summary>
		public void SendControlMessageToAll<T>(ref T message, ulong exceptUserId = 0)
		{
			foreach (var member in m_members.Where(m => m != exceptUserId && m != Sync.MyId))
				MyGameLog.Write($"control {typeof(T).Name} to {member}: {System.Text.Json.JsonSerializer.Serialize(message, new System.Text.Json.JsonSerializerOptions { IncludeFields = true })}");
		}

		[MethodImpl(NoInlining)]
		public void OnDisconnectedClient(ref MyControlDisconnectedMsg data, ulong sender)
		{
			RemoveMember(data.Client, MyChatMemberStateChangeEnum.Disconnected);
			SendControlMessageToAll(ref data, data.Client);
		}

		public void RemoveMember(ulong steamId, MyChatMemberStateChangeEnum reason)
		{
			if (!m_members.Remove(steamId)) return;
			m_memberData.Remove(steamId);
			Clients.RemoveClient(steamId);
			ReplicationLayer.OnClientLeft(new EndpointId(steamId));
			MyGameService.Peer2Peer.CloseSession(steamId);
			RaiseClientLeft(steamId, reason);
		}

		/// <summary>
		/// Only logs the message; the game sends it as a chat message to the target.
		/// </summary>
		public static void SendScriptedChatMessage(ref ScriptedChatMsg msg) =>
			MyGameLog.Write($"chat to {msg.Target} ({msg.Font}) {msg.Author}: {msg.Text}");
	}

	public abstract class MyMultiplayerServerBase : MyMultiplayerBase
	{
		public readonly HashSet<ulong> m_kickedClients = new();

		[MethodImpl(NoInlining)]
		public void KickClient(ulong userId, bool kicked = true, bool add = true)
		{
			if (!kicked) { m_kickedClients.Remove(userId); return; }
			if (add) m_kickedClients.Add(userId);
			MyGameLog.Write($"kick {userId}");
			RemoveMember(userId, MyChatMemberStateChangeEnum.Kicked);
		}

		public void SendPendingReplicablesDone(Endpoint endpoint) => MyGameLog.Write($"pending replicables done to {endpoint.Id}");

		[MethodImpl(NoInlining)]
		public static void CleanUpData(MyObjectBuilder_World worldData, ulong playerId)
		{
			var identity = MySession.Static.Players.TryGetPlayerIdentity(new(playerId))?.IdentityId;
			worldData.Checkpoint.Gps.Dictionary = worldData.Checkpoint.Gps.Dictionary.Where(p => p.Key == identity).ToDictionary();
			worldData.Checkpoint.Clients.Clear(); // the client list is wiped from the world handed to a client (ConnectedPlayersPatch)
		}
	}

	public class MyDedicatedServerBase : MyMultiplayerServerBase
	{
		public readonly Dictionary<ulong, string> m_pendingMembers = new();
		public readonly HashSet<ulong> m_waitingForGroup = new();

		public void OnConnectionRequested(ulong steamId, string userName)
		{
			if (MySandboxGame.ConfigDedicated.Banned.Contains(steamId) || m_kickedClients.Contains(steamId))
				MyGameLog.Write($"connection refused to {steamId}");
			else
			{
				m_pendingMembers[steamId] = userName;
				UserAccepted(steamId);
			}
		}

		[MethodImpl(NoInlining)]
		public void UserAccepted(ulong steamID)
		{
			if (!m_pendingMembers.Remove(steamID, out var name)) return;
			m_members.Add(steamID);
			m_memberData[steamID] = name;
			ReplicationLayer.AddClient(new EndpointId(steamID));
			Sync.ClientConnected(steamID, name);
			RaiseClientJoined(steamID, name);
			SendClientData(steamID);
			SendWorld(steamID);
			UpdateSteamServerData();
		}

		[MethodImpl(NoInlining)]
		public void SendClientData(ulong connectedSteamID)
		{
			var data = new ConnectedClientDataMsg { ClientId = new(connectedSteamID), Name = GetMemberName(connectedSteamID), Join = true,
				IsAdmin = MySession.Static.IsUserAdmin(connectedSteamID), ServiceName = GetMemberServiceName(connectedSteamID) };
			foreach (var member in m_members.Where(m => m != Sync.MyId))
				ReplicationLayer.SendClientConnected(ref data, member);
		}

		public void SendWorld(ulong steamId)
		{
			var world = MySession.Static.GetWorld();
			CleanUpData(world, steamId);
			MyGameLog.Write($"world to {steamId}: {world.Checkpoint.Identities.Count} identities, {world.Checkpoint.Clients.Count} clients");
		}

		[MethodImpl(NoInlining)]
		public void BanClient(ulong userId, bool banned)
		{
			var list = MySandboxGame.ConfigDedicated.Banned;
			if (!banned) { list.Remove(userId); return; }
			if (!list.Contains(userId)) list.Add(userId);
			MyGameLog.Write($"ban {userId}");
			RemoveMember(userId, MyChatMemberStateChangeEnum.Banned);
		}

		public void MemberDataRemove(ulong steamId) => m_memberData.Remove(steamId);

		[MethodImpl(NoInlining)]
		public void UpdateSteamServerData()
		{
			MyGameService.GameServer.ServerData = $"{m_members.Count(m => m != Sync.MyId)}/{MySession.Static?.MaxPlayers}";
			MyGameLog.Write($"server listing: {MyGameService.GameServer.ServerData}");
		}
	}
}

namespace VRage.Network
{
	public class MyReplicationServer
	{
		public class ClientState { public short Ping; public readonly HashSet<long> Replicables = new(); }
		public readonly Dictionary<ulong, ClientState> m_clientStates = new();

		public void AddClient(EndpointId endpointId) => m_clientStates[endpointId.Value] = new();
		public void OnClientLeft(EndpointId endpointId) => m_clientStates.Remove(endpointId.Value);

		/// <summary>
		/// Only logs; the game sends the message to the client sendTo.
		/// </summary>
		public void SendClientConnected(ref ConnectedClientDataMsg msg, ulong sendTo) =>
			MyGameLog.Write($"client connected to {sendTo}: {msg.Name} ({msg.ClientId}) admin {msg.IsAdmin}");

		public void GetClientPings(out SerializableDictionary<ulong, short> pings) =>
			pings = new(m_clientStates.ToDictionary(s => s.Key, s => s.Value.Ping));

		[MethodImpl(NoInlining)]
		public void ReplicableRequest(MyPacket packet)
		{
			long entityId = BitConverter.ToInt64(packet.Data, 0);
			bool add = packet.Data[8] != 0;
			MyEntity entity = MyEntities.m_entities.GetValueOrDefault(entityId);
			var state = m_clientStates.GetValueOrDefault(packet.Sender.Id.Value);
			if (entity == null || state == null)
			{
				MyGameLog.Write($"replicable {entityId} (add {add}) requested by {packet.Sender.Id}: not found");
				return;
			}
			if (add) state.Replicables.Add(entityId);
			else state.Replicables.Remove(entityId);
			MyGameLog.Write($"replicable {entity} {(add ? "added for" : "removed from")} {packet.Sender.Id}");
		}
	}
}

namespace Sandbox.Engine.Networking
{
	public static class MyGameService
	{
		/// <summary>
		/// Only logs; the game closes the peer-to-peer session with that user.
		/// </summary>
		public class MyPeer2Peer { public void CloseSession(ulong remoteUser) => MyGameLog.Write($"p2p session closed: {remoteUser}"); }

		public class MyGameServer
		{
			public int BotPlayerCount;
			public string ServerData;
			public void SendUserDisconnect(ulong steamId) => MyGameLog.Write($"user {steamId} disconnected");
			public void SetBotPlayerCount(int count) => BotPlayerCount = count;
		}

		public static readonly MyPeer2Peer Peer2Peer = new();
		public static readonly MyGameServer GameServer = new();
	}
}
