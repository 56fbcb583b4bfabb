// Stand-in for Space Engineers (Sandbox.Game): GPS markers and toolbars, per identity / player, with their network events.

namespace Sandbox.Game.Screens.Helpers
{
	public class MyGps
	{
		public string Name, DisplayName, Description;
		public Vector3D Coords;
		public bool ShowOnHud, AlwaysVisible, IsObjective, IsContainerGPS;
		public TimeSpan? DiscardAt;
		public long ContractId, EntityId;
		public Color GPSColor;
		public int Hash;

		public MyGps() { }

		public MyGps(MyObjectBuilder_Gps.Entry e)
		{
			(Name, DisplayName, Description, Coords, ShowOnHud, AlwaysVisible, ContractId, EntityId, IsObjective, GPSColor) =
				(e.name, e.DisplayName, e.description, e.coords, e.showOnHud, e.alwaysVisible, e.contractId, e.entityId, e.isObjective, e.color);
			UpdateHash();
		}

		public MyObjectBuilder_Gps.Entry GetObjectBuilder() => new() { name = Name, DisplayName = DisplayName, description = Description, coords = Coords,
			showOnHud = ShowOnHud, alwaysVisible = AlwaysVisible, contractId = ContractId, entityId = EntityId, isObjective = IsObjective, color = GPSColor };

		public void UpdateHash()
		{
			int hash = MyUtils.GetHash(Name, unchecked((int)2166136261));
			if (EntityId == 0)
			{
				hash = MyUtils.GetHash(Coords.X, hash);
				hash = MyUtils.GetHash(Coords.Y, hash);
				hash = MyUtils.GetHash(Coords.Z, hash);
			}
			else hash *= EntityId.GetHashCode();
			Hash = hash;
		}
	}

	public class MyToolbarItem
	{
		public MyObjectBuilder_ToolbarItem m_objectBuilder;
		public MyObjectBuilder_ToolbarItem GetObjectBuilder() => m_objectBuilder;
	}

	public static class MyToolbarItemFactory
	{
		public static MyToolbarItem CreateToolbarItem(MyObjectBuilder_ToolbarItem data) => new() { m_objectBuilder = data };

		public static MyObjectBuilder_ToolbarItem ObjectBuilderFromDefinition(MyDefinitionBase defBase)
		{
			MyObjectBuilder_ToolbarItemDefinition ob = defBase.Id.TypeId.ToString() switch
			{
				"MyObjectBuilder_PhysicalGunObject" => new MyObjectBuilder_ToolbarItemWeapon(),
				"MyObjectBuilder_ConsumableItem" => new MyObjectBuilder_ToolbarItemConsumable(),
				_ => new MyObjectBuilder_ToolbarItemCubeBlock()
			};
			ob.DefinitionId = defBase.Id;
			return ob;
		}
	}

	public class MyToolbar
	{
		public readonly MyToolbarType ToolbarType;
		public readonly MyToolbarItem[] m_items;

		public MyToolbar(MyToolbarType type, int slotCount = 9, int pageCount = 9) => (ToolbarType, m_items) = (type, new MyToolbarItem[slotCount * pageCount]);

		public MyToolbar Init(MyObjectBuilder_Toolbar builder, MyEntity owner, bool skipAssert = false)
		{
			Array.Clear(m_items);
			foreach (var slot in builder?.Slots ?? new())
				SetItemAtIndex(slot.Index, slot.Data == null ? null : MyToolbarItemFactory.CreateToolbarItem(slot.Data));
			return this;
		}

		public void SetItemAtIndex(int i, MyToolbarItem item)
		{
			if (i >= 0 && i < m_items.Length) m_items[i] = item;
		}

		public MyObjectBuilder_Toolbar GetObjectBuilder() => new()
		{
			ToolbarType = ToolbarType,
			Slots = m_items.Select((item, i) => (item, i)).Where(s => s.item != null)
				.Select(s => new MyObjectBuilder_Toolbar.Slot { Index = s.i, Data = s.item.GetObjectBuilder() }).ToList()
		};
	}
}

namespace Sandbox.Game.Multiplayer
{
	public class MyGpsCollection
	{
		public struct ModifyMsg
		{
			public long IdentityId;
			public int Hash;
			public string Name, Description;
			public Vector3D Coords;
			public Color Color;
		}

		public readonly Dictionary<long, Dictionary<int, MyGps>> m_playerGpss = new();

		public void Init(SerializableDictionary<long, MyObjectBuilder_Gps> gps)
		{
			foreach (var (identityId, ob) in gps.Dictionary)
				m_playerGpss[identityId] = ob.Entries.Select(e => new MyGps(e)).GroupBy(g => g.Hash).ToDictionary(g => g.Key, g => g.First());
		}

