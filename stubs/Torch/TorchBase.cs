// Stand-in for Torch: the host (plugin loading, the game thread, the session lifecycle, the console), plugins, sessions and managers.
using System.Reflection;
using HarmonyLib;
using NLog;
using Sandbox;
using Sandbox.Game.World;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Session;
using Torch.Commands;
using Torch.Managers;
using Torch.Managers.ChatManager;
using Torch.Managers.PatchManager;
using Torch.Server.Managers;
using Torch.Utils;

namespace Torch
{
    public abstract class TorchPluginBase : ITorchPlugin
    {
        /// <summary>
        /// The name here is the plugin assembly's name; Torch takes a plugin's name from its
        /// manifest.
        /// </summary>
        public string Name => GetType().Assembly.GetName().Name;
        public string StoragePath { get; set; }
        public ITorchBase Torch { get; private set; }
        public virtual void Init(ITorchBase torch) { Torch = torch; }
        public virtual void Dispose() { }
    }

    public class TorchSession(ITorchBase torch) : ITorchSession
    {
        public ITorchBase Torch { get; } = torch;
        public DependencyManager Managers { get; } = new();
    }

    // The host: one per process (TorchBase.Instance). Create it, LoadPlugin, Start, RunConsole (or RunConsoleLine), Stop.
    public class TorchBase : ITorchBase
    {
        public static TorchBase Instance { get; private set; }
        static readonly Logger Log = LogManager.GetLogger("Torch");
        public static readonly Harmony Harmony = new("Torch");

        public string InstancePath { get; }
        public string WorldPath { get; }
        public TorchGameState GameState { get; private set; } = TorchGameState.Created;
        public event TorchGameStateChangedDel GameStateChanged;
        public ITorchSession CurrentSession { get; private set; }
        public DependencyManager Managers { get; } = new();
        public TorchSessionManager SessionManager { get; }
        public List<TorchPluginBase> Plugins { get; } = new();
        public Thread GameThread { get; }
        volatile bool _running = true;
        public bool IsRunning => _running;

        public TorchBase(string instancePath, string worldPath)
        {
            if (LogManager.Configuration == null)
                LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(LogLevel.Debug)
                    .WriteToConsole("${time} [${level}] ${logger}: ${message}${onexception:${newline}${exception:format=tostring}}"));
            Instance = this;
            InstancePath = Path.GetFullPath(instancePath);
            WorldPath = Path.GetFullPath(worldPath);
            Directory.CreateDirectory(InstancePath);
            Managers.Add(SessionManager = new TorchSessionManager(this));
            new MySandboxGame();
            GameThread = new Thread(GameLoop) { Name = "Game", IsBackground = true };
            GameThread.Start();
        }

        void GameLoop()
        {
            while (_running)
            {
                try { MySandboxGame.Static.Update(); }
                catch (Exception e) { Log.Error(e, "Game update failed"); }
                Thread.Sleep(16);
            }
        }

        public void Invoke(Action action, string caller = "") =>
            InvokeAsync(action, caller).ContinueWith(t => Log.Error(t.Exception, $"Invoke from {caller} failed"), TaskContinuationOptions.OnlyOnFaulted);

