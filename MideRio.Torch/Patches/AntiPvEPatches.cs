/*
 * Uses Harmony prefixes to stop pirate antenna setup and default faction creation, and turns off
 * the economy component's faction generation before it starts.
 */
using Sandbox.Game.Multiplayer;
using Sandbox.Game.SessionComponents;
using Sandbox.Game.World;
using HarmonyLib;
using NLog;
using Torch.Utils;

namespace MideRio.Torch.Patches;

[HarmonyPatch]
public class AntiPvEPatches
{
    //Remove all Pirate faction/entity generation.
    [HarmonyPatch(typeof(MyPirateAntennas), nameof(MyPirateAntennas.BeforeStart))]
    [HarmonyPrefix]
    private static bool DisablePirateAntennasPrefix()
    {
        // Returning false from a Harmony prefix skips the original method, so none of its setup
        // runs.
        return false;
    }

    //Remove default faction generation.
    [HarmonyPatch(typeof(MyFactionCollection), nameof(MyFactionCollection.CreateDefaultFactions))]
    [HarmonyPrefix]
    private static bool DisableDefaultFactionsPrefix()
    {
        return false;
    }
    
    //disables pirate faction generation.
    [ReflectedSetter(Name = "GenerateFactionsOnStart")]
    private static readonly Action<MySessionComponentEconomy, bool> GenerateFactionsSetter;
    
    [HarmonyPatch(typeof(MySessionComponentEconomy), nameof(MySessionComponentEconomy.BeforeStart))]
    [HarmonyPrefix]
    private static void DisableFactionGenerationPrefix(MySessionComponentEconomy __instance)
    {
        // This runs before the economy component's BeforeStart, so that method already sees the
        // GenerateFactionsOnStart member set to false.
        GenerateFactionsSetter(__instance, false);
    }
}
