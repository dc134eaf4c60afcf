/*
 * Declares the administrative read and write operations on the Belnolia entity catalogue, grouped
 * by entity: users, agents, skills, languages, pauses, teams, queues, campaigns and their
 * activities, locations, prompts, qualifications, resources, carriers, answering machine
 * detectors, processors, plannings, phones, address books and roles. Nearly every operation takes
 * the caller's authenticatedUser first. Reads add an optional allowOutdated flag that defaults to
 * false. Writes add a transactionId string, the same kind of id that CommitTransaction and
 * RollbackTransaction accept. Most top-level groups share one shape: a list returning summaries, a
 * get returning the full type, a create from a CreationData type, an update from a Data type with
 * a validate predicate, a create-or-replace keyed by id, and a bool-returning delete with a
 * cascade flag.
 */
using Belnolia.Api.Admin.Models;
using System;
using System.Collections.Generic;

namespace Belnolia.Api.Admin
{
    /// <summary>
    /// Every member is synchronous and returns model objects, bool or void directly rather than
    /// tasks, so any remote work an implementation does finishes before the call returns.
    /// </summary>
    public interface IAdminApi
    {
        /// <summary>
        /// Looks up a dynamic parameter definition by its own id. Unlike the entity members, it
        /// takes no authenticatedUser, and allowOutdated defaults to false as it does on the entity
        /// reads.
        /// </summary>
        DynamicParameterDefinition GetDynamicParameterDefinition(string id, bool allowOutdated = false);
        /// <summary>
        /// Second overload, keyed by a parent id plus a short code. A call with two strings, such
        /// as GetDynamicParameterDefinition("p1", "x"), binds here, because the first overload's
        /// second parameter is a bool. To set allowOutdated, pass it after both strings or by name.
        /// </summary>
        DynamicParameterDefinition GetDynamicParameterDefinition(string parentId, string shortCode, bool allowOutdated = false);

        /// <summary>
        /// Lets the caller supply the IApiUriBuilder instance after construction. It is the only
        /// void member and takes neither an authenticated user nor a transaction.
        /// </summary>
        void SetUriBuilder(IApiUriBuilder uriBuilder);

        #region transaction
        /// <summary>
        /// Transaction listing is scoped by authenticatedUser alone and, unlike the entity lists,
        /// has no allowOutdated flag.
        /// </summary>
        IEnumerable<TransactionSummary> GetTransactionsList(string authenticatedUser);
        /// <summary>
        /// The id parameter is spelled tranactionId, so callers using named arguments must use that
        /// spelling.
        /// </summary>
        Transaction GetTransaction(string authenticatedUser, string tranactionId);
        /// <summary>
        /// Takes only the authenticated user, with no data and no transaction id. Rollback, commit
        /// and every entity write all take a transactionId string.
        /// </summary>
        Transaction CreateTransaction(string authenticatedUser);
        /// <summary>
        /// Returns bool rather than the transaction, so callers must check the result. The
        /// interface does not say what false means.
        /// </summary>
        bool RollbackTransaction(string authenticatedUser, string transactionId);
        /// <summary>
        /// Like rollback, this reports its outcome only as a bool keyed by the transaction id.
        /// </summary>
        bool CommitTransaction(string authenticatedUser, string transactionId);
        #endregion

        #region user
        /// <summary>
        /// Lists return a summary type such as UserSummary, while single gets return the full type
        /// such as User, a split repeated across the groups.
        /// </summary>
        IEnumerable<UserSummary> GetUsersList(string authenticatedUser, bool allowOutdated = false);
        User GetUser(string authenticatedUser, string userId, bool allowOutdated = false);
        /// <summary>
        /// Creation takes a transactionId and a UserCreationData but no id and no validate
        /// predicate, and hands the created User back.
        /// </summary>
        User CreateUser(string authenticatedUser, string transactionId, UserCreationData data);
        /// <summary>
        /// Update uses the narrower UserData type, distinct from UserCreationData, plus a predicate
        /// over User. The signature alone does not fix how that predicate's result is used.
        /// </summary>
        User UpdateUser(string authenticatedUser, string transactionId, string userId, UserData data, Func<User, bool> validate);
        /// <summary>
        /// Create-or-replace takes the target userId together with a full UserCreationData, unlike
        /// CreateUser, which takes no id.
        /// </summary>
        User CreateOrReplaceUser(string authenticatedUser, string transactionId, string userId, UserCreationData data, Func<User, bool> validate);
        /// <summary>
        /// Delete returns bool and takes cascade. Every top-level entity delete in this interface
        /// has that flag, and none of the link or child deletes (agent skill, campaign field, time
        /// span, user role and the like) do.
        /// </summary>
        bool DeleteUser(string authenticatedUser, string transactionId, string userId, Func<User, bool> validate, bool cascade);
        #endregion