		public SerializableDictionary<long, MyObjectBuilder_Gps> GetObjectBuilder() => new(m_playerGpss.ToDictionary(p => p.Key,
			p => new MyObjectBuilder_Gps { Entries = p.Value.Values.Select(g => g.GetObjectBuilder()).ToList() }));

		[MethodImpl(NoInlining)]
		public void AddPlayerGps(long identityId, MyGps gps)
		{
			gps.UpdateHash();
			if (!m_playerGpss.TryGetValue(identityId, out var list)) m_playerGpss[identityId] = list = new();
			list[gps.Hash] = gps;
			MyGameLog.Write($"gps added for {identityId}: {gps.Name} {gps.Coords} #{gps.Hash}");
		}

		/// <summary>
		/// Adds the marker to the local collection at once and ignores playSoundOnCreation; in the
		/// game this call only sends a request to the server, and the marker appears after the
		/// server handles it.
		/// </summary>
		public void SendAddGpsRequest(long identityId, ref MyGps gps, long entityId = 0, bool playSoundOnCreation = true)
		{
			if (entityId != 0) gps.EntityId = entityId;
			AddPlayerGps(identityId, gps);
		}

		[MethodImpl(NoInlining)]
		public void DeleteGpsLocal(long identityId, int gpsHash)
		{
			if (m_playerGpss.TryGetValue(identityId, out var list) && list.Remove(gpsHash))
				MyGameLog.Write($"gps removed for {identityId}: #{gpsHash}");
		}

		/// <summary>
		/// Deletes at once instead of sending the request to the server as the game does.
		/// </summary>
		public void SendDeleteGpsRequest(long identityId, int gpsHash) => DeleteGpsLocal(identityId, gpsHash);

		/// <summary>
		/// Applies the change at once instead of sending it to the server as the game does.
		/// </summary>
		public void SendModifyGpsRequest(long identityId, MyGps gps) =>
			ModifyGpsLocal(new() { IdentityId = identityId, Hash = gps.Hash, Name = gps.Name, Description = gps.Description, Coords = gps.Coords, Color = gps.GPSColor });

		// IL shape: argument 0 is the message, local 3 is the GPS, MyGps.UpdateHash() is called once.
		[MethodImpl(NoInlining)]
		public static void ModifyGpsLocal(ModifyMsg msg)
		{
			MyGpsCollection gpss = MySession.Static.Gpss;
			Dictionary<int, MyGps> list;
			int oldHash = msg.Hash;
			MyGps gps;
			if (!gpss.m_playerGpss.TryGetValue(msg.IdentityId, out list) || !list.TryGetValue(oldHash, out gps))
				return;
			gps.Name = msg.Name;
			gps.Description = msg.Description;
			gps.Coords = msg.Coords;
			gps.GPSColor = msg.Color;
			gps.UpdateHash();
			list.Remove(oldHash);
			list[gps.Hash] = gps;
			MyGameLog.Write($"gps modified for {msg.IdentityId}: #{oldHash} -> {gps.Name} {gps.Coords} #{gps.Hash}, {gpss.m_playerGpss.Count} lists");
		}
	}

	public class MyToolBarCollection
	{
		public readonly Dictionary<MyPlayer.PlayerId, MyToolbar> m_playerToolbars = new();

		public MyToolbar TryGetPlayerToolbar(MyPlayer.PlayerId pid) => m_playerToolbars.GetValueOrDefault(pid);

		public bool AddPlayerToolbar(MyPlayer.PlayerId pid, MyToolbar toolbar) => (m_playerToolbars[pid] = toolbar) != null;

		static MyPlayer.PlayerId Sender => new(MyEventContext.Current.Sender.Value);

		[MethodImpl(NoInlining)]
		public static void OnClearSlotRequest(int index)
		{
			MySession.Static.Toolbars.TryGetPlayerToolbar(Sender)?.SetItemAtIndex(index, null);
			MyGameLog.Write($"toolbar of {Sender}: slot {index} cleared");
		}

		[MethodImpl(NoInlining)]
		public static void OnChangeSlotItemRequest(int index, DefinitionIdBlit defId)
		{
			var ob = MyToolbarItemFactory.ObjectBuilderFromDefinition(MyDefinitionManager.Static.GetDefinition(defId));
			MySession.Static.Toolbars.TryGetPlayerToolbar(Sender)?.SetItemAtIndex(index, MyToolbarItemFactory.CreateToolbarItem(ob));
			MyGameLog.Write($"toolbar of {Sender}: slot {index} = {(MyDefinitionId)defId}");
		}

		[MethodImpl(NoInlining)]
		public static void OnNewToolbarRequest()
		{
			MySession.Static.Toolbars.AddPlayerToolbar(Sender, new MyToolbar(MyToolbarType.Character).Init(MySession.Static.Scenario.DefaultToolbar, null));
			MyGameLog.Write($"toolbar of {Sender}: new default toolbar");
		}
	}
}
