// Stand-in for Space Engineers (Sandbox.Game / VRage.Game): entities, grids, blocks, characters, planets, gravity and jump drives.
namespace VRage.ModAPI
{
	public interface IMyEntity
	{
		long EntityId { get; }
		MyObjectBuilder_EntityBase GetObjectBuilder(bool copy = false);
		void Close();
	}
}

namespace VRage.Game.Components
{
	public class MyPositionComponentBase
	{
		MatrixD m_worldMatrix = MatrixD.CreateWorld(Vector3D.Zero, new(0, 0, -1), new(0, 1, 0));
		public double LocalRadius = 1;
		public MatrixD WorldMatrixRef => m_worldMatrix;
		public Vector3D GetPosition() => m_worldMatrix.Translation;
		public void SetPosition(Vector3D position) => m_worldMatrix.Translation = position;
		public void SetWorldMatrix(MatrixD worldMatrix) => m_worldMatrix = worldMatrix;
		/// <summary>
		/// Here the box is a cube reaching LocalRadius from the position along each axis, whatever
		/// the orientation. In the game the box comes from the entity's local bounding box
		/// transformed by its world matrix.
		/// </summary>
		public BoundingBoxD WorldAABB => new(GetPosition() - LocalRadius, GetPosition() + LocalRadius);
	}
}

namespace Sandbox.Engine.Physics
{
	public class MyPhysicsBody { public Vector3 LinearVelocity { get; set; } }
}

namespace VRage.Game.Entity
{
	public class MyEntity : IMyEntity
	{
		public long EntityId { get; set; }
		public string Name, DisplayName;
		public string DisplayNameText => DisplayName;
		public MyPositionComponentBase PositionComp = new();
		public MyPhysicsBody Physics;
		public bool Closed;
		public virtual IEnumerable<MyEntity> Children => Array.Empty<MyEntity>();

		public virtual void Init(MyObjectBuilder_EntityBase objectBuilder)
		{
			(EntityId, Name) = (objectBuilder.EntityId, objectBuilder.Name);
			if (objectBuilder.PositionAndOrientation is { } p) PositionComp.SetWorldMatrix(MatrixD.CreateWorld(p.Position, p.Orientation.Forward, p.Orientation.Up));
		}

		/// <summary>
		/// The base entity gives null in this stub. In the game, every entity builds an object
		/// builder of its own type.
		/// </summary>
		public virtual MyObjectBuilder_EntityBase GetObjectBuilder(bool copy = false) => null;

		protected T FillObjectBuilder<T>(T ob) where T : MyObjectBuilder_EntityBase
		{
			var m = PositionComp.WorldMatrixRef;
			(ob.EntityId, ob.Name, ob.PositionAndOrientation) = (EntityId, Name, new MyPositionAndOrientation(m.Translation, m.Forward, m.Up));
			return ob;
		}

		/// <summary>
		/// This stub closes at once: children are closed and the entity leaves MyEntities within
		/// the call. In the game, Close only marks the entity, and the actual closing follows later
		/// in the update loop.
		/// </summary>
		public virtual void Close()
		{
			if (Closed) return;
			Closed = true;
			foreach (var child in Children.ToList()) child.Close();
			MyEntities.Remove(this);
		}

		public override string ToString() => $"{GetType().Name} {EntityId} '{DisplayName ?? Name}'";
	}
}

namespace Sandbox.Game.Entities
{
	public interface IMyLifeSupportingBlock { }

	public static class MyEntities
	{
		public record InitEntityData(MyObjectBuilder_EntityBase ObjectBuilder, MyEntity Entity);

		public static readonly Dictionary<long, MyEntity> m_entities = new();
		public static event Action<MyEntity> OnEntityCreate;

