/*
 * Handles sector-level RPC messages. These mark known sectors online or offline and record their
 * Steam ids, and report other sectors' players to the game server as bots. They also pass
 * cross-server mod messages to the mod API handler, save the session on request, and run commands
 * forwarded from another server, sending each reply line back under the caller's token.
 */
using NLog;
using Sandbox.Definitions;
using Sandbox.Engine.Networking;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using MideRio.PacketHandlers;
using MideRio.RPC;
using System.Text;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.Commands;
using Torch.Managers;
using Torch.Utils;
using VRage.Network;

namespace MideRio.Torch.RPC
{
    public static class SectorRPCCalls
    {
        /// <summary>
        /// Torch binds this to the static mod-message handler on MyModAPIHelper.MyMultiplayer,
        /// which takes a message id and payload.
        /// </summary>
        [ReflectedStaticMethod(Type = typeof(MyModAPIHelper.MyMultiplayer))]
        private static readonly Action<ushort, byte[]> HandleMessage = null!;

        [RPCCallee(RPCCalleeCodes.SectorReady)]
        public static void OnSectorReady(int sectorId, ulong steamId)
        {
            // Sector ids missing from KnownSectors are logged and ignored.
            if (!Plugin.KnownSectors.TryGetValue(sectorId, out var sector))
            {
                Plugin.Log.Warn($"Unknown sector ready: {sectorId}");
                return;
            }

            sector.Online = true;
            sector.SteamId = steamId;
            Plugin.Log.Info($"Sector Ready: {sector.Nickname}");
        }

        [RPCCallee(RPCCalleeCodes.SectorDisconnected)]
        public static void OnSectorDisconnected(int sectorId)
        {
            if (!Plugin.KnownSectors.TryGetValue(sectorId, out var sector))
            {
                Plugin.Log.Warn($"Unknown sector disconnected: {sectorId}");
                return;
            }

            sector.Online = false;
            Plugin.Log.Info($"Sector Disconnected: {sector.Nickname}");
        }

        [RPCCallee(RPCCalleeCodes.PlayerCountUpdate)]
        public static void OnPlayerCountUpdate(int newPlayerCount)
        {
            // Players on other sectors appear as bots: with 12 players in total and 5 online here,
            // the bot count is 7.
            MyGameService.GameServer.SetBotPlayerCount(newPlayerCount - Sync.Players.GetOnlinePlayerCount());
        }

        [RPCCallee(RPCCalleeCodes.NexusCrossServerMessage)]
        public static void OnNexusCrossServerMessage(int sender, ushort id, string messageBytesStr)
        {
            try
            {
                // Sets the sender context to this server's own id, so mod handlers see a local
                // sender.
                using (MyEventContext.Set(new EndpointId(Sync.MyId)))
                {
                    // The payload travels as a string and is turned back into bytes with UTF-8
                    // before dispatch.
                    HandleMessage(id, Encoding.UTF8.GetBytes(messageBytesStr));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.Error($"Error processing nexus api message from server {sender}: {e}");
            }
        }

        [RPCCallee(RPCCalleeCodes.Save)]
        public static void OnSaveRequest()
        {
            MySession.Static.Save();
        }

        [RPCCallee(RPCCalleeCodes.CommandRequest)]
        public static void OnCommandRequest(string command, string responseToken)
        {
            ITorchBase instance = TorchBase.Instance;
            // Runs on Torch's main thread, since the command manager belongs to the current
            // session.
            instance.Invoke(() =>
            {
                CommandManager mgr = instance.CurrentSession.Managers.GetManager<CommandManager>();
                    
                // Adds the "!" prefix commands expect. Each output message is sent back with the
                // same code and the caller's response token.
                mgr.HandleCommandFromServer($"!{command}", message =>
                {
                    SocketConnection.SendRPCCall(RPCCalleeCodes.CommandRequest, responseToken, message.Message);
                });
            });
        }
    }
}
