/*
 * Runs a mail controller application that loads mail providers from settings, stores each incoming
 * mail as a task row in SQL Server and routes it to agents through a dispatcher. Provider events
 * add, check and remove rows. A polling thread lets each provider poll in turn and scans the
 * stored rows to create, requeue, refuse or drop dispatcher contacts. Dispatcher triggers for
 * transfer, forward, consult end and stop become tagged items on a queue thread, which updates the
 * rows and sends replies or forwards through the providers. An HTTP entry point serves stored
 * content, attachments and parameters, and accepts uploads, injected mails, debug switches and
 * reloads.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.ApplicationServer.Threading;
using ZalriRex.Dispatcher;
using ZalriRex.Admin;
using ZalriRex.Data;
using ZalriRex.Tools.Mail;
using ZalriRex.Tools.Threading;
using Microsoft.JScript;
using System.Net.Mail;
using Belnolia.Links.Mail;
using System.Reflection;

using Attachment = System.Net.Mail.Attachment;
using DispatcherWellKnown = Belnolia.DispatcherWellKnown;

namespace ZalriRex.MailController
{
	public partial class MailControllerApplication : BaseApplication
	{
		/// <summary>
		/// Revision of the settings last applied by ApplicationSettings_Changed. Starting at -1
		/// means the first settings event with any other revision loads the providers. The reload
		/// command sets it back to -1 to force a full rebuild.
		/// </summary>
		private int							m_DbChecksum				= -1;
		/// <summary>
		/// Background queue created in Start when not offline. The dispatcher handlers enqueue
		/// either a SqlCommand without a connection or an object array tagged with a command
		/// letter, and Dispatcher_Event_QueueProc consumes both. It stays null in offline mode.
		/// </summary>
		private QueueProcessingThread		m_ToDispatcher				= null;
		/// <summary>
		/// Connection properties for the mail database. They are assigned only in
		/// ApplicationSettings_Changed, not in Load, so every SQL path outside Load needs that
		/// method to have run first.
		/// </summary>
		DBConnectionProperties				m_DBConnection				= null;
		DispatcherClient					m_Dispatcher				= null;
		/// <summary>
		/// Administration data access. Load creates it when a DispatcherConnection setting exists;
		/// otherwise Start takes the domain's instance. Start fails if neither yields one.
		/// </summary>
		AdminAccess							m_AdminAccess				= null;
		ControlledThread					m_PollingThread				= null;
		/// <summary>
		/// Loaded providers keyed by provider name. SortedList keeps them in name order, which
		/// fixes the polling rotation and the search order in GetMailContext. Most readers and
		/// writers take Exclusive.Lock on this list.
		/// </summary>
		SortedList<string, IMailProvider>	m_Providers					= new SortedList<string, IMailProvider>();
		/// <summary>
		/// Database that Load checks or creates. It is replaced by the design connection's Database
		/// when that is not blank.
		/// </summary>
		string								m_DefaultDatabase			= DataManager.NCS_DB_DEFAULT_NAME;
		IApplicationDefinition				m_Definition				= null;
		/// <summary>
		/// Transformer type name taken from the pre-processor setting, that is, the text before the
		/// first ';'. The rest goes to m_PreProcessorSettings, and m_PreProcessorInstance is
		/// created from the name on first use in Provider_MailItemAdded.
		/// </summary>
		string								m_PreProcessor				= null;
		string								m_PreProcessorSettings		= null;
		IMailTransformer					m_PreProcessorInstance		= null;
		HttpDomainSettings					m_DomainSettings			= null;
		/// <summary>
		/// When true, providers are loaded but never subscribed or started. Start also skips the
		/// triggers, the queue thread and the polling thread.
		/// </summary>
		bool								m_bOfflineMode				= false;

		/// <summary>
		/// Separators for the query string in ProcessRequest. Pairs are split on '&amp;', then each
		/// pair once on '='.
		/// </summary>
		private static char []				s_QuerySeparators			= new char [] { '&' };
		private static char []				s_ValueSeparators			= new char [] { '=' };

		/// <summary>
		/// Only the domain settings are kept, because later calls need them to resolve connection
		/// properties.
		/// </summary>
		public MailControllerApplication (IDomain domain, HttpDomainSettings domainSettings)
		{
			m_DomainSettings = domainSettings;
		}

		/// <summary>
		/// Consumer of m_ToDispatcher, run on the queue thread so that database work and mail
		/// sending happen off the dispatcher callbacks. SqlCommand items go through ExecuteCommand.
		/// Object arrays carry a letter in slot 0 and the arguments after it, in the order the
		/// matching handler enqueued them. Unknown letters are ignored. Any exception, including a
		/// bad cast from a malformed array, is logged and the item is dropped.
		/// </summary>
		private void Dispatcher_Event_QueueProc (object param)
		{
			try
			{
				if (param is SqlCommand)
				{
					SqlCommand	command	= param as SqlCommand;
					ExecuteCommand(command);
				}
				else
				{
					object []	data		= param as object [];
					char		cmdCode		= (char) data [0];
					switch (cmdCode)
					{
						// 'F' comes from Dispatcher_Event_ForwardRequest and carries contact,
						// agent, transfer flag, external flag, resolved destination id, raw
						// destination text and API version.
						case 'F':
							ForwardContactCommandFromQueue(data [1] as string, data [2] as string, (bool) data [3], (bool) data [4], data [5] as string, data [6] as string, (int) data [7]);
							break;
						// 'C' comes from Dispatcher_Event_ContactDisconnected and carries contact
						// and agent.
						case 'C':
							StopContactCommandFromQueue(data [1] as string, data [2] as string);
							break;
						// 'R' comes from Dispatcher_Event_TransferEmail and carries contact and
						// agent.
						case 'R':
							TransferTaskCommandFromQueue(data [1] as string, data [2] as string);
							break;
						// 'T' comes from Dispatcher_Event_ConsultEnded and carries contact and
						// agent.
						case 'T':
							EndCallConsult(data [1] as string, data [2] as string);
							break;
					}
				}
			}
			catch (Exception e)
			{
				BaseApplication.Monitoring.Log(e);
			}
		}

		/// <summary>
		/// Handles the contact-updated trigger. Like the other handlers, it first reads the
		/// contact's shared data and channel type. It acts only on email contacts whose shared data
		/// equals the email providers constant, which PollMailBoxes stores in slot 13. The row
		/// update is queued rather than run here, and then an Enqueue event with queue position and
		/// estimated wait is sent. Every exception is swallowed.
		/// </summary>
		void Dispatcher_Event_ContactUpdated (DispatcherItemTypes type, string itemID, string packet, object context)
		{
			string defaultSchema	= "dbo";

			try
			{
				object [] shared = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, itemID, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType);
				string providerID = (string)shared[0];

				if ((MediaType)shared[1] == MediaType.Email)
				{
					if (providerID == Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders)
					{
						// Values come back in request order: props[0] is the queue id, and
						// props[1] and props[2] are position and estimated waiting.
						object [] props = m_Dispatcher.GetItemData(type, itemID, DispatcherWellKnown.Service.WellKnown.Contact.QueueID, DispatcherWellKnown.Service.WellKnown.Contact.QueuePosition, DispatcherWellKnown.Service.WellKnown.Contact.EstimatedWaiting);
						var cmd = new System.Data.SqlClient.SqlCommand();
						cmd.CommandText = string.Format(strQueueDispatcherContact, defaultSchema);
						cmd.CommandType = CommandType.Text;
						SqlParameter paramID = cmd.Parameters.Add(new SqlParameter(strID, itemID));
						SqlParameter paramQueueID = cmd.Parameters.Add(new SqlParameter(strQueueID, props[0] as string));
						// The command has no connection yet. ExecuteCommand attaches one on the
						// queue thread and disposes the command afterwards.
						m_ToDispatcher.Enqueue(cmd);

						// Each value is parsed as an integer, and TryParse leaves 0 for anything
						// that is not a number string. So {"Q7","3","120"} gives {0,3,120}, and
						// only slots 1 and 2 feed the event.
						int [] nums = new int[props.Length];

						for (int i = 0; i < props.Length; i++)
						{
							int.TryParse(props[i] as string, out nums[i]);
						}

						Enqueue contactEvent = new Enqueue()
						{
							ContactId			= itemID,
							QueueId				= props[0] as string,
							QueuePosition		= nums[1],
							EstimatedWaiting	= nums[2],
						};

						bool success = m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, itemID, DispatcherWellKnown.Service.WellKnown.Contact.Event, contactEvent);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Handles the contact-reconsidered trigger. For email contacts of the providers constant,
		/// it queues the delay update for the row and sends a Dequeue event carrying the current
		/// and broadcast queue figures. Exceptions are swallowed.
		/// </summary>
		void Dispatcher_Event_ContactReconsidered (DispatcherItemTypes type, string itemID, string packet, object context)
		{
			string defaultSchema	= "dbo";

			try
			{
				object [] shared = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, itemID, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType);
				string providerID = (string)shared[0];

				if ((MediaType)shared[1] == MediaType.Email)
				{
					if (providerID == Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders)
					{
						System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
						cmd.CommandText = string.Format(strDelayDispatcherContact, defaultSchema);
						cmd.CommandType = CommandType.Text;
						SqlParameter paramID = cmd.Parameters.Add(new SqlParameter(strID, itemID));
						m_ToDispatcher.Enqueue(cmd);

						// Values come back in request order: queue id, position, waiting,
						// broadcast position, broadcast waiting, top of queue. Indexes 1 to 4 feed
						// the event after integer parsing.
						object [] props = m_Dispatcher.GetItemData(type, itemID, DispatcherWellKnown.Service.WellKnown.Contact.QueueID, DispatcherWellKnown.Service.WellKnown.Contact.QueuePosition, DispatcherWellKnown.Service.WellKnown.Contact.EstimatedWaiting, DispatcherWellKnown.Service.WellKnown.Contact.BroadcastedQueuePosition, DispatcherWellKnown.Service.WellKnown.Contact.BroadcastedEstimatedWaiting, DispatcherWellKnown.Service.WellKnown.Contact.TopOfTheQueue);
						int [] nums = new int[props.Length];

						for (int i = 0; i < props.Length; i++)
						{
							int.TryParse(props[i] as string, out nums[i]);
						}

						Dequeue contactEvent = new Dequeue()
						{
							ContactId						= itemID,
							QueueId							= props[0] as string,
							QueuePosition					= nums[1],
							EstimatedWaiting				= nums[2],
							BroadcastedQueuePosition		= nums[3],
							BroadcastedEstimatedWaiting		= nums[4],
						};
						bool success = m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, itemID, DispatcherWellKnown.Service.WellKnown.Contact.Event, contactEvent);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Handles the contact-disconnected trigger. Here context is expected to be the agent id as
		/// a string. For email contacts of the providers constant, it queues the agent-disconnect
		/// update, sets the agent's email availability and tells the agent item to disconnect this
		/// contact. Exceptions are swallowed.
		/// </summary>
		void Dispatcher_Event_EmployeeDisconnected (DispatcherItemTypes type, string itemID, string packet, object context)
		{
			string defaultSchema	= "dbo";

			try
			{
				object [] shared = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, itemID, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType);
				string providerID = (string)shared[0];

				if ((MediaType)shared[1] == MediaType.Email)
				{
					if (providerID == Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders)
					{
						var cmd = new System.Data.SqlClient.SqlCommand();
						cmd.CommandText = string.Format(strAgentDisconnectDispatcherContact, defaultSchema);
						cmd.CommandType = CommandType.Text;
						SqlParameter paramID = cmd.Parameters.Add(new SqlParameter(strID, itemID));
						m_ToDispatcher.Enqueue(cmd);

						// If context is not a string, both this call and the agent trigger below
						// receive a null agent id.
						DispatcherExtensions.SetAgentAvailable(m_Dispatcher,  context as string, new AgentMediaAvailability(MediaType.Email, false, true, 1));
						bool success = m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, context as string, ChannelEmployee.DisconnectContact, itemID);
					}
				}
			}
			catch { }
		}

		/// <summary>
		/// Handles employee-available, which can arrive for a contact item or for an agent item.
		/// For a contact, itemID is the contact and context is the agent id string. For an agent,
		/// itemID is the agent and context is an object array whose first element is the contact
		/// id. It queues the end-of-process update, ends the contact's processing and sends an
		/// AgentProcessing event.
		/// </summary>
		void Dispatcher_Event_EmployeeAvailable (DispatcherItemTypes type, string itemID, string packet, object context)
		{
			string defaultSchema	= "dbo";

			try
			{
				// A non-array context on an agent item throws here, and the empty catch ignores
				// the whole call.
				string realItemID			= (type == DispatcherItemTypes.Contact ? itemID : (context as object [])[0] as string);
				string actorID				= (type == DispatcherItemTypes.Contact ? context as string : itemID);

				object [] shared = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, realItemID, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType);
				string providerID = (string)shared[0];

				if ((MediaType)shared[1] == MediaType.Email)
				{
					if (providerID == Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders)
					{
						var cmd = new System.Data.SqlClient.SqlCommand();
						cmd.CommandText = string.Format(strAgentEndOfProcessDispatcherContact, defaultSchema);
						cmd.CommandType = CommandType.Text;
						SqlParameter paramID = cmd.Parameters.Add(new SqlParameter(strID, realItemID));
						m_ToDispatcher.Enqueue(cmd);
						bool success = m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, realItemID, Work.EndOfProcess, null);

						// Uses the same property list as Dispatcher_Event_ContactReconsidered. The
						// parsed numbers are not used by the event built below.
						object [] props = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, realItemID, DispatcherWellKnown.Service.WellKnown.Contact.QueueID, DispatcherWellKnown.Service.WellKnown.Contact.QueuePosition, DispatcherWellKnown.Service.WellKnown.Contact.EstimatedWaiting, DispatcherWellKnown.Service.WellKnown.Contact.BroadcastedQueuePosition, DispatcherWellKnown.Service.WellKnown.Contact.BroadcastedEstimatedWaiting, DispatcherWellKnown.Service.WellKnown.Contact.TopOfTheQueue);
						int [] nums = new int[props.Length];

						for (int i = 0; i < props.Length; i++)
						{
							int.TryParse(props[i] as string, out nums[i]);
						}

						AgentProcessing contactEvent = new AgentProcessing()
						{
							ContactId					= realItemID,
							AgentId						= actorID,
							TeamId						= props[5] as string,
						};
						
						success = m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, realItemID, DispatcherWellKnown.Service.WellKnown.Contact.Event, contactEvent);
					}
				}
			}
			catch {}

		}

		/// <summary>
		/// Handles consult-ended for contact or agent items. It only queues a 'T' item for email
		/// contacts; the state check happens later in EndCallConsult on the queue thread. The other
		/// party's id may arrive as a plain string or as the first element of an object array; with
		/// neither it stays null. Exceptions are logged.
		/// </summary>
		void Dispatcher_Event_ConsultEnded (DispatcherItemTypes type, string itemID, string packet, object context)
		{
			try
			{
				string contactID, agentID;

				if (type == DispatcherItemTypes.Contact)
				{
					contactID				= itemID;
					agentID					= context as string;

					if (agentID == null)
					{
						object [] data		= context as object [];

						if (data != null && data.Length != 0)
							agentID			= data [0] as string;
					}
				}
				else
				{
					contactID				= context as string;

					if (contactID == null)
					{
						object [] data		= context as object [];

						if (data != null && data.Length != 0)
							contactID		= data [0] as string;
					}

					agentID					= itemID;
				}

				object [] shared = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactID, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType);
				string providerID = (string)shared[0];

				if ((MediaType)shared[1] == MediaType.Email && providerID == Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders)
				{
					m_ToDispatcher.Enqueue(new object [] { 'T', contactID, agentID });
				}
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
			}
		}

		/// <summary>
		/// Handles transfer requests. Context must be a string array of at least two elements:
		/// element 0 is the other party's id, and element 1 is read but not kept. A shorter array
		/// or another type throws and is logged. Only email contacts of the providers constant are
		/// queued, as 'R', for TransferTaskCommandFromQueue.
		/// </summary>
		void Dispatcher_Event_TransferEmail (DispatcherItemTypes type, string itemID, string packet, object context)
		{
			try
			{
				string contactID, agentID;

				if (type == DispatcherItemTypes.Contact)
				{
					contactID				= itemID;
					agentID					= ((string []) context)[0];
					_						= ((string []) context)[1];
				}
				else
				{
					agentID					= itemID;
					contactID				= ((string []) context)[0];
					_						= ((string []) context)[1];
				}

				object [] shared = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactID, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType);
				string providerID = (string)shared[0];

				if ((MediaType)shared[1] == MediaType.Email)
				{
					if (providerID == Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders)
					{
						m_ToDispatcher.Enqueue(new object [] { 'R', contactID, agentID });
					}
				}
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
			}
		}

		/// <summary>
		/// Handles forward requests and decides where the contact goes before queuing an 'F' item.
		/// The arguments are [0] the other party's id, [1] the destination text, and optionally [2]
		/// an API version and [3] a transfer flag. The destination is resolved to an agent by
		/// account, then to a queue by short code. Failing both, it is treated as an external
		/// address, the internal forward target, or unknown; an unknown destination warns the agent
		/// and queues nothing.
		/// </summary>
		void Dispatcher_Event_ForwardRequest (DispatcherItemTypes type, string itemID, string packet, object context)
		{
			try
			{
				string [] arguments			= (string []) context;
				string contactID, agentID;
				bool external				= false;

				if (type == DispatcherItemTypes.Contact)
				{
					contactID				= itemID;
					agentID					= arguments [0];
				}
				else
				{
					agentID					= itemID;
					contactID				= arguments [0];
				}

				object [] shared = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactID, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType);
				string providerID = (string)shared[0];

				// Forwarding reads arguments[1] below. With only one element that access throws
				// and the request is dropped by the empty catch.
				if ((MediaType)shared[1] == MediaType.Email && providerID == Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders && arguments.Length != 0)
				{
					int apiVersion			= 0;
					bool transfer			= false;

					// Missing or unparsable values keep the defaults 0 and false.
					if (arguments.Length > 2)
						int.TryParse(arguments [2], out apiVersion);

					if (arguments.Length > 3)
						bool.TryParse(arguments [3], out transfer);

					// Versions below 10 become 0, so "9" yields 0 while "12" stays 12. The value
					// is passed on to the SQL run by ForwardContactCommandFromQueue.
					if (apiVersion < 10)
						apiVersion			= 0;

					string destinationID	= null;
					Agent agent				= m_AdminAccess.GetAgentByAccount(arguments [1]);

					if (agent != null)
					{
						destinationID		= agent.Id;
					}
					else
					{
						Queue queue			= m_AdminAccess.GetQueueByShortCode(arguments [1]);

						if (queue != null)
							destinationID	= queue.Id;
					}

					// Reached only when no agent account and no queue short code matched.
					if (string.IsNullOrEmpty(destinationID))
					{
						// An '@' after the first character marks an external address. A leading
						// '@' alone does not count, because IndexOf must be greater than 0.
						if (arguments [1].IndexOf('@') > 0)
						{
							external		= true;
						}
						else if (arguments [1].Equals(strInternalForwardTarget, StringComparison.OrdinalIgnoreCase))
						{
							// The internal target keeps destination null and turns transfer off.
							// ForwardContactCommandFromQueue then sends no reply and takes its
							// internal-forward branch.
							transfer		= false;
						}
						else
						{
							bool warned		= DispatcherExtensions.SetAgentWarning(m_Dispatcher, agentID, strForwardUnknownDestinationWarning);
							return;
						}
					}

					// Slot order must match the parameters of ForwardContactCommandFromQueue:
					// transfer becomes outMail and external becomes srcMail.
					m_ToDispatcher.Enqueue(new object [] { 'F', contactID, agentID, transfer, external, destinationID, arguments [1], apiVersion });
				}
			}
			catch { }
		}

		/// <summary>
		/// Handles contact-stopped for contact or agent items. The other id must be a plain string
		/// in context, or the cast throws and is logged. Email contacts of the providers constant
		/// are queued as 'C' for StopContactCommandFromQueue.
		/// </summary>
		void Dispatcher_Event_ContactDisconnected (DispatcherItemTypes type, string itemID, string packet, object context)
		{
			try
			{
				string contactID, agentID;

				if (type == DispatcherItemTypes.Contact)
				{
					contactID				= itemID;
					agentID					= (string) context;
				}
				else
				{
					agentID					= itemID;
					contactID				= (string) context;
				}

				object [] shared = m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, contactID, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType);
				string providerID = (string)shared[0];

				if ((MediaType)shared[1] == MediaType.Email && providerID == Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders)
				{
					m_ToDispatcher.Enqueue(new object [] { 'C', contactID, agentID });
				}
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
			}
		}

		/// <summary>
		/// Reapplies the application settings and rebuilds all providers. It runs only for
		/// HttpApplicationSettings and only when the revision differs from m_DbChecksum, so
		/// repeated events with the same revision do nothing. It first refreshes the connection and
		/// pre-processor settings. Then, under the provider lock, it withdraws and unloads the old
		/// providers, recomputes offline mode, creates providers from the provider keys, and
		/// finally reattaches every email activity's account. Start calls it once and subscribes it
		/// to settings added, changed and removed.
		/// </summary>
		void ApplicationSettings_Changed (BaseSettings settings)
		{
			if (settings is HttpApplicationSettings)
			{
				HttpApplicationSettings appSettings		= settings as HttpApplicationSettings;

				if (appSettings.Revision != m_DbChecksum)
				{
					m_DbChecksum					= appSettings.Revision;
					// The connection properties are resolved here, not in Load, so SQL work
					// anywhere else depends on this line having run.
					m_DBConnection					= DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_Definition, "DBConnection");

					// Drops the cached transformer when the setting no longer equals the stored
					// name, so Provider_MailItemAdded creates a new one on first use.
					if (m_PreProcessor != null)
					{
						if (m_PreProcessor != appSettings.Settings [strSettingPreProcessor])
							m_PreProcessorInstance	= null;
					}

					m_PreProcessor					= appSettings.Settings [strSettingPreProcessor];

					if (m_PreProcessor != null)
					{
						// Splits at the first ';' only. "My.Transformer, MyAsm;a=1;b=2" gives the
						// type "My.Transformer, MyAsm" and the settings "a=1;b=2". Without ';' the
						// settings become null.
						string [] parts				= m_PreProcessor.Split(new char [] { ';' }, 2);

						m_PreProcessor				= parts [0];

						if (parts.Length > 1)
							m_PreProcessorSettings	= parts [1];
						else
							m_PreProcessorSettings	= null;
					}

					// The whole rebuild runs under the lock. The polling thread, GetMailContext
					// and the status page take the same lock, so they do not see a half-built
					// list.
					using (Exclusive.Lock(m_Providers))
					{
						foreach (string name in m_Providers.Keys)
						{
							IMailProvider provider	= m_Providers [name];

							// Removes this provider's entries from the email-providers service
							// item by matching values of the form applicationId&providerId.
							foreach (IDispatcherData data in m_Dispatcher.ListItemData(DispatcherItemTypes.Service, Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders))
							{
								if (data.Value as string == m_Definition.ApplicationID + "&" + provider.ProviderId)
								{
									bool success	= m_Dispatcher.SetItemData(DispatcherItemTypes.Service, Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders, data.Key, null);
								}
							}

							// The offline flag still holds its previous value here. Providers
							// loaded offline were never subscribed or started, so they are not
							// unloaded either.
							if (!m_bOfflineMode)
							{
								try
								{
									BaseApplication.Monitoring.Log(string.Format(strUnloadingProviderLog, name), strLogKeyProviders);

									provider.MailItemAdded		-= Provider_MailItemAdded;
									provider.MailItemUpdated	-= Provider_MailItemUpdated;
									provider.MailItemRemoved	-= Provider_MailItemRemoved;
									provider.MailItemExists		-= Provider_MailItemExists;
									provider.MailItemSent		-= Provider_MailItemSent;

									if (provider is IMailProvider2)
										(provider as IMailProvider2).MailIdExists -= Provider_MailIdExists;

									provider.Unload();

									if (provider is IDisposable)
										(provider as IDisposable).Dispose();
								}
								catch (Exception exception)
								{
									BaseApplication.Monitoring.Log(exception);
								}
							}
						}

						m_Providers.Clear();

						// Offline mode is recomputed only after the old providers are gone. Only
						// the text True, in any case, switches it on.
						if (bool.TrueString.Equals(appSettings.Settings ["OfflineMode"], StringComparison.OrdinalIgnoreCase))
							m_bOfflineMode			= true;
						else
							m_bOfflineMode			= false;

						foreach (string key in appSettings.Settings.AllKeys)
						{
							string value			= appSettings.Settings [key];
							// Any key that contains the provider prefix anywhere declares a
							// provider, and its value holds that provider's own settings.
							int index				= key.IndexOf(strProviderKeyPrefix, StringComparison.OrdinalIgnoreCase);

							if (index >= 0)
							{
								string providerName, typeName;
								Type providerType	= null;
								// The type name starts nine characters after the match and runs to
								// the next ';' or to the end of the key. With the match at 0 and
								// ';' at 30, it is characters 9 to 29.
								int end				= key.IndexOf(';', index);

								if (end >= 0)
									typeName		= key.Substring(index + 9, end - (index + 9));
								else
									typeName		= key.Substring(index + 9);

								// The optional provider name starts three characters after its
								// prefix and ends the same way. Without it, the type's short name
								// is used below.
								index				= key.IndexOf(strProviderNamePrefix, StringComparison.OrdinalIgnoreCase);

								if (index >= 0)
								{
									end				= key.IndexOf(';', index);

									if (end >= 0)
										providerName	= key.Substring(index + 3, end - (index + 3));
									else
										providerName	= key.Substring(index + 3);
								}
								else
								{
									providerName	= null;
								}

								try
								{
									// A type that cannot be resolved gives null, and the key is
									// skipped. An exception from the lookup is logged.
									providerType	= Type.GetType(typeName);
								}
								catch (Exception exception)
								{
									BaseApplication.Monitoring.Log(exception);
								}

								if (providerType != null)
								{
									IMailProvider provider		= null;

									if (string.IsNullOrWhiteSpace(providerName))
										providerName			= providerType.Name;

									BaseApplication.Monitoring.Log(string.Format(strLoadingProviderLog, providerName, providerType.FullName), strLogKeyProviders);

									try
									{
										// Providers need a constructor that takes the provider
										// name as its only argument. Failures are logged and the
										// key is skipped.
										provider				= Activator.CreateInstance(providerType, new object [] { providerName }) as IMailProvider;
									}
									catch (Exception exception)
									{
										BaseApplication.Monitoring.Log(exception);
									}

									if (provider != null)
									{
										if (settings is IApplicationDefinition)
											provider.Debug		= (settings as IApplicationDefinition).DebugMode;

										// Every non-provider setting is copied to the provider as
										// a format string with {0} domain id, {1} application id
										// and {2} provider id. So "store_{1}_{2}" becomes
										// "store_App1_P1" for application App1 and provider P1.
										// Literal braces must be doubled, or Format throws.
										foreach (string globalKey in appSettings.Settings.AllKeys)
										{
											if (globalKey.IndexOf(strProviderKeyPrefix, StringComparison.OrdinalIgnoreCase) < 0)
												provider.GlobalSettings.Set(globalKey, string.Format(appSettings.Settings [globalKey], m_Definition.Domain.DomainId, m_Definition.ApplicationID, provider.ProviderId));
										}

										// Per-provider pairs are set after the global ones. "a=1;
										// b=2; c" sets a to 1, b to 2 and c to null. Each pair is
										// split on every '=', so only the text between the first
										// and a second '=' is kept.
										if (!string.IsNullOrWhiteSpace(value))
										{
											foreach (string setting in value.Split(new char [] { ';' }))
											{
												string [] pair	= setting.Split(new char [] { '=' });
												provider.GlobalSettings.Set(pair [0].Trim(), pair.Length > 1 ? pair [1].Trim() : null);
											}
										}

										// Load must succeed before anything else. A provider that
										// fails it is logged and discarded.
										if (provider.Load(null))
										{
											if (!m_bOfflineMode)
											{
												provider.MailItemAdded		+= Provider_MailItemAdded;
												provider.MailItemUpdated	+= Provider_MailItemUpdated;
												provider.MailItemRemoved	+= Provider_MailItemRemoved;
												provider.MailItemExists		+= Provider_MailItemExists;
												provider.MailItemSent		+= Provider_MailItemSent;

												if (provider is IMailProvider2)
													(provider as IMailProvider2).MailIdExists += Provider_MailIdExists;

												// Multi-account providers publish themselves on the
												// email-providers service item under their provider
												// id. The value is the application id, '&', the
												// provider id and the address suffix.
												if (provider is IMailProvider3)
												{
													bool success	= m_Dispatcher.SetItemData(DispatcherItemTypes.Service, Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders, provider.ProviderId, m_Definition.ApplicationID + "&" + provider.ProviderId + strProviderAddressSuffix);
												}

												// Only a provider whose Start succeeds is added to
												// the list. Provider names must be unique: a second
												// provider with the same name makes Add throw, which
												// ends this rebuild.
												if (provider.Start())
													m_Providers.Add(providerName, provider);
												else
													BaseApplication.Monitoring.Log(string.Format(strProviderStartFailedLog, providerName, providerType.FullName), strLogKeyProviders);
											}
											else
											{
												if (provider is IMailProvider3)
												{
													m_Dispatcher.SetItemData(DispatcherItemTypes.Service, Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders, provider.ProviderId, m_Definition.ApplicationID + "&" + provider.ProviderId + strProviderAddressSuffix);
												}

												// Offline providers are kept without events or
												// Start, so the status page and context lookups
												// still find them.
												m_Providers.Add(providerName, provider);
											}
										}
										else
										{
											BaseApplication.Monitoring.Log(string.Format(strProviderLoadFailedLog, providerName, providerType.FullName), strLogKeyProviders);
										}
									}
								}
							}
						}

						// After the rebuild, every email activity with provider settings is passed
						// as both before and now. Its account is therefore unloaded and loaded
						// again on the new provider instances.
						foreach (Campaign campaign in m_AdminAccess.Campaigns)
						{
							foreach (IActivity activity in m_AdminAccess.GetActivities(campaign.Id))
							{
								if (activity.Type == MediaType.Email)
								{
									if (activity.ProviderConfigSettings != null)
									{
										AssignProviderConfig(activity, activity);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Moves an activity's mailbox account between providers. Before is unloaded from the
		/// provider named in its config, and now is loaded into its provider if it is active. Added
		/// activities pass null for before, deleted ones pass null for now, and updates pass both.
		/// Only IMailProvider3 providers handle accounts; for others the load is only logged.
		/// Nothing happens in offline mode. Any error, such as a missing config node or attribute,
		/// is logged.
		/// </summary>
		void AssignProviderConfig (IActivity before, IActivity now)
		{
			if (!m_bOfflineMode)
			{
				try
				{
					XmlNode configNode;
					string providerName;
					IMailProvider provider;

					if (before != null)
					{
						// The unload is logged only when the activity goes away or its id changes,
						// but the account is unloaded in every case.
						if (now == null || before.Id != now.Id)
						{
							BaseApplication.Monitoring.Log(string.Format(strUnloadingAccountLog, before.Id), strLogKeyProviders);
						}

						configNode			= before.ProviderConfigSettings.SelectSingleNode(strProviderConfigXPath);
						providerName		= configNode.Attributes [strProviderIdAttribute].Value;

						if (m_Providers.ContainsKey(providerName))
						{
							provider		= m_Providers [providerName];

							if (provider is IMailProvider3)
								(provider as IMailProvider3).UnloadAccount(before.Id);
						}
					}

					if (now != null)
					{
						if (now.Active)
						{
							configNode		= now.ProviderConfigSettings.SelectSingleNode(strProviderConfigXPath);
							providerName	= configNode.Attributes [strProviderIdAttribute].Value;

							if (m_Providers.ContainsKey(providerName))
							{
								provider	= m_Providers [providerName];

								if (provider is IMailProvider3)
								{
									BaseApplication.Monitoring.Log(string.Format(strLoadingAccountLog, now.Id, providerName), strLogKeyProviders);
									// The config node itself is passed, so the provider reads its
									// account settings from it.
									bool loaded	= (provider as IMailProvider3).LoadAccount(configNode, now.Id);
								}
								else
								{
									BaseApplication.Monitoring.Log(string.Format(strProviderNotMultiAccountLog, providerName), strLogKeyProviders);
								}
							}
						}
					}
				}
				catch (Exception exception)
				{
					BaseApplication.Monitoring.Log(exception, strLogKeyProviders);
				}
			}
		}

		void Provider_MailItemSent (IMailContext context, MailMessage message)
		{
		}

		/// <summary>
		/// Returns true when a stored row already holds this mail's link id in the same context,
		/// keyed as provider id, separator and context id. An item without a link id, no row, a
		/// non-string result or any error all give false.
		/// </summary>
		bool Provider_MailItemExists (IMailContext context, IMailItem mailItem)
		{
			SqlConnection connection		= m_DBConnection.CreateConnection();
			string defaultSchema			= "dbo";

			try
			{
				connection.MonitorConnection();
				connection.Open();
				SqlCommand command			= connection.CreateCommand();

				if (mailItem.LinkId != null)
				{
					command.CommandText		= string.Format(strCheckMailExists, defaultSchema);
					command.CommandType		= CommandType.Text;
					SqlParameter paramContext	= command.Parameters.Add(new SqlParameter(strParamContext, context.Provider.ProviderId + strContextSeparator + context.ContextId));
					SqlParameter paramLinkId	= command.Parameters.Add(new SqlParameter(strLinkId, mailItem.LinkId));

					if (command.ExecuteScalar() is string)
						return true;
				}
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
			}
			finally
			{
				connection.Close();
			}

			return false;
		}

		/// <summary>
		/// Same lookup as Provider_MailItemExists but for a bare link id, raised by IMailProvider2
		/// providers.
		/// </summary>
		bool Provider_MailIdExists (IMailContext context, string linkId)
		{
			SqlConnection connection		= m_DBConnection.CreateConnection();
			string defaultSchema			= "dbo";

			try
			{
				connection.MonitorConnection();
				connection.Open();
				SqlCommand command			= connection.CreateCommand();
				command.CommandText			= string.Format(strCheckMailExists, defaultSchema);
				command.CommandType			= CommandType.Text;
				SqlParameter paramContext	= command.Parameters.Add(new SqlParameter(strParamContext, context.Provider.ProviderId + strContextSeparator + context.ContextId));
				SqlParameter paramLinkId	= command.Parameters.Add(new SqlParameter(strLinkId, linkId));

				if (command.ExecuteScalar() is string)
					return true;
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
			}
			finally
			{
				connection.Close();
			}

			return false;
		}

		/// <summary>
		/// Stores a new incoming mail as a task row, or does nothing if its link id already maps to
		/// a task. For a mail with a link id and no task, the configured transformer may rewrite it
		/// or drop it; a false result ends the method. Mails without a link id always get a new
		/// task and skip the transformer. A new row gets a fresh GUID, the headers, addresses and
		/// bodies. After exactly one insert, each attachment is recorded and written to disk.
		/// Exceptions other than per-attachment ones reach the caller, and the connection is
		/// disposed in every case.
		/// </summary>
		void Provider_MailItemAdded (IMailContext context, IMailItem mailItem)
		{
			SqlConnection connection		= m_DBConnection.CreateConnection();
			string defaultSchema			= "dbo";

			try
			{
				string taskID				= null;

				connection.MonitorConnection();
				connection.Open();
				SqlCommand command			= connection.CreateCommand();

				if (mailItem.LinkId != null)
				{
					command.CommandText		= string.Format(strSelectTaskByLinkId, defaultSchema);
					command.CommandType		= CommandType.Text;
					SqlParameter paramLinkId	= command.Parameters.Add(new SqlParameter(strLinkId, mailItem.LinkId));
					// A non-null task id means the mail was stored before, so nothing more is
					// inserted.
					taskID					= command.ExecuteScalar() as string;

					if (taskID == null && !string.IsNullOrEmpty(m_PreProcessor))
					{
						try
						{
							// Created lazily from the type name and reused for later mails until
							// the setting changes. A failed creation is logged and tried again on
							// the next mail.
							if (m_PreProcessorInstance == null)
							{
								try
								{
									Type transformerType	= Type.GetType(m_PreProcessor);
									m_PreProcessorInstance	= Activator.CreateInstance(transformerType) as IMailTransformer;
								}
								catch (Exception exception)
								{
									BaseApplication.Monitoring.Log(exception);
								}
							}

							if (m_PreProcessorInstance != null)
							{
								if (!m_PreProcessorInstance.TransformMailItem(mailItem, m_PreProcessorSettings))
									return;

								// The transformer may attach the item to another context, so the
								// insert uses the item's context from here on.
								context				= mailItem.Context;
							}
						}
						catch { }
					}
				}

				if (taskID == null)
				{
					// The generated id becomes the task id, the dispatcher contact id and the
					// owner of every attachment row.
					taskID					= Guid.NewGuid().ToString(strGuidFormat);
					StringBuilder headers	= new StringBuilder(500);
					int result;

					if (mailItem.Headers != null)
					{
						// Each header becomes "Name:value" followed by a line break, for example
						// "Subject:Hello".
						foreach (string header in mailItem.Headers)
						{
							headers.Append(header).Append(':').AppendLine(mailItem.Headers [header]);
						}
					}

					command.Dispose();
					command					= connection.CreateCommand();
					command.CommandText		= string.Format(strInsertMail, defaultSchema);
					command.CommandType		= CommandType.Text;
					SqlParameter paramID		= command.Parameters.Add(new SqlParameter(strID, taskID));
					SqlParameter paramContext	= command.Parameters.Add(new SqlParameter(strParamContext, context.Provider.ProviderId + strContextSeparator + context.ContextId));
					command.Parameters.Add(new SqlParameter(strParamFrom, mailItem.From == null ? "" : mailItem.From.ToString()));
					// Without recipients, the context's primary address is stored as To.
					command.Parameters.Add(new SqlParameter(strParamTo, mailItem.To == null ? context.PrimaryAddress.ToString() : mailItem.To.ToString()));
					command.Parameters.Add(new SqlParameter(strParamSendTime, mailItem.SendTime));
					SqlParameter paramHeaders	= command.Parameters.Add(new SqlParameter(strParamHeaders, headers.ToString()));

					if (mailItem.Subject == null)
						command.Parameters.Add(new SqlParameter(strParamSubject, ""));
					else
						command.Parameters.Add(new SqlParameter(strParamSubject, mailItem.Subject));

					if (mailItem.HtmlBody == null)
						command.Parameters.Add(new SqlParameter(strParamHtmlBody, DBNull.Value));
					else
						command.Parameters.Add(new SqlParameter(strParamHtmlBody, mailItem.HtmlBody));

					if (mailItem.TextBody == null)
						command.Parameters.Add(new SqlParameter(strParamTextBody, DBNull.Value));
					else
						command.Parameters.Add(new SqlParameter(strParamTextBody, mailItem.TextBody));

					if (mailItem.LinkId == null)
						command.Parameters.Add(new SqlParameter(strLinkId, DBNull.Value));
					else
						command.Parameters.Add(new SqlParameter(strLinkId, mailItem.LinkId));

					if (mailItem.LinkTag == null)
						command.Parameters.Add(new SqlParameter(strParamLinkTag, DBNull.Value));
					else
						command.Parameters.Add(new SqlParameter(strParamLinkTag, mailItem.LinkTag));

					result					= command.ExecuteNonQuery();
					command.Dispose();

					// Attachments are written only when exactly one row was inserted.
					if (result == 1)
					{
						// Files go to the AttachmentDirectory setting or, when it is missing, to
						// the folder that holds this assembly.
						string emlDirectory	= m_Settings ["AttachmentDirectory"];

						if (emlDirectory == null)
							emlDirectory	= Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

						foreach (IMailAttachment attachment in mailItem.Attachments)
						{
							try
							{
								string targetFile			= Path.Combine(emlDirectory, attachment.AttachmentId + @".EML");

								// An attachment id that would resolve outside the directory, such
								// as one containing "..\", is skipped.
								if (!IsInsideDirectory(emlDirectory, targetFile))
									continue;

								// The row is recorded before the file is written. If the write
								// then fails, the exception is logged and the row stays.
								command						= connection.CreateCommand();
								command.CommandText			= string.Format(strAddAttachment, strMailSchema);
								command.CommandType			= CommandType.Text;
								command.Parameters.Add(new SqlParameter(strID, taskID));
								SqlParameter cmdParamAttId	= command.Parameters.Add(new SqlParameter(strParamAttachmentId, attachment.AttachmentId));
								SqlParameter cmdParamName	= command.Parameters.Add(new SqlParameter(strParamName, attachment.Name ?? ""));
								SqlParameter cmdParamDisp	= command.Parameters.Add(new SqlParameter(strParamDisposition, attachment.Disposition));
								SqlParameter cmdParamContT	= command.Parameters.Add(new SqlParameter(strParamContentType, attachment.ContentType ?? ""));
								SqlParameter cmdParamPath	= command.Parameters.Add(new SqlParameter(strParamPath, targetFile));
								result						= command.ExecuteNonQuery();
								command.Dispose();

								// FileMode.Create overwrites an existing file with the same name.
								using (FileStream stream = File.Open(targetFile, FileMode.Create, FileAccess.Write, FileShare.None))
								{
									stream.Write(attachment.Content, 0, attachment.Content.Length);
								}
							}
							catch (Exception exception)
							{
								BaseApplication.Monitoring.Log(exception);
							}
						}
					}
				}
			}
			finally
			{
				connection.Dispose();
			}
		}

		void Provider_MailItemUpdated (IMailContext context, IMailItem mailItem)
		{
		}

		/// <summary>
		/// Deletes the task row of a mail the provider no longer has and ends its dispatcher
		/// contact. Nothing happens without a link id or a matching task. Only when rows were
		/// deleted and the end-of-process trigger succeeds are a customer-cancel disconnect event
		/// sent and the contact removed. Errors in that last step are swallowed.
		/// </summary>
		void Provider_MailItemRemoved (IMailContext context, IMailItem mailItem)
		{
			SqlConnection connection		= m_DBConnection.CreateConnection();
			string defaultSchema			= "dbo";

			try
			{
				string taskID				= null;

				connection.MonitorConnection();
				connection.Open();
				SqlCommand command			= connection.CreateCommand();

				if (mailItem.LinkId != null)
				{
					command.CommandText		= string.Format(strSelectTaskByLinkId, defaultSchema);
					command.CommandType		= CommandType.Text;
					SqlParameter paramLinkId	= command.Parameters.Add(new SqlParameter(strLinkId, mailItem.LinkId));
					taskID					= command.ExecuteScalar() as string;

					if (taskID != null)
					{
						command.Dispose();
						command.CommandText	= string.Format(strDeleteMailByTask, defaultSchema);
						command.CommandType	= CommandType.Text;
						SqlParameter paramID	= command.Parameters.Add(new SqlParameter(strID, taskID));

						if (command.ExecuteNonQuery() > 0)
						{
							if (m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, Work.EndOfProcess, null))
							{
								try
								{
									ContactDisconnected disconnected = new ContactDisconnected()
									{
										ContactId		= taskID,
										DisconnectParty	= DisconnectParty.Customer,
										MappedReason	= MappedReason.Cancel
									};

									bool success	= m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, disconnected);
									bool removed	= m_Dispatcher.RemoveItem(DispatcherItemTypes.Contact, taskID);
								}
								catch { }
							}
						}
					}
				}
			}
			finally
			{
				connection.Dispose();
			}
		}

		/// <summary>
		/// Resolves a context name to a provider context. "P1\sales" splits at the first backslash
		/// into provider P1 and context "sales"; an unknown provider name throws, is logged and
		/// yields null. A name without a backslash is offered to each provider in name order, and
		/// the first non-null context wins. Null means no provider knows the name.
		/// </summary>
		IMailContext GetMailContext (string contextName)
		{
			IMailContext mailContext		= null;
			int ix							= contextName.IndexOf('\\');

			try
			{
				if (ix >= 0)
				{
					string providerName		= contextName.Substring(0, ix);
					string contextId		= contextName.Substring(ix + 1);

					using (Exclusive.Lock(m_Providers))
					{
						mailContext			= m_Providers [providerName].GetContext(contextId);
					}
				}
				else
				{
					using (Exclusive.Lock(m_Providers))
					{
						foreach (IMailProvider provider in m_Providers.Values)
						{
							mailContext		= provider.GetContext(contextName);

							if (mailContext != null)
								break;
						}
					}
				}
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
			}

			return mailContext;
		}

		/// <summary>
		/// Scans the rows returned by the mailbox query and brings the dispatcher in line with
		/// them, each row in its own try. Rows with a negative status are ended and collected for
		/// deletion. Rows that already have a queue are rebuilt and requeued. Other rows are
		/// matched to an inbound activity, pre-processed and, once NextPolling has passed, offered
		/// and then queued or refused. Database writes are collected in three lists and applied
		/// after the reader closes, because a SqlClient connection without MARS cannot run another
		/// command while a reader is open on it.
		/// </summary>
		void PollMailBoxes ()
		{
			// list the emails
			SqlConnection connection	= m_DBConnection.CreateConnection();
			string defaultSchema		= "dbo";

			List<string []> missingEmails		= new List<string[]>();
			List<string> abandonedEmails		= new List<string>();
			List<string []> refusedEmails		= new List<string[]>();

			try
			{
				connection.MonitorConnection();
				connection.Open();

				SqlCommand command				= connection.CreateCommand();
				command.CommandText				= string.Format(strSelectMailBoxes, defaultSchema);
				command.CommandType				= CommandType.Text;
				SqlDataReader reader			= command.ExecuteReader();

				try
				{
					// list the processes
					while (reader.Read())
					{
						try
						{
							// Dispatcher property names. The values array uses the same indexes: 0
							// originator, 1 destination, 2 subject, 3 activity, 4 queue, 5
							// reserved, 6 customer, 7 channel, 8 content link, 9 state, 10 skills,
							// 11 language, 12 contact list, 13 shared data, 14 plugin, 15 initial
							// profit.
							string[] names			= new string [] { strContactOriginator, strContactDestination, strContactSubject, strContactActivityId, DispatcherWellKnown.Service.WellKnown.Contact.QueueID, strContactReserved, strContactCustomerId, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType, strContactContentLink, DispatcherWellKnown.Service.WellKnown.Contact.State, strContactSkills, strContactLanguage, strContactContactListId, DispatcherWellKnown.Service.WellKnown.Contact.SharedData, strContactPluginId, strContactInitialProfit };
							object[] values			= new object[names.Length];
							string taskID			= reader.GetString(reader.GetOrdinal("ID"));
							int status				= reader.GetInt32(reader.GetOrdinal("InzStatus"));
							string contextName		= reader.GetString(reader.GetOrdinal(strProviderID)).Trim();
							string queueId			= (reader["DefaultQueueID"] is DBNull ? null : reader.GetString(reader.GetOrdinal("DefaultQueueID")).Trim());
							string activityId		= (reader["CampaignId"] is DBNull ? null : reader.GetString(reader.GetOrdinal("CampaignId")).Trim());
							string skills			= (reader["Skills"] is DBNull ? null : reader.GetString(reader.GetOrdinal("Skills")).Trim());
							string language			= (reader["LanguageId"] is DBNull ? null : reader.GetString(reader.GetOrdinal("LanguageId")).Trim());
							string customerId		= (reader["CustomerId"] is DBNull ? null : reader.GetString(reader.GetOrdinal("CustomerId")).Trim());
							string contactListId	= (reader["ContactListId"] is DBNull ? null : reader.GetString(reader.GetOrdinal("ContactListId")).Trim());
							// May be null when no provider knows the context. The later lookups
							// then fall back to the raw name.
							IMailContext context	= GetMailContext(contextName);
							InboundActivity inboundActivity;

							// A negative status marks an abandoned mail. Its row is deleted after
							// the loop, and the dispatcher contact is ended and, for email,
							// disconnected and removed.
							if (status < 0)
							{
								abandonedEmails.Add(taskID);

								if (m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, Work.EndOfProcess, null))
								{
									try
									{
										if ((MediaType) m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.ChannelType) == MediaType.Email)
										{
											ContactDisconnected disconnected = new ContactDisconnected()
											{
												ContactId			= taskID,
												DisconnectParty		= DisconnectParty.Customer,
												MappedReason		= MappedReason.Cancel
											};

											bool success			= m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, disconnected);
											bool removed			= m_Dispatcher.RemoveItem(DispatcherItemTypes.Contact, taskID);
										}
									}
									catch { }
								}
							}
							else if (!string.IsNullOrEmpty(queueId))
							{
								// A row with a queue id was already routed. The contact is rebuilt
								// from the row if the dispatcher no longer has it; otherwise only
								// its queue is refreshed.
								inboundActivity						= m_AdminAccess.GetActivity(activityId) as InboundActivity;
								values								= m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, taskID, names);

								// Null means the dispatcher has no data for this contact.
								if (values == null)
								{
									bool added						= m_Dispatcher.AddItem(DispatcherItemTypes.Contact, taskID);

									values							= new object[names.Length];
									values[0]						= reader.GetString(reader.GetOrdinal("From"));
									values[1]						= reader.GetString(reader.GetOrdinal("To"));
									values[2]						= reader.GetString(reader.GetOrdinal("Subject"));
									values[3]						= activityId;
									values[4]						= queueId;
									values[5]						= strContactReservedValue;
									values[6]						= customerId ?? "";
									values[7]						= MediaType.Email;
									// The content link is the AppUrl setting,
									// "/api/webdocuments/GetDocument/", the task id and the
									// document suffix joined together.
									values[8]						= Settings[strSettingAppUrl] + "/api/webdocuments/GetDocument/" + taskID + strDocumentUrlSuffix;
									values[9]						= "";
									values[10]						= skills ?? "";
									values[11]						= language ?? "";
									values[12]						= contactListId ?? "";
									values[13]						= Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders;
									values[14]						= inboundActivity != null ? inboundActivity.PluginId : string.Empty;

									string originator				= values[0] as string;

									// The alternate initial profit applies when any regex match of
									// the activity's rule is found in the sender. Otherwise the
									// normal initial profit is used, and with no activity slot 15
									// stays null.
									if (inboundActivity != null && !string.IsNullOrEmpty(inboundActivity.AlternateInitialProfitRule) && !string.IsNullOrEmpty(originator) && Regex.Matches(originator, inboundActivity.AlternateInitialProfitRule).Count > 0)
										values[15]					= inboundActivity.AlternateInitialProfit;
									else if (inboundActivity != null)
										values[15]					= inboundActivity.InitialProfit;

									bool success					= m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, taskID, names, values);
								}
								else
								{
									m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.QueueID, queueId);
								}

								// Dynamic parameters are evaluated again for the activity's
								// pre-processor; the returned collection is not used here.
								NameValueCollection parameters		= AssignDynamicParameters(taskID, null, inboundActivity == null ? null : inboundActivity.PreprocessorId, activityId);

								if (m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, strTriggerQueueContact, null))
								{
									// Four-element entries select the update without status after
									// the loop.
									missingEmails.Add(new string[] { taskID, activityId, inboundActivity == null ? "" : inboundActivity.CampaignId, queueId });
								}
							}
							else
							{
								// For new rows, the activity is looked up by id and then as an
								// inbound email activity. It tries first the context id (or the
								// raw name) and then the part after the first backslash, stopping
								// at the first hit.
								inboundActivity							= m_AdminAccess.GetActivity(context == null ? contextName : context.ContextId) as InboundActivity;

								if (inboundActivity == null)
								{
									inboundActivity						= m_AdminAccess.GetInboundActivity(context == null ? contextName : context.ContextId, MediaType.Email);

									if (inboundActivity == null)
									{
										int ix							= contextName.IndexOf('\\');

										if (ix > 0)
										{
											inboundActivity				= m_AdminAccess.GetActivity(contextName.Substring(ix+1)) as InboundActivity;

											if (inboundActivity == null)
												inboundActivity			= m_AdminAccess.GetInboundActivity(contextName.Substring(ix+1), MediaType.Email);
										}
									}
								}

								if (inboundActivity != null)
								{
									// The row is rebuilt into a mail item so that
									// IMailPreProcessor2 types can inspect it like a live mail.
									// Recipients are split on ';' and trimmed.
									BaseMailItem mailItem					= new BaseMailItem(context);
									string[] receivers						= reader["To"].ToString().Split(';');

									mailItem.From							= new BaseMailAddress(reader.GetString(reader.GetOrdinal("From")));

									foreach (string s in receivers)
									{
										mailItem.To.Add(new BaseMailAddress(s.Trim()));
									}

									mailItem.Subject						= reader["Subject"].ToString();
									mailItem.TextBody						= reader["TextBody"].ToString();
									mailItem.HtmlBody						= reader["HtmlBody"].ToString();
									mailItem.SendTime						= reader.GetDateTime(reader.GetOrdinal("CallTime"));
									
									// The queue defaults to the activity's when the row has none.
									// A null NextPolling becomes DateTime.MinValue, which is
									// always due.
									MailProcessingData data					= new MailProcessingData()
									{
										ActivityId							= inboundActivity.Id,
										QueueId								= reader.GetValue(reader.GetOrdinal("DefaultQueueID")) is DBNull ? inboundActivity.QueueId : reader.GetString(reader.GetOrdinal("DefaultQueueID")),
										InitialProfit						= inboundActivity.InitialProfit,
										Status								= reader.GetValue(reader.GetOrdinal("InzStatus")) is DBNull ? 0 : reader.GetInt32(reader.GetOrdinal("InzStatus")),
										NextPolling							= reader.GetValue(reader.GetOrdinal("NextPolling")) is DBNull ? DateTime.MinValue : reader.GetDateTime(reader.GetOrdinal("NextPolling")),
										ContentType							= 0,
										Title								= reader.GetString(reader.GetOrdinal("Subject")),
										CustomerId							= customerId,
										ContactListId						= contactListId,
										DynamicParameters					= AssignDynamicParameters(taskID, null, inboundActivity.PreprocessorId, activityId),
									};

									if (inboundActivity.ActivityLanguages != null && inboundActivity.ActivityLanguages.Count > 0)
									{
										data.Language					= new MailProcessingData.Skill(inboundActivity.ActivityLanguages[0].LanguageId, inboundActivity.ActivityLanguages[0].Level, inboundActivity.ActivityLanguages[0].MinLevel);
									}

									if (inboundActivity.ActivitySkills != null)
									{
										foreach (ActivitySkill skill in inboundActivity.ActivitySkills)
										{
											data.Skills.Add(new MailProcessingData.Skill(skill.SkillId, skill.Level, skill.MinLevel));
										}
									}

									string sql				= null;

									// A title starting with the 12-character "PDS:CONTENT:"
									// carries a content type. "PDS:CONTENT:3:Hello" gives type 3
									// and title "Hello". If no ':' follows the prefix, the first
									// space ends the number instead. With neither, the type is -1
									// and the title empty. A non-numeric type is logged and leaves
									// type and title unchanged.
									if (data.Title.StartsWith("PDS:CONTENT:", StringComparison.OrdinalIgnoreCase))
									{
										try
										{
											int ix					= data.Title.IndexOf(':', 12);

											if (ix < 0)
												ix					= data.Title.IndexOf(' ');

											if (ix < 0)
											{
												data.ContentType	= -1;
												data.Title			= "";
											}
											else
											{
												data.ContentType	= int.Parse(data.Title.Substring(12, ix - 12));
												data.Title			= data.Title.Substring(ix + 1);
											}
										}
										catch (Exception excption)
										{
											BaseApplication.Monitoring.Log(excption);
										}
									}

									// Rejecting activities set status 555. The test for 500 or
									// more below then refuses the mail, and no pre-processor runs.
									if (inboundActivity.Reject)
									{
										data.Status			= 555;
									}

									if (!string.IsNullOrEmpty(inboundActivity.PreprocessorId))
									{
										if (!inboundActivity.Reject)
										{
											try
											{
												// The pre-processor type comes from the activity's
												// pre-processor resource. Types implementing
												// IMailPreProcessor2 get the context and the rebuilt
												// mail; others get the provider id text and the task
												// id. Whatever they set in data, such as status,
												// queue, skills or NextPolling, drives the steps
												// below. Failures are logged and routing goes on
												// with data as it stands.
												Type preProcessorType	= Type.GetType(inboundActivity.Preprocessor.Resource);

												if (!typeof(IMailPreProcessor2).IsAssignableFrom(preProcessorType))
												{
													IMailPreProcessor preProcessor = Activator.CreateInstance(preProcessorType) as IMailPreProcessor;

													preProcessor.PreProcessMailItem(reader.GetString(reader.GetOrdinal(strProviderID)).Trim(), taskID, data, m_AdminAccess);
												}
												else
												{
													IMailPreProcessor2 preProcessor = Activator.CreateInstance(preProcessorType) as IMailPreProcessor2;

													preProcessor.PreProcessMailItem(context, mailItem, data, m_AdminAccess);
												}
											}
											catch (Exception exception)
											{
												BaseApplication.Monitoring.Log(exception);
											}
										}
									}
									
									// When bit 2 of the content type is set, the text body itself
									// becomes the content link. -1 has every bit set, so a bare
									// "PDS:CONTENT:" title also takes this path, while 0 or 1 do
									// not.
									if ((data.ContentType & 0x2) == 0x2)
									{
										sql						= mailItem.TextBody;
									}

									// Rows without a queue, or whose NextPolling is still in the
									// future, are left for a later scan.
									if (data.QueueId != null)
									{
										if (data.NextPolling <= DateTime.Now)
										{
											// Skills become a space-separated list of id,
											// requested level and minimum level triples. Skills
											// (S1,5,2) and (S2,3,1) give "S1 5 2 S2 3 1"; with no
											// skills the text stays empty.
											skills				= "";

											// create message
											if (data.Skills.Count > 0)
											{
												StringBuilder skillsBuilder	= new StringBuilder(100);

												foreach (MailProcessingData.Skill skill in data.Skills)
												{
													if (skillsBuilder.Length > 0)
														skillsBuilder.Append(' ');

													skillsBuilder.Append(skill.Id).Append(' ').Append(skill.RequestedLevel).Append(' ').Append(skill.MinimumLevel);
												}

												skills				= skillsBuilder.ToString();
											}

											values[0]				= reader.GetString(reader.GetOrdinal("From"));
											values[1]				= reader.GetString(reader.GetOrdinal("To"));
											values[2]				= data.Title;
											values[3]				= data.ActivityId;
											values[4]				= data.QueueId;
											values[5]				= strContactReservedValue;
											values[6]				= data.CustomerId ?? "";
											values[7]				= MediaType.Email;
											values[8]				= sql ?? Settings[strSettingAppUrl] + "/api/webdocuments/GetDocument/" + taskID + strDocumentUrlSuffix;
											values[9]				= data.ContentType.ToString();
											values[10]				= skills;
											values[11]				= data.Language == null ? "" : data.Language.Id + ':' + data.Language.RequestedLevel.ToString() + ':' + data.Language.MinimumLevel.ToString();
											values[12]				= data.ContactListId ?? "";
											values[13]				= Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders;

											// Only a newly added contact raises the offer event.
											// The data is set in either case.
											bool added				= m_Dispatcher.AddItem(DispatcherItemTypes.Contact, taskID);
											bool success			= m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, taskID, names, values);

											// generate an offer event
											if (added)
											{
												EMailContactOffered offer= new EMailContactOffered()
												{
													ContactType			= MediaType.Email,
													ContactId			= taskID,
													ActivityId			= inboundActivity.Id,
													CampaignId			= inboundActivity.CampaignId,
													UTCDateTime			= reader.GetDateTime(reader.GetOrdinal("CallTime")),
													Originator			= values[0] as string,
													Destination			= values[1] as string,
													Subject				= values[2] as string,
												};

												// The offset is the local time zone's offset at the
												// mail's call time.
												offer.TimezoneOffset	= TimeZone.CurrentTimeZone.GetUtcOffset(offer.UTCDateTime);

												// Inform the server of the offered contact
												m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, offer);
											}

											// A status of 500 or more, from rejection or from a
											// pre-processor, refuses the mail. Its row is handled
											// after the loop with all routing fields and the
											// status, and the contact is disconnected by the
											// system and removed. Otherwise the queue trigger must
											// succeed before the eight-field entry is added for
											// the full routing update.
											if (data.Status >= 500)
											{
												// The preprocessor KO'd this item.
												// Remove from the table and do not dispatch.
												refusedEmails.Add(new string[] {taskID, inboundActivity.Id, inboundActivity.CampaignId, data.QueueId, skills, data.Language == null ? "" : data.Language.Id + ':' + data.Language.RequestedLevel.ToString() + ':' + data.Language.MinimumLevel.ToString(), data.CustomerId ?? "", data.ContactListId ?? "", data.Status.ToString()});

												ContactDisconnected d	= new ContactDisconnected()
												{
													ContactId			= taskID,
													DisconnectParty		= DisconnectParty.System,
													MappedReason		= MappedReason.AutomaticTreatment,
												};

												m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, d);
												bool removed = m_Dispatcher.RemoveItem(DispatcherItemTypes.Contact, taskID);
											}
											else if (m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, strTriggerQueueContact, null))
											{
												// Add it to the list of emails to dispatch.
												missingEmails.Add(new string[] {taskID, inboundActivity.Id, inboundActivity.CampaignId, data.QueueId, skills, data.Language == null ? "" : data.Language.Id + ':' + data.Language.RequestedLevel.ToString() + ':' + data.Language.MinimumLevel.ToString(), data.CustomerId ?? "", data.ContactListId ?? ""});
											}
										}
									}
								}
								else
								{
									BaseApplication.Monitoring.Log("No context id found or campaign id null or from null: " + (context == null ? contextName : context.ContextId), strLogKeyPolling);
								}
							}
						}
						catch (Exception exception)
						{
							BaseApplication.Monitoring.Log(exception);
						}
					}

					reader.Close();
					command.Dispose();

					// Entries longer than four fields come from new routing and use the full
					// update. Four-field entries from requeued rows use the update without status.
					// Each write logs its own failure, so one bad row does not stop the rest.
					foreach (string[] missed in missingEmails)
					{
						command				= connection.CreateCommand();
						command.CommandType	= CommandType.Text;

						if (missed.Length > 4)
						{
							command.CommandText	= string.Format(strUpdateDispatcherContact, defaultSchema);
							SqlParameter paramID = command.Parameters.AddWithValue(strID, missed[0]);
							command.Parameters.AddWithValue(strActivityId, missed[1]);
							SqlParameter paramCampaignId	= command.Parameters.AddWithValue(strCampaignId, missed[2]);
							SqlParameter paramQueueId		= command.Parameters.AddWithValue(strQueueID, missed[3]);
							command.Parameters.AddWithValue(strQueue, missed[4]);
							SqlParameter paramQueueByLang	= command.Parameters.AddWithValue(strQueueByLang, missed[5]);
							SqlParameter paramCustomerId	= command.Parameters.AddWithValue(strCustomerId, missed[6]);
							SqlParameter paramContactListId	= command.Parameters.AddWithValue(strContactListId, missed[7]);
						}
						else
						{
							command.CommandText	= string.Format(strUpdateDispatcherContactNoStatus, defaultSchema);
							SqlParameter paramID = command.Parameters.AddWithValue(strID, missed[0]);
							SqlParameter paramActivityId	= command.Parameters.AddWithValue(strActivityId, missed[1]);
							command.Parameters.AddWithValue(strCampaignId, missed[2]);
							SqlParameter paramQueueId		= command.Parameters.AddWithValue(strQueueID, missed[3]);
						}

						try
						{
							int returnCode		= command.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							BaseApplication.Monitoring.Log(ex);
						}

						command.Dispose();
					}

					// Abandoned rows are removed from the dispatcher table one by one, with
					// failures logged.
					foreach (string abandoned in abandonedEmails)
					{
						command				= connection.CreateCommand();
						command.CommandText	= string.Format(strDeleteDispatcherContact, defaultSchema);
						command.CommandType	= CommandType.Text;
						SqlParameter paramID = command.Parameters.AddWithValue(strID, abandoned);

						try
						{
							int returnCode		= command.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							BaseApplication.Monitoring.Log(ex);
						}

						command.Dispose();
					}

					// Refused rows pass all routing fields and the status, parsed back from its
					// text form.
					foreach (string [] refused in refusedEmails)
					{
						command				= connection.CreateCommand();
						command.CommandType	= CommandType.Text;
						command.CommandText	= string.Format(strDeleteOnKORefusedDispatcher, defaultSchema);
						command.Parameters.AddWithValue(strID, refused[0]);
						command.Parameters.AddWithValue(strActivityId, refused[1]);
						command.Parameters.AddWithValue(strCampaignId, refused[2]);
						command.Parameters.AddWithValue(strQueueID, refused[3]);
						SqlParameter paramQueue = command.Parameters.AddWithValue(strQueue, refused[4]);
						command.Parameters.AddWithValue(strQueueByLang, refused[5]);
						SqlParameter paramCustomerId = command.Parameters.AddWithValue(strCustomerId, refused[6]);
						SqlParameter paramContactListId = command.Parameters.AddWithValue(strContactListId, refused[7]);
						SqlParameter paramInzStatus = command.Parameters.AddWithValue(strParamInzStatus, int.Parse(refused[8]));

						try
						{
							int returnCode		= command.ExecuteNonQuery();
						}
						catch (Exception ex)
						{
							BaseApplication.Monitoring.Log(ex);
						}

						command.Dispose();
					}
				}
				finally
				{
					// Closes the reader when an exception left before the explicit Close above.
					if (!reader.IsClosed)
						reader.Close();
				}
			}
			finally
			{
				connection.Close();
			}
		}

		/// <summary>
		/// Prepares the application database unless offline mode is set, then opens admin access
		/// when a DispatcherConnection setting exists. The database step connects with design
		/// credentials and creates the database if sysdatabases lacks it. It then creates the
		/// default roles, informs the management add-on about a new database, and creates each
		/// missing table, procedure, trigger and object, each behind its own existence check, so a
		/// second run only creates what is missing. An exception there leaves Load after the
		/// connection is closed.
		/// </summary>
		public override bool Load(string appID, IApplicationDefinition appDefinition)
		{
			if (base.Load(appID, appDefinition))
			{
				m_Definition				= appDefinition;
				DBConnectionProperties db	= DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, appDefinition, "DBConnection");

				// Only the text True, in any case, turns offline mode on. In that mode no database
				// work is done here.
				if (bool.TrueString.Equals(appDefinition.Settings ["OfflineMode"], StringComparison.OrdinalIgnoreCase))
				{
					BaseApplication.Monitoring.Log("L'application Belnolia MailController démarre en mode offline.", MonitoringLevel.Minor);
					m_bOfflineMode			= true;
				}

				if (!m_bOfflineMode)
				{
					SqlConnection connection	= db.CreateDesignConnection();

					if (! string.IsNullOrWhiteSpace(connection.Database))
					{
						m_DefaultDatabase		= connection.Database;
					}

					// If opening with the configured catalog fails, for example because the
					// database does not exist yet, the connection is retried without an initial
					// catalog. A second failure leaves Load with the exception.
					try
					{
						connection.MonitorConnection();
						connection.Open();
					}
					catch (SqlException)
					{
						connection.ConnectionString = db.GetDesignConnectionStringNoInitialCatalog();
						connection.MonitorConnection();
						connection.Open();
					}

					object					databaseExists = null;

					try
					{
						SqlCommand				command = connection.CreateCommand();
						// Parameterised lookup by name. A null or DBNull result means the database
						// is missing.
						command.CommandText	= "SELECT dbid FROM sysdatabases WHERE name = @name";
						command.Parameters.AddWithValue("@name", m_DefaultDatabase);
						command.CommandType	=  CommandType.Text;
						databaseExists		= command.ExecuteScalar();
						command.Dispose();
				
						if (databaseExists == null || databaseExists == DBNull.Value)
						{
							command				= connection.CreateCommand();
							// Identifiers cannot be parameterised, so the name is bracket-quoted
							// with ']' doubled: "a]b" becomes "[a]]b]".
							command.CommandText	= "CREATE DATABASE [" + m_DefaultDatabase.Replace("]", "]]") + "] COLLATE SQL_Latin1_General_CP1_CI_AS"; 
							command.CommandType	=  CommandType.Text;
							int created			= command.ExecuteNonQuery();
							command.Dispose();
						}

						// Everything below runs in the target database, including the default
						// roles.
						connection.ChangeDatabase(m_DefaultDatabase);
						DataManager.CreateDefaultRoles(connection);

						object returnValue;
						int count;

						// The add-on is told only about a database created just now. Its failures
						// are logged and do not stop Load.
						if (databaseExists == null || databaseExists == DBNull.Value)
						{
							if (m_DomainSettings.DbManagementAddon != null)
							{
								try
								{
									m_DomainSettings.DbManagementAddon.DatabaseCreated(connection, DatabasePurpose.Main);
								} 
								catch (Exception ex)
								{
									BaseApplication.Monitoring.Log(ex.ToString(), Itkm.ExternalAssert);
								}
							}
						}

						// Table checks return null or DBNull when the table is missing. The
						// procedure and object checks below return a count, where 0 means missing.
						command				= connection.CreateCommand();
						command.CommandText	= strCheckActivityHistoryTable;
						command.CommandType	= CommandType.Text;
						returnValue			= command.ExecuteScalar();
						command.Dispose();
				
						if (returnValue == null || returnValue == DBNull.Value)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateActivityHistoryTable;
							command.CommandType	= CommandType.Text;
							int success		= command.ExecuteNonQuery();
							// New tables get the same grants: insert for Public_U1, all for
							// Scheduler_C1, and select, update and delete for Queue_C2.
							DataManager.GrantPermissions(connection, "dbo", DbRole.Public_U1, 				DbPermission.Insert);
							DataManager.GrantPermissions(connection, "dbo", DbRole.Scheduler_C1,			DbPermission.All);
							DataManager.GrantPermissions(connection, "dbo", DbRole.Queue_C2, 				DbPermission.Select | DbPermission.Update | DbPermission.Delete);
							command.Dispose();
							command				= connection.CreateCommand();
							command.CommandText	= strActivityHistoryProperty1;
							command.CommandType	= CommandType.Text;
							success				= command.ExecuteNonQuery();
							command.Dispose();
							command				= connection.CreateCommand();
							command.CommandText	= strActivityHistoryProperty2;
							command.CommandType	= CommandType.Text;
							success				= command.ExecuteNonQuery();
							command.Dispose();
							command				= connection.CreateCommand();
							command.CommandText	= strActivityHistoryProperty3;
							command.CommandType	= CommandType.Text;
							success				= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckDispatcherContactTable;
						command.CommandType	= CommandType.Text;
						returnValue			= command.ExecuteScalar();
						command.Dispose();
				
						if (returnValue == null || returnValue == DBNull.Value)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateDispatcherContactTable;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							DataManager.GrantPermissions(connection, strMailSchema,	DbRole.Public_U1,				DbPermission.Insert);
							DataManager.GrantPermissions(connection, strMailSchema,	DbRole.Scheduler_C1,			DbPermission.All);
							DataManager.GrantPermissions(connection, strMailSchema,	DbRole.Queue_C2,				DbPermission.Select | DbPermission.Update | DbPermission.Delete);
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckInternalTransferTable;
						command.CommandType	= CommandType.Text;
						returnValue			= command.ExecuteScalar();
						command.Dispose();
				
						if (returnValue == null || returnValue == DBNull.Value)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateInternalTransferTable;
							command.CommandType	= CommandType.Text;
							command.ExecuteNonQuery();
							DataManager.GrantPermissions(connection, strTransferSchema, DbRole.Public_U1,				DbPermission.Insert);
							DataManager.GrantPermissions(connection, strTransferSchema, DbRole.Scheduler_C1,			DbPermission.All);
							DataManager.GrantPermissions(connection, strTransferSchema, DbRole.Queue_C2,				DbPermission.Select | DbPermission.Update | DbPermission.Delete);
							command.Dispose();
							command				= connection.CreateCommand();
							command.CommandText	= strInternalTransferProperty;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckProcAddActivity;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateProcAddActivity;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command.CommandText	= strCheckProcDispatcher;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateProcDispatcher;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckProcGetMailInfos;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateProcGetMailInfos;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckProcResetAgent;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateProcResetAgent;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckTriggerRemoveDeleted;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateTriggerRemoveDeleted;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckObject06;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateObject06;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckObject07;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateObject07;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckObject08;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateObject08;
							command.CommandType	= CommandType.Text;
							command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckObject09;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateObject09;
							command.CommandType	= CommandType.Text;
							int success			= command.ExecuteNonQuery();
							command.Dispose();
						}

						command				= connection.CreateCommand();
						command.CommandText	= strCheckObject10;
						command.CommandType	= CommandType.Text;
						count				= (int) command.ExecuteScalar();
						command.Dispose();

						if (count == 0)
						{
							command				= connection.CreateCommand();
							command.CommandText	= strCreateObject10;
							command.CommandType	= CommandType.Text;
							command.ExecuteNonQuery();
							command.Dispose();
						}
					}
					finally
					{
						// Runs even on failure. For a newly created database, the connection is
						// then verified with a 10000 timeout, and a failure is only logged.
						connection.Close();

						if (databaseExists == null || databaseExists == DBNull.Value)
						{
							if (!db.VerifyConnection(10000))
							{
								BaseApplication.Monitoring.Log("Erreur de connexion SQL. Vérifie : la chaîne de connexion, les permissions de l'utilisateur, l'IP du serveur SQL...", strLogKey);
							}
						}
					}
				}

				// Admin access is opened here only when its own connection is configured.
				// Otherwise Start takes the domain's shared instance.
				if (appDefinition.Settings[@"DispatcherConnection"] != null)
				{
					BaseApplication.Monitoring.Log("Connecting dispatcher data connections", MonitoringLevel.Minor);
					m_AdminAccess			= new AdminAccess(DBConnectionHelper.GetDBConnectionProperties(m_DomainSettings, m_Definition, "DispatcherConnection"));
					m_AdminAccess.Start(true, false);
				}

				BaseApplication.Monitoring.Log("Connections are Connected close to  I/O completion port");

				return true;
			}

			return false;
		}

		/// <summary>
		/// Loop of the polling thread. Each tick waits 1000/(providers+1)+100, which is 350 with
		/// three providers and 1100 with none, and lets one provider poll in name order. After the
		/// last provider, one tick polls nothing and resets the index, so three providers cycle p0,
		/// p1, p2, none. Every fifth tick also runs PollMailBoxes. The loop ends once Wait returns
		/// false, and exceptions are logged per tick.
		/// </summary>
		private void PollThreadProc (ControlledThread controlledThread)
		{
			int index				= 0;
			int ticker				= 0;

			while (controlledThread.Wait(1000 / (m_Providers.Count + 1) + 100))
			{
				try
				{
					IMailProvider provider	= null;

					ticker ++;

					using (Exclusive.Lock(m_Providers))
					{
						// The index is checked under the lock, so providers removed since the last
						// tick make it wrap to 0 instead of reading past the end.
						if (index >= m_Providers.Count)
						{
							index			= 0;
						}
						else
						{
							provider		= m_Providers.Values[index];
							index ++;
						}
					}

					if (provider != null)
						provider.Poll();

					if (ticker % 5 == 0)
					{
						PollMailBoxes();
					}
				}
				catch (Exception exception)
				{
					BaseApplication.Monitoring.Log(exception);
				}
			}
		}

		/// <summary>
		/// Wires the application to the dispatcher and starts its threads. It relies on Load having
		/// set m_Definition and, when configured, m_AdminAccess. The dispatcher client and admin
		/// access must exist before ApplicationSettings_Changed runs, because that method publishes
		/// provider entries and reattaches activity accounts. That call must also come before the
		/// cleanup SQL, which uses the connection it sets. In offline mode no triggers, queue
		/// thread or polling thread are created.
		/// </summary>
		public override bool Start()
		{
			string strDbo		= "dbo";

			if (base.Start())
			{
				m_Dispatcher				= new DispatcherClient(Domain["dispatcher"] as IDispatcher, DispatcherItemTypes.Contact | DispatcherItemTypes.Agent, DispatcherEventTypes.All, DispatcherDataModes.Cache);

				if (m_Dispatcher == null)
				{
					BaseApplication.Monitoring.Log("Cannot talk to dispatcher");
					return false;
				}

				try
				{
					// Ensures both service items exist; any failure to add either one is ignored.
					m_Dispatcher.AddItem(DispatcherItemTypes.Service, Belnolia.Links.Mail.MailConstants.DispatcherEmailProviders);
				}
				catch
				{
					// Ignore
				}

				try
				{
					bool added = m_Dispatcher.AddItem(DispatcherItemTypes.Service, DispatcherWellKnown.Service.WellKnown.Pop3.ServiceId);
				}
				catch
				{
					// Ignore
				}

				if (m_AdminAccess == null)
				{
					BaseApplication.Monitoring.Log(strAdminAccessFromDomainLog, MonitoringLevel.Minor);

					// The domain's instance is read under a lock on the current AppDomain.
					lock (AppDomain.CurrentDomain)
					{
						m_AdminAccess		= Domain["adminAccess"] as AdminAccess;
					}

					if (m_AdminAccess == null)
					{
						BaseApplication.Monitoring.Log(strAdminAccessMissingLog);
						return false;
					}
				}

				if (m_Definition is BaseSettings)
				{
					(m_Definition as BaseSettings).SettingsAdded	+= ApplicationSettings_Changed;
					(m_Definition as BaseSettings).SettingsChanged	+= ApplicationSettings_Changed;
					(m_Definition as BaseSettings).SettingsRemoved	+= ApplicationSettings_Changed;
					// Applied once now, because the subscriptions above only react to later
					// changes.
					ApplicationSettings_Changed(m_Definition as BaseSettings);
				}

				if (this.m_bOfflineMode == false)
				{
					m_AdminAccess.InboundActivityAddedEvent					+= m_AdminAccess_InboundActivityAddedEvent;
					m_AdminAccess.InboundActivityDeletedEvent				+= m_AdminAccess_InboundActivityDeletedEvent;
					m_AdminAccess.InboundActivityUpdatedEvent				+= m_AdminAccess_InboundActivityUpdatedEvent;

					// The queue thread must exist before the triggers are registered, because
					// every handler enqueues into it.
					m_ToDispatcher				= new QueueProcessingThread(Dispatcher_Event_QueueProc, "SQL_QUEUE_PROCESSOR").Start();

					m_Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Contact, strTriggerContactUpdated, this.Dispatcher_Event_ContactUpdated);
					m_Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Contact, strTriggerContactReconsidered, this.Dispatcher_Event_ContactReconsidered);
					m_Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Contact, strTriggerContactDisconnected, this.Dispatcher_Event_EmployeeDisconnected);
					m_Dispatcher.RegisterTriggerTarget(strTriggerEmployeeAvailable, this.Dispatcher_Event_EmployeeAvailable);
					m_Dispatcher.RegisterTriggerTarget(strTriggerConsultEnded, this.Dispatcher_Event_ConsultEnded);
					m_Dispatcher.RegisterTriggerTarget(strTriggerContactStopped, this.Dispatcher_Event_ContactDisconnected);
					m_Dispatcher.RegisterTriggerTarget(strTriggerTransferRequest, this.Dispatcher_Event_TransferEmail);
					m_Dispatcher.RegisterTriggerTarget(strTriggerForwardRequest, this.Dispatcher_Event_ForwardRequest);

					// Clean up stupid stuff !
					SqlConnection dbConnection	= m_DBConnection.CreateConnection();
					// The startup cleanup runs the strCleanup statement in dbo and logs how many
					// rows it removed. An error here makes Start fail with the exception.
					dbConnection.MonitorConnection();
					dbConnection.Open();

					try
					{
						SqlCommand command		= dbConnection.CreateCommand();
						command.CommandText		= string.Format(strCleanup, strDbo);
						command.CommandType		= CommandType.Text;

						int removeCount			= command.ExecuteNonQuery();

						if (removeCount > 0)
						{
							BaseApplication.Monitoring.Log(string.Format("{0} mails ont été supprimés de la table dispatcher.", removeCount));
						}
					}
					finally
					{
						dbConnection.Close();
					}

					// Polling starts last, after providers, triggers and cleanup are in place.
					m_PollingThread				= new ControlledThread(PollThreadProc, "MailPollingThread", ThreadPriority.BelowNormal).Start();
				}

				BaseApplication.Monitoring.Log("Connections are Connected close to I/O completion port");

				return true;
			}

			return false;
		}

		/// <summary>
		/// The old and new activity are passed so that the account moves from one to the other.
		/// Deletions pass null for now, and additions pass null for before.
		/// </summary>
		void m_AdminAccess_InboundActivityUpdatedEvent(InboundActivity before, InboundActivity now)
		{
			AssignProviderConfig(before, now);
		}

		void m_AdminAccess_InboundActivityDeletedEvent(InboundActivity activity)
		{
			AssignProviderConfig(activity, null);
		}

		void m_AdminAccess_InboundActivityAddedEvent(InboundActivity activity)
		{
			AssignProviderConfig(null, activity);
		}

		/// <summary>
		/// Stops only the polling thread, waiting up to 10000 for it. Providers, triggers and the
		/// queue thread are left as they are.
		/// </summary>
		public override bool Unload()
		{
			if (base.Unload())
			{
				if (m_PollingThread != null)
				{
					m_PollingThread.Stop(10000);
				}

				m_PollingThread = null;

				BaseApplication.Monitoring.Log("Mail Controller application has been shutdown");
				return true;
			}

			return false;
		}

		/// <summary>
		/// HTTP entry point. A request without a query is mapped from its path: the third segment
		/// names a task command and the fourth its item id. Any other path returns an HTML status
		/// page made of each provider's own dump. A query string is parsed into lowercased keys
		/// with unescaped values. The cmd argument then selects a branch; most branches open their
		/// own connection, look up by item id and answer with text, a file or a bare status through
		/// Reject. Exceptions in a branch are logged and answered with 404 and the message.
		/// </summary>
		public override void ProcessRequest(IHttpRequest request)
		{
			string defaultSchema									= "dbo";
			SortedDictionary<string, string>	arguments		= new SortedDictionary<string, string>();

			if (string.IsNullOrEmpty(request.Url.Query))
			{
				string locationReq = "";
				// For "/a/b/c" the segments are "/", "a/", "b/" and "c". More than three are
				// needed, so "b" selects the command and "c" becomes the item id.
				if (request.Url.Segments.Length > 3)
					locationReq = request.Url.Segments[2].Trim('/');

				if (locationReq.Equals(strPrmdtaTask, StringComparison.OrdinalIgnoreCase))
				{
					arguments.Add(strCmd, strCmdGetEMLMetadata);
					arguments.Add(strParamItemId, request.Url.Segments[3].Trim('/'));
				}
				else if (locationReq.Equals(strEmlcntTask, StringComparison.OrdinalIgnoreCase))
				{
					arguments.Add(strCmd, strCmdGetEMLContents);
					arguments.Add(strParamItemId, request.Url.Segments[3].Trim('/'));
				}
				else if (locationReq.Equals(strCmdGetPolledData, StringComparison.OrdinalIgnoreCase))
				{
					arguments.Add(strCmd, strCmdGetPolledData);
					arguments.Add(strParamItemId, request.Url.Segments[3].Trim('/'));
				}
				else
				{
					StringBuilder sb			= new StringBuilder(500);

					#region Output the statistics table
					sb.AppendLine(@"<!doctype html public ""-//w3c//dtd html 4.0 transitional//en"">");
					sb.AppendFormat(@"<html class=""Email"" type=""{0}"">", GetType().AssemblyQualifiedName);
					sb.AppendLine();
					#endregion
					
					// Provider dumps are written under the provider lock, so the list cannot
					// change in the middle of the page.
					using (Exclusive.Lock (m_Providers))
					{
						#region Dump the monitoring vector
						foreach (string name in m_Providers.Keys)
						{
							IMailProvider provider = m_Providers [name];

							sb.AppendLine("	<table class=\"Email\">");
							sb.AppendFormat("		<tr name=\"{0}\" type=\"{1}\">", name, provider.GetType().AssemblyQualifiedName); sb.AppendLine();
							sb.AppendLine(@"			<td valign=""top"">");
							provider.DumpHtmlStatus(sb);
							sb.AppendLine(@"			</td>");
							sb.AppendLine("		</tr>\r\n	</table>");
						}
						#endregion
					}

					sb.AppendLine("</html>");
					request.Response.SendText(sb.ToString(), "text/html");
					return;
				}
			}
			else
			{
				// "cmd=x&id=a%20b" yields cmd "x" and id "a b". Each pair must contain '=' and
				// keys must be unique after lowercasing, or parsing throws before the guarded
				// block.
				foreach (string arg in request.Url.Query.Substring(1).Split(s_QuerySeparators, StringSplitOptions.RemoveEmptyEntries))
				{
					string [] vals = arg.Split(s_ValueSeparators, 2);
					
					// Keys are lowercased and the dictionary compares ordinally, so lookups match
					// only lowercase name constants.
					arguments.Add(vals [0].ToLowerInvariant(), GlobalObject.unescape(vals [1]));
				}
			}

			if (!arguments.ContainsKey(strCmd))
			{
				request.Reject (404, "No command specified");
				return;
			}

			// Every command reply carries Date, Accept-Ranges and Last-Modified headers, with both
			// dates set to the current time.
			DateTime now			= DateTime.Now;
			string nowDt			= now.ToString("R");
			request.Response.Headers.Add("Date", nowDt);
			request.Response.Headers.Add("Accept-Ranges", "bytes");
			request.Response.Headers.Add("Last-Modified", nowDt);

			try
			{
				string cmd			= arguments[strCmd];

				// An empty command is treated as a request for the stored EML path.
				if (cmd.Equals("") || cmd.Equals(strCmdGetEMLPath, StringComparison.OrdinalIgnoreCase))
				{
					if (!arguments.ContainsKey(strParamItemId))
					{
						request.Reject(404);
						return;
					}

					SqlConnection connection	= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();

					try
					{
						SqlCommand command			= connection.CreateCommand();
						command.CommandText			= string.Format(strGetFileEML, defaultSchema);
						command.CommandType			= CommandType.Text;
						SqlParameter paramID		= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
						string emlpath				= command.ExecuteScalar() as string;

						request.Response.SendText(emlpath, "text/plain");
					}
					finally
					{
						connection.Close();
					}
				}
				else if (cmd.Equals(strCmdGetEMLContents, StringComparison.OrdinalIgnoreCase))
				{
					if (!arguments.ContainsKey(strParamItemId))
					{
						request.Reject(404);
						return;
					}

					SqlConnection connection	= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();

					try
					{
						SqlCommand command			= connection.CreateCommand();
						command.CommandText			= string.Format(strGetEMLContent, defaultSchema);
						command.CommandType			= CommandType.Text;
						command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
						string emlContent			= command.ExecuteScalar() as string;

						// With no stored content, the EML file text is wrapped in the HTML header:
						// the start marker is removed and end markers become the new-line marker.
						if (string.IsNullOrEmpty(emlContent))
						{
							command.Dispose();
							command					= connection.CreateCommand();
							command.CommandText		= string.Format(strGetFileEML, defaultSchema);
							command.CommandType		= CommandType.Text;
							command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));

							string header			= strEmlContentHeader;
							string text				= command.ExecuteScalar() as string ?? "";

							emlContent				= string.Concat(header, text.Replace(strHtmlStart, "").Replace(strHtmlEnd, strHtmlNewLine), "</html>");
						}

						request.Response.SendText(emlContent, "text/html");
					}
					finally
					{
						connection.Close();
					}
				}
				else if (cmd.Equals(strCmdGetPolledData, StringComparison.OrdinalIgnoreCase))
				{
					if (!arguments.ContainsKey(strParamItemId))
					{
						request.Reject(404);
						return;
					}

					SqlConnection connection				= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();

					try
					{
						SqlCommand command						= connection.CreateCommand();
						command.CommandText						= string.Format(strGetPolledDataInbound, defaultSchema);
						command.CommandType						= CommandType.Text;
						command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));

						SqlDataReader reader					= command.ExecuteReader();

						try
						{
							if (reader.Read())
							{
								StringBuilder sb				= new StringBuilder(500);
								int n							= 0;

								while (n < reader.FieldCount)
								{
									// Sends every column as a "Name=escaped value" line, except
									// columns ending with the content name, starting with the
									// upload command name, or equal to the dispatcher context.
									if (!reader.GetName(n).EndsWith(strEmlcntTask, StringComparison.OrdinalIgnoreCase) && !reader.GetName(n).StartsWith(strCmdFileUpload, StringComparison.OrdinalIgnoreCase) && !reader.GetName(n).Equals(strDispatcherContext, StringComparison.OrdinalIgnoreCase))
									{
										sb.Append(reader.GetName(n)).Append('=');

										if (reader[n] != null)
											sb.Append(GlobalObject.escape(reader[n].ToString()));

										sb.AppendLine();
									}

									n ++;
								}

								reader.Close();
								command.Dispose();
								command							= connection.CreateCommand();
								command.CommandText				= string.Format(strGetPollDataOutbound, strMailSchema);
								command.CommandType				= CommandType.Text;
								SqlParameter paramID			= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
								reader							= command.ExecuteReader();

								// Then adds one line per attachment: the prefix, then id, escaped
								// name, escaped location and size, separated by the field
								// separator.
								while (reader.Read())
								{
									sb.Append(strAttachmentLinePrefix);
									sb.Append(reader["id"].ToString()).Append(strFieldSeparator).Append(GlobalObject.escape(reader["Name"].ToString())).Append(strFieldSeparator).Append(GlobalObject.escape(reader["Location"].ToString())).Append(strFieldSeparator).Append(reader[strColumnSize].ToString());
									sb.AppendLine();
								}

								request.Response.SendText(sb.ToString(), "text/plain");
							}
							else
							{
								request.Reject(404, "Contact not found.");
							}
						}
						finally
						{
							if (!reader.IsClosed)
								reader.Close();
						}
					}
					finally
					{
						connection.Close();
					}
				}
				else if (cmd.Equals(strCmdGetParameters, StringComparison.OrdinalIgnoreCase))
				{
					if (!arguments.ContainsKey(strParamItemId))
					{
						request.Reject(404);
						return;
					}

					SqlConnection connection			= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();
					string replyString					= null;
					string replyParameters				= null;

					try
					{
						SqlCommand command					= connection.CreateCommand();
						command.CommandText					= string.Format(strGetMailInfos, defaultSchema);
						command.CommandType					= CommandType.Text;
						SqlParameter paramID				= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
						SqlDataReader reader				= command.ExecuteReader();

						if (reader.Read())
						{
							replyString				= reader["XmlData"] as string;
							replyParameters			= reader["InputParameters"] as string;

							// Without stored reply data, a reply is composed from a template:
							// Response.html in a folder named after the campaign id, relative to
							// the working directory, or else the built-in page. Placeholders {0}
							// to {10} are call time, from, to, subject, body, then the agent's
							// account, last name, first name, short display text, description and
							// display text. The built-in page uses only {7}.
							if (string.IsNullOrEmpty(replyString))
							{
								// The agent id comes from the contact's dispatcher data. If that
								// data is missing, this access throws and the request is answered
								// with 404.
								object [] props			= m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, arguments [strParamItemId], new string [] { strContactAgentId });
								Agent agent				= m_AdminAccess.GetAgent(props [0].ToString());
								string replyStringFile	= @"<html xmlns=""http://www.w3.org/1999/xhtml"" lang=""fr-BE"" gen=""Belnolia - 2.1"" ><head lang=""fr-BE"" gen=""Belnolia - 2.1""><meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"" lang=""fr-BE"" gen=""Belnolia - 2.1"" /></head><body lang=""fr-BE"" gen=""Belnolia - 2.1"" >{7}</body></html>";

								try
								{
									replyStringFile		= File.ReadAllText(string.Concat(reader ["CampaignId"].ToString(), "\\Response.html"));
								}
								catch
								{}

								string body;

								// The HTML body wins. Otherwise the text body is HTML-encoded, its
								// start markers removed and its end markers turned into breaks.
								if (!(reader ["HtmlBody"] is DBNull) && !string.IsNullOrEmpty(reader ["HtmlBody"].ToString()))
									body				= reader ["HtmlBody"].ToString();
								else
									body				= HttpUtility.HtmlEncode(reader ["TextBody"].ToString()).Replace(strHtmlStart, "").Replace(strHtmlEnd, strHtmlBreak);

								replyString		= string.Format(replyStringFile, 
									reader ["CallTime"].ToString(),
									HttpUtility.HtmlEncode(reader ["From"].ToString()),
									HttpUtility.HtmlEncode(reader ["To"].ToString()),
									HttpUtility.HtmlEncode(reader ["Subject"].ToString()),
									body,
									agent== null?"":agent.Account, 
									agent== null?"":agent.LastName,
									agent== null?"":agent.FirstName,
									agent== null?"":agent.ShortDisplayText,
									agent== null?"":agent.Description,
									agent== null?"":agent.DisplayText
									);
							}
						}

						reader.Close();

						// InputParameters is a comma list of ids. Ids found in the database become
						// "id=escaped name", and the others stay bare. For "a,b" with a named "x
						// y", the reply starts "a=x%20y,b&" followed by the reply text.
						if (!string.IsNullOrEmpty(replyParameters))
						{
							SortedList<string, string>	names	= new SortedList<string, string>();
							string[] inputParametersNames		= replyParameters.Split(',');

							if ((inputParametersNames.Length > 0) && (inputParametersNames [0].Length > 0))
							{
								command.Dispose();
								command					= connection.CreateCommand();
								command.CommandText		= string.Format(strGetMailInputParameters, strMailSchema, string.Join(@""",""", inputParametersNames));
								command.CommandType		= CommandType.Text;
								SqlParameter paramInputID	= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));

								reader					= command.ExecuteReader();

								try
								{
									while (reader.Read())
										names.Add(reader["id"].ToString(), reader["Name"].ToString());
								}
								finally
								{
									if (!reader.IsClosed)
										reader.Close();
								}
							}

							for (int i = 0; i < inputParametersNames.Length; i++)
							{
								if (names.ContainsKey(inputParametersNames [i]))	
									inputParametersNames [i] = string.Concat(inputParametersNames [i], "=", GlobalObject.escape(names [inputParametersNames [i]]));
							}

							replyParameters			= string.Join(",", inputParametersNames);
						}

						request.Response.SendText(string.Concat(replyParameters, "&", replyString), "text/html");
					}
					finally
					{
						connection.Close();
					}
				}
				else if (cmd.Equals(strCmdGetQuote, StringComparison.OrdinalIgnoreCase))
				{
					if (!arguments.ContainsKey(strParamItemId))
					{
						request.Reject(404);
						return;
					}

					SqlConnection connection	= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();

					try
					{
						SqlCommand command			= connection.CreateCommand();
						command.CommandText			= string.Format(strGetQuote, defaultSchema);
						command.CommandType			= CommandType.Text;
						command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
						string quote				= command.ExecuteScalar() as string;

						// Without a stored quote, one is built from the original mail: header,
						// call time, from, subject and the encoded text body with end markers
						// turned into breaks.
						if (string.IsNullOrEmpty(quote))
						{
							command.Dispose();
							command					= connection.CreateCommand();
							command.CommandText		= string.Format(strGetQuoteSource, defaultSchema);
							command.CommandType		= CommandType.Text;
							SqlParameter paramID	= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
							SqlDataReader reader	= command.ExecuteReader();

							try
							{
								if (reader.Read())
								{
									quote			= string.Concat(new string [] { strQuoteHeader, reader ["CallTime"].ToString(), strQuoteFrom, HttpUtility.HtmlEncode(reader ["From"].ToString()), strQuoteSubject, HttpUtility.HtmlEncode(reader ["Subject"].ToString()), strQuoteBody, HttpUtility.HtmlEncode(reader ["TextBody"].ToString()).Replace(strHtmlEnd, strHtmlBreak) });
								}
							}
							finally
							{
								if (!reader.IsClosed)
									reader.Close();
							}
						}

						request.Response.SendText(quote, "text/html");
					}
					finally
					{
						connection.Close();
					}
				}
				else if (cmd.Equals(strCmdGetEMLMetadata, StringComparison.OrdinalIgnoreCase))
				{
					if (!arguments.ContainsKey(strParamItemId))
					{
						request.Reject(404);
						return;
					}

					SqlConnection connection	= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();

					try
					{
						SqlCommand command			= connection.CreateCommand();
						command.CommandText			= string.Format(strGetFile, strMailSchema);
						command.CommandType			= CommandType.Text;
						// The item id is matched as an attachment id. The file is sent with its
						// Location in the MMDCI header, and nothing is sent when no row matches.
						SqlParameter paramID		= command.Parameters.Add(new SqlParameter(strParamAttachmentId, arguments [strParamItemId]));

						SqlDataReader reader		= command.ExecuteReader();

						try
						{
							if (reader.Read())
							{
								request.Response.Headers.Add("MMDCI", reader["Location"].ToString());
								request.Response.SendFile(reader["Path"].ToString());
							}
						}
						finally
						{
							if (!reader.IsClosed)
								reader.Close();
						}
					}
					finally
					{
						connection.Close();
					}
				}
				else if (cmd.Equals(strCmdFileAttach, StringComparison.OrdinalIgnoreCase))
				{
					// POST stores the body, read as UTF-8, as the item's attachment path list;
					// exactly one updated row answers 200, and anything else 400. Other verbs
					// return the stored value, or an empty 200 when there is none.
					if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
					{
						// The body must arrive within 5000, otherwise the answer is 400.
						if (!request.WaitForCompletion(5000)|| request.RawData == null)
						{
							request.Reject(400);
							return;
						}

						if (!arguments.ContainsKey(strParamItemId))
						{
							request.Reject(404);
							return;
						}

						string path				= Encoding.UTF8.GetString(request.RawData);
						SqlConnection connection= m_DBConnection.CreateConnection();
						connection.MonitorConnection();
						connection.Open();

						try
						{
							SqlCommand command		= connection.CreateCommand();
							command.CommandText		= string.Format(strSetAttachmentPath, defaultSchema);
							command.CommandType		= CommandType.Text;
							SqlParameter cmd1Param	= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
							SqlParameter cmd2Param	= command.Parameters.Add(new SqlParameter(strParamFiles, path));

							if (command.ExecuteNonQuery() != 1)
								request.Reject(400);
							else
								request.Reject(200);
						}
						finally
						{
							connection.Close();
						}
					}
					else
					{
						SqlConnection connection		= m_DBConnection.CreateConnection();
						connection.MonitorConnection();
						connection.Open();

						try
						{
							SqlCommand command			= connection.CreateCommand();
							command.CommandText			= string.Format(strGetAttachment, defaultSchema);
							command.CommandType			= CommandType.Text;
							SqlParameter paramID		= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));

							object returnable			= command.ExecuteScalar();

							if (returnable == null || returnable is DBNull)
							{
								request.Reject(200);
							}
							else
							{ 
								request.Response.SendText(returnable.ToString());
							}
						}
						finally
						{
							connection.Close();
						}
					}
				}
				else if (cmd.Equals(strCmdAppendAttachment, StringComparison.OrdinalIgnoreCase))
				{
					if (!request.WaitForCompletion(5000)|| request.RawData == null)
					{
						request.Reject(400);
						return;
					}

					if (!arguments.ContainsKey(strParamItemId))
					{
						request.Reject(404);
						return;
					}

					string path					= Encoding.UTF8.GetString(request.RawData);
					SqlConnection connection	= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();

					try
					{
						// The body has the form "checksum&path", so "abc&C:\f.pdf" gives checksum
						// "abc" and path "C:\f.pdf". Without '&', the whole body is the path and
						// the checksum is empty.
						int returnedCheckSum	= path.IndexOf("&");
						string checkSum			= "";

						if (returnedCheckSum >= 0)
						{
							checkSum			= path.Substring(0, returnedCheckSum);
							path				= path.Substring(returnedCheckSum + 1);
						}

						SqlCommand command		= connection.CreateCommand();
						command.CommandText		= string.Format(strAppendAttachment, defaultSchema);
						command.CommandType		= CommandType.Text;
						SqlParameter insertParamID	= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
						SqlParameter insertParamFile	= command.Parameters.Add(new SqlParameter(strParamFile, path));
						SqlParameter insertCheckSum	= command.Parameters.Add(new SqlParameter(strParamCheckSum, checkSum));

						if (command.ExecuteNonQuery() != 1)
							request.Reject(400);
						else
							request.Reject(200);
					}
					finally
					{
						connection.Close();
					}
				}
				else if (cmd.Equals(strCmdFileUpload, StringComparison.OrdinalIgnoreCase))
				{
					if (!request.WaitForCompletion(5000)|| request.RawData == null)
					{
						request.Reject(400);
						return;
					}

					if (!arguments.ContainsKey(strParamItemId))
					{
						request.Reject(404);
						return;
					}

					string targetFile		= Encoding.UTF8.GetString(request.RawData);
					SqlConnection connection= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();

					try
					{
						SqlCommand command			= connection.CreateCommand();
						command.CommandText			= string.Format(strMmdUploadFile, defaultSchema);
						command.CommandType			= CommandType.Text;
						command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
						SqlParameter cmdParamPath	= command.Parameters.Add(new SqlParameter(strParamFile, targetFile));

						if (command.ExecuteNonQuery() != 1)
							request.Reject(400);
						else
							request.Reject(200);
					}
					finally
					{
						connection.Close();
					}
				}
				else if (cmd.Equals(strCmdInjectMail, StringComparison.OrdinalIgnoreCase))
				{
					// Builds a mail from the from, to, subject and content arguments and stores it
					// through Provider_MailItemAdded, using the recipient's context or an injected
					// one. Values were already unescaped during parsing and are unescaped again
					// here. The text and HTML bodies both take the same argument. The reply is the
					// same whether or not injection ran, and a missing argument throws and is
					// answered with 404.
					if (!arguments.ContainsKey(strParamNoInjection))
					{
						IMailContext mailContext		= GetMailContext(new BaseMailAddress(arguments [strArgTo]).Address) ?? new InjectedMailContext();
						BaseMailItem mailItem			= new BaseMailItem(mailContext);
						BaseMailAddress fromAddress		= new BaseMailAddress();
						BaseMailAddress toAddress		= new BaseMailAddress();

						fromAddress.FullName			= arguments [strArgFrom];
						toAddress.FullName				= arguments [strArgTo];
						mailItem.From					= fromAddress;
						mailItem.To.Add(toAddress);
						mailItem.Subject				= GlobalObject.unescape(arguments [strArgSubject]);
						mailItem.TextBody				= GlobalObject.unescape(arguments [strEmlcntTask]);
						mailItem.HtmlBody				= GlobalObject.unescape(arguments [strEmlcntTask]);
						mailItem.SendTime				= DateTime.Now;

						Provider_MailItemAdded(mailContext, mailItem);
					}

					request.Response.SendText(strInjectMailReply);
				}
				else if (cmd.Equals(strCmdEmailControllerDebugOn, StringComparison.OrdinalIgnoreCase))
				{
					// With an item id, only the provider of that name is switched; otherwise every
					// loaded provider is.
					if (arguments.ContainsKey(strParamItemId))
					{
						lock (m_Providers)
						{
							if (m_Providers.ContainsKey(arguments [strParamItemId]))
							{
								m_Providers[arguments [strParamItemId]].Debug = true;
							}
						}
					}
					else
					{
						foreach (IMailProvider p in m_Providers.Values)
							p.Debug	= true;
					}

					request.Reject(200);
				}
				else if (cmd.Equals(strCmdEmailControllerDebugOff, StringComparison.OrdinalIgnoreCase))
				{
					if (arguments.ContainsKey(strParamItemId))
					{
						lock (m_Providers)
						{
							if (m_Providers.ContainsKey(arguments [strParamItemId]))
							{
								m_Providers[arguments [strParamItemId]].Debug	= false;
							}
						}
					}
					else
					{
						foreach (IMailProvider p in m_Providers.Values)
							p.Debug	= false;
					}
					request.Reject(200);
				}
				else if (cmd.Equals(strCmdEmailControllerPutEML, StringComparison.OrdinalIgnoreCase))
				{
					// Writes an uploaded EML body into the attachment directory as FileName.EML
					// and records it as an inline attachment of the item. Names that would resolve
					// outside the directory are refused with 400. The row is added before the file
					// is written, and the body may take up to 15000 to arrive.
					if (!request.WaitForCompletion(15000)|| request.RawData == null)
					{
						request.Reject(400);
						return;
					}

					if (!arguments.ContainsKey(strParamItemId) || !arguments.ContainsKey(strParamFileName))
					{
						request.Reject(404);
						return;
					}

					SqlConnection connection	= m_DBConnection.CreateConnection();
					connection.MonitorConnection();
					connection.Open();

					try
					{
						string emlDirectory			= m_Settings["AttachmentDirectory"];

						if (emlDirectory == null)
							emlDirectory			= Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

						string targetFile			= Path.Combine(emlDirectory, arguments [strParamFileName] + @".EML");

						if (!IsInsideDirectory(emlDirectory, targetFile))
						{
							request.Reject(400);
							return;
						}

						using (SqlCommand command = connection.CreateCommand())
						{
							command.CommandText			= string.Format(strAddAttachment, strMailSchema);
							command.CommandType			= CommandType.Text;
							SqlParameter cmdParamID	= command.Parameters.Add(new SqlParameter(strID, arguments [strParamItemId]));
							command.Parameters.Add(new SqlParameter(strParamAttachmentId, arguments [strParamFileName]));
							SqlParameter cmdParamName	= command.Parameters.Add(new SqlParameter(strParamName, arguments.ContainsKey(strParamOriginalName) ? arguments [strParamOriginalName] : arguments [strParamFileName]));
							SqlParameter cmdParamDisp	= command.Parameters.Add(new SqlParameter(strParamDisposition, strInline));
							SqlParameter cmdParamContT	= command.Parameters.Add(new SqlParameter(strParamContentType, ""));
							SqlParameter cmdParamPath	= command.Parameters.Add(new SqlParameter(strParamPath, targetFile));

							int success					= command.ExecuteNonQuery();
						}

						using (FileStream stream = File.Open(targetFile, FileMode.Create, FileAccess.Write, FileShare.None))
						{
							stream.Write(request.RawData, 0, request.RawData.Length);
						}
					}
					finally
					{
						connection.Close();
					}

					request.Reject(200);
				}
				else if (cmd.Equals(strCmdEmailControllerReload, StringComparison.OrdinalIgnoreCase))
				{
					// Stops polling, unloads every provider and empties the list, then resets
					// m_DbChecksum to -1 so that ApplicationSettings_Changed rebuilds everything
					// from the current settings. A new polling thread is started even if the
					// rebuild failed.
					BaseApplication.Monitoring.Log(strReloadRequestLog, strLogKeyProviders);

					if (m_PollingThread != null)
					{
						m_PollingThread.Stop(10000);
						m_PollingThread = null;
					}

					try
					{
						using (Exclusive.Lock (m_Providers))
						{
							foreach (IMailProvider p in m_Providers.Values)
							{
								BaseApplication.Monitoring.Log(string.Format("Unloading IMailProvider '{0}' ({1}).", p.ProviderId, p.GetType().FullName), strLogKeyProviders);
								p.Unload();
							}

							m_Providers.Clear();
							m_DbChecksum		= -1;
						}

						ApplicationSettings_Changed(m_Definition as BaseSettings);
					}
					catch (Exception exception)
					{
						BaseApplication.Monitoring.Log(exception);
					}

					m_PollingThread				= new ControlledThread(PollThreadProc, "MailPollingThread", ThreadPriority.BelowNormal).Start();
				}
				else if (cmd.Equals(strCmdEmailControllerGetV2ControlID, StringComparison.OrdinalIgnoreCase))
				{
					// Finds the first provider context with the given id and, for IMailProvider2
					// providers, loads the message named by the EML link. The settings are then
					// reapplied, which rebuilds only when the revision changed.
					BaseApplication.Monitoring.Log(strGetV2ControlIdLog, strLogKeyProviders);

					try
					{
						IMailContext mailContext= null;

						using (Exclusive.Lock (m_Providers))
						{
							foreach (IMailProvider p in m_Providers.Values)
							{
								mailContext		= p.GetContext(arguments [strParamContextId]);

								if (mailContext != null)
									break;
							}
						}

						if (mailContext != null)
						{
							if (mailContext.Provider is IMailProvider2)
							{
								IMailItem mailItem	= (mailContext.Provider as IMailProvider2).LoadMessage(mailContext, arguments [strParamEmlLink]);
							}
						}

						ApplicationSettings_Changed(m_Definition as BaseSettings);
					}
					catch (Exception exception)
					{
						BaseApplication.Monitoring.Log(exception);
					}
				}
				else if (cmd.Equals(strCmdEmailControllerWriteDebug, StringComparison.OrdinalIgnoreCase))
				{
					// Builds an EML message from the given link and writes the LinkId it exposes
					// to the trace output.
					BaseApplication.Monitoring.Log(@"Test debug", strLogKeyProviders);

					try
					{
						EmlMessage mailItem1	= new EmlMessage(null);
						mailItem1.EmlLink		= arguments [strParamEmlLink];
						System.Diagnostics.Trace.WriteLine(mailItem1.LinkId);
					}
					catch (Exception exception)
					{
						BaseApplication.Monitoring.Log(exception);
					}

					request.Reject(200);
				}
				else
				{
					request.Reject(404, "Unknown command");
				}
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
				request.Reject(404, exception.Message);
			}
		}

		/// <summary>
		/// Tells whether path resolves inside directory. Both are made absolute, which resolves
		/// ".." segments, and the root gets a trailing separator so that a sibling such as
		/// "C:\att2" does not match "C:\att". For root "C:\att", "C:\att\x.EML" gives true and
		/// "C:\att\..\x.EML" gives false. Case is ignored, and an empty directory means the current
		/// one.
		/// </summary>
		private static bool IsInsideDirectory (string directory, string path)
		{
			string root		= Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);

			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root		+= Path.DirectorySeparatorChar;

			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Stores freshly evaluated dynamic parameters for the contact, computed from queue,
		/// pre-processor, activity and the current collection. It returns the collection read
		/// before the evaluation, not the evaluated one.
		/// </summary>
		NameValueCollection AssignDynamicParameters (string taskID, string queueId, string preProcessorId, string activityId)
		{
			NameValueCollection	parameters			= m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.DynamicParameters) as NameValueCollection;
			bool success							= m_Dispatcher.SetItemData(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.DynamicParameters, 
				m_AdminAccess.EvaluateDynamicParameters(queueId, preProcessorId, activityId, parameters));

			return parameters;
		}

		/// <summary>
		/// Runs a queued command on a new connection and disposes it afterwards. The command
		/// arrives without a connection from the dispatcher handlers. Errors are logged and the
		/// command is dropped.
		/// </summary>
		private void ExecuteCommand (SqlCommand command)
		{
			try
			{
				SqlConnection connection		= m_DBConnection.CreateConnection();
				connection.Open();

				try
				{
					command.Connection			= connection;
					int success					= command.ExecuteNonQuery();
					command.Dispose();
				}
				finally
				{
					connection.Close();
				}
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
			}
		}

		/// <summary>
		/// Handles a queued 'C' item. The contact state comes from the dispatcher, or the default
		/// when missing, and is parsed as an integer. Only states with bit 4 set continue, so 6
		/// proceeds and 3 returns. Then the disconnect statement runs, and only when exactly one
		/// row changed is the contact released from the agent and a customer-cancel disconnect
		/// event sent. Errors, including a non-numeric state, are logged.
		/// </summary>
		void StopContactCommandFromQueue(string taskID, string agentID)
		{
			string defaultSchema	= "dbo";
			bool logDebug			= false;

			if (m_Definition is HttpApplicationSettings)
				logDebug = (m_Definition as HttpApplicationSettings).DebugLevel > 1;

			try
			{
				// get the state of the contact
				string stateString		= m_Dispatcher.GetItemData(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.State) as string ?? strDefaultContactState;
				int state				= int.Parse(stateString);

				if (logDebug)
					BaseApplication.Monitoring.Log("Disconnected Mail 1");

				if ((state & 4) != 4)
					return;

				SqlConnection connection		= m_DBConnection.CreateConnection();
				connection.MonitorConnection();
				connection.Open();

				try
				{
					SqlCommand command				= connection.CreateCommand();
					command.CommandText				= string.Format(strDisconnectedMail, defaultSchema);
					command.CommandType				= CommandType.Text;
					SqlParameter commandID			= command.Parameters.Add(new SqlParameter(strID, taskID));

					if (command.ExecuteNonQuery() == 1)
					{
						m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, agentID, strTriggerReleaseContact, taskID);

						ContactDisconnected disconnected = new ContactDisconnected()
						{
							ContactId				= taskID,
							DisconnectParty			= DisconnectParty.Customer,
							MappedReason			= MappedReason.Cancel 
						};

						bool success = m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, disconnected);
					}
				}
				finally
				{
					connection.Close();
				}
			}
			catch (Exception ex)
			{
				BaseApplication.Monitoring.Log(ex, strLogKey);
			}
		}

		/// <summary>
		/// Handles a queued 'R' item: sends the agent's reply stored with the task, then deletes
		/// the task row and closes the contact. Senders starting with "tt:" or "tw:" are answered
		/// through an HTTP GET built from the data-post URL format. Others get a mail through the
		/// provider that owns the task's context. The delete and close run whether or not sending
		/// succeeded, since send errors are caught and logged. When no row is found, nothing is
		/// sent or deleted.
		/// </summary>
		void TransferTaskCommandFromQueue(string taskID, string agentID)
		{
			string defaultSchema	= "dbo";
			bool logDebug			= false;

			if (m_Definition is HttpApplicationSettings)
				logDebug = (m_Definition as HttpApplicationSettings).DebugLevel > 1;

			try
			{
				SqlConnection connection		= m_DBConnection.CreateConnection();
				connection.MonitorConnection();
				connection.Open();

				try
				{
					SqlCommand command				= connection.CreateCommand();
					command.CommandText				= string.Format(strGetMailInfos, defaultSchema);
					command.CommandType				= CommandType.Text;
					SqlParameter commandParamID		= command.Parameters.Add(new SqlParameter(strID, taskID));
					SqlDataReader reader			= command.ExecuteReader();
					string providerID				= null;
					string sender = null, subject = null, body = null, attachments = null;

					NameValueCollection mailData		= new NameValueCollection();

					if (reader.Read())
					{
						providerID					= ((string) reader[strProviderID]).Trim();
						sender						= ((string) reader["From"]).Trim();
						string receiver				= ((string) reader["To"]).Trim();
						// A NULL XmlData makes this cast throw. The error is logged, and the task
						// is left as it is.
						body						= ((string) reader["XmlData"]).Trim();
						subject						= ((string) reader["Subject"]).Trim();
						attachments					= (reader["InputParameters"] as string ?? "").Trim();

						// MailData holds "key=value" lines split on the first '=', so "Subject=Re:
						// a=b" sets Subject to "Re: a=b". Lines without '=' are ignored.
						foreach (string line in (reader[strMailData] as string ?? "").Split(new char [] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
						{
							string [] pair			= line.Split(new char [] { '=' }, 2);

							if (pair.Length == 2)
								mailData.Add(pair [0], pair [1]);
						}
					}
					else if (logDebug)
					{
						BaseApplication.Monitoring.Log(strTaskNotFoundLog + taskID, strLogKey, MonitoringLevel.Major);
					}

					reader.Close();

					if (providerID != null)
					{
						IMailProvider			mailProvider		= null;
						IMailContext			mailContext			= null;

						if ( (sender.StartsWith("tt:")) ||	(sender.StartsWith("tw:")) )
						{
							try
							{
								WebClient webClient	= new WebClient();
								webClient.Headers.Add("User-Agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");

								// Strip off any HTML
								body					= body.Replace(@"			<td valign=""top"">", "").Replace(@"			</td>", "");

								// Only the table-cell wrapper lines are stripped from the body
								// before it goes into the URL, together with the sender minus its
								// first two characters. The response is read and discarded.
								Stream st				= webClient.OpenRead(string.Format(strTwitterUrlDataPost, sender.Substring(2), body)); 
								StreamReader str		= new StreamReader(st);

								string tt				= str.ReadToEnd();

								st.Close();
								str.Close();
							}
							catch
							{
							}
						}
						else
						{
							mailContext				= GetMailContext(providerID);

							if (mailContext != null)
							{
								mailProvider			= mailContext.Provider;

								if (mailProvider != null)
								{
									try
									{
										BaseMailAddress senderEMailAddress = new BaseMailAddress();
										// The From address comes from the mail data when it
										// contains '@', otherwise from the context description.
										// The recipient is the mail data's To, else the original
										// sender. The subject is the stored one, or a prefix plus
										// the original subject.
										string address				= mailData["From"];

										if ((address == null) || (address.IndexOf('@') < 0))
										{
											address					= mailContext.Description;
										}

										senderEMailAddress.FullName = mailData["To"] ?? sender;
										MailMessage message			= new MailMessage(address, senderEMailAddress.Address);
										message.Subject				= mailData[strEmailSubject] ?? strEmailSubjectExValue + subject;
										message.Body				= body;
										message.IsBodyHtml			= true;

										// Attachments is a comma list of ids. Admin attachments
										// are resolved under the entry assembly's folder, with '/'
										// turned into '\'. If any id is not an admin attachment,
										// all ids are also looked up in the database and those
										// files are attached as well.
										if (!string.IsNullOrEmpty(attachments))
										{
											string [] files			= attachments.Split(',');
											bool isNotAttached		= false;

											foreach (string sFile in files)
											{
												try
												{
													ZalriRex.Admin.Attachment attachment = m_AdminAccess.GetAttachment(sFile);

													if (attachment != null)
													{
														string fullFilePath		= Path.Combine(Assembly.GetEntryAssembly().Location.Substring(0, Assembly.GetEntryAssembly().Location.LastIndexOf('\\') + 1), attachment.Location.Replace('/', '\\'));
														Attachment attach		= new Attachment(fullFilePath);
														attach.ContentDisposition.FileName = Path.GetFileName(fullFilePath);
														message.Attachments.Add(attach);
													}
													else
													{
														isNotAttached			= true;
													}
												}
												catch
												{}
											}

											if (isNotAttached == true)
											{
												command.Dispose();
												command					= connection.CreateCommand();
												command.CommandText		= string.Format(strGetAttachmentIn, strMailSchema, string.Join(@""",""", files));
												command.CommandType		= CommandType.Text;
												SqlParameter paramID	= command.Parameters.Add(new SqlParameter(strID, taskID));

												reader					= command.ExecuteReader();

												try
												{
													while (reader.Read())
													{
														Attachment attachment	= new Attachment(reader["Path"].ToString());
														attachment.ContentDisposition.FileName = reader["Name"].ToString();
														message.Attachments.Add(attachment);
													}
												}
												catch
												{}

												reader.Close();
											}
										}

										mailProvider.SendMessage(message);
									}
									catch (Exception ex)
									{
										BaseApplication.Monitoring.Log(ex);
									}
								}
								else if (logDebug)
								{
									BaseApplication.Monitoring.Log(@"The provider could not be found.", strLogKey, MonitoringLevel.Major);
								}
							}
							else if (logDebug)
							{
								BaseApplication.Monitoring.Log(@"The context to send from could not be found." + providerID, strLogKey, MonitoringLevel.Major);
							}
						}

						command.Dispose();
						command							= connection.CreateCommand();
						command.CommandText				= string.Format(strDeleteMailScript, defaultSchema);
						command.CommandType				= CommandType.Text;
						SqlParameter deleteParamID		= command.Parameters.Add(new SqlParameter(strID, taskID));

						// Only an exact single-row delete releases the contact from the agent and
						// sends the customer-cancel disconnect.
						if (command.ExecuteNonQuery() == 1)
						{
							bool success				= m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, agentID, strTriggerReleaseContact, taskID);

							ContactDisconnected disconnected = new ContactDisconnected()
							{
								ContactId				= taskID,
								DisconnectParty			= DisconnectParty.Customer,
								MappedReason			= MappedReason.Cancel
							};

							m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, disconnected);
						}
					}
					else if (logDebug)
					{
						BaseApplication.Monitoring.Log(@"The specified context could not be found.", strLogKey, MonitoringLevel.Major);
					}
				}
				finally
				{
					connection.Close();
				}
			}
			catch (Exception exception)
			{
				BaseApplication.Monitoring.Log(exception);
			}
		}

		/// <summary>
		/// Handles a queued 'F' item. OutMail sends the stored reply to the customer as
		/// TransferTaskCommandFromQueue does, and srcMail forwards the original mail to an external
		/// account. The task is then handed on: to the resolved agent or queue when destination is
		/// set, closed as an internal forward when account is the internal target, or else recorded
		/// as forwarded and disconnected. Send errors are swallowed; other errors reach
		/// Dispatcher_Event_QueueProc, which logs them. The connection is closed in every case.
		/// </summary>
		void ForwardContactCommandFromQueue(string taskID, string agentID, bool outMail, bool srcMail, string destination, string account, int apiVersion)
		{
			string defaultSchema				= "dbo";
			SqlConnection connection			= m_DBConnection.CreateConnection();
			connection.MonitorConnection();
			connection.Open();

			try
			{
				SqlCommand	command				= connection.CreateCommand();
				command.CommandText				= string.Format(strGetMailInfos, defaultSchema);
				command.CommandType				= CommandType.Text;
				SqlParameter paramID			= command.Parameters.Add(new SqlParameter(strID, taskID));
				SqlDataReader reader			= command.ExecuteReader();
				string providerID				= null;
				string sender = null, subject = null, script = null, attachments = null;

				NameValueCollection mailData		= new NameValueCollection();

				string text = null, html = null;

				if (reader.Read())
				{
					providerID					= ((string) reader[strProviderID]).Trim();
					sender						= ((string) reader["From"]).Trim();
					((string) reader["To"]).Trim();
					// A NULL XmlData leaves script null. That blocks the reply send and makes the
					// external forward use the original body.
					script						= (reader["XmlData"] is DBNull ? null : ((string) reader["XmlData"]).Trim());
					subject						= ((string) reader["Subject"]).Trim();
					attachments					= (reader["InputParameters"] as string ?? "").Trim();
					text						= reader["TextBody"] as string;
					html						= reader["HtmlBody"] as string;

					foreach (string line in (reader[strMailData] as string ?? "").Split(new char [] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
					{
						string [] pair			= line.Split(new char [] { '=' }, 2);

						if (pair.Length == 2)
							mailData.Add(pair [0], pair [1]);
					}
				}

				reader.Close();
				
				if (providerID != null)
				{
					IMailProvider			mailProvider		= null;
					IMailContext			mailContext			= null;

					mailContext									= GetMailContext(providerID);

					if (mailContext != null)
						mailProvider							= mailContext.Provider;

					// A reply needs transfer requested, a known context and stored reply text.
					if (outMail && mailContext != null && script != null)
					{
						try
						{
							// transfert to a list of agents
							BaseMailAddress receiverAddress	= new BaseMailAddress();
							string address					= mailData["From"];

							if ((address == null) || (address.IndexOf('@') < 0))
							{
								address						= mailContext.Description;
							}

							receiverAddress.FullName		= mailData["To"] ?? sender;

							// create and send the message
							MailMessage message				= new MailMessage(address, receiverAddress.Address);
							message.Subject					= mailData[strEmailSubject] ?? strEmailSubjectExValue + subject;
							message.Body					= script;
							message.IsBodyHtml				= true;

							if (!string.IsNullOrEmpty(attachments))
							{
								string [] files				= attachments.Split(',');
								bool isNotAttached			= false;

								foreach (string sFile in files)
								{
									try
									{
										ZalriRex.Admin.Attachment attachment = m_AdminAccess.GetAttachment(sFile);

										if (attachment != null)
										{
											// Resolved the same way as in
											// TransferTaskCommandFromQueue: relative to the entry
											// assembly's folder, with '/' turned into '\'.
											string fullFilePath		= Path.Combine(Assembly.GetEntryAssembly().Location.Substring(0, Assembly.GetEntryAssembly().Location.LastIndexOf('\\') + 1), attachment.Location.Replace('/', '\\'));
											Attachment attach		= new Attachment(fullFilePath);
											attach.ContentDisposition.FileName = Path.GetFileName(fullFilePath);
											message.Attachments.Add(attach);
										}
										else
										{
											isNotAttached			= true;
										}
									}
									catch
									{}
								}

								if (isNotAttached == true)
								{
									command.Dispose();
									command					= connection.CreateCommand();
									command.CommandText		= string.Format(strGetAttachmentIn, strMailSchema, string.Join(@""",""", files));
									command.CommandType		= CommandType.Text;
									command.Parameters.Add(new SqlParameter(strID, taskID));

									reader					= command.ExecuteReader();

									try
									{
										while (reader.Read())
										{
											Attachment attachment	= new Attachment(reader["Path"].ToString());
											attachment.ContentDisposition.FileName = reader["Name"].ToString();
											message.Attachments.Add(attachment);
										}
									}
									catch
									{}

									reader.Close();
								}
							}

							mailProvider.SendMessage(message);
						}
						catch
						{
						}
					}

					// External forwarding sends from the context description to the account. It
					// prefers the stored reply, then the HTML body, then the text body, which
					// alone goes out as plain text.
					if (srcMail && mailContext != null)
					{
						try
						{
							// transfert to an external
							MailMessage message				= new MailMessage(mailContext.Description, account);
							message.Subject					= strExternalForwardSubject + subject;

							if (script != null)
							{
								message.Body				= script;
								message.IsBodyHtml			= true;
							}
							else if (!string.IsNullOrEmpty(html))
							{
								message.Body				= html;
								message.IsBodyHtml			= true;
							}
							else
							{
								message.Body				= text;
								message.IsBodyHtml			= false;
							}

							command.Dispose();
							command							= connection.CreateCommand();
							command.CommandText				= string.Format(strAttachmentsSelect, strMailSchema);
							command.CommandType				= CommandType.Text;
							command.Parameters.Add(new SqlParameter(strID, taskID));
							reader							= command.ExecuteReader();

							try
							{
								while (reader.Read())
								{
									Attachment attachment		= null;
									string loc					= reader["Location"].ToString();

									// A Location containing '/' after its first character is tried
									// as the attachment's media type, so "application/pdf" sets
									// the content type. If that is rejected, the file is attached
									// with the default type.
									if (!string.IsNullOrEmpty(loc) && loc.IndexOf('/') > 0)
									{
										try
										{
											attachment			= new Attachment(reader["Path"].ToString(), reader["Location"].ToString());
										}
										catch (Exception exception)
										{
											BaseApplication.Monitoring.Log(exception, Itkm.Warnings);
										}
									}

									if (attachment == null)
									{
										try
										{
											attachment			= new Attachment(reader["Path"].ToString());
										}
										catch (Exception exception)
										{
											BaseApplication.Monitoring.Log(exception, Itkm.Warnings);
										}
									}

									if (attachment != null)
									{
										attachment.ContentDisposition.FileName = reader["Name"].ToString();

										message.Attachments.Add(attachment);
									}
								}
							}
							catch {}

							reader.Close();

							mailProvider.SendMessage(message);
						}
						catch
						{
						}
					}

					command.Dispose();

					// For an agent or queue destination, the consult ends on the agent with the
					// new queue id. On exactly one updated row, the contact is released and a
					// transfer consult-end event is sent.
					if (!string.IsNullOrEmpty(destination))
					{
						command							= connection.CreateCommand();
						command.CommandText				= string.Format(strEndCallConsultOnAgent1, defaultSchema);
						command.CommandType				= CommandType.Text;
						SqlParameter paramItemID		= command.Parameters.AddWithValue(strID, taskID);
						SqlParameter paramQueueID		= command.Parameters.AddWithValue(strQueueID, destination);
						SqlParameter paramApiVersion	= command.Parameters.AddWithValue(strApiVersion, apiVersion);

						if (command.ExecuteNonQuery() == 1)
						{
							bool success				= m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, agentID, strTriggerReleaseContact, taskID);

							tempConsultEnd consultEnd = new tempConsultEnd()
							{
								ContactId				= taskID,
								Transfer				= true,
							};
							m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, consultEnd);
							return;
						}
					}
					else if (account.Equals(strInternalForwardTarget, StringComparison.OrdinalIgnoreCase))
					{
						// The internal target closes the contact with a routing-rule disconnect by
						// the agent, carrying end reason 666.
						command							= connection.CreateCommand();
						command.CommandText				= string.Format(strEndInternalForwardScriptOnAgent, defaultSchema);
						command.CommandType				= CommandType.Text;
						SqlParameter paramItemID		= command.Parameters.AddWithValue(strID, taskID);
						command.Parameters.AddWithValue(strApiVersion, apiVersion);

						if (command.ExecuteNonQuery() == 1)
						{
							bool success					= m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, agentID, strTriggerReleaseContact, taskID);

							ContactDisconnected contactEnd	= new ContactDisconnected() 
							{ 
								ContactId					= taskID,
								DisconnectParty				= DisconnectParty.Agent,
								MappedReason				= MappedReason.RoutingRule,
								EndReason					= 666
							};
							success							= m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, contactEnd);
							return;
						}
					}
					else
					{
						// For external or other accounts, a forward-request event goes out first.
						// If the end-of-consult update touches exactly one row, the contact is
						// released, marked as transferred externally and disconnected by the
						// agent.
						tempForwardRequest forwardRequest = new tempForwardRequest()
						{
							ContactId				= taskID,
							AgentId					= agentID,
							Destination				= account,
						};
						bool success				= m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, forwardRequest);

						command						= connection.CreateCommand();
						command.CommandText			= string.Format(strEndOfConsultProcessingOnAgent, defaultSchema);
						command.CommandType			= CommandType.Text;
						command.Parameters.AddWithValue(strID, taskID);
						command.Parameters.AddWithValue(strApiVersion, apiVersion);

						if (command.ExecuteNonQuery() == 1)
						{
							m_Dispatcher.TriggerItem(DispatcherItemTypes.Agent, agentID, strTriggerReleaseContact, taskID);

							tempForwardResult fwrdResult	= new tempForwardResult() 
							{
								ContactId			= taskID,
								Transfered			= true,
								External			= true,
							};
							success					= m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, fwrdResult);

							ContactDisconnected contactEnd= new ContactDisconnected()
							{ 
								ContactId			= taskID,
								DisconnectParty		= DisconnectParty.Agent,
								MappedReason		= MappedReason.Cancel 
							};
							m_Dispatcher.TriggerItem(DispatcherItemTypes.Contact, taskID, DispatcherWellKnown.Service.WellKnown.Contact.Event, contactEnd);
						}
					}
				}
			}
			finally
			{
				connection.Close();
			}
		}

		/// <summary>
		/// Handles a queued 'T' item and ends the consult only when the stored consult state is
		/// below 90. A missing row gives a null scalar, so the cast throws, and like any other
		/// error it is silently ignored.
		/// </summary>
		void EndCallConsult(string itID, string agentID)
		{
			string defaultSchema	= "dbo";

			try
			{
				SqlConnection connection		= m_DBConnection.CreateConnection();
				connection.MonitorConnection();
				connection.Open();

				try
				{
					SqlCommand	command				= connection.CreateCommand();
					command.CommandText				= string.Format(strGetConsultState, defaultSchema);
					command.CommandType				= CommandType.Text;
					SqlParameter paramID			= command.Parameters.Add(new SqlParameter(strID, itID));

					if ((int) command.ExecuteScalar() < 90)
					{
						command.Dispose();
						command						= connection.CreateCommand();
						command.CommandText			= string.Format(strEndCallConsult, defaultSchema);
						command.CommandType			= CommandType.Text;
						SqlParameter endParamID		= command.Parameters.Add(new SqlParameter(strID, itID));
						int success					= command.ExecuteNonQuery();
					}
				}
				finally
				{
					connection.Close();
				}
			}
			catch
			{
			}
		}
	}
}
