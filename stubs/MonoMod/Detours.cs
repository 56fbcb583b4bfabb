// Stand-in for MonoMod.Core / MonoMod.RuntimeDetour (not served): detours done with Harmony, a transpiler replacing the body of `from` by a call to `to`.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonoMod.Core
{
    public interface ICoreDetour : IDisposable
    {
        MethodBase Source { get; }
        MethodBase Target { get; }
    }

    public abstract class DetourFactory
    {
        public static DetourFactory Current { get; } = new HarmonyDetourFactory();
        public abstract ICoreDetour CreateDetour(MethodBase source, MethodBase target);
    }

    sealed class HarmonyDetourFactory : DetourFactory
    {
        public override ICoreDetour CreateDetour(MethodBase source, MethodBase target) => new HarmonyDetour(source, target);
    }

    // Calls of Source run Target (for an instance Source, Target takes the instance first); Dispose undoes it.
    public sealed class HarmonyDetour : ICoreDetour
    {
        static readonly Harmony Harmony = new("MonoMod.StandIn");
        static readonly Dictionary<MethodBase, MethodBase> Targets = new();
        static readonly MethodInfo TranspilerMethod = AccessTools.Method(typeof(HarmonyDetour), nameof(Transpiler));
        public MethodBase Source { get; }
        public MethodBase Target { get; }

        public HarmonyDetour(MethodBase source, MethodBase target)
        {
            Source = source;
            Target = target;
            lock (Targets) Targets[source] = target;
            Harmony.Patch(source, transpiler: new HarmonyMethod(TranspilerMethod));
        }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            MethodBase target;
            lock (Targets) target = Targets[__originalMethod];
            int count = __originalMethod.GetParameters().Length + (__originalMethod.IsStatic ? 0 : 1);
            for (int i = 0; i < count; i++)
                yield return new CodeInstruction(OpCodes.Ldarg, i);
            yield return new CodeInstruction(OpCodes.Call, target);
            yield return new CodeInstruction(OpCodes.Ret);
        }

        public void Dispose()
        {
            Harmony.Unpatch(Source, TranspilerMethod);
            lock (Targets) Targets.Remove(Source);
        }
    }
}

namespace MonoMod.RuntimeDetour
{
    public class Hook : IDisposable
    {
        readonly IDisposable _detour;
        /// <summary>
        /// Calls of source reach target with only source's own arguments, and the original body is
        /// replaced. MonoMod's Hook can also give target a delegate to the original method as an
        /// extra first parameter; this stub never does.
        /// </summary>
        public Hook(MethodBase source, MethodInfo target) { _detour = MonoMod.Core.DetourFactory.Current.CreateDetour(source, target); }
        public void Dispose() => _detour.Dispose();
    }
}