		public static long NewEntityId() => Random.Shared.NextInt64(1, long.MaxValue);
		public static bool TryGetEntityById(long entityId, out MyEntity entity) => m_entities.TryGetValue(entityId, out entity);
		public static bool TryGetEntityById<T>(long entityId, out T entity) where T : MyEntity => (entity = m_entities.GetValueOrDefault(entityId) as T) != null;
		public static bool EntityExists(long entityId) => m_entities.ContainsKey(entityId);
		// Top-level entities: all but the blocks of grids.
		public static List<MyEntity> GetEntities() => m_entities.Values.Where(e => e is not MyCubeBlock).ToList();

		public static List<MyEntity> GetEntitiesInSphere(ref BoundingSphereD boundingSphere)
		{
			var box = boundingSphere.GetBoundingBox();
			return GetEntities().Where(e => e.PositionComp.WorldAABB.Intersects(box)).ToList();
		}

		public static void Add(MyEntity entity, bool insertIntoScene = true)
		{
			if (entity.EntityId == 0) entity.EntityId = NewEntityId();
			m_entities[entity.EntityId] = entity;
			foreach (var child in entity.Children) Add(child, insertIntoScene);
			if (entity is MyCubeGrid grid) MyCubeGridGroups.Static.Physical.AddNode(grid);
			if (entity is MyPlanet planet) { MyPlanets.m_planets.Add(planet); MyGravityProviderSystem.AddNaturalGravityProvider(planet); }
			if (entity is MySafeZone zone) MySessionComponentSafeZones.SafeZones.Add(zone);
		}

		public static void Remove(MyEntity entity)
		{
			m_entities.Remove(entity.EntityId);
			if (entity is MyCubeGrid grid) MyCubeGridGroups.Static.Physical.RemoveNode(grid);
			if (entity is MyPlanet planet && MyPlanets.m_planets.Remove(planet)) MyGravityProviderSystem.RemoveNaturalGravityProvider(planet);
			if (entity is MySafeZone zone) MySessionComponentSafeZones.SafeZones.Remove(zone);
		}

		public static void Close(MyEntity entity) => entity.Close();
		public static void RaiseEntityCreated(MyEntity entity) => OnEntityCreate?.Invoke(entity);

		public static void RemapObjectBuilder(MyObjectBuilder_EntityBase objectBuilder)
		{
			objectBuilder.EntityId = NewEntityId();
			foreach (var block in (objectBuilder as MyObjectBuilder_CubeGrid)?.CubeBlocks ?? new())
			{
				block.EntityId = NewEntityId();
				if (block is MyObjectBuilder_Cockpit { Pilot: { } pilot }) pilot.EntityId = NewEntityId();
			}
		}

		public static void RemapObjectBuilderCollection(IEnumerable<MyObjectBuilder_EntityBase> objectBuilders) => objectBuilders.ToList().ForEach(RemapObjectBuilder);

		/// <summary>
		/// Only grid, character and planet builders give an entity here; any other builder gives
		/// null. The game creates an entity for every registered object builder type.
		/// </summary>
		public static MyEntity CreateFromObjectBuilder(MyObjectBuilder_EntityBase objectBuilder)
		{
			MyEntity entity = objectBuilder switch
			{
				MyObjectBuilder_CubeGrid => new MyCubeGrid(),
				MyObjectBuilder_Character => new MyCharacter(),
				MyObjectBuilder_Planet => new MyPlanet(),
				_ => null
			};
			entity?.Init(objectBuilder);
			return entity;
		}

		/// <summary>
		/// The entity is created, added and handed to the callback synchronously on the calling
		/// thread. The game's CreateAsync builds the entity on a worker thread and calls back
		/// later.
		/// </summary>
		public static void CreateAsync(MyObjectBuilder_EntityBase objectBuilder, bool addToScene, Action<MyEntity> completionCallback = null)
		{
			var entity = CreateFromObjectBuilder(objectBuilder);
			if (entity != null && addToScene) Add(entity);
			completionCallback?.Invoke(entity);
		}

		[MethodImpl(NoInlining)]
		public static InitEntityData LoadEntity(MyObjectBuilder_EntityBase objectBuilder, ref bool success)
		{
			var entity = CreateFromObjectBuilder(objectBuilder);
			success = entity != null;
			return success ? new InitEntityData(objectBuilder, entity) : null;
		}

