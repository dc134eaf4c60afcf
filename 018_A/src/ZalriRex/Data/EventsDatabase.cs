/*
 * Wraps one primary data link and any number of secondary links, used to write and read event
 * records. Each full constructor stores the primary connection settings and then calls SetLinks.
 * SetLinks creates the event and metadata tables where the connection type and Update flag call
 * for them, and builds each link by creating an instance of the type named in the connection type.
 * AddEvent, the transaction methods and the Read overloads use the primary link only, while
 * AddEventSecConnection writes the same record to every secondary link with retries. Errors during
 * setup and reads are logged through MonitoringLog rather than thrown.
 */
namespace ZalriRex.Data
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Data;

	using ZalriRex.ApplicationServer.Diagnostics;
	using ZalriRex.Shared;

	using StringResources = A.StringResources;

	public class EventsDatabase
	{
		/// <summary>
		/// Set by Init from application-domain data, or lazily by the Monitoring getter when that
		/// lookup found nothing.
		/// </summary>
		private IMonitoring         _monitoring;

		private DBConnectionProperties _dbConnectionProperties	= null;
		private string              _sDbType			= string.Empty;
		private bool                _multiTable			= false;
		/// <summary>
		/// Number of attempts per secondary link in AddEventSecConnection, counting the first one.
		/// </summary>
		private int                 _noRetriesOnError		= 3;
        /// <summary>
        /// Milliseconds passed to Thread.Sleep after each failed secondary insert.
        /// </summary>
        private int                 _timeOutOnConnectError		= 4000;
		private int                 _connectionTimeOut      	= 1800;

		private bool                _debugActive		= true;
		private bool                _update			= true;

		private IDatalink			_link;

		//--multple server/locations support
		private ConnectionInfo					_connectionInfo		= null;
		/// <summary>
		/// Holds one link for each secondary ConnectionInfo whose UseConnection is true. Its
		/// indices therefore don't line up with _connectionInfos when some entries are skipped.
		/// </summary>
		private List<IDatalink>					_links				= new List<IDatalink>();
		/// <summary>
		/// Stays empty unless the constructor that takes a list is used. In that case it is the
		/// caller's list itself, not a copy.
		/// </summary>
		private List<ConnectionInfo>			_connectionInfos	= new List<ConnectionInfo>();
		
		/// <summary>
		/// 'Null' constructor
		/// </summary>
		public EventsDatabase()
		{
			// Only Init runs here, so _link and _connectionInfo stay null. The transaction, insert
			// and read methods need a constructor that calls SetLinks.
			Init();    
		}

		/// <summary>
		/// Constructor for the 'EventsDatabase' class.  The database type and
		/// connection to the database are specified in this contructor.
		/// </summary>
		/// <param name="dbManagementAddon">database management addon</param>
		/// <param name="dbType">Database type.  This parameter is used to control
		/// database specific features.</param>
		/// <param name="connectionProperties">the database connection string</param>
		public EventsDatabase(IDbManagementAddon dbManagementAddon, string dbType, DBConnectionProperties connectionProperties)
		{
			_dbConnectionProperties	= connectionProperties;
			_sDbType				= dbType;
			_connectionInfo			= new ConnectionInfo(connectionProperties, dbType, true, false, 1800, true);

			SetLinks(dbManagementAddon);
		}	

		/// <summary>
		/// Works like the three-argument constructor, but the caller's timeout and Update flag are
		/// stored in the fields and also passed into the primary ConnectionInfo.
		/// </summary>
		public EventsDatabase(IDbManagementAddon dbManagementAddon, string dbType, DBConnectionProperties connectionProperties, int timeOut, bool update)
		{
			_dbConnectionProperties	= connectionProperties;
			_sDbType				= dbType;
			_connectionTimeOut		= timeOut;
			_update					= update;

			_connectionInfo			= new ConnectionInfo(connectionProperties, dbType, true, false, timeOut, update);
			SetLinks(dbManagementAddon);
		}	

		/// <summary>
		/// Constructor for the 'EventsDatabase' class.  The database type and
		/// connection to the database are specified in this contructor.
		/// </summary>
		/// <param name="dbManagementAddon">database management addon</param>
		/// <param name="priConnection">primary connection string for the database, this is for events sent to the server</param>
		/// <param name="secConnection">list of connection strings, these are for http request going to agent</param>
		public EventsDatabase(IDbManagementAddon dbManagementAddon, ConnectionInfo priConnection, List<ConnectionInfo> secConnection)
		{
			_connectionInfo			= priConnection;
			_dbConnectionProperties	= priConnection.ConnectionProperties;
			_sDbType				= priConnection.ConnectionType;
			_connectionTimeOut		= priConnection.ConnectionTimeOut;
			_update					= priConnection.Update;
			_connectionInfos		= secConnection;
			
			// SetLinks reads both _connectionInfo and _connectionInfos, so both must be assigned
			// before this call.
			SetLinks(dbManagementAddon);
		}	

		/// <summary>
		/// Returns/sets the connection string being used to connect to
		/// the database.
		/// </summary>
		public DBConnectionProperties ConnectionProperties
		{
			get
			{
				return _dbConnectionProperties;
			}
			set
			{
				_dbConnectionProperties = value;
			}
		}

		/// <summary>
		/// Returns/sets the database type (e.g. "ACCESS", etc).
		/// </summary>
		public string DbType
		{
			get
			{
				return _sDbType;
			}
			set
			{
				_sDbType = value;
			}
		}

		/// <summary>
		/// Returns/sets whether or not to allow multiple tables in the database.
		/// </summary>
		public bool MultiTable
		{
			get
			{
				return _multiTable;
			}
			set
			{
				_multiTable = value;
			}
		}

		/// <summary>
		/// Returns/sets the monitoring functions to use for this database object
		/// </summary>
		public IMonitoring Monitoring
		{
			get
			{
				if( _monitoring == null )
				{
					// The value is stored in application-domain data under a string-table key. The
					// as cast leaves the field null if the entry is missing or is of another type.
					_monitoring = AppDomain.CurrentDomain.GetData(StringResources.Get(1)) as IMonitoring;
				}
				

				//--fall back to a default monitoring instance when none is set
				if( null == _monitoring )
				{
					// Creates a default instance from a type name held in the string table. If
					// Type.GetType cannot resolve that name, Activator.CreateInstance receives
					// null and throws.
					_monitoring = Activator.CreateInstance(Type.GetType(StringResources.Get(22))) as IMonitoring;
					// default to all messages logged
					_monitoring.LogLevel = (MonitoringLevel) 0x001F;
				}

				return _monitoring;
			}
			set
			{
				_monitoring = value;
			}
		}


		public bool DebugActive
		{
			get
			{
				return _debugActive;
			}
			set
			{
				// The link is updated before the field, so if _link throws, the field keeps its
				// old value.
				_link.DebugActive	= value;
				_debugActive		= value;
			}
		}

		/// <summary>
		/// Private member function used to do the class initialization
		/// </summary>
		private void Init()
		{
			// SetLinks also calls Init, so every constructor looks up monitoring from
			// application-domain data.
			_monitoring = AppDomain.CurrentDomain.GetData(StringResources.Get(1)) as IMonitoring;

			// disable support for multi-tables by default
			_multiTable	= false; 	
		}

		/// <summary>
		/// Initialization function for primary server, sets members of its database database.
		/// </summary>
		/// <param name="dbManagementAddon">database management addon</param>
		private void SetLinks(IDbManagementAddon dbManagementAddon)
		{
			Init(); 

			// we need to make sure the db specified is exists	
			try
			{
				// Table creation runs only when the connection type equals a fixed string-table
				// entry and Update is set. Any exception here, including one from
				// CreateEventTable, is logged, and setup goes on to create the link.
				if(_connectionInfo.ConnectionType == StringResources.Get(166))
				{
					//  with the new data management initilization used, the table input will be created for any db location
					if(_connectionInfo.Update)
					{
						CreateEventTable(dbManagementAddon, _connectionInfo);
					}
				}
			}
			catch(Exception e)
			{
				MonitoringLog(StringResources.Get(249), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error); 
			}

			try
			{
				// The connection type string is also the name of the IDatalink type to load. Each
				// of the three steps has its own try, so a failure in one is logged and the next
				// still runs.
				Type linkType	= Type.GetType(_connectionInfo.ConnectionType);

				_link			= Activator.CreateInstance(linkType) as IDatalink;
				_link.DebugActive  = _debugActive;
			}
			catch(Exception e)
			{
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}

			try
			{
				_link.ConnectionProperties = _connectionInfo.ConnectionProperties.GetConnectionString(null);
			}
			catch(Exception e)
			{
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}

			// Secondary connections repeat the same three steps and skip any whose UseConnection
			// is false.
			for(int i=0; i<_connectionInfos.Count; i++)
			{
				if(_connectionInfos[i].UseConnection)
				{
					try
					{
						//--we need to make sure the db specified is exists	
						if(_connectionInfos[i].ConnectionType == StringResources.Get(166) && _connectionInfos[i].Update)
						{
							//--with the new data management initilization used, the table input will be created for any db location
							CreateEventTable(dbManagementAddon, _connectionInfos[i]);
						}
					}
					catch(Exception e)
					{
						MonitoringLog(StringResources.Get(249), MonitoringLevel.Error);
						MonitoringLog(e.ToString(), MonitoringLevel.Error); 
					}
					
					IDatalink link	= null;

					try
					{
						link				= Activator.CreateInstance(Type.GetType(_connectionInfos[i].ConnectionType)) as IDatalink;
						// The link is added to _links before its properties are set, so it stays
						// in the list even if a later step fails.
						_links.Add(link);
						link.DebugActive	= _debugActive;
					}
					catch(Exception e)
					{
						MonitoringLog(e.ToString(), MonitoringLevel.Error);
					}
					
					try
					{
						link.ConnectionProperties = _connectionInfos[i].ConnectionProperties.GetConnectionString(null);
					}
					catch(Exception e)
					{
						MonitoringLog(e.ToString(), MonitoringLevel.Error);
					}
				}
			}
		}


		/// <summary>
		/// Private member function to output a monitoring log entry
		/// </summary>
		/// <param name="text">Text to be sent to the log</param>
		/// <param name="monLevel">Monitoring level for log entry</param>
		protected void MonitoringLog(string text, MonitoringLevel monLevel)
		{
			// With debug active, every level is logged under one category. Otherwise only two
			// levels are logged, under another category, and the rest are dropped.
			if(_debugActive)
			{
				Monitoring.Log(text, StringResources.Get(350), monLevel);
			}
			else if(monLevel == (MonitoringLevel) 0x10  || monLevel == (MonitoringLevel) 0x08)
			{
				Monitoring.Log(text, StringResources.Get(377), monLevel);
			}
		}

		/// <summary>
		/// Helper function returns the name of the required database table
		/// </summary>
		/// <returns>Table Name</returns>
		protected virtual string TableName()
		{
			// Overridable name used by AddEvent, AddEventSecConnection and the Read overloads.
			// CreateEventTable uses the same string-table entry directly instead of calling this.
			return StringResources.Get(406);
		}

		/// <summary>
		/// <para>Private member function used to create the required table in
		/// the database if it does not exist.  This functions needs to be
		/// a part of the database specific class.</para>
		/// </summary>
		private void CreateEventTable(IDbManagementAddon dbManagementAddon, ConnectionInfo connectionInfo)
		{
			// Exceptions from these two calls reach SetLinks, which logs them, and the metadata
			// tables below are then not attempted.
			DataManager	dMgr = new DataManager(DatabasePurpose.Information, dbManagementAddon, connectionInfo.ConnectionProperties, typeof(db_Event), StringResources.Get(406), connectionInfo.ConnectionTimeOut);
			dMgr.VerifyAndUpdateStructure();

			//--metadata stuff
			try
			{
				// Each metadata table has its own try, so a failure creating one still lets the
				// other be created.
				CreateMetaDataTable(dbManagementAddon, connectionInfo, StringResources.Get(419), typeof(EventClassNames));
			}
			catch (Exception ex)
			{
				MonitoringLog(string.Format(StringResources.Get(458), StringResources.Get(559), ex.ToString()), MonitoringLevel.Error);
			}
			try
			{
				CreateMetaDataTable(dbManagementAddon, connectionInfo, StringResources.Get(590), typeof(EventClassData));
			}
			catch (Exception ex)
			{
				MonitoringLog(string.Format(StringResources.Get(458), StringResources.Get(627), ex.ToString()), MonitoringLevel.Error);
			}
		}

		/// <summary>
		/// <para>Private member function used to create the required table in the database if it does not exist.
		/// Used in metadata since Views are not supported by the Client.
		/// </para>
		/// </summary>
		private void CreateMetaDataTable(IDbManagementAddon dbManagementAddon, ConnectionInfo connectionInfo, string tableName, Type type)
		{
			// Uses a fixed timeout of 120 rather than the connection's own timeout.
			DataManager	dMgr = new DataManager(DatabasePurpose.Information, dbManagementAddon, connectionInfo.ConnectionProperties, typeof(db_DataInformationTable), tableName, 120);
			dMgr.VerifyAndUpdateStructure();

			// Writes one row per enum member, holding its numeric value and its name. The (int)
			// unboxing throws InvalidCastException for an enum whose underlying type is not int.
			Array eventValues = Enum.GetValues(type);
			for (int i=0; i<eventValues.Length; i++)
			{
				// A new AddManager is created for each row, and CheckPKBeforeInsert is set on
				// every one.
				AddManager	addMgr = dMgr.CreateAddManager();
				addMgr.CheckPKBeforeInsert = true;
				addMgr.AddAllFields();
				addMgr.SetObject(new db_DataInformationTable((int) eventValues.GetValue(i), eventValues.GetValue(i).ToString()));
				addMgr.Execute();
			}

			dMgr = null;
		}

		/// <summary>
		/// Function to BeginTransaction. This functions will call the associated database
		/// DLL to BeginTransaction
		/// </summary>
		public void BeginTransaction()
		{
			// Only the primary link takes part in transactions; secondary links are not touched.
			_link.BeginTransaction();
		}

		/// <summary>
		/// Function to CommitTransaction. This functions will call the associated database
		/// DLL to CommitTransaction
		/// </summary>
		/// <returns>Transaction.</returns>
		public bool CommitTransaction()
		{
			return _link.CommitTransaction();
		}

		/// <summary>
		/// Function to RollBackTransaction. This functions will call the associated database
		/// DLL to RollBackTransaction
		/// </summary>
		public void RollbackTransaction()
		{
			_link.RollbackTransaction();
		}

		/// <summary>
		/// Public member function to add a database entry. It actually inserts
		/// a new record.
		/// This member function uses the multipe location support by connection string.
		/// </summary>
		/// <param name="utcDateTime">utc date/time for event</param>
		/// <param name="timezoneOffset">timezone offset for event</param>
		/// <param name="siteId">site for event</param>
		/// <param name="serverId">server for event</param>
		/// <param name="eventId">event id for event</param>
		/// <param name="parameters">parameters of the event (data)</param>
		public int AddEvent(DateTime utcDateTime, int timezoneOffset, string siteId, string serverId, string eventId, string parameters)
		{
			// fields and fieldData are parallel lists. Each column name is added in the same step
			// as its value, so their indices stay matched.
			ArrayList fields	= new ArrayList();
			ArrayList fieldData = new ArrayList();

			string	sTable		= TableName();

			MonitoringLog(string.Format(StringResources.Get(656), eventId), MonitoringLevel.Debug);

			// The date and timezone columns are always sent. The four string columns are added
			// only when their value is non-null, so a null leaves the column out of the insert.
			// For example, with siteId null and the rest set, five columns are written.
			int iPriKey	= fields.Add(StringResources.Get(681));
			fieldData.Add(utcDateTime);

			int iTZOff = fields.Add(StringResources.Get(704));
			fieldData.Add(timezoneOffset);

			if (siteId != null)
			{
				int iFieldIndex1 = fields.Add(StringResources.Get(733));
				int iData1 = fieldData.Add(siteId);
			}

			if (serverId != null)
			{
				int iFieldIndex2 = fields.Add(StringResources.Get(746));
				int iData2 = fieldData.Add(serverId);
			}
			if (eventId != null)
			{
				int iFieldIndex3 = fields.Add(StringResources.Get(763));
				int iData3 = fieldData.Add(eventId);
			}
			if (parameters != null)
			{
				int iFieldIndex4 = fields.Add(StringResources.Get(778));
				int iData4 = fieldData.Add(parameters);
			}

			// The link's Insert result is returned unchanged.
			return _link.Insert(fields, fieldData, sTable);
		}

		/// <summary>
		/// Public member function to add a database entry. It actually inserts
		/// a new record.
		/// This member function uses the multipe location support by connection string.
		/// It is meant to be used to connect to other servers besides primary.  It is a bit looser
		/// on error reporting and is meant to try 'as best possible' to succeed.
		/// </summary>
		/// <param name="utcDateTime">utc date/time for event</param>
		/// <param name="timezoneOffset">timezone offset for event</param>
		/// <param name="siteId">site for event</param>
		/// <param name="serverId">server for event</param>
		/// <param name="eventId">event id for event</param>
		/// <param name="parameters">parameters of the event (data)</param>
		public int AddEventSecConnection(DateTime utcDateTime, int timezoneOffset, string siteId, string serverId, string eventId, string parameters)
		{
			int iReturn = 0;
			// With no secondary links, nothing is written and 0 is returned.
			if(_links.Count <= 0)
			{
				return iReturn;
			}

			ArrayList fields	= new ArrayList();
			ArrayList fieldData = new ArrayList();

			string	sTable		= TableName();

			MonitoringLog(string.Format(StringResources.Get(656), eventId), MonitoringLevel.Debug);

			int iPriKey = fields.Add(StringResources.Get(681));
			fieldData.Add( utcDateTime);

			int iTZOff = fields.Add(StringResources.Get(704));
			fieldData.Add(timezoneOffset);

			if (siteId != null)
			{
				int iFieldIndex1 = fields.Add(StringResources.Get(733));
				int iData1 = fieldData.Add(siteId);
			}

			if (serverId != null)
			{
				int iFieldIndex2 = fields.Add(StringResources.Get(746));
				int iData2 = fieldData.Add(serverId);
			}
			if (eventId != null)
			{
				int iFieldIndex3 = fields.Add(StringResources.Get(763));
				int iData3 = fieldData.Add(eventId);
			}
			if (parameters != null)
			{
				int iFieldIndex4 = fields.Add(StringResources.Get(778));
				int iData4 = fieldData.Add(parameters);
			}

			MonitoringLog(string.Format(StringResources.Get(799), _links.Count), MonitoringLevel.Debug);

			// Each link is tried up to _noRetriesOnError times while Insert returns a negative
			// value, sleeping after every failure including the last. With the defaults, a link
			// that always fails costs three inserts and about 12 seconds.
			foreach(IDatalink link in _links)
			{
				int nLoop		= 0;
				
				do
				{	
					iReturn = link.Insert(fields, fieldData, sTable);
					// retry the connection
					if (iReturn < 0)
					{
						// nLoop is the zero-based attempt number. LastException is read only after
						// Insert has reported a failure.
						Monitoring.Log(string.Format(StringResources.Get(953), link.LastException.ToString(), nLoop.ToString()), StringResources.Get(1097), MonitoringLevel.Error);
						System.Threading.Thread.Sleep(_timeOutOnConnectError);
					}
					
					nLoop++;
				}while(iReturn < 0 && nLoop < _noRetriesOnError);
			}

			// Only the last link's result is returned, so an earlier link's failure is hidden if
			// the last one succeeds.
			return iReturn;
		}


		/// <summary>
		/// Public member function to add a database entry.  Inactive
		/// This defines the backward compatable method call, used by agent.
		///
		/// <remarks>
		///		Obsolete and inactive, always returns -1
		/// </remarks>		
		/// </summary>
		/// <param name="data">An event database object.</param>
		public int Add(db_Event data)
		{
			return -1;
		}


		/// <summary>
		/// Public member function to read a database entry.
		/// </summary>
		/// <returns>A database reader (IDataReader) for the database entry.</returns>
		public IDataReader Read()
		{
			// The table name is placed into a string-table query template. On failure the error is
			// logged and null is returned, so callers must check for null.
			string query = string.Format(StringResources.Get(1132), TableName());
			try
			{
				return _link.Select(query);
			}
			catch(Exception e)
			{
				MonitoringLog(StringResources.Get(1225), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}
			return null;
		}
	
		/// <summary>
		/// Public member function to read a database entry.
		/// </summary>
		/// <returns>A database reader (IDataReader) for the database entry.</returns>
		public IDataReader Read(long ident)
		{
			// The id is formatted straight into the query text.
			string query = string.Format(StringResources.Get(1308), TableName(), ident.ToString());
			try
			{
				return _link.Select(query);
			}
			catch(Exception e)
			{
				MonitoringLog(StringResources.Get(1438), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}
			return null;
		}

		/// <summary>
		/// Public member function to read a database entry.
		/// </summary>
		/// <returns>A database reader (IDataReader) for the database entry.</returns>
		public IDataReader Read(long ident, int top)
		{
			// The template takes top first, then the table name, then the id.
			string query	= string.Format(StringResources.Get(1517), top.ToString(), TableName(), ident.ToString());
			try
			{
				return _link.Select(query);
			}
			catch(Exception e)
			{
				MonitoringLog(StringResources.Get(1438), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}
			return null;
		}

		/// <summary>
		/// Public member function to read a database entry.
		/// </summary>
		/// <returns>A database reader (IDataReader) for the database entry.</returns>
		public IDataReader Read(string startId, string endId)
		{
			// The ToString calls run before the try, so a null id throws NullReferenceException
			// without being logged.
			string query = string.Format(StringResources.Get(1663), TableName(), startId.ToString(), endId.ToString());
			try
			{
				return _link.Select(query);
			}
			catch(Exception e)
			{
				MonitoringLog(StringResources.Get(1438), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}
			return null;
		}


		/// <summary>
		/// Public member function to read a database entry.
		/// </summary>
		/// <returns>A database reader (IDataReader) for the database entry.</returns>
		public IDataReader Read(string query)
		{
			try
			{
				// The query text goes to the primary link unchanged.
				return _link.Select(query);
			}
			catch(Exception e)
			{
				MonitoringLog(StringResources.Get(1438), MonitoringLevel.Error);
				MonitoringLog(e.ToString(), MonitoringLevel.Error);
			}
			return null;
		}

		/// <summary>
		/// Public member function to read a database entry by datetime.
		/// </summary>
		/// <returns>A database reader (IDataReader) for the database entry after the
		/// specified dateime.</returns>
		public IDataReader Read(DateTime startDateTime)
		{
			// Always returns null; no query is run.
			return null;
		}


		/// <summary>
		/// Public member function to read a database entry by datetime.
		/// </summary>
		/// <returns>A database reader (IDataReader) for the database entry after the
		/// specified dateime.</returns>
		public IDataReader Read(DateTime startDateTime, DateTime endDateTime)
		{
			// Always returns null, whatever range is given.
			return null;
		}
	}
}
