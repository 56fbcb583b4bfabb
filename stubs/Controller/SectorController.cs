// Stand-in for the MideRio sector controller: registers sectors, keeps the startup sync data, routes packets and RPCs.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Utils;

namespace MideRio.Controller;

public class SectorController(int port, string connectionKey) : IDisposable
{
    // The plugin's packet layer key (SocketConnection).
    private static readonly byte[] LayerKey = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");

    private readonly object _gate = new();
    private readonly ConcurrentDictionary<int, SerializedSector> _sectors = new();
    private readonly ConcurrentDictionary<int, List<SectorCommand>> _commands = new();
    private readonly Dictionary<int, NetPeer> _peers = new();          // sector id -> peer
    private readonly Dictionary<int, int> _peerSectors = new();        // peer id -> sector id
    private readonly Dictionary<int, HashSet<long>> _players = new();  // sector id -> joined player ids
    private readonly Dictionary<long, int?> _pingRequests = new();     // player -> sector that asked
    private NetManager? _net;
    private CancellationTokenSource? _cts;
    private Task? _poll;

    public int LocalPort => _net?.LocalPort ?? 0;
    public DateTime StartupTime { get; private set; }
    public IReadOnlyDictionary<int, SerializedSector> Sectors => _sectors;
    public SyncData SyncData { get; private set; } = new();
    public IReadOnlyDictionary<int, List<SectorCommand>> Commands => _commands;
    public ConcurrentQueue<string> Log { get; } = new();

