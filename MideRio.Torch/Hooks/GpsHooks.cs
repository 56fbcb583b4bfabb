/*
 * Mirrors a player's GPS changes to the socket connection through Harmony patches on
 * MyGpsCollection. An add is reported after AddPlayerGps has run, and a delete is reported before
 * DeleteGpsLocal runs, carrying only the identity and hash. A modify is reported from code
 * injected into ModifyGpsLocal right after the GPS recomputes its hash. ToGps converts each MyGps
 * into the serializable Gps entity sent by all three.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.Screens.Helpers;
using Sandbox.Game.World;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using MideRio.Torch.Utils;
using MideRio.RPC;

namespace MideRio.Torch.Hooks;

[HarmonyPatch(typeof(MyGpsCollection))]
class GpsHooks
{
    [HarmonyPatch(nameof(MyGpsCollection.AddPlayerGps))]
    [HarmonyPostfix]
    static void AddGps(long identityId, MyGps gps)
    {
        SocketConnection.SendRPCCall((int)PacketId.SendGpsAdded, identityId, ToGps(gps));
    }
    [HarmonyPatch(nameof(MyGpsCollection.DeleteGpsLocal))]
    [HarmonyPrefix]
    static void DeleteGpsLocal(long identityId, int gpsHash)
    {
        // Sent as a prefix, while the entry still exists locally; only the hash identifies it.
        SocketConnection.SendRPCCall((int)PacketId.SendGpsRemoved, identityId, gpsHash);
    }
    [HarmonyPatch(nameof(MyGpsCollection.ModifyGpsLocal))]
    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> ModifyGps(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> instructionList = instructions.ToList();
        // The injection point is the first call to MyGps.UpdateHash.
        MethodInfo targetMethod = AccessTools.Method(typeof(MyGps), nameof(MyGps.UpdateHash));
        // Both fields belong to the nested ModifyMsg type; argument 0 of the patched method is
        // read as that message.
        FieldInfo IdentityIdField = AccessTools.Field(AccessTools.Inner(typeof(MyGpsCollection), "ModifyMsg"), "IdentityId");
        FieldInfo HashField = AccessTools.Field(AccessTools.Inner(typeof(MyGpsCollection), "ModifyMsg"), "Hash");
        int targetLine = instructionList.FindIndex(b => b.Calls(targetMethod));
        // The code is inserted right after UpdateHash, so the GPS already carries its new hash
        // while the message's Hash field still holds the one used to find it. That value is sent
        // as oldHash. Local slot 3 must hold the MyGps being modified.
        instructionList.InsertRange(targetLine+1, new CodeInstruction[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, IdentityIdField),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, HashField),
            new CodeInstruction(OpCodes.Ldloc_3),
            CodeInstruction.CallClosure<Action<long, int, MyGps>>((playerId, oldHash, gps) =>
            {
                SocketConnection.SendRPCCall((int)PacketId.SendGpsModified, playerId, ToGps(gps), oldHash);
            })
        });

        return instructionList;
    }

    /// <summary>
    /// Zero contract and entity ids become null. DiscardAt is measured in play time and becomes a
    /// wall-clock time: with DiscardAt at 10 minutes and ElapsedPlayTime at 4, DiscardTime is now
    /// plus 6 minutes.
    /// </summary>
    static DatabaseEntities.Gps ToGps(MyGps gps)
    {
        return new DatabaseEntities.Gps
        {
            Name = gps.Name,
            DisplayName = gps.DisplayName,
            Description = gps.Description,
            ShowOnHud = gps.ShowOnHud,
            AlwaysVisible = gps.AlwaysVisible,
            Position = gps.Coords.ToSerializedVector(),
            ContractId = gps.ContractId == 0 ? null : gps.ContractId,
            EntityId = gps.EntityId == 0 ? null : gps.EntityId,
            Hash = gps.Hash,
            Color = gps.GPSColor.ToVector3().ToSerializedVector(),
            DiscardTime = gps.DiscardAt is null ? null : DateTime.Now + (gps.DiscardAt.Value - MySession.Static.ElapsedPlayTime),
            IsObjective = gps.IsObjective,
            IsContainerGps = gps.IsContainerGPS
        };
    }
}
