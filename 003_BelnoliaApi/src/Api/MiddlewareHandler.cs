/*
 * Each request gets its own OwinContext and a two-step chain: the version middleware, then a
 * private Terminal step that copies the results back onto the request and calls the inner Web API
 * handler. The response comes out through a captured local variable.
 */
using Microsoft.Owin;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Belnolia.Api
{
    /// <summary>
    /// Runs the OWIN middleware (VersionDecodingMiddleware) in front of Web API: the request's
    /// headers go into an OWIN environment, the middleware may rewrite them, and what it leaves in
    /// the environment reaches the controllers as request properties.
    /// </summary>
    internal class MiddlewareHandler : DelegatingHandler
    {
        /// <summary>
        /// Passed unchanged to the middleware on every request.
        /// </summary>
        private readonly Version defaultVersion;

        public MiddlewareHandler(HttpMessageHandler inner, Version defaultVersion) : base(inner)
        {
            this.defaultVersion = defaultVersion;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var context = new OwinContext();
            // Only request.Headers are copied. Content headers such as Content-Type live on
            // request.Content and are not seen by the middleware.
            foreach (var header in request.Headers)
                context.Request.Headers[header.Key] = header.Value.ToArray();

            // Filled in by the terminal step, so it is read only after the whole chain has been
            // awaited.
            HttpResponseMessage response = null;
            var chain = new VersionDecodingMiddleware(new Terminal(async owin =>
            {
                // Any original Accept header is dropped so that only the middleware's version
                // remains. If that version is null, the request goes on with no Accept header.
                request.Headers.Remove("Accept");
                // TryAddWithoutValidation keeps the value even when it does not parse as a strict
                // Accept header. Accept is the only header carried back from the middleware.
                if (owin.Request.Accept != null)
                    request.Headers.TryAddWithoutValidation("Accept", owin.Request.Accept);
                // The owin.* keys, such as the header dictionary, are left out. Anything else the
                // middleware put in the environment becomes a request property. The prefix match
                // is ordinal and case-sensitive.
                foreach (KeyValuePair<string, object> entry in owin.Environment.Where(e => !e.Key.StartsWith("owin.", StringComparison.Ordinal)))
                    request.Properties[entry.Key] = entry.Value;
                // The inner handler runs only if the middleware calls its next step.
                response = await base.SendAsync(request, cancellationToken);
            }), defaultVersion);
            await chain.Invoke(context);
            return response;
        }

        /// <summary>
        /// The end of the chain: it runs a delegate instead of calling another middleware.
        /// </summary>
        private class Terminal : OwinMiddleware
        {
            private readonly Func<IOwinContext, Task> run;

            /// <summary>
            /// Passing null as the next middleware is harmless because Invoke never calls Next.
            /// </summary>
            public Terminal(Func<IOwinContext, Task> run) : base(null)
            {
                this.run = run;
            }

            public override Task Invoke(IOwinContext context)
            {
                return run(context);
            }
        }
    }
}
