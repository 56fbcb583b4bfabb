/*
 * Converts definition ids between the game's SerializableDefinitionId and the plugin's
 * DefinitionId using their type and subtype strings. The type string is parsed with the game's
 * backwards-compatible parser.
 */
using HarmonyLib;
using NLog;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using VRage;
using VRage.Game;
using VRage.ObjectBuilders;
using VRage.Utils;
using VRageMath;

namespace MideRio.Torch.Utils;

public static class DefinitionIdExtensions
{
    public static SerializableDefinitionId ToId(this DefinitionId id)
    {
        return new SerializableDefinitionId(MyObjectBuilderType.ParseBackwardsCompatible(id.TypeId), id.SubtypeId);
    }

    public static DefinitionId ToId(this SerializableDefinitionId id)
    {
        return new DefinitionId()
        {
            TypeId = id.TypeIdString,
            SubtypeId = id.SubtypeId
        };
    }
}
