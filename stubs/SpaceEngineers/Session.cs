// Stand-in for Space Engineers (Sandbox.Game): the session (load, update, save, unload), the world folder cache and the script manager.

namespace Sandbox.Game.World
{
	public class SaveProgress { public string Step; }

	public class MySessionSnapshot
	{
		public string TargetDir;
		public ulong CheckpointSizeInBytes, SectorSizeInBytes;
	}

	public class MyScriptManager
	{
		public static readonly MyScriptManager Static = new();
		public readonly List<Assembly> Scripts = new();

		[MethodImpl(NoInlining)]
		public void AddAssembly(Assembly assembly) => Scripts.Add(assembly);
	}

	public class MySession
	{
		public static MySession Static;
		public static event Action AfterLoading;
		public static event Action OnUnloading;

		public string CurrentPath, Name;
		public MyObjectBuilder_SessionSettings Settings;
		public TimeSpan ElapsedGameTime;
		public TimeSpan ElapsedPlayTime => ElapsedGameTime;
		public long m_updateCount;
		public readonly MyPlayerCollection Players = new();
		public readonly MyFactionCollection Factions = new();
		public readonly MyGpsCollection Gpss = new();
		public readonly MyToolBarCollection Toolbars = new();
		public readonly MyScenarioDefinition Scenario = new();
		public readonly MySpaceRespawnComponent RespawnComponent = new();
		public readonly MyProceduralWorldGenerator WorldGenerator = new();
		/// <summary>
		/// Only three session components exist here; the game's session registers many more, found
		/// by attribute in its assemblies.
		/// </summary>
		public readonly List<MySessionComponentBase> SessionComponents = new() { new MyBankingSystem(), new MySessionComponentEconomy(), new MyPirateAntennas() };
		public readonly Dictionary<ulong, MyPromoteLevel> PromotedUsers = new();
		public readonly Dictionary<ulong, AdminSettingsEnum> RemoteAdminSettings = new();
		public readonly HashSet<ulong> m_creativeTools = new();

		public short MaxPlayers => Settings.MaxPlayers;

		public static void Load(string sessionPath)
		{
			var config = Path.Combine(sessionPath, "SpaceEngineers-Dedicated.cfg");
			if (File.Exists(config))
				using (var stream = File.OpenRead(config)) MySandboxGame.ConfigDedicated = (MyConfigDedicated)new XmlSerializer(typeof(MyConfigDedicated)).Deserialize(stream);
			var checkpoint = MyLocalCache.LoadCheckpoint(sessionPath, out _) ?? throw new FileNotFoundException("No checkpoint in " + sessionPath);
			var sector = MyLocalCache.LoadSector(sessionPath, Vector3I.Zero, true, out _, out _) ?? new MyObjectBuilder_Sector();
			MySandboxGame.Static ??= new MySandboxGame();
			ClearWorld();
			var session = Static = new MySession { CurrentPath = sessionPath, Name = checkpoint.SessionName, Settings = checkpoint.Settings ?? new() };
			MyMultiplayer.Static = new MyDedicatedServerBase();
			bool success = false;
			foreach (var ob in sector.SectorObjects)
				if (MyEntities.LoadEntity(ob, ref success)?.Entity is { } entity) MyEntities.Add(entity);
			session.LoadCheckpoint(checkpoint);
			session.Factions.CreateDefaultFactions();
			AfterLoading?.Invoke();
			foreach (var component in session.SessionComponents) component.BeforeStart();
			MyMultiplayer.Static.UpdateSteamServerData();
			MyGameLog.Write($"session loaded: {sessionPath}");
		}

		static void ClearWorld()
		{
			MyEntities.m_entities.Clear();
			MyPlanets.m_planets.Clear();
			MyGravityProviderSystem.m_naturalGravityGenerators.Clear();
			MySessionComponentSafeZones.SafeZones.Clear();
			MyCubeGridGroups.Static = new();
		}

