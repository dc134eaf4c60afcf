/*
 * Reads the server's XML settings file into plain fields that HostedServer consumes. Absent
 * elements and attributes keep the field initializers' defaults, and entries keep document order.
 * HostedServer skips an entry that fails, but here any malformed value throws and fails the whole
 * load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace ZalriRex.ApplicationServer.Server
{
	/// <summary>
	/// The settings file of the server (XML):
	/// &lt;applicationServer logLevel="Medium"&gt;
	///   &lt;listen address="127.0.0.1" port="8085"/&gt;
	///   &lt;domain id="default"&gt; &lt;object key="AdminAccess" type="T, Assembly"&gt; &lt;setting name=".." value=".."/&gt; &lt;/object&gt; &lt;/domain&gt;
	///   &lt;addOn type="T, Assembly" args="a b"/&gt;
	///   &lt;application id="x" type="T, Assembly" services="s1,s2" debugLevel="0"&gt; &lt;setting name=".." value=".."/&gt; &lt;/application&gt;
	/// &lt;/applicationServer&gt;
	/// </summary>
	public partial class ServerSettings
	{
		/// <summary>
		/// Holds one object, addOn or application element; Id comes from "key" for domain objects
		/// and from "id" for the others.
		/// </summary>
		public sealed class Entry
		{
			public string Id;
			public string TypeName;
			public string[] Args = new string[0];
			public string[] ServiceIds = new string[0];
			public int DebugLevel;
			public List<KeyValuePair<string, string>> Settings = new List<KeyValuePair<string, string>>();
		}

		public string ListenAddress = "127.0.0.1";
		public int Port = 8085;
		public string DomainId = "default";
		/// <summary>
		/// Null when the attribute is absent, which leaves the monitor's level alone.
		/// </summary>
		public string LogLevel;
		public List<Entry> DomainObjects = new List<Entry>();
		public List<Entry> AddOns = new List<Entry>();
		public List<Entry> Applications = new List<Entry>();

		public static ServerSettings Load(string path)
		{
			var document = new XmlDocument();
			document.Load(path);
			XmlElement root = document.DocumentElement;
			var settings = new ServerSettings();
			settings.LogLevel = Attribute(root, "logLevel");

			// Only the first direct child named listen is read; any later one is ignored.
			if (root.SelectSingleNode("listen") is XmlElement listen)
			{
				settings.ListenAddress = Attribute(listen, "address") ?? settings.ListenAddress;
				if (Attribute(listen, "port") != null)
					settings.Port = int.Parse(Attribute(listen, "port"));
			}
			if (root.SelectSingleNode("domain") is XmlElement domain)
			{
				settings.DomainId = Attribute(domain, "id") ?? settings.DomainId;
				foreach (XmlElement element in domain.SelectNodes("object"))
					settings.DomainObjects.Add(ReadEntry(element, "key"));
			}
			// An addOn without an id attribute gets a null Id; HostedServer names add-ons only by
			// type.
			foreach (XmlElement element in root.SelectNodes("addOn"))
				settings.AddOns.Add(ReadEntry(element, "id"));
			foreach (XmlElement element in root.SelectNodes("application"))
				settings.Applications.Add(ReadEntry(element, "id"));
			return settings;
		}

		private static Entry ReadEntry(XmlElement element, string idAttribute)
		{
			var entry = new Entry
			{
				Id = Attribute(element, idAttribute),
				TypeName = Attribute(element, "type"),
			};
			// A missing type throws InvalidDataException naming the element.
			if (entry.TypeName == null)
				throw new InvalidDataException("<" + element.Name + "> without a type attribute.");
			// Empty pieces are dropped, so args="a  b" gives ["a", "b"].
			if (Attribute(element, "args") != null)
				entry.Args = Attribute(element, "args").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// Commas and spaces both separate, so "s1, s2" gives ["s1", "s2"].
			if (Attribute(element, "services") != null)
				entry.ServiceIds = Attribute(element, "services").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (Attribute(element, "debugLevel") != null)
				entry.DebugLevel = int.Parse(Attribute(element, "debugLevel"));
			// The value attribute wins over the element's text, so <setting
			// name="x">text</setting> also works; a setting without a name is kept with a null
			// key.
			foreach (XmlElement setting in element.SelectNodes("setting"))
				entry.Settings.Add(new KeyValuePair<string, string>(Attribute(setting, "name"), Attribute(setting, "value") ?? setting.InnerText));
			return entry;
		}

		private static string Attribute(XmlElement element, string name)
		{
			// GetAttribute returns an empty string for a missing attribute; this check lets
			// callers tell absent (null) from present but empty.
			return element.HasAttribute(name) ? element.GetAttribute(name) : null;
		}
	}
}
