/*
 * Generic routines serve the admin API: each call names a table, and optionally a ChildKind or
 * LinkKind, and goes through ListOf, Get, Create, Update, Replace, Delete or the Link routines. A
 * write resolves its transaction id first and then holds the store's Sync lock, so its existence
 * checks, its read of the current record and its Set happen together. Records are JSON objects,
 * converted to model types through the store's serializer. References to other objects are stored
 * as objects holding only an Id, which IdOf reads back.
 */
using Belnolia.Api.Admin.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnolia.Api.Admin.Data
{
    /// <summary>
    /// IAdminApi over the admin data kept by an <see cref="AdminStore"/>. Reads see committed data;
    /// a write with a transaction id is staged in that transaction until it is committed or rolled
    /// back, a write without one takes effect (and is saved) at once. The methods share the generic
    /// helpers of this file, one pattern per kind of object: top-level objects, children of a
    /// parent, and links between two objects (seen from either end).
    /// </summary>
    public partial class AdminApi : IAdminApi
    {
        /// <summary>
        /// The only state an instance holds; every record and transaction lives in the store.
        /// </summary>
        private readonly AdminStore store;

        // The builder belongs to the request being served: each request thread sets its own.
        [ThreadStatic]
        private static IApiUriBuilder uriBuilder;

        /// <summary>
        /// Starts empty when the name is null, empty or names no existing file; writes without a
        /// transaction are saved back to that name.
        /// </summary>
        public AdminApi(string fileName) : this(new AdminStore(fileName))
        {
        }

        public AdminApi(AdminStore store)
        {
            this.store = store;
        }

        public AdminStore Store { get { return store; } }

        /// <summary>
        /// The field is thread-static, so this sets the builder only for the calling thread. On a
        /// thread that set none, BuildUri finds no builder and every Uri is null.
        /// </summary>
        public void SetUriBuilder(IApiUriBuilder builder)
        {
            uriBuilder = builder;
        }

        #region kinds
        /// <summary>A child table: its records name their parent in ParentProperty.</summary>
        private class ChildKind
        {
            public ChildKind(string table, string parentTable, string parentProperty)
            {
                Table = table; ParentTable = parentTable; ParentProperty = parentProperty;
            }
            public readonly string Table, ParentTable, ParentProperty;
        }

        /// <summary>A link table between an object of table A and one of table B, keyed "a/b".</summary>
        private class LinkKind
        {
            public LinkKind(string table, string tableA, string propertyA, string tableB, string propertyB)
            {
                // Index 0 of Tables and Properties describes end A and index 1 end B, so code
                // holding one end's index reaches the other with 1 - end.
                Table = table; Tables = new[] { tableA, tableB }; Properties = new[] { propertyA, propertyB };
            }
            public readonly string Table;
            public readonly string[] Tables, Properties;
        }

        /// <summary>
        /// Each kind gives the child table, the parent table and the property of the child record
        /// holding the parent reference.
        /// </summary>
        private static readonly ChildKind PlanningTimeSpans = new ChildKind("PlanningTimeSpan", "Planning", "Planning");
        private static readonly ChildKind PlanningSpecialDays = new ChildKind("PlanningSpecialDay", "Planning", "Planning");
        private static readonly ChildKind AddressBookEntries = new ChildKind("AddressBookEntry", "AddressBook", "AddressBook");
        private static readonly ChildKind CampaignFields = new ChildKind("CampaignField", "Campaign", "Campaign");
        private static readonly ChildKind InboundActivities = new ChildKind("InboundActivity", "Campaign", "Campaign");
        private static readonly ChildKind OutboundActivities = new ChildKind("OutboundActivity", "Campaign", "Campaign");
        /// <summary>
        /// Prompts and qualifications nest within their own table, so the parent table equals the
        /// child table and the reference is held in Parent; ListOf builds prompt children's
        /// addresses with PromptChild instead of the table name.
        /// </summary>
        private static readonly ChildKind PromptChildren = new ChildKind("Prompt", "Prompt", "Parent");
        private static readonly ChildKind QualificationChildren = new ChildKind("Qualification", "Qualification", "Parent");
        private static readonly ChildKind GroupPauses = new ChildKind("Pause", "PauseGroup", "Group");
        /// <summary>
        /// Dependents scans this array to find the child tables of an object being deleted; a
        /// ChildKind left out of it is not removed with its parent.
        /// </summary>
        private static readonly ChildKind[] Children = { PlanningTimeSpans, PlanningSpecialDays, AddressBookEntries, CampaignFields, InboundActivities, OutboundActivities, PromptChildren, QualificationChildren, GroupPauses };

        private static readonly LinkKind AgentSkills = new LinkKind("AgentSkill", "Agent", "Agent", "Skill", "Skill");
        private static readonly LinkKind AgentLanguages = new LinkKind("AgentLanguage", "Agent", "Agent", "Language", "Language");
        private static readonly LinkKind AgentTeams = new LinkKind("AgentTeam", "Agent", "Agent", "Team", "Team");
        private static readonly LinkKind QueueTeams = new LinkKind("QueueTeam", "Queue", "Queue", "Team", "Team");
        private static readonly LinkKind CarrierResources = new LinkKind("CarrierResource", "Carrier", "Carrier", "Resource", "Resource");
        private static readonly LinkKind LocationResources = new LinkKind("LocationResource", "Location", "Location", "Resource", "Resource");
        private static readonly LinkKind UserRoles = new LinkKind("UserRole", "User", "User", "Role", "Role");
        /// <summary>
        /// Both ends are Location, so end 0 reads Source and end 1 reads Location; Dependents
        /// checks both ends and finds a location's rows on either side.
        /// </summary>
        private static readonly LinkKind TransportCosts = new LinkKind("TransportCost", "Location", "Source", "Location", "Location");
        private static readonly LinkKind InboundQualifications = new LinkKind("InboundActivityQualification", "InboundActivity", "Activity", "Qualification", "Qualification");
        private static readonly LinkKind OutboundQualifications = new LinkKind("OutboundActivityQualification", "OutboundActivity", "Activity", "Qualification", "Qualification");
        private static readonly LinkKind[] Links = { AgentSkills, AgentLanguages, AgentTeams, QueueTeams, CarrierResources, LocationResources, UserRoles, TransportCosts, InboundQualifications, OutboundQualifications };
        #endregion

        #region helpers
        private AdminTransaction Transaction(string transactionId)
        {
            // A null id means the write is applied and saved at once.
            if (transactionId == null)
                return null;
            var transaction = store.FindTransaction(transactionId);
            // An id the store does not know raises ArgumentException rather than falling back to
            // writing committed data.
            if (transaction == null)
                throw new ArgumentException("Unknown transaction " + transactionId, "transactionId");
            return transaction;
        }

        private static T View<T>(JObject record)
        {
            // The store's serializer does not enforce required members, so partial stored records
            // still convert; a missing record gives default(T), which is null for model classes.
            return record == null ? default(T) : record.ToObject<T>(AdminStore.Serializer);
        }

        private static JObject Ref(string id)
        {
            // For id "p1" this gives {"Id": "p1"}, the shape IdOf reads.
            return new JObject { { "Id", id } };
        }

        private static string IdOf(JObject record, string property)
        {
            // Null is returned when the record is null or the property is absent or not an object;
            // for {"Planning": {"Id": "p1"}} and "Planning" the result is "p1".
            var reference = record == null ? null : record[property] as JObject;
            return reference == null ? null : (string)reference["Id"];
        }

        /// <summary>The address of an object, from the request's builder (Build{name}Uri(ids)).</summary>
        private static Uri BuildUri(string name, params string[] ids)
        {
            var builder = uriBuilder;
            // Looks the method up by name and parameter count through reflection: name "Agent"
            // with one id finds BuildAgentUri taking one argument, and the ids become its
            // arguments in order.
            var method = builder == null ? null : typeof(IApiUriBuilder).GetMethods().FirstOrDefault(m => m.Name == "Build" + name + "Uri" && m.GetParameters().Length == ids.Length);
            try
            {
                // Any failure in the builder call yields a null Uri instead of failing the read or
                // listing.
                return method == null ? null : (Uri)method.Invoke(builder, ids);
            }
            catch
            {
                return null;
            }
        }

        private static TS Summary<TS>(string id, Uri uri) where TS : Summary, new()
        {
            return new TS { Id = id, Uri = uri };
        }

        private static JObject ToRecord(object data)
        {
            // A null body becomes an empty record, so Create and Replace still store an object
            // carrying Id and the stamps.
            return data == null ? new JObject() : JObject.FromObject(data, AdminStore.Serializer);
        }

        /// <summary>Copies into the record the properties the caller set on the body (all non-null ones if nothing was recorded).</summary>
        private static void Merge(JObject record, object data)
        {
            if (data == null)
                return;
            // Names containing a dot are nested paths; they are dropped here because nested
            // objects are handled by the recursion below.
            var names = ApiHelper.GetModifiedProperties(data).Where(n => n.IndexOf('.') < 0).ToList();
            // With nothing recorded as modified, every property the serializer writes is copied;
            // that serializer ignores null values, so nulls are not copied in this case.
            if (names.Count == 0)
                names = ToRecord(data).Properties().Select(p => p.Name).ToList();
            foreach (var name in names)
            {
                var property = data.GetType().GetProperty(name);
                if (property == null)
                    continue;
                var value = property.GetValue(data, null);
                var existing = record[name] as JObject;
                // A tracked value meeting an existing object is merged field by field, so a
                // partial nested body keeps the nested fields it did not set. Otherwise the value
                // replaces the field, and a null is stored as JSON null.
                if (value != null && existing != null && ApiHelper.IsTracked(value.GetType()))
                    Merge(existing, value);
                else
                    record[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value, AdminStore.Serializer);
            }
        }

        private static void Stamp(JObject record, string user, JObject previous)
        {
            var now = DateTime.UtcNow;
            // Creation time, creator and State carry over from the previous record when it has
            // them, so Replace keeps them although its body is new. Modified and ModifiedBy always
            // take the current UTC time and user, and a first write starts as Active.
            record["Created"] = previous != null && previous["Created"] != null ? previous["Created"] : now;
            record["CreatedBy"] = previous != null && previous["CreatedBy"] != null ? previous["CreatedBy"] : Ref(user);
            record["State"] = previous != null && previous["State"] != null ? previous["State"] : (int)AdminObjectState.Active;
            record["Modified"] = now;
            record["ModifiedBy"] = Ref(user);
        }

        private JObject Find(AdminTransaction transaction, string table, string key, ChildKind child = null, string parentId = null)
        {
            var record = store.Get(transaction, table, key);
            // For a child kind, a record whose parent reference differs from parentId counts as
            // not found, so a child cannot be reached under another parent.
            if (record != null && child != null && IdOf(record, child.ParentProperty) != parentId)
                return null;
            return record;
        }
        #endregion

        #region top-level objects and children
        private IEnumerable<TS> ListOf<TS>(string table, ChildKind child = null, string parentId = null) where TS : Summary, new()
        {
            // Reads committed data only. A missing parent gives null rather than an empty list, so
            // callers can tell an unknown parent from one with no children.
            if (child != null && store.Get(null, child.ParentTable, parentId) == null)
                return null;
            return store.List(null, table)
                .Where(r => child == null || IdOf(r.Value, child.ParentProperty) == parentId)
                .Select(r => Summary<TS>(r.Key, child == null ? BuildUri(table, r.Key) : BuildUri(child == PromptChildren ? "PromptChild" : table, parentId, r.Key)))
                .ToList();
        }

        private T Get<T>(string table, string key, ChildKind child = null, string parentId = null)
        {
            return View<T>(Find(null, table, key, child, parentId));
        }

        private T Create<T>(string user, string transactionId, string table, object data, ChildKind child = null, string parentId = null)
        {
            var transaction = Transaction(transactionId);
            lock (store.Sync)
            {
                // The parent is checked through the transaction, so a parent created earlier in
                // the same transaction counts. A missing parent throws, naming the parent
                // property.
                if (child != null && store.Get(transaction, child.ParentTable, parentId) == null)
                    throw new ArgumentException("Unknown " + child.ParentTable + " " + parentId, child.ParentProperty);
                // Keys are new GUIDs written as 32 hex digits without hyphens. Any Id or parent
                // reference in the body is overwritten below.
                var key = Guid.NewGuid().ToString("N");
                var record = ToRecord(data);
                record["Id"] = key;
                if (child != null)
                    record[child.ParentProperty] = Ref(parentId);
                Stamp(record, user, null);
                store.Set(transaction, table, key, record);
                return View<T>(record);
            }
        }

        private T Update<T>(string user, string transactionId, string table, string key, object data, Func<T, bool> validate, ChildKind child = null, string parentId = null)
        {
            var transaction = Transaction(transactionId);
            lock (store.Sync)
            {
                // Without a parentId, the record's own parent is used, so the parent check passes
                // whenever the record exists; with one, a different parent makes the record not
                // found.
                var existing = child == null ? Find(transaction, table, key) : Find(transaction, table, key, child, parentId ?? IdOf(store.Get(transaction, table, key), child.ParentProperty));
                if ((validate != null && !validate(View<T>(existing))) || existing == null)
                    return default(T);
                // The existing record is cloned before merging, so the object still held by the
                // committed table or the transaction is left as it was until Set stores the new
                // one.
                var record = (JObject)existing.DeepClone();
                Merge(record, data);
                // Id is reset after merging, so a body carrying another Id cannot rename the
                // record.
                record["Id"] = key;
                Stamp(record, user, existing);
                store.Set(transaction, table, key, record);
                return View<T>(record);
            }
        }

        /// <summary>
        /// Unlike Update, the record need not exist: the body becomes the whole record under the
        /// given key, creating it if absent, and only the stamps carry over. A missing parent
        /// returns default(T) instead of throwing as Create does.
        /// </summary>
        private T Replace<T>(string user, string transactionId, string table, string key, object data, Func<T, bool> validate, ChildKind child = null, string parentId = null)
        {
            var transaction = Transaction(transactionId);
            lock (store.Sync)
            {
                if (child != null && store.Get(transaction, child.ParentTable, parentId) == null)
                    return default(T);
                var existing = store.Get(transaction, table, key);
                if (validate != null && !validate(View<T>(existing)))
                    return default(T);
                var record = ToRecord(data);
                record["Id"] = key;
                if (child != null)
                    record[child.ParentProperty] = Ref(parentId);
                Stamp(record, user, existing);
                store.Set(transaction, table, key, record);
                return View<T>(record);
            }
        }

        private bool Delete<T>(string user, string transactionId, string table, string key, Func<T, bool> validate, bool cascade, ChildKind child = null, string parentId = null)
        {
            var transaction = Transaction(transactionId);
            lock (store.Sync)
            {
                var existing = child == null ? Find(transaction, table, key) : Find(transaction, table, key, child, parentId ?? IdOf(store.Get(transaction, table, key), child.ParentProperty));
                if ((validate != null && !validate(View<T>(existing))) || existing == null)
                    return false;
                // Dependents are gathered before anything is removed. Without cascade, the first
                // dependent's table is named in the exception and nothing is deleted.
                var dependents = Dependents(transaction, table, key).ToList();
                if (dependents.Count > 0 && !cascade)
                    throw new ArgumentException(table + " " + key + " is still referenced (" + dependents[0].Item1 + "); delete with cascade", "cascade");
                // Dependents are removed before the object. Without a transaction, each removal is
                // applied and saved on its own.
                foreach (var dependent in dependents)
                    store.Set(transaction, dependent.Item1, dependent.Item2, null);
                store.Set(transaction, table, key, null);
                return true;
            }
        }

        /// <summary>The links and (recursively) the children that refer to an object.</summary>
        private IEnumerable<Tuple<string, string>> Dependents(AdminTransaction transaction, string table, string key)
        {
            foreach (var link in Links)
                for (int end = 0; end < 2; end++)
                    if (String.Equals(link.Tables[end], table, StringComparison.OrdinalIgnoreCase))
                        foreach (var row in store.List(transaction, link.Table).Where(r => IdOf(r.Value, link.Properties[end]) == key))
                            yield return Tuple.Create(link.Table, row.Key);
            foreach (var child in Children.Where(c => String.Equals(c.ParentTable, table, StringComparison.OrdinalIgnoreCase)))
                foreach (var row in store.List(transaction, child.Table).Where(r => IdOf(r.Value, child.ParentProperty) == key))
                {
                    foreach (var dependent in Dependents(transaction, child.Table, row.Key))
                        yield return dependent;
                    yield return Tuple.Create(child.Table, row.Key);
                }
        }
        #endregion

        #region links
        // "end" tells which end the first id names: 0 for table A, 1 for table B.
        private static string LinkKey(LinkKind link, int end, string id, string otherId)
        {
            // The A id always comes first: with end 1, id "s1" and otherId "a1", the key is
            // "a1/s1", the same key as the link seen from end 0.
            return end == 0 ? id + "/" + otherId : otherId + "/" + id;
        }

        private IEnumerable<TS> LinkList<TS>(LinkKind link, int end, string id) where TS : Summary, new()
        {
            // Returns null when the object at this end does not exist.
            if (store.Get(null, link.Tables[end], id) == null)
                return null;
            // Lists the objects at the other end, not the link rows: each summary carries the
            // other object's id and its address.
            return store.List(null, link.Table)
                .Where(r => IdOf(r.Value, link.Properties[end]) == id)
                .Select(r => IdOf(r.Value, link.Properties[1 - end]))
                .Select(other => Summary<TS>(other, BuildUri(link.Tables[1 - end], other)))
                .ToList();
        }

        private T LinkGet<T>(LinkKind link, int end, string id, string otherId)
        {
            // Reads committed data and checks neither end; a missing link gives default(T).
            return View<T>(store.Get(null, link.Table, LinkKey(link, end, id, otherId)));
        }

        private T LinkSet<T>(string user, string transactionId, LinkKind link, int end, string id, string otherId, object data, Func<T, bool> validate, bool replace, bool mustExist = false)
        {
            var transaction = Transaction(transactionId);
            lock (store.Sync)
            {
                // Both ends must exist as the transaction sees them, otherwise nothing is written.
                if (store.Get(transaction, link.Tables[end], id) == null || store.Get(transaction, link.Tables[1 - end], otherId) == null)
                    return default(T);
                var key = LinkKey(link, end, id, otherId);
                var existing = store.Get(transaction, link.Table, key);
                // With mustExist, a missing link yields default(T) instead of being created.
                if ((validate != null && !validate(View<T>(existing))) || (mustExist && existing == null))
                    return default(T);
                JObject record;
                // For a new link or with replace, the body becomes the record; otherwise it is
                // merged into a clone of the existing one.
                if (existing == null || replace)
                    record = ToRecord(data);
                else
                {
                    record = (JObject)existing.DeepClone();
                    Merge(record, data);
                }
                // End references are written after the body, so the body cannot point the link at
                // other objects than its key names.
                record[link.Properties[end]] = Ref(id);
                record[link.Properties[1 - end]] = Ref(otherId);
                Stamp(record, user, existing);
                store.Set(transaction, link.Table, key, record);
                return View<T>(record);
            }
        }

        private bool LinkDelete<T>(string user, string transactionId, LinkKind link, int end, string id, string otherId, Func<T, bool> validate)
        {
            var transaction = Transaction(transactionId);
            lock (store.Sync)
            {
                // Only the link row is removed; the objects at both ends stay. A missing link or a
                // rejected validation returns false.
                var key = LinkKey(link, end, id, otherId);
                var existing = store.Get(transaction, link.Table, key);
                if ((validate != null && !validate(View<T>(existing))) || existing == null)
                    return false;
                store.Set(transaction, link.Table, key, null);
                return true;
            }
        }
        #endregion
    }
}
