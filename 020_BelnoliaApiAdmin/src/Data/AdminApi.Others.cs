/*
 * Serves the admin API's transactions, languages, pause groups, qualifications and the child and
 * link records that hang off prompts, plannings, address books, campaigns, activities, locations,
 * queues and teams. Nearly every public method is a thin forward to the shared Get, ListOf,
 * Create, Update, Replace and Delete helpers, passing a table name and, for child records, a child
 * kind plus the parent id. Link records (activity qualifications, transport costs, queue teams) go
 * through LinkList, LinkGet, LinkSet and LinkDelete with a side index that picks which end of the
 * link the first id belongs to. Writes carry a transaction id from CreateTransaction, and the same
 * caller must later commit or roll it back.
 */
using Belnolia.Api.Admin.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnolia.Api.Admin.Data
{
    /// <summary>
    /// Transactions, the kinds with their own rules, children of a parent, and links.
    /// </summary>
    public partial class AdminApi
    {
        #region dynamic parameters
        /// <summary>
        /// Looks the definition up by its own id in the DynamicParameterDefinition table; the
        /// overload below finds one by parent and short code instead.
        /// </summary>
        public DynamicParameterDefinition GetDynamicParameterDefinition(string id, bool allowOutdated = false) { return Get<DynamicParameterDefinition>("DynamicParameterDefinition", id); }

        /// <summary>
        /// Scans every DynamicParameterDefinition row and keeps the first whose parent id and
        /// ShortCode both equal the arguments, so when several rows match, the store's listing
        /// order decides which one is returned.
        /// </summary>
        public DynamicParameterDefinition GetDynamicParameterDefinition(string parentId, string shortCode, bool allowOutdated = false)
        {
            // Rows are id to JObject pairs; when nothing matches, FirstOrDefault yields a default
            // pair whose Value is null, and that null is what View receives on the next line.
            var row = store.List(null, "DynamicParameterDefinition").FirstOrDefault(r => IdOf(r.Value, "Parent") == parentId && (string)r.Value["ShortCode"] == shortCode);
            return View<DynamicParameterDefinition>(row.Value);
        }
        #endregion

        #region transaction
        /// <summary>
        /// Only transactions whose User equals the caller are listed, each reduced to its id and a
        /// Transaction URI; ToList runs the query now, so later changes to the store do not alter
        /// the returned list.
        /// </summary>
        public IEnumerable<TransactionSummary> GetTransactionsList(string authenticatedUser)
        {
            return store.Transactions.Where(t => t.User == authenticatedUser).Select(t => Summary<TransactionSummary>(t.Id, BuildUri("Transaction", t.Id))).ToList();
        }

        /// <summary>
        /// Returns null both when the id is unknown and when the transaction belongs to another
        /// user, so callers cannot tell the two cases apart; every other transaction method relies
        /// on this single ownership check.
        /// </summary>
        public Transaction GetTransaction(string authenticatedUser, string tranactionId)
        {
            var transaction = store.FindTransaction(tranactionId);
            if (transaction == null || transaction.User != authenticatedUser)
                return null;
            // The result is built fresh from the stored record: id, creation time, and a user
            // summary whose URI points at the owning user.
            return new Transaction { Id = transaction.Id, Created = transaction.Created, CreatedBy = Summary<UserSummary>(transaction.User, BuildUri("User", transaction.User)) };
        }

        /// <summary>
        /// The new transaction is read back through GetTransaction so the response has exactly the
        /// shape of a normal GET; since the store just created it for this user, the ownership
        /// check passes.
        /// </summary>
        public Transaction CreateTransaction(string authenticatedUser)
        {
            return GetTransaction(authenticatedUser, store.CreateTransaction(authenticatedUser).Id);
        }

        /// <summary>
        /// The &amp;&amp; short-circuits, so EndTransaction runs only after GetTransaction confirms
        /// the caller owns the transaction; false asks the store to discard the work, and the
        /// result is false for a foreign or unknown id.
        /// </summary>
        public bool RollbackTransaction(string authenticatedUser, string transactionId)
        {
            return GetTransaction(authenticatedUser, transactionId) != null && store.EndTransaction(transactionId, false);
        }

        /// <summary>
        /// Same ownership gate as rollback, but passes true so the store keeps the work done in the
        /// transaction.
        /// </summary>
        public bool CommitTransaction(string authenticatedUser, string transactionId)
        {
            return GetTransaction(authenticatedUser, transactionId) != null && store.EndTransaction(transactionId, true);
        }
        #endregion

        #region language
        /// <summary>
        /// Languages are top-level rows, so these forwards name only the Language table and carry
        /// no parent kind.
        /// </summary>
        public IEnumerable<LanguageSummary> GetLanguagesList(string authenticatedUser, bool allowOutdated = false) { return ListOf<LanguageSummary>("Language"); }
        public Language GetLanguage(string authenticatedUser, string languageId, bool allowOutdated = false) { return Get<Language>("Language", languageId); }
        public Language CreateLanguage(string authenticatedUser, string transactionId, LanguageCreationData data) { return Create<Language>(authenticatedUser, transactionId, "Language", data); }
        public Language UpdateLanguage(string authenticatedUser, string transactionId, string languageId, LanguageData data, Func<Language, bool> validate) { return Update(authenticatedUser, transactionId, "Language", languageId, data, validate); }

        /// <summary>
        /// Replace and the follow-up Update share one transaction id, so both writes land in, and
        /// are committed or rolled back with, the same transaction.
        /// </summary>
        public Language CreateOrReplaceLanguage(string authenticatedUser, string transactionId, string languageId, LanguageReplacementData data, Func<Language, bool> validate)
        {
            // The replacement data holds no language code: a replaced language keeps its own.
            var existing = Get<Language>("Language", languageId);
            // The existing row is read before Replace, because afterwards its original language
            // code would no longer be available.
            var result = Replace(authenticatedUser, transactionId, "Language", languageId, data, validate);
            // The code is restored only when Replace succeeded and an earlier language with a
            // non-null code existed; a brand-new language keeps whatever Replace produced.
            // Example: replacing a language stored with code X first runs Replace, then an Update
            // that writes X back into LanguageCode.
            if (result != null && existing != null && existing.LanguageCode != null)
                result = Update<Language>(authenticatedUser, transactionId, "Language", languageId, new LanguageCreationData { LanguageCode = existing.LanguageCode }, null);
            return result;
        }

        /// <summary>
        /// The cascade flag is passed through unchanged, so the caller decides whether dependent
        /// rows go with the language.
        /// </summary>
        public bool DeleteLanguage(string authenticatedUser, string transactionId, string languageId, Func<Language, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Language", languageId, validate, cascade); }
        #endregion

        #region pause groups
        public IEnumerable<PauseGroupSummary> GetPauseGroupsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<PauseGroupSummary>("PauseGroup"); }
        public PauseGroup GetPauseGroup(string authenticatedUser, string pauseGroupId, bool allowOutdated = false) { return Get<PauseGroup>("PauseGroup", pauseGroupId); }

        /// <summary>
        /// Members are the Pause rows held under the group through the GroupPauses child kind.
        /// </summary>
        public IEnumerable<PauseSummary> GetPauseGroupMembers(string authenticatedUser, string pauseGroupId, bool allowOutdated = false)
        {
            var members = ListOf<PauseSummary>("Pause", GroupPauses, pauseGroupId);
            // A null from ListOf passes straight through; otherwise each member is rebuilt as a
            // summary whose URI points at the top-level Pause resource.
            return members == null ? null : members.Select(p => Summary<PauseSummary>(p.Id, BuildUri("Pause", p.Id))).ToList();
        }
        #endregion

        #region qualifications
        public IEnumerable<QualificationSummary> GetQualificationsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<QualificationSummary>("Qualification"); }

        /// <summary>
        /// With includeChildren, each child summary is expanded into a full Qualification by
        /// calling this method again with includeChildren true, so the whole subtree below the
        /// requested node is loaded depth first.
        /// </summary>
        public Qualification GetQualification(string authenticatedUser, string qualificationId, bool includeChildren = false, bool allowOutdated = false)
        {
            var result = Get<Qualification>("Qualification", qualificationId);
            // Children are filled only on a found qualification, and the list replaces whatever
            // Children Get returned.
            if (result != null && includeChildren)
                result.Children = ListOf<QualificationSummary>("Qualification", QualificationChildren, qualificationId).Select(c => GetQualification(authenticatedUser, c.Id, true)).ToList();
            return result;
        }

        /// <summary>
        /// Qualifications are written as top-level rows; nesting is only read back through
        /// QualificationChildren.
        /// </summary>
        public Qualification CreateQualification(string authenticatedUser, string transactionId, QualificationCreationData data) { return Create<Qualification>(authenticatedUser, transactionId, "Qualification", data); }
        public Qualification UpdateQualification(string authenticatedUser, string transactionId, string qualificationId, QualificationData data, Func<Qualification, bool> validate) { return Update(authenticatedUser, transactionId, "Qualification", qualificationId, data, validate); }
        public Qualification CreateOrReplaceQualification(string authenticatedUser, string transactionId, string qualificationId, QualificationCreationData data, Func<Qualification, bool> validate) { return Replace(authenticatedUser, transactionId, "Qualification", qualificationId, data, validate); }
        public bool DeleteQualification(string authenticatedUser, string transactionId, string qualificationId, Func<Qualification, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Qualification", qualificationId, validate, cascade); }
        #endregion

        #region prompt children
        /// <summary>
        /// Prompt children live in the Prompt table but every call is scoped through PromptChildren
        /// and the parent promptId, so a child id is only reachable under its own parent.
        /// </summary>
        public IEnumerable<PromptSummary> GetPromptChildrenList(string authenticatedUser, string promptId, bool allowOutdated = false) { return ListOf<PromptSummary>("Prompt", PromptChildren, promptId); }
        public Prompt GetPromptChild(string authenticatedUser, string promptId, string childId, bool allowOutdated = false) { return Get<Prompt>("Prompt", childId, PromptChildren, promptId); }
        public Prompt UpdatePromptChild(string authenticatedUser, string transactionId, string promptId, string childId, PromptData data, Func<Prompt, bool> validate) { return Update(authenticatedUser, transactionId, "Prompt", childId, data, validate, PromptChildren, promptId); }
        public Prompt CreateOrReplacePromptChild(string authenticatedUser, string transactionId, string promptId, string childId, PromptCreationData data, Func<Prompt, bool> validate) { return Replace(authenticatedUser, transactionId, "Prompt", childId, data, validate, PromptChildren, promptId); }
        /// <summary>
        /// Deleting a prompt child always passes cascade true; the caller has no way to turn it off
        /// here.
        /// </summary>
        public bool DeletePromptChild(string authenticatedUser, string transactionId, string promptId, string childId, Func<Prompt, bool> validate) { return Delete(authenticatedUser, transactionId, "Prompt", childId, validate, true, PromptChildren, promptId); }
        #endregion

        #region plannings time spans and special days
        /// <summary>
        /// Listing and create-or-replace are scoped to the planning through PlanningTimeSpans,
        /// while get, update and delete address the time span by its own id alone.
        /// </summary>
        public IEnumerable<PlanningTimeSpanSummary> GetPlanningTimeSpansList(string authenticatedUser, string planningId, bool allowOutdated = false) { return ListOf<PlanningTimeSpanSummary>("PlanningTimeSpan", PlanningTimeSpans, planningId); }
        public PlanningTimeSpan GetPlanningTimeSpan(string authenticatedUser, string planningTimeSpanId, bool allowOutdated = false) { return Get<PlanningTimeSpan>("PlanningTimeSpan", planningTimeSpanId); }
        public PlanningTimeSpan UpdatePlanningTimeSpan(string authenticatedUser, string transactionId, string planningTimeSpanId, PlanningTimeSpanData data, Func<PlanningTimeSpan, bool> validate) { return Update(authenticatedUser, transactionId, "PlanningTimeSpan", planningTimeSpanId, data, validate); }
        /// <summary>
        /// Passing PlanningTimeSpans and planningId ties the written row to that planning.
        /// </summary>
        public PlanningTimeSpan CreateOrReplacePlanningTimeSpan(string authenticatedUser, string transactionId, string planningId, string planningTimeSpanId, PlanningTimeSpanCreationData data, Func<PlanningTimeSpan, bool> validate) { return Replace(authenticatedUser, transactionId, "PlanningTimeSpan", planningTimeSpanId, data, validate, PlanningTimeSpans, planningId); }
        /// <summary>
        /// Delete always cascades for time spans.
        /// </summary>
        public bool DeletePlanningTimeSpan(string authenticatedUser, string transactionId, string planningTimeSpanId, Func<PlanningTimeSpan, bool> validate) { return Delete(authenticatedUser, transactionId, "PlanningTimeSpan", planningTimeSpanId, validate, true); }

        /// <summary>
        /// Special days follow the same pattern as time spans: the parent planning appears only
        /// when listing and creating or replacing.
        /// </summary>
        public IEnumerable<PlanningSpecialDaySummary> GetPlanningSpecialDaysList(string authenticatedUser, string planningId, bool allowOutdated = false) { return ListOf<PlanningSpecialDaySummary>("PlanningSpecialDay", PlanningSpecialDays, planningId); }
        public PlanningSpecialDay GetPlanningSpecialDay(string authenticatedUser, string planningSpecialDayId, bool allowOutdated = false) { return Get<PlanningSpecialDay>("PlanningSpecialDay", planningSpecialDayId); }
        public PlanningSpecialDay UpdatePlanningSpecialDay(string authenticatedUser, string transactionId, string planningSpecialDayId, PlanningSpecialDayData data, Func<PlanningSpecialDay, bool> validate) { return Update(authenticatedUser, transactionId, "PlanningSpecialDay", planningSpecialDayId, data, validate); }
        /// <summary>
        /// PlanningSpecialDays plus planningId attach the written day to its planning.
        /// </summary>
        public PlanningSpecialDay CreateOrReplacePlanningSpecialDay(string authenticatedUser, string transactionId, string planningId, string planningSpecialDayId, PlanningSpecialDayCreationData data, Func<PlanningSpecialDay, bool> validate) { return Replace(authenticatedUser, transactionId, "PlanningSpecialDay", planningSpecialDayId, data, validate, PlanningSpecialDays, planningId); }
        /// <summary>
        /// Delete always cascades for special days.
        /// </summary>
        public bool DeletePlanningSpecialDay(string authenticatedUser, string transactionId, string planningSpecialDayId, Func<PlanningSpecialDay, bool> validate) { return Delete(authenticatedUser, transactionId, "PlanningSpecialDay", planningSpecialDayId, validate, true); }
        #endregion

        #region address book entries
        /// <summary>
        /// Entries are listed under their address book through AddressBookEntries; the single-entry
        /// calls below take only the entry id.
        /// </summary>
        public IEnumerable<AddressBookEntrySummary> GetAddressBookEntrysList(string authenticatedUser, string addressbookId, bool allowOutdated = false) { return ListOf<AddressBookEntrySummary>("AddressBookEntry", AddressBookEntries, addressbookId); }
        public AddressBookEntry GetAddressBookEntry(string authenticatedUser, string addressbookSpecialDayId, bool allowOutdated = false) { return Get<AddressBookEntry>("AddressBookEntry", addressbookSpecialDayId); }
        public AddressBookEntry UpdateAddressBookEntry(string authenticatedUser, string transactionId, string addressbookSpecialDayId, AddressBookEntryData data, Func<AddressBookEntry, bool> validate) { return Update(authenticatedUser, transactionId, "AddressBookEntry", addressbookSpecialDayId, data, validate); }
        /// <summary>
        /// The address book id is used only here and in the list, to attach the entry to its book.
        /// </summary>
        public AddressBookEntry CreateOrReplaceAddressBookEntry(string authenticatedUser, string transactionId, string addressbookId, string addressbookSpecialDayId, AddressBookEntryCreationData data, Func<AddressBookEntry, bool> validate) { return Replace(authenticatedUser, transactionId, "AddressBookEntry", addressbookSpecialDayId, data, validate, AddressBookEntries, addressbookId); }
        /// <summary>
        /// Delete always cascades for address book entries.
        /// </summary>
        public bool DeleteAddressBookEntry(string authenticatedUser, string transactionId, string addressbookSpecialDayId, Func<AddressBookEntry, bool> validate) { return Delete(authenticatedUser, transactionId, "AddressBookEntry", addressbookSpecialDayId, validate, true); }
        #endregion

        #region campaign fields
        /// <summary>
        /// Campaign fields are scoped to their campaign through CampaignFields in every call,
        /// including get, update and delete.
        /// </summary>
        public IEnumerable<CampaignFieldSummary> GetCampaignFieldsList(string authenticatedUser, string campaignId, bool allowOutdated = false) { return ListOf<CampaignFieldSummary>("CampaignField", CampaignFields, campaignId); }
        public CampaignField GetCampaignField(string authenticatedUser, string campaignId, string fieldId, bool allowOutdated = false) { return Get<CampaignField>("CampaignField", fieldId, CampaignFields, campaignId); }
        public CampaignField UpdateCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, CampaignFieldData data, Func<CampaignField, bool> validate) { return Update(authenticatedUser, transactionId, "CampaignField", fieldId, data, validate, CampaignFields, campaignId); }

        /// <summary>
        /// The validate delegate checks the parent campaign, not the new field, before anything is
        /// written.
        /// </summary>
        public CampaignField CreateCampaignField(string authenticatedUser, string transactionId, string campaignId, CampaignFieldCreationData data, Func<Campaign, bool> validate)
        {
            var campaign = Get<Campaign>("Campaign", campaignId);
            // validate runs before the null test, so the delegate is called with null for an
            // unknown campaign and must accept that; either a rejection or a missing campaign
            // yields null with no row created.
            if ((validate != null && !validate(campaign)) || campaign == null)
                return null;
            return Create<CampaignField>(authenticatedUser, transactionId, "CampaignField", data, CampaignFields, campaignId);
        }

        /// <summary>
        /// Delete always cascades for campaign fields and is scoped to the campaign.
        /// </summary>
        public bool DeleteCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, Func<CampaignField, bool> validate) { return Delete(authenticatedUser, transactionId, "CampaignField", fieldId, validate, true, CampaignFields, campaignId); }
        #endregion

        #region activities
        /// <summary>
        /// A campaign's activities are its inbound ones followed by its outbound ones, in that
        /// order.
        /// </summary>
        public IEnumerable<ActivitySummary> GetCampaignActivitiesList(string authenticatedUser, string campaignId, bool allowOutdated = false)
        {
            var inbound = ListOf<ActivitySummary>("InboundActivity", InboundActivities, campaignId);
            // A null inbound list makes the whole result null; otherwise the outbound list is
            // appended and ToList fixes the combined result.
            return inbound == null ? null : inbound.Concat(ListOf<ActivitySummary>("OutboundActivity", OutboundActivities, campaignId)).ToList();
        }

        /// <summary>
        /// Each summary takes the row id as Id and a URI nested under the campaign read from the
        /// row's Campaign field. Example: an outbound row with id A whose Campaign refers to C gets
        /// BuildUri("OutboundActivity", C, A).
        /// </summary>
        public IEnumerable<ActivitySummary> GetActivitiesList(string authenticatedUser, bool allowOutdated = false)
        {
            return ActivityRows().Select(r => Summary<ActivitySummary>(r.Value.Key, BuildUri(r.Key, IdOf(r.Value.Value, "Campaign"), r.Value.Key))).ToList();
        }

        /// <summary>
        /// Builds the full list of all activities in every campaign and scans it linearly; an id
        /// present in both tables resolves to the inbound one because ActivityRows yields inbound
        /// first, and null comes back when none matches.
        /// </summary>
        public ActivitySummary GetActivitySummary(string authenticatedUser, string activityId, bool allowOutdated = false)
        {
            return GetActivitiesList(authenticatedUser).FirstOrDefault(a => a.Id == activityId);
        }

        /// <summary>
        /// Yields each activity row paired with the name of the table it came from, so callers can
        /// build the right URI for either kind.
        /// </summary>
        private IEnumerable<KeyValuePair<string, KeyValuePair<string, Newtonsoft.Json.Linq.JObject>>> ActivityRows()
        {
            // The iterator is lazy: the store is read only when the result is enumerated, inbound
            // table fully before outbound.
            foreach (var table in new[] { "InboundActivity", "OutboundActivity" })
                foreach (var row in store.List(null, table))
                    yield return new KeyValuePair<string, KeyValuePair<string, Newtonsoft.Json.Linq.JObject>>(table, row);
        }

        /// <summary>
        /// Outbound and inbound activities share one shape: every call is scoped to the campaign
        /// through its child kind, and the table name selects the kind.
        /// </summary>
        public OutboundActivity GetOutboundActivity(string authenticatedUser, string campaignId, string activityId, bool allowOutdated = false) { return Get<OutboundActivity>("OutboundActivity", activityId, OutboundActivities, campaignId); }
        public OutboundActivity CreateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, OutboundActivityCreationData data) { return Create<OutboundActivity>(authenticatedUser, transactionId, "OutboundActivity", data, OutboundActivities, campaignId); }
        public OutboundActivity UpdateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityData data, Func<OutboundActivity, bool> validate) { return Update(authenticatedUser, transactionId, "OutboundActivity", activityId, data, validate, OutboundActivities, campaignId); }
        public OutboundActivity CreateOrReplaceOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityCreationData data, Func<OutboundActivity, bool> validate) { return Replace(authenticatedUser, transactionId, "OutboundActivity", activityId, data, validate, OutboundActivities, campaignId); }
        /// <summary>
        /// Cascade is the caller's choice for activities, unlike the child kinds above that always
        /// cascade.
        /// </summary>
        public bool DeleteOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<OutboundActivity, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "OutboundActivity", activityId, validate, cascade, OutboundActivities, campaignId); }
        public InboundActivity GetInboundActivity(string authenticatedUser, string campaignId, string activityId, bool allowOutdated = false) { return Get<InboundActivity>("InboundActivity", activityId, InboundActivities, campaignId); }
        public InboundActivity CreateInboundActivity(string authenticatedUser, string transactionId, string campaignId, InboundActivityCreationData data) { return Create<InboundActivity>(authenticatedUser, transactionId, "InboundActivity", data, InboundActivities, campaignId); }
        public InboundActivity UpdateInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityData data, Func<InboundActivity, bool> validate) { return Update(authenticatedUser, transactionId, "InboundActivity", activityId, data, validate, InboundActivities, campaignId); }
        public InboundActivity CreateOrReplaceInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityCreationData data, Func<InboundActivity, bool> validate) { return Replace(authenticatedUser, transactionId, "InboundActivity", activityId, data, validate, InboundActivities, campaignId); }
        public bool DeleteInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<InboundActivity, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "InboundActivity", activityId, validate, cascade, InboundActivities, campaignId); }
        #endregion

        #region activity qualifications
        /// <summary>
        /// The activity is first checked through GetInboundActivity so an unknown activity or wrong
        /// campaign gives null; side 0 means activityId is the activity end of the link.
        /// </summary>
        public IEnumerable<QualificationSummary> GetInboundActivityQualificationsList(string authenticatedUser, string campaignId, string activityId, bool allowOutdated = false) { return GetInboundActivity(authenticatedUser, campaignId, activityId) == null ? null : LinkList<QualificationSummary>(InboundQualifications, 0, activityId); }
        /// <summary>
        /// Enabling goes through EnableQualification, which checks the activity within the given
        /// transaction before linking.
        /// </summary>
        public QualificationSummary EnableInboundActivityQualification(string authenticatedUser, string transactionId, string campaignId, string activityId, string qualificationId) { return EnableQualification(authenticatedUser, transactionId, InboundQualifications, InboundActivities, campaignId, activityId, qualificationId); }
        /// <summary>
        /// Disabling requires the activity to exist under the campaign and passes no validate
        /// delegate, so only existence and the link delete decide the result.
        /// </summary>
        public bool DisableInboundActivityQualification(string authenticatedUser, string transactionId, string campaignId, string activityId, string qualificationId) { return GetInboundActivity(authenticatedUser, campaignId, activityId) != null && LinkDelete<object>(authenticatedUser, transactionId, InboundQualifications, 0, activityId, qualificationId, null); }
        /// <summary>
        /// Outbound counterpart of the inbound list, using OutboundQualifications with the activity
        /// on side 0.
        /// </summary>
        public IEnumerable<QualificationSummary> GetOutboundActivityQualificationsList(string authenticatedUser, string campaignId, string activityId, bool allowOutdated = false) { return GetOutboundActivity(authenticatedUser, campaignId, activityId) == null ? null : LinkList<QualificationSummary>(OutboundQualifications, 0, activityId); }
        public QualificationSummary EnableOutboundActivityQualification(string authenticatedUser, string transactionId, string campaignId, string activityId, string qualificationId) { return EnableQualification(authenticatedUser, transactionId, OutboundQualifications, OutboundActivities, campaignId, activityId, qualificationId); }
        /// <summary>
        /// Outbound counterpart of the disable call, with the same existence check and no validate
        /// delegate.
        /// </summary>
        public bool DisableOutboundActivityQualification(string authenticatedUser, string transactionId, string campaignId, string activityId, string qualificationId) { return GetOutboundActivity(authenticatedUser, campaignId, activityId) != null && LinkDelete<object>(authenticatedUser, transactionId, OutboundQualifications, 0, activityId, qualificationId, null); }

        /// <summary>
        /// Links a qualification to an activity and answers with a summary of the qualification, or
        /// null when the activity is missing or the link write fails.
        /// </summary>
        private QualificationSummary EnableQualification(string user, string transactionId, LinkKind link, ChildKind activities, string campaignId, string activityId, string qualificationId)
        {
            // The activity is looked up through Find with the context from
            // Transaction(transactionId) and the campaign-scoped child kind, rather than through
            // Get as the list and disable paths do.
            if (Find(Transaction(transactionId), activities.Table, activityId, activities, campaignId) == null)
                return null;
            // The link row carries no data and no validation, and replace is false, so only the
            // pair of ids is written.
            var done = LinkSet<object>(user, transactionId, link, 0, activityId, qualificationId, null, null, false);
            // The summary is built from the qualification id passed in, not read back from the
            // stored link.
            return done == null ? null : Summary<QualificationSummary>(qualificationId, BuildUri("Qualification", qualificationId));
        }
        #endregion

        #region transport cost
        /// <summary>
        /// Transport costs are only addressed from side 0, with locationId as the first end and
        /// relatedLocationId as the other.
        /// </summary>
        public IEnumerable<TransportCostSummary> GetTransportCostList(string authenticatedUser, string locationId, bool allowOutdated = false) { return LinkList<TransportCostSummary>(TransportCosts, 0, locationId); }
        public TransportCost GetTransportCost(string authenticatedUser, string locationId, string relatedLocationId, bool allowOutdated = false) { return LinkGet<TransportCost>(TransportCosts, 0, locationId, relatedLocationId); }
        /// <summary>
        /// Update and replace differ only in the replace flag, false here and true in
        /// ReplaceTransportCost.
        /// </summary>
        public TransportCost UpdateTransportCost(string authenticatedUser, string transactionId, string locationId, string relatedLocationId, TransportCostData data, Func<TransportCost, bool> validate) { return LinkSet(authenticatedUser, transactionId, TransportCosts, 0, locationId, relatedLocationId, data, validate, false); }
        public TransportCost ReplaceTransportCost(string authenticatedUser, string transactionId, string locationId, string relatedLocationId, TransportCostData data, Func<TransportCost, bool> validate) { return LinkSet(authenticatedUser, transactionId, TransportCosts, 0, locationId, relatedLocationId, data, validate, true); }
        #endregion

        #region queue teams
        /// <summary>
        /// Queue teams are one link table read from both ends: side 0 treats the first id as the
        /// queue, side 1 as the team.
        /// </summary>
        public IEnumerable<QueueTeamSummary> GetQueueTeamsList(string authenticatedUser, string queueId, bool allowOutdated = false) { return LinkList<QueueTeamSummary>(QueueTeams, 0, queueId); }
        public QueueTeam GetQueueTeam(string authenticatedUser, string queueId, string teamId, bool allowOutdated = false) { return LinkGet<QueueTeam>(QueueTeams, 0, queueId, teamId); }
        /// <summary>
        /// Updates pass an extra trailing true that the create-or-replace calls leave out.
        /// </summary>
        public QueueTeam UpdateQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamData data, Func<QueueTeam, bool> validate) { return LinkSet(authenticatedUser, transactionId, QueueTeams, 0, queueId, teamId, data, validate, false, true); }
        public QueueTeam CreateOrReplaceQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamCreationData data, Func<QueueTeam, bool> validate) { return LinkSet(authenticatedUser, transactionId, QueueTeams, 0, queueId, teamId, data, validate, true); }
        /// <summary>
        /// Deletion forwards the caller's validate delegate, unlike the activity qualification
        /// disables.
        /// </summary>
        public bool DeleteQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, Func<QueueTeam, bool> validate) { return LinkDelete(authenticatedUser, transactionId, QueueTeams, 0, queueId, teamId, validate); }
        /// <summary>
        /// Same QueueTeams links seen from the team end; a link written through either view is the
        /// one the other view reads.
        /// </summary>
        public IEnumerable<TeamQueueSummary> GetTeamQueuesList(string authenticatedUser, string teamId, bool allowOutdated = false) { return LinkList<TeamQueueSummary>(QueueTeams, 1, teamId); }
        public TeamQueue GetTeamQueue(string authenticatedUser, string teamId, string queueId, bool allowOutdated = false) { return LinkGet<TeamQueue>(QueueTeams, 1, teamId, queueId); }
        /// <summary>
        /// Team-side update mirrors UpdateQueueTeam with side 1 and the same trailing true.
        /// </summary>
        public TeamQueue UpdateTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueData data, Func<TeamQueue, bool> validate) { return LinkSet(authenticatedUser, transactionId, QueueTeams, 1, teamId, queueId, data, validate, false, true); }
        public TeamQueue CreateOrReplaceTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueCreationData data, Func<TeamQueue, bool> validate) { return LinkSet(authenticatedUser, transactionId, QueueTeams, 1, teamId, queueId, data, validate, true); }
        /// <summary>
        /// Deleting from the team side removes the same link the queue side would remove.
        /// </summary>
        public bool DeleteTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, Func<TeamQueue, bool> validate) { return LinkDelete(authenticatedUser, transactionId, QueueTeams, 1, teamId, queueId, validate); }
        #endregion
    }
}