		// Tries places on growing circles around basePos until one is clear of entities.
		public static Vector3D? FindFreePlaceCustom(Vector3D basePos, float radius, int maxTestCount = 20, int testsOnEachDistance = 5,
			float stepSize = 1, float radiusIncrement = 0, MyEntity ignoreEnt = null)
		{
			int n = Math.Max(testsOnEachDistance, 1);
			for (int i = 0; i < maxTestCount; i++)
			{
				double distance = i / n * (2 * radius + radiusIncrement) * stepSize, angle = i % n * 2 * Math.PI / n;
				var sphere = new BoundingSphereD(basePos + new Vector3D(Math.Cos(angle) * distance, 0, Math.Sin(angle) * distance), radius);
				if (!GetEntitiesInSphere(ref sphere).Any(e => e != ignoreEnt && e is not (MyPlanet or MySafeZone))) return sphere.Center;
			}
			return null;
		}
	}

	public static class MyGamePruningStructure
	{
		public static void GetTopMostEntitiesInBox(ref BoundingBoxD box, List<MyEntity> result)
		{
			var query = box;
			result.AddRange(MyEntities.GetEntities().Where(e => e.PositionComp.WorldAABB.Intersects(query)));
		}
	}

	public class MySafeZone : MyEntity { }
	public class MyWaypoint : MyEntity { }

	public static class MySessionComponentSafeZones
	{
		public static readonly List<MySafeZone> SafeZones = new();
		public static void RemoveSafeZone(MySafeZone safeZone) => SafeZones.Remove(safeZone);
	}

	public class MyCubeBlock : MyEntity
	{
		public MyCubeGrid CubeGrid;
		public MyObjectBuilder_CubeBlock m_objectBuilder;
		public long OwnerId;
		public string CustomName;
		public Vector3I Min;
		public Vector3D WorldPosition => CubeGrid.PositionComp.GetPosition() + new Vector3D(Min.X, Min.Y, Min.Z) * MyObjectBuilder_CubeBlock.BlockSize;

		public virtual void Init(MyObjectBuilder_CubeBlock builder, MyCubeGrid cubeGrid)
		{
			(m_objectBuilder, CubeGrid, OwnerId, CustomName) = (builder, cubeGrid, builder.Owner, builder.CustomName);
			EntityId = builder.EntityId != 0 ? builder.EntityId : MyEntities.NewEntityId();
			Min = new Vector3I(builder.Min.X, builder.Min.Y, builder.Min.Z);
		}

		public virtual MyObjectBuilder_CubeBlock GetObjectBuilderCubeBlock()
		{
			(m_objectBuilder.EntityId, m_objectBuilder.Owner, m_objectBuilder.CustomName) = (EntityId, OwnerId, CustomName);
			return m_objectBuilder;
		}
	}

	public class MyCockpit : MyCubeBlock
	{
		public MyCharacter Pilot;
		public override IEnumerable<MyEntity> Children => Pilot == null ? Array.Empty<MyEntity>() : new MyEntity[] { Pilot };

		public override void Init(MyObjectBuilder_CubeBlock builder, MyCubeGrid cubeGrid)
		{
			base.Init(builder, cubeGrid);
			if (((MyObjectBuilder_Cockpit)builder).Pilot is { } pilot)
			{
				Pilot = (MyCharacter)MyEntities.CreateFromObjectBuilder(pilot);
				Pilot.IsUsing = this;
			}
		}

		public override MyObjectBuilder_CubeBlock GetObjectBuilderCubeBlock()
		{
			Pilot?.PositionComp.SetPosition(WorldPosition);
			((MyObjectBuilder_Cockpit)m_objectBuilder).Pilot = Pilot?.GetObjectBuilder();
			return base.GetObjectBuilderCubeBlock();
		}

