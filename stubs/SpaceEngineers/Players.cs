// Stand-in for Space Engineers (Sandbox.Game): identities, players, clients, respawn and the player/admin screens' network events.

namespace Sandbox.Game.World
{
	public class MyIdentity
	{
		public interface Friend
		{
			MyIdentity CreateNewIdentity(string name, long identityId, string model, Vector3? colorMask);
		}

		public long IdentityId { get; set; }
		public string DisplayName, Model;
		public Vector3? ColorMask;
		public int BlockLimitModifier, TransferedPCUDelta;
		public DateTime LastLoginTime = DateTime.Now, LastLogoutTime;
		public HashSet<long> SavedCharacters = new();
		public List<long> ActiveContracts = new();
		public Vector3D? LastDeathPosition;
		public bool IsDead = true;
		public MyCharacter Character;

		public MyIdentity(string name, long identityId, string model, Vector3? colorMask) => (DisplayName, IdentityId, Model, ColorMask) = (name, identityId, model, colorMask);

		public MyIdentity(MyObjectBuilder_Identity objectBuilder)
		{
			MyGameLog.CopyFields(objectBuilder, this);
			ColorMask = objectBuilder.ColorMask;
			if (MyEntities.TryGetEntityById(objectBuilder.CharacterEntityId, out MyCharacter character)) ChangeCharacter(character);
		}

		public MyObjectBuilder_Identity GetObjectBuilder() => MyGameLog.CopyFields(this, new MyObjectBuilder_Identity
			{ PlayerId = IdentityId, ColorMask = ColorMask, CharacterEntityId = Character?.EntityId ?? 0, SubtypeName = "MyIdentity" });

		[MethodImpl(NoInlining)]
		public void ChangeCharacter(MyCharacter character)
		{
			Character = character;
			if (character == null) return;
			character.OwnerIdentityId = IdentityId;
			SavedCharacters.Add(character.EntityId);
		}

		public void SetDead(bool dead)
		{
			IsDead = dead;
			if (dead && Character != null) LastDeathPosition = Character.PositionComp.GetPosition();
		}
	}

	public class MyPlayer
	{
		public struct PlayerId
		{
			public ulong SteamId;
			public int SerialId;
			public PlayerId(ulong steamId, int serialId = 0) { SteamId = steamId; SerialId = serialId; }
			public override string ToString() => $"{SteamId}:{SerialId}";
		}

		public PlayerId Id;
		public MyNetworkClient Client;
		public MyIdentity Identity;
		public string DisplayName;
		public MyCharacter Character => Identity?.Character;

		public Vector3D GetPosition() => Character == null ? Vector3D.Zero
			: Character.IsUsing is MyCubeBlock block ? block.WorldPosition : Character.PositionComp.GetPosition();
	}
}

namespace Sandbox.Game.Multiplayer
{
	public class MyNetworkClient(ulong steamId, string senderName)
	{
		public ulong SteamUserId = steamId;
		public string DisplayName = senderName;
	}

	public class MyClientCollection
	{
		public readonly Dictionary<ulong, MyNetworkClient> m_clients = new();

		public MyNetworkClient AddClient(ulong steamId, string senderName)
		{
			m_clients.Add(steamId, new(steamId, senderName));
			return m_clients[steamId];
		}

		// As the game's player collection handles a client's removal: its players go with it.
		public void RemoveClient(ulong steamId)
		{
			if (m_clients.Remove(steamId)) MySession.Static?.Players.Multiplayer_ClientRemoved(steamId);
		}

		public bool HasClient(ulong steamId) => m_clients.ContainsKey(steamId);
		public bool TryGetClient(ulong steamId, out MyNetworkClient client) => m_clients.TryGetValue(steamId, out client);
		public ICollection<MyNetworkClient> GetClients() => m_clients.Values;
	}

