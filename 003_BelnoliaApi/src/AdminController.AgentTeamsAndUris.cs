/*
 * Exposes admin HTTP actions for the link between an agent and a team, plus helpers that the admin
 * API layer can call back into. Each action first obtains the admin API through GetAdminApi, which
 * registers this controller as the URI builder. It then passes the caller's identity name, the ids
 * and the request data to that API, and maps null results and exceptions onto 404, 400 or 403. PUT
 * forwards to the POST action, so both share one create-or-update path. The Build*Uri methods turn
 * ids into absolute links under the controller's route prefix on the current request's host, while
 * the remaining helpers convert between JSON, XML, URIs and ids.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Web.Http;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;
using Belnolia.Api.Models;
using NSwag.Generation;

namespace Belnolia.Api
{
	public partial class AdminController
	{
		/// <summary>
		/// Gets agent details on knowledge about a team.
		/// </summary>
		/// <param name="agentId">Unique identifier of the agent</param>
		/// <param name="teamId">Unique identifier of the team</param>
		/// <param name="allowOutdated">Specifies if outdated value are accepted</param>
		/// <returns>Operation completed successfully</returns>
		[Route("agents/{agentId}/teams/{teamId}", Name = "AdminControllerGetAgentTeam")]
		[Description("Gets details on agent's knowledge about a team")]
		[SwaggerTag("Admin:Agents")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(AgentTeam), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetAgentTeam([Description("Unique identifier of the agent")] string agentId, [Description("Unique identifier of the team")] string teamId, [Description("Specifies if outdated value are accepted.")][DefaultValue(false)] bool allowOutdated = false)
		{
			// The caller's identity name travels with every admin API call, and allowOutdated is
			// forwarded unchanged for the API to interpret.
			var agentTeam = GetAdminApi().GetAgentTeam(User.Identity.Name, agentId, teamId, allowOutdated);
			// A null result covers both a missing agent and a missing team, so both give the same
			// 404 with no body.
			if (agentTeam == null)
				return NotFound();
			return Ok(agentTeam);
		}

		/// <summary>
		/// Gets the teams that an agent knows about.
		/// </summary>
		/// <returns>Operation completed successfully</returns>
		[Route("agents/{agentId}/teams")]
		[Description("Gets the list of teams related to an agent")]
		[SwaggerTag("Admin:Agents")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(List<AgentTeamSummary>), Description = "Operation completed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent not found")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		public IHttpActionResult GetAgentTeamsList([Description("Unique identifier of the agent")] string agentId, [Description("Specifies if outdated value are accepted.")][DefaultValue(false)] bool allowOutdated = false)
		{
			// Null means the agent is unknown; a non-null but empty sequence still reaches the 200
			// branch and is sent as an empty JSON array.
			var agentTeams = GetAdminApi().GetAgentTeamsList(User.Identity.Name, agentId, allowOutdated);
			if (agentTeams == null)
				return NotFound();
			// Copying into a List enumerates the API's sequence here, so the body is a
			// materialized collection of the documented type before serialization starts.
			return Ok(new List<AgentTeamSummary>(agentTeams));
		}

		/// <summary>
		/// Creates or updates agent knowledge about a given team.
		/// </summary>
		/// <param name="agentId">Unique identifier of the agent</param>
		/// <param name="teamId">Unique identifier of the team</param>
		/// <param name="data">Data specifying the properties to update</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Link between agent and team created or updated successfully</returns>
		[Route("agents/{agentId}/teams/{teamId}")]
		[Description("Create or update agent's knowledge about a team")]
		[SwaggerTag("Admin:Agents")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(AgentTeam), Description = "Link between agent and team updated successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(AgentTeam), Description = "Link between agent and team created successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PostAgentTeamCreateOrUpdate([Description("Unique identifier of the agent")] string agentId, [Description("Unique identifier of the team")] string teamId, [FromBody][Description("Data specifying the properties to update")] AgentTeamData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
		{
			// The API is fetched before validation, so the URI builder is registered even when the
			// request is then rejected.
			var api = GetAdminApi();
			// Binding or validation failures for the body return 400 with the ModelState errors,
			// before the API is touched.
			if (!ModelState.IsValid)
			{
				return BadRequest(ModelState);
			}
			// A missing body with otherwise valid model state is answered with a bare 500, not a
			// 400.
			if (data == null)
			{
				return InternalServerError();
			}
			// Only the callback below sets this; if the API never invokes it, it stays false and a
			// non-null result is reported as created.
			var exists = false;
			AgentTeam link;
			try
			{
				// Whatever the API passes to the callback is treated as the current link: a
				// non-null value sets exists, which later picks 200 over 201. The lambda returns
				// true unconditionally; what the API does with that value is decided inside
				// CreateOrUpdateAgentTeam.
				link = api.CreateOrUpdateAgentTeam(User.Identity.Name, transactionId, agentId, teamId, data, (a) =>
				{
					exists = (a != null);
					return true;
				});
			}
			catch (System.ArgumentException e)
			{
				// Argument errors from the API become a 400 whose ModelState holds the exception
				// under the key "Agent", whichever argument the exception concerns.
				ModelState.AddModelError("Agent", e);
				return BadRequest(ModelState);
			}
			catch (System.UnauthorizedAccessException)
			{
				// Lack of rights surfaces as UnauthorizedAccessException and maps to 403, not 401;
				// any other exception type propagates out of the action.
				return StatusCode(HttpStatusCode.Forbidden);
			}
			// A null link after a call that did not throw is reported as a missing agent or team.
			if (link == null)
			{
				return NotFound();
			}
			// An existing link gives 200 with the link. A new one gives 201 with a Location header
			// built from the route named on GetAgentTeam, for example .../agents/a1/teams/t1 for
			// agentId a1 and teamId t1, so renaming that route breaks this call.
			if (exists)
				return Ok(link);
			else
				return CreatedAtRoute("AdminControllerGetAgentTeam", new { agentId = agentId, teamId = teamId }, link);
		}

		/// <summary>
		/// Creates or replaces agent knowledge about a given team.
		/// </summary>
		/// <param name="agentId">Unique identifier of the agent</param>
		/// <param name="teamId">Unique identifier of the team</param>
		/// <param name="data">Data specifying the properties to update</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Link between agent and team created or updated successfully</returns>
		[Route("agents/{agentId}/teams/{teamId}")]
		[Description("Create or replace agent's knowledge about a team")]
		[SwaggerTag("Admin:Agents")]
		[SwaggerResponse(HttpStatusCode.OK, typeof(AgentTeam), Description = "Link between agent and team replaced successfully")]
		[SwaggerResponse(HttpStatusCode.Created, typeof(AgentTeam), Description = "Link between agent and team created successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult PutAgentTeamCreateOrReplace([Description("Unique identifier of the agent")] string agentId, [Description("Unique identifier of the team")] string teamId, [FromBody][Description("Data specifying the properties to update")] AgentTeamData data, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
		{
			// Web API matches actions to verbs by their Put/Post/Delete name prefix, so this PUT
			// shares the POST route and reuses it in full: replace and update behave the same,
			// including the 200 versus 201 choice.
			return PostAgentTeamCreateOrUpdate(agentId, teamId, data, transactionId);
		}

		/// <summary>
		/// Deletes agent knowledge about a given team.
		/// </summary>
		/// <param name="agentId">Unique identifier of the agent</param>
		/// <param name="teamId">Unique identifier of the team</param>
		/// <param name="transactionId">Related transaction</param>
		/// <returns>Link between agent and team deleted successfully</returns>
		[Route("agents/{agentId}/teams/{teamId}")]
		[Description("Remove agent's knowledge about a team")]
		[SwaggerTag("Admin:Agents")]
		[SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between agent and team removed successfully")]
		[SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
		[SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
		[SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
		[SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
		[SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
		public IHttpActionResult DeleteAgentTeamCreateOrReplace([Description("Unique identifier of the agent")] string agentId, [Description("Unique identifier of the team")] string teamId, [Description("Related transaction")][DefaultValue(null)] string transactionId = null)
		{
			var api = GetAdminApi();
			var exists = false;
			var done = false;
			try
			{
				// The API reports the outcome as a boolean rather than returning the removed link;
				// errors map as in the create path, ArgumentException to 400 under "Agent" and
				// UnauthorizedAccessException to 403.
				done = api.DeleteAgentTeam(User.Identity.Name, transactionId, agentId, teamId, (a) =>
				{
					exists = (a != null);
					return true;
				});
			}
			catch (System.ArgumentException e)
			{
				ModelState.AddModelError("Agent", e);
				return BadRequest(ModelState);
			}
			catch (System.UnauthorizedAccessException)
			{
				return StatusCode(HttpStatusCode.Forbidden);
			}
			// True gives 204 with no body; false gives 404 whether the agent, the team or the link
			// itself was absent.
			if (done)
				return StatusCode(HttpStatusCode.NoContent);
			else
				return NotFound();
		}

		/// <summary>
		/// Resolves the admin API for the current request. It needs an ApiApplication stored in the
		/// HTTP configuration properties under the key "ApiApplication"; if that entry is absent or
		/// of another type, the as-cast yields null and the next line throws
		/// NullReferenceException.
		/// </summary>
		Admin.IAdminApi GetAdminApi()
		{
			var api = RequestContext.Configuration.Properties["ApiApplication"] as ApiApplication;
			var adminApi = api.ApiManager.AdminApi;
			// Each call registers this controller again, so any Build*Uri call the API makes
			// resolves against the Request currently being handled.
			adminApi.SetUriBuilder(this);
			return adminApi;
		}

		/// <exclude />
		[SwaggerIgnore]
		public string ToJson(System.Xml.XmlNode node)
		{
			try
			{
				// Converts an XML node to a JSON string; any exception is swallowed and the method
				// returns null.
				return Newtonsoft.Json.JsonConvert.SerializeXmlNode(node);
			}
			catch
			{
				/* ignore errors */
			}

			return null;
		}

		/// <exclude />
		[SwaggerIgnore]
		public string ToXml(string str)
		{
			try
			{
				// Parses JSON into an XDocument and returns its XML text. Without a root name the
				// JSON must form a single root element, so malformed JSON or an object with
				// several top-level properties throws and the method returns null.
				return Newtonsoft.Json.JsonConvert.DeserializeXNode(str).ToString();
			}
			catch
			{
				/* ignore errors */
			}

			return null;
		}

		/// <exclude />
		[SwaggerIgnore]
		public string ExtractId(Uri uri)
		{
			if (uri == null) return null;
			return uri.Segments[uri.Segments.Length - 1];
		}

		/// <exclude />
		[SwaggerIgnore]
		public object ToObject(string objectContent)
		{
			// Unlike ToJson and ToXml, parse errors are not caught: invalid text or a JSON array
			// throws JsonReaderException to the caller, and the result is a JObject typed as
			// object.
			return Newtonsoft.Json.Linq.JObject.Parse(objectContent);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildAddressBookUri(string addressBookId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/addressbooks/" + addressBookId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildAgentSkillUri(string agentId, string skillId)
		{
			// Nested builders put the parent collection first: this one yields
			// /p/agents/{agentId}/skills/{skillId}, while BuildSkillAgentUri nests the same pair
			// the other way.
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/agents/" + agentId + "/skills/" + skillId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildSkillAgentUri(string agentId, string skillId)
		{
			// This builder takes agentId before skillId, in the opposite order to the path it
			// builds.
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/skills/" + skillId + "/agents/" + agentId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildAgentLanguageUri(string agentId, string languageId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/agents/" + agentId + "/languages/" + languageId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildLanguageAgentUri(string agentId, string languageId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/languages/" + languageId + "/agents/" + agentId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildAgentUri(string agentId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/agents/" + agentId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildUserProfileUri(string userProfileId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/userprofiles/" + userProfileId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildUserUri(string userId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/users/" + userId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildSkillUri(string skillId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/skills/" + skillId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildLanguageUri(string languageId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/languages/" + languageId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildTransactionUri(string transactionId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/transactions/" + transactionId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildPauseUri(string pauseId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/pauses/" + pauseId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildPauseGroupUri(string pauseGroupId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/pausegroups/" + pauseGroupId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildTeamUri(string teamId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/teams/" + teamId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildTeamAgentUri(string agentId, string teamId)
		{
			// Parameters are agentId then teamId, but the path starts at the team, giving
			// /p/teams/{teamId}/agents/{agentId}; BuildAgentTeamUri takes the same arguments and
			// nests them the other way.
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/teams/" + teamId + "/agents/" + agentId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildCampaignUri(string campaignId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/campaigns/" + campaignId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildSecurityContextUri(string securityContextId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/securitycontexts/" + securityContextId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildAgentTeamUri(string agentId, string teamId)
		{
			// The path mirrors the agents/{agentId}/teams/{teamId} route of the agent-team actions
			// above, and both use this controller's prefix, so a link built here addresses those
			// actions.
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/agents/" + agentId + "/teams/" + teamId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildQueueUri(string queueId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/queues/" + queueId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildQueueTeamUri(string queueId, string teamId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/queues/" + queueId + "/teams/" + teamId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildAppointmentsContextUri(string appointmentsContextId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/appointmentscontexts/" + appointmentsContextId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildNumberFormatUri(string numberFormatId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/numberformats/" + numberFormatId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildGDPRProviderUri(string GDPRProviderId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/gdprproviders/" + GDPRProviderId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildCampaignFieldUri(string campaignId, string fieldId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/campaigns/" + campaignId + "/fields/" + fieldId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildInboundActivityUri(string campaignId, string activityId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/campaigns/" + campaignId + "/inboundactivities/" + activityId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildOutboundActivityUri(string campaignId, string activityId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/campaigns/" + campaignId + "/outboundactivities/" + activityId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildProcessorUri(string processorId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/processors/" + processorId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildScriptUri(string scriptId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/scripts/" + scriptId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildQualificationUri(string qualificationId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/qualifications/" + qualificationId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildPromptUri(string promptId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/prompts/" + promptId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildWaitMusicProcessorUri(string waitMusicProcessorId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/waitmusicprocessors/" + waitMusicProcessorId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildAnsweringMachineDetectorUri(string amdId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/answeringmachinedetectors/" + amdId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildLocationUri(string locationId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/locations/" + locationId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildCarrierUri(string carrierId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/carriers/" + carrierId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildCallbackRulesetUri(string callbackrulesetId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/callbackrulesets/" + callbackrulesetId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildTransportCostUri(string locationId, string relatedLocationId)
		{
			// Both ids are locations: locationId picks the parent and relatedLocationId the entry
			// under transportcosts, so swapping them addresses a different resource.
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/locations/" + locationId + "/transportcosts/" + relatedLocationId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildPromptChildUri(string promptId, string childId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/prompts/" + promptId + "/children/" + childId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildWorkflowUri(string workflowId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/workflows/" + workflowId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildResourceUri(string resourceId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/resources/" + resourceId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildCarrierResourceUri(string carrierId, string resourceId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/carriers/" + carrierId + "/resources/" + resourceId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildResourceCarrierUri(string resourceId, string carrierId)
		{
			// Unlike the agent builders, BuildCarrierResourceUri and this one each take their
			// parameters in path order.
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/resources/" + resourceId + "/carriers/" + carrierId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildLocationResourceUri(string locationId, string resourceId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/locations/" + locationId + "/resources/" + resourceId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildPlanningUri(string planningId)
		{
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/plannings/" + planningId);
		}

		///	<exclude/>
		[SwaggerIgnore]
		public Uri BuildPlanningTimeSpanUri(string planningId, string planningTimeSpanId)
		{
			// Time spans sit under their planning, so both ids are needed: planning pl1 with time
			// span ts1 gives /p/plannings/pl1/timespans/ts1.
			return new Uri(Request.RequestUri, "/" + GetType().GetCustomAttribute<RoutePrefixAttribute>().Prefix + "/plannings/" + planningId + "/timespans/" + planningTimeSpanId);
		}
	}
}
