/*
 * Checks a user's password against a directory chosen by the app's settings. If authMode is unset
 * or DS, a PrincipalContext is built from contextType, server or domain; if it is LDAP, the code
 * binds directly over an LdapConnection. In both modes the account name is tried first and then
 * the agent's ExternalEmployeeId, with the same password. An empty password is refused before any
 * directory call.
 */
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;
using ZalriRex.ApplicationServer.Server;
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Net;

namespace Belnolia.Applications
{
    /// <summary>
    /// None is 0, and the next two members get 1 and 2 implicitly, so they can be combined as
    /// flags.
    /// </summary>
    [Flags]
    public enum LoginOptions
    {
        None = 0,
        IntegratedAuthentication,
        UseComputerName
    }
    public class LdapAuthenticationApp : AuthenticationApp
    {
        public LdapAuthenticationApp(IDomain domain, HttpDomainSettings domainSettings) : base(domain, domainSettings)
        {
        }

        public override bool AuthenticateUser(Agent agent, string password, bool trustedAuthentication)
        {
            ContextType ctx;
            // An unset or unrecognized contextType falls back to Machine, the local computer's
            // account store.
            if (!Enum.TryParse(this.Settings["contextType"], out ctx))
            {
                ctx = ContextType.Machine;
            }

            // The password arrives URI-escaped, so p%40ss becomes p@ss before it is checked.
            var pass = Uri.UnescapeDataString(password);
            // An empty password makes an unauthenticated bind, which checks no password, so it is refused.
            if (string.IsNullOrEmpty(pass))
                return false;

            if (this.Settings["authMode"] == null || this.Settings["authMode"].Equals("DS", StringComparison.OrdinalIgnoreCase))
            {
                ContextOptions copt;
                PrincipalContext ds = null;
                // The parsed options apply only to the second attempt, the one with
                // ExternalEmployeeId; the account-name attempt uses default options.
                if (!Enum.TryParse(this.Settings["contextOptions"], out copt))
                {
                    copt = ContextOptions.Negotiate;
                }
                // server takes precedence over domain; with neither set, the context is built from
                // ctx alone.
                if (this.Settings["server"] == null)
                {
                    if (this.Settings["domain"] == null)
                    {
                        ds = new PrincipalContext(ctx);
                    }
                    else
                    {
                        ds = new PrincipalContext(ctx, this.Settings["domain"]);
                    }
                }
                else
                {
                    ds = new PrincipalContext(ctx, this.Settings["server"]);
                }
                try
                {
                    if (ds.ValidateCredentials(agent.Account, pass))
                    {
                        return true;
                    }
                    else
                    {
                        return ds.ValidateCredentials(agent.ExternalEmployeeId, pass, copt);
                    }
                }
                finally
                {
                    ds.Dispose();
                }
            }
            else if (this.Settings["authMode"].Equals("LDAP", StringComparison.OrdinalIgnoreCase))
            {
                AuthType auType;
                // In LDAP mode the same contextOptions setting is parsed as an AuthType instead,
                // also defaulting to Negotiate.
                if (!Enum.TryParse(this.Settings["contextOptions"], out auType))
                {
                    auType = AuthType.Negotiate;
                }
                var cred = new NetworkCredential(agent.Account, pass, this.Settings["domain"]);
                LdapDirectoryIdentifier identifier;
                if (this.Settings["server"] == null)
                {
                    identifier = new LdapDirectoryIdentifier(this.Settings["domain"]);
                }
                else
                {
                    identifier = new LdapDirectoryIdentifier(this.Settings["server"]);
                }
                using(var conn = new LdapConnection(identifier, cred, auType))
                {
                    // Kerberos binds also request signing and sealing, so traffic on this
                    // connection is integrity-checked and encrypted.
                    if (auType == AuthType.Kerberos)
                    {
                        conn.SessionOptions.Sealing = true;
                        conn.SessionOptions.Signing = true;
                    }
                    try
                    {
                        conn.Bind();
                        return true;
                    }
                    catch (LdapException ex)
                    {
                        // Result code 49 is the LDAP invalidCredentials code. Only that failure
                        // triggers the retry with ExternalEmployeeId; any other error propagates
                        // to the caller.
                        if (ex.ErrorCode == 49)
                        {
                            try
                            {
                                conn.Credential = new NetworkCredential(agent.ExternalEmployeeId, pass, this.Settings["domain"]);
                                conn.Bind();
                            }
                            catch (LdapException ex2)
                            {
                                // A second invalid-credentials result means neither name matched,
                                // so the method returns false instead of throwing.
                                if (ex2.ErrorCode == 49)
                                {
                                    return false;
                                }
                                else
                                {
                                    throw;
                                }
                            }
                            return true;
                        }
                        else
                            throw;
                        
                    }
                }
            }
            // Any authMode other than DS or LDAP authenticates nobody.
            return false;
        }
    }
}
