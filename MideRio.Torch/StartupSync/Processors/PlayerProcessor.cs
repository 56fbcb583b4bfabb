/*
 * Moves player and non-player identity data between a controller's SyncData and a game checkpoint.
 * Load turns each Player into an identity, player data, a faction-visibility entry and creative,
 * promotion and remote-admin entries, and turns each plain Identity into a non-player identity.
 * Save reads those same checkpoint structures back into Player and Identity lists, and Clear
 * empties them. Load appends to the checkpoint lists, so existing entries stay unless Clear ran
 * first. A player's PlayerId serves both as the identity id and, cast to ulong, as the key in the
 * per-player tables.
 */
using System.Collections.Generic;
using System.Linq;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using MideRio.Torch.Utils;
using VRage;
using VRage.Game;
using VRage.Game.Components;
using VRage.Game.ModAPI;
using VRage.Serialization;

namespace MideRio.Torch.StartupSync.Processors;

internal class PlayerProcessor : IProcessor
{
    public void Load(MyObjectBuilder_Checkpoint checkpoint, SyncData data)
    {
        // Null lists from the controller are treated as empty, so the counts and loops below still
        // work.
        if (data.Players == null)
        {
            data.Players = new List<Player>();
        }

        if (data.Identities == null)
        {
            data.Identities = new List<DatabaseEntities.Identity>();
        }

        Plugin.Log.Info($"Received {data.Players.Count} players from controller");
        Plugin.Log.Info($"Received {data.Identities.Count} non-player identities from controller");
        
        // These are filled per player and wrapped into serializable dictionaries only at the end,
        // where they replace the checkpoint's existing tables.
        var promotedUsers = new Dictionary<ulong, MyPromoteLevel>();
        var remoteAdmin = new Dictionary<ulong, int>(data.Players.Count);
        var playersData = new Dictionary<MyObjectBuilder_Checkpoint.PlayerId, MyObjectBuilder_Player>(data.Players.Count);

        // Pre-sizes the lists for the appends below without changing their content.
        checkpoint.Identities.EnsureCapacity(data.Players.Count + data.Identities.Count);
        checkpoint.Factions.PlayerToFactionsVis.EnsureCapacity(data.Players.Count);
        checkpoint.NonPlayerIdentities.EnsureCapacity(data.Identities.Count);
        
        foreach(var player in data.Players)
        {
            // A null CharacterEntityId is stored as 0, and Save turns 0 back into null; the
            // saved-characters set holds that one character or is empty.
            checkpoint.Identities.Add(new MyObjectBuilder_Identity
            {
                IdentityId = player.PlayerId,
                DisplayName = player.Name,
                CharacterEntityId = player.CharacterEntityId ?? 0,
                Model = player.Model,
                ColorMask = player.ColorMask is null
                    ? null
                    : new SerializableVector3(player.ColorMask.X, player.ColorMask.Y, player.ColorMask.Z),
                BlockLimitModifier = player.BlockLimitModifier,
                LastLoginTime = player.LastLoginTime,
                SavedCharacters = player.CharacterEntityId.HasValue
                    ? new HashSet<long> { player.CharacterEntityId.Value }
                    : new HashSet<long>(),
                LastLogoutTime = player.LastLogoutTime,
                RespawnShips = new List<long>(),
                LastDeathPosition = null,
                ActiveContracts = new List<long>(),
                TransferedPCUDelta = player.TransferredPCUDelta,
                PlayerId = player.PlayerId,
                SubtypeName = "MyIdentity"
            });

            // Dictionary.Add throws if two players share a PlayerId. Each toolbar slot's Index is
            // its position in the stored list, so for example the third stored slot gets Index 2.
            playersData.Add(new MyObjectBuilder_Checkpoint.PlayerId((ulong)player.PlayerId), new MyObjectBuilder_Player
            {
                DisplayName = player.Name,
                IdentityId = player.PlayerId,
                Toolbar = new MyObjectBuilder_Toolbar
                {
                    ToolbarType = MyToolbarType.Character,
                    Slots = player.Toolbar?.Slots.Select<DatabaseEntities.Slot, MyObjectBuilder_Toolbar.Slot>((b, i) => new MyObjectBuilder_Toolbar.Slot
                    {
                        Index = i,
                        Data = b.ToOb()
                    }).ToList() ?? new List<MyObjectBuilder_Toolbar.Slot>()
                },
                CreativeToolsEnabled = player.CreativeTools,
                RemoteAdminSettings = player.ActiveAdminSettings,
                PromoteLevel = (MyPromoteLevel)player.CurrentRank,
                CameraData = new SerializableDictionary<long, CameraControllerSettings>(),
                EntityCameraData = new List<CameraControllerSettings>()
            });
            
            // SerialId is always 0; Save groups these entries by IdentityId and keeps the first.
            checkpoint.Factions.PlayerToFactionsVis.Add(new MyObjectBuilder_FactionsVisEntry
            {
                DiscoveredFactions = player.DiscoveredFactions ?? new List<long>(),
                IdentityId = player.PlayerId,
                PlayerId = (ulong)player.PlayerId,
                SerialId = 0
            });
            
            
            if (player.CreativeTools)
            {
                checkpoint.CreativeTools.Add((ulong)player.PlayerId);
            }

            // Only ranks above 0 go into PromotedUsers; the indexer keeps the last rank if an id
            // repeats, and Save reads a missing entry back as rank 0.
            if (player.CurrentRank > 0)
            {
                promotedUsers[(ulong)player.PlayerId] = (MyPromoteLevel)player.CurrentRank;
            }

            // Every player gets a remote-admin entry, even when it is 0, and Add throws on a
            // repeated id.
            remoteAdmin.Add((ulong)player.PlayerId, player.ActiveAdminSettings);
        }

        foreach (var identity in data.Identities)
        {
            // Non-player identities carry only an id and a name; being listed in
            // NonPlayerIdentities is what lets Save tell them apart from players.
            checkpoint.NonPlayerIdentities.Add(identity.IdentityId);
            checkpoint.Identities.Add(new MyObjectBuilder_Identity
            {
                DisplayName = identity.Name,
                IdentityId = identity.IdentityId,
                SubtypeName = "MyIdentity"
            });
        }

        // These replace, not merge, the checkpoint's player data, promotions and remote-admin
        // tables.
        checkpoint.AllPlayersData = new SerializableDictionary<MyObjectBuilder_Checkpoint.PlayerId, MyObjectBuilder_Player>(playersData);
        checkpoint.PromotedUsers = new SerializableDictionary<ulong, MyPromoteLevel>(promotedUsers);
        checkpoint.RemoteAdminSettings = new SerializableDictionary<ulong, int>(remoteAdmin);
    }

