/*
 * Applies player and identity events that arrive over the socket connection to this server's game
 * session, with one handler per RPCCallee code. The events cover new players and identities,
 * kicks, bans, promotions, players joining and leaving in the same sector group, respawn point
 * exchange, cross-sector transfers, character spawning and ping requests. Private engine members
 * are reached through fields bound by Torch's reflection attributes or HarmonyLib's AccessTools.
 * Several calls are made as if sent by a given client, by wrapping them in MyEventContext.Set with
 * that client's endpoint. Players reported as joined are kept in Plugin.PseudoConnectedPlayers and
 * Sync.Clients until OnUserLeft removes them.
 */
using HarmonyLib;
using Newtonsoft.Json;
using NLog;
using Sandbox;
using Sandbox.Definitions;
using Sandbox.Engine.Multiplayer;
using Sandbox.Engine.Networking;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Entities.Planet;
using Sandbox.Game.Gui;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Torch.Patches;
using MideRio.Torch.Utils;
using SpaceEngineers.Game.GUI;
using SpaceEngineers.Game.World;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Torch.Managers;
using Torch.Mod;
using Torch.Mod.Messages;
using Torch.Utils;
using VRage;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.GameServices;
using VRage.Network;
using VRage.ObjectBuilders;
using VRage.Serialization;
using VRageMath;

namespace MideRio.Torch.RPC
{
    internal static class PlayerIdRPCCalls
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Generic method looked up by name on MyMultiplayerBase. OnUserLeft closes it over
        /// MyControlDisconnectedMsg and turns it into a delegate.
        /// </summary>
        private static readonly MethodInfo SendControlMessageToAll = AccessTools.Method(typeof(MyMultiplayerBase), "SendControlMessageToAll");
        /// <summary>
        /// Cached delegate that stays null until the first OnUserLeft call builds it. It stays
        /// bound to the MyMultiplayer.Static instance current at that moment.
        /// </summary>
        private static SendControlMessageToAllDel<MyControlDisconnectedMsg>? _disconnectMessageToAll = null;
        /// <summary>
        /// Matches the signature of SendControlMessageToAll: the message goes by ref, and
        /// exceptUserId defaults to 0.
        /// </summary>
        private delegate void SendControlMessageToAllDel<T>(ref T message, ulong exceptUserId = 0);

        /// <summary>
        /// Torch's reflection attributes fill this from a static method on MyPlayerCollection. The
        /// null! only satisfies the nullability check until then.
        /// </summary>
        [ReflectedStaticMethod(Type = typeof(MyPlayerCollection))]
        private static readonly Action<MyPlayerCollection.NewPlayerRequestParameters> OnNewPlayerRequest = null!;

        [RPCCallee(RPCCalleeCodesPlayerID.NewPlayer)]
        public static void OnNewPlayer(NewPlayerMessage parameters)
        {
            // The Steam id doubles as the identity id here, so an already online player gets no
            // second player object.
            if (Sync.Players.IsPlayerOnline((long)parameters.ClientSteamId))
                return;

            Log.Debug("Creating fake player for {0}", parameters.ClientSteamId);
            // The game's new-player handler sees the client's endpoint as the sender while inside
            // this scope. Disposing the using block ends that context.
            using (MyEventContext.Set(new EndpointId(parameters.ClientSteamId)))
            {
                OnNewPlayerRequest(new MyPlayerCollection.NewPlayerRequestParameters()
                {
                    ClientSteamId = parameters.ClientSteamId,
                    DisplayName = parameters.DisplayName,
                    CharacterModel = parameters.CharacterModel,
                    InitialPlayer = parameters.InitialPlayer,
                    RealPlayer = parameters.RealPlayer,
                    IsWildlifeEntity = parameters.IsWildlifeEntity,
                    PlayerSerialId = parameters.PlayerSerialId
                });
            }
        }
        /// <summary>
        /// Instance method: the first argument is the MyPlayerCollection to act on, which
        /// OnNewIdentityCreated passes as Sync.Players.
        /// </summary>
        [ReflectedMethod]
        private static readonly Action<MyPlayerCollection, MyIdentity, bool, bool> AfterCreateIdentity = null!;
        /// <summary>
        /// MyIdentity constructor that takes an object builder, used so an identity can be built
        /// from received packet fields.
        /// </summary>
        private static readonly ConstructorInfo IdentityConstructor = AccessTools.Constructor(typeof(MyIdentity), new[] { typeof(MyObjectBuilder_Identity) });

