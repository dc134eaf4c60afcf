using System;
using System.Linq;
using System.Collections.Specialized;
using System.Diagnostics;

using ZalriRex;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.Dialer
{
	/// <summary>
	/// Wrapper object gathering information specific to a Dialer Activity.
	/// </summary>
	public class DialerActivity : IDisposable
	{
		#region Members

		private string _id;
		private string _campaignId;
		private string _description;
		private bool _active;
		private string _queueId;
		private string _skills;
		private string _languages;
		private int _blackListCategory;
		private bool _bVerified;

		// outbound properties
		private bool _outboundEnqueueCallbacks;
		private bool _outboundPaused;
		private string _outboundLocationId;
		private DialingMode _dialingMode;
		private AbandonRateMode _arm;
		private MediaType _media;
		private int _maxAbandonRate;
		private int _dialAttemptsRules;
		private int _dialPerAgent;
		private int _maxDialingPerAgent;

		// inbound properties
		private string _callbackActivityId;

		private bool _inbound;
		private IContactsDataSource[] _datasources;
		private IMonitoring _monitoring;
		private DialerEngine _engine;
		private IContactsProvider _provider;

		#endregion

		#region Constructors
		/// <summary>
		/// Initializes a new instance of the DialerActivity class.
		/// </summary>
		/// <param name="engine">DialerEngine reference.</param>
		/// <param name="adminData">Activity admin properties.</param>
		/// <param name="monitoring">DialerEngine's logging handler.</param>
		public DialerActivity(DialerEngine engine, IActivity adminData, IMonitoring monitoring)
		{
			// Both fields are set before Update, because Update uses _engine.Admin and
			// _monitoring.
			_engine = engine;
			_monitoring = monitoring;
			Update(adminData);
		}
		#endregion

		#region Admin properties accessors - Read Only

		/// <summary>
		/// Gets a value indicating whether the contacts provider verifies the black list.
		/// </summary>
		public bool ContactProviderVerifiesBlackList
		{
			get { return _bVerified; }
		}

		/// <summary>
		/// This is only assigned for outbound activities.
		/// </summary>
		public int AdminActivityCategories
		{
			get { return _blackListCategory; }
		}
		/// <summary>
		/// Gets the Activity's ActivityId property
		/// </summary>
		public string Id
		{
			get { return _id; }
		}

		/// <summary>
		/// Gets the Activity's OutboundEnqueueCallbacks property.
		/// </summary>
		public bool EnqueueCallbacks
		{
			get { return _outboundEnqueueCallbacks; }
		}

		/// <summary>
		/// Gets the Activity's CampaignId property, which points to the source and destination information.
		/// </summary>
		public string CampaignId
		{
			get { return _campaignId; }
		}

		/// <summary>
		/// Gets the Activity's Description property.
		/// </summary>
		public string Description
		{
			get { return _description; }
		}

		/// <summary>
		/// Gets the Activity's Active property.
		/// </summary>
		public bool Active
		{
			get { return _active; }
		}

		/// <summary>
		/// Gets the Activity's Paused property.
		/// </summary>
		public bool Paused
		{
			get
			{
				// inbound activities are not paused
				if (!_inbound)
				{
					// retrieve the closure action
					ClosedAction ca = _engine.Admin.CheckCachedPlanning(Id, DateTime.Now);
					if (ca != null)
						if (ca.OutboundClosingActionValue == OutboundClosingAction.Pause)
							return true;
							
					return _outboundPaused;
				}
				else
					return false;
			}
		}
		
		/// <summary>
		/// Gets the Activity's EligibilityQueueId property, used to identify the queue from which
		/// wait time statistics are collected to be used in dialing eligibility criteria.
		/// </summary>
		public string QueueId
		{
			get { return _queueId; }
		}

		/// <summary>
		/// Gets the Activity's Skills property.
		/// </summary>
		public string Skills
		{
			get { return _skills; }
		}

		/// <summary>
		/// Gets the Activity's Languages property.
		/// </summary>
		public string Languages
		{
			get { return _languages; }
		}

		/// <summary>
		/// Gets the Activity's OutboundLocationId property.
		/// </summary>
		public string LocationId
		{
			get
			{
				if (!_inbound)
					return _outboundLocationId;
				else
					return null;
			}
		}

		/// <summary>
		/// Gets the Activity's OutboundDialingMode property.
		/// </summary>
		public DialingMode Mode
		{
			get
			{
				// obtain the Activity's closure action
				if (!_inbound)
				{
					ClosedAction ca = _engine.Admin.CheckCachedPlanning(Id, DateTime.Now);
					if (ca != null)
						if (ca.OutboundClosingActionValue == OutboundClosingAction.SwitchMode)
							return (DialingMode) Int32.Parse(ca.Param);

					return _dialingMode;
				}
				else
					return DialingMode.None;
			}
		}

		/// <summary>
		/// Gets the Activity's AbandonRateMode property.
		/// </summary>
		public AbandonRateMode AbandonRateMode
		{
			get
			{
				if (!_inbound)
					return _arm;
				else
					return 0;
			}
		}

		/// <summary>
		/// Gets the Activity's OutboundMedia property.
		/// </summary>
		public MediaType Media
		{
			get { return _media; }
		}

		/// <summary>
		/// Gets the Activity's OutboundMaximumAbandonRate property.
		/// </summary>
		public int MaxAbandonRate
		{
			get
			{
				if (!_inbound)
					return _maxAbandonRate;
				else
					return 0;
			}
		}
		
		/// <summary>
		/// Gets the Activity's OutboundDialAttemptsRules property.
		/// </summary>
		public int DialAttempsRules
		{
			get { return _dialAttemptsRules;  }
		}
		
		/// <summary>
		/// Gets the Activity's OutboundMaximumDialingPerAgent property.
		/// </summary>
		public int MaxDialingPerAgent
		{
			get
			{
				// Inbound activities always report one dial per agent.
				if (!_inbound)
					return _maxDialingPerAgent;
				else
					return 1;
			}
		}

		/// <summary>
		/// Gets the Activity's OutboundDialPerAgent property.
		/// </summary>
		public int DialPerAgent
		{
			get
			{
				if (!_inbound)
					return _dialPerAgent;
				else
					return 1;
			}
		}
		
		/// <summary>
		/// Gets or sets an array containing the activity's DataSources.
		/// </summary>
		public IContactsDataSource[] ContactsDataSources
		{
			get
			{
				return _datasources;
			}
			set
			{
				_datasources = value;
			}
		}

		/// <summary>
		/// Gets the Activity's DataSources sorted by priority.
		/// </summary>
		public IContactsDataSource[] OrderedContactsDataSources
		{
			get
			{
				if (_datasources == null)
					return new IContactsDataSource[0];
				
				// The sort works on a copy so _datasources keeps its order, and indexes returned
				// by GetContactDatasourceIndex stay valid. Array.Sort relies on the elements'
				// IComparable implementation.
				IContactsDataSource[] sources = new IContactsDataSource[_datasources.Length];
				Array.Copy(_datasources, sources, sources.Length);
				Array.Sort(sources);

				return sources;
			}
		}

		/// <summary>
		/// Returns the DataSource which has the matching Id.
		/// </summary>
		/// <param name="contactListId">Server DataSource Id</param>
		/// <returns>IContactsDataSource</returns>
		public IContactsDataSource GetContactDatasource(string contactListId)
		{
			for (int i = 0; i < _datasources.Length; i++)
			{
				if (_datasources[i].Id.Equals(contactListId))
					return _datasources[i];
			}

			// A null id never matches an Id in the loop above. It resolves only when exactly one
			// data source exists.
			if (contactListId == null && _datasources.Length == 1)
				return _datasources[0];
			else
				return null;
		}

		/// <summary>
		/// Returns the index of the DataSource which has the matching Id.
		/// </summary>
		/// <param name="contactListId">Server DataSource Id</param>
		/// <returns>Index of the DataSource</returns>
		public int GetContactDatasourceIndex(string contactListId)
		{
			// The index refers to the unsorted _datasources order. Unlike GetContactDatasource, a
			// null id has no single-source fallback here and returns -1.
			for (int i = 0; i < _datasources.Length; i++)
			{
				if (_datasources[i].Id.Equals(contactListId))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Gets a boolean value which tells whether the current Activity is consisted of inbound calls or not.
		/// </summary>
		public bool IsInbound
		{
			get { return _inbound; }
		}

		/// <summary>
		/// Gets the Activity's CallbackActivityId property.
		/// </summary>
		public string CallbackActivityId
		{
			get
			{
				if (_inbound)
					return _callbackActivityId;
				else
					return null;
			}
		}
		#endregion

		#region Admin update

		/// <summary>
		/// Updates local information with newly retrieved administration data.
		/// </summary>
		/// <param name="adminData">Activity administration data.</param>
		public void Update(IActivity adminData)
		{
            // This must be set first because the branch below relies on it. Any IActivity that is
            // not an InboundActivity is cast to OutboundActivity, so any other type throws
            // InvalidCastException.
            _inbound = adminData is InboundActivity;

			_id = adminData.Id;
			_campaignId = adminData.CampaignId;
			_description = adminData.Description;
			_active = adminData.Active;
			_queueId = adminData.QueueId;
			_media = adminData.Type;
			// Each skill becomes "Id;Level;MinLevel;DecreaseDuration" and the entries are joined
			// with "|". Entries with a null Skill are dropped. Two skills give
			// "S1;5;1;30|S2;3;0;0", and no skills give an empty string.
			_skills = string.Join("|", adminData.ActivitySkills.Where(A => A.Skill != null).Select(A => string.Format("{0};{1};{2};{3}", A.Skill.Id, A.Level, A.MinLevel, A.DecreaseDuration)));
			_languages = string.Join("|", adminData.ActivityLanguages.Select(A => string.Format("{0};{1};{2};{3}", A.LanguageId, A.Level, A.MinLevel, A.DecreaseDuration)));

			if (_inbound)
			{
				_callbackActivityId = ((InboundActivity) adminData).CallbackActivityId;
			}
			else
			{
				_blackListCategory = ((OutboundActivity) adminData).BlackListCategory;
				_outboundEnqueueCallbacks = ((OutboundActivity) adminData).EnqueueCallbacks;
				_outboundPaused = ((OutboundActivity) adminData).Paused;
				_outboundLocationId = ((OutboundActivity) adminData).LocationId;
				_dialingMode = ((OutboundActivity) adminData).Mode;
				_arm = ((OutboundActivity) adminData).AbandonRateInterpretation;
				_maxAbandonRate = ((OutboundActivity) adminData).MaxAbandons;
				_maxDialingPerAgent = ((OutboundActivity) adminData).MaxDialPerAgent;
				_dialPerAgent = ((OutboundActivity) adminData).DialPerAgent;
				_dialAttemptsRules = ((OutboundActivity) adminData).DialAttemptsRules;
			}

			NameValueCollection prop = new NameValueCollection();
			Campaign c = null;
			// A failed campaign lookup is ignored. The provider is still built, with an empty
			// property collection.
			try
			{
				c = _engine.Admin.GetCampaign(adminData.CampaignId);
			}
			catch
			{ }
			if (c != null)
			{
				prop.Add("QOS.AppointmentsContext", c.AppointmentsContext);
				prop.Add("QOS.SystemTable", c.SystemTable);
				prop.Add("QOS.QuotasTable", c.QuotasTable);
				prop.Add("QOS.TimeRelatedField", c.QuotasTimeRelatedField);
				prop.Add("QOS.Granularity", c.QuotasGranularity.ToString());
				prop.Add("AppServerActivity", c.Id);
				prop.Add("QOS.MinimumDelay", c.QuotasMinimumDelay.ToString());
				prop.Add("QOS.MaximumDelay", c.QuotasMaximumDelay.ToString());
				prop.Add("QOS.TimeRelatedFieldIsNow", c.QuotasTimeRelatedFieldIsNow.ToString());
			}

			if (_provider != null)
				_provider.Dispose();

			_bVerified = false;
			try
			{
				if (string.IsNullOrEmpty(_engine.DialerSettings.ContactsProviderType))
					_provider = new DBContactsProvider(adminData.DataSources, adminData.Type, _engine.DialerSettings, adminData.Id, prop, _engine.Admin);
				else
				{
					try
					{
						// A provider constructor that also takes the admin object is tried first.
						// Any exception from it, including one thrown inside that constructor,
						// falls back to the five-argument constructor.
						_provider = Activator.CreateInstance(Type.GetType(_engine.DialerSettings.ContactsProviderType), adminData.DataSources, adminData.Type, _engine.DialerSettings, adminData.Id, prop, _engine.Admin) as IContactsProvider;
					}
					catch
					{
						// If the type name does not resolve, Type.GetType returns null and
						// CreateInstance throws. If the type does not implement IContactsProvider,
						// the "as" cast yields null and the Monitoring assignment below throws.
						// Either way the outer catch leaves the activity with no data sources.
						_provider = Activator.CreateInstance(Type.GetType(_engine.DialerSettings.ContactsProviderType), adminData.DataSources, adminData.Type, _engine.DialerSettings, adminData.Id, prop) as IContactsProvider;
					}
				}
				// This runs after the outbound fields are copied, so for outbound activities the
				// category passed here is this update's value. _bVerified stays false unless the
				// provider implements IBlackListVerifier.
				if (_provider is IBlackListVerifier)
					_bVerified = ((IBlackListVerifier) _provider).InitBlackListVerification(_engine.GetBlackListProvider(adminData.Id), _blackListCategory);

				_provider.Monitoring = _monitoring;

				_datasources = _provider.DataSources;
			}
			catch (Exception e)
			{
				_datasources = new IContactsDataSource[0];
				Trace.WriteLine(e.ToString());
			}
		}

		#endregion

		#region IDisposable

		/// <summary>
		/// DialerActivity contains an IContactsProvider object that must be disposed.
		/// </summary>
		public void Dispose()
		{
			// Exceptions thrown while disposing the provider are swallowed.
			try
			{
				if (_provider != null)
					_provider.Dispose();
			}
			catch
			{ }
		}

		#endregion
	}
}
