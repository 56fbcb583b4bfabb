/*
 * Skips Steam server data updates unless the config enables the matchmaking listing.
 */
using HarmonyLib;
using Sandbox.Engine.Multiplayer;

namespace MideRio.Torch.Patches;

[HarmonyPatch(typeof(MyDedicatedServerBase), nameof(MyDedicatedServerBase.UpdateSteamServerData))]
internal static class SteamServerListingPatch
{
    private static bool Prefix()
    {
        return Plugin.Config.EnableMatchmakingListing;
    }
}
