/*
 * Extension methods that read a domain claim from a principal and build a domain-qualified user
 * name; the IPrincipal overloads cast and hand off to the ClaimsPrincipal ones.
 */
using System;
using System.Linq;
using System.Security.Principal;
using System.Security.Claims;

namespace Belnolia.Api
{
    public static class IdentityExtensions
    {
        public static String GetDomain(this IPrincipal identity)
        {
            ClaimsPrincipal cp = identity as ClaimsPrincipal;
            // A principal that is not a ClaimsPrincipal gives null instead of an error.
            return cp == null ? null : cp.GetDomain();
        }

        public static String GetDomain(this ClaimsPrincipal identity)
        {
            // If several matching claims exist, the first one is used; a null principal or no such
            // claim gives null.
            Claim claim = identity == null ? null : identity.Claims.FirstOrDefault(c => c.Type == "http://www.belnolia.net/api/claims/domain");
            return claim == null ? null : claim.Value;
        }

        public static String GetFullName(this IPrincipal identity)
        {
            ClaimsPrincipal cp = identity as ClaimsPrincipal;
            return cp == null ? null : cp.GetFullName();
        }

        public static String GetFullName(this ClaimsPrincipal identity)
        {
            Claim claim = identity == null ? null : identity.Claims.FirstOrDefault(c => c.Type == "http://www.belnolia.net/api/claims/domain");
            // With claim value "corp" and name "jdoe" this gives "corp\jdoe"; without the claim it
            // gives just the name, and a null principal gives null.
            return identity == null ? null : (claim == null ? "" : claim.Value + "\\") + identity.Identity.Name;
        }
    }
}
