/*
 * Exposes this plugin's sector and player state as plain values and as object arrays with a fixed
 * element order, and forwards Discord and cross-server messages as RPC calls over the socket
 * connection. Sector rows come from Plugin.KnownSectors, player rows from Sync.Clients, and the
 * local server's row from Plugin.LocalSector and MySession. IsRunningNexus always answers true.
 * Callers read each array by position, so changing the order or count of elements changes what
 * every caller receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Sandbox;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Torch.Utils;
using VRage.Game;
using VRageMath;

namespace MideRio.Torch.Compatability;

// This class is what gets referenced externally to get needed info from here
public static class NexusApi
{
    public static bool IsRunningNexus()
    {
        return true;
    }

    public static bool IsPlayerOnline(long identityId)
    {
        // The identity id is cast to ulong and looked up as a client id without any translation,
        // so the result is true only when that number equals a connected client's id.
        return Sync.Clients.HasClient((ulong)identityId);
    }

    public static List<object[]> GetSectorsObject()
    {
        List<object[]> serverList = new List<object[]>();
        foreach (var server in Plugin.KnownSectors.Values)
        {
            var addr = server.ConnectionString.Split(':');
            if (addr.Length != 2 || !int.TryParse(addr[1], out int port))
            {
                Plugin.Log.Warn("Invalid connection string for " + server.Nickname);
                continue;
            }

            // Row layout: nickname, host, port, whether the sector has no parent, center converted
            // by ToVec, radius as double, and sector id.
            serverList.Add(new object[] {server.Nickname, addr[0], port, server.Parent is null, server.SectorCenter.ToVec(), (double)server.SectorRadius, server.SectorId});
        }

        return serverList;
    }

    public static List<object[]> GetAllOnlinePlayersObject()
    {
        // Each row holds the display name, the Steam id as ulong, the same id as long, and the
        // local sector id, or -1 when no local sector is set.
        return Sync.Clients.GetClients().Select(b => new object[]{b.DisplayName, b.SteamUserId, (long)b.SteamUserId, Plugin.LocalSector?.SectorId ?? -1}).ToList();
    }

    public static List<object[]> GetAllOnlineServersObject()
    {
        List<object[]> serverList = new List<object[]>();
        foreach (var server in Plugin.KnownSectors.Values)
        {
            // Info about offline servers is a dead space
            if (!server.Online)
                continue;
            // Max players and the reserved list are read from this server's session and config for
            // every row; only nickname, id and SimSpeed come from the listed sector. The fifth
            // element is the constant 0.
            serverList.Add(new object[]{server.Nickname, server.SectorId, (int)MySession.Static.MaxPlayers, server.SimSpeed, 0,
            MySandboxGame.ConfigDedicated.Reserved});
        }

        return serverList;
    }

    public static object[] GetThisServerObject()
    {
        // Without a local sector or session, a six-element array of nulls is returned so callers
        // still get the usual length.
        if (Plugin.LocalSector is null || MySession.Static is null)
            return new object[6];

        // Same layout as a GetAllOnlineServersObject row, but the speed is
        // Sync.ServerSimulationRatio and max players comes from the session settings.
        object[] thisServer = new object[]{Plugin.LocalSector.Nickname, Plugin.LocalSector.SectorId, MySession.Static.Settings.MaxPlayers, Sync.ServerSimulationRatio, 0,
        MySandboxGame.ConfigDedicated.Reserved};

        return thisServer;
    }

    public static int GetServerIDFromPosition(Vector3D position)
    {
        // -1 when SectorTree has no sector for the position.
        return SectorTree.GetSector(position)?.SectorId ?? -1;
    }

    public static bool IsServerOnline(int id)
    {
        // Unknown ids and known but offline sectors both give false.
        return Plugin.KnownSectors.TryGetValue(id, out var sector) && sector.Online;
    }

    public static void BackupGrid(List<MyObjectBuilder_CubeGrid> gridObjectBuilders, long ownerIdentity)
    {
    }

    public static void SendChatMessageToDiscord(ulong channelId, string author, string message)
    {
        SocketConnection.SendRPCCall(RPCCalleeCodes.NexusDiscordChatMessage, channelId, author, message);
    }

    public static void SendEmbedMessageToDiscord(ulong channelId, string embedTitle, string embedMsg, string embedFooter, string embedColor = null)
    {
        // embedColor is passed on as given, including null.
        SocketConnection.SendRPCCall(RPCCalleeCodes.NexusDiscordEmbedMessage, channelId, embedTitle, embedMsg, embedFooter, embedColor);
    }

    public static void SendMessageToServer(object instance, int serverId, Byte[] message)
    {
        // The sending mod's id is read by reflection from a CrossServerModID field on the caller's
        // instance; AccessTools finds it regardless of visibility.
        FieldInfo modIdField = AccessTools.Field(instance.GetType(), "CrossServerModID");

        if (modIdField == null)
        {
            Plugin.Log.Error($"Could not find the CrossServerModID field for class {instance.GetType().FullName}");
            return;
        }

        // The cast unboxes, so the field must hold a ushort; any other type throws
        // InvalidCastException.
        ushort senderModID = (ushort)modIdField.GetValue(instance);
        
        
        // The payload travels as UTF-8 text, so byte sequences that are not valid UTF-8 become
        // replacement characters.
        string messageString = System.Text.Encoding.UTF8.GetString(message);
        
        SocketConnection.SendRPCCall(RPCCalleeCodes.NexusSendMessageToServer, senderModID, messageString, serverId);
    }

    public static void SendMessageToAllServers(object instance, Byte[] message)
    {
        // Same steps as SendMessageToServer, but with no target server id, sent under the
        // all-servers code.
        FieldInfo modIdField = AccessTools.Field(instance.GetType(), "CrossServerModID");

        if (modIdField == null)
        {
            Plugin.Log.Error($"Could not find the CrossServerModID field for class {instance.GetType().FullName}");
            return;
        }

        ushort senderModID = (ushort)modIdField.GetValue(instance);

        string messageString = System.Text.Encoding.UTF8.GetString(message);

        SocketConnection.SendRPCCall(RPCCalleeCodes.NexusSendMessageToAllServers, senderModID, messageString);
    }
}