	public static class Sync
	{
		public static ulong MyId;
		public static float ServerSimulationRatio = 1;
		public static MyClientCollection Clients => MyMultiplayer.Static?.Clients;
		public static MyPlayerCollection Players => MySession.Static?.Players;

		[MethodImpl(NoInlining)]
		public static void ClientConnected(ulong sender, string senderName) => Clients.AddClient(sender, senderName);
	}

	public class MyPlayerCollection : MyIdentity.Friend
	{
		public struct NewPlayerRequestParameters
		{
			public ulong ClientSteamId;
			public int PlayerSerialId;
			public string DisplayName, CharacterModel;
			public bool RealPlayer, InitialPlayer, IsWildlifeEntity;
		}

		public struct RespawnMsg
		{
			public bool JoinGame, NewIdentity;
			public long RespawnEntityId;
			public string RespawnShipId, ModelName;
			public int PlayerSerialId;
			public uint Color;
		}

		public readonly Dictionary<long, MyIdentity> m_allIdentities = new();
		public readonly HashSet<long> m_npcIdentities = new();
		public readonly Dictionary<MyPlayer.PlayerId, long> m_playerIdentityIds = new();
		public readonly Dictionary<MyPlayer.PlayerId, MyPlayer> m_players = new();
		public MySpaceRespawnComponent RespawnComponent => MySpaceRespawnComponent.Static;

		public MyIdentity CreateNewIdentity(string name, long identityId, string model, Vector3? colorMask) =>
			m_allIdentities.GetValueOrDefault(identityId) ?? new MyIdentity(name, identityId, model, colorMask);

		[MethodImpl(NoInlining)]
		public void AfterCreateIdentity(MyIdentity identity, bool addToNpcs = false, bool sendToClients = true)
		{
			m_allIdentities.TryAdd(identity.IdentityId, identity); // an identity the game has is kept, never replaced
			if (addToNpcs) m_npcIdentities.Add(identity.IdentityId);
			// Sending to clients is reduced to a game-log line here; in the game a new identity is
			// sent to the connected clients as a network event.
			if (sendToClients) MyGameLog.Write($"new identity: {identity.DisplayName} ({identity.IdentityId})");
		}

		public MyIdentity TryGetIdentity(long identityId) => m_allIdentities.GetValueOrDefault(identityId);
		public MyIdentity TryGetPlayerIdentity(MyPlayer.PlayerId playerId) => m_playerIdentityIds.TryGetValue(playerId, out var id) ? TryGetIdentity(id) : null;
		public MyPlayer TryGetPlayerBySteamId(ulong steamId, int serialId = 0) => m_players.GetValueOrDefault(new(steamId, serialId));
		public bool IsPlayerOnline(long identityId) => m_players.Values.Any(p => p.Identity?.IdentityId == identityId);
		public ICollection<MyPlayer> GetOnlinePlayers() => m_players.Values;
		public int GetOnlinePlayerCount() => m_players.Count;

		[MethodImpl(NoInlining)]
		public static void OnNewPlayerRequest(NewPlayerRequestParameters parameters)
		{
			if (!MyEventContext.Current.IsLocallyInvoked && parameters.ClientSteamId != MyEventContext.Current.Sender.Value)
			{
				MyEventContext.ValidationFailed();
				return;
			}
			var players = Sync.Players;
			var playerId = new MyPlayer.PlayerId(parameters.ClientSteamId, parameters.PlayerSerialId);
			var identity = players.TryGetPlayerIdentity(playerId) ?? players.TryGetIdentity((long)parameters.ClientSteamId);
			bool newIdentity = identity == null;
			identity ??= players.RespawnComponent.CreateNewIdentity(parameters.DisplayName, playerId, parameters.CharacterModel, parameters.InitialPlayer);
			players.CreateNewPlayer(identity, playerId, parameters.DisplayName, parameters.RealPlayer, parameters.InitialPlayer, newIdentity,
				parameters.IsWildlifeEntity, parameters.CharacterModel, null);
		}

