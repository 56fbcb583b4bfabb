using Sandbox.Engine.Multiplayer;
using HarmonyLib;
using VRage.Game;

namespace MideRio.Torch.Patches;

//This patch is to stop the clients list from being wiped when handed off to master.
[HarmonyPatch(typeof(MyMultiplayerServerBase), nameof(MyMultiplayerServerBase.CleanUpData))]
public static class ConnectedPlayersPatch
{
    [HarmonyPostfix]
    private static void Postfix(MyObjectBuilder_World worldData)
    {
        // Runs after CleanUpData. Worlds without a checkpoint or client list are left unchanged.
        worldData.Checkpoint?.Clients?.AddRange(Plugin.PseudoConnectedPlayers.Values);
    }
}
