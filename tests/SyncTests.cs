/*
 * Checks that game calls made on sector 1 go out as RPC packets to the fake sector 2 held in
 * fixture.Other, and that RPCs sent by that fake sector change sector 1's game without being
 * echoed. Find and Got search everything sector 2 has received. Arg turns one received argument
 * back into a typed value. AsClient runs an action on the game thread as if a given Steam id had
 * sent it. FromOther sends an RPC and then polls sector 1's game until a condition holds.
 * NotSentBack then checks that nothing the fake sector sent was returned to it.
 */
using System.Text.Json;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Tests.Harness;
using MideRio.Torch;
using Sandbox;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.GameSystems.BankingAndCurrency;
using Sandbox.Game.Gui;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.Screens.Helpers;
using Sandbox.Game.SessionComponents;
using Sandbox.Game.World;
using Sandbox.Game.World.Generator;
using Torch.API.Managers;
using Torch.Managers.ChatManager;
using VRage.Game;
using VRage.Game.ObjectBuilders;
using VRage.Game.ObjectBuilders.Definitions;
using VRage.Network;
using VRageMath;
using Xunit;

namespace MideRio.Tests;

// A game call on sector 1 reaches sector 2 as an RPC; sector 2's RPC changes sector 1's game and is not sent back.
// Each test uses its own ids (51..., 52..., ...; 5x5... for what sector 2 sends) so as not to touch the sample world.
[Collection("sector")]
public class SyncTests(SectorFixture fixture)
{
    const ulong Alice = SectorFixture.Alice, Bob = SectorFixture.Bob;
    /// <summary>
    /// Serializes the expected arguments with the same options as the resolver, so a plain string
    /// comparison against the received argument JSON is enough.
    /// </summary>
    static string Json(params object[] args) => JsonSerializer.Serialize(args, RPCCallResolver.Options);

    /// <summary>
    /// A null id matches every RPC id, which NotSentBack relies on. The marker is compared as a
    /// substring of the argument JSON, so "515000" matches both 5150001 and 5150002. Returns the
    /// first match in the order received, or null if there is none.
    /// </summary>
    RPCCall? Find(uint? id, object marker) => fixture.Other.Received.Where(p => p.Operation == PacketOperation.RPC)
        .Select(p => RPCCallResolver.DeserializeRPCCall(p.Payload))
        .FirstOrDefault(c => (id == null || c.Id == id) && c.Arguments.ToJsonString().Contains(marker.ToString()!));

    // The arguments of the first RPC `id` that sector 2 got mentioning `marker`.
    string Got(uint id, object marker) => Wait.For(() => Find(id, marker), $"RPC {id} with {marker}").Arguments.ToJsonString();

    /// <summary>
    /// Parses Got's JSON text into an array of elements and deserializes only element i as T. An
    /// index past the end throws.
    /// </summary>
    T Arg<T>(uint id, object marker, int i) => JsonSerializer.Deserialize<JsonElement[]>(Got(id, marker))![i].Deserialize<T>(RPCCallResolver.Options)!;

    /// <summary>
    /// Runs the action on the game thread inside a MyEventContext that names steamId as the
    /// endpoint, so game code sees the call as coming from that client. Disposing the context ends
    /// it once the action returns.
    /// </summary>
    void AsClient(ulong steamId, Action action) => fixture.OnGame(() => { using (MyEventContext.Set(new EndpointId(steamId), false)) action(); });

    // Sector 2 sends the call and sector 1's game shows it.
    void FromOther(Func<bool> applied, uint id, params object?[] args)
    {
        // The RPC is sent first. The applied check then runs on the game thread on every poll, so
        // it reads live game state.
        fixture.Other.SendRpc(id, args);
        Wait.Until(() => fixture.OnGame(applied), $"RPC {id} applied on sector 1");
    }

    /// <summary>
    /// The fixed 300 ms pause gives a wrongly forwarded call time to arrive. Because the id is
    /// null, any RPC id mentioning the marker fails the test.
    /// </summary>
    void NotSentBack(string marker) { Thread.Sleep(300); Assert.Null(Find(null, marker)); }

