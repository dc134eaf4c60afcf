// Stand-in for Microsoft.Owin.IOwinContext, IOwinRequest and OwinContext (Microsoft.Owin 4.2): a request's
// OWIN environment, with its headers under "owin.RequestHeaders" as the OWIN specification names them.
using System;
using System.Collections.Generic;

namespace Microsoft.Owin
{
    /// <summary>
    /// Wraps an environment dictionary; the context constructor adds an empty case-insensitive
    /// header table when one is absent.
    /// </summary>
    public interface IOwinContext
    {
        IOwinRequest Request { get; }
        IDictionary<string, object> Environment { get; }
    }

    public interface IOwinRequest
    {
        /// <summary>The Accept header (several values joined with ", "), or null.</summary>
        string Accept { get; set; }
        IDictionary<string, string[]> Headers { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinContext() : this(new Dictionary<string, object>(StringComparer.Ordinal))
        {
        }

        public OwinContext(IDictionary<string, object> environment)
        {
            Environment = environment;
            if (!environment.ContainsKey("owin.RequestHeaders"))
                environment["owin.RequestHeaders"] = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            Request = new OwinRequest(environment);
        }

        public IOwinRequest Request { get; private set; }
        public IDictionary<string, object> Environment { get; private set; }
    }

    public class OwinRequest : IOwinRequest
    {
        private readonly IDictionary<string, object> environment;

        /// <summary>
        /// A null environment is stored without a check and fails only on first use, unlike
        /// Microsoft.Owin, whose OwinRequest throws ArgumentNullException at once.
        /// </summary>
        public OwinRequest(IDictionary<string, object> environment)
        {
            this.environment = environment;
        }

        public IDictionary<string, string[]> Headers
        {
            get { return (IDictionary<string, string[]>)environment["owin.RequestHeaders"]; }
        }

        public string Accept
        {
            get
            {
                string[] values;
                return Headers.TryGetValue("Accept", out values) && values != null && values.Length > 0 ? String.Join(", ", values) : null;
            }
            set
            {
                if (value == null)
                    Headers.Remove("Accept");
                else
                    Headers["Accept"] = new[] { value };
            }
        }
    }
}