        #region agent
        /// <summary>
        /// Agent reads follow the user pattern: summaries for the list, the full Agent for a single
        /// get.
        /// </summary>
        IEnumerable<AgentSummary> GetAgentsList(string authenticatedUser, bool allowOutdated = false);
        Agent GetAgent(string authenticatedUser, string agentId, bool allowOutdated = false);
        /// <summary>
        /// Like CreateUser, agent creation takes no id and no predicate.
        /// </summary>
        Agent CreateAgent(string authenticatedUser, string transactionId, AgentCreationData data);
        Agent UpdateAgent(string authenticatedUser, string transactionId, string agentId, AgentData data, Func<Agent, bool> validate);
        Agent CreateOrReplaceAgent(string authenticatedUser, string transactionId, string agentId, AgentCreationData data, Func<Agent, bool> validate);
        bool DeleteAgent(string authenticatedUser, string transactionId, string agentId, Func<Agent, bool> validate, bool cascade);
        #endregion

        #region skill
        /// <summary>
        /// Skill reads follow the same list and get pattern as users and agents.
        /// </summary>
        IEnumerable<SkillSummary> GetSkillsList(string authenticatedUser, bool allowOutdated = false);
        Skill GetSkill(string authenticatedUser, string skillId, bool allowOutdated = false);
        Skill CreateSkill(string authenticatedUser, string transactionId, SkillCreationData data);
        Skill UpdateSkill(string authenticatedUser, string transactionId, string skillId, SkillData data, Func<Skill, bool> validate);
        Skill CreateOrReplaceSkill(string authenticatedUser, string transactionId, string skillId, SkillCreationData data, Func<Skill, bool> validate);
        bool DeleteSkill(string authenticatedUser, string transactionId, string skillId, Func<Skill, bool> validate, bool cascade);
        #endregion

