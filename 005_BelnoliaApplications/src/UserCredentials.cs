/*
 * Holds a bearer-authenticated user's token fields and the provider that issued them. Mode always
 * reports Bearer and SystemIdentity always returns null. Outside code can only read the fields:
 * Issuer is set only by subclasses, and the rest only within the assembly.
 */
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Server;
using System.Security.Principal;

namespace Belnolia.Applications
{
    public class UserCredentials : IUserCredentials
    {
        public UserCredentials() { }
        /// <summary>
        /// Records the issuing provider; the parameterless constructor leaves Issuer null.
        /// </summary>
        public UserCredentials(IAuthenticationProvider provider)
        {
            this.Issuer = provider;
        }

        public ZalriRex.AuthenticationMode Mode { get { return ZalriRex.AuthenticationMode.Bearer; } }

        public IAuthenticationProvider Issuer { get; protected set; }

        public string UserId { get; internal set; }
        public string UserAccount { get; internal set; }
        public string SessionId { get; internal set; }
        public System.DateTime IssuedAt { get; internal set; }
        public System.DateTime ExpiresAt { get; internal set; }

        public IIdentity SystemIdentity { get { return null; } }
    }
}
