/*
 * Replaces MyEntities.Save whenever an S3 endpoint is configured. For each entity that can be
 * saved, it builds the object builder and returns all of them as the result. Safe zones are
 * recorded inline with their builder. Other non-grid entities are uploaded to S3 one at a time,
 * and each physical grid group is uploaded as one list, each under a new Guid. The records are
 * then sent over RPC, the method waits for every upload, and SaveVersion goes up.
 */
using HarmonyLib;
using Sandbox.Game.Entities;
using Sandbox.Game.Ships;
using MideRio.DatabaseEntities;
using MideRio.RPC;
using MideRio.Torch.Utils;
using VRage.Collections;
using VRage.Game;
using VRage.Game.Entity;
using VRage.Game.ModAPI;
using VRage.ObjectBuilders;

namespace MideRio.Torch.Hooks;

[HarmonyPatch(typeof(MyEntities), nameof(MyEntities.Save))]
public static class EntitySaveHook
{
    /// <summary>
    /// Entity ids of grids already written as part of a group during the current pass, so that
    /// other members of that group are skipped later in the loop.
    /// </summary>
    private static readonly HashSet<long> SavedGrids = [];
    /// <summary>
    /// Stamped on every record in a pass and raised only after all of that pass's uploads finish,
    /// so the first pass writes version 0.
    /// </summary>
    internal static long SaveVersion = 0;
    private static bool Prefix(ref List<MyObjectBuilder_EntityBase> __result,
        MyConcurrentHashSet<MyEntity> ___m_entities,
        HashSet<MyEntity> ___m_entitiesToDelete)
    {
        // With no endpoint configured, the original MyEntities.Save runs unchanged.
        if (string.IsNullOrEmpty(Plugin.Config.S3Endpoint))
            // irelivant code path if there is no S3 endpoint
            return true;

        //Headers basically don't exist 
        __result = [];
        var savedEntities = new List<SavedEntityInfo>();
        var tasks = new List<Task>();

        foreach (var entity in ___m_entities)
        {
            // Skips entities that opt out of saving, are queued for deletion or are closing.
            if (!entity.Save || ___m_entitiesToDelete.Contains(entity) || entity.MarkedForClose) continue;
            entity.BeforeSave();
            var builder = entity.GetObjectBuilder();
            // Added before the type checks, so grids skipped later as already saved still show up
            // in the returned list.
            __result.Add(builder);
            if (entity is not MyCubeGrid grid)
            {
                if (entity is MySafeZone safeZone)
                {
                    // The InScene flag is set on the same builder object that was added to
                    // __result. The safe zone's record carries its builder directly and is not
                    // uploaded. OwnerSectorId is -1 when no sector id is configured.
                    builder.PersistentFlags |= MyPersistentEntityFlags2.InScene;
                    savedEntities.Add(new SavedSafeZone
                    {
                        PositionVec = safeZone.PositionComp.GetPosition().ToSerializedVector(),
                        Name = safeZone.DisplayName,
                        OwnerSectorId = Plugin.Config.SectorId ?? -1,
                        SaveVersion = SaveVersion,
                        TimeStamp = DateTime.UtcNow,
                        MinX = safeZone.MinX,
                        MinY = safeZone.MinY,
                        MinZ = safeZone.MinZ,
                        MaxX = safeZone.MaxX,
                        MaxY = safeZone.MaxY,
                        MaxZ = safeZone.MaxZ,
                        SafeZoneBuilderData = builder
                    });
                    continue;
                }
                // Stores the builder's type name, which EntityProcessor parses back to choose the
                // type when downloading.
                var s3 = Guid.NewGuid();
                savedEntities.Add(new SavedEntityInfo
                {
                    PositionVec = builder.PositionAndOrientation?.Position.ToSerializedVector(),
                    Name = builder.Name,
                    Type = builder.GetType().Name,
                    Owner = 0,
                    Version = SaveVersion,
                    TimeStamp = DateTime.UtcNow,
                    S3Id = s3
                });
                tasks.Add(EntityS3Handler.UploadEntityAsync(builder, s3, builder.GetType()));
            }
            else
            {
                if (SavedGrids.Contains(entity.EntityId)) //Skip already saved grids
                    continue;

                // The group member with the most blocks supplies the group record's position, name
                // and owner. Owner falls back to 0 when it has no big owners.
                var firstGrid = MyCubeGridGroups.Static.Physical.GetGroup(grid).Nodes.MaxBy(x => x.NodeData.BlocksCount)
                    .NodeData;
                var gridGroup = MyCubeGridGroups.Static.Physical.GetGroup(grid);
                List<IMyCubeGrid> grids = new List<IMyCubeGrid>(gridGroup.Nodes.Count);
                gridGroup.GroupData.GetGrids(grids);

                var builders = new List<MyObjectBuilder_CubeGrid>();
                foreach (var myCubeGrid in grids)
                {
                    // Marks every member of the group so that later loop passes over the same
                    // group are skipped.
                    SavedGrids.Add(myCubeGrid.EntityId);
                    var obj = (MyObjectBuilder_CubeGrid)myCubeGrid.GetObjectBuilder();
                    if (myCubeGrid is MyCubeGrid cubeGrid)
                    {
                        obj.PersistentFlags |= MyPersistentEntityFlags2.InScene;
                        if (cubeGrid.IsPreview)
                            obj.IsPreview = true;
                        if (cubeGrid.Immune)
                            obj.Immune = true;
                    }
                    builders.Add(obj);
                }

                // A whole group is stored as one list under a single key, which matches the list
                // download that EntityProcessor uses for CubeGrid records.
                var s3 = Guid.NewGuid();
                var savedEntity = new SavedEntityInfo
                {
                    PositionVec = firstGrid.PositionComp.GetPosition().ToSerializedVector(),
                    Name = firstGrid.DisplayName,
                    Type = builders[0].GetType().Name,
                    Owner = firstGrid.BigOwners.FirstOrDefault(),
                    Version = SaveVersion,
                    TimeStamp = DateTime.UtcNow,
                    S3Id = s3
                };

                savedEntities.Add(savedEntity);
                tasks.Add(EntityS3Handler.UploadEntityAsync(builders, s3));
            }
        }

        // Reset so that the next save pass starts with no grids marked.
        SavedGrids.Clear();

        // The records are sent before the wait, so the send does not wait for uploads. If an
        // upload fails, WaitAll throws an AggregateException and SaveVersion is not raised.
        SocketConnection.SendRPCCall(7001u, savedEntities);
        Task.WaitAll(tasks.ToArray());
        
        SaveVersion++;
        // Skips the original Save and returns the builders collected here.
        return false;
    }
}