		void LoadCheckpoint(MyObjectBuilder_Checkpoint cp)
		{
			ElapsedGameTime = TimeSpan.FromTicks(cp.ElapsedGameTime);
			foreach (var ob in cp.Identities) Players.AfterCreateIdentity(new MyIdentity(ob), false, false);
			Players.m_npcIdentities.UnionWith(cp.NonPlayerIdentities);
			foreach (var (key, ob) in cp.AllPlayersData.Dictionary)
			{
				var pid = new MyPlayer.PlayerId(key.ClientId, key.SerialId);
				Players.m_playerIdentityIds[pid] = ob.IdentityId;
				if (ob.PromoteLevel > MyPromoteLevel.None) PromotedUsers[key.ClientId] = ob.PromoteLevel;
				if (ob.CreativeToolsEnabled) m_creativeTools.Add(key.ClientId);
				if (ob.Toolbar != null) Toolbars.AddPlayerToolbar(pid, new MyToolbar(ob.Toolbar.ToolbarType).Init(ob.Toolbar, null));
			}
			Factions.Init(cp.Factions);
			Gpss.Init(cp.Gps);
			foreach (var (id, level) in cp.PromotedUsers.Dictionary) PromotedUsers[id] = level;
			foreach (var (id, settings) in cp.RemoteAdminSettings.Dictionary) RemoteAdminSettings[id] = (AdminSettingsEnum)settings;
			m_creativeTools.UnionWith(cp.CreativeTools);
			foreach (var ob in cp.SessionComponents.OfType<MyObjectBuilder_BankingSystem>()) MyBankingSystem.Static.Init(ob);
			SessionComponents.OfType<MySessionComponentEconomy>().First().GenerateFactionsOnStart =
				Settings.EnableEconomy && !Factions.m_factions.Values.Any(f => f.FactionType is MyFactionTypes.Miner or MyFactionTypes.Trader or MyFactionTypes.Builder);
		}

		public void Update()
		{
			m_updateCount++;
			// Advances time by a fixed 1/60 s per call and moves each moving entity by its
			// velocity over that step, skipping characters that use something; in the game, motion
			// comes from the physics engine, not from MySession.Update.
			ElapsedGameTime += TimeSpan.FromSeconds(1 / 60.0);
			foreach (var entity in MyEntities.GetEntities())
				if (entity.Physics != null && entity.Physics.LinearVelocity != Vector3.Zero && entity is not MyCharacter { IsUsing: not null })
					entity.PositionComp.SetPosition(entity.PositionComp.GetPosition() + (Vector3D)entity.Physics.LinearVelocity * (1 / 60.0));
			if (m_updateCount % 60 == 0) WorldGenerator.Update();
		}

		public bool Save(string customSaveName = null, Action<SaveProgress> progress = null) => Save(out _, customSaveName, progress);

		[MethodImpl(NoInlining)]
		public bool Save(out MySessionSnapshot snapshot, string customSaveName, Action<SaveProgress> progress)
		{
			string path = customSaveName == null ? CurrentPath : Path.Combine(Path.GetDirectoryName(Path.GetFullPath(CurrentPath).TrimEnd('/', '\\')), customSaveName);
			var world = GetWorld();
			progress?.Invoke(new SaveProgress { Step = "writing" });
			MyLocalCache.SaveCheckpoint(world.Checkpoint, path, out ulong checkpointSize, new());
			MyLocalCache.SaveSector(world.Sector, path, Vector3I.Zero, out ulong sectorSize, new());
			snapshot = new MySessionSnapshot { TargetDir = path, CheckpointSizeInBytes = checkpointSize, SectorSizeInBytes = sectorSize };
			MyGameLog.Write($"world saved to {path}: {world.Checkpoint.Identities.Count} identities, {world.Sector.SectorObjects.Count} entities");
			// Always returns true; the game's Save returns false when saving fails.
			return true;
		}

