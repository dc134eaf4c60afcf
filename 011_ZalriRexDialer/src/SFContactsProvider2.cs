/*
 * Turns Salesforce Task records, read through the SOAP partner API, into dialer contacts and
 * writes dialer events back as task updates and new tasks. Open 'Call' tasks linked to one
 * campaign or account record become dialable contacts. Initialize must run first, because it
 * supplies the endpoint URL, the credentials and the record Id that every query uses.
 * ResetPartnerApi logs in lazily, and each SoapException drops the session so that the next call
 * logs in again. Fetching a task sets it In Progress, UnlockContacts sets it to Deferred, and the
 * SuggestNextAction methods create a new Not Started task for the same lead or contact.
 * SetDialingStarted, SetQualification and SetContactTerminated share m_History to close a task as
 * Completed with its call duration and result.
 */
#region using...
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Xml;

using ZalriRex;
using ZalriRex.Dialer;
using ZalriRex.Admin;


// For Salesforce
using SFContactsProvider.SFS;
#endregion // using...

namespace ZalriRex.Dialer
{
    /// <summary>
    /// The dialer drives an instance through its interface members. The instance keeps one partner
    /// API session, the throttling counters for empty fetches and the per-task dialing history in
    /// instance fields, so each configured source has its own session and counters.
    /// </summary>
    public class SFContactsProvider2 : IContactsDataSource5, IDisposable, IComparable
    {
        #region IDisposable Membres

        public void Dispose()
        {
        }
        #endregion // IDisposable Membres

        #region IComparable Membres

        /// <summary>
        /// Orders sources by ExpectedProfit, ascending, when obj is any IContactsDataSource. A null
        /// or any other kind of object yields -1, so this instance sorts before it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if(obj == null)
            {
                return -1;
            }
            else if (obj is IContactsDataSource)
            {
                return this.ExpectedProfit.CompareTo((obj as IContactsDataSource).ExpectedProfit);
            }
            return -1;
        }

        #endregion // IComparable Membres

        #region internal methods...
        /// <summary>
        /// The getter reads the slot at m_LastExpectedProfitIndex in the five-slot ring
        /// m_LastExpectedProfits. The setter writes value into that slot. When the index is on the
        /// last slot (4), the setter first marks the ring as filled and wraps the index to 0, so
        /// the value lands in slot 0.
        /// </summary>
        public int LastProfit
        {
            get
            {
                return m_LastExpectedProfits[m_LastExpectedProfitIndex];
            }
            set
            {
                if (m_LastExpectedProfitIndex == (m_LastExpectedProfits.Length -1))
                {
                    m_LastExpectedProfitsInitialized = true;
                    m_LastExpectedProfitIndex = 0;
                }
                m_LastExpectedProfits[m_LastExpectedProfitIndex] = value;
            }
        }

        #endregion // internal methods...
        public SFContactsProvider2()
        {
        }
        #region IContactDataSource
        public string Id
        {
            get
            {
                return this.m_Id;
            }
        }

        /// <summary>
        /// Averages the ring with integer division. All five slots are summed, then divided by 5
        /// once the ring has wrapped, or otherwise by m_LastExpectedProfitIndex + 1. Example: slots
        /// {6, 3, 0, 0, 0} with index 1 and no wrap give 9 / 2 = 4; after a wrap the same slots
        /// give 9 / 5 = 1. CompareTo ranks sources by this value.
        /// </summary>
        public int ExpectedProfit
        {
            get
            {
                int sum = 0;
                for (int index = 0; index < m_LastExpectedProfits.Length; index++)
                {
                    sum = sum + m_LastExpectedProfits[index];
                }
                if (m_LastExpectedProfitsInitialized)
                {
                    return sum/m_LastExpectedProfits.Length;
                }
                else
                {
                    return sum / (m_LastExpectedProfitIndex+1);
                }
            }
        }

        /// <summary>
        /// Number of fetches in a row with no record set after which GetNextContacts starts
        /// skipping queries. A value of zero or less turns skipping off; the default is 100.
        /// </summary>
        public int MaxConsecutiveEndDetections
        {
            get
            {
                return m_MaxConsecutiveEndDetection;
            }
            set
            {
                m_MaxConsecutiveEndDetection = value;
            }
        }

        /// <summary>
        /// Number of calls that GetNextContacts answers with an empty array, without querying, once
        /// the end-detection limit is reached; the default is 5.
        /// </summary>
        public int MaxRetrievalSkipped
        {
            get
            {
                return m_MaxSkipCount;
            }
            set
            {
                m_MaxSkipCount = value;
            }
        }

        public bool UseConnectionPool
        {
            get
            {
                return m_UseConnectionPool;
            }
            set
            {
                m_UseConnectionPool = value;
            }
        }

        /// <summary>
        /// The getter never returns null. When no monitor was assigned, or null was assigned, a
        /// NullMonitoring at level All is created on first access and kept, so every Monitoring.Log
        /// call in this class works without a host-supplied monitor.
        /// </summary>
        public ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring
        {
            get
            {
                if (m_Monitoring == null)
                {
                    m_Monitoring = new ZalriRex.ApplicationServer.Diagnostics.NullMonitoring();
                    m_Monitoring.LogLevel = ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.All;
                }
                return m_Monitoring;
            }
            set
            {
                m_Monitoring = value;
            }
        }

