/*
 * Builds the 401 challenge that asks a client for a bearer token, and issues and reads signed
 * tokens through the owning app's EncryptionService. SignAuthentication turns a user's id,
 * account, session and a 24-hour validity window into JSON and has the service sign it.
 * ReadIdentity sends a token back through VerifyToken and returns its sub claim.
 */
using ZalriRex.ApplicationServer;
using Belnolia.Cryptography;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;

namespace Belnolia.Applications
{
    public partial class BearerAuthenticationProvider : IAuthenticationProvider
    {
        AuthenticationApp _App;
        private SortedList<string, ClaimsIdentity> _Identities = new SortedList<string, ClaimsIdentity>(1000);

        /// <summary>
        /// The parameterless constructor is private, so every instance gets its app from the public
        /// constructor, and the token methods depend on that app.
        /// </summary>
        BearerAuthenticationProvider() { }
        public BearerAuthenticationProvider(AuthenticationApp app)
        {
            _App = app;
        }

        public int RequestAuthentication(IHttpRequest request)
        {
            string host = request.Url.Host;
            // For host example.com and session abc, the header value becomes Bearer
            // realm="example.com", session="abc"; without a session ID only the realm is sent.
            string challengeMessage = "Bearer realm=\"" + host + "\"";
            if (request.SessionID != null)
                challengeMessage += ", session=\"" + (request.SessionID) + "\"";
            request.Response.Headers.Set(new HttpHeader("WWW-Authenticate", challengeMessage));
            return 401;
        }

        public string SignAuthentication(IUserCredentials user)
        {
            dynamic d = new ExpandoObject();
            d.iss = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            d.sub = user.UserId;
            d.account = user.UserAccount;
            d.session = user.SessionId;
            d.iat = DateTimeOffset.Now;
            // exp is 24 hours after iat, and both use local DateTimeOffset, so the JSON carries
            // the local offset.
            d.exp = DateTimeOffset.Now.AddHours(24);
            string json = JsonConvert.SerializeObject(d);
            return _App.EncryptionService.SignToken(json);
        }

        public string ReadIdentity(string token)
        {
            string json = _App.EncryptionService.VerifyToken(token);
            if (json != null)
            {
                dynamic d = JsonConvert.DeserializeObject(json);
                if (d.sub != null)
                {
                    return d.sub;
                }
            }
            // Null means either VerifyToken rejected the token or the payload had no sub claim.
            return null;
        }
    }
}
