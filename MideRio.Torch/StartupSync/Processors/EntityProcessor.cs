/*
 * Rebuilds a sector's entities at startup from the records in the sync data. It downloads each
 * record's builders from S3 in parallel and appends them to the sector's object list. Saving is
 * left to the entity save hook, and Clear empties the list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using VRage.Game;
using VRage.ObjectBuilders;

namespace MideRio.Torch.StartupSync.Processors;

public class EntityProcessor : IProcessor
{
    public void Load(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector sector, SyncData data)
    {
        // Lobby sectors and sync data with no records leave the sector untouched.
        if (data.Entities == null || Plugin.Config.IsLobbySector)
            return;

        sector.SectorObjects ??= new List<MyObjectBuilder_EntityBase>();

        var tasks = new List<Task>();

        foreach (var savedEntity in data.Entities)
        {
            // Grid records hold a list of grid builders. Other records are downloaded as one
            // builder of their recorded type.
            if (savedEntity.Type == "MyObjectBuilder_CubeGrid")
                tasks.Add(AddGrids(savedEntity, sector));
            else
                tasks.Add(AddEntity(savedEntity, sector));
        }
        // Blocks until every download finishes. A failed download is logged and skipped rather
        // than stopping the others.
        Task.WaitAll(tasks.ToArray());
    }

    private static async Task AddGrids(SavedEntityInfo info, MyObjectBuilder_Sector sector)
    {
        var grid = await EntityS3Handler.DownloadEntityAsync<List<MyObjectBuilder_CubeGrid>>(info.S3Id);

        if (grid == null)
        {
            Plugin.Log.Error($"Failed to download grids with id {info.S3Id} from s3 server");
            return;
        }

        // The lock is needed because downloads finish concurrently and List is not thread-safe for
        // concurrent adds.
        lock (sector.SectorObjects)
            sector.SectorObjects.AddRange(grid);
    }

    private static async Task AddEntity(SavedEntityInfo info, MyObjectBuilder_Sector sector)
    {
        var entity = await EntityS3Handler.DownloadEntityAsync<MyObjectBuilder_EntityBase>(info.S3Id, MyObjectBuilderType.Parse(info.Type));

        if (entity == null)
        {
            Plugin.Log.Error($"Failed to download entity with id {info.S3Id} from s3 server");
            return;
        }

        lock (sector.SectorObjects)
            sector.SectorObjects.Add(entity);
    }

    public void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data)
    {
        //this is done in EntitySaveHook
    }

    public void Clear(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector sector)
    {
        // A null sector is allowed. SectorSavePatch calls Clear with a null checkpoint before
        // sending the sector.
        if (Plugin.Config.IsLobbySector || sector == null)
            return;

        sector.SectorObjects?.Clear();
    }
}