        /// <summary>
        /// Stores the endpoint URL, the record Id that tasks are filtered on as WhatId, and the
        /// trace label, then reads the credentials from the configuration nodes. configuration is
        /// walked without a null check, so it must be a list, though it may be empty. Only a node
        /// named Credentials is used: its Login and Password attributes, when present, set the
        /// values ResetPartnerApi logs in with. A Fields node and any other node are passed over.
        /// </summary>
        public void Initialize(string id, string connection, string dataSource, System.Xml.XmlNodeList configuration, NameValueCollection extraData)
        {
            this.m_ContextTrace = string.Format("ContactsProvider({0})", id);
            this.m_Id = id;

            this.m_Connection = connection;
            this.m_SFCampaignOrAccountId = dataSource;

            this.m_Configuration = configuration;

            XmlAttribute att = null;
            // A later Credentials node overrides an earlier one attribute by attribute, because
            // each attribute found simply overwrites its field.
            for (int index = 0; index < configuration.Count; index++)
            {
                switch (configuration[index].Name)
                {
                    case "Credentials":
                        {
                            att = configuration[index].Attributes["Login"];
                            if (att != null)
                            {
                                if (att.Value != null)
                                {
                                    m_Login = att.Value;
                                }
                            }
                            att = configuration[index].Attributes["Password"];
                            if (att != null)
                            {
                                if (att.Value != null)
                                {
                                    m_Password = att.Value;
                                }
                            }
                            break;
                        }
                    case "Fields":
                        break;
                }
            }
        }
        /// <summary>
        /// m_Admin is only set by this overload. Agent lookups in GetContact, GetTargetedCallbacks,
        /// SuggestNextActionIsCallback and SetContactTerminated go through it.
        /// </summary>
        public void Initialize(string id, string connection, string dataSource, System.Xml.XmlNodeList configuration, NameValueCollection extraData, ZalriRex.Admin.AdminAccess admin)
        {
            Initialize(id, connection, dataSource, configuration, extraData);
            this.m_Admin = admin;
        }

        /// <summary>
        /// Returns null for every media and activity.
        /// </summary>
        public SystemDataInformation GetSystemDataInformation(MediaType media, string activity)
        {
            return null;
        }

