/*
 * Serves the admin team endpoints: listing and reading teams, creating, updating, replacing and
 * deleting them, and managing a team's agent links and queue pairings. Each action forwards the
 * authenticated user name from User.Identity.Name, with route, query and body values, to the
 * object returned by GetAdminApi, then maps the outcome to an HTTP status. A null read becomes
 * 404, ArgumentException becomes 400 with the error stored in ModelState under "Team", and
 * UnauthorizedAccessException becomes 403. The create-or-replace and update actions learn whether
 * a target already existed through a callback that sets a local flag, and that flag chooses
 * between 200, 201 with a Location header from a named GET route, or 404. PutTeamCreate and
 * PutTeamAgentCreateOrReplace forward to their POST counterparts, so both verbs share one code
 * path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Web.Http;

using Belnolia.Api.Admin;
using Belnolia.Api.Admin.Models;
using Belnolia.Api.Annotations;
using Belnolia.Api.Core;

namespace Belnolia.Api
{
    public partial class AdminController : ApiController, IApiInterface, IApiUriBuilder
    {
        /// <summary>
        /// Gets a list of teams
        /// </summary>
        /// <param name="fromMarker">Starting item (allowing pagination)</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("teams")]
        [Description("Gets a list of teams")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<TeamSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetTeamsList(
            [Description("Starting item (allowing pagination)")] [DefaultValue(null)] string fromMarker = null,
            [Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
        {
            // The user name from User.Identity.Name is the first argument to every admin API call
            // in this controller, and allowOutdated comes from the query string, defaulting to
            // false when omitted.
            var enumerable = GetAdminApi().GetTeamsList(User.Identity.Name, allowOutdated);
            // Only a null sequence gives 404; an empty sequence is not null, so it still returns
            // 200 with an empty list wrapped in Models.List.
            if (enumerable == null)
                return NotFound();
            else
                return Ok(new Models.List<TeamSummary>(enumerable));
        }

        /// <summary>
        /// Gets detailed information about a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("teams/{teamId}", Name = "AdminControllerGetTeam")]
        [Description("Gets detailed information about a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Admin.Models.Team), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetTeam(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
        {
            // This route is named AdminControllerGetTeam, and the create actions below pass that
            // name to CreatedAtRoute to build their Location headers, so renaming it means
            // changing those calls too.
            var foundTeam = GetAdminApi().GetTeam(User.Identity.Name, teamId, allowOutdated);
            // A null result becomes 404 with no body; any non-null team is returned as-is with
            // 200.
            if (foundTeam == null)
                return NotFound();
            else
                return Ok(foundTeam);
        }

        /// <summary>
        /// Updates a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("teams/{teamId}")]
        [Description("Updates a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Admin.Models.Team), Description = "Team updated successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostTeamUpdate(
            [Description("Unique identifier of the team")] string teamId,
            [FromBody] [Description("Data specifying the properties to update")] TeamData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // The outer try exists so the finally below runs on every exit path, including the
            // early 400 and 500 returns and any exception that the inner handlers do not catch.
            try
            {
                // Binding or validation errors that Web API recorded before the action ran are
                // returned as 400 with the ModelState, before the API is called.
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // A missing body leaves data null, which is answered with a bare 500; the finally
                // then skips its cleanup because data is null.
                if (data == null)
                    return InternalServerError();

                // Only the callback below writes exists, so if the API never invokes the callback
                // the flag stays false and the action answers 404 even when result is non-null.
                bool exists = false;
                var api = GetAdminApi();
                // result is assigned only inside the try, and every catch returns, so it is
                // definitely assigned when it is read after the handlers.
                Admin.Models.Team result;
                try
                {
                    // UpdateTeam receives the caller name, the optional transactionId, the route
                    // teamId and the TeamData body, plus a callback taking the existing team. The
                    // callback records whether that value is non-null and returns true
                    // unconditionally, so this action places no condition of its own on the
                    // current state.
                    result = api.UpdateTeam(User.Identity.Name, transactionId, teamId, data, (existing) =>
                    {
                        exists = existing != null;
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    // Any ArgumentException, including subclasses such as ArgumentNullException,
                    // is recorded under the model-state key "Team" with the exception attached,
                    // and the client receives 400 with that ModelState.
                    ModelState.AddModelError("Team", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    // An access refusal from the API maps to 403; the 401 listed in the attributes
                    // is not produced by this branch.
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // Example: if the API hands the callback a non-null existing team, exists is true
                // and the updated result returns 200; if it hands it null, the client gets 404
                // whatever result holds.
                if (exists)
                    return Ok(result);
                else
                    return NotFound();
            }
            finally
            {
                // This runs after every outcome, including exceptions propagating out. The null
                // check is needed because the 500 branch above reaches here with no body.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a team
        /// </summary>
        /// <param name="data">Data specifying the properties of the team to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("teams")]
        [Description("Creates a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Admin.Models.Team), Description = "Team created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostTeamCreate(
            [FromBody] [Description("Data specifying the properties of the team to create")] TeamCreationData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // PostTeamCreate and PutTeamCreate both run through this body, so changing the flow
            // affects both verbs on the teams route. The outer try serves only the finally
            // cleanup.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                // A missing body gives a bare 500 before any API call.
                if (data == null)
                    return InternalServerError();

                var api = GetAdminApi();
                Admin.Models.Team result;
                // CreateTeam takes no existence callback and no route id; the new team's
                // identifier is read from the returned result instead.
                try { result = api.CreateTeam(User.Identity.Name, transactionId, data); }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("Team", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // Responds 201 with a Location built from the AdminControllerGetTeam route and the
                // new team's Id; for example, an Id of "t42" fills {teamId}, giving a URL ending
                // in teams/t42. result.Id is read, so success here depends on CreateTeam returning
                // a team object.
                return CreatedAtRoute("AdminControllerGetTeam", new { teamId = result.Id }, result);
            }
            finally
            {
                // The same cleanup as the update action runs whether creation succeeded, failed
                // validation or threw.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Create or replaces a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="data">Data specifying the properties of the team to create or replace</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("teams/{teamId}")]
        [Description("Create or replaces a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Admin.Models.Team), Description = "Team replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Admin.Models.Team), Description = "Team created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutTeamCreateOrReplace(
            [Description("Unique identifier of the team")] string teamId,
            [FromBody] [Description("Data specifying the properties of the team to create or replace")] TeamCreationData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // The outer try exists for the finally cleanup, which runs on every early return and
            // exception below.
            try
            {
                if (!ModelState.IsValid)
                    return BadRequest(ModelState);

                if (data == null)
                    return InternalServerError();

                // As in the update action, exists reflects only what the callback saw; if the
                // callback is not invoked the flag stays false, and the response becomes 201
                // rather than 200.
                bool exists = false;
                var api = GetAdminApi();
                Admin.Models.Team result;
                try
                {
                    // CreateOrReplaceTeam receives the route teamId and the full TeamCreationData.
                    // The callback captures whether the API passed it an existing team, and it
                    // always returns true.
                    result = api.CreateOrReplaceTeam(User.Identity.Name, transactionId, teamId, data, (existing) =>
                    {
                        exists = existing != null;
                        return true;
                    });
                }
                catch (ArgumentException ex)
                {
                    ModelState.AddModelError("Team", ex);
                    return BadRequest(ModelState);
                }
                catch (System.UnauthorizedAccessException)
                {
                    return StatusCode(HttpStatusCode.Forbidden);
                }
                // A replaced team yields 200 with the body. Otherwise the response is 201, and its
                // Location uses result.Id rather than the route teamId, so the header points at
                // whatever id the API returned.
                if (exists)
                    return Ok(result);
                else
                    return CreatedAtRoute("AdminControllerGetTeam", new { teamId = result.Id }, result);
            }
            finally
            {
                // The body is cleared on every exit, as in the other team write actions.
                if (data != null)
                    ApiHelper.RemoveModifiedProperties(data);
            }
        }

        /// <summary>
        /// Creates a team
        /// </summary>
        /// <param name="data">Data specifying the properties of the team to create</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("teams")]
        [Description("Creates a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Admin.Models.Team), Description = "Team created successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutTeamCreate(
            [FromBody] [Description("Data specifying the properties of the team to create")] TeamCreationData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // Delegates wholly to PostTeamCreate, so PUT on the teams collection gives the same
            // 400, 403, 500 and 201 outcomes and the same finally cleanup as POST. Both methods
            // share the teams route, and Web API tells them apart by the verb prefix in their
            // names.
            return PostTeamCreate(data, transactionId);
        }

        /// <summary>
        /// Deletes a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="cascade">Specifies if related items are affected.</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("teams/{teamId}")]
        [Description("Deletes a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Team deleted successfully")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
        public IHttpActionResult DeleteTeam(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Specifies if related items are affected.")] [DefaultValue(false)] bool cascade = false,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // There is no body here, so no ModelState or null check precedes the API call.
            var api = GetAdminApi();

            bool success;
            // The callback ignores the existing team and returns true. The cascade flag from the
            // query string, false by default, is passed straight through as the last argument.
            try { success = api.DeleteTeam(User.Identity.Name, transactionId, teamId, (existing) => { return true; }, cascade); }
            catch (ArgumentException ex)
            {
                // Argument errors are reported as 400 under the "Team" key, as in the write
                // actions.
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The boolean alone decides the status: true gives 204 with no body and false gives
            // 404.
            if (success)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }

        /// <summary>
        /// Gets the list of agents related to a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("teams/{teamId}/agents")]
        [Description("Gets the list of agents related to a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<TeamAgentSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetTeamAgentsList(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
        {
            // Lists the agents of one team: a null from the API becomes 404, while an empty
            // sequence still returns 200 with an empty list.
            var enumerable = GetAdminApi().GetTeamAgentsList(User.Identity.Name, teamId, allowOutdated);
            if (enumerable == null)
                return NotFound();
            else
                return Ok(new Models.List<TeamAgentSummary>(enumerable));
        }

        /// <summary>
        /// Gets details on agent's knowledge about a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("teams/{teamId}/agents/{agentId}", Name = "AdminControllerGetTeamAgent")]
        [Description("Gets details on agent's knowledge about a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Admin.Models.TeamAgent), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetTeamAgent(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
        {
            // Reads one team-agent link by both route ids. This route is named
            // AdminControllerGetTeamAgent, and PostTeamAgentCreateOrUpdate uses that name as its
            // Location target for new links.
            var foundTeamAgent = GetAdminApi().GetTeamAgent(User.Identity.Name, teamId, agentId, allowOutdated);
            if (foundTeamAgent == null)
                return NotFound();
            else
                return Ok(foundTeamAgent);
        }

        /// <summary>
        /// Create or update agent's knowledge about a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("teams/{teamId}/agents/{agentId}")]
        [Description("Create or update agent's knowledge about a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Admin.Models.TeamAgent), Description = "Link between team and agent updated successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Admin.Models.TeamAgent), Description = "Link between team and agent created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PostTeamAgentCreateOrUpdate(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the agent")] string agentId,
            [FromBody] [Description("Data specifying the properties to update")] TeamAgentData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // The API object is obtained before validation but is used only after the checks below
            // pass.
            var api = GetAdminApi();

            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // A missing body gives a bare 500 before the API is called.
            if (data == null)
                return InternalServerError();

            // As in the team actions, only the callback below sets exists, so it stays false if
            // the API never invokes the callback.
            bool exists = false;
            Admin.Models.TeamAgent result;
            try
            {
                // Both route ids and the TeamAgentData body go to the API. The callback sets
                // exists from whether an existing link was passed in and returns true
                // unconditionally.
                result = api.CreateOrUpdateTeamAgent(User.Identity.Name, transactionId, teamId, agentId, data, (existing) =>
                {
                    exists = existing != null;
                    return true;
                });
            }
            catch (ArgumentException ex)
            {
                // Errors are recorded under the key "Team" here as well, so clients find
                // agent-link argument errors under the same key as team errors.
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // The three outcomes are checked in order. A null result is 404 even if the callback
            // saw an existing link; otherwise a prior link gives 200; otherwise the response is
            // 201. Its Location comes from the request's own ids, because new { teamId, agentId }
            // takes its property names from the parameters, matching the route placeholders. For
            // example, teamId "t1" and agentId "a7" give a URL ending in teams/t1/agents/a7.
            if (result == null)
                return NotFound();
            else if (exists)
                return Ok(result);
            else
                return CreatedAtRoute("AdminControllerGetTeamAgent", new { teamId, agentId }, result);
        }

        /// <summary>
        /// Create or replace agent's knowledge about a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="data">Data specifying the properties to update</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("teams/{teamId}/agents/{agentId}")]
        [Description("Create or replace agent's knowledge about a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Admin.Models.TeamAgent), Description = "Link between team and agent replaced successfully")]
        [SwaggerResponse(HttpStatusCode.Created, typeof(Admin.Models.TeamAgent), Description = "Link between team and agent created successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult PutTeamAgentCreateOrReplace(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the agent")] string agentId,
            [FromBody] [Description("Data specifying the properties to update")] TeamAgentData data,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            // Forwards to the POST action unchanged, so PUT here returns the same 200, 201 or 404
            // that the create-or-update path chooses.
            return PostTeamAgentCreateOrUpdate(teamId, agentId, data, transactionId);
        }

        /// <summary>
        /// Remove agent's knowledge about a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="agentId">Unique identifier of the agent</param>
        /// <param name="transactionId">Related transaction</param>
        [Route("teams/{teamId}/agents/{agentId}")]
        [Description("Remove agent's knowledge about a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.NoContent, null, Description = "Link between team and agent removed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Agent or team not found")]
        [SwaggerResponse(HttpStatusCode.BadRequest, typeof(InvalidModelStateModel), Description = "Invalid request")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        [SwaggerResponse(HttpStatusCode.Forbidden, null, Description = "The server refuses to fulfill the request (rights)")]
        public IHttpActionResult DeleteTeamAgentCreateOrReplace(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the agent")] string agentId,
            [Description("Related transaction")] [DefaultValue(null)] string transactionId = null)
        {
            var api = GetAdminApi();

            bool exists = false;
            bool success;
            // DeleteTeamAgent receives both route ids and a callback that returns true; the
            // response depends only on the boolean returned.
            try { success = api.DeleteTeamAgent(User.Identity.Name, transactionId, teamId, agentId, (existing) => { exists = existing != null; return true; }); }
            catch (ArgumentException ex)
            {
                // ArgumentException is reported as 400 under the "Team" key, matching the other
                // team endpoints.
                ModelState.AddModelError("Team", ex);
                return BadRequest(ModelState);
            }
            catch (System.UnauthorizedAccessException)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }
            // true gives 204 with no body; false gives 404 without saying which id was not
            // matched.
            if (success)
                return StatusCode(HttpStatusCode.NoContent);
            else
                return NotFound();
        }

        /// <summary>
        /// Gets the list of queues related to a team
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("teams/{teamId}/queues")]
        [Description("Gets the list of queues related to a team")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Models.List<TeamQueueSummary>), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Team not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetTeamQueuesList(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
        {
            // Lists the queues of one team, with the same rule as the other list reads: null gives
            // 404, and empty gives 200 with an empty list.
            var enumerable = GetAdminApi().GetTeamQueuesList(User.Identity.Name, teamId, allowOutdated);
            if (enumerable == null)
                return NotFound();
            else
                return Ok(new Models.List<TeamQueueSummary>(enumerable));
        }

        /// <summary>
        /// Gets details on a team-queue crosspoint
        /// </summary>
        /// <param name="teamId">Unique identifier of the team</param>
        /// <param name="queueId">Unique identifier of the queue</param>
        /// <param name="allowOutdated">Specifies if outdated value are accepted.</param>
        [Route("teams/{teamId}/queues/{queueId}", Name = "AdminControllerGetTeamQueue")]
        [Description("Gets details on a team-queue crosspoint")]
        [SwaggerTag("Admin:Teams")]
        [SwaggerResponse(HttpStatusCode.OK, typeof(Admin.Models.TeamQueue), Description = "Operation completed successfully")]
        [SwaggerResponse(HttpStatusCode.NotFound, null, Description = "Queue or team not found")]
        [SwaggerResponse(HttpStatusCode.InternalServerError, typeof(Exception), Description = "An unexpected error condition occured")]
        [SwaggerResponse(HttpStatusCode.Unauthorized, null, Description = "Authentication required")]
        public IHttpActionResult GetTeamQueue(
            [Description("Unique identifier of the team")] string teamId,
            [Description("Unique identifier of the queue")] string queueId,
            [Description("Specifies if outdated value are accepted.")] [DefaultValue(false)] bool allowOutdated = false)
        {
            // Reads one team-queue pairing by both route ids; this route is named
            // AdminControllerGetTeamQueue.
            var foundTeamQueue = GetAdminApi().GetTeamQueue(User.Identity.Name, teamId, queueId, allowOutdated);
            // A null result becomes 404; otherwise the TeamQueue is returned with 200.
            if (foundTeamQueue == null)
                return NotFound();
            else
                return Ok(foundTeamQueue);
        }
    }
}
