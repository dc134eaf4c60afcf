using System.Globalization;

namespace A
{
	/// <summary>
	/// The obfuscator's string accessor of this assembly (AgentRecord.cs reads it as ResourceText). The
	/// strings are not decoded: each index gives an opaque key made of the class name and the index.
	/// </summary>
	internal static class NB
	{
		internal static string A(int index)
		{
			return "NB." + index.ToString(CultureInfo.InvariantCulture);
		}
	}

	/// <summary>How the preferred agent of an item weighs in its affinity (a setting, cast from int); only the default is used.</summary>
	internal enum X
	{
		Default = 0,
	}

	/// <summary>Status of a queued item. Only an item in the default status is offered.</summary>
	internal enum Y
	{
		Waiting = 0,
		Ready,
		Closed,
	}

	/// <summary>What an agent command asks for: the next item, an urgent one, or the item whose id comes with it.</summary>
	[System.Flags]
	internal enum A
	{
		None = 0,
		Next = 0x1,
		Urgent = 0x2,
		Item = 0x4,
	}

	/// <summary>A queue's time-dependent profit: the rank an item gains per minute it waits.</summary>
	internal sealed class B
	{
		private readonly float m_PerMinute;

		internal B(float perMinute)
		{
			m_PerMinute = perMinute;
		}

		internal float A(float waitSeconds)
		{
			return m_PerMinute * waitSeconds / 60f;
		}
	}

	/// <summary>
	/// One tier of an item's skill needs: the skill (or language) id, the level an agent must have, and
	/// the wait, in seconds, from which the tier applies (and up to which, when the second is above 0).
	/// </summary>
	internal sealed class D
	{
		internal D(string id, float level, float from, float until)
		{
			Id = id;
			Level = level;
			From = from;
			Until = until;
		}

		internal string Id { get; private set; }
		internal float Level { get; private set; }
		internal float From { get; private set; }
		internal float Until { get; private set; }

		internal bool AppliesAt(float waitSeconds)
		{
			return waitSeconds >= From && (Until <= 0f || waitSeconds < Until);
		}

		public override string ToString()
		{
			return string.Join(" ", Id, Level.ToString(CultureInfo.InvariantCulture), From.ToString(CultureInfo.InvariantCulture), Until.ToString(CultureInfo.InvariantCulture));
		}
	}
}
