/*
 * Saves planet parameters from the sector into SyncData and, on load, recreates those planets once
 * the session has finished loading. Load only stores data.Planets in a static field and subscribes
 * SessionOnAfterLoading to MySession.AfterLoading. That handler builds each planet not already
 * present from its generator definition, seed and radius, then registers it with MyEntities. Clear
 * leaves the checkpoint untouched.
 */
using System.Collections.Generic;
using System.Linq;
using MideRio.DatabaseEntities;
using MideRio.PacketHandlers;
using Sandbox.Definitions;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using Sandbox.Engine.Voxels;
using Sandbox.Engine.Voxels.Planet;
using VRage.Game;
using VRageMath;
using VRageRender.Messages;

namespace MideRio.Torch.StartupSync.Processors;

internal class PlanetProcessor : IProcessor
{
    /// <summary>
    /// Static so the AfterLoading handler can reach the data stored by Load. It is reset to null
    /// after use, so a later run of the handler does nothing.
    /// </summary>
    private static IEnumerable<Planet> _planets;

    public void Load(MyObjectBuilder_Checkpoint checkpoint, SyncData data)
    {
        // Creation is deferred to this event rather than done while the checkpoint is being read.
        MySession.AfterLoading += SessionOnAfterLoading;
        _planets = data.Planets;
    }

    public void Save(MyObjectBuilder_Checkpoint checkpoint, MyObjectBuilder_Sector world, SyncData data)
    {
        data.Planets = world.SectorObjects.OfType<MyObjectBuilder_Planet>().Select(b =>
        {
            // Only the position is used. Orientation is not saved.
            var p = b.PositionAndOrientation.Value.Position;
            return new Planet
            {
                PlanetId = b.EntityId,
                Name = b.StorageName,
                Center = new SerializedVector3D { X = p.X, Y = p.Y, Z = p.Z },
                Radius = b.Radius,
                Gravity = b.SurfaceGravity,
                OxygenLevel = b.HasAtmosphere ? 1f : 0f,
                SubtypeName = b.PlanetGenerator,
                Seed = b.Seed,
            };
        }).ToList();
    }

    public void Clear(MyObjectBuilder_Checkpoint checkpoint)
    {
    }

    private static void SessionOnAfterLoading()
    {
        if (_planets == null)
            return;

        foreach (var v in _planets)
        {
            // Planets already loaded with the same entity id are skipped, which avoids creating
            // duplicates.
            if (MyEntities.EntityExists(v.PlanetId))
                continue;
            var position = new Vector3D(v.Center.X, v.Center.Y, v.Center.Z);

            var generatorDefinition = MyDefinitionManager.Static.GetDefinition<MyPlanetGeneratorDefinition>(v.SubtypeName);
            var planetStorageProvider = new MyPlanetStorageProvider();
            planetStorageProvider.Init(v.Seed, generatorDefinition, v.Radius, true);

            var storage = new MyOctreeStorage(planetStorageProvider, planetStorageProvider.StorageSize);
            var radius = v.Radius;
            // Hill parameters are fractions of the radius. With radius 60000 and Max 0.12,
            // maxRadius is 7200 and voxelMaxRadius is 67200.
            var minRadius = radius * generatorDefinition.HillParams.Min;
            var maxRadius = radius * generatorDefinition.HillParams.Max;

            var voxelMaxRadius = radius + maxRadius;
            var voxelMinRadius = radius + minRadius;

            // If Scale is above 1, the atmosphere radius is (1 + Scale) × radius; otherwise the
            // factor is 1.75. With radius 60000, Scale 1.5 gives 150000, and missing settings give
            // 105000.
            var atmosphereRadius = generatorDefinition.AtmosphereSettings?.Scale > 1 ? 1 + generatorDefinition.AtmosphereSettings.Value.Scale : 1.75f;
            atmosphereRadius *= radius;

            var planet = new MyPlanet { EntityId = v.PlanetId, AsteroidName = v.Name };

            var info = new MyPlanetInitArguments
            {
                StorageName = v.Name,
                Seed = v.Seed,
                PositionMinCorner = BoundingBoxD.CreateFromSphere(new BoundingSphereD(position, radius)).Min,
                Storage = storage,
                Generator = generatorDefinition,
                HasAtmosphere = generatorDefinition.HasAtmosphere,
                AtmosphereWavelengths = Vector3.Zero,
                AtmosphereRadius = atmosphereRadius,
                MaxRadius = voxelMaxRadius,
                MinRadius = voxelMinRadius,
                GravityFalloff = generatorDefinition.GravityFalloffPower,
                SurfaceGravity = generatorDefinition.SurfaceGravity,
                AtmosphereSettings = generatorDefinition.AtmosphereSettings ?? MyAtmosphereSettings.Defaults(),
                MarkAreaEmpty = true,
                InitializeComponents = true,
                FadeIn = false,
                UserCreated = true,
                AddGps = false,
                SpherizeWithDistance = true
            };

            // The planet is initialized first, then added to the entity list, then announced to
            // listeners through RaiseEntityCreated.
            planet.Init(info);
            MyEntities.Add(planet, true);
            MyEntities.RaiseEntityCreated(planet);
        }

        _planets = null;
    }
}
