/*
 * Rewrites MyPlayerCollection.CreateNewPlayer so that, when the call is invoked locally, it builds
 * a network client straight from the player id's SteamId and the name argument and then continues
 * with the rest of the method.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using VRage.Network;

namespace MideRio.Torch.Patches;

/// <summary>
///     This class creates the network client directly when the player creation is invoked locally
/// </summary>
[HarmonyPatch(typeof(MyPlayerCollection), "CreateNewPlayer",
    typeof(MyIdentity), typeof(MyPlayer.PlayerId), typeof(string), typeof(bool), typeof(bool), typeof(bool),
    typeof(bool), typeof(string), typeof(string))]
internal class CreateFakePlayerPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
        ILGenerator generator)
    {
        var list = instructions.ToList();

        var target = generator.DefineLabel();
        var skipLocal = generator.DefineLabel();

        // Both labels are attached before InsertRange, so index 10 still points at the eleventh
        // original instruction. When the call is local, original instructions 0 to 9 are skipped.
        list[0].labels.Add(skipLocal);
        list[10].labels.Add(target);

        // Loads the SteamId field of argument 2 and the string in argument 3, then stores the new
        // client in local 0.
        list.InsertRange(0, new[]
        {
            CodeInstruction.CallClosure<Func<bool>>(() => MyEventContext.Current.IsLocallyInvoked),
            new CodeInstruction(OpCodes.Brfalse, skipLocal),
            new CodeInstruction(OpCodes.Ldarg_2),
            CodeInstruction.LoadField(typeof(MyPlayer.PlayerId), "SteamId"),
            new CodeInstruction(OpCodes.Ldarg_3),
            CodeInstruction.Call(typeof(CreateFakePlayerPatch), nameof(CreateFakeClient)),
            new CodeInstruction(OpCodes.Stloc_0),
            new CodeInstruction(OpCodes.Br, target)
        });
        return list;
    }

    private static MyNetworkClient CreateFakeClient(ulong steamId, string name)
    {
        return new MyNetworkClient(steamId, name);
    }
}