		[MethodImpl(NoInlining)]
		public MyObjectBuilder_World GetWorld(bool includeEntities = true) =>
			new() { Checkpoint = GetCheckpoint(), Sector = GetSector(includeEntities), Planets = GetPlanetObjectBuilders() };

		public MyObjectBuilder_Checkpoint GetCheckpoint() => new()
		{
			SessionName = Name, ElapsedGameTime = ElapsedGameTime.Ticks, Settings = Settings,
			Identities = Players.m_allIdentities.Values.Select(i => i.GetObjectBuilder()).ToList(),
			NonPlayerIdentities = Players.m_npcIdentities.ToList(),
			AllPlayersData = new(Players.m_playerIdentityIds.ToDictionary(p => new MyObjectBuilder_Checkpoint.PlayerId(p.Key.SteamId, p.Key.SerialId), p => new MyObjectBuilder_Player
			{
				DisplayName = Players.TryGetIdentity(p.Value)?.DisplayName, IdentityId = p.Value, Toolbar = Toolbars.TryGetPlayerToolbar(p.Key)?.GetObjectBuilder(),
				CreativeToolsEnabled = m_creativeTools.Contains(p.Key.SteamId), RemoteAdminSettings = (int)RemoteAdminSettings.GetValueOrDefault(p.Key.SteamId),
				PromoteLevel = GetUserPromoteLevel(p.Key.SteamId)
			})),
			Factions = Factions.GetObjectBuilder(), Gps = Gpss.GetObjectBuilder(), PromotedUsers = new(new(PromotedUsers)),
			RemoteAdminSettings = new(RemoteAdminSettings.ToDictionary(p => p.Key, p => (int)p.Value)), CreativeTools = m_creativeTools.ToList(),
			SessionComponents = SessionComponents.Select(c => c.GetObjectBuilder()).Where(c => c != null).ToList(),
			Clients = SaveMembers()
		};

		// IL shape: the only `true` constant is the online check of the characters saved.
		[MethodImpl(NoInlining)]
		public MyObjectBuilder_Sector GetSector(bool includeEntities = true)
		{
			var sector = new MyObjectBuilder_Sector();
			if (!includeEntities) return sector;
			foreach (var entity in MyEntities.GetEntities())
			{
				if (entity is MyCharacter character && !IsCharacterSaved(character, true)) continue;
				var ob = entity.GetObjectBuilder();
				if (ob != null) sector.SectorObjects.Add(ob);
			}
			return sector;
		}

		bool IsCharacterSaved(MyCharacter character, bool onlyOnlinePlayers) =>
			!character.IsDead && character.IsUsing == null && (!onlyOnlinePlayers || Players.IsPlayerOnline(character.OwnerIdentityId));

		[MethodImpl(NoInlining)]
		public List<MyObjectBuilder_Client> SaveMembers() => MyMultiplayer.Static.Members.Select(id => new MyObjectBuilder_Client
			{ SteamId = id, Name = MyMultiplayer.Static.GetMemberName(id), IsAdmin = IsUserAdmin(id), ClientService = MyMultiplayer.Static.GetMemberServiceName(id) }).ToList();

		[MethodImpl(NoInlining)]
		public List<MyObjectBuilder_Planet> GetPlanetObjectBuilders() => MyPlanets.GetPlanets().Select(p => p.GetObjectBuilder()).ToList();

		public void Unload()
		{
			OnUnloading?.Invoke();
			ClearWorld();
			MyGameLog.Write("session unloaded");
			Static = null;
			MyMultiplayer.Static = null;
		}

		public MyPromoteLevel GetUserPromoteLevel(ulong steamId) => PromotedUsers.GetValueOrDefault(steamId);
		public bool IsUserAdmin(ulong steamId) => GetUserPromoteLevel(steamId) >= MyPromoteLevel.Admin;
		public bool HasPlayerCreativeRights(ulong steamId) => GetUserPromoteLevel(steamId) >= MyPromoteLevel.SpaceMaster;

