/*
 * Takes the token after "Bearer ", has the application's encryption service verify it, and maps
 * the verified JSON claims onto UserCredentials. Each rejection on the way returns null instead of
 * throwing.
 */
using System;
using Newtonsoft.Json.Linq;
using ZalriRex.ApplicationServer;

namespace Belnolia.Applications
{
    public partial class BearerAuthenticationProvider
    {
        /// <summary>
        /// The credentials of the request's "Authorization: Bearer" token, or null when it has none, or one
        /// that this sign-on did not sign or that has expired.
        /// </summary>
        public IUserCredentials Authenticate(IHttpRequest request)
        {
            string authorization = request.Headers["Authorization"]?.Value;
            // The scheme is matched without regard to case, so "bearer xyz" is accepted too.
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                return null;

            // Seven characters skip "Bearer " including its space. "Bearer  abc " yields "abc"
            // after Trim.
            string json = _App.EncryptionService.VerifyToken(authorization.Substring(7).Trim());
            // A null result means the token failed verification.
            if (json == null)
                return null;

            JObject payload;
            try
            {
                payload = JObject.Parse(json);
            }
            catch (Newtonsoft.Json.JsonException)
            {
                // Verified text that is not JSON is treated like a missing token.
                return null;
            }

            // A missing sub, account or session claim becomes null. A missing iat becomes
            // DateTime.MinValue and a missing exp becomes DateTime.MaxValue, so a token without
            // exp never expires here.
            var credentials = new UserCredentials(this)
            {
                UserId = (string)payload["sub"],
                UserAccount = (string)payload["account"],
                SessionId = (string)payload["session"],
                IssuedAt = payload["iat"] == null ? DateTime.MinValue : payload["iat"].ToObject<DateTimeOffset>().LocalDateTime,
                ExpiresAt = payload["exp"] == null ? DateTime.MaxValue : payload["exp"].ToObject<DateTimeOffset>().LocalDateTime,
            };

            // Both times are local (LocalDateTime against DateTime.Now). A token with exp an hour
            // ago is refused, and so is one without sub.
            if (credentials.UserId == null || credentials.ExpiresAt < DateTime.Now)
                return null;
            return credentials;
        }
    }
}
