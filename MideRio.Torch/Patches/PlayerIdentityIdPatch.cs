using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using HarmonyLib;
using SpaceEngineers.Game.World;
using Torch.Utils;
using VRageMath;

namespace MideRio.Torch.Patches;

/// <summary>
/// This patch will create the player identity but specify its own identity id rather than having the id overwritten.
/// </summary>
[HarmonyPatch(typeof(MySpaceRespawnComponent), nameof(MySpaceRespawnComponent.CreateNewIdentity))]
public static class PlayerIdentityIdPatch
{
    [ReflectedMethod]
    private static readonly Action<MyPlayerCollection, MyIdentity, bool, bool> AfterCreateIdentity;
    
    /// <summary>
    /// Returning false skips the original, which would otherwise assign its own identity id.
    /// </summary>
    private static bool Prefix(string identityName, MyPlayer.PlayerId playerId, string modelName, bool initialPlayer, out MyIdentity __result)
    {
        // The identity id is the player's SteamId, so a player keeps the same identity id on every
        // server.
        __result = ((MyIdentity.Friend)Sync.Players).CreateNewIdentity(identityName, (long)playerId.SteamId, modelName, null);
        AfterCreateIdentity(Sync.Players, __result, false, !initialPlayer);
        return false;
    }
}
