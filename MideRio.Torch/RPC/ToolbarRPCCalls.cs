/*
 * Applies toolbar RPCs (single slot clears, slot changes and whole new toolbars) to the game's
 * per-player toolbars. The RPC's long player id is used as the Steam id in the player key.
 */
using System.Linq;
using Sandbox.Game.Screens.Helpers;
using Sandbox.Game.World;
using MideRio.DatabaseEntities;
using MideRio.RPC;
using MideRio.Torch.Utils;
using VRage.Game;

namespace MideRio.Torch.RPC;

internal static class ToolbarRPCCalls
{
    [RPCCallee((int)RPCCalleeIDs.ToolbarSlotClear)]
    public static void OnSlotClearRequest(long playerId, int index)
    {
        // If the player has no toolbar, TryGetPlayerToolbar yields null and the request is
        // ignored.
        MySession.Static.Toolbars.TryGetPlayerToolbar(new MyPlayer.PlayerId((ulong)playerId))?.SetItemAtIndex(index, null);
    }
    
    [RPCCallee((int)RPCCalleeIDs.ToolbarSlotChange)]
    public static void OnSlotChangeRequest(long playerId, int index,Slot slot)
    {
        var itemOb = slot.ToOb();
        // A slot that converts to no object builder clears that index, the same as
        // OnSlotClearRequest.
        var item = itemOb != null ? MyToolbarItemFactory.CreateToolbarItem(itemOb) : null;
        MySession.Static.Toolbars.TryGetPlayerToolbar(new MyPlayer.PlayerId((ulong)playerId))?.SetItemAtIndex(index, item);
    }
    
    [RPCCallee((int) RPCCalleeIDs.NewToolbar)]
    public static void NewToolbarRequest(long playerId, DatabaseEntities.Toolbar toolbar)
    {
        MyToolbar playerToolbar = new MyToolbar(MyToolbarType.Character, 9, 9);
        // Builder slots take their index from their position in the stored list, so stored slot i
        // goes to index i.
        playerToolbar.Init(new MyObjectBuilder_Toolbar
        {
            ToolbarType = MyToolbarType.Character,
            Slots = toolbar.Slots.Select((b, i) => new MyObjectBuilder_Toolbar.Slot
            {
                Index = i,
                Data = b.ToOb(),
            }).ToList(),
        }, null);
        // The rebuilt toolbar is registered under the same player key that the slot handlers look
        // up.
        MySession.Static.Toolbars.AddPlayerToolbar(new MyPlayer.PlayerId((ulong)playerId),playerToolbar);
    }
}
