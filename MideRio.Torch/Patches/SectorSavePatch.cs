using HarmonyLib;
using Sandbox.Engine.Networking;
using MideRio.Torch.StartupSync;
using VRage.Game;

namespace MideRio.Torch.Patches;

/// <summary>
///     Clears additionally added data after already handling it so that its not included in
///     the datasent to the sector controller
/// </summary>
[HarmonyPatch(typeof(MyLocalCache), nameof(MyLocalCache.SaveSector))]
public static class SectorSavePatch
{
    private static void Prefix(MyObjectBuilder_Sector sector)
    {
        // The checkpoint is passed as null, so every processor's Clear must accept a null
        // checkpoint.
        foreach (var processor in StartupSync.StartupSync.Processors) processor.Clear(null, sector);
    }
}
