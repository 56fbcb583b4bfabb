/*
 * Moves GPS markers between the controller's flat list of per-player entries and the checkpoint's
 * dictionary of GPS lists keyed by player id. Load groups the entries by player to rebuild that
 * dictionary, replacing the old one. Save flattens the dictionary back into entries and attaches a
 * hash to each marker. Clear empties the dictionary.
 */
using System.Linq;
using MideRio.PacketHandlers;
using MideRio.Torch.Utils;
using VRage.Game;
using VRage.Serialization;
using VRage.Utils;
using VRageMath;

namespace MideRio.Torch.StartupSync.Processors;

internal class GpsProcessor : IProcessor
{
    public void Load(MyObjectBuilder_Checkpoint checkpoint, SyncData data)
    {
        // A null list keeps the checkpoint's existing GPS dictionary as it is.
        if (data.GpsEntries == null) return;

        Plugin.Log.Info($"Received {data.GpsEntries.Count} gps from controller");

        // Each player id becomes one dictionary key. All of that player's markers go into a single
        // MyObjectBuilder_Gps, in input order.
        checkpoint.Gps = new SerializableDictionary<long, MyObjectBuilder_Gps>(data.GpsEntries
            .GroupBy(b => b.PlayerId)
            .Select(b => (b.Key, new MyObjectBuilder_Gps { Entries = b.Select(c =>
            {
                // The player id half of the entry is discarded here because the group key already
                // carries it.
                var (_, gps) = c;
                // A null ContractId or EntityId becomes 0, the value Save turns back into null.
                return new MyObjectBuilder_Gps.Entry
                {
                    name = gps.Name,
                    DisplayName = gps.DisplayName,
                    description = gps.Description,
                    coords = gps.Position.ToVec(),
                    alwaysVisible = gps.AlwaysVisible,
                    showOnHud = gps.ShowOnHud,
                    contractId = gps.ContractId ?? 0,
                    entityId = gps.EntityId ?? 0,
                    isObjective = gps.IsObjective,
                    color = new Color((Vector3)gps.Color.ToVec())
                };
            }).ToList() }))
            .ToDictionary(b => b.Item1, b => b.Item2));
    }

    public void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data)
    {
        data.GpsEntries = checkpoint.Gps.Dictionary.SelectMany(b => b.Value.Entries.Select(gps =>
        {
            // The hash starts from the marker name and a fixed seed.
            var hash = MyUtils.GetHash(gps.name, unchecked((int)2166136261));
            // A marker not tied to an entity mixes in its X, Y and Z coordinates. A marker tied to
            // an entity is scaled by the entity id's hash code instead, so its position does not
            // change the hash.
            if (gps.entityId == 0)
            {
                hash = MyUtils.GetHash(gps.coords.X, hash);
                hash = MyUtils.GetHash(gps.coords.Y, hash);
                hash = MyUtils.GetHash(gps.coords.Z, hash);
            }
            else
            {
                hash *= gps.entityId.GetHashCode();
            }
            // Each entry carries the owning player id taken from the dictionary key.
            return new GpsEntry(b.Key,
                new MideRio.DatabaseEntities.Gps
                {
                    Name = gps.name,
                    DisplayName = gps.DisplayName,
                    Description = gps.description,
                    Position = gps.coords.ToSerializedVector(),
                    ShowOnHud = gps.showOnHud,
                    AlwaysVisible = gps.alwaysVisible,
                    ContractId = gps.contractId == 0 ? default(long?) : gps.contractId,
                    EntityId = gps.entityId == 0 ? default(long?) : gps.entityId,
                    Hash = hash,
                    IsObjective = gps.isObjective,
                    Color = ((Vector3D)gps.color.ToVector3()).ToSerializedVector()
                });
        })).ToList();
    }

    /// <summary>
    /// Removes every player's markers while keeping the same dictionary instance.
    /// </summary>
    public void Clear(MyObjectBuilder_Checkpoint checkpoint)
    {
        checkpoint.Gps.Dictionary.Clear();
    }
}
