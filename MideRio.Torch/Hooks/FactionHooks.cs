/*
 * Forwards faction events to the remote side as SocketConnection RPCs, with one Harmony patch per
 * MyFactionCollection method plus one on MyFaction.AddStation. Most patches are postfixes that
 * pass the original arguments through tagged with a PacketId cast to int. Creation and edit both
 * flatten faction data into an AddFactionMessage, packing colors into uints and reducing the icon
 * group to an id. The state-change patch is a prefix, so it reports before the original method
 * body runs.
 */
using HarmonyLib;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Torch.Utils;
using System;
using System.Linq;
using VRage;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.ModAPI;
using VRage.ObjectBuilders;
using VRageMath;


namespace MideRio.Torch.Hooks
{
    /// <summary>
    /// The class-level attribute makes MyFactionCollection the default target for every method
    /// patch below; the station patch names MyFaction explicitly instead.
    /// </summary>
    [HarmonyPatch(typeof(MyFactionCollection))]
    class FactionHooks
    {
        /// <summary>
        /// Harmony binds postfix parameters to the original's arguments by name, so these names
        /// must match the patched method's signature.
        /// </summary>
        [HarmonyPatch(nameof(MyFactionCollection.FactionCreationFinished))]
        [HarmonyPostfix]
        public static void FactionCreationFinished(long factionId,
            long founderId,
            string factionTag,
            string factionName,
            string description,
            string privateInfo,
            bool createFromDef = false,
            MyFactionTypes type = MyFactionTypes.None,
            SerializableDefinitionId? factionIconGroupId = null,
            int factionIconId = 0,
            Vector3 factionColor = default(Vector3),
            Vector3 factionIconColor = default(Vector3),
            int score = 0)
        {

            // Vector3 colors become packed uint values through Color, and a null icon group stays
            // null through ?.ToId().
            var msg = new AddFactionMessage(
                founderId,
                factionId,
                factionTag,
                factionName,
                description,
                privateInfo,
                createFromDef,
                type,
                new Color(factionColor).PackedValue,
                new Color(factionIconColor).PackedValue,
                factionIconGroupId?.ToId(),
                factionIconId,
                score
                );
            
            
            SocketConnection.SendRPCCall((int)PacketId.FactionCreate, msg);
        }

        /// <summary>
        /// Patches the Success method as a prefix and sends with no condition, so every call is
        /// reported before the original runs, whatever it then does.
        /// </summary>
        [HarmonyPatch(nameof(MyFactionCollection.FactionStateChangeSuccess))]
        [HarmonyPrefix]
        public static void FactionStateChangeRequest(MyFactionStateChange action,
            long fromFactionId,
            long toFactionId,
            long playerId)
        {
            SocketConnection.SendRPCCall((int)PacketId.FactionStateChangeSuccess, action, fromFactionId, toFactionId, playerId);
        }

        [HarmonyPatch(nameof(MyFactionCollection.AddDiscoveredFaction_Internal))]
        [HarmonyPostfix]
        public static void FactionDiscoveredPostfix(MyPlayer.PlayerId playerId, long factionId, bool triggerEvent)
        {
            // The PlayerId struct and triggerEvent flag are passed through unchanged.
            SocketConnection.SendRPCCall((int)PacketId.FactionDiscovered, playerId, factionId, triggerEvent);
        }
        
        [HarmonyPatch(nameof(MyFactionCollection.ChangeAutoAcceptSuccess))]
        [HarmonyPostfix]
        public static void ChangeAutoAcceptPostfix(long factionId, bool autoAcceptMember, bool autoAcceptPeace)
        {
            SocketConnection.SendRPCCall((int)PacketId.FactionChangeAutoAccept, factionId, autoAcceptMember, autoAcceptPeace);
        }