		// IL shape: local 0 is the client; instruction 10 is the first after the client has been got and checked.
		[MethodImpl(NoInlining)]
		public MyPlayer CreateNewPlayer(MyIdentity identity, MyPlayer.PlayerId id, string playerName, bool realPlayer, bool initialPlayer,
			bool newIdentity, bool isWildlife, string modelName, string color) =>
			Sync.Clients.TryGetClient(id.SteamId, out MyNetworkClient client)
				? AddPlayer(client, identity, id, playerName, realPlayer, newIdentity)
				: NoClient(id, playerName);

		static MyPlayer NoClient(MyPlayer.PlayerId id, string playerName)
		{
			MyGameLog.Write($"no client for player {playerName} ({id})");
			return null;
		}

		MyPlayer AddPlayer(MyNetworkClient client, MyIdentity identity, MyPlayer.PlayerId id, string playerName, bool realPlayer, bool newIdentity)
		{
			m_playerIdentityIds[id] = identity.IdentityId;
			MyGameLog.Write($"player created: {playerName} ({id}), identity {identity.IdentityId}");
			return m_players[id] = new MyPlayer { Id = id, Client = client, Identity = identity, DisplayName = playerName };
		}

		public void Multiplayer_ClientRemoved(ulong steamId)
		{
			foreach (var id in m_players.Keys.Where(k => k.SteamId == steamId).ToList())
			{
				m_players.Remove(id, out var player);
				if (player.Identity != null) player.Identity.LastLogoutTime = DateTime.Now;
				MyGameLog.Write($"player removed: {player.DisplayName} ({id})");
			}
		}

		public void KillPlayer(MyPlayer player)
		{
			player.Character?.DoDamage(1000, MyDamageType.Suicide, true);
			player.Identity?.SetDead(true);
			MyGameLog.Write($"player killed: {player.DisplayName}");
		}

		[MethodImpl(NoInlining)]
		public static void OnRespawnRequest(RespawnMsg msg) =>
			OnRespawnRequest(msg.JoinGame, msg.NewIdentity, msg.RespawnEntityId, msg.RespawnShipId, null, null, null, null, true,
				msg.PlayerSerialId, msg.ModelName, new Color(msg.Color));

		public static void OnRespawnRequest(bool joinGame, bool newIdentity, long respawnEntityId, string respawnShipId, MyPlayer.PlayerId? playerId,
			Vector3D? spawnPosition, Vector3? direction, Vector3? up, bool findFreePlace, int playerSerialId, string modelName, Color color)
		{
			var pid = playerId ?? new MyPlayer.PlayerId(MyEventContext.Current.Sender.Value, playerSerialId);
			var player = Sync.Players.m_players.GetValueOrDefault(pid);
			if (player?.Identity == null)
			{
				MyEventContext.ValidationFailed();
				return;
			}
			var position = spawnPosition ?? Vector3D.Zero;
			if (MyEntities.TryGetEntityById(respawnEntityId, out MyEntity entity))
				position = entity switch
				{
					MyCubeBlock block => block.WorldPosition,
					MyPlanet planet => planet.PositionComp.GetPosition() + new Vector3D(0, planet.GetInitArguments.MaxRadius + 1000, 0),
					_ => entity.PositionComp.GetPosition()
				};
			if (findFreePlace) position = MyEntities.FindFreePlaceCustom(position, 2) ?? position;
			var character = (MyCharacter)MyEntities.CreateFromObjectBuilder(new MyObjectBuilder_Character
			{
				EntityId = MyEntities.NewEntityId(), DisplayName = player.Identity.DisplayName, CharacterModel = modelName ?? player.Identity.Model,
				OwningPlayerIdentityId = player.Identity.IdentityId, PositionAndOrientation = new(position, direction ?? new(0, 0, -1), up ?? new(0, 1, 0))
			});
			MyEntities.Add(character);
			player.Identity.ChangeCharacter(character);
			player.Identity.SetDead(false);
			if (respawnShipId != null) MySpaceRespawnComponent.Static.m_respawnCooldowns[(pid, respawnShipId)] = DateTime.UtcNow;
			MyGameLog.Write($"respawn of {pid} at {position} (entity {respawnEntityId}, ship {respawnShipId})");
		}

