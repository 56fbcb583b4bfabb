/*
 * One shared Postfix runs after three station-store generators: grid offers of the builders
 * faction strategy, and new items and station updates of the base faction strategy. Each time it
 * sends the station's faction id, station id and full converted store list. TargetMethods looks up
 * the types by name with throwOnError set, so a missing type throws while patches are applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.World;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using MideRio.Torch.Utils;
using MideRio.RPC;

namespace MideRio.Torch.Hooks;

[HarmonyPatch]
static class StoreItemsHooks
{
    // Ensure client generation
    private static IEnumerable<MethodInfo> TargetMethods()
    {
        yield return AccessTools.Method(Type.GetType("Sandbox.Game.World.Generator.MyBuildersFactionTypeStrategy, Sandbox.Game", true),
            "GenerateGridOffers");

        var type = Type.GetType("Sandbox.Game.World.Generator.MyFactionTypeBaseStrategy, Sandbox.Game", true);
        yield return AccessTools.Method(type, "GenerateNewStoreItems");
        // The parameter types pick the overload that takes a station and two ints.
        yield return AccessTools.Method(type, "UpdateStationsStoreItems", new[] { typeof(MyStation), typeof(int), typeof(int) });
    }

    public static void Postfix(MyStation station)
    {
        SocketConnection.SendRPCCall((int)PacketId.FactionStoreChanged, station.FactionId, station.Id,
            station.StoreItems.Select(b => b.ToStoreItem()).ToList());
    }
}
