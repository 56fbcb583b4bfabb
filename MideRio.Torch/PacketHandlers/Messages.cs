/*
 * Records that carry faction creation and chat data using game types such as MyFactionTypes and
 * ChatChannel. AddFactionMessage's last two values are optional and default to null.
 */
using MideRio.DatabaseEntities;
using Sandbox.Game.Gui;
using VRage.Game;

namespace MideRio.PacketHandlers;

public record AddFactionMessage(long FounderId, long FactionId, string FactionTag, string FactionName,
    string FactionDescription, string FactionPrivateInfo, bool CreateFromDefinition, MyFactionTypes Type,
    uint FactionColor, uint FactionIconColor, DefinitionId? FactionIconGroupId, int FactionIconId, int FactionScore,
    float? FactionObjectivePercentageCompleted = null, bool? IsNpcFaction = null);

public record ChatMessage(DateTime Timestamp, string Author, string Message, ChatChannel Channel, long Target,
    string? Font, uint Color, long? AuthorSteamId);