		public static void OnSetPlayerDeadSuccess(ulong steamId, int serialId, bool isDead, bool resetIdentity) =>
			Sync.Players.TryGetPlayerBySteamId(steamId, serialId)?.Identity?.SetDead(isDead);
	}
}

namespace SpaceEngineers.Game.World
{
	public class MySpaceRespawnComponent
	{
		public class MyRespawnPointInfo
		{
			public long MedicalRoomId, MedicalRoomGridId, OwnerId;
			public string MedicalRoomName;
			public float OxygenLevel;
			public Vector3D PrefferedCameraPosition, MedicalRoomPosition, MedicalRoomUp;
			public Vector3 MedicalRoomVelocity;
		}

		public static MySpaceRespawnComponent Static;
		public readonly Dictionary<(MyPlayer.PlayerId, string), DateTime> m_respawnCooldowns = new();
		public MySpaceRespawnComponent() { Static = this; }

		[MethodImpl(NoInlining)]
		public MyIdentity CreateNewIdentity(string identityName, MyPlayer.PlayerId playerId, string modelName, bool initialPlayer)
		{
			var identity = Sync.Players.CreateNewIdentity(identityName, MyEntities.NewEntityId(), modelName, null);
			Sync.Players.AfterCreateIdentity(identity);
			return identity;
		}

		public static ClearToken<MyRespawnPointInfo> GetAvailableRespawnPoints(long identityId, bool includePublicSpawns)
		{
			var token = new ClearToken<MyRespawnPointInfo>();
			foreach (var room in MyEntities.m_entities.Values.OfType<MyMedicalRoom>())
			{
				if (room.OwnerId != identityId && !(includePublicSpawns && room.OwnerId == 0)) continue;
				var grid = room.CubeGrid;
				token.List.Add(new MyRespawnPointInfo
				{
					MedicalRoomId = room.EntityId, MedicalRoomGridId = grid.EntityId, MedicalRoomName = room.CustomName ?? grid.DisplayName,
					OxygenLevel = 1, OwnerId = room.OwnerId, MedicalRoomPosition = room.WorldPosition, MedicalRoomUp = grid.PositionComp.WorldMatrixRef.Up,
					MedicalRoomVelocity = grid.LinearVelocity, PrefferedCameraPosition = room.WorldPosition + grid.PositionComp.WorldMatrixRef.Up * 10
				});
			}
			return token;
		}

		public static ClearToken<MyRespawnShipDefinition> GetRespawnShips(MyPlanet planet)
		{
			var token = new ClearToken<MyRespawnShipDefinition>();
			token.List.AddRange(MyDefinitionManager.Static.m_definitions.Values.OfType<MyRespawnShipDefinition>());
			return token;
		}

		public int GetRespawnCooldownSeconds(MyPlayer.PlayerId controllerId, string respawnShipId)
		{
			var def = MyDefinitionManager.Static.m_definitions.Values.OfType<MyRespawnShipDefinition>().FirstOrDefault(d => d.Id.SubtypeName == respawnShipId);
			return def != null && m_respawnCooldowns.TryGetValue((controllerId, respawnShipId), out var used)
				? Math.Max(0, (int)(used.AddSeconds(def.CooldownSeconds) - DateTime.UtcNow).TotalSeconds) : 0;
		}

		[MethodImpl(NoInlining)]
		public static void RespawnRequest_Implementation(ulong steamPlayerId, int playerSerialId) =>
			MyGameLog.Write($"respawn screen to {steamPlayerId}:{playerSerialId}");
	}
}

