/*
 * Places a set of grid object builders into the world near a requested point, and handles the
 * characters piloting them. FindFreePlace picks a clear spot. In natural gravity it defers to the
 * game's free-place search; otherwise FindSuitableJumpLocation pushes the point out of planets,
 * asteroids, station safe zones and entities. SpawnGridsAsync remaps ids, landing gears and
 * positions, kills the identities found in cockpits, creates and adds the grids, revives the new
 * pilots, applies velocity and sends one RPC per killed identity. The static constructor hooks
 * RespawnScreenRequest into RequestRespawnPatch, which then consumes entries of RespawnQueue keyed
 * by client id.
 */
using MideRio.PacketHandlers;
using MideRio.Torch.Patches;
using HarmonyLib;
using Sandbox;
using Sandbox.Common.ObjectBuilders;
using Sandbox.Definitions;
using Sandbox.Engine.Multiplayer;
using Sandbox.Engine.Networking;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.GameSystems;
using Sandbox.Game.Multiplayer;
using Sandbox.Game.World;
using Sandbox.Game.World.Generator;
using SpaceEngineers.Game.ModAPI.Ingame;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torch;
using Torch.API.Managers;
using VRage;
using VRage.Collections;
using VRage.Game;
using VRage.Game.Definitions;
using VRage.Game.Entity;
using VRage.Groups;
using VRage.Network;
using VRage.ObjectBuilders;
using VRageMath;
using Sandbox.Game.Entities.Blocks;
using MideRio.RPC;

namespace MideRio.Torch.Utils
{
    public static class SpawnUtils
    {
        /// <summary>
        /// TryRemove consumes the client's queued request, so each entry is replayed at most once
        /// and false means nothing was queued. The replay runs inside an event context for the
        /// client's endpoint, so OnRespawnRequest treats the call as sent by that client.
        /// </summary>
        private static bool RespawnScreenRequest(ulong clientId)
        {
            if (!RespawnQueue.TryRemove(clientId, out var request))
            {
                return false;
            }

            using (MyEventContext.Set(new EndpointId(clientId)))
            {
                MyPlayerCollection.OnRespawnRequest(request.JoinGame, request.NewIdentity, request.RespawnEntityId, request.RespawnShipId, null, null, null, null, true, request.PlayerSerialId, request.ModelName, new VRageMath.Color(request.Color));
            }
            return true;
        }
        /// <summary>
        /// Bound by reflection when the type initializes; ReviveCharacters raises it as a static
        /// network event.
        /// </summary>
        public static readonly Action<ulong, int, bool, bool> OnSetPlayerDeadSuccess = AccessTools.MethodDelegate<Action<ulong, int, bool, bool>>(AccessTools.Method(typeof(MyPlayerCollection), "OnSetPlayerDeadSuccess"));
        public static readonly ConcurrentDictionary<ulong, RespawnMessage> RespawnQueue = new ConcurrentDictionary<ulong, RespawnMessage>();
        /// <summary>
        /// Runs before the first use of SpawnUtils, so RequestRespawnPatch has no callback until
        /// something touches this class.
        /// </summary>
        static SpawnUtils()
        {
            RequestRespawnPatch.RespawnScreenRequest = RespawnScreenRequest;
        }
        public static Vector3D? FindFreePlace(IEnumerable<MyObjectBuilder_CubeGrid> cubeGrids, Vector3D pos)
        {
            // Unites the bounding spheres of all grids, then recenters the result on pos so only
            // its radius matters; Aggregate throws on an empty collection.
            var sphere = cubeGrids.Select(b => b.CalculateBoundingSphere()).Aggregate((a, b) => a.Include(b));
            sphere.Center = pos;
            if (!MyGravityProviderSystem.IsPositionInNaturalGravity(pos, sphere.Radius))
                return FreePlace(sphere, pos);
            return FreePlaceGravity(sphere, pos);
        }

        private static Vector3D? FreePlaceGravity(BoundingSphereD sphere, Vector3D pos)
        {
            var safezone = MyEntities.GetEntitiesInSphere(ref sphere).OfType<MySafeZone>().FirstOrDefault();

            // Passes the first safe zone found inside the sphere, or null if there is none.
            return MyEntities.FindFreePlaceCustom(pos, (float)sphere.Radius, 20, 5, 1, 0, safezone);
        }

