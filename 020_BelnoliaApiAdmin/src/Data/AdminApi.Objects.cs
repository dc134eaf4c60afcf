using Belnolia.Api.Admin.Models;
using System;
using System.Collections.Generic;

namespace Belnolia.Api.Admin.Data
{
    /// <summary>
    /// The top-level objects of IAdminApi: each kind is one table of the admin data.
    /// </summary>
    public partial class AdminApi
    {
        #region user
        public IEnumerable<UserSummary> GetUsersList(string authenticatedUser, bool allowOutdated = false) { return ListOf<UserSummary>("User"); }
        public User GetUser(string authenticatedUser, string userId, bool allowOutdated = false) { return Get<User>("User", userId); }
        public User CreateUser(string authenticatedUser, string transactionId, UserCreationData data) { return Create<User>(authenticatedUser, transactionId, "User", data); }
        public User UpdateUser(string authenticatedUser, string transactionId, string userId, UserData data, Func<User, bool> validate) { return Update(authenticatedUser, transactionId, "User", userId, data, validate); }
        public User CreateOrReplaceUser(string authenticatedUser, string transactionId, string userId, UserCreationData data, Func<User, bool> validate) { return Replace(authenticatedUser, transactionId, "User", userId, data, validate); }
        public bool DeleteUser(string authenticatedUser, string transactionId, string userId, Func<User, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "User", userId, validate, cascade); }
        #endregion

