/*
 * Plays a second sector for the tests over LiteNetLib. The constructor connects to the controller
 * and announces its SerializedSector once connected. Every incoming packet is added to Received in
 * arrival order, and the wait helpers poll that queue. Nothing is ever taken out of Received, so
 * waits must match on what a packet contains rather than on whether it is new.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using LiteNetLib;
using MideRio.PacketHandlers;
using MideRio.RPC;
using MideRio.Utils;

namespace MideRio.Tests.Harness;

// A second sector played by the test: a LiteNetLib peer of the controller that records what it receives.
public sealed class FakeSector : IDisposable
{
    private readonly NetManager _client;
    public readonly ConcurrentQueue<NetworkPacket> Received = new();
    public readonly SerializedSector Sector;

    public FakeSector(int port, string key, SerializedSector sector)
    {
        Sector = sector;
        var listener = new EventBasedNetListener();
        // Each successful connect sends the sector description as a Sector packet, so the
        // controller learns this sector's id, center and radius.
        listener.PeerConnectedEvent += _ => Send(PacketOperation.Sector, JsonSerializer.SerializeToUtf8Bytes(Sector));
        listener.NetworkReceiveEvent += (_, reader, _, _) =>
        {
            // The whole remaining segment is one JSON NetworkPacket, and the reader is recycled
            // only after it has been deserialized.
            Received.Enqueue(JsonSerializer.Deserialize<NetworkPacket>(reader.GetRemainingBytesSegment())!);
            reader.Recycle();
        };
        // UnsyncedEvents makes LiteNetLib raise events on its own thread without PollEvents, which
        // is why Received is a concurrent queue.
        _client = new NetManager(listener, new AesLayer(new byte[32])) { UnsyncedEvents = true };
        _client.Start();
        // The key is LiteNetLib's connection key, the same Key the fixture gives the controller.
        _client.Connect("127.0.0.1", port, key);
    }

    public void Send(PacketOperation operation, byte[] payload) =>
        _client.SendToAll(JsonSerializer.SerializeToUtf8Bytes(new NetworkPacket { Operation = operation, Payload = payload }),
            DeliveryMethod.ReliableOrdered);

    /// <summary>
    /// Each argument is serialized on its own with the resolver's options. Because the arguments
    /// are typed object, each is written by its runtime type. The results are wrapped in one JSON
    /// array under the call id.
    /// </summary>
    public void SendRpc(uint id, params object?[] args) =>
        Send(PacketOperation.RPC, RPCCallResolver.SerializeRPCCall(id,
            new JsonArray(args.Select(b => JsonSerializer.SerializeToNode(b, RPCCallResolver.Options)).ToArray())));

    /// <summary>
    /// Returns the first matching packet ever received, not one newer than this call, so callers
    /// that might hit an older packet must filter on something unique.
    /// </summary>
    public NetworkPacket WaitFor(PacketOperation operation, Func<NetworkPacket, bool>? match = null) =>
        Wait.For(() => Received.FirstOrDefault(p => p.Operation == operation && (match?.Invoke(p) ?? true)), $"{operation} at sector {Sector.SectorId}");

    /// <summary>
    /// Each RPC payload is deserialized once to compare ids, and the matching one is deserialized
    /// again for the result.
    /// </summary>
    public RPCCall WaitForRpc(uint id) =>
        RPCCallResolver.DeserializeRPCCall(WaitFor(PacketOperation.RPC, p => RPCCallResolver.DeserializeRPCCall(p.Payload).Id == id).Payload);

    /// <summary>
    /// Unlike WaitForRpc, this looks once and does not wait.
    /// </summary>
    public bool HasRpc(uint id) =>
        Received.Any(p => p.Operation == PacketOperation.RPC && RPCCallResolver.DeserializeRPCCall(p.Payload).Id == id);

    public void Dispose() => _client.Stop();
}

public static class Wait
{
    /// <summary>
    /// Polls get every 20 ms until it yields a value that is neither null nor boolean false, and
    /// throws TimeoutException after the given seconds (15 by default).
    /// </summary>
    public static T For<T>(Func<T?> get, string what, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            if (get() is { } value && !Equals(value, false))
                return value;
            Thread.Sleep(20);
        }
        throw new TimeoutException($"Waited in vain for {what}");
    }

    /// <summary>
    /// The bool is mapped to true or null so that false keeps the poll going.
    /// </summary>
    public static void Until(Func<bool> condition, string what, int seconds = 15) => For(() => condition() ? (object)true : null, what, seconds);
}
