/*
 * Routes saving and save-related commands to the sector controller over RPC. A direct
 * MySession.Save runs only while an RPC save call is executing, and in every other case it reports
 * failure with a null snapshot. World snapshots never include entities. The Torch save command,
 * and restart when a save is requested, send request codes through SocketConnection instead of
 * acting locally.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Sandbox.Game.World;
using MideRio.RPC;
using Torch.Commands;
using Torch.Patches;

namespace MideRio.Torch.Patches;

[HarmonyPatch]
public static class SavePatches
{
    //Disables any form of save
    [HarmonyPatch(typeof(MySession), nameof(MySession.Save),
        new[] { typeof(MySessionSnapshot), typeof(string), typeof(Action<SaveProgress>) },
        new[] { ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal })]
    [HarmonyPrefix]
    private static bool SavingPrefix(ref bool __result, out MySessionSnapshot snapshot)
    {
        __result = false;
        snapshot = null;
        // The original save runs only while the RPC resolver is executing a Save call. Otherwise
        // the caller gets false and a null snapshot.
        return RPCCallResolver.ExecutingMethods.Contains(RPCCalleeCodes.Save);
    }

    //Disables entities from being included into the world
    [HarmonyPatch(typeof(MySession), nameof(MySession.GetWorld))]
    [HarmonyPrefix]
    private static void GetWorldPrefix(ref bool includeEntities)
    {
        // Entities are persisted by EntitySaveHook instead of in the world snapshot.
        includeEntities = false;
    }

    //Disables online checking while saving
    [HarmonyPatch(typeof(MySession), "GetSector")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> GetSectorTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            // Every push of the constant 1 in GetSector is replaced with 0, not only the first
            // one.
            if (instruction.opcode == OpCodes.Ldc_I4_1)
            {
                yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                continue;
            }

            yield return instruction;
        }
    }

    // redirects physics save to sector controller
    [HarmonyPatch(typeof(PhysicsMemoryPatch), nameof(PhysicsMemoryPatch.PrefixPhysics))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> PhysicsPatchTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var saveInfo =
            AccessTools.Method(typeof(MySession), nameof(MySession.Save),
                [typeof(string), typeof(Action<SaveProgress>)]);
        var patching = false;
        foreach (var instruction in instructions)
        {
            // The call to the two-argument MySession.Save is replaced by SendRPCCall(SaveRequest,
            // empty object array), so the physics patch asks the controller to save.
            if (instruction.Calls(saveInfo))
            {
                patching = true;
                
                yield return new CodeInstruction(OpCodes.Ldc_I4, (int)RPCCalleeCodes.SaveRequest);
                yield return CodeInstruction.Call(typeof(Array), nameof(Array.Empty), Type.EmptyTypes,
                    [typeof(Object)]);
                yield return CodeInstruction.Call(typeof(SocketConnection), nameof(SocketConnection.SendRPCCall));

                continue;
            }
            if (patching && instruction.opcode == OpCodes.Pop) //ignore the rest added by torch
            {
                patching = false;
                yield return instruction;
                continue;
            }

            // The filter drops every Ldnull in the method, not only those next to the replaced
            // call.
            if (instruction.opcode == OpCodes.Ldnull) // skip over the null session snapshot
                continue;
                    
            yield return instruction;
        }
    }

    [HarmonyPatch(typeof(TorchCommands), nameof(TorchCommands.Save))]
    [HarmonyPrefix]
    private static bool SaveCommandPrefix(CommandModule __instance)
    {
        __instance.Context.Respond("Requesting save from sector controller");
        SocketConnection.SendRPCCall(RPCCalleeCodes.SaveRequest);
        // Returning false stops Torch from running its own save.
        return false;
    }

    [HarmonyPatch(typeof(TorchCommands), nameof(TorchCommands.Restart))]
    [HarmonyPrefix]
    private static bool RestartCommandPrefix(CommandModule __instance, bool save)
    {
        // Restarts without a save keep Torch's normal behaviour. Only restarts with a save go to
        // the controller.
        if (!save)
            return true;
        
        __instance.Context.Respond("Requesting restart from sector controller");
        SocketConnection.SendRPCCall(RPCCalleeCodes.RestartRequest);
        return false;
    }
}
