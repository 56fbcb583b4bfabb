/*
 * After a jump drive performs a jump, the target's sector is looked up. If that sector is known
 * and is not this server's, the grid is handed to the boundary manager for transfer.
 */
using Sandbox.Game.Entities;
using Sandbox.Game.GameSystems;
using HarmonyLib;
using Torch.Utils;
using MideRio.Torch.Managers;
using VRage.Game.Entity;
using VRageMath;

namespace MideRio.Torch.Patches;

[HarmonyPatch(typeof(MyGridJumpDriveSystem), nameof(MyGridJumpDriveSystem.PerformJump))]
public static class JumpInterceptPatch
{
    
    [ReflectedGetter(Name = "Grid")]
    private static readonly Func<MyUpdateableGridSystem, MyCubeGrid> GetGrid;
    
    
    private static void Postfix(MyGridJumpDriveSystem __instance, Vector3D jumpTarget)
    {
        var sector = SectorTree.GetSector(jumpTarget);
        if(sector == null || sector.SectorId == Plugin.LocalSector?.SectorId)
            return;
        
        // The whole physical grid group is transferred, not just the jumping grid, so grids
        // connected to it go along.
        BoundaryManager.Transfer(MyCubeGridGroups.Static.Physical.GetGroup(GetGrid(__instance)), sector);
    }
}