    /// <summary>
    /// Reaches into the economy session component for its base strategy. Single throws unless there
    /// is exactly one economy component.
    /// </summary>
    static MyFactionTypeBaseStrategy Strategy => MySession.Static.SessionComponents.OfType<MySessionComponentEconomy>().Single().m_baseStrategy;

    [Fact]
    public void EconomyIsMirrored()
    {
        const long a = 5100001, b = 5100002, c = 5150001, d = 5150002;
        var bank = MyBankingSystem.Static;
        AsClient(Alice, () =>
        {
            // Each of these five calls is expected to produce its own RPC: 1001 to create, 1003 to
            // change a balance, 1004 to transfer and 1002 to remove.
            bank.CreateAccount(a, 100);
            bank.CreateAccount(b, 0);
            MyBankingSystem.ChangeBalance(a, 50);
            bank.Transfer_Server(a, b, 30);
            bank.RemoveAccount(b);
        });
        // The marker a also appears in the 1003 and 1004 calls, so the id is what picks the
        // creation call here.
        Assert.Equal(Json(a, 100L), Got(1001, a));
        Assert.Equal(Json(a, 50L), Got(1003, a));
        Assert.Equal(Json(a, b, 30L), Got(1004, a));
        Assert.Equal(Json(b), Got(1002, b));

        var accounts = bank.m_accounts;
        // c starts at 70. Each FromOther waits for the previous change to be visible, so the next
        // balance check builds on a known value.
        FromOther(() => accounts.ContainsKey(c), 1001, c, 70L);
        FromOther(() => accounts.ContainsKey(d), 1001, d, 0L);
        // 70 + 5 = 75.
        FromOther(() => accounts[c].Balance == 75, 1003, c, 5L);
        // The transfer moves 25 from c to d: c goes 75 − 25 = 50 and d goes 0 + 25 = 25.
        FromOther(() => accounts[c].Balance == 50 && accounts[d].Balance == 25, 1004, c, d, 25L);
        FromOther(() => !accounts.ContainsKey(d), 1002, d);
        // The prefix matches both c and d, so neither account's calls may come back to sector 2.
        NotSentBack("515000");
    }

