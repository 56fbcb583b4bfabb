/*
 * On load, sets the checkpoint's elapsed game time to the time since the sync data's startup time.
 * On clear, resets it to zero.
 */
using MideRio.PacketHandlers;
using VRage.Game;

namespace MideRio.Torch.StartupSync.Processors;

internal class GameTimeProcessor : IProcessor
{
    public void Load(MyObjectBuilder_Checkpoint checkpoint, SyncData data)
    {
        checkpoint.ElapsedGameTime = (DateTime.Now - data.StartupTime).Ticks;
    }

    public void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data)
    {
    }

    public void Clear(MyObjectBuilder_Checkpoint checkpoint)
    {
        if (checkpoint == null) return;
        checkpoint.ElapsedGameTime = 0;
    }
}
