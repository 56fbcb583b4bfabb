/*
 * When a client asks the medical screen to refresh its respawn points, that player's cached list
 * is dropped and a refresh RPC carrying the player's id is sent. The cache pairs each respawn
 * point with its source sector, and the respawn and replication patches read it.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using SpaceEngineers.Game.World;
using SpaceEngineers.Game.GUI;
using HarmonyLib;
using MideRio.RPC;
using Torch.Utils;
using VRage.Network;

namespace MideRio.Torch.Patches;

[HarmonyPatch(typeof(MyGuiScreenMedicals), nameof(MyGuiScreenMedicals.RefreshRespawnPointsRequest))]
public class RefreshRespawnPointPatch
{
    public static readonly ConcurrentDictionary<long, List<(MySpaceRespawnComponent.MyRespawnPointInfo respawnPoint, int sourceSector)>> RespawnPointsCache = new();

    [ReflectedMethodInfo(typeof(MyGuiScreenMedicals), nameof(MyGuiScreenMedicals.RequestRespawnPointsResponse))]
    public static MethodInfo RequestRespawnPointsResponseMethod = null;

    private static void Prefix()
    {
        var senderId = (long)MyEventContext.Current.Sender.Value;
        // The original refresh request still runs afterwards, since this prefix returns void.
        RespawnPointsCache.TryRemove(senderId, out var _);
        SocketConnection.SendRPCCall((int)RPCCalleeIDs.RefreshRespawn, senderId);
    }
}
