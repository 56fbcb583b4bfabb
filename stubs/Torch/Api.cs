// Stand-in for Torch (Torch.API): the interfaces of the host, its plugins, sessions and managers, and the chat message.
using Sandbox;
using Sandbox.Game.Gui;
using Torch.API.Managers;
using Torch.API.Session;
using Torch.Managers;
using VRageMath;

namespace Torch.API
{
    public enum TorchGameState { Creating, Created, Loading, Loaded, Unloading, Unloaded }

    public delegate void TorchGameStateChangedDel(MySandboxGame game, TorchGameState newState);

    /// <summary>
    /// Declares a subset of Torch's ITorchBase, which also has members such as Config, Plugins,
    /// Start and Stop.
    /// </summary>
    public interface ITorchBase
    {
        TorchGameState GameState { get; }
        event TorchGameStateChangedDel GameStateChanged;
        ITorchSession CurrentSession { get; }
        DependencyManager Managers { get; }
        void Invoke(Action action, string caller = "");
        Task InvokeAsync(Action action, string caller = "");
    }

    public interface ITorchPlugin : IDisposable
    {
        string Name { get; }
        void Init(ITorchBase torch);
    }
}

namespace Torch.API.Managers
{
    public interface IManager
    {
        void Attach();
        void Detach();
    }

    public interface IMultiplayerManagerServer : IManager
    {
        event Action<ulong, bool> PlayerBanned;
        event Action<ulong> PlayerKicked;
    }

    public delegate void MessageRecievedDel(TorchChatMessage msg, ref bool consumed);

    public struct TorchChatMessage
    {
        public DateTime Timestamp;
        public string Author;
        public ulong? AuthorSteamId;
        public string Message;
        public ChatChannel Channel;
        public long Target;
        public string Font;
        public Color Color;

        public TorchChatMessage(string author, ulong? authorSteamId, string message, ChatChannel channel = ChatChannel.Global, long target = 0, string font = "Blue")
        {
            Timestamp = DateTime.Now;
            Author = author;
            AuthorSteamId = authorSteamId;
            Message = message;
            Channel = channel;
            Target = target;
            Font = font;
            Color = new Color(0xFFFFFFFFu);
        }

        public override string ToString() => $"[{Channel}] {Author}: {Message}";
    }
}

namespace Torch.API.Session
{
    public interface ITorchSession
    {
        ITorchBase Torch { get; }
        DependencyManager Managers { get; }
    }

    public interface ITorchSessionManager : IManager
    {
        void AddFactory(Func<ITorchSession, IManager> factory);
        void AddOverrideMod(ulong modId);
    }
}
