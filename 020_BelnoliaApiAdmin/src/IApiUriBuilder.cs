/*
 * Declares one Uri builder per admin resource kind: methods with one id address a resource itself,
 * and methods with two ids address a link or child between two resources.
 */
using System;

namespace Belnolia.Api.Admin
{
    /// <summary>
    /// Builds the addresses of admin resources; the Web API controller serving the current request
    /// implements it and hands itself to IAdminApi.SetUriBuilder.
    /// </summary>
    public interface IApiUriBuilder
    {
        /// <summary>
        /// The address book's id comes first, then the id of the entry within it.
        /// </summary>
        Uri BuildAddressBookEntryUri(string addressbookid, string entryId);
        Uri BuildAddressBookUri(string addressBookId);
        /// <summary>
        /// Link methods take their ids in parameter order, not name order: this method and
        /// BuildLanguageAgentUri both take the agent first and the language second.
        /// </summary>
        Uri BuildAgentLanguageUri(string agentId, string languageId);
        Uri BuildAgentSkillUri(string agentId, string skillId);
        Uri BuildAgentTeamUri(string agentId, string teamId);
        Uri BuildAgentUri(string agentId);
        Uri BuildAnsweringMachineDetectorUri(string amdId);
        Uri BuildAppointmentsContextUri(string appointmentsContextId);
        Uri BuildCallbackRulesetUri(string callbackrulesetId);
        Uri BuildCampaignFieldUri(string campaignId, string fieldId);
        Uri BuildCampaignUri(string campaignId);
        Uri BuildCarrierResourceUri(string carrierId, string resourceId);
        Uri BuildCarrierUri(string carrierId);
        Uri BuildGDPRProviderUri(string GDPRProviderId);
        Uri BuildInboundActivityUri(string campaignId, string activityId);
        Uri BuildLanguageAgentUri(string agentId, string languageId);
        Uri BuildLanguageUri(string languageId);
        Uri BuildLocationResourceUri(string locationId, string resourceId);
        Uri BuildLocationUri(string locationId);
        Uri BuildNumberFormatUri(string numberFormatId);
        Uri BuildOutboundActivityUri(string campaignId, string activityId);
        Uri BuildPauseGroupUri(string pauseGroupId);
        Uri BuildPauseUri(string pauseId);
        Uri BuildPhoneUri(string phoneId);
        /// <summary>
        /// The second argument is the special day's id, although its name lacks Id.
        /// </summary>
        Uri BuildPlanningSpecialDayUri(string planningId, string planningSpecialDay);
        Uri BuildPlanningTimeSpanUri(string planningId, string planningTimeSpanId);
        Uri BuildPlanningUri(string planningId);
        Uri BuildProcessorUri(string processorId);
        Uri BuildPromptChildUri(string promptId, string childId);
        Uri BuildPromptUri(string promptId);
        Uri BuildQualificationUri(string qualificationId);
        Uri BuildQueueTeamUri(string queueId, string teamId);
        Uri BuildQueueUri(string queueId);
        /// <summary>
        /// Takes the resource and then the carrier, the reverse of BuildCarrierResourceUri.
        /// </summary>
        Uri BuildResourceCarrierUri(string resourceId, string carrierId);
        Uri BuildResourceUri(string resourceId);
        Uri BuildRoleUri(string roleId);
        /// <summary>
        /// Like BuildUserRoleUri, takes the user id first even though the name begins with Role.
        /// </summary>
        Uri BuildRoleUserUri(string userId, string roleId);
        Uri BuildScriptUri(string scriptId);
        Uri BuildSecurityContextUri(string securityContextId);
        /// <summary>
        /// Takes the agent id first, as BuildAgentSkillUri does.
        /// </summary>
        Uri BuildSkillAgentUri(string agentId, string skillId);
        Uri BuildSkillUri(string skillId);
        /// <summary>
        /// Takes the agent id first, as BuildAgentTeamUri does.
        /// </summary>
        Uri BuildTeamAgentUri(string agentId, string teamId);
        Uri BuildTeamUri(string teamId);
        Uri BuildTransactionUri(string transactionId);
        Uri BuildTransportCostUri(string locationId, string relatedLocationId);
        Uri BuildUserProfileUri(string userProfileId);
        Uri BuildUserRoleUri(string userId, string roleId);
        Uri BuildUserUri(string userId);
        Uri BuildWaitMusicProcessorUri(string waitMusicProcessorId);
        Uri BuildWorkflowUri(string workflowId);
    }
}
