/*
 * Waits for Torch to report the game as Loaded, then announces the sector as ready, marks it
 * online, routes ban, kick and chat events to the hook classes, publishes a description of every
 * registered chat command, and registers the Seamless message handler. Each command is described
 * by its space-joined path, its parameters reduced to coarse type categories with an optional
 * flag, and the name of its owning plugin, or "Torch" if it has none.
 */
using System.Reflection;
using MideRio.Torch.Hooks;
using Sandbox;
using Sandbox.Game;
using Sandbox.Game.Multiplayer;
using Sandbox.ModAPI;
using MideRio.Torch.Compatability;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.Commands;
using Torch.Managers;
using Torch.Managers.ChatManager;
using Torch.Utils;
using MideRio.RPC;
using MideRio.PacketHandlers;

namespace MideRio.Torch.Managers;

internal class StartupManager : Manager
{
    /// <summary>
    /// Reads the private _method field of a Command, which gives the parameter list used below.
    /// </summary>
    [ReflectedGetter(Name = "_method")]
    static readonly Func<Command, MethodInfo> CommandMethodGetter;

    /// <summary>
    /// The Dependency fields are filled in by Torch's manager system, not by the constructor.
    /// </summary>
    [Dependency]
    readonly IMultiplayerManagerServer _multiplayerManager;

    [Dependency]
    readonly ChatManagerServer _chatManager;

    [Dependency]
    readonly CommandManager _commandManager;

    public StartupManager(ITorchBase torchInstance) : base(torchInstance)
    {
    }

    public override void Attach()
    {
        Torch.GameStateChanged += TorchOnGameStateChanged;
    }

    private void TorchOnGameStateChanged(MySandboxGame game, TorchGameState newState)
    {
        // Only the Loaded state triggers setup; every other state change is ignored.
        if (newState == TorchGameState.Loaded)
            OnReady();
    }

    void OnReady()
    {
        // The local sector is marked ready before the SectorReady RPC carrying this server's id is
        // sent.
        SocketConnection.OnLocalSectorReady();
        
        SocketConnection.SendRPCCall(RPCCalleeCodes.SectorReady, Sync.MyId);
        
        if (Plugin.LocalSector is not null)
            Plugin.LocalSector.Online = true;

        _multiplayerManager.PlayerBanned += PlayerIdHooks.BanClientPostfix;
        // Kicks are forwarded to the hook with both flags set to true.
        _multiplayerManager.PlayerKicked += b => PlayerIdHooks.KickClientPostfix(b, true, true);

        _chatManager.MessageRecieved += MessageHooks.OnChatMessage;

        List<SectorCommand> commands = _commandManager.Commands.WalkTree()
            .Where(b => b.IsCommand)
            .Select(b => b.Command)
            .Select(b => new SectorCommand(string.Join(" ", b.Path), CommandMethodGetter(b).GetParameters().Select(p =>
            {
                // Nullable types are unwrapped so that int? maps to Integer, while nullability
                // itself makes the argument optional.
                var isNullable = Nullable.GetUnderlyingType(p.ParameterType) is not null;

                var type = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;

                // For example, int? count becomes Integer and optional, string name with no
                // default becomes String and required, and any other type, such as an enum,
                // becomes Unknown.
                var arg = new SectorCommandArgument(p.Name!, p.ParameterType switch
                {
                    _ when type == typeof(double) ||
                           type == typeof(float) ||
                           type == typeof(decimal) => SectorCommandArgumentType.Decimal,

                    _ when type == typeof(long) ||
                           type == typeof(ulong) ||
                           type == typeof(uint) ||
                           type == typeof(int) => SectorCommandArgumentType.Integer,

                    _ when type == typeof(string) => SectorCommandArgumentType.String,
                    _ when type == typeof(bool) => SectorCommandArgumentType.Boolean,

                    _ => SectorCommandArgumentType.Unknown
                }, isNullable || p.HasDefaultValue);

                return arg;
            }).ToList(), b.Plugin?.Name ?? "Torch")).ToList();

        SocketConnection.SendRPCCall(RPCCalleeCodes.SectorCommands, commands);

        // The handler is registered on the Seamless channel only after the command list has been
        // sent.
        MyAPIGateway.Multiplayer.RegisterSecureMessageHandler(SeamlessImplementation.Channel,
            SeamlessImplementation.HandleSeamlessMessage);
    }
}