    [Fact]
    public void FactionsAndStationsAreMirrored()
    {
        const long fid = 5200100, founder = 5200101, joiner = 5200102, station = 5200103;
        const long fid2 = 5250100, founder2 = 5250101, joiner2 = 5250102, station2 = 5250103;
        var factions = MySession.Static.Factions;
        var red = new Vector3(1, 0, 0);
        // Looks the faction up again on each call, so polls made after a sector 2 RPC see the
        // faction once it exists.
        MyFaction F2() => factions[fid2];
        // The finally block removes both factions even when an assertion fails partway through.
        try
        {
            // Runs on the game thread without a client context. The creation is expected as RPC 1,
            // carrying an AddFactionMessage.
            fixture.OnGame(() => MyFactionCollection.FactionCreationFinished(fid, founder, "TST", "Testers", "d", "p", false, MyFactionTypes.Trader, factionColor: red));
            var created = Arg<AddFactionMessage>(1, fid, 0);
            // The colour is compared as the packed value of a Color built from the same red
            // vector.
            Assert.Equal(("TST", "Testers", founder, new Color(red).PackedValue), (created.FactionTag, created.FactionName, created.FounderId, created.FactionColor));
            // The founder's identity id is also used as the Steam id of the calling client.
            AsClient((ulong)founder, () =>
            {
                MyFactionCollection.FactionStateChangeSuccess(MyFactionStateChange.FactionMemberAcceptJoin, fid, fid, joiner, founder);
                factions.AddDiscoveredFaction(new MyPlayer.PlayerId(5200104), fid);
                MyFactionCollection.ChangeAutoAcceptRequest(fid, true, false);
                MyFactionCollection.EditFactionRequest(new() { FactionId = fid, FounderId = founder, FactionTag = "TSE", FactionName = "Edited" });
                factions.ChangeReputationBetweenFactions(fid, 1001, -600);
                factions.AddFactionPlayerReputation(joiner, fid, 10);
                factions.ChangeRelationWithPlayer(joiner, fid, MyRelationsBetweenFactions.Enemies);
                factions.ChangeReputationWithPlayer(founder, fid, 700);
                factions.ForceRelationToPlayers(factions[fid], 5200105);
                var s = new MyStation(station, new Vector3D(3000, 0, 0), MyStationTypeEnum.Outpost, factions[fid], "Outpost", null, new(0, 1, 0), new(0, 0, -1), false);
                s.StoreItems.Add(new MyStoreItem(new MyObjectBuilder_StoreItem { Id = 5200106, Amount = 5, PricePerUnit = 7 }));
                factions[fid].AddStation(s);
                // The test expects RPC 11 to carry the station with its one item, and RPC 13 to
                // carry three items after UpdateStationsStoreItems(s, 3, 3).
                Strategy.UpdateStationsStoreItems(s, 3, 3);
            });
            (uint, object[])[] sent = [(2, [MyFactionStateChange.FactionMemberAcceptJoin, fid, fid, joiner]), (3, [new MyPlayer.PlayerId(5200104), fid, true]),
                (4, [fid, true, false]), (6, [fid, 1001L, -600]), (7, [joiner, fid, 10, true, false]), (8, [joiner, fid, MyRelationsBetweenFactions.Enemies]),
                (9, [founder, fid, 700]), (10, [fid, 5200105L])];
            // Each entry pairs an RPC id with its exact expected arguments, found by the marker
            // fid. The entry for id 7 carries two booleans beyond the three values passed to
            // AddFactionPlayerReputation.
            foreach (var (id, args) in sent) Assert.Equal(Json(args), Got(id, fid));
            // The edit goes out as RPC 5 with a full AddFactionMessage; only the new tag is
            // checked.
            Assert.Equal("TSE", Arg<AddFactionMessage>(5, fid, 0).FactionTag);
            Assert.Equal(5200106, Assert.Single(Arg<Station>(11, fid, 1).StoreItems).Id);
            // Here the marker is the station id, and the item list is the third argument.
            Assert.Equal(3, Arg<List<StoreItem>>(13, station, 2).Count);

            // The same message is reused for the edit further down through a with-expression that
            // changes only the tag.
            var msg = new AddFactionMessage(founder2, fid2, "OTH", "Others", "d", "p", false, MyFactionTypes.Trader, new Color(red).PackedValue, 0, null, 0, 0);
            var rel = factions.m_relationsBetweenPlayersAndFactions;
            // Applied once the tag and name match, the founder member is flagged IsFounder and the
            // custom colour equals red.
            FromOther(() => F2() is { Tag: "OTH", Name: "Others" } f && f.Members[founder2].IsFounder && f.CustomColor == red, 1, msg);
            FromOther(() => F2().Members.ContainsKey(joiner2), 2, MyFactionStateChange.FactionMemberAcceptJoin, fid2, fid2, joiner2);
            FromOther(() => factions.m_playerToFactionsVis.GetValueOrDefault(new(5250104))?.Contains(fid2) == true, 3, new MyPlayer.PlayerId(5250104), fid2, true);
            FromOther(() => F2().AutoAcceptMember, 4, fid2, true, true);
            FromOther(() => F2().Tag == "OTE", 5, msg with { FactionTag = "OTE" });
            // Until the entry exists, GetValueOrDefault yields a default value whose Reputation is
            // 0, so polling continues.
            FromOther(() => factions.m_relationsBetweenFactions.GetValueOrDefault((1001, fid2)).Reputation == 600, 6, fid2, 1001L, 600);
            FromOther(() => rel.GetValueOrDefault((joiner2, fid2)).Reputation == 20, 7, joiner2, fid2, 20, true, false);
            FromOther(() => rel[(joiner2, fid2)].Relation == MyRelationsBetweenFactions.Enemies, 8, joiner2, fid2, MyRelationsBetweenFactions.Enemies);
            FromOther(() => rel.GetValueOrDefault((founder2, fid2)).Reputation == -700, 9, founder2, fid2, -700);
            // RPC 10 is expected to create a relation entry between player 5250105 and the
            // faction.
            FromOther(() => rel.ContainsKey((5250105, fid2)), 10, fid2, 5250105L);
            // Returns null while the faction has no station with that id; the removal check
            // further down relies on this.
            IEnumerable<long>? Items() => F2().GetStationById(station2)?.StoreItems.Select(i => i.Id);
            FromOther(() => Items()?.SequenceEqual([5250106]) == true, 11, fid2, new Station { Id = station2, Type = 2, StoreItems = [new() { Id = 5250106 }] });
            // The second list replaces the first item; SequenceEqual also checks the order.
            FromOther(() => Items()!.SequenceEqual([5250107, 5250108]), 13, fid2, station2, new List<StoreItem> { new() { Id = 5250107 }, new() { Id = 5250108 } });
            NotSentBack("525010");

            // The test expects this controller console line, carrying RPC 12 and a JSON argument
            // array, to make sector 1 remove sector 2's station.
            fixture.Controller.HandleConsoleLine($"1 12 [{fid2}, {station2}]");
            Wait.Until(() => fixture.OnGame(() => Items() == null), "the station removed");
        }
        finally
        {
            // Both factions are removed through the RemoveFaction state change.
            fixture.OnGame(() => Array.ForEach([fid, fid2], id => MyFactionCollection.FactionStateChangeSuccess(MyFactionStateChange.RemoveFaction, id, id, 0, 0)));
        }
    }

