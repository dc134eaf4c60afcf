/*
 * Connects the application server's contact dispatcher to the Salesforce REST API. An HTTP request
 * with action "identify" looks up a Salesforce contact by caller number and creates a call Task.
 * It then stores the resulting ids and a screen path in the dispatcher's data for that contact.
 * When the contact finishes, the dispatcher trigger handler reads the stored task id back and
 * PATCHes queue and online durations and the qualification onto that task. Every REST call goes
 * through SalesforceGenericRequest, which logs in on first use and keeps the session in AuthToken,
 * BaseUri and the Authorization header of SalesForce.HttpClient. Start must run before any handler
 * or request, because they all dereference Dispatcher and AdminAccess.
 */
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Diagnostics;
using System;
using System.Dynamic;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using ZalriRex.Dispatcher;
using ZalriRex.Admin;
using Newtonsoft.Json;

namespace Belnolia.Plugins
{
    public class SalesForceApplication : BaseApplication
    {
        /// <summary>
        /// Set only by a successful SalesForceLogin, always ending in "/", so relative paths such
        /// as "sobjects/Task/" resolve beneath the versioned data path instead of replacing its
        /// last segment.
        /// </summary>
        private Uri BaseUri = null;
        /// <summary>
        /// A null or empty token is what makes SalesforceGenericRequest log in before sending;
        /// SalesForceLogin and Unload reset it.
        /// </summary>
        private string AuthToken = null;

        /// <summary>
        /// Added to the dispatcher as an Application item in Start and removed again in Unload.
        /// </summary>
        private static string ServiceId = "EF6E3C2A08EB4C6AB474247038A9B2B9";
        private static char[] QuerySeparator = new char[] { '&' };
        private static char[] ValueSeparator = new char[] { '=' };

        /// <summary>
        /// Created in Start and set back to null in Unload; the trigger handlers and ProcessRequest
        /// use it without a null check.
        /// </summary>
        private ZalriRex.Dispatcher.DispatcherClient Dispatcher;
        /// <summary>
        /// Taken from the domain in Start with an "as" cast, so it is null if the "AdminAccess"
        /// entry has another type; it is used only to look up qualifications by id.
        /// </summary>
        private ZalriRex.Admin.AdminAccess AdminAccess;

        #region Initialisation

        /// <summary>
        /// Logs only after the base class accepts the definition, and passes its result through
        /// unchanged.
        /// </summary>
        public override bool Load(string appID, IApplicationDefinition appDefinition)
        {
            if (base.Load(appID, appDefinition))
            {
                Monitoring.Log("Loading Belnolia SalesForce Plugin", SalesForce.LogContext);
                return true;
            }
            return false;
        }