        /// <summary>
        /// Loads one task by Id and claims it by setting its Status to In Progress. Only after that
        /// update succeeds is a ContactInformation built, flagged as a callback, with the task
        /// owner mapped to an agent and the lead or contact phone numbers attached. Returns null
        /// when the task is not found, when the update fails, or when an exception occurs;
        /// exceptions are logged, not thrown.
        /// </summary>
        public ContactInformation GetContact(string contactId)
        {
            ContactInformation ci = null;
            try
            {
                ResetPartnerApi();
                #region SFDC-Query - Browse Contacts(s)
                {
                    string strSoqlQuery;

                    // The fields come back inside Any in SELECT order, so the code below reads
                    // Any[1] as WhoId and Any[2] as OwnerId. Changing this list shifts those
                    // indexes.
                    strSoqlQuery = "SELECT Id, WhoId, OwnerId FROM Task"
                        + string.Format(@" where Id ='{0}'", EscapeSoql(contactId));

                    Monitoring.Log(String.Format("Requesting contact {0} using {1}", contactId, strSoqlQuery), m_ContextTrace);
                    QueryResult qr = null;
                    qr = m_PartnerApi.query(strSoqlQuery);
                    // A null result or a null records array counts as no match and leaves ci null.
                    if (qr != null && qr.records != null)
		            {
                        #region SFDC-Result - List Contact(s)
                        {
                            foreach (sObject q in qr.records)
                            {
                                // Update the current contact to 'In Progress'
                                sObject s = new sObject();

                                // Only the Id and a single Status element are set on the object
                                // passed to update.
                                s.type = "Task";
                                s.Id = q.Id;

                                List<XmlElement> elements2 = new List<XmlElement>();
                                XmlDocument doc2 = new XmlDocument();
                                XmlElement element;

                                element = doc2.CreateElement("Status");
                                element.AppendChild(doc2.CreateTextNode("In Progress"));
                                elements2.Add(element);

                                s.Any = elements2.ToArray();

                                // One object is sent per update, and the contact is built only
                                // when the returned result reports success.
                                SaveResult[] results2 = m_PartnerApi.update(new sObject[] { s });

                                foreach (SaveResult sr in results2)
                                {
                                    if (sr.success)
                                    {
                                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(q.Any[1].OwnerDocument.NameTable);
                                        nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");
                                        string strLeadOrContactId = q.Any[1].InnerText;
                                        ci = new ContactInformation();
                                        ci.ExpectedProfit = 1;
                                        ci.ContactId = q.Id;
                                        // When WhoId is empty, the task Id itself becomes the
                                        // customer Id. Example: a task with Id T1 and an empty
                                        // WhoId gives CustomerId T1.
                                        ci.CustomerId = string.IsNullOrEmpty(strLeadOrContactId) ? q.Id : strLeadOrContactId;
                                        ci.IsCallback = true;
                                        // The Salesforce OwnerId is mapped to its agent Id, as in
                                        // GetTargetedCallbacks; when no agent is found, no
                                        // TargetHandler is set.
                                        string agentAccount = GetSalesforceAccountFromUserId(q.Any[2].InnerText);
                                        if (!string.IsNullOrEmpty(agentAccount))
                                        {
                                            string agentId = null;
                                            // A failing agent lookup, including one made while
                                            // m_Admin is unset, is swallowed and leaves
                                            // TargetHandler unassigned.
                                            try
                                            {
                                                agentId = m_Admin.GetAgentByAccount(agentAccount).Id;
                                            }
                                            catch
                                            {
                                            }
                                            if (!string.IsNullOrEmpty(agentId))
                                            {
                                                ci.TargetHandler = agentId;
                                            }
                                        }
                                        // Find the phone and mobilephone of the Lead first
                                        if (FillContactDestination("Lead", strLeadOrContactId, ci) == false)
                                        {
                                            // Reached only when no Lead record matched or the Lead
                                            // query failed. A Lead found without any numbers still
                                            // returns true, so the Contact lookup is skipped.
                                            FillContactDestination("Contact", strLeadOrContactId, ci);
                                        }
                                    }
                                    else
                                    {
                                        // On failure ci stays null, and each error is logged on
                                        // its own line.
                                        Monitoring.Log(String.Format("Update failed with {0} errors", sr.errors.Length), m_ContextTrace);
                                        foreach (Error err in sr.errors)
                                        {
                                            Monitoring.Log(String.Format("\t{0}", err), m_ContextTrace);
                                        }
                                    }
                                }
                            }
                        }
                        #endregion // SFDC-Result - List Contact(s)
                    }
                }
                #endregion // SFDC-Query - Browse Contacts(s)
    
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                // Clearing the client makes ResetPartnerApi log in again on the next call, which
                // gives a new session.
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                // Other exceptions keep the session, and whatever ci held when the exception was
                // thrown is still returned.
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return ci;
        }

        /// <summary>
        /// Queries the record of type strType (the callers pass Lead or Contact) by Id and adds its
        /// phone and mobile numbers to ci as zero-cost Phone destinations. Returns true on the
        /// first record found, even when it adds only an empty destination. Returns false when
        /// nothing matched or an exception was logged, and the callers use false to fall back from
        /// Lead to Contact.
        /// </summary>
        private bool FillContactDestination(string strType, string contactOrLeadId, ContactInformation ci)
        {
            try
            {
                // Create and submit the query
                ResetPartnerApi();
                #region SFDC-Query - Browse Contacts(s)
                {
                    string strSoqlQuery;
                    bool bFoundDestination = false;

                    // Any[1] and Any[2] below follow this SELECT order: phone, then mobilephone.
                    strSoqlQuery = "SELECT id, phone, mobilephone FROM " + strType
                        + string.Format(" where id = '{0}'", EscapeSoql(contactOrLeadId));
                    QueryResult qr = null;
                    qr = this.m_PartnerApi.query(strSoqlQuery);
                    if (qr != null && qr.records != null)
                    {
                        #region SFDC-Result - List Contact(s)
                        {
                            foreach (sObject o in qr.records)
                            {
                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(o.Any[0].OwnerDocument.NameTable);
                                nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                                // Each non-empty number becomes its own destination, phone first,
                                // so a record with both numbers yields two destinations in that
                                // order.
                                if (!string.IsNullOrEmpty(o.Any[1].InnerText))
                                {
                                    bFoundDestination = true;
                                    ContactDestination cdPhone = new ContactDestination();
                                    cdPhone.Destination = o.Any[1].InnerText;
                                    cdPhone.Cost = 0;
                                    cdPhone.Media = MediaType.Phone;
                                    cdPhone.Role = ContactDestinationRole.Default;
                                    cdPhone.Type = ContactDestinationType.Default;
                                    ci.AddDestination(cdPhone);
                                }

                                if (!string.IsNullOrEmpty(o.Any[2].InnerText))
                                {
                                    bFoundDestination = true;
                                    ContactDestination cdMobile = new ContactDestination();
                                    cdMobile.Destination = o.Any[2].InnerText;
                                    cdMobile.Cost = 0;
                                    cdMobile.Media = MediaType.Phone;
                                    cdMobile.Role = ContactDestinationRole.Default;
                                    cdMobile.Type = ContactDestinationType.Default;
                                    ci.AddDestination(cdMobile);
                                }

                                // A record with neither number still gets one destination holding
                                // an empty string, so when a record matched, ci always receives at
                                // least one destination here.
                                if (!bFoundDestination)
                                {
                                    ContactDestination cdPhone = new ContactDestination();
                                    cdPhone.Destination = string.Empty;
                                    cdPhone.Cost = 0;
                                    cdPhone.Media = MediaType.Phone;
                                    cdPhone.Role = ContactDestinationRole.Default;
                                    cdPhone.Type = ContactDestinationType.Default;
                                    ci.AddDestination(cdPhone);
                                }

                                return true;   // early end-of-function since we found our match in the result set.
                            }
                        }
                        #endregion // SFDC-Result - List Contact(s)
                    }
                }
                #endregion // SFDC-Query - Browse Contacts(s)
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            // Reached when the query returned no records or threw.
            return false;
        }

        /// <summary>
        /// Salesforce user Id of the login account, looked up through the User table on first use.
        /// The value is cached only when the lookup returned something, so a failed lookup is
        /// retried on the next access. Until a lookup succeeds, the fetch queries compare OwnerId
        /// with an empty string.
        /// </summary>
        private string DialerUserId
        {
            get 
            {
                if (string.IsNullOrEmpty(m_DialerUserId))
                {
                    m_DialerUserId = GetSalesforceUserIdFromAccount(m_Login);
                }
                return m_DialerUserId;
            }
        }

        /// <summary>
        /// Claims up to count due call tasks owned by the dialer user and returns them in an array
        /// of length count. A slot stays null when its task could not be set In Progress, and the
        /// trailing slots stay null when fewer tasks were due, so callers must skip nulls. The
        /// end-detection and skip counters throttle queries while the queue keeps coming back
        /// empty.
        /// </summary>
        private ContactInformation[] GetNextContacts(int count, MediaType media)
        {
            ContactInformation[] cis = new ContactInformation[count];
            // Example with the defaults 100 and 5: after 100 fetches in a row found no record set,
            // the next five calls return an empty array without querying. On the sixth call
            // m_SkipCount is 5, so the query runs and the skip count restarts at 0. If that query
            // is empty as well, the counter reaches 101 and five more calls are skipped.
            if (m_MaxConsecutiveEndDetection > 0 && (m_ConsecutiveEndDetections >= m_MaxConsecutiveEndDetection) 
                && m_SkipCount < m_MaxSkipCount)
            {
                // Account for better concurrency
                m_SkipCount++;
                return new ContactInformation[0];
            }
            // Reset here so that every real query starts the next run of skips from zero.
            m_SkipCount = 0;
            try
            {
                ResetPartnerApi();
                #region SFDC-Query - Browse Contacts(s)
                {
                    string strSoqlQuery;

                    // Selects tasks on the configured WhatId that are due (ActivityDate today or
                    // earlier, or unset), whose reminder has passed or is unset, that are Not
                    // Started or Deferred, that have Subject Call and that are owned by the dialer
                    // user, highest priority first. In the format string, {1} is today's date as
                    // yyyy-MM-dd, {3} is the local time in XML form with its offset, {2} is the
                    // LIMIT and {4} is the owner.
                    strSoqlQuery = "SELECT Id, WhoId FROM Task"
                        + string.Format(@" where WhatId ='{0}' and (ActivityDate = NULL or ActivityDate <= {1}) and (ReminderDateTime = NULL or ReminderDateTime <= {3}) and (Status = 'Not Started' or Status = 'Deferred') and Subject='Call' and OwnerId='{4}' order by Priority DESC, ActivityDate ASC, ReminderDateTime ASC LIMIT {2}",
                                        EscapeSoql(m_SFCampaignOrAccountId), XmlConvert.ToString(DateTime.Now, "yyyy-MM-dd"), count, XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local), EscapeSoql(DialerUserId));
                    Monitoring.Log(String.Format("Requesting {0} contacts using {1}", count, strSoqlQuery), m_ContextTrace);
                    QueryResult qr = null;
                    qr = m_PartnerApi.query(strSoqlQuery);
                    // contactIndex counts every record read, whether it was claimed or not, so it
                    // picks the slot for the next record and stops the loop at count.
                    int contactIndex = 0;
                    if (qr != null && qr.records != null)
		            {
                        #region SFDC-Result - List Contact(s)
                        {
                            foreach (sObject t in qr.records)
                            {
                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(t.Any[1].OwnerDocument.NameTable);
                                nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");
                                string strLeadOrContactId = t.Any[1].InnerText;

                                // Update the current contact to 'In Progress'
                                sObject s = new sObject();

                                s.type = "Task";
                                s.Id = t.Id;

                                List<XmlElement> elements2 = new List<XmlElement>();
                                XmlDocument doc2 = new XmlDocument();
                                XmlElement element;

                                element = doc2.CreateElement("Status");
                                element.AppendChild(doc2.CreateTextNode("In Progress"));
                                elements2.Add(element);

                                s.Any = elements2.ToArray();

                                // Setting a task In Progress takes it out of the Not Started or
                                // Deferred filter, so later fetches do not return it again unless
                                // UnlockContacts defers it.
                                SaveResult[] results2 = m_PartnerApi.update(new sObject[] { s });

                                foreach (SaveResult sr in results2)
                                {
                                    if (sr.success)
                                    {
                                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                                        // Info's retrieval
                                        cis[contactIndex] = new ContactInformation();
                                        cis[contactIndex].ExpectedProfit = 1;
                                        cis[contactIndex].ContactId = t.Id;
                                        cis[contactIndex].CustomerId = string.IsNullOrEmpty(strLeadOrContactId) ? t.Id : strLeadOrContactId;
                                        // Find the phone and mobilephone of the Lead first
                                        if (FillContactDestination("Lead", strLeadOrContactId, cis[contactIndex]) == false)
                                        {
                                            // Falls back to the Contact object only when no Lead
                                            // record matched, as in GetContact.
                                            FillContactDestination("Contact", strLeadOrContactId, cis[contactIndex]);
                                        }

                                    }
                                    else
                                    {
                                        // The slot for this record stays null, but contactIndex
                                        // still advances below.
                                        Monitoring.Log(String.Format("Update failed with {0} errors", sr.errors.Length), m_ContextTrace);
                                        foreach (Error err in sr.errors)
                                        {
                                            Monitoring.Log(String.Format("\t{0}", err), m_ContextTrace);
                                        }
                                    }

                                }
                                contactIndex++;
                                if (contactIndex >= count)
                                {
                                    break;
                                }
                            }
                        }
                        #endregion // SFDC-Result - List Contact(s)
                    }
                    else
                    {
                        // No records found
                        if (m_ConsecutiveEndDetections < int.MaxValue)
                        {
                            // The counter rises only when the result or its records array is null,
                            // and the increment stops at int.MaxValue so the counter cannot
                            // overflow.
                            m_ConsecutiveEndDetections++;
                        }
                    }
                }
                #endregion // SFDC-Query - Browse Contacts(s)

                try
                {
                    // Any claimed contact resets the end-detection counter. A query that returned
                    // records, none of which could be claimed, leaves the counter as it was.
                    for (int index = 0; index < cis.Length; index++)
                    {
                        if (cis[index] != null)
                        {
                            m_ConsecutiveEndDetections = 0;
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.ToString(), m_ContextTrace);
                }
    
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                // The session is dropped as in GetContact, and the array is returned with whatever
                // slots were filled before the failure.
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return cis;
        }

        /// <summary>
        /// Both public fetch methods return tasks from the same query over tasks owned by the
        /// dialer user; the media and activity arguments do not change that query.
        /// </summary>
        public ContactInformation[] GetNextContacts(int count, MediaType media, string currentActivity)
        {
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// Progressive requests are served from the same task pool as GetNextContacts.
        /// </summary>
        public ContactInformation[] GetNextProgressiveContacts(int count, MediaType media, string currentActivity)
        {
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// Lists up to 50 due call tasks owned by any user other than the dialer user. Each one is
        /// returned as a callback whose TargetHandler is the agent whose account matches the task
        /// owner's Salesforce UserName. Unlike GetNextContacts, it does not set the tasks In
        /// Progress, so the same tasks come back on every call until their status changes. It never
        /// returns null entries, because contacts are appended to a list.
        /// </summary>
        public ContactInformation[] GetTargetedCallbacks(MediaType media, string currentActivity)
        {
            List<ContactInformation> cis = new List<ContactInformation>();
            int count = 50;
            try
            {
                ResetPartnerApi();
                #region SFDC-Query - Browse Contacts(s)
                {
                    string strSoqlQuery;

                    // Uses the same filter as GetNextContacts except for OwnerId<>, which selects
                    // tasks assigned to someone other than the dialer login, such as those created
                    // by SuggestNextActionIsCallback with an agent account.
                    strSoqlQuery = "SELECT Id, WhoId, OwnerId FROM Task"
                        + string.Format(@" where WhatId ='{0}' and (ActivityDate = NULL or ActivityDate <= {1}) and (ReminderDateTime = NULL or ReminderDateTime <= {3}) and (Status = 'Not Started' or Status = 'Deferred') and Subject='Call' and OwnerId<>'{4}' order by Priority DESC, ActivityDate ASC, ReminderDateTime ASC LIMIT {2}",
                                        EscapeSoql(m_SFCampaignOrAccountId), XmlConvert.ToString(DateTime.Now, "yyyy-MM-dd"), count, XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local), EscapeSoql(DialerUserId));
                    QueryResult qr = null;
                    qr = m_PartnerApi.query(strSoqlQuery);
                    int contactIndex = 0;
                    if (qr != null && qr.records != null)
                    {
                        #region SFDC-Result - List Contact(s)
                        {
                            foreach (sObject t in qr.records)
                            {
                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(t.Any[1].OwnerDocument.NameTable);
                                nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");
                                string strLeadOrContactId = t.Any[1].InnerText;
                                // Info's retrieval
                                cis.Add(new ContactInformation());
                                cis[cis.Count - 1].ExpectedProfit = 1;
                                cis[cis.Count - 1].ContactId = t.Id;
                                cis[cis.Count - 1].CustomerId = string.IsNullOrEmpty(strLeadOrContactId) ? t.Id : strLeadOrContactId;
                                cis[cis.Count - 1].IsCallback = true;

                                string agentAccount = null;
                                string agentId = null;
                                // Both lookups are guarded, so a missing user or agent only logs a
                                // message and the contact is still returned, without a target.
                                try
                                {
                                    agentAccount = GetSalesforceAccountFromUserId(t.Any[2].InnerText);
                                }
                                catch
                                {
                                }
                                if (!string.IsNullOrEmpty(agentAccount))
                                {
                                    try
                                    {
                                        agentId = m_Admin.GetAgentByAccount(agentAccount).Id;
                                    }
                                    catch
                                    {
                                    }
                                    if (!string.IsNullOrEmpty(agentId))
                                    {
                                        cis[cis.Count - 1].TargetHandler = agentId;
                                    }
                                    else
                                    {
                                        Monitoring.Log(string.Format("Could not retrieve Belnolia user having account {0} -> the targeted callback will not be associated to an agent!", agentAccount), m_ContextTrace);
                                    }
                                }
                                else
                                {
                                    Monitoring.Log(string.Format("Could not retrieve SF user having id {0} -> the targeted callback will not be associated to an agent!", t.Any[2].InnerText), m_ContextTrace);
                                }

                                // Find the phone and mobilephone of the Lead first
                                if (FillContactDestination("Lead", strLeadOrContactId, cis[cis.Count - 1]) == false)
                                {
                                    FillContactDestination("Contact", strLeadOrContactId, cis[cis.Count - 1]);
                                }

                                // The query's LIMIT already caps the records at count, so this
                                // break is a second bound on the same value.
                                contactIndex++;
                                if (contactIndex >= count)
                                {
                                    break;
                                }
                            }
                        }
                        #endregion // SFDC-Result - List Contact(s)
                    }
                }
                #endregion // SFDC-Query - Browse Contacts(s)
    
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return cis.ToArray();
        }

        /// <summary>
        /// Sets each listed task back to Deferred with one update call per Id, which puts it back
        /// into the Not Started or Deferred filter of the fetch queries. ids is read before the try
        /// block, so a null array throws to the caller, and an empty array only logs. A
        /// SoapException stops the loop, leaving the remaining Ids unchanged, and drops the
        /// session.
        /// </summary>
        public void UnlockContacts(string[] ids)
        {
            Monitoring.Log(String.Format("Unlocking {0} contacts...", ids.Length), m_ContextTrace);
            try
            {
                ResetPartnerApi();
                // The single Status element is built once and shared by every sObject sent in the
                // loop.
                List<XmlElement> elements = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement element;

                element = doc.CreateElement("Status");
                element.AppendChild(doc.CreateTextNode("Deferred"));
                elements.Add(element);

                sObject s = null;
                for (int index = 0; index < ids.Length; index++)
                {
                    s = new sObject();

                    s.type = "Task";
                    s.Id = System.Convert.ToString(ids[index]);
                    s.Any = elements.ToArray();

                    SaveResult[] results = m_PartnerApi.update(new sObject[] { s });

                    foreach (SaveResult sr in results)
                    {
                        if (sr.success)
                        {
                            Monitoring.Log("Update succeeded!", m_ContextTrace);
                        }
                        else
                        {
                            Monitoring.Log(String.Format("Update failed with {0} errors", sr.errors.Length), m_ContextTrace);
                            foreach (Error err in sr.errors)
                            {
                                Monitoring.Log(String.Format("\t{0}", err), m_ContextTrace);
                            }
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        public void SetContactDialingStatus(System.String internalId, System.String activity, System.String contactId, ZalriRex.DialDisconnectionReason disconnectReason, System.String destination)
        {
        }

        /// <summary>
        /// Leaves the current task as it is and creates a new High priority call task for the same
        /// lead or contact, due at dialStartDate. When agentId resolves to an agent account, that
        /// account name is passed on so that the new task is owned by the matching Salesforce user,
        /// which makes it appear in GetTargetedCallbacks. An empty agentId or a failed lookup
        /// creates the task without an OwnerId field.
        /// </summary>
        public void SuggestNextActionIsCallback(string taskId, string agentId, string targetHandler, string targetActivityId, string previousActivity, string targetDestination, DateTime dialStartDate, DateTime dialEndDate, int dialingModeOverride, bool increaseDialed)
        {
            Monitoring.Log(String.Format("Set callback on record {0}", taskId), m_ContextTrace);
            string leadOrContactId = GetLeadOrContactIdFromTask(taskId);
            string accountName = null;
            try
            {
                if (!string.IsNullOrEmpty(agentId))
                {
                    accountName = m_Admin.GetAgent(agentId).Account;
                }
            }
            catch
            {
            }
            CreateSalesforceTask(leadOrContactId, dialStartDate, "High", accountName);
        }

        /// <summary>
        /// Schedules a retry as a new Normal priority task due at dialStartDate. The state and
        /// override arguments are not written to Salesforce.
        /// </summary>
        public void SuggestNextActionIsRetryAt(string taskId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Monitoring.Log(String.Format("Set retry at on record {0}", taskId), m_ContextTrace);
            string leadOrContactId = GetLeadOrContactIdFromTask(taskId);
            CreateSalesforceTask(leadOrContactId, dialStartDate, "Normal", null);
        }

        /// <summary>
        /// The only difference from SuggestNextActionIsRetryAt is the Low priority. The new task
        /// becomes eligible for fetching once dialStartDate has passed.
        /// </summary>
        public void SuggestNextActionIsRetryNotBefore(string taskId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Monitoring.Log(String.Format("Set retry not before on record {0}", taskId), m_ContextTrace);
            string leadOrContactId = GetLeadOrContactIdFromTask(taskId);
            CreateSalesforceTask(leadOrContactId, dialStartDate, "Low", null);
        }

        /// <summary>
        /// Only logs. No new task is created, so this source schedules no further call for the
        /// contact.
        /// </summary>
        public void SuggestNextActionIsDoNotRetry(string contactId, ContactState state, string agentId, bool increaseDialed)
        {
            Monitoring.Log(String.Format("Set do not retry on record {0}", contactId), m_ContextTrace);
        }

        /// <summary>
        /// Queues the contact again as a new Low priority task due one hour from now. The new
        /// activity and handler arguments are not stored.
        /// </summary>
        public void SetNewActivity(string taskId, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            Monitoring.Log(String.Format("Set new activity on record {0}", taskId), m_ContextTrace);
            string leadOrContactId = GetLeadOrContactIdFromTask(taskId);
            CreateSalesforceTask(leadOrContactId, DateTime.Now.AddHours(1), "Low", null);
        }

        /// <summary>
        /// Attaches a qualification to an existing dialing history entry and keeps its start time.
        /// A task with no entry, because SetDialingStarted has not run yet or the task is already
        /// terminated, is ignored. SetContactTerminated later turns the stored Id into the
        /// qualification's description.
        /// </summary>
        public void SetQualification(string taskId, string qualificationId)
        {
            Monitoring.Log(String.Format("Set qualification {1} on record {0}", taskId, qualificationId), m_ContextTrace);
            if (m_History.ContainsKey(taskId))
            {
                m_History[taskId] = new Tuple<DateTime, string>(m_History[taskId].Item1, qualificationId);
            }
        }

        public void VerifyMissedAndRetryNotBefore(int count, int delayInMinutes, int dialInProgressive)
        {
        }

        public void VerifyMissedAndRetryAt(int count, int delayInMinutes, int dialInProgressive)
        {
        }

        public void VerifyMissedAndDoNotRetry(int count)
        {
        }

        public void VerifyMissedAndCallback(int count, int delayInMinutes, int dialInProgressive)
        {
        }

        /// <summary>
        /// Returns null for every input; lookups by task Id go through GetContact(string).
        /// </summary>
        public ContactInformation GetContact(string contactId, string customerId)
        {
            return null;
        }

        public IDictionary<string, int> DBAction(string toExecute)
        {
            return null;
        }
        #endregion // IContactDataSource

        /// <summary>
        /// Non-targeted callbacks come from the same pool as ordinary contacts.
        /// </summary>
        public ContactInformation[] GetNonTargetedCallbacks(int count, MediaType media, string currentActivity, bool needDialingModeOverride)
        {
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// Starts or restarts the call clock for a task and clears any earlier qualification, so a
        /// redial resets both. SetContactTerminated later derives the call duration from this time.
        /// </summary>
        public void SetDialingStarted(string taskId)
        {
            if (m_History.ContainsKey(taskId))
            {
                m_History[taskId] = new Tuple<DateTime, string>(DateTime.Now, null);
            }
            else
            {
                m_History.TryAdd(taskId, new Tuple<DateTime, string>(DateTime.Now, null));
            }
        }

        /// <summary>
        /// Completes the Salesforce task for a dialing history entry, then removes the entry. It
        /// writes the seconds elapsed since SetDialingStarted and a result text naming the agent
        /// and, when one is set, the qualification description. Tasks without an entry are skipped.
        /// Any exception, such as a lookup through an unset m_Admin, is logged and leaves the entry
        /// in place, because the removal comes after the completion.
        /// </summary>
        public void SetContactTerminated(string taskId, string agentId)
        {
            try
            {
                if (m_History.ContainsKey(taskId))
                {
                    if (string.IsNullOrEmpty(m_History[taskId].Item2))
                    {
                        // Example: dialing started at 10:00:00 and terminated at 10:02:30.9 gives
                        // a TimeSpan that CompleteSalesforceTask writes as 150 seconds.
                        CompleteSalesforceTask(taskId, DateTime.Now.Subtract(m_History[taskId].Item1), string.Format("Handled by {0}", m_Admin.GetAgent(agentId).DisplayText));
                    }
                    else
                    {
                        CompleteSalesforceTask(taskId, DateTime.Now.Subtract(m_History[taskId].Item1), string.Format("Handled by {0}: {1}", m_Admin.GetAgent(agentId).DisplayText, m_Admin.GetQualification(m_History[taskId].Item2).Description));
                    }
                    Tuple<DateTime, string> t;
                    m_History.TryRemove(taskId, out t);
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }

        #region private methods...

        private string m_Id;
        private string m_Connection;
        protected XmlNodeList m_Configuration;
        /// <summary>
        /// Logged-in partner API client. ResetPartnerApi creates it, and it is set to null after
        /// any SoapException so that the next call logs in again.
        /// </summary>
        private SforceService m_PartnerApi;
        private string m_Login;
        private string m_Password;
        /// <summary>
        /// Record Id used as WhatId, both to filter the fetched tasks and on every task this class
        /// creates.
        /// </summary>
        private string m_SFCampaignOrAccountId;
        /// <summary>
        /// Cache behind DialerUserId; it stays empty until a lookup succeeds.
        /// </summary>
        private string m_DialerUserId;
        /// <summary>
        /// Lookups through this field are wrapped in try blocks, so when it was never set they fail
        /// quietly and the step that needs them is skipped.
        /// </summary>
        private ZalriRex.Admin.AdminAccess m_Admin;
        /// <summary>
        /// Write position in the five-slot profit ring used by LastProfit and ExpectedProfit.
        /// </summary>
        private int m_LastExpectedProfitIndex;
        /// <summary>
        /// Becomes true once the ring has wrapped, after which ExpectedProfit divides by all five
        /// slots.
        /// </summary>
        private bool m_LastExpectedProfitsInitialized;
        /// <summary>
        /// Number of fetches in a row whose query returned no record set; it is reset when a fetch
        /// claims any contact.
        /// </summary>
        private int m_ConsecutiveEndDetections;
        /// <summary>
        /// Number of fetches answered empty since the end-detection limit was reached; every real
        /// query resets it.
        /// </summary>
        private int m_SkipCount;
        /// <summary>
        /// Label passed with every log line, built from the source Id in Initialize.
        /// </summary>
        private string m_ContextTrace;
        private ZalriRex.ApplicationServer.Diagnostics.IMonitoring m_Monitoring;

        private int[] m_LastExpectedProfits = new int[5];
        private int m_MaxConsecutiveEndDetection = 100;
        private int m_MaxSkipCount = 5;
        private bool m_UseConnectionPool = true;
        /// <summary>
        /// Dialing history keyed by task Id, holding when dialing started and the qualification Id
        /// (or null). SetDialingStarted adds entries and SetContactTerminated removes them.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<DateTime, string>> m_History = new ConcurrentDictionary<string, Tuple<DateTime, string>>();

        /// <summary>
        /// Escapes a value for use between single quotes in a SOQL string literal, doubling
        /// backslashes first and then escaping quotes. The order matters: escaping the quotes first
        /// would let the backslash step double the backslash it had just added. Example: a'b\c
        /// becomes a\'b\\c. A null or empty value is returned unchanged, and string.Format then
        /// renders it as an empty literal.
        /// </summary>
        private static string EscapeSoql(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Logs in only when no client exists, so every method can call this first and reuse one
        /// session until a SoapException clears m_PartnerApi. The configured connection URL is used
        /// only for the login call. Afterwards the client switches to the server URL and session Id
        /// that the login returned, and all later calls go there. A login failure throws into the
        /// calling method's catch blocks.
        /// </summary>
        private void ResetPartnerApi()
        {
            if (this.m_PartnerApi == null)
            {
                this.m_PartnerApi = new SforceService();
                this.m_PartnerApi.Url = this.m_Connection;
                LoginResult lr = this.m_PartnerApi.login(this.m_Login, this.m_Password);
                this.m_PartnerApi.SessionHeaderValue = new SessionHeader();
                this.m_PartnerApi.SessionHeaderValue.sessionId = lr.sessionId;
                this.m_PartnerApi.Url = lr.serverUrl;
            }
        }

        /// <summary>
        /// Returns the WhoId of a task, meaning the lead or contact it concerns, or null when no
        /// task matched or the query failed. The follow-up task methods use it to link new tasks to
        /// the same person.
        /// </summary>
        private string GetLeadOrContactIdFromTask(string strTaskId)
        {
            try
            {
                ResetPartnerApi();
                #region SFDC-Query - Browse Contacts(s)
                {
                    string strSoqlQuery;

                    strSoqlQuery = "SELECT WhoId FROM Task"
                        + string.Format(@" where id = '{0}'",
                                        EscapeSoql(strTaskId));

                    QueryResult qr = null;
                    qr = this.m_PartnerApi.query(strSoqlQuery);
                    if (qr != null && qr.records != null)
		            {
                        #region SFDC-Result - List Contact(s)
                        {
                            foreach (sObject o in qr.records)
                            {
                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(o.Any[0].OwnerDocument.NameTable);
                                nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");
                                return o.Any[0].InnerText;
                            }
                        }
                        #endregion // SFDC-Result - List Contact(s)
                    }
                }
                #endregion // SFDC-Query - Browse Contacts(s)
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return null;
        }

        /// <summary>
        /// Maps a Salesforce user Id to its UserName, which is then matched against agent accounts;
        /// returns null when no user matched or an error occurred.
        /// </summary>
        private string GetSalesforceAccountFromUserId(string strSFUserId)
        {
            try
            {
                ResetPartnerApi();
                #region SFDC-Query - Browse Contacts(s)

                {
                    string strSoqlQuery;

                    strSoqlQuery = "SELECT UserName FROM User"
                        + string.Format(@" WHERE Id='{0}'", EscapeSoql(strSFUserId));

                    QueryResult qr = null;
                    qr = this.m_PartnerApi.query(strSoqlQuery);
                    if (qr != null && qr.records != null)
		            {
                        #region SFDC-Result - List Contact(s)
                        {
                            foreach (sObject o in qr.records)
                            {
                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(o.Any[0].OwnerDocument.NameTable);
                                nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");
                                return o.Any[0].InnerText;
                            }
                        }
                        #endregion // SFDC-Result - List Contact(s)
                    }
                }
                #endregion // SFDC-Query - Browse Contacts(s)
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return null;
        }

        /// <summary>
        /// Inverse of GetSalesforceAccountFromUserId: returns the Id of the user whose UserName
        /// equals strAccount, or null. It is used for the dialer login and for the owners of new
        /// callback tasks.
        /// </summary>
        private string GetSalesforceUserIdFromAccount(string strAccount)
        {
            try
            {
                ResetPartnerApi();
                #region SFDC-Query - Browse Contacts(s)

                {
                    string strSoqlQuery;

                    strSoqlQuery = "SELECT Id FROM User"
                        + string.Format(@" WHERE UserName='{0}'", EscapeSoql(strAccount));
                    QueryResult qr = null;
                    qr = this.m_PartnerApi.query(strSoqlQuery);
                    if (qr != null && qr.records != null)
		            {
                        #region SFDC-Result - List Contact(s)
                        {
                            foreach (sObject o in qr.records)
                            {
                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(o.Any[0].OwnerDocument.NameTable);
                                nsmgr.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");
                                return o.Any[0].InnerText;
                            }
                        }
                        #endregion // SFDC-Result - List Contact(s)
                    }
                }
                #endregion // SFDC-Query - Browse Contacts(s)
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return null;
        }

        /// <summary>
        /// Creates a Not Started task with Subject Call, the given priority and due time, linked by
        /// WhoId to the lead or contact and by WhatId to the configured record. The task therefore
        /// matches the fetch queries once its ActivityDate and ReminderDateTime have passed.
        /// ownerId is treated as a user name and resolved to a Salesforce user Id for OwnerId; when
        /// it is empty or cannot be resolved, no OwnerId is sent. Returns the new task Id, or null
        /// when creation failed or threw.
        /// </summary>
        private string CreateSalesforceTask(string leadOrContactId, DateTime dueDate, string priority, string ownerId)
        {
            try
            {
                ResetPartnerApi();

                List<XmlElement> elements = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement element;

                element = doc.CreateElement("Subject");
                element.AppendChild(doc.CreateTextNode("Call"));
                elements.Add(element);

                element = doc.CreateElement("ActivityDate");
                // The same dueDate is written twice: as ActivityDate, using an explicit date-time
                // pattern with offset, and as ReminderDateTime, in local XML form. These are the
                // two fields the fetch queries compare against today and now.
                element.AppendChild(doc.CreateTextNode(XmlConvert.ToString(dueDate, "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                elements.Add(element);

                element = doc.CreateElement("ReminderDateTime");
                element.AppendChild(doc.CreateTextNode(XmlConvert.ToString(dueDate, XmlDateTimeSerializationMode.Local)));
                elements.Add(element);

                element = doc.CreateElement("CallObject");
                element.AppendChild(doc.CreateTextNode("NCS 2.2"));
                elements.Add(element);

                element = doc.CreateElement("Priority");
                element.AppendChild(doc.CreateTextNode(priority));
                elements.Add(element);

                element = doc.CreateElement("CallType");
                element.AppendChild(doc.CreateTextNode("Outbound"));
                elements.Add(element);

                element = doc.CreateElement("WhoId");
                element.AppendChild(doc.CreateTextNode(leadOrContactId));
                elements.Add(element);

                element = doc.CreateElement("WhatId");
                element.AppendChild(doc.CreateTextNode(m_SFCampaignOrAccountId));
                elements.Add(element);

                element = doc.CreateElement("Status");
                element.AppendChild(doc.CreateTextNode("Not Started"));
                elements.Add(element);
                if (!string.IsNullOrEmpty(ownerId))
                {
                    string sfUserId = GetSalesforceUserIdFromAccount(ownerId);
                    if (!string.IsNullOrEmpty(sfUserId))
                    {
                        element = doc.CreateElement("OwnerId");
                        element.AppendChild(doc.CreateTextNode(sfUserId));
                        elements.Add(element);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Could not find a salesforce user with account {0}! Targeted callback will be handled like non targeted.", ownerId), m_ContextTrace);
                    }
                }

                sObject s = new sObject();

                s.type = "Task";
                s.Any = elements.ToArray();

                // Only one object is sent, so the first result decides: its Id is returned on
                // success, otherwise the errors are logged and null is returned.
                SaveResult[] results = m_PartnerApi.create(new sObject[] { s });

                foreach (SaveResult sr in results)
                {
                    if (sr.success)
                    {
                        Monitoring.Log("Creation succeeded!", m_ContextTrace);
                        return sr.id;
                    }
                    else
                    {
                        Monitoring.Log(String.Format("Creation failed with {0} errors", sr.errors.Length), m_ContextTrace);
                        foreach (Error err in sr.errors)
                        {
                            Monitoring.Log(String.Format("\t{0}", err), m_ContextTrace);
                        }
                    }

                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                this.m_PartnerApi = null; 
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
            return null;
        }

        /// <summary>
        /// Closes a task by setting Status to Completed, the call duration in whole seconds and
        /// callResult as its disposition. Failures are only logged, so the caller cannot tell
        /// whether the task was closed.
        /// </summary>
        private void CompleteSalesforceTask(string taskId, TimeSpan callDuration, string callResult)
        {
            try
            {
                ResetPartnerApi();

                List<XmlElement> elements = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement element;

                element = doc.CreateElement("CallDurationInSeconds");
                // The cast truncates, so 150.9 seconds is written as 150.
                element.AppendChild(doc.CreateTextNode(XmlConvert.ToString((int)callDuration.TotalSeconds)));
                elements.Add(element);

                element = doc.CreateElement("Status");
                element.AppendChild(doc.CreateTextNode("Completed"));
                elements.Add(element);

                element = doc.CreateElement("CallDisposition");
                element.AppendChild(doc.CreateTextNode(callResult));
                elements.Add(element);

                sObject s = new sObject();

                s.type = "Task";
                s.Id = taskId;
                s.Any = elements.ToArray();

                SaveResult[] results = m_PartnerApi.update(new sObject[] { s });

                foreach (SaveResult sr in results)
                {
                    if (sr.success)
                    {
                        Monitoring.Log("Update succeeded!", m_ContextTrace);
                    }
                    else
                    {
                        Monitoring.Log(String.Format("Update failed with {0} errors", sr.errors.Length), m_ContextTrace);
                        foreach (Error err in sr.errors)
                        {
                            Monitoring.Log(String.Format("\t{0}", err), m_ContextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
                this.m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), m_ContextTrace);
            }
        }
                #endregion // private methods...
    }
}
