/*
 * Moves the dedicated server's ban list between the game config and the controller's sync data:
 * Save turns each banned id into a Ban whose Target is the synced player with that id, Clear
 * empties the list, and Load adds back each target's player id.
 */
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using Sandbox;
using VRage.Game;

namespace MideRio.Torch.StartupSync.Processors;

internal class BanProcessor : IProcessor
{
    public void Load(MyObjectBuilder_Checkpoint checkpoint, SyncData data)
    {
        if (data.Bans == null)
            return;
        
        Plugin.Log.Info($"Received {data.Bans.Count} bans from controller");
        MySandboxGame.ConfigDedicated.Banned.AddRange(data.Bans.Where(b => b.Target != null).Select(b => (ulong)b.Target.PlayerId));
    }

    public void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data)
    {
        // Find gives a null Target when no synced player has this id, and Load later skips such
        // bans.
        data.Bans = MySandboxGame.ConfigDedicated.Banned.Select(b => new Ban()
        {
            Reason = "Previously banned",
            Target = data.Players.Find(c => c.PlayerId == (long)b),
        }).ToList();
    }

    public void Clear(MyObjectBuilder_Checkpoint checkpoint)
    {
        MySandboxGame.ConfigDedicated.Banned.Clear();
    }
}
