/*
 * Stands in gravity-only planets for planet builders that belong to other sectors. When LoadEntity
 * meets such a planet, it keeps the builder in a static list and registers a FakePlanet gravity
 * provider instead of creating the entity. The GetPlanetObjectBuilders postfix adds the kept
 * builders back, so planet listings still include them. The list is emptied when the session
 * unloads.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using HarmonyLib;
using Sandbox.Game.Entities;
using Sandbox.Game.GameSystems;
using Sandbox.Game.World;
using MideRio.Torch.Utils;
using VRage;
using VRage.Game;
using VRage.ObjectBuilders;
using VRageMath;

namespace MideRio.Torch.Patches;

[HarmonyPatch]
public static class PlanetPatches
{
    internal static readonly List<MyObjectBuilder_Planet> FakePlanetBuilders;

    static PlanetPatches()
    {
        FakePlanetBuilders = [];
        // Clearing on unload stops builders from an earlier session from being appended to the
        // next session's planet list.
        MySession.OnUnloading += () => FakePlanetBuilders.Clear();
    }

    [HarmonyPatch(typeof(MySession), "GetPlanetObjectBuilders")]
    [HarmonyPostfix]
    private static void GetObjectBuildersPostfix(List<MyObjectBuilder_Planet> __result)
    {
        __result.AddRange(FakePlanetBuilders);
    }

    [HarmonyPatch(typeof(MyEntities), "LoadEntity")]
    [HarmonyPrefix]
    private static bool LoadEntityPrefix(MyObjectBuilder_EntityBase objectBuilder, ref bool success,
        ref MyEntities.InitEntityData __result)
    {
        __result = null;
        // A builder with no position is treated as lying at the origin, both for the sector lookup
        // and for the gravity centre.
        if (objectBuilder is MyObjectBuilder_Planet planetBuilder &&
            SectorTree.GetSector(planetBuilder.PositionAndOrientation?.Position ?? new SerializableVector3D()) != Plugin.LocalSector)
        {
            FakePlanetBuilders.Add(planetBuilder);
            var minRadius = planetBuilder.MinimumSurfaceRadius;
            var maxHill = planetBuilder.MaximumHillRadius;
            var falloff = planetBuilder.GravityFalloff;
            var surfaceGravity = planetBuilder.SurfaceGravity;
            var positionVec = planetBuilder.PositionAndOrientation?.Position ?? new SerializableVector3D();
            MyGravityProviderSystem.AddNaturalGravityProvider(new FakePlanet(minRadius, maxHill, falloff, surfaceGravity,
                positionVec));
            // Returning false skips creating the real entity, while success is set to true and
            // __result stays null.
            success = true;
            return false;
        }

        return true;
    }

    public class FakePlanet : IMyGravityProvider
    {
        private readonly double _falloff;
        private readonly double _gravityLimit;
        private readonly double _gravityLimitSq;
        private readonly double _intensity;
        private readonly double _maxRadius;
        private readonly double _minRadius;
        private readonly Vector3D _position;

        public FakePlanet(double minRadius, double maxRadius, double falloff, double intensity, Vector3D position)
        {
            _minRadius = minRadius;
            _maxRadius = maxRadius;
            _falloff = falloff;
            _intensity = intensity;
            _position = position;

            // The limit is the distance where the falloff curve drops to 0.05. For example,
            // maxRadius 60000, intensity 1 and falloff 7 give 60000 × 20^(1/7) ≈ 92,040.
            var limit = (float)(maxRadius * Math.Pow(intensity / 0.05, 1.0 / _falloff));

            _gravityLimitSq = limit * limit;
            _gravityLimit = limit;
        }

        public Vector3 GetWorldGravity(Vector3D worldPoint)
        {
            var direction = _position - worldPoint;
            direction.Normalize();
            var gravityMultiplier = GetGravityMultiplier(worldPoint);
            return direction * 9.81f * gravityMultiplier;
        }

        public bool IsPositionInRange(Vector3D worldPoint)
        {
            return (_position - worldPoint).LengthSquared() <= _gravityLimitSq;
        }

        public float GetGravityMultiplier(Vector3D worldPoint)
        {
            var distance = (_position - worldPoint).Length();

            if (distance > _gravityLimit)
                return 0f;

            var result = 1f;
            // Beyond maxRadius, gravity falls off as a power of the distance ratio. At 1.2 ×
            // maxRadius with falloff 7 this gives 1.2^-7 ≈ 0.279, which is then scaled by
            // intensity. Between the two radii the factor is 1.
            if (distance > _maxRadius)
                result = (float)Math.Pow(distance / _maxRadius, -_falloff);
            else if (distance < _minRadius)
            {
                // Inside the surface radius, gravity falls linearly toward the centre but never
                // goes below 0.01 of intensity.
                result = (float)(distance / _minRadius);
                if (result < 0.01f)
                    result = 0.01f;
            }

            return (float)(result * _intensity);
        }

        public void GetProxyAABB([UnscopedRef] out BoundingBoxD aabb)
        {
            // The proxy box encloses the whole sphere where gravity is non-zero.
            var bounding = new BoundingSphereD(_position, _gravityLimit);
            BoundingBoxD.CreateFromSphere(ref bounding, out aabb);
        }

        public bool IsWorking => true;
    }
}
