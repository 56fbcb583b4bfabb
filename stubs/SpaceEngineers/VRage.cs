// Stand-in for Space Engineers (VRage): serializable math, dictionaries, hashing, groups, network context and game services.

namespace VRage
{
	[ProtoContract]
	public struct SerializableVector3
	{
		[ProtoMember(1)] public float x;
		[ProtoMember(2)] public float y;
		[ProtoMember(3)] public float z;
		public SerializableVector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static implicit operator Vector3(SerializableVector3 v) => new(v.x, v.y, v.z);
		public static implicit operator SerializableVector3(Vector3 v) => new(v.X, v.Y, v.Z);
	}

	[ProtoContract]
	public struct SerializableVector3D
	{
		[ProtoMember(1)] public double X;
		[ProtoMember(2)] public double Y;
		[ProtoMember(3)] public double Z;
		public SerializableVector3D(double x, double y, double z) { X = x; Y = y; Z = z; }
		public static implicit operator Vector3D(SerializableVector3D v) => new(v.X, v.Y, v.Z);
		public static implicit operator SerializableVector3D(Vector3D v) => new(v.X, v.Y, v.Z);
	}

	[ProtoContract]
	public struct SerializableVector3I
	{
		[ProtoMember(1)] public int X;
		[ProtoMember(2)] public int Y;
		[ProtoMember(3)] public int Z;
		public SerializableVector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
	}

	[ProtoContract]
	public struct SerializableOrientation
	{
		[ProtoMember(1)] public SerializableVector3 Forward;
		[ProtoMember(2)] public SerializableVector3 Up;
	}

	[ProtoContract]
	public struct MyPositionAndOrientation
	{
		[ProtoMember(1)] public SerializableVector3D Position;
		[ProtoMember(2)] public SerializableOrientation Orientation;
		public MyPositionAndOrientation(Vector3D position, Vector3 forward, Vector3 up)
		{
			Position = position;
			Orientation = new SerializableOrientation { Forward = forward, Up = up };
		}
	}

	public class MyPacket
	{
		public VRage.Network.Endpoint Sender;
		public byte[] Data;
	}
}

namespace VRage.Serialization
{
	public class SerializableDictionary<K, V>
	{
		[XmlIgnore] public Dictionary<K, V> Dictionary = new();
		public SerializableDictionary() { }
		public SerializableDictionary(Dictionary<K, V> dictionary) { Dictionary = dictionary; }

		public struct Item { public K Key; public V Value; }

		[XmlArray("dictionary")]
		public Item[] Items
		{
			get => Dictionary.Select(p => new Item { Key = p.Key, Value = p.Value }).ToArray();
			set => Dictionary = value.ToDictionary(i => i.Key, i => i.Value);
		}
	}
}

namespace VRage.Utils
{
	public static class MyUtils
	{
		public static int GetHash(string str, int seed)
		{
			unchecked
			{
				foreach (char c in str ?? "") seed = (seed ^ c) * 16777619;
				return seed;
			}
		}

		public static int GetHash(double d, int seed)
		{
			unchecked
			{
				long bits = BitConverter.DoubleToInt64Bits(d);
				seed = (seed ^ (int)bits) * 16777619;
				return (seed ^ (int)(bits >> 32)) * 16777619;
			}
		}
	}
}

namespace VRage.Collections
{
	public class ClearToken<T> : IDisposable
	{
		public List<T> List = new();
		public void Dispose() => List.Clear();
	}
}

namespace VRage.Groups
{
	public class MyGroups<TNode, TGroupData> where TGroupData : new()
	{
		public class Node { public TNode NodeData; public Group Group; }
		public class Group { public readonly HashSet<Node> Nodes = new(); public readonly TGroupData GroupData = new(); }

		public readonly HashSet<Group> Groups = new();
		public readonly Dictionary<TNode, Node> m_nodes = new();

		/// <summary>
		/// Every added node gets a new group of its own, and nothing here links nodes, so a group
		/// never holds more than one node; in the game's MyGroups, creating a link between two
		/// nodes merges their groups.
		/// </summary>
		public void AddNode(TNode nodeToAdd)
		{
			if (m_nodes.ContainsKey(nodeToAdd)) return;
			var group = new Group();
			var node = new Node { NodeData = nodeToAdd, Group = group };
			group.Nodes.Add(node);
			Groups.Add(group);
			m_nodes[nodeToAdd] = node;
		}

		public void RemoveNode(TNode nodeToRemove)
		{
			if (!m_nodes.Remove(nodeToRemove, out var node)) return;
			node.Group.Nodes.Remove(node);
			if (node.Group.Nodes.Count == 0) Groups.Remove(node.Group);
		}

		public Group GetGroup(TNode node) => m_nodes.TryGetValue(node, out var n) ? n.Group : null;
	}
}

namespace VRage.Network
{
	public interface IMyEventOwner { }

	public struct EndpointId
	{
		public ulong Value;
		public EndpointId(ulong value) { Value = value; }
		public override string ToString() => Value == 0 ? "all" : Value.ToString();
	}

	public struct Endpoint
	{
		public EndpointId Id;
		public byte Index;
		public Endpoint(EndpointId id, byte index) { Id = id; Index = index; }
	}

	public struct MyEventContext
	{
		[ThreadStatic] static MyEventContext m_current;
		public EndpointId Sender;
		public bool IsLocallyInvoked;
		public bool HasValidationFailed;

		public static MyEventContext Current => m_current;

		public static Token Set(EndpointId sender, bool isLocallyInvoked = true)
		{
			var token = new Token(m_current);
			m_current = new MyEventContext { Sender = sender, IsLocallyInvoked = isLocallyInvoked };
			return token;
		}

		public static void ValidationFailed() => m_current.HasValidationFailed = true;

		public readonly struct Token : IDisposable
		{
			readonly MyEventContext m_previous;
			public Token(MyEventContext previous) { m_previous = previous; }
			public void Dispose() => m_current = m_previous;
		}
	}

	public struct ConnectedClientDataMsg
	{
		public EndpointId ClientId;
		public string Name;
		public bool Join;
		public bool IsAdmin;
		public string ServiceName;
	}
}

namespace VRage.GameServices
{
	public enum MyChatMemberStateChangeEnum { Entered = 1, Left = 2, Disconnected = 4, Kicked = 8, Banned = 16 }

	public class MyCloudFile
	{
		public string LocalPath;
		public MyCloudFile(string localPath) { LocalPath = localPath; }
	}

	public static class ModItemUtils
	{
		/// <summary>
		/// This stub always returns "Steam"; the game reads the name from the default mod service
		/// in use.
		/// </summary>
		public static string GetDefaultServiceName() => "Steam";
	}
}
