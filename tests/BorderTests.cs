/*
 * xUnit tests that drive one sector's game through the shared SectorFixture and check what it does
 * towards a second, simulated sector reached through fixture.Other. Each test joins players
 * through the multiplayer calls, places characters or grids on the game thread with
 * fixture.OnGame, and then polls with Wait until the expected notification, join message, RPC or
 * packet shows up in MyGameLog.Sent, ModCommunication.Sent or fixture.Other.Received. The private
 * helpers at the end turn those logs back into typed values, filtered by player or RPC id. Tests
 * end with Leave, and each uses its own offsets from P, so players left behind by one test are not
 * mistaken for another's.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Tests.Harness;
using MideRio.Torch;
using MideRio.Torch.Compatability;
using MideRio.Torch.Utils;
using Sandbox;
using Sandbox.Common.ObjectBuilders;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.GUI;
using SpaceEngineers.Game.ModAPI.Ingame;
using SpaceEngineers.Game.World;
using Torch.Managers;
using Torch.Mod;
using Torch.Mod.Messages;
using VRage;
using VRage.Game;
using VRage.Network;
using VRageMath;
using Xunit;
using static MideRio.RPC.RPCCalleeCodesPlayerID;

namespace MideRio.Tests;

// Borders, transfers and cross-sector respawn. Sector 2 spans x 50000..150000 (y = z = 0).
[Collection("sector")]
public class BorderTests(SectorFixture fixture)
{
    /// <summary>
    /// Base Steam id; every player here is P plus a small offset unique to its test.
    /// </summary>
    private const ulong P = 76561198000007000;
    /// <summary>
    /// The address that join and transfer messages must carry for sector 2.
    /// </summary>
    private const string Sector2 = "127.0.0.1:27022";

    [Fact]
    public void PlayersNearABorderAreWarned()
    {
        Join(P + 1, "Warned");
        // Sector 7 exists only while the using block lasts; the wait below indexes
        // KnownSectors[7], so the plugin must keep the entry after disposal and only mark it
        // offline.
        using (fixture.NewOtherSector(7))
            Wait.Until(() => Plugin.KnownSectors.ContainsKey(7), "sector 7 added");
        // The extra argument of 20 gives this wait a longer limit than the default used elsewhere.
        Wait.Until(() => !Plugin.KnownSectors[7].Online, "sector 7 offline", 20);

        // x 49500 is 500 short of sector 2's start, close enough to trigger the countdown warning.
        Spawn(P + 1, new(49500, 0, 0), default);
        Wait.Until(() => Notices(P + 1).Any(l => l.Contains("Transferring to Sector 2 in ")), "the transfer warning");
        // By now sector 7 is known but offline, so reaching this position must give the offline
        // warning instead of a transfer.
        Move(P + 1, new(650500, 0, 0));
        Wait.Until(() => Notices(P + 1).Any(l => l.Contains("Sector Sector 7 is offline!")), "the offline warning");

        // Config is shared by all tests in the collection, so the old value is kept and restored
        // in the finally block even if an assertion fails.
        var display = Plugin.Config!.DisplayTransferWarningMessage;
        Plugin.Config.DisplayTransferWarningMessage = false;
        try
        {
            // Back near sector 2's border; with the setting off, no notification of any kind may
            // be added in the 700 ms that follow.
            Move(P + 1, new(49400, 0, 0));
            var shown = Notices(P + 1).Count();
            Thread.Sleep(700);
            Assert.Equal(shown, Notices(P + 1).Count());
        }
        finally
        {
            Plugin.Config.DisplayTransferWarningMessage = display;
            Leave(P + 1);
        }
    }

    [Fact]
    public void APlayerCrossingIsSentToTheOtherSector()
    {
        ulong vanilla = P + 2, seamless = P + 3;
        Join(vanilla, "Crosser");
        // As a real sector 2 does for a joining player: its 2002 for the identity comes back, and the identity stays the player's.
        fixture.Other.SendRpc(NewIdentityCreation, PlayerTests.Identity((long)vanilla, "Crosser"), false, true);
        Wait.Until(() => MyGameLog.Sent.Contains($"new identity: Crosser ({vanilla})"), "sector 2's identity");
        Join(seamless, "Seamer");
        // Joining already sends at least one mod message on channel 2936 to this player; the
        // ProbeResponse sent back on that channel must make the plugin list the player as a
        // Seamless user.
        Assert.NotEmpty(ModMessages(seamless));
        As(seamless, () => MyModAPIHelper.MyMultiplayer.HandleMessage(2936,
            MyAPIGateway.Utilities.SerializeToBinary(new SeamlessMessage { Type = SeamlessMessageType.ProbeResponse })));
        Assert.Contains(seamless, SeamlessImplementation.SeamlessUsers);

        // Ten units short of the border at 100 units per second on x: each game update moves it
        // 100 / 60 ≈ 1.67 units, so it crosses after six updates.
        var character = Spawn(vanilla, new(49990, 0, 100), new(100, 0, 0));
        Spawn(seamless, new(49990, 0, 200), new(100, 0, 0));
        var call = WaitForRpc(SpawnCharacter, a => a[0]!.GetValue<ulong>() == vanilla);
        // The second argument of the SpawnCharacter call is the character's builder in binary
        // form.
        var ob = MyAPIGateway.Utilities.SerializeFromBinary<MyObjectBuilder_Character>(call.Arguments[1].Deserialize<byte[]>()!);
        Assert.Equal("Crosser", ob.DisplayName);
        // The builder sent to sector 2 must lie 99.9 to 100.1 further along x than the closed
        // character's last position, the same amount as its x velocity.
        Assert.InRange(ob.PositionAndOrientation!.Value.Position.X - character.PositionComp.GetPosition().X, 99.9, 100.1);
        Assert.Equal(Sector2, JoinAddress(vanilla));
        Assert.True(character.Closed);
        Assert.Null(fixture.OnGame(() => Identity(vanilla).Character));
        // After a second more, still exactly one SpawnCharacter for this player, so a crossing is
        // sent once and not repeated on later updates.
        Thread.Sleep(1000);
        Assert.Single(Rpcs(SpawnCharacter), a => a[0]!.GetValue<ulong>() == vanilla);

        // The Seamless user is also spawned at sector 2, but is moved by a Seamless Transfer
        // message with the connection string and gets no JoinServerMessage.
        WaitForRpc(SpawnCharacter, a => a[0]!.GetValue<ulong>() == seamless);
        var transfer = Wait.For(() => ModMessages(seamless).FirstOrDefault(m => m.Type == SeamlessMessageType.Transfer), "the Seamless transfer");
        Assert.Equal(Sector2, transfer.ConnectionString);
        Assert.DoesNotContain(ModCommunication.Sent, m => m.Target == seamless);
        Leave(vanilla);
        Leave(seamless);
    }

    [Fact]
    public void GridsCrossingOrJumpingAreSentWithTheirPilots()
    {
        Join(P + 4, "Pilot");
        // Five units short of the border at 50 units per second, so it crosses after six updates
        // (50 / 60 ≈ 0.83 per update).
        var crossing = AddGrid("Crosser", new(49995, 300, 0), new(50, 0, 0), P + 4);
        var packet = Wait.For(() => SpawnGrids().FirstOrDefault(g => g.Grids.Any(b => Grid(b).DisplayName == "Crosser")), "the crossing grid");
        Assert.Equal((1, 2, 50.0), (packet.SourceSectorId, packet.TargetSectorId, packet.Velocity.X));
        // AddGrid names every cockpit pilot "Pilot", which is also this player's join name.
        Assert.Equal("Pilot", Grid(packet.Grids.Single()).CubeBlocks.OfType<MyObjectBuilder_Cockpit>().Single().Pilot!.DisplayName);
        // The packet lists the pilot by identity id, which is the Steam id cast to long.
        Assert.Equal((long)(P + 4), Assert.Single(packet.ContainingPlayers));
        Assert.True(crossing.Closed);
        Assert.Equal(Sector2, JoinAddress(P + 4));

        var jumping = AddGrid("Jumper", new(-3000, 3000, 0), default, null);
        // PerformJump must close the grid within the same call, since the assertion runs right
        // after it on the game thread.
        fixture.OnGame(() =>
        {
            jumping.JumpSystem.PerformJump(new Vector3D(60000, 3000, 0));
            Assert.True(jumping.Closed);
        });
        Wait.Until(() => SpawnGrids().Any(g => g.Grids.Any(b => Grid(b).DisplayName == "Jumper")), "the jumped grid");
        Leave(P + 4);

        // While this sector doesn't know its own sector, no grid leaves.
        Join(P + 9, "Staying");
        var local = Plugin.LocalSector;
        // LocalSector is cleared on the game thread so no update sees a half-changed state; the
        // grid at x 60000 lies inside sector 2 and would otherwise be sent.
        fixture.OnGame(() => Plugin.LocalSector = null);
        var staying = AddGrid("Stayer", new(60000, 9000, 0), default, P + 9);
        Thread.Sleep(700);
        Assert.False(staying.Closed);
        // The grid is closed before LocalSector comes back, in one game-thread call, so no update
        // can transfer it in between.
        fixture.OnGame(() => { staying.Close(); Plugin.LocalSector = local; });
        Assert.DoesNotContain(ModCommunication.Sent, m => m.Target == P + 9);
        Leave(P + 9);
    }

    [Fact]
    public void AGridFromTheOtherSectorSpawnsHereWithItsPilot()
    {
        ulong pilot = P + 5;
        Join(pilot, "Arriving");
        // Sends a GridTransfer from sector 2 to sector 1 whose grid builder sits at x 60000 while
        // the packet carries position (-20000, -5000, 0) and velocity (0, 0, 5), then waits until
        // a grid of that name exists here.
        MyCubeGrid Arrive(string name, MyObjectBuilder_Cockpit cockpit, params MyObjectBuilder_CubeBlock[] blocks)
        {
            var ob = new MyObjectBuilder_CubeGrid { DisplayName = name, PositionAndOrientation = At(new(60000, 0, 0)), CubeBlocks = [cockpit, ..blocks] };
            fixture.Other.Send(PacketOperation.GridTransfer, JsonSerializer.SerializeToUtf8Bytes(new GridPacket
            {
                Grids = [MyAPIGateway.Utilities.SerializeToBinary(ob)], ContainingPlayers = [cockpit.Pilot!.OwningPlayerIdentityId!.Value], SourceSectorId = 2,
                TargetSectorId = 1, Velocity = new() { Z = 5 }, Position = new() { X = -20000, Y = -5000 },
            }));
            return Wait.For(() => fixture.OnGame(() => MyEntities.GetEntities().OfType<MyCubeGrid>().FirstOrDefault(g => g.DisplayName == name)), $"the arrived grid {name}");
        }

        var grid = Arrive("Arrival", new MyObjectBuilder_Cockpit { Pilot = new() { DisplayName = "Arriving", OwningPlayerIdentityId = (long)pilot } },
            new MyObjectBuilder_LandingGear { IsLocked = true, LockMode = LandingGearMode.Locked, AttachedEntityId = 1 });
        fixture.OnGame(() =>
        {
            // Within 1000 of the packet's position, far from the builder's x 60000, so the
            // packet's position decides where the grid appears.
            Assert.InRange(Vector3D.Distance(grid.PositionComp.GetPosition(), new(-20000, -5000, 0)), 0, 1000);
            Assert.Equal(new Vector3(0, 0, 5), grid.Physics.LinearVelocity);
            // The landing gear sent locked to entity 1 must arrive unlocked and attached to
            // nothing.
            var gear = (MyObjectBuilder_LandingGear)grid.m_blocks.Single(b => b.m_objectBuilder is MyObjectBuilder_LandingGear).m_objectBuilder;
            Assert.Equal((false, LandingGearMode.Unlocked, (long?)null), (gear.IsLocked, gear.LockMode, gear.AttachedEntityId));
            var seat = grid.GetFatBlocks<MyCockpit>().Single();
            // The cockpit's pilot becomes the player's character, seated and alive.
            Assert.Same(seat.Pilot, Identity(pilot).Character);
            Assert.Same(seat, seat.Pilot.IsUsing);
            Assert.False(Identity(pilot).IsDead);
            grid.Close();
        });
        Leave(pilot);

        // A pilot this sector has no identity for doesn't stop the grid.
        var stranger = Arrive("Stranger", new MyObjectBuilder_Cockpit { Pilot = new() { DisplayName = "Nobody", OwningPlayerIdentityId = 7209 } });
        fixture.OnGame(stranger.Close);
    }

    [Fact]
    public void TheControllerTransfersAPlayer()
    {
        Join(P + 6, "Ordered");
        var character = Spawn(P + 6, new(-20000, 9000, 0), default);
        // The line names the player's Steam id and target sector 2 in its JSON array; the other
        // values are taken as they stand.
        fixture.Controller.HandleConsoleLine($"1 2013 [{P + 6}, 2]");
        Assert.Equal(Sector2, JoinAddress(P + 6));
        Wait.Until(() => character.Closed, "the character gone");
        Leave(P + 6);
    }

    [Fact]
    public void RespawnPointsComeFromAllSectorsAndRespawnsElsewhereAreForwarded()
    {
        ulong id = P + 8;
        Join(id, "Respawner");
        // A local clinic owned by this player; AddGrid names its medical room "Clinic Room".
        var clinic = AddGrid("Clinic", new(-30000, 25000, 0), default, null, (long)id);
        var room = clinic.m_blocks.OfType<MyMedicalRoom>().Single().EntityId;
        // A planet at x 110000, which lies in sector 2's range.
        var moon = MyEntities.CreateFromObjectBuilder(new MyObjectBuilder_Planet { PlanetGenerator = "Moon", Radius = 1000, PositionAndOrientation = At(new(110000, 30000, 0)) });
        fixture.OnGame(() => MyEntities.Add(moon));
        As(id, MyGuiScreenMedicals.RefreshRespawnPointsRequest);
        // Asking for respawn points here must forward the request to sector 2, with the player's
        // id first and 1 as the second argument.
        Assert.Equal(1, WaitForRpc(RefreshRespawnPoints, a => a[0]!.GetValue<long>() == (long)id).Arguments[1]!.GetValue<int>());
        fixture.Other.SendRpc(RefreshRespawnPointsResponse, (long)id, new List<RespawnPointInfo> { FarClinic }, 2, 1);
        // Only once sector 2's answer is merged must the last list shown to the player hold both
        // the far and the local point.
        Wait.Until(() => Shown(id).Contains("Far Clinic") && Shown(id).Contains("Clinic Room"), "both sectors' points shown");

        // Request data: the far clinic's grid id as eight bytes followed by the byte 1, sent as if
        // from the player.
        var request = BitConverter.GetBytes(FarClinic.MedicalRoomGridId).Append((byte)1).ToArray();
        fixture.OnGame(() => MyMultiplayer.ReplicationLayer.ReplicableRequest(new MyPacket { Sender = new Endpoint(new EndpointId(id), 0), Data = request }));
        Wait.Until(() => MyGameLog.Sent.Contains($"pending replicables done to {id}"), "the far clinic replicated");

        // A respawn at a point in sector 2 is forwarded as a RespawnRequest, and the player is
        // told to join sector 2.
        Respawn(id, new() { RespawnEntityId = FarClinic.MedicalRoomId });
        WaitForRpc(RespawnRequest, a => a[1]!.GetValue<ulong>() == id && EntityOf(a) == FarClinic.MedicalRoomId);
        Assert.Equal(Sector2, JoinAddress(id));
        Respawn(id, new() { RespawnEntityId = moon.EntityId, RespawnShipId = "RespawnPlanetPod" });
        WaitForRpc(RespawnRequest, a => a[1]!.GetValue<ulong>() == id && EntityOf(a) == moon.EntityId);

        // A respawn at the local room is handled here: the player gets a character and no
        // RespawnRequest for that room reaches sector 2.
        Respawn(id, new() { RespawnEntityId = room });
        Assert.NotNull(fixture.OnGame(() => Identity(id).Character));
        Assert.DoesNotContain(Rpcs(RespawnRequest), a => EntityOf(a) == room);

        // A RespawnRequest arriving from sector 2 is not carried out at once but queued for the
        // player.
        fixture.Other.SendRpc(RespawnRequest, new RespawnMessage { RespawnEntityId = room, ModelName = "Queued" }, id, 1);
        Wait.Until(() => SpawnUtils.RespawnQueue.ContainsKey(id), "the queued respawn");
        // The player's next respawn request uses the queued one, so the character gets the queued
        // model and no respawn screen is raised.
        As(id, () => MySpaceRespawnComponent.RespawnRequest_Implementation(id, 0));
        Assert.Equal("Queued", fixture.OnGame(() => Identity(id).Character.CharacterModel));
        Assert.DoesNotContain($"respawn screen to {id}:0", MyGameLog.Sent);

        // Entities 7201 and 7202, the ids in FarClinic, must exist by now after the replication
        // above, or the indexer throws.
        fixture.OnGame(() => new[] { clinic, moon, MyEntities.m_entities[7201], MyEntities.m_entities[7202] }.ToList().ForEach(e => e.Close()));
        Leave(id);
    }

    /// <summary>
    /// A respawn point at x 110000, inside sector 2; its first two values are the ids closed at the
    /// end of the respawn test.
    /// </summary>
    private static readonly RespawnPointInfo FarClinic = new(7202, 7201, "Far Clinic", 1, 0, new() { X = 110000, Y = 10 }, new() { X = 110000 }, new() { Y = 1 }, new());

    /// <summary>
    /// Places an entity at the position facing -Z with +Y up.
    /// </summary>
    private static MyPositionAndOrientation At(Vector3D position) => new(position, new(0, 0, -1), new(0, 1, 0));

    /// <summary>
    /// The first argument of a RespawnRequest is the whole RespawnMessage as a JSON object.
    /// </summary>
    private static long EntityOf(JsonArray args) => args[0]!["RespawnEntityId"]!.GetValue<long>();

    /// <summary>
    /// Looks the identity up by the Steam id cast to long, so it relies on identity ids equal to
    /// Steam ids, as Spawn and the grid pilots also do.
    /// </summary>
    private static MyIdentity Identity(ulong id) => MySession.Static.Players.TryGetIdentity((long)id)!;

    /// <summary>
    /// Runs the action on the game thread with the player set as the event sender, so handlers that
    /// read MyEventContext see this player as the caller.
    /// </summary>
    private void As(ulong id, Action action) => fixture.OnGame(() =>
    {
        using (MyEventContext.Set(new EndpointId(id), false))
            action();
    });

    /// <summary>
    /// The connection is registered first, then the new-player request is sent as that player.
    /// </summary>
    private void Join(ulong id, string name)
    {
        fixture.OnGame(() => MyMultiplayer.Static.OnConnectionRequested(id, name));
        As(id, () => MyPlayerCollection.OnNewPlayerRequest(new() { ClientSteamId = id, DisplayName = name, RealPlayer = true, InitialPlayer = true }));
    }

    private void Leave(ulong id) => fixture.OnGame(() =>
    {
        // The identity is killed before the member is removed.
        SpawnUtils.KillPlayer(Identity(id));
        MyMultiplayer.Static.RemoveMember(id, VRage.GameServices.MyChatMemberStateChangeEnum.Disconnected);
    });

    // As a respawn does: the character goes to the player's identity.
    private MyCharacter Spawn(ulong id, Vector3D at, Vector3 velocity) => fixture.OnGame(() =>
    {
        // TryGetPlayerBySteamId must find the player, so Join has to come first.
        var identity = MySession.Static.Players.TryGetPlayerBySteamId(id)!.Identity;
        var character = (MyCharacter)MyEntities.CreateFromObjectBuilder(new MyObjectBuilder_Character
            { OwningPlayerIdentityId = (long)id, LinearVelocity = velocity, PositionAndOrientation = At(at) });
        character.DisplayName = identity.DisplayName;
        MyEntities.Add(character);
        identity.ChangeCharacter(character);
        identity.SetDead(false);
        return character;
    });

    private void Move(ulong id, Vector3D to) => fixture.OnGame(() => Identity(id).Character.PositionComp.SetPosition(to));

    /// <summary>
    /// Every grid gets a landing gear at (0, -1, 0); a cockpit and a medical room at (0, 1, 0) are
    /// added only when a pilot or an owner is given.
    /// </summary>
    private MyCubeGrid AddGrid(string name, Vector3D at, Vector3 velocity, ulong? pilot, long medicalOwner = 0) => fixture.OnGame(() =>
    {
        var ob = new MyObjectBuilder_CubeGrid
        {
            DisplayName = name, LinearVelocity = velocity, PositionAndOrientation = At(at),
            CubeBlocks = { new MyObjectBuilder_LandingGear { Min = new(0, -1, 0) } },
        };
        if (pilot is { } p)
            ob.CubeBlocks.Add(new MyObjectBuilder_Cockpit { Pilot = new() { DisplayName = "Pilot", OwningPlayerIdentityId = (long)p } });
        if (medicalOwner != 0)
            ob.CubeBlocks.Add(new MyObjectBuilder_MedicalRoom { Owner = medicalOwner, CustomName = name + " Room", Min = new(0, 1, 0) });
        var grid = (MyCubeGrid)MyEntities.CreateFromObjectBuilder(ob);
        MyEntities.Add(grid);
        // Switches the identity to the cockpit's pilot so the player counts as seated in this
        // grid.
        if (pilot is { } q)
            Identity(q).ChangeCharacter(grid.GetFatBlocks<MyCockpit>().Single().Pilot);
        return grid;
    });

    private void Respawn(ulong id, MyPlayerCollection.RespawnMsg msg) => As(id, () => MyPlayerCollection.OnRespawnRequest(msg));

    /// <summary>
    /// Names from the last respawn-point list raised to that player, joined with commas; empty when
    /// none was raised.
    /// </summary>
    private static string Shown(ulong id) => NetworkManager.Raised
        .Where(r => r.Method.Name == nameof(MyGuiScreenMedicals.RequestRespawnPointsResponse) && r.Target.Value == id)
        .Select(r => string.Join(", ", ((List<MySpaceRespawnComponent.MyRespawnPointInfo>)r.Args[0]).Select(p => p.MedicalRoomName))).LastOrDefault() ?? "";

    /// <summary>
    /// The space after the id keeps one player's lines from matching another id that starts with
    /// the same digits.
    /// </summary>
    private static IEnumerable<string> Notices(ulong id) => MyGameLog.Sent.Where(l => l.StartsWith($"notification to {id} "));

    /// <summary>
    /// Lines read "mod message 2936 to {id}: " followed by base64; the text after the first ": " is
    /// decoded back into a SeamlessMessage.
    /// </summary>
    private static IEnumerable<SeamlessMessage> ModMessages(ulong id) => MyGameLog.Sent.Where(l => l.StartsWith($"mod message 2936 to {id}: "))
        .Select(l => MyAPIGateway.Utilities.SerializeFromBinary<SeamlessMessage>(Convert.FromBase64String(l.Split(": ")[1])));

    /// <summary>
    /// Waits for a JoinServerMessage to the player and returns the address of the last one.
    /// </summary>
    private static string JoinAddress(ulong id) =>
        Wait.For(() => ModCommunication.Sent.Where(m => m.Target == id).Select(m => m.Message).OfType<JoinServerMessage>().LastOrDefault(), $"the join message to {id}").Address;

    private static MyObjectBuilder_CubeGrid Grid(byte[] data) => MyAPIGateway.Utilities.SerializeFromBinary<MyObjectBuilder_CubeGrid>(data);

    /// <summary>
    /// Grid packets sector 2 received for spawning, read back from their JSON payload.
    /// </summary>
    private IEnumerable<GridPacket> SpawnGrids() => fixture.Other.Received.Where(p => p.Operation == PacketOperation.SpawnGrid).Select(p => JsonSerializer.Deserialize<GridPacket>(p.Payload)!);

    /// <summary>
    /// Argument arrays of every RPC call with this id that sector 2 received, in arrival order.
    /// </summary>
    private IEnumerable<JsonArray> Rpcs(uint rpc) => fixture.Other.Received.Where(p => p.Operation == PacketOperation.RPC)
        .Select(p => RPCCallResolver.DeserializeRPCCall(p.Payload)).Where(c => c.Id == rpc).Select(c => c.Arguments);

    /// <summary>
    /// Waits for the first matching call and pairs its arguments with the RPC id.
    /// </summary>
    private RPCCall WaitForRpc(uint rpc, Func<JsonArray, bool> match) => new(rpc, Wait.For(() => Rpcs(rpc).FirstOrDefault(match), $"RPC {rpc} at sector 2"));
}