		[MethodImpl(NoInlining)]
		public void SetUserPromoteLevel(ulong steamId, MyPromoteLevel level)
		{
			if (level == MyPromoteLevel.None) PromotedUsers.Remove(steamId);
			else PromotedUsers[steamId] = level;
			MyGameLog.Write($"promote level of {steamId}: {level}");
		}

		[MethodImpl(NoInlining)]
		public static void OnCreativeToolsEnabled(bool value)
		{
			ulong sender = MyEventContext.Current.Sender.Value;
			if (value && Static.HasPlayerCreativeRights(sender)) Static.m_creativeTools.Add(sender);
			else Static.m_creativeTools.Remove(sender);
			MyGameLog.Write($"creative tools of {sender}: {Static.m_creativeTools.Contains(sender)}");
		}
	}
}

namespace Sandbox.Engine.Networking
{
	public static class MyLocalCache
	{
		public const string CHECKPOINT_FILE = "Sandbox.sbc";
		static readonly ConcurrentDictionary<Type, XmlSerializer> m_serializers = new();

		public static string GetSectorPath(string sessionPath, Vector3I sectorPosition) =>
			Path.Combine(sessionPath, $"SANDBOX_{sectorPosition.X}_{sectorPosition.Y}_{sectorPosition.Z}_.sbs");

		static T Read<T>(string path, out ulong sizeInBytes) where T : class
		{
			sizeInBytes = 0;
			if (!File.Exists(path)) return null;
			sizeInBytes = (ulong)new FileInfo(path).Length;
			using var stream = File.OpenRead(path);
			return (T)m_serializers.GetOrAdd(typeof(T), t => new XmlSerializer(t)).Deserialize(stream);
		}

		static bool Write<T>(T objectBuilder, string path, out ulong sizeInBytes, List<MyCloudFile> fileList)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			using (var stream = File.Create(path))
				m_serializers.GetOrAdd(typeof(T), t => new XmlSerializer(t)).Serialize(stream, objectBuilder);
			sizeInBytes = (ulong)new FileInfo(path).Length;
			fileList?.Add(new MyCloudFile(path));
			return true;
		}

		/// <summary>
		/// forceXML is ignored and only the XML Sandbox.sbc is read; the game also reads and writes
		/// the checkpoint and sector in a protobuf binary form, which allowXml and needsXml deal
		/// with there.
		/// </summary>
		[MethodImpl(NoInlining)]
		public static MyObjectBuilder_Checkpoint LoadCheckpoint(string sessionDirectory, out ulong sizeInBytes, bool forceXML = false) =>
			Read<MyObjectBuilder_Checkpoint>(Path.Combine(sessionDirectory, CHECKPOINT_FILE), out sizeInBytes);

		public static MyObjectBuilder_Sector LoadSector(string sessionPath, Vector3I sectorPosition, bool allowXml, out ulong sizeInBytes, out bool needsXml)
		{
			needsXml = false;
			return Read<MyObjectBuilder_Sector>(GetSectorPath(sessionPath, sectorPosition), out sizeInBytes);
		}

		[MethodImpl(NoInlining)]
		public static bool SaveCheckpoint(MyObjectBuilder_Checkpoint checkpoint, string sessionPath, out ulong sizeInBytes, List<MyCloudFile> fileList) =>
			Write(checkpoint, Path.Combine(sessionPath, CHECKPOINT_FILE), out sizeInBytes, fileList);

		public static bool SaveSector(MyObjectBuilder_Sector sector, string sessionPath, Vector3I sectorPosition, out ulong sizeInBytes, List<MyCloudFile> fileList) =>
			Write(sector, GetSectorPath(sessionPath, sectorPosition), out sizeInBytes, fileList);
	}
}
