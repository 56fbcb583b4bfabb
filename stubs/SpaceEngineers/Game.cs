// Stand-in for Space Engineers (Sandbox.Game): the game object, its dedicated config, the game log.
namespace Sandbox;

public class MySandboxGame
{
	public static MySandboxGame Static;
	public static MyConfigDedicated ConfigDedicated = new();
	readonly ConcurrentQueue<Action> m_invokeQueue = new();
	readonly System.Diagnostics.Stopwatch m_frameTimer = System.Diagnostics.Stopwatch.StartNew();

	public MySandboxGame() { Static = this; }

	public void Invoke(Action action, string invokerName) => m_invokeQueue.Enqueue(action);

	public void Update()
	{
		for (int n = m_invokeQueue.Count; n > 0 && m_invokeQueue.TryDequeue(out var action); n--) action();
		MySession.Static?.Update();
		Sync.ServerSimulationRatio = (float)Math.Min(1000.0 / 60 / Math.Max(m_frameTimer.Elapsed.TotalMilliseconds, 0.001), 2);
		m_frameTimer.Restart();
	}
}

public class MyConfigDedicated
{
	public List<ulong> Banned = new();
	public List<ulong> Reserved = new();
}

// What the server sends to its clients (and other notable game events): printed and kept for tests.
public static class MyGameLog
{
	public static readonly ConcurrentQueue<string> Sent = new();
	public static void Write(string line)
	{
		Sent.Enqueue(line);
		Console.WriteLine("[game] " + line);
	}

	// Copies the public instance fields and settable properties two objects share by name and type.
	public static T CopyFields<T>(object from, T to)
	{
		static Type TypeOf(MemberInfo m) => (m as FieldInfo)?.FieldType ?? (m as PropertyInfo)?.PropertyType;
		foreach (var m in to.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance).Where(m => m is FieldInfo { IsInitOnly: false } or PropertyInfo { CanWrite: true }))
			if (from.GetType().GetMember(m.Name, BindingFlags.Public | BindingFlags.Instance).FirstOrDefault() is { } s && TypeOf(s) == TypeOf(m))
			{
				var value = s is FieldInfo sf ? sf.GetValue(from) : ((PropertyInfo)s).GetValue(from);
				if (m is FieldInfo tf) tf.SetValue(to, value);
				else ((PropertyInfo)m).SetValue(to, value);
			}
		return to;
	}
}