        private static Vector3D? FreePlace(BoundingSphereD sphere, Vector3D pos)
        {
            return FindSuitableJumpLocation(sphere.GetBoundingBox(), pos);
        }

        private static Vector3D? FindSuitableJumpLocation(BoundingBoxD box, Vector3D desiredLocation)
        {
            var obstacles = new List<BoundingBoxD>();
            var temp = new List<MyObjectSeed>();
            var tempEntities = new List<MyEntity>();

            // Grows the box by 1000 on every side as a clearance margin.
            box.Inflate(1000);

            // The search area is the margin box grown by ten times its half extents, recentered on
            // the desired point. Example: radius 50 gives half extents 1050, then 11550.
            BoundingBoxD gridBox = box.GetInflated(box.HalfExtents * 10);
            gridBox.Translate(desiredLocation - gridBox.Center);

            // Planets
            MyProceduralWorldGenerator.Static.OverlapAllPlanetSeedsInSphere(new BoundingSphereD(gridBox.Center, gridBox.HalfExtents.AbsMax()), temp);

            var result = desiredLocation;

            // Only the first planet whose bounds hold the point is handled. The point is pushed
            // out along its direction from the planet centre, scaled per axis by 1.5 times the
            // half extents. Example: half extents 60000 and direction (1,0,0) give 90000 from the
            // centre.
            foreach (var planet in temp)
                if (planet.BoundingVolume.Contains(result) != ContainmentType.Disjoint)
                {
                    result = result - planet.BoundingVolume.Center;
                    result.Normalize();
                    result = result * (planet.BoundingVolume.HalfExtents * 1.5);
                    result = planet.BoundingVolume.Center + result;
                    break;
                }

            temp.Clear();
            MyProceduralWorldGenerator.Static.OverlapAllAsteroidSeedsInSphere(new BoundingSphereD(gridBox.Center, gridBox.HalfExtents.AbsMax()), temp);
            // Every asteroid in the area becomes an obstacle, but a station counts only when its
            // safe-zone box touches the current point.
            obstacles.AddRange(temp.Select(b => b.BoundingVolume));
            temp.Clear();
            MyProceduralWorldGenerator.Static.GetAllInSphere<MyStationCellGenerator>(new BoundingSphereD(gridBox.Center, gridBox.HalfExtents.AbsMax()), temp);
            foreach (MyStation station in from x in temp.Select(x => x.UserData as MyStation)
                                       where x != null
                                       select x)
            {
                BoundingBoxD stationBox = new BoundingBoxD(station.Position - MyStation.SAFEZONE_SIZE, station.Position + MyStation.SAFEZONE_SIZE);
                if (stationBox.Contains(result) != ContainmentType.Disjoint)
                {
                    obstacles.Add(stationBox);
                }
            }
            temp.Clear();

            // Entities
            MyGamePruningStructure.GetTopMostEntitiesInBox(ref gridBox, tempEntities);
            // Entity boxes are grown by the spawn box's half extents, so a point just outside one
            // still leaves room for the grids plus the 1000 margin. Planets are skipped because
            // they were handled above.
            obstacles.AddRange(tempEntities.Where(entity => entity is not MyPlanet).Select(entity => entity.PositionComp.WorldAABB.GetInflated(box.HalfExtents)));

            // Check if still inside an obstacle or intersecting other obstacles. If yes, move away.
            const int iterationLimit = 10;
            int i = 0;
            BoundingBoxD? lastIntersection = null;
            bool success = false;
            // Each pass takes the first obstacle holding the point, merges it into the union of
            // every obstacle hit so far and grows that union by 1. It then snaps the point onto
            // its nearest face. A pass that finds no obstacle ends in success; ten passes without
            // one return null.
            while (i < iterationLimit)
            {
                i++;
                bool found = false;
                foreach (var obstacle in from a in obstacles.Select(obstacle => new { 
                    obstacle,
                    containmentType = obstacle.Contains(result)
                })
                where a.containmentType == ContainmentType.Contains || a.containmentType == ContainmentType.Intersects
                select a.obstacle)
                {
                    lastIntersection = (lastIntersection ?? obstacle).Include(obstacle);
                    lastIntersection = lastIntersection.Value.Inflate(1);
                    // Get closes point on the bounding box
                    result = ClosestPointOnBounds(lastIntersection.Value, result);
                    found = true;
                    break;
                }

                if (!found)
                {
                    success = true;
                    break;
                }
            }

            if (!success)
                return null;

            return result;
        }

