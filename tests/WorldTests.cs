/*
 * Covers behaviour that spans the whole world. Saves and restarts must go through the sector
 * controller, and the saved checkpoint holds none of the shared state. A mod's NexusAPI calls are
 * answered and forwarded by the plugin. Planets from other sectors add gravity only, while
 * controller planets become real entities. World rules keep pirates out, keep stations to their
 * sector and keep the server unlisted when listing is off. Join and spawn packets reach the client
 * mod. Tests that change config, bans or game time restore them in finally blocks.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Tests.Harness;
using MideRio.Torch;
using MideRio.Torch.Managers;
using MideRio.Torch.Patches;
using MideRio.Torch.StartupSync.Processors;
using Sandbox;
using Sandbox.Engine.Multiplayer;
using Sandbox.Engine.Networking;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Planet;
using Sandbox.Game.GameSystems;
using Sandbox.Game.SessionComponents;
using Sandbox.Game.World;
using Sandbox.Game.World.Generator;
using Sandbox.ModAPI;
using Torch.Patches;
using VRage;
using VRage.Game;
using VRage.Game.ObjectBuilders.Components.BankingAndCurrency;
using VRageMath;
using Xunit;

namespace MideRio.Tests;

// A mod's Nexus API class: the plugin redirects these methods when the mod's assembly is added.
public class NexusAPI
{
    /// <summary>
    /// Its value, 4242, becomes the mod id argument of forwarded cross-server messages and the id
    /// of the message handler registered later.
    /// </summary>
    public ushort CrossServerModID = 4242;
    /// <summary>
    /// NoInlining keeps each call a real call into the method, which a runtime redirect of that
    /// method needs. The tests assert results that differ from these bodies, such as true here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsRunningNexus() => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsPlayerOnline(long identityId) => true;
    [MethodImpl(MethodImplOptions.NoInlining)] public static List<object[]> GetSectorsObject() => [];
    [MethodImpl(MethodImplOptions.NoInlining)] public static List<object[]> GetAllOnlineServersObject() => [];
    [MethodImpl(MethodImplOptions.NoInlining)] public static object[] GetThisServerObject() => [];
    /// <summary>
    /// The body returns -7; the test expects the redirected call to return 2.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public static int GetServerIDFromPosition(Vector3D position) => -7;
    [MethodImpl(MethodImplOptions.NoInlining)] public static bool IsServerOnline(int id) => false;
    [MethodImpl(MethodImplOptions.NoInlining)] public static void SendChatMessageToDiscord(ulong channelId, string author, string message) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SendEmbedMessageToDiscord(ulong channelId, string embedTitle, string embedMsg, string embedFooter, string? embedColor = null) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SendMessageToServer(int serverId, byte[] message) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SendMessageToAllServers(byte[] message) { }
}

// Saves and restarts, the Nexus API, planets, world rules, client communication.
[Collection("sector")]
public class WorldTests(SectorFixture fixture)
{
    private static int Count(IEnumerable<string> log, string start) => log.Count(l => l.StartsWith(start));

    /// <summary>
    /// Waits for an RPC packet with the given id that also passes match, then deserializes that
    /// payload once more to return it.
    /// </summary>
    private RPCCall WaitForRpc(uint id, Func<RPCCall, bool> match) => RPCCallResolver.DeserializeRPCCall(fixture.Other.WaitFor(PacketOperation.RPC,
        p => RPCCallResolver.DeserializeRPCCall(p.Payload) is var c && c.Id == id && match(c)).Payload);

    [Fact]
    public void SavesAndRestartsAreOrderedByTheController()
    {
        // A copy of the ban list is taken so the finally block can add back any entries the save
        // or restart removed.
        var banned = fixture.OnGame(() => MySandboxGame.ConfigDedicated.Banned.ToList());
        try
        {
            // A direct save is expected to be refused, since saves have to be ordered by the
            // controller.
            Assert.False(fixture.OnGame(() => MySession.Static.Save()));
            // Baseline counts, so later checks look only at the lines this test adds.
            var (saves, requests) = (Count(MyGameLog.Sent, "world saved to"), Count(fixture.Controller.Log, "Save requested by 1"));

            Assert.Contains("Requesting save from sector controller", fixture.Torch.RunConsoleLine("!save"));
            Wait.Until(() => Count(MyGameLog.Sent, "world saved to") == saves + 1, "the ordered save");
            Assert.Equal(requests + 1, Count(fixture.Controller.Log, "Save requested by 1"));
            // Sector 2 is expected to receive the Save RPC as well.
            fixture.Other.WaitForRpc(RPCCalleeCodes.Save);
            // The checkpoint written to disk is expected to hold no identities, players, factions,
            // GPS entries or bank accounts, and sector 0 no objects.
            var checkpoint = MyLocalCache.LoadCheckpoint(fixture.WorldPath, out _);
            Assert.Empty(checkpoint.Identities);
            Assert.Empty(checkpoint.AllPlayersData.Dictionary);
            Assert.Empty(checkpoint.Factions.Factions);
            Assert.Empty(checkpoint.Gps.Dictionary);
            Assert.Empty(checkpoint.SessionComponents.OfType<MyObjectBuilder_BankingSystem>().Single().Accounts);
            Assert.Empty(MyLocalCache.LoadSector(fixture.WorldPath, Vector3I.Zero, true, out _, out _).SectorObjects);

            // A physics-triggered save also has to go through the controller, so the controller
            // log count rises again.
            fixture.OnGame(() => PhysicsMemoryPatch.PrefixPhysics());
            Wait.Until(() => Count(MyGameLog.Sent, "world saved to") == saves + 2, "the save asked for by the physics");
            Assert.Equal(requests + 2, Count(fixture.Controller.Log, "Save requested by 1"));

            Assert.Contains("Requesting restart from sector controller", fixture.Torch.RunConsoleLine("!restart"));
            Wait.Until(() => fixture.Controller.Log.Any(l => l.StartsWith("RPC 5013 from 1 kept")), "the restart request");
        }
        finally
        {
            // Only bans missing from the current list are added back, so entries are not
            // duplicated.
            fixture.OnGame(() => MySandboxGame.ConfigDedicated.Banned.AddRange(banned.Except(MySandboxGame.ConfigDedicated.Banned)));
        }
    }

    [Fact]
    public void AModsNexusApiIsAnsweredByThePlugin()
    {
        // Adding the assembly is what makes the plugin redirect the NexusAPI methods.
        MyScriptManager.Static.AddAssembly(typeof(NexusAPI).Assembly);
        fixture.OnGame(() =>
        {
            Assert.True(NexusAPI.IsRunningNexus());
            Assert.False(NexusAPI.IsPlayerOnline((long)SectorFixture.Mallory));
            // Index 0 holds the name, 2 the port and 6 the sector id, as these assertions read
            // them.
            Assert.Contains(NexusAPI.GetSectorsObject(), s => (string)s[0] == "Sector 2" && (int)s[2] == 27022 && (int)s[6] == 2);
            Assert.Contains(NexusAPI.GetAllOnlineServersObject(), s => (int)s[1] == 2);
            Assert.Equal(("Sector One", 1), ((string)NexusAPI.GetThisServerObject()[0], (int)NexusAPI.GetThisServerObject()[1]));
            Assert.Equal(2, NexusAPI.GetServerIDFromPosition(new Vector3D(110000, 0, 0)));
            Assert.True(NexusAPI.IsServerOnline(2));
            Assert.False(NexusAPI.IsServerOnline(99));
        });

        var api = new NexusAPI();
        api.SendMessageToServer(2, Encoding.UTF8.GetBytes("to two"));
        api.SendMessageToAllServers(Encoding.UTF8.GetBytes("to all"));
        foreach (var text in new[] { "to two", "to all" })
        {
            // Argument 0 is the sending sector (1), argument 1 the mod id (4242) and argument 2
            // the message text.
            var call = WaitForRpc(RPCCalleeCodes.NexusCrossServerMessage, c => c.Arguments[2]!.GetValue<string>() == text);
            Assert.Equal((1, 4242), (call.Arguments[0]!.GetValue<int>(), call.Arguments[1]!.GetValue<int>()));
        }

        var received = new ConcurrentQueue<(ushort, string)>();
        // Incoming cross-server messages are expected to reach handlers registered under the mod
        // id.
        MyAPIGateway.Multiplayer.RegisterSecureMessageHandler(4242, (id, data, _, _) => received.Enqueue((id, Encoding.UTF8.GetString(data))));
        fixture.Other.SendRpc(RPCCalleeCodes.NexusCrossServerMessage, 2, (ushort)4242, "from two");
        Wait.Until(() => received.Contains(((ushort)4242, "from two")), "the message from sector 2");

        NexusAPI.SendChatMessageToDiscord(77, "Bot", "hello discord");
        NexusAPI.SendEmbedMessageToDiscord(77, "Title", "embedded", "footer");
        // Both Discord calls are expected as RPCs 5006 and 5010 that the controller logs as kept.
        Wait.Until(() => fixture.Controller.Log.Any(l => l.StartsWith("RPC 5006 from 1 kept") && l.Contains("hello discord")), "the Discord message");
        Wait.Until(() => fixture.Controller.Log.Any(l => l.StartsWith("RPC 5010 from 1 kept") && l.Contains("embedded")), "the Discord embed");
    }

    [Fact]
    public void PlanetsOfOtherSectorsPullOnlyAndControllerPlanetsAreCreated()
    {
        var builder = new MyObjectBuilder_Planet
        {
            EntityId = 5999, StorageName = "Far-5999", PlanetGenerator = "Alien", Seed = 3, Radius = 20000, MinimumSurfaceRadius = 19000,
            MaximumHillRadius = 21000, GravityFalloff = 7, SurfaceGravity = 1.1f,
            PositionAndOrientation = new MyPositionAndOrientation(new Vector3D(130000, 0, 35000), new Vector3(0, 0, -1), new Vector3(0, 1, 0)),
        };
        // near lies 56500 − 35000 = 21500 m from the planet centre, just outside the 21000 m
        // maximum hill radius. It has no gravity before loading and gravity after.
        var near = new Vector3D(130000, 0, 56500);
        fixture.OnGame(() =>
        {
            Assert.False(MyGravityProviderSystem.IsPositionInNaturalGravity(near));
            bool success = false;
            try
            {
                // LoadEntity returns null and reports success, and no entity 5999 exists. The
                // planet only adds gravity and stays in the planet builder list.
                Assert.Null(MyEntities.LoadEntity(builder, ref success));
                Assert.True(success);
                Assert.False(MyEntities.EntityExists(5999));
                Assert.True(MyGravityProviderSystem.IsPositionInNaturalGravity(near));
                Assert.Contains(builder, MySession.Static.GetPlanetObjectBuilders());
            }
            finally
            {
                // Removes the fake gravity generators and the fake builder so later tests see no
                // planet.
                MyGravityProviderSystem.m_naturalGravityGenerators.RemoveAll(g => g is PlanetPatches.FakePlanet);
                PlanetPatches.FakePlanetBuilders.Remove(builder);
            }
        });

        fixture.OnGame(() =>
        {
            var processor = Torch.StartupSync.StartupSync.Processors.OfType<PlanetProcessor>().Single();
            processor.Load(new MyObjectBuilder_Checkpoint(), new SyncData { Planets = [
                new Planet { PlanetId = 5001, Name = "Alien-5001", SubtypeName = "Alien", Center = new SerializedVector3D { X = 120000 }, Radius = 20000, Seed = 42 },
                new Planet { PlanetId = 5002, Name = "Moon-5002", SubtypeName = "Moon", Center = new SerializedVector3D { X = -200000 }, Radius = 9000, Seed = 7 }] });
            // AfterLoading is a private static delegate, so it is read by reflection.
            var afterLoading = (Action)typeof(MySession).GetField(nameof(MySession.AfterLoading), BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
            // Only the PlanetProcessor's handlers are invoked, so the other subscribers do not run
            // again.
            foreach (var handler in afterLoading.GetInvocationList().Where(d => d.Method.DeclaringType == typeof(PlanetProcessor)))
                handler.DynamicInvoke();
            try
            {
                Assert.Single(MyPlanets.GetPlanets(), p => p.EntityId == 5001);
                var moon = Assert.Single(MyPlanets.GetPlanets(), p => p.EntityId == 5002);
                Assert.Equal(("Moon-5002", -200000.0), (moon.AsteroidName, moon.PositionComp.GetPosition().X));
                // -200000 + 10000 is 10000 m from the moon's centre, 1000 m beyond its 9000
                // radius, yet it is expected to be in natural gravity.
                Assert.True(MyGravityProviderSystem.IsPositionInNaturalGravity(new Vector3D(-200000, 0, 10000)));
            }
            finally
            {
                // The moon entity is removed afterwards.
                if (MyEntities.TryGetEntityById(5002, out var entity)) MyEntities.Remove(entity);
            }
        });
    }

    [Fact]
    public void WorldRulesKeepPiratesOutAndStationsToTheirSector()
    {
        fixture.OnGame(() =>
        {
            Assert.DoesNotContain(MySession.Static.Players.m_allIdentities.Values, i => i.DisplayName == "Space Pirates");
            Assert.DoesNotContain(MySession.Static.Factions.m_factions.Values, f => f.Tag == "SPRT" || f.Name.Contains(" Corp "));
            // Economy faction generation on start is expected to be turned off.
            Assert.False(MySession.Static.SessionComponents.OfType<MySessionComponentEconomy>().Single().GenerateFactionsOnStart);
        });

        var config = Plugin.Config!;
        // The original values are restored in the finally block.
        var (master, listing) = (config.EconomyMasterSector, config.EnableMatchmakingListing);
        fixture.OnGame(() =>
        {
            var faction = MySession.Static.Factions[1001];
            var local = new MyStation(9001, new Vector3D(45000, 0, 0), MyStationTypeEnum.Outpost, faction, "Economy_Outpost", 123456, new Vector3(0, 1, 0), new Vector3(0, 0, -1), true);
            var remote = new MyStation(9002, new Vector3D(55000, 0, 0), MyStationTypeEnum.Outpost, faction, "Economy_Outpost", null, new Vector3(0, 1, 0), new Vector3(0, 0, -1), true);
            try
            {
                faction.m_stations[9001] = local;
                faction.m_stations[9002] = remote;
                config.EconomyMasterSector = false;
                MySession.Static.SessionComponents.OfType<MySessionComponentEconomy>().Single().UpdateStations();
                // On a sector that is not the economy master, UpdateStations is expected to leave
                // the local station with StationEntityId 0 and no store items.
                Assert.Equal(0, local.StationEntityId);
                Assert.Empty(local.StoreItems);

                var cell = MySession.Static.WorldGenerator.StationGenerator.GenerateProceduralCell(new Vector3I(2, 0, 0));
                // The generated cell holds exactly one object, the local station, so the station
                // at 55000 is not placed there.
                Assert.Same(local, Assert.Single(cell.m_objects).UserData);

                config.EnableMatchmakingListing = false;
                // With listing off, UpdateSteamServerData is expected to leave this preset
                // ServerData untouched.
                MyGameService.GameServer.ServerData = "unlisted";
                ((MyDedicatedServerBase)MyMultiplayer.Static).UpdateSteamServerData();
                Assert.Equal("unlisted", MyGameService.GameServer.ServerData);
            }
            finally
            {
                (config.EconomyMasterSector, config.EnableMatchmakingListing) = (master, listing);
                // Both stations are removed, and the server data is updated again under the
                // restored config.
                faction.m_stations.Remove(9001);
                faction.m_stations.Remove(9002);
                ((MyDedicatedServerBase)MyMultiplayer.Static).UpdateSteamServerData();
            }
        });
    }

    [Fact]
    public void TheClientModIsAddedAndGetsJoinAndSpawnPackets()
    {
        // The client mod's id is expected among the session's override mods.
        Assert.Contains(3351391303ul, fixture.Torch.SessionManager.OverrideMods);
        // Mod messages to Bob are logged with this prefix, followed by the packet in Base64.
        var prefix = $"mod message 50611 to {SectorFixture.Bob}: ";
        var sent = Count(MyGameLog.Sent, prefix);
        fixture.OnGame(() =>
        {
            ClientCommunicationManager.SendJoinPacket("127.0.0.1:27022", SectorFixture.Bob);
            ClientCommunicationManager.SendSpawnPacket(new MyObjectBuilder_CubeGrid { EntityId = 4242, DisplayName = "Courier" }, SectorFixture.Bob);
        });
        // Only lines added after the baseline count are decoded. The join packet is expected first
        // and the spawn packet second.
        var packets = MyGameLog.Sent.Where(l => l.StartsWith(prefix)).Skip(sent)
            .Select(l => MyAPIGateway.Utilities.SerializeFromBinary<BasePacket>(Convert.FromBase64String(l[prefix.Length..]))).ToList();
        Assert.Equal("127.0.0.1:27022", Assert.IsType<JoinServerPacket>(packets[0]).ConnectionString);
        Assert.Equal("Courier", Assert.IsType<CrossSectorSpawnPacket>(packets[1]).Grid.DisplayName);
    }
}
