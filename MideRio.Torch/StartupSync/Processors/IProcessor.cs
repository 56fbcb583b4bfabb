/*
 * Implementations are given the world checkpoint and SyncData on Load, the checkpoint plus the
 * sector builder and SyncData on Save, and only the checkpoint on Clear.
 */
using MideRio.PacketHandlers;
using VRage.Game;

namespace MideRio.Torch.StartupSync.Processors;

public interface IProcessor
{
    void Load(MyObjectBuilder_Checkpoint checkpoint, SyncData data);

    void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data);

    void Clear(MyObjectBuilder_Checkpoint checkpoint);
}