        public override bool Start()
        {
            if (base.Start())
            {
                Monitoring.Log("Starting Belnolia SalesForce Plugin", SalesForce.LogContext);

                // Both service clients are resolved before any trigger is registered, because the
                // handlers call them as soon as they fire.
                AdminAccess = Domain["AdminAccess"] as ZalriRex.Admin.AdminAccess;
                Dispatcher = new ZalriRex.Dispatcher.DispatcherClient(Domain["Dispatcher"] as IDispatcher, DispatcherItemTypes.Contact | DispatcherItemTypes.Service, DispatcherEventTypes.Trigger, DispatcherDataModes.Read);

                Monitoring.Log("Settings:  " + string.Join(", ", Settings.AllKeys), SalesForce.LogContext, MonitoringLevel.Verbose);

                // Any exception from AddItem is swallowed so that the trigger registrations below
                // still run and Start still returns true.
                try
                {
                    Dispatcher.AddItem(DispatcherItemTypes.Application, ServiceId);
                }
                catch
                {

                }

                // Service triggers pass the contact id in parameters, while contact triggers pass
                // it as sourceId; the handlers read it accordingly.
                Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Service, "@@ContactInitiated", new DispatcherTriggerDelegate(OnContactInitiated));
                Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Service, "@@ContactTerminated", new DispatcherTriggerDelegate(OnContactTerminated));

                Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Contact, "@@DialerQualificationGiven", new DispatcherTriggerDelegate(OnQualificationGiven));
                Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Contact, "@@ContactFinished", new DispatcherTriggerDelegate(OnContactFinished));

                return true;
            }

            return false;
        }

        public override bool Unload()
        {
            // Make sure we never expose credentials
            AuthToken = null;
            // The token is also held as a default header on the shared client, so clearing the
            // field alone would leave later requests through that client carrying it.
            SalesForce.HttpClient.DefaultRequestHeaders.Remove("Authorization");

            AdminAccess = null;

            if (Dispatcher != null)
            {
                try
                {
                    Dispatcher.RemoveItem(DispatcherItemTypes.Application, ServiceId);
                }
                catch
                {
                    // No need to handle this
                }

                // Each of the four triggers registered in Start is registered again with a null
                // delegate, under the same item type and trigger name.
                Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Service, "@@ContactInitiated", (DispatcherEventDelegate)null);
                Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Service, "@@ContactTerminated", (DispatcherEventDelegate)null);

                Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Contact, "@@DialerQualificationGiven", (DispatcherEventDelegate)null);
                Dispatcher.RegisterTriggerTarget(DispatcherItemTypes.Contact, "@@ContactFinished", (DispatcherEventDelegate)null);
            }

            Dispatcher = null;

            return base.Unload();
        }

        /// <summary>
        /// Expects parameters to be the contact id as a string; a non-string gives null, which is
        /// passed to GetItemData as the contact id.
        /// </summary>
        private void OnContactInitiated(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
        {
            // The returned array follows the order of the requested names, so index 0 is the
            // contact id and index 1 is the task id.
            object[] pData = Dispatcher.GetItemData(DispatcherItemTypes.Contact, parameters as string, new string[] { "SalesForceContactId", "SalesForceTaskId" });
            string contactId = pData[0] as string;
            string taskId = pData[1] as string;

            if (!string.IsNullOrEmpty(contactId))
            {
                Monitoring.Log("Contact " + sourceId + " initiated", SalesForce.LogContext, MonitoringLevel.Verbose);

                if (!string.IsNullOrEmpty(taskId))
                {
                    try
                    {
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(ex.Message, SalesForce.LogContext);
                    }
                }
            }
        }

        private void OnContactTerminated(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
        {
            // Reads the same two stored values as OnContactInitiated, again taking the contact id
            // from parameters.
            object[] pData = Dispatcher.GetItemData(DispatcherItemTypes.Contact, parameters as string, new string[] { "SalesForceContactId", "SalesForceTaskId" });
            string contactId = pData[0] as string;
            string taskId = pData[1] as string;

            Monitoring.Log("Contact terminated", SalesForce.LogContext, MonitoringLevel.Verbose);

            if (!string.IsNullOrEmpty(contactId))
            {
                Monitoring.Log("Contact terminated", SalesForce.LogContext, MonitoringLevel.Verbose);

                try
                {
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.Message, SalesForce.LogContext);
                }
            }
        }

        /// <summary>
        /// Unlike the service handlers, this one takes the contact id from sourceId. Any exception,
        /// including a failed cast of parameters, is caught by the outer handler and logged.
        /// </summary>
        private void OnContactFinished(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
        {
            Monitoring.Log("Contact " + sourceId + " finished", SalesForce.LogContext, MonitoringLevel.Verbose);

            try
            {
                object[] pData = Dispatcher.GetItemData(DispatcherItemTypes.Contact, sourceId, new string[] { "SalesForceContactId", "SalesForceTaskId" });
                string taskId = pData[1] as string;

                // Parameters must be an object array with the qualification id at index 1 and
                // TimeSpan values at indexes 6 and 7; any other shape throws InvalidCastException
                // or IndexOutOfRangeException.
                object[] finishedData = (object[])parameters;
                string qualificationId = (string)finishedData[1];
                TimeSpan queueDuration = (TimeSpan)finishedData[6];
                TimeSpan onlineDuration = (TimeSpan)finishedData[7];

                // A task id exists only if ProcessRequest stored one for this contact, so contacts
                // it never identified produce no Salesforce update.
                if (!string.IsNullOrEmpty(taskId))
                {
                    Qualification qualification = null;
                    if (!string.IsNullOrEmpty(qualificationId))
                        qualification = AdminAccess.GetQualification(qualificationId);

                    try
                    {
                        // Field names come from settings, so the ExpandoObject is used as a
                        // dictionary to add them at run time; an empty setting leaves its field
                        // out of the PATCH.
                        dynamic changes = new ExpandoObject();
                        if (!string.IsNullOrEmpty(Settings["TaskQueueDuration"]))
                            ((IDictionary<string, object>)changes)[Settings["TaskQueueDuration"]] = (int)queueDuration.TotalSeconds;
                        if (!string.IsNullOrEmpty(Settings["TaskOnlineDuration"]))
                            ((IDictionary<string, object>)changes)[Settings["TaskOnlineDuration"]] = (int)onlineDuration.TotalSeconds;
                        // The total is truncated from the summed TimeSpan, not from the two
                        // truncated values: 42.7 s queued and 190.5 s online give 42 and 190, but
                        // a total of 233 rather than 232.
                        if (!string.IsNullOrEmpty(Settings["TaskTotalDuration"]))
                            ((IDictionary<string, object>)changes)[Settings["TaskTotalDuration"]] = (int)queueDuration.Add(onlineDuration).TotalSeconds;

                        // The qualification fields are added only when an id was given and the
                        // lookup returned a qualification.
                        if (qualification != null)
                        {
                            if (!string.IsNullOrEmpty(Settings["TaskQualificationId"]))
                                ((IDictionary<string, object>)changes)[Settings["TaskQualificationId"]] = qualification.Id;
                            if (!string.IsNullOrEmpty(Settings["TaskQualificationCode"]))
                                ((IDictionary<string, object>)changes)[Settings["TaskQualificationCode"]] = qualification.CustomValue;
                            if (!string.IsNullOrEmpty(Settings["TaskQualificationLabel"]))
                                ((IDictionary<string, object>)changes)[Settings["TaskQualificationLabel"]] = qualification.Description;
                        }

                        // Any non-null reply counts as success, including the empty object
                        // returned for 204 No Content.
                        if (SalesForceUpdateTask(taskId, changes))
                            Monitoring.Log("Task " + taskId + " updated for contact " + sourceId, SalesForce.LogContext, MonitoringLevel.Verbose);
                        else
                            Monitoring.Log("Cannot update task " + taskId + " for contact " + sourceId, SalesForce.LogContext, MonitoringLevel.Verbose);
                    }
                    catch (Exception ex)
                    {
                        Monitoring.Log(ex.Message, SalesForce.LogContext);
                    }
                }
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.Message, SalesForce.LogContext);
            }
        }

        /// <summary>
        /// Expects parameters to be an object array whose first element is the qualification id;
        /// anything else makes the indexing throw, which is caught and logged.
        /// </summary>
        private void OnQualificationGiven(DispatcherItemTypes sourceItem, string sourceId, string triggerId, object parameters)
        {
            string contactId = Dispatcher.GetItemData(DispatcherItemTypes.Contact, sourceId, "SalesForceContactId") as string;

            if (!string.IsNullOrEmpty(contactId))
            {
                Monitoring.Log("SalesForce qualification updated", SalesForce.LogContext, MonitoringLevel.Verbose);

                try
                {
                    Qualification qualification = AdminAccess.GetQualification((parameters as object[])[0] as string);
                    if (qualification != null)
                    {
                        // This entry is logged without SalesForce.LogContext, unlike the other
                        // entries in the handler.
                        Monitoring.Log("New contact qualification is " + qualification.Description);
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.Message, SalesForce.LogContext);
                }
            }
        }

        #endregion


        #region Navigation UI Link Generation

        /// <summary>
        /// Process a request addressed to this application.
        /// </summary>
        /// <param name="request">The HTTP request.</param>
        public override void ProcessRequest(IHttpRequest request)
        {
            // Validate incoming data
            if (!string.IsNullOrEmpty(request.Url.Query))
            {
                // Parse the raw query string parameters
                string[] nvps = request.Url.Query.Substring(1).Split(QuerySeparator, StringSplitOptions.RemoveEmptyEntries);

                // Lowercase all parameter names for reliability -- Convert the NVPs into an actual dictionary
                SortedDictionary<string, string> qv = new SortedDictionary<string, string>();
                // Names are lowercased but values are kept exactly as sent, with no URL decoding.
                string[] vals;
                foreach (string nvp in nvps)
                {
                    // The split stops at the first "=", so "a=b=c" gives name "a" and value "b=c",
                    // and a bare "flag" gives an empty value. A name repeated in any letter case
                    // makes SortedDictionary.Add throw ArgumentException.
                    vals = nvp.Split(ValueSeparator, 2);
                    qv.Add(vals[0].ToLowerInvariant(), vals.Length > 1 ? vals[1] : string.Empty);
                }

                // At minimum, all requests need an action, so validate that here
                if (qv.ContainsKey("action"))
                {
                    // Help avoid caching
                    string dateString = DateTime.Now.ToString("r");
                    // The expires header equals the date header, so the response is already stale
                    // when sent.
                    request.Response.Headers.Add("date", dateString);
                    request.Response.Headers.Add("cache-control", "no-cache");
                    request.Response.Headers.Add("expires", dateString);

                    // If the request needs a body, read that here
                    string postBody = "";
                    if (request.Verb.Equals("POST", StringComparison.OrdinalIgnoreCase))
                    {
                        // Waits up to 5000 ms for the body. If it does not arrive or RawData is
                        // null, postBody stays empty; it is only logged.
                        if (request.WaitForCompletion(5000) && (request.RawData != null))
                        {
                            postBody = System.Text.Encoding.UTF8.GetString(request.RawData);
                            Monitoring.Log(postBody);
                        }
                    }

                    // Otherwise, accept the request
                    try
                    {
                        // The action is matched case-insensitively. Any action other than
                        // "identify", and any exception inside this block, falls through to the
                        // 400 rejection.
                        string mode = qv["action"];

                        if (mode.Equals("identify", StringComparison.OrdinalIgnoreCase))
                        {
                            // This will return null if it can't find a caller
                            string sfContactId = null;
                            string sfTaskId = null;

                            // A task is created whether or not the caller was found; without a cli
                            // it has an empty caller number and no WhoId.
                            if (qv.ContainsKey("cli"))
                            {
                                sfContactId = SalesForceIdentifyCaller(qv["cli"]);
                                Monitoring.Log(string.Format("CLI identification on {0} returned {1}", qv["cli"], sfContactId), SalesForce.LogContext, MonitoringLevel.Verbose);

                                // The "contact" query value is the dispatcher contact id; it is
                                // written into the configured TaskContactId field and later keys
                                // SetItemData.
                                sfTaskId = SalesForceCreateTask(sfContactId, qv["cli"], "5550100000", qv.ContainsKey("contact") ? qv["contact"] : null);
                            }
                            else
                            {
                                sfTaskId = SalesForceCreateTask(null, "", "5550100000", qv.ContainsKey("contact") ? qv["contact"] : null);
                            }
                            Monitoring.Log(string.Format("New task {0} created", sfTaskId), SalesForce.LogContext, MonitoringLevel.Verbose);

                            // Return the requested callerId; 404 if it wasn't found
                            if (sfContactId != null)
                            {
                                // On a match, the script parameter opens the contact's record, and
                                // both Salesforce ids are stored for the finish handler.
                                if (qv.ContainsKey("contact"))
                                {
                                    Dispatcher.SetItemData(DispatcherItemTypes.Contact, qv["contact"], new string[] { "@@CustomerId", "@@ScriptParams", "SalesForceContactId", "SalesForceTaskId" }, new object[] { sfContactId, "/r/Contact/" + sfContactId + "/view", sfContactId, sfTaskId });
                                    Monitoring.Log(string.Format("Script params set to {0}", Dispatcher.GetItemData(DispatcherItemTypes.Contact, qv["contact"], "@@ScriptParams")), SalesForce.LogContext, MonitoringLevel.Verbose);
                                }

                                // The response body is the bare Salesforce contact id.
                                request.Response.SendText(sfContactId, ".txt");
                            }
                            else
                            {
                                if (qv.ContainsKey("contact"))
                                {
                                    // If we have one, pop the task, otherwise pop the list...
                                    if (sfTaskId != null)
                                    {
                                        // sfContactId is null on this path, so @@CustomerId and
                                        // SalesForceContactId are stored as null while the task id
                                        // is still kept.
                                        Dispatcher.SetItemData(DispatcherItemTypes.Contact, qv["contact"], new string[] { "@@CustomerId", "@@ScriptParams", "SalesForceContactId", "SalesForceTaskId" }, new object[] { sfContactId, "/r/Task/" + sfTaskId + "/view", sfContactId, sfTaskId });
                                    }
                                    else
                                    {
                                        // Only @@ScriptParams is written here, so no task id is
                                        // stored and OnContactFinished later sends nothing for
                                        // this contact.
                                        Dispatcher.SetItemData(DispatcherItemTypes.Contact, qv["contact"], "@@ScriptParams", "/o/Contact/list");
                                    }

                                    Monitoring.Log(string.Format("Script params set to {0}", Dispatcher.GetItemData(DispatcherItemTypes.Contact, qv["contact"], "@@ScriptParams")), SalesForce.LogContext, MonitoringLevel.Verbose);
                                }

                                request.Reject(404);
                            }

                            // Returning here keeps a handled identify request from also reaching
                            // the generic 400 rejection.
                            return;
                        }

                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Only available requests are those above for now, so expose a generic rejection in all other cases
            request.Reject(400);
        }

        #endregion

        /// <summary>
        /// Clears the session state first, so a failed login always leaves AuthToken null and the
        /// next request tries to log in again.
        /// </summary>
        private bool SalesForceLogin()
        {
            AuthToken = null;
            BaseUri = null;
            SalesForce.HttpClient.DefaultRequestHeaders.Remove("Authorization");

            // Uses the OAuth password grant; the password setting and the security token setting
            // are sent concatenated as one value.
            HttpContent loginContent = new FormUrlEncodedContent(new KeyValuePair<string, string>[]
            {
                new KeyValuePair<string, string>("grant_type", "password"),
                new KeyValuePair<string, string>("client_id", Settings["ClientID"]),
                new KeyValuePair<string, string>("client_secret", Settings["ClientSecret"]),
                new KeyValuePair<string, string>("username", Settings["UserName"]),
                new KeyValuePair<string, string>("password", Settings["Password"] + Settings["Token"])
            });

            try
            {
                Monitoring.Log("POST " + Settings["LoginURI"], SalesForce.LogContext, MonitoringLevel.Verbose);
                // Blocks on the task result, so the calling dispatcher or request thread waits for
                // the login round trip.
                HttpResponseMessage response = SalesForce.HttpClient.PostAsync(Settings["LoginURI"] ?? "", loginContent).Result;
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    dynamic data = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);
                    BaseUri = new Uri(data.instance_url.ToString() + "/services/data/v" + (Settings["ApiVersion"] ?? SalesForce.DefaultVersion) + "/");
                    AuthToken = data.access_token;
                    // The old header was removed at the start of this method, so the client holds
                    // only this one bearer header.
                    SalesForce.HttpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + AuthToken);
                    return true;
                }

                // Any status other than 200 fails the login, and the reply body is logged.
                Monitoring.Log(response.Content.ReadAsStringAsync().Result, SalesForce.LogContext);
            }
            catch (Exception ex)
            {
                Monitoring.Log(ex.Message, SalesForce.LogContext);
            }

            return false;
        }

        /// <summary>
        /// Sends one REST call relative to BaseUri and returns the parsed JSON, an empty object for
        /// 204, or null on any failure. Operation chooses PATCH or DELETE; otherwise the call is a
        /// POST when there is content and a GET when there is none.
        /// </summary>
        private object SalesforceGenericRequest(string uri, object body = null, string operation = null)
        {
            // With retries at 1, the loop runs at most twice, once with 1 and once with 0; it
            // checks -1 next and stops.
            int retries = 1;

            if (string.IsNullOrEmpty(AuthToken))
            {
                if (!SalesForceLogin())
                    return null;
            }

            Uri requestUri = new Uri(BaseUri, uri);
            HttpContent content = null;
            string serialized = string.Empty;

            // Content is built whenever there is a body, or for POST or PATCH, so a bodiless PATCH
            // sends an empty JSON string.
            if (body != null || "POST".Equals(operation, StringComparison.OrdinalIgnoreCase) || "PATCH".Equals(operation, StringComparison.OrdinalIgnoreCase))
            {
                if (body != null)
                    serialized = JsonConvert.SerializeObject(body);

                Monitoring.Log("Serialized: " + serialized, SalesForce.LogContext, MonitoringLevel.Verbose);
                content = new StringContent(serialized, Encoding.UTF8, "application/json");
            }

            while (retries-- >= 0)
            {
                // The log shows the operation name if one was given; otherwise it shows the verb
                // inferred from the content.
                Monitoring.Log(string.Format("{0} {1}", operation ?? (content != null ? "POST" : "GET"), requestUri), SalesForce.LogContext, MonitoringLevel.Verbose);

                try
                {
                    HttpResponseMessage response;
                    if (content != null)
                    {
                        if ("PATCH".Equals(operation, StringComparison.OrdinalIgnoreCase))
                            response = SalesForce.HttpClient.SendAsync(new HttpRequestMessage(new HttpMethod("PATCH"), requestUri) { Content = content }).Result;
                        else
                            response = SalesForce.HttpClient.PostAsync(requestUri, content).Result;
                    }
                    else if ("DELETE".Equals(operation, StringComparison.OrdinalIgnoreCase))
                    {
                        response = SalesForce.HttpClient.DeleteAsync(requestUri).Result;
                    }
                    else
                    {
                        response = SalesForce.HttpClient.GetAsync(requestUri).Result;
                    }

                    // A 200 or 201 reply is parsed as JSON, and the dynamic result goes straight
                    // back to the caller.
                    if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                        return JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);

                    // PATCH replies usually have no body, so an empty ExpandoObject stands for
                    // success and keeps the result non-null.
                    if (response.StatusCode == HttpStatusCode.NoContent)
                        return new ExpandoObject();

                    // Only on 401 or 403 with a successful fresh login does the loop go round
                    // again; every other outcome reaches the return null below.
                    if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (SalesForceLogin())
                            continue;
                    }
                    else
                    {
                        Monitoring.Log(response.Content.ReadAsStringAsync().Result, SalesForce.LogContext);
                    }
                }
                catch (Exception ex)
                {
                    Monitoring.Log(ex.Message, SalesForce.LogContext);
                }

                return null;
            }

            // Reached only when both attempts got 401 or 403 and each new login succeeded.
            Monitoring.Log("Could not retry request", SalesForce.LogContext);
            return null;
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again. For example, a'b becomes a\'b; in the other order it would become
        /// a\\'b and the quote would end the literal.
        /// </summary>
        private static string EscapeSoql(string value)
        {
            if (value == null)
                return null;

            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Matches only contacts whose TECH_Phone__c equals the caller number exactly. Zero or
        /// several matches, or a failed query, return null.
        /// </summary>
        private string SalesForceIdentifyCaller(string cli)
        {
            dynamic data = SalesforceGenericRequest($"query?q=SELECT Id,FirstName,LastName FROM Contact WHERE TECH_Phone__c='{EscapeSoql(cli)}'", null, null);
            if (data != null)
            {
                if (data.totalSize == 1)
                {
                    return data.records[0].Id.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the Task body dynamically: WhoId links the task to the contact only when one was
        /// found, and configurable setting names decide which custom fields get the call id, caller
        /// number and destination.
        /// </summary>
        private string SalesForceCreateTask(string contactId, string cli, string dnis, string callId)
        {
            dynamic task = new ExpandoObject();

            if (!string.IsNullOrEmpty(contactId))
                task.WhoId = contactId;

            if (!string.IsNullOrEmpty(Settings["TaskContactId"]))
                ((IDictionary<string, object>)task)[Settings["TaskContactId"]] = callId;
            if (!string.IsNullOrEmpty(Settings["TaskCallerId"]))
                ((IDictionary<string, object>)task)[Settings["TaskCallerId"]] = cli;
            if (!string.IsNullOrEmpty(Settings["TaskCallDestination"]))
                ((IDictionary<string, object>)task)[Settings["TaskCallDestination"]] = dnis;

            // OwnerId is always sent, even when the setting is missing, in which case it is null.
            task.OwnerId = Settings["TaskOwnerId"];

            task.Subject = "Inbound Call";
            task.Type = "Call";
            task.ActivityDate = DateTime.Now.ToString("R");
            task.Priority = "Normal";
            task.Status = "In progress";

            task.CallType = "Inbound";

            // With a body and no operation given, this request is sent as a POST; the new record's
            // id is read from the "id" property of the reply.
            dynamic data = SalesforceGenericRequest("sobjects/Task/", task);
            if (data != null)
            {
                return data.id;
            }

            return null;
        }

        private bool SalesForceUpdateTask(string taskId, dynamic changes)
        {
            // The task id is appended to the sobject path, and the changes are sent as the JSON
            // body of a PATCH.
            dynamic data = SalesforceGenericRequest("sobjects/Task/" + taskId, changes, "PATCH");

            // Any non-null reply means success, which covers 200, 201 and 204.
            if (data != null)
            {
                return true;
            }

            return false;
        }
    }
}
