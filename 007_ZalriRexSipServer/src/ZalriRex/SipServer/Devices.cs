/*
 * Keeps an in-memory registry of SIP devices keyed by canonical URI, together with the phones and
 * resources pushed in from admin data through the Added/Updated/Deleted callbacks, all guarded by
 * one lock. GetOrCreate and Registered create a device the first time it is seen. GetOrCreate also
 * links the new device to a matching resource or phone and to any agent association stored for
 * that phone, and an association index lets agents be found by that id. Resource lookups pick the
 * cheapest resource of a role at a location, where cost is the configured cost plus a penalty that
 * CurrentResourceFailed adds and ResetDynamicCosts clears. Gateway channel counts kept by
 * ModifyOutboundChannelCounter limit both outbound gateway choice and inbound admission. MakeClean
 * and ResetDynamicCosts can be called often because each acts only once its own interval has
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZalriRex.Admin;
using ZalriRex.ApplicationServer;
using ZalriRex.ApplicationServer.Configuration;

namespace ZalriRex.SipServer
{
    /// <summary>
    /// A SIP device the server has talked to: its canonical URI (ID), the address it registered
    /// (RegistrationId), the agent association made at login (AssociationId), and what it told of itself.
    /// </summary>
    public partial class Device
    {
        public Device(string id)
        {
            ID = id;
            // LastUsed starts at creation, so a new device only becomes a candidate for MakeClean
            // after the unused time has passed.
            LastUsed = DateTime.Now;
        }

        public string ID { get; set; }
        public string RegistrationId { get; set; }
        public string AssociationId { get; set; }
        /// <summary>
        /// Set to true only when GetOrCreate took the association from a phone association stored
        /// earlier.
        /// </summary>
        public bool AssociationIdIsDynamic { get; set; }
        public string Location { get; set; }
        public bool KeepConnectionOpened { get; set; }
        /// <summary>The Allow header it sent (the methods it accepts).</summary>
        public string Allow { get; set; }
        public string UserAgent { get; set; }
        public bool ExternalLine { get; set; }
        public bool AdminExternal { get; set; }
        /// <summary>The id of the channel to reach it on, or null for the nearest.</summary>
        public string ChannelId { get; set; }
        /// <summary>The resource (gateway, announcer...) this device is, or null.</summary>
        public string ResourceId { get; set; }
        public DateTime LastUsed { get; set; }

        public bool AllowsMethod(string method)
        {
            // Each comma-separated entry is trimmed and compared ignoring case: with Allow
            // "INVITE, ACK, REFER", AllowsMethod("refer") is true. A null Allow means the device
            // never sent the header, and every method is reported as not allowed.
            return Allow != null && Allow.Split(',').Any(m => m.Trim().Equals(method, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>How a transfer is done with it: re-INVITE always, REFER when it accepts it.</summary>
        public DeviceCapabilities Capabilities
        {
            // ReinviteMethod is always set; ReferMethod is added only when the device listed REFER
            // in its Allow header.
            get { return DeviceCapabilities.ReinviteMethod | (AllowsMethod("REFER") ? DeviceCapabilities.ReferMethod : DeviceCapabilities.None); }
        }

        public override string ToString()
        {
            return ID + (string.IsNullOrEmpty(UserAgent) ? "" : " (" + UserAgent + ")");
        }
    }

    /// <summary>
    /// The devices and resources of the SIP server: the phones and resources of the admin data, the
    /// devices seen in requests, the agent associations, and the outbound channel counts of gateways.
    /// </summary>
    public partial class Devices
    {
        private readonly UACore m_Core;
        /// <summary>
        /// Guards every dictionary below; each public member that reads or writes them takes this
        /// lock.
        /// </summary>
        private readonly object m_Sync = new object();
        /// <summary>
        /// Canonical device URI to device, compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, Device> m_Devices = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Association id to device. GetOrCreate, UpdateAssociationIdIndex, CleanAssociation and
        /// UpdateDeviceId keep it in step with Device.AssociationId.
        /// </summary>
        private readonly Dictionary<string, Device> m_ByAssociation = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the phone Id, or by ShortCode when the phone has no Id.
        /// </summary>
        private readonly Dictionary<string, Phone> m_Phones = new Dictionary<string, Phone>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by ShortCode, or by Id when the phone has no ShortCode. This is the reverse of
        /// m_Phones, and AddPhoneAssociationId and GetOrCreate must use the same choice.
        /// </summary>
        private readonly Dictionary<string, string> m_PhoneAssociations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Resource> m_Resources = new Dictionary<string, Resource>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Outbound channels in use per resource id; a missing entry counts as 0.
        /// </summary>
        private readonly Dictionary<string, int> m_OutboundChannels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Extra cost per resource id added on each failure, until ResetDynamicCosts clears it.
        /// </summary>
        private readonly Dictionary<string, int> m_DynamicCosts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last MakeClean pass, used to throttle the next one.
        /// </summary>
        private DateTime m_LastClean = DateTime.Now;
        /// <summary>
        /// Time of the last penalty reset, used to throttle ResetDynamicCosts.
        /// </summary>
        private DateTime m_LastCostReset = DateTime.Now;

        public Devices(UACore core)
        {
            m_Core = core;
        }

        public void PhoneAdded(Phone phone)
        {
            // The indexer overwrites, so an update replaces the entry under the same key.
            lock (m_Sync)
                m_Phones[phone.Id ?? phone.ShortCode] = phone;
        }

        public void PhoneUpdated(Phone phone)
        {
            PhoneAdded(phone);
        }

        public void PhoneDeleted(Phone phone)
        {
            // Uses the same Id-or-ShortCode key that PhoneAdded used, so the same entry is
            // removed.
            lock (m_Sync)
                m_Phones.Remove(phone.Id ?? phone.ShortCode);
        }

        public void ResourceAdded(Resource resource)
        {
            lock (m_Sync)
                m_Resources[resource.Id] = resource;
        }

        public void ResourceUpdated(Resource resource)
        {
            ResourceAdded(resource);
        }

        public void ResourceDeleted(Resource resource)
        {
            lock (m_Sync)
                m_Resources.Remove(resource.Id);
        }

        /// <summary>The phone of that short code (or id), or null.</summary>
        public Phone GetPhone(string stationShortId)
        {
            lock (m_Sync)
            {
                Phone phone;
                // The direct key lookup matches an Id, or the ShortCode of phones without an Id.
                // The scan after it catches short codes of phones stored under their Id. A null
                // argument skips the lookup and returns the first phone whose ShortCode is null.
                if (stationShortId != null && m_Phones.TryGetValue(stationShortId, out phone))
                    return phone;
                return m_Phones.Values.FirstOrDefault(p => string.Equals(p.ShortCode, stationShortId, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>The device the request is about: its caller when received, its target when sent.</summary>
        public Device GetOrCreate(SipRequest request)
        {
            // A received request is matched by its first Contact URI, falling back to From, while
            // its id is always the From URI. A sent request uses the Request-URI for both.
            SipURI uri = request.IsReceived ? (request.SipHeaders.Contact.Count > 0 ? request.SipHeaders.Contact[0].Uri : request.SipHeaders.From.Uri) : request.RequestLine.URI;
            string id = request.IsReceived ? request.SipHeaders.From.Uri.CanonicalForm : uri.CanonicalForm;
            lock (m_Sync)
            {
                Device device;
                // Linking to a resource, phone or association happens only on first sight; later
                // requests from a known device only refresh it.
                if (!m_Devices.TryGetValue(id, out device))
                {
                    device = new Device(id);
                    // The first resource whose host matches, and whose port matches when both
                    // sides give one.
                    Resource resource = m_Resources.Values.FirstOrDefault(r => SameHost(r.Address, uri));
                    if (resource != null)
                    {
                        device.ResourceId = resource.Id;
                        device.Location = resource.LocationId;
                    }
                    // The phone whose address, in canonical form, equals the device id. Its
                    // location overrides any location taken from a resource.
                    Phone phone = m_Phones.Values.FirstOrDefault(p => p.Address != null && string.Equals(UACore.InternalGetCanonicalSipUri(p.Address), id, StringComparison.OrdinalIgnoreCase));
                    if (phone != null)
                    {
                        device.Location = phone.ComputedLocationId;
                        // A phone keeps its connection open only if KeepConnected is set and it is
                        // not an integrated softphone.
                        device.KeepConnectionOpened = phone.KeepConnected && !phone.IntegratedSoftphone;
                        string association;
                        // Picks up an association stored by AddPhoneAssociationId before this
                        // device was ever seen, and indexes the device under it.
                        if (m_PhoneAssociations.TryGetValue(phone.ShortCode ?? phone.Id, out association))
                        {
                            device.AssociationId = association;
                            device.AssociationIdIsDynamic = true;
                            m_ByAssociation[association] = device;
                        }
                    }
                    m_Devices[id] = device;
                }
                // Every request refreshes LastUsed, which keeps the device from being cleaned.
                device.LastUsed = DateTime.Now;
                if (request.IsReceived)
                {
                    IHttpHeader ua = request.SipHeaders.Others["user-agent"];
                    // The first User-Agent seen is kept, while Allow is replaced by each received
                    // request that carries one.
                    if (ua != null && string.IsNullOrEmpty(device.UserAgent))
                        device.UserAgent = ua.Value;
                    IHttpHeader allow = request.SipHeaders.Others["allow"];
                    if (allow != null)
                        device.Allow = allow.Value;
                }
                return device;
            }
        }

        private static bool SameHost(string address, SipURI uri)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            // Any {0} placeholder in the resource address is filled in so the address can be
            // parsed as a URI. A port of 0 on either side acts as a wildcard: "sip:gw1:5060"
            // matches a request from "sip:gw1" with no port.
            SipURI r = new SipURI(address.Replace("{0}", "x"));
            return r.IsValid && string.Equals(r.Host, uri.Host, StringComparison.OrdinalIgnoreCase) && (r.Port == 0 || uri.Port == 0 || r.Port == uri.Port);
        }

        public Device GetDeviceById(string id)
        {
            lock (m_Sync)
            {
                Device device;
                return id != null && m_Devices.TryGetValue(id, out device) ? device : null;
            }
        }

        public Device GetDeviceFromRegistrationId(string registrationId)
        {
            lock (m_Sync)
                return m_Devices.Values.FirstOrDefault(d => registrationId != null && string.Equals(d.RegistrationId, registrationId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Records the device a registration binds the address of record to.</summary>
        public Device Registered(string addressOfRecord, string binding)
        {
            lock (m_Sync)
            {
                // The binding (contact) address becomes the device id. Creating the device here
                // does not link it to a phone or resource, unlike GetOrCreate.
                string id = UACore.InternalGetCanonicalSipUri(binding);
                Device device;
                if (!m_Devices.TryGetValue(id, out device))
                    m_Devices[id] = device = new Device(id);
                // A device with a RegistrationId is never removed by MakeClean.
                device.RegistrationId = addressOfRecord;
                device.LastUsed = DateTime.Now;
                return device;
            }
        }

        public Device GetDeviceFromAssociationId(string associationId)
        {
            lock (m_Sync)
            {
                Device device;
                return associationId != null && m_ByAssociation.TryGetValue(associationId, out device) ? device : null;
            }
        }

        public void UpdateAssociationIdIndex(Device device)
        {
            lock (m_Sync)
            {
                // Drops every key that points at this device object, then re-adds it under its
                // current AssociationId. Call this after changing Device.AssociationId so lookups
                // follow the change. The ToList copy allows removing keys while iterating.
                foreach (string key in m_ByAssociation.Where(p => ReferenceEquals(p.Value, device)).Select(p => p.Key).ToList())
                    m_ByAssociation.Remove(key);
                if (!string.IsNullOrEmpty(device.AssociationId))
                    m_ByAssociation[device.AssociationId] = device;
            }
        }

        /// <summary>Remembers the association of a phone whose device has not been seen yet.</summary>
        public void AddPhoneAssociationId(Phone phone, string associationId)
        {
            lock (m_Sync)
                m_PhoneAssociations[phone.ShortCode ?? phone.Id] = associationId;
        }

        public void RemovePhoneAssociationId(string associationId)
        {
            lock (m_Sync)
                foreach (string key in m_PhoneAssociations.Where(p => p.Value == associationId).Select(p => p.Key).ToList())
                    m_PhoneAssociations.Remove(key);
        }

        public void CleanAssociation(Device device)
        {
            lock (m_Sync)
            {
                // Clears both the index entry and the device field. AssociationIdIsDynamic keeps
                // its value.
                if (device.AssociationId != null)
                    m_ByAssociation.Remove(device.AssociationId);
                device.AssociationId = null;
            }
        }

        /// <summary>The party's device got another id (it became an agent station).</summary>
        public void UpdateDeviceId(string oldId, string newId, SipParty party)
        {
            lock (m_Sync)
            {
                Device device;
                // When oldId is null or unknown, the device of the party's last active leg is used
                // instead. The old key is removed only if one was given.
                if (oldId == null || !m_Devices.TryGetValue(oldId, out device))
                    device = party.LastActive.Device;
                if (device == null)
                    return;
                if (oldId != null)
                    m_Devices.Remove(oldId);
                device.ID = newId;
                // The device is re-keyed under its new id. Its association entry is rewritten so
                // the index points at this same object.
                m_Devices[newId] = device;
                if (!string.IsNullOrEmpty(device.AssociationId))
                    m_ByAssociation[device.AssociationId] = device;
            }
        }

        private IEnumerable<Resource> OfRole(ResourceRole role)
        {
            // A resource's Role string matches the enum name, ignoring case.
            return m_Resources.Values.Where(r => string.Equals(r.Role, role.ToString(), StringComparison.OrdinalIgnoreCase));
        }

        private int Cost(Resource r)
        {
            int dynamicCost;
            m_DynamicCosts.TryGetValue(r.Id, out dynamicCost);
            // Configured cost plus the failure penalty, or plus 0 when there is none: cost 10
            // after one failure gives 1010.
            return r.Cost + dynamicCost;
        }

        /// <summary>The address of the cheapest resource of the role at the location (any location when none is there).</summary>
        public string GetResourceUri(ResourceRole role, string location)
        {
            lock (m_Sync)
            {
                // Resources at the location are preferred; the whole role is searched only when
                // none are there. A null location matches only resources whose LocationId is also
                // null. OrderBy is stable, so ties keep dictionary enumeration order.
                List<Resource> candidates = OfRole(role).ToList();
                List<Resource> here = candidates.Where(r => string.Equals(r.LocationId, location, StringComparison.OrdinalIgnoreCase)).ToList();
                Resource best = (here.Count > 0 ? here : candidates).OrderBy(Cost).FirstOrDefault();
                return best == null ? null : best.Address;
            }
        }

        public string GetResourceUri(ResourceRole role, SipConversation conversation)
        {
            return GetResourceUri(role, LocationOf(conversation));
        }

        public string GetResourceUri(ResourceRole role, ICtiParty party)
        {
            return GetResourceUri(role, party == null ? null : party.Location);
        }

        private static string LocationOf(SipConversation conversation)
        {
            // The agent's location when there is an agent, otherwise the location of the first
            // party; null when the conversation has no parties.
            ICtiParty party = conversation.Agent ?? conversation.AllParties.FirstOrDefault();
            return party == null ? null : party.Location;
        }

        /// <summary>A gateway of the carrier at the location with a free outbound channel (the cheapest), or null.</summary>
        public string GetOutboundGatewayUri(string location, string carrier, out string resourceId)
        {
            lock (m_Sync)
            {
                // An empty carrier accepts gateways of every carrier.
                List<Resource> gateways = OfRole(ResourceRole.Gateway).Where(r => string.IsNullOrEmpty(carrier) || string.Equals(r.Carrier, carrier, StringComparison.OrdinalIgnoreCase)).ToList();
                List<Resource> here = gateways.Where(r => string.Equals(r.LocationId, location, StringComparison.OrdinalIgnoreCase)).ToList();
                // Gateways of other locations are used only when the location has no gateway of
                // the carrier at all. If local gateways exist but are all full, the result is
                // null. A Capacity of zero or less means no limit.
                Resource best = (here.Count > 0 ? here : gateways).Where(r => r.Capacity <= 0 || Used(r.Id) < r.Capacity).OrderBy(Cost).FirstOrDefault();
                resourceId = best == null ? null : best.Id;
                return best == null ? null : best.Address;
            }
        }

        public string GetOutboundGatewayUri(SipConversation conversation, string carrier, out string resourceId)
        {
            return GetOutboundGatewayUri(LocationOf(conversation), carrier, out resourceId);
        }

        private int Used(string resourceId)
        {
            int used;
            return m_OutboundChannels.TryGetValue(resourceId, out used) ? used : 0;
        }

        /// <summary>The resource in use failed: it costs more until the next reset. Returns how many others of the role remain.</summary>
        public int CurrentResourceFailed(ResourceRole role, string location, string deviceId)
        {
            lock (m_Sync)
            {
                // GetDeviceById takes the same lock again, which Monitor allows on the same
                // thread.
                Device device = deviceId == null ? null : GetDeviceById(deviceId);
                string failed = device == null ? null : device.ResourceId;
                if (failed != null)
                {
                    int cost;
                    m_DynamicCosts.TryGetValue(failed, out cost);
                    // Each failure adds 1000: a resource with cost 10 goes to 1010, then 2010. Any
                    // resource that has not failed and costs less wins until the next reset.
                    m_DynamicCosts[failed] = cost + 1000;
                }
                // Counts the resources of the role other than the failed one, at the location, or
                // at any location when location is null.
                return OfRole(role).Count(r => r.Id != failed && (location == null || string.Equals(r.LocationId, location, StringComparison.OrdinalIgnoreCase)));
            }
        }

        public int CurrentResourceFailed(ResourceRole role, SipConversation conversation)
        {
            // The first party bound to a resource is taken as the failed one. If it is not a
            // SipParty, no penalty is added and only the count is returned.
            ICtiParty party = conversation.AllParties.FirstOrDefault(p => p.ResourceId != null);
            SipParty sp = party as SipParty;
            return CurrentResourceFailed(role, LocationOf(conversation), sp == null ? null : sp.DeviceId);
        }

        /// <summary>Changes the count of outbound channels in use on the resource; returns the new count.</summary>
        public int ModifyOutboundChannelCounter(string resourceId, int delta, int minimum)
        {
            // An empty resource id returns 0 and stores nothing.
            if (string.IsNullOrEmpty(resourceId))
                return 0;
            lock (m_Sync)
            {
                // Clamped at the minimum: with 2 in use, delta -3 and minimum 0, the count becomes
                // 0.
                int value = Math.Max(minimum, Used(resourceId) + delta);
                m_OutboundChannels[resourceId] = value;
                return value;
            }
        }

        public bool IsGatewayRelated(string address)
        {
            SipURI uri = new SipURI(address);
            // An address that does not parse as a URI is never gateway-related.
            if (!uri.IsValid)
                return false;
            lock (m_Sync)
                return OfRole(ResourceRole.Gateway).Any(r => SameHost(r.Address, uri));
        }

        /// <summary>Whether a call may come in on the resource: its channels are not all in use.</summary>
        public bool IsInboundAllowed(string resourceId)
        {
            lock (m_Sync)
            {
                Resource r;
                // A null or unknown resource is never limited.
                if (resourceId == null || !m_Resources.TryGetValue(resourceId, out r))
                    return true;
                // Inbound admission uses the same counter as outbound selection, so both
                // directions share one gateway's capacity.
                return r.Capacity <= 0 || Used(resourceId) < r.Capacity;
            }
        }

        public string GetRecordingUri(string resourceId)
        {
            lock (m_Sync)
            {
                Resource r;
                // Null when the resource id is null or unknown.
                return resourceId != null && m_Resources.TryGetValue(resourceId, out r) ? r.RecordingUri : null;
            }
        }

        /// <summary>The outbound channels of the location's gateways.</summary>
        public int GetPrivateLines(string locationId)
        {
            lock (m_Sync)
                return OfRole(ResourceRole.Gateway).Where(r => string.Equals(r.LocationId, locationId, StringComparison.OrdinalIgnoreCase)).Sum(r => r.Capacity);
        }

        /// <summary>The outbound channels of the location's gateways still free.</summary>
        public int GetOutboundPrivateLines(string locationId)
        {
            lock (m_Sync)
                return OfRole(ResourceRole.Gateway).Where(r => string.Equals(r.LocationId, locationId, StringComparison.OrdinalIgnoreCase)).Sum(r => Math.Max(0, r.Capacity - Used(r.Id)));
        }

        /// <summary>Every cleanUpInterval seconds, forgets devices unused for unusedTime seconds that hold nothing.</summary>
        public void MakeClean(int cleanUpInterval, int unusedTime)
        {
            // An interval of 0 or less turns cleaning off, and calls made before the interval has
            // passed return at once.
            if (cleanUpInterval <= 0 || DateTime.Now.Subtract(m_LastClean).TotalSeconds < cleanUpInterval)
                return;
            m_LastClean = DateTime.Now;
            lock (m_Sync)
            {
                DateTime limit = DateTime.Now.AddSeconds(-unusedTime);
                // Devices that hold an association or a registration are kept however long they
                // have been unused. The ToList copy allows removal while iterating.
                foreach (Device d in m_Devices.Values.Where(d => d.LastUsed < limit && d.AssociationId == null && d.RegistrationId == null).ToList())
                    m_Devices.Remove(d.ID);
            }
        }

        /// <summary>Every interval seconds, forgets the extra cost of failed resources.</summary>
        public void ResetDynamicCosts(int interval)
        {
            // Same throttle as MakeClean: penalties last at least interval seconds after the
            // previous reset.
            if (interval <= 0 || DateTime.Now.Subtract(m_LastCostReset).TotalSeconds < interval)
                return;
            m_LastCostReset = DateTime.Now;
            lock (m_Sync)
                m_DynamicCosts.Clear();
        }

        public string TraceInfo
        {
            get
            {
                // An HTML table with one row per known device; each value is HTML-encoded through
                // Html.
                StringBuilder sb = new StringBuilder("<TABLE><TR><TH>Device</TH><TH>Registration</TH><TH>Association</TH><TH>Location</TH><TH>User agent</TH></TR>");
                lock (m_Sync)
                    foreach (Device d in m_Devices.Values)
                        sb.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD><TD>{3}</TD><TD>{4}</TD></TR>", Html(d.ID), Html(d.RegistrationId), Html(d.AssociationId), Html(d.Location), Html(d.UserAgent));
                return sb.Append("</TABLE>").ToString();
            }
        }

        public string LinesUsageTraceInfo
        {
            get
            {
                StringBuilder sb = new StringBuilder("<TABLE><TR><TH>Resource</TH><TH>Used</TH><TH>Capacity</TH></TR>");
                lock (m_Sync)
                    foreach (Resource r in OfRole(ResourceRole.Gateway))
                        sb.AppendFormat("<TR><TD>{0}</TD><TD>{1}</TD><TD>{2}</TD></TR>", Html(r.Id), Used(r.Id), r.Capacity);
                return sb.Append("</TABLE>").ToString();
            }
        }

        private static string Html(string s)
        {
            // Null becomes an empty cell instead of failing the encode.
            return System.Web.HttpUtility.HtmlEncode(s ?? "");
        }
    }
}
