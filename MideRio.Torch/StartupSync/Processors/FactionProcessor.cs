/*
 * Converts faction data between the controller's SyncData records and the faction builders in the
 * game checkpoint. Load rebuilds four things from data.Factions: the factions, the
 * faction-to-faction relations, the player relations and the player-to-faction map. It appends
 * them to the checkpoint. Save goes the other way: it reads every checkpoint faction and attaches
 * the relations whose FactionId1 or FactionId matches it. Clear empties the same four checkpoint
 * collections, so that entries Load appends do not sit next to older ones.
 */
using System.Collections.Generic;
using System.Linq;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using VRage;
using VRage.Game;
using VRage.Serialization;
using VRageMath;
using Relation = MideRio.DatabaseEntities.Relation;

namespace MideRio.Torch.StartupSync.Processors;

internal class FactionProcessor : IProcessor
{
    public void Load(MyObjectBuilder_Checkpoint checkpoint, SyncData data)
    {
        // A null list leaves the checkpoint untouched. An empty list still runs to the end and
        // replaces Players with an empty map.
        if (data.Factions == null) return;
        Plugin.Log.Info($"Received {data.Factions.Count} factions from controller");

        // These lists are filled across the whole loop and added to the checkpoint only after
        // every faction has been converted.
        var factions = new List<MyObjectBuilder_Faction>();
        var factionsRel = new List<MyObjectBuilder_FactionRelation>();
        var playerRel = new List<MyObjectBuilder_PlayerFactionRelation>();

        // Maps player id to faction id. If a player is listed in several factions, the indexer
        // overwrites the entry, so the faction processed last wins.
        var plToFac = new Dictionary<long, long>();

        foreach (var faction in data.Factions)
        {
            // Null member or join-request lists become empty lists. Friendly fire comes from the
            // checkpoint's world settings, not from the faction. Stations, PCU delta, score and
            // objective progress start empty or at zero. A WorkshopId of 0 means there is no
            // workshop icon, so FactionIconWorkshopId stays null.
            factions.Add(new MyObjectBuilder_Faction
            {
                FactionId = faction.FactionId,
                Tag = faction.Tag,
                Name = faction.Name,
                Description = faction.Description,
                PrivateInfo = faction.PrivateInfo,
                Members = faction.Members?.Select(x => new MyObjectBuilder_FactionMember { IsLeader = x.IsLeader, IsFounder = x.IsFounder, PlayerId = x.MemberId }).ToList() ?? new List<MyObjectBuilder_FactionMember>(),
                JoinRequests = faction.JoinRequests?.Select(x => new MyObjectBuilder_FactionMember { IsFounder = x.IsFounder, IsLeader = x.IsLeader, PlayerId = x.MemberId }).ToList() ?? new List<MyObjectBuilder_FactionMember>(),
                AutoAcceptMember = faction.AutoAcceptMember,
                AutoAcceptPeace = faction.AutoAcceptPeace,
                AcceptHumans = faction.AcceptHumans,
                EnableFriendlyFire = checkpoint.Settings.EnableFriendlyFire,
                FactionType = (MyFactionTypes)faction.FactionType,
                Stations = new List<MyObjectBuilder_Station>(),
                CustomColor = new SerializableVector3(faction.CustomColor.X, faction.CustomColor.Y, faction.CustomColor.Z),
                IconColor = new SerializableVector3(faction.IconColor.X, faction.IconColor.Y, faction.IconColor.Z),
                FactionIcon = faction.Icon,
                FactionIconWorkshopId = faction.WorkshopId == 0 ? null : new WorkshopId() { Id = faction.WorkshopId, ServiceName = faction.WorkshopName },
                TransferedPCUDelta = 0,
                Score = 0,
                ObjectivePercentageCompleted = 0
            });

            // Each FactionRelations entry is keyed by the other faction's id and becomes one
            // relation with this faction as FactionId1. The stored int RelationType is cast back
            // to the game enum.
            if (faction.FactionRelations != null)
                factionsRel.AddRange(faction.FactionRelations.Select(x => new MyObjectBuilder_FactionRelation
                {
                    FactionId1 = faction.FactionId,
                    FactionId2 = x.Key,
                    Relation = (MyRelationsBetweenFactions)x.Value.RelationType,
                    Reputation = x.Value.Reputation
                }));
            // Player relations are keyed by player id and are converted the same way, with this
            // faction's id attached.
            if (faction.PlayerRelations != null)
                playerRel.AddRange(faction.PlayerRelations.Select(x => new MyObjectBuilder_PlayerFactionRelation
                {
                    FactionId = faction.FactionId,
                    PlayerId = x.Key,
                    Relation = (MyRelationsBetweenFactions)x.Value.RelationType,
                    Reputation = x.Value.Reputation
                }));

            if (faction.Members != null)
                foreach (var worldMember in faction.Members)
                    plToFac[worldMember.MemberId] = faction.FactionId;
        }

        // AddRange appends to whatever the checkpoint already holds, which is why Clear is
        // expected to run first.
        checkpoint.Factions.Factions.AddRange(factions);
        checkpoint.Factions.Relations.AddRange(factionsRel);
        checkpoint.Factions.RelationsWithPlayers.AddRange(playerRel);
        // Unlike the lists above, the player map is replaced outright.
        checkpoint.Factions.Players = new SerializableDictionary<long, long>(plToFac);
    }

