/*
 * Turns GPS packets into add, delete and modify requests on the session's GPS system for one
 * player, and converts the packet's Gps to MyGps through one shared mapping.
 */
using System;
using MideRio.DatabaseEntities;
using MideRio.RPC;
using MideRio.Torch.Utils;
using Sandbox.Game.Screens.Helpers;
using Sandbox.Game.World;

namespace MideRio.Torch.RPC;

internal static class GpsRPCCalls
{
	[RPCCallee((ushort)PacketId.SendGpsAdded)]
	public static void OnGpsAdded(long playerId, Gps gps)
	{
		MyGps myGps = ToGps(gps);
		MySession.Static.Gpss.SendAddGpsRequest(playerId, ref myGps, 0);
	}

	[RPCCallee((ushort)PacketId.SendGpsRemoved)]
	public static void OnGpsRemoved(long playerId, int hash)
	{
		MySession.Static.Gpss.SendDeleteGpsRequest(playerId, hash);
	}

	[RPCCallee((ushort)PacketId.SendGpsModified)]
	public static void OnGpsModified(long playerId, Gps gps, int oldHash)
	{
		// The mapped entry carries the hash the marker had before the change, not one taken from
		// the new values.
		gps.Hash = oldHash;
		MySession.Static.Gpss.SendModifyGpsRequest(playerId, ToGps(gps));
	}

	/// <summary>
	/// DiscardAt is moved from wall-clock time to session play time: a discard time 10 minutes from
	/// now with 2 hours already played gives 2 hours 10 minutes.
	/// </summary>
	private static MyGps ToGps(Gps gps)
	{
		return new MyGps
		{
			Name = gps.Name,
			DisplayName = gps.DisplayName,
			Description = gps.Description,
			Coords = gps.Position.ToVec(),
			AlwaysVisible = gps.AlwaysVisible,
			ShowOnHud = gps.ShowOnHud,
			DiscardAt = gps.DiscardTime - DateTime.Now + MySession.Static.ElapsedPlayTime,
			ContractId = gps.ContractId ?? 0,
			IsObjective = gps.IsObjective,
			IsContainerGPS = gps.IsContainerGps,
			EntityId = gps.EntityId ?? 0,
			Hash = gps.Hash,
			GPSColor = new VRageMath.Color((VRageMath.Vector3)gps.Color.ToVec()),
		};
	}
}