		public void RemovePilot()
		{
			if (Pilot == null) return;
			Pilot.IsUsing = null;
			Pilot.PositionComp.SetPosition(WorldPosition);
			Pilot = null;
		}
	}

	public class MyCubeGrid : MyEntity, IMyCubeGrid
	{
		public readonly List<MyCubeBlock> m_blocks = new();
		public readonly MyGridJumpDriveSystem JumpSystem;
		public MyCubeGrid() { Physics = new(); JumpSystem = new(this); }
		public int BlocksCount => m_blocks.Count;
		public Vector3 LinearVelocity => Physics.LinearVelocity;
		public IEnumerable<T> GetFatBlocks<T>() => m_blocks.OfType<T>().ToList();
		public override IEnumerable<MyEntity> Children => m_blocks;

		public override void Init(MyObjectBuilder_EntityBase objectBuilder)
		{
			base.Init(objectBuilder);
			var ob = (MyObjectBuilder_CubeGrid)objectBuilder;
			(DisplayName, Physics.LinearVelocity, PositionComp.LocalRadius) = (ob.DisplayName, ob.LinearVelocity, ob.CalculateBoundingSphere().Radius);
			foreach (var blockOb in ob.CubeBlocks)
			{
				MyCubeBlock block = blockOb switch { MyObjectBuilder_Cockpit => new MyCockpit(), MyObjectBuilder_MedicalRoom => new MyMedicalRoom(), _ => new MyCubeBlock() };
				block.Init(blockOb, this);
				m_blocks.Add(block);
			}
		}

		public override MyObjectBuilder_CubeGrid GetObjectBuilder(bool copy = false) => FillObjectBuilder(new MyObjectBuilder_CubeGrid
			{ DisplayName = DisplayName, LinearVelocity = Physics.LinearVelocity, CubeBlocks = m_blocks.Select(b => b.GetObjectBuilderCubeBlock()).ToList() });
	}

	public class MyGridPhysicalGroupData
	{
		public void GetGrids(List<IMyCubeGrid> grids) =>
			grids.AddRange(MyCubeGridGroups.Static.Physical.Groups.Where(g => g.GroupData == this).SelectMany(g => g.Nodes).Select(n => n.NodeData));
	}

	public class MyCubeGridGroups
	{
		public static MyCubeGridGroups Static = new();
		public readonly MyGroups<MyCubeGrid, MyGridPhysicalGroupData> Physical = new();
	}

	public static class MyGridGroupExtensions
	{
		public static BoundingBoxD GetWorldAABB(this MyGroups<MyCubeGrid, MyGridPhysicalGroupData>.Group group) =>
			group.Nodes.Select(n => n.NodeData.PositionComp.WorldAABB).Aggregate((a, b) => a.Include(b));
	}

	public struct MyPlanetInitArguments
	{
		public string StorageName;
		public int Seed;
		public MyOctreeStorage Storage;
		public Vector3D PositionMinCorner;
		public MyPlanetGeneratorDefinition Generator;
		public Vector3 AtmosphereWavelengths;
		public float AtmosphereRadius, MinRadius, MaxRadius, GravityFalloff, SurfaceGravity;
		public MyAtmosphereSettings AtmosphereSettings;
		public bool HasAtmosphere, MarkAreaEmpty, InitializeComponents, FadeIn, UserCreated, AddGps, SpherizeWithDistance;
	}

	public class MyPlanet : MyEntity, IMyGravityProvider
	{
		public string AsteroidName;
		public MyPlanetInitArguments GetInitArguments;
		public MyPlanetGeneratorDefinition Generator => GetInitArguments.Generator;
		public bool HasAtmosphere => GetInitArguments.HasAtmosphere;
		public double Radius => GetInitArguments.Storage.Provider.Radius;
		Vector3D Center => PositionComp.GetPosition();
		double GravityLimit => GetInitArguments.MaxRadius * Math.Pow(GetInitArguments.SurfaceGravity / 0.05, 1.0 / GetInitArguments.GravityFalloff);

