/*
 * Plugin entry point that sets up the sector plugin on the Torch server. At startup it registers
 * packet handlers, loads or creates the YAML config and applies Harmony patches. It then starts
 * the controller connection in the background and registers per-session managers. Static fields
 * hold state shared across the plugin, such as the config and the sectors known from the
 * controller.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using HarmonyLib;
using NLog;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Torch.Managers;
using MideRio.Torch.Packets;
using MideRio.Torch.Utils;
using Torch;
using Torch.API;
using Torch.API.Session;
using VRage.Game;

namespace MideRio.Torch;

public class Plugin : TorchPluginBase
{
    public static readonly Logger        Log       = LogManager.GetLogger(nameof(MideRio));
    public static readonly Harmony       Harmony   = new(nameof(MideRio));
    public static          string?       ConfigPath;
    public static          MideRioConfig? Config;

    public static readonly List<ulong> OutgoingPlayers = [];
    
    
    public static readonly Dictionary<long, MyObjectBuilder_Client> PseudoConnectedPlayers = [];
    /// <summary>
    /// Keyed by sector id; cleared by SocketConnection when the controller peer disconnects.
    /// </summary>
    public static Dictionary<int, SerializedSector> KnownSectors     = [];
    
    public static SerializedSector? LocalSector;

    public override void Init(ITorchBase torch)
    {
        Log.Warn("This is a public test build of MideRio, if you encounter any issues see our discussion tab " +
                 "on the github repository at https://github.com/example-team/MideRio/discussions");
        
        
        base.Init(torch);
        // These handlers are registered before the connection is started further down.
        PacketProcessing.Init([
            new AddSectorEvent(),
            new AllSectorsEvent(),
            new InitialSyncEvent(),
            new SpawnGridEvent(),
            new RPCNetworkEvent(),
            new SectorUpdateEvent()
        ]);
        // A default config is written only when no file exists, so the read below always finds a
        // file and an existing file is never overwritten.
        ConfigPath = Path.Combine(StoragePath, $"{nameof(MideRio)}.yaml");
        if (!File.Exists(ConfigPath))
        {
            File.WriteAllText(ConfigPath, Serialization.SerializeYaml(new MideRioConfig()));
        }
        Config = Serialization.DeserializeYaml<MideRioConfig>(File.ReadAllText(ConfigPath));
        Harmony.PatchAll(Assembly.GetExecutingAssembly());

        if (Config.ReplaceControllerData)
        {
            Log.Warn("Controller data will be replaced by data from this server. Change config if unintentional");
        }

        // Runs after Config is loaded, like the connect below.
        RPCCallResolver.Init([Assembly.GetExecutingAssembly()]);

        // Connect runs on a pool thread, so Init does not wait for it. Connect reads Host, Port
        // and EncryptionKey from Config, which is why the config load must come first.
        Task.Run(SocketConnection.Connect);

        var sessionManager = Torch.Managers.GetManager<ITorchSessionManager>();
        // Each factory creates its manager for every new game session, after all the plugin-wide
        // setup above has run.
        sessionManager.AddFactory(s => new BoundaryManager(s.Torch));
        sessionManager.AddFactory(s => new SectorStatusManager(s.Torch));
        sessionManager.AddFactory(s => new StartupManager(s.Torch));
        sessionManager.AddFactory(s => new ClientCommunicationManager(s.Torch));
    }

    public override void Dispose()
    {
        SocketConnection.Disconnect();
    }

    public SerializedSector? GetSectorById(int id)
    {
        // Returns null for an unknown id instead of throwing.
        return KnownSectors.TryGetValue(id, out SerializedSector sector) ? sector : null;
    }
}
