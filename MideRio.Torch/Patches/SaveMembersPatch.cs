using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using HarmonyLib;
using VRage.Game;

namespace MideRio.Torch.Patches;

/// <summary>
/// This patch will save players in the world for all players currently on the server rather than just the players the server has known of+
/// </summary>
[HarmonyPatch(typeof(MySession), nameof(MySession.SaveMembers))]
static class SaveMembersPatch
{
    /// <summary>
    /// The result covers every currently connected client. A client with no known service name is
    /// saved as "steam".
    /// </summary>
    static bool Prefix(out List<MyObjectBuilder_Client> __result)
    {
        __result = Sync.Clients.GetClients().Select(b => new MyObjectBuilder_Client
        {
            SteamId = b.SteamUserId,
            ClientService = MyMultiplayer.Static.GetMemberServiceName(b.SteamUserId) ?? "steam",
            IsAdmin = MySession.Static.IsUserAdmin(b.SteamUserId),
            Name = b.DisplayName
        }).ToList();
        // Skips the original so its member list is replaced, not merged.
        return false;
    }
}