    public void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data)
    {
        // Members and join requests are grouped by player id, and the first entry's flags are
        // kept. For example, two entries for player 5 with IsLeader true and then false collapse
        // into one member with IsLeader true. Player relations are grouped the same way before
        // ToDictionary. A null icon workshop id is saved as a null name with id 0, the value Load
        // treats as no icon.
        data.Factions = checkpoint.Factions.Factions.Select(x => new Faction
            {
                FactionId = x.FactionId,
                AcceptHumans = x.AcceptHumans,
                AutoAcceptMember = x.AutoAcceptMember,
                AutoAcceptPeace = x.AutoAcceptPeace,
                Description = x.Description,
                Members = x.Members.GroupBy(y => y.PlayerId).Select(y => new FactionMember
                {
                    IsFounder = y.First().IsFounder,
                    IsLeader = y.First().IsLeader,
                    MemberId = y.Key
                }).ToList(),
                JoinRequests = x.JoinRequests.GroupBy(y => y.PlayerId).Select(y => new FactionMember
                {
                    IsFounder = y.First().IsFounder,
                    IsLeader = y.First().IsLeader,
                    MemberId = y.Key
                }).ToList(),
                Name = x.Name,
                PrivateInfo = x.PrivateInfo,
                Tag = x.Tag,
                PlayerRelations = checkpoint.Factions.RelationsWithPlayers.Where(y => y.FactionId == x.FactionId).GroupBy(y => y.PlayerId).ToDictionary(y => y.Key, y => new Relation { RelationType = (int)y.First().Relation, Reputation = y.First().Reputation }),
                FactionRelations = checkpoint.Factions.Relations.Where(y => y.FactionId1 == x.FactionId).ToDictionary(y => y.FactionId2, y => new Relation { RelationType = (int)y.Relation, Reputation = y.Reputation }),
                Icon = x.FactionIcon,
                IconColor = new SerializedVector3I { X = x.IconColor.x, Y = x.IconColor.y, Z = x.IconColor.z },
                CustomColor = new SerializedVector3I { X = x.CustomColor.x, Y = x.CustomColor.y, Z = x.CustomColor.z },
                FactionType = (int)x.FactionType,
                WorkshopName = x.FactionIconWorkshopId?.ServiceName,
                WorkshopId = x.FactionIconWorkshopId?.Id ?? 0
            }
        ).ToList();
    }

    /// <summary>
    /// Empties the collections Load appends to and resets the player-to-faction map.
    /// </summary>
    public void Clear(MyObjectBuilder_Checkpoint checkpoint)
    {
        checkpoint.Factions.Factions.Clear();
        checkpoint.Factions.Relations.Clear();
        checkpoint.Factions.RelationsWithPlayers.Clear();
        checkpoint.Factions.Players = new SerializableDictionary<long, long>();
    }
}
