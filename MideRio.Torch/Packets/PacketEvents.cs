/*
 * Handlers that PacketProcessing calls for operations from the controller. Each one deserializes
 * its JSON payload. Sector bookkeeping changes Plugin.KnownSectors and SectorTree on the calling
 * thread, while grid spawning and RPC execution are queued onto the game thread through
 * TorchBase.Instance.Invoke.
 */
using System.Text.Json;
using LiteNetLib;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Torch.Utils;
using Sandbox.ModAPI;
using Torch;
using VRage.Game;

namespace MideRio.Torch.Packets;

public class AddSectorEvent : IPacketHandler
{
    public PacketOperation Operation => PacketOperation.AddSector;

    public void Process(NetPeer peer, NetworkPacket packet)
    {
        // A payload of JSON null gives null here, and the next line then throws.
        var sector = JsonSerializer.Deserialize<SerializedSector>(packet.Payload)!;
        // Replaces any existing entry that has the same id.
        Plugin.KnownSectors[sector.SectorId] = sector;
        SectorTree.InsertSector(sector);
        Plugin.Log.Info($"Sector added: {sector.Nickname} ({sector.SectorId})");
    }
}

public class AllSectorsEvent : IPacketHandler
{
    public PacketOperation Operation => PacketOperation.AllSectors;

    public void Process(NetPeer peer, NetworkPacket packet)
    {
        var sectors = JsonSerializer.Deserialize<List<SerializedSector>>(packet.Payload)!;
        // Duplicate sector ids make ToDictionary throw before anything is replaced.
        Plugin.KnownSectors = sectors.ToDictionary(b => b.SectorId);
        // The tree is emptied first so that sectors missing from the new list do not remain in it.
        SectorTree.ClearTree();
        SectorTree.CreateTree(sectors);
        // Config must already be loaded. LocalSector becomes null when the configured id is not in
        // the list.
        Plugin.LocalSector = Plugin.KnownSectors.GetValueOrDefault(Plugin.Config!.SectorId);
        Plugin.Log.Info($"Received {sectors.Count} sectors: {SectorTree.PrintBasicTree()}");
    }
}

public class InitialSyncEvent : IPacketHandler
{
    public PacketOperation Operation => PacketOperation.InitialSync;

    public void Process(NetPeer peer, NetworkPacket packet)
    {
        // Stored as received, and may be null.
        StartupSync.StartupSync.MissingData = JsonSerializer.Deserialize<InitSyncPacket>(packet.Payload);
    }
}

public class SpawnGridEvent : IPacketHandler
{
    public PacketOperation Operation => PacketOperation.SpawnGrid;

    public void Process(NetPeer peer, NetworkPacket packet)
    {
        var gridPacket = JsonSerializer.Deserialize<GridPacket>(packet.Payload)!;
        // Grids are decoded on the calling thread, and only the spawn runs on the game thread.
        var grids = gridPacket.Grids.Select(MyAPIGateway.Utilities.SerializeFromBinary<MyObjectBuilder_CubeGrid>).ToList();
        TorchBase.Instance.Invoke(() =>
        {
            var position = gridPacket.Position.ToVec();
            // Falls back to the sent position when no free place is found. The returned task is
            // discarded, so nothing here observes its failures.
            _ = SpawnUtils.SpawnGridsAsync(grids, gridPacket.Velocity.ToVec(), SpawnUtils.FindFreePlace(grids, position) ?? position);
        }, nameof(SpawnGridEvent));
    }
}

public class RPCNetworkEvent : IPacketHandler
{
    public PacketOperation Operation => PacketOperation.RPC;

    public void Process(NetPeer peer, NetworkPacket packet)
    {
        TorchBase.Instance.Invoke(() =>
        {
            try
            {
                // Errors are logged here so that one bad call does not escape the game-thread
                // callback.
                RPCCallResolver.Invoke(packet.Payload);
            }
            catch (Exception e)
            {
                Plugin.Log.Error(e);
            }
        }, nameof(RPCNetworkEvent));
    }
}

public class SectorUpdateEvent : IPacketHandler
{
    public PacketOperation Operation => PacketOperation.UpdateSector;

    public void Process(NetPeer peer, NetworkPacket packet)
    {
        var update = JsonSerializer.Deserialize<SectorUpdatePacket>(packet.Payload)!;
        // Updates for unknown sectors are ignored.
        if (Plugin.KnownSectors.TryGetValue(update.SectorId, out var sector))
            sector.SimSpeed = update.SimSpeed;
    }
}