    public void Start()
    {
        StartupTime = DateTime.Now;
        SyncData = new SyncData { StartupTime = StartupTime };
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += r =>
        {
            if (r.AcceptIfKey(connectionKey) is null) Print($"Rejected connection from {r.RemoteEndPoint}");
        };
        listener.PeerConnectedEvent += p => Print($"Peer {p.Id} connected from {p}");
        listener.NetworkReceiveEvent += (peer, reader, _, _) => Receive(peer, reader.GetRemainingBytes());
        listener.PeerDisconnectedEvent += (peer, info) => Disconnected(peer, info);
        _net = new NetManager(listener, new AesLayer(LayerKey)) { AutoRecycle = true };
        if (!_net.Start(port)) throw new InvalidOperationException($"Cannot listen on port {port}");
        Print($"Controller listening on port {LocalPort}");
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _poll = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                lock (_gate) _net.PollEvents();
                await Task.Delay(1);
            }
        });
    }

    public void Stop()
    {
        if (_net is null) return;
        _cts!.Cancel();
        _poll!.Wait();
        _net.Stop();
        _net = null;
        Print("Controller stopped");
    }

    public void Dispose() => Stop();

    // "<sectorId|all> <rpcId> <JSON array of arguments>", or "sectors".
    public void HandleConsoleLine(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            if (parts is ["sectors"])
            {
                foreach (var s in _sectors.Values.OrderBy(s => s.SectorId))
                    Print($"Sector {s.SectorId} '{s.Nickname}' group {s.SectorGroup} online {s.Online} sim {s.SimSpeed}");
                return;
            }
            if (parts.Length < 2) { Print("Usage: <sectorId|all> <rpcId> <JSON array of arguments>"); return; }
            var id = uint.Parse(parts[1]);
            var args = parts.Length > 2 ? JsonNode.Parse(parts[2]) as JsonArray ?? throw new FormatException("arguments must be a JSON array") : [];
            lock (_gate) SendRpc(id, args, null, parts[0] == "all" ? Others(null) : PeerOf(int.Parse(parts[0])));
        }
        catch (Exception e) { Print($"Bad console line '{line}': {e.Message}"); }
    }

    private void Receive(NetPeer peer, byte[] data)
    {
        try
        {
            var packet = JsonSerializer.Deserialize<NetworkPacket>(data)!;
            int? from = _peerSectors.TryGetValue(peer.Id, out var s) ? s : null;
            switch (packet.Operation)
            {
                case PacketOperation.Sector:
                    var sector = JsonSerializer.Deserialize<SerializedSector>(packet.Payload)!;
                    _sectors[sector.SectorId] = sector;
                    _peers[sector.SectorId] = peer;
                    _peerSectors[peer.Id] = sector.SectorId;
                    Print($"Sector {sector.SectorId} '{sector.Nickname}' registered (online {sector.Online})");
                    Send("AllSectors", sector.SectorId, [peer], PacketOperation.AllSectors,
                        JsonSerializer.SerializeToUtf8Bytes(_sectors.Values.OrderBy(x => x.SectorId).ToList()));
                    Send("AddSector", sector.SectorId, Others(peer), PacketOperation.AddSector, JsonSerializer.SerializeToUtf8Bytes(sector));
                    break;
                case PacketOperation.InitialSync:
                    if (JsonSerializer.Deserialize<InitSyncPacket>(packet.Payload)?.Data is { } d)
                    {
                        d.StartupTime = StartupTime;
                        SyncData = d;
                        Print($"Sync data stored from {from}");
                    }
                    Send("InitialSync", from, [peer], PacketOperation.InitialSync,
                        JsonSerializer.SerializeToUtf8Bytes(new InitSyncPacket { Data = SyncData }));
                    break;
                case PacketOperation.UpdateSector:
                    var update = JsonSerializer.Deserialize<SectorUpdatePacket>(packet.Payload)!;
                    if (_sectors.TryGetValue(update.SectorId, out var updated)) updated.SimSpeed = update.SimSpeed;
                    Send("UpdateSector", from, Others(peer), PacketOperation.UpdateSector, packet.Payload);
                    break;
                case PacketOperation.GridTransfer:
                    var grid = JsonSerializer.Deserialize<GridPacket>(packet.Payload)!;
                    Send("SpawnGrid", from, PeerOf(grid.TargetSectorId), PacketOperation.SpawnGrid, packet.Payload);
                    break;
                case PacketOperation.RPC:
                    Route(peer, from, RPCCallResolver.DeserializeRPCCall(packet.Payload));
                    break;
                default:
                    Print($"Ignored {packet.Operation} from {from}");
                    break;
            }
        }
        catch (Exception e) { Print($"Error handling a packet from peer {peer.Id}: {e}"); }
    }

    private void Route(NetPeer sender, int? from, RPCCall call)
    {
        var (id, a) = (call.Id, call.Arguments);
        switch (id)
        {
            case >= 1 and <= 13 or >= 1001 and <= 1004 or >= 2001 and <= 2006 or 2009 or 2016
                or >= 3001 and <= 3003 or >= 4001 and <= 4003:
                SendRpc(id, a, from, Others(sender));
                break;
            case RPCCalleeCodesPlayerID.UserJoined or RPCCalleeCodesPlayerID.UserLeft:
                var players = _players.TryGetValue(from ?? -1, out var set) ? set : _players[from ?? -1] = [];
                if (id == RPCCalleeCodesPlayerID.UserJoined) players.Add(Get<long>(a[0])); else players.Remove(Get<long>(a[0]));
                a.Add(JsonValue.Create(SectorOf(from)?.SectorGroup));
                SendRpc(id, a, from, Others(sender));
                SendPlayerCount();
                break;
            case RPCCalleeCodesPlayerID.RefreshRespawnPoints:
                a.Add(JsonValue.Create(from));
                SendRpc(id, a, from, Others(null));
                break;
            case RPCCalleeCodesPlayerID.RefreshRespawnPointsResponse or RPCCalleeCodesPlayerID.RespawnRequest:
                var last = Get<int>(a[^1]);
                a.RemoveAt(a.Count - 1);
                SendRpc(id, a, from, PeerOf(last));
                break;
            case RPCCalleeCodesPlayerID.SpawnCharacter:
                var dest = Get<int>(a[0]);
                a.RemoveAt(0);
                SendRpc(id, a, from, PeerOf(dest));
                break;
            case RPCCalleeCodesPlayerID.PlayerPingsRequested:
                _pingRequests[Get<long>(a[0])] = from;
                SendRpc(id, a, from, Others(null));
                break;
            case RPCCalleeCodesPlayerID.PlayerPingsRequestedResponse:
                SendRpc(id, a, from, _pingRequests.TryGetValue(Get<long>(a[0]), out var asker) && asker is { } k ? PeerOf(k) : []);
                break;
            case RPCCalleeCodes.SectorReady:
                if (SectorOf(from) is { } ready) { ready.Online = true; ready.SteamId = Get<ulong>(a[0]); }
                SendRpc(id, [from, a[0]!.DeepClone()], from, Others(sender));
                break;
            case RPCCalleeCodes.NexusSendMessageToServer:
                SendRpc(RPCCalleeCodes.NexusCrossServerMessage, [from, a[0]!.DeepClone(), a[1]!.DeepClone()], from, PeerOf(Get<int>(a[2])));
                break;
            case RPCCalleeCodes.NexusSendMessageToAllServers:
                SendRpc(RPCCalleeCodes.NexusCrossServerMessage, [from, a[0]!.DeepClone(), a[1]!.DeepClone()], from, Others(sender));
                break;
            case RPCCalleeCodes.CommandRequest:
                Print($"Command answer from {from} [{a[0]}]: {a[1]}");
                break;
            case RPCCalleeCodes.SectorCommands:
                var commands = a[0].Deserialize<List<SectorCommand>>() ?? [];
                _commands[from ?? -1] = commands;
                Print($"Commands of sector {from}: {string.Join(", ", commands.Select(c => c.Path))}");
                break;
            case RPCCalleeCodes.SaveRequest:
                Print($"Save requested by {from}");
                SendRpc(RPCCalleeCodes.Save, [], from, Others(null));
                break;
            case RPCCalleeCodesPlayerID.IdentityCharacterChanged or RPCCalleeCodes.NexusDiscordChatMessage or RPCCalleeCodes.NexusDiscordEmbedMessage or RPCCalleeCodes.RestartRequest:
                Print($"RPC {id} from {from} kept: {a.ToJsonString()}");
                break;
            case 6252:
                a.Add(JsonValue.Create(from));
                SendRpc(id, a, from, Others(sender));
                break;
            default:
                Print($"Unknown RPC {id} from {from}: {a.ToJsonString()}");
                SendRpc(id, a, from, Others(sender));
                break;
        }
    }

    private void Disconnected(NetPeer peer, DisconnectInfo info)
    {
        Print($"Peer {peer.Id} disconnected ({info.Reason})");
        if (!_peerSectors.Remove(peer.Id, out var id)) return;
        if (_peers.TryGetValue(id, out var p) && p == peer) _peers.Remove(id);
        if (_sectors.TryGetValue(id, out var sector)) sector.Online = false;
        SendRpc(RPCCalleeCodes.SectorDisconnected, [id], id, Others(peer));
        if (_players.Remove(id, out var left) && left.Count > 0) SendPlayerCount();
    }

    private void SendPlayerCount() =>
        SendRpc(RPCCalleeCodes.PlayerCountUpdate, [_players.Values.Sum(s => s.Count)], null, Others(null));

    private static T Get<T>(JsonNode? node) => node.Deserialize<T>()!;

    private SerializedSector? SectorOf(int? id) => id is { } i && _sectors.TryGetValue(i, out var s) ? s : null;

    private List<NetPeer> Others(NetPeer? except)
    {
        var peers = new List<NetPeer>();
        _net?.GetConnectedPeers(peers);
        peers.RemoveAll(p => p == except);
        return peers;
    }

    private List<NetPeer> PeerOf(int sectorId) =>
        _peers.TryGetValue(sectorId, out var p) && p.ConnectionState == ConnectionState.Connected ? [p] : [];

    private void SendRpc(uint id, JsonArray args, int? from, List<NetPeer> to) =>
        Send($"RPC {id}", from, to, PacketOperation.RPC, RPCCallResolver.SerializeRPCCall(id, args));

    private void Send(string what, int? from, List<NetPeer> to, PacketOperation op, byte[] payload)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(new NetworkPacket { Operation = op, Payload = payload });
        foreach (var p in to) p.Send(data, DeliveryMethod.ReliableOrdered);
        if (op != PacketOperation.UpdateSector) // twice a second from every sector: "sectors" shows it
            Print($"{what} from {from?.ToString() ?? "controller"} -> [{string.Join(",", to.Select(Name))}]");
    }

    private string Name(NetPeer p) => _peerSectors.TryGetValue(p.Id, out var s) ? s.ToString() : $"peer{p.Id}";

    private void Print(string line)
    {
        Log.Enqueue(line);
        Console.WriteLine(line);
    }
}
