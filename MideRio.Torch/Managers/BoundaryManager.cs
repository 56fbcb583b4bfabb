/*
 * Moves grids and players into neighbouring sectors once they cross into them. A polling loop
 * wakes every 250 ms and runs two scans on the game thread through Torch.InvokeAsync. Physical
 * grid groups whose largest grid lies in another online sector are serialized into a GridPacket,
 * sent, and closed locally. Players near a boundary get notifications; once they cross it, their
 * character is serialized and sent to the destination, their client is redirected and the local
 * character is killed. Each redirected client is first recorded in Plugin.OutgoingPlayers, then
 * sent through Seamless if it is a Seamless user, or otherwise through a JoinServerMessage.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using MideRio.PacketHandlers;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using MideRio.Torch.Compatability;
using Torch;
using Torch.API;
using Torch.Managers;
using Torch.Mod;
using Torch.Mod.Messages;
using VRage;
using VRage.Game.Components;
using VRage.Game.ModAPI;
using VRage.Groups;
using VRageMath;
using MideRio.RPC;
using MideRio.Torch.Utils;

namespace MideRio.Torch.Managers;

public class BoundaryManager : Manager
{
     /// <summary>
     /// Shared by the watch loop and Detach; cancelling it ends the loop at its next check.
     /// </summary>
     private readonly CancellationTokenSource _tokenSource = new();

     public BoundaryManager(ITorchBase torchInstance) : base(torchInstance)
     {
     }

     public override void Attach()
     {
          DoWatch();
     }

     public override void Detach()
     {
          _tokenSource.Cancel();
          _tokenSource.Dispose();
     }

     /// <summary>
     /// async void, started from Attach without being awaited. Errors from a scan are logged and
     /// the loop keeps running, while cancellation during the delay is swallowed so the while
     /// condition can exit.
     /// </summary>
     private async void DoWatch()
     {
          var token = _tokenSource.Token;
          
          // The method groups are turned into delegates once and reused on every tick.
          var gridWatch = IterateGrids;
          var playerWatch = IteratePlayers;
          
          while (!token.IsCancellationRequested)
          {
               try
               {
                    await Task.Delay(250, token);
                    // Grids are scanned before players, one after the other, each marshalled onto
                    // the game thread.
                    await Torch.InvokeAsync(gridWatch, nameof(DoWatch));
                    await Torch.InvokeAsync(playerWatch, nameof(DoWatch));
               }
               catch (TaskCanceledException _)
               {
               }
               catch (Exception e)
               {
                    Plugin.Log.Error(e);
               }
          }
     }

     private void IterateGrids()
     {
          if (Plugin.LocalSector is null)
               return;
          foreach (MyGroups<MyCubeGrid, MyGridPhysicalGroupData>.Group group in MyCubeGridGroups.Static.Physical.Groups)
          {
               // The grid with the most blocks decides which sector the whole physical group
               // belongs to, so smaller attached grids follow it across the boundary.
               var targetGrid = group.Nodes.MaxBy(b => b.NodeData.BlocksCount);

               var grid = targetGrid.NodeData;
               
               var sector = SectorTree.GetSector(grid.PositionComp.GetPosition());
               
               if (sector is null)
                    continue;

               // Groups still in the local sector stay put, and groups heading for an offline
               // sector are also left alone.
               if (sector.SectorId == Plugin.LocalSector?.SectorId || !sector.Online)
                    continue;

               Transfer(group, sector);
          }
     }

     private void IteratePlayers()
     {
          if (Plugin.LocalSector is null)
               return;
          var players = MySession.Static.Players.GetOnlinePlayers();
          foreach (MyPlayer? player in players)
          {
               var position = player.GetPosition();

               // A position of exactly zero is skipped.
               if (position == Vec3.Zero)
                    continue;

               // The branches below treat a positive distance as an approach still to be made and
               // zero or less as the boundary having been crossed.
               var distance = SectorTree.GetDistanceToNearestSector(position, Plugin.LocalSector, out SerializedSector? destSector);
               
               if (player.Character is null)
                    continue;
               if (destSector is null)
                    continue;

               // Written as a negated comparison, so a NaN distance is skipped as well as one
               // beyond the warning range.
               if (!(distance < Plugin.Config.TransferWarningDistance))
                    continue;
               // When the destination sector is offline, the player is only warned and is never
               // transferred.
               if (!destSector.Online)
               {
                    if (Plugin.Config.DisplayTransferWarningMessage)
                        MyVisualScriptLogicProvider.ShowNotification($"Sector {destSector.Nickname} is offline!", 300, "Red", player.Identity.IdentityId);
               }
               else if (distance > 0)
               {
                    if (Plugin.Config.DisplayTransferWarningMessage)
                         MyVisualScriptLogicProvider.ShowNotification($"Transferring to {destSector.Nickname} in {distance:f2}m", 300, "White", player.Identity.IdentityId);
               }
               else
               {
                    if (Plugin.Config.DisplayTransferWarningMessage)
                         MyVisualScriptLogicProvider.ShowNotification($"Transferring to {destSector.Nickname}...", 300, "White", player.Identity.IdentityId);

                    // A character that IsUsing something is not moved here; pilots sitting in
                    // cockpits are moved by the grid path instead.
                    if (player.Character.IsUsing is not null)
                         continue;

                    Vec3 spawnPos = player.Character.PositionComp.GetPosition();
                    
                    // Shifts the spawn point 100 m along the direction of travel; a zero velocity
                    // is left out because it cannot be normalized.
                    if (player.Character.Physics.LinearVelocity != Vec3.Zero)
                         spawnPos +=
                              Vec3.Normalize(player.Character.Physics.LinearVelocity) * 100;

                    var characterOb = player.Character.GetObjectBuilder();

                    var transformOb = player.Character.PositionComp.WorldMatrixRef;
                    
                    // Keeps the character's current forward and up vectors and replaces only its
                    // position.
                    characterOb.PositionAndOrientation = new MyPositionAndOrientation(spawnPos, (Vector3)transformOb.Forward, (Vector3)transformOb.Up);

                    var data = MyAPIGateway.Utilities.SerializeToBinary(characterOb);
                    
                    // The order matters: the character is spawned at the destination, the client
                    // is redirected, and only then is the local copy killed.
                    SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.SpawnCharacter, destSector.SectorId, (ulong)player.Identity.IdentityId, data);
                    
                    Transfer(player.Id.SteamId, destSector.SectorId);
               
                    SpawnUtils.KillPlayer(player.Identity);
               }
          }
     }
     
     public static void Transfer(ulong clientId, int destSectorId)
     {
          // The client is recorded as outgoing before either redirect path runs.
          Plugin.OutgoingPlayers.Add(clientId);

          if (SeamlessImplementation.SeamlessUsers.Contains(clientId))
          {
               SeamlessImplementation.SendTransfer(clientId, destSectorId);
               return;
          }

          // Vanilla client
          ModCommunication.SendMessageTo(
               new JoinServerMessage(Plugin.KnownSectors[destSectorId].ConnectionString),
               clientId);
     }

     public static void Transfer(MyGroups<MyCubeGrid, MyGridPhysicalGroupData>.Group group,
          SerializedSector sector)
     {
          var grids = new List<IMyCubeGrid>(group.Nodes.Count);
          
          group.GroupData.GetGrids(grids);
          
          var entities = new List<long>();
          
          // Only occupied cockpits whose pilot has a non-zero Steam id count; each such pilot is
          // redirected first and listed in ContainingPlayers as a long.
          foreach (ulong pilotId in grids.SelectMany(b => b.GetFatBlocks<MyCockpit>())
                        .Where(b => b.Pilot is not null)
                        .Select(b => b.Pilot!.ControlSteamId).Where(b => b != 0))
          {
               Transfer(pilotId, sector.SectorId);

               entities.Add((long)pilotId);
          }

          var maxBlocks = 0;
          var largestVelocity = Vec3.Zero;

          foreach (IMyCubeGrid grid in grids)
          {
               var gridInst = (MyCubeGrid)grid;
               
               // The strict comparison means that when grids tie on block count, the first one
               // keeps its velocity; that one velocity is sent for the whole group.
               if (gridInst.BlocksCount <= maxBlocks) continue;
               
               maxBlocks = gridInst.BlocksCount;
               largestVelocity = gridInst.LinearVelocity;
          }

          var destPos = group.GetWorldAABB().Center;

          // A group landing within half the warning distance of the destination center is moved
          // half that distance toward the center. For example, with a warning distance of 1000, a
          // group 300 m from the center is shifted 500 m along that line.
          if (Vec3.Distance(sector.SectorCenter.ToVec(), destPos) < Plugin.Config.TransferWarningDistance / 2.0)
          {
               var normal = Vec3.Normalize(sector.SectorCenter.ToVec() - destPos);

               destPos += normal * (Plugin.Config.TransferWarningDistance / 2.0);
          }

          var packet = new GridPacket
          {
               Grids = grids.Select(b => MyAPIGateway.Utilities.SerializeToBinary(b.GetObjectBuilder())).ToList(),
               ContainingPlayers = entities,
               SourceSectorId = Plugin.LocalSector!.SectorId,
               TargetSectorId = sector.SectorId,
               Velocity = largestVelocity.ToSerializedVector(),
               Position = destPos.ToSerializedVector()
          };

          SocketConnection.SendPacket(PacketOperation.GridTransfer, JsonSerializer.SerializeToUtf8Bytes(packet));

          // After the packet is sent, the pilots are killed and every grid is closed, removing the
          // local copy.
          foreach (IMyCubeGrid grid in grids)
          {
               foreach (MyCockpit? cockpit in grid.GetFatBlocks<MyCockpit>())
               {
                    MyIdentity? identity = cockpit.Pilot?.GetIdentity();
                    if (identity is not null)
                         SpawnUtils.KillPlayer(identity);
               }

               grid.Close();
          }
     }
}
