/*
 * Tests the shared pieces without a running sector: RPC dispatch to an attributed static method,
 * the AES packet layer, a saved-entity record through protobuf and JSON, and identity ids derived
 * from names. RPCCallResolver.Init finds TestCallees by scanning this assembly. The callee stores
 * what it received in a static field, which the test then reads.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MideRio.DatabaseEntities;
using MideRio.RPC;
using MideRio.Utils;
using Xunit;

namespace MideRio.Tests;

/// <summary>
/// Public fields rather than properties, so the call round-trips only if the resolver's JSON
/// options handle fields.
/// </summary>
public struct FieldStruct
{
    public ulong SteamId;
    public int SerialId;
}

public static class TestCallees
{
    public static (FieldStruct, long, List<Gps>, bool)? Received;

    /// <summary>
    /// The test's serialized call names this id. The callee records its arguments and whether the
    /// resolver lists the id as executing while the call runs.
    /// </summary>
    [RPCCallee(990001u)]
    public static void Callee(FieldStruct id, long amount, List<Gps> gps)
    {
        Received = (id, amount, gps, RPCCallResolver.ExecutingMethods.Contains(990001u));
    }
}

public class SharedTests
{
    [Fact]
    public void RpcCallReachesTheCalleeWithTypedArgumentsAndIsExecutingOnlyWhileItRuns()
    {
        RPCCallResolver.Init([typeof(TestCallees).Assembly]);
        object[] args = [new FieldStruct { SteamId = 76561198000000001, SerialId = 2 }, 42L, new List<Gps> { new() { Name = "Base", Hash = 7 } }];
        var payload = RPCCallResolver.SerializeRPCCall(990001u,
            new JsonArray(args.Select(b => JsonSerializer.SerializeToNode(b, b.GetType(), RPCCallResolver.Options)).ToArray()));

        // The assertions right after rely on Invoke having run the callee before it returns.
        RPCCallResolver.Invoke(payload);

        var (id, amount, gps, executing) = TestCallees.Received!.Value;
        Assert.Equal(76561198000000001ul, id.SteamId);
        Assert.Equal(2, id.SerialId);
        Assert.Equal(42L, amount);
        Assert.Equal(("Base", 7), (gps[0].Name, gps[0].Hash));
        Assert.True(executing);
        // Once the call is over, the id is no longer listed as executing.
        Assert.DoesNotContain(990001u, RPCCallResolver.ExecutingMethods);
    }

    [Fact]
    public void AesLayerPassesPacketsWithTheSameKeyOnly()
    {
        var key = Convert.FromBase64String("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=");
        var endPoint = new IPEndPoint(IPAddress.Loopback, 1);
        byte[] plain = [1, 2, 3, 4, 5];
        // The layer works on data in place through the refs, so plain is kept apart for
        // comparison.
        var data = plain.ToArray();
        int offset = 0, length = data.Length;
        new AesLayer(key).ProcessOutBoundPacket(ref endPoint, ref data, ref offset, ref length);
        Assert.NotEqual(plain, data.Take(length));

        // Copies are taken before the in-place decrypt: one for a wrong key, and one with a
        // flipped bit.
        var copy = data.ToArray();
        int copyLength = length;
        var tampered = data.ToArray();
        int tamperedLength = length;
        tampered[0] ^= 1;
        new AesLayer(key).ProcessInboundPacket(ref endPoint, ref tampered, ref tamperedLength);
        // A tampered packet comes back with length 0.
        Assert.Equal(0, tamperedLength);
        new AesLayer(key).ProcessInboundPacket(ref endPoint, ref data, ref length);
        Assert.Equal(plain, data.Take(length));

        var otherKey = key.ToArray();
        otherKey[0] = 1;
        new AesLayer(otherKey).ProcessInboundPacket(ref endPoint, ref copy, ref copyLength);
        // With a key differing in one byte, the result must not be the plain bytes.
        Assert.NotEqual(plain, copy.Take(copyLength));
    }

    [Fact]
    public void ASavedEntityRecordCrossesProtobufAndJson()
    {
        var entity = new SavedEntityInfo { Position = new(1, 2, 3), Name = "Rover", Type = "MyObjectBuilder_CubeGrid" };
        var stream = new MemoryStream();
        ProtoBuf.Serializer.Serialize(stream, entity);
        // The stream is rewound; otherwise deserializing would start at its end.
        stream.Position = 0;
        var fromProtobuf = ProtoBuf.Serializer.Deserialize<SavedEntityInfo>(stream);
        var fromJson = JsonSerializer.Deserialize<SavedEntityInfo>(JsonSerializer.Serialize(entity))!;
        // Both copies must keep the name and the Z of Position, which is read through PositionVec.
        foreach (var back in new[] { fromProtobuf, fromJson })
            Assert.Equal(("Rover", 3.0), (back.Name, back.PositionVec.Z));
    }

    [Fact]
    public void IdentityIdIsTheSameForTheSameName()
    {
        Assert.Equal(Identity.GetId("Space Pirates"), Identity.GetId("Space Pirates"));
        Assert.NotEqual(Identity.GetId("Space Pirates"), Identity.GetId("Space Traders"));
    }
}
