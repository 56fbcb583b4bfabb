/*
 * Sends protobuf-serialized packets from the server to single clients, where a client-side mod
 * handles them. On attach, the manager registers that mod's id with the session manager as an
 * override mod. Every packet derives from an abstract base whose ProtoInclude tags record the
 * concrete subtype. SendToPlayer serializes a packet and sends it reliably to one client id on a
 * fixed message channel.
 */
using ProtoBuf;
using Sandbox.ModAPI;
using MideRio.Torch.Patches;
using Torch.API;
using Torch.API.Session;
using Torch.Managers;
using VRage.Game;
using VRage.Game.ModAPI;

namespace MideRio.Torch.Managers;

/// <summary>
///     responsible for handling communication with the mod on clients
/// </summary>
public class ClientCommunicationManager : Manager
{
    //This is the ID for the mod that handles clientside packets
    private const ulong ModId = 3351391303;

    [Dependency] private readonly ITorchSessionManager _sessionManager = null!;

    public ClientCommunicationManager(ITorchBase torchInstance) : base(torchInstance)
    {
    }

    public override void Attach()
    {
        // Runs after the [Dependency] field has been injected, so the session manager is available
        // here to register the client-side mod.
        _sessionManager.AddOverrideMod(ModId);
    }
    
    public static void SendJoinPacket(string connectionString, ulong target)
    {
        new JoinServerPacket { ConnectionString = connectionString }.SendToPlayer(target);
    }

    public static void SendSpawnPacket(MyObjectBuilder_CubeGrid grid, ulong target)
    {
        new CrossSectorSpawnPacket { Grid = grid }.SendToPlayer(target);
    }
}

//Packets
[ProtoContract]
[ProtoInclude(1, typeof(JoinServerPacket))]
[ProtoInclude(2, typeof(CrossSectorSpawnPacket))]
[ProtoInclude(3, typeof(OpenTerminalPagePacket))]
public abstract class BasePacket
{
}

[ProtoContract]
public class OpenTerminalPagePacket : BasePacket
{
    [ProtoMember(1)] public required MyTerminalPageEnum Page { get; set; }
}

[ProtoContract]
public class JoinServerPacket : BasePacket
{
    [ProtoMember(1)] public required string ConnectionString { get; set; }
}

[ProtoContract]
public class CrossSectorSpawnPacket : BasePacket
{
    [ProtoMember(1)] public required MyObjectBuilder_CubeGrid Grid { get; set; }
}

public static class PacketExtensions
{
    public static void SendToPlayer<T>(this T packet, ulong client) where T : BasePacket
    {
        // The ProtoInclude tags on BasePacket let a receiver deserialize the data as BasePacket
        // and still get the subtype back: 1 for join, 2 for spawn, 3 for terminal page.
        var data = MyAPIGateway.Utilities.SerializeToBinary(packet);
        MyAPIGateway.Multiplayer.SendMessageTo(50611, data, client, true);
    }
}
