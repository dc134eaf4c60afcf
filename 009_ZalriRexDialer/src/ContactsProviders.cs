using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Xml;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// The contacts sources of an activity, one per contact list of its admin data: each is built from the list's
	/// Type (a type name) and initialised with the list's id, connection, data source and settings.
	/// </summary>
	public class DBContactsProvider : IContactsProvider
	{
		private readonly List<IContactsDataSource> m_DataSources = new List<IContactsDataSource>();
		private IMonitoring m_Monitoring;

		public DBContactsProvider(IList<ActivityDataSource> dataSources, MediaType media, IDialerSettings settings, string activityId, NameValueCollection properties, AdminAccess admin)
		{
			foreach (ActivityDataSource ds in dataSources ?? new List<ActivityDataSource>())
			{
				Type type = string.IsNullOrEmpty(ds.Type) ? null : Type.GetType(ds.Type);
				IContactsDataSource5 source = type == null ? null : Activator.CreateInstance(type) as IContactsDataSource5;
				if (source == null)
				{
					DialerEngine.Monitoring.Log(string.Format("Contact list '{0}' of activity '{1}': no contacts source of type '{2}'", ds.Id, activityId, ds.Type), "Dialer", MonitoringLevel.Error);
					continue;
				}
				XmlNodeList configuration = ds.Configuration != null ? ds.Configuration.ChildNodes : new XmlDocument().ChildNodes;
				source.Initialize(ds.Id, ds.Connection, ds.DataSource, configuration, properties, admin);
				m_DataSources.Add(source);
			}
		}

		public IMonitoring Monitoring
		{
			get { return m_Monitoring; }
			set
			{
				m_Monitoring = value;
				if (value != null)
					foreach (IContactsDataSource5 source in m_DataSources.OfType<IContactsDataSource5>())
						source.Monitoring = value;
			}
		}

		public IContactsDataSource[] DataSources
		{
			get { return m_DataSources.ToArray(); }
		}

		public void Dispose()
		{
			foreach (IContactsDataSource source in m_DataSources)
				source.Dispose();
		}
	}

	/// <summary>A contacts source in a database: the lock command and the connection it runs on, written by the source for its tables.</summary>
	public abstract class BaseDBContactsDataSource8
	{
		protected IDbCommand m_LockCommand;
		protected string m_ContextTrace;
		private IMonitoring m_Monitoring;

		public IMonitoring Monitoring
		{
			get { return m_Monitoring ?? (m_Monitoring = new NullMonitoring()); }
			set { m_Monitoring = value; }
		}

		/// <summary>Opens the command's connection unless it is open.</summary>
		protected void OpenConnection(IDbCommand command)
		{
			if (command.Connection.State != ConnectionState.Open)
				command.Connection.Open();
		}

		/// <summary>Sets the lock command to lock the contacts of these ids.</summary>
		protected abstract void PrepareLock(string[] ids);
	}
}
