// Stand-in for Space Engineers (VRage.Game.ModAPI / Sandbox.ModAPI / definitions): mod API, promote levels, definitions.

namespace VRage.Game.ModAPI
{
	public enum MyPromoteLevel { None, Scripter, Moderator, SpaceMaster, Admin, Owner }

	[Flags]
	public enum AdminSettingsEnum
	{
		None = 0, Invulnerable = 1, ShowPlayers = 2, UseTerminals = 4, Untargetable = 8,
		KeepOriginalOwnershipOnPaste = 16, IgnoreSafeZones = 32, IgnorePcu = 64, AdminOnly = 128
	}

	public enum MyTerminalPageEnum { None, Inventory, ControlPanel, Production, Info, Factions, Comms, Gps, Contracts }

	public interface IMyFaction
	{
		long FactionId { get; }
		string Tag { get; }
		string Name { get; }
	}

	public interface IMyCubeGrid : IMyEntity { IEnumerable<T> GetFatBlocks<T>(); }

	public interface IMyMultiplayer
	{
		void SendMessageTo(ushort id, byte[] message, ulong recipient, bool reliable = true);
		void RegisterSecureMessageHandler(ushort id, Action<ushort, byte[], ulong, bool> messageHandler);
	}
}

namespace VRage.Game.Definitions
{
	public class MyRespawnShipDefinition : MyDefinitionBase { public int CooldownSeconds = 900; }
}

namespace Sandbox.Definitions
{
	public class MyPlanetAtmosphere
	{
		public bool Breathable = true;
		public float OxygenDensity = 1;
	}

	public class MyPlanetGeneratorDefinition : MyDefinitionBase
	{
		public SerializableRange HillParams = new(-0.02f, 0.12f);
		public MyAtmosphereSettings? AtmosphereSettings;
		public bool HasAtmosphere = true;
		public MyPlanetAtmosphere Atmosphere = new();
		public float SurfaceGravity = 1, GravityFalloffPower = 7;
		public string Difficulty = "Normal";
	}

	public class MyScenarioDefinition : MyDefinitionBase
	{
		public MyObjectBuilder_Toolbar DefaultToolbar = new()
		{
			ToolbarType = MyToolbarType.Character,
			Slots =
			{
				new() { Index = 0, Data = new MyObjectBuilder_ToolbarItemCubeBlock { DefinitionId = new(new("MyObjectBuilder_CubeBlock"), "LargeBlockArmorBlock") } },
				new() { Index = 1, Data = new MyObjectBuilder_ToolbarItemWeapon { DefinitionId = new(new("MyObjectBuilder_PhysicalGunObject"), "WelderItem") } },
			}
		};
	}

	public class MyDefinitionManager
	{
		public static MyDefinitionManager Static = new();
		public readonly Dictionary<MyDefinitionId, MyDefinitionBase> m_definitions = new();

		public MyDefinitionManager() => GetDefinition<MyRespawnShipDefinition>("RespawnPlanetPod");

		// The stand-in has no content files: every id asked for is a known definition.
		public MyDefinitionBase GetDefinition(MyDefinitionId id) =>
			m_definitions.TryGetValue(id, out var d) ? d : m_definitions[id] = new MyDefinitionBase { Id = id };

		public T GetDefinition<T>(string subtypeName) where T : MyDefinitionBase, new()
		{
			var id = new MyDefinitionId(new("MyObjectBuilder_" + typeof(T).Name[2..].Replace("Definition", "")), subtypeName);
			return m_definitions.TryGetValue(id, out var d) ? (T)d : (T)(m_definitions[id] = new T { Id = id });
		}
	}
}

namespace Sandbox.ModAPI
{
	public interface IMyUtilities
	{
		byte[] SerializeToBinary<T>(T obj);
		T SerializeFromBinary<T>(byte[] data);
	}

	public static class MyAPIGateway
	{
		public static IMyUtilities Utilities = new MyModAPIHelper.MyUtilities();
		public static IMyMultiplayer Multiplayer = new MyModAPIHelper.MyMultiplayer();
	}

	public static class MyModAPIHelper
	{
		public class MyUtilities : IMyUtilities
		{
			public byte[] SerializeToBinary<T>(T obj)
			{
				using var ms = new MemoryStream();
				Serializer.Serialize(ms, obj);
				return ms.ToArray();
			}

			public T SerializeFromBinary<T>(byte[] data) => Serializer.Deserialize<T>(new MemoryStream(data));
		}

		public class MyMultiplayer : IMyMultiplayer
		{
			public static readonly ConcurrentDictionary<ushort, Action<ushort, byte[], ulong, bool>> m_secureHandlers = new();

			/// <summary>
			/// Only writes the message to the game log as Base64 and delivers nothing, and reliable
			/// is ignored; the game sends the message to the recipient.
			/// </summary>
			public void SendMessageTo(ushort id, byte[] message, ulong recipient, bool reliable = true) =>
				MyGameLog.Write($"mod message {id} to {recipient}: {Convert.ToBase64String(message)}");

			public void RegisterSecureMessageHandler(ushort id, Action<ushort, byte[], ulong, bool> messageHandler) =>
				m_secureHandlers.AddOrUpdate(id, messageHandler, (_, h) => h + messageHandler);

			public static void HandleMessage(ushort id, byte[] message)
			{
				ulong sender = MyEventContext.Current.Sender.Value;
				if (m_secureHandlers.TryGetValue(id, out var handler))
					handler(id, message, sender, sender == Sync.MyId);
			}
		}
	}
}

namespace Sandbox.Game
{
	public static class MyVisualScriptLogicProvider
	{
		/// <summary>
		/// Only logs the text and ignores disappearTimeMs; the game shows it as a HUD notification.
		/// </summary>
		public static void ShowNotification(string message, int disappearTimeMs, string font = "White", long playerId = 0) =>
			MyGameLog.Write($"notification to {playerId} ({font}): {message}");
	}
}
