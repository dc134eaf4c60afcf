using Belnolia.Api.Admin.Models;
using System;
using System.Collections.Generic;

namespace Belnolia.Api.Admin.Data
{
    /// <summary>
    /// The links of IAdminApi: each pair of views (agent skills and skill agents, ...) reads and
    /// writes the same link table from its two ends.
    /// </summary>
    public partial class AdminApi
    {
        #region AgentSkill
        public IEnumerable<AgentSkillSummary> GetAgentSkillsList(string authenticatedUser, string agentId, bool allowOutdated = false) { return LinkList<AgentSkillSummary>(AgentSkills, 0, agentId); }
        public AgentSkill GetAgentSkill(string authenticatedUser, string agentId, string skillId, bool allowOutdated = false) { return LinkGet<AgentSkill>(AgentSkills, 0, agentId, skillId); }
        public AgentSkill CreateOrUpdateAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<AgentSkill, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentSkills, 0, agentId, skillId, data, validate, false); }
        public AgentSkill CreateOrReplaceAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, AgentSkillData data, Func<AgentSkill, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentSkills, 0, agentId, skillId, data, validate, true); }
        public bool DeleteAgentSkill(string authenticatedUser, string transactionId, string agentId, string skillId, Func<AgentSkill, bool> validate) { return LinkDelete(authenticatedUser, transactionId, AgentSkills, 0, agentId, skillId, validate); }
        #endregion

        #region SkillAgent
        public IEnumerable<SkillAgentSummary> GetSkillAgentsList(string authenticatedUser, string skillId, bool allowOutdated = false) { return LinkList<SkillAgentSummary>(AgentSkills, 1, skillId); }
        public SkillAgent GetSkillAgent(string authenticatedUser, string skillId, string agentId, bool allowOutdated = false) { return LinkGet<SkillAgent>(AgentSkills, 1, skillId, agentId); }
        public SkillAgent CreateOrUpdateSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<SkillAgent, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentSkills, 1, skillId, agentId, data, validate, false); }
        public SkillAgent CreateOrReplaceSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, SkillAgentData data, Func<SkillAgent, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentSkills, 1, skillId, agentId, data, validate, true); }
        public bool DeleteSkillAgent(string authenticatedUser, string transactionId, string skillId, string agentId, Func<SkillAgent, bool> validate) { return LinkDelete(authenticatedUser, transactionId, AgentSkills, 1, skillId, agentId, validate); }
        #endregion

        #region AgentLanguage
        public IEnumerable<AgentLanguageSummary> GetAgentLanguagesList(string authenticatedUser, string agentId, bool allowOutdated = false) { return LinkList<AgentLanguageSummary>(AgentLanguages, 0, agentId); }
        public AgentLanguage GetAgentLanguage(string authenticatedUser, string agentId, string languageId, bool allowOutdated = false) { return LinkGet<AgentLanguage>(AgentLanguages, 0, agentId, languageId); }
        public AgentLanguage CreateOrUpdateAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<AgentLanguage, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentLanguages, 0, agentId, languageId, data, validate, false); }
        public AgentLanguage CreateOrReplaceAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, AgentLanguageData data, Func<AgentLanguage, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentLanguages, 0, agentId, languageId, data, validate, true); }
        public bool DeleteAgentLanguage(string authenticatedUser, string transactionId, string agentId, string languageId, Func<AgentLanguage, bool> validate) { return LinkDelete(authenticatedUser, transactionId, AgentLanguages, 0, agentId, languageId, validate); }
        #endregion

        #region LanguageAgent
        public IEnumerable<LanguageAgentSummary> GetLanguageAgentsList(string authenticatedUser, string languageId, bool allowOutdated = false) { return LinkList<LanguageAgentSummary>(AgentLanguages, 1, languageId); }
        public LanguageAgent GetLanguageAgent(string authenticatedUser, string languageId, string agentId, bool allowOutdated = false) { return LinkGet<LanguageAgent>(AgentLanguages, 1, languageId, agentId); }
        public LanguageAgent CreateOrUpdateLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<LanguageAgent, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentLanguages, 1, languageId, agentId, data, validate, false); }
        public LanguageAgent CreateOrReplaceLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, LanguageAgentData data, Func<LanguageAgent, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentLanguages, 1, languageId, agentId, data, validate, true); }
        public bool DeleteLanguageAgent(string authenticatedUser, string transactionId, string languageId, string agentId, Func<LanguageAgent, bool> validate) { return LinkDelete(authenticatedUser, transactionId, AgentLanguages, 1, languageId, agentId, validate); }
        #endregion

        #region AgentTeam
        public IEnumerable<AgentTeamSummary> GetAgentTeamsList(string authenticatedUser, string agentId, bool allowOutdated = false) { return LinkList<AgentTeamSummary>(AgentTeams, 0, agentId); }
        public AgentTeam GetAgentTeam(string authenticatedUser, string agentId, string teamId, bool allowOutdated = false) { return LinkGet<AgentTeam>(AgentTeams, 0, agentId, teamId); }
        public AgentTeam CreateOrUpdateAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<AgentTeam, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentTeams, 0, agentId, teamId, data, validate, false); }
        public AgentTeam CreateOrReplaceAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, AgentTeamData data, Func<AgentTeam, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentTeams, 0, agentId, teamId, data, validate, true); }
        public bool DeleteAgentTeam(string authenticatedUser, string transactionId, string agentId, string teamId, Func<AgentTeam, bool> validate) { return LinkDelete(authenticatedUser, transactionId, AgentTeams, 0, agentId, teamId, validate); }
        #endregion

        #region TeamAgent
        public IEnumerable<TeamAgentSummary> GetTeamAgentsList(string authenticatedUser, string teamId, bool allowOutdated = false) { return LinkList<TeamAgentSummary>(AgentTeams, 1, teamId); }
        public TeamAgent GetTeamAgent(string authenticatedUser, string teamId, string agentId, bool allowOutdated = false) { return LinkGet<TeamAgent>(AgentTeams, 1, teamId, agentId); }
        public TeamAgent CreateOrUpdateTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<TeamAgent, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentTeams, 1, teamId, agentId, data, validate, false); }
        public TeamAgent CreateOrReplaceTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, TeamAgentData data, Func<TeamAgent, bool> validate) { return LinkSet(authenticatedUser, transactionId, AgentTeams, 1, teamId, agentId, data, validate, true); }
        public bool DeleteTeamAgent(string authenticatedUser, string transactionId, string teamId, string agentId, Func<TeamAgent, bool> validate) { return LinkDelete(authenticatedUser, transactionId, AgentTeams, 1, teamId, agentId, validate); }
        #endregion

        #region CarrierResource
        public IEnumerable<CarrierResourceSummary> GetCarrierResourcesList(string authenticatedUser, string carrierId, bool allowOutdated = false) { return LinkList<CarrierResourceSummary>(CarrierResources, 0, carrierId); }
        public CarrierResource GetCarrierResource(string authenticatedUser, string carrierId, string resourceId, bool allowOutdated = false) { return LinkGet<CarrierResource>(CarrierResources, 0, carrierId, resourceId); }
        public CarrierResource CreateCarrierResource(string authenticatedUser, string transactionId, string carrierId, string resourceId) { return LinkSet<CarrierResource>(authenticatedUser, transactionId, CarrierResources, 0, carrierId, resourceId, null, null, false); }
        public bool DeleteCarrierResource(string authenticatedUser, string transactionId, string carrierId, string resourceId, Func<CarrierResource, bool> validate) { return LinkDelete(authenticatedUser, transactionId, CarrierResources, 0, carrierId, resourceId, validate); }
        #endregion

        #region ResourceCarrier
        public IEnumerable<ResourceCarrierSummary> GetResourceCarriersList(string authenticatedUser, string resourceId, bool allowOutdated = false) { return LinkList<ResourceCarrierSummary>(CarrierResources, 1, resourceId); }
        public ResourceCarrier GetResourceCarrier(string authenticatedUser, string resourceId, string carrierId, bool allowOutdated = false) { return LinkGet<ResourceCarrier>(CarrierResources, 1, resourceId, carrierId); }
        public ResourceCarrier CreateResourceCarrier(string authenticatedUser, string transactionId, string resourceId, string carrierId) { return LinkSet<ResourceCarrier>(authenticatedUser, transactionId, CarrierResources, 1, resourceId, carrierId, null, null, false); }
        public bool DeleteResourceCarrier(string authenticatedUser, string transactionId, string resourceId, string carrierId, Func<ResourceCarrier, bool> validate) { return LinkDelete(authenticatedUser, transactionId, CarrierResources, 1, resourceId, carrierId, validate); }
        #endregion

        #region LocationResource
        public IEnumerable<LocationResourceSummary> GetLocationResourcesList(string authenticatedUser, string locationId, bool allowOutdated = false) { return LinkList<LocationResourceSummary>(LocationResources, 0, locationId); }
        public LocationResource GetLocationResource(string authenticatedUser, string locationId, string resourceId, bool allowOutdated = false) { return LinkGet<LocationResource>(LocationResources, 0, locationId, resourceId); }
        public LocationResource CreateLocationResource(string authenticatedUser, string transactionId, string locationId, string resourceId) { return LinkSet<LocationResource>(authenticatedUser, transactionId, LocationResources, 0, locationId, resourceId, null, null, false); }
        public bool DeleteLocationResource(string authenticatedUser, string transactionId, string locationId, string resourceId, Func<LocationResource, bool> validate) { return LinkDelete(authenticatedUser, transactionId, LocationResources, 0, locationId, resourceId, validate); }
        #endregion

        #region UserRole
        public IEnumerable<UserRoleSummary> GetUserRolesList(string authenticatedUser, string userId, bool allowOutdated = false) { return LinkList<UserRoleSummary>(UserRoles, 0, userId); }
        public UserRole GetUserRole(string authenticatedUser, string userId, string roleId, bool allowOutdated = false) { return LinkGet<UserRole>(UserRoles, 0, userId, roleId); }
        public UserRole CreateUserRole(string authenticatedUser, string transactionId, string userId, string roleId) { return LinkSet<UserRole>(authenticatedUser, transactionId, UserRoles, 0, userId, roleId, null, null, false); }
        public bool DeleteUserRole(string authenticatedUser, string transactionId, string userId, string roleId, Func<UserRole, bool> validate) { return LinkDelete(authenticatedUser, transactionId, UserRoles, 0, userId, roleId, validate); }
        #endregion

        #region RoleUser
        public IEnumerable<RoleUserSummary> GetRoleUsersList(string authenticatedUser, string roleId, bool allowOutdated = false) { return LinkList<RoleUserSummary>(UserRoles, 1, roleId); }
        public RoleUser GetRoleUser(string authenticatedUser, string roleId, string userId, bool allowOutdated = false) { return LinkGet<RoleUser>(UserRoles, 1, roleId, userId); }
        public RoleUser CreateRoleUser(string authenticatedUser, string transactionId, string roleId, string userId) { return LinkSet<RoleUser>(authenticatedUser, transactionId, UserRoles, 1, roleId, userId, null, null, false); }
        public bool DeleteRoleUser(string authenticatedUser, string transactionId, string roleId, string userId, Func<RoleUser, bool> validate) { return LinkDelete(authenticatedUser, transactionId, UserRoles, 1, roleId, userId, validate); }
        #endregion
    }
}
