/*
 * Intercepts respawn requests whose chosen point lies in another sector. In that case the request
 * is forwarded there by RPC and the player is transferred instead of respawning locally. All other
 * cases fall through to the game.
 */
using SpaceEngineers.Game.World;
using Sandbox.Engine.Physics;
using Sandbox.Game.Entities;
using Sandbox.Game.GameSystems;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using HarmonyLib;
using MideRio.RPC;
using MideRio.PacketHandlers;
using MideRio.Torch.Managers;
using VRage.Game.Entity;
using VRage.Network;
using VRage.Serialization;

namespace MideRio.Torch.Patches;

[HarmonyPatch(typeof(MyPlayerCollection), nameof(MyPlayerCollection.OnRespawnRequest), typeof(MyPlayerCollection.RespawnMsg))]
public static class MedicalRespawnPatch
{
    private static bool Prefix(MyPlayerCollection.RespawnMsg msg) 
    {
        var sender = MyEventContext.Current.Sender.Value;
        // Players with no cached respawn points take the normal local path.
        if (!RefreshRespawnPointPatch.RespawnPointsCache.TryGetValue((long)sender, out var respawnPoints))
            return true;
        
        MyEntity entity;
        MyEntities.TryGetEntityById(msg.RespawnEntityId, out entity);
        SerializedSector sector;

        //Is respawning on a medical bay.
        if (entity is IMyLifeSupportingBlock or MyWaypoint)
        {
            //Get medical room id then Obtain respawm point from list
            var index = respawnPoints.FindIndex(b => b.Item1.MedicalRoomId == msg.RespawnEntityId);
            // A medical room missing from the sender's cached list, or whose source sector is
            // unknown, is handled locally.
            if (index < 0)
                return true;
            //Get sector id from respawn point tuple
            var sectorId = respawnPoints[index].Item2;
            if (!Plugin.KnownSectors.TryGetValue(sectorId, out sector))
                return true;
        }//For ship respawns.
        else if (!string.IsNullOrEmpty(msg.RespawnShipId))
        {
            // A ship respawn is only redirected when the target entity is a planet, and the
            // planet's position picks the sector.
            if (!(entity is MyPlanet p))
                return true;
            sector = SectorTree.GetSector(((MyEntity)p).PositionComp.GetPosition());
        }
        else
            return true;

        if (sector == null || sector == Plugin.LocalSector)
            return true;

        // The RPC goes out before the transfer. Returning false stops the local server from also
        // spawning the player.
        SocketConnection.SendRPCCall((int)RPCCalleeIDs.RequestRespawn, msg, sender, sector.SectorId);
        BoundaryManager.Transfer(sender, sector.SectorId);
        return false;
    }
}
