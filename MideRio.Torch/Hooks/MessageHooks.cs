/*
 * OnChatMessage has the shape of a Torch chat-message handler and forwards every message to the
 * socket connection as a ChatMessage under code 6252. It never sets consumed, so the message still
 * goes through normal chat handling.
 */
using System.Collections.Generic;
using HarmonyLib;
using NLog;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.World;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.Screens.Helpers;
using Sandbox.Graphics.GUI;
using Torch.API.Managers;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Network;
using VRageMath;
using Torch.Utils;
using Color = VRageMath.Color;
using MideRio.Torch.Compatability;
using MideRio.PacketHandlers;
using IMyMultiplayer = VRage.Game.ModAPI.IMyMultiplayer;
using NewPlayerMessage = MideRio.PacketHandlers.NewPlayerMessage;
using Torch.API;
using Sandbox.Game.Gui;
using VRage.Utils;
using VRage.GameServices;
using Torch.Server.Managers;
using VRage.ModAPI;
using Sandbox.Definitions;

namespace MideRio.Torch.Hooks;

static class MessageHooks
{
	public static void OnChatMessage(TorchChatMessage msg, ref bool consumed) {
		// The color is sent as its packed uint. When there is no author Steam id, the cast to
		// long? yields null.
		SocketConnection.SendRPCCall(6252u, new PacketHandlers.ChatMessage(msg.Timestamp, msg.Author, msg.Message, msg.Channel, msg.Target, msg.Font, msg.Color.PackedValue,
			(long?)msg.AuthorSteamId));
	}
}
