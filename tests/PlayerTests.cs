/*
 * Checks how the plugin mirrors players, identities and admin actions between this sector and
 * sector 2. Each test drives one direction through game calls on the game thread and watches the
 * RPCs sector 2 receives. It drives the other direction by sending RPCs as sector 2 and polling
 * game state, then uses SentSince to check that nothing was echoed back. Fresh steam ids from
 * NewId keep the tests apart, since all of them share the fixture and its never-emptied receive
 * queue.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Tests.Harness;
using MideRio.Torch;
using Sandbox;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.Gui;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Torch.Managers;
using Torch.Server.Managers;
using VRage.Game.ModAPI;
using VRage.GameServices;
using VRage.Network;
using Xunit;
using Id = MideRio.DatabaseEntities.Identity;
using R = MideRio.RPC.RPCCalleeCodesPlayerID;

namespace MideRio.Tests;

// Players and identities across sectors.
[Collection("sector")]
public class PlayerTests(SectorFixture fixture)
{
    /// <summary>
    /// Shared by all tests; Interlocked keeps ids unique, and the first id handed out is
    /// 76561198600000001.
    /// </summary>
    static ulong _next = 76561198600000000;
    static ulong NewId() => Interlocked.Increment(ref _next);

    MyPlayerCollection Players => MySession.Static.Players;
    /// <summary>
    /// Used as a starting index: packets at or past it in Received arrived after this point.
    /// </summary>
    int Count => fixture.Other.Received.Count;

    static RPCCall Call(NetworkPacket p) => RPCCallResolver.DeserializeRPCCall(p.Payload);

    // The arguments of sector 2's received call `id` whose argument `at` has `value`.
    JsonArray Got(uint id, object value, int at = 0) =>
        Call(fixture.Other.WaitFor(PacketOperation.RPC, p => Call(p) is var c && c.Id == id && c.Arguments[at]!.ToJsonString().Contains($"{value}"))).Arguments;

    // How many calls `ids` about `steamId` sector 2 got after its `before` packets (a marker sent last: all have arrived).
    int SentSince(int before, ulong steamId, params uint[] ids)
    {
        // A fresh id serves as the marker, so the wait below cannot match an older packet.
        var marker = NewId();
        // Sent by this sector through its own connection, so its arrival at sector 2 proves the
        // path is flushed up to this point.
        SocketConnection.SendRPCCall(R.UserPromote, marker, MyPromoteLevel.None);
        Got(R.UserPromote, marker);
        // Counts calls after index before whose id is listed and whose argument JSON contains
        // steamId's digits. For example, with before = 10 and 14 packets received, packets 11 to
        // 14 are checked, the marker among them.
        return fixture.Other.Received.Skip(before).Select(Call)
            .Count(c => ids.Contains(c.Id) && c.Arguments.ToJsonString().Contains(steamId.ToString()));
    }

    // A client connecting (unless already) and asking for its player, as the game gets it.
    void Join(ulong steamId, string name, bool connect = true) => fixture.OnGame(() =>
    {
        // With connect false the client is taken to be connected already, as after a reconnect.
        if (connect) MyMultiplayer.Static.OnConnectionRequested(steamId, name);
        // The event context makes the game handle the request as sent from that client's endpoint.
        using (MyEventContext.Set(new EndpointId(steamId), false))
            MyPlayerCollection.OnNewPlayerRequest(new() { ClientSteamId = steamId, DisplayName = name, CharacterModel = "Default", RealPlayer = true, InitialPlayer = true });
    });

    // The client disconnecting (each test ends so: the controller's player count stays right for the others).
    void Leave(ulong steamId) => fixture.OnGame(() =>
    {
        // The game's own disconnect message is built and fed in as if it had been received from
        // the network.
        var msg = new MyControlDisconnectedMsg { Client = steamId };
        MyMultiplayer.Static.OnDisconnectedClient(ref msg, steamId);
    });

    /// <summary>
    /// Only id and name vary; the other fields get fixed default values, and both timestamps are
    /// the current time.
    /// </summary>
    internal static IdentityPacket Identity(long id, string name) =>
        new(id, name, 0, "Default", null, 0, DateTime.Now, DateTime.Now, [], null, [], 0);

    // A client's event: run as the game runs it for the sender.
    void OnGameFrom(ulong sender, Action action) => fixture.OnGame(() => { using (MyEventContext.Set(new EndpointId(sender), false)) action(); });

    [Fact]
    public void AJoiningPlayerGetsItsSteamIdAsIdentityAndTheOtherSectorAFakeClient()
    {
        // Local direction: the joining player's identity id equals its steam id, and sector 2 gets
        // both NewPlayer and NewIdentityCreation.
        var carol = NewId();
        var before = Count;
        Join(carol, "Carol");
        fixture.OnGame(() => Assert.Equal((long)carol, Players.TryGetPlayerBySteamId(carol)!.Identity.IdentityId));
        // The game log must record a mod message sent to the new client.
        Assert.Contains(MyGameLog.Sent, l => l.StartsWith($"mod message 2936 to {carol}"));
        var player = Got(R.NewPlayer, carol)[0].Deserialize<NewPlayerMessage>(RPCCallResolver.Options)!;
        Assert.Equal(("Carol", true, true), (player.DisplayName, player.RealPlayer, player.InitialPlayer));
        Assert.Equal("Carol", Got(R.NewIdentityCreation, carol)[0]!["DisplayName"]!.GetValue<string>());
        // The identity creation is sent exactly once, not once per join step.
        Assert.Equal(1, SentSince(before, carol, R.NewIdentityCreation));

        var dave = NewId();
        before = Count;
        // Remote direction: sector 2 creates an identity and then a player, and this sector must
        // build a player for them without a real client connection.
        fixture.Other.SendRpc(R.NewIdentityCreation, Identity((long)dave, "Dave"), false, false);
        fixture.Other.SendRpc(R.NewPlayer, new NewPlayerMessage(dave, 0, "Dave", "Default", true, true, false));
        var fake = Wait.For(() => fixture.OnGame(() => Players.TryGetPlayerBySteamId(dave)), "Dave's player");
        // The tuple checks the steam id and name, that the player uses the received identity, and
        // that no entry was added to Sync.Clients.
        fixture.OnGame(() => Assert.Equal((dave, "Dave", true, false), (fake.Client.SteamUserId, fake.Client.DisplayName,
            Players.TryGetIdentity((long)dave) == fake.Identity, Sync.Clients.HasClient(dave))));
        // Nothing about the remote player is echoed back to sector 2.
        Assert.Equal(0, SentSince(before, dave, R.NewPlayer));
        Leave(carol);
        // Sector 2 reports Dave joined and left: his client goes, and with it his player.
        fixture.Other.SendRpc(R.UserJoined, (long)dave, "Dave");
        fixture.Other.SendRpc(R.UserLeft, (long)dave, MyChatMemberStateChangeEnum.Disconnected);
        // The player is removed asynchronously, so its absence is polled for.
        Wait.Until(() => fixture.OnGame(() => Players.TryGetPlayerBySteamId(dave) == null), "Dave's player gone");
    }

    [Fact]
    public void ANewNpcIdentityGetsTheSameIdOnBothSectors()
    {
        var name = $"Pirate {NewId()}";
        // GetId depends only on the name, so the expected id is known before the identity exists.
        var id = Id.GetId(name);
        fixture.OnGame(() => Players.AfterCreateIdentity(new MyIdentity(name, 12345, null, null), true, true));
        var call = Got(R.NewIdentityCreation, id);
        // Argument 0 is the identity and argument 1 a flag that is true for this NPC.
        Assert.Equal((name, true), (call[0]!["DisplayName"]!.GetValue<string>(), call[1]!.GetValue<bool>()));
        fixture.OnGame(() => Assert.Equal((name, true), (Players.TryGetIdentity(id)?.DisplayName, Players.m_npcIdentities.Contains(id))));

        var other = $"Trader {NewId()}";
        var otherId = Id.GetId(other);
        var before = Count;
        // Incoming from sector 2 with both flags true, the identity must be created under the same
        // id and listed in m_npcIdentities.
        fixture.Other.SendRpc(R.NewIdentityCreation, Identity(otherId, other), true, true);
        Wait.Until(() => fixture.OnGame(() => Players.TryGetIdentity(otherId)?.DisplayName == other && Players.m_npcIdentities.Contains(otherId)), "the NPC");
        // The NPC created from sector 2 is not sent back.
        Assert.Equal(0, SentSince(before, (ulong)otherId, R.NewIdentityCreation));
    }

    [Fact]
    public void KickBanPromotionAdminSettingsAndCreativeToolsGoBothWays()
    {
        // Five fresh ids: three for actions made in the game, two for actions made through Torch's
        // manager.
        ulong kicked = NewId(), banned = NewId(), mod = NewId(), viaTorch = NewId(), bannedViaTorch = NewId();
        fixture.OnGame(() =>
        {
            MyMultiplayer.Static.KickClient(kicked);
            MyMultiplayer.Static.BanClient(banned, true);
            MySession.Static.SetUserPromoteLevel(mod, MyPromoteLevel.SpaceMaster);
        });
        // Admin settings and creative tools run as the moderator's own client events.
        OnGameFrom(mod, () => MyGuiScreenAdminMenu.AdminSettingsChanged(AdminSettingsEnum.Invulnerable, mod));
        OnGameFrom(mod, () => MySession.OnCreativeToolsEnabled(true));
        Assert.Equal($"[{kicked},true,true]", Got(R.UserKick, kicked).ToJsonString());
        Assert.True(Got(R.UserBan, banned)[1]!.GetValue<bool>());
        // Enums travel as their integer values.
        Assert.Equal(MyPromoteLevel.SpaceMaster, (MyPromoteLevel)Got(R.UserPromote, mod)[1]!.GetValue<int>());
        Assert.Equal(AdminSettingsEnum.Invulnerable, (AdminSettingsEnum)Got(R.AdminSettings, mod)[1]!.GetValue<int>());
        // For creative tools the flag comes first and the id second, hence at = 1.
        Assert.Equal($"[true,{mod}]", Got(R.UserToolsChange, mod, 1).ToJsonString());

        // Through Torch: its kick/ban and its event each send it.
        var torch = fixture.Torch.CurrentSession.Managers.GetManager<MultiplayerManagerDedicated>();
        var before = Count;
        torch.KickPlayer(viaTorch);
        torch.BanPlayer(bannedViaTorch);
        Got(R.UserBan, bannedViaTorch);
        // Each SentSince sends its own marker, so the second count also covers everything sent up
        // to its marker.
        Assert.Equal((2, 2), (SentSince(before, viaTorch, R.UserKick), SentSince(before, bannedViaTorch, R.UserBan)));

        ulong k2 = NewId(), b2 = NewId(), m2 = NewId();
        before = Count;
        // The promoted player gets an identity first; the kicked and banned ids get none.
        fixture.Other.SendRpc(R.NewIdentityCreation, Identity((long)m2, "Erin"), false, false);
        fixture.Other.SendRpc(R.UserKick, k2, true, true);
        fixture.Other.SendRpc(R.UserBan, b2, true);
        fixture.Other.SendRpc(R.UserPromote, m2, MyPromoteLevel.SpaceMaster);
        fixture.Other.SendRpc(R.AdminSettings, m2, AdminSettingsEnum.ShowPlayers);
        fixture.Other.SendRpc(R.UserToolsChange, true, (long)m2);
        // The creative tools call is sent last from sector 2, and once it is applied the calls
        // before it are checked too.
        Wait.Until(() => fixture.OnGame(() => MySession.Static.m_creativeTools.Contains(m2)), "Erin's creative tools");
        var stranger = NewId(); // no identity on this sector
        fixture.Other.SendRpc(R.UserToolsChange, false, (long)stranger);
        // For a player without an identity the change still shows in the game log.
        Wait.Until(() => MyGameLog.Sent.Contains($"creative tools of {stranger}: False"), "the stranger's creative tools");
        fixture.OnGame(() => Assert.Equal((true, true, MyPromoteLevel.SpaceMaster, AdminSettingsEnum.ShowPlayers),
            (MyMultiplayer.Static.m_kickedClients.Contains(k2), MySandboxGame.ConfigDedicated.Banned.Contains(b2),
                MySession.Static.GetUserPromoteLevel(m2), MySession.Static.RemoteAdminSettings[m2])));
        // The three counts are summed, and none can be negative, so the sum is zero only if every
        // echo count is zero.
        Assert.Equal(0, SentSince(before, k2, R.UserKick) + SentSince(before, b2, R.UserBan) + SentSince(before, m2, R.UserPromote, R.AdminSettings, R.UserToolsChange));
    }

    [Fact]
    public void JoinedAndLeftPlayersArePseudoConnectedInTheSameGroupAndKeptInTheWorld()
    {
        var frank = NewId();
        Join(frank, "Frank");
        // UserJoined carries the steam id, the name and this sector's group A from the YAML.
        Assert.Equal($"[{frank},\"Frank\",\"A\"]", Got(R.UserJoined, frank).ToJsonString());

        var gina = NewId();
        var before = Count;
        fixture.Other.SendRpc(R.NewIdentityCreation, Identity((long)gina, "Gina"), false, false);
        fixture.Other.SendRpc(R.UserJoined, (long)gina, "Gina");
        // A remote joiner is tracked in PseudoConnectedPlayers and also gets a client entry.
        Wait.Until(() => fixture.OnGame(() => Plugin.PseudoConnectedPlayers.ContainsKey((long)gina)), "Gina pseudo-connected");
        // The locally connected client is told that the remote player connected.
        Assert.Contains(MyGameLog.Sent, l => l.StartsWith($"client connected to {frank}: Gina ({gina})"));
        fixture.OnGame(() =>
        {
            Assert.True(Sync.Clients.HasClient(gina));
            var world = MySession.Static.GetWorld();
            Assert.Contains(world.Checkpoint.Clients, c => c.SteamId == gina);
            // CleanUpData for the local client leaves the remote client in the checkpoint exactly
            // once.
            MyMultiplayerServerBase.CleanUpData(world, frank);
            Assert.Single(world.Checkpoint.Clients, c => c.SteamId == gina);
        });

        fixture.Other.SendRpc(R.UserLeft, (long)gina, MyChatMemberStateChangeEnum.Left);
        // On leave, both the pseudo-connection and the client entry are removed.
        Wait.Until(() => fixture.OnGame(() => !Plugin.PseudoConnectedPlayers.ContainsKey((long)gina) && !Sync.Clients.HasClient(gina)), "Gina gone");
        // The local client gets a disconnect control message that names the player who left.
        Assert.Contains(MyGameLog.Sent, l => l.StartsWith($"control MyControlDisconnectedMsg to {frank}") && l.Contains(gina.ToString()));
        Assert.Equal(0, SentSince(before, gina, R.UserJoined, R.UserLeft));

        var stranger = NewId(); // no identity on this sector
        // A remote player without an identity on this sector can still connect and leave.
        fixture.Other.SendRpc(R.UserJoined, (long)stranger, "Stranger");
        Wait.Until(() => fixture.OnGame(() => Sync.Clients.HasClient(stranger)), "the stranger connected");
        fixture.Other.SendRpc(R.UserLeft, (long)stranger, MyChatMemberStateChangeEnum.Left);
        Wait.Until(() => fixture.OnGame(() => !Sync.Clients.HasClient(stranger)), "the stranger gone");

        Leave(frank);
        // The local player's own leave goes out with the Disconnected state as its integer value,
        // followed by the group.
        Assert.Equal($"[{frank},{(int)MyChatMemberStateChangeEnum.Disconnected},\"A\"]", Got(R.UserLeft, frank).ToJsonString());
    }

    [Fact]
    public void APlayerSentElsewhereKeepsItsIdentityAndComesBackAsANewConnection()
    {
        var hank = NewId();
        Join(hank, "Hank");
        // The console line is addressed with 1 and carries the transfer call code and a JSON array
        // of the player and 2.
        fixture.Controller.HandleConsoleLine($"1 {R.PlayerTransferRequest} [{hank}, 2]");
        // Polled outside the game thread.
        Wait.Until(() => Plugin.OutgoingPlayers.Contains(hank), "Hank outgoing");
        Leave(hank);
        // Leaving after a transfer keeps the player as a pseudo-connected one: its identity stays,
        // and it is gone from both the game's and Torch's member lists.
        Wait.Until(() => fixture.OnGame(() => Plugin.PseudoConnectedPlayers.ContainsKey((long)hank)), "Hank pseudo-connected");
        var identity = fixture.OnGame(() => Players.TryGetIdentity((long)hank));
        Assert.NotNull(identity);
        fixture.OnGame(() => Assert.False(MyMultiplayer.Static.Members.Contains(hank)
            || fixture.Torch.CurrentSession.Managers.GetManager<MultiplayerManagerDedicated>().Players.ContainsKey(hank)));

        // Log index, so that only the lines after the reconnect are searched.
        var sentBefore = MyGameLog.Sent.Count;
        fixture.OnGame(() => MyMultiplayer.Static.OnConnectionRequested(hank, "Hank"));
        // The reconnect makes the client a real member again and ends the pseudo-connection, while
        // the player itself must be requested anew.
        fixture.OnGame(() => Assert.Equal((true, false, null, true), (MyMultiplayer.Static.Members.Contains(hank),
            Plugin.PseudoConnectedPlayers.ContainsKey((long)hank), Players.TryGetPlayerBySteamId(hank), Sync.Clients.HasClient(hank))));
        // No client is told that this player connected.
        Assert.DoesNotContain(MyGameLog.Sent.Skip(sentBefore), l => l.StartsWith("client connected to") && l.Contains($"Hank ({hank})"));
        Join(hank, "Hank", false);
        // Assert.Same checks that the very same identity object survived the round trip.
        Assert.Same(identity, fixture.OnGame(() => Players.TryGetPlayerBySteamId(hank)?.Identity));
        Leave(hank);
    }

    [Fact]
    public void APlayerAskingForPingsGetsThoseTheSectorsReport()
    {
        var ivy = NewId();
        Join(ivy, "Ivy");
        // Index into the raised network events, so that only the events after the request are
        // looked at.
        var raised = NetworkManager.Raised.Count;
        OnGameFrom(ivy, MyGuiScreenPlayers.RequestPingsAndRefresh);
        Got(R.PlayerPingsRequested, ivy);
        // Sector 2 answers with one entry keyed by an id different from the player's own, with
        // value 42.
        fixture.Other.SendRpc(R.PlayerPingsRequestedResponse, (long)ivy, new Dictionary<ulong, short> { [ivy + 1000] = 42 });
        // Polls until exactly two SendPingsAndRefresh events target the player; the pattern yields
        // null otherwise, so Wait keeps polling. One event holds sector 2's 42, the other holds
        // the player's own entry.
        var pings = Wait.For(() => NetworkManager.Raised.Skip(raised).Where(r => r.Method.Name == nameof(MyGuiScreenPlayers.SendPingsAndRefresh) && r.Target.Value == ivy)
            .Select(r => ((VRage.Serialization.SerializableDictionary<ulong, short>)r.Args[0]).Dictionary).ToList() is { Count: 2 } l ? l : null, "both sectors' pings");
        Assert.Contains(pings, d => d.GetValueOrDefault(ivy + 1000) == 42);
        Assert.Contains(pings, d => d.ContainsKey(ivy));
        Leave(ivy);
    }
}