        #region agent skill
        /// <summary>
        /// Agent skills are listed per agent, so the agentId scopes the result.
        /// </summary>
        IEnumerable<AgentSkillSummary> GetAgentSkillsList(string authenticatedUser, string agentId, bool allowOutdated = false);
        AgentSkill GetAgentSkill(string authenticatedUser, string agentId, string skillId, bool allowOutdated = false);
        /// <summary>
        /// This group has no plain create. CreateOrUpdateAgentSkill takes both ids and
        /// AgentSkillData, the same data type CreateOrReplaceAgentSkill takes, so the two
        /// signatures differ only by name.
        /// </summary>
        AgentSkill CreateOrUpdateAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<AgentSkill, bool> validate);
        AgentSkill CreateOrReplaceAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<AgentSkill, bool> validate);
        /// <summary>
        /// Link delete: the agent and skill ids identify the entry, with a predicate but no cascade
        /// flag.
        /// </summary>
        bool DeleteAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, Func<AgentSkill, bool> validate);
        #endregion

        #region skill agent
        /// <summary>
        /// Mirrors the agent skill group from the skill side, with skillId before agentId and
        /// SkillAgent types. Swapping the two string arguments still compiles, so argument order
        /// must be checked by hand.
        /// </summary>
        IEnumerable<SkillAgentSummary> GetSkillAgentsList(string authenticatedUser, string skillId, bool allowOutdated = false);
        SkillAgent GetSkillAgent(string authenticatedUser, string skillId, string agentId, bool allowOutdated = false);
        /// <summary>
        /// Same create-or-update shape as the agent-side member, keyed by skillId first and then
        /// agentId.
        /// </summary>
        SkillAgent CreateOrUpdateSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<SkillAgent, bool> validate);
        SkillAgent CreateOrReplaceSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<SkillAgent, bool> validate);
        bool DeleteSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, Func<SkillAgent, bool> validate);
        #endregion

        #region language
        /// <summary>
        /// Language reads follow the common list and get pattern.
        /// </summary>
        IEnumerable<LanguageSummary> GetLanguagesList(string authenticatedUser, bool allowOutdated = false);
        Language GetLanguage(string authenticatedUser, string languageId, bool allowOutdated = false);
        Language CreateLanguage(string authenticatedUser, string transactionId, LanguageCreationData data);
        Language UpdateLanguage(string authenticatedUser, string transactionId, string languageId, LanguageData data, Func<Language, bool> validate);
        /// <summary>
        /// Replacement uses LanguageReplacementData. Every other top-level create-or-replace in
        /// this interface reuses its own CreationData type instead.
        /// </summary>
        Language CreateOrReplaceLanguage(string authenticatedUser, string transactionId, string languageId, LanguageReplacementData data, Func<Language, bool> validate);
        bool DeleteLanguage(string authenticatedUser, string transactionId, string languageId, Func<Language, bool> validate, bool cascade);
        #endregion

        #region agent language
        /// <summary>
        /// Agent languages are listed per agent. The group has create-or-update and
        /// create-or-replace members but no plain create.
        /// </summary>
        IEnumerable<AgentLanguageSummary> GetAgentLanguagesList(string authenticatedUser, string agentId, bool allowOutdated = false);
        AgentLanguage GetAgentLanguage(string authenticatedUser, string agentId, string languageId, bool allowOutdated = false);
        AgentLanguage CreateOrUpdateAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<AgentLanguage, bool> validate);
        AgentLanguage CreateOrReplaceAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<AgentLanguage, bool> validate);
        bool DeleteAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, Func<AgentLanguage, bool> validate);
        #endregion

        #region language agent
        /// <summary>
        /// Language side of the agent language pairing: languageId precedes agentId in every member
        /// of this group.
        /// </summary>
        IEnumerable<LanguageAgentSummary> GetLanguageAgentsList(string authenticatedUser, string languageId, bool allowOutdated = false);
        LanguageAgent GetLanguageAgent(string authenticatedUser, string languageId, string agentId, bool allowOutdated = false);
        LanguageAgent CreateOrUpdateLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<LanguageAgent, bool> validate);
        LanguageAgent CreateOrReplaceLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<LanguageAgent, bool> validate);
        bool DeleteLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, Func<LanguageAgent, bool> validate);
        #endregion

        #region pause
        /// <summary>
        /// Pause groups are read-only here, with a list, a get and a member listing, but no create,
        /// update or delete.
        /// </summary>
        IEnumerable<PauseGroupSummary> GetPauseGroupsList(string authenticatedUser, bool allowOutdated = false);
        PauseGroup GetPauseGroup(string authenticatedUser, string pauseGroupId, bool allowOutdated = false);
        /// <summary>
        /// Members of a pause group come back as PauseSummary, the same summary type that
        /// GetPausesList yields.
        /// </summary>
        IEnumerable<PauseSummary> GetPauseGroupMembers(string authenticatedUser, string pauseGroupId, bool allowOutdated = false);

        /// <summary>
        /// Pauses themselves have the full create, update, replace and delete set, unlike their
        /// groups.
        /// </summary>
        IEnumerable<PauseSummary> GetPausesList(string authenticatedUser, bool allowOutdated = false);
        Pause GetPause(string authenticatedUser, string pauseId, bool allowOutdated = false);
        Pause CreatePause(string authenticatedUser, string transactionId, PauseCreationData data);
        Pause UpdatePause(string authenticatedUser, string transactionId, string pauseId, PauseData data, Func<Pause, bool> validate);
        Pause CreateOrReplacePause(string authenticatedUser, string transactionId, string pauseId, PauseCreationData data, Func<Pause, bool> validate);
        bool DeletePause(string authenticatedUser, string transactionId, string pauseId, Func<Pause, bool> validate, bool cascade);
        #endregion

        #region team
        IEnumerable<TeamSummary> GetTeamsList(string authenticatedUser, bool allowOutdated = false);
        Team GetTeam(string authenticatedUser, string teamId, bool allowOutdated = false);
        /// <summary>
        /// Team creation, like the other top-level creates, takes data but no id and no predicate.
        /// </summary>
        Team CreateTeam(string authenticatedUser, string transactionId, TeamCreationData data);
        Team UpdateTeam(string authenticatedUser, string transactionId, string teamId, TeamData data, Func<Team, bool> validate);
        Team CreateOrReplaceTeam(string authenticatedUser, string transactionId, string teamId, TeamCreationData data, Func<Team, bool> validate);
        bool DeleteTeam(string authenticatedUser, string transactionId, string teamId, Func<Team, bool> validate, bool cascade);
        #endregion

        #region agent team
        /// <summary>
        /// Agent teams are listed per agent and keyed by the agent and team ids.
        /// </summary>
        IEnumerable<AgentTeamSummary> GetAgentTeamsList(string authenticatedUser, string agentId, bool allowOutdated = false);
        AgentTeam GetAgentTeam(string authenticatedUser, string agentId, string teamId, bool allowOutdated = false);
        AgentTeam CreateOrUpdateAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<AgentTeam, bool> validate);
        AgentTeam CreateOrReplaceAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<AgentTeam, bool> validate);
        bool DeleteAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, Func<AgentTeam, bool> validate);
        #endregion

        #region team agent
        /// <summary>
        /// Team side of the agent team pairing, with teamId before agentId throughout.
        /// </summary>
        IEnumerable<TeamAgentSummary> GetTeamAgentsList(string authenticatedUser, string teamId, bool allowOutdated = false);
        TeamAgent GetTeamAgent(string authenticatedUser, string teamId, string agentId, bool allowOutdated = false);
        TeamAgent CreateOrUpdateTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<TeamAgent, bool> validate);
        TeamAgent CreateOrReplaceTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<TeamAgent, bool> validate);
        bool DeleteTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, Func<TeamAgent, bool> validate);
        #endregion

        #region queue
        IEnumerable<QueueSummary> GetQueuesList(string authenticatedUser, bool allowOutdated = false);
        Queue GetQueue(string authenticatedUser, string queueId, bool allowOutdated = false);
        Queue CreateQueue(string authenticatedUser, string transactionId, QueueCreationData data);
        Queue UpdateQueue(string authenticatedUser, string transactionId, string queueId, QueueData data, Func<Queue, bool> validate);
        Queue CreateOrReplaceQueue(string authenticatedUser, string transactionId, string queueId, QueueCreationData data, Func<Queue, bool> validate);
        bool DeleteQueue(string authenticatedUser, string transactionId, string queueId, Func<Queue, bool> validate, bool cascade);
        #endregion

        #region queue team
        /// <summary>
        /// Queue teams are listed per queue.
        /// </summary>
        IEnumerable<QueueTeamSummary> GetQueueTeamsList(string authenticatedUser, string queueId, bool allowOutdated = false);
        QueueTeam GetQueueTeam(string authenticatedUser, string queueId, string teamId, bool allowOutdated = false);
        /// <summary>
        /// This group has no create or create-or-update. Entries are changed with QueueTeamData or
        /// created or replaced with QueueTeamCreationData, keyed by queueId and teamId.
        /// </summary>
        QueueTeam UpdateQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamData data, Func<QueueTeam, bool> validate);
        QueueTeam CreateOrReplaceQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, QueueTeamCreationData data, Func<QueueTeam, bool> validate);
        bool DeleteQueueTeam(string authenticatedUser, string transactionId, string queueId, string teamId, Func<QueueTeam, bool> validate);
        #endregion

        #region team queue
        /// <summary>
        /// Team side of the queue team pairing, with teamId first. Like that group, it offers
        /// update and create-or-replace but no plain create.
        /// </summary>
        IEnumerable<TeamQueueSummary> GetTeamQueuesList(string authenticatedUser, string teamId, bool allowOutdated = false);
        TeamQueue GetTeamQueue(string authenticatedUser, string teamId, string queueId, bool allowOutdated = false);
        TeamQueue UpdateTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueData data, Func<TeamQueue, bool> validate);
        TeamQueue CreateOrReplaceTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, TeamQueueCreationData data, Func<TeamQueue, bool> validate);
        bool DeleteTeamQueue(string authenticatedUser, string transactionId, string teamId, string queueId, Func<TeamQueue, bool> validate);
        #endregion

        #region campain
        IEnumerable<CampaignSummary> GetCampaignsList(string authenticatedUser, bool allowOutdated = false);
        Campaign GetCampaign(string authenticatedUser, string campaignId, bool allowOutdated = false);
        /// <summary>
        /// Campaign creation takes data only, with no id and no predicate.
        /// </summary>
        Campaign CreateCampaign(string authenticatedUser, string transactionId, CampaignCreationData data);
        Campaign UpdateCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignData data, Func<Campaign, bool> validate);
        Campaign CreateOrReplaceCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignCreationData data, Func<Campaign, bool> validate);
        bool DeleteCampaign(string authenticatedUser, string transactionId, string campaignId, Func<Campaign, bool> validate, bool cascade);
        #endregion

        #region campaign fields
        /// <summary>
        /// Fields belong to a campaign, so the list and the get are both scoped by campaignId.
        /// </summary>
        IEnumerable<CampaignFieldSummary> GetCampaignFieldsList(string authenticatedUser, string campaignId, bool allowOutdated = false);
        CampaignField GetCampaignField(string authenticatedUser, string campaignId, string fieldId, bool allowOutdated = false);
        /// <summary>
        /// Update is keyed by both the campaign id and the field id.
        /// </summary>
        CampaignField UpdateCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, CampaignFieldData data, Func<CampaignField, bool> validate);
        /// <summary>
        /// Create takes the campaignId and a CampaignFieldCreationData. Unlike the other plain
        /// creates, it also takes a predicate, and that predicate is typed over the parent
        /// Campaign, not CampaignField.
        /// </summary>
        CampaignField CreateCampaignField(string authenticatedUser, string transactionId, string campaignId, CampaignFieldCreationData data, Func<Campaign, bool> validate);
         /// <summary>
         /// Field delete has a predicate but no cascade flag.
         /// </summary>
         bool DeleteCampaignField(string authenticatedUser, string transactionId, string campaignId, string fieldId, Func<CampaignField, bool> validate);
        #endregion

        #region activities
        /// <summary>
        /// Lists activity summaries within one campaign. The next member lists them across all
        /// campaigns, and both return ActivitySummary.
        /// </summary>
        IEnumerable<ActivitySummary> GetCampaignActivitiesList(string authenticatedUser, string campaignId, bool allowOutdated = false);
        IEnumerable<ActivitySummary> GetActivitiesList(string authenticatedUser, bool allowOutdated = false);
        /// <summary>
        /// A summary fetch needs only the activityId, whereas the full outbound and inbound fetches
        /// below also need the campaignId.
        /// </summary>
        ActivitySummary GetActivitySummary(string authenticatedUser, string activityId, bool allowOutdated = false);
        /// <summary>
        /// Outbound and inbound activities have separate full types and separate create, update,
        /// replace and delete members, each scoped by campaignId and then activityId.
        /// </summary>
        OutboundActivity GetOutboundActivity(string authenticatedUser, string campaignId, string activityId, bool allowOutdated = false);
        OutboundActivity CreateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, OutboundActivityCreationData data);
        OutboundActivity UpdateOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityData data, Func<OutboundActivity, bool> validate);
        OutboundActivity CreateOrReplaceOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, OutboundActivityCreationData data, Func<OutboundActivity, bool> validate);
        /// <summary>
        /// Unlike campaign field deletes, activity deletes do take cascade.
        /// </summary>
        bool DeleteOutboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<OutboundActivity, bool> validate, bool cascade);
        /// <summary>
        /// Inbound counterpart of GetOutboundActivity, with the same parameter order.
        /// </summary>
        InboundActivity GetInboundActivity(string authenticatedUser, string campaignId, string activityId, bool allowOutdated = false);
        InboundActivity CreateInboundActivity(string authenticatedUser, string transactionId, string campaignId, InboundActivityCreationData data);
        InboundActivity UpdateInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityData data, Func<InboundActivity, bool> validate);
        InboundActivity CreateOrReplaceInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, InboundActivityCreationData data, Func<InboundActivity, bool> validate);
        bool DeleteInboundActivity(string authenticatedUser, string transactionId, string campaignId, string activityId, Func<InboundActivity, bool> validate, bool cascade);
        #endregion

        #region locations
        IEnumerable<LocationSummary> GetLocationsList(string authenticatedUser, bool allowOutdated = false);
        Location GetLocation(string authenticatedUser, string locationId, bool allowOutdated = false);
        Location CreateLocation(string authenticatedUser, string transactionId, LocationCreationData data);
        /// <summary>
        /// The id parameter is named locatioId, so callers using named arguments must use that
        /// spelling.
        /// </summary>
        Location UpdateLocation(string authenticatedUser, string transactionId, string locatioId, LocationData data, Func<Location, bool> validate);
        Location CreateOrReplaceLocation(string authenticatedUser, string transactionId, string locationId, LocationCreationData data, Func<Location, bool> validate);
        bool DeleteLocation(string authenticatedUser, string transactionId, string locationId, Func<Location, bool> validate, bool cascade);
        #endregion

        #region transport cost
        /// <summary>
        /// Transport costs are listed per location, and each entry is keyed by a pair of location
        /// ids.
        /// </summary>
        IEnumerable<TransportCostSummary> GetTransportCostList(string authenticatedUser, string locationId, bool allowOutdated = false);
        /// <summary>
        /// Lookup uses the owning locationId and a relatedLocationId. The group has no create or
        /// delete, only update and replace.
        /// </summary>
        TransportCost GetTransportCost(string authenticatedUser, string locationId, string relatedLocationId, bool allowOutdated = false);
        /// <summary>
        /// Update and Replace both take TransportCostData and a predicate, so their signatures
        /// differ only in name.
        /// </summary>
        TransportCost UpdateTransportCost(string authenticatedUser, string transactionId, string locationId, string relatedLocationId, TransportCostData data, Func<TransportCost, bool> validate);
        TransportCost ReplaceTransportCost(string authenticatedUser, string transactionId, string locationId, string relatedLocationId, TransportCostData data, Func<TransportCost, bool> validate);
        #endregion

        #region prompts
        IEnumerable<PromptSummary> GetPromptsList(string authenticatedUser, bool allowOutdated = false);
        Prompt GetPrompt(string authenticatedUser, string promptId, bool allowOutdated = false);
        Prompt CreatePrompt(string authenticatedUser, string transactionId, PromptCreationData data);
        Prompt UpdatePrompt(string authenticatedUser, string transactionId, string promptId, PromptData data, Func<Prompt, bool> validate);
        Prompt CreateOrReplacePrompt(string authenticatedUser, string transactionId, string promptId, PromptCreationData data, Func<Prompt, bool> validate);
        bool DeletePrompt(string authenticatedUser, string transactionId, string promptId, Func<Prompt, bool> validate, bool cascade);
        #endregion

        #region prompt children
        /// <summary>
        /// Children of a prompt are Prompt records scoped by the parent promptId: the list returns
        /// PromptSummary and the get returns Prompt.
        /// </summary>
        IEnumerable<PromptSummary> GetPromptChildrenList(string authenticatedUser, string promptId, bool allowOutdated = false);
        Prompt GetPromptChild(string authenticatedUser, string promptId, string childId, bool allowOutdated = false);
        Prompt UpdatePromptChild(string authenticatedUser, string transactionId, string promptId, string childId, PromptData data, Func<Prompt, bool> validate);
        /// <summary>
        /// Children have no plain create. CreateOrReplacePromptChild takes the parent and child ids
        /// with a PromptCreationData.
        /// </summary>
        Prompt CreateOrReplacePromptChild(string authenticatedUser, string transactionId, string promptId, string childId, PromptCreationData data, Func<Prompt, bool> validate);
        /// <summary>
        /// Child delete takes a predicate but no cascade flag.
        /// </summary>
        bool DeletePromptChild(string authenticatedUser, string transactionId, string promptId, string childId, Func<Prompt, bool> validate);
        #endregion

        #region qualifications
        IEnumerable<QualificationSummary> GetQualificationsList(string authenticatedUser, bool allowOutdated = false);
        /// <summary>
        /// includeChildren comes before allowOutdated and both are bool, so the positional call
        /// GetQualification(u, id, true) sets includeChildren, not allowOutdated. Name the argument
        /// to set only the latter.
        /// </summary>
        Qualification GetQualification(string authenticatedUser, string qualificationId, bool includeChildren = false, bool allowOutdated = false);
        Qualification CreateQualification(string authenticatedUser, string transactionId, QualificationCreationData data);
        Qualification UpdateQualification(string authenticatedUser, string transactionId, string qualificationId, QualificationData data, Func<Qualification, bool> validate);
        Qualification CreateOrReplaceQualification(string authenticatedUser, string transactionId, string qualificationId, QualificationCreationData data, Func<Qualification, bool> validate);
        bool DeleteQualification(string authenticatedUser, string transactionId, string qualificationId, Func<Qualification, bool> validate, bool cascade);
        #endregion

        #region inbound activity qualifications 
        IEnumerable<QualificationSummary> GetInboundActivityQualificationsList(string authenticatedUser, string campaignId, string activityId, bool allowOutdated = false);
        /// <summary>
        /// Enabling attaches an existing qualification to an inbound activity by id. It returns a
        /// QualificationSummary and takes no predicate.
        /// </summary>
        QualificationSummary EnableInboundActivityQualification(string authenticatedUser, string transactionId, string campaignId, string activityId, string qualificationId);
        /// <summary>
        /// Disable returns bool and, like enable, is keyed by the campaign, activity and
        /// qualification ids in that order.
        /// </summary>
        bool DisableInboundActivityQualification(string authenticatedUser, string transactionId, string campaignId, string activityId, string qualificationId);
        #endregion

        #region outbound activity qualifications 
        /// <summary>
        /// Outbound counterpart of the inbound qualification members, with the same parameter
        /// order.
        /// </summary>
        IEnumerable<QualificationSummary> GetOutboundActivityQualificationsList(string authenticatedUser, string campaignId, string activityId, bool allowOutdated = false);
        QualificationSummary EnableOutboundActivityQualification(string authenticatedUser, string transactionId, string campaignId, string activityId, string qualificationId);
        bool DisableOutboundActivityQualification(string authenticatedUser, string transactionId, string campaignId, string activityId, string qualificationId);

        #endregion

        #region resources
        IEnumerable<ResourceSummary> GetResourcesList(string authenticatedUser, bool allowOutdated = false);
        /// <summary>
        /// The id parameter here is named locationId, which matters only to callers using named
        /// arguments.
        /// </summary>
        Resource GetResource(string authenticatedUser, string locationId, bool allowOutdated = false);
        Resource CreateResource(string authenticatedUser, string transactionId, ResourceCreationData data);
        Resource UpdateResource(string authenticatedUser, string transactionId, string resourceId, ResourceData data, Func<Resource, bool> validate);
        Resource CreateOrReplaceResource(string authenticatedUser, string transactionId, string resourceId, ResourceCreationData data, Func<Resource, bool> validate);
        bool DeleteResource(string authenticatedUser, string transactionId, string resourceId, Func<Resource, bool> validate, bool cascade);
        #endregion

        #region carriers
        IEnumerable<CarrierSummary> GetCarriersList(string authenticatedUser, bool allowOutdated = false);
        /// <summary>
        /// As with GetResource, the id parameter is named locationId.
        /// </summary>
        Carrier GetCarrier(string authenticatedUser, string locationId, bool allowOutdated = false);
        Carrier CreateCarrier(string authenticatedUser, string transactionId, CarrierCreationData data);
        Carrier UpdateCarrier(string authenticatedUser, string transactionId, string carrierId, CarrierData data, Func<Carrier, bool> validate);
        Carrier CreateOrReplaceCarrier(string authenticatedUser, string transactionId, string carrierId, CarrierCreationData data, Func<Carrier, bool> validate);
        bool DeleteCarrier(string authenticatedUser, string transactionId, string carrierId, Func<Carrier, bool> validate, bool cascade);
        #endregion

        #region carrier resources
        /// <summary>
        /// Carrier resources are listed per carrier.
        /// </summary>
        IEnumerable<CarrierResourceSummary> GetCarrierResourcesList(string authenticatedUser, string carrierId, bool allowOutdated = false);
        CarrierResource GetCarrierResource(string authenticatedUser, string carrierId, string resourceId, bool allowOutdated = false);
        /// <summary>
        /// Link creation takes only the two ids and the transactionId, with no data object and no
        /// predicate.
        /// </summary>
        CarrierResource CreateCarrierResource(string authenticatedUser, string transactionId, string carrierId, string resourceId);
        /// <summary>
        /// Link delete takes a predicate but no cascade flag.
        /// </summary>
        bool DeleteCarrierResource(string authenticatedUser, string transactionId, string carrierId, string resourceId, Func<CarrierResource, bool> validate);
        #endregion

        #region resource carriers
        /// <summary>
        /// Resource side of the carrier resource pairing, with resourceId before carrierId. Swapped
        /// strings still compile.
        /// </summary>
        IEnumerable<ResourceCarrierSummary> GetResourceCarriersList(string authenticatedUser, string resourceId, bool allowOutdated = false);
        ResourceCarrier GetResourceCarrier(string authenticatedUser, string resourceId, string carrierId, bool allowOutdated = false);
        ResourceCarrier CreateResourceCarrier(string authenticatedUser, string transactionId, string resourceId, string carrierId);
        bool DeleteResourceCarrier(string authenticatedUser, string transactionId, string resourceId, string carrierId, Func<ResourceCarrier, bool> validate);
        #endregion

        #region location resources
        IEnumerable<LocationResourceSummary> GetLocationResourcesList(string authenticatedUser, string locationId, bool allowOutdated = false);
        LocationResource GetLocationResource(string authenticatedUser, string locationId, string resourceId, bool allowOutdated = false);
        /// <summary>
        /// Location resources are created from two ids only, and this interface has no
        /// resource-side counterpart group for them.
        /// </summary>
        LocationResource CreateLocationResource(string authenticatedUser, string transactionId, string locationId, string resourceId);
        bool DeleteLocationResource(string authenticatedUser, string transactionId, string locationId, string resourceId, Func<LocationResource, bool> validate);
        #endregion

        #region answering machine detectors
        IEnumerable<AnsweringMachineDetectorSummary> GetAnsweringMachineDetectorsList(string authenticatedUser, bool allowOutdated = false);
        AnsweringMachineDetector GetAnsweringMachineDetector(string authenticatedUser, string answeringMachineDetectorId, bool allowOutdated = false);
        AnsweringMachineDetector CreateAnsweringMachineDetector(string authenticatedUser, string transactionId, AnsweringMachineDetectorCreationData data);
        AnsweringMachineDetector UpdateAnsweringMachineDetector(string authenticatedUser, string transactionId, string answeringMachineDetectorId, AnsweringMachineDetectorData data, Func<AnsweringMachineDetector, bool> validate);
        AnsweringMachineDetector CreateOrReplaceAnsweringMachineDetector(string authenticatedUser, string transactionId, string answeringMachineDetectorId, AnsweringMachineDetectorCreationData data, Func<AnsweringMachineDetector, bool> validate);
        bool DeleteAnsweringMachineDetector(string authenticatedUser, string transactionId, string answeringMachineDetectorId, Func<AnsweringMachineDetector, bool> validate, bool cascade);
        #endregion

        #region processors
        IEnumerable<ProcessorSummary> GetProcessorsList(string authenticatedUser, bool allowOutdated = false);
        Processor GetProcessor(string authenticatedUser, string processorId, bool allowOutdated = false);
        Processor CreateProcessor(string authenticatedUser, string transactionId, ProcessorCreationData data);
        Processor UpdateProcessor(string authenticatedUser, string transactionId, string processorId, ProcessorData data, Func<Processor, bool> validate);
        Processor CreateOrReplaceProcessor(string authenticatedUser, string transactionId, string processorId, ProcessorCreationData data, Func<Processor, bool> validate);
        bool DeleteProcessor(string authenticatedUser, string transactionId, string processorId, Func<Processor, bool> validate, bool cascade);
        #endregion

        #region plannings
        /// <summary>
        /// Planning reads follow the common list and get pattern.
        /// </summary>
        IEnumerable<PlanningSummary> GetPlanningsList(string authenticatedUser, bool allowOutdated = false);
        Planning GetPlanning(string authenticatedUser, string planningId, bool allowOutdated = false);
        Planning CreatePlanning(string authenticatedUser, string transactionId, PlanningCreationData data);
        Planning UpdatePlanning(string authenticatedUser, string transactionId, string planningId, PlanningData data, Func<Planning, bool> validate);
        Planning CreateOrReplacePlanning(string authenticatedUser, string transactionId, string planningId, PlanningCreationData data, Func<Planning, bool> validate);
        bool DeletePlanning(string authenticatedUser, string transactionId, string planningId, Func<Planning, bool> validate, bool cascade);
        #endregion

        #region planningTimeSpans
        /// <summary>
        /// Time spans are listed per planning, but get, update and delete take only the time span
        /// id.
        /// </summary>
        IEnumerable<PlanningTimeSpanSummary> GetPlanningTimeSpansList(string authenticatedUser, string planningId, bool allowOutdated = false);
        PlanningTimeSpan GetPlanningTimeSpan(string authenticatedUser, string planningTimeSpanId, bool allowOutdated = false);
        PlanningTimeSpan UpdatePlanningTimeSpan(string authenticatedUser, string transactionId, string planningTimeSpanId, PlanningTimeSpanData data, Func<PlanningTimeSpan, bool> validate);
        /// <summary>
        /// Create-or-replace is the only member of the group that takes both planningId and
        /// planningTimeSpanId.
        /// </summary>
        PlanningTimeSpan CreateOrReplacePlanningTimeSpan(string authenticatedUser, string transactionId, string planningId, string planningTimeSpanId, PlanningTimeSpanCreationData data, Func<PlanningTimeSpan, bool> validate);
        /// <summary>
        /// Time span delete takes only the span id and a predicate, with no cascade flag.
        /// </summary>
        bool DeletePlanningTimeSpan(string authenticatedUser, string transactionId, string planningTimeSpanId, Func<PlanningTimeSpan, bool> validate);
        #endregion

        #region planningSpecialDays
        /// <summary>
        /// Special days follow the time span shape: the list is scoped by planningId, and the other
        /// members take the special day id alone.
        /// </summary>
        IEnumerable<PlanningSpecialDaySummary> GetPlanningSpecialDaysList(string authenticatedUser, string planningId, bool allowOutdated = false);
        PlanningSpecialDay GetPlanningSpecialDay(string authenticatedUser, string planningSpecialDayId, bool allowOutdated = false);
        PlanningSpecialDay UpdatePlanningSpecialDay(string authenticatedUser, string transactionId, string planningSpecialDayId, PlanningSpecialDayData data, Func<PlanningSpecialDay, bool> validate);
        /// <summary>
        /// As with time spans, only create-or-replace takes both the planning id and the special
        /// day id.
        /// </summary>
        PlanningSpecialDay CreateOrReplacePlanningSpecialDay(string authenticatedUser, string transactionId, string planningId, string planningSpecialDayId, PlanningSpecialDayCreationData data, Func<PlanningSpecialDay, bool> validate);
        bool DeletePlanningSpecialDay(string authenticatedUser, string transactionId, string planningSpecialDayId, Func<PlanningSpecialDay, bool> validate);
        #endregion

        #region Phones
        IEnumerable<PhoneSummary> GetPhonesList(string authenticatedUser, bool allowOutdated = false);
        Phone GetPhone(string authenticatedUser, string phoneId, bool allowOutdated = false);
        Phone CreatePhone(string authenticatedUser, string transactionId, PhoneCreationData data);
        Phone UpdatePhone(string authenticatedUser, string transactionId, string phoneId, PhoneData data, Func<Phone, bool> validate);
        Phone CreateOrReplacePhone(string authenticatedUser, string transactionId, string phoneId, PhoneCreationData data, Func<Phone, bool> validate);
        bool DeletePhone(string authenticatedUser, string transactionId, string phoneId, Func<Phone, bool> validate, bool cascade);
        #endregion

        #region AddressBooks
        IEnumerable<AddressBookSummary> GetAddressBooksList(string authenticatedUser, bool allowOutdated = false);
        AddressBook GetAddressBook(string authenticatedUser, string addressBookId, bool allowOutdated = false);
        AddressBook CreateAddressBook(string authenticatedUser, string transactionId, AddressBookCreationData data);
        AddressBook UpdateAddressBook(string authenticatedUser, string transactionId, string addressBookId, AddressBookData data, Func<AddressBook, bool> validate);
        AddressBook CreateOrReplaceAddressBook(string authenticatedUser, string transactionId, string addressBookId, AddressBookCreationData data, Func<AddressBook, bool> validate);
        bool DeleteAddressBook(string authenticatedUser, string transactionId, string addressBookId, Func<AddressBook, bool> validate, bool cascade);

        /// <summary>
        /// Entries are listed per address book. The remaining entry members take an id parameter
        /// named addressbookSpecialDayId.
        /// </summary>
        IEnumerable<AddressBookEntrySummary> GetAddressBookEntrysList(string authenticatedUser, string addressbookId, bool allowOutdated = false);
        AddressBookEntry GetAddressBookEntry(string authenticatedUser, string addressbookSpecialDayId, bool allowOutdated = false);
        AddressBookEntry UpdateAddressBookEntry(string authenticatedUser, string transactionId, string addressbookSpecialDayId, AddressBookEntryData data, Func<AddressBookEntry, bool> validate);
        /// <summary>
        /// Create-or-replace is the only entry member that takes both the address book id and the
        /// entry id.
        /// </summary>
        AddressBookEntry CreateOrReplaceAddressBookEntry(string authenticatedUser, string transactionId, string addressbookId, string addressbookSpecialDayId, AddressBookEntryCreationData data, Func<AddressBookEntry, bool> validate);
        bool DeleteAddressBookEntry(string authenticatedUser, string transactionId, string addressbookSpecialDayId, Func<AddressBookEntry, bool> validate);
        #endregion

        #region roles
        IEnumerable<RoleSummary> GetRolesList(string authenticatedUser, bool allowOutdated = false);
        Role GetRole(string authenticatedUser, string roleId, bool allowOutdated = false);
        Role CreateRole(string authenticatedUser, string transactionId, RoleCreationData data);
        Role UpdateRole(string authenticatedUser, string transactionId, string roleId, RoleData data, Func<Role, bool> validate);
        Role CreateOrReplaceRole(string authenticatedUser, string transactionId, string roleId, RoleCreationData data, Func<Role, bool> validate);
        bool DeleteRole(string authenticatedUser, string transactionId, string roleId, Func<Role, bool> validate, bool cascade);
        #endregion

        #region user roles
        /// <summary>
        /// User roles are listed per user.
        /// </summary>
        IEnumerable<UserRoleSummary> GetUserRolesList(string authenticatedUser, string userId, bool allowOutdated = false);
        UserRole GetUserRole(string authenticatedUser, string userId, string roleId, bool allowOutdated = false);
        /// <summary>
        /// Creating a user role link takes only the two ids and the transactionId, with no data and
        /// no predicate.
        /// </summary>
        UserRole CreateUserRole(string authenticatedUser, string transactionId, string userId, string roleId);
        bool DeleteUserRole(string authenticatedUser, string transactionId, string userId, string roleId, Func<UserRole, bool> validate);
        #endregion

        #region role users
        /// <summary>
        /// Role side of the pairing, with roleId first. CreateRoleUser and CreateUserRole share the
        /// same string parameter shape, so swapped ids compile without error.
        /// </summary>
        IEnumerable<RoleUserSummary> GetRoleUsersList(string authenticatedUser, string roleId, bool allowOutdated = false);
        RoleUser GetRoleUser(string authenticatedUser, string roleId, string userId, bool allowOutdated = false);
        RoleUser CreateRoleUser(string authenticatedUser, string transactionId, string roleId, string userId);
        /// <summary>
        /// Like the other link deletes, this takes a predicate but no cascade flag.
        /// </summary>
        bool DeleteRoleUser(string authenticatedUser, string transactionId, string roleId, string userId, Func<RoleUser, bool> validate);
        #endregion
    }
}
