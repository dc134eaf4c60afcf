/*
 * OWIN middleware that finds a vendor media type in the Accept header, stores its version (or the
 * configured default) in the environment, and turns Accept into the type after '+'. Any exception
 * while parsing is swallowed, and the request always goes on to the next middleware.
 */
using System;
using System.Web;
using Microsoft.Owin;
using System.Threading.Tasks;

namespace Belnolia.Api
{
    internal class VersionDecodingMiddleware : OwinMiddleware
    {
        public readonly Version DefaultVersion;

        public VersionDecodingMiddleware(OwinMiddleware next, Version defaultVersion) : base(next)
        {
            DefaultVersion = defaultVersion;
        }

        public override async Task Invoke(IOwinContext context)
        {
            try
            {
                var acceptrequest = context.Request.Accept;
                if (acceptrequest != null)
                {
                    // Takes the first comma-separated entry that starts with the vendor type,
                    // drops parameters after ';', and splits it at '/'. With no match this gives
                    // [""], which fails the check below.
                    var mt = (Array.Find(acceptrequest.Split(','), s => s.Trim().StartsWith("application/x-nixxisapi", StringComparison.OrdinalIgnoreCase)) ?? string.Empty).Split(';')[0].Trim().Split('/');
                    if (mt.Length >= 2 && mt[0].Equals("application", StringComparison.OrdinalIgnoreCase) && mt[1].StartsWith("x-nixxisapi", StringComparison.OrdinalIgnoreCase))
                    {
                        // The prefix "x-nixxisapi" is 11 characters; a "." after it is skipped
                        // too. For example, "x-nixxisapi.2.0+json" gives ["2.0", "json"], and
                        // the prefix followed by "+json" gives ["", "json"] (no version: the default one).
                        var nextinfos = mt[1].Substring(mt[1].Length > 11 && mt[1][11] == '.' ? 12 : 11).Split('+');
                        if (nextinfos[0].Length == 0 && DefaultVersion != null)
                            nextinfos[0] = DefaultVersion.ToString();
                        // Add throws if the key is already there; the empty catch absorbs that,
                        // and Accept is then left unchanged.
                        context.Environment.Add("nixxisapi-requested", nextinfos[0]);

                        if (nextinfos.Length > 1)
                        {
                            // For example, "application/x-nixxisapi.2.0+json" becomes
                            // "application/json", and this replaces every other entry in the
                            // original header.
                            context.Request.Accept = "application/" + nextinfos[1];
                        }
                    }
                }
            }
            catch
            { }

            await Next.Invoke(context);
        }
    }
}
