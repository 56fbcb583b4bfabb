/*
 * Builds the shared setup once for the "sector" collection. It starts a controller on a port
 * chosen at start, connects the fake sector 2 to it, prepares a temporary instance and world
 * folder, and starts the plugin inside Torch against them. The constructor then waits in a fixed
 * order: sector 2 answered by the controller, the ready call, the local sector known, and the
 * command list received. This way each test starts on a settled system. OnGame runs work on the
 * game thread and blocks until it is done, and Dispose stops the parts again.
 */
using System.Runtime.CompilerServices;
using MideRio.Controller;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using Sandbox;
using Torch;
using Xunit;

namespace MideRio.Tests.Harness;

/// <summary>
/// xUnit gives every test class in the "sector" collection this one fixture instance and does not
/// run those classes in parallel with each other.
/// </summary>
[CollectionDefinition("sector")]
public class SectorCollection : ICollectionFixture<SectorFixture>;

// The plugin in the Torch stand-in on a copy of the sample world (sector 1, the universe around sector 2),
// the controller stand-in on a free loopback port, and sector 2 played by the test's own peer.
public sealed class SectorFixture : IDisposable
{
    public const string Key = "test key";
    public const ulong Alice = 76561198000000001, Bob = 76561198000000002, Mallory = 76561198000000099;
    public static readonly string Root = FindRoot();
    public SectorController Controller;
    public FakeSector Other;
    public readonly TorchBase Torch;
    public readonly string InstancePath, WorldPath;
    public readonly SyncData PushedData;
    public readonly List<ulong> BannedAtStart;
    public readonly List<SectorCommand> Commands;
    public readonly DateTime ControllerStartupTime;

    public SectorFixture()
    {
        // Port 0 lets the controller take a free port, and LocalPort is read afterwards for sector
        // 2 and for the YAML.
        Controller = new SectorController(0, Key);
        Controller.Start();
        Other = NewOtherSector();
        // Waiting for the AllSectors packet makes sure the controller has answered sector 2's
        // connection before the plugin starts.
        Other.WaitFor(PacketOperation.AllSectors);

        var dir = Directory.CreateTempSubdirectory("miderio-").FullName;
        InstancePath = Path.Combine(dir, "Instance");
        WorldPath = Path.Combine(dir, "World");
        Directory.CreateDirectory(InstancePath);
        Directory.CreateDirectory(WorldPath);
        // Only the top-level files of the stub world are copied, since GetFiles does not recurse.
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "stubs", "World")))
            File.Copy(file, Path.Combine(WorldPath, Path.GetFileName(file)));
        // With replaceControllerData true the sector pushes its world data at start; a test checks
        // that the value is afterwards written back as false.
        File.WriteAllText(Path.Combine(InstancePath, "MideRio.yaml"), $"""
            port: {Controller.LocalPort}
            encryptionKey: {Key}
            sectorName: Sector One
            sectorId: 1
            sectorRadius: 1000000
            sectorGroup: A
            connectionAddress: 127.0.0.1:27016
            replaceControllerData: true
            economyMasterSector: true
            """);

        Torch = new TorchBase(InstancePath, WorldPath);
        Torch.LoadPlugin(typeof(MideRio.Torch.Plugin));
        Torch.Start();
        // Read right after Start, so this holds the data the plugin pushed before any test has
        // changed the controller.
        PushedData = Controller.SyncData;
        BannedAtStart = OnGame(() => MySandboxGame.ConfigDedicated.Banned.ToList());
        // The ready call, the local sector and the command list are awaited in turn, and the tests
        // rely on all three.
        Other.WaitForRpc(MideRio.RPC.RPCCalleeCodes.SectorReady);
        Wait.Until(() => MideRio.Torch.Plugin.LocalSector != null, "the local sector");
        Commands = Wait.For(() => Controller.Commands.GetValueOrDefault(1), "the command list");
        ControllerStartupTime = Controller.StartupTime;
    }

    /// <summary>
    /// Places the sector on the X axis at 100000 × (id − 1) with radius 50000, so id 2 spans 50000
    /// to 150000 and id 3 spans 150000 to 250000. Its connection string ends in 2702 followed by
    /// the id, for example 27022.
    /// </summary>
    public FakeSector NewOtherSector(int id = 2) => new(Controller.LocalPort, Key, new SerializedSector
    {
        SectorId = id, Nickname = $"Sector {id}", ConnectionString = $"127.0.0.1:2702{id}", SectorGroup = "A",
        SectorCenter = new SerializedVector3D { X = 100000 * (id - 1) }, SectorRadius = 50000, Online = true,
    });

    // Runs on the game thread and waits for it.
    public void OnGame(Action action) => Torch.InvokeAsync(action).GetAwaiter().GetResult();

    /// <summary>
    /// The result is captured by the closure. GetResult rethrows the game thread's exception, so a
    /// failed assert inside the function still fails the test.
    /// </summary>
    public T OnGame<T>(Func<T> func)
    {
        T result = default!;
        OnGame(() => { result = func(); });
        return result;
    }

    /// <summary>
    /// CallerFilePath fills source with this file's path at compile time. Parent folders are then
    /// walked until one holds MideRio.sln, and running out of parents throws.
    /// </summary>
    private static string FindRoot([CallerFilePath] string source = "")
    {
        var dir = source;
        while (!File.Exists(Path.Combine(dir, "MideRio.sln")))
            dir = Path.GetDirectoryName(dir) ?? throw new DirectoryNotFoundException("MideRio.sln");
        return dir;
    }

    /// <summary>
    /// Stops the parts in reverse order of their setup in the constructor, with Torch first and the
    /// controller last.
    /// </summary>
    public void Dispose()
    {
        Torch.Stop();
        Other.Dispose();
        Controller.Stop();
    }
}
