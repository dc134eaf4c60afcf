/*
 * Keeps all admin records in memory as JSON objects, one key-sorted table per name, and writes the
 * whole set back to its file as indented JSON after each committed change. A transaction holds its
 * own map of pending records keyed by table and key. Get and List lay that map over the committed
 * tables, so a transaction sees its own writes, while EndTransaction applies them together and
 * saves once. Every access takes the same lock, which AdminApi also holds through Sync around its
 * multi-step writes. Changed handlers run after that lock is released.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Belnolia.Api.Admin.Data
{
    /// <summary>
    /// The admin data: one table of JSON records per object kind, kept in memory and saved to the
    /// file it was loaded from. Writes under a transaction go to that transaction's own overlay and
    /// reach the tables only when it is committed.
    /// </summary>
    public class AdminStore
    {
        /// <summary>Reads and writes records without the required-member checks meant for request bodies.</summary>
        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings { ContractResolver = new StoreContractResolver(), NullValueHandling = NullValueHandling.Ignore });

        private readonly object sync = new object();
        private readonly string fileName;
        /// <summary>
        /// Table names match ignoring case; within a table new rows are keyed by ordinal
        /// comparison, so "A1" and "a1" are different records.
        /// </summary>
        private Dictionary<string, SortedDictionary<string, JObject>> tables = new Dictionary<string, SortedDictionary<string, JObject>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Open transactions exist only in memory: they are never written to the file and end with
        /// the process.
        /// </summary>
        private readonly Dictionary<string, AdminTransaction> transactions = new Dictionary<string, AdminTransaction>();

        public AdminStore(string fileName)
        {
            this.fileName = fileName;
            if (!String.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                // The file maps table names to maps from key to record, the same shape Save
                // writes.
                var loaded = JsonConvert.DeserializeObject<Dictionary<string, SortedDictionary<string, JObject>>>(File.ReadAllText(fileName));
                if (loaded != null)
                    tables = new Dictionary<string, SortedDictionary<string, JObject>>(loaded, StringComparer.OrdinalIgnoreCase);
            }
        }

        public string FileName { get { return fileName; } }

        /// <summary>Raised after committed data changed (a write without transaction, or a commit).</summary>
        public event Action Changed;

        /// <summary>The committed records of a table, by key.</summary>
        public List<KeyValuePair<string, JObject>> Records(string table)
        {
            // A new list of committed rows sorted by key; the record objects in it are the ones
            // the store holds.
            return List(null, table);
        }

        /// <summary>Changes a committed record's fields in place, then saves.</summary>
        public void Update(string table, string key, Action<JObject> change)
        {
            // A missing record leaves everything unchanged. The change runs on a clone, which then
            // replaces the stored record, is saved and raises Changed.
            JObject record = (JObject)Get(null, table, key)?.DeepClone();
            if (record == null)
                return;
            change(record);
            Set(null, table, key, record);
        }

        /// <summary>
        /// Lets callers hold the lock across several Get and Set calls; the lock is reentrant for
        /// its holder, so those calls' own locking does not block.
        /// </summary>
        internal object Sync { get { return sync; } }

        #region transactions
        internal AdminTransaction CreateTransaction(string user)
        {
            lock (sync)
            {
                var transaction = new AdminTransaction(Guid.NewGuid().ToString("N"), user, DateTime.UtcNow);
                transactions.Add(transaction.Id, transaction);
                return transaction;
            }
        }

        internal AdminTransaction FindTransaction(string transactionId)
        {
            lock (sync)
            {
                AdminTransaction transaction;
                return transactionId != null && transactions.TryGetValue(transactionId, out transaction) ? transaction : null;
            }
        }

        internal IEnumerable<AdminTransaction> Transactions
        {
            get { lock (sync) return transactions.Values.ToList(); }
        }

        internal bool EndTransaction(string transactionId, bool commit)
        {
            lock (sync)
            {
                // FindTransaction takes the lock again; being reentrant, it does not block here.
                AdminTransaction transaction = FindTransaction(transactionId);
                if (transaction == null)
                    return false;
                // Removed before applying, so the transaction ends whether committed or rolled
                // back; a rollback simply drops its Changes.
                transactions.Remove(transactionId);
                // An empty commit skips the apply and the save but still raises Changed below.
                if (commit && transaction.Changes.Count > 0)
                {
                    // Each table and key appears once in Changes, so the order of applying cannot
                    // change the result.
                    foreach (var change in transaction.Changes)
                        Apply(change.Key.Item1, change.Key.Item2, change.Value);
                    Save();
                }
            }
            if (commit)
                Changed?.Invoke();
            return true;
        }
        #endregion

        #region records
        /// <summary>The record as the given transaction sees it (null: as committed).</summary>
        internal JObject Get(AdminTransaction transaction, string table, string key)
        {
            lock (sync)
            {
                JObject record;
                // A null key counts as not found, so callers can pass a missing reference id
                // straight through.
                if (key == null)
                    return null;
                // A pending change wins over the committed record even when it is null, so a
                // record removed in the transaction is not found there while still committed.
                if (transaction != null && transaction.Changes.TryGetValue(Tuple.Create(table, key), out record))
                    return record;
                SortedDictionary<string, JObject> rows;
                return tables.TryGetValue(table, out rows) && rows.TryGetValue(key, out record) ? record : null;
            }
        }

        internal List<KeyValuePair<string, JObject>> List(AdminTransaction transaction, string table)
        {
            lock (sync)
            {
                // Built in a fresh dictionary, so laying the transaction over the committed rows
                // leaves the tables unchanged, and the result is ordered by key.
                var rows = new SortedDictionary<string, JObject>(StringComparer.Ordinal);
                SortedDictionary<string, JObject> committed;
                if (tables.TryGetValue(table, out committed))
                    foreach (var row in committed)
                        rows[row.Key] = row.Value;
                if (transaction != null)
                    foreach (var change in transaction.Changes.Where(c => String.Equals(c.Key.Item1, table, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (change.Value == null)
                            rows.Remove(change.Key.Item2);
                        else
                            rows[change.Key.Item2] = change.Value;
                    }
                return rows.ToList();
            }
        }

        /// <summary>Writes (record) or removes (null) a record; without a transaction at once and saved.</summary>
        internal void Set(AdminTransaction transaction, string table, string key, JObject record)
        {
            lock (sync)
            {
                if (transaction != null)
                {
                    // A later write to the same table and key replaces the pending one; null
                    // records a removal.
                    transaction.Changes[Tuple.Create(table, key)] = record;
                    return;
                }
                Apply(table, key, record);
                Save();
            }
            Changed?.Invoke();
        }

        private void Apply(string table, string key, JObject record)
        {
            SortedDictionary<string, JObject> rows;
            // A missing table is created on first write, even for a removal, which then leaves an
            // empty table that Save writes out.
            if (!tables.TryGetValue(table, out rows))
                tables[table] = rows = new SortedDictionary<string, JObject>(StringComparer.Ordinal);
            if (record == null)
                rows.Remove(key);
            else
                rows[key] = record;
        }

        private void Save()
        {
            // Without a file name the store stays in memory only.
            if (String.IsNullOrEmpty(fileName))
                return;
            // The whole store is written to a side file first and then moved over the old file, so
            // the old file is replaced only once the full text is written.
            var temporary = fileName + ".tmp";
            File.WriteAllText(temporary, JsonConvert.SerializeObject(tables, Formatting.Indented));
            if (File.Exists(fileName))
                File.Delete(fileName);
            File.Move(temporary, fileName);
        }
        #endregion

        private class StoreContractResolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                // Overrides whatever Required the model attributes set, on every property, as
                // contracts are built.
                property.Required = Required.Default;
                return property;
            }
        }
    }

    /// <summary>
    /// User and Created describe the transaction; only Id and Changes take part in Get, List and
    /// commit.
    /// </summary>
    internal class AdminTransaction
    {
        public AdminTransaction(string id, string user, DateTime created)
        {
            Id = id;
            User = user;
            Created = created;
        }

        public string Id { get; private set; }
        public string User { get; private set; }
        public DateTime Created { get; private set; }

        /// <summary>The records this transaction wrote (null: removed), keyed by table and key.</summary>
        public readonly Dictionary<Tuple<string, string>, JObject> Changes = new Dictionary<Tuple<string, string>, JObject>(new TableKeyComparer());

        private class TableKeyComparer : IEqualityComparer<Tuple<string, string>>
        {
            public bool Equals(Tuple<string, string> x, Tuple<string, string> y)
            {
                // Table names compare ignoring case and keys exactly, matching how the committed
                // tables compare them.
                return String.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase) && String.Equals(x.Item2, y.Item2, StringComparison.Ordinal);
            }

            public int GetHashCode(Tuple<string, string> obj)
            {
                // The table part is hashed ignoring case, so pairs that Equals treats as equal
                // also hash equally.
                return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1) ^ obj.Item2.GetHashCode();
            }
        }
    }
}
