using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Belnolia.Client
{
    /// <summary>
    /// The agent desktop's link to the web service: builds and sends its requests, holds the
    /// client settings, the contacts and the agent state, and raises their change notices on the
    /// thread that created the link (the UI thread in the desktop).
    /// </summary>
    public class HttpLink : IDisposable
    {
        private readonly SynchronizationContext m_Context;
        private readonly Timer m_StateTimer;

        public HttpLink(Uri serviceUri)
        {
            ServiceUri = serviceUri;
            ClientSettings = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            m_Context = SynchronizationContext.Current;
            Contacts = new ContactsList(this);
            State = new ClientState(this);
            // Refreshes the elapsed time of the agent state once a second.
            m_StateTimer = new Timer(State.TimerCallbackHandler, null, 1000, 1000);
        }

        public Uri ServiceUri { get; private set; }

        /// <summary>
        /// Bearer token of the signed-on user, sent with every request when set.
        /// </summary>
        public string AuthenticationToken { get; set; }

        /// <summary>
        /// The client.* settings of the sign-on service; a missing key reads as null.
        /// </summary>
        public NameValueCollection ClientSettings { get; private set; }

        public ContactsList Contacts { get; private set; }

        public ClientState State { get; private set; }

        public string ActiveContactId { get; private set; }

        internal void SetActiveContact(string contactId)
        {
            ActiveContactId = contactId;
        }

        /// <summary>
        /// Calls a change handler on the link's thread, directly when already there or when the
        /// link was created without a synchronization context.
        /// </summary>
        internal void Invoke(Delegate handler, object sender, EventArgs e)
        {
            if (m_Context == null || SynchronizationContext.Current == m_Context)
                handler.DynamicInvoke(sender, e);
            else
                m_Context.Send(state => handler.DynamicInvoke(sender, e), null);
        }

        /// <summary>
        /// Builds the request for a service command (e.g. "~getinfo&amp;fmt=uri"), with optional
        /// further query arguments; a body makes it a POST carrying that text.
        /// </summary>
        public HttpWebRequest BuildRequest(string command, string arguments, string body)
        {
            var uri = new UriBuilder(ServiceUri);
            uri.Query = string.IsNullOrEmpty(arguments) ? command : command + "&" + arguments;
            var request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            if (!string.IsNullOrEmpty(AuthenticationToken))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + AuthenticationToken;
            if (body == null)
            {
                request.Method = "GET";
            }
            else
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.Method = "POST";
                request.ContentType = "text/plain; charset=utf-8";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            return request;
        }

        /// <summary>
        /// Sends the request and parses the reply; a refusal gives ResponseData.Forbidden.
        /// </summary>
        public ResponseData GetResponseData(HttpWebRequest request)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            {
                if (response.StatusCode == HttpStatusCode.Forbidden)
                    return ResponseData.Forbidden;
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return new ResponseData((int)response.StatusCode, reader.ReadToEnd());
            }
        }

        public void Dispose()
        {
            m_StateTimer.Dispose();
        }
    }
}
