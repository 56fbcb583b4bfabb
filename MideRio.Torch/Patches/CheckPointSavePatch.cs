/*
 * Before the local cache writes a world checkpoint, each startup-sync processor is handed that
 * checkpoint through Clear.
 */
using Sandbox.Engine.Networking;
using HarmonyLib;
using NLog;
using MideRio.Torch.StartupSync;
using MideRio.Torch.StartupSync.Processors;
using VRage.Game;
using VRage.GameServices;

namespace MideRio.Torch.Patches;

/// <summary>
/// The argument type list picks the SaveCheckpoint overload whose third parameter is passed by ref.
/// </summary>
[HarmonyPatch(typeof(MyLocalCache), nameof(MyLocalCache.SaveCheckpoint), new Type[]
{
    typeof(MyObjectBuilder_Checkpoint),
    typeof(string),
    typeof(ulong),
    typeof(List<MyCloudFile>),
}, new ArgumentType[]
{
    ArgumentType.Normal,
    ArgumentType.Normal,
    ArgumentType.Ref,
    ArgumentType.Normal,
})]
class CheckpointSavePatch
{
    static void Prefix(MyObjectBuilder_Checkpoint checkpoint)
    {
        foreach (IProcessor processor in StartupSync.StartupSync.Processors)
        {
            // The processors all work on the same checkpoint instance, in collection order, and
            // the original save still runs afterwards because the prefix returns void.
            processor.Clear(checkpoint);
        }
    }
}