    [Fact]
    public void GpsIsMirrored()
    {
        const long mine = 5300001, theirs = 5350001;
        var gpss = MySession.Static.Gpss;
        // Declared outside the lambda so the hashes read on the game thread can be compared with
        // the forwarded values afterwards.
        int added = 0, modified = 0;
        AsClient((ulong)mine, () =>
        {
            var gps = new MyGps { Name = "Mine", Coords = new Vector3D(1, 2, 3), GPSColor = new Color(new Vector3(0, 1, 0)) };
            gpss.SendAddGpsRequest(mine, ref gps);
            // The GPS is passed by ref, so its Hash is read only after the add request.
            added = gps.Hash;
            gpss.SendModifyGpsRequest(mine, new MyGps { Name = "Moved", Coords = new Vector3D(4, 5, 6), Hash = added, GPSColor = gps.GPSColor });
            // After the edit, the player's single GPS key is read from the dictionary; Single
            // requires exactly one entry.
            modified = gpss.m_playerGpss[mine].Keys.Single();
            gpss.SendDeleteGpsRequest(mine, modified);
        });
        var sent = Arg<Gps>(3001, mine, 1);
        Assert.Equal(("Mine", 3.0, 1.0, added), (sent.Name, sent.Position.Z, sent.Color.Y, sent.Hash));
        var moved = Arg<Gps>(3003, mine, 1);
        // RPC 3003 carries the GPS with its new hash and, as its third argument, the hash from
        // before the edit.
        Assert.Equal(("Moved", 6.0, modified, added), (moved.Name, moved.Position.Z, moved.Hash, Arg<int>(3003, mine, 2)));
        Assert.Equal(Json(mine, modified), Got(3002, mine));

        MyGps? Theirs() => gpss.m_playerGpss.GetValueOrDefault(theirs)?.Values.SingleOrDefault();
        // The packed value the test expects for a colour with only Y set to 1.
        const uint green = 0xFF00FF00;
        FromOther(() => Theirs() is { Name: "Theirs", Coords.Y: 8, GPSColor.PackedValue: green }, 3001,
            theirs, new Gps { Name = "Theirs", Position = new() { Y = 8 }, Color = new() { Y = 1 } });
        // The current hash is read from the game and passed to the modify RPC to name the GPS
        // being changed.
        var hash = fixture.OnGame(() => Theirs()!.Hash);
        FromOther(() => Theirs() is { Name: "Moved", Coords.Y: 1, GPSColor.PackedValue: green }, 3003,
            theirs, new Gps { Name = "Moved", Position = new() { Y = 1 }, Color = new() { Y = 1 } }, hash);
        // The hash is read again just before the delete because the modify may have changed it.
        FromOther(() => Theirs() == null, 3002, theirs, fixture.OnGame(() => Theirs()!.Hash));
        NotSentBack("535000");

        // A temporary GPS: the game discards it at a session time, the other sectors get the wall-clock time.
        const long timed = 5300002, theirsTimed = 5350002;
        var session = TimeSpan.FromHours(5);
        // Shifting session time by five hours makes session-relative and wall-clock times clearly
        // differ; the finally block takes it back.
        fixture.OnGame(() => MySession.Static.ElapsedGameTime += session);
        try
        {
            AsClient((ulong)timed, () =>
            {
                var gps = new MyGps { Name = "Timed", DiscardAt = MySession.Static.ElapsedPlayTime + TimeSpan.FromMinutes(10) };
                gpss.SendAddGpsRequest(timed, ref gps);
            });
            // The discard time is ten minutes of play time ahead, and it must arrive as a
            // wall-clock time 9 to 10 minutes after now.
            Assert.InRange(Arg<Gps>(3001, timed, 1).DiscardTime!.Value - DateTime.Now, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
            // The reverse case: a wall-clock time ten minutes ahead must become a DiscardAt
            // between 9 and 10 minutes past the current play time.
            FromOther(() => gpss.m_playerGpss.GetValueOrDefault(theirsTimed)?.Values.Single().DiscardAt - MySession.Static.ElapsedPlayTime is { TotalMinutes: > 9 and <= 10 },
                3001, theirsTimed, new Gps { Name = "Theirs Timed", DiscardTime = DateTime.Now.AddMinutes(10) });
        }
        finally
        {
            fixture.OnGame(() => MySession.Static.ElapsedGameTime -= session);
        }
    }

    [Fact]
    public void ToolbarsAreMirrored()
    {
        const ulong mine = 5400001, theirs = 5450001;
        AsClient(mine, () =>
        {
            // The new toolbar is expected as RPC 4003, whose slots hold LargeBlockArmorBlock and
            // WelderItem.
            MyToolBarCollection.OnNewToolbarRequest();
            MyToolBarCollection.OnChangeSlotItemRequest(4, new DefinitionIdBlit(new("MyObjectBuilder_CubeBlock"), "LargeBlockArmorSlope"));
            MyToolBarCollection.OnClearSlotRequest(4);
        });
        // The order of the slot list is part of the assertion.
        Assert.Equal(["LargeBlockArmorBlock", "WelderItem"], Arg<Toolbar>(4003, mine, 1).Slots.Select(s => s.Definition!.SubtypeId));
        var slot = Arg<Slot>(4002, mine, 2);
        Assert.Equal((SlotType.CubeBlock, "LargeBlockArmorSlope"), (slot.Type, slot.Definition!.SubtypeId));
        // The slot clear is expected as [player id, slot index].
        Assert.Equal(Json((long)mine, 4), Got(4001, mine));

        // Yields the subtype of slot i on the other player's toolbar. It is null when there is no
        // toolbar, no item, or an item that is not a definition item.
        string? At(int i) => (MySession.Static.Toolbars.TryGetPlayerToolbar(new(theirs))?.m_items[i]?.GetObjectBuilder() as MyObjectBuilder_ToolbarItemDefinition)
            ?.DefinitionId.SubtypeId;
        // Builds a slot whose TypeId carries the "MyObjectBuilder_" prefix the test gives to every
        // definition.
        Slot Of(SlotType type, string typeId, string subtype) => new() { Type = type, Definition = new() { TypeId = "MyObjectBuilder_" + typeId, SubtypeId = subtype } };
        FromOther(() => At(0) == "WelderItem", 4003, (long)theirs, new Toolbar { Slots = [Of(SlotType.Weapon, "PhysicalGunObject", "WelderItem")] });
        FromOther(() => At(3) == "LargeBlockArmorSlope", 4002, (long)theirs, 3, Of(SlotType.CubeBlock, "CubeBlock", "LargeBlockArmorSlope"));
        // Clears the slot that the 4003 call filled.
        FromOther(() => At(0) == null, 4001, (long)theirs, 0);
        NotSentBack("545000");
    }

    [Fact]
    public void ChatReachesTheOtherSectorsWithGroupTags()
    {
        var chat = fixture.Torch.CurrentSession.Managers.GetManager<ChatManagerServer>();
        // A faction-channel message aimed at faction 1001 is expected to go out as RPC 6252 with
        // the message as argument 0.
        fixture.OnGame(() => chat.RaiseMessageRecieved(new TorchChatMessage("Alice", Alice, "hi team", ChatChannel.Faction, 1001)));
        // A console line goes out as a message from "Server" with a null Steam id.
        fixture.Torch.RunConsoleLine("hello from the console");
        ChatMessage Sent(string text) => Arg<ChatMessage>(6252, text, 0);
        var (team, console) = (Sent("hi team"), Sent("hello from"));
        Assert.Equal(("Alice", (long)Alice, ChatChannel.Faction, 1001L, 1), (team.Author, team.AuthorSteamId, team.Channel, team.Target, Arg<int>(6252, "hi team", 1)));
        Assert.Equal(("Server", (long?)null), (console.Author, console.AuthorSteamId));

        // Defaults to a global message from Steam id 5550001, which the final NotSentBack uses as
        // its marker.
        ChatMessage Msg(string author, string text, ChatChannel channel = ChatChannel.Global, long target = 0, long? steamId = 5550001) =>
            new(DateTime.Now, author, text, channel, target, null, 0xFFFFFFFF, steamId);
        // Polls the game log for an exact line, so author prefixes and colours are part of each
        // check.
        void Shown(string line) => Wait.Until(() => MyGameLog.Sent.Contains(line), line);
        fixture.Other.SendRpc(6252, Msg("Carol", "g 5551"));
        Shown("chat to 0 (White) Carol: g 5551");
        fixture.Other.SendRpc(6252, Msg("Carol", "f 5552", ChatChannel.Faction, 1001));
        // A faction message from another sector is expected to be shown to both Alice and Bob.
        Shown($"chat to {Alice} (Green) Carol: f 5552");
        Shown($"chat to {Bob} (Green) Carol: f 5552");
        fixture.Other.SendRpc(6252, Msg("Carol", "p 5553", ChatChannel.Private, (long)Bob));
        Shown($"chat to {Bob} (Blue) From Carol: p 5553");
        // A second fake sector in group B is expected to get its group tag, [B], in front of the
        // author's name. The using block disconnects it afterwards.
        using (var groupB = new FakeSector(fixture.Controller.LocalPort, SectorFixture.Key, new SerializedSector
                   { SectorId = 9, Nickname = "Sector 9", SectorGroup = "B", SectorCenter = new() { X = 5e7 }, SectorRadius = 50000, Online = true }))
        {
            // Sending only after sector 9 is known makes the group lookup able to find it.
            Wait.Until(() => Plugin.KnownSectors.ContainsKey(9), "sector 9 known");
            groupB.SendRpc(6252, Msg("Dave", "g 5554", steamId: 5560001));
            Shown("chat to 0 (White) [B] Dave: g 5554");
        }
        // The same RPC delivered through the controller console with no Steam id is expected to be
        // shown with the [D] prefix.
        fixture.Controller.HandleConsoleLine("1 6252 [" + JsonSerializer.Serialize(Msg("Admin", "c 5555", steamId: null), RPCCallResolver.Options) + "]");
        Shown("chat to 0 (White) [D] Admin: c 5555");
        NotSentBack("5550001");
    }

    [Fact]
    public void ACallIsSentAgainOnceItsCalleeHasRunEvenIfItFailed()
    {
        // This incoming RPC 13 names a faction that does not exist, so its callee throws.
        fixture.Other.SendRpc(13, 5600001L, 5600002L, new List<StoreItem>()); // no such faction: the callee throws
        // A later incoming call still being applied shows that the earlier failure did not stop
        // RPC handling.
        FromOther(() => MyBankingSystem.Static.m_accounts.ContainsKey(5600003), 1001, 5600003L, 0L);
        fixture.OnGame(() => Strategy.GenerateNewStoreItems(
            new MyStation(5600004, default, MyStationTypeEnum.Outpost, MySession.Static.Factions[1001], "Outpost", null, new(0, 1, 0), new(0, 0, -1), false)));
        // The outgoing RPC 13 for the new station must still reach sector 2 after the incoming RPC
        // 13 failed.
        Got(13, 5600004);
    }
}
