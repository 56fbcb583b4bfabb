/*
 * A Harmony prefix on MyIdentity.ChangeCharacter reports the identity's new character over the
 * socket before the game switches it. It sends entity id 0 when the character is null, and logs
 * the change at debug level.
 */
using HarmonyLib;
using NLog;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using MideRio.Torch.Utils;
using VRage.Utils;
using MideRio.RPC;

namespace MideRio.Torch.Hooks;

[HarmonyPatch]
static class IdentityHooks
{
    static readonly Logger Log = LogManager.GetCurrentClassLogger();

    [HarmonyPatch(typeof(MyIdentity), "ChangeCharacter")]
    [HarmonyPrefix]
    static void OnChangeCharacterPrefix(MyIdentity __instance, MyCharacter character)
    {
        SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.IdentityCharacterChanged, __instance.IdentityId, character?.EntityId ?? 0L);
        Log.Debug("Player {0} changed character to {1}", __instance.IdentityId, character?.EntityId);
    }
}
