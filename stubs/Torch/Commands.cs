// Stand-in for Torch (Torch.Commands): command modules, the command tree, the command manager and Torch's own commands (save, restart).
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using NLog;
using Sandbox.Game.Gui;
using Sandbox.Game.World;
using Torch.API;
using Torch.API.Managers;
using Torch.Managers;

namespace Torch.Commands
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CategoryAttribute(params string[] path) : Attribute
    {
        public string[] Path { get; } = path;
    }

    public class CommandContext(ITorchBase torch, ITorchPlugin plugin, List<string> args, Action<TorchChatMessage> responder)
    {
        public ITorchBase Torch { get; } = torch;
        public ITorchPlugin Plugin { get; } = plugin;
        public List<string> Args { get; } = args;
        public void Respond(string message) => responder?.Invoke(new TorchChatMessage("Server", null, message, ChatChannel.Private));
    }

    public abstract class CommandModule
    {
        public CommandContext Context { get; set; }
    }

    public class Command
    {
        public string Name { get; }
        public List<string> Path { get; }
        public ITorchPlugin Plugin { get; }
        public Type Module { get; }
        private readonly MethodInfo _method;

        public Command(ITorchPlugin plugin, MethodInfo method, IEnumerable<string> category)
        {
            Plugin = plugin;
            _method = method;
            Module = method.DeclaringType;
            Name = method.GetCustomAttribute<CommandAttribute>().Name;
            Path = category.Append(Name).ToList();
        }

        public string Syntax => string.Join(" ", Path) + string.Concat(_method.GetParameters().Select(p => p.HasDefaultValue ? $" [{p.Name}]" : $" <{p.Name}>"));

        // Converts the string arguments to the method's parameter types (defaults for missing optional ones) and runs it.
        public void Invoke(CommandContext context)
        {
            var ps = _method.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                var type = Nullable.GetUnderlyingType(ps[i].ParameterType) ?? ps[i].ParameterType;
                if (i < context.Args.Count)
                    values[i] = type.IsEnum ? Enum.Parse(type, context.Args[i], true) : Convert.ChangeType(context.Args[i], type, CultureInfo.InvariantCulture);
                else if (ps[i].HasDefaultValue) values[i] = ps[i].DefaultValue;
                else { context.Respond("Usage: !" + Syntax); return; }
            }
            var module = (CommandModule)Activator.CreateInstance(Module);
            module.Context = context;
            try { _method.Invoke(module, values); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
    }

    public class CommandTree
    {
        public class CommandNode
        {
            public Command Command { get; set; }
            public bool IsCommand => Command != null;
            public Dictionary<string, CommandNode> Subcommands { get; } = new(StringComparer.OrdinalIgnoreCase);
        }

        public CommandNode Root { get; } = new();

        public void AddCommand(Command command)
        {
            var node = Root;
            foreach (var part in command.Path)
                node = node.Subcommands.TryGetValue(part, out var next) ? next : node.Subcommands[part] = new CommandNode();
            node.Command = command;
        }

        public IEnumerable<CommandNode> WalkTree() => Walk(Root);
        static IEnumerable<CommandNode> Walk(CommandNode node) => node.Subcommands.Values.SelectMany(n => Walk(n).Prepend(n));

        // The command whose path is the longest prefix of the words; consumed = how many words its path took.
        public Command Find(List<string> words, out int consumed)
        {
            var node = Root;
            Command found = null;
            consumed = 0;
            for (int i = 0; i < words.Count && node.Subcommands.TryGetValue(words[i], out node); i++)
                if (node.IsCommand) { found = node.Command; consumed = i + 1; }
            return found;
        }
    }

    public class CommandManager(ITorchBase torch) : Manager(torch)
    {
        public const string Prefix = "!";
        static readonly Logger Log = LogManager.GetCurrentClassLogger();
        public CommandTree Commands { get; } = new();

        // Torch's own commands and those of every loaded plugin.
        public override void Attach()
        {
            RegisterCommands(typeof(CommandManager).Assembly, null);
            foreach (var plugin in TorchBase.Instance.Plugins)
                RegisterCommands(plugin.GetType().Assembly, plugin);
        }

        public void RegisterCommands(Assembly assembly, ITorchPlugin plugin)
        {
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(CommandModule)) && !t.IsAbstract))
            {
                var category = type.GetCustomAttribute<CategoryAttribute>()?.Path ?? [];
                foreach (var method in type.GetMethods().Where(m => m.IsDefined(typeof(CommandAttribute))))
                    Commands.AddCommand(new Command(plugin, method, category));
            }
        }

        public static List<string> SplitArgs(string text) =>
            Regex.Matches(text, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();

        public void HandleCommandFromServer(string message, Action<TorchChatMessage> subscriber)
        {
            var words = SplitArgs(message.StartsWith(Prefix) ? message.Substring(Prefix.Length) : message);
            var context = new CommandContext(Torch, null, new List<string>(), subscriber);
            var command = Commands.Find(words, out int consumed);
            if (command == null) { context.Respond($"Command not found: {message}"); return; }
            context = new CommandContext(Torch, command.Plugin, words.Skip(consumed).ToList(), subscriber);
            Log.Info($"Server ran command '{message}'");
            try { command.Invoke(context); }
            catch (Exception e)
            {
                Log.Error(e, $"Command '{message}' failed");
                context.Respond($"Error executing command: {e.Message}");
            }
        }
    }

    public class TorchCommands : CommandModule
    {
        [Command("save")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            Context.Respond("Saving game.");
            Context.Respond(MySession.Static.Save() ? "Game saved." : "Save failed.");
        }

        /// <summary>
        /// This restart stops the server at once after the optional save, with no countdown and no
        /// relaunch; Torch's restart command counts down in chat and then starts the server again.
        /// </summary>
        [Command("restart")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Restart(bool save = true)
        {
            Context.Respond("Restarting server.");
            if (save) MySession.Static.Save();
            Task.Run(TorchBase.Instance.Stop);
        }
    }
}
