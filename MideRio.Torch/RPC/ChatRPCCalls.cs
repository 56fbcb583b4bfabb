/*
 * Receives a chat message relayed from another sector and re-sends it on this server as a scripted
 * chat message, tagged with the sender's sector group and styled by channel. Messages from the
 * local sector or from sectors not in KnownSectors are dropped, so a message from this server is
 * not echoed back to it.
 */
using System.Collections.Generic;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Gui;
using Sandbox.Game.World;
using MideRio.PacketHandlers;
using MideRio.RPC;
using VRageMath;

namespace MideRio.Torch.RPC
{
    class ChatRPCCalls
    {
        [RPCCallee(6252u)]
        public static void OnChatMessage(ChatMessage msg, int? senderId)
        {
            // Stays null when no sender id is given; isLocal then returns false, so the author
            // gets the "D" tag.
            SerializedSector? sendingSector = null;
            if (senderId.HasValue)
            {
                // Skips our own sector's messages and senders missing from KnownSectors;
                // TryGetValue also fills sendingSector for the tag below.
                if (Plugin.LocalSector?.SectorId == senderId || !Plugin.KnownSectors.TryGetValue((int)senderId, out sendingSector))
                {
                    return;
                }
            }
  
            var author = msg.Author;
            if (!isLocal())
            {
                author = "[" + (sendingSector?.SectorGroup ?? "D") + "] " + msg.Author;
            }

            // Private messages drop any group tag and get a "From" prefix on the raw author
            // instead.
            if (msg.Channel == ChatChannel.Private)
                author = "From " + msg.Author;

            var targets = new HashSet<long>();
            switch (msg.Channel)
            {
                case ChatChannel.Global:
                case ChatChannel.GlobalScripted:
                    //target is ignored
                    targets.Add(0);
                    break;
                case ChatChannel.Private:
                case ChatChannel.NoFaction:
                    targets.Add(msg.Target);
                    break;
                // Faction messages go to every member key of the faction looked up by msg.Target;
                // channels not listed leave targets empty, so nothing is sent.
                case ChatChannel.Faction:
                    var faction = MySession.Static.Factions[msg.Target];
                    targets.UnionWith(faction.Members.Keys);
                    break;
                default:
                    break;
            }

            var scriptedMessage = new ScriptedChatMsg()
            {
                Text = msg.Message,
                Author = author,
                Font = msg.Channel switch
                {
                    ChatChannel.Faction => "Green",
                    ChatChannel.Private => "Blue",
                    _ => "White"
                },
                Color = msg.Channel == ChatChannel.Private ? Color.Magenta : Color.Orange
            };
            // One message object is reused, and only Target changes between sends.
            foreach (var target in targets)
            {
                scriptedMessage.Target =  target;
                MyMultiplayerBase.SendScriptedChatMessage(ref scriptedMessage);
            }

            bool isLocal()
            {
                return sendingSector != null && sendingSector.SectorGroup == Plugin.LocalSector?.SectorGroup;
            }
        }

    }
}
