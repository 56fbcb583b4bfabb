/*
 * Hooks checkpoint loading so that, while Torch is loading a world, the server takes its world
 * state from a controller. When the config asks for it, the local world's state is first gathered
 * through each processor's Save and sent along. The initial sync packet is then resent every
 * second until a reply lands in MissingData. After that, every processor, in the listed order,
 * clears the checkpoint and loads the received data into it.
 */
using MideRio.PacketHandlers;
using MideRio.Torch.StartupSync.Processors;
using Torch.Managers.PatchManager;
using Torch.Utils;
using VRage.Game;
using System.Reflection;
using System.Text.Json;
using Sandbox.Engine.Networking;
using Torch;
using Torch.API;
using VRageMath;

namespace MideRio.Torch.StartupSync;

[PatchShim]
public static class StartupSync
{
    public static IEnumerable<IProcessor> Processors { get; } = new IProcessor[]
    {
        new PlayerProcessor(),
        new FactionProcessor(),
        new BankAccountProcessor(),
        new GpsProcessor(),
        new BanProcessor(),
        new PlanetProcessor(),
        new GameTimeProcessor(),
    };

    [ReflectedMethodInfo(typeof(MyLocalCache), nameof(MyLocalCache.LoadCheckpoint))] 
    private static readonly MethodInfo LoadCheckpointMethod = null!; 
    [ReflectedMethodInfo(typeof(StartupSync), nameof(Postfix))] 
    private static readonly MethodInfo PostfixMethod = null!;
    
    /// <summary>
    /// Filled elsewhere when the controller replies; Postfix blocks until it is set and resets it
    /// to null afterwards, so a later load waits for a new reply.
    /// </summary>
    internal static InitSyncPacket MissingData;

    public static void Patch(PatchContext context)
    {
        context.GetPattern(LoadCheckpointMethod).Suffixes.Add(PostfixMethod);
    }

    public static void Postfix(MyObjectBuilder_Checkpoint __result, string sessionDirectory)
    {
        // Checkpoint loads outside a world load pass through untouched.
        if (TorchBase.Instance.GameState != TorchGameState.Loading)
            return;

        SyncData? data = null;

        if (Plugin.Config.ReplaceControllerData)
        {
            var world = MyLocalCache.LoadSector(sessionDirectory, Vector3I.Zero, true, out _, out _);

            if (world == null)
                throw new Exception("Failed to load world, sector couldn't replace controller data");
            
            data = new SyncData();
            
            foreach (var processor in Processors)
            {
                processor.Save(__result, world, data);
            }

            // The flag is cleared and saved to the config file so the local data replaces the
            // controller's data only once.
            Plugin.Config.ReplaceControllerData = false;

            File.WriteAllText(Plugin.ConfigPath, Utils.Serialization.SerializeYaml(Plugin.Config));
        }

        while (MissingData == null)
        {
            SocketConnection.SendPacket(PacketOperation.InitialSync, JsonSerializer.SerializeToUtf8Bytes(new InitSyncPacket()
            {
                Data = data
            }));

            Plugin.Log.Info("Awaiting data from controller");
            Thread.Sleep(1000);
        }
        
        Plugin.Log.Info("Controller Data Received");
        
        var packet = MissingData;

        packet.Data ??= new SyncData();

        foreach (var processor in Processors)
        {
            processor.Clear(__result);
            processor.Load(__result, MissingData.Data);
        }
        
        MissingData = null;
    }
}
