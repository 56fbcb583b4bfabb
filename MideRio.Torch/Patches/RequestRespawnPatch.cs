/*
 * Adds a prefix to the respawn-screen request through Torch's patch manager. An optional callback
 * decides, per sender, whether the game's own handler runs.
 */
using SpaceEngineers.Game.World;
using Sandbox.Game.World;
using HarmonyLib;
using Torch.Managers.PatchManager;
using Torch.Utils;
using VRage.Network;

namespace MideRio.Torch.Patches;

[PatchShim]
public static class RequestRespawnPatch
{
    [ReflectedMethodInfo(typeof(MySpaceRespawnComponent), nameof(MySpaceRespawnComponent.RespawnRequest_Implementation))]
    static System.Reflection.MethodInfo _requestRespawnMethod = null!;

    
    public static Func<ulong, bool> RespawnScreenRequest;

    public static void Patch(PatchContext context)
    {
        context.GetPattern(_requestRespawnMethod).Prefixes.Add((typeof(RequestRespawnPatch).GetMethod(nameof(Prefix), 
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
    }

    private static bool Prefix()
    {
        if (RespawnScreenRequest == null)
            return true;
        
        var senderId = MyEventContext.Current.Sender.Value;
        // A true result from the callback skips the original handler, and false lets it run. With
        // no callback set, the original always runs.
        return !RespawnScreenRequest(senderId);
    }
}
