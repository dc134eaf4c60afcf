/*
 * Feeds a dialer with Salesforce campaign members and writes each member's dial outcome back to
 * the same records through the SOAP partner API. Initialize reads the credentials and custom field
 * names from XML configuration. Every query or update then goes through ResetPartnerApi, which
 * logs in once; any SOAP fault drops the session so the next call logs in again. GetNextContacts
 * and GetTargetedCallbacks select members by a status field, a dial start date and a target
 * handler, lowest priority value first. The fetch, retry and unlock methods move members between
 * the Excluded, ToCall and ToCallback statuses, while SetDialingStarted, SetQualification and
 * SetContactTerminated share m_History to open, annotate and close a call Task.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Collections.Specialized;
using System.Collections.Concurrent;

using ZalriRex;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Admin;
using SFS = SFContactsProvider.SFS;

namespace ZalriRex.Dialer
{
    /// <summary>
    /// Implements IContactsDataSource5 against one Salesforce campaign, whose id comes from the
    /// dataSource argument of Initialize; an empty id makes every fetch method return no contacts.
    /// Errors from Salesforce calls are caught and logged through Monitoring, so callers get empty
    /// or partial results instead of exceptions from those calls.
    /// </summary>
    public class SFContactsProvider : IContactsDataSource5
    {
        /// <summary>
        /// Default API names of the custom CampaignMember fields; Initialize replaces any of them
        /// that a Fields element carries as an attribute. They are placed into SOQL text and used
        /// as XML element names in updates, so each must be a valid field name.
        /// </summary>
        private string FieldPriorityField = "belnolia__Dialer_priority__c";
        private string FieldStatus = "belnolia__Dialer_status__c";
        private string FieldTargetDestination = "belnolia__Dialer_target_destination__c";
        private string FieldTargetHandler = "belnolia__Dialer_target_handler__c";
        private string FieldDialStartDate = "belnolia__Dial_start_date__c";
        private string FieldLastContactId = "belnolia__Last_contact_id__c";
        private string FieldLastDialStatus = "belnolia__Last_dial_status__c";
        private string FieldLastDialerTry = "belnolia__Last_dialer_try__c";
        /// <summary>
        /// Five profit samples averaged by ExpectedProfit; LastProfit writes into the slot at
        /// m_LastExpectedProfitIndex.
        /// </summary>
        private Int32[] LastExpectedProfits = new Int32[5];
        /// <summary>
        /// Number of empty answers in a row after which GetNextContacts starts skipping queries;
        /// zero or less turns the skipping off.
        /// </summary>
        private Int32 MaxConsecutiveEndDetection = 100;
        /// <summary>
        /// How many calls in a row GetNextContacts answers with an empty array, without querying,
        /// once the end threshold has been reached.
        /// </summary>
        private Int32 MaxSkipCount = 5;
        private bool m_UseConnectionPool = true;

        /// <summary>
        /// Calls in progress, keyed by campaign member id. Item1 is the Task id from CreateTask,
        /// Item2 the local time dialing started and Item3 the qualification id from
        /// SetQualification, or null until then. SetDialingStarted adds or replaces entries, and
        /// SetContactTerminated removes them.
        /// </summary>
        private ConcurrentDictionary<string, Tuple<string, DateTime, string>> m_History = new ConcurrentDictionary<string, Tuple<string, DateTime, string>>();
        private string m_Id;
        /// <summary>
        /// Login endpoint URL; ResetPartnerApi uses it only for the login call and then switches
        /// the client to the server URL returned by the login.
        /// </summary>
        private string m_Connection;
        protected XmlNodeList m_Configuration;
        /// <summary>
        /// Logged-in partner API client, created lazily by ResetPartnerApi and set back to null in
        /// every SoapException handler so the next call starts a fresh session.
        /// </summary>
        private SFS.SforceService m_PartnerApi = null; 
        private string m_Login;
        private string m_Password;
        /// <summary>
        /// Campaign id taken from the dataSource argument; it is inserted into SOQL only after
        /// passing through EscapeSoql.
        /// </summary>
        private string m_SFCampaignId;
        /// <summary>
        /// Admin lookup for agent, activity and qualification descriptions. It stays null when the
        /// five-argument Initialize is used, and then every description lookup throws and is
        /// caught.
        /// </summary>
        private AdminAccess m_Admin = null;

        /// <summary>
        /// Optional target fields for the last agent, activity and qualification. A name that is
        /// never configured stays null, and the matching value is then not written.
        /// </summary>
        private string m_FieldLastAgentId;
        private string m_FieldLastAgentDescription;

        private string m_FieldLastActivityId;
        private string m_FieldLastActivityDescription;

        private string m_FieldLastQualificationId;
        private string m_FieldLastQualificationDescription;

        /// <summary>
        /// Count of GetNextContacts queries in a row that returned no record array; it goes back to
        /// zero as soon as one call yields at least one contact.
        /// </summary>
        private Int32 m_ConsecutiveEndDetections = 0;
        /// <summary>
        /// Calls skipped since the end threshold was reached; GetNextContacts resets it to zero
        /// whenever it runs a real query.
        /// </summary>
        private Int32 m_SkipCount = 0;

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Orders providers by ExpectedProfit, so 3 against 5 gives a negative result. A null
        /// argument or an object that is not an IContactsDataSource gives -1, which sorts this
        /// provider before it.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj == null)
                return -1;
            if (obj is IContactsDataSource)
                return this.ExpectedProfit.CompareTo((obj as IContactsDataSource).ExpectedProfit);
            return -1;
        }


        /// <summary>
        /// Slot that LastProfit writes, and the base of the divisor that ExpectedProfit uses until
        /// all five slots count.
        /// </summary>
        private Int32 m_LastExpectedProfitIndex = 0;
        /// <summary>
        /// Set once the index has reached the last slot; from then on ExpectedProfit divides by the
        /// full array length.
        /// </summary>
        private bool m_LastExpectedProfitsInitialized = false;

        /// <summary>
        /// Reading returns the sample at the current index. Writing stores the value in that slot,
        /// but when the index sits on the last slot the setter first marks the buffer full and
        /// moves the index to zero, so the value lands in slot zero.
        /// </summary>
        public Int32 LastProfit
        {
            get
            {
                return this.LastExpectedProfits[m_LastExpectedProfitIndex];
            }
            set
            {
                if (m_LastExpectedProfitIndex == this.LastExpectedProfits.Length - 1)
                {
                    m_LastExpectedProfitsInitialized = true;
                    m_LastExpectedProfitIndex = 0;
                }
                this.LastExpectedProfits[m_LastExpectedProfitIndex] = value;
            }
        }


        public String Id
        {
            get
            {
                return m_Id;
            }
        }

        /// <summary>
        /// Integer mean of the samples. All five slots are summed, then divided by five once the
        /// buffer is marked full, or by index plus one before that. With the index at 0 and slot 0
        /// holding 1 the result is 1 / 1 = 1. A full buffer holding 1, 1, 1, 0, 0 gives 3 / 5 = 0
        /// because the division is integer.
        /// </summary>
        public Int32 ExpectedProfit
        {
            get
            {
                // Sum over every slot, including slots never written, which still hold zero.
                Int32 Bab = 0;
                for (Int32 i = 0; i < this.LastExpectedProfits.Length; i++)
                {
                    Bab += this.LastExpectedProfits[i];
                }
                if (m_LastExpectedProfitsInitialized)
                    return Bab / this.LastExpectedProfits.Length;
                else
                    return Bab / (m_LastExpectedProfitIndex + 1);
            }
        }

        /// <summary>
        /// Setting zero or a negative value disables the skip gate in GetNextContacts.
        /// </summary>
        public Int32 MaxConsecutiveEndDetections
        {
            get { return this.MaxConsecutiveEndDetection; }
            set { this.MaxConsecutiveEndDetection = value; }
        }

        public Int32 MaxRetrievalSkipped
        {
            get { return this.MaxSkipCount; }
            set { this.MaxSkipCount = value; }
        }

        public Boolean UseConnectionPool
        {
            get { return this.m_UseConnectionPool; }
            set { this.m_UseConnectionPool = value; }
        }

        private IMonitoring m_Monitoring = null;
        /// <summary>
        /// Never returns null. Without an assigned monitor, the getter creates a NullMonitoring
        /// with commands, errors, information, exceptions and warnings enabled, and keeps that
        /// instance for later calls.
        /// </summary>
        public IMonitoring Monitoring
        {
            get
            {
                if (m_Monitoring == null)
                {
                    m_Monitoring = new NullMonitoring();
                    m_Monitoring.LogLevel = MonitoringLevel.Commands | MonitoringLevel.Errors | MonitoringLevel.Information | MonitoringLevel.Exceptions | MonitoringLevel.Warnings;
                }
                return m_Monitoring;
            }
            set
            {
                m_Monitoring = value;
            }
        }

        /// <summary>
        /// Log context of the form ContactsProvider(id), set by Initialize; it is null before that.
        /// </summary>
        private string contextTrace = null;

        /// <summary>
        /// Escapes a value for a single-quoted SOQL literal. Backslashes are doubled before quotes
        /// are escaped; in the other order the backslash added for a quote would be doubled as
        /// well. For example, it's becomes it\'s and a\b becomes a\\b. Null stays null, which
        /// string.Format then writes as an empty literal.
        /// </summary>
        private static string EscapeSoql(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Stores the id, connection URL and campaign id, then scans the configuration nodes. A
        /// Credentials node supplies Login and Password, a Fields node overrides each field name
        /// whose attribute is present, and nodes with any other name are ignored. When several
        /// nodes of one kind exist, later ones win for the attributes they carry. No Salesforce
        /// call is made here; the login happens on first use.
        /// </summary>
        public void Initialize(String id, String connection, String dataSource, XmlNodeList configuration, NameValueCollection extraData)
        {
            contextTrace = string.Format("ContactsProvider({0})", id);

            m_Id = id;
            m_Connection = connection;

            m_SFCampaignId = dataSource;
            // A missing campaign id is only logged; each fetch method checks it again and returns
            // nothing.
            if (string.IsNullOrEmpty(m_SFCampaignId))
            {
                Monitoring.Log("No Salesforce campaign id specified!", contextTrace);               
            }
            else
            {
                Monitoring.Log(string.Format("Salesforce campaign id: {0}", m_SFCampaignId), contextTrace);                
            }

            m_Configuration = configuration;

            XmlAttribute attr = null;
            for (int i = 0; i < configuration.Count; i++)
            {
                // The switch on node names is case-sensitive, so a node called fields is skipped.
                switch (configuration[i].Name)
                {
                    case "Credentials":
                        attr = configuration[i].Attributes["Login"];
                        // An absent attribute leaves the current value in place. Because only null
                        // is checked, an attribute present with an empty value still replaces it.
                        if (attr != null && attr.Value != null)
                            m_Login = attr.Value;
                        attr = configuration[i].Attributes["Password"];
                        if (attr != null && attr.Value != null)
                            m_Password = attr.Value;
                        break;
                    case "Fields":
                        attr = configuration[i].Attributes["LastDialStatus"];
                        if (attr != null && attr.Value != null)
                            FieldLastDialStatus = attr.Value;
                        attr = configuration[i].Attributes["PriorityField"];
                        if (attr != null && attr.Value != null)
                            FieldPriorityField = attr.Value;
                        attr = configuration[i].Attributes["Status"];
                        if (attr != null && attr.Value != null)
                            FieldStatus = attr.Value;
                        attr = configuration[i].Attributes["TargetDestination"];
                        if (attr != null && attr.Value != null)
                            FieldTargetDestination = attr.Value;
                        attr = configuration[i].Attributes["TargetHandler"];
                        if (attr != null && attr.Value != null)
                            FieldTargetHandler = attr.Value;
                        attr = configuration[i].Attributes["DialStartDate"];
                        if (attr != null && attr.Value != null)
                            FieldDialStartDate = attr.Value;
                        attr = configuration[i].Attributes["LastContactId"];
                        if (attr != null && attr.Value != null)
                            FieldLastContactId = attr.Value;
                        attr = configuration[i].Attributes["LastDialerTry"];
                        if (attr != null && attr.Value != null)
                            FieldLastDialerTry = attr.Value;
                        attr = configuration[i].Attributes["LastAgentId"];
                        if (attr != null && attr.Value != null)
                            m_FieldLastAgentId = attr.Value;
                        attr = configuration[i].Attributes["LastAgentDescription"];
                        if (attr != null && attr.Value != null)
                            m_FieldLastAgentDescription = attr.Value;
                        attr = configuration[i].Attributes["LastActivityId"];
                        if (attr != null && attr.Value != null)
                            m_FieldLastActivityId = attr.Value;
                        attr = configuration[i].Attributes["LastActivityDescription"];
                        if (attr != null && attr.Value != null)
                            m_FieldLastActivityDescription = attr.Value;
                        attr = configuration[i].Attributes["LastQualificationId"];
                        if (attr != null && attr.Value != null)
                            m_FieldLastQualificationId = attr.Value;
                        attr = configuration[i].Attributes["LastQualificationDescription"];
                        if (attr != null && attr.Value != null)
                            m_FieldLastQualificationDescription = attr.Value;
                        break;
                }
            }
        }

        /// <summary>
        /// Creates and logs in the partner API client only when none exists; an existing client is
        /// reused as it is. Every caller invokes it first inside its own try, so a failed login is
        /// caught and logged by that caller.
        /// </summary>
        private void ResetPartnerApi()
        {
            if (m_PartnerApi == null)
            {
                m_PartnerApi = new SFS.SforceService();
                m_PartnerApi.Url = m_Connection;
                // The login is sent to m_Connection. The next steps put the session id into the
                // SOAP header and switch Url to the server URL from the login result, which later
                // queries and updates are sent to.
                SFS.LoginResult login = m_PartnerApi.login(m_Login, m_Password);
                m_PartnerApi.SessionHeaderValue = new SFS.SessionHeader();
                m_PartnerApi.SessionHeaderValue.sessionId = login.sessionId;
                m_PartnerApi.Url = login.serverUrl;
            }
        }

        public SystemDataInformation GetSystemDataInformation(MediaType media, string activity)
        {
            return null;
        }

        /// <summary>
        /// Loads one campaign member by id as a callback contact. The result carries the member id,
        /// the lead or contact id and the target handler, with IsCallback set. Before returning, it
        /// marks the member Excluded and stamps the last dialer try, as GetNextContacts does. It
        /// returns null without a campaign id, when no row matches, or when the query throws. If
        /// the later update throws, the contact already built is still returned.
        /// </summary>
        public ContactInformation GetContact(String contactId)
        {
            ContactInformation contact = null;

            if (String.IsNullOrEmpty(m_SFCampaignId))
                return null;

            try
            {              
                ResetPartnerApi();
                // The selected columns fix the positions read below: Any[0] is the member Id,
                // Any[1] the lead sub-record, Any[2] the contact sub-record, Any[3] the target
                // destination and Any[4] the target handler.
                string query = string.Format("SELECT Id, lead.id, lead.phone, lead.mobilephone, contact.id, contact.phone, contact.mobilephone, {0}, {1}  FROM CampaignMember where id = '{2}'", this.FieldTargetDestination, this.FieldTargetHandler, EscapeSoql(contactId));
                Monitoring.Log(string.Format("Requesting contacts {1} using {0}", query, contactId), contextTrace);
                SFS.QueryResult result = m_PartnerApi.query(query);
                if (result != null && result.records != null)
                {
                    foreach (SFS.sObject so in result.records)
                    {
                        // Nested lead and contact fields sit in the partner sObject namespace, so
                        // the XPath lookups need the sf prefix bound to it, using the name table
                        // of the returned element's document.
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[1].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        string campaignMemberId = so.Any[0].InnerText;
                        string customerId = null;
                        string phone = null;
                        string mobile = null;
                        // When both a lead and a contact are linked, the contact block runs
                        // second, so its id and numbers replace the lead's.
                        if (so.Any[1].SelectSingleNode("sf:Id", ns) != null)
                        {
                            customerId = so.Any[1].SelectSingleNode("sf:Id", ns).InnerText;
                            phone = so.Any[1].SelectSingleNode("sf:Phone", ns).InnerText;
                            mobile = so.Any[1].SelectSingleNode("sf:MobilePhone", ns).InnerText;
                        }
                        if (so.Any[2].SelectSingleNode("sf:Id", ns) != null)
                        {
                            customerId = so.Any[2].SelectSingleNode("sf:Id", ns).InnerText;
                            phone = so.Any[2].SelectSingleNode("sf:Phone", ns).InnerText;
                            mobile = so.Any[2].SelectSingleNode("sf:MobilePhone", ns).InnerText;
                        }
                        string destinationFromField = so.Any[3].InnerText;
                        string handlerFromField = so.Any[4].InnerText;

                        contact = new ContactInformation();
                        // Every contact gets an expected profit of 1, and that value is also
                        // pushed into the profit samples below.
                        contact.ExpectedProfit = 1;
                        contact.ContactId = campaignMemberId;
                        contact.CustomerId = customerId;
                        contact.TargetHandler = handlerFromField;
                        contact.IsCallback = true;

                        // Destinations are added in the order target destination, phone, mobile,
                        // and only when non-empty. A member with no numbers at all therefore
                        // yields a contact with no destinations.
                        if (!String.IsNullOrEmpty(destinationFromField))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = destinationFromField;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            contact.AddDestination(cd);
                        }
                        if (!String.IsNullOrEmpty(phone))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = phone;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            contact.AddDestination(cd);
                        }
                        if (!String.IsNullOrEmpty(mobile))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = mobile;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            contact.AddDestination(cd);
                        }

                        LastProfit = contact.ExpectedProfit;

                        // Marks the member Excluded so that the selection queries, which accept
                        // only null, empty, ToCall or ToCallback, skip it until another method
                        // sets the status back. The last dialer try gets the current local time in
                        // Local serialization mode.
                        SFS.sObject so2 = new SFS.sObject();                        
                        so2.type = "CampaignMember";
                        so2.Id = campaignMemberId;

                        List<XmlElement> updates = new List<XmlElement>();
                        XmlDocument doc = new XmlDocument();
                        XmlElement elem = doc.CreateElement(FieldStatus);
                        elem.AppendChild(doc.CreateTextNode("Excluded"));
                        updates.Add(elem);
                        elem = doc.CreateElement(FieldLastDialerTry);
                        elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)));
                        updates.Add(elem);
                        so2.Any = updates.ToArray();

                        // One update call per record. A failed SaveResult is logged error by error
                        // but does not stop the loop or change the returned contact.
                        SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so2 });
                        foreach (SFS.SaveResult s in updateRes)
                        {
                            if (s.success)
                            {
                                Monitoring.Log("Update succeeded!", contextTrace);
                            }
                            else
                            {
                                Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                                foreach (SFS.Error err in s.errors)
                                {
                                    Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                                }
                            }
                        }
                    }
                }
            }
            catch(System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                // A SOAP fault drops the client so the next call logs in again; any other
                // exception is logged and the session is kept.
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }

            return contact;
        }

        /// <summary>
        /// Fetches up to count fresh campaign members: status null, empty, ToCall or ToCallback, no
        /// target handler, and a dial start date that is null or already past, with the lowest
        /// priority value first. Each fetched member is immediately marked Excluded and stamped,
        /// with one update per row. Rows fill the array from index zero and the remaining slots
        /// stay null, so callers must skip null entries.
        /// </summary>
        private ContactInformation[] GetNextContacts(int count, MediaType media)
        {
            // Every slot that is never filled stays null, including all of them when the query
            // throws.
            ContactInformation[] callbacks = new ContactInformation[count];
            if (String.IsNullOrEmpty(m_SFCampaignId))
                return new ContactInformation[0];

            // Skip gate, shown with the defaults 100 and 5. After 100 empty answers in a row, the
            // next 5 calls return an empty array without querying. The 6th call resets m_SkipCount
            // and queries; if that answer is also empty, the counter reaches 101 and another 5
            // calls are skipped.
            if (MaxConsecutiveEndDetection > 0 && m_ConsecutiveEndDetections >= MaxConsecutiveEndDetection && m_SkipCount < MaxSkipCount)
            {
                m_SkipCount++;
                return new ContactInformation[0];
            }
            m_SkipCount = 0;

            try
            {
                ResetPartnerApi();
                // Placeholders: {0} campaign id, {1} status field, {2} count, {3} priority field,
                // {4} target destination, {5} target handler, {6} dial start date, {7} the current
                // local time in Local mode. Requiring an empty handler leaves targeted members to
                // GetTargetedCallbacks. In the returned rows, Any[3] is the status column, Any[4]
                // the destination and Any[5] the handler.
                string query = string.Format("SELECT Id, lead.id, lead.phone, lead.mobilephone, contact.id, contact.phone, contact.mobilephone, {1}, {4}, {5} FROM CampaignMember where campaign.id='{0}' and ({6} = NULL or {6} < {7}) and ({1} = NULL or {1} = '' or {1} = 'ToCall' or {1} = 'ToCallback') and ({5} = NULL or {5} = '' ) order by {3} ASC LIMIT {2}", EscapeSoql(this.m_SFCampaignId), FieldStatus, count, FieldPriorityField, FieldTargetDestination, FieldTargetHandler, FieldDialStartDate, XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));
                Monitoring.Log(string.Format("Requesting {1} contacts using {0}", query, count), contextTrace);
                SFS.QueryResult result = m_PartnerApi.query(query);
                int fetched = 0;
                // Only a null result or a null record array counts as an end detection. An empty
                // but non-null array neither raises nor clears the counter.
                if (result != null && result.records != null)
                {
                    foreach (SFS.sObject so in result.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[1].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        string campaignMemberId = so.Any[0].InnerText;
                        string customerId = null;
                        string phone = null;
                        string mobile = null;
                        if (so.Any[1].SelectSingleNode("sf:Id", ns) != null)
                        {
                            customerId = so.Any[1].SelectSingleNode("sf:Id", ns).InnerText;
                            phone = so.Any[1].SelectSingleNode("sf:Phone", ns).InnerText;
                            mobile = so.Any[1].SelectSingleNode("sf:MobilePhone", ns).InnerText;
                        }
                        if (so.Any[2].SelectSingleNode("sf:Id", ns) != null)
                        {
                            customerId = so.Any[2].SelectSingleNode("sf:Id", ns).InnerText;
                            phone = so.Any[2].SelectSingleNode("sf:Phone", ns).InnerText;
                            mobile = so.Any[2].SelectSingleNode("sf:MobilePhone", ns).InnerText;
                        }
                        string priorityFromField = so.Any[3].InnerText;
                        string destinationFromField = so.Any[4].InnerText;
                        string handlerFromField = so.Any[5].InnerText;

                        // Unlike GetContact, these contacts carry no target handler and are not
                        // flagged as callbacks.
                        callbacks[fetched] = new ContactInformation();
                        callbacks[fetched].ExpectedProfit = 1;
                        callbacks[fetched].ContactId = campaignMemberId;
                        callbacks[fetched].CustomerId = customerId;
                        
                        if (!String.IsNullOrEmpty(destinationFromField))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = destinationFromField;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            callbacks[fetched].AddDestination(cd);
                        }
                        if (!String.IsNullOrEmpty(phone))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = phone;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            callbacks[fetched].AddDestination(cd);
                        }
                        if (!String.IsNullOrEmpty(mobile))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = mobile;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            callbacks[fetched].AddDestination(cd);
                        }

                        LastProfit = callbacks[fetched].ExpectedProfit;

                        SFS.sObject so2 = new SFS.sObject();                        
                        so2.type = "CampaignMember";
                        so2.Id = campaignMemberId;

                        List<XmlElement> updates = new List<XmlElement>();
                        XmlDocument doc = new XmlDocument();
                        XmlElement elem = doc.CreateElement(FieldStatus);
                        elem.AppendChild(doc.CreateTextNode("Excluded"));
                        updates.Add(elem);
                        elem = doc.CreateElement(FieldLastDialerTry);
                        elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local)));
                        updates.Add(elem);
                        so2.Any = updates.ToArray();

                        SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so2 });
                        foreach (SFS.SaveResult s in updateRes)
                        {
                            if (s.success)
                            {
                                Monitoring.Log("Update succeeded!", contextTrace);
                            }
                            else
                            {
                                Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                                foreach (SFS.Error err in s.errors)
                                {
                                    Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                                }
                            }
                        }

                        // The LIMIT already caps the rows at count; this check also keeps fetched
                        // inside the array bounds.
                        fetched++;
                        if (fetched >= count)
                            break;
                    }
                    
                }
                else
                {
                    // Stops at Int32.MaxValue, so repeated empty answers cannot overflow the
                    // counter.
                    if (m_ConsecutiveEndDetections < Int32.MaxValue)
                        m_ConsecutiveEndDetections++;
                }

                try
                {
                    // Any filled slot shows that the campaign still had members and clears the end
                    // counter.
                    for (int i = 0; i < callbacks.Length; i++)
                    {
                        if (callbacks[i] != null)
                        {
                            m_ConsecutiveEndDetections = 0;
                            break;
                        }
                    }
                }
                catch (Exception ieex)
                {
                    Monitoring.Log(ieex.ToString(), contextTrace);
                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }

            return callbacks;
        }

        /// <summary>
        /// currentActivity is ignored. This overload, GetNextProgressiveContacts and
        /// GetNonTargetedCallbacks share the same query, skip gate and Excluded marking.
        /// </summary>
        public ContactInformation[] GetNextContacts(int count, MediaType media, string currentActivity)
        {
            return GetNextContacts(count, media);
        }

        public ContactInformation[] GetNextProgressiveContacts(int count, MediaType media, string currentActivity)
        {
            return GetNextContacts(count, media);
        }

        /// <summary>
        /// Returns up to 50 members that pass the same status and dial start date filters as
        /// GetNextContacts but have a non-empty target handler, such as members written by
        /// SuggestNextActionIsCallback. Each carries its handler and the given activity id. Unlike
        /// GetNextContacts, it writes nothing back and leaves the end counters alone, so the same
        /// members are returned on every call until their status, date or handler changes.
        /// </summary>
        public ContactInformation[] GetTargetedCallbacks(MediaType media, string currentActivity)
        {
            int GetCount = 50;
            List<ContactInformation> callbacks = new List<ContactInformation>();
            if (String.IsNullOrEmpty(m_SFCampaignId))
                return new ContactInformation[0];

            try
            {
                ResetPartnerApi();
                // Same placeholders as the GetNextContacts query, with {2} fixed at 50; only the
                // handler condition is inverted to not null and not empty.
                string query = string.Format("SELECT Id, lead.id, lead.phone, lead.mobilephone, contact.id, contact.phone, contact.mobilephone, {1}, {4}, {5} FROM CampaignMember where campaign.id='{0}' and ({6} = NULL or {6} < {7}) and ({1} = NULL or {1} = '' or {1} = 'ToCall' or {1} = 'ToCallback') and ({5} <> NULL and {5} <> '' ) order by {3} ASC LIMIT {2}", EscapeSoql(this.m_SFCampaignId), FieldStatus, GetCount, FieldPriorityField, FieldTargetDestination, FieldTargetHandler, FieldDialStartDate, XmlConvert.ToString(DateTime.Now, XmlDateTimeSerializationMode.Local));
                SFS.QueryResult result = m_PartnerApi.query(query);
                int fetched = 0;
                if (result != null && result.records != null)
                {
                    foreach (SFS.sObject so in result.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[1].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        string campaignMemberId = so.Any[0].InnerText;
                        string customerId = null;
                        string phone = null;
                        string mobile = null;
                        if (so.Any[1].SelectSingleNode("sf:Id", ns) != null)
                        {
                            customerId = so.Any[1].SelectSingleNode("sf:Id", ns).InnerText;
                            phone = so.Any[1].SelectSingleNode("sf:Phone", ns).InnerText;
                            mobile = so.Any[1].SelectSingleNode("sf:MobilePhone", ns).InnerText;
                        }
                        if (so.Any[2].SelectSingleNode("sf:Id", ns) != null)
                        {
                            customerId = so.Any[2].SelectSingleNode("sf:Id", ns).InnerText;
                            phone = so.Any[2].SelectSingleNode("sf:Phone", ns).InnerText;
                            mobile = so.Any[2].SelectSingleNode("sf:MobilePhone", ns).InnerText;
                        }
                        string priorityFromField = so.Any[3].InnerText;
                        string destinationFromField = so.Any[4].InnerText;
                        string handlerFromField = so.Any[5].InnerText;

                        // The list grows by one entry per row, so this result has no null slots;
                        // when a call fails, the entries collected so far are returned.
                        callbacks.Add(new ContactInformation());
                        callbacks[callbacks.Count - 1].ExpectedProfit = 1;
                        callbacks[callbacks.Count - 1].ContactId = campaignMemberId;
                        callbacks[callbacks.Count - 1].CustomerId = customerId;
                        callbacks[callbacks.Count - 1].TargetHandler = handlerFromField;
                        callbacks[callbacks.Count - 1].ActivityId = currentActivity;

                        if (!String.IsNullOrEmpty(destinationFromField))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = destinationFromField;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            callbacks[callbacks.Count - 1].AddDestination(cd);
                        }
                        if (!String.IsNullOrEmpty(phone))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = phone;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            callbacks[callbacks.Count - 1].AddDestination(cd);
                        }
                        if (!String.IsNullOrEmpty(mobile))
                        {
                            ContactDestination cd = new ContactDestination();
                            cd.Destination = mobile;
                            cd.Cost = 0;
                            cd.Media = MediaType.Phonecall;
                            cd.Role = ContactDestinationRole.None;
                            cd.Type = ContactDestinationType.Voice;
                            callbacks[callbacks.Count - 1].AddDestination(cd);
                        }

                        // The profit samples are updated here as well, even though nothing is
                        // written to the record.
                        LastProfit = callbacks[callbacks.Count - 1].ExpectedProfit;

                        fetched++;
                        if (fetched >= GetCount)
                            break;
                    }

                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
            return callbacks.ToArray();
        }

        /// <summary>
        /// Puts the given members back to ToCall, with one update call per id, so they match the
        /// fetch queries again when their date and handler also qualify. A single sObject and its
        /// element array are reused, and only the Id changes between calls. A SOAP fault stops the
        /// loop and leaves the remaining ids unchanged.
        /// </summary>
        public void UnlockContacts(string[] ids)
        {
            // ids is read before the try, so a null array throws to the caller instead of being
            // logged.
            Monitoring.Log(string.Format("Unlocking {0} contacts...", ids.Length), contextTrace);
            
            try
            {                
                ResetPartnerApi();
                List<XmlElement> updates = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();                
                XmlElement elem = doc.CreateElement(FieldStatus);
                elem.AppendChild(doc.CreateTextNode("ToCall"));
                updates.Add(elem);
                SFS.sObject so = new SFS.sObject();
                so.type = "CampaignMember";                
                for(int i = 0; i < ids.Length; i++)
                {
                    so.Id = ids[i];
                    so.Any = updates.ToArray();
                    SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so });
                    foreach (SFS.SaveResult s in updateRes)
                    {
                        if (s.success)
                        {
                            Monitoring.Log("Update succeeded!", contextTrace);
                        }
                        else
                        {
                            Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                            foreach (SFS.Error err in s.errors)
                            {
                                Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                            }
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        /// <summary>
        /// Records the outcome of one dial attempt on the member internalId. contactId goes to the
        /// last contact id field and the disconnect reason's enum name to the last dial status
        /// field. The activity id and its description from the admin lookup are added only when
        /// their target field names are configured.
        /// </summary>
        public void SetContactDialingStatus(String internalId, String activity, String contactId, DialDisconnectionReason disconnectReason, String destination)
        {

            Monitoring.Log(string.Format("Set dialing status on record {0} (dialed on contact {1} for destination {2}): {3}", internalId, contactId, destination, disconnectReason), contextTrace);

            switch (disconnectReason)
            {
                case DialDisconnectionReason.Fax:
                    break;
                case DialDisconnectionReason.Error:
                    break;
                case DialDisconnectionReason.Busy:
                    break;
                case DialDisconnectionReason.NoAnswer:
                    break;
                case DialDisconnectionReason.Dropped:
                    break;
                case DialDisconnectionReason.CalledPartyNotRegistered:
                    break;
                case DialDisconnectionReason.PreemptByRedirection:
                    break;
                case DialDisconnectionReason.Answered:
                    break;
                case DialDisconnectionReason.AnsMachDetected:
                    break;
                case DialDisconnectionReason.Voice:
                    break;
                case DialDisconnectionReason.SitProgress:
                    break;
                case DialDisconnectionReason.ProspectBusy:
                    break;
            }

            try
            {
                ResetPartnerApi();

                List<XmlElement> updates = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elem = doc.CreateElement(FieldLastContactId);
                elem.AppendChild(doc.CreateTextNode(contactId));
                updates.Add(elem);
                elem = doc.CreateElement(FieldLastDialStatus);
                elem.AppendChild(doc.CreateTextNode(disconnectReason.ToString()));
                updates.Add(elem);

                if (!String.IsNullOrEmpty(m_FieldLastActivityId))
                {
                    elem = doc.CreateElement(m_FieldLastActivityId);
                    elem.AppendChild(doc.CreateTextNode(activity));
                    updates.Add(elem);
                }
                if (!String.IsNullOrEmpty(m_FieldLastActivityDescription))
                {
                    elem = doc.CreateElement(m_FieldLastActivityDescription);
                    // A missing admin or an unknown activity throws inside this try. The element
                    // is still added, but with no text.
                    try
                    {
                        elem.AppendChild(doc.CreateTextNode(m_Admin.GetActivity(activity).Description));
                    }
                    catch { }
                    updates.Add(elem);
                }

                SFS.sObject so = new SFS.sObject();
                so.type = "CampaignMember";
                so.Id = internalId;
                so.Any = updates.ToArray();
                SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so });
                foreach (SFS.SaveResult s in updateRes)
                {
                    if (s.success)
                    {
                        Monitoring.Log("Update succeeded!", contextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                        foreach (SFS.Error err in s.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        /// <summary>
        /// Turns a member into a targeted callback. It writes priority -2, status ToCallback, the
        /// requested dial start date, destination and handler, and also the agent id and name when
        /// those fields are configured. With a non-empty handler, the member leaves GetNextContacts
        /// and shows up in GetTargetedCallbacks. Under the ascending order, -2 sorts ahead of any
        /// priority of -1 or more.
        /// </summary>
        public void SuggestNextActionIsCallback(
            string contactId,
            string agentId,
            string targetHandler,
            string targetActivityId,
            string previousActivity,
            string targetDestination,
            DateTime dialStartDate,
            DateTime dialEndDate,
            int dialingModeOverride,
            bool increaseDialed
)
        {
            Monitoring.Log(string.Format("Set retry at on record {0}", contactId), contextTrace);

            try
            {                
                ResetPartnerApi();

                Int32 PriorityToSet = -2;

                List<XmlElement> updates = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elem = doc.CreateElement(FieldPriorityField);
                elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(PriorityToSet)));
                updates.Add(elem);
                elem = doc.CreateElement(FieldDialStartDate);
                // Local mode writes the local UTC offset, like the zone-qualified format the retry
                // methods use.
                elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(dialStartDate, XmlDateTimeSerializationMode.Local)));
                updates.Add(elem);
                elem = doc.CreateElement(FieldStatus);
                elem.AppendChild(doc.CreateTextNode("ToCallback"));
                updates.Add(elem);
                elem = doc.CreateElement(FieldTargetDestination);
                elem.AppendChild(doc.CreateTextNode(targetDestination));
                updates.Add(elem);
                elem = doc.CreateElement(FieldTargetHandler);
                elem.AppendChild(doc.CreateTextNode(targetHandler));
                updates.Add(elem);

                // Agent fields are optional. An unknown agent or a missing admin leaves the name
                // element empty, and the update still goes out.
                if (!String.IsNullOrEmpty(m_FieldLastAgentId))
                {
                    elem = doc.CreateElement(m_FieldLastAgentId);
                    elem.AppendChild(doc.CreateTextNode(agentId));
                    updates.Add(elem);
                }
                if (!String.IsNullOrEmpty(m_FieldLastAgentDescription))
                {
                    elem = doc.CreateElement(m_FieldLastAgentDescription);
                    try
                    {
                        elem.AppendChild(doc.CreateTextNode(m_Admin.GetAgent(agentId).DisplayText));
                    }
                    catch { }
                    updates.Add(elem);
                }

                SFS.sObject so = new SFS.sObject();
                so.type = "CampaignMember";
                so.Id = contactId;
                so.Any = updates.ToArray();
                SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so });
                foreach (SFS.SaveResult s in updateRes)
                {
                    if (s.success)
                    {
                        Monitoring.Log("Update succeeded!", contextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                        foreach (SFS.Error err in s.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        /// <summary>
        /// Schedules a plain retry with priority -1, status ToCall and the given dial start date.
        /// The fetch queries skip the member until that date has passed. After that, -1 puts it
        /// ahead of members with priority 0 or more but behind callbacks at -2.
        /// </summary>
        public void SuggestNextActionIsRetryAt(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Set retry at on record {0}", contactId), contextTrace);

            try
            {                
                ResetPartnerApi();

                Int32 PriorityToSet = -1;

                List<XmlElement> updates = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elem = doc.CreateElement(FieldPriorityField);
                elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(PriorityToSet)));
                updates.Add(elem);
                elem = doc.CreateElement(FieldDialStartDate);
                // The custom pattern writes seven fractional second digits followed by a zone
                // offset.
                elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(dialStartDate, "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                updates.Add(elem);
                elem = doc.CreateElement(FieldStatus);
                elem.AppendChild(doc.CreateTextNode("ToCall"));
                updates.Add(elem);
                SFS.sObject so = new SFS.sObject();
                so.type = "CampaignMember";
                so.Id = contactId;
                so.Any = updates.ToArray();
                SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so });
                foreach (SFS.SaveResult s in updateRes)
                {
                    if (s.success)
                    {
                        Monitoring.Log("Update succeeded!", contextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                        foreach (SFS.Error err in s.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        /// <summary>
        /// Unlike SuggestNextActionIsRetryAt, this does not move the member up the queue. It reads
        /// the current priority and writes it back one higher, together with status ToCall and the
        /// given dial start date. Only the first returned row is updated, and nothing is written
        /// when the id matches no row.
        /// </summary>
        public void SuggestNextActionIsRetryNotBefore(string contactId, ContactState state, DateTime dialStartDate, int dialingModeOverride, string activityChange, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Set retry not before on record {0}", contactId), contextTrace);

            try
            {

                ResetPartnerApi();
                
                //Increase PriorityField
                {
                    string query = string.Format("SELECT {0} FROM CampaignMember where id = '{1}'", this.FieldPriorityField, EscapeSoql(contactId));
                    SFS.QueryResult result = m_PartnerApi.query(query);
                    if (result != null && result.records != null)
                    {
                        foreach (SFS.sObject so in result.records)
                        {
                            Int32 priority = 0;
                            // Parsing examples: 4 gives 5. The value 2.7 fails as an integer, is
                            // read as a double and truncated to 2, giving 3. Empty or unreadable
                            // text counts as 0, giving 1.
                            if (!string.IsNullOrEmpty(so.Any[0].InnerText))
                            {
                                try
                                {
                                    priority = XmlConvert.ToInt32(so.Any[0].InnerText);
                                }
                                catch
                                {
                                    try
                                    {
                                        priority = (Int32)XmlConvert.ToDouble(so.Any[0].InnerText);
                                    }
                                    catch
                                    {

                                    }
                                }
                            }

                            List<XmlElement> updates = new List<XmlElement>();
                            XmlDocument doc = new XmlDocument();
                            XmlElement elem = doc.CreateElement(FieldPriorityField);
                            elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(priority = priority + 1)));
                            updates.Add(elem);
                            elem = doc.CreateElement(FieldDialStartDate);
                            elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(dialStartDate, "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                            updates.Add(elem);
                            elem = doc.CreateElement(FieldStatus);
                            elem.AppendChild(doc.CreateTextNode("ToCall"));
                            updates.Add(elem);
                            SFS.sObject so2 = new SFS.sObject();
                            so2.type = "CampaignMember";
                            so2.Id = contactId;
                            so2.Any = updates.ToArray();
                            SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so2 });
                            foreach (SFS.SaveResult s in updateRes)
                            {
                                if (s.success)
                                {
                                    Monitoring.Log("Update succeeded!", contextTrace);
                                }
                                else
                                {
                                    Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                                    foreach (SFS.Error err in s.errors)
                                    {
                                        Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                                    }
                                }
                            }
                            // A member id matches at most one row, and the break makes sure a
                            // single update is sent.
                            break;
                        }
                    }
                }
            }
            catch(System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch(Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }

        }

        /// <summary>
        /// Ends dialing for a member by setting status Excluded, which no fetch query accepts. The
        /// agent id and name are also recorded when those fields are configured.
        /// </summary>
        public void SuggestNextActionIsDoNotRetry(string contactId, ContactState state, string agentId, bool increaseDialed)
        {
            Monitoring.Log(string.Format("Set do not retry on record {0}", contactId), contextTrace);

            try
            {                
                ResetPartnerApi();
                List<XmlElement> updates = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elem = doc.CreateElement(FieldStatus);
                elem.AppendChild(doc.CreateTextNode("Excluded"));
                updates.Add(elem);

                if (!String.IsNullOrEmpty(m_FieldLastAgentId))
                {
                    elem = doc.CreateElement(m_FieldLastAgentId);
                    elem.AppendChild(doc.CreateTextNode(agentId));
                    updates.Add(elem);
                }
                if (!String.IsNullOrEmpty(m_FieldLastAgentDescription))
                {
                    elem = doc.CreateElement(m_FieldLastAgentDescription);
                    try
                    {
                        elem.AppendChild(doc.CreateTextNode(m_Admin.GetAgent(agentId).DisplayText));
                    }
                    catch { }
                    updates.Add(elem);
                }


                SFS.sObject so = new SFS.sObject();
                so.type = "CampaignMember";
                so.Id = contactId;
                so.Any = updates.ToArray();
                SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so });
                foreach (SFS.SaveResult s in updateRes)
                {
                    if (s.success)
                    {
                        Monitoring.Log("Update succeeded!", contextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                        foreach (SFS.Error err in s.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                        }
                    }
                }
            }
            catch(System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch(Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        /// <summary>
        /// Treats an activity change as a deferred retry. The priority is read and raised by one,
        /// as in SuggestNextActionIsRetryNotBefore, and the status becomes ToCall.
        /// </summary>
        public void SetNewActivity(string contactId, string newActivityId, ContactState state, string handlerActivity, string handler)
        {
            Monitoring.Log(string.Format("Set new activity on record {0}", contactId), contextTrace);

            try
            {               
                ResetPartnerApi();
                {
                    string query = string.Format("SELECT {0} FROM CampaignMember where id = '{1}'", this.FieldPriorityField, EscapeSoql(contactId));
                    SFS.QueryResult result = m_PartnerApi.query(query);
                    if (result != null && result.records != null)
                    {
                        foreach (SFS.sObject so in result.records)
                        {
                            Int32 priority = 0;
                            if (!string.IsNullOrEmpty(so.Any[0].InnerText))
                            {
                                try
                                {
                                    priority = XmlConvert.ToInt32(so.Any[0].InnerText);
                                }
                                catch
                                {
                                    try
                                    {
                                        priority = (Int32)XmlConvert.ToDouble(so.Any[0].InnerText);
                                    }
                                    catch
                                    {

                                    }
                                }
                            }

                            List<XmlElement> updates = new List<XmlElement>();
                            XmlDocument doc = new XmlDocument();
                            XmlElement elem = doc.CreateElement(FieldPriorityField);
                            elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(priority = priority + 1)));
                            updates.Add(elem);
                            elem = doc.CreateElement(FieldDialStartDate);
                            // The dial start date is set one hour after the current local time, so
                            // the fetch queries ignore the member for that hour.
                            elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(DateTime.Now.AddHours(1), "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                            updates.Add(elem);
                            elem = doc.CreateElement(FieldStatus);
                            elem.AppendChild(doc.CreateTextNode("ToCall"));
                            updates.Add(elem);
                            SFS.sObject so2 = new SFS.sObject();
                            so2.type = "CampaignMember";
                            so2.Id = contactId;
                            so2.Any = updates.ToArray();
                            SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so2 });
                            foreach (SFS.SaveResult s in updateRes)
                            {
                                if (s.success)
                                {
                                    Monitoring.Log("Update succeeded!", contextTrace);
                                }
                                else
                                {
                                    Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                                    foreach (SFS.Error err in s.errors)
                                    {
                                        Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                                    }
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        /// <summary>
        /// Writes the qualification id into the member's standard Status field, whose name is fixed
        /// rather than configured, and into the configured qualification id and description fields.
        /// </summary>
        public void SetQualification(string contactId, string qualificationId)
        {
            Monitoring.Log(string.Format("Set qualification {1} on record {0}", contactId, qualificationId), contextTrace);

            try
            {
                // If dialing was started for this member, the id is also stored in m_History so
                // SetContactTerminated can add its description to the Task. The tuple is
                // immutable, so a new one replaces it while keeping the Task id and start time. A
                // member without a history entry gets none added.
                if(m_History.ContainsKey(contactId))
                {
                    m_History[contactId] = new Tuple<string, DateTime, string>(m_History[contactId].Item1, m_History[contactId].Item2, qualificationId);
                } 

                ResetPartnerApi();

                List<XmlElement> updates = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elem;

                elem = doc.CreateElement("Status");
                elem.AppendChild(doc.CreateTextNode(qualificationId));
                updates.Add(elem);

                if (!String.IsNullOrEmpty(m_FieldLastQualificationId))
                {
                    elem = doc.CreateElement(m_FieldLastQualificationId);
                    elem.AppendChild(doc.CreateTextNode(qualificationId));
                    updates.Add(elem);
                }
                if (!String.IsNullOrEmpty(m_FieldLastQualificationDescription))
                {
                    elem = doc.CreateElement(m_FieldLastQualificationDescription);
                    try
                    {
                        elem.AppendChild(doc.CreateTextNode(m_Admin.GetQualification(qualificationId).Description));
                    }
                    catch { }
                    updates.Add(elem);
                }

                SFS.sObject so = new SFS.sObject();
                so.type = "CampaignMember";
                so.Id = contactId;
                so.Any = updates.ToArray();
                SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so });
                foreach (SFS.SaveResult s in updateRes)
                {
                    if (s.success)
                    {
                        Monitoring.Log("Update succeeded!", contextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                        foreach (SFS.Error err in s.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                        }
                    }
                }
            }
            catch(System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch(Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        public void VerifyMissedAndRetryNotBefore(Int32 count, Int32 delayInMinutes, Int32 dialInProgressive)
        {
        }

        public void VerifyMissedAndRetryAt(Int32 count, Int32 delayInMinutes, Int32 dialInProgressive)
        {
        }

        public void VerifyMissedAndDoNotRetry(Int32 count)
        {
        }

        public void VerifyMissedAndCallback(Int32 count, Int32 delayInMinutes, Int32 dialInProgressive)
        {
        }

        /// <summary>
        /// Creates an outbound call Task with status In Progress and the current local time as its
        /// activity date, linked through WhoId to the member's lead or contact. It returns the id
        /// from the first successful SaveResult, or null when creation fails or throws.
        /// </summary>
        private string CreateTask(string contactId)
        {
            try
            {
                ResetPartnerApi();

                List<XmlElement> updates = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elem = doc.CreateElement("Subject");
                elem.AppendChild(doc.CreateTextNode("Call"));
                updates.Add(elem);
                elem = doc.CreateElement("ActivityDate");
                elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString(DateTime.Now, "yyyy-MM-ddTHH:mm:ss.fffffffzzzzzz")));
                updates.Add(elem);
                elem = doc.CreateElement("CallObject");
                elem.AppendChild(doc.CreateTextNode("NCS 2.2"));
                updates.Add(elem);
                elem = doc.CreateElement("CallType");
                elem.AppendChild(doc.CreateTextNode("Outbound"));
                updates.Add(elem);
                elem = doc.CreateElement("WhoId");
                // GetLeadOrContactId runs its own query, a separate round trip made before the
                // create call.
                elem.AppendChild(doc.CreateTextNode(GetLeadOrContactId(contactId)));
                updates.Add(elem);
                elem = doc.CreateElement("Status");
                elem.AppendChild(doc.CreateTextNode("In Progress"));
                updates.Add(elem);
                SFS.sObject so = new SFS.sObject();
                so.type = "Task";
                so.Any = updates.ToArray();
                SFS.SaveResult[] updateRes = m_PartnerApi.create(new SFS.sObject[] { so });
                foreach (SFS.SaveResult s in updateRes)
                {
                    if (s.success)
                    {
                        Monitoring.Log("Creation succeeded!", contextTrace);
                        return s.id;
                    }
                    Monitoring.Log(string.Format("Creation failed with {0} errors", s.errors.Length), contextTrace);
                    foreach (SFS.Error err in s.errors)
                    {
                        Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch(Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
            return null;
        }

        /// <summary>
        /// Resolves a campaign member id to its linked lead id, or to the contact id when no lead
        /// is linked. Here the lead wins, the opposite of the fetch methods, where the contact
        /// overrides the lead. When nothing is found or the query throws, the campaign member id
        /// itself is returned.
        /// </summary>
        private string GetLeadOrContactId(string contactId)
        {
            try
            {                
                ResetPartnerApi();
                string query = string.Format("SELECT lead.id, contact.id FROM CampaignMember where id = '{0}'", EscapeSoql(contactId));
                SFS.QueryResult result = m_PartnerApi.query(query);

                if (result != null && result.records != null)
                {
                    foreach (SFS.sObject so in result.records)
                    {
                        XmlNamespaceManager ns = new XmlNamespaceManager(so.Any[0].OwnerDocument.NameTable);
                        ns.AddNamespace("sf", "urn:sobject.partner.soap.sforce.com");

                        if (so.Any[0].SelectSingleNode("sf:Id", ns) != null)
                        {
                            return so.Any[0].SelectSingleNode("sf:Id", ns).InnerText;
                        }
                        else if (so.Any[1].SelectSingleNode("sf:Id", ns) != null)
                        {
                            return so.Any[1].SelectSingleNode("sf:Id", ns).InnerText;
                        }
                    }
                }
            }
            catch (System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }

            return contactId;
        }

        /// <summary>
        /// Closes the Task opened by CreateTask by setting status Completed, the duration in whole
        /// seconds and the disposition text.
        /// </summary>
        private void CompleteTask(string taskId, TimeSpan callDuration, string callResult)
        {
            try
            {
                ResetPartnerApi();

                List<XmlElement> updates = new List<XmlElement>();
                XmlDocument doc = new XmlDocument();
                XmlElement elem = doc.CreateElement("CallDurationInSeconds");
                // The cast truncates the duration, so 95.8 seconds are written as 95.
                elem.AppendChild(doc.CreateTextNode(XmlConvert.ToString((int)callDuration.TotalSeconds)));
                updates.Add(elem);

                elem = doc.CreateElement("Status");
                elem.AppendChild(doc.CreateTextNode("Completed"));
                updates.Add(elem);

                elem = doc.CreateElement("CallDisposition");
                elem.AppendChild(doc.CreateTextNode(callResult));
                updates.Add(elem);

                SFS.sObject so = new SFS.sObject();
                so.type = "Task";
                so.Id = taskId;
                so.Any = updates.ToArray();
                SFS.SaveResult[] updateRes = m_PartnerApi.update(new SFS.sObject[] { so });
                foreach (SFS.SaveResult s in updateRes)
                {
                    if (s.success)
                    {
                        Monitoring.Log("Update succeeded!", contextTrace);
                    }
                    else
                    {
                        Monitoring.Log(string.Format("Update failed with {0} errors", s.errors.Length), contextTrace);
                        foreach (SFS.Error err in s.errors)
                        {
                            Monitoring.Log(string.Format("\t{0}", err.ToString()), contextTrace);
                        }
                    }
                }
            }
            catch(System.Web.Services.Protocols.SoapException exs)
            {
                Monitoring.Log(exs.ToString(), contextTrace);
                m_PartnerApi = null;
            }
            catch(Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        /// <summary>
        /// Opens a Task for the call and starts the history entry with that Task id, the current
        /// time and no qualification. An earlier entry for the same member, along with any
        /// qualification it held, is replaced. CreateTask catches its own errors, so a null Task id
        /// can be stored here.
        /// </summary>
        public void SetDialingStarted(string contactId)
        {
            string taskId = CreateTask(contactId);
            if(m_History.ContainsKey(contactId))
                m_History[contactId] = new Tuple<string, DateTime, string>(taskId, DateTime.Now, null);
            else
                m_History.TryAdd(contactId, new Tuple<string, DateTime, string>(taskId, DateTime.Now, null));
        }

        /// <summary>
        /// Closes the call Task with the time elapsed since SetDialingStarted and a disposition
        /// naming the agent. The qualification description is appended when SetQualification ran in
        /// between. The history entry is then removed, and members without an entry are ignored.
        /// </summary>
        public void SetContactTerminated(string contactId, string agentId)
        {
            try
            {
                if(m_History.ContainsKey(contactId))
                {
                    // The agent and qualification lookups run before CompleteTask. If one throws,
                    // both the Task update and the removal are skipped, so the entry stays and the
                    // exception is only logged.
                    if(String.IsNullOrEmpty(m_History[contactId].Item3))
                        CompleteTask(m_History[contactId].Item1, DateTime.Now.Subtract(m_History[contactId].Item2), string.Format("Handled by {0}", m_Admin.GetAgent(agentId).DisplayText));
                    else
                        CompleteTask(m_History[contactId].Item1, DateTime.Now.Subtract(m_History[contactId].Item2), string.Format("Handled by {0}: {1}", m_Admin.GetAgent(agentId).DisplayText, m_Admin.GetQualification(m_History[contactId].Item3).Description));

                    Tuple<string, DateTime, string> hi;
                    m_History.TryRemove(contactId, out hi);
                }
            }
            catch(Exception ex)
            {
                Monitoring.Log(ex.ToString(), contextTrace);
            }
        }

        public ContactInformation GetContact(String contactId, String customerId)
        {
            return null;
        }

        public IDictionary<String, Int32> DBAction(String toExecute)
        {
            return null;
        }

        /// <summary>
        /// Serves non-targeted callbacks through the GetNextContacts query, which already accepts
        /// ToCallback members that have no target handler.
        /// </summary>
        public ContactInformation[] GetNonTargetedCallbacks(Int32 count, MediaType media, String currentActivity, Boolean needDialingModeOverride)
        {
            return this.GetNextContacts(count, media);
        }

        /// <summary>
        /// Only this overload enables agent, activity and qualification descriptions. The admin
        /// reference is assigned after the base Initialize, so the configuration pass runs without
        /// it.
        /// </summary>
        public void Initialize(string id, string connection, string dataSource, XmlNodeList configuration, NameValueCollection extraData, AdminAccess admin)
        {
            this.Initialize(id, connection, dataSource, configuration, extraData);
            m_Admin = admin;
        }
    }
}