		public void Init(MyPlanetInitArguments arguments)
		{
			GetInitArguments = arguments;
			Name ??= arguments.StorageName;
			DisplayName ??= AsteroidName ?? arguments.StorageName;
			PositionComp.SetPosition(arguments.PositionMinCorner + new Vector3D(Radius));
			PositionComp.LocalRadius = arguments.MaxRadius;
		}

		public override void Init(MyObjectBuilder_EntityBase objectBuilder)
		{
			base.Init(objectBuilder);
			var ob = (MyObjectBuilder_Planet)objectBuilder;
			var provider = new MyPlanetStorageProvider();
			provider.Init(ob.Seed, MyDefinitionManager.Static.GetDefinition<MyPlanetGeneratorDefinition>(ob.PlanetGenerator), ob.Radius, true);
			AsteroidName = ob.StorageName;
			Init(new MyPlanetInitArguments
			{
				StorageName = ob.StorageName, Seed = ob.Seed, Storage = new MyOctreeStorage(provider, provider.StorageSize), Generator = provider.Generator,
				PositionMinCorner = (Vector3D)(ob.PositionAndOrientation?.Position ?? default) - ob.Radius, HasAtmosphere = ob.HasAtmosphere,
				MinRadius = ob.MinimumSurfaceRadius, MaxRadius = ob.MaximumHillRadius, GravityFalloff = ob.GravityFalloff, SurfaceGravity = ob.SurfaceGravity
			});
		}

		public override MyObjectBuilder_Planet GetObjectBuilder(bool copy = false) => FillObjectBuilder(new MyObjectBuilder_Planet
		{
			StorageName = GetInitArguments.StorageName, PlanetGenerator = Generator?.Id.SubtypeName, Seed = GetInitArguments.Seed, Radius = (float)Radius,
			MinimumSurfaceRadius = GetInitArguments.MinRadius, MaximumHillRadius = GetInitArguments.MaxRadius, GravityFalloff = GetInitArguments.GravityFalloff,
			SurfaceGravity = GetInitArguments.SurfaceGravity, HasAtmosphere = HasAtmosphere
		});

		public bool IsWorking => true;
		public bool IsPositionInRange(Vector3D worldPoint) => Vector3D.Distance(Center, worldPoint) <= GravityLimit;

		public float GetGravityMultiplier(Vector3D worldPoint)
		{
			double d = Vector3D.Distance(Center, worldPoint), g = GetInitArguments.SurfaceGravity, max = GetInitArguments.MaxRadius;
			return d > GravityLimit ? 0 : (float)(d > max ? g * Math.Pow(d / max, -GetInitArguments.GravityFalloff) : g);
		}

		public Vector3 GetWorldGravity(Vector3D worldPoint) => Vector3D.Normalize(Center - worldPoint) * (9.81 * GetGravityMultiplier(worldPoint));
		public void GetProxyAABB([UnscopedRef] out BoundingBoxD aabb) => aabb = BoundingBoxD.CreateFromSphere(new(Center, GravityLimit));
	}
}

namespace Sandbox.Game.Entities.Blocks
{
	public class MyMedicalRoom : MyCubeBlock, IMyLifeSupportingBlock { }
}

namespace Sandbox.Game.Entities.Planet
{
	public static class MyPlanets
	{
		public static readonly List<MyPlanet> m_planets = new();
		public static List<MyPlanet> GetPlanets() => m_planets;
	}
}

namespace Sandbox.Game.Entities.Character
{
	public class MyCharacter : MyEntity
	{
		public long OwnerIdentityId;
		public string CharacterModel;
		public bool IsDead, m_enableBag = true;
		public float Integrity = 100;
		public MyEntity IsUsing;
		public MyCharacter() { Physics = new(); }

		public override void Init(MyObjectBuilder_EntityBase objectBuilder)
		{
			base.Init(objectBuilder);
			var ob = (MyObjectBuilder_Character)objectBuilder;
			(DisplayName, CharacterModel, OwnerIdentityId, Physics.LinearVelocity, IsDead) = (ob.DisplayName, ob.CharacterModel, ob.OwningPlayerIdentityId ?? 0, ob.LinearVelocity, ob.IsDead);
		}