        #region agent
        public IEnumerable<AgentSummary> GetAgentsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<AgentSummary>("Agent"); }
        public Agent GetAgent(string authenticatedUser, string agentId, bool allowOutdated = false) { return Get<Agent>("Agent", agentId); }
        public Agent CreateAgent(string authenticatedUser, string transactionId, AgentCreationData data) { return Create<Agent>(authenticatedUser, transactionId, "Agent", data); }
        public Agent UpdateAgent(string authenticatedUser, string transactionId, string agentId, AgentData data, Func<Agent, bool> validate) { return Update(authenticatedUser, transactionId, "Agent", agentId, data, validate); }
        public Agent CreateOrReplaceAgent(string authenticatedUser, string transactionId, string agentId, AgentCreationData data, Func<Agent, bool> validate) { return Replace(authenticatedUser, transactionId, "Agent", agentId, data, validate); }
        public bool DeleteAgent(string authenticatedUser, string transactionId, string agentId, Func<Agent, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Agent", agentId, validate, cascade); }
        #endregion

        #region skill
        public IEnumerable<SkillSummary> GetSkillsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<SkillSummary>("Skill"); }
        public Skill GetSkill(string authenticatedUser, string skillId, bool allowOutdated = false) { return Get<Skill>("Skill", skillId); }
        public Skill CreateSkill(string authenticatedUser, string transactionId, SkillCreationData data) { return Create<Skill>(authenticatedUser, transactionId, "Skill", data); }
        public Skill UpdateSkill(string authenticatedUser, string transactionId, string skillId, SkillData data, Func<Skill, bool> validate) { return Update(authenticatedUser, transactionId, "Skill", skillId, data, validate); }
        public Skill CreateOrReplaceSkill(string authenticatedUser, string transactionId, string skillId, SkillCreationData data, Func<Skill, bool> validate) { return Replace(authenticatedUser, transactionId, "Skill", skillId, data, validate); }
        public bool DeleteSkill(string authenticatedUser, string transactionId, string skillId, Func<Skill, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Skill", skillId, validate, cascade); }
        #endregion

        #region pause
        public IEnumerable<PauseSummary> GetPausesList(string authenticatedUser, bool allowOutdated = false) { return ListOf<PauseSummary>("Pause"); }
        public Pause GetPause(string authenticatedUser, string pauseId, bool allowOutdated = false) { return Get<Pause>("Pause", pauseId); }
        public Pause CreatePause(string authenticatedUser, string transactionId, PauseCreationData data) { return Create<Pause>(authenticatedUser, transactionId, "Pause", data); }
        public Pause UpdatePause(string authenticatedUser, string transactionId, string pauseId, PauseData data, Func<Pause, bool> validate) { return Update(authenticatedUser, transactionId, "Pause", pauseId, data, validate); }
        public Pause CreateOrReplacePause(string authenticatedUser, string transactionId, string pauseId, PauseCreationData data, Func<Pause, bool> validate) { return Replace(authenticatedUser, transactionId, "Pause", pauseId, data, validate); }
        public bool DeletePause(string authenticatedUser, string transactionId, string pauseId, Func<Pause, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Pause", pauseId, validate, cascade); }
        #endregion

        #region team
        public IEnumerable<TeamSummary> GetTeamsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<TeamSummary>("Team"); }
        public Team GetTeam(string authenticatedUser, string teamId, bool allowOutdated = false) { return Get<Team>("Team", teamId); }
        public Team CreateTeam(string authenticatedUser, string transactionId, TeamCreationData data) { return Create<Team>(authenticatedUser, transactionId, "Team", data); }
        public Team UpdateTeam(string authenticatedUser, string transactionId, string teamId, TeamData data, Func<Team, bool> validate) { return Update(authenticatedUser, transactionId, "Team", teamId, data, validate); }
        public Team CreateOrReplaceTeam(string authenticatedUser, string transactionId, string teamId, TeamCreationData data, Func<Team, bool> validate) { return Replace(authenticatedUser, transactionId, "Team", teamId, data, validate); }
        public bool DeleteTeam(string authenticatedUser, string transactionId, string teamId, Func<Team, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Team", teamId, validate, cascade); }
        #endregion

        #region queue
        public IEnumerable<QueueSummary> GetQueuesList(string authenticatedUser, bool allowOutdated = false) { return ListOf<QueueSummary>("Queue"); }
        public Queue GetQueue(string authenticatedUser, string queueId, bool allowOutdated = false) { return Get<Queue>("Queue", queueId); }
        public Queue CreateQueue(string authenticatedUser, string transactionId, QueueCreationData data) { return Create<Queue>(authenticatedUser, transactionId, "Queue", data); }
        public Queue UpdateQueue(string authenticatedUser, string transactionId, string queueId, QueueData data, Func<Queue, bool> validate) { return Update(authenticatedUser, transactionId, "Queue", queueId, data, validate); }
        public Queue CreateOrReplaceQueue(string authenticatedUser, string transactionId, string queueId, QueueCreationData data, Func<Queue, bool> validate) { return Replace(authenticatedUser, transactionId, "Queue", queueId, data, validate); }
        public bool DeleteQueue(string authenticatedUser, string transactionId, string queueId, Func<Queue, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Queue", queueId, validate, cascade); }
        #endregion

        #region campaign
        public IEnumerable<CampaignSummary> GetCampaignsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<CampaignSummary>("Campaign"); }
        public Campaign GetCampaign(string authenticatedUser, string campaignId, bool allowOutdated = false) { return Get<Campaign>("Campaign", campaignId); }
        public Campaign CreateCampaign(string authenticatedUser, string transactionId, CampaignCreationData data) { return Create<Campaign>(authenticatedUser, transactionId, "Campaign", data); }
        public Campaign UpdateCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignData data, Func<Campaign, bool> validate) { return Update(authenticatedUser, transactionId, "Campaign", campaignId, data, validate); }
        public Campaign CreateOrReplaceCampaign(string authenticatedUser, string transactionId, string campaignId, CampaignCreationData data, Func<Campaign, bool> validate) { return Replace(authenticatedUser, transactionId, "Campaign", campaignId, data, validate); }
        public bool DeleteCampaign(string authenticatedUser, string transactionId, string campaignId, Func<Campaign, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Campaign", campaignId, validate, cascade); }
        #endregion

        #region location
        public IEnumerable<LocationSummary> GetLocationsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<LocationSummary>("Location"); }
        public Location GetLocation(string authenticatedUser, string locationId, bool allowOutdated = false) { return Get<Location>("Location", locationId); }
        public Location CreateLocation(string authenticatedUser, string transactionId, LocationCreationData data) { return Create<Location>(authenticatedUser, transactionId, "Location", data); }
        public Location UpdateLocation(string authenticatedUser, string transactionId, string locationId, LocationData data, Func<Location, bool> validate) { return Update(authenticatedUser, transactionId, "Location", locationId, data, validate); }
        public Location CreateOrReplaceLocation(string authenticatedUser, string transactionId, string locationId, LocationCreationData data, Func<Location, bool> validate) { return Replace(authenticatedUser, transactionId, "Location", locationId, data, validate); }
        public bool DeleteLocation(string authenticatedUser, string transactionId, string locationId, Func<Location, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Location", locationId, validate, cascade); }
        #endregion

        #region resource
        public IEnumerable<ResourceSummary> GetResourcesList(string authenticatedUser, bool allowOutdated = false) { return ListOf<ResourceSummary>("Resource"); }
        public Resource GetResource(string authenticatedUser, string resourceId, bool allowOutdated = false) { return Get<Resource>("Resource", resourceId); }
        public Resource CreateResource(string authenticatedUser, string transactionId, ResourceCreationData data) { return Create<Resource>(authenticatedUser, transactionId, "Resource", data); }
        public Resource UpdateResource(string authenticatedUser, string transactionId, string resourceId, ResourceData data, Func<Resource, bool> validate) { return Update(authenticatedUser, transactionId, "Resource", resourceId, data, validate); }
        public Resource CreateOrReplaceResource(string authenticatedUser, string transactionId, string resourceId, ResourceCreationData data, Func<Resource, bool> validate) { return Replace(authenticatedUser, transactionId, "Resource", resourceId, data, validate); }
        public bool DeleteResource(string authenticatedUser, string transactionId, string resourceId, Func<Resource, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Resource", resourceId, validate, cascade); }
        #endregion

        #region carrier
        public IEnumerable<CarrierSummary> GetCarriersList(string authenticatedUser, bool allowOutdated = false) { return ListOf<CarrierSummary>("Carrier"); }
        public Carrier GetCarrier(string authenticatedUser, string carrierId, bool allowOutdated = false) { return Get<Carrier>("Carrier", carrierId); }
        public Carrier CreateCarrier(string authenticatedUser, string transactionId, CarrierCreationData data) { return Create<Carrier>(authenticatedUser, transactionId, "Carrier", data); }
        public Carrier UpdateCarrier(string authenticatedUser, string transactionId, string carrierId, CarrierData data, Func<Carrier, bool> validate) { return Update(authenticatedUser, transactionId, "Carrier", carrierId, data, validate); }
        public Carrier CreateOrReplaceCarrier(string authenticatedUser, string transactionId, string carrierId, CarrierCreationData data, Func<Carrier, bool> validate) { return Replace(authenticatedUser, transactionId, "Carrier", carrierId, data, validate); }
        public bool DeleteCarrier(string authenticatedUser, string transactionId, string carrierId, Func<Carrier, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Carrier", carrierId, validate, cascade); }
        #endregion

        #region answeringMachineDetector
        public IEnumerable<AnsweringMachineDetectorSummary> GetAnsweringMachineDetectorsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<AnsweringMachineDetectorSummary>("AnsweringMachineDetector"); }
        public AnsweringMachineDetector GetAnsweringMachineDetector(string authenticatedUser, string answeringMachineDetectorId, bool allowOutdated = false) { return Get<AnsweringMachineDetector>("AnsweringMachineDetector", answeringMachineDetectorId); }
        public AnsweringMachineDetector CreateAnsweringMachineDetector(string authenticatedUser, string transactionId, AnsweringMachineDetectorCreationData data) { return Create<AnsweringMachineDetector>(authenticatedUser, transactionId, "AnsweringMachineDetector", data); }
        public AnsweringMachineDetector UpdateAnsweringMachineDetector(string authenticatedUser, string transactionId, string answeringMachineDetectorId, AnsweringMachineDetectorData data, Func<AnsweringMachineDetector, bool> validate) { return Update(authenticatedUser, transactionId, "AnsweringMachineDetector", answeringMachineDetectorId, data, validate); }
        public AnsweringMachineDetector CreateOrReplaceAnsweringMachineDetector(string authenticatedUser, string transactionId, string answeringMachineDetectorId, AnsweringMachineDetectorCreationData data, Func<AnsweringMachineDetector, bool> validate) { return Replace(authenticatedUser, transactionId, "AnsweringMachineDetector", answeringMachineDetectorId, data, validate); }
        public bool DeleteAnsweringMachineDetector(string authenticatedUser, string transactionId, string answeringMachineDetectorId, Func<AnsweringMachineDetector, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "AnsweringMachineDetector", answeringMachineDetectorId, validate, cascade); }
        #endregion

        #region processor
        public IEnumerable<ProcessorSummary> GetProcessorsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<ProcessorSummary>("Processor"); }
        public Processor GetProcessor(string authenticatedUser, string processorId, bool allowOutdated = false) { return Get<Processor>("Processor", processorId); }
        public Processor CreateProcessor(string authenticatedUser, string transactionId, ProcessorCreationData data) { return Create<Processor>(authenticatedUser, transactionId, "Processor", data); }
        public Processor UpdateProcessor(string authenticatedUser, string transactionId, string processorId, ProcessorData data, Func<Processor, bool> validate) { return Update(authenticatedUser, transactionId, "Processor", processorId, data, validate); }
        public Processor CreateOrReplaceProcessor(string authenticatedUser, string transactionId, string processorId, ProcessorCreationData data, Func<Processor, bool> validate) { return Replace(authenticatedUser, transactionId, "Processor", processorId, data, validate); }
        public bool DeleteProcessor(string authenticatedUser, string transactionId, string processorId, Func<Processor, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Processor", processorId, validate, cascade); }
        #endregion

        #region planning
        public IEnumerable<PlanningSummary> GetPlanningsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<PlanningSummary>("Planning"); }
        public Planning GetPlanning(string authenticatedUser, string planningId, bool allowOutdated = false) { return Get<Planning>("Planning", planningId); }
        public Planning CreatePlanning(string authenticatedUser, string transactionId, PlanningCreationData data) { return Create<Planning>(authenticatedUser, transactionId, "Planning", data); }
        public Planning UpdatePlanning(string authenticatedUser, string transactionId, string planningId, PlanningData data, Func<Planning, bool> validate) { return Update(authenticatedUser, transactionId, "Planning", planningId, data, validate); }
        public Planning CreateOrReplacePlanning(string authenticatedUser, string transactionId, string planningId, PlanningCreationData data, Func<Planning, bool> validate) { return Replace(authenticatedUser, transactionId, "Planning", planningId, data, validate); }
        public bool DeletePlanning(string authenticatedUser, string transactionId, string planningId, Func<Planning, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Planning", planningId, validate, cascade); }
        #endregion

        #region phone
        public IEnumerable<PhoneSummary> GetPhonesList(string authenticatedUser, bool allowOutdated = false) { return ListOf<PhoneSummary>("Phone"); }
        public Phone GetPhone(string authenticatedUser, string phoneId, bool allowOutdated = false) { return Get<Phone>("Phone", phoneId); }
        public Phone CreatePhone(string authenticatedUser, string transactionId, PhoneCreationData data) { return Create<Phone>(authenticatedUser, transactionId, "Phone", data); }
        public Phone UpdatePhone(string authenticatedUser, string transactionId, string phoneId, PhoneData data, Func<Phone, bool> validate) { return Update(authenticatedUser, transactionId, "Phone", phoneId, data, validate); }
        public Phone CreateOrReplacePhone(string authenticatedUser, string transactionId, string phoneId, PhoneCreationData data, Func<Phone, bool> validate) { return Replace(authenticatedUser, transactionId, "Phone", phoneId, data, validate); }
        public bool DeletePhone(string authenticatedUser, string transactionId, string phoneId, Func<Phone, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Phone", phoneId, validate, cascade); }
        #endregion

        #region addressBook
        public IEnumerable<AddressBookSummary> GetAddressBooksList(string authenticatedUser, bool allowOutdated = false) { return ListOf<AddressBookSummary>("AddressBook"); }
        public AddressBook GetAddressBook(string authenticatedUser, string addressBookId, bool allowOutdated = false) { return Get<AddressBook>("AddressBook", addressBookId); }
        public AddressBook CreateAddressBook(string authenticatedUser, string transactionId, AddressBookCreationData data) { return Create<AddressBook>(authenticatedUser, transactionId, "AddressBook", data); }
        public AddressBook UpdateAddressBook(string authenticatedUser, string transactionId, string addressBookId, AddressBookData data, Func<AddressBook, bool> validate) { return Update(authenticatedUser, transactionId, "AddressBook", addressBookId, data, validate); }
        public AddressBook CreateOrReplaceAddressBook(string authenticatedUser, string transactionId, string addressBookId, AddressBookCreationData data, Func<AddressBook, bool> validate) { return Replace(authenticatedUser, transactionId, "AddressBook", addressBookId, data, validate); }
        public bool DeleteAddressBook(string authenticatedUser, string transactionId, string addressBookId, Func<AddressBook, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "AddressBook", addressBookId, validate, cascade); }
        #endregion

        #region role
        public IEnumerable<RoleSummary> GetRolesList(string authenticatedUser, bool allowOutdated = false) { return ListOf<RoleSummary>("Role"); }
        public Role GetRole(string authenticatedUser, string roleId, bool allowOutdated = false) { return Get<Role>("Role", roleId); }
        public Role CreateRole(string authenticatedUser, string transactionId, RoleCreationData data) { return Create<Role>(authenticatedUser, transactionId, "Role", data); }
        public Role UpdateRole(string authenticatedUser, string transactionId, string roleId, RoleData data, Func<Role, bool> validate) { return Update(authenticatedUser, transactionId, "Role", roleId, data, validate); }
        public Role CreateOrReplaceRole(string authenticatedUser, string transactionId, string roleId, RoleCreationData data, Func<Role, bool> validate) { return Replace(authenticatedUser, transactionId, "Role", roleId, data, validate); }
        public bool DeleteRole(string authenticatedUser, string transactionId, string roleId, Func<Role, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Role", roleId, validate, cascade); }
        #endregion

        #region prompt
        public IEnumerable<PromptSummary> GetPromptsList(string authenticatedUser, bool allowOutdated = false) { return ListOf<PromptSummary>("Prompt"); }
        public Prompt GetPrompt(string authenticatedUser, string promptId, bool allowOutdated = false) { return Get<Prompt>("Prompt", promptId); }
        public Prompt CreatePrompt(string authenticatedUser, string transactionId, PromptCreationData data) { return Create<Prompt>(authenticatedUser, transactionId, "Prompt", data); }
        public Prompt UpdatePrompt(string authenticatedUser, string transactionId, string promptId, PromptData data, Func<Prompt, bool> validate) { return Update(authenticatedUser, transactionId, "Prompt", promptId, data, validate); }
        public Prompt CreateOrReplacePrompt(string authenticatedUser, string transactionId, string promptId, PromptCreationData data, Func<Prompt, bool> validate) { return Replace(authenticatedUser, transactionId, "Prompt", promptId, data, validate); }
        public bool DeletePrompt(string authenticatedUser, string transactionId, string promptId, Func<Prompt, bool> validate, bool cascade) { return Delete(authenticatedUser, transactionId, "Prompt", promptId, validate, cascade); }
        #endregion
    }
}
