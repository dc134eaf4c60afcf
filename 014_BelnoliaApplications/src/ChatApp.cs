/*
 * Serves a web chat front end and connects its conversations to a dispatcher for routing to
 * agents. An HTTP request without a query, or without the ForceHost pair, is served as a static
 * file. A request that carries ForceHost runs a command: begin, join, poll or leave a
 * ChatConversation. A new conversation is registered with the dispatcher as a session item, and
 * StartActivityForContact walks it through the inbound activity and its planning rules. The
 * dispatcher triggers registered in Start call back into handler methods, which post system
 * messages, remove members and publish contact updates. Load must succeed before Start, and Start
 * before ProcessRequest, because Start creates the dispatcher client that nearly every other path
 * uses.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

using Belnolia.Applications.AgentExtensions;
using System.Collections.Specialized;

using D = ZalriRex.Dispatcher;
using Belnolia.DispatcherWellKnown.Service;
using ZalriRex.ApplicationServer;

namespace Belnolia.Applications
{
    /// <summary>
    /// Hosted chat application with one instance per application definition. Each instance reads
    /// its own settings, but all instances in a domain share one ChatInstance held under the
    /// "Chat.Instance" domain key.
    /// </summary>
    public class ChatApp : BaseApplication
    {
        /// <summary>
        /// Comes from Load when the definition has a ##DBDefinition## setting; otherwise Start or
        /// ProcessRequest take the domain's "AdminAccess" entry. StartActivityForContact,
        /// EvaluateMemberName and contact_ChangeActivity dereference it without a null check.
        /// </summary>
        private ZalriRex.Admin.AdminAccess m_AdminAccess;

        /// <summary>
        /// Created in Start and null before then. The trigger handlers, StartActivityForContact,
        /// DispatchChatEvent and ProcessSessionCommand all call through it.
        /// </summary>
        private D.DispatcherClient m_DispatcherClient;
        private ChatInstance m_ChatInstance;
        /// <summary>
        /// Built on first use inside ProcessRequest from webroot and defaultPage, then reused for
        /// later static requests.
        /// </summary>
        private ZalriRex.ApplicationServer.Applications.StaticFilesProcessor staticContent;
        /// <summary>
        /// Full path of the Root setting, or null when Path.GetFullPath threw in Load.
        /// </summary>
        private string webroot;
        private string defaultPage;
        /// <summary>
        /// Kept from the constructor so Load can build the admin database connection properties
        /// from it.
        /// </summary>
        private ZalriRex.ApplicationServer.Configuration.HttpDomainSettings m_HttpDomainSettings;

        /// <summary>
        /// Per-domain object that registers the agent extension functions once and records each
        /// ChatApp that has loaded into the domain.
        /// </summary>
        internal class ChatInstance
        {
            /// <summary>
            /// Filled by AddApplication from each ChatApp.Load; no shown code reads it back.
            /// </summary>
            private List<ChatApp> m_RunningApps = new List<ChatApp>();
            /// <summary>
            /// The domain's "AgentEx_ClientApp" entry once the cast succeeds; it stays null when
            /// the entry is missing or the cast throws.
            /// </summary>
            public ClientApp m_AgentApplication;

            public ChatInstance()
            {
            }

            /// <summary>
            /// Looks up the agent application in the domain and registers four chat functions on
            /// it, each built around this ChatInstance. A missing entry is only logged. An
            /// exception is logged too, and any functions after the failing one are left
            /// unregistered.
            /// </summary>
            public void RegisterExtensionFunctions(ZalriRex.ApplicationServer.IDomain domain)
            {
                if (domain["AgentEx_ClientApp"] != null)
                {
                    try
                    {
                        // The cast throws InvalidCastException if the entry is some other type;
                        // the catch below logs it.
                        m_AgentApplication = (ClientApp)domain["AgentEx_ClientApp"];
                        m_AgentApplication.RegisterExtensionFunction(new AgentEx__Chat__SendMessageToAgentFunction(this));
                        m_AgentApplication.RegisterExtensionFunction(new AgentEx__Chat__AcceptConversationFunction(this));
                        m_AgentApplication.RegisterExtensionFunction(new AgentEx__Chat__SayToCustomerFunction(this));
                        m_AgentApplication.RegisterExtensionFunction(new AgentEx__Chat__EndWorkFunction(this));

                        ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("AgentEx functions registered", AgentEx.WellKnown.MediaType);
                    }
                    catch (Exception ex)
                    {
                        ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log(ex, AgentEx.WellKnown.MediaType);
                    }
                }
                else
                {
                    ZalriRex.ApplicationServer.BaseApplication.Monitoring.Log("Couldn't find agent application, couldn't register functions.", AgentEx.WellKnown.MediaType);
                }
            }

            /// <summary>
            /// Called once by each ChatApp.Load, after the shared instance has been found or
            /// created.
            /// </summary>
            public void AddApplication(ChatApp application)
            {
                m_RunningApps.Add(application);
            }

        }


        /// <summary>
        /// Only the HTTP domain settings are kept; later code reaches the domain through the base
        /// class's Domain property.
        /// </summary>
        public ChatApp(ZalriRex.ApplicationServer.IDomain domain, ZalriRex.ApplicationServer.Configuration.HttpDomainSettings domainSettings)
        {
            m_HttpDomainSettings = domainSettings;

        }

        /// <summary>
        /// Forwards to the static BaseApplication.Monitoring, so every ChatApp logs to the same
        /// monitor.
        /// </summary>
        internal ZalriRex.ApplicationServer.Diagnostics.IMonitoring Monitoring { get { return ZalriRex.ApplicationServer.BaseApplication.Monitoring; } }

        /// <summary>
        /// Splits the query into name=value pairs at each '&amp;'.
        /// </summary>
        private static readonly char[] SplitParam = new char[] { '&' };
        /// <summary>
        /// Used with a count of 2, so only the first '=' separates name from value: "text=a=b"
        /// gives name "text" and value "a=b".
        /// </summary>
        private static readonly char[] Splitter = new char[] { '=' };

        /// <summary>
        /// base.Load runs first, and a false result skips all chat setup. Any exception in the
        /// setup turns the result into false. Work already done before the exception, such as
        /// adding the shared instance to the domain, is not undone.
        /// </summary>
        public override bool Load(string appID, ZalriRex.ApplicationServer.IApplicationDefinition appDefinition)
        {
            bool returnVal = base.Load(appID, appDefinition);
            try
            {
                if (returnVal)
                {
                    Monitoring.Log("HttpChatApp::Load:", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Information);

                    // The `as` cast means an entry of another type is treated the same as no
                    // entry.
                    m_ChatInstance = base.Domain["Chat.Instance"] as ChatInstance;

                    // The first ChatApp in the domain creates the shared instance and registers
                    // the extension functions. Later ChatApps find it under "Chat.Instance" and
                    // skip registration.
                    if (m_ChatInstance == null)
                    {
                        m_ChatInstance = new ChatInstance();
                        m_ChatInstance.RegisterExtensionFunctions(base.Domain);

                        base.Domain.Add("Chat.Instance", m_ChatInstance);
                        Monitoring.Log("HttpChatApp::Chat.Instance Created", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Information);
                    }
                    m_ChatInstance.AddApplication(this);
                    Monitoring.Log("BaseApplication.Load:abricotier", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Information);
                    try
                    {
                        // GetFullPath throws on a null or malformed path. The empty catch swallows
                        // it and leaves webroot null, which is what StaticFilesProcessor then
                        // receives.
                        webroot = Path.GetFullPath(appDefinition.Settings[WellKnown.Settings.Root]);
                    }
                    catch { }
                    defaultPage = appDefinition.Settings[WellKnown.Settings.DefaultPage];

                    Monitoring.Log("Web Login web root : " + webroot, ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Information);
                    // Check for the admin database definition.
                    if (appDefinition.Settings[@"##DBDefinition##"] != null)
                    {
                        Monitoring.Log("HttpChatApp::AdminAccess::Establishing", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Information);

                        m_AdminAccess = new ZalriRex.Admin.AdminAccess(ZalriRex.Data.DBConnectionHelper.GetDBConnectionProperties(m_HttpDomainSettings, appDefinition, @"##DBDefinition##"));
                        m_AdminAccess.InitializedEvent += m_AdminAccess_Initialized;
                        m_AdminAccess.Start(true, false);

                    }
                }
            }
            catch
            {
                returnVal = false;
            }
            return returnVal;
        }

        /// <summary>
        /// Builds the dispatcher client, registers the host and the HttpChat service, and, only if
        /// every step succeeded, binds the dispatcher trigger names to this instance's handlers. An
        /// exception is logged and makes Start return false without registering triggers.
        /// </summary>
        public override bool Start()
        {
            bool returnVal = base.Start();

            try
            {
                if (returnVal)
                {
                    Monitoring.Log("HttpChatApp::Start:", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Information);
                    // Looks for the "##DBClient.Dispatcher##" entry first and falls back to
                    // "Dispatcher". When both are missing the message is logged, but the client
                    // below is still built from the null result.
                    if ((Domain[@"##DBClient.Dispatcher##"] ?? Domain["Dispatcher"]) == null)
                    {
                        Monitoring.Log("BaseApplication.Start:Dispatcher is offline; see SetupDomain.xml; cannot register the webpublisher application...", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Critical);
                    }
                    m_DispatcherClient = new ZalriRex.Dispatcher.DispatcherClient((Domain[@"##DBClient.Dispatcher##"] ?? Domain["Dispatcher"]) as ZalriRex.Dispatcher.IDispatcher,
                        D.DispatcherItemTypes.Session | D.DispatcherItemTypes.Agent,
                        D.DispatcherEventTypes.All,
                        ZalriRex.Dispatcher.DispatcherDataModes.Token);
                    if (m_DispatcherClient == null)
                    {
                        Monitoring.Log("BaseApplication.Start:Dispatcher not found.", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Critical);
                        returnVal = false;
                    }
                    else
                    {

                        // Neither AddItem result is checked; a failed registration does not stop
                        // Start.
                        bool hostInitialized = m_DispatcherClient.AddItem(D.DispatcherItemTypes.Host, @"00000000-0000-0000-0000-000000000000");
                        bool lServiceInitialized = m_DispatcherClient.AddItem(D.DispatcherItemTypes.Service, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId);

                        // When Load created no private AdminAccess, the shared domain instance is
                        // used. The lock on AppDomain.CurrentDomain is the same one ProcessRequest
                        // takes for the same lookup.
                        if (m_AdminAccess == null)
                        {
                            Monitoring.Log("HttpChatApp::No admin access defined.", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Information);
                            lock (AppDomain.CurrentDomain)
                            {
                                m_AdminAccess = Domain["AdminAccess"] as ZalriRex.Admin.AdminAccess;
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Monitoring.Log(exc);
                returnVal = false;
            }

            // The first three triggers are registered for Session items only. The remaining six
            // use the overload without an item type, which is why those handlers work out session
            // and agent ids from targetType themselves.
            if (returnVal)
            {
                // Add triggers
                m_DispatcherClient.RegisterTriggerTarget(D.DispatcherItemTypes.Session, @"Belnolia.Contact.SessionIsWaiting", http_SessionWaiting);
                m_DispatcherClient.RegisterTriggerTarget(D.DispatcherItemTypes.Session, @"Belnolia.Contact.ServiceOffered", service_ServiceOffered);
                m_DispatcherClient.RegisterTriggerTarget(D.DispatcherItemTypes.Session, @"Belnolia.Contact.Service_Abandoned", service_Abandoned);
                m_DispatcherClient.RegisterTriggerTarget(@"Belnolia.Contact.AgentEndContact", http_leaveBy);
                m_DispatcherClient.RegisterTriggerTarget(@"Belnolia.Contact.AgentAcceptContact", http_acceptedByAgent);
                m_DispatcherClient.RegisterTriggerTarget(@"Belnolia.Contact.AgentSayToCustomer", http_SayTo);
                m_DispatcherClient.RegisterTriggerTarget(@"Belnolia.Contact.ChangeActivity", contact_ChangeActivity);
                m_DispatcherClient.RegisterTriggerTarget(@"Belnolia.Contact.ContactTransferedToAnotherAgent", http_TransferedToAnotherAgent);
                m_DispatcherClient.RegisterTriggerTarget(@"Belnolia.Contact.ContactDisconnected", contact_Disconnected);
            }
            return returnVal;
        }

        /// <summary>
        /// Handler for InitializedEvent of the AdminAccess built in Load; it only logs.
        /// </summary>
        private void m_AdminAccess_Initialized()
        {
            Monitoring.Log("HttpChatApp::AdminAccess::Initialized", ZalriRex.ApplicationServer.Diagnostics.MonitoringLevel.Information);
        }

        /// <summary>
        /// Handles every HTTP request in order: session check, admin access, URL shape, then static
        /// serving or command handling. Commands use the lowercase query pairs, and a POST body
        /// supplies extra lines split into outMessages. The response is one of the following: a
        /// redirect, a short text such as the conversation id, a list of events produced by
        /// SayFromMember, or a rejection.
        /// </summary>
        public override void ProcessRequest(ZalriRex.ApplicationServer.IHttpRequest request)
        {
            // A request without a session has nowhere to keep the Active flag or conversation
            // membership, so it is rejected with the reason "invalid_session".
            if (request.Session == null)
            {
                request.Reject(0X1F4, "invalid_session");
                return;
            }
            // Hooking SessionClosed only when the session is new attaches the handler once per
            // session. Session_SessionClosed then removes the closed session from any conversation
            // it joined.
            if (request.Session.IsNewSession)
            {
                request.Session.SessionClosed += Session_SessionClosed;
            }
            // Admin access can appear in the domain after Start, so it is looked up again here.
            // Requests are refused until it exists.
            if (m_AdminAccess == null)
            {
                lock (AppDomain.CurrentDomain)
                {
                    m_AdminAccess = Domain["AdminAccess"] as ZalriRex.Admin.AdminAccess;
                }
                if (m_AdminAccess == null)
                {
                    request.Reject(0X190, "Missing Admin configuration");
                    return;
                }
            }
            // Uri.Segments for "/" is ["/"] (length 1) and is rejected. "/chat/" gives ["/",
            // "chat/"] (length 2) and passes.
            if (request.Url.Segments.Length < 2)
            {
                request.Reject(0X190, "Invalid URL " + request.Url.AbsolutePath + @" to access the conversation pages");
                return;
            }

            // No query means a page or file request. For "/chat/app.js" the last segment is
            // "app.js"; for "/chat/" it is "chat/".
            if (string.IsNullOrEmpty(request.Url.Query))
            {
                string partName = request.Url.Segments[request.Url.Segments.Length - 1];
                if (staticContent == null)
                {
                    staticContent = new ZalriRex.ApplicationServer.Applications.StaticFilesProcessor(webroot, defaultPage);
                }
                // A last segment with no dot, or a dot only at position 0, is treated as a request
                // for a page. A session without the Active flag gets the LoginPage setting, and an
                // active session gets ChatPage. If the chosen setting is null, the request falls
                // through to plain static serving.
                if (partName.IndexOf('.') <= 0)
                {
                    string embeddedDefault = m_Settings[WellKnown.Settings.ChatPage];
                    if (!request.Session.ContainsKey(WellKnown.Session.Active))
                    {
                        embeddedDefault = m_Settings[WellKnown.Settings.LoginPage];
                    }
                    if (embeddedDefault != null)
                    {
                        staticContent.ProcessRequest(request, m_Settings, embeddedDefault);
                        return;
                    }
                }
                else if (partName.Equals(m_Settings[WellKnown.Settings.LoginPage], StringComparison.OrdinalIgnoreCase))
                {
                    if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
                    {
                        request.WaitForCompletion(5000);
                        request.Session[WellKnown.Session.Active] = "true";
                    }
                }
                staticContent.ProcessRequest(request, m_Settings);
                return;
            }


            // Substring(1) drops the leading '?'. "?cmd=begin&Name=Ann&x" gives "cmd"→"begin" and
            // "name"→"Ann"; "x" has no '=' and is dropped. Names are lowercased and values are
            // kept undecoded. A repeated name makes SortedDictionary.Add throw here, before the
            // try block below. The WellKnown keys used for lookups must be lowercase to match.
            string[] allCmds = request.Url.Query.Substring(1).Split(SplitParam, StringSplitOptions.RemoveEmptyEntries);
            SortedDictionary<string, string> cmds = new SortedDictionary<string, string>();
            string[] outMessages = new string[0];
            foreach (string cmd in allCmds)
            {
                string[] param = cmd.Split(Splitter, 2);
                if (param.Length > 1)
                {
                    cmds.Add(param[0].ToLowerInvariant(), param[1]);
                }
            }

            // A query without the ForceHost pair is still a static file request, for example a
            // query that only changes the URL.
            if (!cmds.ContainsKey(WellKnown.Command.ForceHost))
            {
                if (staticContent == null)
                {
                    staticContent = new ZalriRex.ApplicationServer.Applications.StaticFilesProcessor(webroot, defaultPage);
                }
                staticContent.ProcessRequest(request, m_Settings);
                return;
            }
            string dtg;

            DateTime now;
            // One timestamp, in the "r" pattern, fills both Date and Last-Modified.
            dtg = (now = DateTime.Now).ToString("r");

            request.Response.Headers.Add("Date", dtg);
            request.Response.Headers.Add("Server", "HTTP Chat");
            request.Response.Headers.Add("Last-Modified", dtg);

            // For a POST whose body arrives in time, the body is decoded as UTF-8 and split into
            // lines with empty lines dropped: "A:1:hi\r\n\r\nB\r\n" gives ["A:1:hi", "B"]. When
            // the EncodedData pair equals the Uri encoding, each line is passed through JScript
            // unescape, which decodes %xx and %uxxxx sequences.
            if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                if (request.WaitForCompletion(5000))
                {
                    if (request.RawData != null)
                    {
                        outMessages = Encoding.UTF8.GetString(request.RawData).TrimEnd('\r', '\n').Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        if (cmds.ContainsKey(WellKnown.Command.EncodedData))
                        {
                            if (cmds[WellKnown.Command.EncodedData] == WellKnown.MessageEncoding.Uri)
                            {
                                for (int index = 0; index < outMessages.Length; index++)
                                {
                                    outMessages[index] = Microsoft.JScript.GlobalObject.unescape(outMessages[index]);
                                }
                            }
                        }
                    }
                }
            }
            try
            {
                // A begin command with no Name and no ConversationId pair makes the indexer throw
                // KeyNotFoundException. Exceptions like that one reach the catch at the end and
                // become a rejection.
                string commandStr = cmds[WellKnown.Command.ForceHost];
                bool redirect = true;
                // Setting the flag here means a session that only sent commands is still cleaned
                // up by Session_SessionClosed.
                if (!request.Session.ContainsKey(WellKnown.Session.Active))
                {
                    request.Session[WellKnown.Session.Active] = "true";
                }
                // redirect starts as true. A value that doesn't parse as a Boolean, such as "no",
                // leaves it true; only a parseable "false" turns redirection off.
                if (cmds.ContainsKey(WellKnown.Command.Redirect))
                {
                    if (!Boolean.TryParse(cmds[WellKnown.Command.Redirect], out redirect))
                    {
                        redirect = true;
                    }
                }
                // Begin: creates the conversation and adds this session as its initiator. It
                // starts activity routing with the requested mode as priority, then answers with a
                // redirect or with text.
                if (commandStr.Equals(WellKnown.Command.BeginConversation, StringComparison.OrdinalIgnoreCase))
                {
                    // Create a new conversation. 
                    ChatConversation conversation = ChatConversation.NewConversation(this);

                    string memberName = null;
                    string conversationId = null;
                    if (cmds.ContainsKey(WellKnown.Command.ConversationId))
                    {
                        conversationId = cmds[WellKnown.Command.ConversationId];
                        // The ConversationId pair is passed as the agent id argument of
                        // EvaluateMemberName, and the new conversation's id as its conversation
                        // id.
                        memberName = EvaluateMemberName(conversationId, conversation.ConversationId);
                    }
                    else
                    {
                        memberName = Microsoft.JScript.GlobalObject.unescape(cmds[WellKnown.Settings.Name]);
                    }
                    // Add the initiator of the conversation
                    if (conversation.AddMember(request.SessionID, memberName, conversationId, null, null, true))
                    {
                        // mode defaults to 1, and a non-numeric value also gives 1. It reaches
                        // StartActivityForContact as the priority written under "_Priority".
                        int mode = 1;
                        if (cmds.ContainsKey(WellKnown.Command.ConversationMode))
                        {
                            if (!Int32.TryParse(cmds[WellKnown.Command.ConversationMode], out mode))
                            {
                                mode = 1;
                            }
                        }

                        StartActivityForContact(conversation, memberName, mode);

                        // Prepare a multiple response if needed
                        string absUriNoQry = request.Url.AbsoluteUri;
                        absUriNoQry = absUriNoQry.Substring(0, absUriNoQry.Length - request.Url.Query.Length).TrimEnd('/');
                        string absUriReplacement = absUriNoQry.Insert(absUriNoQry.IndexOf('/', absUriNoQry.IndexOf("/") + 2), @"/(" + request.SessionID);

                        // The redirect target is the base URI followed by "/?", the conversation
                        // id pair, and the client GUID pair carrying this session's id.
                        if (redirect)
                        {
                            request.Redirect(new Uri(absUriNoQry + @"/?" + WellKnown.Url.ConversationId + @"=" + conversation.ConversationId).ToString() + @"&" + WellKnown.Session.ClientGUID + @"=" + request.SessionID);
                        }
                        else
                        {
                            // Format 1 sends the bare conversation id. Format 2 sends
                            // "id|sessionId|baseUri|sessionUri". Any other number sends no text
                            // from this branch.
                            int preferedFormat = 1;
                            if (cmds.ContainsKey(WellKnown.Command.ResponseFormat))
                            {
                                if (!Int32.TryParse(cmds[WellKnown.Command.ResponseFormat], out preferedFormat))
                                {
                                    preferedFormat = 1;
                                }
                            }
                            if (preferedFormat == 1)
                            {
                                request.Response.SendText(conversation.ConversationId, WellKnown.Url.ContentType);
                            }
                            else if (preferedFormat == 2)
                            {
                                request.Response.SendText(String.Join("|", new string[] { 
                                    conversation.ConversationId, request.SessionID, absUriNoQry, absUriReplacement}),
                                    WellKnown.Url.ContentType);
                            }
                        }
                    }
                    else
                    {
                        conversation.Dispose();
                        request.Reject(0X194);
                    }
                }
                else if (commandStr.Equals(WellKnown.Command.JoinConversation, StringComparison.OrdinalIgnoreCase))
                {
                    // Join: the conversation comes from the WellKnown.Url.ConversationId pair. The
                    // WellKnown.Command.ConversationId pair, when present, only feeds
                    // EvaluateMemberName for the joining member's display name.
                    ChatConversation conversation = null;
                    if (!cmds.ContainsKey(WellKnown.Url.ConversationId)
                        || ((conversation = ChatConversation.GetConversation(this, cmds[WellKnown.Url.ConversationId])) == null))
                    {
                        request.Reject(0X190, "Invalid URL " + request.Url.AbsolutePath + @" to access the conversation pages");
                    }
                    else
                    {
                        string memberName = null;
                        string conversationId = null;
                        if (cmds.ContainsKey(WellKnown.Command.ConversationId))
                        {
                            conversationId = cmds[WellKnown.Command.ConversationId];
                            memberName = EvaluateMemberName(conversationId, conversation.ConversationId);
                        }
                        else
                        {
                            // Unlike begin, the Name value here is used without unescape.
                            memberName = cmds[WellKnown.Settings.Name];
                        }

                        // Lists the names of the members already present, for example "Bob, Carl".
                        // Setting "EnteringInformation" is formatted with {0} as the newcomer and
                        // {1} as that list and becomes AddMember's entry text. A missing setting
                        // makes string.Format throw, and the catch turns that into a rejection.
                        StringBuilder infos = new StringBuilder();
                        //Conversation's member name.
                        foreach (ChatConversation.ConversationMemberInfo info in conversation.Members)
                        {
                            if (infos.Length > 0) { infos.Append(", "); }
                            infos.Append(info.DisplayName);
                        }
                        string hmmmm = string.Format(base.Settings["EnteringInformation"], memberName, infos.ToString());
                        // Add a regular member to the conversation
                        if (conversation.AddMember(request.SessionID, memberName, conversationId, hmmmm, null, true))
                        {
                            // Once someone has joined, the conversation no longer counts as
                            // waiting; IsConversationActive and ProcessSessionCommand read this
                            // flag.
                            Monitoring.Log(string.Format("Conversation '{0}' isWaiting is '{1}'->{2}", conversation.ConversationId, conversation.IsWaiting, false), base.ApplicationID);
                            conversation.IsWaiting = false;
                            if (redirect)
                            {
                                // RedirectTo is resolved against the request URL. Both redirects
                                // here put the member name, not the session id, in the client GUID
                                // pair.
                                if (cmds.ContainsKey(WellKnown.Settings.RedirectTo))
                                {
                                    request.Redirect(new Uri(request.Url, cmds[WellKnown.Settings.RedirectTo] + @"/?" + WellKnown.Url.ConversationId + @"=" + conversation.ConversationId).ToString() + @"&" + WellKnown.Session.ClientGUID + @"=" + memberName);
                                }
                                else
                                {
                                    string absUriNoQry = request.Url.ToString();
                                    absUriNoQry = absUriNoQry.Substring(0, absUriNoQry.Length - request.Url.Query.Length);

                                    // Every trailing slash is removed, not just one, before "/?"
                                    // is appended.
                                    while (absUriNoQry.EndsWith("/"))
                                        absUriNoQry = absUriNoQry.Substring(0, absUriNoQry.Length - 1);

                                    request.Redirect(new Uri(absUriNoQry + @"/?" + WellKnown.Url.ConversationId + @"=" + conversation.ConversationId).ToString() + @"&" + WellKnown.Session.ClientGUID + @"=" + memberName);
                                }
                            }
                            else
                            {
                                request.Response.SendText(conversation.ConversationId, WellKnown.Url.ContentType);
                            }
                        }
                        else
                        {
                            request.Reject(0X194);
                        }
                    }
                }
                else if (commandStr.Equals(WellKnown.Command.LoopEvents, StringComparison.OrdinalIgnoreCase))
                {
                    ChatConversation conversation = null;
                    if (!cmds.ContainsKey(WellKnown.Url.ConversationId)
                        || ((conversation = ChatConversation.GetConversation(this, cmds[WellKnown.Url.ConversationId])) == null))
                    {
                        request.Reject(0X190, "Invalid URL " + request.Url.AbsolutePath + @" to access the conversation pages");
                    }
                    else
                    {
                        // Send and receive new messages to/from the multiplexer.
                        ChatConversation.ConversationMemberInfo member = conversation.GetMember(request.SessionID);
                        if (member != null)
                        {
                            if (cmds.ContainsKey(WellKnown.Command.SendEventType) && cmds.ContainsKey(WellKnown.Command.SendEventContent))
                            {
                                conversation.Say(member, Convert.ToInt32(cmds[WellKnown.Command.SendEventType]), cmds[WellKnown.Command.SendEventContent]);
                            }
                            else
                            {
                                foreach (string message in outMessages)
                                {
                                    string[] messageParam = message.Split(new char[] { ':' }, 3);
                                    if (messageParam[0].Equals(WellKnown.Command.LoopEvents, StringComparison.OrdinalIgnoreCase))
                                    {
                                        conversation.Say(member, Convert.ToInt32(messageParam[1]), messageParam[2]);
                                    }
                                    else if (messageParam[0].Equals(WellKnown.Command.ResetMember, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Setting both markers to -1 marks this member's history
                                        // positions as reset.
                                        member.LastHistory = -1;
                                        member.LastTransmit = -1;
                                    }
                                }
                            }
                        }
                        // Events are returned whether or not the session is a member.
                        // GetEventsIndex sets the starting index, which defaults to 0.
                        StringBuilder stb = new StringBuilder();
                        if (cmds.ContainsKey(WellKnown.Command.GetEventsIndex))
                        {
                            SayFromMember(request, conversation, Convert.ToInt32(cmds[WellKnown.Command.GetEventsIndex]), stb);
                        }
                        else
                        {
                            SayFromMember(request, conversation, 0, stb);
                        }
                        request.Response.SendText(stb.ToString());
                    }
                }
                else if (commandStr.Equals(WellKnown.Command.RecvEvents, StringComparison.OrdinalIgnoreCase))
                {
                    ChatConversation conversation = null;
                    if (!cmds.ContainsKey(WellKnown.Url.ConversationId)
                        || ((conversation = ChatConversation.GetConversation(this, cmds[WellKnown.Url.ConversationId])) == null))
                    {
                        request.Reject(0X190, "Invalid URL " + request.Url.AbsolutePath + @" to access the conversation pages");
                    }
                    else
                    {
                        // Send and receive new messages to/from the multiplexer.
                        ChatConversation.ConversationMemberInfo member = conversation.GetMember(request.SessionID);
                        if (member != null)
                        {
                            foreach (string message in outMessages)
                            {
                                string[] messageParam = message.Split(new char[] { ':' }, 3);
                                if (messageParam[0].Equals(WellKnown.Command.LoopEvents, StringComparison.OrdinalIgnoreCase))
                                {
                                    conversation.Say(member, Convert.ToInt32(messageParam[1]), messageParam[2]);
                                }
                                else if (messageParam[0].Equals(WellKnown.Command.ResetMember, StringComparison.OrdinalIgnoreCase))
                                {
                                    member.LastHistory = -1;
                                    member.LastTransmit = -1;
                                }
                                else if (messageParam[0].Equals(WellKnown.Command.BeginSessionCommand, StringComparison.OrdinalIgnoreCase))
                                {
                                    ProcessSessionCommand(conversation, member);
                                }
                            }
                        }
                        StringBuilder stb = new StringBuilder();
                        if (cmds.ContainsKey(WellKnown.Command.GetEventsIndex))
                        {
                            SayFromMember(request, conversation, Convert.ToInt32(cmds[WellKnown.Command.GetEventsIndex]), stb);
                        }
                        else
                        {
                            SayFromMember(request, conversation, 0, stb);
                        }
                        request.Response.SendText(stb.ToString());
                    }
                }
                else if (commandStr.Equals(WellKnown.Command.EndSession, StringComparison.OrdinalIgnoreCase))
                {
                    ChatConversation conversation = null;
                    if (!cmds.ContainsKey(WellKnown.Url.ConversationId)
                        || ((conversation = ChatConversation.GetConversation(this, cmds[WellKnown.Url.ConversationId])) == null))
                    {
                        request.Reject(0X190, "Invalid URL " + request.Url.AbsolutePath + @" to access the conversation pages");
                    }
                    else
                    {
                        ChatConversation.ConversationMemberInfo member = conversation.GetMember(request.SessionID);
                        ProcessSessionCommand(conversation, member);
                    }
                }
                else if (commandStr.Equals(WellKnown.Command.CancelWait, StringComparison.OrdinalIgnoreCase))
                {
                    // Cancel is answered through Reject with status 206 and no reason text.
                    request.Reject(206);
                }
                else
                {
                    request.Reject(0X190);
                }
            }
            catch (Exception exc)
            {
                Monitoring.Log(exc);
                request.Reject(0X194, "Exception occurred to access the conversation pages");
            }
        }

        /// <summary>
        /// Only Say and Whisper events reach the dispatcher. The recipients are every member whose
        /// agent id is set and differs from the sender's. With customer C and agents A1 and A2: if
        /// A1 speaks, the recipient is "A2"; if C speaks, fromAgentId is "" and both agents receive
        /// it. The trigger carries five strings: type number, sender, joined recipients, flags and
        /// content, with "" for null content.
        /// </summary>
        public void DispatchChatEvent(ChatConversation conv, ChatEvent evt)
        {
            if (evt.EventType == ChatEventType.Say || evt.EventType == ChatEventType.Whisper)
            {
                string fromAgentId = "";
                List<string> toAgentIds = new List<string>();
                if (evt.From != null && evt.From.AgentId != null)
                {
                    fromAgentId = evt.From.AgentId;
                }
                foreach (ChatConversation.ConversationMemberInfo other in conv.Members)
                {
                    if (!string.IsNullOrEmpty(other.AgentId))
                    {
                        if (other.AgentId != fromAgentId)
                        {
                            toAgentIds.Add(other.AgentId);
                        }
                    }
                }

                bool bMessageSent = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, conv.ConversationId, @"Belnolia.Contact.SayReceived",
                    new string[] { ((int)(evt.EventType)).ToString(), fromAgentId, string.Join(Belnolia.AgentExtensions.Chat.WellKnown.MultipleValueSeparator, toAgentIds.ToArray()), evt.Flags.ToString(), evt.Content ?? "" }
                );
            }
        }

        /// <summary>
        /// Registers the conversation as a dispatcher session for the application's inbound chat
        /// activity, fills its routing data, and applies rejection and planning rules. A redivert
        /// rule moves the contact to another activity and repeats the loop. With no activity, the
        /// WaitingTransferred message is set and no session item is created. The wait message is
        /// set only after the final update trigger succeeds.
        /// </summary>
        private void StartActivityForContact(ChatConversation conversation, string originator, int priority)
        {
            ZalriRex.Admin.InboundActivity activity = m_AdminAccess.GetInboundActivity(base.ApplicationID, ZalriRex.MediaType.ChatService);

            if (activity == null)
            {
                Monitoring.Log(string.Format("Conversation '{0}' isWaiting ~~post-activity-resolve 'false'; retrieved originator name = '{1}'.", conversation.ConversationId, originator), base.ApplicationID);

                conversation.SetWaitMessage(string.Format(base.Settings[WellKnown.Settings.WaitingTransferred], "", originator));
                return;
            }

            int redirectCount = 0;
            // The post-increment compares the old count, so passes run while the count is 0
            // through 9, at most ten. After the tenth redivert the loop ends and the code falls
            // through to the final trigger.
            while (activity != null && redirectCount++ < 10)
            {
                // keys and values pair by index. The activity id goes under "Attribute3", which
                // EvaluateMemberName reads back. The queue id goes under "HttpQueueId", which the
                // waiting and offered handlers read.
                string[] keys = new string[] { "Attribute2", "_Service", "Attribute4", "Attribute3", "HttpQueueId", "Attribute1", "HttpReason", "_MediaType", "Redirect", "_Priority", "_ServiceId", "_PluginId", "_InitialProfit" };
                object[] values = new object[keys.Length];

                bool added = m_DispatcherClient.AddItem(D.DispatcherItemTypes.Session, conversation.ConversationId);

                Monitoring.Log(string.Format("Marked sessionID {0} from {1} for {2}", conversation.ConversationId, originator, activity.Id), base.ApplicationID);

                // The URL suffix update and the ChatContactOffered notice are sent only when
                // AddItem reports that it added the item.
                if (added)
                {
                    TriggerDelegatedActivityInfo(conversation.ConversationId, null, null, activity.Id);
                    var contactOffered = new ZalriRex.Data.ChatContactOffered
                    {
                        ContactType = ZalriRex.MediaType.ChatService,
                        ContactId = conversation.ConversationId,
                        ActivityId = activity.Id,
                        CampaignId = activity.CampaignId,
                        Originator = originator,
                        Destination = base.ApplicationID
                    };
                    m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, conversation.ConversationId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactIsUpdated, contactOffered);
                }

                values[0] = originator;
                values[1] = base.ApplicationID;
                values[2] = "";
                values[3] = activity.Id;
                values[4] = activity.QueueId;
                values[5] = "";
                values[6] = "";
                values[7] = ZalriRex.MediaType.ChatService;
                values[8] = "";
                values[9] = priority.ToString();
                values[10] = Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId;
                values[11] = activity.PluginId;
                // The alternate profit applies only when the rule and the originator are both
                // non-empty and the rule matches somewhere in the originator. For example, rule
                // "^VIP" and originator "VIP-Ann" select AlternateInitialProfit; "Ann" keeps
                // InitialProfit.
                values[12] = (!string.IsNullOrEmpty(activity.AlternateInitialProfitRule) && !string.IsNullOrEmpty(originator) && Regex.Matches(originator, activity.AlternateInitialProfitRule).Count > 0) ? activity.AlternateInitialProfit : activity.InitialProfit;
                m_DispatcherClient.SetItemData(D.DispatcherItemTypes.Session, conversation.ConversationId, keys, values);

                // A rejecting activity removes every member with empty leave text, reports the
                // contact as disconnected for reason Rejected, and returns before the final
                // trigger.
                if (activity.Reject)
                {
                    Monitoring.Log(string.Format("Conversation '{0}' rejected by its activity.", conversation.ConversationId), base.ApplicationID);

                    // Always taking Members[0] avoids enumerating a collection that RemoveMember
                    // is shrinking. The loop ends once RemoveMember has emptied it.
                    while (conversation.Members.Count > 0)
                    {
                        conversation.RemoveMember(conversation.Members[0], "");
                    }
                    var disconnected = new ZalriRex.Data.ContactDisconnected
                    {
                        ContactId = conversation.ConversationId,
                        MappedReason = ZalriRex.Data.MappedReason.Rejected,
                        DisconnectParty = ZalriRex.Data.DisconnectParty.DisconnectSystem,
                        EndReason = 0
                    };
                    m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, conversation.ConversationId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactIsUpdated, disconnected);
                    return;
                }

                // A null ClosedAction means planning lets the contact through right now, and the
                // loop ends normally.
                ZalriRex.Admin.ClosedAction closedAction = m_AdminAccess.CheckPlanning(activity.Id, DateTime.Now);
                if (closedAction == null)
                {
                    break;
                }

                var activityClosed = new ZalriRex.Data.ActivityIsClosed
                {
                    ContactId = conversation.ConversationId,
                    Reaction = closedAction.ActionTypeValue,
                    ReactionValue = closedAction.Param
                };
                m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, conversation.ConversationId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactIsUpdated, activityClosed);

                // Redirect removes members silently. The two return actions remove each member
                // with the QueuedPageLeave text formatted with that member's name. Both return
                // before the final trigger. Redivert loads the activity named by Param and loops
                // again; a null activity ends the loop. Any other action leaves the switch, and
                // the break below ends the loop.
                switch (closedAction.ActionTypeValue)
                {
                    case ZalriRex.Admin.OverflowAction.OverflowRedirect:
                        Monitoring.Log(string.Format("Call dropped (hangup), contact ID {0} offered by another platform program.", conversation.ConversationId), base.ApplicationID);

                        while (conversation.Members.Count > 0)
                        {
                            conversation.RemoveMember(conversation.Members[0], "");
                        }
                        return;
                    case ZalriRex.Admin.OverflowAction.OverflowReturn:
                    case ZalriRex.Admin.OverflowAction.OverflowReturnWithParam:
                        Monitoring.Log(string.Format("Call dropped (hangup), contact ID {0} offered for return by another platform program.", conversation.ConversationId), base.ApplicationID);

                        while (conversation.Members.Count > 0)
                        {
                            conversation.RemoveMember(conversation.Members[0], string.Format(m_Settings[WellKnown.Settings.QueuedPageLeave] ?? "", conversation.Members[0].DisplayName, ""));
                        }
                        return;
                    case ZalriRex.Admin.OverflowAction.OverflowRedivert:
                        Monitoring.Log(string.Format("About to redivert contact.. contactID = '{0}'.", conversation.ConversationId), base.ApplicationID);
                        activity = m_AdminAccess.GetInboundActivity(closedAction.Param, ZalriRex.MediaType.ChatService);
                        continue;
                    default:
                        break;
                }
                break;
            }

            // Signal the creation of the item.
            bool updateStatus = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, conversation.ConversationId, "ContactIsUpdated", null);

            if (updateStatus)
            {
                Monitoring.Log(string.Format("Conversation '{0}' isWaiting is '{1}'->{2}", conversation.ConversationId, conversation.IsWaiting, true), base.ApplicationID);

                conversation.SetWaitMessage(string.Format(base.Settings[WellKnown.Settings.Waiting], "", originator));
            }
        }

        /// <summary>
        /// The cmds parameter is the history index to start from. Each event becomes one line: a
        /// type prefix, then index, code, sender, recipient and content joined by '&amp;'. The code
        /// is (Flags &lt;&lt; 8) | type, so flags 3 and type 2 give 770. The names and content go
        /// through JScript escape, so an '&amp;' or a line break in them cannot split a record. A
        /// null history appends nothing.
        /// </summary>
        private void SayFromMember(ZalriRex.ApplicationServer.IHttpRequest request, ChatConversation conversation, int cmds, StringBuilder stb)
        {
            ChatEvent[] chatEvent = conversation.GetMyHistory(request.SessionID, cmds);
            if (chatEvent != null)
            {
                for (int index = 0; index < chatEvent.Length; ++index)
                {
                    if (chatEvent[index].EventType == ChatEventType.Activate)
                    {
                        stb.Append(".evt-activate");
                    }
                    else if (chatEvent[index].EventType == ChatEventType.Wait)
                    {
                        stb.Append(".evt-wait");
                    }
                    else
                    {
                        stb.Append(".evt-say");
                    }
                    stb
                        .Append(chatEvent[index].EventIndex).Append('&')
                        .Append(((chatEvent[index].Flags << 8) | (int)(chatEvent[index].EventType)).ToString()).Append('&')
                        .Append(Microsoft.JScript.GlobalObject.escape((chatEvent[index].From == null ? string.Empty : chatEvent[index].From.DisplayName))).Append('&')
                        .Append(Microsoft.JScript.GlobalObject.escape((chatEvent[index].To == null ? string.Empty : chatEvent[index].To.DisplayName))).Append('&')
                        .Append(Microsoft.JScript.GlobalObject.escape(chatEvent[index].Content))
                        .AppendLine();
                }
            }
        }

        /// <summary>
        /// Removes the member with the QueuedPageLeaveBy text and sends ChatMemberLeaved to each
        /// remaining member whose agent id is not null. If the leaver had no agent id, it also
        /// sends ContactGone while the conversation is still waiting, then an Abandon disconnect
        /// update. A null member throws at the log line.
        /// </summary>
        private void ProcessSessionCommand(ChatConversation conversation, ChatConversation.ConversationMemberInfo member)
        {
            Monitoring.Log(string.Format("Conversation '{0}' member leaved request, sessionId {1}, name '{2}', agentId '{3}'",
                conversation.ConversationId, member.SessionId, (member.DisplayName ?? ""), member.AgentId ?? ""), base.ApplicationID);

            conversation.RemoveMember(member, string.Format(m_Settings[WellKnown.Settings.QueuedPageLeaveBy] ?? "", member.DisplayName, ""));
            // Signal every remaining agent that the member is leaving.
            foreach (ChatConversation.ConversationMemberInfo currentMember in conversation.Members)
            {
                // Send the event only if it's an agent
                if (currentMember.AgentId != null)
                {
                    var memberLeavedService = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Agent, currentMember.AgentId, "ChatMemberLeaved", conversation.ConversationId);
                }
            }
            if (string.IsNullOrEmpty(member.AgentId))
            {
                // There was no agent in chat yet, closing the chat request.
                if (conversation.IsWaiting)
                {
                    m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, conversation.ConversationId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactGone, null);
                }
                var disconnectedData = new ZalriRex.Data.ContactDisconnected
                {
                    ContactId = conversation.ConversationId,
                    DisconnectParty = ZalriRex.Data.DisconnectParty.DisconnectScript,
                    MappedReason = ZalriRex.Data.MappedReason.Abandon,
                };

                var disconnected = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, conversation.ConversationId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactIsUpdated, disconnectedData);
            }
        }

        /// <summary>
        /// Acts only on sessions carrying the Active flag. It removes the session from each
        /// conversation it belongs to. The per-conversation catch lets one failure not stop the
        /// rest. Removing the flag afterwards makes a second close do nothing.
        /// </summary>
        private void Session_SessionClosed(ZalriRex.ApplicationServer.IHttpSession session)
        {
            if (session.ContainsKey(WellKnown.Session.Active))
            {
                foreach (ChatConversation conversation in ChatConversation.Conversations)
                {
                    try
                    {
                        ChatConversation.ConversationMemberInfo member = conversation.GetMember(session.SessionID);
                        if (member != null)
                        {
                            ProcessSessionCommand(conversation, member);
                        }
                    }
                    catch { }
                }
                session.Remove(WellKnown.Session.Active);
            }
        }

        /// <summary>
        /// Name selection order: with no agent, the activity description, or the raw id if there is
        /// no activity. With an agent: MemberNameFormat if set, where {0} is account, {1} first
        /// name, {2} last name, {3} description, {4} display text and {5} activity description.
        /// Then DisplayText, then "First Last". Format "{1} ({5})" with first name "Eva" and
        /// activity "Sales" gives "Eva (Sales)".
        /// </summary>
        private string EvaluateMemberName(string agentId, string conversationId)
        {
            ZalriRex.Admin.Agent agent = m_AdminAccess.GetAgent(agentId);
            string activityId = null;
            ZalriRex.Admin.IActivity activity = null;
            string returnVal = agentId;

            if (!string.IsNullOrEmpty(conversationId))
            {
                // The activity id is the one StartActivityForContact stored under "Attribute3"; a
                // session without that value gives no activity.
                activityId = m_DispatcherClient.GetItemData(D.DispatcherItemTypes.Session, conversationId, "Attribute3") as string;
                if (!string.IsNullOrEmpty(activityId))
                {
                    activity = m_AdminAccess.GetActivity(activityId);
                }
            }

            if (agent == null)
            {
                if (activity != null)
                {
                    returnVal = activity.Description;
                }
            }
            else if (!string.IsNullOrEmpty(m_Settings[WellKnown.Settings.MemberNameFormat]))
            {
                returnVal = string.Format(m_Settings[WellKnown.Settings.MemberNameFormat], agent.Account, agent.FirstName, agent.LastName, agent.Description, agent.DisplayText, activity == null ? "" : activity.Description);
            }
            else if (!string.IsNullOrEmpty(agent.DisplayText))
            {
                returnVal = agent.DisplayText;
            }
            else
            {
                returnVal = agent.FirstName + " " + agent.LastName;
            }
            return returnVal;
        }

        /// <summary>
        /// Reads the session's "_GlobalUrlSuffix" collection, passes it with the two values and the
        /// activity id to EvaluateDynamicParameters, and writes the result back under the same key.
        /// The one caller passes null for both values.
        /// </summary>
        private void TriggerDelegatedActivityInfo(string sessionId, string firstValue, string secondValue, string activityId)
        {
            NameValueCollection currentValues = m_DispatcherClient.GetItemData(D.DispatcherItemTypes.Session, sessionId, "_GlobalUrlSuffix") as NameValueCollection;
            bool updated = m_DispatcherClient.SetItemData(D.DispatcherItemTypes.Session, sessionId, "_GlobalUrlSuffix", m_AdminAccess.EvaluateDynamicParameters(firstValue, secondValue, activityId, currentValues));
        }

        /// <summary>
        /// Waiting trigger. Like every handler below, it ignores sessions whose "_ServiceId" is not
        /// the HttpChat service or for which GetConversation finds nothing. It publishes an Enqueue
        /// update with the queue id, NrPresented as position and QueueEstimatedWaiting. If the
        /// session still records an owning agent, that agent is sent ChatMemberLeaved.
        /// </summary>
        void http_SessionWaiting(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, targetId, "_ServiceId") as string == Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId)
                {
                    if (ChatConversation.GetConversation(this, targetId) != null)
                    {
                        object[] parameters = m_DispatcherClient.GetItemData(targetType, targetId,
                            new string[] { "HttpQueueId", "NrPresented", "QueueEstimatedWaiting", "NrPresentedInternal", "InternalEstimatedWaiting", "AgentId" });
                        int[] values = new int[parameters.Length];
                        for (int index = 0; index < parameters.Length; ++index)
                        {
                            // TryParse sets the value to 0 when a field is missing or not a
                            // number, so absent counters are reported as 0.
                            Int32.TryParse((parameters[index] as string), out values[index]);
                        }

                        var wait = new ZalriRex.Data.Enqueue { ContactId = targetId, QueueId=(parameters[0] as string), QueuePosition = values[1], EstimatedWaiting = values[2] };
                        m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, targetId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactIsUpdated, wait);

                        string agentIdOwner = parameters[5] as string;
                        if (!string.IsNullOrEmpty(agentIdOwner))
                        {
                            var agentServiceStatus = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Agent, agentIdOwner, "ChatMemberLeaved", targetId);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Offered trigger: publishes a Dequeue update with the queue's position and wait, plus the
        /// internal counters as the broadcast values. Any non-numeric counter becomes 0.
        /// </summary>
        void service_ServiceOffered(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, targetId, "_ServiceId") as string == Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId)
                {
                    if (ChatConversation.GetConversation(this, targetId) != null)
                    {
                        object[] parameters = m_DispatcherClient.GetItemData(targetType, targetId, new string[] { "HttpQueueId", "NrPresented", "QueueEstimatedWaiting", "NrPresentedInternal", "InternalEstimatedWaiting" });
                        int[] values = new int[parameters.Length];
                        for (int index = 0; index < parameters.Length; ++index)
                        {
                            Int32.TryParse((parameters[index] as string), out values[index]);
                        }

                        var dequeue = new ZalriRex.Data.Dequeue
                        {
                            ContactId = targetId,
                            QueueId = (parameters[0] as string),
                            QueuePosition = values[1],
                            EstimatedWaiting = values[2],
                            BroadcastedQueuePosition = values[3],
                            BroadcastedEstimatedWaiting = values[4]
                        };
                        m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, targetId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactIsUpdated, dequeue);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Abandoned trigger, where args is the agent id. If members remain, the session's
        /// "Redirect" data gets a query string built from the ForceHost setting, the conversation
        /// id, the agent id and the content type. The agent's chat availability is then updated and
        /// the agent is sent AgentLeaveContact. If the conversation is empty, it is reported gone,
        /// its session item removed and the conversation disposed.
        /// </summary>
        void service_Abandoned(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, targetId, "_ServiceId") as string == Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId)
                {
                    ChatConversation conv = ChatConversation.GetConversation(this, targetId);
                    if (conv != null)
                    {
                        if (conv.Members.Count > 0)
                        {
                            string request = base.Settings[WellKnown.Command.ForceHost]
                                           + @"&" + WellKnown.Command.ConversationId + @"=" + conv.ConversationId
                                           + @"&" + WellKnown.Url.ClientGUID + @"=" + (args as string)
                                           + @"&" + WellKnown.Url.ContentType + @"=" + base.Settings[WellKnown.Command.ForceHost];
                            var queueGetPush = m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, targetId, "Redirect", request);

                            bool agentAbandon = ZalriRex.Dispatcher.DispatcherExtensions.SetAgentAvailable(m_DispatcherClient, args as string,
                                new ZalriRex.Dispatcher.AgentMediaAvailability(ZalriRex.MediaType.ChatService, false, true, 1));

                            var agentLeaved = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Agent, args as string, @"Belnolia.Contact.AgentLeaveContact", targetId);
                        }
                        else
                        {
                            m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, targetId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactGone, null);
                            bool removeReminderStatus = m_DispatcherClient.RemoveItem(D.DispatcherItemTypes.Session, conv.ConversationId);

                            conv.Dispose();
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Agent-ended trigger. For a Session target, targetId is the session and args the agent;
        /// for other targets the roles swap. The leaving agent posts the LeavedPage text, with {1}
        /// as the customer names, before RemoveMember, so the text comes from a current member. The
        /// agent is then sent ChatMemberLeaved, an Abandon disconnect is published, and the agent
        /// is removed with the QueuedPageLeaveBy text.
        /// </summary>
        void http_leaveBy(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                string sessionId = (targetType != ZalriRex.Dispatcher.DispatcherItemTypes.Session ? args as string : targetId);
                string agentId = (targetType != ZalriRex.Dispatcher.DispatcherItemTypes.Session ? targetId : args as string);
                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, sessionId, "_ServiceId") as string == Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId)
                {
                    ChatConversation conv = ChatConversation.GetConversation(this, sessionId);
                    if (conv != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                        {
                            // Clients
                            if (string.IsNullOrEmpty(info.AgentId))
                            {
                                if (sb.Length > 0) { sb.Append(", "); }
                                sb.Append(info.DisplayName);
                            }
                        }
                        if (!string.IsNullOrEmpty(m_Settings[WellKnown.Settings.LeavedPage]))
                        {
                            foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                            {
                                // Leaving agent
                                if (info.AgentId == agentId)
                                {
                                    bool messageSent = conv.Say(info, -1, string.Format(m_Settings[WellKnown.Settings.LeavedPage] ?? "", info.DisplayName, sb.ToString()));
                                    break;
                                }
                            }
                        }
                        var memberLeavedService = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Agent, agentId, "ChatMemberLeaved", sessionId);
                        var disconnectionNotification = new ZalriRex.Data.ContactDisconnected
                        {
                            ContactId = sessionId,
                            DisconnectParty = ZalriRex.Data.DisconnectParty.DisconnectScript,
                            MappedReason = ZalriRex.Data.MappedReason.Abandon,
                        };
                        var disconnected = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, sessionId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactIsUpdated, disconnectionNotification);

                        // Remove the leaving agent from the conversation.
                        foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                        {
                            if (info.AgentId == agentId)
                            {
                                // The break ends the loop right after RemoveMember, so enumeration
                                // doesn't continue over a collection that has just changed.
                                conv.RemoveMember(info, string.Format(m_Settings[WellKnown.Settings.QueuedPageLeaveBy] ?? "", info.DisplayName, ""));
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Accept trigger, with the same id mapping as http_leaveBy. The accepting agent posts the
        /// QueuedPageName text, with {0} as the agent's name and {1} as the customer names. Nothing
        /// is posted if that agent is not yet a member.
        /// </summary>
        void http_acceptedByAgent(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                string sessionId = (targetType != ZalriRex.Dispatcher.DispatcherItemTypes.Session ? args as string : targetId);
                string agentId = (targetType != ZalriRex.Dispatcher.DispatcherItemTypes.Session ? targetId : args as string);
                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, sessionId, "_ServiceId") as string == Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId)
                {
                    ChatConversation conv = ChatConversation.GetConversation(this, sessionId);
                    if (conv != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                        {
                            if (string.IsNullOrEmpty(info.AgentId))
                            {
                                if (sb.Length > 0) { sb.Append(", "); }
                                sb.Append(info.DisplayName);
                            }
                        }
                        foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                        {
                            if (info.AgentId == agentId)
                            {
                                bool messageSent = conv.Say(info, -1, string.Format(m_Settings[WellKnown.Settings.QueuedPageName] ?? "", info.DisplayName, sb.ToString()));
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Agent-says trigger, with the same id mapping. The agent posts the SayToCustomerPage
        /// text, formatted with its own name and the customer names.
        /// </summary>
        void http_SayTo(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                string sessionId = (targetType != ZalriRex.Dispatcher.DispatcherItemTypes.Session ? args as string : targetId);
                string agentId = (targetType != ZalriRex.Dispatcher.DispatcherItemTypes.Session ? targetId : args as string);
                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, sessionId, "_ServiceId") as string == Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId)
                {
                    ChatConversation conv = ChatConversation.GetConversation(this, sessionId);
                    if (conv != null)
                    {
                        StringBuilder sb = new StringBuilder();
                        foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                        {
                            if (string.IsNullOrEmpty(info.AgentId))
                            {
                                if (sb.Length > 0) { sb.Append(", "); }
                                sb.Append(info.DisplayName);
                            }
                        }
                        foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                        {
                            if (info.AgentId == agentId)
                            {
                                bool messageSent = conv.Say(info, -1, string.Format(m_Settings[WellKnown.Settings.SayToCustomerPage] ?? "", info.DisplayName, sb.ToString()));
                                break;
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Transfer trigger. args is either a string array or one string; the first entry is the
        /// other id and the second the destination. With a single string, arguments[1] throws and
        /// the catch ends the handler silently. The destination is tried as an agent account first,
        /// then as a queue short code. If neither matches, the agent gets a warning and nothing
        /// changes.
        /// </summary>
        void contact_ChangeActivity(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                string[] arguments = (args is string[]) ? (string[])args : new string[] { args as string };
                string sessionId = (targetType == ZalriRex.Dispatcher.DispatcherItemTypes.Session ? targetId : arguments[0]);
                string agentId = (targetType == ZalriRex.Dispatcher.DispatcherItemTypes.Session ? arguments[0] : targetId);

                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, sessionId, "_ServiceId") as string == Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId)
                {
                    ChatConversation conv = ChatConversation.GetConversation(this, sessionId);
                    if (conv != null)
                    {
                        string destinationId = null;
                        ZalriRex.Admin.Agent agent = m_AdminAccess.GetAgentByAccount(arguments[1]);
                        if (agent != null)
                        {
                            destinationId = agent.Id;
                        }
                        else
                        {
                            ZalriRex.Admin.Queue queue = m_AdminAccess.GetQueueByShortCode(arguments[1]);
                            if (queue != null)
                            {
                                destinationId = queue.Id;
                            }
                        }

                        if (string.IsNullOrEmpty(destinationId))
                        {
                            bool warned = ZalriRex.Dispatcher.DispatcherExtensions.SetAgentWarning(m_DispatcherClient, agentId, "Transfer destination not found.");
                            return;
                        }

                        // The destination becomes the session's HttpQueueId and the transferring
                        // agent its AgentId. That agent is then removed with the TransferredPage
                        // text.
                        bool dataSet = m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, sessionId, new string[] { "HttpQueueId", "AgentId" }, new object[] { destinationId, agentId });
                        m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, sessionId, "ContactIsUpdated", agentId);

                        foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                        {
                            if (info.AgentId == agentId)
                            {
                                conv.RemoveMember(info, string.Format(m_Settings[WellKnown.Settings.TransferredPage] ?? "", info.DisplayName, ""));
                                break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Agent-to-agent transfer trigger. For a Session target, args is the next agent id;
        /// otherwise args must be an object array whose first item is the session id, or the cast
        /// yields null and the catch ends the handler. It reports the contact gone, then publishes
        /// AgentProcessing with the next agent and the raw "MemberServed" value as team id.
        /// </summary>
        void http_TransferedToAnotherAgent(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                string sessionId = (targetType == ZalriRex.Dispatcher.DispatcherItemTypes.Session ? targetId : (args as object[])[0] as string);
                string nextAgentId = (targetType == ZalriRex.Dispatcher.DispatcherItemTypes.Session ? args as string : targetId);

                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, sessionId, "_ServiceId") as string != Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId ||
                    ChatConversation.GetConversation(this, sessionId) == null)
                {
                    return;
                }

                bool notification = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, sessionId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactGone, null);
                object[] parameters = m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, sessionId, new string[] { "HttpQueueId", "NrPresented", "QueueEstimatedWaiting", "NrPresentedInternal", "InternalEstimatedWaiting", "MemberServed" });
                int[] values = new int[parameters.Length];
                for (int index = 0; index < parameters.Length; ++index)
                {
                    Int32.TryParse((parameters[index] as string), out values[index]);
                }

                var processData = new ZalriRex.Data.AgentProcessing { ContactId = sessionId, AgentId = nextAgentId, TeamId = (parameters[5] as string) };
                var agentProcessing = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Session, sessionId, Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.Events.ContactIsUpdated, processData);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Disconnect trigger. args may be a plain string or an object array whose first item is
        /// used. It acts only if a member's agent id matches the agent case-insensitively. The
        /// first agent member then posts LeavedPage, the first member with a non-null agent id is
        /// removed, and the session item and conversation are released.
        /// </summary>
        void contact_Disconnected(ZalriRex.Dispatcher.DispatcherItemTypes targetType, string targetId, string handlerId, object args)
        {
            try
            {
                string sessionId;
                string agentId;
                if (targetType == ZalriRex.Dispatcher.DispatcherItemTypes.Session)
                {
                    sessionId = targetId;
                    agentId = args as string;
                    if (agentId == null)
                    {
                        object[] arguments = args as object[];
                        if (arguments != null && arguments.Length != 0)
                        {
                            agentId = arguments[0] as string;
                        }
                    }
                }
                else
                {
                    sessionId = args as string;
                    if (sessionId == null)
                    {
                        object[] arguments = args as object[];
                        if (arguments != null && arguments.Length != 0)
                        {
                            sessionId = arguments[0] as string;
                        }
                    }
                    agentId = targetId;
                }

                if (m_DispatcherClient.GetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Session, sessionId, "_ServiceId") as string == Belnolia.DispatcherWellKnown.Service.WellKnown.HttpChat.ServiceId)
                {
                    ChatConversation conv = ChatConversation.GetConversation(this, sessionId);
                    if (conv != null)
                    {
                        bool agentFound = false;
                        StringBuilder sb = new StringBuilder();
                        foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                        {
                            if (string.IsNullOrEmpty(info.AgentId))
                            {
                                if (sb.Length > 0) { sb.Append(", "); }
                                sb.Append(info.DisplayName);
                            }
                            else if (info.AgentId.Equals(agentId, StringComparison.OrdinalIgnoreCase))
                            {
                                agentFound = true;
                            }
                        }

                        if (agentFound)
                        {
                            if (!string.IsNullOrEmpty(m_Settings[WellKnown.Settings.LeavedPage]))
                            {
                                foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                                {
                                    if (!string.IsNullOrEmpty(info.AgentId))
                                    {
                                        bool messageSent = conv.Say(info, -1, string.Format(m_Settings[WellKnown.Settings.LeavedPage] ?? "", info.DisplayName, sb.ToString()));
                                        break;
                                    }
                                }
                            }
                            foreach (ChatConversation.ConversationMemberInfo info in conv.Members)
                            {
                                if (info.AgentId != null)
                                {
                                    conv.RemoveMember(info, string.Format(m_Settings[WellKnown.Settings.QueuedPageLeaveBy] ?? "", info.DisplayName, ""));
                                    break;
                                }
                            }
                            bool removed = m_DispatcherClient.RemoveItem(D.DispatcherItemTypes.Session, conv.ConversationId);
                            conv.Dispose();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// False without a conversation or without members. True if any member has an agent id.
        /// With only customers present, the result equals IsWaiting, so a customer still queued
        /// counts as active.
        /// </summary>
        public bool IsConversationActive(string conversationId)
        {
            ChatConversation conv = ChatConversation.GetConversation(this, conversationId);
            if (conv == null)
                return false;

            if (conv.Members.Count == 0)
                return false;

            bool bOneAgent = false;
            // The member scan runs under a lock on the conversation object.
            lock (conv)
                foreach (ChatConversation.ConversationMemberInfo memberInfo in conv.Members)
                    if (!string.IsNullOrEmpty(memberInfo.AgentId))
                    {
                        bOneAgent = true;
                        break;
                    }

            if (!bOneAgent)
                if (conv.IsWaiting == false)
                    return false;

            return true;
        }

        /// <summary>
        /// Returns false when the conversation or member is missing. Otherwise the text is said
        /// with type -1, and true is returned whatever Say returned.
        /// </summary>
        public bool SayInConversation(string conversationId, string MemberId, string content)
        {
            ChatConversation conv = ChatConversation.GetConversation(this, conversationId);
            if (conv == null)
                return false;
            ChatConversation.ConversationMemberInfo memberInfo = conv.GetMember(MemberId);
            if (memberInfo == null)
                return false;

            bool res = conv.Say(memberInfo, -1, content);

            return true;
        }

        /// <summary>
        /// Removes the member with no leave text and sends ChatMemberLeaved to each remaining
        /// agent. Unlike ProcessSessionCommand, it publishes no ContactGone or disconnect update.
        /// </summary>
        public bool LeaveConversation(string conversationId, string MemberId)
        {
            ChatConversation conv = ChatConversation.GetConversation(this, conversationId);
            if (conv == null)
                return false;
            ChatConversation.ConversationMemberInfo memberInfo = conv.GetMember(MemberId);
            if (memberInfo == null)
                return false;

            conv.RemoveMember(memberInfo);

            // Signal every remaining agent that the member is leaving.
            foreach (ChatConversation.ConversationMemberInfo currentMember in conv.Members)
            {
                // Send the event only if it's an agent
                if (currentMember.AgentId != null)
                {
                    var eventNotification = m_DispatcherClient.TriggerItem(D.DispatcherItemTypes.Agent, currentMember.AgentId, "ChatMemberLeaved", conv.ConversationId);
                }
            }

            return true;
        }

        public string BeginConversation(string memberId, string displayName, ChatEventHandler eventHandler, bool smsMode)
        {
            return BeginConversation(memberId, displayName, eventHandler, smsMode, (ChatConversation)null);
        }

        /// <summary>
        /// The source is looked up by id; if GetConversation finds none, the null source means no
        /// history is copied.
        /// </summary>
        public string BeginConversation(string memberId, string displayName, ChatEventHandler eventHandler, bool smsMode, string initialHistorySourceId)
        {
            return BeginConversation(memberId, displayName, eventHandler, smsMode, ChatConversation.GetConversation(this, initialHistorySourceId));
        }


        /// <summary>
        /// Adds the initiator with its event handler and passes !smsMode as the last AddMember
        /// argument. History is copied only after the member is added and before routing starts.
        /// Routing uses priority 65 in SMS mode and 1 otherwise. Returns the new id, or null after
        /// disposing the conversation when AddMember fails.
        /// </summary>
        public string BeginConversation(string memberId, string displayName, ChatEventHandler eventHandler, bool smsMode, ChatConversation initialHistorySource)
        {
            ChatConversation conv = ChatConversation.NewConversation(this);

            // Add the initiator of the conversation
            if (conv.AddMember(memberId, displayName, null, null, eventHandler, !smsMode))
            {
                if (initialHistorySource != null)
                    conv.CopyHistory(initialHistorySource);

                StartActivityForContact(conv, displayName, smsMode ? 65 : 1);

                return conv.ConversationId;
            }
            else
            {
                conv.Dispose();
                return null;
            }
        }
    }
}
