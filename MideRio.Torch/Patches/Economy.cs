/*
 * When this server is not the economy master sector, the game's station update and station cell
 * generation are replaced. Stations are updated directly through the reflected update method, and
 * procedural cells get seeds only for stations in the local sector.
 */
using Sandbox.Game.GameSystems;
using Sandbox.Game.SessionComponents;
using Sandbox.Game.World;
using Sandbox.Game.World.Generator;
using HarmonyLib;
using Torch.Utils;
using VRage;
using VRage.Game;
using VRageMath;

namespace MideRio.Torch.Patches;

[HarmonyPatch]
static class EconomyPatch
{
    [ReflectedMethod]
    private static readonly Action<MyStation, MyFaction> Update;

    [ReflectedMethod]
    private static readonly Func<MyStationCellGenerator, MyStationTypeEnum, double> GetStationSpawnDistance;

    [HarmonyPatch(typeof(MySessionComponentEconomy), nameof(MySessionComponentEconomy.UpdateStations))]
    [HarmonyPrefix]
    private static bool UpdateStationsPrefix()
    {
        //Defaults to server-side behaviour.
        if(Plugin.Config.EconomyMasterSector)
            return true;
        
        // Each faction's stations are flattened into (faction, station) pairs so that every
        // station is updated with its owning faction. The false return then skips UpdateStations.
        foreach (var (faction, station) in MySession.Static.Factions.SelectMany
                     (b => b.Value.Stations.Select(c => (b.Value, c))))
        {
            Update(station, faction);
        }

        return false;
    }


    [HarmonyPatch(typeof(MyStationCellGenerator), nameof(MyStationCellGenerator.GenerateProceduralCell))]
    [HarmonyPrefix]
    private static bool GenerateStationsPrefix(MyStationCellGenerator __instance, Vector3I cellId, ref MyProceduralCell __result)
    {
        MyProceduralCell procCell = new MyProceduralCell(cellId, __instance.CELL_SIZE);
        bool stationAdded = false;
        foreach (MyStation station in MySession.Static.Factions.SelectMany(b => b.Value.Stations))
        {
            // A station is skipped if it lies outside the cell bounds, sits at the origin, or maps
            // to a different sector than the local one.
            if (procCell.BoundingVolume.Contains(station.Position) != ContainmentType.Contains || station.Position == Vector3D.Zero || SectorTree.GetSector(station.Position) != Plugin.LocalSector)
                continue;
            var dist = GetStationSpawnDistance(__instance, station.Type);
            // Each seed is tagged as a station and carries the station as user data. It counts as
            // generated once the station has a nonzero entity id.
            procCell.AddObject( new MyObjectSeed(procCell, station.Position, dist)
            {
                UserData = station,
                Params = { Type = MyObjectSeedType.Station, Generated = station.StationEntityId != 0L }
            });
            stationAdded = true;
        }
        // If no station was added, the original is still skipped and __result keeps its default,
        // so no cell is produced for this id.
        if (!stationAdded)
            return false;
        __result = procCell;
        return false;
    }
}
