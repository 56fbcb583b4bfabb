// Stand-in for Torch (Torch.Utils, Torch.Managers.PatchManager): the [Reflected*] fields filled when a plugin loads, and the patch shims applied with Harmony.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using NLog;

namespace Torch.Utils
{
    [AttributeUsage(AttributeTargets.Field)]
    public abstract class ReflectedMemberAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class ReflectedGetterAttribute : ReflectedMemberAttribute { }
    public class ReflectedSetterAttribute : ReflectedMemberAttribute { }
    public class ReflectedMethodAttribute : ReflectedMemberAttribute { }
    public class ReflectedStaticMethodAttribute : ReflectedMethodAttribute { }

    public class ReflectedMethodInfoAttribute : ReflectedMemberAttribute
    {
        public ReflectedMethodInfoAttribute(Type type, string name) { Type = type; Name = name; }
    }

    public static class ReflectedManager
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

        // Fills every [Reflected*] static field of the assembly; throws naming the members it could not find.
        public static void Process(Assembly assembly)
        {
            var failed = new List<string>();
            foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
                foreach (var field in type.GetFields(All))
                {
                    var attr = field.GetCustomAttribute<ReflectedMemberAttribute>();
                    if (attr == null || !field.IsStatic) continue;
                    try { SetStatic(field, Resolve(field, attr)); }
                    catch (Exception e) { failed.Add($"{type.FullName}.{field.Name}: {e.GetBaseException().Message}"); }
                }
            if (failed.Count > 0) throw new MissingMemberException("Reflected members not found: " + string.Join("; ", failed));
        }

        static object Resolve(FieldInfo field, ReflectedMemberAttribute attr)
        {
            var name = attr.Name ?? field.Name;
            if (attr is ReflectedMethodInfoAttribute)
                return FindMethod(attr.Type, name, null) ?? throw new MissingMethodException(attr.Type.FullName, name);
            var ps = field.FieldType.GetMethod("Invoke").GetParameters().Select(p => p.ParameterType).ToArray();
            var type = attr.Type ?? ps[0];
            if (attr is ReflectedMethodAttribute)
            {
                var method = FindMethod(type, name, attr is ReflectedStaticMethodAttribute ? ps : ps.Skip(1).ToArray())
                             ?? throw new MissingMethodException(type.FullName, name);
                return Delegate.CreateDelegate(field.FieldType, method);
            }
            bool set = attr is ReflectedSetterAttribute;
            var prop = AccessTools.Property(type, name);
            var accessor = set ? prop?.GetSetMethod(true) : prop?.GetGetMethod(true);
            if (accessor != null) return Delegate.CreateDelegate(field.FieldType, accessor);
            var target = AccessTools.Field(type, name) ?? AccessTools.Field(type, $"<{name}>k__BackingField")
                         ?? throw new MissingFieldException(type.FullName, name);
            return FieldAccessor(field.FieldType, target, set);
        }

        // The first method of the name in the type or its bases, preferring the given parameter types, else the same count.
        public static MethodInfo FindMethod(Type type, string name, Type[] parameters)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var methods = t.GetMethods(All).Where(m => m.Name == name).ToList();
                var found = parameters == null ? methods.FirstOrDefault()
                    : methods.FirstOrDefault(m => m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters))
                      ?? methods.FirstOrDefault(m => m.GetParameters().Length == parameters.Length);
                if (found != null) return found;
            }
            return null;
        }

        // Instance field getter (obj) => value or setter (obj, value).
        static Delegate FieldAccessor(Type delegateType, FieldInfo field, bool set)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var ps = invoke.GetParameters().Select(p => p.ParameterType).ToArray();
            var dm = new DynamicMethod(field.Name, invoke.ReturnType, ps, typeof(ReflectedManager).Module, true);
            var il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            if (set) il.Emit(OpCodes.Ldarg_1);
            il.Emit(set ? OpCodes.Stfld : OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return dm.CreateDelegate(delegateType);
        }

        // Also sets static readonly fields (reflection refuses those once the type is initialized).
        static void SetStatic(FieldInfo field, object value)
        {
            var dm = new DynamicMethod("set_" + field.Name, null, [typeof(object)], typeof(ReflectedManager).Module, true);
            var il = dm.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Castclass, field.FieldType);
            il.Emit(OpCodes.Stsfld, field);
            il.Emit(OpCodes.Ret);
            ((Action<object>)dm.CreateDelegate(typeof(Action<object>)))(value);
        }
    }
}

namespace Torch.Managers.PatchManager
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PatchShimAttribute : Attribute { }

    /// <summary>
    /// Holds only prefixes and suffixes; Torch's own MethodRewritePattern also has transpiler
    /// chains, and Torch applies patterns with its own IL rewriting instead of the Harmony.Patch
    /// calls that Apply makes here.
    /// </summary>
    public class MethodRewritePattern(MethodBase method)
    {
        public MethodBase Method { get; } = method;
        public List<MethodInfo> Prefixes { get; } = new();
        public List<MethodInfo> Suffixes { get; } = new();
    }

    public class PatchContext
    {
        public Dictionary<MethodBase, MethodRewritePattern> Patterns { get; } = new();

        public MethodRewritePattern GetPattern(MethodBase method) =>
            Patterns.TryGetValue(method, out var p) ? p : Patterns[method] = new MethodRewritePattern(method);

        public void Apply(Harmony harmony)
        {
            foreach (var p in Patterns.Values)
            {
                foreach (var prefix in p.Prefixes) harmony.Patch(p.Method, prefix: new HarmonyMethod(prefix));
                foreach (var suffix in p.Suffixes) harmony.Patch(p.Method, postfix: new HarmonyMethod(suffix));
            }
        }
    }

    public static class PatchManager
    {
        // Runs each [PatchShim] class's static Patch(PatchContext) and applies what it collected.
        public static void RunShims(Assembly assembly, Harmony harmony)
        {
            foreach (var type in AccessTools.GetTypesFromAssembly(assembly).Where(t => t.IsDefined(typeof(PatchShimAttribute))))
            {
                var context = new PatchContext();
                AccessTools.Method(type, "Patch", [typeof(PatchContext)]).Invoke(null, [context]);
                context.Apply(harmony);
                LogManager.GetCurrentClassLogger().Info($"Patch shim {type.FullName}: {context.Patterns.Count} method(s)");
            }
        }
    }
}
