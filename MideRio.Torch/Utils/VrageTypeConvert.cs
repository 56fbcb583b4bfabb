/*
 * Extension methods that copy VRage vectors and store items into the plugin's serializable records
 * and back. The vector conversions copy X, Y and Z one by one; ToStoreItem copies each store item
 * field, storing its enums as ints and the item id only when the item is set.
 */
using MideRio.DatabaseEntities;
using VRageMath;

namespace MideRio.Torch.Utils;

public static class VrageTypeConvert
{
    public static Vector3D ToVec(this SerializedVector3D vector)
    {
        return new Vector3D(vector.X, vector.Y, vector.Z);
    }

    public static SerializedVector3D ToSerializedVector(this Vector3D vector)
    {
        return new SerializedVector3D()
        {
            X = vector.X,
            Y = vector.Y,
            Z = vector.Z
        };
    }
    
    /// <summary>
    /// Single-precision components widen to double without loss.
    /// </summary>
    public static SerializedVector3D ToSerializedVector(this Vector3 vector)
    {
        return new SerializedVector3D()
        {
            X = vector.X,
            Y = vector.Y,
            Z = vector.Z
        };
    }

    public static StoreItem ToStoreItem(this Sandbox.Game.Entities.Blocks.MyStoreItem item)
    {
        return new StoreItem()
        {
            Id = item.Id,
            Amount = item.Amount,
            ItemId = item.Item?.ToId(),
            ItemType = (int)item.ItemType,
            Prefab = item.PrefabName,
            PrefabTotalPcu = item.PrefabTotalPcu,
            RemovedAmount = item.RemovedAmount,
            UpdateCount = item.UpdateCount,
            StoreItemType = (int)item.StoreItemType,
            PricePerUnit = item.PricePerUnit,
            PricePerUnitDiscount = item.PricePerUnitDiscount,
        };
    }
}
