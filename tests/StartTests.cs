/*
 * Checks startup end to end against the shared fixture. This covers patches and managers in place,
 * the sector registered and registering again after a controller restart, positions answered by
 * SectorTree, world data pushed to and loaded from the controller, status updates in both
 * directions, and commands. One test instead starts a separate Torch.Server process in an empty
 * folder. The restart test replaces the fixture's Controller and Other, so tests after it use the
 * new ones, while PushedData and the other constructor-time values stay from the first start.
 */
using System.Diagnostics;
using System.Text.Json;
using HarmonyLib;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Tests.Harness;
using MideRio.Torch;
using MideRio.Torch.Managers;
using MideRio.Torch.Utils;
using Sandbox;
using Sandbox.Engine.Networking;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Sandbox.Game.World;
using Torch.Commands;
using Torch.Managers.PatchManager;
using VRage.Game;
using VRageMath;
using Xunit;

namespace MideRio.Tests;

// Plugin start, sectors, startup sync, sector status, controller commands.
[Collection("sector")]
public class StartTests(SectorFixture fixture)
{
    [Fact]
    public void TheStartWritesTheDefaultConfigIntoAnEmptyInstanceFolder()
    {
        var dir = Directory.CreateTempSubdirectory("miderio-start-").FullName;
        var config = Path.Combine(dir, "Instance", "MideRio.yaml");
        var start = Path.Combine(AppContext.BaseDirectory, "Torch.Server.dll");
        // A separate dotnet process runs the server with a fresh instance folder and the stub
        // world, so the plugin finds no config there.
        using var process = Process.Start(new ProcessStartInfo("dotnet", [start, Path.Combine(dir, "Instance"), Path.Combine(SectorFixture.Root, "stubs", "World")])
            { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        try
        {
            // Allows up to 30 s, as the process starts from scratch.
            Wait.Until(() => File.Exists(config), "the default MideRio.yaml", 30);
            // The file can exist before it is fully written, so the pause lets the write finish
            // before parsing.
            Thread.Sleep(200);
            var written = Serialization.DeserializeYaml<MideRioConfig>(File.ReadAllText(config))!;
            Assert.Equal((4725, "Controller key goes here", "127.0.0.1"), (written.Port, written.EncryptionKey, written.Host));
        }
        finally
        {
            // Kill(true) ends the whole process tree, including when an assertion failed.
            process.Kill(true);
        }
    }

    [Fact]
    public void ThePluginStartsWithItsPatchesManagersAndConnection()
    {
        // Gathers the declaring type of every prefix, postfix and transpiler currently applied.
        var patchClasses = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(i => i!.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers))
            .Select(p => p.PatchMethod.DeclaringType).ToHashSet();
        // Every plugin type marked as a Harmony patch or a patch shim must own at least one
        // applied patch.
        foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false) || t.IsDefined(typeof(PatchShimAttribute), false)))
            Assert.Contains(type, patchClasses);

        var managers = fixture.Torch.CurrentSession.Managers;
        Assert.NotNull(managers.GetManager<BoundaryManager>());
        Assert.NotNull(managers.GetManager<SectorStatusManager>());
        Assert.NotNull(managers.GetManager<ClientCommunicationManager>());
        // The plugin is expected to have added this id to the session manager's OverrideMods.
        Assert.Contains(3351391303ul, fixture.Torch.SessionManager.OverrideMods);
        Assert.True(fixture.Controller.Sectors[1].Online);
    }

    [Fact]
    public void TheSectorConnectsAgainAfterTheControllerRestarts()
    {
        // The same port is reused because the plugin's YAML still points at it.
        var port = fixture.Controller.LocalPort;
        fixture.Controller.Stop();
        fixture.Other.Dispose();
        // With both connections gone, the plugin must forget every known sector.
        Wait.Until(() => Plugin.KnownSectors.Count == 0, "the sectors forgotten");
        // The new controller and sector are stored in the fixture, so Dispose and later tests use
        // them.
        fixture.Controller = new MideRio.Controller.SectorController(port, SectorFixture.Key);
        fixture.Controller.Start();
        fixture.Other = fixture.NewOtherSector();
        // 30 s leaves time for the plugin to reconnect.
        Wait.Until(() => fixture.Controller.Sectors.TryGetValue(1, out var s) && s.Online, "sector 1 registered again", 30);
        Wait.Until(() => Plugin.KnownSectors.ContainsKey(2) && Plugin.LocalSector?.SectorId == 1, "the sectors known again", 30);
    }

    [Fact]
    public void SectorsAreKnownAndTheTreeAnswersPositions()
    {
        Assert.Equal(1, Plugin.LocalSector!.SectorId);
        // Sector 2 spans X 50000 to 150000, so 110000 falls inside it, while -5000 lies outside it
        // and resolves to sector 1.
        Assert.Equal(2, SectorTree.GetSector(new Vector3D(110000, 0, 0))!.SectorId);
        Assert.Equal(1, SectorTree.GetSector(new Vector3D(-5000, 0, 0))!.SectorId);

        using var third = fixture.NewOtherSector(3);
        Wait.Until(() => Plugin.KnownSectors.ContainsKey(3), "sector 3 added");
        // Sector 3, centered at 200000 with radius 50000, covers 190000; disposing it at the end
        // of the test takes it offline.
        Assert.Equal(3, SectorTree.GetSector(new Vector3D(190000, 0, 0))!.SectorId);
    }

    [Fact]
    public void TheWorldsDataIsPushedToTheControllerAndLoadedBack()
    {
        // Compared against the copied stub world: three players, one identity, faction, GPS entry,
        // planet and ban, and two bank accounts.
        var data = fixture.PushedData;
        Assert.Equal(3, data.Players!.Count);
        Assert.Equal("Trader Bot", Assert.Single(data.Identities!).Name);
        Assert.Equal("SPC", Assert.Single(data.Factions!).Tag);
        Assert.Equal(2, data.BankAccounts!.Count);
        Assert.Equal("Home", Assert.Single(data.GpsEntries!).Gps.Name);
        Assert.Equal(SectorFixture.Mallory, (ulong)Assert.Single(data.Bans!).Target!.PlayerId);
        Assert.Equal("Alien", Assert.Single(data.Planets!).SubtypeName);
        Assert.Contains(SectorFixture.Mallory, fixture.BannedAtStart);
        // After pushing, the plugin has set replaceControllerData to false in the YAML.
        Assert.Contains("replaceControllerData: false", File.ReadAllText(Path.Combine(fixture.InstancePath, "MideRio.yaml")));

        fixture.OnGame(() =>
        {
            Assert.Equal("Alice", MySession.Static.Players.TryGetIdentity((long)SectorFixture.Alice)!.DisplayName);
            Assert.Equal(("SPC", (WorkshopId?)null), (MySession.Static.Factions[1001].Tag, MySession.Static.Factions[1001].FactionIconWorkshopId));
            Assert.Equal(10000, MyBankingSystem.Static.m_accounts[(long)SectorFixture.Alice].Balance);
            // Slot 2 of the toolbar must be filled.
            Assert.NotNull(MySession.Static.Toolbars.TryGetPlayerToolbar(new(SectorFixture.Bob))!.m_items[2]);
                        // The elapsed game time must match the time since the controller's first
                        // start, within one minute either way.
                        Assert.InRange(MySession.Static.ElapsedGameTime, DateTime.Now - fixture.ControllerStartupTime - TimeSpan.FromMinutes(1), DateTime.Now - fixture.ControllerStartupTime + TimeSpan.FromMinutes(1));
        });
    }

    [Fact]
    public void SimSpeedReadinessAndPlayerCountReachTheOtherSectors()
    {
        // This sector's own status update must carry its id and a sim speed between 0 and 1.
        var update = JsonSerializer.Deserialize<SectorUpdatePacket>(fixture.Other.WaitFor(PacketOperation.UpdateSector).Payload)!;
        Assert.Equal(1, update.SectorId);
        Assert.InRange(update.SimSpeed, 0f, 1f);

        fixture.Other.Send(PacketOperation.UpdateSector, JsonSerializer.SerializeToUtf8Bytes(new SectorUpdatePacket { SectorId = 2, SimSpeed = 0.5f }));
        Wait.Until(() => Plugin.KnownSectors[2].SimSpeed == 0.5f, "sector 2's sim speed");

        // SectorReady from sector 2 carries the steam id the plugin stores for that sector.
        fixture.Other.SendRpc(RPCCalleeCodes.SectorReady, 123ul);
        Wait.Until(() => Plugin.KnownSectors[2].SteamId == 123, "sector 2 ready");

        fixture.Other.SendRpc(RPCCalleeCodesPlayerID.UserJoined, 555L, "Carol");
        // A remote player joining counts toward the game server's bot player count.
        Wait.Until(() => Sandbox.Engine.Networking.MyGameService.GameServer.BotPlayerCount == 1, "the player count");
        // The player leaves again afterwards.
        fixture.Other.SendRpc(RPCCalleeCodesPlayerID.UserLeft, 555L, 2);

        using var third = fixture.NewOtherSector(3);
        Wait.Until(() => Plugin.KnownSectors.TryGetValue(3, out var s) && s.Online, "sector 3 online");
        third.Dispose();
        // Disposing sector 3 must mark it offline within 20 s.
        Wait.Until(() => !Plugin.KnownSectors[3].Online, "sector 3 offline", 20);
    }

    [Fact]
    public void TheControllerGetsTheCommandsAndRunsOneOnTheSector()
    {
        // The controller holds this sector's command list, in which restart takes a single boolean
        // argument named save.
        var restart = fixture.Commands.Single(c => c.Path == "restart");
        Assert.Equal(new SectorCommandArgument("save", SectorCommandArgumentType.Boolean, true), Assert.Single(restart.Arguments));

        // Sends call 5008 to sector 1 with the arguments save and t1.
        fixture.Controller.HandleConsoleLine("""1 5008 ["save", "t1"]""");
        // Either of the two log forms counts as the command's answer.
        Wait.Until(() => fixture.Controller.Log.Any(l => l.Contains("[\"t1\"]") || l.Contains("[t1]: Requesting save from sector controller")), "the command's answer");
    }
}
