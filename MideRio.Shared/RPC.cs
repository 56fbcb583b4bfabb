/*
 * Runs static methods by numeric id across processes. Init finds static methods tagged with
 * RPCCallee by reflection. A call travels as JSON of its id and an argument array, and Invoke
 * turns each array element into the parameter type of the target method before calling it. A
 * per-thread set of running ids stops the same id from running again while it is already in
 * progress on that thread. The constant classes and enums list the ids both ends must agree on.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MideRio.RPC;

/// <summary>
/// Init only looks at static methods, so the attribute on an instance method has no effect.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class RPCCallee(uint id) : Attribute
{
    public uint Id { get; } = id;
}

public record RPCCall(uint Id, JsonArray Arguments);

public static class RPCCallResolver
{
    // Game structs carry public fields (MyPlayer.PlayerId, RespawnMsg): the JSON must carry them too.
    public static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    /// <summary>
    /// One method per id. If two methods carry the same id, the one scanned last wins.
    /// </summary>
    private static readonly Dictionary<uint, MethodInfo> Callees = new();

    /// <summary>
    /// Field initializers do not run per thread for ThreadStatic fields, so the set is created
    /// lazily on first use in each thread.
    /// </summary>
    [ThreadStatic] private static HashSet<uint>? _executingMethods;

    // The calls running on this thread: hooks they set off don't send them back.
    public static HashSet<uint> ExecutingMethods => _executingMethods ??= [];

    public static void Init(IEnumerable<Assembly> assemblies)
    {
        // Scans every type of each assembly, including public and non-public static methods.
        foreach (var method in assemblies.SelectMany(a => a.GetTypes())
                     .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
        {
            if (method.GetCustomAttribute<RPCCallee>() is { } callee)
                Callees[callee.Id] = method;
        }
    }

    public static byte[] SerializeRPCCall(uint id, JsonArray arguments)
    {
        return JsonSerializer.SerializeToUtf8Bytes(new RPCCall(id, arguments), Options);
    }

    public static RPCCall DeserializeRPCCall(byte[] payload)
    {
        // A payload of JSON null yields null despite the null-forgiving operator, and it then
        // fails at the first member access.
        return JsonSerializer.Deserialize<RPCCall>(payload, Options)!;
    }

    // Runs the callee of the call with its arguments converted to the callee's parameter types.
    public static void Invoke(byte[] payload)
    {
        var call = DeserializeRPCCall(payload);
        if (!Callees.TryGetValue(call.Id, out var method))
            throw new InvalidOperationException($"No RPC callee for id {call.Id}");

        var parameters = method.GetParameters();
        var arguments = new object?[parameters.Length];
        // Missing trailing arguments take the parameter's default value, or null otherwise, and
        // extra arguments are ignored. For example, one argument sent to (long a, int b = 3) gives
        // [a, 3]. For a value-type parameter without a default, MethodInfo.Invoke turns null into
        // a zero value.
        for (var i = 0; i < parameters.Length; i++)
            arguments[i] = i < call.Arguments.Count
                ? call.Arguments[i].Deserialize(parameters[i].ParameterType, Options)
                : parameters[i].HasDefaultValue ? parameters[i].DefaultValue : null;

        // Arguments are converted before this check, so conversion errors still throw even for a
        // call that is then skipped. A repeated id on this thread is dropped silently.
        if (!ExecutingMethods.Add(call.Id))
            return;
        try
        {
            // An exception from the method arrives wrapped in TargetInvocationException.
            method.Invoke(null, arguments);
        }
        finally
        {
            // Runs even when the method throws, so the id can be called again afterwards.
            ExecutingMethods.Remove(call.Id);
        }
    }
}

/// <summary>
/// Both ends must use the same numbers. The controller routes some of these ids specially.
/// </summary>
public static class RPCCalleeCodes
{
    public const uint SectorReady = 5001;
    public const uint SectorDisconnected = 5002;
    public const uint PlayerCountUpdate = 5003;
    public const uint NexusSendMessageToServer = 5004;
    public const uint NexusSendMessageToAllServers = 5005;
    public const uint NexusDiscordChatMessage = 5006;
    public const uint NexusCrossServerMessage = 5007;
    public const uint CommandRequest = 5008;
    public const uint SectorCommands = 5009;
    public const uint NexusDiscordEmbedMessage = 5010;
    public const uint SaveRequest = 5011;
    public const uint Save = 5012;
    public const uint RestartRequest = 5013;
}

public static class RPCCalleeCodesPlayerID
{
    public const uint NewPlayer = 2001;
    public const uint NewIdentityCreation = 2002;
    public const uint UserKick = 2003;
    public const uint UserBan = 2004;
    public const uint UserPromote = 2005;
    public const uint AdminSettings = 2006;
    public const uint UserJoined = 2007;
    public const uint UserLeft = 2008;
    public const uint UserToolsChange = 2009;
    public const uint RefreshRespawnPoints = 2010;
    public const uint RefreshRespawnPointsResponse = 2011;
    public const uint RespawnRequest = 2012;
    public const uint PlayerTransferRequest = 2013;
    public const uint ClearIdentityCharacters = 2016;
    public const uint SpawnCharacter = 2017;
    public const uint PlayerPingsRequested = 2018;
    public const uint PlayerPingsRequestedResponse = 2019;
    public const uint IdentityCharacterChanged = 2020;
}

/// <summary>
/// RefreshRespawn and RequestRespawn have the same values as RefreshRespawnPoints and
/// RespawnRequest.
/// </summary>
public enum RPCCalleeIDs
{
    RefreshRespawn = 2010,
    RequestRespawn = 2012,
    ToolbarSlotClear = 4001,
    ToolbarSlotChange = 4002,
    NewToolbar = 4003,
}

/// <summary>
/// These values fall inside the ranges 1–13 and 3001–3003 that the controller forwards to the other
/// sectors unchanged.
/// </summary>
public enum PacketId
{
    FactionCreate = 1,
    FactionStateChangeSuccess = 2,
    FactionDiscovered = 3,
    FactionChangeAutoAccept = 4,
    FactionEdit = 5,
    FactionChangeReputation = 6,
    FactionPlayerReputation = 7,
    FactionPlayerChangeRelation = 8,
    FactionPlayerChangeReputation = 9,
    FactionForceRelationToPlayer = 10,
    FactionAddStation = 11,
    FactionRemoveStation = 12,
    FactionStoreChanged = 13,
    SendGpsAdded = 3001,
    SendGpsRemoved = 3002,
    SendGpsModified = 3003,
}
