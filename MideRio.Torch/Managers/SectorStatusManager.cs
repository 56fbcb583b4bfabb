/*
 * Reports this sector's simulation speed to the remote side about twice a second from a background
 * task. Each SectorUpdatePacket carries the local sector id and the server simulation ratio
 * clamped to 0–1, serialized as JSON. A failed send is logged and the loop keeps going, and Detach
 * cancels the shared token to stop it.
 */
using System.Text.Json;
using MideRio.PacketHandlers;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using MideRio.RPC;
using Torch;
using Torch.API;
using Torch.Managers;

namespace MideRio.Torch.Managers;

public class SectorStatusManager : Manager
{
     private readonly CancellationTokenSource _tokenSource = new();

     public SectorStatusManager(ITorchBase torchInstance) : base(torchInstance)
     {
     }

     public override void Attach()
     {
          // The token passed to Task.Run only stops the task from starting if it is already
          // cancelled; the loop checks the token itself.
          Task.Run(StatusLoop, _tokenSource.Token);
     }

     public override void Detach()
     {
          _tokenSource?.Cancel();
          _tokenSource?.Dispose();
     }

     private async Task StatusLoop()
     {
          var token = _tokenSource.Token;
          
          while (!token.IsCancellationRequested)
          {
               if (MySession.Static is not null)
               {
                    if (Plugin.LocalSector != null)
                    {
                         // The clamp keeps the ratio in range: 1.3 is sent as 1 and -0.2 as 0.
                         var update = new SectorUpdatePacket()
                         {
                              SectorId = Plugin.LocalSector.SectorId,
                              SimSpeed = Math.Max(Math.Min(Sync.ServerSimulationRatio, 1f), 0f)
                         };

                         try
                         {
                              SocketConnection.SendPacket(PacketOperation.UpdateSector,
                                   JsonSerializer.SerializeToUtf8Bytes(update));
                         }
                         catch (Exception e)
                         {
                              Plugin.Log.Error(e);
                         }

                         // The delay is not given the token, so cancellation is noticed only at
                         // the next loop check.
                         await Task.Delay(TimeSpan.FromSeconds(0.5));
                    }
               }
          }
     }
}
