/*
 * Converts game toolbar items to the plugin's Slot records and back. ToSlot maps the item's
 * builder type to a SlotType and keeps its definition id, ToSlots builds a list positioned by slot
 * index, and ToOb rebuilds the matching builder from a Slot, giving null for an empty slot.
 */
using MideRio.DatabaseEntities;
using VRage.Game;
using VRage.Game.ObjectBuilders;

namespace MideRio.Torch.Utils;

public static class ToolbarItemExtensions
{
    public static Slot ToSlot(this MyObjectBuilder_ToolbarItem item)
    {
        var slot = new Slot();
        
        // Builder types not listed become None, which ToOb turns back into null.
        slot.Type = item switch
        {
            MyObjectBuilder_ToolbarItemConsumable => SlotType.Consumable,
            MyObjectBuilder_ToolbarItemCubeBlock => SlotType.CubeBlock,
            MyObjectBuilder_ToolbarItemEmote => SlotType.Emote,
            MyObjectBuilder_ToolbarItemVoxelHand => SlotType.VoxelHand,
            MyObjectBuilder_ToolbarItemWeapon => SlotType.Weapon,
            MyObjectBuilder_ToolbarItemUsable => SlotType.Usable,
            _ => SlotType.None
        };

        // Definition stays null for items that are not definition items.
        slot.Definition = (item as MyObjectBuilder_ToolbarItemDefinition)?.DefinitionId.ToId();

        return slot;
    }

    // The slots by their index, an empty slot (None) where the toolbar has none.
    public static List<Slot> ToSlots(this IEnumerable<MyObjectBuilder_Toolbar.Slot> slots)
    {
        var result = new List<Slot>();
        // Example: slots at indexes 0 and 3 give a list of four, with empty Slots filled in at 1
        // and 2. Two slots sharing an index are both appended, shifting the later ones.
        foreach (var slot in slots.OrderBy(b => b.Index))
        {
            while (result.Count < slot.Index)
                result.Add(new Slot());
            result.Add(slot.Data.ToSlot());
        }
        return result;
    }

    public static MyObjectBuilder_ToolbarItem ToOb(this Slot slot)
    {
        // Any SlotType value not listed here throws.
        return slot.Type switch
        {
            SlotType.None => null,
            SlotType.CubeBlock => new MyObjectBuilder_ToolbarItemCubeBlock()
            {
                DefinitionId = slot.Definition.ToId()
            },
            SlotType.Weapon => new MyObjectBuilder_ToolbarItemWeapon()
            {
                DefinitionId = slot.Definition.ToId()
            },
            SlotType.Consumable  => new MyObjectBuilder_ToolbarItemConsumable
            {
                DefinitionId = slot.Definition.ToId()
            },
            SlotType.Emote => new MyObjectBuilder_ToolbarItemEmote()
            {
                DefinitionId = slot.Definition.ToId()
            },
            SlotType.VoxelHand => new MyObjectBuilder_ToolbarItemVoxelHand()
            {
                DefinitionId = slot.Definition.ToId()
            },
            SlotType.Usable => new MyObjectBuilder_ToolbarItemUsable()
            {
                DefinitionId = slot.Definition.ToId()
            },
            _ => throw new System.ArgumentOutOfRangeException()
        };
    }
}
