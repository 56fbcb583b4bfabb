/*
 * Prefixes on MyToolBarCollection's request handlers report client toolbar edits before the game
 * applies them. Each report is tagged with the sender's Steam id as long. Clearing sends the slot
 * index, changing sends the index and the new Slot, and a new toolbar sends the scenario's default
 * slots.
 */
using System.Linq;
using HarmonyLib;
using Sandbox.Definitions;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.Screens.Helpers;
using Sandbox.Game.World;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using MideRio.Torch.Utils;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Network;
using MideRio.RPC;

namespace MideRio.Torch.Hooks;

[HarmonyPatch]
static class ToolbarHooks
{
    [HarmonyPatch(typeof(MyToolBarCollection), "OnClearSlotRequest")]
    [HarmonyPrefix]
    static void SlotClearRequestPrefix(int index)
    {
        SocketConnection.SendRPCCall((int)RPCCalleeIDs.ToolbarSlotClear, (long)MyEventContext.Current.Sender.Value, index);
    }

    [HarmonyPatch(typeof(MyToolBarCollection), "OnChangeSlotItemRequest")]
    [HarmonyPrefix]
    static void SlotChangeRequestPrefix(int index, DefinitionIdBlit defId)
    {
        // The definition is looked up from the blit id, turned into a toolbar item object builder,
        // and then converted to a Slot.
        DatabaseEntities.Slot s = MyToolbarItemFactory.ObjectBuilderFromDefinition(MyDefinitionManager.Static.GetDefinition(defId)).ToSlot();
        SocketConnection.SendRPCCall((int)RPCCalleeIDs.ToolbarSlotChange, (long)MyEventContext.Current.Sender.Value, index, s);
    }

    [HarmonyPatch(typeof(MyToolBarCollection), "OnNewToolbarRequest")]
    [HarmonyPrefix]
    static void NewToolbarRequestPrefix()
    {
        // A new toolbar is reported as a copy of the scenario's default toolbar slots, converted
        // by ToSlots.
        DatabaseEntities.Toolbar toolbar = new DatabaseEntities.Toolbar
        {
            Slots = MySession.Static.Scenario.DefaultToolbar.Slots.ToSlots()
        };
        SocketConnection.SendRPCCall((int)RPCCalleeIDs.NewToolbar, (long)MyEventContext.Current.Sender.Value, toolbar);
    }
}