        [HarmonyPatch(nameof(MyFactionCollection.EditFactionSuccess))]
        [HarmonyPostfix]
        public static void EditFactionPostfix(
            MyFactionCollection.AddFactionMsg msgEdit)
        {
            // Unpacks the game's own edit message into the same AddFactionMessage shape the
            // creation hook builds, so the receiver can handle create and edit alike.
            long founderId = msgEdit.FounderId;
            long factionId = msgEdit.FactionId;
            string factionTag = msgEdit.FactionTag;
            string factionName = msgEdit.FactionName;
            string description = msgEdit.FactionDescription;
            string privateInfo = msgEdit.FactionPrivateInfo;
            bool createFromDef = msgEdit.CreateFromDefinition;
            MyFactionTypes type = msgEdit.Type;
            uint factionColorPacked = new Color(msgEdit.FactionColor).PackedValue;
            uint factionIconColorPacked = new Color(msgEdit.FactionIconColor).PackedValue; 
            SerializableDefinitionId? factionIconGroupId = msgEdit.FactionIconGroupId;
            int factionIconId = msgEdit.FactionIconId;
            int factionScore = msgEdit.FactionScore;
            // Unlike the creation hook, this call also passes the objective completion percentage
            // and the NPC flag taken from the edit message.
            var msg = new AddFactionMessage(founderId,
                factionId,
                factionTag,
                factionName,
                description,
                privateInfo,
                createFromDef,
                type,
                factionColorPacked,
                factionIconColorPacked,
                factionIconGroupId?.ToId(),
                factionIconId,
                factionScore,
                msgEdit.FactionObjectivePercentageCompleted,
                msgEdit.isNPCFaction
            );
            
            SocketConnection.SendRPCCall((int)PacketId.FactionEdit, msg);
        }

        [HarmonyPatch(nameof(MyFactionCollection.ChangeReputationBetweenFactions))]
        [HarmonyPostfix]
        public static void ChangeRepBetweenFactionsPostfix(long fromFactionId, long toFactionId, int reputation)
        {
            SocketConnection.SendRPCCall((int)PacketId.FactionChangeReputation, fromFactionId, toFactionId, reputation);
        }
        
        [HarmonyPatch(nameof(MyFactionCollection.AddFactionPlayerReputation))]
        [HarmonyPostfix]
        public static void AddFactionPlayerRepPostfix(long playerIdentityId, long factionId, int delta, bool propagate, bool adminChange)
        {
            // delta, propagate and adminChange are sent raw, with no check of whether the
            // reputation actually changed.
            SocketConnection.SendRPCCall((int)PacketId.FactionPlayerReputation, playerIdentityId, factionId, delta, propagate, adminChange);
        }
        
        [HarmonyPatch(nameof(MyFactionCollection.ChangeRelationWithPlayer))]
        [HarmonyPostfix]
        public static void ChangePlayerRelationPostfix(long fromPlayerId, long toFactionId, MyRelationsBetweenFactions relation)
        {
            SocketConnection.SendRPCCall((int)PacketId.FactionPlayerChangeRelation, fromPlayerId, toFactionId, relation);
        }

        [HarmonyPatch(nameof(MyFactionCollection.ChangeReputationWithPlayer))]
        [HarmonyPostfix]
        public static void ChangePlayerReputationPostfix(long fromPlayerId, long toFactionId, int reputation)
        {
            SocketConnection.SendRPCCall((int)PacketId.FactionPlayerChangeReputation, fromPlayerId, toFactionId, reputation);
        }

        [HarmonyPatch(nameof(MyFactionCollection.ForceRelationToPlayers))]
        [HarmonyPostfix]
        public static void ForceRelationToPlayersPostfix(bool __result, MyFaction faction, long playerId)
        {
            if (!__result) //if faction was not affected, don't send rpc
                return;
            // Only the faction id is sent, not the MyFaction object itself.
            SocketConnection.SendRPCCall((int)PacketId.FactionForceRelationToPlayer, faction.FactionId, playerId);
        }
        
        
        
        //Station Hooks
        

        [HarmonyPatch(typeof(MyFaction), nameof(MyFaction.AddStation))]
        [HarmonyPostfix]
        public static void AddStationsPostfix(MyFaction __instance, MyStation station)
        {
            // __instance is the faction receiving the station. The station is converted to a
            // DatabaseEntities.Station: its type enum is cast to int, its vectors are serialized,
            // and each store item is mapped through ToStoreItem into a list.
            SocketConnection.SendRPCCall((int)PacketId.FactionAddStation, __instance.FactionId, new DatabaseEntities.Station
            {
                Id = station.Id,
                Type = (int)station.Type,
                Up = station.Up.ToSerializedVector(),
                Forward = station.Forward.ToSerializedVector(),
                Position = station.Position.ToSerializedVector(),
                PrefabName = station.PrefabName,
                IsDeepSpace = station.IsDeepSpaceStation,
                IsOnPlanetWithAtmosphere = station.IsOnPlanetWithAtmosphere,
                StoreItems = station.StoreItems.Select(b => b.ToStoreItem()).ToList(),
            });
        }
    }
}