    public void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data)
    {
        // Indexes faction-visibility entries by identity; if one identity has several entries,
        // only the first is used.
        var discoveredFactions = checkpoint.Factions.PlayerToFactionsVis.GroupBy(x => x.IdentityId).ToDictionary(x => x.Key, x => x.First());
        
        // Every identity not listed in NonPlayerIdentities becomes a Player.
        data.Players = checkpoint.Identities
            .Where(b => !checkpoint.NonPlayerIdentities.Contains(b.IdentityId))
            .Select(x =>
            {
                // Missing tables or keys fall back to defaults: no admin setting or rank gives 0,
                // no creative entry gives false, no player data gives an empty toolbar, and a
                // character id of 0 gives null.
                var player = new Player
                {
                    Name = x.DisplayName,
                    PlayerId = x.IdentityId,
                    LastLogoutTime = x.LastLogoutTime,
                    LastLoginTime = x.LastLoginTime,
                    TransferredPCUDelta = x.TransferedPCUDelta,
                    BlockLimitModifier = x.BlockLimitModifier,
                    Model = x.Model,
                    ColorMask = x.ColorMask is not null
                        ? new SerializedVector3I
                        {
                            X = x.ColorMask.Value.x,
                            Y = x.ColorMask.Value.y,
                            Z = x.ColorMask.Value.z
                        }
                        : null,
                    DiscoveredFactions = discoveredFactions.ContainsKey(x.IdentityId) ? discoveredFactions[x.IdentityId].DiscoveredFactions : new List<long>(),
                    ActiveAdminSettings = checkpoint.RemoteAdminSettings?.Dictionary?.TryGetValue((ulong)x.IdentityId, out var remoteAdminSetting) ?? false
                        ? remoteAdminSetting
                        : 0,
                    CurrentRank = checkpoint.PromotedUsers?.Dictionary?.TryGetValue((ulong)x.IdentityId, out var rank) ?? false
                        ? (int)rank
                        : 0,
                    CreativeTools = checkpoint.CreativeTools?.Contains((ulong)x.IdentityId) ?? false,
                    Toolbar = new DatabaseEntities.Toolbar
                    {
                        Slots = checkpoint.AllPlayersData.Dictionary.TryGetValue(new MyObjectBuilder_Checkpoint.PlayerId((ulong)x.IdentityId), out var playerData) ? playerData.Toolbar.Slots.ToSlots() : new List<DatabaseEntities.Slot>()
                    },
                    CharacterEntityId = x.CharacterEntityId != default ? x.CharacterEntityId : null
                };

                return player;
            })
            .ToList();

        // This is the complementary split: only identities listed in NonPlayerIdentities, keeping
        // just the id and name.
        data.Identities = checkpoint.Identities
            .Where(b => checkpoint.NonPlayerIdentities.Contains(b.IdentityId))
            .Select(b => new DatabaseEntities.Identity
            {
                IdentityId = b.IdentityId,
                Name = b.DisplayName,
            })
            .ToList();
    }

    /// <summary>
    /// Empties the checkpoint structures that Load fills, plus AllPlayers and AllPlayersColors,
    /// skipping any collection that is null.
    /// </summary>
    public void Clear(MyObjectBuilder_Checkpoint checkpoint)
    {
        checkpoint.Identities?.Clear();
        checkpoint.PromotedUsers?.Dictionary.Clear();
        checkpoint.RemoteAdminSettings?.Dictionary.Clear();
        checkpoint.CreativeTools?.Clear();
        checkpoint.Factions.PlayerToFactionsVis?.Clear();
        checkpoint.AllPlayers?.Clear();
        checkpoint.AllPlayersData?.Dictionary.Clear();
        checkpoint.AllPlayersColors?.Dictionary.Clear();
        checkpoint.NonPlayerIdentities?.Clear();
    }
}
