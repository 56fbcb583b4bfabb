// Stand-in for Torch: the chat, multiplayer and network managers, mod communication and the physics memory patch.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using NLog;
using Sandbox.Engine.Multiplayer;
using Sandbox.Game.World;
using Torch.API;
using Torch.API.Managers;
using Torch.Managers;
using Torch.Mod.Messages;
using VRage.Network;
using VRageMath;

namespace Torch.Managers.ChatManager
{
    public class ChatManagerServer(ITorchBase torch) : Manager(torch)
    {
        static readonly Logger Log = LogManager.GetLogger("Chat");
        public event MessageRecievedDel MessageRecieved;

        // Chat typed on the server console: raised to the handlers, then logged unless one consumed it.
        public void SendMessageAsSelf(string message) => RaiseMessageRecieved(new TorchChatMessage("Server", null, message));

        // A chat message arriving at the server; returns whether a handler consumed it.
        public bool RaiseMessageRecieved(TorchChatMessage message)
        {
            bool consumed = false;
            MessageRecieved?.Invoke(message, ref consumed);
            if (!consumed) Log.Info(message.ToString());
            return consumed;
        }
    }
}

namespace Torch.Server.Managers
{
    public class MultiplayerManagerDedicated(ITorchBase torch) : Manager(torch), IMultiplayerManagerServer
    {
        static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public event Action<ulong, bool> PlayerBanned;
        public event Action<ulong> PlayerKicked;
        public Dictionary<ulong, string> Players { get; } = new();

        public override void Attach()
        {
            MyMultiplayer.Static.ClientJoined += (steamId, name) => Players[steamId] = name;
            MyMultiplayer.Static.ClientLeft += (steamId, _) => Players.Remove(steamId);
        }

        public void BanPlayer(ulong steamId, bool banned = true) => Torch.Invoke(() =>
        {
            MyMultiplayer.Static.BanClient(steamId, banned);
            Log.Info($"{(banned ? "Banned" : "Unbanned")} {steamId}");
            PlayerBanned?.Invoke(steamId, banned);
        }, nameof(BanPlayer));

        public void KickPlayer(ulong steamId) => Torch.Invoke(() =>
        {
            MyMultiplayer.Static.KickClient(steamId);
            Log.Info($"Kicked {steamId}");
            PlayerKicked?.Invoke(steamId);
        }, nameof(KickPlayer));
    }
}

namespace Torch.Managers
{
    // Raises a game network event: runs the event method here, as the game does for a broadcast event, and logs what goes to clients.
    public static class NetworkManager
    {
        static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public static readonly ConcurrentQueue<(MethodInfo Method, object[] Args, EndpointId Target)> Raised = new();

        /// <summary>
        /// Nothing goes over the network in this stub: the call is queued on Raised, logged and run
        /// in this process. Torch serializes the event and sends it to the target client or to all
        /// clients.
        /// </summary>
        static void Raise(MethodInfo method, EndpointId target, params object[] args)
        {
            Raised.Enqueue((method, args, target));
            Log.Info($"event {method.DeclaringType?.Name}.{method.Name}({string.Join(", ", args)}) to {(target.Value == 0 ? "all clients" : target.ToString())}");
            try { method.Invoke(null, args); }
            catch (TargetInvocationException e) { Log.Error(e.InnerException, $"event {method.Name} failed"); }
        }

        public static void RaiseStaticEvent<T1>(MethodInfo method, T1 arg1, EndpointId target = default, Vector3D? position = null) =>
            Raise(method, target, arg1);

        public static void RaiseStaticEvent<T1, T2>(MethodInfo method, T1 arg1, T2 arg2, EndpointId target, Vector3D? position) =>
            Raise(method, target, arg1, arg2);

        public static void RaiseStaticEvent<T1, T2, T3, T4, T5>(MethodInfo method, T1 arg1, T2 arg2, T3 arg3, T4 arg4, T5 arg5,
            EndpointId target = default, Vector3D? position = null) => Raise(method, target, arg1, arg2, arg3, arg4, arg5);
    }
}

namespace Torch.Mod
{
    public static class ModCommunication
    {
        static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public static readonly ConcurrentQueue<(MessageBase Message, ulong Target)> Sent = new();

        /// <summary>
        /// The message is only queued on Sent and logged here; Torch's mod communication sends it
        /// to the client with that id.
        /// </summary>
        public static void SendMessageTo(MessageBase message, ulong target)
        {
            Sent.Enqueue((message, target));
            Log.Info($"mod message to {target}: {message}");
        }
    }
}

namespace Torch.Mod.Messages
{
    public abstract class MessageBase { }

    public class JoinServerMessage(string address) : MessageBase
    {
        public string Address { get; } = address;
        public override string ToString() => $"JoinServer {Address}";
    }
}

namespace Torch.Patches
{
    public static class PhysicsMemoryPatch
    {
        static readonly Logger Log = LogManager.GetCurrentClassLogger();

        // Torch's answer to the physics running out of memory: save the world and skip the allocation.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PrefixPhysics()
        {
            Log.Warn("Physics memory low: saving the world");
            MySession.Static.Save();
            return false;
        }
    }
}
