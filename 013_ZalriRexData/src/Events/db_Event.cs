using System;

namespace ZalriRex.Data
{
	/// <summary>
	/// A row of the events table: when (UTC, with the time zone's offset), where (site, server),
	/// which event and its data.
	/// </summary>
	[DBSerializable(Version = "1", Description = "Events sent to the server", ClusteredPrimaryKey = false)]
	public class db_Event
	{
		[DBSerializableField(Description = "The event's date/time (UTC)", Nullable = false)]
		public DateTime UtcDateTime { get; set; }

		[DBSerializableField(Description = "The time zone offset of the event", Nullable = false)]
		public int TimezoneOffset { get; set; }

		[DBSerializableField(Length = 50, Description = "The site of the event")]
		public string SiteId { get; set; }

		[DBSerializableField(Length = 50, Description = "The server of the event")]
		public string ServerId { get; set; }

		[DBSerializableField(Length = 50, Description = "The event's id")]
		public string EventId { get; set; }

		[DBSerializableField(Length = 4000, Description = "The event's parameters")]
		public string Parameters { get; set; }
	}

	/// <summary>A row of a metadata table: a value of an enum and its name.</summary>
	[DBSerializable(Version = "1", Description = "Names of the values of an enum")]
	public class db_DataInformationTable
	{
		public db_DataInformationTable()
		{
		}

		public db_DataInformationTable(int id, string name)
		{
			Id = id;
			Name = name;
		}

		[DBSerializableField(Description = "The value", Nullable = false)]
		[DBPrimaryKeyField]
		public int Id { get; set; }

		[DBSerializableField(Length = 100, Description = "The value's name")]
		public string Name { get; set; }
	}

	/// <summary>The classes of events, listed in a metadata table; the first commit names none.</summary>
	public enum EventClassNames
	{
	}

	/// <summary>The kinds of event data, listed in a metadata table; the first commit names none.</summary>
	public enum EventClassData
	{
	}
}