        [RPCCallee(RPCCalleeCodesPlayerID.NewIdentityCreation)]
        public static void OnNewIdentityCreated(IdentityPacket identityBuilder, bool addToNpcs, bool sendToClients)
        {
            // Copies every packet field into a MyObjectBuilder_Identity and constructs the
            // identity from it, rather than setting the properties one by one.
            var id = (MyIdentity)IdentityConstructor.Invoke(new object[] {
                new MyObjectBuilder_Identity()
                {
                    IdentityId = identityBuilder.IdentityId,
                    LastLoginTime = identityBuilder.LastLoginTime,
                    DisplayName = identityBuilder.DisplayName,
                    Model = identityBuilder.Model,
                    ColorMask = identityBuilder.ColorMask is null ? null : (VRage.SerializableVector3)new VRageMath.Color(identityBuilder.ColorMask.Value).ToVector3(),
                    ActiveContracts = identityBuilder.ActiveContracts.ToList(),
                    LastLogoutTime = identityBuilder.LastLogoutTime,
                    SavedCharacters = identityBuilder.SavedCharacters?.ToHashSet(),
                    BlockLimitModifier = identityBuilder.BlockLimitModifier,
                    CharacterEntityId = identityBuilder.CharacterEntityId,
                    LastDeathPosition = identityBuilder.LastDeathPosition?.ToVec(),
                    TransferedPCUDelta = identityBuilder.TransferredPcuDelta
                }
            });

            // Registers the new identity with the player collection and passes both caller flags
            // through unchanged.
            AfterCreateIdentity(Sync.Players, id, addToNpcs, sendToClients);
            Log.Debug($"Created new Identity for {id.DisplayName} ({id.IdentityId})");
        }

        [RPCCallee(RPCCalleeCodesPlayerID.UserKick)]
        public static void OnUserKicked(ulong userId, bool kicked, bool add)
        {
            Log.Info($"User {userId} {(kicked ? "Kicked" : "Un-Kicked")}");
            // Both flags go to the game as received, so the same call serves kicking and
            // un-kicking.
            MyMultiplayer.Static.KickClient(userId, kicked, add);
        }
        [RPCCallee(RPCCalleeCodesPlayerID.UserBan)]
        public static void OnUserBanned(ulong userId, bool banned)
        {
            Log.Info($"User {userId} {(banned ? "Banned" : "Unbanned")}");
            MyMultiplayer.Static.BanClient(userId, banned);
        }
        /// <summary>
        /// Torch binds this to a static method on MySession. OnCreativeToolsChanged calls it inside
        /// a player's event context.
        /// </summary>
        [ReflectedStaticMethod(Type = typeof(MySession))]
        private static readonly Action<bool> OnCreativeToolsEnabled = null!;

