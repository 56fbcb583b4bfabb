/*
 * Hooks the replication server's replicable request handling. For an unknown entity, it asks for a
 * cached remote medical room to be replicated to the requesting client. For a known waypoint, it
 * closes the waypoint.
 */
using System.Reflection.Emit;
using Sandbox;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Entities;
using HarmonyLib;
using Sandbox.Game.Multiplayer;
using SpaceEngineers.Game.World;
using VRage;
using VRage.Network;

namespace MideRio.Torch.Patches;

[HarmonyPatch(typeof(MyReplicationServer), nameof(MyReplicationServer.ReplicableRequest))]
static partial class ReplicationPatch
{
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = instructions.ToList();
        //This IL inserts a call to ReplicateHook after the entity is located.
        
        //find the index after the move to loc2
        var index = list.FindIndex(b => b.opcode == OpCodes.Stloc_2) + 1;
        
        //Insert CIL pattern:
        //ldarg.1
        //ldloc.0
        //ldloc.1
        //call   closure(class VRage.MyPacket, int64, bool)

        list.InsertRange(index, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Ldloc_0),
            new CodeInstruction(OpCodes.Ldloc_1),
            CodeInstruction.CallClosure<Action<MyPacket, long, bool>>((packet,entityId,add) =>
            {
                var sender = packet.Sender.Id;
                // The closure only reads the sender and queues ReplicateHook through
                // MySandboxGame.Static.Invoke. Entity lookups and changes therefore run when the
                // game processes that queue.
                MySandboxGame.Static.Invoke(() => ReplicateHook(entityId, add, sender), nameof(ReplicationPatch));
            })
        });
        return list;
    }

    private static void ReplicateHook(long entityId, bool add, EndpointId sender)
    {
        if (!MyEntities.TryGetEntityById(entityId, out var entity))
        {
            // A missing entity matters only for add requests from players whose cached respawn
            // points include a medical room grid with that id.
            if(!add)
                return;
            if(!RefreshRespawnPointPatch.RespawnPointsCache.TryGetValue((long)sender.Value, out var respawnPoints))
                return;
            //Shove respawn entity map
            var info = respawnPoints.FirstOrDefault(b => b.Item1.MedicalRoomGridId == entityId)
                .Item1;
            if(info == null)
                return;
            // Both the medical room grid and the medical room block are requested, and then the
            // client is told that pending replicables are done.
            RequestReplicable(info.MedicalRoomGridId);
            RequestReplicable(info.MedicalRoomId);
            ((MyMultiplayerServerBase)MyMultiplayer.Static).SendPendingReplicablesDone(new Endpoint(sender, 0));
            return;
        }

        // An existing waypoint is closed whenever it is requested, for both add and remove
        // requests.
        if (entity is MyWaypoint)
        {
            MyEntities.Close(entity);
        }
    }
}
