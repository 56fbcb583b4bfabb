/*
 * Keeps the LiteNetLib link to the controller and carries JSON-encoded NetworkPacket values both
 * ways. Incoming packets are handed to PacketProcessing, and outgoing ones are sent to every
 * connected peer. Until OnLocalSectorReady runs, packets are held in one shared queue and replayed
 * in order once it does. Incoming InitialSync and outgoing InitialSync and Sector packets skip the
 * queue. A disconnect stops polling, clears the known sectors and the tree, and schedules a
 * reconnect.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Utils;
using Torch;

namespace MideRio.Torch;

internal class SocketConnection
{
    /// <summary>
    /// Each entry pairs a packet with true when it was received and still needs processing, or
    /// false when it still needs sending.
    /// </summary>
    private static readonly ConcurrentQueue<(NetworkPacket, bool)> PendingPackets = new();
    public static EventBasedNetListener listener = new();
    /// <summary>
    /// Every datagram passes through an AesLayer on its way in and out.
    /// </summary>
    public static NetManager client              = new(listener, new AesLayer(Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")));
    private static bool _running;
    private static bool Ready;

    /// <summary>
    /// Handlers are attached once here, so reconnects reuse the same listener.
    /// </summary>
    static SocketConnection()
    {
        listener.PeerDisconnectedEvent += Listener_PeerDisconnectedEvent;
        listener.PeerConnectedEvent += Listener_PeerConnectedEvent;
        listener.NetworkReceiveEvent += Listener_NetworkReceiveEvent;
    }

    public static void Connect()
    {
        client.Start();
        // EncryptionKey is passed as the LiteNetLib connection key.
        client.Connect(Plugin.Config.Host, Plugin.Config.Port, Plugin.Config.EncryptionKey);
        _running = true;
        // LiteNetLib raises listener events only inside PollEvents, so this loop drives every
        // callback below until a disconnect clears _running.
        _ = Task.Run(async () =>
        {
            while (_running)
            {
                client.PollEvents();
                await Task.Delay(TimeSpan.FromSeconds(0.001));
            }
        });

        
    }

    /// <summary>
    /// Ready is set before draining, so SendPacket calls inside the loop send at once instead of
    /// queueing again. Replayed received packets are processed against FirstPeer, not the peer they
    /// arrived from.
    /// </summary>
    public static void OnLocalSectorReady()
    {
        Ready = true;
        while ( PendingPackets.TryDequeue(out var pending))
        {
            (NetworkPacket packet, bool receiving) = pending;
            if (receiving)
                PacketProcessing.CallPacketProcessor(client.FirstPeer, packet);
            else SendPacket(packet.Operation, packet.Payload);
        }
    }

    private static void Listener_NetworkReceiveEvent(NetPeer peer, NetPacketReader reader, byte channel, DeliveryMethod deliveryMethod)
    {
        try
        {
            // Deserialization failures are caught and logged, and the reader is still recycled
            // afterwards.
            var networkPacket = JsonSerializer.Deserialize<NetworkPacket>(reader.GetRemainingBytesSegment());
            //Here to avoid issues with packets beeing processed before the local sector is ready
            if (!Ready &&  networkPacket.Operation != PacketOperation.InitialSync)
            {
                PendingPackets.Enqueue((networkPacket, true));
                // Recycled here because the early return skips the recycle at the end.
                reader.Recycle();
                return;
            }
            PacketProcessing.CallPacketProcessor(peer, networkPacket);
            
        }
        catch (Exception e)
        {
            Plugin.Log.Error(e);
        }

        reader.Recycle();
    }

    private static void Listener_PeerConnectedEvent(NetPeer peer)
    {
        // Announces this sector from the config values. Online reports whether the local sector is
        // ready yet, and Sector packets skip the pending queue in SendPacket.
        SendPacket(PacketOperation.Sector, JsonSerializer.SerializeToUtf8Bytes(new SerializedSector()
        {
            Nickname = Plugin.Config.SectorName,
            ConnectionString = Plugin.Config.ConnectionAddress,
            SectorCenter = Plugin.Config.SectorCenter,
            SectorId = Plugin.Config.SectorId,
            SectorRadius = Plugin.Config.SectorRadius,
            SectorGroup = Plugin.Config.SectorGroup,
            Online = Ready,
        }));
        Plugin.Log.Info($"connected to {peer}");
    }
    private  static void Listener_PeerDisconnectedEvent(NetPeer peer, DisconnectInfo disconnectInfo)
    {
        // Ends the polling loop; the delayed Connect below starts a new loop.
        _running = false;
        Plugin.KnownSectors.Clear();
        SectorTree.ClearTree();
        Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(2.5));
            SocketConnection.Connect();
        });
        
    }
    public static void Disconnect()
    {
        client.Stop();
        client.DisconnectAll();
    }
    
    public static void SendRPCCall(uint id, params object[] parameters)
    {
        if (RPCCallResolver.ExecutingMethods.Contains(id)) return;
        // Each argument is serialized using its runtime type, or object when it is null, with the
        // resolver's shared options.
        SendPacket(PacketOperation.RPC, RPCCallResolver.SerializeRPCCall(id, new JsonArray(parameters.Select(b => JsonSerializer.SerializeToNode(b, b?.GetType() ?? typeof(object), RPCCallResolver.Options)).ToArray())));
    }

    public static void SendPacket(PacketOperation operation, byte[] payload)
    {
        NetworkPacket networkPacket = new NetworkPacket
        {
            Operation = operation,
            Payload = payload,
        };
        // Only InitialSync and Sector packets go out before readiness; everything else waits in
        // PendingPackets.
        if (!Ready && networkPacket.Operation is not (PacketOperation.InitialSync or PacketOperation.Sector))
        {
            PendingPackets.Enqueue((networkPacket, false));
            return;
        }
        // Sent reliably and in order to all connected peers.
        client.SendToAll(JsonSerializer.SerializeToUtf8Bytes(networkPacket), DeliveryMethod.ReliableOrdered);
    }
}
