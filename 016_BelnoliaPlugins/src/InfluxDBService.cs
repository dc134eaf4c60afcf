/*
 * Sends each management action to the plugin as an HTTP request on the current session's
 * "influxdb" location and turns the JSON replies into the model types. BuildUri puts the action
 * and its named values in the query string. GetAsync and PostAsync add the session's bearer token
 * and retry once after a 403. Either an "error" value in the reply or a failing status becomes an
 * InfluxDBServiceException. Each public method pairs one action with a serialiser call; only
 * setfields carries its data in a request body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;

using Newtonsoft.Json;

namespace Belnolia.Plugins
{
    /// <summary>
    /// Talks to the plugin's management service, at the session's "influxdb" location:
    ///
    ///   &lt;location&gt;?action=getplan
    ///        Authorization: Bearer &lt;session token&gt;
    /// </summary>
    internal static class InfluxDBService
    {
        /// <summary>
        /// One client is shared by every call. With cookies off, the handler neither stores nor
        /// sends cookies, so the bearer header is what identifies the session.
        /// </summary>
        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false });

        /// <summary>
        /// Names are added as given and only values are escaped. A pair whose value is null is left
        /// out, and an odd last element is ignored. Example: ("createtoken", "description", "a b")
        /// gives &lt;location&gt;?action=createtoken&amp;description=a%20b.
        /// </summary>
        public static string BuildUri(string action, params string[] parameters)
        {
            var session = CurrentSession;

            string uri = $"{session["influxdb"].Location}?action={Uri.EscapeDataString(action)}";

            for (int i = 0; i + 1 < parameters.Length; i += 2)
            {
                if (parameters[i + 1] != null)
                    uri += $"&{parameters[i]}={Uri.EscapeDataString(parameters[i + 1])}";
            }

            return uri;
        }

        /// <summary>
        /// The session the calls go out with. Left null, it is the admin console's: its main window's.
        /// </summary>
        public static Belnolia.ISession Session { get; set; }

        private static Belnolia.ISession CurrentSession
        {
            // Re-evaluated on every access, so setting Session takes effect for the next request.
            get { return Session ?? MainWindowSession(); }
        }

        // Apart, so that a session handed in never touches WPF.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static Belnolia.ISession MainWindowSession()
        {
            return (Application.Current.MainWindow as Belnolia.Client.Admin.IMainWindow).AdminFrameSet.Session;
        }

        private static async Task<string> GetAsync(string uri)
        {
            const int MaxRetries = 1;
            // retryCount 0 is the first send and 1 the single retry. A 403 on the retry falls
            // through and is reported like any other reply.
            for (int retryCount = 0; ; retryCount++)
            {
                // Read again every time, so the retry uses the current token.
                var token = CurrentSession?.AuthenticationToken;

                // A new request is built on each pass, since HttpClient does not send the same
                // HttpRequestMessage twice.
                using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                {
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    using (var response = await client.SendAsync(request))
                    {
                        // Send it again - but only once, so a session that is really gone
                        // fails rather than looping.
                        if (response.StatusCode == HttpStatusCode.Forbidden && retryCount < MaxRetries)
                        {
                            await Task.Delay(100);
                            continue;
                        }

                        var body = await response.Content.ReadAsStringAsync();

                        // The body's error text wins over the status. A 500 whose body has an
                        // "error" value shows that value; a 500 without one shows "The plugin
                        // answered 500.".
                        string error = ErrorOf(body);
                        if (error != null)
                            throw new InfluxDBServiceException(error);

                        if (!response.IsSuccessStatusCode)
                            throw new InfluxDBServiceException($"The plugin answered {(int)response.StatusCode}.");

                        return body;
                    }
                }
            }
        }

        private static string ErrorOf(string body)
        {
            // The substring test skips parsing for replies that cannot hold the key. A body that
            // does not parse into ErrorResponse, or whose "error" is null, yields null and leaves
            // the status check to decide.
            if (string.IsNullOrEmpty(body) || body.IndexOf("\"error\"", StringComparison.Ordinal) < 0)
                return null;

            try
            {
                var response = JsonConvert.DeserializeObject<ErrorResponse>(body);
                return response == null ? null : response.Error;
            }
            catch
            {
                return null;
            }
        }

        public static async Task<PlanResponse> GetPlanAsync()
        {
            string body = await GetAsync(BuildUri("getplan"));

            return JsonConvert.DeserializeObject<PlanResponse>(body);
        }

        public static async Task<SetPlanResponse> SetPlanAsync(IEnumerable<BucketSettings> buckets)
        {
            // The whole plan is serialised to JSON and passed as the "plan" query value, which
            // BuildUri escapes.
            string payload = JsonConvert.SerializeObject(buckets.Select(b => b.ToPayload()));

            string body = await GetAsync(BuildUri("setplan", "plan", payload));

            return JsonConvert.DeserializeObject<SetPlanResponse>(body);
        }

        private static async Task<string> PostAsync(string uri, string body)
        {
            const int MaxRetries = 1;
            for (int retryCount = 0; ; retryCount++)
            {
                // Read again every time, so the retry uses the current token.
                var token = CurrentSession?.AuthenticationToken;

                using (var request = new HttpRequestMessage(HttpMethod.Post, uri))
                {
                    if (!string.IsNullOrEmpty(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    // A null body is sent as empty UTF-8 JSON content.
                    request.Content = new StringContent(body ?? string.Empty, System.Text.Encoding.UTF8, "application/json");

                    using (var response = await client.SendAsync(request))
                    {
                        // The same single 403 retry as GetAsync, with the token read again on the
                        // next pass.
                        if (response.StatusCode == HttpStatusCode.Forbidden && retryCount < MaxRetries)
                        {
                            await Task.Delay(100);
                            continue;
                        }

                        var answer = await response.Content.ReadAsStringAsync();

                        string error = ErrorOf(answer);
                        if (error != null)
                            throw new InfluxDBServiceException(error);

                        if (!response.IsSuccessStatusCode)
                            throw new InfluxDBServiceException($"The plugin answered {(int)response.StatusCode}.");

                        return answer;
                    }
                }
            }
        }

        public static async Task<FieldPlanResponse> GetFieldsAsync()
        {
            string body = await GetAsync(BuildUri("getfields"));

            return JsonConvert.DeserializeObject<FieldPlanResponse>(body);
        }

        public static async Task<SetFieldsResponse> SetFieldsAsync(IEnumerable<FieldSettings> fields)
        {
            string payload = JsonConvert.SerializeObject(fields.Select(f => f.ToPayload()));

            // The field list goes in the request body rather than in the query string.
            string body = await PostAsync(BuildUri("setfields"), payload);

            return JsonConvert.DeserializeObject<SetFieldsResponse>(body);
        }

        public static async Task<TokensResponse> GetTokensAsync()
        {
            string body = await GetAsync(BuildUri("gettokens"));

            return JsonConvert.DeserializeObject<TokensResponse>(body);
        }

        public static async Task<ReadToken> CreateTokenAsync(string description)
        {
            string body = await GetAsync(BuildUri("createtoken", "description", description));

            return JsonConvert.DeserializeObject<ReadToken>(body);
        }

        public static async Task DeleteTokenAsync(string id)
        {
            // Only errors matter here; the reply body is discarded.
            await GetAsync(BuildUri("deletetoken", "id", id));
        }
    }

    /// <summary>
    /// Marks a failure the plugin reported, or a failing status. The dialogs show its message
    /// unwrapped, while other exceptions get the could-not-reach wording.
    /// </summary>
    internal class InfluxDBServiceException : Exception
    {
        public InfluxDBServiceException(string message)
            : base(message)
        {
        }
    }
}
