using Sandbox.Game.Entities;

namespace MideRio.Torch.Patches;

static partial class ReplicationPatch
{
    // A waypoint stands in for a respawn point's entity of another sector, so that the client can replicate it.
    private static void RequestReplicable(long entityId)
    {
        // The waypoint is added only when no entity has this id, so a real entity is never
        // shadowed.
        if (!MyEntities.EntityExists(entityId))
            MyEntities.Add(new MyWaypoint { EntityId = entityId });
    }
}