        public Task InvokeAsync(Action action, string caller = "")
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            MySandboxGame.Static.Invoke(() =>
            {
                if (GameState == TorchGameState.Unloaded) return; // the world is gone: work queued after the stop is dropped
                try { action(); done.SetResult(); }
                catch (Exception e) { done.SetException(e); }
            }, caller);
            return done.Task;
        }

        // As Torch loads a plugin: fill [Reflected*] fields, apply [PatchShim]s, then Init.
        public TorchPluginBase LoadPlugin(Type pluginType)
        {
            ReflectedManager.Process(pluginType.Assembly);
            PatchManager.RunShims(pluginType.Assembly, Harmony);
            var plugin = (TorchPluginBase)Activator.CreateInstance(pluginType);
            plugin.StoragePath = InstancePath;
            Plugins.Add(plugin);
            plugin.Init(this);
            Log.Info($"Plugin loaded: {plugin.Name}");
            return plugin;
        }

        void SetState(TorchGameState state)
        {
            GameState = state;
            Log.Info($"Game state: {state}");
            GameStateChanged?.Invoke(MySandboxGame.Static, state);
        }

        // Loads the world on the game thread, then creates, injects and attaches the session managers. Blocks until Loaded.
        public void Start() => InvokeAsync(() =>
        {
            SetState(TorchGameState.Loading);
            MySession.Load(WorldPath);
            var session = new TorchSession(this);
            CurrentSession = session;
            session.Managers.Add(new CommandManager(this));
            session.Managers.Add(new ChatManagerServer(this));
            session.Managers.Add(new MultiplayerManagerDedicated(this));
            foreach (var factory in SessionManager.Factories)
                session.Managers.Add(factory(session));
            session.Managers.Inject(Managers);
            session.Managers.Attach();
            SetState(TorchGameState.Loaded);
        }, nameof(Start)).GetAwaiter().GetResult();

        // Detaches the session managers, unloads the world, disposes the plugins and ends the game thread.
        public void Stop()
        {
            if (!_running) return;
            InvokeAsync(() =>
            {
                SetState(TorchGameState.Unloading);
                CurrentSession?.Managers.Detach();
                MySession.Static?.Unload();
                CurrentSession = null;
                SetState(TorchGameState.Unloaded);
            }, nameof(Stop)).GetAwaiter().GetResult();
            foreach (var plugin in Plugins) plugin.Dispose();
            _running = false;
        }

        // A console line as Torch's: "!cmd args" runs a command (its responses are returned and logged), anything else is chat from the server.
        public List<string> RunConsoleLine(string line)
        {
            var responses = new List<string>();
            line = line?.Trim();
            if (string.IsNullOrEmpty(line)) return responses;
            if (!_running) return responses;
            InvokeAsync(() =>
            {
                var session = CurrentSession;
                if (session == null) Log.Warn("No session: " + line);
                else if (line.StartsWith(CommandManager.Prefix))
                    session.Managers.GetManager<CommandManager>().HandleCommandFromServer(line, m =>
                    {
                        responses.Add(m.Message);
                        Log.Info($"{m.Author}: {m.Message}");
                    });
                else
                    session.Managers.GetManager<ChatManagerServer>().SendMessageAsSelf(line);
            }, "Console").GetAwaiter().GetResult();
            return responses;
        }

        public void RunConsole(TextReader input = null)
        {
            input ??= Console.In;
            string line;
            while (_running && (line = input.ReadLine()) != null)
            {
                try { RunConsoleLine(line); }
                catch (Exception e) { Log.Error(e, "Console: " + line); }
            }
        }
    }
}

namespace Torch.Managers
{
    public abstract class Manager(ITorchBase torchInstance) : IManager
    {
        [AttributeUsage(AttributeTargets.Field)]
        public class DependencyAttribute : Attribute { public bool Optional { get; set; } }

        public ITorchBase Torch { get; } = torchInstance;
        public virtual void Attach() { }
        public virtual void Detach() { }
    }

    public class DependencyManager
    {
        public List<IManager> All { get; } = new();
        public void Add(IManager manager) => All.Add(manager);
        public T GetManager<T>() where T : class => (T)GetManager(typeof(T));
        public object GetManager(Type type) => All.FirstOrDefault(type.IsInstanceOfType);

        // Fills the [Dependency] fields of every manager from these managers, then from the fallback (the host's).
        public void Inject(DependencyManager fallback)
        {
            foreach (var manager in All)
                for (var t = manager.GetType(); t != null; t = t.BaseType)
                    foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var dep = field.GetCustomAttribute<Manager.DependencyAttribute>();
                        if (dep == null) continue;
                        var value = GetManager(field.FieldType) ?? fallback?.GetManager(field.FieldType);
                        if (value == null && !dep.Optional)
                            throw new InvalidOperationException($"{t.Name}.{field.Name}: no manager of type {field.FieldType.Name}");
                        field.SetValue(manager, value);
                    }
        }

        /// <summary>
        /// Managers attach in the order they were added and detach in reverse. Torch's
        /// DependencyManager sorts them first, so a manager is attached after the managers it
        /// depends on.
        /// </summary>
        public void Attach() { foreach (var m in All) m.Attach(); }
        public void Detach() { foreach (var m in Enumerable.Reverse(All)) m.Detach(); }
    }

    public class TorchSessionManager(ITorchBase torch) : Manager(torch), ITorchSessionManager
    {
        static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public List<Func<ITorchSession, IManager>> Factories { get; } = new();
        public List<ulong> OverrideMods { get; } = new();
        public void AddFactory(Func<ITorchSession, IManager> factory) => Factories.Add(factory);

        /// <summary>
        /// The mod id is only recorded and logged; nothing in this stub adds it to the world's
        /// mods, as Torch does when the session loads.
        /// </summary>
        public void AddOverrideMod(ulong modId)
        {
            if (!OverrideMods.Contains(modId)) OverrideMods.Add(modId);
            Log.Info($"Override mod added to the session: {modId}");
        }
    }
}
