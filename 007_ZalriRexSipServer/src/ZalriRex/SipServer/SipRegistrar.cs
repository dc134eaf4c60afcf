/*
 * Keeps an in-memory table of SIP registrations that expire, answers REGISTER requests against
 * that table, builds this server's own outgoing REGISTER, and attaches performance counters. Every
 * read goes through Current, which first drops expired entries under the list lock and then
 * returns a copy, so callers loop over a snapshot and never see a stale binding.
 * ProcessRegistrationRequest changes the list under the same lock, tells the core's device list
 * about each binding it keeps, and then builds the 200 OK from a fresh snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
    /// <summary>One registration: the address of record and the contact it is reached at, until it expires.</summary>
    public class SipRegistration
    {
        public string AddressOfRecord { get; set; }
        public string Binding { get; set; }
        public DateTime Expires { get; set; }
    }

    /// <summary>The registrar (RFC 3261 §10.3) of the devices that register with the server.</summary>
    public partial class SipRegistrar : IRegistrationHandler
    {
        private readonly UACore m_Core;
        /// <summary>
        /// Every access to this list locks the list itself.
        /// </summary>
        private readonly List<SipRegistration> m_Registrations = new List<SipRegistration>();

        public SipRegistrar(UACore core)
        {
            m_Core = core;
        }

        private List<SipRegistration> Current
        {
            get
            {
                lock (m_Registrations)
                {
                    // An entry expires once its time is strictly earlier than now, so an entry
                    // whose time is exactly now is still returned.
                    m_Registrations.RemoveAll(r => r.Expires < DateTime.Now);
                    return new List<SipRegistration>(m_Registrations);
                }
            }
        }

        public int Count { get { return Current.Count; } }

        public SipRegistration this[int index] { get { return Current[index]; } }

        /// <summary>Adds, refreshes or removes the bindings of the REGISTER and answers with those that remain.</summary>
        public SipResponse ProcessRegistrationRequest(SipRequest request)
        {
            // Bindings are keyed by the canonical form of the To URI, so different spellings of
            // one address of record share one set of bindings.
            string aor = request.SipHeaders.To.Uri.CanonicalForm;
            bool wildcard = false;
            foreach (HttpHeader h in request.SipHeaders.ToHttpHeaders())
                if (h.Name == "Contact" && h.Value.Trim() == "*")
                    wildcard = true;
            lock (m_Registrations)
            {
                // A Contact of "*" clears every binding of this address of record before the
                // listed contacts are processed.
                if (wildcard)
                    m_Registrations.RemoveAll(r => r.AddressOfRecord == aor);
                foreach (SipAddressHeader contact in request.SipHeaders.Contact)
                {
                    // A contact's own expires parameter overrides the Expires header, and 3600
                    // seconds is used when the header is negative. For example, with Expires 600
                    // and a contact ";expires=0", expires becomes 0, so that binding is removed
                    // and not added again.
                    int expires = request.SipHeaders.Expires >= 0 ? request.SipHeaders.Expires : 3600;
                    int e;
                    if (contact.Parameters["expires"] != null && int.TryParse(contact.Parameters["expires"], out e))
                        expires = e;
                    string binding = contact.Uri.ToString();
                    // Removing the old entry first means a refresh replaces the binding rather
                    // than duplicating it, and an expires of 0 simply leaves it removed.
                    m_Registrations.RemoveAll(r => r.AddressOfRecord == aor && r.Binding == binding);
                    if (expires > 0)
                    {
                        m_Registrations.Add(new SipRegistration { AddressOfRecord = aor, Binding = binding, Expires = DateTime.Now.AddSeconds(expires) });
                        m_Core.Devices.Registered(aor, binding);
                    }
                }
            }
            SipResponse response = new SipResponse(request, new SipResponse.ResponseStatus(200, "OK"));
            // Every binding of the address of record that is still live goes into the 200 OK,
            // including bindings from earlier requests.
            foreach (SipRegistration r in Current.Where(r => r.AddressOfRecord == aor))
            {
                SipAddressHeader contact = new SipAddressHeader(new SipURI(r.Binding));
                // The remaining lifetime is truncated to whole seconds and never goes below 0, so
                // an entry with 12.7 s left is reported as "12".
                contact.Parameters["expires"] = ((int)Math.Max(0, r.Expires.Subtract(DateTime.Now).TotalSeconds)).ToString(CultureInfo.InvariantCulture);
                response.SipHeaders.Contact.Add(contact);
            }
            return response;
        }

        /// <summary>The contact the address of record is registered at, or null.</summary>
        public string BindingFromRegisteredDestination(string addressOfRecord)
        {
            // LastOrDefault picks the most recently added or refreshed binding, because a refresh
            // removes the entry and appends it again. The address is matched without regard to
            // case.
            SipRegistration r = Current.LastOrDefault(x => string.Equals(x.AddressOfRecord, addressOfRecord, StringComparison.OrdinalIgnoreCase));
            return r == null ? null : r.Binding;
        }

        /// <summary>The address of record registered at the contact, or null.</summary>
        public string RegisteredDestinationFromBinding(string binding)
        {
            string canonical = UACore.InternalGetCanonicalSipUri(binding);
            // Both the argument and each stored binding are put into canonical form before the
            // case-insensitive comparison, so the two forms of one URI match.
            SipRegistration r = Current.LastOrDefault(x => string.Equals(UACore.InternalGetCanonicalSipUri(x.Binding), canonical, StringComparison.OrdinalIgnoreCase));
            return r == null ? null : r.AddressOfRecord;
        }

        public string TraceInfo
        {
            get
            {
                // The address of record and the binding are HTML-encoded. The expiry time is
                // written with the default DateTime formatting.
                StringBuilder sb = new StringBuilder("<TABLE><TR><TH>Address of record</TH><TH>Binding</TH><TH>Expires</TH></TR>");
                foreach (SipRegistration r in Current)
                    sb.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD></TR>", System.Web.HttpUtility.HtmlEncode(r.AddressOfRecord), System.Web.HttpUtility.HtmlEncode(r.Binding), r.Expires);
                return sb.Append("</TABLE>").ToString();
            }
        }

        /// <summary>A REGISTER of this server at the registration address (the user of that URI, at its host).</summary>
        public static SipRequest GetRegistrationRequest(SipURI address, SipServerSettings settings, UACore core)
        {
            ChannelSettings channel = core.GetBestChannel(address, true);
            SipRequest request = SipRequest.FromUri(address, settings, channel, address.User);
            request.RequestLine.Method = SipRequest.Method.REGISTER;
            // The Request-URI holds only the host, and the port only when it is positive. The user
            // part goes into From and To, which are both set to the same canonical address.
            request.RequestLine.URI = new SipURI("sip:" + address.Host + (address.Port > 0 ? ":" + address.Port : ""));
            request.SipHeaders.From = new SipAddressHeader(new SipURI(address.CanonicalForm));
            // A fresh From tag and CSeq 1 make each call the start of a new registration sequence.
            request.SipHeaders.From.Parameters.Tag = SipMessage.NewTag();
            request.SipHeaders.To = new SipAddressHeader(new SipURI(address.CanonicalForm));
            request.SipHeaders.CSeq = new CSeqHeader("1 REGISTER");
            request.SipHeaders.Expires = settings.RegistrationFrequency;
            return request;
        }
    }

    /// <summary>The counters of all SIP server instances of the process.</summary>
    public static partial class SipServer
    {
        /// <summary>
        /// These counters use the "_Total" instance of the "SIP Server" category and are shared by
        /// every core in the process.
        /// </summary>
        public static readonly ZalriRex.Tools.Diagnostics.PerformanceCounter SipCallsCounter = new ZalriRex.Tools.Diagnostics.PerformanceCounter("SIP Server", "SipCalls", "_Total");
        public static readonly ZalriRex.Tools.Diagnostics.PerformanceCounter SipConversationsCounter = new ZalriRex.Tools.Diagnostics.PerformanceCounter("SIP Server", "SipConversations", "_Total");
    }
}

namespace ZalriRex.ApplicationServer.Diagnostics.PerformanceCounters
{
    /// <summary>The counters of one SIP server instance.</summary>
    public static partial class SipInstanceCounters
    {
        /// <summary>Gives each counter field of the core a counter named after the instance key and the field.</summary>
        public static void Bind(ZalriRex.SipServer.UACore core, string key, bool create)
        {
            // Reflection finds each public PerformanceCounter field of UACore. When create is
            // true, every such field gets a new counter. Otherwise only fields that are still null
            // are filled. The counter is named after the field and takes key as its instance name.
            foreach (System.Reflection.FieldInfo field in typeof(ZalriRex.SipServer.UACore).GetFields())
                if (field.FieldType == typeof(ZalriRex.Tools.Diagnostics.PerformanceCounter) && (create || field.GetValue(core) == null))
                    field.SetValue(core, new ZalriRex.Tools.Diagnostics.PerformanceCounter("SIP Server", field.Name, key));
        }
    }
}