        private static Vector3D ClosestPointOnBounds(BoundingBoxD b, Vector3D p)
        {
            // Scales the offset from the centre by the half extents, so the axis with the largest
            // relative reach picks the face. Example: centre 0, half extents 10, p (3,8,1) gives
            // dif (0.3,0.8,0.1), so Y snaps to 10 and the result is (3,10,1).
            Vector3D dif = (p - b.Center) / (b.HalfExtents);
            var axis = dif.AbsMaxComponent();
            switch (axis)
            {
                case 0: p.X = dif.X > 0 ? b.Max.X : b.Min.X; break;
                case 1: p.Y = dif.Y > 0 ? b.Max.Y : b.Min.Y; break;
                case 2: p.Z = dif.Z > 0 ? b.Max.Z : b.Min.Z; break;
            }

            return p;
        }

        public static async Task SpawnGridsAsync(ICollection<MyObjectBuilder_CubeGrid> cubeGrids, Vector3D velocity, Vector3D desiredPosition)
        {
            // Order matters: ids and positions are fixed before creation, and old pilots die
            // before their identities get new characters. The grids are added to the world before
            // their pilots are revived. Any exception is logged and not rethrown, so the returned
            // task still completes normally.
            try
            {
                // Remapping of grid ids
                MyEntities.RemapObjectBuilderCollection(cubeGrids);

                // Fix landing gears
                RemapLandingGears(cubeGrids);

                // Remap grid positions to the desired position
                RemapPositions(cubeGrids, desiredPosition);

                // Holds each killed identity's IdentityId cast to ulong; each is sent in a
                // ClearIdentityCharacters RPC once the grids exist. A pilot without an owning
                // identity id throws from .Value and ends up in the catch.
                var steamIdsToKill = new List<ulong>();

                // Kill any existing pilots
                foreach (var identity in cubeGrids.SelectMany(b => b.CubeBlocks.OfType<MyObjectBuilder_Cockpit>()).Where(b => b.Pilot is not null).Select(b => Sync.Players.TryGetIdentity(b.Pilot.OwningPlayerIdentityId.Value)).OfType<MyIdentity>())
                {
                    KillPlayer(identity);
                    steamIdsToKill.Add((ulong)identity.IdentityId);
                }

                // Spawn grids
                Plugin.Log.Info($"Spawning {cubeGrids.Count} grids");
                // Completes only after every builder's creation callback has fired.
                var grids = await CreateFromObjectBuildersParallel(cubeGrids);

                // Add grids to world
                Add(grids);

                // Revive any new characters
                ReviveCharacters(grids);

                // Set grid velocity
                foreach (var grid in grids)
                {
                    // Grids without physics keep no velocity; the double vector is narrowed to
                    // float here.
                    if (grid.Physics != null) 
                    {
                        grid.Physics.LinearVelocity = (Vector3)velocity;
                    }
                }

                // Kill players
                foreach (var id in steamIdsToKill)
                {
                    SocketConnection.SendRPCCall(RPCCalleeCodesPlayerID.ClearIdentityCharacters, id);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.Error(e);
            }
        }

        /// <summary>
        /// Clears all lock and attachment state so no gear refers to an entity from the source
        /// location. AutoLock lets the gears lock again on contact at the new spot.
        /// </summary>
        private static void RemapLandingGears(IEnumerable<MyObjectBuilder_CubeGrid> cubeGrids)
        {
            foreach (var landingGear in cubeGrids.SelectMany(b => b.CubeBlocks.OfType<MyObjectBuilder_LandingGear>()))
            {
                landingGear.AutoLock = true;
                landingGear.IsLocked = false;
                landingGear.MasterToSlave = null;
                landingGear.GearPivotPosition = null;
                landingGear.OtherPivot = null;
                landingGear.AttachedEntityId = null;
                landingGear.LockMode = LandingGearMode.Unlocked;
            }
        }

        private static void RemapPositions(ICollection<MyObjectBuilder_CubeGrid> cubeGrids, Vector3D desiredPosition)
        {
            // The anchor is the position of the grid with the most blocks, not an average.
            // Example: anchor (100,0,0) and desired (500,0,0) give offset (400,0,0), so a grid at
            // (120,5,0) moves to (520,5,0) and relative layout is kept.
            var averagePos = cubeGrids.MaxBy(b => b.CubeBlocks.Count).PositionAndOrientation.Value.Position;

            var offset = desiredPosition - averagePos;
            foreach (var gridObj in cubeGrids)
            {
                var posAndOrient = gridObj.PositionAndOrientation.Value;

                gridObj.PositionAndOrientation = new MyPositionAndOrientation(posAndOrient.Position+offset, posAndOrient.Orientation.Forward, posAndOrient.Orientation.Up);
            }
        }

        /// <summary>
        /// Every pilot in a created cockpit becomes its identity's character and is marked alive.
        /// The identity gets a login an hour before its logout, and OnSetPlayerDeadSuccess is
        /// broadcast with the identity id. A pilot with no identity is logged and skipped.
        /// </summary>
        private static void ReviveCharacters(IEnumerable<MyCubeGrid> grids)
        {
            foreach (var grid in grids)
            {
                var cockpits = grid.GetFatBlocks<MyCockpit>();

                foreach (var cockpit in cockpits)
                {
                    if (cockpit.Pilot is not null)
                    {
                        var identity = cockpit.Pilot.GetIdentity();
                        if (identity is null)
                        {
                            Plugin.Log.Warn($"Null identity for character {cockpit.Pilot.DisplayNameText}");
                            continue;
                        }

                        identity.ChangeCharacter(cockpit.Pilot);
                        identity.LastLoginTime = DateTime.Now - TimeSpan.FromHours(1);
                        identity.LastLogoutTime = DateTime.Now;
                        identity.SetDead(false);
                        MyMultiplayer.RaiseStaticEvent(_ => OnSetPlayerDeadSuccess, (ulong)identity.IdentityId, 0, false, false);
                    }
                }
            }
        }

        public static void KillPlayer(MyIdentity identity, MyCharacter ignoreCharacter = null)
        {
            // Ejects the character from any cockpit, detaches its identity, disables its bag,
            // applies 10000 suicide damage and closes the entity.
            void Remove(MyCharacter character)
            {
                if (character.IsUsing is MyCockpit cockpit) cockpit.RemovePilot();
                character.GetIdentity()?.ChangeCharacter(null);
                character.EnableBag(false);
                character.DoDamage(10000, MyDamageType.Suicide, true, 0);
                character.Close();
            }

            // Two passes: first every loaded character bound to the identity, then the identity's
            // saved characters by id. ignoreCharacter is spared in both.
            foreach (MyCharacter character in MyEntities.GetEntities().OfType<MyCharacter>().Where(x => x.GetIdentity() == identity && x != ignoreCharacter))
            {
                Remove(character);
            }

            foreach (var id in identity.SavedCharacters)
            {
                if (MyEntities.TryGetEntityById(id, out MyCharacter chr) && chr != ignoreCharacter)
                {
                    Remove(chr);
                }
            }

            identity.SetDead(true);

            // The identity id is used as the Steam id lookup key; without a matching player only
            // the identity is marked dead.
            var player = Sync.Players.TryGetPlayerBySteamId((ulong)identity.IdentityId);

            if (player is not null)
            {
                Sync.Players.KillPlayer(player);
            }
        }
        private static void Add(IEnumerable<MyCubeGrid> grids)
        {
            foreach (var grid in grids)
            {
                MyEntities.Add(grid);
            }
        }

        /// <summary>
        /// Builders are created asynchronously and counted as each callback fires; the task
        /// completes when the count reaches the input size. Empty input completes at once. Results
        /// that are not MyCubeGrid are dropped, so the list can be shorter than the input. The list
        /// follows callback order rather than input order.
        /// </summary>
        private static Task<ICollection<MyCubeGrid>> CreateFromObjectBuildersParallel(ICollection<MyObjectBuilder_CubeGrid> entities)
        {
            var task = new TaskCompletionSource<ICollection<MyCubeGrid>>();
            List<MyCubeGrid> collection = new List<MyCubeGrid>(entities.Count);
            int completed = 0;
            if (entities.Count == 0)
                task.SetResult(collection);
            foreach (var gridBuilder in entities)
            {
                MyEntities.CreateAsync(gridBuilder, false, e =>
                {
                    if (e is MyCubeGrid grid)
                        collection.Add(grid);
                    if (++completed == entities.Count)
                        task.SetResult(collection);
                });
            }

            return task.Task;
        }
    }
}