namespace Sandbox.Graphics.GUI
{
	public abstract class MyGuiScreenBase { }
}

namespace SpaceEngineers.Game.GUI
{
	public class MyGuiScreenMedicals : MyGuiScreenBase
	{
		public class MyPlanetInfo
		{
			public long PlanetId;
			public string PlanetName, Difficulty, DropPodForDetail, RespawnShipForCooldownCheck;
			public BoundingBoxD WorldAABB;
			public float Gravity, OxygenLevel;
		}

		[MethodImpl(NoInlining)]
		public static void RefreshRespawnPointsRequest()
		{
			var identity = Sync.Players.TryGetPlayerIdentity(new MyPlayer.PlayerId(MyEventContext.Current.Sender.Value));
			if (identity == null)
			{
				MyEventContext.ValidationFailed();
				return;
			}
			using var points = MySpaceRespawnComponent.GetAvailableRespawnPoints(identity.IdentityId, true);
			var planets = MyPlanets.GetPlanets().Select(p =>
			{
				using var ships = MySpaceRespawnComponent.GetRespawnShips(p);
				return ships.List.Count == 0 ? null : new MyPlanetInfo
				{
					PlanetId = p.EntityId, PlanetName = p.Name, WorldAABB = p.PositionComp.WorldAABB, Gravity = p.GetInitArguments.SurfaceGravity,
					OxygenLevel = p.HasAtmosphere ? 1 : 0, Difficulty = p.Generator?.Difficulty, RespawnShipForCooldownCheck = ships.List[0].Id.SubtypeName
				};
			}).Where(p => p != null).ToArray();
			RequestRespawnPointsResponse(points.List.ToList(), planets);
		}

		/// <summary>
		/// The response is only logged here, listing medical room names and planet names; the game
		/// sends these respawn points and planets to the client that asked.
		/// </summary>
		public static void RequestRespawnPointsResponse(List<MySpaceRespawnComponent.MyRespawnPointInfo> respawnPoints, MyPlanetInfo[] planetInfos) =>
			MyGameLog.Write($"respawn points: {string.Join(", ", respawnPoints.Select(p => p.MedicalRoomName))}; planets: {string.Join(", ", planetInfos.Select(p => p.PlanetName))}");
	}
}

namespace Sandbox.Game.Gui
{
	public enum ChatChannel { Global, Faction, Private, GlobalScripted, NoFaction }

	public class MyGuiScreenAdminMenu : MyGuiScreenBase
	{
		[MethodImpl(NoInlining)]
		public static void AdminSettingsChanged(AdminSettingsEnum settings, ulong steamId)
		{
			if (!MyEventContext.Current.IsLocallyInvoked && (MyEventContext.Current.Sender.Value != steamId || MySession.Static.GetUserPromoteLevel(steamId) < MyPromoteLevel.Moderator))
			{
				MyEventContext.ValidationFailed();
				return;
			}
			MySession.Static.RemoteAdminSettings[steamId] = settings;
			MyGameLog.Write($"admin settings of {steamId}: {settings}");
		}
	}

	public class MyGuiScreenPlayers : MyGuiScreenBase
	{
		[MethodImpl(NoInlining)]
		public static void RequestPingsAndRefresh()
		{
			MyMultiplayer.ReplicationLayer.GetClientPings(out var pings);
			SendPingsAndRefresh(pings);
		}

		/// <summary>
		/// The pings are only logged here as "steamId=ping" pairs; the game sends the dictionary to
		/// the requesting client so that its players screen can refresh.
		/// </summary>
		public static void SendPingsAndRefresh(SerializableDictionary<ulong, short> dictionary) =>
			MyGameLog.Write($"pings: {string.Join(", ", dictionary.Dictionary.Select(p => $"{p.Key}={p.Value}"))}");
	}
}
