/*
 * Whenever the game adds a script assembly, any type in it named NexusAPI has its listed methods
 * redirected to the same-named methods of this plugin's NexusApi class. An assembly already in the
 * map is skipped, so it is not patched twice.
 */
using HarmonyLib;
using MonoMod.Core;
using MonoMod.RuntimeDetour;
using Sandbox.Game.World;
using MideRio.Torch.Compatability;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MideRio.Torch.Patches;

/// <summary>
/// This patch will hook in to the MyScriptManager class and apply the NexusAPI detours to the newly loaded assembly.
/// </summary>
[HarmonyPatch(typeof(MyScriptManager), nameof(MyScriptManager.AddAssembly))]
public static class NexusApiPatches
{
    /// <summary>
    /// Only these method names are redirected. A name missing on either side is logged and left
    /// out, while the others still get detours.
    /// </summary>
    static readonly string[] NexusMethods = new string[]
    {
        nameof(NexusApi.IsRunningNexus),
        nameof(NexusApi.IsPlayerOnline),
        nameof(NexusApi.GetSectorsObject),
        nameof(NexusApi.GetAllOnlineServersObject),
        nameof(NexusApi.GetThisServerObject),
        nameof(NexusApi.BackupGrid),
        nameof(NexusApi.SendMessageToServer),
        nameof(NexusApi.SendMessageToAllServers),
        nameof(NexusApi.GetServerIDFromPosition),
        nameof(NexusApi.IsServerOnline),
        nameof(NexusApi.SendChatMessageToDiscord),
        nameof(NexusApi.SendEmbedMessageToDiscord)
    };

    /// <summary>
    /// Maps each patched assembly to the detour and hook objects created for it.
    /// </summary>
    static readonly Dictionary<Assembly, List<IDisposable>> AssemblyDetours = new();

    [HarmonyPrefix]
    private static void AddAssemblyPrefix(Assembly assembly)
    {
        if (AssemblyDetours.ContainsKey(assembly))
            return;

        var types = assembly.GetTypes();
        for (var i = 0; i < types.Length; i++)
        {
            var type = types[i];
            // Matching is by simple type name only, so a NexusAPI type in any namespace qualifies.
            if (type.Name != "NexusAPI")
                continue;
            AssemblyDetours.Add(assembly, NexusMethods.Select(b =>
            {
                var m = AccessTools.Method(type, b);
                var m2 = AccessTools.Method(typeof(NexusApi), b);
                if (m == null || m2 == null)
                {
                    Plugin.Log.Warn("Could not find method " + b + " for NexusApi type in assembly " + assembly.FullName);
                    return null;
                }

                // Static methods get a raw MonoMod detour from DetourFactory.Current, and instance
                // methods get a MonoMod Hook instead.
                if (m.IsStatic)
                    return DetourFactory.Current.CreateDetour(m, m2);
                return (IDisposable)new Hook(m
                    , m2);
            }).Where(b=>b != null).ToList());
            Plugin.Log.Info("Applied NexusApi patches to type " + type.FullName + " in " + assembly.FullName);
        }
    }
}
