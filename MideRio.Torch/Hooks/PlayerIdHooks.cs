/*
 * Harmony patches on the player collection, multiplayer layer and session report joins, leaves,
 * new identities, kicks, bans, promotions, admin settings and creative-tool changes over the
 * socket. They also handle players handed to another sector. When a client listed in
 * Plugin.OutgoingPlayers disconnects, the normal disconnect is replaced: the player is kept as an
 * entry in Plugin.PseudoConnectedPlayers while the server's own member tracking is torn down
 * through reflected private members. While that entry exists, SendClientData is skipped.
 * UserAccepted later clears the entry and removes any leftover player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using NLog;
using Sandbox.Engine.Multiplayer;
using Sandbox.Engine.Networking;
using Sandbox.Game.Gui;
using Sandbox.Game.World;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.Screens.Helpers;
using Sandbox.Graphics.GUI;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Network;
using VRageMath;
using Torch;
using Torch.API.Managers;
using Torch.Server.Managers;
using Torch.Utils;
using Color = VRageMath.Color;
using MideRio.Torch.Compatability;
using MideRio.Torch.Utils;
using MideRio.PacketHandlers;
using IMyMultiplayer = VRage.Game.ModAPI.IMyMultiplayer;
using NewPlayerMessage = MideRio.PacketHandlers.NewPlayerMessage;
using Torch.API;
using VRage.GameServices;
using MideRio.RPC;

namespace MideRio.Torch.Hooks;

[HarmonyPatch]
static class PlayerIdHooks
{
    static readonly Logger Log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Torch's reflection attributes fill these delegates from private game members; until then
    /// they are null.
    /// </summary>
    [ReflectedGetter(Name = "m_members")]
    static readonly Func<MyDedicatedServerBase, List<ulong>> MembersGetter = null;

    [ReflectedGetter(Name = "m_pendingMembers")]
    static readonly Func<MyDedicatedServerBase, System.Collections.IDictionary> PendingMembersGetter = null;

    [ReflectedGetter(Name = "m_waitingForGroup")]
    static readonly Func<MyDedicatedServerBase, HashSet<ulong>> WaitingForGroupGetter = null;

    /// <summary>
    /// With no Name given, the delegate binds to a method named MemberDataRemove.
    /// </summary>
    [ReflectedMethod]
    static readonly Action<MyDedicatedServerBase, ulong> MemberDataRemove = null;

    [ReflectedMethod(Name = "Multiplayer_ClientRemoved")]
    static readonly Action<MyPlayerCollection, ulong> RemovePlayer = null;

    /// <summary>
    /// Writes MyIdentity.IdentityId through its setter; used to give NPC identities their id.
    /// </summary>
    [ReflectedSetter(Name = "IdentityId")]
    static readonly Action<MyIdentity, long> IdentityIdSetter = null;

    [HarmonyPatch(typeof(MyPlayerCollection), "OnNewPlayerRequest")]
    [HarmonyPrefix]
    public static void NewPlayerRequestPrefix(MyPlayerCollection.NewPlayerRequestParameters parameters)
    {
        // A remote request whose ClientSteamId differs from the real sender is ignored entirely:
        // no identity is created and nothing is reported.
        if (!MyEventContext.Current.IsLocallyInvoked && parameters.ClientSteamId != MyEventContext.Current.Sender.Value)
            return;
        SeamlessImplementation.ProbeUserForSeamless(parameters.ClientSteamId);
        var playerId = new MyPlayer.PlayerId(parameters.ClientSteamId, parameters.PlayerSerialId);
        // An identity is created only when none exists for this Steam id and serial, so repeated
        // requests do not add duplicates.
        if (MySession.Static.Players.TryGetPlayerIdentity(playerId) is null)
            MySession.Static.Players.RespawnComponent.CreateNewIdentity(parameters.DisplayName, playerId, parameters.CharacterModel, parameters.InitialPlayer);
        Log.Debug("New player request from {0}", parameters.ClientSteamId);

        SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.NewPlayer, new NewPlayerMessage(parameters.ClientSteamId,
            parameters.PlayerSerialId, parameters.DisplayName, parameters.CharacterModel, parameters.RealPlayer, parameters.InitialPlayer, parameters.IsWildlifeEntity));
    }

    [HarmonyPatch(typeof(MyPlayerCollection), "AfterCreateIdentity")]
    [HarmonyPrefix]
    public static void NewIdentityPrefix(MyIdentity identity, bool addToNpcs, ref bool sendToClients)
    {
        // Identities created before the game state reaches Loaded, such as those loaded with the
        // world, are not reported.
        if (TorchBase.Instance.GameState != TorchGameState.Loaded)
            return;

        // The NPC id is replaced before the object builder is taken, so the packet carries the
        // value from Identity.GetId.
        if (addToNpcs)
            IdentityIdSetter(identity, MideRio.DatabaseEntities.Identity.GetId(identity.DisplayName));

        var ob = identity.GetObjectBuilder();

        // The color mask is sent as a packed color or null, and the last death position as a
        // serialized vector or null.
        SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.NewIdentityCreation, new IdentityPacket(ob.IdentityId, ob.DisplayName, ob.CharacterEntityId, ob.Model, ob.ColorMask is null ? null : new Color((Vector3)ob.ColorMask.Value).PackedValue,
            ob.BlockLimitModifier, ob.LastLoginTime, ob.LastLogoutTime, ob.SavedCharacters, !ob.LastDeathPosition.HasValue ? null : ob.LastDeathPosition.Value.ToSerializedVector(), ob.ActiveContracts, ob.TransferedPCUDelta), addToNpcs, sendToClients);
        // This runs after the RPC call, so the packet still carries the caller's original
        // sendToClients value; only the original method sees false for nameless identities.
        if (identity.DisplayName is null)
            sendToClients = false;
    }

    [HarmonyPatch(typeof(MyMultiplayerServerBase), "KickClient")]
    [HarmonyPostfix]
    public static void KickClientPostfix(ulong userId, bool kicked, bool add) => SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.UserKick, userId, kicked, add);
    [HarmonyPatch(typeof(MyDedicatedServerBase), "BanClient")]
    [HarmonyPostfix]
    public static void BanClientPostfix(ulong userId, bool banned) => SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.UserBan, userId, banned);
    [HarmonyPatch(typeof(MySession), nameof(MySession.SetUserPromoteLevel))]
    [HarmonyPostfix]
    public static void PromoteUserPostfix(ulong steamId, MyPromoteLevel level) => SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.UserPromote, steamId, level);
    [HarmonyPatch(typeof(MyGuiScreenAdminMenu), nameof(MyGuiScreenAdminMenu.AdminSettingsChanged))]
    [HarmonyPostfix]
    public static void AdminSettingsChangedPostfix(AdminSettingsEnum settings) {
        // Calls that failed validation are not reported.
        if (MyEventContext.Current.HasValidationFailed)
            return;

        SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.AdminSettings, MyEventContext.Current.Sender.Value, settings);
    }

    [HarmonyPatch(typeof(MyMultiplayerBase), nameof(MyMultiplayerBase.RaiseClientJoined))]
    [HarmonyPostfix]
    public static void ClientJoinedPostfix(ulong changedUser, string userName) {
        // The Steam id is sent cast to long.
        SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.UserJoined, (long)changedUser, userName);
    }

    [HarmonyPatch(typeof(MyMultiplayerBase), nameof(MyMultiplayerBase.RaiseClientLeft))]
    [HarmonyPostfix]
    public static void ClientLeftPostfix(ulong changedUser, MyChatMemberStateChangeEnum stateChange) {
        SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.UserLeft, (long)changedUser, stateChange);
    }

    [HarmonyPatch(typeof(MyMultiplayerBase), "OnDisconnectedClient")]
    [HarmonyPrefix]
    public static bool ClientDisconnectedPrefix(in MyControlDisconnectedMsg data)
    {
        ulong changedUser = data.Client;
        // Remove returns false for players that are not outgoing; returning true then lets the
        // original disconnect handling run.
        if (!Plugin.OutgoingPlayers.Remove(changedUser))
            return true;

        var torch = TorchBase.Instance;
        Log.Debug("Removing outgoing player {0}", changedUser);
        // The teardown is queued through torch.Invoke, and the original handler is skipped by
        // returning false below.
        torch.Invoke(() =>
        {
            // Keyed by the Steam id as long; the name comes from the identity looked up with the
            // Steam id used as the identity id.
            Plugin.PseudoConnectedPlayers[(long)changedUser] = new MyObjectBuilder_Client
            { SteamId = changedUser, Name = Sync.Players.TryGetIdentity((long)changedUser).DisplayName, ClientService = ModItemUtils.GetDefaultServiceName(), IsAdmin = MySession.Static.IsUserAdmin(changedUser)};
            MyGameService.Peer2Peer.CloseSession(changedUser);
            MyGameService.GameServer.SendUserDisconnect(changedUser);

            var dedicatedServerBase = (MyDedicatedServerBase)MyMultiplayer.Static;
            // The player is removed from member data, the members list, pending members and the
            // group wait set, then the replication server is told the client left.
            MemberDataRemove(dedicatedServerBase, changedUser);
            MembersGetter(dedicatedServerBase).Remove(changedUser);
            PendingMembersGetter(dedicatedServerBase).Remove(changedUser);
            WaitingForGroupGetter(dedicatedServerBase).Remove(changedUser);
            ((MyReplicationServer)dedicatedServerBase.ReplicationLayer).OnClientLeft(new EndpointId(changedUser));

            torch.CurrentSession.Managers.GetManager<MultiplayerManagerDedicated>().Players.Remove(changedUser);
        }, "ClientDisconnectedPrefix");

        return false;
    }

    [HarmonyPatch(typeof(MyDedicatedServerBase), "SendClientData")]
    [HarmonyPrefix]
    public static bool ClientConnectedPrefix(ulong connectedSteamID)
    {
        // Returning false skips the game's SendClientData for any Steam id that still has a
        // pseudo-connected entry.
        return !Plugin.PseudoConnectedPlayers.ContainsKey((long)connectedSteamID);
    }

    [HarmonyPatch(typeof(MyDedicatedServerBase), "UserAccepted")]
    [HarmonyPostfix]
    public static void UserAcceptedPostfix(ulong steamID)
    {
        // Acts only for Steam ids that had a pseudo entry; removing it lets SendClientData run for
        // later connections.
        if (!Plugin.PseudoConnectedPlayers.Remove((long)steamID))
            return;

        if (!Sync.Players.IsPlayerOnline((long)steamID))
            return;

        // Something's messed up with the master and the player is still listed as online
        Log.Debug("Removing fake player for {0}", steamID);
        // Calls the collection's private client-removed handler directly for the stale player.
        RemovePlayer(MySession.Static.Players, steamID);
    }

    [HarmonyPatch(typeof(Sync), "ClientConnected")]
    [HarmonyPrefix]
    static void ClientAddPrefix(ulong sender)
    {
        // Any existing client entry for the sender is removed first, so ClientConnected adds a
        // fresh one rather than finding one already there. The null check covers a missing
        // Sync.Clients.
        if (Sync.Clients?.HasClient(sender) == true)
            Sync.Clients.RemoveClient(sender);
    }

    [HarmonyPatch(typeof(MySession), nameof(MySession.OnCreativeToolsEnabled))]
    [HarmonyPostfix]
    public static void CreativeToolsChangedPostfix(bool value)
    {
        if (MyEventContext.Current.HasValidationFailed)
            return;

        var steamId = MyEventContext.Current.Sender.Value;
        // true is sent only when tools are being enabled and the sender has creative rights;
        // disabling, or lacking rights, sends false.
        if (value && MySession.Static.HasPlayerCreativeRights(steamId))
            SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.UserToolsChange, true, (long)steamId);
        else
            SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.UserToolsChange, false, (long)steamId);
    }

    [HarmonyPatch(typeof(MyGuiScreenPlayers), nameof(MyGuiScreenPlayers.RequestPingsAndRefresh))]
    [HarmonyPrefix]
    public static bool PingsRequestPrefix()
    {
        // The ping request is forwarded, and the original is skipped by returning false, so this
        // server does not gather pings itself.
        SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.PlayerPingsRequested, (long)MyEventContext.Current.Sender.Value);
        return false;
    }
}