        [RPCCallee(RPCCalleeCodesPlayerID.UserPromote)]
        public static void OnUserPromotionChanged(ulong steamId, MyPromoteLevel level)
        {
            Log.Info($"User {steamId} promoted to {level}");
            MySession.Static.SetUserPromoteLevel(steamId, level);
        }
        [RPCCallee(RPCCalleeCodesPlayerID.AdminSettings)]
        public static void OnUserAdminSettingsChanged(ulong steamId, AdminSettingsEnum settings)
        {
            Log.Debug($"Admin settings changed for {steamId} to {settings}");
            // Overwrites any settings already stored for this Steam id.
            MySession.Static.RemoteAdminSettings[steamId] = settings;
        }
        [RPCCallee(RPCCalleeCodesPlayerID.UserJoined)]
        public static void OnUserJoined(long id, string userName, string? sectorGroup)
        {
            // Ignores joins from another sector group. When there is no local sector, only a null
            // group passes. An id already listed is also ignored, so a repeated join neither
            // re-adds the client nor re-notifies members.
            if (sectorGroup != Plugin.LocalSector?.SectorGroup || Plugin.PseudoConnectedPlayers.ContainsKey(id))
                return;

            Log.Info($"User {userName} ({id}) joined");
            MyIdentity? identity = MySession.Static.Players.TryGetIdentity(id);
            if (identity is not null)
            {
                // Uses local time, the same clock as the leave and spawn handlers below.
                identity.LastLoginTime = DateTime.Now;
            }

            // The long id is cast to a Steam id. The builder records this player as connected here
            // without a real connection.
            Plugin.PseudoConnectedPlayers[id] = new MyObjectBuilder_Client()
            {
                SteamId = (ulong)id,
                Name = userName,
                IsAdmin = MySession.Static.IsUserAdmin((ulong)id),
                ClientService = ModItemUtils.GetDefaultServiceName()
            };

            // Adds the player to the game's client list so other systems treat them as present.
            Sync.Clients.AddClient((ulong)id, userName);

            ConnectedClientDataMsg data = new()
            {
                Join = true,
                Name = userName,
                ClientId = new EndpointId((ulong)id),
                IsAdmin = MySession.Static.IsUserAdmin((ulong)id),
                ServiceName = MyMultiplayer.Static.GetMemberServiceName((ulong)id)
            };
            // Sends the client-connected data to every member except this server's own id.
            foreach (ulong client in MyMultiplayer.Static.Members.Where(b => b != Sync.MyId))
            {
                ((MyReplicationServer)MyMultiplayer.ReplicationLayer).SendClientConnected(ref data, client);
            }

        }
        [RPCCallee(RPCCalleeCodesPlayerID.UserLeft)]
        public static void OnUserLeft(long id, MyChatMemberStateChangeEnum change, string? sectorGroup)
        {
            // Filters by sector group only. Unlike OnUserJoined, an id that was never listed still
            // gets the disconnect broadcast below.
            if (sectorGroup != Plugin.LocalSector?.SectorGroup)
                return;

            MyIdentity identity = MySession.Static.Players.TryGetIdentity(id);
            Log.Info($"User {identity?.DisplayName} ({id}) left");
            identity?.LastLogoutTime = DateTime.Now;

            // Remove returns false when the id was not listed, so the trace is logged only for a
            // real removal.
            if (Plugin.PseudoConnectedPlayers.Remove(id))
                Log.Trace("Removing {0} from fake players", id);

            if (Sync.Clients.HasClient((ulong)id))
            {
                Log.Trace("Removing {0} from fake clients", id);
                Sync.Clients.RemoveClient((ulong)id);
            }

            // Built on first use: the generic method is closed over MyControlDisconnectedMsg and
            // bound to the current multiplayer instance.
            _disconnectMessageToAll ??= AccessTools.MethodDelegate<SendControlMessageToAllDel<MyControlDisconnectedMsg>>(SendControlMessageToAll.MakeGenericMethod(typeof(MyControlDisconnectedMsg)), MyMultiplayer.Static, true);

            MyControlDisconnectedMsg data = new() { Client = (ulong)id };

            // Broadcasts the disconnect through the game's control-message path with exceptUserId
            // 0, the delegate's default.
            _disconnectMessageToAll(ref data, 0);
        }

        [RPCCallee(RPCCalleeCodesPlayerID.UserToolsChange)]
        public static void OnCreativeToolsChanged(bool value, long id)
        {
            MyIdentity identity = MySession.Static.Players.TryGetIdentity(id);
            Log.Info($"User {identity?.DisplayName} {(value ? "Enabled" : "Disabled")} creative tools");
            // Runs the game's creative-tools handler as if the player's endpoint had sent the
            // request, so the change applies to that player.
            using (MyEventContext.Set(new EndpointId((ulong)id)))
            {
                OnCreativeToolsEnabled(value);
            }
        }