		public override MyObjectBuilder_Character GetObjectBuilder(bool copy = false) => FillObjectBuilder(new MyObjectBuilder_Character
			{ DisplayName = DisplayName, CharacterModel = CharacterModel, OwningPlayerIdentityId = OwnerIdentityId, LinearVelocity = Physics.LinearVelocity, IsDead = IsDead });

		public MyIdentity GetIdentity() => Sync.Players?.TryGetIdentity(OwnerIdentityId);
		public ulong ControlSteamId => Sync.Players?.GetOnlinePlayers().FirstOrDefault(p => p.Identity?.IdentityId == OwnerIdentityId)?.Id.SteamId ?? 0;
		public void EnableBag(bool enabled) => m_enableBag = enabled;

		public void DoDamage(float damage, string damageType, bool sync, long attackerId = 0)
		{
			if (IsDead || (Integrity -= damage) > 0) return;
			IsDead = true;
			MyGameLog.Write($"character {EntityId} '{DisplayName}' died ({damageType}){(m_enableBag ? ", backpack dropped" : "")}");
		}
	}
}

namespace Sandbox.Game.GameSystems
{
	public interface IMyGravityProvider
	{
		bool IsWorking { get; }
		Vector3 GetWorldGravity(Vector3D worldPoint);
		bool IsPositionInRange(Vector3D worldPoint);
		float GetGravityMultiplier(Vector3D worldPoint);
		void GetProxyAABB([UnscopedRef] out BoundingBoxD aabb);
	}

	public static class MyGravityProviderSystem
	{
		public static readonly List<IMyGravityProvider> m_naturalGravityGenerators = new();
		public static void AddNaturalGravityProvider(IMyGravityProvider gravityGenerator) => m_naturalGravityGenerators.Add(gravityGenerator);
		public static void RemoveNaturalGravityProvider(IMyGravityProvider gravityGenerator) => m_naturalGravityGenerators.Remove(gravityGenerator);
		public static bool IsPositionInNaturalGravity(Vector3D position, double sphereSize = 0) =>
			m_naturalGravityGenerators.Any(g => g.IsWorking && g.IsPositionInRange(position));
	}

	public class MyUpdateableGridSystem(MyCubeGrid grid) { public MyCubeGrid Grid { get; } = grid; }

	public class MyGridJumpDriveSystem(MyCubeGrid grid) : MyUpdateableGridSystem(grid)
	{
		// The grid's whole physical group jumps.
		[MethodImpl(NoInlining)]
		public void PerformJump(Vector3D jumpTarget)
		{
			var delta = jumpTarget - Grid.PositionComp.GetPosition();
			foreach (var grid in MyCubeGridGroups.Static.Physical.GetGroup(Grid).Nodes.Select(n => n.NodeData))
				grid.PositionComp.SetPosition(grid.PositionComp.GetPosition() + delta);
			MyGameLog.Write($"{Grid} jumped to {jumpTarget}");
		}
	}
}

namespace Sandbox.Engine.Voxels
{
	public record MyOctreeStorage(MyPlanetStorageProvider Provider, Vector3I Size);
}

namespace Sandbox.Engine.Voxels.Planet
{
	public class MyPlanetStorageProvider
	{
		public long Seed;
		public MyPlanetGeneratorDefinition Generator;
		public double Radius;
		public Vector3I StorageSize;

		public void Init(long seed, MyPlanetGeneratorDefinition generator, double radius, bool loadTextures)
		{
			(Seed, Generator, Radius) = (seed, generator, radius);
			int size = (int)Math.Ceiling(radius * 2);
			StorageSize = new Vector3I(size, size, size);
		}
	}
}

namespace VRageRender.Messages
{
	public struct MyAtmosphereSettings { public float Scale; public static MyAtmosphereSettings Defaults() => new() { Scale = 1 }; }
}