        [RPCCallee(RPCCalleeCodesPlayerID.RefreshRespawnPoints)]
        public static void OnRefreshRespawns(long playerId, int requestingSector)
        {
            // Queues the work on the game thread under this method's name. The handler itself
            // returns before the reply is sent.
            MySandboxGame.Static.Invoke(() =>
            {
                // The list comes wrapped in a token that is disposed at the end of the lambda. The
                // points are copied out before that happens.
                using var respawnPointsClearToken = MySpaceRespawnComponent.GetAvailableRespawnPoints(playerId, true);

                // Converts each engine respawn point into the serializable RespawnPointInfo,
                // turning its vectors into serialized form for the socket.
                List<RespawnPointInfo> points = respawnPointsClearToken.List.Select(b => new RespawnPointInfo(b.MedicalRoomId, b.MedicalRoomGridId, b.MedicalRoomName, b.OxygenLevel, b.OwnerId, b.PrefferedCameraPosition.ToSerializedVector(), b.MedicalRoomPosition.ToSerializedVector(), b.MedicalRoomUp.ToSerializedVector(), b.MedicalRoomVelocity.ToSerializedVector())).ToList();
                // Replies with this server's sector id as the source and the requesting sector as
                // the target. LocalSector is asserted non-null here.
                SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.RefreshRespawnPointsResponse, playerId, points, Plugin.LocalSector!.SectorId, requestingSector);

            }, nameof(OnRefreshRespawns));
        }


        /// <summary>
        /// Plain carrier for one planet's respawn data. GetPlanetRespawns serializes it to JSON and
        /// reads it back as the game's MyPlanetInfo, so member names are what carry the values
        /// across.
        /// </summary>
        private class RespawnShipInfo
        {
            public RespawnShipInfo(long planetId, string planetName, BoundingBoxD worldAabb, float gravity, float oxygenLevel, string difficulty, string? dropPodForDetail, string respawnShipForCooldownCheck)
            {
                PlanetId = planetId;
                PlanetName = planetName;
                WorldAABB = worldAabb;
                Gravity = gravity;
                OxygenLevel = oxygenLevel;
                Difficulty = difficulty;
                DropPodForDetail = dropPodForDetail;
                RespawnShipForCooldownCheck = respawnShipForCooldownCheck;
            }

            public long PlanetId { get; }
            public string PlanetName { get; }
            public BoundingBoxD WorldAABB { get; }
            public float Gravity { get; }
            public float OxygenLevel { get; }
            public string Difficulty { get; }
            public string? DropPodForDetail { get; }
            public string RespawnShipForCooldownCheck { get; }
        }

        [RPCCallee(RPCCalleeCodesPlayerID.RespawnRequest)]
        public static void OnRespawnRequest(RespawnMessage msg, ulong steamId)
        {
            // Stores only the latest request per Steam id; a newer request replaces an older one.
            SpawnUtils.RespawnQueue[steamId] = msg;
            Log.Debug("{0} requested cross-sector respawn", steamId);
        }

        [RPCCallee(RPCCalleeCodesPlayerID.RefreshRespawnPointsResponse)]
        public static void OnRefreshRespawnsResponse(long playerId, List<RespawnPointInfo> points, int sourceSector)
        {
            // Keeps points with a positive MedicalRoomId, or every point when the source is the
            // local sector. For example, from sector 3 on local sector 2, a point with
            // MedicalRoomId 0 is dropped. Each kept point is tagged with its source sector.
            List<(MySpaceRespawnComponent.MyRespawnPointInfo respawnPoint, int sourceSector)> extraPoints = points.Where(b => b.MedicalRoomId > 0 || sourceSector == Plugin.LocalSector?.SectorId).Select(b => (new MySpaceRespawnComponent.MyRespawnPointInfo
            {
                MedicalRoomId = b.MedicalRoomId,
                MedicalRoomGridId = b.MedicalRoomGridId,
                OwnerId = b.OwnerId,
                OxygenLevel = b.OxygenLevel,
                MedicalRoomName = b.MedicalRoomName,
                MedicalRoomPosition = b.MedicalRoomPosition.ToVec(),
                MedicalRoomUp = b.MedicalRoomUp.ToVec(),
                MedicalRoomVelocity = (Vector3)b.MedicalRoomVelocity.ToVec(),
                PrefferedCameraPosition = b.PreferredCameraPosition.ToVec()
            }, sourceSector)).ToList();

            // Creates the cache entry for a new player, or appends to the existing list in place,
            // so replies from several sectors accumulate.
            var allPoints = RefreshRespawnPointPatch.RespawnPointsCache.AddOrUpdate(playerId, extraPoints, (_, list) =>
            {
                list.AddRange(extraPoints);
                return list;
            });

            // The game's planet-info type is nested inside MyGuiScreenMedicals and found by name.
            var planetInfoType = AccessTools.Inner(typeof(MyGuiScreenMedicals), "MyPlanetInfo");
            // Picks the RaiseStaticEvent overload with five parameters: the event, two arguments,
            // the target endpoint and a position.
            var responseMethod = AccessTools.FirstMethod(typeof(NetworkManager), b => b.Name == nameof(NetworkManager.RaiseStaticEvent) && b.GetParameters().Length == 5);

            // Closes the overload over the point list and the planet-info array, then sends every
            // cached point plus this sector's planets to the player's endpoint. The position is
            // null.
            responseMethod.MakeGenericMethod(typeof(List<MySpaceRespawnComponent.MyRespawnPointInfo>), planetInfoType.MakeArrayType()).Invoke(null, new object[] {RefreshRespawnPointPatch.RequestRespawnPointsResponseMethod, allPoints.Select(b => b.respawnPoint).ToList(), GetPlanetRespawns(planetInfoType, playerId), new EndpointId((ulong)playerId), null! });
            return;

            // Builds an array of the game's planet-info type, one entry per planet in the local
            // sector that has respawn ships.
            static Array GetPlanetRespawns(Type type, long playerId)
            {
                var respawnInfos = MyPlanets.GetPlanets().Select(planet =>
                    {
                        SerializedSector? sector = SectorTree.GetSector(planet.PositionComp.GetPosition());
                        // Planets whose position maps to no sector, or to another sector, are
                        // skipped.
                        if (sector is null || sector != Plugin.LocalSector)
                            return null!;

                        using var ships = MySpaceRespawnComponent.GetRespawnShips(planet);
                        // Planets without respawn ships are skipped, and the nulls are filtered
                        // out below.
                        if (ships.List.Count == 0)
                            return null!;

                        string? respawnShipId = null;
                        // A drop pod for detail is named only when the planet has exactly one
                        // respawn ship; otherwise it stays null.
                        if (ships.List.Count == 1)
                            respawnShipId = ships.List[0].Id.SubtypeName;

                        // Oxygen stays 0 unless the planet has a breathable atmosphere, in which
                        // case its oxygen density is used.
                        float oxygenLevel = 0f;
                        if (planet.HasAtmosphere)
                        {
                            MyPlanetAtmosphere atmosphere = planet.Generator.Atmosphere;
                            if (atmosphere.Breathable)
                                oxygenLevel = atmosphere.OxygenDensity;
                        }
                        // Picks the ship with the shortest respawn cooldown for this player; on a
                        // tie, the first in the list wins.
                        var bestRespawnShip = ships.List.MinBy(b => MySpaceRespawnComponent.Static.GetRespawnCooldownSeconds(new MyPlayer.PlayerId((ulong)playerId), b.Id.SubtypeName))!;
                        // The display name is "[sector nickname] planet name", so players can tell
                        // which sector a planet belongs to.
                        string name = $"[{sector.Nickname}] {planet.Name}";
                        return new RespawnShipInfo(planet.EntityId, name, planet.PositionComp.WorldAABB, planet.GetInitArguments.SurfaceGravity, oxygenLevel, planet.GetInitArguments.Generator.Difficulty.ToString(), respawnShipId, bestRespawnShip.Id.SubtypeName);
                    }).Where(b => b is not null)
                    .ToArray();


                Array array = Array.CreateInstance(type, respawnInfos.Length);
                // Replace makes deserialization overwrite collections the target creates itself
                // instead of adding to them.
                JsonSerializerSettings settings = new()
                {
                    ObjectCreationHandling = ObjectCreationHandling.Replace
                };
                for (int j = 0; j < respawnInfos.Length; j++)
                {
                    // A JSON round trip copies each RespawnShipInfo into an instance of the game's
                    // type, matching by member name.
                    string json = JsonConvert.SerializeObject(respawnInfos[j], settings);
                    var e = JsonConvert.DeserializeObject(json, type);
                    array.SetValue(e, j);
                }
                return array;
            }
        }

        [RPCCallee(RPCCalleeCodesPlayerID.PlayerTransferRequest)]
        public static void OnPlayerTransferRequest(long playerId, int targetSector)
        {
            MyIdentity identity = MySession.Static.Players.TryGetIdentity(playerId);
            if (identity is not null)
            {
                // Kills and then closes the player's current character before the client is sent
                // away, so no body is left behind here.
                identity.Character?.DoDamage(10000, MyDamageType.Suicide, true, 0);
                identity.Character?.Close();
            }

            SerializedSector sector = Plugin.KnownSectors[targetSector];

            // Marks the Steam id as outgoing before the client is told to switch servers.
            Plugin.OutgoingPlayers.Add((ulong)playerId);
            // Sends a Torch mod message telling the client to join the target sector's connection
            // string.
            ModCommunication.SendMessageTo(new JoinServerMessage(sector.ConnectionString!), (ulong)playerId);
            Log.Debug("Sending {0} to {1}", playerId, targetSector);
        }

        [RPCCallee(RPCCalleeCodesPlayerID.ClearIdentityCharacters)]
        public static void OnClearIdentityCharacters(ulong steamId64)
        {
            // Treats the Steam id as the identity id. Unknown identities are ignored.
            var id = MySession.Static.Players.TryGetIdentity((long)steamId64);
            if (id is null)
                return;

            SpawnUtils.KillPlayer(id);
        }

        [RPCCallee(RPCCalleeCodesPlayerID.SpawnCharacter)]
        public static void SpawnCharacter(ulong steamId64, byte[] characterOb)
        {
            var identity = MySession.Static.Players.TryGetIdentity((long)steamId64);
            if (identity is null)
                return;

            // Removes any existing character before the received one is created.
            SpawnUtils.KillPlayer(identity);

            // Deserializes the character from the binary object builder sent by the other sector.
            MyObjectBuilder_Character ob = MyAPIGateway.Utilities.SerializeFromBinary<MyObjectBuilder_Character>(characterOb);
            Log.Debug("Spawning received character for {0}", steamId64);

            // Remaps entity ids in the builder so the new character does not clash with entities
            // that already exist here.
            MyEntities.RemapObjectBuilder(ob);
            // The character is created asynchronously, and the identity is updated only in the
            // callback.
            MyEntities.CreateAsync(ob, true, ent =>
            {
                Log.Trace("character created for {0}", steamId64);
                // The as-cast yields null if the created entity is not a MyCharacter.
                var character = ent as MyCharacter;
                identity.ChangeCharacter(character);
                // Sets the login time an hour before the logout time, which is now.
                identity.LastLoginTime = DateTime.Now - TimeSpan.FromHours(1);
                identity.LastLogoutTime = DateTime.Now;
                identity.SetDead(false);
                // Sends ClearIdentityCharacters; its handler above kills this identity's character
                // wherever it is received.
                SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.ClearIdentityCharacters, steamId64);
            });
        }

        [RPCCallee(RPCCalleeCodesPlayerID.PlayerPingsRequested)]
        public static void OnPlayerPingsRequest(long requestedBy)
        {
            ((MyReplicationServer)MyMultiplayer.ReplicationLayer).GetClientPings(out SerializableDictionary<ulong, short> result);

            // Returns the replication server's ping table, keyed by Steam id, to the server that
            // asked on behalf of requestedBy.
            SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.PlayerPingsRequestedResponse, requestedBy, result.Dictionary);
        }
        /// <summary>
        /// Bound to the players screen's SendPingsAndRefresh method and raised as a static event
        /// below.
        /// </summary>
        [ReflectedMethodInfo(typeof(MyGuiScreenPlayers), "SendPingsAndRefresh")]
        private static readonly MethodInfo SendPingsAndRefreshMethod = null!;


        [RPCCallee(RPCCalleeCodesPlayerID.PlayerPingsRequestedResponse)]
        public static void OnPlayerPingsResponse(long requestedBy, Dictionary<ulong, short> pings)
        {
            // Delivers the pings to the requesting client's endpoint, rewrapped in the
            // serializable dictionary type the event expects.
            NetworkManager.RaiseStaticEvent(SendPingsAndRefreshMethod, new SerializableDictionary<ulong, short>(pings), new EndpointId((ulong)requestedBy), null);
        }
    }
}
